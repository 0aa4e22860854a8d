/*
 * Runs one process chamber as a message-driven state machine. Operator commands and scheduler
 * calls are posted as messages and checked against the current state, then mapped to handlers that
 * start, poll or abort a chamber routine. Most operations share one pattern: a start handler
 * enters a working state, and each timer tick calls a monitor handler until the routine ends; an
 * abort handler stops it and returns to Idle. A recipe run chains RecipeLoad, PreHeat, Process and
 * ProcessEnd, with each stage posting the next message and its recipe data. Elapsed-time fields,
 * the mode and online flags and the routine objects are shared between the handlers and the values
 * published in Init.
 */
using System;
using Aitex.Core.Common;
using Aitex.Core.Common.DeviceData;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.Fsm;
using Aitex.Core.RT.OperationCenter;
using Aitex.Core.RT.Routine;
using Aitex.Core.Util;
using MECF.Framework.Common;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using Aitex.Core.RT.SCCore;
using Virgo_DCommon;
using Virgo_DRT.Devices;
using Virgo_DRT.Modules;
using Virgo_DRT.Modules.PMs;

namespace Virgo_DRT.Module
{
    public partial class PMEntity : Entity, IModuleEntity
    {
        #region defines
        /// <summary>
        /// Message codes posted to the state machine. GetFsmLastMessage names any value from Home
        /// up to MaxMsg, so these codes must stay contiguous and new ones must go before MaxMsg.
        /// </summary>
        public enum MSG
        {
            Home = 0,
            Transfer = 1,
            PrepareTransfer = 2,
            PostTransfer = 3,
            Reset = 4,
            Abort = 5,
            Error = 6,
            LaunchPump = 7,
            Pump = 8,
            Vent = 9,
            CyclePurge = 10,
            Heat = 11,
            TransferHandoff = 12,
            StartTransfer = 13,
            LeakCheck = 14,
            MoveLiftPin = 15,
            MoveGuidePin = 16,
            Process = 17,
            RunRecipe = 18,
            PostProcess = 19,
            RecipeSkipStep = 20,
            RecipeUpdate = 21,
            RecipeResume = 22,
            RecipePause = 23,
            RecipeAbort = 24,
            PreProcess = 25,
            AutoMode = 26,
            ManualMode = 27,
            LockLid = 28,
            Online = 29,
            Offline = 30,
            GasFlow = 31,
            StopGasFlow = 32,
            RfPower = 33,
            MaxMsg
        }


        #endregion

        public ModuleName Module { get; }
        /// <summary>
        /// Device looked up by the module name; every routine built in the constructor is given
        /// this same instance.
        /// </summary>
        private readonly JetPM _chamber;
        /// <summary>
        /// Published as ProcessStatus; written only when a recipe load succeeds or fails.
        /// </summary>
        private string _processStatus;
        /// <summary>
        /// Recorded when a recipe is loaded and read by RecipeElapsedTime while the run is in
        /// progress.
        /// </summary>
        private DateTime _recipeStartTime;

        public bool IsIdle => fsm.State == (int)PMState.Idle;


        public bool IsError => fsm.State == (int)PMState.Error;

        public bool IsAutoMode => _AutoMode == AutoFlag.Auto;

        /// <summary>
        /// Only "Home" is recognized. It posts Home if the current state allows it and returns the
        /// Home code whether or not the post was accepted; any other name returns NONE without
        /// posting.
        /// </summary>
        public int Invoke(string function, params object[] args)
        {
            switch (function)
            {
                case "Home":
                    CheckToPostMessage((int)MSG.Home);
                    return (int)MSG.Home;
                default:
                    return (int)FSM_MSG.NONE;
            }
        }

        /// <summary>
        /// Lets a caller that got a message code from Invoke or an Invoke* method poll whether the
        /// state machine has executed that message.
        /// </summary>
        public bool CheckAcked(int msg)
        {
            return fsm.CheckExecuted(msg);
        }

        public bool IsInit => fsm.State == (int)PMState.Init;
        /// <summary>
        /// Busy means any state other than Init, Error and Idle, so every working state and every
        /// recipe stage counts.
        /// </summary>
        public bool IsBusy => !IsInit && !IsError && !IsIdle;

        /// <summary>
        /// RecipeLoad is not included, so the recipe-derived properties below return defaults until
        /// pre-processing has started.
        /// </summary>
        public bool IsProcessing => fsm.State == (int)PMState.PreHeat || fsm.State == (int)PMState.Process || fsm.State == (int)PMState.ProcessEnd;

        private string PumpTime
        {
            get
            {
                // The elapsed time is refreshed only while pumping or pre-heating. In other states
                // the last value is kept, so the display holds the final duration instead of
                // resetting to zero.
                if (fsm.State == (int)PMState.PumpTchPort || fsm.State == (int)PMState.PreHeat)
                    _pumpElapsedTime = DateTime.Now - _pumpStartTime;
                // Hours are total hours and do not wrap at 24. An elapsed time of one day, 2 h, 5
                // min and 9 s has TotalHours 26 and gives the text 26:05:09.
                return string.Format("{0}:{1}:{2}", ((int)_pumpElapsedTime.TotalHours).ToString("00"), _pumpElapsedTime.Minutes.ToString("00"), _pumpElapsedTime.Seconds.ToString("00"));
            }
        }
        /// <summary>
        /// Step numbers shown to the operator are one-based, so routine step index 0 reads as 1.
        /// Outside Process and ProcessEnd the value is 0, meaning no step is running.
        /// </summary>
        int StepNo => fsm.State == (int)PMState.Process || fsm.State == (int)PMState.ProcessEnd ? _processRoutine.CurStepNum + 1 : 0;

        /// <summary>
        /// Counts the pre-process routine's step list, which is the same list handed to the process
        /// routine when PreHeat finishes.
        /// </summary>
        int RecipeSteps => IsProcessing ? _preProcessRoutine.CurrentRecipeStepList.Count : 0;
        string RecipeStepName => IsProcessing ? _processRoutine.CurStepComment : null;
        double LeakRate => _leakCheckRoutine.LeakRate;
        /// <summary>
        /// Takes the second backslash-separated segment of the running name. For example, A\B\C
        /// gives B.
        /// </summary>
        string RecipeName => IsProcessing ? _preProcessRoutine.CurrentRecipeRunningName.Split('\\')[1] : null;
      
        string RFTime
        {
            get
            {
                // Refreshed only in the RfPower state and held afterwards. It uses the same
                // total-hours format as PumpTime.
                if (fsm.State == (int)PMState.RfPower)
                    _rfElapsedTime = DateTime.Now - _rfStartTime;
                return ((int)_rfElapsedTime.TotalHours).ToString("00") + ":" + _rfElapsedTime.Minutes.ToString("00") + ":"
                    + _rfElapsedTime.Seconds.ToString("00");
            }
        }
        string TCTime
        {
            get
            {
                // Measured from the time FnHeat recorded, and frozen once the Heat state is left.
                if (fsm.State == (int)PMState.Heat)
                    _tcElapsedTime = DateTime.Now - _tcStartTime;
                return ((int)_tcElapsedTime.TotalHours).ToString("00") + ":" + _tcElapsedTime.Minutes.ToString("00") + ":"
                    + _tcElapsedTime.Seconds.ToString("00");
            }
        }

