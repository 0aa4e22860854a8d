/*
 * Drives a dry pump and a Roots pump over a serial port, polling for a status frame once a second
 * and turning replies into readings, states, logs and alarms. Monitor sends the poll, and the
 * port's event handlers parse each reply. The handlers store fixed-offset text fields and pass
 * four status bytes through bit decoders, one log line per bit. Bit 6 of the run-status byte sets
 * StatusDry, which drives IsRunning and IsError. Timers and edge triggers, shared between the
 * handlers, Monitor and Reset, check that on/off commands take effect and that replies keep
 * arriving.
 */
using Aitex.Core.Common.DeviceData;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using System;
using System.Collections;
using System.IO.Ports;
using System.Text;
using Virgo_DCommon;

namespace Virgo_DRT.Devices
{
    internal class SkyPump : PumpBase
    {
        #region Fields

        /// <summary>
        /// Placeholder only; the constructor always replaces it with the configured port.
        /// </summary>
        private readonly string _PortNum = "COM91";
        private readonly AsyncSerialPort _serial;
        private const ushort CHK_ST_INTERVAL = 1000;    //millisecond
        /// <summary>
        /// If no binary frame arrives for this long, Monitor raises a no-reply alarm.
        /// </summary>
        private const ushort CHK_REC_INTERVAL = 20000;   //millisecond
        /// <summary>
        /// Time the pump gets, after an on/off acknowledgement, to show the new state in bit 6 of
        /// the run-status byte before a failure alarm.
        /// </summary>
        private const ushort CHK_PUMP_REC_INTERVAL = 10000;
        private const string EOF = "\r";
        private const char MSG_DELIMITER = ' ';

        private int _counter = 0;
        /// <summary>
        /// ParaRunSta logs the full run-status text only on every 30th call, which is about every
        /// 30 s at the 1 s poll rate.
        /// </summary>
        private const int _counterMax = 30;

        public SkyPumpState StatusDry
        {
            get;
            set;
        }

        /// <summary>
        /// Set only from bit 5 of the run-status byte, so it keeps its initial value until a data
        /// frame is decoded.
        /// </summary>
        public SkyPumpState StatusRoose
        {
            get;
            set;
        }

        /// <summary>
        /// Raw ASCII fields cut from the last data frame, kept as text with no scaling. They stay
        /// null until a data frame is parsed.
        /// </summary>
        private string _fdp_Current = null;
        private string _roots_Current = null;
        private string _fdp_Temp = null;
        private string _roots_Temp = null;
        private string _n2Flow = null;
        private string _pressure = null;
        private string _runTime = null;

        public string FDP_Current
        {
            get
            {
                return _fdp_Current;
            }
        }

        public string ROOTS_Current
        {
            get
            {
                return _roots_Current;
            }
        }

        public string FDP_Temp
        {
            get
            {
                return _fdp_Temp;
            }
        }

        public string ROOTS_Temp
        {
            get
            {
                return _roots_Temp;
            }
        }

        public string N2Flow
        {
            get
            {
                return _n2Flow;
            }
        }

        public string Pressure
        {
            get
            {
                return _pressure;
            }
        }

        public string RunTime
        {
            get
            {
                return _runTime;
            }
        }

        #endregion

        #region Timer

        private readonly DeviceTimer _timerQueryStatus = new DeviceTimer();
        private readonly DeviceTimer _timerReceiveStatus = new DeviceTimer();
        private readonly DeviceTimer _timerPumpOn = new DeviceTimer();
        private readonly DeviceTimer _timerPumpOff = new DeviceTimer();

        /// <summary>
        /// Set by CLK when an acknowledgement or timeout occurs, and cleared with RST. Q stays set
        /// until cleared, so each event is reported once.
        /// </summary>
        private readonly R_TRIG _trigPumpOn = new R_TRIG();
        private readonly R_TRIG _trigPumpOff = new R_TRIG();
        private readonly R_TRIG _trigReceiveStatus = new R_TRIG();

        #endregion

        #region Public method
        public SkyPump(ModuleName mod)
            : base(mod.ToString(), Virgo_DDevice.SKYPUMP.ToString(), "SKY pump", "")
        {
            // The port name comes from the "<module>.DryPump.Port" configuration key. The link
            // runs at 9600 baud, 8 data bits, no parity and one stop bit.
            this._PortNum = SC.GetStringValue(string.Format("{0}.DryPump.Port", mod));
            this.StatusDry = SkyPumpState.Unknown;
            this._serial = new AsyncSerialPort(this._PortNum, 9600, 8, Parity.None, StopBits.One, "\r\n", false);
        }
        #endregion

