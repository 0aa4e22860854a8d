// Stands in for the tool's hardware: console that starts the device stand-ins of PMA, PMB and the EFEM and sets their inputs.
//
// Usage: Simulator [ptyDir=/tmp/virgo] [pmaPlcPort=9600] [pmbPlcPort=9601] [efemPort=13001]
//   PMA's PLC (IO provider System.io1) on 127.0.0.1:9600, PMB's (System.io2) on 127.0.0.1:9601;
//   serial devices on ptys made by socat, the RT opening <ptyDir>/<PM>.Rf, <PM>.Match, <PM>.DryPump (Sky),
//   <PM>.EdwardsPump;
//   the EFEM controller on 127.0.0.1:13001 (EFEM.IPAddress).
//
// Commands on standard input, one a line (PM is PMA or PMB):
//   PM bit ADDR 0|1        set a PLC bit: CIO20.03, W20.03 (WR), 20.03 (CIO)
//   PM word ADDR N         set a PLC word: D2000 (DM), W20, CIO20
//   PM real ADDR X         set a REAL: ADDR = low 16 bits, ADDR+1 = high 16 bits of the float
//   PM show ADDR [real]    read back a bit (W0.00), a word (D1000) or a REAL (D1000 real)
//   PM rf                  show the generator; PM rf reflect W: reflected power while on; PM rf error N: error code
//   PM match               show the match; PM match C1 C2: set its positions; PM match manual 0|1: its front panel's mode
//   PM pump                show the dry pump; PM pump run 0|1; PM pump fault 0|1
//   PM edwards             show the Edwards pump; PM edwards run 0|1; PM edwards fault 0|1
//   efem                   show the EFEM: link, cassettes, maps, system inputs, tower
//   efem cassette 1|2 0|1 [WS150|WS200|WS300]   place (1) or remove (0) a cassette on P1/P2 (sends its EVT)
//   efem map 1|2 DIGITS    map the port's next Sense reports, slot 1 first (1100 = wafers in slots 1 and 2)
//   efem system [vacuum|cda|sidedoor|frontdoor 0|1]   set a system input, then send the SYSTEM EVT
//   efem lamp LAMP ON|OFF|BLINK   set a tower lamp (RED GREEN YELLOW BLUE WHITE BUZZER1), then send the SYSTEM EVT
//   efem fail NAK|CAN|ABS FACTOR [WORD]   answer the next command (of WORD, e.g. PICK) with NAK/CAN, or end it with ABS, and FACTOR
//   efem version           send the version reply again
//   help                   this list
//   quit                   stop everything (also on Ctrl-C or SIGTERM; end of input keeps running)
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

namespace Simulator
{
    public static class Program
    {
        private const string Help =
@"PM bit ADDR 0|1      set a PLC bit (CIO20.03, W20.03)
PM word ADDR N       set a PLC word (D2000)
PM real ADDR X       set a REAL in ADDR (low word) and ADDR+1 (high word)
PM show ADDR [real]  read back a bit, a word or a REAL
PM rf [reflect W | error N]   show / set the generator's reflected power or error code
PM match [C1 C2 | manual 0|1]   show / set the match positions or its manual mode
PM pump [run 0|1 | fault 0|1] show / set the dry pump
PM edwards [run 0|1 | fault 0|1] show / set the Edwards pump
efem                 show the EFEM stand-in
efem cassette 1|2 0|1 [WS150|WS200|WS300]   place / remove a cassette
efem map 1|2 DIGITS  map data for the port's next Sense (1100 = slots 1 and 2)
efem system [vacuum|cda|sidedoor|frontdoor 0|1]   send the SYSTEM status
efem lamp LAMP ON|OFF|BLINK   set a tower lamp and send the SYSTEM status
efem fail NAK|CAN|ABS FACTOR [WORD]   fail the next command (of WORD)
efem version         send the version reply again
help | quit          (PM = PMA or PMB)";