        public string RecipeElapsedTime
        {
            get
            {
                // Covers the whole recipe run, from the load through post-processing, measured
                // from the time stamp set in FnProcessLoadRecipe.
                if (fsm.State == (int)PMState.RecipeLoad || fsm.State == (int)PMState.PreHeat || fsm.State == (int)PMState.Process || fsm.State == (int)PMState.ProcessEnd)
                    _recipeElapsedTime = DateTime.Now - _recipeStartTime;
                return string.Format("{0}:{1}:{2}", ((int)_recipeElapsedTime.TotalHours).ToString("00"), _recipeElapsedTime.Minutes.ToString("00"),
                    _recipeElapsedTime.Seconds.ToString("00"));
            }
        }


        public bool IsOnline
        {
            get { return _isOnline; }
        }

        #region routines

        /// <summary>
        /// Each routine object is created once and reused for every run, so its progress is kept in
        /// the object between Start and the following Monitor calls.
        /// </summary>
        private readonly VentRoutine _ventRoutine;
        private readonly PumpDownRoutine _pumpRoutine;
        private readonly StartPumpRoutine _startPumpRoutine;
        private readonly TemperatureControlRoutine _temperatureControlRoutine;
        private readonly GasFlowRoutine _gasFlowRoutine;
        private readonly RfPowerRoutine _rfPowerRoutine;
        private readonly CyclePurgeRoutine _cyclePurgeRoutine;
        private readonly ProcessRoutine _processRoutine;
        private readonly PreProcessRoutine _preProcessRoutine;
        private readonly PostProcessRoutine _postProcessRoutine;
        private readonly LeakCheckRoutine _leakCheckRoutine;
        private readonly PMPrepareTransferRoutine _prepareTrans;
        private readonly PMPostTransferRoutine _postTrans;
        private readonly PMHomeRoutine _home;

        #endregion

        /// <summary>
        /// Changed in any state by the AutoMode and ManualMode messages, and directly by SetAuto;
        /// read through IsAutoMode.
        /// </summary>
        private AutoFlag _AutoMode;
        private bool _isOnline;

        /// <summary>
        /// Set by pump-down, pump launch and pre-process start, so PumpTime measures whichever of
        /// these began last.
        /// </summary>
        private DateTime _pumpStartTime;

        private TimeSpan _pumpElapsedTime;

        private DateTime _rfStartTime;
        private DateTime _tcStartTime;

        private TimeSpan _rfElapsedTime;
        private TimeSpan _tcElapsedTime;

        /// <summary>
        /// Target position stored by FnSetLiftpin and compared on each timer tick. It is reset to
        /// None once the pins reach it.
        /// </summary>
        private MovementPosition _goalLiftPin;

        /// <summary>
        /// Action id given with a lift pin request and echoed back to the EFEM entity when the pins
        /// arrive. It is 0 when no id was given.
        /// </summary>
        private ushort _ActivatedActionID;

        public Action<bool, bool> TransferPrepared;

        private TimeSpan _recipeElapsedTime;

