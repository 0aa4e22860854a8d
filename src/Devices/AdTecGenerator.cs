/*
 * Drives an RF generator over a serial link. Initialize opens the port, attaches the receive and
 * error handlers, registers the operations and switches the device to RS232 mode. Monitor runs
 * repeatedly and sends a status query each time the query timer expires. Replies arrive
 * asynchronously in SerialPortDataReceived, which matches them against a five-field pattern and
 * passes the fields to ParseQueryData to update modes, errors and measured powers. SetPowerOnOff
 * sets Status directly and changes the query interval. While power is on, Monitor checks forward
 * and reflected power against tolerance windows and turns the power off when either one alarms.
 */
using Aitex.Core.Common.DeviceData;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.IOCore;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.OperationCenter;
using Aitex.Core.RT.SCCore;
using Aitex.Core.RT.Tolerance;
using Aitex.Core.Util;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using System;
using System.IO.Ports;
using System.Text.RegularExpressions;
using Virgo_DCommon;

namespace Virgo_DRT.Devices
{
    /// <summary>
    /// AD Tec		   : 射频发生器
    /// </summary>
    class AdTecGenerator : RfPowerBase
    {
        /// <summary>
        /// Not const because SetPowerOnOff switches it between 500 ms (power on) and 5000 ms (power
        /// off); Monitor and SetPowerOnOff read it whenever they restart the query timer.
        /// </summary>
        private int QUERY_INTERVAL = 5000;              // query every 5 seconds
        /// <summary>
        /// A reply is a 7-digit field followed by four 5-digit fields, separated by whitespace;
        /// groups 1 to 5 become the array that ParseQueryData reads.
        /// </summary>
        private const string INFO_PATTERN = @"(\d{7})\s(\d{5})\s(\d{5})\s(\d{5})\s(\d{5})";
        private readonly AsyncSerialPort _serial;
        /// <summary>
        /// Set when a tolerance alarm turns the power off and cleared only by Reset.
        /// </summary>
        private bool _bRfAlarm = false;
        
        /// <summary>
        /// Set on the rising edge of IsPowerOn in Monitor; PowerOnTime measures from it.
        /// </summary>
        private DateTime _powerOnStartTime;
        private TimeSpan _powerOnElapsedTime;

        private readonly DeviceTimer _timerQueryStatus = new DeviceTimer();
        /// <summary>
        /// Monitor uses Q to restart power-on timing and the checkers, and M to gate the tolerance
        /// checks.
        /// </summary>
        private readonly R_TRIG _rfOnTrigger = new R_TRIG();
        /// <summary>
        /// Fires once when the reported error code goes from zero to nonzero, so each error is
        /// posted once. Power off and Reset re-arm it.
        /// </summary>
        private readonly R_TRIG _ErrTrigger = new R_TRIG();
        /// <summary>
        /// Driven by replies that are empty after trimming, and reset after each successful parse.
        /// </summary>
        private readonly R_TRIG _ErrTest = new R_TRIG();
        /// <summary>
        /// Created in Initialize, so Monitor relies on Initialize having succeeded.
        /// </summary>
        private ToleranceChecker _checkerPower, _checkerReflectPower;

        private readonly double _scPowerAlarmTime;
        /// <summary>
        /// Half-width of the forward power window around the setpoint, e.g. setpoint 300 with range
        /// 30 allows 270 to 330.
        /// </summary>
        private readonly double _scPowerAlarmRange;
        /// <summary>
        /// Reflected power has only an upper limit, which is _scReflectPowerAlarmRange.
        /// </summary>
        private readonly double _scReflectPowerAlarmTime;
        private readonly double _scReflectPowerAlarmRange;
        private readonly double _scPowerRange;
        /// <summary>
        /// RFInterlock treats a null accessor as interlock OK.
        /// </summary>
        private readonly DIAccessor _diIntlk;

        public bool ConnectedStatus { get; set; }

        public float ScalePower => (float) _scPowerRange;

        public GeneratorStatus Status { get; set; }

        public override bool IsPowerOn
        {
            // Derived only from Status. The empty setter discards writes, so Status changes only
            // in SetPowerOnOff, Reset and SerialPortErrorOccurred.
            get => Status == GeneratorStatus.ON;
            set { }
        }

        public override bool IsError
        {
            // Status becomes ERROR only through the serial error handler.
            get => Status == GeneratorStatus.ERROR;
            set { }
        }

        [Subscription]
        public bool RfAlarm
        {
            get
            {
                return _bRfAlarm;
            }
        }

        [Subscription]
        public string PowerOnTime
        {
            get
            {
                // Whole seconds since the rising edge, truncated, e.g. 12.7 s reads as "12". Each
                // read also refreshes _powerOnElapsedTime.
                if (IsPowerOn)
                {
                    _powerOnElapsedTime = DateTime.Now - _powerOnStartTime;
                    var seconds = (int)_powerOnElapsedTime.TotalSeconds;
                    return $"{seconds}";
                }

                return "0";
            }
        }

