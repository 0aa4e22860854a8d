using System;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using Aitex.Core.Common;
using Aitex.Core.RT.Routine;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using Virgo_DCommon;
using Virgo_DRT.Devices;

namespace Virgo_DRT.Modules.PMs
{
    
    /// <summary>
    /// Readies the chamber for a robot place or pick. It vents, optionally checks temperature, then
    /// sets the pins and opens the slit door.
    /// </summary>
    internal class PMPrepareTransferRoutine : PMRoutineBase, IRoutine
    {
        private enum RoutineStep
        {
            LiftUpDown,
            Vent,
            VentDelay,
            SetGuidePin,
            CheckTemp,
            SetSlitDoor,
            SlitDoorDelay,
            PrepareTransferPlace,
            PrepareTransferPick,
            kEnd
        }

        private EnumTransferType _TransferType;
        private int _timeout;
        private readonly VentRoutine _ventRoutine;
        private WaferSize _ws;
        private float _temp;
        private double _tolerance;

        public PMPrepareTransferRoutine(JetPM chamber, VentRoutine _vRoutine) : base(chamber)
        {
            Name = "PrepareTransfer";
            _ventRoutine = _vRoutine;
        }

        /// <summary>
        /// Must run before Start, which reports the type and size. The wafer size comes from robot
        /// slot 0 for a place and chamber slot 0 for a pick. Any other type leaves the size from
        /// the previous call.
        /// </summary>
        public Result Init(EnumTransferType type, float temp)
        {
            _TransferType = type;
            if(_TransferType == EnumTransferType.Place)
            {
                _ws = Singleton<WaferManager>.Instance.GetWafer(ModuleName.EfemRobot, 0).Size;
                Name = $"Prepare Place {_ws}";
            }
            else if(_TransferType == EnumTransferType.Pick)
            {
                _ws = Singleton<WaferManager>.Instance.GetWafer(_chamber.Module, 0).Size;
                Name = $"Prepare Pick {_ws}";
            }
            _temp = temp;
            return Result.DONE;
        }

        public Result Start(params object[] objs)
        {
            Reset();
            _timeout = SC.GetValue<int>(Module + ".PrepareTransferTimeout");
            _tolerance = SC.GetValue<double>("System.MaxTemperatureToleranceToTarget");

            Notify($"开始, 准备 {((_TransferType == EnumTransferType.Place) ? "放" : _TransferType == EnumTransferType.Pick ? "取" : "动作未知")}{_ws} 寸片, ");

            return Result.RUN;
        }

        public Result Monitor()
        {
            try
            {
                // Venting is skipped in ATM mode.
                if(!SC.GetValue<bool>("System.IsATMMode"))
                    ExecuteRoutine((int)RoutineStep.Vent, _ventRoutine);
                if(_TransferType == EnumTransferType.Place)
                {
                    // The temperature check runs only when the requested temperature is above 10.
                    // Pass tolerance comes from System.MaxTemperatureToleranceToTarget.
                    if(_temp > 10)
                        CheckSubstrateTemp((int) RoutineStep.CheckTemp, _temp, _timeout, _tolerance);
                    // Inside this branch the isUp argument is always false, so a place lowers the
                    // lift pins. The pick branch passes true and raises them.
                    PMPreparePlace((int)RoutineStep.PrepareTransferPlace, _TransferType == EnumTransferType.Pick, _ws, true, _timeout);
                }
                else if(_TransferType == EnumTransferType.Pick)
                {
                    PMPreparePick((int)RoutineStep.PrepareTransferPick, _TransferType == EnumTransferType.Pick, true, _timeout);
                }
                End((int)RoutineStep.kEnd);
            }
            catch (RoutineBreakException)
            {
                return Result.RUN;
            }
            catch (RoutineFaildException)
            {
                Notify("出错");
                return Result.FAIL;
            }
            catch (Exception e)
            {
                Stop(e.Message);
                return Result.FAIL;
            }

            Notify("结束");
            return Result.DONE;
        }

