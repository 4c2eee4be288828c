/*
 * Supplies the running-process list as a device claim by running ps with "axco command", which
 * prints one command name per line, and splitting the output on newline characters.
 */
using System;
using System.Collections.Generic;
using Shared.Base.Types;
using Shared.Cryptography;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Debug;
using Shared.Utility;

namespace Stratus.LinuxClient.Shared
{
    public class OnDemandClaimProvider : DefaultOnDemandClaimProvider
    {
        public override ComparableList ProcessList()
        {
            return new ComparableList(new List<string>(ConsoleExecutor.Execute("ps", "axco command").Split(Environment.NewLine.ToCharArray())));
        }
    }
}
