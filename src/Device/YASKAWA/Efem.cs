/*
 * Drives a front-end with two loadports and two process chambers by turning requests into queued
 * actions and reacting to the replies the message handler raises. Pick and Place expand a chamber
 * transfer into several pin and extend steps and publish the move in progress; other requests
 * queue one action each. Incoming text goes from ReceiveMessage to the handler, which fires
 * command, event and error callbacks. Command replies update the first matching unfinished action
 * and notify the route manager, system events refresh sensor triggers, door states and the signal
 * tower, and errors mark the device as failed.
 */
using System;
using System.Collections;

using Aitex.Sorter.Common;
using Aitex.Core.RT.Event;
using MECF.Framework.Common.Equipment;
using Virgo_DCommon;
using Virgo_DRT.Devices;
using Virgo_DRT.Modules;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.Common;
using Aitex.Core.Common.DeviceData;
using Aitex.Core.Util;
using MECF.Framework.Common.SubstrateTrackings;
using Aitex.Core.RT.Device;

namespace Virgo_DRT.Device.YASKAWA
{
    sealed class Efem : EfemBase, IEfem
    {
        //attributes 
        readonly JetPM[] _pm = new JetPM[2];
        /// <summary>
        /// Slot 0 holds LoadPort1 and slot 1 LoadPort2, matching the subtract-one lookup used by
        /// the indexer, Map and GetLoadport.
        /// </summary>
        readonly Loadport[] _LPMs = new Loadport[2];
        private readonly SignalTower _signalT = new SignalTower();
        /// <summary>
        /// Published as EfemRobot.RobotMoveAction, for example "PMA.Picking"; set when a pick or
        /// place is queued and reset to "System.None" when any command completes.
        /// </summary>
        string _robotMoveAction;

        public override ILoadport this[ModuleName mod]
        {
            get
            {
                if (!ModuleHelper.IsLoadPort(mod))
                    throw new ApplicationException(string.Format("{0} is NOT Loadport", mod));
                // Only loadport modules get this far; any other module throws before the array is
                // indexed.
                return _LPMs[(int)mod - 1];
            }
        }

        // setter and getter
        private LidState _CassetteDoor;
        public LidState CassetteDoor
        {
            get { return _CassetteDoor; }
            set
            {
                _CassetteDoor = value;
                // CLK is fed true when the door reads Closed, so the trigger follows changes
                // between closed and not closed; a warning is logged on T and an info entry on R.
                _bCassetteDoorTrig.CLK = _CassetteDoor == LidState.Closed;
                if (_bCassetteDoorTrig.T)
                {
                    EV.PostWarningLog(Module.ToString(),"前门被打开");
                }
                if (_bCassetteDoorTrig.R)
                {
                    EV.PostInfoLog(Module.ToString(), "前门被关闭");
                }
            }
        }

        private LidState _SideDoor;
        public LidState SideDoor
        {
            get { return _SideDoor;}
            set
            {
                _SideDoor = value;

                // Same edge handling as CassetteDoor, with a trigger of its own so the two doors
                // do not affect each other.
                _bSideDoorTrig.CLK = _SideDoor == LidState.Closed;

                if (_bSideDoorTrig.T)
                {
                    EV.PostWarningLog(Module.ToString(), "侧门被打开");
                }
                if (_bSideDoorTrig.R)
                {
                    EV.PostInfoLog(Module.ToString(), "侧门被关闭");
                }
            }
        }

        /// <summary>
        /// Clocked from bits of the SYSTEM status word in MsgOnEventUpdated.
        /// </summary>
        F_TRIG _bSysVacPressure1 = new F_TRIG();
        F_TRIG _bSysCompressedAirPressure = new F_TRIG();
        R_TRIG _bFlowGaugeSensor = new R_TRIG();
        R_TRIG _bLeakageSensor = new R_TRIG();
        F_TRIG _bDiffPressureSensorSetting1 = new F_TRIG();
        F_TRIG _bDiffPressureSensorSetting2 = new F_TRIG();
        F_TRIG _bIonizerAlarm = new F_TRIG();
        F_TRIG _bFFuAlarm = new F_TRIG();
        F_TRIG _bAreaSensor = new F_TRIG();
        F_TRIG _bModeSwitch = new F_TRIG();

