/*
 * Members carry explicit byte-sized codes rather than 0-based indexes.
 */
namespace Virgo_DRT.Devices.IODevices
{
    public enum BlockType
    {
        CIO = 0x30,
        WR = 0x31,
        D = 0x82
    }
}