        public PMEntity(ModuleName module)
        {
            Module = module;
            // Every routine below wraps this device, so the device must exist under the module
            // name before the entity is built.
            _chamber = DEVICE.GetDevice<JetPM>(Module.ToString());
            // initialize FSM
            fsm = new StateMachine<PMEntity>(Module.ToString(), (int)PMState.Init, 50);
            _ventRoutine = new VentRoutine(_chamber);
            _pumpRoutine = new PumpDownRoutine(_chamber);
            _startPumpRoutine = new StartPumpRoutine(_chamber);
            _temperatureControlRoutine = new TemperatureControlRoutine(_chamber);
            // Prepare-transfer is handed the shared vent routine instead of a new one, and so is
            // post-process below.
            _prepareTrans = new PMPrepareTransferRoutine(_chamber,_ventRoutine);
            _postTrans = new PMPostTransferRoutine(_chamber);
            _gasFlowRoutine = new GasFlowRoutine(_chamber);
            _rfPowerRoutine = new RfPowerRoutine(_chamber, true);
            _cyclePurgeRoutine = new CyclePurgeRoutine(_chamber);
            // Leak check and pre-process are both given the same pump-down instance that manual
            // pumping uses.
            _leakCheckRoutine = new LeakCheckRoutine(_chamber, _pumpRoutine);
            _preProcessRoutine = new PreProcessRoutine(_chamber, _pumpRoutine);
            _processRoutine = new ProcessRoutine(_chamber);
            _postProcessRoutine = new PostProcessRoutine(_chamber, _ventRoutine);
            _home = new PMHomeRoutine(_chamber);


            // Entering Idle runs FnIdle, which clears Running.
            this.EnterExitTransition((int)PMState.Idle, FnIdle, (int)FSM_MSG.NONE, null);
            // Reset in Init is accepted but has no handler and keeps the state at Init.
            this.Transition(PMState.Init, MSG.Reset, null, PMState.Init);
            this.Transition(PMState.Init, MSG.Error, FnError, PMState.Error);

            // Reset only leaves Error. FnReset confirms the state is Error before the move to
            // Idle.
            this.Transition(PMState.Error, MSG.Reset, FnReset, PMState.Idle);


            // An alarm in any state runs FnError and moves the machine to Error.
            this.AnyStateTransition((int)FSM_MSG.ALARM, FnError, (int)PMState.Error);

            // Mode and online changes are accepted in every state and keep the current state, but
            // FnSetManual can still refuse during a recipe.
            this.AnyStateTransition(MSG.AutoMode, FnSetAuto, FSM_STATE.SAME_STATE);
            this.AnyStateTransition(MSG.ManualMode, FnSetManual, FSM_STATE.SAME_STATE);

            this.AnyStateTransition(MSG.Online, FnSetOnline, FSM_STATE.SAME_STATE);
            this.AnyStateTransition(MSG.Offline, FnSetOffline, FSM_STATE.SAME_STATE);

           
            //Home流程
            this.EnterExitTransition((int)PMState.Home, FnEnterHome, (int)FSM_MSG.NONE, FnExitHome);

            this.Transition(PMState.Init, MSG.Home, FnStartHome, PMState.Home);
            this.Transition(PMState.Error, MSG.Home, FnStartHome, PMState.Home);
            this.Transition(PMState.Idle, MSG.Home, FnStartHome, PMState.Home);

            // Each timer tick calls FnMonitorHome; the move to Idle happens on the tick where it
            // returns true.
            this.Transition(PMState.Home, FSM_MSG.TIMER, FnMonitorHome, PMState.Idle);
            // A failed home posts Error, and Error here leads back to Init rather than to the
            // Error state, so Home can be posted again from Init.
            this.Transition(PMState.Home, MSG.Error, null, PMState.Init);
            this.Transition(PMState.Home, MSG.Abort, FnAbortTask, PMState.Init);


            // Gas flow
            this.Transition(PMState.Idle, MSG.GasFlow, FnStartGasFlow, PMState.GasFlow);
            // Posting GasFlow again while gas is already flowing restarts the routine with the new
            // arguments and stays in GasFlow.
            this.Transition(PMState.GasFlow, MSG.GasFlow, FnStartGasFlow, PMState.GasFlow);
            this.Transition(PMState.GasFlow, FSM_MSG.TIMER, FnGasFlowTimeout, PMState.Idle);
            this.Transition(PMState.GasFlow, MSG.StopGasFlow, FnStopGasFlow, PMState.Idle);
            this.Transition(PMState.GasFlow, MSG.Abort, FnAbortGasFlow, PMState.Idle);
    
            // Turn on RF power
            this.Transition(PMState.Idle, MSG.RfPower, FnStartRfPower, PMState.RfPower);
            // RF power can be started from Idle or on top of an active gas flow. Aborting RF then
            // also stops that flow if it is on.
            this.Transition(PMState.GasFlow, MSG.RfPower, FnStartRfPower, PMState.RfPower);

            this.Transition(PMState.RfPower, FSM_MSG.TIMER, FnRfPowerTimeout, PMState.Idle);
            this.Transition(PMState.RfPower, MSG.Abort, FnAbortRfPower, PMState.Idle);

            // Heat
            this.Transition(PMState.Idle, MSG.Heat, FnHeat, PMState.Heat);

            this.Transition(PMState.Heat, FSM_MSG.TIMER, FnHeatTimeout, PMState.Idle);
            this.Transition(PMState.Heat, MSG.Abort, FnAbortHeating, PMState.Idle);

            // Direct Pump
            this.Transition(PMState.Idle, MSG.LaunchPump, FnLaunchPump, PMState.LaunchTchPort);

            this.Transition(PMState.LaunchTchPort, FSM_MSG.TIMER, FnLaunchPumpTimeout, PMState.Idle);
            this.Transition(PMState.LaunchTchPort, MSG.Abort, FnAbortStartPumping, PMState.Idle);

            // Pump
            this.Transition(PMState.Idle, MSG.Pump, FnStartPumpDown, PMState.PumpTchPort);
            // Pump and vent can interrupt each other: the running routine is aborted and the other
            // one is started in the same transition.
            this.Transition(PMState.Vent, MSG.Pump, FnVentToPumping, PMState.PumpTchPort);

            this.Transition(PMState.PumpTchPort, FSM_MSG.TIMER, FnPumpDownTimeout, PMState.Idle);
            this.Transition(PMState.PumpTchPort, MSG.Abort, FnAbortPumping, PMState.Idle);

            // Vent
            this.Transition(PMState.Idle, MSG.Vent, FnStartVent, PMState.Vent);
            this.Transition(PMState.PumpTchPort, MSG.Vent, FnPumpingToVent, PMState.Vent);

            this.Transition(PMState.Vent, FSM_MSG.TIMER, FnVentTimeout, PMState.Idle);
            this.Transition(PMState.Vent, MSG.Abort, FnAbortVent, PMState.Idle);

            // Purging
            this.Transition(PMState.Idle, MSG.CyclePurge, FnStartPurge, PMState.Purge);
            this.Transition(PMState.Purge, FSM_MSG.TIMER, FnPurgeTimeout, PMState.Idle);
            this.Transition(PMState.Purge, MSG.Abort, FnAbortPurge, PMState.Idle);

            // Leak check
            this.Transition(PMState.Idle, MSG.LeakCheck, FnStartLeakCheck, PMState.LeakCheck);
            this.Transition(PMState.LeakCheck, FSM_MSG.TIMER, FnLeakCheckTimeout, PMState.Idle);
            this.Transition(PMState.LeakCheck, MSG.Abort, FnAbortLeakCheck, PMState.Idle);

            //Transfer
            this.Transition(PMState.Idle, MSG.PrepareTransfer, FnStartPrepareTransfer, PMState.PrepareTransfer);
            this.Transition(PMState.PrepareTransfer, FSM_MSG.TIMER, FnPreTransferTimeout, PMState.Idle);
            this.Transition(PMState.PrepareTransfer, MSG.Abort, FnAbortTask, PMState.Idle);

            this.Transition(PMState.Idle, MSG.PostTransfer, FnStartPostTransfer, PMState.PostTransfer);
            this.Transition(PMState.PostTransfer, FSM_MSG.TIMER, FnPostTransferTimeout, PMState.Idle);
            this.Transition(PMState.PostTransfer, MSG.Abort, FnAbortTask, PMState.Idle);

            // Lift Pins
            this.Transition(PMState.Idle, MSG.MoveLiftPin, FnSetLiftpin, PMState.MoveLiftpin);
            this.Transition(PMState.MoveLiftpin, FSM_MSG.TIMER, FnLiftpinTimeout, PMState.Idle);
            this.Transition(PMState.MoveLiftpin, MSG.Abort, FnAbortTask, PMState.Idle);

            // Guide Pins
            this.Transition(PMState.Idle, MSG.MoveGuidePin, FnSetGuidePin, PMState.MoveGuidepin);
            this.Transition(PMState.MoveGuidepin, FSM_MSG.TIMER, FnGuidePinTimeout, PMState.Idle);


            // On the recipe path, RunRecipe loads the recipe in RecipeLoad, PreProcess runs the
            // preparation routine in PreHeat, Process runs the steps, and PostProcess finishes in
            // ProcessEnd. The handler of each stage posts the message that starts the next stage.
            this.Transition(PMState.Idle, MSG.RunRecipe, FnProcessLoadRecipe, PMState.RecipeLoad);
            this.Transition(PMState.RecipeLoad, MSG.PreProcess, FnStartPreProcess, PMState.PreHeat);
            this.Transition(PMState.RecipeLoad, MSG.Abort, null, PMState.Idle);
            this.Transition(PMState.RecipeLoad, MSG.Error, null, PMState.Idle);

            // The timer handlers of PreHeat and Process keep the same state even when they return
            // true. The stage change comes from the message they post.
            this.Transition(PMState.PreHeat, FSM_MSG.TIMER, FnPreProcessTimeout, PMState.PreHeat);
            this.Transition(PMState.PreHeat, MSG.Abort, FnAbortPreProcess, PMState.Idle);
            this.Transition(PMState.PreHeat, MSG.RecipeAbort, FnAbortPreProcess, PMState.Idle);
            this.Transition(PMState.PreHeat, MSG.Error, FnAbortPreProcess, PMState.Error);

            this.Transition(PMState.PreHeat, MSG.Process, FnStartProcess, PMState.Process);
            this.Transition(PMState.Process, FSM_MSG.TIMER, FnProcessTimeout, PMState.Process);
            this.Transition(PMState.Process, MSG.Error, FnAbortProcess, PMState.Error);
            // RecipeAbort during Process goes to ProcessEnd. FnAbortProcess has already started
            // post-processing, so that routine still runs before the return to Idle.
            this.Transition(PMState.Process, MSG.RecipeAbort, FnAbortProcess, PMState.ProcessEnd);
            this.Transition(PMState.Process, MSG.RecipePause, FnPauseProcess, PMState.Process);
            this.Transition(PMState.Process, MSG.RecipeResume, FnResumeRecipe, PMState.Process);
            this.Transition(PMState.Process, MSG.RecipeUpdate, FnUpdateRecipe, PMState.Process);
            this.Transition(PMState.Process, MSG.RecipeSkipStep, FnSkipStep, PMState.Process);

            // Leaving Process by any path calls the process routine's Exit.
            this.EnterExitTransition<PMState, FSM_MSG>(PMState.Process, FnEnterProcess, FSM_MSG.NONE, FnExitProcess);

            this.Transition(PMState.Process, MSG.PostProcess, FnStartPostProcess, PMState.ProcessEnd);
            this.Transition(PMState.ProcessEnd, FSM_MSG.TIMER, FnPostProcessTimeout, PMState.Idle);
            this.Transition(PMState.ProcessEnd, MSG.Abort, FnAbortPostProcess, PMState.Idle);
            this.Transition(PMState.ProcessEnd, MSG.RecipeAbort, FnAbortPostProcess, PMState.Idle);
            // Leaving ProcessEnd by any path calls the post-process routine's Exit.
            this.EnterExitTransition<PMState, FSM_MSG>(PMState.ProcessEnd, null, FSM_MSG.NONE, fExitPostProcess);


            // Marks the entity as running; FnIdle and FnError clear the flag again.
            Running = true;
        }