        /// <summary>
        /// True when there is no interlock input or when the input is high.
        /// </summary>
        public bool RFInterlock => _diIntlk == null || _diIntlk.Value;
        /// <summary>
        /// A new snapshot is built on every read; Initialize publishes it as
        /// "&lt;Module&gt;.&lt;Name&gt;.DeviceData".
        /// </summary>
        public AITRfData DeviceData => new AITRfData()
        {
            Module = Module,
            DeviceName = Name,

            ScalePower = ScalePower,
            ForwardPower = ForwardPower,
            ReflectPower = ReflectPower,
            IsRfOn = IsPowerOn,
            PowerSetPoint = PowerSetPoint,
            PowerOnElapsedTime = PowerOnTime,
            IsInterlockOk = RFInterlock,
        };

        public AdTecGenerator(ModuleName mod) : base(mod.ToString(), Virgo_DDevice.Generator.ToString())
        {
            // The port comes from "<mod>.Rf.Port", while the alarm settings below use the
            // "<Module>.<Name>." prefix.
            var port = SC.GetStringValue($"{mod}.Rf.Port");

            // Starting as Unknown keeps IsPowerOn and IsError false until a command or a serial
            // error sets Status.
            Status = GeneratorStatus.Unknown;
            _serial = new AsyncSerialPort(port, 9600, 8, Parity.None, StopBits.One, "\r\r", true);

            _scPowerAlarmTime = SC.GetValue<double>($"{Module}.{Name}.PowerAlarmTime");
            _scPowerAlarmRange = SC.GetValue<double>($"{Module}.{Name}.PowerAlarmRange");
            _scReflectPowerAlarmTime = SC.GetValue<double>($"{Module}.{Name}.ReflectPowerAlarmTime");
            _scReflectPowerAlarmRange = SC.GetValue<double>($"{Module}.{Name}.ReflectPowerAlarmRange");
            _scPowerRange = SC.GetValue<double>($"{Module}.{Name}.PowerRange");

            _diIntlk = IO.DI[$"{Module}.DI_Generator_Hardware_Interlock"];
        }

        ~AdTecGenerator()
        {
            _serial?.Close();
        }
        
        public override bool Initialize()
        {
            base.Initialize();

            DATA.Subscribe($"{Module}.{Name}.DeviceData", () => DeviceData);
            
            // Handlers are attached only after a successful open. On failure the method returns
            // before the timer, the checkers and the operations are set up.
            if (_serial.Open())
            {
                ConnectedStatus = true;
                _serial.OnDataChanged += SerialPortDataReceived;
                _serial.OnErrorHappened += SerialPortErrorOccurred;
            }
            else
            {
                ConnectedStatus = false;
                EV.PostAlarmLog(Module, $"AD TEC 射频发生器串口无法打开");
                return false;
            }

            _timerQueryStatus.Start(QUERY_INTERVAL);
            _checkerPower = new ToleranceChecker(_scPowerAlarmTime);
            _checkerReflectPower = new ToleranceChecker(_scReflectPowerAlarmTime);

            // On/off is registered under "<Module>.Rf."; SetPower and SetUnMatchedPower both end
            // in SetPower.
            OP.Subscribe($"{Module}.Rf.SetPowerOnOff", RfOnOff);
            OP.Subscribe($"{Module}.Rf.{AITRfOperation.SetPower}", SetRfPower);
            OP.Subscribe($"{Module}.{Name}.{AITRfOperation.SetUnMatchedPower}", SetRfUnMatchedPower);
            SetCommunicationMode((int)CommunicationType.RS232);
            return true;
        }

