/*
 * Drives one heater channel through digital and analog IO points, any of which may be absent from
 * the configuration element. A power output and a temperature setpoint output are the control
 * side. Power, thermocouple-break and deviation inputs, plus control and monitor thermocouple
 * readings, are the feedback side. A per-module table of offset points in system configuration
 * shifts the setpoint written to hardware and is taken back off the reported control temperature.
 * A heater named ForelineHeater skips this offset in both directions. Initialize publishes device
 * data and operations. Monitor turns input edges into events and refreshes the setpoint limit
 * output from configuration.
 */
using Aitex.Core.Common.DeviceData;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.IOCore;
using Aitex.Core.RT.OperationCenter;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using System;
using System.Xml;

namespace Virgo_DRT.Devices
{
    public class IoHeater : BaseDevice, IDevice
    {
        #region Predefined IO

        private readonly DIAccessor _diPowerOnFeedback;
        private readonly DIAccessor _diControlTcBroken;
        private readonly DIAccessor _diMonitorTcBroken;
        private readonly DIAccessor _diDeviation;
        private readonly DOAccessor _doPowerOn;

        private readonly AIAccessor _aiControlTcFeedback;
        private readonly AIAccessor _aiMonitorTcFeedback;

        private readonly AOAccessor _aoSetPoint;

        #endregion

        #region Configurable IO

        /// <summary>
        /// Optional output holding the maximum setpoint. It is rewritten from the configuration
        /// item on every Initialize and Monitor call.
        /// </summary>
        private AOAccessor _aoSetPointLimit;
      
        #endregion

        #region SC configuration

        private readonly SCConfigItem _scSetPointLimit;

        #endregion


        #region Public Interface

        [Subscription()]
        public float MonitorTcFeedback
        {
            get
            {
                return
                    _aiMonitorTcFeedback == null ? -1 : _GetRealFloat(_aiMonitorTcFeedback);
            }
        }


        [Subscription()]
        public float ControlTcFeedback
        {
            get
            {
                // The foreline heater reports the raw control thermocouple value, with no offset
                // applied.
                if (Name == "ForelineHeater")
                {
                    return _aiControlTcFeedback == null ? -1 : _GetRealFloat(_aiControlTcFeedback);
                }
                else
                {
                    // Subtracts the offset looked up at the reading minus the last applied offset.
                    // This undoes the shift RampTemp added to the hardware setpoint, so the
                    // reported value is comparable with the requested setpoint.
                    return _aiControlTcFeedback == null ? -1 : _GetRealFloat(_aiControlTcFeedback) - GetHeaterOffsetSetting(_GetRealFloat(_aiControlTcFeedback) - _offset);
                }
            }
        }

        [Subscription()]
        public float ControlTcSetPoint
        {
            get => _aoSetPoint == null ? 0 : _GetRealFloat(_aoSetPoint);
            private set
            {
                if (_aoSetPoint != null)
                    _SetRealFloat(_aoSetPoint, value);
            }
        }

        [Subscription()]
        public float ControlTcSetPointView
        {
            get => _controlTcSetPointView;
            
        }

        [Subscription()]
        public bool IsMonitorTcBroken
        {
            get { return _diMonitorTcBroken == null ? false : _diMonitorTcBroken.Value; }
        }

        [Subscription()]
        public bool IsTcDeviation
        {
            get { return _diDeviation == null ? false : _diDeviation.Value; }
        }


        [Subscription()]
        public bool IsControlTcBroken
        {
            get { return _diControlTcBroken == null ? false : _diControlTcBroken.Value; }
        }

        [Subscription()]
        public bool IsPowerOnFeedback
        {
            // Without a feedback input, the state of the power output stands in for the measured
            // power state.
            get { return _diPowerOnFeedback == null ? (_doPowerOn == null ? false : _doPowerOn.Value) : _diPowerOnFeedback.Value; }
        }

        [Subscription()]
        public bool IsPowerOnSetPoint
        {
            get { return _doPowerOn == null ? false : _doPowerOn.Value; }
        }


        public double SetPointLimit
        {
            // Falls back to 100 when no limit output is configured. This bounds the range RampTemp
            // accepts.
            get { return _aoSetPointLimit == null ? 100 : _GetRealFloat(_aoSetPointLimit); }
        }

        public string Unit { get; set; }
        #endregion

        #region Private Data


        private int _stage = 0;