        /// <summary>
        /// Publishes live values under keys prefixed with the module name and binds operator
        /// commands to messages. Every command goes through CheckToPostMessage, so a command the
        /// current state does not allow is only logged.
        /// </summary>
        protected override bool Init()
        {
            // FsmState and FsmPrevState publish state names, while PMState below publishes the raw
            // state number.
            DATA.Subscribe(string.Format("{0}.FsmState", Module), () => ((PMState)fsm.State).ToString());
            DATA.Subscribe(string.Format("{0}.FsmPrevState", Module), () => ((PMState)fsm.PrevState).ToString());
            DATA.Subscribe(string.Format("{0}.FsmLastMessage", Module), GetFsmLastMessage);
            DATA.Subscribe(string.Format("{0}.PMState", Module), () => fsm.State);
            DATA.Subscribe(string.Format("{0}.IsAutoMode", Module), () => IsAutoMode);
            DATA.Subscribe(string.Format("{0}.IsOnline", Module), () => _isOnline);
            DATA.Subscribe(string.Format("{0}.ProcessStatus", Module), () => _processStatus);
            DATA.Subscribe(string.Format("{0}.PumpTime", Module), () => PumpTime);
            DATA.Subscribe(string.Format("{0}.TCTime", Module), () => TCTime);
            DATA.Subscribe(string.Format("{0}.StepNo", Module), () => StepNo);

            DATA.Subscribe(string.Format("{0}.RecipeStepName", Module), () => RecipeStepName);
            DATA.Subscribe(string.Format("{0}.RecipeName", Module), () => RecipeName);
            DATA.Subscribe(string.Format("{0}.LeakRate", Module), () => LeakRate);
            DATA.Subscribe(string.Format("{0}.RecipeSteps", Module), () => RecipeSteps);
            DATA.Subscribe(string.Format("{0}.RecipeProcessTime", Module), () => RecipeElapsedTime);
            // Step times are kept in milliseconds and shown as whole seconds, so 12400 ms is shown
            // as 12.
            DATA.Subscribe(string.Format("{0}.RecipeStepTimeElapsed", Module), () => (_processRoutine.CurStepElpasedTime / 1000.0).ToString("F0"));
            DATA.Subscribe(string.Format("{0}.RecipeStepTimeSetPoint", Module), () => (_processRoutine.CurStepTotalTime / 1000.0).ToString("F0"));

            OP.Subscribe(string.Format("{0}.{1}", Module, RtOperation.gasflow), (cmd, args) => CheckToPostMessage((int)MSG.GasFlow, args));
            OP.Subscribe(string.Format("{0}.{1}", Module, RtOperation.rfpower), (cmd, args) => CheckToPostMessage((int)MSG.RfPower, args));
            OP.Subscribe(string.Format("{0}.Home", Module), (cmd, args) => CheckToPostMessage((int)MSG.Home));
            OP.Subscribe(string.Format("{0}.{1}", Module, RtOperation.reset), (cmd, args) => CheckToPostMessage((int)MSG.Reset));
            OP.Subscribe(string.Format("{0}.{1}", Module, RtOperation.abort), (cmd, args) => CheckToPostMessage((int)MSG.Abort));
            OP.Subscribe(string.Format("{0}.{1}", Module, RtOperation.launchPump), (cmd, args) => CheckToPostMessage((int)MSG.LaunchPump));
            // Heat, PrepareTransfer, TransferHandoff and lift pin read args[0], and guide pin
            // reads args[0] and args[1], so these commands need those arguments to be supplied.
            OP.Subscribe(string.Format("{0}.{1}", Module, RtOperation.heat), (cmd, args) => CheckToPostMessage((int)MSG.Heat, args[0]));
            OP.Subscribe(string.Format("{0}.PrepareTransfer", Module), (cmd, args) => CheckToPostMessage((int)MSG.PrepareTransfer, args[0]));
            OP.Subscribe(string.Format("{0}.TransferHandoff", Module), (cmd, args) => CheckToPostMessage((int)MSG.TransferHandoff, args[0]));
            OP.Subscribe(string.Format("{0}.{1}", Module, RtOperation.pump), (cmd, args) => CheckToPostMessage((int)MSG.Pump));
            // The vacuum operation name is bound to the Vent message.
            OP.Subscribe(string.Format("{0}.{1}", Module, Virgo_DCommon.RtOperation.vacuum), (cmd, args) => CheckToPostMessage((int)MSG.Vent));
            OP.Subscribe(string.Format("{0}.{1}", Module, RtOperation.purge), (cmd, args) => CheckToPostMessage((int)MSG.CyclePurge));
            OP.Subscribe(string.Format("{0}.{1}", Module, RtOperation.leakCheck), (cmd, args) => CheckToPostMessage((int)MSG.LeakCheck));

            OP.Subscribe(string.Format("{0}.{1}", Module, RtOperation.liftPin), (cmd, args) => CheckToPostMessage((int)MSG.MoveLiftPin, args[0]));
            OP.Subscribe(string.Format("{0}.{1}", Module, RtOperation.guidePin), (cmd, args) => CheckToPostMessage((int)MSG.MoveGuidePin, args[0], args[1]));
            OP.Subscribe(string.Format("{0}.{1}", Module, RtOperation.online), (cmd, args) => CheckToPostMessage((int)MSG.Online));
            OP.Subscribe(string.Format("{0}.{1}", Module, RtOperation.offline), (cmd, args) => CheckToPostMessage((int)MSG.Offline));
            OP.Subscribe(string.Format("{0}.{1}", Module, RtOperation.autoMode), (cmd, args) => CheckToPostMessage((int)MSG.AutoMode));
            OP.Subscribe(string.Format("{0}.{1}", Module, RtOperation.manualMode), (cmd, args) => CheckToPostMessage((int)MSG.ManualMode));

            // The recipe name is cast to string here and forwarded as the argument of
            // FnProcessLoadRecipe.
            OP.Subscribe(string.Format("{0}.{1}", Module, RtOperation.setProcess), (cmd, args) => CheckToPostMessage((int)MSG.RunRecipe, (string)args[0]));
            OP.Subscribe(string.Format("{0}.{1}", Module, RtOperation.abortProcess), (cmd, args) => CheckToPostMessage((int)MSG.RecipeAbort));

            // Lid lock and unlock share one message and differ only in its true or false argument.
            OP.Subscribe(string.Format("{0}.{1}", Module, RtOperation.lockLid), (cmd, args) => CheckToPostMessage((int)MSG.LockLid, true));
            OP.Subscribe(string.Format("{0}.{1}", Module, RtOperation.unlockLid), (cmd, args) => CheckToPostMessage((int)MSG.LockLid, false));
            OP.Subscribe(string.Format("{0}.{1}", Module, RtOperation.stepSkip), (cmd, args) => CheckToPostMessage((int)MSG.RecipeSkipStep));

            return true;
        }
        /// <summary>
        /// Looks up a transition for the message in the current state before posting it. A refused
        /// command produces a warning and returns false; an accepted one is posted and its handler
        /// runs when the machine processes it.
        /// </summary>
        private bool CheckToPostMessage(int msg, params object[] args)
        {
            if (!fsm.FindTransition(fsm.State, msg))
            {
                EV.PostWarningLog(Module.ToString(), $"{Module} is in {((PMState)fsm.State)} state，can not do {((PMEntity.MSG)msg)}");
                return false;
            }
            fsm.PostMsg(msg, args);
            return true;
        }

