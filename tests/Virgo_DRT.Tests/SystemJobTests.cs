/*
 * Drives RouteManager's tool-wide jobs by OP name (homing, wafer records and settings, transfers,
 * returns and auto-mode jobs on LP1) against the EFEM and PMA simulators, and checks the resulting
 * states, EFEM frames, wafer records and database rows. The constructor starts a 20 ms timer that
 * copies PMA's pin valve bits to their sensor bits, sets the chamber inputs, waits for the EFEM
 * version reply, brings everything to Idle through ToIdle() and clears the wafer records.
 * Dispose() leaves auto mode, takes PMA offline and back to manual mode, stops the timer and
 * restores the five config items saved at construction. Auto jobs go through Cassette(),
 * AutoMode() and MapInAuto(), in that order, before a job is created.
 */
extern alias sim;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Aitex.Core.Common;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.OperationCenter;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using Aitex.Sorter.Common;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using sim::Simulator;
using Virgo_DRT.Modules;
using Xunit;
using static Virgo_DRT.Tests.ProgramFixture;

namespace Virgo_DRT.Tests
{
    // The tool-wide jobs of RouteManager ("System") through their OP names, with the EFEM and PMA stand-ins: PMA's
    // lift and guide pin sensors follow their valves, and the chamber stands at ATM with its lid closed. Each test
    // starts with the system, the EFEM and PMA idle and the wafer records empty, and leaves them so.
    [Collection("Program")]
    public class SystemJobTests : IDisposable
    {
        /// <summary>
        /// Every place a test can put a wafer; the constructor clears 25 slots of each, and the
        /// pause test snapshots all of them.
        /// </summary>
        private static readonly ModuleName[] Locations = { ModuleName.LoadPort1, ModuleName.LoadPort2, ModuleName.EfemRobot, ModuleName.Aligner1, ModuleName.Aligner2, ModuleName.PMA, ModuleName.PMB };
        private readonly ProgramFixture _fixture;
        private readonly FinsPlcSim _plc;
        private readonly Timer _pins;
        /// <summary>
        /// Frames logged by the EFEM simulator; a concurrent queue because the simulator adds to it
        /// while the test reads it.
        /// </summary>
        private readonly ConcurrentQueue<string> _frames = new ConcurrentQueue<string>();
        private readonly WaferManager _wafers = WaferManager.Instance;
        /// <summary>
        /// Saved as strings before any test changes them, and written back by Dispose().
        /// </summary>
        private readonly object _ventDelay = SC.GetStringValue("PMA.VentTimeDelay");
        private readonly object _atmMode = SC.GetStringValue("System.IsATMMode");
        private readonly object _atmDelay = SC.GetStringValue("System.ATMCyclePMDelayTime");
        private readonly object _cycleMode = SC.GetStringValue("System.IsCycleMode");
        private readonly object _cycleCount = SC.GetStringValue("System.CycleCount");

        public SystemJobTests(ProgramFixture fixture)
        {
            _fixture = fixture;
            // The log hook is replaced for each new instance, so frames from an earlier test never
            // reach this queue.
            _fixture.Sim.Efem.Log = _frames.Enqueue;
            _plc = fixture.Sim.PMA.Plc;
            // the cylinders: each pin's up/down sensors follow its up/down valves
            _pins = new Timer(_ =>
            {
                // Each 20 ms, output W0.09 to W0.14 is copied to input W20.08 to W20.13: for i =
                // 0, W0.09 goes to W20.08, and for i = 5, W0.14 goes to W20.13.
                for (int i = 0; i < 6; i++)
                    _plc.SetBit($"W20.{i + 8:00}", _plc.GetBit($"W0.{i + 9:00}"));
            }, null, 0, 20);
            // The lid and chamber inputs; this one on and W20.02 off is the atmosphere state that
            // the job chamber timer also writes.
            _plc.SetBit("W20.06", false);
            _plc.SetBit("W20.07", true);
            _plc.SetBit("W20.04", true);
            _plc.SetReal("D2004", 100);
            _plc.SetReal("D2006", 25);
            _plc.SetBit("W20.01", true);
            _plc.SetBit("W20.02", false);
            SC.SetItemValue("PMA.VentTimeDelay", 0);
            // The EFEM stays Unknown until the simulator's version reply; this waits up to 10 s.
            Assert.True(WaitFor(() => (string)DATA.Poll("EFEM.FsmState") != "Unknown", 10000), "no version reply");
            // the states right after the start are recorded before a job moves them on (StartTests reads them)
            Assert.True(WaitFor(() => (long)Scalar("SELECT count(*) FROM data_collection WHERE time >= $1 AND data ? 'PMA.FsmState'", fixture.StartTime) > 0));
            // Idle first, then the records are cleared, so no job still holds a wafer that is
            // being deleted.
            ToIdle();
            foreach (ModuleName module in Locations)
                _wafers.DeleteWafer(module, 0, 25);
        }

