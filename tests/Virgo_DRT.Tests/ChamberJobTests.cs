/*
 * Runs PMA's jobs through its typed operations and plays the PLC inputs each job waits for,
 * advancing it step by step. Every test first brings PMA to Idle with the lid closed, CDA on and
 * the foreline pumped. It then starts a job and waits for each output the job should set before
 * changing the next input. SC values changed for a test go through Set and are put back by Restore
 * in finally. Failed jobs end in Error, which the next ToIdle or an explicit reset clears.
 */
extern alias sim;
using System;
using System.Collections.Generic;
using Aitex.Core.Common;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.OperationCenter;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using sim::Simulator;
using Virgo_DCommon;
using Virgo_DRT.Devices;
using Virgo_DRT.Modules;
using Xunit;
using static Virgo_DRT.Tests.ProgramFixture;

namespace Virgo_DRT.Tests
{
    // PMA's jobs as the typed command runs them (OP "PMA.<name>"), through the PMEntity RouteManager made, with
    // the PLC stand-in giving the sensors and gauges each job waits for.
    // PLC: DO W0.00 Process, .01 Fast pump, .02 Soft pump, .03 Fast vent, .04 Purge, .05-.08 Gas 1-4, .09/.10 lift
    // pin up/down, .11/.12 3" pin, .13/.14 4" pin, .15 heater; DI W20.00 RF interlock, .01 ATM, .02 VAC, .04 CDA,
    // .06/.07 lid open/closed, .08/.09 lift pin up/down, .10-.13 3"/4" pins up/down; REAL D2000 pressure gauge,
    // D2002 process gauge, D2004 foreline, D2006 heater, D2012.. MFC flows, D2020 TV position; D1000 heater SP,
    // D1008.. MFC SPs.
    [Collection("Program")]
    public class ChamberJobTests
    {
        /// <summary>
        /// The five chamber valves: process, fast pump, soft pump, fast vent and purge. The gas and
        /// heater bits are left out of the all-closed check.
        /// </summary>
        private static readonly string[] Valves = { "W0.00", "W0.01", "W0.02", "W0.03", "W0.04" };
        private readonly PmSim _sim;
        private readonly JetPM _pm = DEVICE.GetDevice<JetPM>("PMA");
        /// <summary>
        /// Maps each SC key changed by this test to its value before the first change.
        /// </summary>
        private readonly Dictionary<string, string> _sc = new Dictionary<string, string>();

        public ChamberJobTests(ProgramFixture fixture)
        {
            _sim = fixture.Sim.PMA;
        }

        /// <summary>
        /// The PM state name as published in DATA, such as "Idle", "Error" or a job's own state.
        /// </summary>
        private static string State => (string)DATA.Poll("PMA.FsmState");

        private static bool Op(string name, params object[] args) => OP.DoOperation("PMA." + name, out _, 0, args);

        private bool Bit(string addr) => _sim.Plc.GetBit(addr);

        /// <summary>
        /// True only when all five valve bits read off.
        /// </summary>
        private bool ValvesClosed() => Array.TrueForAll(Valves, v => !Bit(v));

        /// <summary>Sets an SC value for this test; Restore() puts it back.</summary>
        private void Set(string key, object value)
        {
            // Only the first Set of a key records it: Set(k, 0) then Set(k, 1) still restores the
            // value k had before either.
            if (!_sc.ContainsKey(key))
                _sc[key] = SC.GetStringValue(key);
            SC.SetItemValue(key, value);
        }

        private void Restore()
        {
            // Puts back the string read by GetStringValue, then clears the map so the next test
            // starts empty.
            foreach (var item in _sc)
                SC.SetItemValue(item.Key, item.Value);
            _sc.Clear();
        }

        /// <summary>PMA to Idle (reset from Error, home from Init, abort a job), with the lid closed, CDA on and the foreline pumped.</summary>
        private void ToIdle()
        {
            _sim.Plc.SetBit("W20.06", false);
            _sim.Plc.SetBit("W20.07", true);
            // CDA on (W20.04) and the foreline at 100 are part of the state that later jobs check.
            _sim.Plc.SetBit("W20.04", true);
            _sim.Plc.SetReal("D2004", 100);
            Assert.True(WaitFor(() => _pm.IsLidClosed));
            // Up to three tries, each chosen from the current state: from Error, reset then maybe
            // Home or abort. The WaitFor results are ignored; the Assert after the loop decides.
            for (int i = 0; i < 3 && State != "Idle"; i++)
            {
                Op(State == "Error" ? "reset" : State == "Init" ? "Home" : "abort");
                WaitFor(() => State == "Idle", 2000);
            }
            Assert.Equal("Idle", State);
        }

