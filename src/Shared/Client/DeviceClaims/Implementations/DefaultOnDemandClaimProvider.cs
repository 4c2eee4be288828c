using Shared.Base.Types;

namespace Shared.Client.DeviceClaims.Implementations
{
    /// <summary>
    /// Claims that are costly to gather and are read only when the claims are collected.
    /// </summary>
    public class DefaultOnDemandClaimProvider
    {
        public virtual ComparableList ProcessList()
        {
            return new ComparableList();
        }
    }
}
