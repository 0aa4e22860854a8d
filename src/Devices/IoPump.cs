/*
 * Drives a dry pump through digital and analog I/O points and configuration items described by one
 * XML node, and reports the pump's state. Any point or config item may be null, so each property
 * and monitor step checks for null and falls back to false, zero or skipping the step. Initialize
 * pushes range limits to the analog outputs and registers a device-data snapshot and the Start,
 * Stop and Error commands. Those commands call Start, which sets the start or stop output and arms
 * a timer. Each Monitor pass clears those outputs once the timer expires, checks water flow and
 * N2, copies threshold settings to the analog outputs and posts an event when a warning or alarm
 * input newly turns on.
 */
using System;
using System.Xml;
using Aitex.Core.Common.DeviceData;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.IOCore;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.OperationCenter;
using Aitex.Core.RT.SCCore;
using Aitex.Core.RT.Tolerance;
using Aitex.Core.Util;
using MECF.Framework.Common.Device.Bases;

namespace Virgo_DRT.Devices
{
    public class IoPump : PumpBase
    {
        private readonly DIAccessor _diOverloadAlarm;
        private readonly DIAccessor _diPowerOn;
        private readonly DIAccessor _diStart;
        private readonly DIAccessor _diStop;

        /// <summary>
        /// Preferred over _diPowerOn when IsRunning decides whether the pump is on.
        /// </summary>
        private readonly DIAccessor _diRunning = null;
        private readonly DIAccessor _diError;
        private readonly DIAccessor _diWarning;
        private readonly DIAccessor _diPumpTempWaring = null;
        private readonly DIAccessor _diPumpN2FlowWarning = null;
        private readonly DIAccessor _diPumpTempAlarm = null;

        private readonly DIAccessor _diWaterFlowWarning = null;        
        private readonly DIAccessor _diWaterFlowAlarm;
        private readonly DIAccessor _diN2Warning;
        private readonly DIAccessor _diN2Alarm;

        private readonly DIAccessor _diExhaustPressureWarning;
        private readonly DIAccessor _diExhaustPressureAlarm;

        /// <summary>
        /// These inputs are not read here: the monitor methods write their RawData so that they
        /// mirror the N2 and water flow alarm inputs.
        /// </summary>
        private readonly DIAccessor _diLogicWaterFlowAlarm;
        private readonly DIAccessor _diLogicN2PressureAlarm;

        /// <summary>
        /// _doStart and _doStop are driven as a pair by Start, and ResetSwitch clears both once
        /// _timer expires.
        /// </summary>
        private readonly DOAccessor _doStart;
        private readonly DOAccessor _doStop;
        private readonly DOAccessor _doLocalRemote;
        private readonly DOAccessor _doWarningReset;

        /// <summary>
        /// On each monitor pass these follow the matching alarm inputs, written through the
        /// AlarmSetPoint properties.
        /// </summary>
        private readonly DOAccessor _doWaterFlowAlarm;
        private readonly DOAccessor _doN2PressureAlarm;

        /// <summary>
        /// Monitor writes each of these from the matching sc item on every pass, cast to short.
        /// </summary>
        private readonly AOAccessor _aoH2OSensorMassWarningThreshold;
        private readonly AOAccessor _aoH2OSensorMassWarningTime;
        private readonly AOAccessor _aoN2PurgeFlowWarning;
        private readonly AOAccessor _aoN2PurgeFlowWarningTime;
        private readonly AOAccessor _aoExhaustPressurePreWarningThreshold;
        private readonly AOAccessor _aoExhaustPressurePreWarningTime;

        /// <summary>
        /// SetConfigValue writes these range outputs at Initialize and again at the start of each
        /// Monitor pass.
        /// </summary>
        private readonly AOAccessor _aoWaterFlowAlarmMinValue;
        private readonly AOAccessor _aoWaterFlowAlarmMaxValue;

        private readonly AOAccessor _aoN2PressureAlarmMinValue;
        private readonly AOAccessor _aoN2PressureAlarmMaxValue;

        /// <summary>
        /// The threshold and time inputs are device readbacks, and the matching properties return
        /// them. The setters of those properties write the sc items instead.
        /// </summary>
        private readonly AIAccessor _aiWaterFlow;
        private readonly AIAccessor _aiN2Pressure;
        private readonly AIAccessor _aiH2OSensorMassWarningThreshold;
        private readonly AIAccessor _aiH2OSensorMassWarningTime;
        private readonly AIAccessor _aiN2PurgeFlow;
        private readonly AIAccessor _aiN2PurgeFlowWarningThreshold;
        private readonly AIAccessor _aiN2PurgeFlowWarningTime;
        private readonly AIAccessor _aiExhaustPressure;
        private readonly AIAccessor _aiExhaustPressurePreWarningThreshold;
        private readonly AIAccessor _aiExhaustPressurePreWarningTime;