        RD_TRIG _bCassetteDoorTrig = new RD_TRIG();
        RD_TRIG _bSideDoorTrig = new RD_TRIG();

        public Efem()
        {
            Module = ModuleName.EfemRobot;
            // binding pm
            _pm[0] = DEVICE.GetDevice<JetPM>(ModuleName.PMA.ToString());
            _pm[1] = DEVICE.GetDevice<JetPM>(ModuleName.PMB.ToString());

            _comm = new EfemComm();
            _LPMs[0] = new Loadport(ModuleName.LoadPort1, this);
            _LPMs[1] = new Loadport(ModuleName.LoadPort2, this);
            // The handler receives this object so it can send through Comm; its three events come
            // back into the private callbacks below.
            _msgHandler = new MessageHandler(this);
            _msgHandler.CommandUpdated += MsgOnCommandUpdated;
            _msgHandler.EventUpdated += MsgOnEventUpdated;
            _msgHandler.ErrorOccurred += MsgOnErrorOccurred;

            // Registers tracking slots: one wafer slot each for the robot and both aligners, 25
            // per loadport, and one carrier slot per loadport.
            CarrierManager.Instance.SubscribeLocation(ModuleName.LoadPort1.ToString(), 01);
            CarrierManager.Instance.SubscribeLocation(ModuleName.LoadPort2.ToString(), 01);

            WaferManager.Instance.SubscribeLocation(ModuleName.EfemRobot, 01);
            WaferManager.Instance.SubscribeLocation(ModuleName.Aligner1, 01);
            WaferManager.Instance.SubscribeLocation(ModuleName.Aligner2, 01);
            WaferManager.Instance.SubscribeLocation(ModuleName.LoadPort1, 25);
            WaferManager.Instance.SubscribeLocation(ModuleName.LoadPort2, 25);

            DATA.Subscribe("EfemRobot.RobotMoveAction", () => _robotMoveAction);
            DATA.Subscribe("LP1.WaferSize", () => _LPMs[0].WaferSize.ToString());
            DATA.Subscribe("LP1.CassetteState", () => _LPMs[0].HasCassette ? LoadportCassetteState.Placed : LoadportCassetteState.NoCassette);
            DATA.Subscribe("LP2.WaferSize", () => _LPMs[1].WaferSize.ToString());
            DATA.Subscribe("LP2.CassetteState", () => _LPMs[1].HasCassette ? LoadportCassetteState.Placed : LoadportCassetteState.NoCassette);
            DATA.Subscribe("Aligner1.WaferSize", () => WaferManager.Instance.GetWafer(ModuleName.Aligner1, 0).Size.ToString());
            DATA.Subscribe("Aligner2.WaferSize", () => WaferManager.Instance.GetWafer(ModuleName.Aligner2, 0).Size.ToString());
            DATA.Subscribe("EfemRobot.WaferSize", () => WaferManager.Instance.GetWafer(ModuleName.EfemRobot, 0).Size.ToString());
            DATA.Subscribe("EFEM.CassetteDoor", () => this.CassetteDoor);

            // Primes both door triggers as closed, so the first door report is compared against a
            // closed state.
            _bCassetteDoorTrig.CLK = true;
            _bSideDoorTrig.CLK = true;
        }

        public void HomeAll()
        {
            // Both steps are queued under SystemInit, so their completion is reported to the route
            // manager as an EFEM ActionDone.
            AddAction(new HomeAllAction(this, ModuleName.SystemInit));
            AddAction(new OrgshAction(this, ModuleName.SystemInit));
        }

        // Module homing
        public void Home(ModuleName mod)
        {
            AddAction(new HomeModuleAction(this, mod));
        }

        // clear errors detected in hardwares
        public void ClearError()
        {
            AddAction(new ClearErrorAction(this));
        }

        public void AbortRobot()
        {
            AddAction(new AbortAction(this));
        }