        /// <summary>
        /// Offset computed for the last requested setpoint. ControlTcFeedback reuses it, so it
        /// lasts until the next RampTemp call.
        /// </summary>
        private float _offset = 0;
        /// <summary>
        /// What the operator asked for, before the offset. Device data reports this instead of the
        /// hardware output.
        /// </summary>
        private Single _controlTcSetPointView = 0;

        private readonly R_TRIG _trigMonitorTcBroken = new R_TRIG();
        private readonly R_TRIG _trigControlTcBroken = new R_TRIG();
        private readonly R_TRIG _trigDeviation = new R_TRIG();

        #endregion


        #region Initial and Construction

        public IoHeater(string module, XmlElement node, string ioModule = "")
        {
            Module = module;
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");
            Unit = node.GetAttribute("unit");
            _diPowerOnFeedback = ParseDiNode("diPowerOnFeedback", node, ioModule);
            _diControlTcBroken = ParseDiNode("diControlTcBroken", node, ioModule);
            _diMonitorTcBroken = ParseDiNode("diMonitorTcBroken", node, ioModule);
            _diDeviation = ParseDiNode("diDeviation", node, ioModule);
            _doPowerOn = ParseDoNode("doPowerOn", node, ioModule);

            _aiControlTcFeedback = ParseAiNode("aiFeedback", node, ioModule);
            _aiMonitorTcFeedback = ParseAiNode("aiMonitor", node, ioModule);

            _aoSetPoint = ParseAoNode("aoSetPoint", node, ioModule);
            _aoSetPointLimit = ParseAoNode("aoSetPointLimit", node, ioModule);

            _scSetPointLimit = ParseScNodeEx("scSetPointLimit", node, ioModule);
        }

        #endregion

        #region BaseDevice


