/*
 * Runs the equipment front end's robot and its two aligners through a message-driven state machine
 * built around one shared Efem device object, which the two LoadportEntity children also use.
 * Operator commands subscribed in Init, and scheduler calls made through the Invoke methods, post
 * messages. The table in InitFsmMap sends each message from Idle to a busy state whose handler
 * queues work on the device, and entering that state runs the first queued action. Each later
 * ActionDone message either starts the next queued action or lets the state return to Idle. A
 * timer handler recovers stuck homing and mapping runs, and the FSM state is published to the data
 * center.
 */
using System;
using Aitex.Core.Common;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Fsm;
using Aitex.Core.RT.OperationCenter;
using Aitex.Core.RT.SCCore;
using Aitex.Core.RT.Event;
using Aitex.Core.Util;
using Aitex.Sorter.Common;
using Aitex.Core.RT.Log;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using Virgo_DCommon;
using Virgo_DRT.Device;
using Virgo_DRT.Device.YASKAWA;

namespace Virgo_DRT.Modules
{
    /// <summary>
    /// Implements IModuleEntity, so the scheduler can post work through the Invoke methods and poll
    /// for completion with CheckAcked, using the integer message id those methods return.
    /// </summary>
    class EfemEntity : Entity, IModuleEntity
    {
        #region Fsm Message
        public enum MSG
        {
            HomeAll,
            Pick,           //1
            Place,
            Align,
            ActionDone,
            RecHwMsg,   //5
            MoveCmd,
            LED,
            Recover,
            Goto,
            Error,  //10
            Online,
            CommReady,
            Lift,
            HomeAL,
            HomeRB,  //15
            Extend,
            Retract,
            PMLiftPinUp,
            PMLiftPinDown,
            AllLightsOFF,   //20
            Abort,
            /// <summary>
            /// The explicit value matches the next implicit one, so the values stay contiguous from
            /// 0. GetFsmLastMessage uses Map as its upper bound, so a new message added after Map
            /// would be logged as a bare number.
            /// </summary>
            Map = 22
        }
        #endregion

        public enum STATE
        {
            /// <summary>
            /// Unknown is the start state. Only CommReady leaves it, moving to Init, and from Init
            /// only HomeAll is accepted.
            /// </summary>
            Unknown,
            Initializing,
            Idle,
            Error,
            Picking,
            Placing,
            Aligning,
            Mapping,
            Init,
            Orgshing,
            Lifting,
            InitingAL,
            InitingRB,
            Extending,
            Retracting,
            SettingLamp
        }


        #region Properties

        public bool IsIdle
        {
            get { return fsm.State == (int)STATE.Idle; }
        }

        public bool IsError
        {
            get { return fsm.State == (int)STATE.Error; }
        }
        /// <summary>
        /// Unknown and Init both count as not yet homed, so a freshly built entity reads as neither
        /// idle nor busy.
        /// </summary>
        public bool IsInit
        {
            get { return fsm.State == (int)STATE.Unknown || fsm.State == (int)STATE.Init; }
        }

        /// <summary>
        /// Every state other than Unknown, Init, Idle and Error counts as busy; for example,
        /// SettingLamp during a lamp change makes this true.
        /// </summary>
        public bool IsBusy
        {
            get { return !IsInit && !IsError && !IsIdle; }
        }

        /// <summary>
        /// Written only by fnOnline, from the flag carried on the Online message.
        /// </summary>
        public bool IsOnline { get;internal set; }

        #endregion Properties
        private readonly string Name;
        private readonly Efem _efem;
        /// <summary>
        /// Both loadports share _efem with this entity, so their device actions run on the same
        /// controller object. NotifyLP relies on the fixed order of this array.
        /// </summary>
        private readonly LoadportEntity[] _lpms = new LoadportEntity[2];

        /// <summary>
        /// The loadports are built on _efem before the FSM map exists, but they are initialized
        /// only after InitFsmMap has run.
        /// </summary>
        public EfemEntity()
        {
            _efem = new Efem();
            _lpms[0] = new LoadportEntity(ModuleName.LoadPort1, _efem);
            _lpms[1] = new LoadportEntity(ModuleName.LoadPort2, _efem);
            Name = ModuleName.EFEM.ToString();
            InitFsmMap();

            _lpms[0].Initialize();
            _lpms[1].Initialize();
        }