        // PM1 ~ PM2
        public void Pick(MoveParam mp)
        {
            // check if target is PM?
            if (ModuleHelper.IsPm(mp.SrcModule))
            {
                var pm = GetPM(mp.SrcModule);
                // With the slit door shut an alarm is logged and nothing at all is queued.
                if (!pm.CheckSlitDoorOpen())
                {
                    EV.PostAlarmLog(pm.Module.ToString(), "Slit 门必须打开");
                    return;
                }
                //check pm lifter
                AddAction(new PinAction(mp.SrcModule, pm, MovementPosition.Up, false));
                // With the pin step above, a chamber pick is queued as pins Up, extend to GB, pins
                // Down, extend to G4, each started later by ExecuteAction.
                AddAction(new ExtendAction(this, new ExtendParam
                {
                    Module = mp.SrcModule,
                    Pos = ExtendPos.GB
                }));

                _robotMoveAction = string.Format("{0}.Picking", mp.SrcModule);
                AddAction(new PinAction(mp.SrcModule, pm, MovementPosition.Down, true));
                AddAction(new ExtendAction(this, new ExtendParam
                {
                    Module = mp.SrcModule,
                    Pos = ExtendPos.G4
                }));
            }
            else
            {
                // Any other source is picked with a single PickAction.
                _robotMoveAction = string.Format("{0}.Picking", mp.SrcModule);
                AddAction(new PickAction(this, mp));
            }
        }

        // PM1 ~ PMx
        public void Place(MoveParam mp)
        {
            //check if target is PM?
            if (ModuleHelper.IsPm(mp.DestModule))
            {
                var pm = GetPM(mp.DestModule);

                if (!pm.CheckSlitDoorOpen())
                {
                    EV.PostAlarmLog(pm.Module.ToString(), "Slit 门必须打开");
                    return;
                }
                // A chamber place is queued as extend to PB, pins Up, extend to P4, then pins
                // Down.
                AddAction(new ExtendAction(this, new ExtendParam
                {
                    Module = mp.DestModule,
                    Pos = ExtendPos.PB
                }));

                _robotMoveAction = string.Format("{0}.Placing", mp.DestModule);
                AddAction(new PinAction(mp.DestModule, pm, MovementPosition.Up, true));
                AddAction(new ExtendAction(this, new ExtendParam
                {
                    Module = mp.DestModule,
                    Pos = ExtendPos.P4
                }));
                AddAction(new PinAction(mp.DestModule, pm, MovementPosition.Down, false)); //降low
            }
            else
            {
                _robotMoveAction = string.Format("{0}.Placing", mp.DestModule);
                AddAction(new PlaceAction(this, mp));
            }
        }

        // extend robot
        public void Extend(ExtendParam ep)
        {
            AddAction(new ExtendAction(this, ep));
        }

        // retract robot
        public void Retract(ExtendParam ep)
        {
            AddAction(new ExtendAction(this, ep));
        }

        public void Map(ModuleName mod)
        {
            // Mapping is handed straight to the loadport instead of being queued, using the same
            // subtract-one slot lookup.
            _LPMs[(int)mod - 1].Map();
        }

        // Lift EFEM Robot
        public void SetPinUp(ModuleName mod)
        {
            AddAction(new LiftAction(this, mod));
        }


        public void Align(ModuleName mod, float delayTime, WaferSize size)
        {
            AddAction(new AlignAction(this, mod, size));
        }

        // 点灯
        public void SetLamp(LightType light, LightStatus status)
        {
            AddAction(new LedAction(this, light, status));
        }

        public void TurnOffAllLamps()
        {
            // Queues one OFF action for each value of LightType.
            foreach (LightType light in Enum.GetValues(typeof(LightType)))
                AddAction(new LedAction(this, light, LightStatus.OFF));
        }

        // parse input string and call related object's interface accordingly
        public override void ReceiveMessage(string sRec)
        {
            _msgHandler.ReceiveMessage(sRec);
        }

        public override void SetOnline(ModuleName mod, bool online)
        {
            // Goes through the indexer, so a module that is not a loadport throws here.
            this[mod].SetOnline(online);
        }

        // Set to busy
        public override void SetBusy(ModuleName mod, bool busy)
        {
            this[mod].Status = busy ? DeviceState.Busy : DeviceState.Idle;
        }

