// Stands in for the vendor framework's AccountExManager (MECF.Framework.Common.Account): the sign-in layer of the UI, which this build has not; it only notes whether accounts are on.
using Aitex.Core.RT.Log;

namespace MECF.Framework.Common.Account
{
    public class AccountExManager
    {
        public void Initialize(bool enable)
        {
            LOG.Info($"Accounts {(enable ? "enabled" : "disabled")}: no sign-in service in this build, operations come from the console");
        }
    }
}
