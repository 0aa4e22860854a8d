/*
 * Returns wafers one at a time to the slot they came from, driven by repeated Monitor calls after
 * Start. Each scan picks the first occupied slot 0 among the EFEM robot, the two aligners, PMA and
 * PMB. It then starts an EFEM robot move to that wafer's origin station and slot, and once the
 * move finishes the next Monitor call scans again. The sequence ends with DONE when no listed
 * location holds a wafer, and a FAIL from a move is passed straight back.
 */
using System.Collections;
using System.Collections.Generic;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Device.Unit;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.Routine;
using Aitex.Core.Util;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using Aitex.Core.Common;
using Aitex.Sorter.Common;

namespace Virgo_DRT.Modules
{
    public class ReturnAllWafer : TransferModule
    {
        /// <summary>
        /// Pending moves: StartNewReturnTask enqueues one and dequeues it at once, so the queue
        /// never holds more than one move.
        /// </summary>
        Queue<IRoutine> _moveTaskQueue = new Queue<IRoutine>();
        IRoutine _activeTask;

        public Result Start(object[] objs)
        {
            _moveTaskQueue.Clear();
            _activeTask = null;
            return Result.RUN;
        }

        public Result Monitor(object[] objs)
        {
            // With no move running, scan for the next wafer, which either starts a move or reports
            // DONE.
            if (_activeTask == null)
                return StartNewReturnTask();

            Result result = _activeTask.Monitor();
            if (result == Result.FAIL)
                return result;
            if (result == Result.DONE)
            {
                if (_moveTaskQueue.Count > 0)
                {
                    _activeTask = _moveTaskQueue.Dequeue();
                    return _activeTask.Start();
                }
                // Clearing the finished move makes the next Monitor call rescan the locations for
                // another wafer.
                _activeTask = null;
            }
            return Result.RUN;
        }

        public void Clear()
        {
            _moveTaskQueue.Clear();
            _activeTask = null;
        }

        Result StartNewReturnTask()
        {
            // Scan order sets priority: a wafer on the robot is returned before any on the
            // aligners or process modules.
            ModuleName[] locations = { ModuleName.EfemRobot, ModuleName.Aligner1, ModuleName.Aligner2, ModuleName.PMA, ModuleName.PMB };
            ModuleName locationHavingWafer = ModuleName.System;
            WaferInfo locationHavingWaferInfo = null;

            foreach (ModuleName mod in locations)
            {
                if (WaferManager.Instance.CheckHasWafer(mod, 0))
                {
                    locationHavingWafer = mod;
                    locationHavingWaferInfo = WaferManager.Instance.GetWafer(locationHavingWafer, 0);
                    break;
                }
            }

            // The System sentinel means the scan found no wafer; an empty WaferInfo is treated the
            // same way.
            if (locationHavingWafer == ModuleName.System || locationHavingWaferInfo == null || locationHavingWaferInfo.IsEmpty)
            {
                EV.PostInfoLog("Scheduler", "All wafers returned.");
                return Result.DONE;
            }

            // Every return move uses the BLUE hand and targets the origin station and slot
            // recorded on the wafer.
            _moveTaskQueue.Enqueue(new EfemRobotMover(new MoveItemEx(locationHavingWafer, 0, (ModuleName)locationHavingWaferInfo.OriginStation, locationHavingWaferInfo.OriginSlot, Hand.BLUE)));
            _activeTask = _moveTaskQueue.Dequeue();

            return _activeTask.Start();
        }
    }

   

}