        public void Dispose()
        {
            // Leaves auto first, because the following PMA mode operations are not expected to act
            // while in auto.
            if (Status == "Auto")
                Op("System.Abort");
            Op("PMA.offline");
            Op("PMA.manualMode");
            // Stops the pin timer, so this test's timer does not write to the PLC during the next
            // test.
            _pins.Dispose();
            SC.SetItemValue("PMA.VentTimeDelay", _ventDelay);
            SC.SetItemValue("System.IsATMMode", _atmMode);
            SC.SetItemValue("System.ATMCyclePMDelayTime", _atmDelay);
            SC.SetItemValue("System.IsCycleMode", _cycleMode);
            SC.SetItemValue("System.CycleCount", _cycleCount);
        }

        private static string Status => (string)DATA.Poll("Rt.Status");

        private static string State(string module) => (string)DATA.Poll(module + ".FsmState");

        private static bool Op(string name, params object[] args) => OP.DoOperation(name, out _, 0, args);

        /// <summary>
        /// Waits up to 5 s for an exact frame the EFEM received; every frame since construction
        /// counts unless the test drained the queue.
        /// </summary>
        private bool Received(string frame) => WaitFor(() => _frames.Contains("EFEM <- " + frame));

        /// <summary>The system Idle (manual mode), the EFEM and PMA idle: out of auto, reset from error, homed from init.</summary>
        private static void ToIdle()
        {
            if (Status == "Auto")
                Op("System.Abort");
            // Gives an abort up to 60 s to settle in one of the three end states.
            WaitFor(() => Status == "Idle" || Status == "Init" || Status == "Error", 60000);
            if (Status == "Error")
                Op("System.Reset");
            else if (Status == "Init")
                Op("System.HomeAll");
            // All three must be Idle within 20 s; the message reports each of them on failure.
            Assert.True(WaitFor(() => Status == "Idle" && State("EFEM") == "Idle" && State("PMA") == "Idle", 20000), $"System {Status}, EFEM {State("EFEM")}, PMA {State("PMA")}");
        }

        /// <summary>Runs a System job that goes through state busy and ends in Idle.</summary>
        private static void RunToIdle(string busy, string operation, params object[] args)
        {
            Assert.True(Op(operation, args), operation);
            // The job must be seen in its busy state within 2 s, so a job that never starts fails
            // here and not at the Idle check.
            Assert.True(WaitFor(() => Status == busy, 2000), $"{operation}: {Status}");
            Assert.True(WaitFor(() => Status != busy, 60000), $"{operation}: {Status}");
            // Leaving the busy state must end in Idle; Error fails the test.
            Assert.Equal("Idle", Status);
        }

