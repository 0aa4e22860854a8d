/*
 * Lookup tables and separators that translate between framework module, hand and code values and
 * the short text tokens of the robot controller's protocol. Extension uses delimiters to split
 * incoming messages, ModuleString to build outgoing position strings and StringModule to resolve
 * port tokens back to modules. ModuleString is many-to-one (both robot modules give "ROB", several
 * aligners give "ALIGN"), so it cannot be inverted. StringModule is the separate reverse map and
 * covers fewer tokens.
 */
using System.Collections.Generic;
using Aitex.Sorter.Common;
using MECF.Framework.Common.Equipment;

namespace Virgo_DRT.Device.YASKAWA
{
    public class Constant
    {
        /// <summary>
        /// "ALL" is both the ModuleString text for System and SystemInit and a StringModule key
        /// that resolves to System.
        /// </summary>
        public const string ALL = "ALL";
        public const string MAP = "MAPDT";

        public const string SYS = "SYSTEM";
        public const string STOWER = "STOWER";

        /// <summary>
        /// Order matters here: Extension reads index 0 (':') to find the end of the head and index
        /// 1 ('/') to split ABS detail fields. The last entry, EfemMessage.EOF, makes the
        /// terminator a split point too, so a split message ends with an empty field.
        /// </summary>
        public static readonly char[] delimiters = new char[] { ':', '/', '>', '|', EfemMessage.EOF };

        /// <summary>
        /// the relation of module and hardwarestring
        /// </summary>
        public static readonly Dictionary<ModuleName, string> ModuleString = new Dictionary<ModuleName, string>()
        {
            {ModuleName.System, ALL},
            {ModuleName.SystemInit, ALL},
            {ModuleName.Robot, "ROB"},
            {ModuleName.EfemRobot, "ROB"},

            {ModuleName.LoadPort1, "P1"},
            {ModuleName.LoadPort2, "P2"},
            {ModuleName.LLA, "LLA"},
            {ModuleName.LLB, "LLB"},


            {ModuleName.Aligner, "ALIGN"},
            {ModuleName.AlignerB, "ALIGN"},
            {ModuleName.Aligner2, "ALIGN2"},
            {ModuleName.Aligner1, "ALIGN"},
            {ModuleName.AL1, "ALIGN"},
            {ModuleName.AL2, "ALIGN2"},
            {ModuleName.PMA, "PMA"},
            {ModuleName.PMB, "PMB"}
        };

        /// <summary>
        /// Built with indexer assignments, so a repeated key overwrites instead of throwing: the
        /// second ["ALIGN"] replaces the first, and "ALIGN" resolves to AlignerB. Lookups are
        /// case-sensitive, and tokens such as "ROB" have no entry here.
        /// </summary>
        public static readonly Dictionary<string, ModuleName> StringModule = new Dictionary<string, ModuleName>()
        {
            [ALL] = ModuleName.System,
            ["System"] = ModuleName.System,

            ["P1"] = ModuleName.LoadPort1,
            ["P2"] = ModuleName.LoadPort2,
            ["LLA"] = ModuleName.LLA,
            ["LLB"] = ModuleName.LLB,


            ["ALIGN"] = ModuleName.Aligner,
            ["ALIGN"] = ModuleName.AlignerB,
            ["ALIGN2"] = ModuleName.Aligner2

        };

        /// <summary>
        /// Maps a Hand to the arm token used to name the robot arm in a command; only these three
        /// hands are mapped.
        /// </summary>
        public static readonly Dictionary<Hand, string> ArmString = new Dictionary<Hand, string>()
        {
            {Hand.Atm, "ARM1"},
            {Hand.UpperVacuum,"ARM2"},
            {Hand.LowerVacuum, "ARM3"},
        };

        public static readonly Dictionary<ExtendPos, string> ExtendPosString = new Dictionary<ExtendPos, string>();

        /// <summary>
        /// Reason codes carried in the factor field of NAK and CAN replies, each mapped to readable
        /// text.
        /// </summary>
        public static readonly Dictionary<string, string> FactorString = new Dictionary<string, string>()
        {
            { "MSG", "Message error"},
            { "NOREAD", "Communication not established" },
            { "NOINITCMPL", "Initialization not completed"},
            { "NOORGCMPL", "TODO" },
            { "VAC", "TODO"},
            { "AIR","TODO" },
            { "EMS", "TODO" },
            { "ERROR" , "TODO" },
            { "BUSY" , "Busy (Transfer system is in use)"},
            { "CMPL" , "TODO" },
            { "NOMAPCMPL" , "TODO" },
            { "NONWAF" , "NO wafer on the position" },
            { "WAFER" , "Wafer already existed"},
            { "NONPOD" , "TODO" },
            { "POD" , "TODO"},
            { "NOTINMOTION" , "TODO" },
            { "HOLD" , "TODO"},
            { "NOHOLD" , "TODO"},
            { "LLCLOSE" , "LL door closed state"},
            { "LLNOEXTEND" , "TODO"},
            { "REMOVE" , "TODO" },
            { "MAINTENANCE" , "Key switch is set o Mainte"},
            { "NOLINK" , "TODO"},
            { "ARMEXTEND" , "TODO" },
            { "POWER" , "TODO"},
            { "PRTWAF" , "TODO"},
            { "NOPOS" , "TODO"},
            { "NOFUNC" , "TODO"},
            { "PARAM_NG" , "Invalid parameters are included"},

        };

        #region ABS 编码解析

        /// <summary>
        /// Each key joins the "SYSTEM_" prefix with a four-hex-digit code, so a lookup must use the
        /// same combined form.
        /// </summary>
        public static readonly Dictionary<string, string> ABS_PARA1 = new Dictionary<string, string>()
        {
            {"SYSTEM_FF01" , "No specific route data or malfunction"},
            {"SYSTEM_FF10" , "Operation time out"},
            {"SYSTEM_FF11" , "Communication time out between PC for robot control and controller"},
            {"SYSTEM_FF12" , "Encoder battery error"},
            {"SYSTEM_FF13" , "Loss of encoder information"},
            {"SYSTEM_FF20" , "No data file of route"},
            {"SYSTEM_FF21" , "Serial number in route data is wrong"},
            {"SYSTEM_FF22" , "No line for serial number in route data"},
            {"SYSTEM_FF23" , "Discrepancy in serial number between route data and teaching data"},
            {"SYSTEM_FF30" , "Failure of pre-operation movement at the wrist in the robot"},
            {"SYSTEM_FF83" , "Inability of the robot to return origin"},
            {"SYSTEM_FFB0" , "Operation malfunction at fan in robot"},
            {"SYSTEM_FFF0" , "Alarm at Z-axis driver in the robot"},
            {"SYSTEM_FFFF" , "Robot control program malfunction"},
        };

        #endregion
    }

    
}
