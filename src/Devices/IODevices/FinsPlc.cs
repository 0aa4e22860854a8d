/*
 * Connects to a PLC over FINS/TCP and moves IO data between it and the shared IO buffer.
 * Initialize reads the connection and area settings from XML, maps every DI, DO, AI and AO item of
 * an IO definition file to a position inside this provider's buffer block, and creates the polling
 * job. Open connects, sends the handshake and keeps the client and server node bytes from the
 * reply; every later request embeds them, so Open must succeed before any read or write. ReadDi,
 * ReadAi, WriteDo and WriteAo each build one request frame through the block helpers and read back
 * one whole reply frame. Protocol errors are thrown through RaiseException; those four methods
 * catch them, log, and close the connection.
 */
using Aitex.Core.RT.IOCore;
using Aitex.Core.RT.Log;
using Aitex.Core.Util;
using MECF.Framework.RT.Core.IoProviders;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Xml;


namespace Virgo_DRT.Devices.IODevices
{
    /// <summary>
    /// Holds one TCP connection at a time; _isOpened is set after a completed handshake and cleared
    /// by Close and by RaiseException.
    /// </summary>
    public class FinsPlc : IoProvider
    {
        /// <summary>
        /// msender owns the connection and msock is its socket; every frame after Open is sent and
        /// received on msock.
        /// </summary>
        private TcpClient msender;
        private Socket msock;
        /// <summary>
        /// Client and Server hold the four node bytes from the handshake reply (bytes 16-19 and
        /// 20-23); only the last byte of each is copied into request headers.
        /// </summary>
        private byte[] Client;
        private byte[] Server;

        #region const parameter
        private bool _isOpened = false;
        /// <summary>
        /// These defaults last only until SetParameter runs, which assigns every one of these
        /// fields, even when parsing fails.
        /// </summary>
        private string _ip = "192.168.10.10";
        private int _port = 9600;
        /// <summary>
        /// Start word of each PLC area: GetIndex subtracts it from item addresses, and each read or
        /// write frame begins at it, so the two stay aligned.
        /// </summary>
        private int _aoBlockStartPosition = 1000;
        private int _aiBlockStartPosition = 2000;
        private int _doBlockStartPosition = 0;
        private int _diBlockStartPosition = 20;

        /// <summary>
        /// BlockType values are cast to a byte and sent in position 28 of each request.
        /// </summary>
        private BlockType _diBlockType = BlockType.WR;
        private BlockType _doBlockType = BlockType.WR;
        private BlockType _aiBlockType = BlockType.D;
        private BlockType _aoBlockType = BlockType.D;

        /// <summary>
        /// Used in Open to gate the failure log: each failure sets CLK, and a successful connect
        /// sets RST.
        /// </summary>
        private R_TRIG _failedTrigger = new R_TRIG();

        /// <summary>
        /// _timerRead is restarted at the end of each read, so its elapsed time is the gap between
        /// reads; _timerWrite is restarted just before each write, so it times the write itself.
        /// </summary>
        private DeviceTimer _timerWrite = new DeviceTimer();
        private DeviceTimer _timerRead = new DeviceTimer();
        /// <summary>
        /// Running averages that only move upward; the update rule is traced in ReadDi.
        /// </summary>
        private double _averageWriteTime = 0;
        private double _averageReadTime = 0;

        #endregion


        public FinsPlc()
        {

        }
        #region overwrite function


        /// <summary>
        /// Reads connection and area settings from attributes of the provider's XML element.
        /// GetAttribute returns an empty string for a missing attribute, so a missing port makes
        /// int.Parse throw FormatException and aborts Initialize.
        /// </summary>
        protected override void SetParameter(XmlElement nodeParameter)
        {
            var plcIp = nodeParameter.GetAttribute("ip");
            var port = nodeParameter.GetAttribute("port");
            var diBlockType = nodeParameter.GetAttribute("diBlockType");
            var doBlockType = nodeParameter.GetAttribute("doBlockType");
            var aiBlockType = nodeParameter.GetAttribute("aiBlockType");
            var aoBlockType = nodeParameter.GetAttribute("aoBlockType");
            var diBlockStartPosition = nodeParameter.GetAttribute("diStartPosition");
            var doBlockStartPosition = nodeParameter.GetAttribute("doStartPosition");
            var aiBlockStartPosition = nodeParameter.GetAttribute("aiStartPosition");
            var aoBlockStartPosition = nodeParameter.GetAttribute("aoStartPosition");

            _port = int.Parse(port);
            _ip = plcIp;
            // Enum.TryParse is case-sensitive here and also accepts numeric strings. On failure it
            // still writes default(BlockType) into the field, so the WR or D default is replaced
            // and only an error is logged.
            if (!Enum.TryParse(diBlockType, out _diBlockType))
            {
                LOG.Error("plc config error, block type " + diBlockType + " not valid");
            }
            if (!Enum.TryParse(doBlockType, out _doBlockType))
            {
                LOG.Error("plc config error, block type " + doBlockType + " not valid");
            }
            if (!Enum.TryParse(aiBlockType, out _aiBlockType))
            {
                LOG.Error("plc config error, block type " + aiBlockType + " not valid");
            }
            if (!Enum.TryParse(aoBlockType, out _aoBlockType))
            {
                LOG.Error("plc config error, block type " + aoBlockType + " not valid");
            }
            // int.TryParse likewise stores 0 on failure, so a missing diStartPosition becomes 0
            // rather than the default 20.
            if (!int.TryParse(diBlockStartPosition, out _diBlockStartPosition))
            {
                LOG.Error("plc config error, start position " + diBlockStartPosition + " not valid");
            }
            if (!int.TryParse(doBlockStartPosition, out _doBlockStartPosition))
            {
                LOG.Error("plc config error, start position " + doBlockStartPosition + " not valid");
            }
            if (!int.TryParse(aiBlockStartPosition, out _aiBlockStartPosition))
            {
                LOG.Error("plc config error, start position " + aiBlockStartPosition + " not valid");
            }
            if (!int.TryParse(aoBlockStartPosition, out _aoBlockStartPosition))
            {
                LOG.Error("plc config error, start position " + aoBlockStartPosition + " not valid");
            }
        }

