// Stands in for the vendor framework's WaferDataRecorder (MECF.Framework.Common.DBCore): wafers in table wafer_data (Config/DBModel.sql).
using Aitex.Core.RT.DBCore;

namespace MECF.Framework.Common.DBCore
{
    public static class WaferDataRecorder
    {
        /// <summary>Binds the wafer to the process job, adding the wafer's row if it has none yet.</summary>
        public static void SetPjInfo(string guid, string pjGuid)
        {
            DatabaseManager.ExecuteNonQuery(
                "INSERT INTO wafer_data (guid, pj_data_guid, create_time) VALUES ($1, $2, now()) " +
                "ON CONFLICT (guid) DO UPDATE SET pj_data_guid = EXCLUDED.pj_data_guid",
                guid, pjGuid);
        }
    }
}