        [Fact]
        public void HomeAllHomesTheEfemAndThePmsAndAbortLeavesItInInit()
        {
            Assert.True(Op("System.HomeAll"));
            // The first homing is aborted while Homing, which leaves the system in Init; the EFEM
            // still gets back to Idle.
            Assert.True(WaitFor(() => Status == "Homing") && Op("System.Abort"));
            Assert.True(WaitFor(() => Status == "Init"));
            Assert.True(WaitFor(() => State("EFEM") == "Idle", 10000));

            // Drains the queue, so the frame checks below see only the second homing.
            while (_frames.TryDequeue(out _))
            {
            }
            RunToIdle("Homing", "System.HomeAll");
            Assert.True(Received("MOV:RESET/ALL;") && Received("MOV:ORGSH/ALL;"));
            // The previous state Home on PMA and PMB shows that both were homed.
            Assert.Equal("Home", DATA.Poll("PMA.FsmPrevState"));
            Assert.Equal("Home", DATA.Poll("PMB.FsmPrevState"));
            Assert.True(WaitFor(() => State("EFEM") == "Idle"));
        }

        [Fact]
        public void AFailedHomePutsTheSystemInErrorAndResetBringsItToIdle()
        {
            // The simulator fails the next request as set up here, so the homing ends in Error.
            _fixture.Sim.Efem.FailNext("NAK", "BUSY", "RESET");
            Assert.True(Op("System.HomeAll"));
            Assert.True(WaitFor(() => Status == "Error", 10000), Status);
            // In Error a transfer is refused.
            Assert.False(Op("System.MoveWafer", "LoadPort1", 0, "PMA", 0, false, 0, false, 0));

            Assert.True(Op("System.Reset"));
            Assert.True(WaitFor(() => Status == "Idle"));
            Assert.True(WaitFor(() => State("EFEM") == "Idle"));
            RunToIdle("Homing", "System.HomeAll");
        }

        [Fact]
        public void WaferRecordsAndSettingsChangeAndInvalidPlacesAreRefused()
        {
            Assert.True(Op("CreateWafer", "LoadPort1", 0));
            WaferInfo wafer = _wafers.GetWafer(ModuleName.LoadPort1, 0);
            Assert.True(wafer.Status == WaferStatus.Normal && wafer.OriginStation == (int)ModuleName.LoadPort1);
            // Creating a wafer in an occupied slot succeeds and keeps the same record.
            Assert.True(Op("CreateWafer", "LoadPort1", 0));
            Assert.Same(wafer, _wafers.GetWafer(ModuleName.LoadPort1, 0));
            // Slot 25 and PMC are refused.
            Assert.False(Op("CreateWafer", "LoadPort1", 25));
            Assert.False(Op("CreateWafer", "PMC", 0));

            Assert.True(Op("CreateWafer", "EfemRobot", 0));
            // The size is accepted as a number or a string; 5 returns true but leaves the size at
            // INCH4.
            Assert.True(Op("System.SetWaferSize", "EfemRobot", 3));
            Assert.Equal(WaferSize.INCH3, _wafers.GetWafer(ModuleName.EfemRobot, 0).Size);
            Assert.True(Op("System.SetWaferSize", "EfemRobot", "4"));
            Assert.Equal(WaferSize.INCH4, _wafers.GetWafer(ModuleName.EfemRobot, 0).Size);
            Assert.True(Op("System.SetWaferSize", "EfemRobot", 5));
            Assert.Equal(WaferSize.INCH4, _wafers.GetWafer(ModuleName.EfemRobot, 0).Size);

            Assert.True(Op("DeleteWafer", "LoadPort1", 0));
            Assert.True(_wafers.CheckNoWafer(ModuleName.LoadPort1, 0));
            // An empty slot is refused both for deleting and for returning; LoadPort1 slot 0 was
            // emptied above.
            Assert.False(Op("DeleteWafer", "Aligner1", 1));
            Assert.False(Op("ReturnWafer", "Aligner1", 0));
            Assert.False(Op("ReturnWafer", "LoadPort1", 0));
            Assert.True(Op("DeleteWafer", "EfemRobot", 0));

            // SetItemValue through OP changes the config item at once; Dispose() restores it.
            Assert.True(Op("SetItemValue", "PMA.VentTimeDelay", 2));
            Assert.Equal(2, SC.GetValue<int>("PMA.VentTimeDelay"));
        }