        /// <summary>Dry pump running, fast pump valve open (what purge, gas flow and RF ask for) or all valves closed.</summary>
        private void PumpRunning(bool fastPumpOpen = true)
        {
            _pm.StartPump(true);
            _pm.CloseValves();
            _pm.OpenValve(ValveType.FAST_PUMP, fastPumpOpen);
            Assert.True(WaitFor(() => _pm.IsPumpRunning && _pm.IsFastPumpOpened == fastPumpOpen && Bit("W0.01") == fastPumpOpen));
        }

        private void SetAtm(bool atm)
        {
            // ATM and VAC are always set opposite, as a real chamber would report them.
            _sim.Plc.SetBit("W20.01", atm);
            _sim.Plc.SetBit("W20.02", !atm);
        }

        [Fact]
        public void HomeLowersTheLiftPin()
        {
            ToIdle();
            // Raises the lift pin so Home has something to lower.
            _pm.SetLiftPin(MovementPosition.Up, out _);
            Assert.True(WaitFor(() => Bit("W0.09")));

            Assert.True(Op("Home"));
            // FsmPrevState Home shows that the job ran and returned, not that PMA stayed Idle.
            Assert.True(WaitFor(() => State == "Idle" && (string)DATA.Poll("PMA.FsmPrevState") == "Home"));
            Assert.True(Bit("W0.10") && !Bit("W0.09"));
        }

        [Fact]
        public void OnlineAndAutoModeFlags()
        {
            ToIdle();
            // && short-circuits, so a refused online skips autoMode and the assert fails.
            Assert.True(Op("online") && Op("autoMode"));
            Assert.True(WaitFor(() => (bool)DATA.Poll("PMA.IsOnline") && (bool)DATA.Poll("PMA.IsAutoMode")));
            Assert.True(Op("offline") && Op("manualMode"));
            Assert.True(WaitFor(() => !(bool)DATA.Poll("PMA.IsOnline") && !(bool)DATA.Poll("PMA.IsAutoMode")));
            Assert.Equal("Idle", State);
        }

        [Fact]
        public void LaunchPumpEndsWhenTheForelineIsPumped()
        {
            ToIdle();
            _sim.DryPump.IsRunning = false;
            Assert.True(WaitFor(() => !_pm.IsPumpRunning));
            _sim.Plc.SetReal("D2004", 760000);

            Assert.True(Op("launchPump"));
            Assert.True(WaitFor(() => State == "LaunchTchPort" && _sim.DryPump.IsRunning));
            // 500 is low enough for the job to take the foreline as pumped and return to Idle.
            _sim.Plc.SetReal("D2004", 500);
            Assert.True(WaitFor(() => State == "Idle"));
            Assert.True(WaitFor(() => _pm.IsPumpRunning));
        }

        [Fact]
        public void PumpDownRunsItsSequenceAndRefusesWithTheLidOpen()
        {
            ToIdle();
            // Lid open. The pump job then fails into Error with a lid alarm, and FsmPrevState Idle
            // shows it failed before any pumping state.
            _sim.Plc.SetBit("W20.07", false);
            _sim.Plc.SetBit("W20.06", true);
            Assert.True(WaitFor(() => !_pm.IsLidClosed));
            Op("pump");
            Assert.True(WaitFor(() => State == "Error"));
            Assert.Contains(EV.GetAlarmEvent(), e => e.Source == "PMA" && e.Description.Contains("盖子"));
            Assert.Equal("Idle", (string)DATA.Poll("PMA.FsmPrevState"));

            ToIdle();
            // A zero delay lets the job switch from the soft to the fast valve as soon as its
            // condition holds.
            Set("PMA.Pump.PumpValveDelay", 0);
            try
            {
                SetAtm(true);
                // Valve position D2020 at 0 keeps the job on the soft pump (W0.02). Raising it to
                // 100 moves it to the fast pump, W0.01 on and W0.02 off.
                _sim.Plc.SetReal("D2020", 0);
                _sim.Plc.SetReal("D2002", 760000);
                Assert.True(Op("pump"));
                Assert.True(WaitFor(() => State == "PumpTchPort" && Bit("W0.02")));
                _sim.Plc.SetReal("D2020", 100);
                Assert.True(WaitFor(() => Bit("W0.01") && !Bit("W0.02")));
                SetAtm(false);
                // VAC plus a 50 reading on D2002 end the job; the fast pump valve stays open
                // afterward.
                _sim.Plc.SetReal("D2002", 50);
                Assert.True(WaitFor(() => State == "Idle"));
                Assert.True(Bit("W0.01"));
            }
            finally
            {
                Restore();
            }
        }

