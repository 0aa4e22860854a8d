// Stands in for the vendor framework's DataCollectionManager (Aitex.Core.RT.DataCollection): records the DATA values subscribed with FLAG.SaveDB.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.DBCore;
using Aitex.Core.RT.Log;
using Aitex.Core.Util;

namespace Aitex.Core.RT.DataCollection
{
    /// <summary>
    /// Every second, polls the SaveDB values and writes those that changed since the last row as one row of table
    /// data_collection (time, data jsonb {key: value}); nothing is written while no value changes or while the
    /// database is not ready. Enums are written by name; a value that can't be written as JSON is left out.
    /// </summary>
    public class DataCollectionManager
    {
        private const int IntervalMs = 1000;
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            Converters = { new JsonStringEnumConverter() },
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        };

        private readonly Dictionary<string, string> _written = new Dictionary<string, string>();
        private PeriodicJob _job;

        /// <summary>dbName is the database DatabaseManager made and writes to.</summary>
        public void Initialize(string dbName)
        {
            LOG.Info($"Data collection into {dbName} every {IntervalMs} ms");
            _written.Clear();
            _job = new PeriodicJob(IntervalMs, Collect, "DataCollection", true, true);
        }

        public void Terminate()
        {
            _job?.Stop();
            _job = null;
        }

        private bool Collect()
        {
            if (!Singleton<DatabaseManager>.Instance.IsReady)
                return true;
            StringBuilder changed = new StringBuilder();
            foreach (KeyValuePair<string, object> item in Singleton<DataManager>.Instance.PollAll(SubscriptionAttribute.FLAG.SaveDB))
            {
                string json;
                try
                {
                    json = JsonSerializer.Serialize(item.Value, JsonOptions);
                }
                catch (Exception)
                {
                    continue;
                }
                if (_written.TryGetValue(item.Key, out string last) && last == json)
                    continue;
                changed.Append(changed.Length == 0 ? "{" : ",").Append(JsonSerializer.Serialize(item.Key)).Append(':').Append(json);
                _written[item.Key] = json;
            }
            if (changed.Length > 0)
                DatabaseManager.ExecuteNonQuery("INSERT INTO data_collection (time, data) VALUES (now(), $1::jsonb)", changed.Append('}').ToString());
            return true;
        }
    }
}
