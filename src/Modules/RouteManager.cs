/*
 * Runs the top-level equipment state machine. It owns the EFEM entity and the optional PMA/PMB
 * entities, and turns operator commands into FSM messages. Each OP handler calls
 * CheckToPostMessage, which queues a message only if the current state has a transition for it.
 * The transition handler then starts a routine (HomeAll, ManualTransfer, AutoTransfer or
 * ReturnAllWafer), and TIMER ticks call its Monitor until DONE moves the machine to Idle or FAIL
 * posts ERROR. Exit handlers Clear the routine whatever way the state is left. Init must run
 * before any transfer, auto or return message is handled, because those routines are created
 * there.
 */
namespace Virgo_DRT.Modules
{
  using System;
  using System.Collections.Generic;
  using Aitex.Core.Common;
  using Aitex.Core.RT.DataCenter;
  using Aitex.Core.RT.Device;
  using Aitex.Core.RT.Event;
  using Aitex.Core.RT.Fsm;
  using Aitex.Core.RT.OperationCenter;
  using Aitex.Core.RT.Routine;
  using Aitex.Core.RT.SCCore;
  using Aitex.Core.Util;

  using MECF.Framework.Common;
  using MECF.Framework.Common.Device.Bases;
  using MECF.Framework.Common.Equipment;
  using MECF.Framework.Common.SubstrateTrackings;

  using Virgo_DCommon;
  using Virgo_DRT.Instances;
  using Virgo_DRT.Module;

  /// <summary>
  /// Entity whose state decides which system commands are allowed, and which drives the tower
  /// lights through EFEM on entering Idle, Auto and Error.
  /// </summary>
  internal class RouteManager : Entity
  {
    public enum MSG
    {
      MoveWafer,
      ReturnWafer,
      HomeUnit,
      PauseAuto,
      ResumeAuto,
      Stop,
      StartCycle,
      HOME,
      RESET,
      ABORT,
      ERROR,
      SetAutoMode,
      SetManualMode,
      CreateJob,
      PauseJob,
      ResumeJob,
      StartJob,
      StopJob,
      AbortJob,
      Map,
      ReturnAllWafer,
    }

    public EfemEntity EFEM { get; private set; }
    public PMEntity PMA { get; private set; }
    public PMEntity PMB { get; private set; }

    /// <summary>
    /// True only in the Auto state; Idle, Transfer and ReturnWafer all count as manual.
    /// </summary>
    public bool IsAutoMode => fsm.State == (int)RtState.Auto;
    public string Name { get; set; }
    public bool IsInit => fsm.State == (int)RtState.Init;
    public bool IsIdle => fsm.State == (int)RtState.Idle;
    public bool IsAlarm => fsm.State == (int)RtState.Error;
    /// <summary>
    /// True for every busy state. Init, Idle and Error return false, so callers can use this to
    /// tell whether the system is doing work.
    /// </summary>
    public bool IsRunning
    {
      get
      {
        var rt_running = fsm.State == (int)RtState.Homing
           || fsm.State == (int)RtState.Transfer
           || fsm.State == (int)RtState.Mapping
           || fsm.State == (int)RtState.PickCassette
           || fsm.State == (int)RtState.PlaceCassette
           || fsm.State == (int)RtState.Auto
           || fsm.State == (int)RtState.ReturnWafer
           ;
        var jobs_running_state = fsm.State == (int)RtState.JobsRunning;

        return rt_running || jobs_running_state;
      }
    }

    //manual transfer
    private AutoTransfer _auto = null;
    /// <summary>
    /// ManualTransfer, AutoTransfer and ReturnAllWafer are built in Init, not here. Handlers that
    /// use them must not run before Init; _homeAll is the only routine available right after
    /// construction.
    /// </summary>
    private ManualTransfer _manualTransfer;
    //return all wafer
    private ReturnAllWafer _returnWafer;

    //home all
    private HomeAll _homeAll = new HomeAll();