        /// <summary>
        /// The order of steps matters. The buffer blocks must be registered before SetIoMap fetches
        /// them. SetParameter must run before SetIoMap, because GetIndex needs the start positions.
        /// </summary>
        public override void Initialize(string module, string name, List<IoBlockItem> lstBuffers, IIoBuffer buffer, XmlElement nodeParameter, string ioMappingPathFile, string ioModule)
        {
           
            Module = module;
            Name = name;
            // _source, "module.name", is the key under which the buffer blocks and all four IO
            // maps are stored.
            _source = module + "." + name;
            _buffer = buffer;
            _nodeParameter = nodeParameter;
            _blockSections = lstBuffers;

            buffer.SetBufferBlock(_source, lstBuffers);
            SetParameter(nodeParameter);
            // Block offset 0 is passed, so every accessor refers to the buffer block registered at
            // key 0 for this provider; SetIoMap throws if that key is absent.
            SetIoMap(_source, 0, ioMappingPathFile, ioModule);
            State = IoProviderStateEnum.Uninitialized;
            // Creates the job that calls OnTimer.
            _thread = new PeriodicJob(50, OnTimer, name, false, true);
        }

        /// <summary>
        /// Turns an item address into a position inside the area that starts at word first. One
        /// part is a word address: "D2005" with first 2000 gives 5. Two parts are word.bit:
        /// "W21.03" with first 20 gives (21 - 20) * 16 + 3 = 19. Empty input, or three or more
        /// parts, give -1.
        /// </summary>
        private int GetIndex(string addr, int first)
        {
            if (string.IsNullOrEmpty(addr))
            {
                LOG.Write("GetIndex addr is empty");
                return -1;
            }

            // Trimming and upper-casing come first, so " w21.3 " parses the same as "W21.3".
            string[] tmp = addr.Trim().ToUpper().Split('.');
            //block in field num
            int tmpIndex = tmp.Length;

            //no bit specified for a word
            if (tmpIndex == 1)
            {
                // Only leading D characters are stripped; any other letter stays in s, and
                // Convert.ToUInt16 throws FormatException, which propagates up through SetIoMap to
                // Initialize.
                string s = tmp[0].TrimStart('D');
                int d = Convert.ToUInt16(s);
                return (d - first);
            }
            else
            {
                if (tmpIndex == 2)
                {
                    // TrimStart removes any leading run of these characters, in any order, so
                    // "WW21" and "C 21" also reduce to "21".
                    char[] wordType = { 'W', 'C', 'I', 'O', ' ' };
                    string s = tmp[0].TrimStart(wordType);
                    int d = Convert.ToUInt16(s);
                    // The bit is parsed as a UInt16 and not checked against 0-15: "W20.16" with
                    // first 20 gives 16, the same index as "W21.00".
                    int val_out = Convert.ToUInt16(tmp[1]);
                    return (d - first) * 16 + val_out;
                }
                else
                {
                    // Three or more dot parts return -1, which SetIoMap turns into an exception.
                    LOG.Info("IOManager GetIndex error");
                    return -1;
                }
            }
        }

        /// <summary>
        /// Builds accessor lists for the four IO kinds from the IO definition file and registers
        /// each list with the shared buffer under provider and blockOffset. Items missing Name,
        /// Index or Addr are skipped, as are items whose Index is not an integer. An address
        /// GetIndex cannot parse, or a missing buffer block, throws and aborts the load.
        /// </summary>
        private void SetIoMap(string provider, int blockOffset, string xmlPathFile, string module = "")
        {
            XmlDocument doc = new XmlDocument();
            // XmlDocument.Load throws if the file is missing or not well-formed, and nothing
            // catches it here.
            doc.Load(xmlPathFile);

            XmlNodeList diNodes = doc.SelectNodes("IO_DEFINE/Dig_In/DI_ITEM");

            // Keys are block offsets; each value is the bool array that the accessors of that
            // block share.
            Dictionary<int, bool[]> diBufferNormal = _buffer.GetDiBuffer(provider);
            List<DIAccessor> diData = new List<DIAccessor>();
            foreach (var item in diNodes)
            {
                var optElement = item as XmlElement;
                if (optElement == null)
                    continue;

                string index = optElement.GetAttribute("Index");
                string name = optElement.GetAttribute("Name");
                string addr = optElement.GetAttribute("Addr");
                string desp = optElement.GetAttribute("Description");
                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(index) && !string.IsNullOrEmpty(addr))
                {
                    name = name.Trim();
                    index = index.Trim();
                    // With a module, the location is "module.name"; for example, module PM1 and
                    // name Valve1 give "PM1.Valve1".
                    string ioLocation = string.IsNullOrEmpty(module) ? name : module + "." + name;

                    int indexInTable;

                    // A non-numeric Index skips the item silently, unlike an invalid address,
                    // which throws.
                    if (!int.TryParse(index, out indexInTable))
                    {
                        continue;
                    }

                    // DI positions are counted from _diBlockStartPosition, the same word that
                    // ReadDi starts reading from.
                    int indexInBlock = GetIndex(addr, _diBlockStartPosition);
                    if (indexInBlock == -1)
                        throw new Exception("address not valid, " + provider);

                    if (!diBufferNormal.ContainsKey(blockOffset))
                        throw new Exception("Not defined DI buffer from IO provider, " + provider);

                    // The same array for this provider and offset is passed as both buffer
                    // arguments.
                    DIAccessor r = new DIAccessor(ioLocation, indexInBlock, diBufferNormal[blockOffset], diBufferNormal[blockOffset])
                    {
                        IoTableIndex = indexInTable,
                        Addr = addr,
                        Provider = provider,
                        BlockOffset = blockOffset,
                        Description = desp
                    };
                    diData.Add(r);
                }
            }
            // Each kind is registered right after its own loop, so if a later kind throws, the
            // earlier kinds are already registered.
            _buffer.SetIoMap(provider, blockOffset, diData);

