/*
 * Drives a dry pump over an asynchronous serial link. Initialize opens the port, attaches the data
 * and error handlers, asks for control and starts two timers. Monitor then sends a status query
 * every second and posts one alarm when no line has arrived for twenty seconds. Each received line
 * restarts that silence timer and rearms the alarm, and the status codes it carries set Status,
 * from which IsRunning and IsError are read. The timers start only in Initialize, so Monitor
 * depends on a successful Initialize first.
 */
using Aitex.Core.RT.Event;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using System.IO.Ports;
using Virgo_DCommon;

namespace Virgo_DRT.Devices
{
    /// <summary>
    /// Edwards 干泵, RS232, 9600 8N1, 命令与回复都以 "\r\n" 结束:
    /// 初始化发 "!C1" 取得控制权; "!P1" 开泵, "!P0" 关泵 (自动停机); 每秒 "?P" 查询, 回复 "P0" 停止, "P1" 运行, "P2" 故障停机;
    /// "/" 复位; 命令回复 "*" 接受, "#n" 拒绝 (n 为原因)
    /// </summary>
    internal class EdwardsPump : PumpBase
    {
        /// <summary>
        /// Query period: Monitor resends the status query once this much time has passed since the
        /// last one.
        /// </summary>
        private const int CHK_ST_INTERVAL = 1000;      //millisecond
        /// <summary>
        /// Silence limit: if no line of any kind arrives within this time, Monitor posts the
        /// no-reply alarm.
        /// </summary>
        private const int CHK_REC_INTERVAL = 20000;    //millisecond

        private readonly AsyncSerialPort _serial;
        private readonly DeviceTimer _timerQueryStatus = new DeviceTimer();
        private readonly DeviceTimer _timerReceiveStatus = new DeviceTimer();
        /// <summary>
        /// Rising-edge detector on the silence timeout, so the alarm is posted once when the
        /// timeout begins, not on every Monitor pass while it lasts.
        /// </summary>
        private readonly R_TRIG _trigReceiveStatus = new R_TRIG();

        public EdwardsPumpState Status { get; set; }

        public EdwardsPump(ModuleName mod)
            : base(mod.ToString(), Virgo_DDevice.EDWARDSPUMP.ToString(), "Edwards pump", "")
        {
            Status = EdwardsPumpState.Unknown;
            _serial = new AsyncSerialPort(SC.GetStringValue($"{mod}.DryPump.Port"), 9600, 8, Parity.None, StopBits.One, EdwardsPumpMessage.EOF, true);
        }

        [Subscription("IsRunning")]
        public override bool IsRunning => Status == EdwardsPumpState.ON;

        [Subscription("IsError")]
        public override bool IsError => Status == EdwardsPumpState.ERROR || Status == EdwardsPumpState.Disconnected;

        public override bool Initialize()
        {
            base.Initialize();

            // On a failed open, Status becomes Disconnected, which makes IsError true and keeps
            // Monitor from sending queries; neither timer is started.
            if (!_serial.Open())
            {
                Status = EdwardsPumpState.Disconnected;
                EV.PostAlarmLog(Module, "Edwards Pump串口无法打开");
                return false;
            }

            Status = EdwardsPumpState.Connected;
            // Handlers are attached only after a successful open, so a failed Initialize leaves
            // the port without subscriptions.
            _serial.OnDataChanged += OnPortDataChanged;
            _serial.OnErrorHappened += OnErrorOccurred;

            SendCmd(EdwardsPumpMessage.COMMAND_Take_Control);
            _timerQueryStatus.Start(CHK_ST_INTERVAL);
            _timerReceiveStatus.Start(CHK_REC_INTERVAL);
            return true;
        }

        public override void Monitor()
        {
            if (_timerQueryStatus.IsTimeout() && Status != EdwardsPumpState.Disconnected)
            {
                SendCmd(EdwardsPumpMessage.QUERY_Pump_Status);
                _timerQueryStatus.Start(CHK_ST_INTERVAL);
            }

            _trigReceiveStatus.CLK = _timerReceiveStatus.IsTimeout();
            if (_trigReceiveStatus.Q)
            {
                EV.PostMessage(Module, EventEnum.DefaultAlarm, "Edwards Pump 没有回复");
            }
        }

        public override void Reset()
        {
            _trigReceiveStatus.RST = true;
            SendCmd(EdwardsPumpMessage.RESET);
        }

        public override void Terminate()
        {
            _serial?.Close();
        }

        public override void SetPumpOnOff(bool on)
        {
            SendCmd(on ? EdwardsPumpMessage.COMMAND_Switch_on_Pump : EdwardsPumpMessage.COMMAND_Switch_off_Pump_Auto_shut_down);
        }

        private void OnPortDataChanged(string obj)
        {
            // Replies end with CR LF; trimming both lets the bare codes below match exactly.
            var msg = obj.Trim('\r', '\n');
            // Any line counts as a sign of life, even an acceptance, a rejection or unknown text,
            // so the silence timer restarts before the content is judged.
            _timerReceiveStatus.Start(CHK_REC_INTERVAL);
            _trigReceiveStatus.RST = true;

            if (msg == "*")
                return;
            if (msg.StartsWith("#"))
            {
                EV.PostWarningLog(Module, $"Edwards Pump 拒绝命令 [{msg}]");
                return;
            }
            switch (msg)
            {
                case "P0":
                    Status = EdwardsPumpState.OFF;
                    break;
                case "P1":
                    Status = EdwardsPumpState.ON;
                    break;
                case "P2":
                    // The alarm is logged only on the change into ERROR, so repeated P2 answers to
                    // the per-second query do not flood the log.
                    if (Status != EdwardsPumpState.ERROR)
                        EV.PostAlarmLog(Module, "Edwards Pump 故障停机");
                    Status = EdwardsPumpState.ERROR;
                    break;
                // Unrecognised text is logged, and Status keeps its previous value.
                default:
                    LOG.Error($"[{Module}] Edwards pump data invalid: [{msg}]");
                    break;
            }
        }

        private void OnErrorOccurred(string obj)
        {
            // A port error sets ERROR, so IsError turns true until a later P0 or P1 reply sets
            // Status again.
            Status = EdwardsPumpState.ERROR;
            LOG.Error($"[{Module}] Edwards pump error: [{obj}]");
        }

        private bool SendCmd(string str)
        {
            // The terminator is appended here, so callers pass the bare command text; no caller in
            // this class reads the returned flag.
            return _serial.Write(str + EdwardsPumpMessage.EOF);
        }
    }
}