    public RouteManager()
    {
      //Entity Name, init state and delay for running cycle. 
      Name = "System";

      // An uninstalled PM leaves its property null, which is why every PM call in this class uses
      // the null-conditional operator.
      if (SC.GetValue<bool>("System.PMAIsInstalled"))
        PMA = new PMEntity(ModuleName.PMA);
      if (SC.GetValue<bool>("System.PMBIsInstalled"))
        PMB = new PMEntity(ModuleName.PMB);
      EFEM = new EfemEntity();

      // The machine starts in Init, which only HOME, RESET, ERROR or an alarm can leave.
      fsm = new StateMachine<RouteManager>(Name, (int)RtState.Init, 50);

      // The table must exist before the subscriptions below, since any OP handler calls
      // FindTransition against it.
      BuildTransitionTable();

      SubscribeDataVariable();
      SubscribeOperation();

      Running = true;
    }

    private void BuildTransitionTable()
    {
      // Enter and exit actions run on every entry and exit of a state, so leaving Auto, Transfer
      // or ReturnWafer always clears its routine, whether through completion, ABORT or ERROR.
      EnterExitTransition(RtState.Auto, fEnterAutoRunning, FSM_MSG.NONE, fExitAutoTransfer);
      EnterExitTransition(RtState.Transfer, null, FSM_MSG.NONE, fExitTransfer);
      EnterExitTransition(RtState.Idle, fEnterIdle, FSM_MSG.NONE, fExitIdle);
      EnterExitTransition(RtState.ReturnWafer, null, FSM_MSG.NONE, FsmExitReturnWafer);

      // A handler's bool result decides whether the target state is entered. Homing is entered
      // only when HomeAll starts, and stays until FsmMonitorHome returns true on a later TIMER
      // tick.
      Transition(RtState.Init, MSG.HOME, FsmStartHome, RtState.Homing);
      Transition(RtState.Idle, MSG.HOME, FsmStartHome, RtState.Homing);
      Transition(RtState.Error, MSG.HOME, FsmStartHome, RtState.Homing);
      Transition(RtState.Homing, FSM_MSG.TIMER, FsmMonitorHome, RtState.Idle);
      Transition(RtState.Homing, MSG.ERROR, fError, RtState.Error);
      Transition(RtState.Homing, MSG.ABORT, FsmAbort, RtState.Init);

      // RESET is accepted in every state, but fStartReset returns true only from Error. Elsewhere
      // the reset is sent to the modules and the state is unchanged.
      AnyStateTransition(MSG.RESET, fStartReset, RtState.Idle);
      AnyStateTransition(MSG.ERROR, fError, RtState.Error);
      AnyStateTransition(FSM_MSG.ALARM, fError, RtState.Error);

      // Job and Map messages loop back to Auto, so they are accepted only while in auto mode. Auto
      // goes back to Idle when the auto routine finishes, on ABORT, or on SetManualMode with no
      // job running.
      Transition(RtState.Idle, MSG.SetAutoMode, fStartAutoTransfer, RtState.Auto);
      Transition(RtState.Auto, FSM_MSG.TIMER, fAutoTransfer, RtState.Idle);
      Transition(RtState.Auto, MSG.ABORT, fAbortAutoTransfer, RtState.Idle);
      Transition(RtState.Auto, MSG.SetManualMode, FsmStartSetManualMode, RtState.Idle);
      Transition(RtState.Auto, MSG.CreateJob, FsmCreateJob, RtState.Auto);
      Transition(RtState.Auto, MSG.StartJob, FsmStartJob, RtState.Auto);
      Transition(RtState.Auto, MSG.PauseJob, FsmPauseJob, RtState.Auto);
      Transition(RtState.Auto, MSG.ResumeJob, FsmResumeJob, RtState.Auto);
      Transition(RtState.Auto, MSG.StopJob, FsmStopJob, RtState.Auto);
      Transition(RtState.Auto, MSG.AbortJob, FsmAbortJob, RtState.Auto);
      Transition(RtState.Auto, MSG.Map, FsmMap, RtState.Auto);

      // Manual moves are accepted only from Idle, so a move request during Auto or Homing is
      // refused by CheckToPostMessage.
      Transition(RtState.Idle, MSG.MoveWafer, fStartTransfer, RtState.Transfer);
      Transition(RtState.Transfer, FSM_MSG.TIMER, fTransfer, RtState.Idle);
      Transition(RtState.Transfer, MSG.ABORT, FsmAbort, RtState.Idle);

      Transition(RtState.Idle, MSG.ReturnAllWafer, FsmStartReturnWafer, RtState.ReturnWafer);
      Transition(RtState.ReturnWafer, FSM_MSG.TIMER, FsmMonitorReturnWafer, RtState.Idle);
      Transition(RtState.ReturnWafer, MSG.ABORT, FsmAbort, RtState.Idle);
    }