        #region Process

        [Subscription("IsRunning")]
        public override bool IsRunning => (this.StatusDry == SkyPumpState.ON);

        [Subscription("IsError")]
        public override bool IsError
        {
            // Disconnected counts as an error, so a port that failed to open shows as faulted.
            get { return (this.StatusDry == SkyPumpState.ERROR || this.StatusDry == SkyPumpState.Disconnected); }
        }

        public override AITPumpData DeviceData
        {
            get
            {
                // The flags are fixed. Warning is always reported false, and only on/error state
                // reflect the pump.
                AITPumpData data = new AITPumpData
                {
                    DeviceName = this.Name,
                    DeviceModule = this.Module,
                    DeviceSchematicId = this.DeviceID,
                    DisplayName = this.Display,
                    IsError = this.IsError,
                    IsWarning = false,
                    IsOn = this.IsRunning,
                    IsDryPumpEnable = true,
                    IsN2PressureEnable = false,
                    IsWaterFlowEnable = false
                };

                return data;
            }
        }

        public override bool Initialize()
        {
            // On failure it returns before subscribing handlers or starting timers, so no polling
            // or reply supervision is set up.
            base.Initialize();

            //设备端口初始化及打开
            if (!this._serial.Open())
            {
                this.StatusDry = SkyPumpState.Disconnected;
                EV.PostAlarmLog(this.Module, "Sky Pump串口无法打开");
                return false;
            }

            this.StatusDry = SkyPumpState.Connected;

            // Clears any pending edges so that stale acknowledgements from before start-up raise
            // no events.
            this._trigPumpOn.RST = true;
            this._trigPumpOff.RST = true;
            this._trigReceiveStatus.RST = true;

            this._serial.OnDataChanged += OnPortDataChanged;
            this._serial.OnBinaryDataChanged += OnPortBinaryDataChanged;
            this._serial.OnErrorHappened += OnErrorOccurred;

            this._timerQueryStatus.Start(CHK_ST_INTERVAL);

            // Starts the reply watchdog, so a pump that never answers is alarmed 20 s after
            // start-up.
            this._timerReceiveStatus.Start(CHK_REC_INTERVAL);

            return true;
        }

        private void OnPortBinaryDataChanged(byte[] obj)
        {
            try
            {
                // Any binary frame, even an invalid one, restarts the 20 s watchdog and re-arms
                // the no-reply alarm.
                this._timerReceiveStatus.Stop();
                this._timerReceiveStatus.Start(CHK_REC_INTERVAL);
                this._trigReceiveStatus.RST = true;

                // Accepts three frame shapes by where CR LF falls: 14 bytes (CR LF at 12), 15
                // bytes (at 13) or 40 bytes (at 38). A shorter frame makes GetString throw, and
                // the catch below logs it. Checks short-circuit, so a 14-byte frame never reaches
                // the offset-38 check.
                if ((Encoding.ASCII.GetString(obj, 12, 2) == "\r\n") || (Encoding.ASCII.GetString(obj, 13, 2) == "\r\n") || Encoding.ASCII.GetString(obj, 38, 2) == "\r\n")
                {
                    string sta = "";
                    // 14- and 40-byte frames carry an 11-character command echo, and a 15-byte
                    // frame carries 12. Any other length leaves sta empty and matches nothing.
                    if (obj.Length == 14 || obj.Length == 40)
                    {
                        sta = Encoding.ASCII.GetString(obj, 0, 11);
                    }
                    else if (obj.Length == 15)
                    {
                        sta = Encoding.ASCII.GetString(obj, 0, 12);
                    }

                    if (sta == SkyPumpMessage.GET_ON)
                    {
                        // Latches that the on command was acknowledged and starts the 10 s window.
                        // RunStaTure and RunStaFalse then check bit 6 against these.
                        this._trigPumpOn.CLK = true;
                        this._timerPumpOn.Start(CHK_PUMP_REC_INTERVAL);
                        LOG.Info("[" + this.Module + "] @00FDP_ONOK");
                        return;
                    }
                    if (sta == SkyPumpMessage.GET_OFF)
                    {
                        this._trigPumpOff.CLK = true;
                        this._timerPumpOff.Start(CHK_PUMP_REC_INTERVAL);
                        LOG.Info("[" + this.Module + "] @00FDP_OFFOK");
                        return;
                    }
                    if (sta == SkyPumpMessage.GET_DATA)
                    {
                        // Layout of the 40-byte data frame: 11–12 dry pump current, 13–14 Roots
                        // current, 15–17 and 18–20 temperatures, 21–22 N2 flow, 23–26 pressure,
                        // 27–31 run time. Byte 35 is skipped.
                        this._fdp_Current = Encoding.ASCII.GetString(obj, 11, 2);
                        this._roots_Current = Encoding.ASCII.GetString(obj, 13, 2);
                        this._fdp_Temp = Encoding.ASCII.GetString(obj, 15, 3);
                        this._roots_Temp = Encoding.ASCII.GetString(obj, 18, 3);
                        this._n2Flow = Encoding.ASCII.GetString(obj, 21, 2);
                        this._pressure = Encoding.ASCII.GetString(obj, 23, 4);
                        this._runTime = Encoding.ASCII.GetString(obj, 27, 5);

                        // Each status byte becomes an 8-bit BitArray with bit 0 as the least
                        // significant bit. For example, 0x41 sets bits 0 and 6, so ErrSta1(0) and
                        // ErrSta1(6) are logged.
                        this.ParaErrSta1(new BitArray(new[] { obj[32] }));
                        this.ParaErrSta2(new BitArray(new[] { obj[33] }));
                        this.ParaRunSta(new BitArray(new[] { obj[34] }));
                        this.ParaErrSta3(new BitArray(new[] { obj[36] }));
                    }
                }
                else
                {
                    LOG.Info("[" + this.Module + "] Sky Pump 数据无效");
                }
            }
            catch (Exception e)
            {
                LOG.Error($"[{this.Module}] sky pump data para error: [{e.Message}]");

            }

        }

