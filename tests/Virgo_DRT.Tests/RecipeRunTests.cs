/*
 * Runs recipes on PMA through the program's OP commands and polled data, then drives a
 * ProcessRoutine by hand to check the step engine's loop, RF-time and skip rules. Every fact first
 * calls Ready(), which sets the PMA simulator's PLC inputs, brings PMA to Idle, zeroes the
 * pump-valve and vent delays and creates a wafer in slot 0. The end-to-end runs finish through
 * VentToIdle(), which waits for post-process to vent and then switches the chamber inputs to
 * atmosphere so post-process can end. Dispose() runs after each fact, including failed ones, and
 * restores the two delays, removes the wafer and closes the valves. Sharing the "Program"
 * collection keeps these facts from running in parallel with the other collection members on the
 * one program instance.
 */
extern alias sim;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;
using Aitex.Common.Util;
using Aitex.Core.Common;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.OperationCenter;
using Aitex.Core.RT.Routine;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using sim::Simulator;
using Virgo_DRT.Devices;
using Virgo_DRT.Modules;
using Virgo_DRT.Modules.PMs;
using Xunit;
using static Virgo_DRT.Tests.ProgramFixture;

namespace Virgo_DRT.Tests
{
    // Recipe runs on PMA as the typed command starts them (OP "PMA.setProcess PMA\Sample"), the PLC stand-in giving
    // what pre-process waits for and the test switching ATM on when post-process vents; then the step engine's
    // rules on a ProcessRoutine of PMA's chamber.
    // Config/Recipes/PMA/Sample.rcp: 1 "Gas on" 2 s (Mfc1 20, Mfc2 10), loop 2 x {2 "Etch" RF 100 W for 1 s,
    // 3 "Rest" 1 s}, 4 "Gas off" 1 s; base 100 mTorr, substrate 25 ℃, no purge.
    [Collection("Program")]
    public class RecipeRunTests : IDisposable
    {
        /// <summary>
        /// PMA's simulator from the shared fixture; the tests write the program's inputs through
        /// its Plc and read the program's outputs back from it.
        /// </summary>
        private readonly PmSim _sim;
        /// <summary>
        /// xUnit builds a new instance for each fact, so these initializers run again before every
        /// test.
        /// </summary>
        private readonly JetPM _pm = DEVICE.GetDevice<JetPM>("PMA");
        private readonly WaferManager _wafers = Singleton<WaferManager>.Instance;
        /// <summary>
        /// Both delays are read as strings before Ready() sets them to 0, so Dispose() can put back
        /// whatever the config held.
        /// </summary>
        private readonly string _pumpValveDelay = SC.GetStringValue("PMA.Pump.PumpValveDelay");
        private readonly string _ventTimeDelay = SC.GetStringValue("PMA.VentTimeDelay");

        /// <summary>
        /// Only takes the simulator here; all the state changes happen in Ready(), inside each
        /// fact.
        /// </summary>
        public RecipeRunTests(ProgramFixture fixture)
        {
            _sim = fixture.Sim.PMA;
        }

        public void Dispose()
        {
            // Restores in the reverse direction of Ready(): the config first, then the wafer
            // record and the valves, so the next fact's Ready() starts from closed valves.
            SC.SetItemValue("PMA.Pump.PumpValveDelay", _pumpValveDelay);
            SC.SetItemValue("PMA.VentTimeDelay", _ventTimeDelay);
            _wafers.DeleteWafer(ModuleName.PMA, 0, 1);
            _pm.CloseValves();
        }

        /// <summary>
        /// A direct cast, so this throws if the polled item is anything other than a string or
        /// null.
        /// </summary>
        private static string State => (string)DATA.Poll("PMA.FsmState");

        /// <summary>
        /// Unboxes to int, so it throws while the item is null or not a boxed int.
        /// </summary>
        private static int StepNo => (int)DATA.Poll("PMA.StepNo");

        /// <summary>
        /// Prefixes "PMA." so callers pass only the operation name; the returned bool only says
        /// whether the operation was accepted, and the out value is discarded.
        /// </summary>
        private static bool Op(string name, params object[] args) => OP.DoOperation("PMA." + name, out _, 0, args);

