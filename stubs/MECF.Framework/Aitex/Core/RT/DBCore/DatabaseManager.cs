// Stands in for the vendor framework's DatabaseManager (Aitex.Core.RT.DBCore): the PostgreSQL history database, made and shaped at start.
using System;
using System.IO;
using Aitex.Core.RT.Log;
using Aitex.Core.Util;
using Npgsql;

namespace Aitex.Core.RT.DBCore
{
    /// <summary>
    /// Initialize creates the database on the server that the connection string names if it is missing and runs
    /// the model file (which must be safe to run again). A server that can't be reached is logged and leaves the
    /// manager not ready: the recorders then write nothing and the program goes on.
    /// </summary>
    public class DatabaseManager
    {
        public bool IsReady { get; private set; }

        /// <summary>The connection string to the program's own database.</summary>
        public string ConnectionString { get; private set; }

        public void Initialize(string connectionString, string dbName, string sqlFile)
        {
            try
            {
                using (NpgsqlConnection server = new NpgsqlConnection(connectionString))
                {
                    server.Open();
                    using NpgsqlCommand exists = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = $1", server);
                    exists.Parameters.Add(new NpgsqlParameter { Value = dbName });
                    if (exists.ExecuteScalar() == null)
                    {
                        using NpgsqlCommand create = new NpgsqlCommand($"CREATE DATABASE \"{dbName.Replace("\"", "\"\"")}\"", server);
                        create.ExecuteNonQuery();
                        LOG.Info($"Database {dbName} created");
                    }
                }
                ConnectionString = new NpgsqlConnectionStringBuilder(connectionString) { Database = dbName }.ConnectionString;
                using (NpgsqlConnection db = new NpgsqlConnection(ConnectionString))
                {
                    db.Open();
                    using NpgsqlCommand model = new NpgsqlCommand(File.ReadAllText(sqlFile), db);
                    model.ExecuteNonQuery();
                }
                IsReady = true;
                LOG.Info($"Database {dbName} ready");
            }
            catch (Exception ex)
            {
                IsReady = false;
                LOG.Error($"Database {dbName} can not be used, nothing will be recorded: {ex.Message}");
            }
        }

        public void Terminate()
        {
            IsReady = false;
            NpgsqlConnection.ClearAllPools();
        }

        /// <summary>Runs one statement with positional parameters ($1, $2...; null is NULL). False, logged, when it fails or the database is not ready.</summary>
        public static bool ExecuteNonQuery(string sql, params object[] args)
        {
            DatabaseManager manager = Singleton<DatabaseManager>.Instance;
            if (!manager.IsReady)
                return false;
            try
            {
                using NpgsqlConnection db = new NpgsqlConnection(manager.ConnectionString);
                db.Open();
                using NpgsqlCommand cmd = new NpgsqlCommand(sql, db);
                foreach (object arg in args)
                    cmd.Parameters.Add(new NpgsqlParameter { Value = arg ?? DBNull.Value });
                cmd.ExecuteNonQuery();
                return true;
            }
            catch (Exception ex)
            {
                LOG.Error($"Database write failed: {sql}", ex);
                return false;
            }
        }
    }
}