        /// <summary>
        /// The threshold property setters clamp a value into the item's Min and Max before storing
        /// it here.
        /// </summary>
        private readonly SCConfigItem _scH2OSensorMassWarningThreshold;
        private readonly SCConfigItem _scH2OSensorMassWarningTime;
        private readonly SCConfigItem _scN2PurgeFlowWarning;
        private readonly SCConfigItem _scN2PurgeFlowWarningTime;
        private readonly SCConfigItem _scExhaustPressurePreWarningThreshold;
        private readonly SCConfigItem _scExhaustPressurePreWarningTime;

        private readonly SCConfigItem _scEnableWaterFlow;
        private readonly SCConfigItem _scWaterFlowMinValue;
        private readonly SCConfigItem _scWaterFlowMaxValue;
        private readonly SCConfigItem _scWaterFlowOutOfToleranceWarningTime;
        private readonly SCConfigItem _scWaterFlowOutOfToleranceAlarmTime;

        private readonly SCConfigItem _scEnableN2Pressure;
        private readonly SCConfigItem _scN2PressureMinValue;
        private readonly SCConfigItem _scN2PressureMaxValue;
        private readonly SCConfigItem _scN2PressureOutOfToleranceWarningTime;
        private readonly SCConfigItem _scN2PressureOutOfToleranceAlarmTime;

        /// <summary>
        /// When absent, the dry pump counts as enabled. When present and false, both flow monitors
        /// are skipped.
        /// </summary>
        private readonly SCConfigItem _scEnableDryPump;

        /// <summary>
        /// Each rising-edge trigger makes Q true only on the pass where its CLK input goes from
        /// false to true, so an event is posted once per rising edge.
        /// </summary>
        private readonly R_TRIG _trigWarning = new R_TRIG();
        private readonly R_TRIG _trigError = new R_TRIG();
        private readonly R_TRIG _trigWaterFlowSensorWarning = new R_TRIG();
        private readonly R_TRIG _trigWaterFlowSensorAlarm = new R_TRIG();
        private readonly R_TRIG _trigN2Warning = new R_TRIG();
        private readonly R_TRIG _trigN2Alarm = new R_TRIG();
        private readonly R_TRIG _trigExhaustPressureWarning = new R_TRIG();
        private readonly R_TRIG _trigExhaustPressureAlarm = new R_TRIG();

        /// <summary>
        /// The two water flow checkers share the same range but take the warning time and the alarm
        /// time respectively.
        /// </summary>
        private readonly ToleranceChecker _checkN2PressureWarning = new ToleranceChecker();
        private readonly ToleranceChecker _checkN2PressureAlarm = new ToleranceChecker();
        private readonly ToleranceChecker _checkWaterFlowWarning = new ToleranceChecker();
        private readonly ToleranceChecker _checkWaterFlowAlarm = new ToleranceChecker();
        /// <summary>
        /// Start arms this timer. On timeout, Monitor stops it and drops both start and stop
        /// outputs, so each command acts as a pulse.
        /// </summary>
        private readonly DeviceTimer _timer = new DeviceTimer();

        /// <summary>
        /// Missing config reads as enabled. In EnableWaterFlow below, missing config reads as
        /// disabled.
        /// </summary>
        [Subscription("EnableDryPump")]
        public bool IsDryPumpEnabled => _scEnableDryPump == null || _scEnableDryPump.BoolValue;

        [Subscription("EnableWaterFlow")]
        public bool EnableWaterFlow => _scEnableWaterFlow != null && _scEnableWaterFlow.BoolValue;

        /// <summary>
        /// Result of the water flow warning checker, which is only fed by MonitorWaterFlow.
        /// </summary>
        [Subscription("WaterFlowWarning")]
        public bool WaterFlowWarning => _checkWaterFlowWarning.Result;

        /// <summary>
        /// Taken straight from the hardware input, not from _checkWaterFlowAlarm.
        /// </summary>
        public bool WaterFlowAlarm => _diWaterFlowAlarm != null && _diWaterFlowAlarm.Value;

        /// <summary>
        /// A write reaches the output only when the output exists. A refused write is logged with
        /// its reason and does not throw.
        /// </summary>
        [Subscription("WaterFlowAlarmSetPoint")]
        public bool WaterFlowAlarmSetPoint
        {
            get { return _doWaterFlowAlarm != null && _doWaterFlowAlarm.Value; }
            set
            {
                if (_doWaterFlowAlarm != null)
                {
                    string reason;
                    if (!_doWaterFlowAlarm.SetValue(value, out reason))
                    {
                        LOG.Write(reason);
                    }
                }
            }
        }

        /// <summary>
        /// Config values are cast to float, and a missing item yields 0.
        /// </summary>
        [Subscription("WaterFlowWarningTime")]
        public float WaterFlowWarningTime => _scWaterFlowOutOfToleranceWarningTime == null ? 0 : (float)_scWaterFlowOutOfToleranceWarningTime.Value;