            XmlNodeList doNodes = doc.SelectNodes("IO_DEFINE/Dig_Out/DO_ITEM");
            Dictionary<int, bool[]> doBufferNormal = _buffer.GetDoBuffer(provider);
            List<DOAccessor> doData = new List<DOAccessor>();
            foreach (var item in doNodes)
            {
                var optElement = item as XmlElement;
                if (optElement == null)
                    continue;

                string index = optElement.GetAttribute("Index");
                string name = optElement.GetAttribute("Name");
                string addr = optElement.GetAttribute("Addr");
                string desp = optElement.GetAttribute("Description");
                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(index) && !string.IsNullOrEmpty(addr))
                {
                    name = name.Trim();
                    index = index.Trim();
                    string ioLocation = string.IsNullOrEmpty(module) ? name : module + "." + name;

                    int indexInTable;

                    if (!int.TryParse(index, out indexInTable))
                    {
                        continue;
                    }

                    // DO positions are counted from _doBlockStartPosition, where WriteDo starts
                    // writing.
                    int indexInBlock = GetIndex(addr, _doBlockStartPosition);
                    if (indexInBlock == -1)
                        throw new Exception("address not valid, " + provider);

                    if (!doBufferNormal.ContainsKey(blockOffset))
                        throw new Exception("Not defined DO buffer from IO provider, " + provider);

                    DOAccessor r = new DOAccessor(ioLocation, indexInBlock, doBufferNormal[blockOffset])
                    {
                        IoTableIndex = indexInTable,
                        Addr = addr,
                        Provider = provider,
                        BlockOffset = blockOffset,
                        Description = desp

                    };
                    doData.Add(r);
                }
            }
            _buffer.SetIoMap(provider, blockOffset, doData);

