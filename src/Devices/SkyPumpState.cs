/*
 * Same members and values as EdwardsPumpState: ON is 0 and ERROR is 5.
 */
namespace Virgo_DRT.Devices
{
    public enum SkyPumpState
    {
        ON = 0,
        OFF,
        Connected,
        Disconnected,
        Unknown,
        ERROR
    }
}
