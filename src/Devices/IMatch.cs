/*
 * A match contract with a read-write tune mode and a setter for a two-byte position.
 */
namespace Virgo_DRT.Devices
{
    interface IMatch
    {
        Aitex.Core.Common.DeviceData.EnumRfMatchTuneMode WorkMode { get; set; }

        void SetPosition(byte c1, byte c2);
    }
}
