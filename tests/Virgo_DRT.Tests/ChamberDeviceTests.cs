extern alias sim;
using System.Linq;
using Aitex.Core.Common.DeviceData;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.IOCore;
using Aitex.Core.RT.OperationCenter;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using MECF.Framework.Common.Equipment;
using sim::Simulator;
using Virgo_DCommon;
using Virgo_DRT.Devices;
using Virgo_DRT.Devices.IODevices;
using Virgo_DRT.Instances;
using Xunit;
using static Virgo_DRT.Tests.ProgramFixture;

namespace Virgo_DRT.Tests
{
    // The chamber device jobs through DeviceManager and JetPM as the started program holds them, against the stand-ins.
    [Collection("Program")]
    public class ChamberDeviceTests
    {
        private readonly PmSim _sim;
        private readonly SimulatorHost _host;
        /// <summary>
        /// Resolved each time xUnit builds the class for a test, after the collection fixture has
        /// started the program that holds PMA.
        /// </summary>
        private readonly JetPM _pm = DEVICE.GetDevice<JetPM>("PMA");

        public ChamberDeviceTests(ProgramFixture fixture)
        {
            _host = fixture.Sim;
            _sim = fixture.Sim.PMA;
        }

        [Fact]
        public void PlcIoCycleCarriesValvesSensorsAndGauges()
        {
            // Closing everything first makes the purge valve (W0.04) the only output this step
            // expects to see.
            _pm.CloseValves();
            _pm.OpenValve(ValveType.PURGE, true);
            Assert.True(WaitFor(() => _sim.Plc.GetBit("W0.04")));

            _sim.Plc.SetBit("W20.01", true);
            Assert.True(WaitFor(() => IO.DI["PMA.DI_ATM_Switch"].Value && _pm.IsATM));
            // D2022 is a plain word, read back as the year input.
            _sim.Plc.SetWord("D2022", 2024);
            Assert.True(WaitFor(() => IO.AI["PMA.AI_PLC_Year"].Value == 2024));
            // 760000.5 is exact as a float: it needs 20 integer bits, leaving 3 for the fraction.
            // So the gauge value reaches ChamberPressure unchanged and the equality holds when it
            // is compared as a double.
            _sim.Plc.SetReal("D2002", 760000.5f);
            Assert.True(WaitFor(() => _pm.ChamberPressure == 760000.5));
            Assert.True(_pm.CheckAtm());

            // Interlock.Virgo_D.xml: no fast vent while a pump valve is open.
            _pm.OpenValve(ValveType.FAST_PUMP, true);
            // The fast pump valve (W0.01) is opened first, so the fast vent request must be held
            // back and its output stays false.
            _pm.OpenValve(ValveType.FAST_VENT, true);
            Assert.True(WaitFor(() => _sim.Plc.GetBit("W0.01")));
            Assert.False(IO.DO["PMA.DO_Fast_Vent_Valve"].Value);
            _pm.CloseValves();
            Assert.True(WaitFor(() => !_sim.Plc.GetBit("W0.01") && !_sim.Plc.GetBit("W0.04")));
            // Clears the ATM input again for the other tests in the collection.
            _sim.Plc.SetBit("W20.01", false);
        }