        public static int Main(string[] args)
        {
            var host = new SimulatorHost(
                args.Length > 0 ? args[0] : SimulatorHost.DefaultPtyDir,
                args.Length > 1 ? int.Parse(args[1]) : 9600,
                args.Length > 2 ? int.Parse(args[2]) : 9601,
                args.Length > 3 ? int.Parse(args[3]) : EfemSim.DefaultPort);
            host.Log = Console.WriteLine;
            host.Start();
            Action<PosixSignalContext> stop = c =>
            {
                host.Stop();
                Environment.Exit(0);
            };
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, stop);
            using var intr = PosixSignalRegistration.Create(PosixSignal.SIGINT, stop);
            foreach (var m in host.Modules)
                Console.WriteLine($"{m.Name}: PLC 127.0.0.1:{m.Plc.Port}, {m.Rf.Path}, {m.Match.Path}, {m.DryPump.Path}, {m.EdwardsPump.Path}");
            Console.WriteLine($"EFEM: 127.0.0.1:{host.Efem.Port}");
            Console.WriteLine("type help for the commands");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line == "quit")
                {
                    host.Stop();
                    return 0;
                }
                if (line == "")
                    continue;
                try
                {
                    Console.WriteLine(Execute(host, line.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + ex.Message);
                }
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static string Execute(SimulatorHost host, string[] a)
        {
            if (a[0] == "efem")
                return ExecuteEfem(host.Efem, a);
            if (a[0] == "help" || a.Length < 2)
                return Help;
            var pm = host[a[0]] ?? throw new ArgumentException("no module " + a[0]);
            var inv = CultureInfo.InvariantCulture;
            switch (a[1])
            {
                case "bit":
                    pm.Plc.SetBit(a[2], a[3] == "1" || a[3] == "true");
                    return $"{a[2]} = {(pm.Plc.GetBit(a[2]) ? 1 : 0)}";
                case "word":
                    pm.Plc.SetWord(a[2], (short)int.Parse(a[3], inv));
                    return $"{a[2]} = {pm.Plc.GetWord(a[2])}";
                case "real":
                    pm.Plc.SetReal(a[2], float.Parse(a[3], inv));
                    return $"{a[2]} = {pm.Plc.GetReal(a[2]).ToString(inv)}";
                case "show":
                    if (a.Length > 3 && a[3] == "real")
                        return $"{a[2]} = {pm.Plc.GetReal(a[2]).ToString(inv)}";
                    if (a[2].Contains('.'))
                        return $"{a[2]} = {(pm.Plc.GetBit(a[2]) ? 1 : 0)}";
                    return $"{a[2]} = {pm.Plc.GetWord(a[2])}";
                case "rf":
                    if (a.Length > 3 && a[2] == "reflect")
                        pm.Rf.Reflected = int.Parse(a[3], inv);
                    else if (a.Length > 3 && a[2] == "error")
                        pm.Rf.ErrorCode = int.Parse(a[3], inv);
                    return $"{pm.Name}.Rf {(pm.Rf.IsOn ? "on" : "off")}, remote {pm.Rf.IsRemote}, status [{pm.Rf.Status()}]";
                case "match":
                    if (a.Length > 3 && a[2] == "manual")
                        pm.Match.IsManual = a[3] == "1";
                    else if (a.Length > 3)
                    {
                        pm.Match.C1 = float.Parse(a[2], inv);
                        pm.Match.C2 = float.Parse(a[3], inv);
                    }
                    return $"{pm.Name}.Match C1 {pm.Match.C1.ToString(inv)}, C2 {pm.Match.C2.ToString(inv)}, streaming {pm.Match.IsStreaming}, manual {pm.Match.IsManual}";
                case "pump":
                    if (a.Length > 3 && a[2] == "run")
                        pm.DryPump.IsRunning = a[3] == "1";
                    else if (a.Length > 3 && a[2] == "fault")
                        pm.DryPump.Fault = a[3] == "1";
                    return $"{pm.Name}.DryPump running {pm.DryPump.IsRunning}, fault {pm.DryPump.Fault}";
                case "edwards":
                    if (a.Length > 3 && a[2] == "run")
                        pm.EdwardsPump.IsRunning = a[3] == "1";
                    else if (a.Length > 3 && a[2] == "fault")
                        pm.EdwardsPump.Fault = a[3] == "1";
                    return $"{pm.Name}.EdwardsPump running {pm.EdwardsPump.IsRunning}, fault {pm.EdwardsPump.Fault}";
                default:
                    return Help;
            }
        }

        private static string ExecuteEfem(EfemSim efem, string[] a)
        {
            switch (a.Length > 1 ? a[1] : "")
            {
                case "cassette":
                    efem.SetCassette(int.Parse(a[2]), a[3] == "1", a.Length > 4 ? a[4] : "WS300");
                    break;
                case "map":
                    efem.SetMap(int.Parse(a[2]), a[3]);
                    break;
                case "system":
                    if (a.Length > 3)
                    {
                        bool on = a[3] == "1";
                        switch (a[2])
                        {
                            case "vacuum": efem.VacuumOk = on; break;
                            case "cda": efem.CdaOk = on; break;
                            case "sidedoor": efem.SideDoorClosed = on; break;
                            case "frontdoor": efem.FrontDoorClosed = on; break;
                            default: return Help;
                        }
                    }
                    efem.SendSystemStatus();
                    break;
                case "lamp":
                    efem.SetLamp(a[2], a[3]);
                    efem.SendSystemStatus();
                    break;
                case "fail":
                    efem.FailNext(a[2], a[3], a.Length > 4 ? a[4] : null);
                    break;
                case "version":
                    efem.SendVersion();
                    break;
                case "":
                    break;
                default:
                    return Help;
            }
            return $"EFEM {(efem.IsConnected ? "connected" : "not connected")}; " +
                $"P1 {(efem.HasCassette(1) ? "placed" : "empty")} map {efem.GetMap(1)}; " +
                $"P2 {(efem.HasCassette(2) ? "placed" : "empty")} map {efem.GetMap(2)}; " +
                $"vacuum {efem.VacuumOk}, cda {efem.CdaOk}, side door closed {efem.SideDoorClosed}, front door closed {efem.FrontDoorClosed}; " +
                "tower " + string.Join(" ", Array.ConvertAll(new[] { "RED", "GREEN", "YELLOW", "BLUE", "WHITE", "BUZZER1" }, l => l + "=" + efem.GetLamp(l)));
        }
    }
}