        private void OnErrorOccurred(string obj)
        {
            // Once ERROR is set, Monitor stops polling and supervising replies until Reset moves
            // the state back to Connected.
            this.StatusDry = SkyPumpState.ERROR;
            LOG.Error($"[{this.Module}] sky pump error: [{obj}]");
        }

        private void OnPortDataChanged(string obj)
        {
            if (string.IsNullOrEmpty(obj))
                LOG.Error($"[{this.Module}] sky pump message IsNullOrEmpty");

            try
            {
                // Keeps only the text before the first LF, then before the first CR. For example,
                // "ABC\r\nXYZ" gives "ABC".
                var strMessage = obj.Split(new[] { '\n' })[0].Split(new[] { '\r' })[0];

                // Unlike the binary handler, acknowledgements here only log. They do not set the
                // on/off triggers or start the confirmation timers.
                if (strMessage == SkyPumpMessage.GET_ON)
                {
                    LOG.Info($"[{this.Module}] @00FDP_ONOK");
                    return;
                }
                if (strMessage == SkyPumpMessage.GET_OFF)
                {
                    LOG.Info($"[{this.Module}] @00FDP_OFFOK");
                    return;
                }
                // Uses the same offsets as the binary data frame. A line shorter than 11
                // characters makes Substring throw, which the catch logs.
                if (strMessage.Substring(0, 11) == SkyPumpMessage.GET_DATA)
                {
                    this._fdp_Current = strMessage.Substring(11, 2);
                    this._roots_Current = strMessage.Substring(13, 2);
                    this._fdp_Temp = strMessage.Substring(15, 3);
                    this._roots_Temp = strMessage.Substring(18, 3);
                    this._n2Flow = strMessage.Substring(21, 2);
                    this._pressure = strMessage.Substring(23, 4);
                    this._runTime = strMessage.Substring(27, 5);

                    // Convert.ToByte(char) takes the character code, so the status bits are those
                    // of the character. For example, 'A' (65) sets bits 0 and 6.
                    this.ParaErrSta1(new BitArray(new byte[1] { Convert.ToByte(strMessage[32]) }));
                    this.ParaErrSta2(new BitArray(new byte[1] { Convert.ToByte(strMessage[33]) }));
                    this.ParaRunSta(new BitArray(new byte[1] { Convert.ToByte(strMessage[34]) }));
                    this.ParaErrSta3(new BitArray(new byte[1] { Convert.ToByte(strMessage[36]) }));
                }
            }
            catch (Exception e)
            {
                LOG.Error($"[{this.Module}] sky pump error: [{e.Message}]");
            }
        }