        [Subscription("WaterFlowAlarmTime")]
        public float WaterFlowAlarmTime => _scWaterFlowOutOfToleranceAlarmTime == null ? 0 : (float)_scWaterFlowOutOfToleranceAlarmTime.Value;

        [Subscription("WaterFlowValue")]
        public double WaterFlowValue => _aiWaterFlow != null ? _aiWaterFlow.Value : 0;

        /// <summary>
        /// Declared double but cast through float, so the value carries only float precision.
        /// </summary>
        [Subscription("WaterFlowMinValue")]
        public double WaterFlowMinValue => _scWaterFlowMinValue == null ? 0 : (float)_scWaterFlowMinValue.Value;

        [Subscription("WaterFlowMaxValue")]
        public double WaterFlowMaxValue => _scWaterFlowMaxValue == null ? 0 : (float)_scWaterFlowMaxValue.Value;

        /// <summary>
        /// Needs all five N2 config items to exist as well as the enable flag to be true. If any
        /// item is missing, MonitorN2Pressure does nothing.
        /// </summary>
        [Subscription("EnableN2Pressure")]
        public bool EnableN2Pressure =>
            _scEnableN2Pressure != null && _scN2PressureMinValue != null && _scN2PressureMaxValue != null &&
            _scN2PressureOutOfToleranceWarningTime != null && _scN2PressureOutOfToleranceAlarmTime != null &&
            _scEnableN2Pressure != null && _scEnableN2Pressure.BoolValue;

        [Subscription("N2PressureWarning")]
        public bool N2PressureWarning => _checkN2PressureWarning.Result;

        [Subscription("N2PressureValue")]
        public float N2PressureValue => _aiN2Pressure != null ? _aiN2Pressure.Value : 0;

        [Subscription("N2PressureWarningTime")]
        public float N2PressureWarningTime => _scN2PressureOutOfToleranceWarningTime == null ? 0 : (float)_scN2PressureOutOfToleranceWarningTime.Value;

        [Subscription("N2PressureAlarmTime")]
        public float N2PressureAlarmTime => _scN2PressureOutOfToleranceAlarmTime == null ? 0 : (float)_scN2PressureOutOfToleranceAlarmTime.Value;

        [Subscription("N2PressureMinValue")]
        public float N2PressureMinValue => _scN2PressureMinValue == null ? 0 : (float)_scN2PressureMinValue.Value;

        [Subscription("N2PressureMaxValue")]
        public float N2PressureMaxValue => _scN2PressureMaxValue == null ? 0 : (float)_scN2PressureMaxValue.Value;

        /// <summary>
        /// Taken straight from the N2 alarm input. MonitorN2Pressure mirrors it to the set-point
        /// output.
        /// </summary>
        public bool N2PressureAlarm => _diN2Alarm != null && _diN2Alarm.Value;

        [Subscription("N2PressureAlarmSetPoint")]
        public bool N2PressureAlarmSetPoint
        {
            get { return _doN2PressureAlarm != null && _doN2PressureAlarm.Value; }
            set
            {
                if (_doN2PressureAlarm != null)
                {
                    string reason;
                    if (!_doN2PressureAlarm.SetValue(value, out reason))
                    {
                        LOG.Write(reason);
                    }
                }
            }
        }

        public int LocalRemoteMode => _doLocalRemote.Value ? 1 : 0;

        /// <summary>
        /// Error summary for the device-data snapshot. The exhaust term is the trigger's stored
        /// input from the last Monitor pass, so it stays false until Monitor has run and can lag
        /// the input by up to one pass.
        /// </summary>
        public bool HasError => IsPumpTempAlarm || IsPumpOverloadAlarm || IsError || N2PressureAlarm || WaterFlowAlarm || _trigExhaustPressureAlarm.M;

        /// <summary>
        /// Reads only the pump, temperature, N2 flow and water flow warning inputs. It does not
        /// read the checker results or the N2 and exhaust warning inputs.
        /// </summary>
        public bool HasWarning => IsPumpN2FlowWarning || IsPumpTempWarning || IsWaterFlowWarning || IsWarning;

        /// <summary>
        /// Falls back to the power-on input when no running input exists, and to true when neither
        /// exists. A pump with neither input therefore always reports running, and the Start
        /// command always refuses it.
        /// </summary>
        [Subscription("IsRunning")]
        public override bool IsRunning => _diRunning != null ? _diRunning.Value : _diPowerOn != null ? _diPowerOn.Value : true;

        public bool IsWarning => _diWarning != null && _diWarning.Value;

        public bool IsPumpTempWarning => _diPumpTempWaring != null && _diPumpTempWaring.Value;

        public bool IsPumpN2FlowWarning => _diPumpN2FlowWarning != null && _diPumpN2FlowWarning.Value;

        public override bool IsError => _diError != null && _diError.Value;

        public bool IsWaterFlowWarning => _diWaterFlowWarning != null && _diWaterFlowWarning.Value;

        public bool IsPumpTempAlarm => _diPumpTempAlarm != null && _diPumpTempAlarm.Value;

