/*
 * Drives the EFEM robot for the scheduler by sending pick, place and map commands to the
 * RouteManager's EFEM entity and then polling for completion. Each command records the task type
 * and blade and stores the token the entity returns. A NONE token counts as a rejected command and
 * clears the task again. CheckTaskDone judges completion from wafer tracking for pick and place,
 * and from the entity's acknowledgment for mapping. Once a task is done it logs it and resets it,
 * so IsAvailable, which calls it, also advances that state.
 */
using Aitex.Core.Util;
using MECF.Framework.Common.DBCore;
using MECF.Framework.Common.Communications;
using MECF.Framework.RT.Core;
using MECF.Framework.Common.Equipment;
using Virgo_DCommon;
using MECF.Framework.Common.Schedulers;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.SCCore;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Fsm;
using Aitex.Core.RT.Event;
using Aitex.Core.Common;
using Aitex.Sorter.Common;
using MECF.Framework.Common.SubstrateTrackings;
using Virgo_DRT.Devices;

namespace Virgo_DRT.Scheduler
{
    public class SchedulerEfemRobot : SchedulerModule
    {
        public override bool IsAvailable
        {
            get
            {
                // Both must hold; because CheckTaskDone clears a finished task as a side effect,
                // reading this property can log a task as done.
                return _entity.IsIdle && CheckTaskDone();
            }
        }

        public override bool IsOnline
        {
            get
            {
                return _entity.IsOnline;
            }
        }

        public override bool IsError
        {
            get
            {
                return _entity.IsError;
            }
        }

        private Modules.EfemEntity _entity = null;
        /// <summary>
        /// Token of the last command sent to the entity; NONE means no command is pending or the
        /// last one was refused.
        /// </summary>
        private int _entityTaskToken = (int)FSM_MSG.NONE;

        public SchedulerEfemRobot() : base(ModuleName.EfemRobot.ToString())
        {
            _entity = Singleton<Modules.RouteManager>.Instance.EFEM;
        }

        public bool IsReadyForPick(Hand blade)
        {
            // This overload takes a blade, not a robot and slot, and is ready only when that blade
            // holds no wafer in the tracking data.
            return Singleton<WaferManager>.Instance.CheckNoWafer(ModuleName.EfemRobot, (int)blade);
        }

        public bool IsReadyForPlace(Hand blade)
        {
            return Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.EfemRobot, (int)blade);
        }

        private Hand _hand;

        public bool Pick(ModuleName source, int slot, Hand hand)
        {
            _task = TaskType.Pick;
            _hand = hand;
            // The wafer size passed to the entity is read from the wafer tracked at the source
            // slot.
            _entityTaskToken = _entity.InvokePick(source, slot, hand, Singleton<WaferManager>.Instance.GetWafer(source, slot).Size);
            if (_entityTaskToken == (int)FSM_MSG.NONE)
            {
                _task = TaskType.None;
                return false;
            }
            // Slots are logged one-based, so slot 0 appears as .1 in the message.
            LogTaskStart(_task, string.Format("{0}.{1}=>{2}.{3}", source, slot + 1, Module, hand));
            return true;
        }

        public bool Place(ModuleName destination, int slot, Hand hand)
        {
            _task = TaskType.Place;
            _hand = hand;
            _entityTaskToken = _entity.InvokePlace(destination, slot, hand, Singleton<WaferManager>.Instance.GetWafer(ModuleName.EfemRobot, (int)hand).Size);
            if (_entityTaskToken == (int)FSM_MSG.NONE)
            {
                _task = TaskType.None;
                return false;
            }
            LogTaskStart(_task, string.Format("{0}.{1}=>{2}.{3}", Module, hand, destination, slot + 1));
            return true;
        }

        public bool Map(ModuleName destination)
        {
            _task = TaskType.Map;
            _entityTaskToken = _entity.InvokeMap(destination.ToString());
            if (_entityTaskToken == (int)FSM_MSG.NONE)
            {
                _task = TaskType.None;
                return false;
            }
            LogTaskStart(_task, string.Format("{0} mapping", Module));
            return true;
        }

        public bool Monitor()
        {
            return true;
        }

        public bool CheckTaskDone()
        {
            bool ret = false;

            switch (_task)
            {
                case TaskType.None:
                    ret = true;
                    break;

                case TaskType.Pick:
                    // A pick counts as done once the blade it used holds a wafer, and a place once
                    // that blade is empty again.
                    ret = Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.EfemRobot, (int)_hand);
                    break;

                case TaskType.Place:
                    ret = Singleton<WaferManager>.Instance.CheckNoWafer(ModuleName.EfemRobot, (int)_hand);
                    break;

                case TaskType.Map:
                    ret = _entity.CheckAcked(_entityTaskToken) && _entity.IsIdle;
                    break;

                // PrepareTransfer and any type not listed leave ret false, so such a task stays
                // pending until ResetTask clears it.
                case TaskType.PrepareTransfer:
                    break;

                default:
                    break;
            }

            if (ret && _task != TaskType.None)
            {
                LogTaskDone(_task, "");
                _task = TaskType.None;
            }

            return ret;
        }
    }
}