        [Fact]
        public void MoveWaferToPmaThroughTheRobotAndTheHandOffAndBack()
        {
            WaferInfo wafer = _wafers.CreateWafer(ModuleName.LoadPort1, 0, WaferStatus.Normal);

            // A wafer goes from LoadPort1 to PMA and back; the frames show the pick at the load
            // port and the robot's extends at PMA.
            RunToIdle("Transfer", "System.MoveWafer", "LoadPort1", 0, "PMA", 0, false, 0, false, 0);
            Assert.Same(wafer, _wafers.GetWafer(ModuleName.PMA, 0));
            Assert.True(Received("MOV:PICK/P101/ARM1/WS0;") && Received("MOV:EXTEND/PMA/PB/ARM3;") && Received("MOV:EXTEND/PMA/P4/ARM3;"));
            // PMA passes through PostTransfer after the hand-off.
            Assert.Equal("PostTransfer", DATA.Poll("PMA.FsmPrevState"));

            RunToIdle("Transfer", "System.MoveWafer", "PMA", 0, "LoadPort1", 0, false, 0, false, 0);
            Assert.Same(wafer, _wafers.GetWafer(ModuleName.LoadPort1, 0));
            Assert.True(Received("MOV:EXTEND/PMA/GB/ARM3;") && Received("MOV:PLACE/P101/ARM1/WS0;"));
            Assert.True(_wafers.CheckNoWafer(ModuleName.PMA, 0) && _wafers.CheckNoWafer(ModuleName.EfemRobot, 0));
        }

        [Fact]
        public void ReturnWaferAndReturnAllWaferPutEveryWaferBackInItsOriginSlot()
        {
            ModuleName[] places = { ModuleName.PMA, ModuleName.EfemRobot, ModuleName.Aligner1, ModuleName.Aligner2 };
            WaferInfo[] wafers = new WaferInfo[places.Length];
            // The wafers come from LP1 slots 2 to 5, so each one's origin is LoadPort1 slot i + 2.
            for (int i = 0; i < places.Length; i++)
                wafers[i] = _wafers.CreateWafer(ModuleName.LoadPort1, i + 2, WaferStatus.Normal);

            // WaferMoved moves only the record, so the return job has to carry the wafer back.
            _wafers.WaferMoved(ModuleName.LoadPort1, 2, ModuleName.PMA, 0);
            // A single ReturnWafer runs as Transfer, while ReturnAllWafer below runs as
            // ReturnWafer.
            RunToIdle("Transfer", "ReturnWafer", "PMA", 0);
            Assert.Same(wafers[0], _wafers.GetWafer(ModuleName.LoadPort1, 2));

            for (int i = 0; i < places.Length; i++)
                _wafers.WaferMoved(ModuleName.LoadPort1, i + 2, places[i], 0);
            RunToIdle("ReturnWafer", "System.ReturnAllWafer");
            for (int i = 0; i < places.Length; i++)
            {
                Assert.Same(wafers[i], _wafers.GetWafer(ModuleName.LoadPort1, i + 2));
                Assert.True(_wafers.CheckNoWafer(places[i], 0));
            }
        }

        private static string JobStatus => (string)DATA.Poll("LP1.LocalJobStatus");

        /// <summary>A job of LP1 as the typed command gives it: no id (CJ_Local_LP1), the sequence Sample in the slots.</summary>
        private static Dictionary<string, object> Job(params int[] slots)
        {
            // One entry for each of the 25 slots; an empty string skips the slot.
            string[] sequence = Enumerable.Repeat("", 25).ToArray();
            foreach (int slot in slots)
                sequence[slot] = "Sample";
            // An empty JobId makes the program name the job CJ_Local_LP1; AutoStart false means
            // StartJob is needed.
            return new Dictionary<string, object> { ["JobId"] = "", ["Module"] = "LP1", ["SlotSequence"] = sequence, ["AutoStart"] = false };
        }

