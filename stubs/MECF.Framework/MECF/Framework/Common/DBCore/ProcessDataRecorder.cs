// Stands in for the vendor framework's ProcessDataRecorder (MECF.Framework.Common.DBCore): recipe runs in table process_data (Config/DBModel.sql).
using Aitex.Core.RT.DBCore;

namespace MECF.Framework.Common.DBCore
{
    public static class ProcessDataRecorder
    {
        /// <summary>A run of recipe recipeName on the wafer (may be null) in processIn (the recipe's folder).</summary>
        public static void Start(string guid, string recipeName, string waferDataGuid, string processIn)
        {
            DatabaseManager.ExecuteNonQuery(
                "INSERT INTO process_data (guid, recipe_name, wafer_data_guid, process_in, process_begin_time) VALUES ($1, $2, $3, $4, now())",
                guid, recipeName, waferDataGuid, processIn);
        }

        public static void UpdateStatus(string guid, string status)
        {
            DatabaseManager.ExecuteNonQuery("UPDATE process_data SET process_status = $2 WHERE guid = $1", guid, status);
        }

        public static void End(string guid, string status)
        {
            DatabaseManager.ExecuteNonQuery("UPDATE process_data SET process_status = $2, process_end_time = now() WHERE guid = $1", guid, status);
        }
    }
}
