/*
 * Runs one wafer move as a step routine that the caller polls through Monitor. Start resolves the
 * EFEM and the chambers at both ends, then checks that the source slot has a wafer, the
 * destination slot is empty and the EFEM is homed and not in error, and records the wafer size.
 * Each Monitor call checks for errors and then walks the steps in order. Check lets a pass
 * continue only past a step whose result shows it finished. Otherwise it throws: a break makes
 * Monitor return RUN, and a failure returns FAIL after Stop.
 */
using System;
using Aitex.Core.Common;
using Aitex.Core.RT.Fsm;
using Aitex.Core.RT.Routine;
using Aitex.Core.Util;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using Virgo_DRT.Module;

namespace Virgo_DRT.Modules
{
    /// <summary>
    /// Moves one wafer with the EFEM robot: pick from the source slot, then place into the destination slot.
    /// Each step is done when the EFEM has run its message, is idle again and the wafer is where the step put it.
    /// A chamber hands the wafer off around its pick or place: PrepareTransfer before, PostTransfer after. A wafer
    /// already on the robot is not picked, and one bound for the robot is not placed.
    /// </summary>
    class EfemRobotMover : ModuleRoutine, IRoutine
    {
        /// <summary>
        /// Keys for the steps, listed in the order Monitor runs them; each value goes to
        /// ExecuteAndWait as the step's ID.
        /// </summary>
        enum RoutineStep
        {
            WaitEfem,
            PrepareSource,
            Pick,
            PostSource,
            PrepareDestination,
            Place,
            PostDestination,
        }

        // seconds, as long as EfemEntity lets an EFEM action run
        private const int MoveTimeout = 60;

        /// <summary>
        /// The move stays fixed for the routine's life; Start derives the entities and the wafer
        /// size from it.
        /// </summary>
        private readonly MoveItemEx _moveItem;
        private EfemEntity _efem;
        private PMEntity _sourcePm;
        private PMEntity _destinationPm;
        private WaferSize _size;
        /// <summary>
        /// Token of the last EFEM or chamber message sent. The execute and wait lambdas share it,
        /// so each wait checks the acknowledgment of that very message.
        /// </summary>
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
            _sourcePm = GetPM(_moveItem.SourceModule);
            // GetPM returns null for any module other than PMA or PMB, which turns the matching
            // hand-off steps into no-ops.
            _destinationPm = GetPM(_moveItem.DestinationModule);

            // Slots are zero-based here and shown one-based in messages, so slot 0 appears as 1.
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
            if (_efem.IsError || _efem.IsInit)
            {
                Stop("EFEM is not homed or in error");
                return Result.FAIL;
            }

            // The size is taken once from the source wafer, which the check above guarantees
            // exists, and both the pick and the place use it.
            _size = WaferManager.Instance.GetWafer(_moveItem.SourceModule, _moveItem.SourceSlot).Size;
            Notify($"{_moveItem.SourceModule} {_moveItem.SourceSlot + 1} to {_moveItem.DestinationModule} {_moveItem.DestinationSlot + 1}");
            return Result.RUN;
        }