        /// <summary>
        /// Calls ErrSta1 once for each set bit, from bit 0 up to bit 7. A zero byte logs nothing.
        /// </summary>
        public void ParaErrSta1(BitArray bits)
        {
            for (var i = 0; i < bits.Count; i++)
            {

                if (bits[i] == true)
                    this.ErrSta1(i);
            }
        }

        public void ParaErrSta2(BitArray bits)
        {
            for (var i = 0; i < bits.Count; i++)
            {
                if (bits[i] == true)
                    this.ErrSta2(i);
            }
        }

        public void ParaErrSta3(BitArray bits)
        {
            for (var i = 0; i < bits.Count; i++)
            {
                if (bits[i] == true)
                    this.ErrSta3(i);
            }
        }

        /// <summary>
        /// Every bit adds text, set or clear, and the set/clear branches for bits 5 and 6 also
        /// update the pump states. This runs on every data frame, while the log line itself is only
        /// written every _counterMax calls.
        /// </summary>
        public void ParaRunSta(BitArray bits)
        {
            var info = "sky pump status: ";

            for (var i = 0; i < bits.Count; i++)
            {
                if (bits[i] == true)
                    info += this.RunStaTure(i);
                else
                    info += this.RunStaFalse(i);
            }

            _counter++;

            if (_counter == _counterMax)
            {
                _counter = 0;
                LOG.Info($"[{this.Module}] {info}");
            }
        }

