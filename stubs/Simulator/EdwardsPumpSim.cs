// Stands in for the Edwards dry pump that EdwardsPump (src/Devices/EdwardsPump.cs) drives over RS-232.
namespace Simulator
{
    /// <summary>
    /// Commands (each ended by "\r\n"): !C1 take control, !C0 release it, !P1 pump on, !P0 / !P2 pump off,
    /// ?P pump state, / reset. Replies (each ended by "\r\n"): ?P gets "P0" stopped, "P1" running, "P2" stopped
    /// by a fault; the others get "*" accepted or "#n" rejected (1 fault, 2 no control, 9 unknown command).
    /// A pump with a fault reports P2 and refuses !P1 until reset.
    /// </summary>
    public class EdwardsPumpSim : DryPumpSim
    {
        private bool _control;

        public EdwardsPumpSim(string module, string path) : base(module, "EdwardsPump", path)
        {
        }

        protected override void OnCommand(string cmd)
        {
            string reply;
            lock (_lock)
            {
                if (cmd == "?P")
                {
                    Send((_fault ? "P2" : _running ? "P1" : "P0") + "\r\n");
                    return;
                }
                if (cmd == "!C1" || cmd == "!C0")
                {
                    _control = cmd == "!C1";
                    reply = "*";
                }
                else if (cmd == "!P1")
                {
                    reply = !_control ? "#2" : _fault ? "#1" : "*";
                    _running |= reply == "*";
                }
                else if (cmd == "!P0" || cmd == "!P2")
                {
                    reply = _control ? "*" : "#2";
                    _running &= !_control;
                }
                else if (cmd == "/")
                {
                    _fault = false;
                    reply = "*";
                }
                else
                {
                    reply = cmd == "" ? null : "#9";
                }
            }
            LogCommand(cmd);
            if (reply != null)
                Send(reply + "\r\n");
        }
    }
}