        /// <summary>
        /// Reads the program's output bits, such as the valve bits checked after a run, from the
        /// simulated PLC.
        /// </summary>
        private bool Bit(string addr) => _sim.Plc.GetBit(addr);

        /// <summary>
        /// Only slot 0 is read, the slot where Ready() creates the wafer.
        /// </summary>
        private EnumWaferProcessStatus WaferState => _wafers.GetWafer(ModuleName.PMA, 0).ProcessState;

        /// <summary>PMA Idle with a wafer, and the inputs pre-process waits for: lid closed, CDA, RF interlock, pump
        /// running, foreline 100, TV open, vacuum at 50 mTorr, substrate 25 ℃, lift pin down; no pump or vent delay.</summary>
        private void Ready()
        {
            // Each write sets an input the program polls; taken together they make up the
            // conditions listed in the summary.
            _sim.Plc.SetBit("W20.06", false);
            _sim.Plc.SetBit("W20.07", true);
            _sim.Plc.SetBit("W20.04", true);
            _sim.Plc.SetBit("W20.00", true);
            _sim.Plc.SetBit("W20.01", false);
            _sim.Plc.SetBit("W20.02", true);
            _sim.Plc.SetBit("W20.08", false);
            _sim.Plc.SetBit("W20.09", true);
            _sim.Plc.SetReal("D2004", 100);
            _sim.Plc.SetReal("D2020", 100);
            _sim.Plc.SetReal("D2002", 50);
            _sim.Plc.SetReal("D2006", 25);
            // Makes IsPumpRunning true for the wait below.
            _sim.DryPump.IsRunning = true;
            // Closes the valves before the wait, because the wait needs W0.05 off; the run tests
            // expect that bit on during the gas step and off again after it.
            _pm.CloseValves();
            // Waits until the program has read the inputs back; !IsATM means the chamber must read
            // as not at atmosphere.
            Assert.True(WaitFor(() => _pm.IsLidClosed && _pm.IsPumpRunning && _pm.IsRFGInterlockOn && !_pm.IsATM && !Bit("W0.05")));
            // Each pass chooses the command for the state PMA is in and then waits up to 3 s, so a
            // state reached after one command can get its own command on the next pass.
            for (int i = 0; i < 3 && State != "Idle"; i++)
            {
                // Error gets reset, Init gets Home, Process gets abortProcess, and any other
                // non-Idle state gets abort.
                Op(State == "Error" ? "reset" : State == "Init" ? "Home" : State == "Process" ? "abortProcess" : "abort");
                WaitFor(() => State == "Idle", 3000);
            }
            // Fails the fact if three passes did not bring PMA to Idle.
            Assert.Equal("Idle", State);
            // Set only after PMA is Idle, so the pre- and post-process waits in this fact add no
            // delay.
            SC.SetItemValue("PMA.Pump.PumpValveDelay", 0);
            SC.SetItemValue("PMA.VentTimeDelay", 0);
            _wafers.CreateWafer(ModuleName.PMA, 0, WaferStatus.Normal);
        }

        /// <summary>Post-process opens the vent valve: ATM on, then it ends in Idle.</summary>
        private void VentToIdle()
        {
            // Post-process has reached ProcessEnd with W0.00 and W0.03 on; the summary calls this
            // opening the vent valve.
            Assert.True(WaitFor(() => State == "ProcessEnd" && Bit("W0.00") && Bit("W0.03")));
            // The same input pair the auto-job chamber timer drives: this one off and W20.01 on
            // means atmosphere.
            _sim.Plc.SetBit("W20.02", false);
            _sim.Plc.SetBit("W20.01", true);
            Assert.True(WaitFor(() => State == "Idle"));
            // After Idle, the three output bits must be off again, so the valves close at the end
            // of post-process.
            Assert.True(WaitFor(() => !Bit("W0.00") && !Bit("W0.01") && !Bit("W0.03")));
        }

