// Stands in for the vendor framework's job states (MECF.Framework.Common.Jobs): the states AutoTransfer moves its control and process jobs through.
namespace MECF.Framework.Common.Jobs
{
    public enum EnumControlJobState
    {
        SELECTED,
        WAITRUN,
        PAUSE,
        FINISH,
    }

    public enum EnumProcessJobState
    {
        SELECTED,
        READY,
        PROCESSING,
        STOP,
        REJECT,
        ABORT,
        FINISH,
    }
}
