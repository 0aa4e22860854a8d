// Stands in for the AdTec RF generator that AdTecGenerator (src/Devices/AdTecGenerator.cs) drives over RS-232.
using System.Text.RegularExpressions;

namespace Simulator
{
    /// <summary>
    /// Commands (each ended by '\r'): *** remote, MANUAL local, "dddd W" setpoint, G on, S off, Q status,
    /// N error reset, RESET. Only Q is answered: "CMEEEEE SSSSS FFFFF RRRRR 00000" + "\r\r"
    /// (C control mode, M 1 = RF on, EE error code, S setpoint, F forward, R reflected, in W).
    /// An unknown command gets "N" (rejected).
    /// </summary>
    public class AdTecGeneratorSim : SerialSim
    {
        private readonly object _lock = new object();
        private bool _remote;
        private bool _on;
        private int _setPoint;
        private int _reflected = 2;
        private int _errorCode;

        /// <summary>Line end of each reply (the driver's AsyncSerialPort terminator).</summary>
        private const string ReplyEnd = "\r\r";

        public AdTecGeneratorSim(string module, string path) : base(module, "Rf", path)
        {
        }

        public bool IsRemote { get { lock (_lock) return _remote; } }
        public bool IsOn { get { lock (_lock) return _on; } }
        public int SetPoint { get { lock (_lock) return _setPoint; } }

        /// <summary>Reflected power reported while RF is on.</summary>
        public int Reflected
        {
            get { lock (_lock) return _reflected; }
            set { lock (_lock) _reflected = value; }
        }

        /// <summary>Error code in the status (0 none, 99 safety lock warning); any other code also switches RF off.</summary>
        public int ErrorCode
        {
            get { lock (_lock) return _errorCode; }
            set
            {
                lock (_lock)
                {
                    _errorCode = value;
                    if (value != 0 && value != 99)
                        _on = false;
                }
            }
        }

        public string Status()
        {
            lock (_lock)
            {
                // digit 0: 1 in RS-232 remote (after ***), as the RT's EnumRfPowerControlMode.Remote
                return $"{(_remote ? '1' : '0')}{(_on ? '1' : '0')}000{_errorCode:D2} {_setPoint:D5} {(_on ? _setPoint : 0):D5} {(_on ? _reflected : 0):D5} 00000";
            }
        }

        protected override void OnCommand(string cmd)
        {
            if (cmd == "Q")
            {
                Send(Status() + ReplyEnd);
                return;
            }
            LogCommand(cmd);
            var sp = Regex.Match(cmd, @"^(\d+) W$");
            lock (_lock)
            {
                if (sp.Success)
                    _setPoint = int.Parse(sp.Groups[1].Value);
                else if (cmd == "***")
                    _remote = true;
                else if (cmd == "MANUAL")
                    _remote = false;
                else if (cmd == "G")
                    _on = _errorCode == 0 || _errorCode == 99;
                else if (cmd == "S")
                    _on = false;
                else if (cmd == "N")
                    _errorCode = 0;
                else if (cmd == "RESET")
                {
                    _on = false;
                    _errorCode = 0;
                }
                else if (cmd != "" && cmd != "HS")
                    Send("N" + ReplyEnd);
            }
        }
    }
}
