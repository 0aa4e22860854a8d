/*
 * Seven steps from Source to Target, valued 0 through 6 in declaration order.
 */
namespace Virgo_DRT.Scheduler
{
    public enum StepID
    {
        Source,

        LoadlockIn,

        ProcessA,

        ProcessB,

        ProcessC,

        LoadlockOut,

        Target
    }
}
