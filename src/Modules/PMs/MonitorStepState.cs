/*
 * Three outcomes; Continue is the zero value and the default.
 */
namespace Virgo_DRT.Modules.PMs
{
    public enum MonitorStepState
    {
        Continue,

        Failed,

        Break,
    }
}
