/*
 * Fixed strings for a pump serial command set: queries begin with '?', commands begin with '!',
 * and reset is the single character '/'. The CR LF terminator is kept as its own constant, and
 * none of the message strings contain it.
 */
namespace Virgo_DRT.Devices
{
    internal static class EdwardsPumpMessage
    {
        public const string EOF = "\r\n";

        public const string RESET = "/";

        public const string QUERY_Alarm_Status = "?A";

        public const string QUERY_Bitfield_Status = "?B";

        public const string QUERY_Control_Status = "?C";

        public const string QUERY_Gas_ballast_Status = "?D";

        public const string QUERY_Gate_valve_Status = "?G";

        public const string QUERY_Nitrogen_supply_Status = "?N";

        public const string QUERY_On_process_Status = "?O";

        public const string QUERY_Pump_Status = "?P";

        public const string QUERY_Run_til_crash_Status = "?R";

        public const string QUERY_Inlet_purge_Status = "?U";

        public const string QUERY_Pump_node_type = "?T";

        public const string QUERY_Value = "?V";

        public const string QUERY_Serial_Number = "?S";

        public const string QUERY_Information = "?I";

        public const string QUERY_Format_mode = "?F";

        /// <summary>
        /// Take and release control differ only in the final digit: 1 takes control and 0 releases
        /// it.
        /// </summary>
        public const string COMMAND_Release_Control = "!C0";

        public const string COMMAND_Take_Control = "!C1";

        /// <summary>
        /// This command and the other bare two-character commands below end at the command letter
        /// with no value embedded, unlike !C0/!C1 and !P0/!P1/!P2.
        /// </summary>
        public const string COMMAND_Gas_ballast = "!D";

        public const string COMMAND_Equipment = "!E";

        public const string COMMAND_Format_mode = "!F";

        public const string COMMAND_Gate_valve = "!G";

        public const string COMMAND_Reserved = "!L";

        public const string COMMAND_Simulation_mode = "!M";

        public const string COMMAND_Nitrogen_supply = "!N";

        public const string COMMAND_On_process = "!O";

        /// <summary>
        /// The three pump switch strings share the !P prefix and differ only in the trailing digit:
        /// 1, 0 or 2.
        /// </summary>
        public const string COMMAND_Switch_on_Pump = "!P1";

        public const string COMMAND_Switch_off_Pump_Auto_shut_down = "!P0";

        public const string COMMAND_Switch_off_Pump_Fast_shut_down = "!P2";

        public const string COMMAND_Run_til_crash = "!R";

        public const string COMMAND_Reserved_do_not_use = "!T";

        public const string COMMAND_Inlet_purge = "!U";

        public const string COMMAND_Terminate_protocol = "!XO";

        /// <summary>
        /// The short and long reply settings equal COMMAND_Format_mode "!F" with 0 or 1 appended,
        /// so they must stay in step with that prefix.
        /// </summary>
        public const string SET_SHORT_REPLY = "!F0";

        public const string SET_LONG_REPLY = "!F1";

    }
}