    private void SubscribeDataVariable()
    {
      // Publishes the state name, such as "Idle" or "Auto", taken from the RtState enum.
      DATA.Subscribe("Rt.Status", () => ((RtState)fsm.State).ToString());
      DATA.Subscribe("System.IsAutoMode", () => IsAutoMode);
      DATA.Subscribe(ModuleName.System.ToString(), "AlarmEvent", EV.GetAlarmEvent);
    }

    private void SubscribeOperation()
    {
      OP.Subscribe(RtOperation.CreateWafer.ToString(), InvokeCreateWafer);
      OP.Subscribe(RtOperation.DeleteWafer.ToString(), InvokeDeleteWafer);
      OP.Subscribe(RtOperation.ReturnWafer.ToString(), InvokeReturnWafer);
      OP.Subscribe("System.ReturnAllWafer", (string cmd, object[] args) => CheckToPostMessage((int)MSG.ReturnAllWafer));

      // Expects eight arguments in this order: source module name, source slot, destination module
      // name, destination slot, then bool, int, bool and int values that are passed through
      // unchanged. For example ("LoadPort1", 0, "PMA", 0, false, 0, false, 0). Only the two names
      // are validated; wrong types in the other positions throw on the casts.
      OP.Subscribe("System.MoveWafer", (string cmd, object[] args) =>
       {
         if (!Enum.TryParse((string)args[0], out ModuleName source))
         {
           EV.PostWarningLog(Name, "Parameter source " + (string)args[0] + " not valid");
           return false;
         }

         if (!Enum.TryParse((string)args[2], out ModuleName destination))
         {
           EV.PostWarningLog(Name, "Parameter destination " + (string)args[2] + " not valid");
           return false;
         }

         return CheckToPostMessage((int)MSG.MoveWafer, source, (int)args[1], destination, (int)args[3], (bool)args[4], (int)args[5], (bool)args[6], (int)args[7]);
       });

      OP.Subscribe("System.HomeAll", (string cmd, object[] args) => CheckToPostMessage((int)MSG.HOME));
      OP.Subscribe("System.Abort", (string cmd, object[] args) => CheckToPostMessage((int)MSG.ABORT));
      OP.Subscribe("System.Reset", (string cmd, object[] args) => CheckToPostMessage((int)MSG.RESET));
      OP.Subscribe("System.SetAutoMode", (string cmd, object[] args) => CheckToPostMessage((int)MSG.SetAutoMode));
      OP.Subscribe("System.SetManualMode", (string cmd, object[] args) => CheckToPostMessage((int)MSG.SetManualMode));
      OP.Subscribe("System.CreateJob", (string cmd, object[] args) => CheckToPostMessage((int)MSG.CreateJob, args[0]));
      OP.Subscribe("System.StartJob", (string cmd, object[] args) => CheckToPostMessage((int)MSG.StartJob, args[0]));
      OP.Subscribe("System.PauseJob", (string cmd, object[] args) => CheckToPostMessage((int)MSG.PauseJob, args[0]));
      OP.Subscribe("System.ResumeJob", (string cmd, object[] args) => CheckToPostMessage((int)MSG.ResumeJob, args[0]));
      OP.Subscribe("System.StopJob", (string cmd, object[] args) => CheckToPostMessage((int)MSG.StopJob, args[0]));
      OP.Subscribe("System.AbortJob", (string cmd, object[] args) => CheckToPostMessage((int)MSG.AbortJob, args[0]));

      // In auto mode, mapping goes through the FSM to the auto routine so it fits the job flow.
      // Otherwise EFEM is asked directly, and success means InvokeMap returned a message other
      // than NONE.
      OP.Subscribe($"LP1.Map", (string cmd, object[] args) =>
      {
        if (IsAutoMode)
        {
          return CheckToPostMessage((int)MSG.Map, ModuleName.LoadPort1.ToString());
        }
        else
          return EFEM.InvokeMap(ModuleName.LoadPort1.ToString()) != (int)FSM_MSG.NONE;
      });

      OP.Subscribe($"LP2.Map", (string cmd, object[] args) =>
      {
        if (IsAutoMode)
        {
          return CheckToPostMessage((int)MSG.Map, ModuleName.LoadPort2.ToString());
        }
        else
          return EFEM.InvokeMap(ModuleName.LoadPort2.ToString()) != (int)FSM_MSG.NONE;
      });

      // Always reports success. A blank key or a missing value is ignored without a log.
      OP.Subscribe(RtOperation.SetItemValue.ToString(), (string name, object[] args) =>
      {
        var key = args[0] as string;
        if (!string.IsNullOrWhiteSpace(key) && args.Length > 1)
        {
          SC.SetItemValue(key, args[1]);
        }
        return true;
      });

      // args[1] is turned into a string, so both 4 and "4" select INCH4. Only slot 0 of the module
      // is updated, and an unknown size logs a warning but still returns true.
      OP.Subscribe("System.SetWaferSize", (string cmd, object[] args) =>
      {
        string module = (string)args[0];
        string size = args[1].ToString();
        switch (size)
        {
          case "3":
            WaferManager.Instance.UpdateWaferSize(module.Converter(), 0, WaferSize.INCH3);
            break;
          case "4":
            WaferManager.Instance.UpdateWaferSize(module.Converter(), 0, WaferSize.INCH4);
            break;
          case "6":
            WaferManager.Instance.UpdateWaferSize(module.Converter(), 0, WaferSize.SIX);
            break;
          default:
            EV.PostWarningLog("System", "wafer size " + size + " not valid");
            break;
        }
        return true;
      });
    }