            XmlNodeList aoNodes = doc.SelectNodes("IO_DEFINE/Ana_Out/AO_ITEM");
            var aoBufferNormal = _buffer.GetAoBuffer(provider);
            List<AOAccessor> aoData = new List<AOAccessor>();
            foreach (var item in aoNodes)
            {
                var optElement = item as XmlElement;
                if (optElement == null)
                    continue;

                string index = optElement.GetAttribute("Index");
                string name = optElement.GetAttribute("Name");
                string addr = optElement.GetAttribute("Addr");
                string desp = optElement.GetAttribute("Description");
                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(index) && !string.IsNullOrEmpty(addr))
                {
                    name = name.Trim();
                    index = index.Trim();
                    string ioLocation = string.IsNullOrEmpty(module) ? name : module + "." + name;

                    int indexInTable;

                    if (!int.TryParse(index, out indexInTable))
                    {
                        continue;
                    }

                    // AO and AI addresses are offsets from their own start words, for example
                    // D1005 with start 1000 gives 5.
                    int indexInBlock = GetIndex(addr, _aoBlockStartPosition);
                    if (indexInBlock == -1)
                        throw new Exception("address not valid, " + provider);

                    if (!aoBufferNormal.ContainsKey(blockOffset))
                        throw new Exception("Not defined AO buffer from IO provider, " + provider);

                    AOAccessor r = new AOAccessor(ioLocation, indexInBlock, aoBufferNormal[blockOffset])
                    {
                        IoTableIndex = indexInTable,
                        Addr = addr,
                        Provider = provider,
                        BlockOffset = blockOffset,
                        Description = desp
                    };
                    aoData.Add(r);
                }
            }
            _buffer.SetIoMap(provider, blockOffset, aoData);



            XmlNodeList aiNodes = doc.SelectNodes("IO_DEFINE/Ana_In/AI_ITEM");
            var aiBufferNormal = _buffer.GetAiBuffer(provider);
            List<AIAccessor> aiData = new List<AIAccessor>();
            foreach (var item in aiNodes)
            {
                var optElement = item as XmlElement;
                if (optElement == null)
                    continue;

                string index = optElement.GetAttribute("Index");
                string name = optElement.GetAttribute("Name");
                string addr = optElement.GetAttribute("Addr");
                string desp = optElement.GetAttribute("Description");
                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(index) && !string.IsNullOrEmpty(addr))
                {
                    name = name.Trim();
                    index = index.Trim();
                    string ioLocation = string.IsNullOrEmpty(module) ? name : module + "." + name;

                    int indexInTable;

                    if (!int.TryParse(index, out indexInTable))
                    {
                        continue;
                    }

                    int indexInBlock = GetIndex(addr, _aiBlockStartPosition);
                    if (indexInBlock == -1)
                        throw new Exception("address not valid, " + provider);

                    if (!aiBufferNormal.ContainsKey(blockOffset))
                        throw new Exception("Not defined AI buffer from IO provider, " + provider);

                    AIAccessor r = new AIAccessor(ioLocation, indexInBlock, aiBufferNormal[blockOffset])
                    {
                        IoTableIndex = indexInTable,
                        Addr = addr,
                        Provider = provider,
                        BlockOffset = blockOffset,
                        Description = desp
                    };
                    aiData.Add(r);
                }
            }
            // This is the last of the four registrations; reaching it means every valid item of
            // all four kinds has been mapped.
            _buffer.SetIoMap(provider, blockOffset, aiData);
        }

        /// <summary>
        /// Reconnects from scratch: it closes any old client, connects, exchanges the handshake and
        /// stores the node bytes. Any exception is caught here, so Open itself does not throw.
        /// </summary>
        protected override void Open()
        {
            try
            {
                LOG.Write($"试图连接PLC {_ip}:{_port}");
                // Closing first means that reconnecting after a failure does not keep the previous
                // TcpClient open alongside the new one.
                this.Close();
                _isOpened = false;

                // This TcpClient constructor connects synchronously and throws SocketException if
                // the PLC does not accept.
                msender = new TcpClient(_ip, _port);
                this.msock = msender.Client;
                msock.Send(HandShake());

                // ReceiveFrame stops at the length the reply declares. A reply declaring more than
                // 16 bytes after the first 8 would not fit here, and Receive would throw.
                byte[] data = new byte[24];
                ReceiveFrame(data);

                // The node bytes are kept whole, but only Client[3] and Server[3] are used when
                // requests are built.
                Client = new byte[4];
                Client[0] = data[16];
                Client[1] = data[17];
                Client[2] = data[18];
                Client[3] = data[19];

                Server = new byte[4];
                Server[0] = data[20];
                Server[1] = data[21];
                Server[2] = data[22];
                Server[3] = data[23];

                _isOpened = true;
                SetState(IoProviderStateEnum.Opened);
            }
            catch (Exception e)
            {
                // Each failure sets CLK, and the message is logged only while Q is true; the
                // method then returns without changing the state.
                _failedTrigger.CLK = true;
                if (_failedTrigger.Q)
                    LOG.Write(e, $"Communication failed with PLC {_ip}:{_port}");
                return;
            }
            // Reached only on success; RST re-arms the trigger so the next failure is logged
            // again.
            _failedTrigger.RST = true;
            _isOpened = true;
        }

        protected override void Close()
        {
            try
            {
                // Before the first Open there is no client, so Close does nothing and leaves
                // _isOpened unchanged.
                if (msender != null)
                {
                    _isOpened = false;
                    msender.Close();
                }
            }

            catch (Exception e)
            {
                LOG.Write(e);
            }
        }

        /// <summary>
        /// Ignores offset and size and always reads 200 elements of the DI area from
        /// _diBlockStartPosition. Each byte equal to 1 becomes true; every other value becomes
        /// false.
        /// </summary>
        protected override bool[] ReadDi(int offset, int size)
        {
            try
            {
                byte[] data = new byte[200];

                // The timer was last restarted at the end of the previous read, so tt is the gap
                // between reads. The average changes only when tt exceeds it: an average of 40 and
                // a tt of 60 give 50. An average below 0.1 is first replaced by tt, so the first
                // sample becomes the average itself.
                var tt = _timerRead.GetElapseTime();
                if (tt > _averageReadTime)
                {
                    if (_averageReadTime < 0.1)
                        _averageReadTime = tt;
                    _averageReadTime = (tt + _averageReadTime) / 2;
                }

                // data is filled only when the reply passes both checks; otherwise an exception is
                // thrown, so an array returned below always comes from a successful reply.
                ReadBlock<byte>(_diBlockType, (ushort)_diBlockStartPosition, (ushort)data.Length, ref data);
                _timerRead.Start(0);
                return Array.ConvertAll(data, x => x == 1);
            }
            catch (Exception e)
            {
                // Every failure, including protocol errors from RaiseException and a peer closing
                // the socket, closes the connection and returns null.
                LOG.Error($"PLC ({_ip}) Read exception.", e);
                Close();
                return null;
            }
        }

        /// <summary>
        /// Same pattern as ReadDi, but reads 200 16-bit words from _aiBlockStartPosition; offset
        /// and size are not used.
        /// </summary>
        protected override short[] ReadAi(int offset, int size)
        {
            try
            {
                short[] data = new short[200];

                var tt = _timerRead.GetElapseTime();
                if (tt > _averageReadTime)
                {
                    if (_averageReadTime < 0.1)
                        _averageReadTime = tt;
                    _averageReadTime = (tt + _averageReadTime) / 2;
                }

                // ReadBlock_short fills data only after a successful end code; on any error it
                // throws and the catch below returns null.
                ReadBlock_short(_aiBlockType, (ushort)_aiBlockStartPosition, (ushort)data.Length, ref data);
                _timerRead.Start(0);

                return data;
            }
            catch (Exception e)
            {
                LOG.Error($"PLC ({_ip}) Read exception.", e);
                Close();
                return null;
            }
        }

        /// <summary>
        /// Writes the whole buffer from _doBlockStartPosition as one byte per bit, 1 for true and 0
        /// for false; offset is not used.
        /// </summary>
        protected override void WriteDo(int offset, bool[] buffer)
        {
            try
            {
                // The timer starts right before the request, so t covers building, sending and
                // waiting for the reply.
                _timerWrite.Start(0);
                WriteBlock_Byte(_doBlockType, (ushort)_doBlockStartPosition, (ushort)buffer.Length, Array.ConvertAll(buffer, x => x ? (byte)1 : (byte)0));
                var t = _timerWrite.GetElapseTime();
                if (t > _averageWriteTime)
                {
                    // This is logged every time a write takes longer than the running average, not
                    // only when a new maximum is reached.
                    LOG.Write(_ip + "：Max write PLC interval : " + t.ToString());
                    if (_averageWriteTime < 0.1)
                        _averageWriteTime = t;
                    _averageWriteTime = (_averageWriteTime + t) / 2;
                }
            }
            catch (Exception e)
            {
                LOG.Error($"PLC ({_ip})Write exception.", e);
                Close();
            }
        }

        /// <summary>
        /// Writes buffer.Length words to the AO area from _aoBlockStartPosition; offset is not
        /// used, and errors close the connection as in WriteDo.
        /// </summary>
        protected override void WriteAo(int offset, short[] buffer)
        {
            try
            {
                _timerWrite.Start(0);
                WriteBlock_short(_aoBlockType, (ushort)_aoBlockStartPosition, (ushort)buffer.Length, buffer);
                var t = _timerWrite.GetElapseTime();
                if (t > _averageWriteTime)
                {
                    LOG.Write(_ip + "：Max write PLC interval : " + t.ToString());
                    if (_averageWriteTime < 0.1)
                        _averageWriteTime = t;
                    _averageWriteTime = (_averageWriteTime + t) / 2;
                }
            }
            catch (Exception e)
            {
                LOG.Error($"PLC ({_ip})Write exception.", e);
                Close();
            }
        }

        #endregion

        #region main funtion

        #region read for bit

        /// <summary>
        /// Sends a read request for len elements of area type starting at addr and copies the
        /// returned bytes into data. Array.Copy from the byte reply into T[] needs T to be a
        /// compatible type; ReadDi uses byte.
        /// </summary>
        private void ReadBlock<T>(BlockType type, ushort addr, ushort len, ref T[] data)
        {
            // Header layout: 4 signature bytes; a 4-byte big-endian length counting everything
            // after byte 7 (34 - 8 = 26); a 4-byte command of 2; a 4-byte error code; then the
            // request, starting at byte 16.
            byte[] head = new byte[34];
            head[0] = 70;   // F
            head[1] = 73;   // I
            head[2] = 78;   // N
            head[3] = 83;   // S
            head[4] = 0x00;
            head[5] = 0x00;
            head[6] = 0x00;
            head[7] = 26;
            head[8] = 0x00;
            head[9] = 0x00;
            head[10] = 0x00;
            head[11] = 0x02;
            head[12] = 0x00;
            head[13] = 0x00;
            head[14] = 0x00;
            head[15] = 0x00;
            head[16] = 0x80; //ICF
            head[17] = 0x00; //RSV
            head[18] = 0x02; //GCT
            head[19] = 0x00;
            // Server and Client are set only by Open, so this header can be built only after a
            // successful handshake.
            head[20] = Server[3];
            head[21] = 0x00;
            head[22] = 0x00;
            head[23] = Client[3];
            head[24] = 0x00;
            head[25] = Convert.ToByte(21);

            // Bytes 26-27 are the command: the read helpers send 1/1 and the write helpers 1/2.
            head[26] = 0x01;
            head[27] = 0x01;
            head[28] = (byte)type;
            // The address goes out big-endian: addr 2000 (0x07D0) is sent as 0x07, 0xD0. Byte 31
            // is left at 0.
            head[29] = Convert.ToByte(addr >> 8 & 0x00FF);
            head[30] = Convert.ToByte(addr & 0x00FF);
            head[31] = 0x00;    //bit num
            // The element count is also big-endian: 200 is sent as 0x00, 0xC8.
            head[32] = Convert.ToByte(len >> 8 & 0x00FF);
            head[33] = Convert.ToByte(len & 0x00FF);

            msock.Send(head, SocketFlags.None);

            //receive
            byte[] responeData = new byte[len + 30];
            // The buffer holds the 30 bytes before the data plus one byte per element, so len 200
            // needs 230 bytes.
            ReceiveFrame(responeData);

            bool headOk = true;
            // When the reply's command byte is 3, byte 15 holds an error code; CheckHeadError
            // throws for any value other than 0.
            if (responeData[11] == 0x03)
                headOk = CheckHeadError(responeData[15]);
            if (headOk)
            {
                //提取数据
                T[] rawData = new T[len];

                // The copy is made before the end code is checked, but data receives it only after
                // the check passes.
                Array.Copy(responeData, 30, rawData, 0, len);
                //判断end code
                if (CheckEndCode(responeData[28], responeData[29]))
                {
                    // End code bytes 28-29 must be 0x00/0x00 to get here; any other pair throws
                    // from CheckEndCode.
                    for (int i = 0; i < len; i++)
                    {
                        data[i] = rawData[i];
                    }
                }
            }
        }
        #endregion
        #region read for unit16
        /// <summary>
        /// Same request as ReadBlock, but each element is a 16-bit word that arrives high byte
        /// first.
        /// </summary>
        private void ReadBlock_short(BlockType type, ushort addr, ushort len, ref short[] data)
        {
            byte[] head = new byte[34];
            head[0] = 70;   // F
            head[1] = 73;   // I
            head[2] = 78;   // N
            head[3] = 83;   // S
            head[4] = 0x00;
            head[5] = 0x00;
            head[6] = 0x00;
            head[7] = 26;
            head[8] = 0x00;
            head[9] = 0x00;
            head[10] = 0x00;
            head[11] = 0x02;
            head[12] = 0x00;
            head[13] = 0x00;
            head[14] = 0x00;
            head[15] = 0x00;
            head[16] = 0x80; //ICF
            head[17] = 0x00; //RSV
            head[18] = 0x02; //GCT
            head[19] = 0x00;
            head[20] = Server[3];
            head[21] = 0x00;
            head[22] = 0x00;
            head[23] = Client[3];
            head[24] = 0x00;
            head[25] = Convert.ToByte(21);

            head[26] = 0x01;
            head[27] = 0x01;
            head[28] = (byte)type;
            head[29] = Convert.ToByte(addr >> 8 & 0x00FF);
            head[30] = Convert.ToByte(addr & 0x00FF);
            head[31] = 0x00;    //16 bit
            int length = len;
            head[32] = Convert.ToByte(length >> 8 & 0x00FF);
            head[33] = Convert.ToByte(length & 0x00FF);

            msock.Send(head, SocketFlags.None);

            //receive
            byte[] responeData = new byte[31 + len * 2];
            // 31 + 2 * len covers the 30 leading bytes plus two per word; ReceiveFrame fills only
            // the declared length, so the last byte is never written.
            ReceiveFrame(responeData);

            bool headOk = true;
            if (responeData[11] == 0x03)
                headOk = CheckHeadError(responeData[15]);
            if (headOk)
            {
                //判断end code
                if (CheckEndCode(responeData[28], responeData[29]))
                {
                    //存储相关数据
                    byte[] data_byte = new byte[2];
                    for (int i = 0; i < len; i++)
                    {
                        // The bytes are swapped because BitConverter reads the low byte first on
                        // little-endian hosts: received 0x01, 0x2C becomes 300.
                        data_byte[0] = responeData[30 + i * 2 + 1];
                        data_byte[1] = responeData[30 + i * 2];
                        data[i] = BitConverter.ToInt16(data_byte, 0);
                    }
                }
            }
        }
        #endregion

        #region write for bit
        /// <summary>
        /// Writes len bytes from data to area type starting at addr. The payload follows the
        /// 34-byte header, and the reply is checked the same way as for reads.
        /// </summary>
        private void WriteBlock_Byte(BlockType type, ushort addr, ushort len, byte[] data)
        {
            byte[] head = new byte[34 + len];
            head[0] = 70;   // F
            head[1] = 73;   // I
            head[2] = 78;   // N
            head[3] = 83;   // S
            // The frame length after byte 7 grows with the payload: len 64 gives 26 + 64 = 90,
            // sent as 0x00, 0x5A in bytes 6-7.
            int len_all = 26 + len;
            head[4] = 0x00;
            head[5] = 0x00;
            head[6] = (byte)(len_all >> 8 & 0xFF);
            head[7] = (byte)(len_all & 0xFF);
            head[8] = 0x00;
            head[9] = 0x00;
            head[10] = 0x00;
            head[11] = 0x02;
            head[12] = 0x00;
            head[13] = 0x00;
            head[14] = 0x00;
            head[15] = 0x00;
            head[16] = 0x80; //ICF
            head[17] = 0x00; //RSV
            head[18] = 0x02; //GCT
            head[19] = 0x00;
            head[20] = Server[3];
            head[21] = 0x00;
            head[22] = 0x00;
            head[23] = Client[3];
            head[24] = 0x00;
            head[25] = Convert.ToByte(21);

            head[26] = 0x01;
            head[27] = 0x02;
            head[28] = (byte)type;
            head[29] = Convert.ToByte(addr >> 8 & 0x00FF);
            head[30] = Convert.ToByte(addr & 0x00FF);
            head[31] = 0x00;
            head[32] = Convert.ToByte(len >> 8 & 0x00FF);
            head[33] = Convert.ToByte(len & 0x00FF);

            //the data to be written to plc
            for (int i = 0; i < len; i++)
            {
                // data must hold at least len bytes; WriteDo passes buffer.Length as len, so the
                // two match.
                head[34 + i] = data[i];
            }
            //数据发送
            msock.Send(head, SocketFlags.None);

            //receive
            byte[] responeData = new byte[len + 34];
            // ReceiveFrame reads only what the reply header declares, so a buffer larger than the
            // reply just leaves bytes unused.
            ReceiveFrame(responeData);

            bool headOk = true;
            if (responeData[11] == 0x03)
                headOk = CheckHeadError(responeData[15]);
            // CheckEndCode either returns true or throws, so its result is not needed here.
            if (headOk)
            {
                //判断end code
                CheckEndCode(responeData[28], responeData[29]);
            }
        }
        #endregion

        #region write for unit16
        /// <summary>
        /// Writes len words to area type starting at addr, two bytes per word, high byte first,
        /// after the 34-byte header.
        /// </summary>
        private void WriteBlock_short(BlockType type, ushort addr, ushort len, short[] data)
        {
            byte[] head = new byte[34 + len * 2];
            head[0] = 70;   // F
            head[1] = 73;   // I
            head[2] = 78;   // N
            head[3] = 83;   // S
            // len 200 gives 26 + 400 = 426 (0x01AA), sent as 0x01, 0xAA in bytes 6-7.
            int len_all = 26 + len * 2;
            head[4] = 0x00;
            head[5] = 0x00;
            head[6] = (byte)(len_all >> 8 & 0xFF);
            head[7] = (byte)(len_all & 0xFF);
            head[8] = 0x00;
            head[9] = 0x00;
            head[10] = 0x00;
            head[11] = 0x02;
            head[12] = 0x00;
            head[13] = 0x00;
            head[14] = 0x00;
            head[15] = 0x00;
            head[16] = 0x80; //ICF
            head[17] = 0x00; //RSV
            head[18] = 0x02; //GCT
            head[19] = 0x00;
            head[20] = Server[3];
            head[21] = 0x00;
            head[22] = 0x00;
            head[23] = Client[3];
            head[24] = 0x00;
            head[25] = Convert.ToByte(21);

            head[26] = 0x01;
            head[27] = 0x02;
            head[28] = (byte)type;
            head[29] = Convert.ToByte(addr >> 8 & 0x00FF);
            head[30] = Convert.ToByte(addr & 0x00FF);
            head[31] = 0x00;    //16 bit
            int length = len;
            head[32] = Convert.ToByte(length >> 8 & 0x00FF);
            head[33] = Convert.ToByte(length & 0x00FF);

            //the data to be written to plc
            byte[] data_byte;
            // WriteAo passes buffer.Length as len, so the loop stays in range; if encoding throws
            // anyway, the error is logged and the frame is still sent with the bytes filled so
            // far.
            try
            {
                for (int i = 0; i < len; i++)
                {
                    data_byte = BitConverter.GetBytes(data[i]);
                    // High byte first: 300 (0x012C) is sent as 0x01 then 0x2C.
                    head[34 + i * 2] = data_byte[1];
                    head[34 + i * 2 + 1] = data_byte[0];
                }
            }
            catch (Exception ex) { LOG.Write(ex); }
            //数据发送
            msock.Send(head, SocketFlags.None);

            //receive
            byte[] responeData = new byte[31 + len * 2];
            // As with the other helpers, only the declared reply length is read, whatever the
            // buffer size.
            ReceiveFrame(responeData);

            bool headOk = true;
            if (responeData[11] == 0x03)
                headOk = CheckHeadError(responeData[15]);
            // A bad head code or end code throws, and WriteAo's catch then closes the connection.
            if (headOk)
            {
                //判断end code
                CheckEndCode(responeData[28], responeData[29]);
            }
        }
        #endregion

        #endregion



        #region work function
        /// <summary>
        /// Builds the 20-byte connect request: the signature, a length of 12 (20 - 8), command 0,
        /// error code 0 and a client node of 0.
        /// </summary>
        private byte[] HandShake()
        {
            byte[] data = new byte[20];
            data[0] = 70;    //  ASCII "F"
            data[1] = 73;    //  ASCII "I"
            data[2] = 78;    //  ASCII "N"
            data[3] = 83;    //  ASCII "S"
            //data length
            data[4] = 0x00;
            data[5] = 0x00;
            data[6] = 0x00;
            // 12 counts bytes 8-19: the command, error code and client node fields, four bytes
            // each.
            data[7] = 12;

            //command
            data[8] = 0x00;
            data[9] = 0x00;
            data[10] = 0x00;
            data[11] = 0x00;

            //error code
            data[12] = 0x00;
            data[13] = 0x00;
            data[14] = 0x00;
            data[15] = 0x00;

            //client node
            data[16] = 0x00;
            // An all-zero node field is sent; Open reads back the node bytes the PLC returns.
            data[17] = 0x00;
            data[18] = 0x00;
            data[19] = 0x00;
            return data;
        }
        // one whole FINS/TCP frame, which may come in several pieces: the length in its header counts the bytes after the first 8
        private void ReceiveFrame(byte[] frame)
        {
            // Start by asking for just the 8-byte header; total grows once its length field has
            // arrived.
            int received = 0, total = 8;
            while (received < total)
            {
                // Receive may return fewer bytes than requested, so the loop keeps reading at the
                // current position until total is reached.
                int n = msock.Receive(frame, received, total - received, SocketFlags.None);
                // A zero-byte receive means the peer closed the connection; turning it into
                // SocketException routes it to the callers' catch blocks, which close the
                // connection.
                if (n == 0)
                    throw new SocketException((int)SocketError.ConnectionReset);
                received += n;
                // Requests are capped at total - received, so received always passes through
                // exactly 8 on the way up. Example: a length field of 22 gives total 30.
                if (received == 8)
                    total = 8 + (frame[4] << 24 | frame[5] << 16 | frame[6] << 8 | frame[7]);
            }
        }
        /// <summary>
        /// Checks the error code of the reply header: 0 returns true; every other code throws
        /// through RaiseException, so the method never returns false.
        /// </summary>
        private bool CheckHeadError(byte Code)
        {
            switch (Code)
            {
                case 0x01: { RaiseException("the head is not 'FINS'"); return false; }
                case 0x02: { RaiseException("the data length is too long"); return false; }
                case 0x03: { RaiseException("the command is not supported"); return false; }
                case 0x00: { return true; }
                default: { RaiseException("unknown exception"); return false; }
            }
        }
        /// <summary>
        /// Clears _isOpened before throwing, so the flag is already false by the time the caller's
        /// catch calls Close.
        /// </summary>
        private void RaiseException(string msg)
        {
            _isOpened = false;
            throw new Exception(msg);
        }
        /// <summary>
        /// Maps the main/sub end code pair from reply bytes 28-29 to a message. Only 0x00/0x00
        /// returns true. Every listed pair throws with its own message, and any unlisted pair
        /// reaches the final throw, so the method never returns false.
        /// </summary>
        private bool CheckEndCode(byte Main, byte Sub)
        {
            switch (Main)
            {
                case 0x00:
                    {
                        switch (Sub)
                        {
                            case 0x00: return true;
                            case 0x01: { RaiseException("service canceled"); return false; }
                        }
                        // An unlisted sub code breaks out of the outer switch and reaches the
                        // unknown-exception throw at the end.
                        break;
                    }
                case 0x01:
                    {
                        switch (Sub)
                        {
                            case 0x01: { RaiseException("local node not in network"); return false; }
                            case 0x02: { RaiseException("token timeout"); return false; }
                            case 0x03: { RaiseException("retries failed"); return false; }
                            case 0x04: { RaiseException("too many send frames"); return false; }
                            case 0x05: { RaiseException("node address range error"); return false; }
                            case 0x06: { RaiseException("node address duplication"); return false; }
                        }
                        break;
                    }
                case 0x02:
                    {
                        switch (Sub)
                        {
                            case 0x01: { RaiseException("destination node not in network"); return false; }
                            case 0x02: { RaiseException("unit missing"); return false; }
                            case 0x03: { RaiseException("third node missing"); return false; }
                            case 0x04: { RaiseException("destination node busy"); return false; }
                            case 0x05: { RaiseException("response timeout"); return false; }
                        }
                        break;
                    }
                case 0x03:
                    {
                        switch (Sub)
                        {
                            case 0x01: { RaiseException("communications controller error"); return false; }
                            case 0x02: { RaiseException("CPU unit error"); return false; }
                            case 0x03: { RaiseException("controller error"); return false; }
                            case 0x04: { RaiseException("unit number error"); return false; }
                        }
                        break;
                    }
                case 0x04:
                    {
                        switch (Sub)
                        {
                            case 0x01: { RaiseException("undefined command"); return false; }
                            case 0x02: { RaiseException("not supported by model/version"); return false; }
                        }
                        break;
                    }
                case 0x05:
                    {
                        switch (Sub)
                        {
                            case 0x01: { RaiseException("destination address setting error"); return false; }
                            case 0x02: { RaiseException("no routing tables"); return false; }
                            case 0x03: { RaiseException("routing table error"); return false; }
                            case 0x04: { RaiseException("too many relays"); return false; }
                        }
                        break;
                    }
                case 0x10:
                    {
                        switch (Sub)
                        {
                            case 0x01: { RaiseException("command too long"); return false; }
                            case 0x02: { RaiseException("command too short"); return false; }
                            case 0x03: { RaiseException("elements/data don't match"); return false; }
                            case 0x04: { RaiseException("command format error"); return false; }
                            case 0x05: { RaiseException("header error"); return false; }
                        }
                        break;
                    }
                case 0x11:
                    {
                        switch (Sub)
                        {
                            case 0x01: { RaiseException("area classification missing"); return false; }
                            case 0x02: { RaiseException("access size error"); return false; }
                            case 0x03: { RaiseException("address range error"); return false; }
                            case 0x04: { RaiseException("address range exceeded"); return false; }
                            case 0x06: { RaiseException("program missing"); return false; }
                            case 0x09: { RaiseException("relational error"); return false; }
                            case 0x0A: { RaiseException("duplicate data access"); return false; }
                            case 0x0B: { RaiseException("response too long"); return false; }
                            case 0x0C: { RaiseException("parameter error"); return false; }
                        }
                        break;
                    }
                case 0x20:
                    {
                        switch (Sub)
                        {
                            case 0x02: { RaiseException("protected"); return false; }
                            case 0x03: { RaiseException("table missing"); return false; }
                            case 0x04: { RaiseException("data missing"); return false; }
                            case 0x05: { RaiseException("program missing"); return false; }
                            case 0x06: { RaiseException("file missing"); return false; }
                            case 0x07: { RaiseException("data mismatch"); return false; }
                        }
                        break;
                    }
                case 0x21:
                    {
                        switch (Sub)
                        {
                            case 0x01: { RaiseException("read-only"); return false; }
                            case 0x02: { RaiseException("protected , cannot write data link table"); return false; }
                            case 0x03: { RaiseException("cannot register"); return false; }
                            case 0x05: { RaiseException("program missing"); return false; }
                            case 0x06: { RaiseException("file missing"); return false; }
                            case 0x07: { RaiseException("file name already exists"); return false; }
                            case 0x08: { RaiseException("cannot change"); return false; }
                        }
                        break;
                    }
                case 0x22:
                    {
                        switch (Sub)
                        {
                            case 0x01: { RaiseException("not possible during execution"); return false; }
                            case 0x02: { RaiseException("not possible while running"); return false; }
                            // Sub codes 3 through 6 all report the same mode message, so the exact
                            // code is lost in the exception text.
                            case 0x03: { RaiseException("wrong PLC mode"); return false; }
                            case 0x04: { RaiseException("wrong PLC mode"); return false; }
                            case 0x05: { RaiseException("wrong PLC mode"); return false; }
                            case 0x06: { RaiseException("wrong PLC mode"); return false; }
                            case 0x07: { RaiseException("specified node not polling node"); return false; }
                            case 0x08: { RaiseException("step cannot be executed"); return false; }
                        }
                        break;
                    }
                case 0x23:
                    {
                        switch (Sub)
                        {
                            case 0x01: { RaiseException("file device missing"); return false; }
                            case 0x02: { RaiseException("memory missing"); return false; }
                            case 0x03: { RaiseException("clock missing"); return false; }
                        }
                        break;
                    }
                case 0x24:
                    {
                        switch (Sub)
                        {
                            case 0x01: { RaiseException("table missing"); return false; }
                        }
                        break;
                    }
                case 0x25:
                    {
                        switch (Sub)
                        {
                            case 0x02: { RaiseException("memory error"); return false; }
                            case 0x03: { RaiseException("I/O setting error"); return false; }
                            case 0x04: { RaiseException("too many I/O points"); return false; }
                            case 0x05: { RaiseException("CPU bus error"); return false; }
                            case 0x06: { RaiseException("I/O duplication"); return false; }
                            case 0x07: { RaiseException("CPU bus error"); return false; }
                            case 0x09: { RaiseException("SYSMAC BUS/2 error"); return false; }
                            case 0x0A: { RaiseException("CPU bus unit error"); return false; }
                            case 0x0D: { RaiseException("SYSMAC BUS No. duplication"); return false; }
                            case 0x0F: { RaiseException("memory error"); return false; }
                            case 0x10: { RaiseException("SYSMAC BUS terminator missing"); return false; }
                        }
                        break;
                    }
                case 0x26:
                    {
                        switch (Sub)
                        {
                            case 0x01: { RaiseException("no protection"); return false; }
                            case 0x02: { RaiseException("incorrect password"); return false; }
                            case 0x04: { RaiseException("protected"); return false; }
                            case 0x05: { RaiseException("service already executing"); return false; }
                            case 0x06: { RaiseException("service stopped"); return false; }
                            case 0x07: { RaiseException("no execution right"); return false; }
                            case 0x08: { RaiseException("settings required before execution"); return false; }
                            case 0x09: { RaiseException("necessary items not set"); return false; }
                            case 0x0A: { RaiseException("number already defined"); return false; }
                            case 0x0B: { RaiseException("error will not clear"); return false; }
                        }
                        break;
                    }
                case 0x30:
                    {
                        switch (Sub)
                        {
                            case 0x01: { RaiseException("no access right"); return false; }
                        }
                        break;
                    }
                case 0x40:
                    {
                        switch (Sub)
                        {
                            case 0x01: { RaiseException("service aborted"); return false; }
                        }
                        break;
                    }
            }
            // Reached for any main code not listed above, and for any sub code a listed main code
            // does not name.
            RaiseException("unknown exception");
            return false;
        }
        #endregion
    }
}
