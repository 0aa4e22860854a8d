// Stands in for the Yaskawa EFEM controller that the RT's YASKAWA driver (src/Device/YASKAWA) talks to over TCP.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Virgo_DCommon;

namespace Simulator
{
    /// <summary>
    /// TCP server on loopback speaking the driver's text frames, each ending with CR: "HEAD:WORD[/param...];", the
    /// words those of EfemConstant. On connect it sends the version reply (INF:CMDVERSION;), then the system and port
    /// status frames. Each MOV/SET/GET command
    /// is answered "ACK:WORD/params;" and, after ReplyDelayMs, "INF:WORD/params;"; the RT's ACK of an INF is ignored.
    /// A Sense of P1/P2 sends "EVT:MAPDT/Pn/&lt;25 digits&gt;;" (slot 1 first, 1 = wafer) before its INF. A LIGHT command
    /// sets the tower lamp. Status changes are sent as "EVT:SYSTEM/&lt;SYSTEM|P1|P2&gt;/&lt;code1&gt;/&lt;code2&gt;;" (32-bit hex).
    /// FailNext answers the next command with "NAK:FACTOR|command;" or "CAN:WORD/params|FACTOR;" instead, or ends it
    /// after its ACK with "ABS:WORD/params|FACTOR/SYSTEM_FF10/0000;" (an abnormal end: operation time out).
    /// </summary>
    public class EfemSim
    {
        public const int DefaultPort = 13001;
        public const int Slots = 25;

        /// <summary>Tower lamps in SYSTEM code2 order: bits 0-4 steady, 5-9 blinking; the buzzer is bit 10.</summary>
        public static readonly string[] Lamps = { "RED", "GREEN", "YELLOW", "BLUE", "WHITE" };

        private readonly List<Socket> _clients = new List<Socket>();
        private readonly object _lock = new object();
        private readonly LoadPortSim[] _ports = { new LoadPortSim(), new LoadPortSim() };
        private readonly Dictionary<string, string> _lamps = new Dictionary<string, string>();
        private TcpListener _listener;
        private string _failHead, _failFactor, _failWord;

        public EfemSim(int port = DefaultPort)
        {
            Port = port;
            foreach (string lamp in Lamps)
                _lamps[lamp] = "OFF";
            _lamps["BUZZER1"] = "OFF";
        }

        public int Port { get; }

        /// <summary>Time between a command's ACK and its INF.</summary>
        private const int ReplyDelayMs = 100;

        /// <summary>Time between a connection and the version reply.</summary>
        private const int VersionDelayMs = 500;

        /// <summary>Told about each frame received and sent.</summary>
        public Action<string> Log { get; set; }

        public bool IsConnected
        {
            get
            {
                lock (_clients)
                    return _clients.Count > 0;
            }
        }

        // SYSTEM code1 inputs (bit set = OK / closed); the other sensors read healthy.
        public bool VacuumOk { get; set; } = true;
        public bool CdaOk { get; set; } = true;
        public bool SideDoorClosed { get; set; } = true;
        public bool FrontDoorClosed { get; set; } = true;

        public void Start()
        {
            _listener = new TcpListener(IPAddress.Loopback, Port);
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "Efem" }.Start();
        }

        public void Stop()
        {
            _listener?.Stop();
            _listener = null;
            lock (_clients)
            {
                foreach (var s in _clients)
                    s.Close();
                _clients.Clear();
            }
        }

        #region console / test API

        /// <summary>Places (or removes) a cassette of wafer size WS150/WS200/WS300 on port 1 or 2 and sends the port's status.</summary>
        public void SetCassette(int port, bool placed, string size = "WS300")
        {
            var lp = GetPort(port);
            lock (_lock)
            {
                lp.Placed = placed;
                lp.Size = size;
            }
            SendPortStatus(port);
        }

        public bool HasCassette(int port) => GetPort(port).Placed;

