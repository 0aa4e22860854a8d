// Stands in for the vendor framework's JobDataRecorder (MECF.Framework.Common.DBCore): process jobs in table pj_data (Config/DBModel.sql).
using Aitex.Core.RT.DBCore;

namespace MECF.Framework.Common.DBCore
{
    public static class JobDataRecorder
    {
        public static void StartPJ(string guid, string carrierGuid, string cjGuid, string pjName, string source, string destination, int waferCount)
        {
            DatabaseManager.ExecuteNonQuery(
                "INSERT INTO pj_data (guid, carrier_data_guid, cj_data_guid, pj_name, source, destination, wafer_count, start_time) " +
                "VALUES ($1, $2, $3, $4, $5, $6, $7, now())",
                guid, carrierGuid, cjGuid, pjName, source, destination, waferCount);
        }

        public static void EndPJ(string guid)
        {
            DatabaseManager.ExecuteNonQuery("UPDATE pj_data SET end_time = now() WHERE guid = $1", guid);
        }

        public static void EndPJ(string guid, int abortedWaferCount, int unprocessedWaferCount)
        {
            DatabaseManager.ExecuteNonQuery(
                "UPDATE pj_data SET end_time = now(), wafer_aborted_count = $2, wafer_unprocessed_count = $3 WHERE guid = $1",
                guid, abortedWaferCount, unprocessedWaferCount);
        }
    }
}
