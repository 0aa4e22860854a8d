/*
 * Drives an RF matching network over a serial link. Initialize opens the port, attaches the
 * handlers, publishes the tune positions, registers the operations, starts the query timer and
 * sends a start-query command. Monitor then asks for the positions each second.
 * SerialPortDataReceived splits each incoming chunk into lines: "S3" lines give the tune mode and
 * VPP, and "$APRR" lines give both positions in tenths. Position writes use the same tenths,
 * encoded as three hex digits each.
 */
using Aitex.Core.Common.DeviceData;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.OperationCenter;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using System;
using System.Collections;
using System.IO.Ports;
using Virgo_DCommon;

namespace Virgo_DRT.Devices
{
    /// <summary>
    /// Ad Tec	Match 射频匹配
    /// </summary>
    class AdTecMatch : RfMatchBase
    {
        private readonly AsyncSerialPort _serial;
        private const ushort S3_HEAD_LENGTH = 2;
        [Subscription("MatchWorkMode")]
        public EnumRfMatchTuneMode WorkMode { get; set; }

        public float C1 { get; set; }
        public float C2 { get; set; }

        /// <summary>
        /// Set from the "S3" reply.
        /// </summary>
        [Subscription]
        public ushort VPP { get; set; }

        public override AITRfMatchData DeviceData => new AITRfMatchData
        {

        };

        private readonly DeviceTimer _timerQueryStatus = new DeviceTimer();
        private int QUERY_INTERVAL = 1000;              // query every 1 seconds

        public AdTecMatch(ModuleName mod) : base(mod.ToString(), Virgo_DDevice.Match.ToString())
        {
            // Note the lowercase "match" in this key, unlike the generator's "Rf".
            var port = SC.GetStringValue($"{mod}.match.Port");
            _serial = new AsyncSerialPort(port, 9600, 8, Parity.None, StopBits.One, "\r", true);
        }

        ~AdTecMatch()
        {
            _serial?.Close();
        }

        public override bool Initialize()
        {
            base.Initialize();

            // On failure the method returns before any data or operation is registered and before
            // querying starts.
            if (_serial.Open())
            {
                _serial.OnDataChanged += SerialPortDataReceived;
                _serial.OnErrorHappened += SerialPortErrorOccurred;
            }
            else
            {
                EV.PostAlarmLog(Module, $"Match 串口无法打开");
                return false;
            }

            // The published C1 and C2 values read TunePosition1 and TunePosition2, which the
            // "$APRR" replies update.
            DATA.Subscribe($"{Module}.{Name}.C1", () => TunePosition1);
            DATA.Subscribe($"{Module}.{Name}.C2", () => TunePosition2);

            OP.Subscribe($"{Module}.{Name}.SetC1", (func, args) => true);
            OP.Subscribe($"{Module}.{Name}.SetC2", (func, args) => { return true; });

            OP.Subscribe($"{Module}.{Name}.{AITRfOperation.SetMatchPositionC1}", SetMatchPositionC1);
            OP.Subscribe($"{Module}.{Name}.{AITRfOperation.SetMatchPositionC2}", SetMatchPositionC2);
            OP.Subscribe($"{Module}.{Name}.{AITRfOperation.SetMatchPosition}", SetMatchPosition);
            OP.Subscribe($"{Module}.{Name}.{AITRfOperation.SetMatchMode}", ActionSetMatchMode);

            // Monitor sends READ_POS each time this timer expires.
            _timerQueryStatus.Start(QUERY_INTERVAL);
            SendCmd(AdTecMatchMessage.START_QUERY);
            return true;
        }
        
        public override void Monitor()
        {
            try
            {
                // Serial errors during the periodic read are logged and do not stop later cycles.
                if (_timerQueryStatus.IsTimeout())
                {
                    SendCmd(AdTecMatchMessage.READ_POS);
                    _timerQueryStatus.Start(QUERY_INTERVAL);
                }
            }
            catch (Exception ex)
            {
                LOG.Write(ex);
            }
        }
        
        public override void Terminate()
        {
            // Stop-query is sent before the port is closed.
            SendCmd(AdTecMatchMessage.STOP_QUERY);
            _serial?.Close();
        }
        
        public override void Reset()
        {
        }

        public override void SetMatchPosition(float c1, float c2, out string reason)
        {
            reason = "";
            SetPosition(c1, c2);
        }

        public void SetPresetMode(RfMatchPresetMode mode)
        {
            // station not support
        }

