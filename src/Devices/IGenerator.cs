/*
 * An RF generator contract: read-only on-state and power readings, setters, and SetPowerOnOff
 * returning success plus an out string.
 */
namespace Virgo_DRT.Devices
{
    interface IGenerator
    {
        bool IsRfOn { get; }

        float PowerSetPoint { get; }

        float RFForwardPower { get; }

        float RFReflectPower { get; }

        bool SetPowerOnOff(bool on, out string str);

        void SetRfMode(Aitex.Core.Common.DeviceData.RfMode mode);

        void SetPower(ushort val);
    }
}