        public bool IsPumpOverloadAlarm => _diOverloadAlarm != null && _diOverloadAlarm.Value;

        /// <summary>
        /// The getter reads the device's readback. The setter clamps the value into the config
        /// item's Min..Max, stores it in config, and the next Monitor pass copies it to the output.
        /// With Min "0" and Max "100", setting 150 stores 100 and setting -5 stores 0. Min and Max
        /// must parse as integers, or int.Parse throws. A missing config item makes the setter do
        /// nothing.
        /// </summary>
        public double H2OSensorMassWarningThreshold
        {
            get => _aiH2OSensorMassWarningThreshold != null ? _aiH2OSensorMassWarningThreshold.Value : 0;
            set
            {
                if (_scH2OSensorMassWarningThreshold == null) return;
                double newValue = value;
                newValue = Math.Max(int.Parse(_scH2OSensorMassWarningThreshold.Min), newValue);
                newValue = Math.Min(int.Parse(_scH2OSensorMassWarningThreshold.Max), newValue);
                _scH2OSensorMassWarningThreshold.DoubleValue = newValue;
            }
        }

        /// <summary>
        /// Same readback-versus-config pattern and clamping as H2OSensorMassWarningThreshold.
        /// </summary>
        public double H2OSensorMassWarningTime
        {
            get => _aiH2OSensorMassWarningTime != null ? _aiH2OSensorMassWarningTime.Value : 0;
            set
            {
                if (_scH2OSensorMassWarningTime == null) return;
                double newValue = value;
                newValue = Math.Max(int.Parse(_scH2OSensorMassWarningTime.Min), newValue);
                newValue = Math.Min(int.Parse(_scH2OSensorMassWarningTime.Max), newValue);
                _scH2OSensorMassWarningTime.DoubleValue = newValue;
            }
        }

        public double N2PurgeFlow => _aiN2PurgeFlow != null ? _aiN2PurgeFlow.Value : 0;

        /// <summary>
        /// Same pattern as H2OSensorMassWarningThreshold, clamped by the N2 purge flow warning
        /// item.
        /// </summary>
        public double N2PurgeFlowWarningThreshold
        {
            get => _aiN2PurgeFlowWarningThreshold != null ? _aiN2PurgeFlowWarningThreshold.Value : 0;
            set
            {
                if (_scN2PurgeFlowWarning == null) return;
                double newValue = value;
                newValue = Math.Max(int.Parse(_scN2PurgeFlowWarning.Min), newValue);
                newValue = Math.Min(int.Parse(_scN2PurgeFlowWarning.Max), newValue);
                _scN2PurgeFlowWarning.DoubleValue = newValue;
            }
        }

        /// <summary>
        /// Same pattern as H2OSensorMassWarningThreshold.
        /// </summary>
        public double N2PurgeFlowWarningTime
        {
            get => _aiN2PurgeFlowWarningTime != null ? _aiN2PurgeFlowWarningTime.Value : 0;
            set
            {
                if (_scN2PurgeFlowWarningTime == null) return;
                double newValue = value;
                newValue = Math.Max(int.Parse(_scN2PurgeFlowWarningTime.Min), newValue);
                newValue = Math.Min(int.Parse(_scN2PurgeFlowWarningTime.Max), newValue);
                _scN2PurgeFlowWarningTime.DoubleValue = newValue;
            }
        }

        public double ExhaustPressure => _aiExhaustPressure != null ? _aiExhaustPressure.Value : 0;

        /// <summary>
        /// Same pattern as H2OSensorMassWarningThreshold.
        /// </summary>
        public double ExhaustPressurePreWarningThreshold
        {
            get => _aiExhaustPressurePreWarningThreshold != null ? _aiExhaustPressurePreWarningThreshold.Value : 0;
            set
            {
                if (_scExhaustPressurePreWarningThreshold == null) return;
                double newValue = value;
                newValue = Math.Max(int.Parse(_scExhaustPressurePreWarningThreshold.Min), newValue);
                newValue = Math.Min(int.Parse(_scExhaustPressurePreWarningThreshold.Max), newValue);
                _scExhaustPressurePreWarningThreshold.DoubleValue = newValue;
            }
        }

        /// <summary>
        /// Same pattern as H2OSensorMassWarningThreshold.
        /// </summary>
        public double ExhaustPressurePreWarningTime
        {
            get => _aiExhaustPressurePreWarningTime != null ? _aiExhaustPressurePreWarningTime.Value : 0;
            set
            {
                if (_scExhaustPressurePreWarningTime == null) return;
                double newValue = value;
                newValue = Math.Max(int.Parse(_scExhaustPressurePreWarningTime.Min), newValue);
                newValue = Math.Min(int.Parse(_scExhaustPressurePreWarningTime.Max), newValue);
                _scExhaustPressurePreWarningTime.DoubleValue = newValue;
            }
        }

        public bool IsStartButtonPushed => _diStart != null && _diStart.Value;