        /// <summary>A cassette of 300 mm wafers on LP1 (a new one: not mapped), the stand-in's map for its next scan.</summary>
        private void Cassette(string map)
        {
            // Removing and then placing the cassette makes the state pass through NoCassette to
            // Placed, so the cassette counts as new and unmapped.
            _fixture.Sim.Efem.SetCassette(1, false);
            Assert.True(WaitFor(() => DATA.Poll("LP1.CassetteState") is LoadportCassetteState.NoCassette));
            _fixture.Sim.Efem.SetCassette(1, true, "WS300");
            Assert.True(WaitFor(() => DATA.Poll("LP1.CassetteState") is LoadportCassetteState.Placed));
            // The map applies to the simulator's next scan; the tests pass one '1' per slot from
            // 0, matching the count given to MapInAuto.
            _fixture.Sim.Efem.SetMap(1, map);
        }

        private static void AutoMode()
        {
            // PMA must be online before auto mode is accepted; the rules test shows Status staying
            // Idle otherwise.
            Assert.True(Op("PMA.online"));
            Assert.True(WaitFor(() => (bool)DATA.Poll("PMA.IsOnline")));
            Assert.True(Op("System.SetAutoMode"));
            Assert.True(WaitFor(() => Status == "Auto"));
        }

        /// <summary>In auto mode LP1.Map waits in the robot scheduler's queue, which runs it when the EFEM is free.</summary>
        private void MapInAuto(int wafers)
        {
            // Clears LP1's records, so the wafers seen afterwards come from this map.
            _wafers.DeleteWafer(ModuleName.LoadPort1, 0, 25);
            Assert.True(Op("LP1.Map"));
            // Waits up to 10 s until slots 0 to wafers - 1 all hold wafers.
            Assert.True(WaitFor(() => Enumerable.Range(0, wafers).All(i => _wafers.CheckHasWafer(ModuleName.LoadPort1, i)), 10000));
            Assert.True(Received("MOV:SENSE/P1;"));
        }

        /// <summary>
        /// Runs a job of LP1's slots (a cassette mapped as map) through PMA's recipe in auto mode until the job is
        /// removed, the chamber following its valves, and checks that PMA ran the recipe runs times, that each wafer
        /// is back in its slot and done, and that manual mode comes back; returns when the job began.
        /// </summary>
        private DateTime RunAutoJobThroughPma(string map, int runs, params int[] slots)
        {
            // the chamber: vacuum while a pump valve is open, atmosphere while the vent valve is open
            using Timer chamber = new Timer(_ =>
            {
                // Vent open sets atmosphere and the high pressure; a pump valve open sets vacuum
                // and 50; with no valve open the inputs stay as they are.
                bool vent = _plc.GetBit("W0.03");
                if (!vent && !_plc.GetBit("W0.01") && !_plc.GetBit("W0.02"))
                    return;
                _plc.SetBit("W20.01", vent);
                _plc.SetBit("W20.02", !vent);
                _plc.SetReal("D2002", vent ? 760000 : 50);
            }, null, 0, 20);
            _plc.SetBit("W20.00", true);
            _plc.SetReal("D2020", 100);
            // The pump has to run for the recipe's pre-process.
            _fixture.Sim.PMA.DryPump.IsRunning = true;
            string pumpDelay = SC.GetStringValue("PMA.Pump.PumpValveDelay");
            SC.SetItemValue("PMA.Pump.PumpValveDelay", 0);
            // Taken before the job, so only process_data rows that begin after it are counted.
            DateTime start = DateTime.UtcNow;
            try
            {
                Cassette(map);
                AutoMode();
                MapInAuto(slots.Length);
                WaferInfo[] wafers = slots.Select(slot => _wafers.GetWafer(ModuleName.LoadPort1, slot)).ToArray();

                Assert.True(Op("System.CreateJob", Job(slots)));
                Assert.True(WaitFor(() => (string)DATA.Poll("LP1.LocalJobName") == "CJ_Local_LP1" && JobStatus == "SELECTED"));
                Assert.True(Op("System.StartJob", "CJ_Local_LP1"));
                Assert.True(WaitFor(() => JobStatus == "WAITRUN"));
                // Manual mode is asked for while the job runs; the status stays Auto, as the next
                // asserts show.
                Assert.True(Op("System.SetManualMode"));
                Assert.True(WaitFor(() => State("PMA") == "Process", 20000));
                Assert.Equal("Auto", Status);

                // The job is gone when LP1's job status becomes empty; the message reports the job
                // and PMA state on timeout.
                Assert.True(WaitFor(() => JobStatus == "", 60000), $"job {JobStatus}, PMA {State("PMA")}");
                for (int i = 0; i < slots.Length; i++)
                {
                    Assert.Same(wafers[i], _wafers.GetWafer(ModuleName.LoadPort1, slots[i]));
                    Assert.Equal(EnumWaferProcessStatus.Done, wafers[i].ProcessState);
                }
                // The count of finished runs equals runs; process_begin_time must be after start.
                Assert.Equal((long)runs, Scalar("SELECT count(*) FROM process_data WHERE recipe_name = 'Sample' AND process_in = 'PMA' AND process_begin_time > $1 AND process_end_time IS NOT NULL", start));
                // With no job left, manual mode now brings the system to Idle.
                Assert.True(Op("System.SetManualMode"));
                Assert.True(WaitFor(() => Status == "Idle"));
                return start;
            }
            finally
            {
                SC.SetItemValue("PMA.Pump.PumpValveDelay", pumpDelay);
            }
        }