    /// <summary>
    /// Only checks that the current state has a transition for msg. A true result means the message
    /// was queued, not that its handler will accept it. For example, MoveWafer sent while in Auto
    /// logs a warning and returns false.
    /// </summary>
    public bool CheckToPostMessage(int msg, params object[] args)
    {
      if (!fsm.FindTransition(fsm.State, msg))
      {
        EV.PostWarningLog(Name, $"{Name} is in {(RtState)fsm.State} state，can not do {(MSG)msg}");
        return false;
      }

      fsm.PostMsg(msg, args);
      return true;
    }

    /// <summary>
    /// Same transition lookup without posting, and it explains a refusal in reason. StartCycle also
    /// needs auto mode.
    /// </summary>
    public bool Check(int msg, out string reason, params object[] args)
    {
      if (!fsm.FindTransition(fsm.State, msg))
      {
        reason = $"{Name} is in {(RtState)fsm.State} state，can not do {(MSG)msg}";
        return false;
      }

      if (msg == (int)MSG.StartCycle)
      {
        if (!IsAutoMode)
        {
          reason = $"can not do {msg.ToString()}, isn't auto mode.";
          return false;
        }
      }

      reason = "";
      return true;
    }

    /// <summary>
    /// EFEM is initialized before the PMs, and the alarm subscription is made before the modules
    /// start so their early alarms are routed.
    /// </summary>
    protected override bool Init()
    {
      _manualTransfer = new ManualTransfer();

      Singleton<EventManager>.Instance.OnAlarmEvent += Instance_OnAlarmEvent;

      EFEM.Initialize();
      PMA?.Initialize();
      PMB?.Initialize();

      _auto = new AutoTransfer();

      _returnWafer = new ReturnAllWafer();

      return true;
    }