        [Fact]
        public void GeneratorSetsPowerReportsStatusAndTripsOnReflectedPower()
        {
            _sim.Plc.SetBit("W20.00", false);
            Assert.True(WaitFor(() => !_pm.IsRFGInterlockOn));
            Assert.False(_pm.GeneratorPowerOn(true));
            Assert.False(_sim.Rf.IsOn);

            // Lid open off and lid closed on is what the RF path checks before it accepts power
            // on.
            _sim.Plc.SetBit("W20.06", false);
            _sim.Plc.SetBit("W20.07", true);
            Assert.True(WaitFor(() => _pm.IsLidClosed));
            Assert.True(OP.DoOperation("PMA.Rf.SetPower", out _, 0, "500"));
            Assert.True(WaitFor(() => _sim.Rf.SetPoint == 500));
            Assert.True(OP.DoOperation("PMA.Rf.SetPowerOnOff", out _, 0, "true"));
            Assert.True(WaitFor(() => DATA.Poll("PMA.Generator.DeviceData") is AITRfData d && d.IsRfOn && d.ForwardPower == 500 && d.ReflectPower == 2));
            Assert.True(_sim.Rf.IsRemote);

            // 200 W reflected against 500 W forward makes the program turn RF off and raise
            // RfAlarm with a matching alarm text; the wait here is given 10000.
            _sim.Rf.Reflected = 200;
            Assert.True(WaitFor(() => !_sim.Rf.IsOn, 10000));
            Assert.True((bool)DATA.Poll("PMA.Generator.RfAlarm"));
            Assert.Contains(EV.GetAlarmEvent(), e => e.Source.StartsWith("PMA") && e.Description.StartsWith("Reflect power 200"));

            _sim.Rf.Reflected = 2;
            // Reflected power goes back to 2 before the DeviceManager reset, so the reset meets
            // normal readings and RfAlarm can clear.
            Singleton<DeviceEntity>.Instance.PostMsg(DeviceEntityT<DeviceManager>.MSG.RESET);
            Assert.True(WaitFor(() => !(bool)DATA.Poll("PMA.Generator.RfAlarm")));
        }

        [Fact]
        public void MatchPollsPositionsAndJetPmMovesThem()
        {
            _sim.Match.C1 = 50f;
            _sim.Match.C2 = 25f;
            Assert.True(WaitFor(() => (float)DATA.Poll("PMA.Match.C1") == 50f && (float)DATA.Poll("PMA.Match.C2") == 25f));

            Assert.True(_pm.SetMatchPosition(30.5f, 40f));
            Assert.True(WaitFor(() => _sim.Match.C1 == 30.5f && _sim.Match.C2 == 40f));
            Assert.True(WaitFor(() => (float)DATA.Poll("PMA.Match.C1") == 30.5f));

            // the status stream's hex status field: 80 is manual
            _sim.Match.IsManual = true;
            // The constant pattern is false for null or any other value, so the wait keeps polling
            // until the mode reads Manual.
            Assert.True(WaitFor(() => DATA.Poll("PMA.Match.MatchWorkMode") is EnumRfMatchTuneMode.Manual));
            _sim.Match.IsManual = false;
            Assert.True(WaitFor(() => DATA.Poll("PMA.Match.MatchWorkMode") is EnumRfMatchTuneMode.Auto));
        }

        [Fact]
        public void DryPumpsStartAndStopThroughJetPm()
        {
            _pm.StartPump(true);
            Assert.True(WaitFor(() => _sim.DryPump.IsRunning && _pm.IsPumpRunning));
            _pm.StartPump(false);
            Assert.True(WaitFor(() => !_sim.DryPump.IsRunning && !_pm.IsPumpRunning));

            // PMB ships with the Edwards pump.
            JetPM pmb = DEVICE.GetDevice<JetPM>("PMB");
            pmb.StartPump(true);
            Assert.True(WaitFor(() => _host.PMB.EdwardsPump.IsRunning && pmb.IsPumpRunning && !pmb.HasPumpError));
            pmb.StartPump(false);
            Assert.True(WaitFor(() => !_host.PMB.EdwardsPump.IsRunning && !pmb.IsPumpRunning));
        }

