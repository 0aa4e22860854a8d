// Stands in for the Omron PLC that FinsPlc (src/Devices/IODevices/FinsPlc.cs) talks to over FINS/TCP.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace Simulator
{
    /// <summary>
    /// FINS/TCP server on loopback with plain memory: CIO and WR bit areas, DM words.
    /// Answers the node address handshake, memory area read (01 01) and write (01 02).
    /// </summary>
    public class FinsPlcSim
    {
        /// <summary>
        /// Keeps three word arrays under one lock, shared by the address-string methods the console
        /// uses and by the FINS client threads, so a value set from one side is seen by the other.
        /// Start runs an accept thread and one thread per client. Each client frame is checked,
        /// then answered with a handshake reply, a memory reply or an error frame.
        /// </summary>
        public const byte AreaCioBit = 0x30;
        public const byte AreaWrBit = 0x31;
        public const byte AreaDmWord = 0x82;

        private readonly ushort[] _cio = new ushort[6144];
        private readonly ushort[] _wr = new ushort[512];
        private readonly ushort[] _dm = new ushort[32768];
        private readonly object _lock = new object();
        private readonly List<Socket> _clients = new List<Socket>();
        private TcpListener _listener;

        public string Name { get; }
        public int Port { get; }
        private const byte ServerNode = 10;

        public FinsPlcSim(string name, int port)
        {
            Name = name;
            Port = port;
        }

        public void Start()
        {
            _listener = new TcpListener(IPAddress.Loopback, Port);
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = Name + ".Plc" }.Start();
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

        #region memory, by the address forms the IO maps use (CIO20.03, W20.03, 20.03, D2000)

        public bool GetBit(string addr)
        {
            var (mem, word, bit) = Parse(addr, true);
            lock (_lock)
                return (mem[word] >> bit & 1) == 1;
        }

        public void SetBit(string addr, bool value)
        {
            var (mem, word, bit) = Parse(addr, true);
            lock (_lock)
                mem[word] = (ushort)(value ? mem[word] | 1 << bit : mem[word] & ~(1 << bit));
        }

        public short GetWord(string addr)
        {
            var (mem, word, _) = Parse(addr, false);
            lock (_lock)
                return (short)mem[word];
        }

        public void SetWord(string addr, short value)
        {
            var (mem, word, _) = Parse(addr, false);
            lock (_lock)
                mem[word] = (ushort)value;
        }

        /// <summary>REAL in two words: word n = low 16 bits, word n+1 = high 16 bits of the IEEE754 float.</summary>
        public float GetReal(string addr)
        {
            var (mem, word, _) = Parse(addr, false);
            lock (_lock)
                return BitConverter.Int32BitsToSingle(mem[word] | mem[word + 1] << 16);
        }

        public void SetReal(string addr, float value)
        {
            var (mem, word, _) = Parse(addr, false);
            int bits = BitConverter.SingleToInt32Bits(value);
            lock (_lock)
            {
                mem[word] = (ushort)(bits & 0xFFFF);
                mem[word + 1] = (ushort)(bits >> 16 & 0xFFFF);
            }
        }

        private (ushort[] mem, int word, int bit) Parse(string addr, bool needBit)
        {
            var m = Regex.Match(addr.Trim().ToUpperInvariant(), @"^(CIO|C|WR|W|DM|D)?(\d+)(?:\.(\d+))?$");
            if (!m.Success)
                throw new ArgumentException("bad address " + addr);
            ushort[] mem = m.Groups[1].Value switch
            {
                "W" or "WR" => _wr,
                "D" or "DM" => _dm,
                _ => _cio,
            };
            int word = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            int bit = m.Groups[3].Success ? int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : -1;
            if (needBit && (bit < 0 || bit > 15))
                throw new ArgumentException("address " + addr + " needs a bit number 00-15");
            if (word + (needBit ? 0 : 1) >= mem.Length)
                throw new ArgumentException("address " + addr + " out of range");
            return (mem, word, bit);
        }

        #endregion

        #region FINS/TCP

        private void AcceptLoop()
        {
            var listener = _listener;
            try
            {
                while (true)
                {
                    var s = listener.AcceptSocket();
                    s.NoDelay = true;
                    lock (_clients)
                        _clients.Add(s);
                    new Thread(() => Serve(s)) { IsBackground = true, Name = Name + ".PlcClient" }.Start();
                }
            }
            catch (Exception)
            {
                // listener stopped
            }
        }

        private void Serve(Socket s)
        {
            try
            {
                var head = new byte[16];
                while (ReadAll(s, head, 16))
                {
                    int length = head[4] << 24 | head[5] << 16 | head[6] << 8 | head[7];
                    if (head[0] != 'F' || head[1] != 'I' || head[2] != 'N' || head[3] != 'S')
                    {
                        s.Send(ErrorFrame(1));
                        break;
                    }
                    if (length < 8 || length > 8 + 0x10000)
                    {
                        s.Send(ErrorFrame(2));
                        break;
                    }
                    var body = new byte[length - 8];
                    if (!ReadAll(s, body, body.Length))
                        break;

                    int command = head[11];
                    if (command == 0)
                        s.Send(HandshakeReply(body.Length >= 4 ? body[3] : (byte)0));
                    else if (command == 2 && body.Length >= 12)
                        s.Send(FinsReply(body));
                    else
                        s.Send(ErrorFrame(3));
                }
            }
            catch (Exception)
            {
                // client gone
            }
            finally
            {
                lock (_clients)
                    _clients.Remove(s);
                s.Close();
            }
        }

        private static bool ReadAll(Socket s, byte[] buf, int count)
        {
            int got = 0;
            while (got < count)
            {
                int n = s.Receive(buf, got, count - got, SocketFlags.None);
                if (n == 0)
                    return false;
                got += n;
            }
            return true;
        }

        private static byte[] TcpHeader(int length, int command, int error)
        {
            var b = new byte[8 + length];
            b[0] = (byte)'F'; b[1] = (byte)'I'; b[2] = (byte)'N'; b[3] = (byte)'S';
            b[6] = (byte)(length >> 8); b[7] = (byte)length;
            b[11] = (byte)command;
            b[15] = (byte)error;
            return b;
        }

        private static byte[] ErrorFrame(int error) => TcpHeader(8, 3, error);

        private byte[] HandshakeReply(byte requested)
        {
            var b = TcpHeader(16, 1, 0);
            b[19] = requested != 0 ? requested : (byte)1;                          // client node
            b[23] = ServerNode;                                                    // server node
            return b;
        }

        // body = FINS header (10) + MRC SRC + parameters (+ data); reply = TCP header + FINS header + MRC SRC + end code + data.
        private byte[] FinsReply(byte[] body)
        {
            byte mrc = body[10], src = body[11];
            byte[] data = Array.Empty<byte>();
            int endCode;
            if (mrc == 0x01 && (src == 0x01 || src == 0x02) && body.Length >= 18)
            {
                byte area = body[12];
                // Only the two word bytes of the FINS beginning address are used, and the bit byte
                // at body[15] is ignored. A bit-area read or write therefore always starts at bit
                // 00 of that word, whereas a real Omron PLC starts at the bit given in that byte.
                int addr = body[13] << 8 | body[14];
                int count = body[16] << 8 | body[17];
                lock (_lock)
                    endCode = src == 0x01 ? Read(area, addr, count, out data) : Write(area, addr, count, body, 18);
            }
            else
            {
                endCode = 0x0401; // undefined command
            }

            var r = TcpHeader(8 + 10 + 4 + data.Length, 2, 0);
            r[16] = 0xC0;          // ICF: response
            r[17] = 0x00;
            r[18] = 0x02;
            r[19] = body[6];       // DNA = request SNA
            r[20] = body[7];       // DA1 = request SA1
            r[21] = body[8];       // DA2 = request SA2
            r[22] = body[3];       // SNA = request DNA
            r[23] = body[4];       // SA1 = request DA1
            r[24] = body[5];       // SA2 = request DA2
            r[25] = body[9];       // SID
            r[26] = mrc;
            r[27] = src;
            r[28] = (byte)(endCode >> 8);
            r[29] = (byte)endCode;
            Array.Copy(data, 0, r, 30, data.Length);
            return r;
        }

        /// <summary>
        /// Only these three area codes are served, and any other code gets an error end code from
        /// Read and Write. A real CS/CJ-series PLC also accepts further areas, such as CIO or WR
        /// addressed as words.
        /// </summary>
        private ushort[] Area(byte area) => area switch
        {
            AreaCioBit => _cio,
            AreaWrBit => _wr,
            AreaDmWord => _dm,
            _ => null,
        };

        private int Read(byte area, int addr, int count, out byte[] data)
        {
            data = Array.Empty<byte>();
            var mem = Area(area);
            if (mem == null)
                return 0x1101;
            if (area == AreaDmWord)
            {
                if (addr + count > mem.Length)
                    return 0x1103;
                data = new byte[count * 2];
                for (int i = 0; i < count; i++)
                {
                    data[i * 2] = (byte)(mem[addr + i] >> 8);
                    data[i * 2 + 1] = (byte)mem[addr + i];
                }
            }
            else
            {
                if (addr * 16 + count > mem.Length * 16)
                    return 0x1103;
                data = new byte[count];
                for (int i = 0; i < count; i++)
                {
                    int bit = addr * 16 + i;
                    data[i] = (byte)(mem[bit / 16] >> (bit % 16) & 1);
                }
            }
            return 0;
        }

        private int Write(byte area, int addr, int count, byte[] body, int offset)
        {
            var mem = Area(area);
            if (mem == null)
                return 0x1101;
            if (area == AreaDmWord)
            {
                if (addr + count > mem.Length)
                    return 0x1103;
                if (body.Length < offset + count * 2)
                    return 0x1002;
                for (int i = 0; i < count; i++)
                    mem[addr + i] = (ushort)(body[offset + i * 2] << 8 | body[offset + i * 2 + 1]);
            }
            else
            {
                if (addr * 16 + count > mem.Length * 16)
                    return 0x1103;
                if (body.Length < offset + count)
                    return 0x1002;
                for (int i = 0; i < count; i++)
                {
                    int bit = addr * 16 + i;
                    int w = bit / 16, m = 1 << (bit % 16);
                    mem[w] = (ushort)(body[offset + i] != 0 ? mem[w] | m : mem[w] & ~m);
                }
            }
            return 0;
        }

        #endregion
    }
}
