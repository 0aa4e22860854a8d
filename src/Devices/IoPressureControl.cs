/*
 * Groups a throttle valve and three pressure gauges under one chamber and runs a
 * pressure-stability alarm around a target pressure. The constructor reads the alarm band, alarm
 * time and installation flags from system configuration and builds the child devices from
 * sub-nodes. Initialize registers four setter operations, for throttle valve pressure, position
 * and mode and for chamber target pressure, with both the device and operation registries. The
 * throttle valve setters refuse a setpoint that conflicts with the current control mode. Monitor
 * runs the stability check, which is active only while EnableTolerance is set and the valve is not
 * in position control.
 */
using Aitex.Core.Common.DeviceData;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.IOCore;
using Aitex.Core.RT.OperationCenter;
using Aitex.Core.RT.SCCore;
using Aitex.Core.RT.Tolerance;
using Aitex.Core.Util;
using System;
using System.Xml;
using Virgo_DRT.Devices.IODevices;

namespace Virgo_DRT.Devices
{
    public class IoPressureControl : BaseDevice, IDevice
    {
        #region Private member
        
        private bool _enableTolerance;       
        private readonly ToleranceChecker _tolerance = new ToleranceChecker();
        #endregion

        #region Device members
        public readonly IoThrottleValve ThrottleValve;
        public readonly IoPressureMeter PressureGauge;
        public readonly IoPressureMeter ProcessGauge;
        public readonly IoPressureMeter ForelineGauge;
        #endregion
        #region SC

        readonly SCConfigItem _scAlarmRange;
        readonly SCConfigItem _scAlarmTime;
        readonly SCConfigItem _scIsIndependentControl;
        readonly SCConfigItem _scIsBoostPumpInstalled;
        readonly SCConfigItem _scTvInstalled;

        #endregion

        #region IO
        private readonly DIAccessor _diLogicProcessGasFlowing;

        #endregion
        #region Public Interface

        public bool EnableTolerance
        {
            get
            {
                return _enableTolerance;
            }
            set
            {
                // Only a change of value logs. Only a change to true restarts the tolerance
                // checker with the configured alarm time, so earlier out-of-range time is not
                // counted toward a new alarm.
                if (_enableTolerance != value)
                {
                    EV.PostInfoLog(Module, value ? "Start monitor pressure stability" : "Stop monitor pressure stability");
                    if (value)
                    {
                        _tolerance.Reset(_scAlarmTime.DoubleValue);
                    }
                }
                _enableTolerance = value;
            }
        }

        public bool IsIndependentControl
        {
            get { return _scIsIndependentControl == null ? false : _scIsIndependentControl.BoolValue; }
        }

        public bool IsTvInstalled
        {
            get { return _scTvInstalled == null ? false : _scTvInstalled.BoolValue; }
        }

        public bool IsBoostPumpInstalled
        {
            get { return _scIsBoostPumpInstalled == null ? false : _scIsBoostPumpInstalled.BoolValue; }
        }

        public bool EnableBoostControl
        {
            // Reads true when no gas-flowing input is configured, so boost control is allowed by
            // default.
            get { return _diLogicProcessGasFlowing == null || _diLogicProcessGasFlowing.Value; }
        }



        public double TargetPressure { get; set; }

        #endregion
        #region Constructor
        public IoPressureControl(string module, XmlElement node, string ioModule = "")
        {
            Module = module;
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");
            _diLogicProcessGasFlowing = ParseDiNode("diLogicProcessGasFlowing", node, ioModule);
            // Configuration items are looked up once here. The properties handle missing items,
            // but the tolerance check reads the alarm range and time without null checks.
            _scAlarmRange = SC.GetConfigItem(Module + ".GasFlowPressureAlarmRange");
            _scAlarmTime = SC.GetConfigItem(Module + ".GasFlowPressureAlarmTime");
            _scIsIndependentControl = SC.GetConfigItem(Module + ".IsIndependentControl");
            _scIsBoostPumpInstalled = SC.GetConfigItem(Module + ".EnableBoosterPump");
            _scTvInstalled = SC.GetConfigItem(Module + ".EnableThrottleValve");
            // Child devices are built from named sub-nodes of this device's configuration element.
            ThrottleValve = ParseDeviceNode<IoThrottleValve>(Module, "tv", node);
            PressureGauge = ParseDeviceNode<IoPressureMeter>(Module, "pressureMeter", node);
            ProcessGauge = ParseDeviceNode<IoPressureMeter>(Module, "processMeter", node);
            ForelineGauge = ParseDeviceNode<IoPressureMeter>(Module, "forelineMeter", node);
        }
        #endregion

        #region Interfaces

        #region BaseDevice