        public override void Monitor()
        {
            // At most one query per expiry; restarting afterwards picks up any interval change
            // made by SetPowerOnOff.
            if (_timerQueryStatus.IsTimeout())
            {
                SendCmd(AdTecRfMessage.QUERY);
                _timerQueryStatus.Start(QUERY_INTERVAL);
            }

            // On the rising edge the start time is recorded and both checkers are reset, so alarm
            // time counts from power on.
            _rfOnTrigger.CLK = IsPowerOn;

            if (_rfOnTrigger.Q)
            {
                _powerOnStartTime = DateTime.Now;
                _checkerPower.Reset(_scPowerAlarmTime);
                _checkerReflectPower.Reset(_scReflectPowerAlarmTime);
            }

            if (_rfOnTrigger.M)
            {
                // Trig is raised once forward power stays outside setpoint ± range for the alarm
                // time.
                _checkerPower.Monitor(ForwardPower,
                        PowerSetPoint - _scPowerAlarmRange,
                        PowerSetPoint + _scPowerAlarmRange,
                        _scPowerAlarmTime);
                if (_checkerPower.Trig)
                {
                    EV.PostAlarmLog(Module + " " + Display, $"Forward power {ForwardPower:0} out of range[{PowerSetPoint - _scPowerAlarmRange:0},{PowerSetPoint + _scPowerAlarmRange:0}] in {_scPowerAlarmTime:0} seconds");
                    _bRfAlarm = true;
                    // Turning off sets Status to OFF, so IsPowerOn becomes false and _bRfAlarm
                    // stays latched.
                    SetPowerOnOff(false, out string res);
                }

                // double.MinValue as the lower bound means any low reading passes; only readings
                // above the range count.
                _checkerReflectPower.Monitor(ReflectPower,
                        double.MinValue,
                        _scReflectPowerAlarmRange,
                        _scReflectPowerAlarmTime);
                if (_checkerReflectPower.Trig)
                {
                    EV.PostAlarmLog(Module + " " + Display, $"Reflect power {ReflectPower:0} out of range[0,{_scReflectPowerAlarmRange:0}] in {_scReflectPowerAlarmTime:0} seconds");
                    _bRfAlarm = true;
                    SetPowerOnOff(false, out string res);
                }
            }

            // Readings are zeroed while power is off, so the last measured values are not shown.
            if (!_rfOnTrigger.CLK)
            {
                ForwardPower = 0;
                ReflectPower = 0;
            }
        }
        
        public override void Terminate()
        {
            _serial?.Close();
        }
        
        /// <summary>
        /// Clears the latched alarm and all three triggers, sends the device reset command and sets
        /// Status to OFF without sending RF_OFF.
        /// </summary>
        public override void Reset()
        {
            _bRfAlarm = false;
            _rfOnTrigger.RST = true;

            _ErrTrigger.RST = true;
            _ErrTest.RST = true;

            SendCmd(AdTecRfMessage.RESET);
            Status = GeneratorStatus.OFF;
        }

        public override void SetCommunicationMode(int mode)
        {
            var m = (CommunicationType)mode;
            switch (m)
            {
                case CommunicationType.Analogue:
                    SendCmd(AdTecRfMessage.ANALOG);
                    break;
                case CommunicationType.RS232:
                    SendCmd(AdTecRfMessage.RS232);
                    break;
                default:
                    // Every caller in this class passes RS232.
                    throw new ArgumentOutOfRangeException("Communication mode error");
            }
        }

        public override void SetPower(float val)
        {
            // If the last parsed reply did not report Remote control, switch to RS232 before
            // sending.
            if (ControlMode != EnumRfPowerControlMode.Remote)
                SetCommunicationMode((int)CommunicationType.RS232);

            // The cast truncates the value, and D4 pads to four digits, e.g. 250.7 is sent as
            // "0250". The setpoint is stored only if the write succeeds, and it keeps the
            // untruncated value.
            ushort power = (ushort)val;
            if (SendCmd($"{power:D4}{AdTecRfMessage.SET_POWER}"))
            {
                PowerSetPoint = val;
            }
        }

        /// <summary>
        /// Status, powers and interval change whatever the write result is, and the method returns
        /// true with an empty string.
        /// </summary>
        public override bool SetPowerOnOff(bool on, out string str)
        {
            if (ControlMode != EnumRfPowerControlMode.Remote)
                SetCommunicationMode((int)CommunicationType.RS232);

            str = "";
            if (on)
            {
                SendCmd(AdTecRfMessage.RF_ON);
                Status = GeneratorStatus.ON;
                QUERY_INTERVAL = 500;   // query every 0.5 seconds when power on for status updating
            }
            else
            {
                SendCmd(AdTecRfMessage.RF_OFF);
                Status = GeneratorStatus.OFF;
                ForwardPower = 0;
                ReflectPower = 0;
                QUERY_INTERVAL = 5000;  // query every 5 seconds when power off for status updating
                // Re-arming lets an error code that is still present after the next power on be
                // posted again.
                _ErrTrigger.RST = true;
            }

            // Restarting makes the next query follow the new interval instead of the old one.
            _timerQueryStatus.Start(QUERY_INTERVAL);

            return true;
        }