        /// <summary>
        /// Subtracting PMA maps PMA to slot 0 and PMB to slot 1; modules that are not chambers
        /// throw first.
        /// </summary>
        private JetPM GetPM(ModuleName mod)
        {
            //impossible
            if (!ModuleHelper.IsPm(mod)) throw new ArgumentException("Module argument error");

            // 1 - 0, 2 -1
            return _pm[mod - ModuleName.PMA];
        }

        private Loadport GetLoadport(ModuleName mod)
        {
            int index = (int)mod - 1;
            // Returns null outside the two slots, so callers using ?. drop events for other
            // modules without error.
            return index >= 0 && index < _LPMs.Length ? _LPMs[index] : null;
        }

        private void MsgOnEventUpdated(object sender, EventArgs e)
        {
            // what event type?
            if (!(e is EfemEventArgs))
                return;
            var evt = e as EfemEventArgs;

            switch (evt.CommandType)
            {
                case EfemOperation.SYSTEM:
                    // A SYSTEM event needs a location plus two hexadecimal words; shorter data is
                    // ignored.
                    if (evt.DataList == null || evt.DataList.Count < 3)
                        return;
                    string location = evt.DataList[0];
                    // Both words are parsed as hexadecimal, and BitArray numbers bits from the
                    // least significant end, so "21" gives 33, which sets bits 0 and 5.
                    var bits1 = Convert.ToInt32(evt.DataList[1], 16);
                    var bits2 = Convert.ToInt32(evt.DataList[2], 16);

                    BitArray state = new BitArray(new[] { bits1 });
                    BitArray light = new BitArray(new[] { bits2 });

                    // The location is compared ignoring case; any other location is passed to the
                    // loadport of the event's module.
                    if (string.Compare(location, "SYSTEM", true) == 0)
                    {
                        _bSysVacPressure1.CLK = state[0];
                        _bSysCompressedAirPressure.CLK = state[2];
                        _bFlowGaugeSensor.CLK = state[4];
                        _bLeakageSensor.CLK = state[5];
                        // Bit 6 is the side door and bit 15 the cassette door; a set bit means
                        // Closed and a clear bit Unloaded, and the property setters log the
                        // change.
                        SideDoor  = state[6] ? LidState.Closed : LidState.Unloaded;
                        _bDiffPressureSensorSetting1.CLK = state[8];
                        _bDiffPressureSensorSetting2.CLK = state[9];
                        _bIonizerAlarm.CLK = state[10];
                        _bFFuAlarm.CLK = state[11];
                        _bAreaSensor.CLK = state[12];
                        _bModeSwitch.CLK = state[13];
                        CassetteDoor = state[15] ? LidState.Closed : LidState.Unloaded;                                               

                        // Of the sensor triggers, only vacuum and compressed air post warnings
                        // from here, when their Q is set.
                        if (_bSysVacPressure1.Q)
                            EV.PostWarningLog(Module.ToString(), "真空报错");
                        if (_bSysCompressedAirPressure.Q)
                            EV.PostWarningLog(Module.ToString(), "压缩空气报错");

                        // Bits 0 to 4 turn red, green, yellow, blue and white on, bits 5 to 9 make
                        // them blink, and on wins over blink; bit 10 drives BUZZER1. Example:
                        // light word "21" sets bits 0 and 5, so RED is ON.
                        _signalT.ChangeLightStatus(LightType.RED, light[0] ? LightStatus.ON : light[5] ? LightStatus.BLINK : LightStatus.OFF);
                        _signalT.ChangeLightStatus(LightType.GREEN, light[1] ? LightStatus.ON : light[6] ? LightStatus.BLINK : LightStatus.OFF);
                        _signalT.ChangeLightStatus(LightType.YELLOW, light[2] ? LightStatus.ON : light[7] ? LightStatus.BLINK : LightStatus.OFF);
                        _signalT.ChangeLightStatus(LightType.BLUE, light[3] ? LightStatus.ON : light[8] ? LightStatus.BLINK : LightStatus.OFF);
                        _signalT.ChangeLightStatus(LightType.WHITE, light[4] ? LightStatus.ON : light[9] ? LightStatus.BLINK : LightStatus.OFF);
                        _signalT.ChangeLightStatus(LightType.BUZZER1, light[10] ? LightStatus.ON : LightStatus.OFF);
                    }
                    else
                    {
                        GetLoadport(evt.Module)?.HandleEvent(evt);
                    }
                    break;
                // Mapping data goes to the loadport named by the event's module.
                case EfemOperation.MAPDT:
                    GetLoadport(evt.Module)?.HandleEvent(evt);
                    break;
                // Other event types are ignored.
                default:
                    return;
            }                    
        }

