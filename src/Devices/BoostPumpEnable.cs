/*
 * A two-state switch for a boost pump: Disable is 0, Enable is 1.
 */
namespace Virgo_DRT.Devices
{
    public enum BoostPumpEnable
    {
        Disable = 0,
        Enable = 1,
    }
}