        [Fact]
        public void AutoJobRunsTheWafersThroughPmasRecipeAndBackToTheirSlots()
        {
            // Map "11" gives slots 0 and 1, so two recipe runs and two finished process jobs named
            // from CJ_Local_LP1.
            DateTime start = RunAutoJobThroughPma("11", 2, 0, 1);
            Assert.Equal(2L, Scalar("SELECT count(*) FROM pj_data WHERE pj_name LIKE 'CJ_Local_LP1_%' AND start_time > $1 AND end_time IS NOT NULL", start));
        }

        [Fact]
        public void CycleModeRunsTheJobAgainUntilTheCycleCountThenRemovesIt()
        {
            SC.SetItemValue("System.IsCycleMode", true);
            SC.SetItemValue("System.CycleCount", 2);
            // One wafer with a cycle count of 2 gives two recipe runs, and the job is removed
            // after the second.
            RunAutoJobThroughPma("1", 2, 0);
            Assert.Equal(2, DATA.Poll("Scheduler.CycledCount"));
        }

        [Fact]
        public void AutoJobControlPauseResumeStopAndAbort()
        {
            // ATM mode with a 1 s PM delay; Dispose() restores both items.
            SC.SetItemValue("System.IsATMMode", true);
            SC.SetItemValue("System.ATMCyclePMDelayTime", 1);
            Cassette("1111");
            AutoMode();
            MapInAuto(4);
            WaferInfo[] wafers = { _wafers.GetWafer(ModuleName.LoadPort1, 0), _wafers.GetWafer(ModuleName.LoadPort1, 1) };

            Assert.True(Op("System.CreateJob", Job(0, 1)));
            Assert.True(WaitFor(() => JobStatus == "SELECTED"));
            // Pausing right after the start; the asserts check that no wafer moves while paused.
            Assert.True(Op("System.StartJob", "CJ_Local_LP1") && Op("System.PauseJob", "CJ_Local_LP1"));
            Assert.True(WaitFor(() => JobStatus == "PAUSE"));
            Assert.True(WaitFor(() => State("EFEM") == "Idle"));
            // Records the inner ids at each location, then checks them again 500 ms later.
            string[] frozen = Locations.Select(m => string.Join(",", _wafers.GetWafers(m).Select(w => w.InnerId))).ToArray();
            Thread.Sleep(500);
            Assert.Equal(frozen, Locations.Select(m => string.Join(",", _wafers.GetWafers(m).Select(w => w.InnerId))).ToArray());

            Assert.True(Op("System.ResumeJob", "CJ_Local_LP1"));
            Assert.True(WaitFor(() => JobStatus == "WAITRUN"));
            // Once a wafer reaches PMA the job is stopped, and both wafers must end back in slots
            // 0 and 1.
            Assert.True(WaitFor(() => _wafers.CheckHasWafer(ModuleName.PMA, 0), 20000));
            Assert.True(Op("System.StopJob", "CJ_Local_LP1"));
            Assert.True(WaitFor(() => JobStatus == "", 30000), JobStatus);
            Assert.Same(wafers[0], _wafers.GetWafer(ModuleName.LoadPort1, 0));
            Assert.Same(wafers[1], _wafers.GetWafer(ModuleName.LoadPort1, 1));

            // processed wafers are not taken again: the next job runs slots 3 and 4
            WaferInfo wafer = _wafers.GetWafer(ModuleName.LoadPort1, 2);
            Assert.True(Op("System.CreateJob", Job(2, 3)));
            Assert.True(WaitFor(() => JobStatus == "SELECTED") && Op("System.StartJob", "CJ_Local_LP1"));
            // Waits until slot 2's wafer has left the load port before aborting.
            Assert.True(WaitFor(() => _wafers.CheckNoWafer(ModuleName.LoadPort1, 2), 10000));
            Assert.True(Op("System.AbortJob", "CJ_Local_LP1"));
            Assert.True(WaitFor(() => JobStatus == ""));
            // The abort clears the wafer's process job.
            Assert.Null(wafer.ProcessJob);
            Assert.True(WaitFor(() => State("EFEM") == "Idle" && State("PMA") == "Idle", 10000));
            Assert.True(Op("System.SetManualMode"));
            Assert.True(WaitFor(() => Status == "Idle"));
            // ReturnAllWafer puts the aborted wafer back in slot 2.
            RunToIdle("ReturnWafer", "System.ReturnAllWafer");
            Assert.Same(wafer, _wafers.GetWafer(ModuleName.LoadPort1, 2));
        }

