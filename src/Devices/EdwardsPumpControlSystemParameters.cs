/*
 * Named integer constants with gaps between their values (1, 3, 4, 7, 8, 11, 14, 20), so treat
 * each as a separate code rather than as a contiguous range.
 */
namespace Virgo_DRT.Devices
{
    internal static class EdwardsPumpControlSystemParameters
    {
        public const int System_Node = 1;//System_Node
        public const int Dry_Pump_Current = 3;
        public const int Dry_Pump_Power = 4;
        public const int Booster_Current = 7;
        public const int Booster_Power = 8;
        public const int Dry_Pump_Control = 11;
        public const int Dry_Pump_Run_hours = 14;
        public const int Number_of_pump_starts = 20;
    }
}
