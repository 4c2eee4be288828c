/*
 * Builds the running-process claim list by running ps with "axco command", which prints each
 * process's executable name. The output is split into one list entry per line.
 */
using System;
using System.Collections.Generic;
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Utility;

namespace Stratus.OsxClient.Shared
{
    public class OnDemandClaimProvider: DefaultOnDemandClaimProvider
    {
        public override ComparableList ProcessList()
        {
            return
                new ComparableList(new List<string>(ConsoleExecutor.Execute("ps", "axco command")
                    .Split(Environment.NewLine.ToCharArray())));
        }
    }
}