        [Fact]
        public void SampleRecipeRunsToTheEnd()
        {
            Ready();
            Assert.True(Op("setProcess", @"PMA\Sample"));
            Assert.True(WaitFor(() => State == "Process"));
            // The GUID is read only once Process is reached; it is static on PMRoutineBase and is
            // the key of this run's process_data row.
            string run = PMRoutineBase.RecipeRunGuid.ToString();
            Assert.Equal("Sample", DATA.Poll("PMA.RecipeName"));
            // The count is 4 because the loop's steps are counted once, although steps 2 and 3 run
            // twice.
            Assert.Equal(4, DATA.Poll("PMA.RecipeSteps"));
            Assert.Equal(EnumWaferProcessStatus.InProcess, WaferState);

            // The MFC setpoints 20 and 10 come from step 1's Mfc1 and Mfc2; exact float equality
            // works because both values are exact in float.
            Assert.True(WaitFor(() => StepNo == 1 && _sim.Plc.GetReal("D1008") == 20f && _sim.Plc.GetReal("D1010") == 10f && Bit("W0.05") && Bit("W0.06")));
            Assert.Equal("Gas on", DATA.Poll("PMA.RecipeStepName"));
            // The elapsed time is a string of whole seconds, so "1" is reached partway through the
            // 2 s step.
            Assert.True(WaitFor(() => (string)DATA.Poll("PMA.RecipeStepTimeElapsed") == "1"));
            Assert.True(WaitFor(() => StepNo == 2 && _sim.Rf.IsOn && _sim.Rf.SetPoint == 100));
            Assert.Equal("Etch", DATA.Poll("PMA.RecipeStepName"));
            // The database row already exists while the recipe runs, with status Processing.
            Assert.Equal("Processing", Scalar("SELECT process_status FROM process_data WHERE guid = $1", run));
            // About 5 s of recipe remain (1 s of step 1 plus two passes of 1 s Etch and 1 s Rest),
            // so this waits up to 6 s; in "Gas off" the RF, Mfc1 and W0.05 are off.
            Assert.True(WaitFor(() => StepNo == 4 && !_sim.Rf.IsOn && _sim.Plc.GetReal("D1008") == 0f && !Bit("W0.05"), 6000));

            VentToIdle();
            Assert.Equal(EnumWaferProcessStatus.Done, WaferState);
            // The final status holds only on the row of this GUID with the recipe name, the module
            // and an end time all set.
            Assert.Equal("Post_AfterProcessComplete", Scalar(
                "SELECT process_status FROM process_data WHERE guid = $1 AND recipe_name = 'Sample' AND process_in = 'PMA' AND process_end_time IS NOT NULL", run));
        }

        [Fact]
        public void AbortProcessDuringAStepTurnsRfOffAndPostProcesses()
        {
            Ready();
            Assert.True(Op("setProcess", @"PMA\Sample"));
            // Step 2 is Etch, the first step with RF on.
            Assert.True(WaitFor(() => StepNo == 2 && _sim.Rf.IsOn));

            Assert.True(Op("abortProcess"));
            // The abort goes through ProcessEnd, like a normal end, with RF and W0.05 already off
            // before the vent.
            Assert.True(WaitFor(() => State == "ProcessEnd" && !_sim.Rf.IsOn && !Bit("W0.05")));
            VentToIdle();
            // An aborted run marks the wafer Abort instead of Done.
            Assert.Equal(EnumWaferProcessStatus.Abort, WaferState);
        }

        [Fact]
        public void StepSkipEndsTheStepAndRunsTheNext()
        {
            Ready();
            Assert.True(Op("setProcess", @"PMA\Sample"));
            Assert.True(WaitFor(() => StepNo == 1 && Bit("W0.05")));
            // Timing starts once step 1's gas is on, so the measured time is at most step 1's real
            // run time.
            Stopwatch step1 = Stopwatch.StartNew();

            Assert.True(Op("stepSkip"));
            Assert.True(WaitFor(() => StepNo == 2 && _sim.Rf.IsOn));
            // Step 1 lasts 2 s; less than 1.5 s shows that the skip ended it early.
            Assert.True(step1.ElapsedMilliseconds < 1500, $"step 1 (2 s) ended after {step1.ElapsedMilliseconds} ms");

            // Aborts so the rest of the recipe does not have to run before the vent.
            Assert.True(Op("abortProcess"));
            VentToIdle();
        }