        /// <summary>The map the next Sense of the port reports, slot 1 first ('1' wafer, '0' empty), filled up to 25 slots with '0'.</summary>
        public void SetMap(int port, string map)
        {
            foreach (char c in map)
                if (c < '0' || c > '9')
                    throw new ArgumentException("map digits only: " + map);
            GetPort(port).Map = map.Length >= Slots ? map.Substring(0, Slots) : map.PadRight(Slots, '0');
        }

        /// <summary>What a Sense reports: the map set, or all empty with no cassette.</summary>
        public string GetMap(int port)
        {
            var lp = GetPort(port);
            return lp.Placed ? lp.Map : new string('0', Slots);
        }

        /// <summary>A tower lamp's state (ON, OFF, BLINK) as the last LIGHT command set it.</summary>
        public string GetLamp(string lamp)
        {
            lock (_lock)
                return _lamps.TryGetValue(lamp.ToUpperInvariant(), out string state) ? state : null;
        }

        public void SetLamp(string lamp, string state)
        {
            lamp = lamp.ToUpperInvariant();
            if (!_lamps.ContainsKey(lamp))
                throw new ArgumentException("no lamp " + lamp);
            lock (_lock)
                _lamps[lamp] = state.ToUpperInvariant();
        }

        /// <summary>Answers the next command (of the given word, e.g. PICK, if one is given) with NAK, CAN or ABS and the factor.</summary>
        public void FailNext(string head, string factor, string word = null)
        {
            head = head.ToUpperInvariant();
            if (head != "NAK" && head != "CAN" && head != "ABS")
                throw new ArgumentException("NAK, CAN or ABS, not " + head);
            lock (_lock)
            {
                _failHead = head;
                _failFactor = factor;
                _failWord = word?.ToUpperInvariant();
            }
        }

        /// <summary>Sends the port's status frame: EVT:SYSTEM/Pn/code1/code2.</summary>
        public void SendPortStatus(int port)
        {
            var lp = GetPort(port);
            int code1 = 1 << 9;                                  // no wafer protrudes
            if (lp.Placed)
                code1 |= 1 << 0;                                 // present, not absent (bit 1 clear)
            else
                code1 |= 1 << 1;
            // size by the bit that is clear: 6 = 200 mm, 7 = 300 mm, 8 = 150 mm
            code1 |= lp.Size == "WS200" ? 0x180 : lp.Size == "WS150" ? 0xC0 : 0x140;
            Broadcast($"EVT:{Word(EfemOperation.SYSTEM)}/P{port}/{code1:X8}/{0:X8};");
        }

        /// <summary>Sends the system status frame: EVT:SYSTEM/SYSTEM/code1/code2, code1 the sensors, code2 the tower.</summary>
        public void SendSystemStatus()
        {
            int code1 = 0x3F00;                                  // differential pressures, ionizer, FFU, area sensor, mode switch OK
            if (VacuumOk)
                code1 |= 1 << 0;
            if (CdaOk)
                code1 |= 1 << 2;
            if (SideDoorClosed)
                code1 |= 1 << 6;
            if (FrontDoorClosed)
                code1 |= 1 << 15;
            int code2 = 0;
            lock (_lock)
            {
                for (int i = 0; i < Lamps.Length; i++)
                {
                    if (_lamps[Lamps[i]] == "ON")
                        code2 |= 1 << i;
                    else if (_lamps[Lamps[i]] == "BLINK")
                        code2 |= 1 << (i + 5);
                }
                if (_lamps["BUZZER1"] != "OFF")
                    code2 |= 1 << 10;
            }
            Broadcast($"EVT:{Word(EfemOperation.SYSTEM)}/SYSTEM/{code1:X8}/{code2:X8};");
        }

        /// <summary>The reply that brings the RT's EFEM link to Init.</summary>
        public void SendVersion()
        {
            Broadcast($"INF:{Word(EfemOperation.cmdVersion)};");
        }

        #endregion

        private static string Word(EfemOperation op) => EfemConstant.OperationString[op];

        private LoadPortSim GetPort(int port)
        {
            if (port < 1 || port > _ports.Length)
                throw new ArgumentException("no load port " + port);
            return _ports[port - 1];
        }

