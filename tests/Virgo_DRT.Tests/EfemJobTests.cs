/*
 * Drives EFEM jobs end to end. Each test issues an operation through OP.DoOperation or posts a
 * message to the EfemEntity held by RouteManager. It then checks four things: the frames EfemSim
 * logged as received, the wafer records in WaferManager, values read through DATA.Poll, and alarm
 * events. Run pairs each operation with the message the EFEM must acknowledge, and only returns
 * once the EFEM is idle again. The "Program" collection shares one ProgramFixture, so the tests
 * run one after another against the same program and simulator, and the constructor resets that
 * shared state first.
 */
extern alias sim;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Aitex.Core.Common;
using Aitex.Core.Common.DeviceData;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.OperationCenter;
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
    // The EFEM jobs through EfemEntity as RouteManager creates it, against the EFEM stand-in: the operations as the
    // typed command gives them, RouteManager's LED messages, the controller's replies and events. Each test starts
    // with the EFEM idle and the wafer records it uses emptied, and leaves the EFEM idle.
    [Collection("Program")]
    public class EfemJobTests
    {
        private readonly ProgramFixture _fixture;
        private readonly EfemSim _sim;
        /// <summary>
        /// Read from the RouteManager singleton, so every test works on the entity the running
        /// program uses rather than a private copy.
        /// </summary>
        private readonly EfemEntity _efem = Singleton<RouteManager>.Instance.EFEM;
        /// <summary>
        /// xUnit builds a new instance for each test, and the constructor points the simulator's
        /// Log at this queue, so it holds only frames logged from this test onward.
        /// </summary>
        private readonly ConcurrentQueue<string> _frames = new ConcurrentQueue<string>();

        public EfemJobTests(ProgramFixture fixture)
        {
            _fixture = fixture;
            _sim = fixture.Sim.Efem;
            // Log is replaced rather than added to, which is what keeps frames from earlier tests
            // out of Received and the frame filter further down.
            _sim.Log = _frames.Enqueue;
            // The wait allows up to 10 s for the EFEM state machine to leave Unknown; the failure
            // text ties that to the controller's version reply.
            Assert.True(WaitFor(() => (string)DATA.Poll("EFEM.FsmState") != "Unknown", 10000), "no version reply");
            // Three cases: still initialising, so HomeAll brings it to idle; already idle, so
            // nothing is done; anything else goes through Recover.
            if (_efem.IsInit)
                Run(EfemEntity.MSG.HomeAll, "Efem.HomeAll");
            else if (!_efem.IsIdle)
                Recover();
            // Clears the wafer records of the four modules the tests create or check wafers in, so
            // CreateWafer and CheckNoWafer start from empty slots.
            foreach (ModuleName module in new[] { ModuleName.LoadPort1, ModuleName.EfemRobot, ModuleName.Aligner1, ModuleName.PMA })
                WaferManager.Instance.DeleteWafer(module, 0, 25);
        }

        // Runs the operation as the typed command does; the EFEM takes its message and is idle again when the job is done.
        private void Run(EfemEntity.MSG msg, string operation, params object[] args)
        {
            // The reason DoOperation gives for refusing becomes the assertion's failure message.
            Assert.True(OP.DoOperation(operation, out string reason, 0, args), reason);
            // IsIdle alone could already be true before the EFEM took the message, so CheckAcked
            // for that message number is required too; on timeout the message shows the FSM state.
            Assert.True(WaitFor(() => _efem.CheckAcked((int)msg) && _efem.IsIdle, 10000), $"{operation}: EFEM {DATA.Poll("EFEM.FsmState")}");
        }

        // The stand-in received this frame from the RT (a command, or the RT's ACK of an INF).
        private bool Received(string frame) => WaitFor(() => _frames.Contains("EFEM <- " + frame));

        /// <summary>
        /// Used by the constructor when the EFEM is neither initialising nor idle, and after a
        /// controller error to bring it back to idle.
        /// </summary>
        private void Recover()
        {
            Run(EfemEntity.MSG.Recover, "Efem.RecoverError");
            // the clear-error command's INF is acknowledged, so its completion cannot end the next job
            Assert.True(Received("ACK:CLSERR/CLEAR;"));
        }

        [Fact]
        public void HomeAllRobotAndAlignerHomeAbortAndOnline()
        {
            // Received only checks that each frame was logged at some point, not the order RESET
            // and ORGSH were sent in.
            Run(EfemEntity.MSG.HomeAll, "Efem.HomeAll");
            Assert.True(Received("MOV:RESET/ALL;") && Received("MOV:ORGSH/ALL;"));

            // The robot and aligner home operations map to their own messages, and each is shown
            // sending the RESET only for its own unit.
            Run(EfemEntity.MSG.HomeRB, "RB1.HomeAll");
            Assert.True(Received("MOV:RESET/ROB;"));
            Run(EfemEntity.MSG.HomeAL, "AL1.HomeAll");
            Assert.True(Received("MOV:RESET/ALIGN;"));

            // Abort completes on the controller's ACK of ABORT and leaves the EFEM idle, with no
            // move left running.
            Run(EfemEntity.MSG.Abort, "RB1.Abort");
            Assert.True(Received("ACK:ABORT;"));
            Assert.True(_efem.IsIdle);

            Run(EfemEntity.MSG.Online, "Efem.Online");
            Assert.True(_efem.IsOnline);
        }

        [Fact]
        public void MapCreatesTheWafersTheCassetteHolds()
        {
            // The cassette is removed and then placed, waiting for each state, so Placed is a
            // fresh report carrying the WS200 size rather than a state left over from before.
            _sim.SetCassette(1, false);
            Assert.True(WaitFor(() => DATA.Poll("LP1.CassetteState") is LoadportCassetteState.NoCassette));
            _sim.SetCassette(1, true, "WS200");
            Assert.True(WaitFor(() => DATA.Poll("LP1.CassetteState") is LoadportCassetteState.Placed));
            Assert.Equal("WS200", DATA.Poll("LP1.WaferSize"));
            // The map string gives one character per slot: "1100" should give wafers in slots 0
            // and 1 and none in slot 2, as the checks below confirm.
            _sim.SetMap(1, "1100");

            Run(EfemEntity.MSG.Map, "LP1.Map");

            Assert.True(Received("MOV:SENSE/P1;"));
            Assert.True(WaferManager.Instance.CheckWafer(ModuleName.LoadPort1, 0, WaferStatus.Normal));
            Assert.True(WaferManager.Instance.CheckWafer(ModuleName.LoadPort1, 1, WaferStatus.Normal));
            Assert.True(WaferManager.Instance.CheckNoWafer(ModuleName.LoadPort1, 2));
            // Mapped wafers take the size the load port reported, WS200, not the WS300 used in the
            // transfer tests.
            Assert.Equal(WaferSize.WS200, WaferManager.Instance.GetWafer(ModuleName.LoadPort1, 1).Size);
            // Run waits only on the EFEM, so the load port's own return to Idle is checked
            // separately.
            Assert.True(WaitFor(() => (string)DATA.Poll("LP1.FsmState") == "Idle"));
        }

        [Fact]
        public void PickFromLoadPortPlaceOnAlignerAlignAndLift()
        {
            // The returned record is kept so Assert.Same can show that this one object moves from
            // load port to robot to aligner.
            WaferInfo wafer = WaferManager.Instance.CreateWafer(ModuleName.LoadPort1, 0, WaferStatus.Normal);

            // The arguments are module name, slot and wafer size; slot 0 of LoadPort1 goes out as
            // P101 on ARM1.
            Run(EfemEntity.MSG.Pick, "RB1.Pick", "LoadPort1", 0, "WS300");
            Assert.True(Received("MOV:PICK/P101/ARM1/WS300;"));
            Assert.Same(wafer, WaferManager.Instance.GetWafer(ModuleName.EfemRobot, 0));
            Assert.True(WaferManager.Instance.CheckNoWafer(ModuleName.LoadPort1, 0));

            Run(EfemEntity.MSG.Place, "RB1.Place", "Aligner1", 0, "WS300");
            Assert.True(Received("MOV:PLACE/ALIGN/ARM1/WS300;"));
            Assert.Same(wafer, WaferManager.Instance.GetWafer(ModuleName.Aligner1, 0));
            Assert.True(WaferManager.Instance.CheckNoWafer(ModuleName.EfemRobot, 0));

            // Align sends the wafer size with ALIGNING, while Lift takes no argument and sends
            // TURN.
            Run(EfemEntity.MSG.Align, "AL1.Align", "WS300");
            Assert.True(Received("MOV:ALIGNING/ALIGN/WS300;"));
            Run(EfemEntity.MSG.Lift, "AL1.Lift");
            Assert.True(Received("MOV:TURN/ALIGN;"));
        }

        [Fact]
        public void PlaceIntoAndPickFromPmaThroughItsLiftPins()
        {
            // PMA must be in Idle before it takes lift pin moves.
            PmaIdle();
            FinsPlcSim plc = _fixture.Sim.PMA.Plc;
            // the lift pin cylinder: its up/down sensors follow its up/down valves
            using Timer pins = new Timer(_ =>
            {
                // Every 20 ms, valve bit W0.09 is copied to sensor W20.08 and W0.10 to W20.09;
                // without this the sensors would never follow the valves. The using disposes the
                // timer when the method ends.
                plc.SetBit("W20.08", plc.GetBit("W0.09"));
                plc.SetBit("W20.09", plc.GetBit("W0.10"));
            }, null, 0, 20);
            // The wafer starts on the robot, so the place into PMA has something to move.
            WaferInfo wafer = WaferManager.Instance.CreateWafer(ModuleName.EfemRobot, 0, WaferStatus.Normal);

            Run(EfemEntity.MSG.Place, "RB1.Place", "PMA", 0, "WS300");
            // A place into PMA is two extend steps on ARM3, PB then P4.
            Assert.True(Received("MOV:EXTEND/PMA/PB/ARM3;") && Received("MOV:EXTEND/PMA/P4/ARM3;"));
            Assert.Same(wafer, WaferManager.Instance.GetWafer(ModuleName.PMA, 0));
            Assert.True(WaferManager.Instance.CheckNoWafer(ModuleName.EfemRobot, 0));
            // W0.10 is still set after the place, so the pins are left in the position that valve
            // drives.
            Assert.True(plc.GetBit("W0.10"));

            // The pick mirrors the place, with GB then G4 on ARM3.
            Run(EfemEntity.MSG.Pick, "RB1.Pick", "PMA", 0, "WS300");
            Assert.True(Received("MOV:EXTEND/PMA/GB/ARM3;") && Received("MOV:EXTEND/PMA/G4/ARM3;"));
            Assert.Same(wafer, WaferManager.Instance.GetWafer(ModuleName.EfemRobot, 0));
            Assert.True(WaferManager.Instance.CheckNoWafer(ModuleName.PMA, 0));
            // PMA has to be idle again once the pin moves end.
            Assert.True(WaitFor(() => Singleton<RouteManager>.Instance.PMA.IsIdle));
        }

        // PMA takes lift pin moves in Idle. From another state it gets there through its own paths: an alarm (the
        // generator's error code) puts it in Error, and its reset operation brings it to Idle.
        private void PmaIdle()
        {
            var pma = Singleton<RouteManager>.Instance.PMA;
            if (pma.IsIdle)
                return;
            if (!pma.IsError)
            {
                // Error code 5 is held only until PMA reaches Error, then cleared, so the
                // generator no longer reports it when the reset runs.
                _fixture.Sim.PMA.Rf.ErrorCode = 5;
                Assert.True(WaitFor(() => pma.IsError, 10000));
                _fixture.Sim.PMA.Rf.ErrorCode = 0;
            }
            Assert.True(OP.DoOperation("PMA.reset", out string reason, 0), reason);
            Assert.True(WaitFor(() => pma.IsIdle));
        }

        [Theory]
        [InlineData("NAK", "BUSY", "Busy (Transfer system is in use), [], [BUSY]")]
        [InlineData("CAN", "NONWAF", "NO wafer on the position, [RESET/ROB], [NONWAF]")]
        [InlineData("ABS", "ERROR", "SYSTEM_FF10, 0000, [], [ERROR]")]
        public void ControllerErrorRaisesItsAlarmAndRecoverClearsIt(string head, string factor, string alarm)
        {
            // Each row makes the next RESET fail with its head and factor; the expected alarm text
            // includes the factor and, for CAN, the failed RESET/ROB command.
            _sim.FailNext(head, factor, "RESET");
            // Run is not used because this job ends in Error, not idle; only acceptance of the
            // operation is checked.
            Assert.True(OP.DoOperation("RB1.HomeAll", out _, 0));

            Assert.True(WaitFor(() => _efem.IsError));
            // The alarm is raised under EfemRobot, the module of the RB1 operation that failed.
            Assert.Contains(EV.GetAlarmEvent(), e => e.Source == "EfemRobot" && e.Description == alarm);

            // After Recover, homing the robot again shows the EFEM accepts jobs normally.
            Recover();
            Run(EfemEntity.MSG.HomeRB, "RB1.HomeAll");
        }

        // Posts LED messages (lamp, state, lamp, state...) as RouteManager does; the EFEM sets them and is idle again.
        private void Lamps(params object[] lampsAndStates)
        {
            // Arguments are taken in pairs of lamp and state, so their count must be even.
            for (int i = 0; i < lampsAndStates.Length; i += 2)
                _efem.PostMsg(EfemEntity.MSG.LED, lampsAndStates[i], lampsAndStates[i + 1]);
            // A single wait after all the posts: the EFEM must have acknowledged an LED message
            // and be idle again.
            Assert.True(WaitFor(() => _efem.CheckAcked((int)EfemEntity.MSG.LED) && _efem.IsIdle), $"EFEM {DATA.Poll("EFEM.FsmState")}");
        }

        [Fact]
        public void LedMessagesReachTheTowerAndEventsShowDoorAndTower()
        {
            // RouteManager's Idle, Auto and Error lamps
            Lamps(LightType.YELLOW, LightStatus.ON, LightType.GREEN, LightStatus.OFF);
            // After the first pair of lamps, yellow reads ON at the simulator.
            Assert.Equal("ON", _sim.GetLamp("YELLOW"));
            // The second call sets three lamps in one go; each is then read back separately.
            Lamps(LightType.GREEN, LightStatus.ON, LightType.YELLOW, LightStatus.OFF, LightType.RED, LightStatus.BLINK);
            Assert.Equal("BLINK", _sim.GetLamp("RED"));
            Assert.Equal("ON", _sim.GetLamp("GREEN"));
            Assert.Equal("OFF", _sim.GetLamp("YELLOW"));
            // The signal tower data published through DATA follows the lamps: green on, yellow
            // off.
            Assert.True(WaitFor(() => DATA.Poll("System.SignalTower") is AITSignalTowerData t && t.IsGreenLightOn && !t.IsYellowLightOn));

            Run(EfemEntity.MSG.AllLightsOFF, "Efem.AllLightsOFF");
            // All six outputs, buzzer included, read OFF after one AllLightsOFF.
            Assert.True(new[] { "RED", "GREEN", "YELLOW", "BLUE", "WHITE", "BUZZER1" }.All(l => _sim.GetLamp(l) == "OFF"));

            // The door state reaches the RT only when the simulator sends its system status, so
            // each change is followed by SendSystemStatus.
            _sim.FrontDoorClosed = false;
            _sim.SendSystemStatus();
            // An open front door shows as LidState.Unloaded.
            Assert.True(WaitFor(() => DATA.Poll("EFEM.CassetteDoor") is LidState.Unloaded));
            _sim.FrontDoorClosed = true;
            _sim.SendSystemStatus();
            Assert.True(WaitFor(() => DATA.Poll("EFEM.CassetteDoor") is LidState.Closed));
            // Green stays off after the door closes, since AllLightsOFF turned it off and the
            // tower data follows the lamps.
            Assert.True(WaitFor(() => DATA.Poll("System.SignalTower") is AITSignalTowerData t && !t.IsGreenLightOn));
        }

        [Fact]
        public void InfIsAcknowledgedAndCompletesOnlyAnActionOfItsCommand()
        {
            // two commands queued: the second is sent once the first's INF came and was acknowledged
            Lamps(LightType.BLUE, LightStatus.ON, LightType.BLUE, LightStatus.OFF);
            // Only frames the RT sent that mention BLUE are kept, with the 8-character "EFEM <- "
            // prefix cut off. The order SET, ACK, SET, ACK shows the second command waiting for
            // the first one's INF.
            Assert.Equal(new[] { "SET:LIGHT/STOWER/BLUE/ON;", "ACK:LIGHT/STOWER/BLUE/ON;", "SET:LIGHT/STOWER/BLUE/OFF;", "ACK:LIGHT/STOWER/BLUE/OFF;" },
                _frames.Where(f => f.StartsWith("EFEM <- ") && f.Contains("BLUE")).Select(f => f.Substring(8)));

            // an INF for which no action waits completes nothing: an alarm, the robot's record unchanged
            WaferManager.Instance.CreateWafer(ModuleName.LoadPort1, 0, WaferStatus.Normal);
            // The frame ends with \r, as frames arrive from the controller.
            _efem.PostMsg(EfemEntity.MSG.RecHwMsg, "INF:PICK/P101/ARM1/WS300;\r");
            // With no Pick waiting, the INF raises this alarm instead of moving the wafer.
            Assert.True(WaitFor(() => EV.GetAlarmEvent().Any(e => e.Description == "NO activated Pick in the queue")));
            Assert.True(_efem.IsIdle);
            Assert.True(WaferManager.Instance.CheckNoWafer(ModuleName.EfemRobot, 0));
        }
    }
}
