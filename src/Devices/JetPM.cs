/*
 * Adapts one process chamber's IO devices (lid, pressure switches, valves, pins, heaters, gas
 * sticks, RF generator and match, dry pump, signal tower) to the PM base class. The constructor
 * looks up each device by a module-prefixed name and uses system configuration to choose the
 * generator, match and pump types. Most members read device feedback or forward a command. Beyond
 * the device references, the only state kept here is the scrubber-installed flag and a rising-edge
 * trigger. Monitor polls every gas stick; when the factory scrubber alarm condition first turns
 * true, it closes any open pump valve and posts an alarm, which is the same step Home runs after
 * lowering the lift pin.
 */
using System;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Device.Unit;
using Aitex.Core.RT.SCCore;
using Aitex.Core.RT.Log;
using Aitex.Core.Util;
using MECF.Framework.Common.Device.Bases;

using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.PMs;
using System.Diagnostics;
using System.Threading;
using Virgo_DRT.Devices.IODevices;
using Aitex.Core.Common.DeviceData;
using Aitex.Core.RT.DataCenter;
using Virgo_DCommon;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.OperationCenter;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using Virgo_DRT.Modules;

namespace Virgo_DRT.Devices
{
    class JetPM : PM
    {
        private readonly IoLid _Lid;
        private readonly IoSensor _ATM_sw;
        private readonly IoSensor _VAC_sw;
        private readonly IoSensor _WLK_sw;
        private readonly IoSensor _CDAPressure;
        private readonly IoSensor _RFG_Interlock;
        private readonly IoSensor _FactoryScrubberSensor;
        private readonly IoPressureControl _pressureController;
        private readonly IoHeater _SubstrateTC;
        private readonly IoHeater _ForelineTC;
        private readonly IoValve _SoftPumpValve;
        private readonly IoValve _FastPumpValve;
        private readonly IoValve _ProcessValve;
        private readonly IoValve _PurgeValve;
        private readonly IoValve _FastVentValve;
        private readonly IoValve _Mfc1Valve;
        private readonly IoValve _Mfc2Valve;
        private readonly IoValve _Mfc3Valve;
        private readonly IoValve _Mfc4Valve;
        private readonly IoCylinder _LiftPin;
        private readonly IoCylinder _PinInch3;
        private readonly IoCylinder _PinInch4;
        private readonly RfPowerBase _Generator;
        private readonly RfMatchBase _Match;
        private readonly PumpBase _MainPump;
        private readonly IoGasStick[] _gasLines;
        private readonly IoSignalTower _SignalTower;
        private readonly IoPlcDateTime _plcDateTime;
        /// <summary>
        /// Read once from configuration in the constructor; false when the ScrubberIsInstalled key
        /// is absent.
        /// </summary>
        private bool _isFactoryScrubberSysInstalled;

        public ModuleName Module { get; }
        /// <summary>
        /// Fixed at true, and SetSlitDoor, CheckSlitDoorOpen and CheckSlitDoorClose likewise drive
        /// and read no slit door device.
        /// </summary>
        public bool IsSlitDoorClosed => true;
        /// <summary>
        /// The lid counts as closed when its OFF feedback is set.
        /// </summary>
        public bool IsLidClosed => _Lid.OFFFeedback;

        /// <summary>
        /// Up only when the ON feedback is set and the OFF feedback is clear, and Down for the
        /// reverse; both set or both clear, as mid-stroke, gives Unknown.
        /// </summary>
        public MovementPosition LiftPinPosition
        {
            get
            {
                var pinPos = MovementPosition.Unknown;
                if (_LiftPin.ONFeedback && !_LiftPin.OFFFeedback)
                {
                    pinPos = MovementPosition.Up;
                }
                else if (!_LiftPin.ONFeedback && _LiftPin.OFFFeedback)
                {
                    pinPos = MovementPosition.Down;
                }

                return pinPos;
            }
        }

        /// <summary>
        /// Same two-feedback decoding as LiftPinPosition, applied to _PinInch3.
        /// </summary>
        public MovementPosition Inch3Position
        {
            get
            {
                var pos = MovementPosition.Unknown;
                if (_PinInch3.ONFeedback && !_PinInch3.OFFFeedback)
                {
                    pos = MovementPosition.Up;
                }
                else if (_PinInch3.OFFFeedback && !_PinInch3.ONFeedback)
                {
                    pos = MovementPosition.Down;
                }

                return pos;
            }
        }

