/*
 * Generator enums; a default GeneratorStatus is Unknown, its zero value.
 */
namespace Virgo_DRT.Devices
{
    public enum GeneratorControlMode
    {
        Manual,
        Analog,
        RS232
    }

    public enum GeneratorStatus
    {
        Unknown,
        OFF,
        ON,
        ERROR
    }
}