        public bool IsStopButtonPushed => _diStop != null && _diStop.Value;

        /// <summary>
        /// Reads identity from the id, display and schematicId attributes, then resolves each I/O
        /// point and config item by its attribute name. ioModule goes to the I/O lookups only.
        /// Attribute names do not always match field names: _diError comes from diAlarm and
        /// _doWarningReset from doReset.
        /// </summary>
        public IoPump(string module, XmlElement node, string ioModule = "")
        {
            Module = module;
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");

            _diError = ParseDiNode("diAlarm", node, ioModule);
            _diRunning = ParseDiNode("diRunning", node, ioModule);
            _diWarning = ParseDiNode("diWarning", node, ioModule);
            _diOverloadAlarm = ParseDiNode("diOverloadAlarm", node, ioModule);

            _diPowerOn = ParseDiNode("diPowerOn", node, ioModule);
            _diStart = ParseDiNode("diStart", node, ioModule);
            _diStop = ParseDiNode("diStop", node, ioModule);

            _diPumpTempWaring = ParseDiNode("diPumpTempWaring", node, ioModule);
            _diPumpTempAlarm = ParseDiNode("diPumpTempAlarm", node, ioModule);
            _diWaterFlowWarning = ParseDiNode("diWaterFlowWarning", node, ioModule);
            _diWaterFlowAlarm = ParseDiNode("diWaterFlowAlarm", node, ioModule);
            _diN2Warning = ParseDiNode("diN2Warning", node, ioModule);
            _diN2Alarm = ParseDiNode("diN2Alarm", node, ioModule);
            _diExhaustPressureWarning = ParseDiNode("diExhaustPressureWarning", node, ioModule);
            _diExhaustPressureAlarm = ParseDiNode("diExhaustPressureAlarm", node, ioModule);

            _diLogicWaterFlowAlarm = ParseDiNode("diLogicWaterFlowAlarm", node, ioModule);
            _diLogicN2PressureAlarm = ParseDiNode("diLogicN2PressureAlarm", node, ioModule);

            _doStart = ParseDoNode("doStart", node, ioModule);
            _doStop = ParseDoNode("doStop", node, ioModule);
            _doLocalRemote = ParseDoNode("doLocalRemote", node, ioModule);
            _doWarningReset = ParseDoNode("doReset", node, ioModule);

            _doN2PressureAlarm = ParseDoNode("doN2PressureAlarm", node, ioModule);
            _doWaterFlowAlarm = ParseDoNode("doWaterFlowAlarm", node, ioModule);

            _aoH2OSensorMassWarningThreshold = ParseAoNode("aoH2OSensorMassWarningThreshold", node, ioModule);
            _aoH2OSensorMassWarningTime = ParseAoNode("aoH2OSensorMassWarningTime", node, ioModule);
            _aoN2PurgeFlowWarning = ParseAoNode("aoN2PurgeFlowWarning", node, ioModule);
            _aoN2PurgeFlowWarningTime = ParseAoNode("aoN2PurgeFlowWarningTime", node, ioModule);
            _aoExhaustPressurePreWarningThreshold = ParseAoNode("aoExhaustPressurePreWarningThreshold", node, ioModule);
            _aoExhaustPressurePreWarningTime = ParseAoNode("aoExhaustPressurePreWarningTime", node, ioModule);

            _aoWaterFlowAlarmMinValue = ParseAoNode("aoWaterFlowAlarmMinValue", node, ioModule);
            _aoWaterFlowAlarmMaxValue = ParseAoNode("aoWaterFlowAlarmMaxValue", node, ioModule);

            _aoN2PressureAlarmMinValue = ParseAoNode("aoN2PressureAlarmMinValue", node, ioModule);
            _aoN2PressureAlarmMaxValue = ParseAoNode("aoN2PressureAlarmMaxValue", node, ioModule);

            _aiWaterFlow = ParseAiNode("aiWaterFlow", node, ioModule);
            _aiN2Pressure = ParseAiNode("aiN2Pressure", node, ioModule);
            _aiH2OSensorMassWarningThreshold = ParseAiNode("aiH2OSensorMassWarningThreshold", node, ioModule);
            _aiH2OSensorMassWarningTime = ParseAiNode("aiH2OSensorMassWarningTime", node, ioModule);
            _aiN2PurgeFlow = ParseAiNode("aiN2PurgeFlow", node, ioModule);
            _aiN2PurgeFlowWarningThreshold = ParseAiNode("aiN2PurgeFlowWarningThreshold", node, ioModule);
            _aiN2PurgeFlowWarningTime = ParseAiNode("aiN2PurgeFlowWarningTime", node, ioModule);
            _aiExhaustPressure = ParseAiNode("aiExhaustPressure", node, ioModule);
            _aiExhaustPressurePreWarningThreshold = ParseAiNode("aiExhaustPressurePreWarningThreshold", node, ioModule);
            _aiExhaustPressurePreWarningTime = ParseAiNode("aiExhaustPressurePreWarningTime", node, ioModule);

            _scH2OSensorMassWarningThreshold = ParseScNode("scH2OSensorMassWarningThreshold", node);
            _scH2OSensorMassWarningTime = ParseScNode("scH2OSensorMassWarningTime", node);
            _scN2PurgeFlowWarning = ParseScNode("scN2PurgeFlowWarning", node);
            _scN2PurgeFlowWarningTime = ParseScNode("scN2PurgeFlowWarningTime", node);
            _scExhaustPressurePreWarningThreshold = ParseScNode("scExhaustPressurePreWarningThreshold", node);
            _scExhaustPressurePreWarningTime = ParseScNode("scExhaustPressurePreWarningTime", node);

            _scEnableDryPump = ParseScNode("scEnableDryPump", node);
            _scEnableWaterFlow = ParseScNode("scEnableWaterFlow", node);
            _scWaterFlowMinValue = ParseScNode("scWaterFlowMinValue", node);
            _scWaterFlowMaxValue = ParseScNode("scWaterFlowMaxValue", node);
            _scWaterFlowOutOfToleranceWarningTime = ParseScNode("scWaterFlowOutOfToleranceWarningTime", node);
            _scWaterFlowOutOfToleranceAlarmTime = ParseScNode("scWaterFlowOutOfToleranceAlarmTime", node);

            _scEnableN2Pressure = ParseScNode("scEnableN2Pressure", node);
            _scN2PressureMinValue = ParseScNode("scN2PressureMinValue", node);
            _scN2PressureMaxValue = ParseScNode("scN2PressureMaxValue", node);
            _scN2PressureOutOfToleranceWarningTime = ParseScNode("scN2PressureOutOfToleranceWarningTime", node);
            _scN2PressureOutOfToleranceAlarmTime = ParseScNode("scN2PressureOutOfToleranceAlarmTime", node);
        }