        /// <summary>
        /// Same two-feedback decoding as LiftPinPosition, applied to _PinInch4.
        /// </summary>
        public MovementPosition Inch4Position
        {
            get
            {
                var pos = MovementPosition.Unknown;
                if (_PinInch4.ONFeedback && !_PinInch4.OFFFeedback)
                {
                    pos = MovementPosition.Up;
                }
                else if (_PinInch4.OFFFeedback && !_PinInch4.ONFeedback)
                {
                    pos = MovementPosition.Down;
                }

                return pos;
            }
        }

        public DateTime PlcDateTime => _plcDateTime.CurrentDateTime;

        /// <summary>
        /// True when either the main pump or the RF generator reports an error; gas and pressure
        /// faults are not part of it.
        /// </summary>
        public override bool IsError => _MainPump.IsError || _Generator.IsError;
        public override bool IsIdle { get; }

        public bool IsPressureToleranceEnabled
        {
            get => _pressureController.EnableTolerance;
            set => _pressureController.EnableTolerance = value;
        }

        /// <summary>
        /// Process gauge value, which CheckAtm and CheckVacuum compare against their limits.
        /// </summary>
        public override double ChamberPressure => _pressureController.ProcessGauge.Value;
        public override double ChamberPressurePressure => _pressureController.PressureGauge.Value;
        public double ForelinePressure => _pressureController.ForelineGauge.Value;
        public PressureCtrlMode PressureMode => _pressureController.ThrottleValve.PressureMode;
        public double TargetPressure => _pressureController.TargetPressure;

        public bool IsATM => _ATM_sw.Value;
        public bool IsVAC => _VAC_sw.Value;
        public bool IsWLK => _WLK_sw.Value;
        public bool IsRFGInterlockOn => _RFG_Interlock.Value;

        public float SubstrateTempSP => _SubstrateTC.ControlTcSetPoint;
        public float SubstrateTempFB => _SubstrateTC.ControlTcFeedback;
        public bool IsPumpRunning => _MainPump.IsRunning;
        public bool IsFastPumpOpened => _FastPumpValve.Status;
        public bool IsSoftPumpOpened => _SoftPumpValve.Status;
        /// <summary>
        /// Unlike IsError, this also counts a pump that is simply not running, so a stopped pump
        /// with no error still reports true.
        /// </summary>
        public bool HasPumpError => _MainPump.IsError || !_MainPump.IsRunning;
        public bool IsCDA_OK => _CDAPressure.Value;

        public float TVPosition => _pressureController.ThrottleValve.PositionFeedback;
        public float ForwardPower => _Generator.ForwardPower;
        public bool IsGeneratorON => _Generator.IsPowerOn;
        public float GeneratorSetpoint => _Generator.PowerSetPoint;

        /// <summary>
        /// Sum of every gas stick's flow setpoint; 0 when the module has no gas sticks.
        /// </summary>
        public double TotalGasSetpoint
        {
            get
            {
                double totalSp = 0;
                foreach (var g in _gasLines)
                {
                    totalSp += g.FlowSP;
                }

                return totalSp;
            }
        }