    /// <summary>
    /// Maps Warning to WARNING, Alarm to ALARM, and any other level to NONE. Only events whose
    /// source is exactly "PMA" or "PMB" are forwarded to that PM; other sources are not handled
    /// here.
    /// </summary>
    private void Instance_OnAlarmEvent(EventItem obj)
    {
      FSM_MSG msg = FSM_MSG.NONE;
      if (obj.Level == EventLevel.Warning)
        msg = FSM_MSG.WARNING;
      else if (obj.Level == EventLevel.Alarm)
        msg = FSM_MSG.ALARM;

      switch (obj.Source)
      {
        case "PMA":
          PMA?.PostMsg(msg, obj.Id, obj.Description);
          break;
        case "PMB":
          PMB?.PostMsg(msg, obj.Id, obj.Description);
          break;
      }
    }

    /// <summary>
    /// Unsubscribes first so no alarm is routed to a module that is being terminated.
    /// </summary>
    protected override void Term()
    {
      Singleton<EventManager>.Instance.OnAlarmEvent -= Instance_OnAlarmEvent;
      EFEM.Terminate();
      PMA?.Terminate();
      PMB?.Terminate();
    }

    /// <summary>
    /// Returning false when Start does not report RUN keeps the current state instead of entering
    /// Homing.
    /// </summary>
    private bool FsmStartHome(object[] objs)
    {
      return _homeAll.Start() == Result.RUN;
    }

    /// <summary>
    /// DONE moves to Idle. FAIL clears the routine and posts ERROR, which moves to Error on a later
    /// cycle, so the false return keeps Homing until then. RUN just waits.
    /// </summary>
    private bool FsmMonitorHome(object[] objs)
    {
      Result ret = _homeAll.Monitor();
      if (ret == Result.DONE)
      {
        _homeAll.Clear();
        return true;
      }

      if (ret == Result.FAIL)
      {
        _homeAll.Clear();
        PostMsg(MSG.ERROR);
      }
      return false;
    }

    /// <summary>
    /// Runs while the old state is still current, so fsm.State shows where the error came from. The
    /// red light is set in every case.
    /// </summary>
    private bool fError(object[] objs)
    {
      if (fsm.State == (int)RtState.Transfer)
      {
        _manualTransfer.Clear();
      }

      EFEM.PostMsg(EfemEntity.MSG.LED, LightType.RED, LightStatus.ON);
      return true;
    }

    /// <summary>
    /// Idle shows yellow only; Auto's entry action turns it back to green.
    /// </summary>
    private bool fEnterIdle(object[] param)
    {
      EFEM.PostMsg(EfemEntity.MSG.LED, LightType.YELLOW, LightStatus.ON);
      EFEM.PostMsg(EfemEntity.MSG.LED, LightType.GREEN, LightStatus.OFF);
      EFEM.PostMsg(EfemEntity.MSG.LED, LightType.RED, LightStatus.OFF);
      return true;
    }

    private bool fExitIdle(object[] param)
    {
      return true;
    }

    /// <summary>
    /// Returning false refuses the switch, so the machine stays in Auto while any job runs.
    /// </summary>
    private bool FsmStartSetManualMode(object[] objs)
    {
      if (_auto.HasJobRunning)
      {
        EV.PostWarningLog("System", "Can not change to manual mode, abort running job first");
        return false;
      }
      return true;
    }

    /// <summary>
    /// The message arguments are passed to AutoTransfer.Start. Anything other than RUN keeps the
    /// machine in Idle.
    /// </summary>
    private bool fStartAutoTransfer(object[] objs)
    {
      Result ret = _auto.Start(objs);
      return ret == Result.RUN;
    }

    /// <summary>
    /// Stays in Auto on every tick until the auto routine reports DONE. A FAIL result also just
    /// keeps the state here.
    /// </summary>
    private bool fAutoTransfer(object[] objs)
    {
      Result ret = _auto.Monitor();
      return ret == Result.DONE;
    }

