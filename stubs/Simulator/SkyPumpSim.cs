// Stands in for the Sky dry pump that SkyPump (src/Devices/SkyPump.cs) drives over RS-232.
using System.Text;

namespace Simulator
{
    /// <summary>
    /// Commands (each ended by '\r'): @00CON_FDP_ON, @00CON_FDP_OFF, @00READ_RUN_PARA.
    /// Replies, each one frame = text + one check byte + "\r\n": "@00FDP_ONOK" (14 bytes), "@00FDP_OFFOK" (15 bytes),
    /// "@00RUN_PARA" (40 bytes): 11-12 dry pump current, 13-14 Roots current, 15-17 dry pump temperature,
    /// 18-20 Roots temperature, 21-22 N2 flow, 23-26 pressure, 27-31 run time (ASCII digits), 32 ErrSta1,
    /// 33 ErrSta2, 34 RunSta (b7 remote, b6 dry pump on, b5 Roots on, b4 cooling valve, b1 fault), 35 0,
    /// 36 ErrSta3, 37 check byte, 38-39 CR LF.
    /// A fault sets RunSta b1 and ErrSta1 b1 (E-stop); a pump with a fault acks ON without starting.
    /// </summary>
    public class SkyPumpSim : DryPumpSim
    {
        public SkyPumpSim(string module, string path) : base(module, "DryPump", path)
        {
        }

        private static byte[] Frame(string text, params byte[] raw)
        {
            var f = new byte[text.Length + raw.Length + 3];
            Encoding.ASCII.GetBytes(text, 0, text.Length, f, 0);
            raw.CopyTo(f, text.Length);
            int sum = 0;
            for (int i = 0; i < f.Length - 3; i++)
                sum += f[i];
            f[f.Length - 3] = (byte)(sum & 0x7F | 0x20);   // check byte, kept printable so it is never CR or LF
            f[f.Length - 2] = (byte)'\r';
            f[f.Length - 1] = (byte)'\n';
            return f;
        }

        public byte[] RunParameters()
        {
            lock (_lock)
            {
                string text = "@00RUN_PARA" + (_running ? "2515045040200100" : "0000025025000100") + "00000";
                byte err1 = (byte)(_fault ? 0x02 : 0x00);
                byte runSta = (byte)(0x80 | (_running ? 0x70 : 0x00) | (_fault ? 0x02 : 0x00));
                return Frame(text, err1, 0x00, runSta, 0x00, 0x00);
            }
        }

        protected override void OnCommand(string cmd)
        {
            if (cmd == "@00READ_RUN_PARA")
            {
                Send(RunParameters());
                return;
            }
            LogCommand(cmd);
            if (cmd == "@00CON_FDP_ON")
            {
                lock (_lock)
                    _running = !_fault;
                Send(Frame("@00FDP_ONOK"));
            }
            else if (cmd == "@00CON_FDP_OFF")
            {
                lock (_lock)
                    _running = false;
                Send(Frame("@00FDP_OFFOK"));
            }
        }
    }
}