        [Fact]
        public void MissingOrRejectedRecipeIsRefusedAndLeavesThePmFree()
        {
            Ready();
            string file = Path.Combine(PathManager.GetCfgDir(), "Recipes", "PMA", "NoStep.rcp");
            // A recipe with head attributes and no Step elements, written into the program's own
            // recipe folder.
            File.WriteAllText(file, "<TableRecipeData BasePressure=\"100\" />");
            try
            {
                // The operation is accepted, and the load then fails, which moves PMA to Error.
                Assert.True(Op("setProcess", @"PMA\NoStep"));
                Assert.True(WaitFor(() => State == "Error"));
                Assert.Contains(EV.GetAlarmEvent(), e => e.Source == "PMA" && e.Description == @"recipe file content not valid PMA\NoStep");
                Assert.Equal("Failed to load recipe", DATA.Poll("PMA.ProcessStatus"));
            }
            finally
            {
                // Deleted in finally so a failed assertion does not leave the file for later runs.
                File.Delete(file);
            }
            // RouteManager's PMA must not be held busy by the refused run.
            Assert.False(Singleton<RouteManager>.Instance.PMA.IsBusy);
            Assert.True(Op("reset"));
            Assert.True(WaitFor(() => State == "Idle"));

            // For a recipe file that does not exist, the status message is set but PMA is not
            // moved to Error.
            Assert.True(Op("setProcess", @"PMA\Missing"));
            Assert.True(WaitFor(() => (string)DATA.Poll("PMA.ProcessStatus") == "Failed to load recipe"));
            // Gives any asynchronous state change 200 ms to show before asserting Idle.
            Thread.Sleep(200);
            Assert.Equal("Idle", State);
            // The wafer is never marked, because processing did not start.
            Assert.Equal(EnumWaferProcessStatus.NONE, WaferState);
        }

        [Fact]
        public void OpenLidRefusesTheRecipesRfOn()
        {
            Ready();
            Assert.True(Op("setProcess", @"PMA\Sample"));
            Assert.True(WaitFor(() => StepNo == 1 && Bit("W0.05")));
            // Swaps the two lid inputs that Ready() set, so the chamber reads as open during step
            // 1.
            _sim.Plc.SetBit("W20.07", false);
            _sim.Plc.SetBit("W20.06", true);

            // The recipe's RF-on command is refused with the lid open; PMA goes to Error and the
            // wafer to Abort.
            Assert.True(WaitFor(() => State == "Error", 3000));
            Assert.Contains(EV.GetAlarmEvent(), e => e.Source == "PMA" && e.Description == "不能执行 Rf.SetPowerOnOff, Chamber cover not closed");
            Assert.False(_sim.Rf.IsOn);
            Assert.Equal(EnumWaferProcessStatus.Abort, WaferState);
        }

        // The step engine's rules, on a ProcessRoutine of PMA's chamber (PMA Idle).

        private static string Step(string name, string time, string loop, string endBy = "EndByStepTime", string more = "")
        {
            // Extra attributes in more are inserted raw and no value is escaped, so names must not
            // contain quotes; every step has RF power 0 unless more adds RF settings.
            return $"<Step Name=\"{name}\" Time=\"{time}\" Loop=\"{loop}\" EndBy=\"{endBy}\" Rf.SetPower=\"0\" {more} />";
        }

        /// <summary>Starts the steps on engine, or on a new ProcessRoutine.</summary>
        private ProcessRoutine Engine(string steps, ProcessRoutine engine = null)
        {
            // No head attributes are given, and Parse must still accept the content.
            string content = "<TableRecipeData>" + steps + "</TableRecipeData>";
            Assert.True(Recipe.Parse(content, out RecipeHead head, out List<RecipeStep> list));
            // A new GUID for each start; it is static, so it is shared with the program's own
            // runs.
            PMRoutineBase.RecipeRunGuid = Guid.NewGuid();
            // Passing an existing engine restarts it, which the loop test uses to check the state
            // left by an unfinished run.
            engine = engine ?? new ProcessRoutine(_pm);
            // The same name is passed as both recipe names, with slot 0; Start must return RUN.
            Assert.Equal(Result.RUN, engine.Start(@"PMA\Rules", @"PMA\Rules", 0, "", content, head, list));
            return engine;
        }