    private bool fEnterAutoRunning(object[] objs)
    {
      EFEM.PostMsg(EfemEntity.MSG.LED, LightType.GREEN, LightStatus.ON);
      EFEM.PostMsg(EfemEntity.MSG.LED, LightType.YELLOW, LightStatus.OFF);
      return true;
    }

    /// <summary>
    /// Clearing on exit covers all three ways out of Auto, so fAbortAutoTransfer's Clear runs
    /// before this one.
    /// </summary>
    private bool fExitAutoTransfer(object[] objs)
    {
      _auto.Clear();
      return true;
    }

    private bool fAbortAutoTransfer(object[] objs)
    {
      _auto.Clear();
      return true;
    }

    /// <summary>
    /// A DONE at start, with nothing to return, is refused like FAIL, so the machine stays in Idle
    /// instead of entering ReturnWafer only to leave it at once.
    /// </summary>
    private bool FsmStartReturnWafer(object[] objs)
    {
      var ret = _returnWafer.Start(objs);
      if (ret == Result.FAIL || ret == Result.DONE)
      {
        return false;
      }
      return ret == Result.RUN;
    }

    /// <summary>
    /// FAIL posts ERROR and stays until that message moves the machine to Error; the exit action
    /// then clears the routine.
    /// </summary>
    private bool FsmMonitorReturnWafer(object[] objs)
    {
      Result ret = _returnWafer.Monitor(objs);
      if (ret == Result.FAIL)
      {
        PostMsg(MSG.ERROR);
        return false;
      }
      return ret == Result.DONE;
    }

    private bool FsmExitReturnWafer(object[] objs)
    {
      _returnWafer.Clear();
      return true;
    }

    /// <summary>
    /// Same rule as the return routine: only RUN enters Transfer. A move that fails or completes in
    /// Start leaves the machine in Idle.
    /// </summary>
    private bool fStartTransfer(object[] objs)
    {
      Result ret = _manualTransfer.Start(objs);
      if (ret == Result.FAIL || ret == Result.DONE)
      {
        return false;
      }
      return ret == Result.RUN;
    }

    private bool fTransfer(object[] objs)
    {
      Result ret = _manualTransfer.Monitor(objs);
      if (ret == Result.FAIL)
      {
        PostMsg(MSG.ERROR);
        return false;
      }
      return ret == Result.DONE;
    }

    private bool fExitTransfer(object[] objs)
    {
      _manualTransfer.Clear();
      return true;
    }

    /// <summary>
    /// Reset is sent to the PMs and the device manager in every state. Only from Error does the
    /// machine then move to Idle.
    /// </summary>
    private bool fStartReset(object[] objs)
    {
      //send reset to all module.
      PMA?.InvokeReset();
      PMB?.InvokeReset();

      Singleton<DeviceEntity>.Instance.PostMsg(DeviceEntityT<DeviceManager>.MSG.RESET);

      if (fsm.State == (int)RtState.Error)
        return true;
      else
        return false;
    }

    /// <summary>
    /// param[0] is the load port name posted by the LP1/LP2.Map handlers.
    /// </summary>
    private bool FsmMap(object[] param)
    {
      _auto.Map((string)param[0]);
      return true;
    }

    /// <summary>
    /// param[0] comes from args[0] of System.CreateJob and must be a Dictionary&lt;string,
    /// object&gt;; the other job handlers take a job name string.
    /// </summary>
    private bool FsmCreateJob(object[] param)
    {
      _auto.CreateJob((Dictionary<string, object>)param[0]);
      return true;
    }

    private bool FsmAbortJob(object[] param)
    {
      _auto.AbortJob((string)param[0]);
      return true;
    }

    private bool FsmStopJob(object[] param)
    {
      _auto.StopJob((string)param[0]);
      return true;
    }

    private bool FsmResumeJob(object[] param)
    {
      _auto.ResumeJob((string)param[0]);
      return true;
    }

    private bool FsmPauseJob(object[] param)
    {
      _auto.PauseJob((string)param[0]);
      return true;
    }

    private bool FsmStartJob(object[] param)
    {
      _auto.StartJob((string)param[0]);
      return true;
    }