        /// <summary>
        /// Returns at the first out-of-range stick; false when none is out of range or there are no
        /// sticks.
        /// </summary>
        public bool HasGasOutOfRange
        {
            get
            {
                foreach (var g in _gasLines)
                {
                    if (g.IsOutOfRange)
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Rising-edge trigger fed by Monitor, so the scrubber alarm handling runs once when the
        /// condition turns true rather than on every scan while it stays true.
        /// </summary>
        private readonly R_TRIG _trigScrubberSysAlarm = new R_TRIG();

        /// <summary>
        /// True only when the scrubber is configured as installed, the sensor device was found and
        /// its value reads true.
        /// </summary>
        public bool CheckFactoryScrubberSysAlarm => _isFactoryScrubberSysInstalled && _FactoryScrubberSensor != null && _FactoryScrubberSensor.Value;

        /// <summary>
        /// Looks up every device by module-prefixed name, then lets configuration swap in
        /// vendor-specific generator, match and pump devices.
        /// </summary>
        public JetPM(ModuleName mod) : base(mod.ToString())
        {
            Module = mod;

            // Gas sticks are named from 1, so with GasCount 3 the array holds GasStick1 to
            // GasStick3 at indices 0 to 2.
            var gasCount = SC.GetValue<int>($"{mod}.GasCount");
            _gasLines = new IoGasStick[gasCount];

            _isFactoryScrubberSysInstalled = SC.ContainsItem($"{Module}.ScrubberIsInstalled") ? SC.GetValue<bool>($"{Module}.ScrubberIsInstalled") : false;

            for (var i = 0; i < gasCount; i++)
            {
                _gasLines[i] = DEVICE.GetDevice<IoGasStick>($"{Module}.GasStick{i + 1}");
            }

            _Lid = DEVICE.GetDevice<IoLid>($"{Module}.{Virgo_DDevice.LID}");

            _ATM_sw = DEVICE.GetDevice<IoSensor>($"{Module}.SensorATMSwitch");
            _VAC_sw = DEVICE.GetDevice<IoSensor>($"{Module}.SensorVacSwitch");
            _WLK_sw = DEVICE.GetDevice<IoSensor>($"{Module}.SensorWaterLeakOk");
            _CDAPressure = DEVICE.GetDevice<IoSensor>($"{Module}.SensorCDAPressureOk");
            _SignalTower = DEVICE.GetDevice<IoSignalTower>($"{Module}.SignalTower");
            _RFG_Interlock = DEVICE.GetDevice<IoSensor>($"{Module}.GeneratorInterlock");

            _pressureController = DEVICE.GetDevice<IoPressureControl>($"{Module}.{Virgo_DDevice.Pressure_Control}");
            _SubstrateTC = DEVICE.GetDevice<IoHeater>($"{Module}.HeaterChamber");
            _ForelineTC = DEVICE.GetDevice<IoHeater>($"{Module}.ForelineHeater");
            _SoftPumpValve = DEVICE.GetDevice<IoValve>($"{Module}.{Virgo_DDevice.SOFT_PUMP}");
            _FastPumpValve = DEVICE.GetDevice<IoValve>($"{Module}.{Virgo_DDevice.FAST_PUMP}");
            _ProcessValve = DEVICE.GetDevice<IoValve>($"{Module}.{Virgo_DDevice.PROCESS}");
            _FastVentValve = DEVICE.GetDevice<IoValve>($"{Module}.{Virgo_DDevice.FAST_VENT}");
            _PurgeValve = DEVICE.GetDevice<IoValve>($"{Module}.{Virgo_DDevice.PURGE}");
            _Mfc1Valve = DEVICE.GetDevice<IoValve>($"{Module}.GasValve1");
            _Mfc2Valve = DEVICE.GetDevice<IoValve>($"{Module}.GasValve2");
            _Mfc3Valve = DEVICE.GetDevice<IoValve>($"{Module}.GasValve3");
            _Mfc4Valve = DEVICE.GetDevice<IoValve>($"{Module}.GasValve4");
            _LiftPin = DEVICE.GetDevice<IoCylinder>($"{Module}.{Virgo_DDevice.Lift_Pin}");
            _PinInch3 = DEVICE.GetDevice<IoCylinder>($"{Module}.{Virgo_DDevice.PIN3INCH}");
            _PinInch4 = DEVICE.GetDevice<IoCylinder>($"{Module}.{Virgo_DDevice.PIN4INCH}");

            // Default generator lookup; it is replaced below when the RF is configured as
            // IO-connected and AdTec-made.
            _Generator = DEVICE.GetDevice<IoRf>($"{Module}.{Virgo_DDevice.RF1}");
            _MainPump = DEVICE.GetDevice<PumpBase>($"{Module}.{Virgo_DDevice.PumpDryPump}");
            _plcDateTime = DEVICE.GetDevice<IoPlcDateTime>($"{Module}.{Virgo_DDevice.PLCDATETIME}");
            _FactoryScrubberSensor = DEVICE.GetDevice<IoSensor>($"{Module}.FactoryScrubberSysNormal");

            if (SC.GetValue<int>($"{mod}.Rf.CommunicationType") == (int)IoCommunicationType.IO
                && SC.GetValue<int>($"{mod}.Rf.MFG") == (int)GeneratorMFG.AdTec)
            {
                _Generator = DEVICE.GetDevice<AdTecGenerator>($"{Module}.{Virgo_DDevice.Generator}");
            }

            // _Match is assigned only in this branch, so with any other configuration it stays
            // null and SetMatchPosition returns false.
            if (SC.GetValue<int>($"{mod}.match.CommunicationType") == (int)IoCommunicationType.IO
                 && SC.GetValue<int>($"{mod}.match.MFG") == (int)MatchMFG.AdTec)
            {
                _Match = DEVICE.GetDevice<AdTecMatch>($"{Module}.{Virgo_DDevice.Match}");
            }

            // For an IO-connected pump, a SKY or Edwards device replaces the default PumpBase
            // lookup; any other maker keeps the default.
            if (SC.GetValue<int>($"{mod}.DryPump.CommunicationType") == (int)IoCommunicationType.IO)
            {
                if (SC.GetValue<int>($"{mod}.DryPump.MFG") == (int)DryPumpMFG.SKY)
                {
                    _MainPump = DEVICE.GetDevice<SkyPump>($"{Module}.{Virgo_DDevice.SKYPUMP}");
                }
                else if (SC.GetValue<int>($"{mod}.DryPump.MFG") == (int)DryPumpMFG.Edwards)
                {
                    _MainPump = DEVICE.GetDevice<EdwardsPump>($"{Module}.{Virgo_DDevice.EDWARDSPUMP}");
                }
            }

            // Debug.Assert checks only in debug builds; a release build continues past a null
            // device.
            Debug.Assert(_Generator != null);
            Debug.Assert(_MainPump != null);

            // Registers the module as a wafer location with the wafer tracker; the wafer calls in
            // this code use slot 0.
            Singleton<WaferManager>.Instance.SubscribeLocation(Module, 1);
        }

        /// <summary>
        /// Runs the base initialization first, then publishes data items whose lambdas are
        /// evaluated each time the item is read, so they return the feedback current at that
        /// moment.
        /// </summary>
        public override bool Initialize()
        {
            base.Initialize();

            DATA.Subscribe($"{Name}.IoTemperatureCtrl.TemperatureControl.SubstrateTemperature", () => SubstrateTempFB);
            DATA.Subscribe($"{Module}.WaferSize",
                () => Singleton<WaferManager>.Instance.GetWafer(Module, 0).Size.ToString());
            return true;
        }

        /// <summary>
        /// Lowers the lift pin without checking the result, then applies the scrubber check in case
        /// the alarm condition is already present at homing.
        /// </summary>
        public override void Home()
        {
            SetLiftPin(MovementPosition.Down, out _);
            TryClosePumpAndPostAlarm();
        }

        /// <summary>
        /// Acts only while the scrubber alarm condition holds: it closes whichever pump valves are
        /// open and posts an alarm log. Home calls it, and so does Monitor on the condition's
        /// rising edge.
        /// </summary>
        private void TryClosePumpAndPostAlarm()
        {
            if (CheckFactoryScrubberSysAlarm)
            {
                if (IsFastPumpOpened) OpenValve(ValveType.FAST_PUMP, false);
                if (IsSoftPumpOpened) OpenValve(ValveType.SOFT_PUMP, false);
                EV.PostAlarmLog(Module.ToString(), $"{Module} {Name} Factory Scrubber System is alarm ");
            }
        }

        public void SetSlitDoor(bool open, out string reason)
        {
            reason = string.Empty;
        }

        /// <summary>
        /// Does nothing when the signal tower device was not found.
        /// </summary>
        public void BuzzerBlinking(double time)
        {
            if (_SignalTower == null)
                return;
            _SignalTower.BuzzerBlinking(time);
        }

        public void SwitchOnBuzzerAndRed()
        {
            _SignalTower.SwitchOnBuzzerAndRed();
        }

        public override bool CheckWaterLeak()
        {
            return _WLK_sw.Value;
        }

        /// <summary>
        /// Both the ATM switch and the process gauge must agree; a gauge reading of exactly 700000
        /// does not count as atmosphere.
        /// </summary>
        public override bool CheckAtm()
        {
            return _ATM_sw.Value && ChamberPressure > 700000;
        }

        /// <summary>
        /// Requires the vacuum switch and a process gauge reading below 100; for example, 99.9
        /// passes and 100 fails.
        /// </summary>
        public override bool CheckVacuum()
        {
            return _VAC_sw.Value && ChamberPressure < 100;
        }

        public bool CheckSlitDoorOpen()
        {
            return true;
        }

        public bool CheckSlitDoorClose()
        {
            return true;
        }

        /// <summary>
        /// Uses the cylinder's State rather than the ON/OFF feedback pair that LiftPinPosition
        /// decodes.
        /// </summary>
        public bool CheckLiftUp()
        {
            return _LiftPin.State == CylinderState.GO;
        }

        public bool CheckLiftDown()
        {
            return _LiftPin.State == CylinderState.BACK;
        }

        /// <summary>
        /// Does nothing if no pump device was resolved.
        /// </summary>
        public void StartPump(bool on)
        {
            _MainPump?.SetPumpOnOff(on);
        }

        /// <summary>
        /// on=true opens and on=false closes the mapped valve, discarding TurnValve's reason. Any
        /// ValveType not listed throws ArgumentOutOfRangeException.
        /// </summary>
        public void OpenValve(ValveType vlvType, bool on)
        {
            switch (vlvType)
            {
                case ValveType.PROCESS:
                    _ProcessValve.TurnValve(on, out _);
                    break;
                case ValveType.FAST_PUMP:
                    _FastPumpValve.TurnValve(on, out _);
                    break;
                case ValveType.SOFT_PUMP:
                    _SoftPumpValve.TurnValve(on, out _);
                    break;
                case ValveType.FAST_VENT:
                    _FastVentValve.TurnValve(on, out _);
                    break;
                case ValveType.PURGE:
                    _PurgeValve.TurnValve(on, out _);
                    break;
                case ValveType.Mfc1:
                    _Mfc1Valve.TurnValve(on, out _);
                    break;
                case ValveType.Mfc2:
                    _Mfc2Valve.TurnValve(on, out _);
                    break;
                case ValveType.Mfc3:
                    _Mfc3Valve.TurnValve(on, out _);
                    break;
                case ValveType.Mfc4:
                    _Mfc4Valve.TurnValve(on, out _);
                    break;
                default:
                    throw new ArgumentOutOfRangeException($"Argument error {vlvType}-{on}");
            }
        }

        public void CheckPressureStability()
        {
        }

        /// <summary>
        /// Called each scan: polls every gas stick, then feeds the scrubber condition into the edge
        /// trigger, whose Q is true only on the scan where the condition changes from false to
        /// true.
        /// </summary>
        public override void Monitor()
        {
            foreach (var g in _gasLines)
            {
                g.Monitor();
            }

            _trigScrubberSysAlarm.CLK = CheckFactoryScrubberSysAlarm;
            if (_trigScrubberSysAlarm.Q)
            {
                TryClosePumpAndPostAlarm();
            }
        }

        /// <summary>
        /// Closes the pump, process, purge and vent valves and stops each gas stick; results of the
        /// valve commands are discarded.
        /// </summary>
        public void CloseValves()
        {
            _SoftPumpValve.TurnValve(false, out _);
            _FastPumpValve.TurnValve(false, out _);
            _ProcessValve.TurnValve(false, out _);
            _PurgeValve.TurnValve(false, out _);
            _FastVentValve.TurnValve(false, out _);
            _PurgeValve.TurnValve(false, out _);
            foreach (var stick in _gasLines)
            {
                stick.Stop();
            }
        }

        /// <summary>
        /// gasNum is zero-based: with 4 sticks, 0 to 3 start flow, and 4 or more returns false
        /// without touching any stick.
        /// </summary>
        public bool FlowGas(int gasNum, double val)
        {
            if (_gasLines.Length <= gasNum)
                return false;
            _gasLines[gasNum].Flow(val);
            return true;
        }

        /// <summary>
        /// Stops gas flow only; valves keep their current state.
        /// </summary>
        public void StopAllGases()
        {
            foreach (var p in _gasLines)
            {
                p.Stop();
            }
        }

        /// <summary>
        /// Down retracts and Up extends the cylinder, returning its result and reason. Left, Right
        /// and Error throw; any other value, such as Unknown, returns true with no movement.
        /// </summary>
        public bool SetLiftPin(MovementPosition dirt, out string reason)
        {
            reason = string.Empty;
            switch (dirt)
            {
                case MovementPosition.Down:
                    return _LiftPin.SetCylinder(false, out reason);
                case MovementPosition.Up:
                    return _LiftPin.SetCylinder(true, out reason);
                case MovementPosition.Left:
                case MovementPosition.Right:
                case MovementPosition.Error:
                    throw new ArgumentException("Movement argument error");
                default:
                    return true;
            }
        }

        /// <summary>
        /// Stricter than SetLiftPin: anything but Up or Down throws, and the cylinder's result is
        /// ignored.
        /// </summary>
        public void SetGuidePin3Inch(MovementPosition dirt)
        {
            switch (dirt)
            {
                case MovementPosition.Down:
                    _PinInch3.SetCylinder(false, out _);
                    break;
                case MovementPosition.Up:
                    _PinInch3.SetCylinder(true, out _);
                    break;
                default:
                    throw new ArgumentException("Movement argument error");
            }
        }
        public void SetGuidePin4Inch(MovementPosition dirt)
        {
            switch (dirt)
            {
                case MovementPosition.Down:
                    _PinInch4.SetCylinder(false, out _);
                    break;
                case MovementPosition.Up:
                    _PinInch4.SetCylinder(true, out _);
                    break;
                default:
                    throw new ArgumentException("Movement argument error");
            }
        }

        public void SetGeneratorCommunicationMode(int mode)
        {
            _Generator?.SetCommunicationMode(mode);
        }

        /// <summary>
        /// Turning on needs the RF generator interlock signal; without it, an alarm is posted and
        /// false returned. Turning off is not gated by the interlock. Returns false when no
        /// generator exists.
        /// </summary>
        public bool GeneratorPowerOn(bool on)
        {
            if (_Generator == null)
                return false;

            if (on && !IsRFGInterlockOn)
            {
                EV.PostAlarmLog(Module.ToString(), "射频电源 Interlock条件不满足");
                return false;
            }

            return _Generator.SetPowerOnOff(on, out _);
        }

        /// <summary>
        /// The float is cast to ushort, dropping the fraction, so 150.7 becomes 150.
        /// </summary>
        public bool GeneratorSetpower(float val)
        {
            if (_Generator == null)
                return false;
            _Generator.SetPower((ushort)val);

            return true;
        }

        /// <summary>
        /// Success is judged by the match's error message being empty, since no return value is
        /// used.
        /// </summary>
        public bool SetMatchPosition(float c1, float c2)
        {
            if (_Match == null)
                return false;
            _Match.SetMatchPosition(c1, c2, out string errMsg);
            return string.IsNullOrEmpty(errMsg);
        }

        public void FullOpenTV()
        {
            _pressureController.FullOpenThrottleValve();
        }

        /// <summary>
        /// Ramps to the setpoint first, then switches the heater on; both calls are skipped if the
        /// heater was not found.
        /// </summary>
        public void HeatSubstrate(double val)
        {
            _SubstrateTC?.RampTemp((float)val);
            _SubstrateTC?.TurnOnOff(true);
        }

        /// <summary>
        /// Only ramps the setpoint; unlike HeatSubstrate, it does not switch the heater on.
        /// </summary>
        public void HeatForeline(double val)
        {
            _ForelineTC?.RampTemp((float)val);
        }

        /// <summary>
        /// Pick needs the pins up and Place needs them down; the slit door check always passes
        /// here. Any other transfer type is refused.
        /// </summary>
        public override bool CheckEnableTransfer(EnumTransferType type)
        {
            if (type == EnumTransferType.Pick)
                return CheckLiftUp() && CheckSlitDoorOpen();
            if (type == EnumTransferType.Place)
                return CheckLiftDown() && CheckSlitDoorOpen();
            return false;
        }

        /// <summary>
        /// Retrieve raises the pins and Place lowers them, ignoring the result; Pendown, Pendup and
        /// any other type do nothing.
        /// </summary>
        public override void TransferHandoff(EnumTransferType type)
        {
            switch (type)
            {
                case EnumTransferType.Retrieve:
                    SetLiftPin(MovementPosition.Up, out _);
                    break;
                case EnumTransferType.Place:
                    SetLiftPin(MovementPosition.Down, out _);
                    break;
                case EnumTransferType.Pendown:
                    break;
                case EnumTransferType.Pendup:
                    break;
            }
        }

        public override void Reset()
        {
        }
    }
}