        /// <summary>
        /// Copies the water flow and N2 pressure limits from config to the range outputs. Each
        /// value is cast to short, which drops any fraction: a limit of 12.7 writes 12. Limits
        /// therefore need to stay within -32768..32767 to fit.
        /// </summary>
        private void SetConfigValue()
        {
            if (_aoWaterFlowAlarmMinValue != null && _scWaterFlowMinValue != null)
                _aoWaterFlowAlarmMinValue.Value = (short)_scWaterFlowMinValue.Value;
            if (_aoWaterFlowAlarmMaxValue != null && _scWaterFlowMaxValue != null)
                _aoWaterFlowAlarmMaxValue.Value = (short)_scWaterFlowMaxValue.Value;

            if (_aoN2PressureAlarmMinValue != null && _scN2PressureMinValue != null)
                _aoN2PressureAlarmMinValue.Value = (short)_scN2PressureMinValue.Value;
            if (_aoN2PressureAlarmMaxValue != null && _scN2PressureMaxValue != null)
                _aoN2PressureAlarmMaxValue.Value = (short)_scN2PressureMaxValue.Value;
        }

        /// <summary>
        /// Pushes the range limits before registering the snapshot and the commands, and returns
        /// true once they are registered.
        /// </summary>
        public override bool Initialize()
        {
            SetConfigValue();

            // publish event
            DATA.Subscribe($"{Module}.{Name}.DeviceData", () =>
            {
                // A new snapshot is built on each read of the data key, so it reflects the
                // properties at that moment. The N2 and water flow enable flags are fixed at true
                // here.
                AITPumpData d = new AITPumpData()
                {
                    DeviceName = Name,
                    DeviceModule = Module,
                    DeviceSchematicId = DeviceID,
                    DisplayName = Display,
                    IsError = HasError,
                    IsWarning = HasWarning,
                    IsOn = IsRunning,
                    WaterFlow = WaterFlowValue,
                    IsDryPumpEnable = IsDryPumpEnabled,
                    IsN2PressureEnable = true,
                    IsWaterFlowEnable = true,
                    WaterFlowWarning = WaterFlowWarning,
                    WaterFlowAlarm = WaterFlowAlarm,
                    N2PressureAlarm = N2PressureAlarm,
                    N2PressureWarning = N2PressureWarning

                };
                return d;
            }, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            // publish operation event
            OP.Subscribe($"{Module}.{Name}.{AITPumpOperation.Start}", (string cmd, object[] args) =>
            {
                // Start command: refused with a warning log and false while the error input is set
                // or the pump already reports running. Otherwise it pulses the start output.
                if (IsError)
                {
                    EV.PostWarningLog(Module, "Pump is in error state, reset before turn ON");
                    return false;
                }

                if (IsRunning)
                {
                    EV.PostWarningLog(Module, "Pump is running");
                    return false;
                }

                Start(true);

                return true;
            });
            // Stop command mirrors Start: refused on error or when the pump is not running.
            OP.Subscribe($"{Module}.{Name}.{AITPumpOperation.Stop}", (string cmd, object[] args) =>
            {
                if (IsError)
                {
                    EV.PostWarningLog(Module, "Pump is in error state, reset before turn OFF");
                    return false;
                }

                if (!IsRunning)
                {
                    EV.PostWarningLog(Module, "Pump is not running");
                    return false;
                }

                Start(false);

                return true;
            });

            // Takes the on/off flag as a string in param[0], such as "True" or "false", parsed by
            // Convert.ToBoolean. Any other text throws FormatException, and an empty param array
            // throws IndexOutOfRangeException. Unlike Start and Stop, it checks only the error
            // input, not IsRunning.
            DEVICE.Register($"{Module}.{Name}.{AITPumpOperation.Error}", (out string reason, int time, object[] param) =>
            {
                bool on = Convert.ToBoolean((string)param[0]);
                if (IsError)
                {
                    reason = $"Pump is in error state, reset before turn {(on ? "ON" : "OFF")}";
                    return false;
                }
                reason = string.Empty;
                Start(on);

                return true;
            });

            return true;
        }

        /// <summary>
        /// Releases nothing, so the outputs keep their last values.
        /// </summary>
        public override void Terminate()
        {

        }

        /// <summary>
        /// Sets start or stop and clears the other, then arms _timer so that Monitor clears both
        /// after the timeout. The start path needs _doStart and the stop path needs _doStop.
        /// Without the needed output no output changes, but the timer is still armed.
        /// </summary>
        public void Start(bool on)
        {
            if (on)
            {
                // start
                if (_doStart != null)
                {
                    _doStart.Value = true;
                    if (_doStop != null) _doStop.Value = false;
                }
            }
            else
            {
                // stop
                if (_doStop != null)
                {
                    if (_doStart != null) _doStart.Value = false;
                    _doStop.Value = true;
                }
            }

            _timer.Start(2000);
        }

        /// <summary>
        /// Drops both command outputs. Monitor calls it when the pulse timer expires.
        /// </summary>
        private void ResetSwitch()
        {
            if (_doStart != null) _doStart.Value = false;
            if (_doStop != null) _doStop.Value = false;
        }

        /// <summary>
        /// Skipped unless both the dry pump and N2 pressure monitoring are enabled. It then copies
        /// the N2 alarm input to the logic input and to the alarm set-point output.
        /// </summary>
        private void MonitorN2Pressure()
        {
            if (!IsDryPumpEnabled) return;

            if (!EnableN2Pressure) return;

            if (_diLogicN2PressureAlarm != null) _diLogicN2PressureAlarm.RawData = N2PressureAlarm;
            N2PressureAlarmSetPoint = N2PressureAlarm;
        }

        /// <summary>
        /// Feeds the flow reading to both checkers with the same range but different times. When a
        /// checker's Trig is set, a warning or alarm is posted naming the range and time, for
        /// example "[2, 10] for 5 seconds".
        /// </summary>
        private void MonitorWaterFlow()
        {
            if (!IsDryPumpEnabled) return;

            if (!EnableWaterFlow) return;

            _checkWaterFlowWarning.Monitor(WaterFlowValue, WaterFlowMinValue, WaterFlowMaxValue, WaterFlowWarningTime);
            if (_checkWaterFlowWarning.Trig)
            {
                EV.PostMessage(Module, EventEnum.DefaultWarning, $"{Display} Cooling Water Flow Out Of Tolerance [{WaterFlowMinValue}, {WaterFlowMaxValue}] for {WaterFlowWarningTime} seconds");
            }

            _checkWaterFlowAlarm.Monitor(WaterFlowValue, WaterFlowMinValue, WaterFlowMaxValue, WaterFlowAlarmTime);
            if (_checkWaterFlowAlarm.Trig)
            {
                EV.PostMessage(Module, EventEnum.DefaultAlarm, $"{Display} Cooling Water Flow Out Of Tolerance [{WaterFlowMinValue}, {WaterFlowMaxValue}] for {WaterFlowAlarmTime} seconds");
            }

            // The mirrored alarm is the hardware input, not the _checkWaterFlowAlarm result.
            if (_diLogicWaterFlowAlarm != null) _diLogicWaterFlowAlarm.RawData = WaterFlowAlarm;
            WaterFlowAlarmSetPoint = WaterFlowAlarm;
        }

        /// <summary>
        /// Runs once per scan. The range outputs are refreshed first, an expired command pulse is
        /// cleared before the flow checks, and the edge triggers come last. Any exception is logged
        /// and ends the rest of that pass, and the next call starts again from the top.
        /// </summary>
        public override void Monitor()
        {
            try
            {
                // update config
                SetConfigValue();

                // Clears the command pulse armed by Start, stopping the timer first.
                if (_timer.IsTimeout())
                {
                    _timer.Stop();
                    ResetSwitch();
                }

                MonitorWaterFlow();
                MonitorN2Pressure();

                // Copies each warning threshold and time from config to its analog output,
                // truncated to short as in SetConfigValue. Values set through the threshold
                // properties reach the device here.
                if (_scH2OSensorMassWarningThreshold != null && _aoH2OSensorMassWarningThreshold != null)
                    _aoH2OSensorMassWarningThreshold.Value = (short)_scH2OSensorMassWarningThreshold.Value;
                if (_scH2OSensorMassWarningTime != null && _aoH2OSensorMassWarningTime != null)
                    _aoH2OSensorMassWarningTime.Value = (short)_scH2OSensorMassWarningTime.Value;
                if (_scN2PurgeFlowWarning != null && _aoN2PurgeFlowWarning != null)
                    _aoN2PurgeFlowWarning.Value = (short)_scN2PurgeFlowWarning.Value;
                if (_scN2PurgeFlowWarningTime != null && _aoN2PurgeFlowWarningTime != null)
                    _aoN2PurgeFlowWarningTime.Value = (short)_scN2PurgeFlowWarningTime.Value;
                if (_scExhaustPressurePreWarningThreshold != null && _aoExhaustPressurePreWarningThreshold != null)
                    _aoExhaustPressurePreWarningThreshold.Value = (short)_scExhaustPressurePreWarningThreshold.Value;
                if (_scExhaustPressurePreWarningTime != null && _aoExhaustPressurePreWarningTime != null)
                    _aoExhaustPressurePreWarningTime.Value = (short)_scExhaustPressurePreWarningTime.Value;

                // Each trigger posts its message only on the pass where its input turns on, so a
                // held warning or alarm is reported once, not on every pass.
                _trigWarning.CLK = IsWarning;
                if (_trigWarning.Q)
                {
                    EV.PostMessage(Module, EventEnum.DefaultWarning, "Dry Pump Warning");
                }

                _trigError.CLK = IsError;
                if (_trigError.Q)
                {
                    EV.PostMessage(Module, EventEnum.DefaultAlarm, "Dry Pump Error");
                }

                // The water flow, N2 and exhaust triggers read their inputs with a null check, so
                // a missing input counts as off and never posts.
                _trigWaterFlowSensorWarning.CLK = _diWaterFlowWarning != null && _diWaterFlowWarning.Value;
                if (_trigWaterFlowSensorWarning.Q)
                {
                    EV.PostMessage(Module, EventEnum.DefaultWarning, "Dry Pump water flow warning");
                }

                _trigWaterFlowSensorAlarm.CLK = _diWaterFlowAlarm != null && _diWaterFlowAlarm.Value;
                if (_trigWaterFlowSensorAlarm.Q)
                {
                    EV.PostMessage(Module, EventEnum.DefaultAlarm, "Dry Pump water flow alarm");
                }

                _trigN2Warning.CLK = _diN2Warning != null && _diN2Warning.Value;
                if (_trigN2Warning.Q)
                {
                    EV.PostMessage(Module, EventEnum.DefaultWarning, "Dry Pump N2 flow warning");
                }

                _trigN2Alarm.CLK = _diN2Alarm != null && _diN2Alarm.Value;
                if (_trigN2Alarm.Q)
                {
                    EV.PostMessage(Module, EventEnum.DefaultAlarm, "Dry Pump N2 flow alarm");
                }

                _trigExhaustPressureWarning.CLK = _diExhaustPressureWarning != null && _diExhaustPressureWarning.Value;
                if (_trigExhaustPressureWarning.Q)
                {
                    EV.PostMessage(Module, EventEnum.DefaultWarning, "Dry Pump exhaust pressure warning");
                }

                _trigExhaustPressureAlarm.CLK = _diExhaustPressureAlarm != null && _diExhaustPressureAlarm.Value;
                if (_trigExhaustPressureAlarm.Q)
                {
                    EV.PostMessage(Module, EventEnum.DefaultAlarm, "Dry Pump exhaust pressure alarm");
                }
            }
            catch (Exception ex)
            {
                LOG.Write(ex);
            }
        }

        /// <summary>
        /// Sets the device reset output only when a warning or error input is on. It then resets
        /// all eight edge triggers and the four tolerance checkers.
        /// </summary>
        public override void Reset()
        {
            if ((IsWarning || IsError) && _doWarningReset != null) _doWarningReset.Value = true;

            _trigWarning.RST = true;
            _trigError.RST = true;
            _trigWaterFlowSensorWarning.RST = true;
            _trigWaterFlowSensorAlarm.RST = true;
            _trigN2Warning.RST = true;
            _trigN2Alarm.RST = true;
            _trigExhaustPressureWarning.RST = true;
            _trigExhaustPressureAlarm.RST = true;

            _checkN2PressureAlarm.RST = true;
            _checkN2PressureWarning.RST = true;
            _checkWaterFlowAlarm.RST = true;
            _checkWaterFlowWarning.RST = true;
        }

        /// <summary>
        /// Base-class entry point that forwards to Start, so it gets the same pulse and timer.
        /// </summary>
        public override void SetPumpOnOff(bool isOn)
        {
            Start(isOn);
        }
    }
}