        [Fact]
        public void IoPumpStartsAndStopsThroughItsOperations()
        {
            // W20.14 is the running input. While it is off, Stop is refused and Start is accepted,
            // setting W1.01 (start) and not W1.02 (stop).
            _sim.Plc.SetBit("W20.14", false);
            Assert.True(WaitFor(() => !IO.DI["PMA.DI_DryPump_Running"].Value));
            Assert.False(OP.DoOperation("PMA.PumpDryPump.Stop", out _, 0));
            Assert.True(OP.DoOperation("PMA.PumpDryPump.Start", out _, 0));
            Assert.True(WaitFor(() => _sim.Plc.GetBit("W1.01") && !_sim.Plc.GetBit("W1.02")));
            // the start and stop outputs are pulses
            Assert.True(WaitFor(() => !_sim.Plc.GetBit("W1.01")));

            // With the running input on, Stop is accepted and pulses W1.02 while W1.01 stays off.
            _sim.Plc.SetBit("W20.14", true);
            Assert.True(WaitFor(() => IO.DI["PMA.DI_DryPump_Running"].Value));
            Assert.True(OP.DoOperation("PMA.PumpDryPump.Stop", out _, 0));
            Assert.True(WaitFor(() => !_sim.Plc.GetBit("W1.01") && _sim.Plc.GetBit("W1.02")));
            Assert.True(WaitFor(() => !_sim.Plc.GetBit("W1.02")));
            // Puts the running input back off for the other tests.
            _sim.Plc.SetBit("W20.14", false);
        }

        [Fact]
        public void HeaterRampsAndPowersOnWithinItsLimit()
        {
            // HeatSubstrate writes the setpoint to D1000 and turns on the heater output W0.15.
            _pm.HeatSubstrate(150);
            Assert.True(WaitFor(() => _sim.Plc.GetReal("D1000") == 150f && _sim.Plc.GetBit("W0.15")));
            _sim.Plc.SetReal("D2006", 148.5f);
            Assert.True(WaitFor(() => _pm.SubstrateTempFB == 148.5f));

            // 400 is over the heater's ramp limit, so the operation is refused and D1000 keeps its
            // 150 setpoint.
            Assert.False(OP.DoOperation("PMA.HeaterChamber.Ramp", out _, 0, "400"));
            Assert.True(OP.DoOperation("PMA.HeaterChamber.SetPowerOnOff", out _, 0, "false"));
            Assert.True(WaitFor(() => !_sim.Plc.GetBit("W0.15")));
            Assert.Equal(150f, _sim.Plc.GetReal("D1000"));
        }

        [Fact]
        public void GasStickOpensItsValveAndRampsItsMfc()
        {
            // FlowGas counts sticks from 0. Stick 1 is the second one, with valve W0.06 and
            // setpoint D1010, two words past D1008. Stick 4 is past the last of the four sticks,
            // so it is refused.
            Assert.True(_pm.FlowGas(1, 20));
            Assert.True(WaitFor(() => _sim.Plc.GetBit("W0.06") && _sim.Plc.GetReal("D1010") == 20f));
            Assert.False(_pm.FlowGas(4, 20));

            _pm.StopAllGases();
            Assert.True(WaitFor(() => !_sim.Plc.GetBit("W0.06") && _sim.Plc.GetReal("D1010") == 0f));

            // ValveType.Mfc1 is the first gas valve, W0.05, one below the valve of FlowGas stick
            // 1.
            _pm.OpenValve(ValveType.Mfc1, true);
            Assert.True(WaitFor(() => _sim.Plc.GetBit("W0.05")));
            _pm.OpenValve(ValveType.Mfc1, false);
            Assert.True(WaitFor(() => !_sim.Plc.GetBit("W0.05")));
        }