        public bool Initialize()
        {
            // The same four handlers are registered under identical names with the device registry
            // and the operation center.
            DEVICE.Register(string.Format("{0}.{1}.{2}", Module, Name, AITPressureControlOperation.SetControlPressure), _setTVPressure);
            DEVICE.Register(string.Format("{0}.{1}.{2}", Module, Name, AITPressureControlOperation.SetControlPosition), _setTVPosition);
            DEVICE.Register(string.Format("{0}.{1}.{2}", Module, Name, AITPressureControlOperation.SetControlMode), _setTVMode);
            DEVICE.Register(string.Format("{0}.{1}.{2}", Module, Name, AITPressureControlOperation.SetChamberPressure), _setChamberPressure);

            // The wrappers pass a time of 0 and return true whatever the handler returns, so a
            // refused setpoint is only visible in the reason text.
            OP.Subscribe(String.Format("{0}.{1}.{2}", Module, Name, AITPressureControlOperation.SetChamberPressure), (out string reason, int time, object[] param) => { _setChamberPressure(out reason, 0, param); return true; });

            OP.Subscribe(String.Format("{0}.{1}.{2}", Module, Name, AITPressureControlOperation.SetControlMode), (out string reason, int time, object[] param) => { _setTVMode(out reason, 0, param); return true; });
            OP.Subscribe(String.Format("{0}.{1}.{2}", Module, Name, AITPressureControlOperation.SetControlPressure), (out string reason, int time, object[] param) => { _setTVPressure(out reason, 0, param); return true; });
            OP.Subscribe(String.Format("{0}.{1}.{2}", Module, Name, AITPressureControlOperation.SetControlPosition), (out string reason, int time, object[] param) => { _setTVPosition(out reason, 0, param); return true; });
            
            return true;
        }

        public void FullOpenThrottleValve()
        {
            // Switches to position control first, so later pressure setpoints are refused until
            // the mode changes back.
            ThrottleValve.PressureMode = PressureCtrlMode.PositionControl;
            ThrottleValve.PositionSetpoint = 100f;
        }

        private bool? _setTVPressure(out string reason, int time, object[] param)
        {
            double setpoint = Convert.ToDouble((string)param[0]);
            // A missing valve reports success with an explanatory reason, so callers do not treat
            // it as a failure.
            if (!IsTvInstalled)
            {
                reason = "Throttle valve not config";
                return true;
            }

            if (ThrottleValve.PressureMode == PressureCtrlMode.PositionControl)
            {
                reason = "Throttle valve is in position control mode, can not set pressure";
                return false;
            }

            // The cast to short truncates, for example 12.7 becomes 12. Zeroing the position
            // setpoint keeps only the pressure target active.
            ThrottleValve.PressureSetpoint = (short)setpoint;
            ThrottleValve.PositionSetpoint = 0;
            reason = String.Format("TV pressure set to {0} mTorr", setpoint);
            return true;
        }

        private bool? _setTVPosition(out string reason, int time, object[] param)
        {
            double setpoint = Convert.ToDouble((string)param[0]);
            if (!IsTvInstalled)
            {
                reason = "Throttle valve not config";
                return true;
            }

            // Mirror of the pressure setter: a position is only accepted outside pressure control
            // mode.
            if (ThrottleValve.PressureMode == PressureCtrlMode.PressureControl)
            {
                reason = "Throttle valve is in pressure control mode, can not set position";
                return false;
            }

            ThrottleValve.PressureSetpoint = 0;
            ThrottleValve.PositionSetpoint = (short)setpoint;
            reason = String.Format("TV position set to {0}", setpoint);
            return true;
        }

        private bool? _setTVMode(out string reason, int time, object[] param)
        {
            reason = string.Empty;
            if (!IsTvInstalled)
            {
                reason = "Throttle valve not config";
                return true;
            }

            // Parses the mode name without regard to case. A name that matches no mode throws.
            ThrottleValve.PressureMode = (PressureCtrlMode)Enum.Parse(typeof(PressureCtrlMode), (string)param[0], true);
            reason = String.Format("TV mode set to {0}", ThrottleValve.PressureMode);
            return true;
        }

        private bool? _setChamberPressure(out string reason, int time, object[] param)
        {
            double sp = Convert.ToDouble((string)param[0]);
            // Only stores the target. CheckTolerance compares the gauge against it on each Monitor
            // cycle.
            TargetPressure = sp;

            reason = String.Format("Chamber pressure set to {0} mTorr", sp);
            return true;
        }

        public void Terminate()
        {

        }

        public void Monitor()
        {

            CheckTolerance();
        }

        public void CheckTolerance()
        {
            if (!EnableTolerance)
                return;

            // In position control the chamber pressure is not regulated, so no stability alarm is
            // raised.
            if (ThrottleValve != null && IsTvInstalled && ThrottleValve.PressureMode == PressureCtrlMode.PositionControl)
                return;

            // The band is target ± |alarm range|. Example: target 100 with range 10 accepts 90 to
            // 110, and the checker trips only after the reading stays outside for the alarm time.
            _tolerance.Monitor(PressureGauge.Value,
                                        TargetPressure - Math.Abs(_scAlarmRange.DoubleValue),
                                        TargetPressure + Math.Abs(_scAlarmRange.DoubleValue),
                                        _scAlarmTime.DoubleValue);

            // Trig marks the trip, so the alarm is posted when the out-of-range time is exceeded.
            if (_tolerance.Trig)
            {
                EV.PostAlarmLog(Module, String.Format("Gas Flow Pressure Alarm Out of range in {0:0} seconds", _scAlarmTime.Value));   
            }
        }
        public void Reset()
        {
            // Restarts the checker's timing without changing EnableTolerance.
            if (_scAlarmTime != null)
            {
                _tolerance.Reset(_scAlarmTime.DoubleValue);
            }
        }
        #endregion

        #endregion
    }
}
