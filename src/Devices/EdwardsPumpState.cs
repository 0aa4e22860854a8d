/*
 * Values count up from ON = 0, so ERROR is 5.
 */
namespace Virgo_DRT.Devices
{
    public enum EdwardsPumpState
    {
        ON = 0,
        OFF,
        Connected,
        Disconnected,
        Unknown,
        ERROR
    }
}
