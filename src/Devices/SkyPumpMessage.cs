/*
 * Fixed pump protocol strings, each beginning with @00. The CR LF terminator is a separate
 * constant and appears in none of them.
 */
namespace Virgo_DRT.Devices
{
    internal static class SkyPumpMessage
    {
        public const string EOF = "\r\n";

        public const string SET_ON = "@00CON_FDP_ON";
        public const string SET_OFF = "@00CON_FDP_OFF";
        public const string GET_ON = "@00FDP_ONOK";
        public const string GET_OFF = "@00FDP_OFFOK";
        public const string READ_DATA = "@00READ_RUN_PARA";
        public const string GET_DATA = "@00RUN_PARA";
    }
}