        //接收到action 内容，执行正确的后续action
        private void MsgOnCommandUpdated(object sender, EventArgs e)
        {
            // Any other argument type throws, so only action replies are accepted here.
            var arg = e as EfemActionArgs;
            if (null == arg)
                throw new ArgumentNullException("Argument is Null");

            // A version reply marks the link as connected and posts CommReady to the route
            // manager; it is not matched against the queue.
            if (arg.CommandType == EfemOperation.cmdVersion)
            {
                CommunicationConnected = true;
                Singleton<RouteManager>.Instance.EFEM.PostMsg(EfemEntity.MSG.CommReady);

                return;
            }

            EfemActionBase executingCommand = null;
            // Matching is by command type, not ID: the earliest EfemActionBase of that type that
            // is not yet Completed takes the reply, so two queued commands of one type are
            // answered in queue order.
            foreach (var a in _actions)
            {
                //choose the specifier target action in the queue
                var efemAction = a as EfemActionBase;
                if (null != efemAction)
                {
                    //choose the first activated
                    if (efemAction.Type == arg.CommandType && a.Status != ActionStatus.Completed)
                    {
                        executingCommand = efemAction;
                        break;
                    }
                }
            }

            // A reply with no unfinished action of its type is logged as an alarm and then thrown.
            if (null == executingCommand)
            {
                EV.PostAlarmLog(arg.Module.ToString(), $"NO activated {arg.CommandType} in the queue");
                throw new ApplicationException($"NO activated {arg.CommandType} in the queue");
            }

            // The reply's status is copied as is; only Completed triggers the notifications and
            // post-work below.
            executingCommand.Status = arg.Status;
            if (arg.Status == ActionStatus.Completed)
            {
                //EFEM module action send message to route manager
                switch (executingCommand.Module)
                {
                    // SystemInit and EfemRobot completions always post ActionDone. Other modules
                    // post it only for aligners, align commands or loadports, and loadports also
                    // get their own ActionDone.
                    case ModuleName.SystemInit:
                    case ModuleName.EfemRobot:
                        Singleton<RouteManager>.Instance.EFEM.PostMsg(EfemEntity.MSG.ActionDone, arg.CommandType);
                        break;
                    default:
                        if (ModuleHelper.IsAligner(executingCommand.Module) || arg.CommandType == EfemOperation.cmdAlign || ModuleHelper.IsLoadPort(executingCommand.Module))
                            Singleton<RouteManager>.Instance.EFEM.PostMsg(EfemEntity.MSG.ActionDone, arg.CommandType);
                        if (ModuleHelper.IsLoadPort(executingCommand.Module))
                            Singleton<RouteManager>.Instance.EFEM.NotifyLP(executingCommand.Module, LoadportEntity.MSG.ActionDone);
                        break;
                }
                // Any completion clears the move text, not only picks and places; post-work then
                // receives the reply's data field.
                _robotMoveAction = "System.None";
                // fire online done prcessing
                executingCommand.OnPostWork(arg.Data);
            }
        }

        // terminate action processing
        private void MsgOnErrorOccurred(object sender, EventArgs e)
        {
            var error = e as EfemErrorArgs;
            if (null != error)
            {
                // An error marks the device Error, notifies the route manager, drops the action at
                // the tail of the queue and logs description, message and factor as an alarm.
                Status = DeviceState.Error;
                Singleton<RouteManager>.Instance.EFEM.PostMsg(EfemEntity.MSG.Error);

                // Remove the last Action
                if (_actions.Count > 0)
                    _actions.RemoveLast();

                EV.PostAlarmLog(Module.ToString(), error.Description + ", [" + error.Message + "], [" + error.Factor + "]");
            }
        }
    }
}
