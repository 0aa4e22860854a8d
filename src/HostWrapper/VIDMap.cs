/*
 * Holds a static table of SVID names for carrier ports 1 to 10, covering port state, current slot
 * map and current wafer id, plus one PORT_CATEGORY entry.
 */
using System.Collections.Generic;

namespace Virgo_DRT.HostWrapper
{
    public static class VIDMap
    {
        /// <summary>
        /// Contains 31 keys, all mapped to empty strings. The dictionary is public and mutable, and
        /// a duplicate key in this initializer would throw when the class is first used.
        /// </summary>
        public static Dictionary<string, string> SVID = new Dictionary<string, string>
        {
            {"CARRIER_PORT1_STATE", ""},
            {"CARRIER_PORT2_STATE", ""},
            {"CARRIER_PORT3_STATE", ""},
            {"CARRIER_PORT4_STATE", ""},
            {"CARRIER_PORT5_STATE", ""},
            {"CARRIER_PORT6_STATE", ""},
            {"CARRIER_PORT7_STATE", ""},
            {"CARRIER_PORT8_STATE", ""},
            {"CARRIER_PORT9_STATE", ""},
            {"CARRIER_PORT10_STATE", ""},

            {"CARRIER_PORT1_CURRENT_SLOTMAP", ""},
            {"CARRIER_PORT2_CURRENT_SLOTMAP", ""},
            {"CARRIER_PORT3_CURRENT_SLOTMAP", ""},
            {"CARRIER_PORT4_CURRENT_SLOTMAP", ""},
            {"CARRIER_PORT5_CURRENT_SLOTMAP", ""},
            {"CARRIER_PORT6_CURRENT_SLOTMAP", ""},
            {"CARRIER_PORT7_CURRENT_SLOTMAP", ""},
            {"CARRIER_PORT8_CURRENT_SLOTMAP", ""},
            {"CARRIER_PORT9_CURRENT_SLOTMAP", ""},
            {"CARRIER_PORT10_CURRENT_SLOTMAP", ""},

            {"CARRIER_PORT1_CURRENT_WAFERID", ""},
            {"CARRIER_PORT2_CURRENT_WAFERID", ""},
            {"CARRIER_PORT3_CURRENT_WAFERID", ""},
            {"CARRIER_PORT4_CURRENT_WAFERID", ""},
            {"CARRIER_PORT5_CURRENT_WAFERID", ""},
            {"CARRIER_PORT6_CURRENT_WAFERID", ""},
            {"CARRIER_PORT7_CURRENT_WAFERID", ""},
            {"CARRIER_PORT8_CURRENT_WAFERID", ""},
            {"CARRIER_PORT9_CURRENT_WAFERID", ""},
            {"CARRIER_PORT10_CURRENT_WAFERID", ""},

            {"PORT_CATEGORY", ""},
        };
    }
}
