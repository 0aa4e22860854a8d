extern alias sim;
using System;
using System.Diagnostics;
using System.Threading;
using Aitex.Core.RT.DBCore;
using Aitex.Core.Util;
using Npgsql;
using sim::Simulator;
using Virgo_DRT.Instances;
using Xunit;

namespace Virgo_DRT.Tests
{
    // The program as it runs: the stand-ins (PLCs, serial devices, EFEM) in this process, then the program's own
    // ToolLoader.Initialize() with the shipped config, once per test run; Terminate() at the end.
    public class ProgramFixture : IDisposable
    {
        private readonly ToolLoader _loader = new ToolLoader();

        public ProgramFixture()
        {
            // The time is taken before anything starts, so every database row of this run is
            // newer.
            StartTime = DateTime.UtcNow;
            Sim = new SimulatorHost();
            // The simulators run before Initialize, so the program's connections find their
            // devices.
            Sim.Start();
            _loader.Initialize();
        }

        public SimulatorHost Sim { get; }

        /// <summary>When the start began (UTC): database rows from this run are newer.</summary>
        public DateTime StartTime { get; }

        /// <summary>
        /// The condition is polled every 50 ms and checked once more after the timeout. A timeout
        /// of 0 still checks once.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMs = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                if (condition())
                    return true;
                Thread.Sleep(50);
            }
            return condition();
        }

        /// <summary>The first column of the first row of a query on the program's database ($1, $2... are args); null for no row.</summary>
        public static object Scalar(string sql, params object[] args)
        {
            using NpgsqlConnection db = new NpgsqlConnection(Singleton<DatabaseManager>.Instance.ConnectionString);
            db.Open();
            using NpgsqlCommand cmd = new NpgsqlCommand(sql, db);
            foreach (object arg in args)
                cmd.Parameters.Add(new NpgsqlParameter { Value = arg });
            object value = cmd.ExecuteScalar();
            // SQL NULL is returned as null, the same as no row.
            return value is DBNull ? null : value;
        }

        public void Dispose()
        {
            // The program stops before the simulators it talks to.
            _loader.Terminate();
            Sim.Stop();
        }
    }

    /// <summary>
    /// Every class in the "Program" collection shares one fixture, and xUnit does not run them in
    /// parallel.
    /// </summary>
    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }
}