        /// <summary>
        /// Handles a set bit. Bit 6 (dry pump running) and bit 5 (Roots pump running) also change
        /// state.
        /// </summary>
        public string RunStaTure(int code)
        {
            switch (code)
            {
                case 7:
                    return "远程。";
                case 6:
                    // Confirms the pump is on. A pending on-acknowledgement posts the "opened"
                    // event once. A pending off-acknowledgement whose 10 s window has expired with
                    // the pump still on raises the cannot-close alarm.
                    this.StatusDry = SkyPumpState.ON;
                    if (this._trigPumpOn.Q)
                    {
                        EV.PostInfoLog(this.Module, "Dry Pump打开");
                    }
                    if (this._trigPumpOff.Q && this._timerPumpOff.IsTimeout())
                    {
                        this._trigPumpOff.RST = true;
                        EV.PostMessage(this.Module, EventEnum.DefaultAlarm, "Dry Pump 无法关闭");
                    }
                    // Clears the on edge on every running report, so the opened event fires only
                    // once per acknowledgement.
                    this._trigPumpOn.RST = true;
                    return "干泵开, ";
                case 5:
                    this.StatusRoose = SkyPumpState.ON;
                    return "罗茨泵开, ";
                case 4:
                    return "泵冷阀开, ";
                case 3:
                    return "清洗阀开, ";
                case 2:
                    return "有警示, ";
                case 1:
                    return "有故障, ";
                case 0:
                    return "无水, ";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Handles a clear bit and mirrors RunStaTure. Here bit 6 clear means the dry pump is off.
        /// </summary>
        public string RunStaFalse(int code)
        {
            switch (code)
            {
                case 7:
                    return "本地。";
                case 6:
                    this.StatusDry = SkyPumpState.OFF;
                    // An on-acknowledgement is still pending and the pump is still off after 10 s,
                    // so it raises the cannot-open alarm and clears the edge so the alarm fires
                    // once.
                    if (this._trigPumpOn.Q && this._timerPumpOn.IsTimeout())
                    {
                        this._trigPumpOn.RST = true;
                        EV.PostMessage(this.Module, EventEnum.DefaultAlarm, "Dry Pump 无法打开");
                    }
                    if (this._trigPumpOff.Q)
                    {
                        EV.PostInfoLog(this.Module, "Dry Pump关闭");
                    }
                    // Cleared on every stopped report, so the closed event is posted once per off
                    // acknowledgement.
                    this._trigPumpOff.RST = true;
                    return "干泵关, ";
                case 5:
                    this.StatusRoose = SkyPumpState.OFF;
                    return "罗茨泵关, ";
                case 4:
                    return "泵冷阀关, ";
                case 3:
                    return "清洗阀关, ";
                case 2:
                    return "无警示, ";
                case 1:
                    return "无故障, ";
                case 0:
                    return "有水, ";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Maps each bit of the first error byte to a log entry. Bits 7 down to 0 cover inverter
        /// faults, contactors, motor overheating, emergency stop and water cooling.
        /// </summary>
        public void ErrSta1(int error)
        {
            switch (error)
            {
                case 7:
                    LOG.Error($"[{this.Module}]上泵变频器除通讯外故障");
                    break;
                case 6:
                    LOG.Error($"[{this.Module}]下泵变频器除通讯外故障");
                    break;
                case 5:
                    LOG.Error($"[{this.Module}]上泵接触器");
                    break;
                case 4:
                    LOG.Error($"[{this.Module}]下泵接触器");
                    break;
                case 3:
                    LOG.Error($"[{this.Module}]上泵电机过热");
                    break;
                case 2:
                    LOG.Error($"[{this.Module}]下泵电机过热");
                    break;
                case 1:
                    LOG.Error($"[{this.Module}]急停");
                    break;
                case 0:
                    LOG.Error($"[{this.Module}]水冷");
                    break;
            }
        }

        /// <summary>
        /// Maps the second error byte to communication, exhaust pressure, N2 flow, current and
        /// temperature faults.
        /// </summary>
        public void ErrSta2(int error)
        {
            switch (error)
            {
                case 7:
                    LOG.Error($"[{this.Module}]下泵变频器通讯故障");
                    break;
                case 6:
                    LOG.Error($"[{this.Module}]上泵变频器通讯故障");
                    break;
                case 5:
                    LOG.Error($"[{this.Module}]排气压力");
                    break;
                case 4:
                    LOG.Error($"[{this.Module}]氮气流量");
                    break;
                case 3:
                    LOG.Error($"[{this.Module}]下泵电流");
                    break;
                case 2:
                    LOG.Error($"[{this.Module}]上泵电流");
                    break;
                case 1:
                    LOG.Error($"[{this.Module}]下泵温度");
                    break;
                case 0:
                    LOG.Error($"[{this.Module}]上泵温度");
                    break;
            }
        }

        /// <summary>
        /// Only bits 0 and 1 (temperature sensor not connected) are logged. Bits 2–7 are ignored.
        /// </summary>
        public void ErrSta3(int error)
        {
            switch (error)
            {
                case 2:
                case 3:
                case 4:
                case 5:
                case 6:
                case 7:
                    break;
                case 1:
                    LOG.Error($"[{this.Module}]下泵温度传感器未连接");
                    break;
                case 0:
                    LOG.Error($"[{this.Module}]上泵温度传感器未连接");
                    break;
            }
        }

        public override void Monitor()
        {
            // Sends a poll every CHK_ST_INTERVAL while not in ERROR. The timer is restarted only
            // after a send, so missed cycles do not pile up.
            if (this._timerQueryStatus.IsTimeout() && this.StatusDry != SkyPumpState.ERROR)
            {
                this.SendCmd(SkyPumpMessage.READ_DATA);
                this._timerQueryStatus.Start(CHK_ST_INTERVAL);
            }

            // The watchdog is not restarted here, so it stays timed out until a frame arrives. The
            // trigger makes the no-reply alarm post once rather than on every Monitor call.
            if (this._timerReceiveStatus.IsTimeout() && this.StatusDry != SkyPumpState.ERROR)
            {
                this._trigReceiveStatus.CLK = true;
                if (this._trigReceiveStatus.Q)
                {
                    EV.PostMessage(this.Module, EventEnum.DefaultAlarm, "Dry Pump 没有回复");
                }
            }


        }

        private bool SendCmd(string str)
        {
            // Commands end with a single CR. Received frames are expected to end in CR LF.
            return this._serial.Write(str + EOF);
        }

        public override void Reset()
        {
            // Only ERROR is cleared, which lets Monitor resume polling. Disconnected and the other
            // states are left as they are.
            if (this.StatusDry == SkyPumpState.ERROR)
                this.StatusDry = SkyPumpState.Connected;
            // Drops pending acknowledgements and re-arms the no-reply alarm.
            this._trigPumpOn.RST = true;
            this._trigPumpOff.RST = true;
            this._trigReceiveStatus.RST = true;
        }

        public override void Terminate()
        {
            _serial?.Close();
        }

        public override void SetPumpOnOff(bool on)
        {
            // Only sends the command. State changes when the pump acknowledges it and then reports
            // bit 6 in the next data frames.
            this.SendCmd(on ? SkyPumpMessage.SET_ON : SkyPumpMessage.SET_OFF);
        }

        #endregion
    }
}