        /// <summary>Monitors each 50 ms until the engine ends; the steps run, in order (index from 0).</summary>
        private static Result Run(ProcessRoutine engine, List<int> steps, int timeoutMs = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            Result res;
            do
            {
                res = engine.Monitor();
                // Records the step only when it differs from the last one, so the list shows step
                // changes; the step after the final Monitor() is also recorded.
                if (steps.Count == 0 || steps[steps.Count - 1] != engine.CurStepNum)
                    steps.Add(engine.CurStepNum);
                Thread.Sleep(50);
            } while (res == Result.RUN && watch.ElapsedMilliseconds < timeoutMs);
            return res;
        }

        [Fact]
        public void LoopRunsItsStepsTheLoopCountAlsoAfterARunAbortedInTheLoop()
        {
            Ready();
            // Zero-time steps end on their first Monitor(); A opens a loop of 3 that B closes, and
            // C runs after it.
            string steps = Step("A", "00:00:00", "Loop 3") + Step("B", "00:00:00", "Loop End") + Step("C", "00:00:00", "");
            ProcessRoutine engine = Engine(steps);
            // Monitors with no waits until the second pass, then leaves the run unfinished; at
            // most 20 calls.
            for (int i = 0; i < 20 && engine.CurrentLoopCount < 2; i++)
                engine.Monitor();
            Assert.Equal(2, engine.CurrentLoopCount);

            // Restarting the same engine must reset the loop count, because the full three passes
            // are expected next.
            Engine(steps, engine);
            List<int> ran = new List<int>();
            Assert.Equal(Result.DONE, Run(engine, ran));
            // A then B three times, then C: 0,1,0,1,0,1,2.
            Assert.Equal(new[] { 0, 1, 0, 1, 0, 1, 2 }, ran);
        }

        [Fact]
        public void StepEndedByRfTimeLastsTheRfTime()
        {
            Ready();
            // The step time is 5 s but the step ends by RF time, which is 1 s.
            ProcessRoutine engine = Engine(Step("Etch", "00:00:05", "", "EndByRfTime", "Rf.SetPowerOnTime=\"00:00:01\""));
            Stopwatch watch = Stopwatch.StartNew();
            Assert.Equal(Result.DONE, Run(engine, new List<int>()));
            // Between 950 and 2000 ms: the RF time plus polling, far below the 5 s step time.
            Assert.InRange(watch.ElapsedMilliseconds, 950, 2000);
        }

        [Fact]
        public void SkipEndsTheStepAndRewritesItsTimeToTheTimeItRan()
        {
            Ready();
            ProcessRoutine engine = Engine(Step("Long", "00:01:00", "") + Step("Next", "00:00:00", ""));
            // The first Monitor() starts step 0, so the step starts to count its time.
            Assert.Equal(Result.RUN, engine.Monitor());
            Thread.Sleep(1100);

            // After about 1.1 s the skip rewrites the step's time to the whole seconds it ran, 1,
            // both in the step list and in the recipe XML.
            engine.SkipCurrentRecipeStep();
            Assert.Equal(1, engine.CurrentRecipeStepList[0].StepTime);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(engine.CurrentRecipeContent);
            Assert.Equal("00:00:01", ((XmlElement)doc.SelectSingleNode("/TableRecipeData/Step")).GetAttribute("Time"));
            // The running name also changes and ends with "-PMA\Rules-(0)".
            Assert.EndsWith(@"-PMA\Rules-(0)", engine.CurrentRecipeRunningName);

            List<int> ran = new List<int>();
            Assert.Equal(Result.DONE, Run(engine, ran, 1000));
            // Only step 1 shows, because the skip had already moved the engine on before Run's
            // first Monitor().
            Assert.Equal(new[] { 1 }, ran);
        }
    }
}
