/*
 * Members number from PROCESS = 0 through Mfc4 = 8.
 */
namespace Virgo_DRT.Devices
{
    internal enum ValveType
    {
        PROCESS,
        FAST_PUMP,
        SOFT_PUMP,
        FAST_VENT,
        PURGE,
        Mfc1,
        Mfc2,
        Mfc3,
        Mfc4
    }
}