        private void AcceptLoop()
        {
            var listener = _listener;
            try
            {
                while (true)
                {
                    var client = listener.AcceptSocket();
                    lock (_clients)
                        _clients.Add(client);
                    Log?.Invoke("EFEM: RT connected");
                    new Thread(() => Serve(client)) { IsBackground = true, Name = "Efem.Client" }.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(Socket client)
        {
            var buffer = new byte[4096];
            var line = new StringBuilder();
            try
            {
                Thread.Sleep(VersionDelayMs);
                Send(client, $"INF:{Word(EfemOperation.cmdVersion)};");
                SendSystemStatus();
                SendPortStatus(1);
                SendPortStatus(2);
                int n;
                while ((n = client.Receive(buffer)) > 0)
                {
                    foreach (char c in Encoding.ASCII.GetString(buffer, 0, n))
                    {
                        if (c != '\r' && c != '\n')
                        {
                            line.Append(c);
                            continue;
                        }
                        if (line.Length > 0)
                            Answer(client, line.ToString().Trim());
                        line.Clear();
                    }
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            lock (_clients)
                _clients.Remove(client);
            client.Close();
            Log?.Invoke("EFEM: RT disconnected");
        }

        private void Answer(Socket client, string frame)
        {
            Log?.Invoke("EFEM <- " + frame);
            int colon = frame.IndexOf(':');
            int end = frame.IndexOf(';');
            string head = colon > 0 ? frame.Substring(0, colon) : frame;
            if (head != "MOV" && head != "SET" && head != "GET")
                return;                                          // the RT's ACK of an INF, or nothing to answer
            if (end < colon)
            {
                Send(client, $"NAK:MSG|{frame.TrimEnd(';')};");
                return;
            }
            string body = frame.Substring(colon + 1, end - colon - 1);
            string[] parts = body.Split('/');
            EfemOperation op;
            try
            {
                op = EfemConstant.ToOperation(parts[0]);
            }
            catch (ArgumentException)
            {
                Send(client, $"NAK:MSG|{frame.TrimEnd(';')};");
                return;
            }

            string failHead, failFactor;
            lock (_lock)
            {
                failHead = _failWord == null || _failWord == parts[0] ? _failHead : null;
                failFactor = _failFactor;
                if (failHead != null)
                    _failHead = null;
            }
            if (failHead == "NAK")
            {
                Send(client, $"NAK:{failFactor}|{frame.TrimEnd(';')};");
                return;
            }
            if (failHead == "CAN")
            {
                Send(client, $"CAN:{body}|{failFactor};");
                return;
            }

            Send(client, $"ACK:{body};");
            Thread.Sleep(ReplyDelayMs);
            if (failHead == "ABS")
            {
                Send(client, $"ABS:{body}|{failFactor}/SYSTEM_FF10/0000;");
                return;
            }
            if (op == EfemOperation.Sense && parts.Length > 1 && (parts[1] == "P1" || parts[1] == "P2"))
                Send(client, $"EVT:{Word(EfemOperation.MAPDT)}/{parts[1]}/{GetMap(parts[1][1] - '0')};");
            Send(client, $"INF:{body};");
            if (op == EfemOperation.Light && parts.Length > 3 && parts[1] == "STOWER" && GetLamp(parts[2]) != null)
            {
                SetLamp(parts[2], parts[3]);
                SendSystemStatus();
            }
        }

        private void Broadcast(string frame)
        {
            Socket[] clients;
            lock (_clients)
                clients = _clients.ToArray();
            foreach (var c in clients)
                Send(c, frame);
        }

        private void Send(Socket client, string frame)
        {
            try
            {
                lock (client)
                    client.Send(Encoding.ASCII.GetBytes(frame + "\r"));
                Log?.Invoke("EFEM -> " + frame);
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private class LoadPortSim
        {
            public bool Placed;
            public string Size = "WS300";
            public string Map = new string('0', Slots);
        }
    }
}