        // The rules the jobs rest on.

        [Fact]
        public void AutoModeNeedsAnOnlinePmAndAJobACassetteThatIsPlacedAndMapped()
        {
            // SetAutoMode is accepted while PMA is offline, but the status stays Idle.
            Assert.True(Op("PMA.offline"));
            Assert.True(Op("System.SetAutoMode"));
            Thread.Sleep(200);
            Assert.Equal("Idle", Status);

            // Without a cassette, and then with a placed but unmapped one, CreateJob returns true
            // but creates no job.
            _fixture.Sim.Efem.SetCassette(1, false);
            Assert.True(WaitFor(() => DATA.Poll("LP1.CassetteState") is LoadportCassetteState.NoCassette));
            AutoMode();
            _wafers.CreateWafer(ModuleName.LoadPort1, 0, WaferStatus.Normal);
            Assert.True(Op("System.CreateJob", Job(0)));
            Cassette("1");
            _wafers.CreateWafer(ModuleName.LoadPort1, 0, WaferStatus.Normal);
            Assert.True(Op("System.CreateJob", Job(0)));
            Thread.Sleep(200);
            Assert.Equal("", DATA.Poll("LP1.LocalJobName"));

            // Once the cassette is mapped, the same request creates the job.
            MapInAuto(1);
            Assert.True(Op("System.CreateJob", Job(0)));
            Assert.True(WaitFor(() => (string)DATA.Poll("LP1.LocalJobName") == "CJ_Local_LP1"));
            Assert.True(Op("System.StartJob", "CJ_Local_LP1") && Op("System.PauseJob", "CJ_Local_LP1"));
            Assert.True(WaitFor(() => JobStatus == "PAUSE"));
            // A paused job keeps the system in Auto.
            Assert.True(Op("System.SetManualMode"));
            Thread.Sleep(200);
            Assert.Equal("Auto", Status);

            Assert.True(Op("System.AbortJob", "CJ_Local_LP1"));
            Assert.True(WaitFor(() => JobStatus == ""));
            Assert.True(WaitFor(() => State("EFEM") == "Idle"));
            Assert.True(Op("System.SetManualMode"));
            Assert.True(WaitFor(() => Status == "Idle"));
            // Returns the wafer only if the abort left slot 0 empty.
            if (_wafers.CheckNoWafer(ModuleName.LoadPort1, 0))
                RunToIdle("ReturnWafer", "System.ReturnAllWafer");
        }
    }
}
