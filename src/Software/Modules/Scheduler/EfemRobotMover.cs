using System;
using Aitex.Core.Common;
using Aitex.Core.RT.Fsm;
using Aitex.Core.RT.Routine;
using Aitex.Core.Util;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;

namespace Virgo_DRT.Modules
{
    /// <summary>
    /// Moves one wafer with the EFEM robot: pick from the source slot, then place into the destination slot.
    /// Each step is done when the EFEM has run its message, is idle again and the wafer is where the step put it.
    /// </summary>
    class EfemRobotMover : ModuleRoutine, IRoutine
    {
        enum RoutineStep
        {
            Pick,
            Place,
        }

        // seconds, as long as EfemEntity lets an EFEM action run
        private const int MoveTimeout = 60;

        private readonly MoveItemEx _moveItem;
        private EfemEntity _efem;
        private WaferSize _size;
        private int _token;

        public EfemRobotMover(MoveItemEx moveItem)
        {
            _moveItem = moveItem;
            Module = ModuleName.EfemRobot.ToString();
            Name = "Move wafer";
        }

        public Result Start(params object[] objs)
        {
            Reset();
            _efem = Singleton<RouteManager>.Instance.EFEM;

            if (!WaferManager.Instance.CheckHasWafer(_moveItem.SourceModule, _moveItem.SourceSlot))
            {
                Stop($"No wafer at {_moveItem.SourceModule} {_moveItem.SourceSlot + 1}");
                return Result.FAIL;
            }
            if (!WaferManager.Instance.CheckNoWafer(_moveItem.DestinationModule, _moveItem.DestinationSlot))
            {
                Stop($"{_moveItem.DestinationModule} {_moveItem.DestinationSlot + 1} is not empty");
                return Result.FAIL;
            }
            if (!_efem.IsIdle)
            {
                Stop("EFEM is not idle");
                return Result.FAIL;
            }

            _size = WaferManager.Instance.GetWafer(_moveItem.SourceModule, _moveItem.SourceSlot).Size;
            Notify($"{_moveItem.SourceModule} {_moveItem.SourceSlot + 1} to {_moveItem.DestinationModule} {_moveItem.DestinationSlot + 1}");
            return Result.RUN;
        }

        public Result Monitor()
        {
            try
            {
                if (_efem.IsError)
                {
                    Stop("EFEM error");
                    return Result.FAIL;
                }

                Pick((int)RoutineStep.Pick);
                Place((int)RoutineStep.Place);
            }
            catch (RoutineBreakException)
            {
                return Result.RUN;
            }
            catch (RoutineFaildException)
            {
                return Result.FAIL;
            }

            Notify("Done");
            return Result.DONE;
        }

        private void Pick(int id)
        {
            Tuple<bool, Result> ret = ExecuteAndWait(id, () =>
            {
                _token = _efem.InvokePick(_moveItem.SourceModule, _moveItem.SourceSlot, _moveItem.RobotHand, _size);
                return _token != (int)FSM_MSG.NONE;
            }, () => _efem.CheckAcked(_token) && _efem.IsIdle && WaferManager.Instance.CheckNoWafer(_moveItem.SourceModule, _moveItem.SourceSlot),
            MoveTimeout * 1000);

            Check(ret, $"Pick from {_moveItem.SourceModule} {_moveItem.SourceSlot + 1}");
        }

        private void Place(int id)
        {
            Tuple<bool, Result> ret = ExecuteAndWait(id, () =>
            {
                _token = _efem.InvokePlace(_moveItem.DestinationModule, _moveItem.DestinationSlot, _moveItem.RobotHand, _size);
                return _token != (int)FSM_MSG.NONE;
            }, () => _efem.CheckAcked(_token) && _efem.IsIdle && WaferManager.Instance.CheckHasWafer(_moveItem.DestinationModule, _moveItem.DestinationSlot),
            MoveTimeout * 1000);

            Check(ret, $"Place to {_moveItem.DestinationModule} {_moveItem.DestinationSlot + 1}");
        }

        private void Check(Tuple<bool, Result> ret, string step)
        {
            if (!ret.Item1)
                return;
            if (ret.Item2 == Result.FAIL)
            {
                Stop($"{step} not accepted by the EFEM");
                throw new RoutineFaildException();
            }
            if (ret.Item2 == Result.TIMEOUT)
            {
                Stop($"{step} timeout");
                throw new RoutineFaildException();
            }
            throw new RoutineBreakException();
        }
    }
}