        public bool Initialize()
        {
            // Device data is built fresh on each read from the current IO state and is excluded
            // from database saving.
            DATA.Subscribe(Module + "." + Name + ".DeviceData", () =>
            {
                var data = new AITHeaterData()
                {
                    Module = Module,
                    DeviceName = Name,
                    DeviceSchematicId = DeviceID,
                    DisplayName = Display,
                    FeedBack = ControlTcFeedback,
                    MonitorTcFeedBack = MonitorTcFeedback,
                    Scale = SetPointLimit,
                    SetPoint = ControlTcSetPointView,
                    IsPowerOn = IsPowerOnFeedback,
                    IsPowerOnSetPoint = IsPowerOnSetPoint,
                    IsControlTcBroken = IsControlTcBroken,
                    IsMonitorTcBroken = IsMonitorTcBroken,
                    Unit = this.Unit,
                    IsTcDeviation = IsTcDeviation,
                };


               return data;
            }, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe(Module + "." + Name + ".Temperature", () => ControlTcFeedback,SubscriptionAttribute.FLAG.IgnoreSaveDB);

            // Both operations expect their argument as a string in the first parameter and convert
            // it before calling the public methods.
            OP.Subscribe(Module + "." + Name + ".SetPowerOnOff", (string functionName, object[] param) =>
            {
                bool on = Convert.ToBoolean((string)param[0]);
                return TurnOnOff(on);
            });

            OP.Subscribe(Module + "." + Name + ".Ramp", (string functionName, object[] param) =>
            {
                float sp = (float)Convert.ToDouble((string)param[0]);
                if (!RampTemp(sp))
                    return false;

                return true;
            });


            // Pushes the configured limit to hardware once at start-up. Monitor repeats this on
            // every cycle.
            SetBySC(_aoSetPointLimit, _scSetPointLimit);

            return true;
        }

        public bool TurnOnOff(bool on)
        {
            // Preset so the warning still has a text when no power output exists. When SetValue
            // fails, it overwrites the reason.
            string reason = Name + " has no power-on output";
            if (_doPowerOn == null || !_doPowerOn.SetValue(on, out reason))
            {
                EV.PostWarningLog(Module, reason);
                return false;
            }
            else
            {
                EV.PostInfoLog(Module, "Set Heater " + Name + " Power " + (on ? "ON" : "OFF"));
                return true;
            }
        }


        public bool RampTemp(float setpoint)
        {
            // Accepts any value from 0 up to and including SetPointLimit. A rejected value leaves
            // the current setpoint and offset untouched.
            if (float.IsNaN(setpoint) || setpoint > SetPointLimit || setpoint < 0)
            {
                EV.PostAlarmLog(Module, string.Format("{0} 温度设定 {1} 无效, 正确范围是 (0, {2})", Name, setpoint, SetPointLimit));
                return false;
            }

            // Example: with an interpolated offset of 3 at setpoint 150, the hardware output gets
            // 153 while the view keeps 150.
            _offset = GetHeaterOffsetSetting(setpoint);
            _controlTcSetPointView = setpoint;

            if (Name == "ForelineHeater")
                ControlTcSetPoint = setpoint;
            else
                ControlTcSetPoint = setpoint + _offset;

            EV.PostInfoLog(Module, String.Format("设定 {0} 温度到 {1}", Display, setpoint));
            return true;
        }


        public void Stop()
        {
            // Clears the hardware output directly, without the offset, and resets the displayed
            // setpoint. _offset keeps its last value.
            if (_aoSetPoint != null)
            {
                _aoSetPoint.Value = 0;
            }
            _controlTcSetPointView = 0;
        }

        public void Terminate()
        {

        }

        public void Monitor()
        {
            // Each rising-edge trigger fires once per false-to-true change, so a broken
            // thermocouple that stays broken posts only one warning until the input clears or
            // Reset is called.
            _trigControlTcBroken.CLK = IsControlTcBroken;
            if (_trigControlTcBroken.Q)
            {
                EV.PostMessage(Module, EventEnum.DefaultWarning, new[] { Display + ", found control TC broken" });
            }

            _trigMonitorTcBroken.CLK = IsMonitorTcBroken;
            if (_trigMonitorTcBroken.Q)
            {
                EV.PostMessage(Module, EventEnum.DefaultWarning, new[] { Display + ", found monitor TC broken" });
            }

            _trigDeviation.CLK = IsTcDeviation;
            if(_trigDeviation.Q)
            {
                EV.PostAlarmLog(Module, Display + ", TC Deviation out of range");
            }
            // Refreshes the limit output on every cycle, so configuration changes reach hardware
            // without a restart.
            SetBySC(_aoSetPointLimit, _scSetPointLimit);
        }

        public void Reset()
        {
            // Rearms all three edge triggers so an input that is still active can report again.
            _trigControlTcBroken.RST = true;
            _trigMonitorTcBroken.RST = true;
            _trigDeviation.RST = true;
        }

        private void SetBySC(AOAccessor acc, SCConfigItem scItem)
        {
            if (scItem == null || acc == null )
            {
                return;
            }
            // Writes the integer value of the configuration item, so any fractional part in the
            // configuration is dropped.
            _SetRealFloat(acc, scItem.IntValue);
        }

        #endregion

        /// <summary>
        /// Piecewise-linear offset lookup over up to nine configured points for this module. Index
        /// 0 is never loaded and stays at point 0 with offset 0, so values below the first point
        /// interpolate from the origin. Example: point 1 is 100 with offset 2 and point 2 is 200
        /// with offset 4. A value of 50 gives 2/100*50 = 1, and a value of 150 gives
        /// (4-2)/(200-100)*(150-100)+2 = 3. The points must rise for this to interpolate.
        /// </summary>
        private float GetHeaterOffsetSetting(double val)
        {

            int[] offsetPoints = new int[10];
            float[] offsetValues = new float[10];

            try
            {
                // Reads configuration one pair at a time and stops at the first point above the
                // value, so later pairs are only read when needed.
                for (int i = 1; i < 10; i++)
                {
                    offsetPoints[i] = SC.GetValue<int>(String.Format("{0}.HeaterChamber.TempOffsetPoint_{1}", Module, i));
                    offsetValues[i] = (float)SC.GetValue<double>(String.Format("{0}.HeaterChamber.OffsetValue_{1}", Module, i));

                    // Equal neighbouring points would divide by zero here in floating point and
                    // yield an infinite or undefined offset rather than an exception.
                    if (val < offsetPoints[i])
                    {
                        return (offsetValues[i] - offsetValues[i - 1]) / (offsetPoints[i] - (float)offsetPoints[i - 1]) * ((float)val - offsetPoints[i - 1]) + offsetValues[i - 1];
                    }
                }
            }
            catch { }

            // Reached when the value is at or beyond the ninth point, or when any configuration
            // read throws. Both cases mean no offset.
            return 0;
        }
    }
}