        [Fact]
        public void VentOpensTheVentValvesUntilAtm()
        {
            ToIdle();
            // Zero delay so the vent ends as soon as ATM reads on. Meanwhile the process (W0.00)
            // and fast vent (W0.03) valves stay open.
            Set("PMA.VentTimeDelay", 0);
            try
            {
                SetAtm(false);
                Assert.True(Op("vacuum"));
                Assert.True(WaitFor(() => State == "Vent" && Bit("W0.00") && Bit("W0.03")));
                SetAtm(true);
                Assert.True(WaitFor(() => State == "Idle"));
                Assert.True(WaitFor(ValvesClosed));
            }
            finally
            {
                Restore();
            }
        }

        [Fact]
        public void PurgeRunsItsCycleCountThenPumps()
        {
            ToIdle();
            PumpRunning();
            // Two cycles with zero stable times, so each step waits only on the pressures set
            // here.
            Set("PMA.Purge.PurgeCycleCount", 2);
            Set("PMA.Purge.PurgePumpStableTime", 0);
            Set("PMA.Purge.PurgeVentStableTime", 0);
            try
            {
                _sim.Plc.SetReal("D2002", 760000);
                _sim.Plc.SetReal("D2000", 0);
                Assert.True(Op("purge"));
                for (int cycle = 0; cycle < 2; cycle++)
                {
                    Assert.True(WaitFor(() => Bit("W0.01")));
                    _sim.Plc.SetReal("D2002", 50);
                    Assert.True(WaitFor(() => Bit("W0.04") && Bit("W0.00") && !Bit("W0.01")));
                    _sim.Plc.SetReal("D2002", 760000);
                    _sim.Plc.SetReal("D2000", 20000);
                    Assert.True(WaitFor(() => !Bit("W0.04")));
                    _sim.Plc.SetReal("D2000", 0);
                }
                // the last pump-down leaves the pump valve open; a third cycle would wait for the vent pressure
                Assert.True(WaitFor(() => Bit("W0.01")));
                _sim.Plc.SetReal("D2002", 50);
                Assert.True(WaitFor(() => State == "Idle"));
                Assert.True(Bit("W0.01") && !Bit("W0.04"));
            }
            finally
            {
                Restore();
            }
        }

        [Fact]
        public void LeakCheckPumpsHoldsAndPublishesTheRate()
        {
            ToIdle();
            // Starts with all valves closed, so the pumping step's W0.01 is the job's own.
            PumpRunning(false);
            Set("PMA.Pump.PumpValveDelay", 0);
            Set("PMA.Pump.LeakCheckPumpingTime", 0);
            // Two seconds of hold is the span the rate is measured over.
            Set("PMA.Pump.LeakCheckWaitTime", 2);
            try
            {
                SetAtm(false);
                _sim.Plc.SetReal("D2020", 100);
                _sim.Plc.SetReal("D2002", 50);
                Assert.True(Op("leakCheck"));
                Assert.True(WaitFor(() => State == "LeakCheck" && Bit("W0.01")));
                // W0.01 closing marks the start of the hold.
                Assert.True(WaitFor(() => !Bit("W0.01")));
                System.Threading.Thread.Sleep(1000);
                // The rise to 50.1 lands inside the two-second hold. The float rounding of 50.1
                // stays well inside the asserted range.
                _sim.Plc.SetReal("D2002", 50.1f);
                Assert.True(WaitFor(() => State == "Idle"));
                // 0.1 mTorr in 2 s = 3 mTorr/min, under PMA.Pump.LeakRate
                Assert.InRange((double)DATA.Poll("PMA.LeakRate"), 2.5, 3.5);
            }
            finally
            {
                Restore();
            }
        }