        public override void Abort()
        {
            
        }

        /// <summary>
        /// Lift pins, guide pins and slit door are commanded in one step. The check requires all
        /// three to reach position within the timeout in seconds.
        /// </summary>
        public void PMPreparePlace(int id, bool isUp, WaferSize ws, bool isOpen,  int timeout)
        {
            var res = ExecuteAndWait(id,
                () => {
                    Notify($"设置 liftPin {(isUp ? "升" : "降")}, 设置 {ws} Pin 升, 设置 SlitDoor {(isOpen ? "开" : "关")}");
                    string err;
                    // err is reused for the slit door call below, so each call's message is
                    // checked right after that call.
                    if(!_chamber.SetLiftPin(isUp ? MovementPosition.Up : MovementPosition.Down, out err))
                    {
                        Stop(err);
                        return false;
                    }
                    
                    // set pin up
                    if (ws == WaferSize.INCH3)
                    {
                        _chamber.SetGuidePin3Inch(MovementPosition.Up);
                        _chamber.SetGuidePin4Inch(MovementPosition.Down);
                    }
                    else if (ws == WaferSize.INCH4)
                    {
                        _chamber.SetGuidePin4Inch(MovementPosition.Up);
                        _chamber.SetGuidePin3Inch(MovementPosition.Down);
                    }
                    else
                    {
                        _chamber.SetGuidePin3Inch(MovementPosition.Down);
                        _chamber.SetGuidePin4Inch(MovementPosition.Down);
                    }
                    // This call reports failure only through the out string; a null or empty
                    // string counts as success.
                    _chamber.SetSlitDoor(isOpen, out err);
                    if (!string.IsNullOrEmpty(err))
                    {
                        Stop(err);
                        return false;
                    }
                    return true;
                },
                () => {
                    var flag = isUp ? _chamber.CheckLiftUp() : _chamber.CheckLiftDown();

                    var flag1 = false;
                    // Mirrors the command above, so each size expects exactly the pin pattern that
                    // was set.
                    switch (ws)
                    {
                        case WaferSize.INCH3: 
                            flag1 = _chamber.Inch3Position == MovementPosition.Up
                                && _chamber.Inch4Position == MovementPosition.Down;
                            break;
                        case WaferSize.INCH4: 
                            flag1 = _chamber.Inch4Position == MovementPosition.Up
                                && _chamber.Inch3Position == MovementPosition.Down;
                            break;
                        default:
                            flag1 = _chamber.Inch3Position == MovementPosition.Down
                                && _chamber.Inch4Position == MovementPosition.Down;
                            break;
                    }

                    var flag2 = isOpen ? _chamber.CheckSlitDoorOpen() : _chamber.CheckSlitDoorClose();
                    return flag && flag1 && flag2;
                },
          timeout * 1000);

            if(res.Item1)
            {
                if(res.Item2 == Result.FAIL)
                    throw new RoutineFaildException();
                else if(res.Item2 == Result.TIMEOUT)
                {
                    Stop($"无法 放片准备 in {timeout} seconds");
                    throw new RoutineFaildException();
                }
                else
                {
                    throw new RoutineBreakException();
                }
            }
        }

