/*
 * Combines power, on/off, match tune mode and two-byte position setting in one contract.
 */
namespace Virgo_DRT.Devices
{
    internal interface IPlasmaControl
    {
        float ReflectPower { get; }

        void SetPower(ushort val);

        bool SetPowerOnOff(bool on, out string str);

        void SetMatchWorkMode(Aitex.Core.Common.DeviceData.EnumRfMatchTuneMode mode);

        void SetPosition(byte c1, byte c2);
    }
}