        [Fact]
        public void DeviceOperationReachesPressureControl()
        {
            // Fully open means mode word D1016 at 0 and position setpoint D1018 at 100.
            _pm.FullOpenTV();
            Assert.True(WaitFor(() => _sim.Plc.GetWord("D1016") == 0 && _sim.Plc.GetReal("D1018") == 100f));

            // A DeviceOperation call takes the module, then "device.operation", then the value,
            // which may be a string or a number.
            Assert.True(OP.DoOperation("DeviceOperation", out _, 0, "PMA", "Pressure_Control.SetControlMode", "PressureControl"));
            Assert.True(OP.DoOperation("DeviceOperation", out _, 0, "PMA", "Pressure_Control.SetControlPressure", 500));
            Assert.True(OP.DoOperation("DeviceOperation", out _, 0, "PMA", "Pressure_Control.SetChamberPressure", 450));
            // Pressure control puts 1 in D1016 and the 500 setpoint in D1020. The 450 chamber
            // pressure stays only in JetPM as TargetPressure.
            Assert.True(WaitFor(() => _sim.Plc.GetWord("D1016") == 1 && _sim.Plc.GetReal("D1020") == 500f));
            Assert.Equal(PressureCtrlMode.PressureControl, _pm.PressureMode);
            Assert.Equal(450, _pm.TargetPressure);

            // A position is refused in pressure control (the pressure setpoint zeroed it).
            Assert.False(DEVICE.Do("PMA.Pressure_Control.SetControlPosition", 0, true, "50"));
            Assert.Equal(0f, DEVICE.GetDevice<IoThrottleValve>("PMA.ThrottleValve").PositionSetpoint);
            // D2020 is the valve position feedback and D2000 the pressure gauge, read back through
            // JetPM.
            _sim.Plc.SetReal("D2020", 99f);
            _sim.Plc.SetReal("D2000", 12.5f);
            Assert.True(WaitFor(() => _pm.TVPosition == 99f && _pm.ChamberPressurePressure == 12.5));
        }

        [Fact]
        public void DeviceOperationReachesSubscribedOperationsThroughTheirChecks()
        {
            // These values are given as bool and int, not the strings that OP.DoOperation got
            // elsewhere.
            Assert.True(OP.DoOperation("DeviceOperation", out _, 0, "PMA", "HeaterChamber.SetPowerOnOff", true));
            Assert.True(OP.DoOperation("DeviceOperation", out _, 0, "PMA", "HeaterChamber.Ramp", 60));
            Assert.True(WaitFor(() => _sim.Plc.GetReal("D1000") == 60f && _sim.Plc.GetBit("W0.15")));

            // OperationCheck's lid check still guards RF on.
            _sim.Plc.SetBit("W20.07", false);
            Assert.True(WaitFor(() => !_pm.IsLidClosed));
            Assert.False(DEVICE.Do("PMA.Rf.SetPowerOnOff", 0, true, "True"));
            Assert.False(_sim.Rf.IsOn);
            // Closes the lid again for the other tests.
            _sim.Plc.SetBit("W20.07", true);
        }

        [Fact]
        public void PinsMoveAndReportTheirFeedback()
        {
            // Lift pin up sets W0.09 and clears W0.10. Its feedback is W20.08 (up) and W20.09
            // (down), which both have to agree before JetPM reports Up.
            Assert.True(_pm.SetLiftPin(MovementPosition.Up, out _));
            Assert.True(WaitFor(() => _sim.Plc.GetBit("W0.09") && !_sim.Plc.GetBit("W0.10")));
            _sim.Plc.SetBit("W20.08", true);
            _sim.Plc.SetBit("W20.09", false);
            Assert.True(WaitFor(() => _pm.LiftPinPosition == MovementPosition.Up && _pm.CheckLiftUp()));

            // Down for the 4" guide pin clears W0.13 and sets W0.14.
            _pm.SetGuidePin4Inch(MovementPosition.Down);
            Assert.True(WaitFor(() => !_sim.Plc.GetBit("W0.13") && _sim.Plc.GetBit("W0.14")));
            _sim.Plc.SetBit("W20.07", true);
            Assert.True(WaitFor(() => _pm.IsLidClosed));
            // Clears the up feedback so later tests start with the lift pin not reported up.
            _sim.Plc.SetBit("W20.08", false);
        }

        [Fact]
        public void PumpWhosePortCannotOpenRaisesItsAlarm()
        {
            SC.SetItemValue("PMA.DryPump.Port", "/tmp/virgo/PMA.NoSuchPort");
            SkyPump pump = new SkyPump(ModuleName.PMA);
            SC.SetItemValue("PMA.DryPump.Port", _sim.DryPump.Path);

            Assert.False(pump.Initialize());
            Assert.True(pump.IsError);
            // The alarm text is matched exactly, with PMA as its source.
            Assert.Contains(EV.GetAlarmEvent(), e => e.Source == "PMA" && e.Description == "Sky Pump串口无法打开");
        }
    }
}