        private void SerialPortDataReceived(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                EV.PostAlarmLog(Module, $"AdTec RFG 无数据反馈");
                return;
            }
            // Carriage returns are trimmed from both ends. A lone "N" reply only posts a warning.
            var s = str.Trim('\r');
            if (s == "N")
            {
                EV.PostWarningLog(Module, $"AdTEC 收到 [{s}]");
                return;
            }
            try
            {
                LOG.Info(Module + $" Generator rec [{s}]");

                // The first empty reply in a row returns early. A second consecutive one finds Q
                // false, falls through to the regex, fails and posts the format alarm.
                if (string.IsNullOrEmpty(s))
                {
                    _ErrTest.CLK = true;
                    if (_ErrTest.Q) return;
                }
                var regex = Regex.Match(s, INFO_PATTERN);
                if (!regex.Success)
                {
                    EV.PostAlarmLog(Module, $"AdTec 数据格式错误");
                    return;
                }
                var info = new[]
                {
                    regex.Groups[1].Value, regex.Groups[2].Value,regex.Groups[3].Value,
                    regex.Groups[4].Value, regex.Groups[5].Value
                };

                ParseQueryData(info);

                _ErrTest.RST = true;
            }
            catch (Exception ex)
            {
                // Conversion failures in ParseQueryData end here and are logged without changing
                // further state.
                LOG.Write(ex);
            }
        }

        /// <summary>
        /// In the 7-digit field, character 0 is control mode, character 1 is work mode and
        /// characters 5 to 6 are the error code; the third and fourth groups are forward and
        /// reflected power. For example, a first field of "1100003" gives control 1, work 1 and
        /// error 3 ("Cur Over").
        /// </summary>
        private void ParseQueryData(string[] strInfo)
        {
            var controlMode = strInfo[0].Substring(0, 1);
            ControlMode = (EnumRfPowerControlMode)Convert.ToUInt16(controlMode);

            var workMode = strInfo[0].Substring(1, 1);
            WorkMode = (EnumRfPowerWorkMode)Convert.ToUInt16(workMode);

            var powerOn = strInfo[0][1];
            IsPowerOn = powerOn == '1';

            var errorCode = strInfo[0].Substring(5, 2);
            var errorCodeVal = Convert.ToByte(errorCode);

            // The trigger fires only when the code changes from zero to nonzero. A different
            // nonzero code that follows directly is not posted.
            _ErrTrigger.CLK = errorCodeVal > 0;
            if (_ErrTrigger.Q)
            {
                var errMsg = errorCodeVal switch
                {
                    99 => "Safety Lock",
                    29 => "SW Failure",
                    26 => "Dew Condensation",
                    23 => "PD Limit",
                    22 => "PD Over",
                    17 => "Fwd Power Down",
                    16 => "Voltage Error",
                    15 => "Coolant Error",
                    14 => "Fan error",
                    12 => "Amp Unbalance",
                    11 => "RS232C error",
                    10 => "RF ON Timer",
                    9 => "Fwd Power Over",
                    8 => "Sensor Error",
                    7 => "Temp Sensor Open",
                    6 => "Temp Sensor Short",
                    5 => "Temp Over",
                    4 => "Cur Limit",
                    3 => "Cur Over",
                    2 => "Ref Limit",
                    1 => "Ref Over",
                    _ => string.Empty,
                };

                if (!string.IsNullOrEmpty(errMsg))
                {
                    // Code 99 is posted as a warning and the other listed codes as alarms; codes
                    // not in the table give an empty message and post nothing.
                    if (errorCodeVal == 99)
                        EV.PostWarningLog(Module, $"Generator {errMsg}");
                    else
                        EV.PostAlarmLog(Module, $"Generator {errMsg}");
                }
            }

            ForwardPower = Convert.ToUInt16(strInfo[2]);
            ReflectPower = Convert.ToUInt16(strInfo[3]);
        }

        private void SerialPortErrorOccurred(string obj)
        {
            Status = GeneratorStatus.ERROR;
            EV.PostAlarmLog(Module, $"AdTec RFG 串口出错, [{obj}]");
        }

        /// <summary>
        /// Queries are left out of the info log, which would otherwise get an entry every query
        /// interval. Returns the result of the serial write.
        /// </summary>
        private bool SendCmd(string str)
        {
            if (str != AdTecRfMessage.QUERY)
            {
                EV.PostInfoLog(Module, "Generator send [" + str + "]");
            }

            return _serial.Write(str + AdTecRfMessage.EOF);
        }

        private bool RfOnOff(out string reason, int time, object[] param)
        {
            // param[0] must be a string such as "True" or "False". The method returns true
            // whatever SetPowerOnOff does.
            SetPowerOnOff(Convert.ToBoolean((string)param[0]), out reason);
            return true;
        }

        private bool SetRfPower(out string reason, int time, object[] param)
        {
            reason = "";
            // Convert.ToUInt16 throws on negative or out-of-range values and rounds fractional
            // numbers.
            ushort power = Convert.ToUInt16(param[0]);
            SetPower(power);
            return true;
        }

        private bool SetRfUnMatchedPower(out string reason, int time, object[] param)
        {
            reason = "";
            ushort power = Convert.ToUInt16(param[0]);
            SetPower(power);
            return true;
        }
    }
}
