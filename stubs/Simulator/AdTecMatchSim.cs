// Stands in for the AdTec RF match that AdTecMatch (src/Devices/AdTecMatch.cs) drives over RS-232.
using System.Globalization;
using System.Threading;

namespace Simulator
{
    /// <summary>
    /// Commands (each ended by '\r'): $APRR read positions, $APGR + C1*10 + C2*10 (3 hex digits each) write
    /// positions, S3 start the status stream, SP stop it, L auto, M manual, G preset, P&lt;n&gt; preset memory.
    /// Replies, each ended by '\r': "$APRR" + C1*10 + C2*10 as 3 hex digits each; while streaming, every
    /// <see cref="StreamInterval"/> ms a 47-char status line: "S3" (0-1), "00" (2-3), status (4-5, "80" = manual,
    /// else "00"), C1 (6-8), C2 (9-11) in hex tenths, zeros (12-43), Vpp 0 (44-46, 3 hex digits).
    /// </summary>
    public class AdTecMatchSim : SerialSim
    {
        private readonly object _lock = new object();
        private float _c1 = 50f;
        private float _c2 = 25f;
        private bool _manual;
        private Timer _stream;
        private bool _streaming;

        private const int StreamInterval = 1000;

        public AdTecMatchSim(string module, string path) : base(module, "Match", path)
        {
        }

        public float C1 { get { lock (_lock) return _c1; } set { lock (_lock) _c1 = value; } }
        public float C2 { get { lock (_lock) return _c2; } set { lock (_lock) _c2 = value; } }
        public bool IsManual { get { lock (_lock) return _manual; } set { lock (_lock) _manual = value; } }
        public bool IsStreaming { get { lock (_lock) return _streaming; } }

        public override void Start()
        {
            base.Start();
            _stream = new Timer(_ => StreamTick(), null, StreamInterval, StreamInterval);
        }

        public override void Stop()
        {
            _stream?.Dispose();
            _stream = null;
            base.Stop();
        }

        private static string Hex3(float v) => ((int)System.Math.Round(v * 10) & 0xFFF).ToString("X3");

        public string Positions()
        {
            lock (_lock)
                return "$APRR" + Hex3(_c1) + Hex3(_c2);
        }

        public string StatusLine()
        {
            lock (_lock)
                return "S300" + (_manual ? "80" : "00") + Hex3(_c1) + Hex3(_c2) + new string('0', 32) + "000";
        }

        private void StreamTick()
        {
            if (IsStreaming)
                Send(StatusLine() + "\r");
        }

        protected override void OnCommand(string cmd)
        {
            if (cmd == "$APRR")
            {
                Send(Positions() + "\r");
                return;
            }
            LogCommand(cmd);
            lock (_lock)
            {
                if (cmd.StartsWith("$APGR") && cmd.Length >= 11)
                {
                    _c1 = int.Parse(cmd.Substring(5, 3), NumberStyles.HexNumber) * 0.1f;
                    _c2 = int.Parse(cmd.Substring(8, 3), NumberStyles.HexNumber) * 0.1f;
                }
                else if (cmd == "S3")
                    _streaming = true;
                else if (cmd == "SP")
                    _streaming = false;
                else if (cmd == "L")
                    _manual = false;
                else if (cmd == "M")
                    _manual = true;
            }
        }
    }
}