    /// <summary>
    /// Clears only the routine that belongs to the current, pre-transition state. The target state
    /// then follows the table: Init when aborting from Homing, Idle otherwise.
    /// </summary>
    private bool FsmAbort(object[] param)
    {
      if (fsm.State == (int)RtState.Transfer)
      {
        _manualTransfer.Clear();
      }

      if (fsm.State == (int)RtState.Auto)
      {
        _auto.Clear();
      }

      if (fsm.State == (int)RtState.ReturnWafer)
      {
        _returnWafer.Clear();
      }
      return true;
    }

    /// <summary>
    /// Sends the wafer back to its recorded origin station and slot as a manual MoveWafer with
    /// default trailing arguments. So it only succeeds from Idle, and it is refused for load ports,
    /// invalid slots and empty slots. Log messages show the slot one-based.
    /// </summary>
    private bool InvokeReturnWafer(string arg1, object[] args)
    {
      ModuleName module = args[0].ToString().Converter();
      int slot = (int)args[1];
      if (module.IsLoadPort())
      {
        EV.PostInfoLog("System", $"Wafer already at LoadPort {module.ToString()} {slot + 1}, return operation is not valid");
        return false;
      }
      if (!WaferManager.Instance.IsWaferSlotLocationValid(module, slot))
      {
        EV.PostWarningLog("System", $"Invalid position，{module.ToString()}，{slot.ToString()}");
        return false;
      }

      var wafer = WaferManager.Instance.GetWafer(module, slot);

      if (wafer.IsEmpty)
      {
        EV.PostInfoLog("System", $"No wafer at {module.ToString()} {slot + 1}, return operation is not valid");
        return false;
      }

      return CheckToPostMessage((int)MSG.MoveWafer, module, slot, (ModuleName)wafer.OriginStation, wafer.OriginSlot, false, 0, false, 0);
    }

    /// <summary>
    /// Returns false only for an invalid location. An empty slot just logs an info line and still
    /// returns true. One wafer is deleted, starting at the given slot.
    /// </summary>
    private bool InvokeDeleteWafer(string arg1, object[] args)
    {
      ModuleName module = args[0].ToString().Converter();
      int slot = (int)args[1];
      if (WaferManager.Instance.IsWaferSlotLocationValid(module, slot))
      {
        if (WaferManager.Instance.CheckHasWafer(module, slot))
        {
          WaferManager.Instance.DeleteWafer(module, slot, 1);
          EV.PostMessage(nameof(ModuleName.System), EventEnum.WaferDelete, new object[] { module.ToString(), slot + 1 });
        }
        else
        {
          EV.PostInfoLog("System", $"No wafer at {module.ToString()} {slot + 1}, delete not valid");
        }
      }
      else
      {
        EV.PostWarningLog("System", $"Invalid position，{module.ToString()}，{slot.ToString()}");
        return false;
      }
      return true;
    }

    /// <summary>
    /// Creates a Normal wafer only in an empty, valid slot. An occupied slot logs info and still
    /// returns true, so only an invalid location returns false.
    /// </summary>
    private bool InvokeCreateWafer(string arg1, object[] args)
    {
      ModuleName module = args[0].ToString().Converter();
      int slot = (int)args[1];
      WaferStatus status = WaferStatus.Normal;
      if (WaferManager.Instance.IsWaferSlotLocationValid(module, slot))
      {
        if (WaferManager.Instance.CheckHasWafer(module, slot))
        {
          EV.PostInfoLog("System", $"{module} slot {slot} already has wafer.create wafer is not valid");
        }
        else if (WaferManager.Instance.CreateWafer(module, slot, status) != null)
        {
          EV.PostMessage(nameof(ModuleName.System), EventEnum.WaferCreate, new object[] { module.ToString(), slot + 1, status.ToString() });
        }
      }
      else
      {
        EV.PostWarningLog("System", $"Invalid position，{module.ToString()}，{slot.ToString()}");
        return false;
      }
      return true;
    }
  }
}