        [Fact]
        public void GasFlowSetsTheMfcsUntilAbort()
        {
            ToIdle();
            PumpRunning();
            // Flow feedback is set to the flows about to be requested before the job starts.
            _sim.Plc.SetReal("D2012", 10);
            _sim.Plc.SetReal("D2014", 20.5f);

            // 10 goes to the first MFC (W0.05, D1008) and 20.5 to the second (W0.06, D1010), with
            // the process valve W0.00 open.
            Assert.True(Op("gasflow", 10, 20.5));
            Assert.True(WaitFor(() => State == "GasFlow" && Bit("W0.00") && Bit("W0.05") && Bit("W0.06")
                && _sim.Plc.GetReal("D1008") == 10f && _sim.Plc.GetReal("D1010") == 20.5f));
            // Half a second later the job is still in GasFlow; it does not end by itself.
            System.Threading.Thread.Sleep(500);
            Assert.Equal("GasFlow", State);

            // flowing again with fewer values stops the MFCs left out
            Assert.True(Op("gasflow", 10));
            Assert.True(WaitFor(() => !Bit("W0.06") && _sim.Plc.GetReal("D1010") == 0f && Bit("W0.05") && _sim.Plc.GetReal("D1008") == 10f));

            Assert.True(Op("abort"));
            Assert.True(WaitFor(() => State == "Idle"));
            Assert.True(WaitFor(() => !Bit("W0.00") && !Bit("W0.05") && !Bit("W0.06") && _sim.Plc.GetReal("D1008") == 0f));
        }

        [Fact]
        public void RfPowerIsOnForItsTime()
        {
            ToIdle();
            PumpRunning();
            // RF interlock input on; without it the power-on would be refused.
            _sim.Plc.SetBit("W20.00", true);
            Assert.True(WaitFor(() => _pm.IsRFGInterlockOn));

            Assert.True(Op("rfpower", 100, 2, 50, 50));
            Assert.True(WaitFor(() => State == "RfPower" && _sim.Rf.IsOn && _sim.Rf.SetPoint == 100));
            Assert.True(WaitFor(() => State == "Idle" && !_sim.Rf.IsOn, 4000));
            Assert.False(Bit("W0.00"));
        }

        [Fact]
        public void HeatRampsToTheTargetWithinTolerance()
        {
            ToIdle();
            // 20 is far from 150, so the job stays in Heat. 147 is 3 below the target and counts
            // as reached.
            _sim.Plc.SetReal("D2006", 20);
            Assert.True(Op("heat", 150));
            Assert.True(WaitFor(() => State == "Heat" && _sim.Plc.GetReal("D1000") == 150f && Bit("W0.15")));
            _sim.Plc.SetReal("D2006", 147);
            Assert.True(WaitFor(() => State == "Idle"));
        }

        [Fact]
        public void TransferHandOffVentsAndSetsThePinsForTheWaferSize()
        {
            ToIdle();
            Set("PMA.VentTimeDelay", 0);
            WaferManager wafers = Singleton<WaferManager>.Instance;
            try
            {
                SetAtm(true);
                // Lift pin reported down, so Pick must raise it (W0.09) and wait for the up
                // feedback.
                _sim.Plc.SetBit("W20.08", false);
                _sim.Plc.SetBit("W20.09", true);
                Assert.True(Op("PrepareTransfer", "Pick"));
                Assert.True(WaitFor(() => State == "PrepareTransfer" && Bit("W0.09")));
                _sim.Plc.SetBit("W20.09", false);
                _sim.Plc.SetBit("W20.08", true);
                Assert.True(WaitFor(() => State == "Idle"));

                // Place: the size of the wafer on the robot picks the guide pin
                wafers.CreateWafer(ModuleName.EfemRobot, 0, WaferStatus.Normal);
                wafers.UpdateWaferSize(ModuleName.EfemRobot, 0, WaferSize.INCH3);
                Assert.True(Op("PrepareTransfer", "Place"));
                Assert.True(WaitFor(() => State == "PrepareTransfer" && Bit("W0.10") && Bit("W0.11") && Bit("W0.14")));
                // Feedback for all three pins set to match, which lets the job reach Idle.
                _sim.Plc.SetBit("W20.08", false);
                _sim.Plc.SetBit("W20.09", true);
                _sim.Plc.SetBit("W20.10", true);
                _sim.Plc.SetBit("W20.11", false);
                _sim.Plc.SetBit("W20.12", false);
                _sim.Plc.SetBit("W20.13", true);
                Assert.True(WaitFor(() => State == "Idle"));

                // Post-transfer is called directly on the PMA entity; FsmPrevState PostTransfer
                // shows it ran.
                Singleton<RouteManager>.Instance.PMA.InvokePostTransfer(ModuleName.EfemRobot, EnumTransferType.Place, 0);
                Assert.True(WaitFor(() => State == "Idle" && (string)DATA.Poll("PMA.FsmPrevState") == "PostTransfer"));
            }
            finally
            {
                // Removes the robot's wafer so later tests see an empty slot, then puts the SC
                // value back.
                wafers.DeleteWafer(ModuleName.EfemRobot, 0, 1);
                Restore();
            }
        }

