/*
 * Two enums; Off and Red are their zero, default values.
 */
namespace Virgo_DRT.Devices
{
    public enum LightState { Off, On, Blink }

    public enum LightType { Red, Yellow, Green, White, Blue, Buzzer }
}
