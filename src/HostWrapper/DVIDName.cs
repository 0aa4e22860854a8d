/*
 * String constants, each equal to its own identifier, so a constant's name and its text must
 * change together or code symbols stop matching the keys they produce. Because they are const,
 * their values are compiled into each caller, and changing one requires rebuilding every assembly
 * that uses it.
 */
namespace Virgo_DRT.HostWrapper
{
    public static class DVIDName
    {
        public const string EVENT_NAME = "EVENT_NAME";
        public const string MODE = "MODE";
        public const string STATUS = "STATUS";
        public const string CAR_ID = "CAR_ID";
        public const string WAFER_ID = "WAFER_ID";
        public const string LOT_ID = "LOT_ID";
        public const string OPERATOR_ID = "OPERATOR_ID";
        public const string PORT_ID = "PORT_ID";
        public const string SLOT_NO = "SLOT_NO";
        public const string SLOT_MAP = "SLOT_MAP";
        public const string PORT_CTGRY = "PORT_CTGRY";
        public const string LASERMARK1 = "LASERMARK1";
        public const string LASERMARK2 = "LASERMARK2";
        /// <summary>
        /// The START_ keys repeat CAR_ID, WAFER_ID and SLOT_NO with a prefix, so they are distinct
        /// keys from the plain ones.
        /// </summary>
        public const string START_CAR_ID = "START_CAR_ID";
        public const string START_WAFER_ID = "START_WAFER_ID";
        public const string START_SLOT_NO = "START_SLOT_NO";
        public const string RESULT_CAT = "RESULT_CAT";
        public const string REASON_CODE = "REASON_CODE";
        /// <summary>
        /// WAFER_DATA_01 through WAFER_DATA_25 use two-digit zero-padded suffixes, so a key built
        /// from an index needs it formatted as "00" (for example 7 gives WAFER_DATA_07). There are
        /// 25 of them, and index 26 has no constant.
        /// </summary>
        public const string WAFER_DATA_01 = "WAFER_DATA_01";
        public const string WAFER_DATA_02 = "WAFER_DATA_02";
        public const string WAFER_DATA_03 = "WAFER_DATA_03";
        public const string WAFER_DATA_04 = "WAFER_DATA_04";
        public const string WAFER_DATA_05 = "WAFER_DATA_05";
        public const string WAFER_DATA_06 = "WAFER_DATA_06";
        public const string WAFER_DATA_07 = "WAFER_DATA_07";
        public const string WAFER_DATA_08 = "WAFER_DATA_08";
        public const string WAFER_DATA_09 = "WAFER_DATA_09";
        public const string WAFER_DATA_10 = "WAFER_DATA_10";
        public const string WAFER_DATA_11 = "WAFER_DATA_11";
        public const string WAFER_DATA_12 = "WAFER_DATA_12";
        public const string WAFER_DATA_13 = "WAFER_DATA_13";
        public const string WAFER_DATA_14 = "WAFER_DATA_14";
        public const string WAFER_DATA_15 = "WAFER_DATA_15";
        public const string WAFER_DATA_16 = "WAFER_DATA_16";
        public const string WAFER_DATA_17 = "WAFER_DATA_17";
        public const string WAFER_DATA_18 = "WAFER_DATA_18";
        public const string WAFER_DATA_19 = "WAFER_DATA_19";
        public const string WAFER_DATA_20 = "WAFER_DATA_20";
        public const string WAFER_DATA_21 = "WAFER_DATA_21";
        public const string WAFER_DATA_22 = "WAFER_DATA_22";
        public const string WAFER_DATA_23 = "WAFER_DATA_23";
        public const string WAFER_DATA_24 = "WAFER_DATA_24";
        public const string WAFER_DATA_25 = "WAFER_DATA_25";
        public const string WAFER_MAP_DATA = "WAFER_MAP_DATA";
        /// <summary>
        /// DATA_FILE_NAME is a prefix of DATA_FILE_NAME_PATH, so matching keys by prefix instead of
        /// by equality would confuse the two.
        /// </summary>
        public const string DATA_FILE_NAME = "DATA_FILE_NAME";
        public const string DATA_FILE_NAME_PATH = "DATA_FILE_NAME_PATH";
        /// <summary>
        /// LEFT_POS_NAME and ARRIVE_POS_NAME form a pair of position keys, one for leaving and one
        /// for arriving.
        /// </summary>
        public const string LEFT_POS_NAME = "LEFT_POS_NAME";
        public const string ARRIVE_POS_NAME = "ARRIVE_POS_NAME";
    }

}