        [Fact]
        public void LiftAndGuidePinsMove()
        {
            ToIdle();
            // Reported up first, so moving Down is a real change.
            _sim.Plc.SetBit("W20.08", true);
            _sim.Plc.SetBit("W20.09", false);
            Assert.True(WaitFor(() => _pm.LiftPinPosition == MovementPosition.Up));

            Assert.True(Op("liftPin", "Down"));
            Assert.True(WaitFor(() => State == "MoveLiftpin" && Bit("W0.10")));
            // Still in MoveLiftpin after 200 ms, since the job waits on the feedback, not on a
            // timer.
            System.Threading.Thread.Sleep(200);
            Assert.Equal("MoveLiftpin", State);
            _sim.Plc.SetBit("W20.08", false);
            _sim.Plc.SetBit("W20.09", true);
            Assert.True(WaitFor(() => State == "Idle"));

            // The guide pin is named as the enum text "_4Inch", with W0.13 on and W0.14 off for
            // Up.
            Assert.True(Op("guidePin", "_4Inch", "Up"));
            Assert.True(WaitFor(() => Bit("W0.13") && !Bit("W0.14") && State == "Idle"));

            // a pin that does not get there: abort frees the PM, and past the transfer timeout an alarm puts it in Error
            Assert.True(Op("liftPin", "Up"));
            Assert.True(WaitFor(() => State == "MoveLiftpin" && Bit("W0.09")));
            Assert.True(Op("abort"));
            Assert.True(WaitFor(() => State == "Idle"));
            // A one-second timeout raises the alarm, and the wait of 3000 allows for it.
            Set("PMA.PrepareTransferTimeout", 1);
            try
            {
                Assert.True(Op("liftPin", "Up"));
                Assert.True(WaitFor(() => State == "Error", 3000));
                Assert.Contains(EV.GetAlarmEvent(), e => e.Source == "PMA" && e.Description == "lift pin 未到 Up");
            }
            finally
            {
                Restore();
            }
            // Reset is done after Restore so the next move uses the usual timeout.
            Assert.True(Op("reset"));
            Assert.True(WaitFor(() => State == "Idle"));
        }

        // The rules the jobs rest on.

        [Fact]
        public void TimeoutFailsTheJobWithAnAlarmThatPutsThePmInErrorUntilReset()
        {
            ToIdle();
            _sim.DryPump.IsRunning = false;
            Assert.True(WaitFor(() => !_pm.IsPumpRunning));
            Set("PMA.DryPump.ChamberForelinePressureTimeout", 1);
            try
            {
                _sim.Plc.SetReal("D2004", 760000);
                Assert.True(Op("launchPump"));
                Assert.True(WaitFor(() => State == "LaunchTchPort"));
                Assert.True(WaitFor(() => State == "Error", 3000));
                Assert.Contains(EV.GetAlarmEvent(), e => e.Source == "PMA" && e.Description.StartsWith("LaunchPump: 检查Foreline 压力超时"));

                // While in Error a new job is refused until reset.
                Assert.False(Op("pump"));
                Assert.True(Op("reset"));
                Assert.True(WaitFor(() => State == "Idle"));
            }
            finally
            {
                Restore();
            }
        }

        [Theory]
        [InlineData("pump")]
        [InlineData("vacuum")]
        [InlineData("purge")]
        [InlineData("leakCheck")]
        public void AbortClosesTheValves(string job)
        {
            // Not at ATM, valve position 0 and a high gauge reading give each listed job a first
            // step that opens a valve and stays there. The 200 ms sleep lets it settle before
            // abort.
            ToIdle();
            PumpRunning();
            SetAtm(false);
            _sim.Plc.SetReal("D2020", 0);
            _sim.Plc.SetReal("D2002", 760000);
            Assert.True(Op(job));
            Assert.True(WaitFor(() => State != "Idle" && !ValvesClosed()));
            System.Threading.Thread.Sleep(200);

            Assert.True(Op("abort"));
            Assert.True(WaitFor(() => State == "Idle"));
            Assert.True(WaitFor(ValvesClosed));
        }
    }
}