        /// <summary>
        /// Same as the place preparation but without guide pins. The check needs both lift pin and
        /// slit door in position.
        /// </summary>
        public void PMPreparePick(int id, bool isUp, bool isOpen,int timeout)
        {
            var res = ExecuteAndWait(id,
                () => {
                    Notify($"设置 LiftPin {((isUp) ? "升" : "降")}, 设置 SlitDoor {(isOpen ? "开" : "关")}");
                    string err;
                    if(!_chamber.SetLiftPin(isUp ? MovementPosition.Up : MovementPosition.Down, out err))
                    {
                        Stop(err);
                        return false;
                    }
                    _chamber.SetSlitDoor(isOpen, out err);
                    if (!string.IsNullOrEmpty(err))
                    {
                        Stop(err);
                        return false;
                    }
                    return true;
                },
                () => {
                    var flag = isUp ? _chamber.CheckLiftUp() : _chamber.CheckLiftDown();
                    var flag2 = isOpen ? _chamber.CheckSlitDoorOpen() : _chamber.CheckSlitDoorClose();

                    return flag && flag2;
                },
            timeout * 1000);

            if(res.Item1)
            {
                if(res.Item2 == Result.FAIL)
                    throw new RoutineFaildException();
                else if(res.Item2 == Result.TIMEOUT)
                {
                    Stop($"无法 取片准备 in {timeout} seconds");
                    throw new RoutineFaildException();
                }
                else
                {
                    throw new RoutineBreakException();
                }
            }
        }

        /// <summary>
        /// Hides the base-class method with the same signature.
        /// </summary>
        public void SetLiftPinUpDown(int id, bool isUp, int timeout)
        {
            var res = ExecuteAndWait(id,
                () => {
                    Notify($"设置 lift pin {_chamber.Name} {(isUp ? "升" : "降")}");
                    string err;
                    if(!_chamber.SetLiftPin(isUp ? MovementPosition.Up : MovementPosition.Down, out err))
                    {
                        Stop(err);
                        return false;
                    }
                    return true;
                },
                () => isUp ? _chamber.CheckLiftUp() : _chamber.CheckLiftDown(),
            timeout * 1000);

            if (res.Item1)
            {
                if (res.Item2 == Result.FAIL)
                    throw new RoutineFaildException();
                else if (res.Item2 == Result.TIMEOUT)
                {
                    Stop($"无法 {(isUp ? "Up" : "Down")} lift pin in {timeout} seconds");
                    throw new RoutineFaildException();
                }
                else
                {
                    throw new RoutineBreakException();
                }
            }
        }

        /// <summary>
        /// Sizes other than INCH3, INCH4 and None issue no command and leave the check false, so
        /// the step runs until it times out.
        /// </summary>
        public void SetGuidePinUp(int id, WaferSize ws, int timeout)
        {
            var res = ExecuteAndWait(id,
                () => {
                    Notify($"set Guide pin {_chamber.Name} 升");
                    // set pin up
                    if (ws == WaferSize.INCH3)
                    {
                        _chamber.SetGuidePin3Inch(MovementPosition.Up);
                        _chamber.SetGuidePin4Inch(MovementPosition.Down);
                    }
                    else if (ws == WaferSize.INCH4)
                    {
                        _chamber.SetGuidePin4Inch(MovementPosition.Up);
                        _chamber.SetGuidePin3Inch(MovementPosition.Down);
                    }
                    else if (ws == WaferSize.None)
                    {
                        _chamber.SetGuidePin3Inch(MovementPosition.Down);
                        _chamber.SetGuidePin4Inch(MovementPosition.Down);
                    }
                    return true;
                },
                () => {
                    var flag = false;
                    switch(ws)
                    {
                        case WaferSize.INCH3:
                            flag = _chamber.Inch3Position == MovementPosition.Up
                                   && _chamber.Inch4Position == MovementPosition.Down;
                            break;
                        case WaferSize.INCH4:
                            flag = _chamber.Inch4Position == MovementPosition.Up
                                   && _chamber.Inch3Position == MovementPosition.Down;
                            break;
                        case WaferSize.None:
                            flag = _chamber.Inch3Position == MovementPosition.Down
                                   && _chamber.Inch4Position == MovementPosition.Down;
                            break;
                    }
                    return flag;
                },
            timeout * 1000);

            if (res.Item1)
            {
                if (res.Item2 == Result.FAIL)
                    throw new RoutineFaildException();
                else if (res.Item2 == Result.TIMEOUT)
                {
                    Stop($"can not complete in {timeout} seconds");
                    throw new RoutineFaildException();
                }
                else
                {
                    throw new RoutineBreakException();
                }
            }
        }
    }
}