        /// <summary>
        /// Does no work of its own; used where an abort needs only the state change.
        /// </summary>
        private bool FnAbortTask(object[] param)
        {
            return true;
        }

        private bool FnSetAuto(object[] param)
        {
            _AutoMode = AutoFlag.Auto;
            return true;
        }

        /// <summary>
        /// Manual mode is refused while a recipe is in PreHeat, Process or ProcessEnd, so a running
        /// recipe stays in auto mode. Auto mode can be set in any state.
        /// </summary>
        private bool FnSetManual(object[] param)
        {
            if (fsm.State == (int)PMState.PreHeat || fsm.State == (int)PMState.Process || fsm.State == (int)PMState.ProcessEnd)
            {
                EV.PostWarningLog(Module.ToString(), $"{ Module} is in { (PMState)(fsm.State)}，can not do SetAutoMode");
                return false;
            }
            _AutoMode = AutoFlag.Manual;
            return true;
        }

        private bool FnSetOnline(object[] param)
        {
            _isOnline = true;
            return true;
        }
        private bool FnSetOffline(object[] param)
        {
            _isOnline = false;
            return true;
        }

        #region process

        /// <summary>
        /// Any result other than FAIL or TIMEOUT, including DONE, accepts the move to GasFlow.
        /// </summary>
        private bool FnStartGasFlow(object[] objs)
        {
            Result res = _gasFlowRoutine.Start(objs);
            if (res == Result.FAIL || res == Result.TIMEOUT)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only FAIL or TIMEOUT aborts the routine and returns true to reach Idle. A DONE result
        /// keeps the state at GasFlow, so the flow lasts until StopGasFlow or Abort.
        /// </summary>
        private bool FnGasFlowTimeout(object[] objs)
        {
            Result res = _gasFlowRoutine.Monitor();
            if (res == Result.FAIL || res == Result.TIMEOUT)
            {
                _gasFlowRoutine.Abort();
                return true;
            }
            return false;
        }

        private bool FnAbortGasFlow(object[] objs)
        {
            _gasFlowRoutine.Abort();
            return true;
        }

        /// <summary>
        /// StopGasFlow ends the flow through StopFlow2 rather than Abort.
        /// </summary>
        private bool FnStopGasFlow(object[] objs)
        {
            _gasFlowRoutine.StopFlow2();
            return true;
        }

        /// <summary>
        /// The start time is recorded before the routine starts, so RFTime counts from the request.
        /// A routine that finishes at once, fails or times out is refused, and the state does not
        /// change.
        /// </summary>
        private bool FnStartRfPower(object[] objs)
        {
            _rfStartTime = DateTime.Now;
            Result res = _rfPowerRoutine.Start(objs);
            if (res == Result.DONE)
            {
                return false;
            }
            else if (res == Result.FAIL || res == Result.TIMEOUT)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// DONE, FAIL and TIMEOUT all return to Idle; any other result keeps polling in RfPower.
        /// </summary>
        private bool FnRfPowerTimeout(object[] objs)
        {
            Result res = _rfPowerRoutine.Monitor();
            if (res == Result.DONE)
                return true;
            else if (res == Result.FAIL || res == Result.TIMEOUT)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Also aborts the gas routine when its _gasStatus flag shows gas flowing, since RF may
        /// have been started from GasFlow.
        /// </summary>
        private bool FnAbortRfPower(object[] objs)
        {
            _rfPowerRoutine.Abort();
            if (_gasFlowRoutine._gasStatus)
                _gasFlowRoutine.Abort();
            return true;
        }

        /// <summary>
        /// Heat is entered only when the routine reports RUN. Any other result at start, including
        /// DONE, refuses the move.
        /// </summary>
        private bool FnHeat(object[] objs)
        {
            _tcStartTime = DateTime.Now;
            return _temperatureControlRoutine.Start(objs) == Result.RUN;
        }

        private bool FnHeatTimeout(object[] param)
        {
            Result res = _temperatureControlRoutine.Monitor();
            if (res == Result.DONE)
            {
                return true;
            }
            else if (res == Result.FAIL || res == Result.TIMEOUT)
            {
                return true;
            }

            return false;
        }

        private bool FnAbortHeating(object[] param)
        {
            _temperatureControlRoutine.Abort();
            return true;
        }

        private bool FnStartLeakCheck(object[] param)
        {
            // Entered only when the routine reports RUN; the command arguments are passed through
            // unchanged.
            return _leakCheckRoutine.Start(param) == Result.RUN;
        }

        private bool FnLeakCheckTimeout(object[] param)
        {
            Result res = _leakCheckRoutine.Monitor();

            // Any end result returns to Idle. LeakRate keeps showing the routine's value
            // afterwards.
            return (res == Result.FAIL || res == Result.DONE || res == Result.TIMEOUT);
        }

        private bool FnAbortLeakCheck(object[] param)
        {
            _leakCheckRoutine.Abort();
            return true;
        }

        private bool FnStartVent(object[] param)
        {
            // A FAIL result or an immediate DONE refuses the move to Vent; any other result
            // accepts it.
            Result res = _ventRoutine.Start();
            if (res == Result.FAIL)
            {
                return false;
            }
            else if (res == Result.DONE)
            {
                return false;
            }
            return true;
        }

        private bool FnVentTimeout(object[] param)
        {
            // Only FAIL or DONE ends Vent; any other result keeps polling.
            Result res = _ventRoutine.Monitor();
            if (res == Result.FAIL)
            {
                return true;
            }
            else if (res == Result.DONE)
            {
                return true;
            }
            return false;
        }

        private bool FnVentToPumping(object[] param)
        {
            // Aborts venting first so the two routines do not run together, then reuses the normal
            // pump-down start, which also sets the pump start time.
            _ventRoutine.Abort();
            return FnStartPumpDown(param);
        }

        private bool FnAbortVent(object[] param)
        {
            _ventRoutine.Abort();
            return true;
        }

        private bool FnLaunchPump(object[] param)
        {
            _pumpStartTime = DateTime.Now;
            // Shares _pumpStartTime with pump-down, and enters LaunchTchPort only when the routine
            // reports RUN.
            return _startPumpRoutine.Start() == Result.RUN;
        }

        private bool FnLaunchPumpTimeout(object[] param)
        {
            Result res = _startPumpRoutine.Monitor();

            if (res == Result.DONE)
            {
                return true;
            }
            else if (res == Result.FAIL || res == Result.TIMEOUT)
            {
                PostMsg(MSG.Abort);
                return false;
            }

            return false;
        }

        private bool FnAbortStartPumping(object[] param)
        {
            _startPumpRoutine.Abort();
            return true;
        }

        private bool FnStartPumpDown(object[] param)
        {
            // Records the start for PumpTime, and enters PumpTchPort only when the routine reports
            // RUN.
            _pumpStartTime = DateTime.Now;
            return _pumpRoutine.Start() == Result.RUN;
        }

        private bool FnPumpDownTimeout(object[] param)
        {
            Result res = _pumpRoutine.Monitor();
            if (res == Result.DONE)
            {
                return true;
            }
            else if (res == Result.FAIL || res == Result.TIMEOUT)
            {
                return true;
            }
            return false;
        }

        private bool FnPumpingToVent(object[] param)
        {
            // Mirrors FnVentToPumping: pumping is stopped, then venting starts. The move to Vent
            // succeeds only if FnStartVent accepts it.
            _pumpRoutine.Abort();
            return FnStartVent(param);
        }

        private bool FnAbortPumping(object[] param)
        {
            _pumpRoutine.Abort();
            return true;
        }

        private bool FnStartPurge(object[] param)
        {
            // Passes the command arguments to the purge routine, and enters Purge only on RUN.
            return _cyclePurgeRoutine.Start(param) == Result.RUN;
        }

        private bool FnPurgeTimeout(object[] param)
        {
            // DONE, FAIL and TIMEOUT all return to Idle.
            Result res = _cyclePurgeRoutine.Monitor();
            if (res == Result.DONE)
            {
                return true;
            }
            else if (res == Result.FAIL || res == Result.TIMEOUT)
            {
                return true;
            }
            return false;
        }

        private bool FnAbortPurge(object[] param)
        {
            _cyclePurgeRoutine.Abort();
            return true;
        }


        #endregion

        private bool FnStartPrepareTransfer(object[] param)
        {
            // The transfer type arrives as its name and is parsed. The optional second argument is
            // unboxed as float, so it must be a boxed float, and 0 is used when it is absent. For
            // example, ("Place", 25f) calls Init with Place and 25.
            if (param.Length > 1)
                _prepareTrans.Init((EnumTransferType)Enum.Parse(typeof(EnumTransferType), (string)param[0]), (float)param[1]);
            else
                _prepareTrans.Init((EnumTransferType)Enum.Parse(typeof(EnumTransferType), (string)param[0]),0);
            Result res = _prepareTrans.Start();
            // DONE at start or FAIL refuses the transition; only RUN enters PrepareTransfer.
            if (res == Result.FAIL || res == Result.DONE)
            {
                return false;
            }

            return res == Result.RUN;
        }

        private bool FnPreTransferTimeout(object[] param)
        { 
            Result res = _prepareTrans.Monitor();
            // On FAIL, posts Abort, which reaches Idle through FnAbortTask. On DONE, returns true
            // to reach Idle directly.
            if (res == Result.FAIL)
            {
                PostMsg(MSG.Abort);
                return false;
            }

            return res == Result.DONE;
        }

        private bool FnStartPostTransfer(object[] param)
        {
            Result res = _postTrans.Start();
            // On FAIL, posts Error and refuses the move; only RUN enters PostTransfer.
            if (res == Result.FAIL)
            {
                PostMsg(MSG.Error);
                return false;
            }

            return res == Result.RUN;
        }

        private bool FnPostTransferTimeout(object[] param)
        {
            Result res = _postTrans.Monitor();
            // On FAIL, posts Abort so the state returns to Idle through FnAbortTask; on DONE,
            // returns true.
            if (res == Result.FAIL)
            {
                PostMsg(MSG.Abort);
                return false;
            }

            return res == Result.DONE;
        }

        private bool FnSetLiftpin(object[] param)
        {
            // The position is parsed from its name. The optional second argument must be a boxed
            // ushort; the operator command passes only the position, so its action id is 0.
            MovementPosition pos = (MovementPosition)Enum.Parse(typeof(MovementPosition), param[0].ToString());
            _ActivatedActionID = param.Length > 1 ? (ushort)param[1] : (ushort)0;
            string reason;
            // If the chamber refuses the move, its reason is logged and the state stays Idle.
            if (!_chamber.SetLiftPin(pos, out reason))
            {
                EV.PostWarningLog(Module.ToString(), reason);
                return false;
            }
            EV.PostInfoLog(Module.ToString(), $"执行 lift pin {pos}");
            _goalLiftPin = pos;
            return true;
        }

        private bool FnLiftpinTimeout(object[] param)
        {
            // When the pins reach the target, tells the EFEM entity which way they moved, echoing
            // the action id, then clears both fields.
            if (_chamber.LiftPinPosition == _goalLiftPin)
            {
                EV.PostInfoLog(Module.ToString(), $"lift pin 当前位置 {_chamber.LiftPinPosition}");
                Singleton<RouteManager>.Instance.EFEM.PostMsg(_goalLiftPin == MovementPosition.Down ? EfemEntity.MSG.PMLiftPinDown : EfemEntity.MSG.PMLiftPinUp, _ActivatedActionID);
                _goalLiftPin = MovementPosition.None;
                _ActivatedActionID = 0;
                return true;
            }
            // Reuses the PrepareTransferTimeout setting, read in seconds, against elapsed state
            // time in milliseconds; a setting of 30 allows 30000. On timeout, logs an alarm and
            // returns to Idle without notifying the EFEM entity.
            if (fsm.ElapsedTime > SC.GetValue<int>($"{Module}.PrepareTransferTimeout") * 1000)
            {
                EV.PostAlarmLog(Module.ToString(), $"lift pin 未到 {_goalLiftPin}");
                return true;
            }
            return false;
        }

        private bool FnSetGuidePin(object[] param)
        {
            // The first argument selects the wafer size and the second the position, both parsed
            // from their names.
            WaferSize waferSize = (WaferSize)Enum.Parse(typeof(WaferSize), param[0].ToString());
            MovementPosition pos = (MovementPosition)Enum.Parse(typeof(MovementPosition), param[1].ToString());

            // Only 3-inch and 4-inch sizes move pins. Any other size does nothing, and the move is
            // still accepted.
            if (waferSize == WaferSize._3Inch)
            {
                _chamber.SetGuidePin3Inch(pos);
            }
            else if (waferSize == WaferSize._4Inch)
            {
                _chamber.SetGuidePin4Inch(pos);
            }

            return true;
        }

        private bool FnGuidePinTimeout(object[] param)
        {
            // Returns to Idle on the first timer tick without checking where the pins are.
            return true;
        }

        private bool FnProcessLoadRecipe(object[] param)
        {
            // The status is set to success first and overwritten if the load fails.
            _processStatus = "Succeed to load recipe";
           
            _recipeStartTime = DateTime.Now;

            Result res = _preProcessRoutine.LoadRecipe(param);

            // On DONE, posts PreProcess to continue. A result that is neither DONE nor FAIL keeps
            // RecipeLoad waiting for PreProcess, Abort or Error.
            if (res == Result.DONE)
            {
                PostMsg(MSG.PreProcess);
            }
            else if (res == Result.FAIL)
            {
                _processStatus = "Failed to load recipe";

                return false;
            }

            return true;
        }

        private bool FnStartPreProcess(object[] param)
        {
            // Resets _pumpStartTime so that PumpTime measures time spent in PreHeat.
            _pumpStartTime = DateTime.Now;
            Result res = _preProcessRoutine.Start(param);
            if (res == Result.DONE)
            {
                return false;
            }

            // FAIL or ABORT posts Error and refuses the move. That Error then takes RecipeLoad
            // back to Idle.
            if (res == Result.FAIL || res == Result.ABORT)
            {
                PostMsg(MSG.Error);
                return false;
            }
            else
            {
                // Marks the wafer in slot 0 as in process once pre-processing is running.
                WaferManager.Instance.UpdateWaferProcessStatus(Module, 0, EnumWaferProcessStatus.InProcess);
                return true;
            }
        }

        private bool FnPreProcessTimeout(object[] param)
        {
            Result res = _preProcessRoutine.Monitor();
            if (res == Result.DONE)
            {
                // Passes the loaded recipe data to the Process message: base name, running name, a
                // 0, lot, content, head and step list, in the order FnStartProcess hands to the
                // process routine.
                PostMsg(MSG.Process, _preProcessRoutine.CurrentRecipeBaseName, _preProcessRoutine.CurrentRecipeRunningName, 0, _preProcessRoutine.CurrentLotName,
                    _preProcessRoutine.CurrentRecipeContent, _preProcessRoutine.CurrentRecipeHead, _preProcessRoutine.CurrentRecipeStepList);
                return true;
            }
            else if (res == Result.FAIL)
            {
                PostMsg(MSG.Error);
                return true;
            }

            return false;
        }

        private bool FnAbortPreProcess(object[] param)
        {
            // Marks wafer slot 0 as aborted before stopping the routine. This runs for Abort,
            // RecipeAbort and Error from PreHeat.
            WaferManager.Instance.UpdateWaferProcessStatus(Module, 0, EnumWaferProcessStatus.Abort);
            _preProcessRoutine.Abort();
            return true;
        }

        private bool FnStartProcess(object[] param)
        {
            // Accepts the move to Process for every result. On FAIL or ABORT it also posts Error,
            // which then runs FnAbortProcess from Process.
            Result res = _processRoutine.Start(param);
            if (res == Result.DONE)
            {
                return true;
            }

            if (res == Result.FAIL || res == Result.ABORT)
            {
                PostMsg(MSG.Error);
                return true;
            }

            return true;
        }

        private bool FnProcessTimeout(object[] param)
        {
            Result res = _processRoutine.Monitor();
            if (res == Result.DONE)
            {
                // Passes the running name and content on to FnStartPostProcess, which hands them
                // to the post-process routine.
                PostMsg(MSG.PostProcess, _processRoutine.CurrentRecipeRunningName, _processRoutine.CurrentRecipeContent);
                return true;
            }
            else if (res == Result.FAIL)
            {
                PostMsg(MSG.Error);
                return true;
            }

            return false;
        }

        private bool FnAbortProcess(object[] param)
        {
            // Stops the recipe, marks the wafer aborted, and starts post-processing with the
            // current recipe. An immediate DONE refuses the move; FAIL also posts Error.
            _processRoutine.AbortRecipe();
            WaferManager.Instance.UpdateWaferProcessStatus(Module, 0, EnumWaferProcessStatus.Abort);
            Result res = _postProcessRoutine.Start(_processRoutine.CurrentRecipeRunningName, _processRoutine.CurrentRecipeContent);
            if(res == Result.DONE)
            {
                return false;
            }
            if (res == Result.FAIL)
            {
                PostMsg(MSG.Error);
                return false;
            }

            return true;
        }

        private bool FnSkipStep(object[] param)
        {
            // Skips only the current step; the state stays at Process.
            _processRoutine.SkipCurrentRecipeStep();
            return true;
        }

        private bool FnExitProcess(object[] param)
        {
            // Runs on every exit from Process, including error and abort paths.
            _processRoutine.Exit();
            return true;
        }

        private bool FnEnterProcess(object[] param)
        {
            return true;
        }

        private bool FnStartPostProcess(object[] param)
        {
            // An immediate DONE refuses the move to ProcessEnd; FAIL also posts Error.
            Result res = _postProcessRoutine.Start(param);
            if (res == Result.DONE)
            {
                return false;
            }
            else if (res == Result.FAIL)
            {
                PostMsg(MSG.Error);
                return false;
            }

            return true;
        }

        private bool FnPostProcessTimeout(object[] param)
        {
            Result result = _postProcessRoutine.Monitor();
            if (result == Result.DONE)
            {
                // Marks the wafer Done unless an earlier abort marked it Abort, so an aborted run
                // keeps its status after post-processing.
                if (WaferManager.Instance.GetWafer(Module, 0).ProcessState != EnumWaferProcessStatus.Abort)
                    WaferManager.Instance.UpdateWaferProcessStatus(Module, 0, EnumWaferProcessStatus.Done);
                return true;
            }
            else if (result == Result.FAIL)
            {
                PostMsg(MSG.Error);
                return true;
            }

            return false;
        }

        private bool FnAbortPostProcess(object[] param)
        {
            // Marks wafer slot 0 as aborted, then stops post-processing; this runs for both Abort
            // and RecipeAbort.
            WaferManager.Instance.UpdateWaferProcessStatus(Module, 0, EnumWaferProcessStatus.Abort);
            _postProcessRoutine.Abort();
            return true;
        }

        private bool fExitPostProcess(object[] objs)
        {
            _postProcessRoutine.Exit();
            return true;
        }

        #region required Interface
        private string GetFsmLastMessage()
        {
            int msg = fsm.LastMsg;
            // MSG values print their name, so 18 gives RunRecipe. The timer prints "Timer", and
            // any other framework message prints its number.
            if (msg >= (int)MSG.Home && msg <= (int)MSG.MaxMsg)
                return ((MSG)msg).ToString();
            if (msg == (int)FSM_MSG.TIMER)
                return "Timer";

            return msg.ToString();
        }

        protected override void Term()
        {
        }
        private bool FnReset(object[] param)
        {
            // The transition table reaches this only from Error, where it returns true. In any
            // other state it returns false.
            if (fsm.State == (int)PMState.Error)
                return true;

            return false;
        }

        public bool Check(int msg, out string reason, object[] objs)
        {
            // Accepts every message and leaves the reason empty.
            reason = "";
            return true;
        }

        public bool IsProcessed()
        {
            // The chamber counts as processed once it is back in Idle.
            return IsIdle;
        }

        public bool IsPrepareTransferReady(ModuleName robot, EnumTransferType type, int slot)
        {
            // Asks the chamber whether a pick or place can be done; robot and slot are not
            // consulted. Any other transfer type returns false.
            if (type == EnumTransferType.Place)
            {   
               return  _chamber.CheckEnableTransfer(EnumTransferType.Place);
            } 
            if (type == EnumTransferType.Pick)
            {
                return _chamber.CheckEnableTransfer(EnumTransferType.Pick);
            }
            return false;//only support  pick and place
        }

        public void Home()
        {
            // Goes through the same state check as the operator command, so Home is posted only
            // from Init, Error or Idle.
            CheckToPostMessage((int)MSG.Home);
        }

        private bool FnExitHome(object[] param)
        {
            return true;
        }
        private bool FnEnterHome(object[] param)
        {
            return true;
        }

        private bool FnStartHome(object[] objs)
        {
            // Only RUN enters Home; an immediate DONE or FAIL keeps the current state.
            Result res = _home.Start();
            if (res == Result.FAIL || res == Result.DONE)
                return false;

            return res == Result.RUN;
        }

        private bool FnMonitorHome(object[] objs)
        {
            // On FAIL, posts Error, which moves Home back to Init. On DONE, returns true to reach
            // Idle.
            Result res = _home.Monitor();
            if (res == Result.FAIL)
            {
                PostMsg(MSG.Error);
                return false;
            }

            return res == Result.DONE;

        }

        private bool fExitTransfer(object[] objs)
        {
            return true;
        }

        private bool FnError(object[] objs)
        {

            // Clears Running. If a recipe stage was active (PreHeat, Process or ProcessEnd), also
            // marks wafer slot 0 as aborted.
            Running = false;
            if (IsProcessing)
            {
                WaferManager.Instance.UpdateWaferProcessStatus(Module, 0, EnumWaferProcessStatus.Abort);
            }
            return true;
        }
        private bool FnIdle(object[] objs)
        {
            // Runs on entry to Idle and clears Running.
            Running = false;
            return true;
        }

        /// <summary>
        /// 调度器使用，产生指定Command Msg
        /// </summary>
        public int InvokePrepareTransfer(ModuleName robot, EnumTransferType type, int slot)
        {
            // Returns the message code when the message is posted, for use with CheckAcked, or
            // NONE when the current state refuses it. Robot and slot are not passed on.
            if (CheckToPostMessage((int)MSG.PrepareTransfer, type.ToString()))
                return (int)MSG.PrepareTransfer;

            return (int)FSM_MSG.NONE;
        }
        public int InvokePrepareTransfer(ModuleName robot, EnumTransferType type, int slot,float temp)
        {
            // Adds temp as the second argument, which FnStartPrepareTransfer unboxes as float.
            if (CheckToPostMessage((int)MSG.PrepareTransfer, type.ToString(), temp))
                return (int)MSG.PrepareTransfer;

            return (int)FSM_MSG.NONE;
        }

        public int InvokePostTransfer(ModuleName robot, EnumTransferType type, int slot)
        {
            // The transfer type is passed along, but FnStartPostTransfer does not read it.
            if (CheckToPostMessage((int)MSG.PostTransfer, type.ToString()))
                return (int)MSG.PostTransfer;

            return (int)FSM_MSG.NONE;

        }

        public int InvokeProcess(string recipeName)
        {
            // Accepted only from Idle, the sole state with a RunRecipe transition.
            if (CheckToPostMessage((int)MSG.RunRecipe, recipeName))
                return (int)MSG.RunRecipe;

            return (int)FSM_MSG.NONE;
        }

        public int InvokePreHeat(float temperature)
        {
            // The float is widened to double before posting and reaches the temperature routine as
            // the Heat argument.
            if (CheckToPostMessage((int)MSG.Heat, (double)temperature))
                return (int)MSG.Heat;

            return (int)FSM_MSG.NONE;
        }

        /// <summary>
        ///  Scheduler 模块调用函数
        /// </summary>
        public void InvokeReset()
        {
            // Posts Reset directly without the state check, so no warning is logged when the
            // current state has no Reset transition.
            PostMsg((int)MSG.Reset);
        }

        public void SetAuto()
        {
            // Sets auto mode directly, without posting the AutoMode message.
            _AutoMode = AutoFlag.Auto;
        }

        #endregion

    }
}