        private void SerialPortDataReceived(string strOrg)
        {
            if (string.IsNullOrWhiteSpace(strOrg))
            {
                EV.PostAlarmLog(Module, $"收到 Match 数据为空");
                return;
            }

            // One chunk can hold several carriage-return-separated replies; each one is handled
            // after leading line feeds are stripped.
            var recStrArr = strOrg.Split('\r');
            foreach (var s in recStrArr)
            {
                var str = s.TrimStart('\n');
                if (str.Contains("S3"))
                {
                    // Characters 4 and 5 are hex, and bit 7 of the low byte selects Manual, e.g.
                    // "8A" (0x8A) gives Manual and "0A" gives Auto. Both tune modes follow it.
                    string str1 = str.Substring(4, 2);
                    ushort num = Convert.ToUInt16(str1, 16);
                    byte[] bytes = BitConverter.GetBytes(num);
                    BitArray bitArray = new BitArray(bytes);
                    WorkMode = bitArray[7] ? EnumRfMatchTuneMode.Manual : EnumRfMatchTuneMode.Auto;
                    this.TuneMode1 = WorkMode;
                    this.TuneMode2 = WorkMode;

                    // Characters 44 to 46 are read as hex, so an "S3" line must be at least 47
                    // characters long.
                    var matchVpp = str.Substring(44, 3);
                    VPP = Convert.ToUInt16(matchVpp, 16);
                }
                else if (str.Contains("$APRR"))
                {
                    // This assumes "$APRR" starts the line. The next six characters are two
                    // 3-digit hex positions in tenths, e.g. "1F4" is 500 and gives 50.0.
                    var indexStr = str.Substring(5);
                    string c1ValStr = indexStr.Substring(0, 3);
                    string c2ValStr = indexStr.Substring(3, 3);

                    TunePosition1 = Convert.ToUInt16(c1ValStr, 16) * 0.1f;
                    TunePosition2 = Convert.ToUInt16(c2ValStr, 16) * 0.1f;

                }
            }
        }

        private void SerialPortErrorOccurred(string str)
        {
            EV.PostAlarmLog(Module, "AdTec Match error [" + str + "]");
        }

        private void SendCmd(string str)
        {
            _serial?.Write(str + "\r");
        }

        private void SetPosition(float c1val, float c2val)
        {
            // The value is converted to tenths and truncated, e.g. 50.0 becomes 500, which is sent
            // as "1F4". A value above 409.5 needs more than three hex digits.
            ushort C1 = (ushort)(c1val * 10);
            ushort C2 = (ushort)(c2val * 10);
            string cmd = AdTecMatchMessage.WRITE_POS + C1.ToString("X3") + C2.ToString("X3");

            SendCmd(cmd);
        }

        private void SetWorkMode(EnumRfMatchTuneMode mode)
        {
            string cmd = mode switch
            {
                EnumRfMatchTuneMode.Auto => AdTecMatchMessage.AUTO,
                EnumRfMatchTuneMode.Manual => AdTecMatchMessage.MANUAL,
                _ => ""
            };

            SendCmd(cmd);
        }

        private void SetPresetMemory(byte gear)
        {
            SendCmd(AdTecMatchMessage.PRESET_MEM + gear.ToString());
        }

        private bool SetMatchPositionC1(out string reason, int time, object[] param)
        {
            // Passes the converted value to the SetMatchPositionC1 overload that takes a float,
            // and returns true whatever it reports.
            var c1 = Convert.ToDouble(param[0]);
            SetMatchPositionC1((float)c1, out reason);
            return true;
        }

        private bool SetMatchPositionC2(out string reason, int time, object[] param)
        {
            var c2 = Convert.ToDouble(param[0]);
            SetMatchPositionC2((float)c2, out reason);
            return true;
        }

        private bool SetMatchPosition(out string reason, int time, object[] param)
        {
            // Both values go through SetMatchPosition to SetPosition, which sends them together as
            // one write command.
            var c1 = Convert.ToDouble(param[0]);
            var c2 = Convert.ToDouble(param[1]);
            SetMatchPosition((float)c1, (float)c2, out reason);
            return true;
        }

        private bool ActionSetMatchMode(out string reason, int time, object[] param)
        {
            // param[0] must be a string; the mode text goes to SetMatchMode unchanged.
            SetMatchMode((string)param[0], out reason);
            return true;
        }
    }
}
