// Stands in for the devices of the tool: starts the PLC and serial stand-ins of PMA and PMB and the EFEM controller (used by Program and by the tests).
using System;
using System.Collections.Generic;
using System.IO;

namespace Simulator
{
    /// <summary>The stand-ins of one chamber: its PLC and its serial devices.</summary>
    public class PmSim
    {
        public string Name { get; }
        public FinsPlcSim Plc { get; }
        public AdTecGeneratorSim Rf { get; }
        public AdTecMatchSim Match { get; }
        public SkyPumpSim DryPump { get; }
        public EdwardsPumpSim EdwardsPump { get; }

        /// <summary>Serial stand-ins started with this chamber; add one more here.</summary>
        public List<SerialSim> Devices { get; } = new List<SerialSim>();

        public PmSim(string name, int plcPort, string ptyDir)
        {
            Name = name;
            Plc = new FinsPlcSim(name, plcPort);
            Rf = new AdTecGeneratorSim(name, Path.Combine(ptyDir, name + ".Rf"));
            Match = new AdTecMatchSim(name, Path.Combine(ptyDir, name + ".Match"));
            DryPump = new SkyPumpSim(name, Path.Combine(ptyDir, name + ".DryPump"));
            EdwardsPump = new EdwardsPumpSim(name, Path.Combine(ptyDir, name + ".EdwardsPump"));
            Devices.Add(Rf);
            Devices.Add(Match);
            Devices.Add(DryPump);
            Devices.Add(EdwardsPump);
        }
    }

    /// <summary>
    /// Starts and stops the stand-ins of PMA (PLC on 127.0.0.1:9600) and PMB (9601), serial devices on
    /// ptys &lt;ptyDir&gt;/&lt;PM&gt;.Rf, .Match, .DryPump (Sky), .EdwardsPump (the RT's ends; the stand-ins use the ".sim" twins).
    /// The EFEM controller listens on 127.0.0.1:13001 (EFEM.IPAddress). Other ports and pty folder: the constructor's arguments.
    /// </summary>
    public class SimulatorHost : IDisposable
    {
        public const string DefaultPtyDir = "/tmp/virgo";

        public PmSim PMA { get; }
        public PmSim PMB { get; }
        public EfemSim Efem { get; }

        private Action<string> _log;

        public SimulatorHost(string ptyDir = DefaultPtyDir, int pmaPlcPort = 9600, int pmbPlcPort = 9601, int efemPort = EfemSim.DefaultPort)
        {
            PMA = new PmSim("PMA", pmaPlcPort, ptyDir);
            PMB = new PmSim("PMB", pmbPlcPort, ptyDir);
            Efem = new EfemSim(efemPort);
        }

        public IEnumerable<PmSim> Modules => new[] { PMA, PMB };

        public PmSim this[string pm]
        {
            get
            {
                foreach (var m in Modules)
                    if (string.Equals(m.Name, pm, StringComparison.OrdinalIgnoreCase))
                        return m;
                return null;
            }
        }

        /// <summary>Told about each command the serial stand-ins receive, except the periodic polls, and each EFEM frame.</summary>
        public Action<string> Log
        {
            get => _log;
            set
            {
                _log = value;
                Efem.Log = value;
                foreach (var m in Modules)
                    foreach (var d in m.Devices)
                        d.Log = value;
            }
        }

        public void Start()
        {
            try
            {
                foreach (var m in Modules)
                {
                    m.Plc.Start();
                    foreach (var d in m.Devices)
                        d.Start();
                }
                Efem.Start();
            }
            catch
            {
                Stop();
                throw;
            }
        }

        public void Stop()
        {
            Efem.Stop();
            foreach (var m in Modules)
            {
                m.Plc.Stop();
                foreach (var d in m.Devices)
                    d.Stop();
            }
        }

        public void Dispose() => Stop();
    }
}