        public Result Monitor()
        {
            try
            {
                // Errors are checked on every pass before the steps run, so a fault in the EFEM or
                // in either chamber ends the routine even while a step is waiting.
                if (_efem.IsError)
                {
                    Stop("EFEM error");
                    return Result.FAIL;
                }
                if ((_sourcePm != null && _sourcePm.IsError) || (_destinationPm != null && _destinationPm.IsError))
                {
                    Stop("PM error");
                    return Result.FAIL;
                }

                // the EFEM may still be setting the lamps of the system's last state
                Check(ExecuteAndWait((int)RoutineStep.WaitEfem, () => true, () => _efem.IsIdle, MoveTimeout * 1000), "Wait for the EFEM");
                // A source of EfemRobot means the wafer is already on the hand, so the pick and
                // its hand-offs are skipped.
                if (_moveItem.SourceModule != ModuleName.EfemRobot)
                {
                    HandOff((int)RoutineStep.PrepareSource, _sourcePm, EnumTransferType.Pick, true);
                    Pick((int)RoutineStep.Pick);
                    HandOff((int)RoutineStep.PostSource, _sourcePm, EnumTransferType.Pick, false);
                }
                // Likewise, a destination of EfemRobot leaves the wafer on the hand, with no place
                // step.
                if (_moveItem.DestinationModule != ModuleName.EfemRobot)
                {
                    HandOff((int)RoutineStep.PrepareDestination, _destinationPm, EnumTransferType.Place, true);
                    Place((int)RoutineStep.Place);
                    HandOff((int)RoutineStep.PostDestination, _destinationPm, EnumTransferType.Place, false);
                }
            }
            catch (RoutineBreakException)
            {
                // A break means a step is still in progress; the caller is expected to poll
                // Monitor again.
                return Result.RUN;
            }
            catch (RoutineFaildException)
            {
                return Result.FAIL;
            }

            // This point is reached only on a pass where every applicable step got through Check
            // without a throw.
            Notify("Done");
            return Result.DONE;
        }

        private void Pick(int id)
        {
            Tuple<bool, Result> ret = ExecuteAndWait(id, () =>
            {
                _token = _efem.InvokePick(_moveItem.SourceModule, _moveItem.SourceSlot, _moveItem.RobotHand, _size);
                // A token equal to FSM_MSG.NONE means the EFEM did not take the message, so the
                // execute part reports false.
                return _token != (int)FSM_MSG.NONE;
            }, () => _efem.CheckAcked(_token) && _efem.IsIdle && WaferManager.Instance.CheckNoWafer(_moveItem.SourceModule, _moveItem.SourceSlot),
            MoveTimeout * 1000);

            // The pick counts as done only when the EFEM has acknowledged this token, is idle, and
            // wafer tracking shows the source slot empty.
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

            // The place mirrors the pick: acknowledged, idle, and the destination slot now shows a
            // wafer.
            Check(ret, $"Place to {_moveItem.DestinationModule} {_moveItem.DestinationSlot + 1}");
        }

        /// <summary>The chamber's PrepareTransfer (prepare) or PostTransfer of the robot's pick or place; done when the chamber ran it and is idle.</summary>
        private void HandOff(int id, PMEntity pm, EnumTransferType type, bool prepare)
        {
            // When this end has no chamber (the robot or any module other than PMA or PMB), there
            // is no hand-off.
            if (pm == null)
                return;
            Tuple<bool, Result> ret = ExecuteAndWait(id, () =>
            {
                _token = prepare ? pm.InvokePrepareTransfer(ModuleName.EfemRobot, type, 0) : pm.InvokePostTransfer(ModuleName.EfemRobot, type, 0);
                return _token != (int)FSM_MSG.NONE;
            }, () => pm.CheckAcked(_token) && pm.IsIdle);

            Check(ret, $"{pm.Module} {(prepare ? "prepare" : "post")} transfer {type}");
        }

        private static PMEntity GetPM(ModuleName module)
        {
            if (module == ModuleName.PMA)
                return Singleton<RouteManager>.Instance.PMA;
            if (module == ModuleName.PMB)
                return Singleton<RouteManager>.Instance.PMB;
            return null;
        }

        private void Check(Tuple<bool, Result> ret, string step)
        {
            // A false first item lets the pass go on to the next step; any other outcome ends this
            // pass.
            if (!ret.Item1)
                return;
            if (ret.Item2 == Result.FAIL)
            {
                Stop($"{step} not accepted");
                throw new RoutineFaildException();
            }
            if (ret.Item2 == Result.TIMEOUT)
            {
                Stop($"{step} timeout");
                throw new RoutineFaildException();
            }
            // Any result other than FAIL or TIMEOUT means the step is still running, so the pass
            // is cut short and Monitor returns RUN.
            throw new RoutineBreakException();
        }
    }
}
