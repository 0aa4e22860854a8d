// Stands in for the vendor framework's WcfServiceManager (Aitex.Core.WCF): the service layer the UI reaches the RT through, which this build has not (the console takes its place).
using Aitex.Core.RT.Log;

namespace Aitex.Core.WCF
{
    public class WcfServiceManager
    {
        public void Terminate()
        {
            LOG.Info("No UI services to stop");
        }
    }
}
