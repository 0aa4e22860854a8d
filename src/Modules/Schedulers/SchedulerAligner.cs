/*
 * Schedules an aligner station that holds a wafer for a set time. Cooling records the hold time. A
 * Place transfer, or a call to Align, starts a timer of that length. CheckTaskDone reports done
 * once the timer has expired and the EFEM entity is idle, then logs the task and clears it.
 * IsAvailable calls CheckTaskDone, so polling availability is what closes a finished task. Pick
 * and place readiness depend only on whether the slot holds a wafer.
 */
using MECF.Framework.Common.Equipment;
using System;
using Virgo_DRT.Scheduler;
using Aitex.Core.Util;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.Common.Schedulers;
using Aitex.Core.RT.Log;
using System.Threading;
using Aitex.Core.RT.SCCore;
using Aitex.Core.RT.Event;

namespace Virgo_DRT.Modules.Schedulers
{
    public class SchedulerAligner : SchedulerModule
    {
        /// <summary>
        /// The &amp;&amp; evaluates left to right, so CheckTaskDone, and its reset of _task, run
        /// only while the EFEM is idle.
        /// </summary>
        public override bool IsAvailable { get { return _entity.IsIdle && CheckTaskDone(); } }

        public override bool IsOnline { get { return _entity.IsOnline; } }
        public override bool IsError { get { return _entity.IsError; } }

        private EfemEntity _entity = null;

        private DeviceTimer _timerCooling = new DeviceTimer();
        /// <summary>
        /// Hold time in seconds. It stays 0 until Cooling or Align sets it, and it is kept for
        /// later Place transfers.
        /// </summary>
        private float _paramCoolingTime = 0.0f;

        public SchedulerAligner(ModuleName chamber) : base(chamber.ToString())
        {
            _entity = Singleton<RouteManager>.Instance.EFEM;
        }

        public override bool IsReadyForPick(ModuleName robot, int slot)
        {
            return Singleton<WaferManager>.Instance.CheckHasWafer(ModuleHelper.Converter(this._module), slot);
        }

        public override bool IsReadyForPlace(ModuleName robot, int slot)
        {
            return Singleton<WaferManager>.Instance.CheckNoWafer(ModuleHelper.Converter(this._module), slot);
        }

        public override bool Cooling(int coolingTime)
        {
            _paramCoolingTime = coolingTime;
            return base.Cooling(coolingTime);
        }

        public bool Monitor()
        {
            return true;
        }

        public bool Align(float time)
        {
            _task = TaskType.Align;
           
            LogTaskStart(_task, string.Format("Aligning {0} seconds", time));
            _paramCoolingTime = time;
            // Seconds become milliseconds, so 2.5 starts a 2500 ms timer.
            _timerCooling.Start(_paramCoolingTime * 1000);

            return true;
        }

        public override bool PostTransfer(ModuleName robot, EnumTransferType type, int slot)
        {
            StopWaitTransfer(robot);
            if (type == EnumTransferType.Place)
            {
                 _task = TaskType.Align;
                 LogTaskStart(_task, string.Format("Waiting {0} seconds", _paramCoolingTime));
                 // This uses the time from the last Cooling or Align call, and 0 when neither has
                 // run.
                 _timerCooling.Start(_paramCoolingTime * 1000);
            }

            return true;
        }

        public override bool PostTransfer(ModuleName robot)
        {
            StopWaitTransfer(robot);
            return true;
        }

        public bool CheckTaskDone()
        {
            bool done = false;

            switch (_task)
            {
                case TaskType.None:
                    done = true;
                    break;

                case TaskType.Align:
                    done = _timerCooling.IsTimeout() && _entity.IsIdle;
                    break;

                default:
                    break;
            }

            // Logging and the reset happen once. The next call sees None and returns true without
            // logging.
            if (done && _task != TaskType.None)
            {
                LogTaskDone(_task);
                _task = TaskType.None;
            }

            return done;
        }
    }
}
