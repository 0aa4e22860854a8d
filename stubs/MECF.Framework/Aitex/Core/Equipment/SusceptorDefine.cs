// Stands in for the vendor framework's SusceptorStatus (Aitex.Core.Equipment.SusceptorDefine): the process status a recipe run's record is given.
namespace Aitex.Core.Equipment.SusceptorDefine
{
    public enum SusceptorStatus
    {
        Processing,
        Post_AfterProcessComplete,
    }
}