        public void NotifyLP(ModuleName mod, LoadportEntity.MSG msg)
        {
            // The index is the module's enum value minus one, so LoadPort1 and LoadPort2 must map
            // to 0 and 1. Any other module goes outside the two-element array and throws.
            _lpms[(int)mod - 1].PostMsg(msg);
        }

        /// <summary>
        /// Registers operator commands that only post FSM messages, without first checking them
        /// against the current state. The state table later decides whether each message is acted
        /// on.
        /// </summary>
        protected override bool Init()
        {
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.Efem, EfemOperation.HomeAll), (string cmd, object[] args) =>
                {
                    PostMsg(MSG.HomeAll);
                    return true;
                });
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.Efem, EfemOperation.RecoverError), (string cmd, object[] args) =>
                {
                    PostMsg(MSG.Recover);
                    return true;
                });
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.Efem, EfemOperation.AllLightsOFF), (string cmd, object[] args) =>
                {
                    PostMsg(MSG.AllLightsOFF);
                    return true;
                });
            OP.Subscribe(string.Format("{0}.Online", ModuleName.Efem), (string cmd, object[] args) =>
                {
                    // The Online command always posts true, whatever arguments it receives.
                    PostMsg(MSG.Online, true);
                    return true;
                });
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.RB1, EfemOperation.Pick), (string cmd, object[] args) =>
                {
                    // Operator picks and places always use hand A. The command arguments are taken
                    // as module, slot and wafer size, in that order, and are reordered here to
                    // match fnPick and fnPlace.
                    PostMsg(MSG.Pick, args[0], args[1], Hand.A, args[2]);
                    return true;
                });
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.RB1, EfemOperation.Place), (string cmd, object[] args) =>
                {
                    PostMsg(MSG.Place, args[0], args[1], Hand.A, args[2]);
                    return true;
                });
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.RB1, EfemOperation.Extend), (string cmd, object[] args) =>
                {
                    PostMsg(MSG.Extend, args[0], args[1]);
                    return true;
                });
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.RB1, EfemOperation.Retract), (string cmd, object[] args) =>
            {
                PostMsg(MSG.Retract, args[0], args[1]);
                return true;
            });
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.RB1, EfemOperation.Abort), (string cmd, object[] args) =>
                {
                    PostMsg(MSG.Abort);
                    return true;
                });
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.RB1, EfemOperation.HomeAll), (string cmd, object[] args) =>
                {
                    PostMsg(MSG.HomeRB);
                    return true;
                });
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.AL1, EfemOperation.HomeAll), (string cmd, object[] args) =>
                {
                    // Aligner homing, align and lift commands pass the target aligner module as
                    // the first parameter, so the shared handlers know which unit to act on.
                    PostMsg(MSG.HomeAL, ModuleName.AL1);
                    return true;
                });
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.AL2, EfemOperation.HomeAll), (string cmd, object[] args) =>
                {
                    PostMsg(MSG.HomeAL, ModuleName.AL2);
                    return true;
                });
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.AL1, EfemOperation.Align), (string cmd, object[] args) =>
                {
                    PostMsg(MSG.Align, ModuleName.AL1, args[0]);
                    return true;
                });
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.AL2, EfemOperation.Align), (string cmd, object[] args) =>
                {
                    PostMsg(MSG.Align, ModuleName.AL2, args[0]);
                    return true;
                });
            OP.Subscribe(string.Format("{0}.{1}", ModuleName.AL1, EfemOperation.Lift), (string cmd, object[] args) =>
                {
                    PostMsg(MSG.Lift, ModuleName.AL1);
                    return true;
                });

            OP.Subscribe(string.Format("{0}.{1}", ModuleName.AL2, EfemOperation.Lift), (string cmd, object[] args) =>
                {
                    PostMsg(MSG.Lift, ModuleName.AL2);
                    return true;
                });

            // Publishes the current state, previous state and last message as readable names for
            // display.
            DATA.Subscribe(Name + ".FsmState", () => ((STATE)fsm.State).ToString());
            DATA.Subscribe(Name + ".FsmPrevState", () => ((STATE)fsm.PrevState).ToString());
            DATA.Subscribe(Name + ".FsmLastMessage", GetFsmLastMessage);

            return true;
        }

        private void InitFsmMap()
        {
            // The machine starts in Unknown.
            fsm = new StateMachine<EfemEntity>("EFEM", (int)STATE.Unknown, 50);

            // These transitions apply in every state. Timer ticks and hardware messages keep the
            // state, while Recover forces Idle and Error forces Error, even in the middle of an
            // action.
            AnyStateTransition(FSM_MSG.TIMER, fnMonitor, FSM_STATE.SAME);
            AnyStateTransition(MSG.RecHwMsg, fnRecMsg, FSM_STATE.SAME);
            AnyStateTransition(MSG.LED, fnSetLED, STATE.SettingLamp);
            AnyStateTransition(MSG.AllLightsOFF, fnTurnOffLED, STATE.SettingLamp);
            AnyStateTransition(MSG.Recover, fnRecover, STATE.Idle);
            AnyStateTransition(MSG.Error, fnError, STATE.Error);
            AnyStateTransition(MSG.Online, fnOnline, FSM_STATE.SAME);
            AnyStateTransition(MSG.Abort, fnAbortRobot, FSM_STATE.SAME);

            // Entering each busy state runs the first action queued by the transition handler, so
            // handlers such as fnPick only queue work. Some states also run the next action on
            // exit.
            EnterExitTransition(STATE.Initializing, fnEnterExecute, FSM_MSG.NONE, fnExitExecute);
            EnterExitTransition(STATE.InitingRB, fnEnterExecute, FSM_MSG.NONE, null);
            EnterExitTransition(STATE.InitingAL, fnEnterExecute, FSM_MSG.NONE, null);
            EnterExitTransition(STATE.Picking, fnEnterExecute, FSM_MSG.NONE, fnExitExecute);
            EnterExitTransition(STATE.Placing, fnEnterExecute, FSM_MSG.NONE, fnExitExecute);
            EnterExitTransition(STATE.Extending, fnEnterExecute, FSM_MSG.NONE, fnExitExecute);
            EnterExitTransition(STATE.Retracting, fnEnterExecute, FSM_MSG.NONE, fnExitExecute);
            EnterExitTransition(STATE.Lifting, fnEnterExecute, FSM_MSG.NONE, null);
            EnterExitTransition(STATE.Aligning, fnEnterExecute, FSM_MSG.NONE, null);
            EnterExitTransition(STATE.SettingLamp, fnEnterExecute, FSM_MSG.NONE, null);
            EnterExitTransition(STATE.Mapping, fnEnterExecute, FSM_MSG.NONE, fnExitExecute);

            Transition(STATE.Unknown, MSG.CommReady, null, STATE.Init);

            // Homing takes two ActionDone messages: the first moves Initializing to Orgshing with
            // no handler, and only the second, handled by fnActionDone, reaches Idle.
            Transition(STATE.Init, MSG.HomeAll, fnHomeAll, STATE.Initializing);
            Transition(STATE.Idle, MSG.HomeAll, fnHomeAll, STATE.Initializing);
            Transition(STATE.Initializing, MSG.ActionDone, null, STATE.Orgshing);
            Transition(STATE.Orgshing, MSG.ActionDone, fnActionDone, STATE.Idle);
            Transition(STATE.Idle, MSG.HomeRB, fnHomeRobot, STATE.InitingRB);
            Transition(STATE.InitingRB, MSG.ActionDone, null, STATE.Idle);
            Transition(STATE.SettingLamp, MSG.ActionDone, fnSetLampDone, STATE.Idle);

            Transition(STATE.Idle, MSG.Pick, fnPick, STATE.Picking);
            Transition(STATE.Picking, MSG.ActionDone, fnActionDone, STATE.Idle);
            // While a pick or place is running, lift-pin reports mark the matching action complete
            // and continue the queue through fnPmPinUp or fnPmPinDown.
            Transition(STATE.Picking, MSG.PMLiftPinUp, fnPmPinUp, STATE.Idle);
            Transition(STATE.Picking, MSG.PMLiftPinDown, fnPmPinDown, STATE.Idle);

            Transition(STATE.Idle, MSG.Place, fnPlace, STATE.Placing);
            Transition(STATE.Placing, MSG.ActionDone, fnActionDone, STATE.Idle);
            Transition(STATE.Placing, MSG.PMLiftPinUp, fnPmPinUp, STATE.Idle);
            Transition(STATE.Placing, MSG.PMLiftPinDown, fnPmPinDown, STATE.Idle);

            Transition(STATE.Idle, MSG.Extend, fnExtend, STATE.Extending);
            Transition(STATE.Extending, MSG.ActionDone, fnActionDone, STATE.Idle);
            Transition(STATE.Idle, MSG.Retract, fnRetract, STATE.Retracting);
            Transition(STATE.Retracting, MSG.ActionDone, fnActionDone, STATE.Idle);
            Transition(STATE.Idle, MSG.Map, fnMap, STATE.Mapping);
            Transition(STATE.Mapping, MSG.ActionDone, fnActionDone, STATE.Idle);

            Transition(STATE.Idle, MSG.HomeAL, fnHomeAligner, STATE.InitingAL);
            Transition(STATE.InitingAL, MSG.ActionDone, fnActionDone, STATE.Idle);
            Transition(STATE.Idle, MSG.Lift, fnLift, STATE.Lifting);
            Transition(STATE.Lifting, MSG.ActionDone, fnActionDone, STATE.Idle);
            Transition(STATE.Idle, MSG.Align, fnAlign, STATE.Aligning);
            Transition(STATE.Aligning, MSG.ActionDone, fnActionDone, STATE.Idle);

            // Registers the name of every state and message with the FSM so its logs show names
            // instead of numbers.
            EnumLoop<STATE>.ForEach(item => { fsm.MapState((int)item, item.ToString()); });
            EnumLoop<MSG>.ForEach(item => { fsm.MapMessage((int)item, item.ToString()); });
        }



        private bool fnHomeAll(object[] param)
        {
            // Pending actions are cleared before homing is queued, so work left from an earlier
            // operation cannot run after entry into Initializing starts execution.
            _efem.ClearActions();
            _efem.HomeAll();
            return true;
        }

        private bool fnHomeRobot(object[] param)
        {
            _efem.Home(ModuleName.EfemRobot);
            return true;
        }

        private bool fnHomeAligner(object[] param)
        {
            // The module may arrive as a name string from an operator command or as a ModuleName
            // from code. Any other type throws before the device is touched.
            ModuleName name = ModuleName.Efem;
            if (param[0] is string)
                name = ModuleNameString.ToEnum(param[0] as string);
            else if (param[0] is ModuleName)
                name = (ModuleName)param[0];
            else
                throw new ArgumentException("Argument error");
            _efem.Home(name);
            return true;
        }
        /// <summary>
        /// Runs the next queued device action. The same body serves as both entry and exit handler
        /// for the busy states.
        /// </summary>
        private bool fnEnterExecute(object[] param)
        {
            _efem.ExecuteAction();
            return false;
        }

        private bool fnExitExecute(object[] param)
        {
            _efem.ExecuteAction();
            return false;
        }

        /// <summary>
        /// Decides from the completed operation whether the busy state may end. A completed Extend
        /// while Placing always starts the next action and returns false. While Picking it does so
        /// only if actions remain. Every other operation returns true.
        /// </summary>
        private bool fnActionDone(object[] param)
        {
            try
            {
                // An empty parameter array or a value that is not an EfemOperation throws here.
                // That is handled by the catch below, which logs an alarm and returns true.
                EfemOperation content = (EfemOperation)param[0];
                if (content == EfemOperation.Extend)
                {
                    if (fsm.State == (int)STATE.Placing)
                    {
                        _efem.ExecuteAction();
                        return false;
                    }
                    else if (fsm.State == (int)STATE.Picking)
                    {
                        if (_efem.HasActions)
                        {
                            _efem.ExecuteAction();
                            return false;
                        }
                        return true;
                    }
                }


                return true;
            }
            catch (Exception ex)
            {
                EV.PostAlarmLog(ModuleName.Efem.ToString(), ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Posts a message only if the current state has a transition for it; otherwise it logs a
        /// warning and returns false. For example, InvokePick while Picking is refused, because
        /// only Idle has a Pick transition.
        /// </summary>
        public bool CheckToPostMessage(int msg, params object[] args)
        {
            if (!fsm.FindTransition(fsm.State, msg))
            {
                EV.PostWarningLog(Name, string.Format("{0} is in {1} state，can not do {2}", Name, (STATE)fsm.State, (MSG)msg));
                return false;
            }
            // Running is set before the message is queued, so the entity is marked running by the
            // time the FSM handles it.
            Running = true;
            fsm.PostMsg(msg, args);
            return true;
        }

        private bool fnRecMsg(object[] param)
        {
            // Hardware text is passed on to the device object to parse. A null parameter array, or
            // a missing device, returns false.
            if (param == null)
                return false;
            string msg = param[0] as string;
            if (_efem != null)
            {
                _efem.ReceiveMessage(msg);
                return true;
            }
            return false;

        }

        /// <summary>
        /// Runs on every FSM timer tick. Initializing or Mapping that lasts past 60000 of the FSM's
        /// elapsed-time units posts Recover, which clears the queue and forces Idle.
        /// </summary>
        private bool fnMonitor(object[] param)
        {
            if ((STATE)fsm.State == STATE.Initializing ||
                (STATE)fsm.State == STATE.Mapping)
            {
                if (fsm.ElapsedTime > 60000)
                {
                    PostMsg(MSG.Recover);
                }
            }
            if ((STATE)fsm.State == STATE.Aligning)
            {
                // An align that lasts past 10000 raises an alarm and fakes completion with an
                // Aligning ActionDone. fnActionDone returns true for that operation, so the state
                // falls back to Idle.
                if (fsm.ElapsedTime > 10000)
                {
                    EV.PostAlarmLog(ModuleName.Aligner1.ToString(), "Align timeout");
                    PostMsg(MSG.ActionDone, EfemOperation.Aligning);
                }
            }
            return true;
        }

        private bool fnOnline(object[] param)
        {
            // The parameter must be a boxed bool; the operator command always supplies true.
            bool online = (bool)param[0];
            IsOnline = online;

            if (_efem != null)
            {
                _efem.SetOnline(online);
            }


            return true;
        }

        /// <summary>
        /// Turns the FSM's last message id into a name for display. For example, 21 gives "Abort",
        /// the timer id gives "Timer", and any other id outside 0 to 22 is shown as its number.
        /// </summary>
        private string GetFsmLastMessage()
        {
            int idx = fsm.LastMsg;
            if (idx >= 0 && idx <= (int)MSG.Map)
                return ((MSG)idx).ToString();
            else if (idx == (int)FSM_MSG.TIMER)
                return "Timer";
            else
                return idx.ToString();
        }


        private bool fnError(object[] param)
        {
            // Entering Error needs no device work. The state change alone is what IsError and
            // IsBusy report.
            return true;
        }

        private bool fnRecover(object[] param)
        {
            // The order matters: queued actions and the device error are cleared before execution
            // starts again, and the move to Idle comes from the any-state transition for Recover.
            _efem.ClearActions();
            _efem.ClearError();
            _efem.ExecuteAction();


            return true;
        }

        private bool fnAbortRobot(object[] param)
        {
            // Queues a robot abort and runs it at once without changing state, so the current busy
            // state stays until its own completion arrives.
            _efem.AbortRobot();
            _efem.ExecuteAction();
            return true;
        }
        private bool fnSetLED(object[] param)
        {
            // The two parameters must be a boxed LightType and a boxed LightStatus. Entry into
            // SettingLamp then runs the queued lamp action.
            LightType light = (LightType)param[0];
            LightStatus status = (LightStatus)param[1];
            _efem.SetLamp(light, status);
            return true;
        }
        private bool fnTurnOffLED(object[] param)
        {
            _efem.TurnOffAllLamps();
            return true;
        }
        private bool fnSetLampDone(object[] param)
        {
            // Lamp changes can queue several actions. Each ActionDone starts the next one, and
            // only an empty queue returns true to allow Idle.
            if (_efem.HasActions)
            {
                _efem.ExecuteAction();
                return false;
            }
            else
            {
                return true;
            }
        }

        private bool fnPick(object[] param)
        {
            ModuleName name = ModuleName.Efem;
            if (param[0] is string)
                name = ModuleNameString.ToEnum(param[0] as string);
            else if (param[0] is ModuleName)
                name = (ModuleName)param[0];
            else
                throw new ArgumentException("Argument error");
            // The slot must be boxed as an int, because unboxing a long or a string throws. It is
            // then narrowed to a byte without a range check.
            byte slot = (byte)(int)param[1];
            Hand hand = (Hand)param[2];

            // The wafer size may be an enum value or its name. A name that fails to parse, or any
            // other type, leaves WS0.
            WaferSize waferSize = WaferSize.WS0;
            if (param[3] is string)
            {
                WaferSize tmpSize;
                if (Enum.TryParse(param[3] as string, out tmpSize))
                    waferSize = tmpSize;
            }
            else if (param[3] is WaferSize)
            {
                waferSize = (WaferSize)param[3];
            }
            // The pick moves from the source module and slot to the robot. The hand value also
            // serves as the robot-side slot, so hand A and hand B land in different robot slots.
            MoveParam mp = new MoveParam(name, slot, ModuleName.EfemRobot, (byte)hand, hand, waferSize);
            _efem.Pick(mp);
            return true;
        }

        private bool fnPlace(object[] param)
        {
            ModuleName name = ModuleName.Efem;
            if (param[0] is string)
                name = ModuleNameString.ToEnum(param[0] as string);
            else if (param[0] is ModuleName)
                name = (ModuleName)param[0];
            else
                throw new ArgumentException("Argument error");
            byte slot = (byte)(int)param[1];
            Hand hand = (Hand)param[2];
            WaferSize waferSize = WaferSize.WS0;
            if (param[3] is string)
            {
                WaferSize tmpSize;
                if (Enum.TryParse(param[3] as string, out tmpSize))
                    waferSize = tmpSize;
            }
            else if (param[3] is WaferSize)
            {
                waferSize = (WaferSize)param[3];
            }

            // The place uses the reverse route of a pick, from robot slot (hand) to the target
            // module and slot.
            MoveParam mp = new MoveParam(ModuleName.EfemRobot, (byte)hand, name, slot, hand, waferSize);
            _efem.Place(mp);
            return true;
        }

        private bool fnExtend(object[] param)
        {
            ModuleName name = ModuleName.Efem;

            if (param[0] is string)
                name = ModuleNameString.ToEnum(param[0] as string);
            else if (param[0] is ModuleName)
                name = (ModuleName)param[0];
            else
                throw new ArgumentException("Argument error");

            ExtendParam ep = new ExtendParam
            {
                Module = name,
                Pos = (ExtendPos)Enum.Parse(typeof(ExtendPos), param[1] as string)
            };
            _efem.Extend(ep);
            return true;
        }

        private bool fnRetract(object[] param)
        {
            ModuleName name = ModuleName.Efem;

            if (param[0] is string)
                name = ModuleNameString.ToEnum(param[0] as string);
            else if (param[0] is ModuleName)
                name = (ModuleName)param[0];
            else
                throw new ArgumentException("Argument error");

            ExtendParam ep = new ExtendParam
            {
                Module = name,
                Pos = (ExtendPos)Enum.Parse(typeof(ExtendPos), param[1] as string)
            };

            _efem.Retract(ep);
            return true;
        }

        private bool fnPmPinUp(object[] param)
        {
            // The parameter must be a boxed ushort naming the action to mark complete. If more
            // actions are queued, the next one runs and false is returned; otherwise true allows
            // Idle.
            _efem.UpdateStatus((ushort)param[0], ActionStatus.Completed);
            if (_efem.HasActions)
            {
                _efem.ExecuteAction();
                return false;
            }
            else
            {
                return true;
            }
        }

        private bool fnPmPinDown(object[] param)
        {
            _efem.UpdateStatus((ushort)param[0], ActionStatus.Completed);
            if (_efem.HasActions)
            {
                _efem.ExecuteAction();
                return false;
            }
            else
            {
                return true;
            }
        }


        private bool fnLift(object[] param)
        {
            ModuleName name = ModuleName.Efem;
            if (param[0] is string)
                name = ModuleNameString.ToEnum(param[0] as string);
            else if (param[0] is ModuleName)
                name = (ModuleName)param[0];
            else
                throw new ArgumentException("Argument error");
            // Raises the lift pins of the named aligner. Entry into Lifting then executes it, and
            // its ActionDone returns to Idle.
            _efem.SetPinUp(name);
            return true;
        }

        private bool fnAlign(object[] param)
        {
            ModuleName name = ModuleName.Efem;
            if (param[0] is string)
                name = ModuleNameString.ToEnum(param[0] as string);
            else if (param[0] is ModuleName)
                name = (ModuleName)param[0];
            else
                throw new ArgumentException("Argument error");

            // The second parameter is read as a wafer size, using the same string-or-enum rule as
            // fnPick, and falls back to WS0 for any other type.
            WaferSize waferSize = WaferSize.WS0;
            if (param[1] is string)
            {
                WaferSize tmpSize;
                if (Enum.TryParse(param[1] as string, out tmpSize))
                    waferSize = tmpSize;
            }
            else if (param[1] is WaferSize)
            {
                waferSize = (WaferSize)param[1];
            }
            // The constant 1000 is passed unchanged to the device's align call.
            _efem.Align(name, 1000, waferSize);
            return true;
        }

        private bool fnMap(object[] param)
        {
            ModuleName name = ModuleName.Efem;
            if (param[0] is string)
                name = ModuleNameString.ToEnum(param[0] as string);
            else if (param[0] is ModuleName)
                name = (ModuleName)param[0];
            else
                throw new ArgumentException("Argument error");
            // Queues a slot map of the named module. Entry into Mapping executes it, and fnMonitor
            // recovers it if Mapping runs past its time limit.
            _efem.Map(name);
            return true;
        }



        public int Invoke(string function, params object[] args)
        {
            // Only "Home" is recognised; it posts HomeAll through the state check and returns its
            // message id. Any other name returns FSM_MSG.NONE.
            switch (function)
            {
                case "Home":
                    CheckToPostMessage((int)MSG.HomeAll);
                    return (int)MSG.HomeAll;

                default:
                    return (int)FSM_MSG.NONE;
            }
        }

        /// <summary>
        /// 判断某个调度指令是否已完成
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public bool CheckAcked(int msg)
        {
            // Takes the message id returned by one of the Invoke methods and asks the FSM whether
            // that message has been executed.
            return fsm.CheckExecuted(msg);
        }

        internal void InvokeReset()
        {
            // Posts Recover directly rather than through CheckToPostMessage. This needs no state
            // check, because Recover is an any-state transition.
            PostMsg(MSG.Recover);
        }

        public int InvokeAlign(string module, float time)
        {
            // Returns the Align message id for CheckAcked polling when the post is accepted, or
            // FSM_MSG.NONE when the current state refuses it.
            if (CheckToPostMessage((int)MSG.Align, module, time))
                return (int)MSG.Align;
            return (int)FSM_MSG.NONE;
        }

        public int InvokePick(ModuleName source, int slot, Hand hand, WaferSize size)
        {
            // Unlike the operator Pick command, the caller chooses the hand here. The slot is
            // boxed as an int, which is the type fnPick requires.
            if (CheckToPostMessage((int)MSG.Pick, source, slot, hand, size))
                return (int)MSG.Pick;
            return (int)FSM_MSG.NONE;
        }

        public int InvokePlace(ModuleName target, int slot, Hand hand, WaferSize size )
        {
            if (CheckToPostMessage((int)MSG.Place, target, slot, hand, size))
                return (int)MSG.Place;
            return (int)FSM_MSG.NONE;
        }

        public int InvokeMap(string target)
        {
            if (CheckToPostMessage((int)MSG.Map, target))
                return (int)MSG.Map;
            return (int)FSM_MSG.NONE;
        }

        public bool IsPrepareTransferReady(ModuleName module, EnumTransferType type, int slot)
        {
            // Pick and place need the same readiness: the module reports a cassette present and
            // its slots mapped. Any other transfer type returns false.
            if (type == EnumTransferType.LoaderPick)
            {
                return _efem[module].HasCassette && _efem[module].IsMapped;
            }

            if (type == EnumTransferType.LoaderPlace)
            {
                return _efem[module].HasCassette && _efem[module].IsMapped;
            }

            return false;
        }

        internal bool CheckReadyRunNewJob(ModuleName module)
        {
            // Uses the same cassette-present-and-mapped check as IsPrepareTransferReady, read from
            // the device object's view of the module.
            return _efem[module].HasCassette && _efem[module].IsMapped;
        }

        internal bool CheckReadyTransfer(ModuleName module)
        {
            return _efem[module].HasCassette && _efem[module].IsMapped;
        }
    }
}
