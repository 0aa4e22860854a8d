/*
 * Schedules a load port through the shared EFEM entity. A pick needs the EFEM to report the port
 * prepared for a loader pick at that slot and the wafer tracker to show the slot full. A place
 * needs the loader place prepared and the slot empty. CheckTaskDone ends a PrepareTransfer task
 * once the EFEM is prepared for a pick at slot 0, logging it once and clearing it. IsAvailable
 * runs that check only while the EFEM is idle. Job and transfer readiness are passed through to
 * the EFEM entity.
 */
using MECF.Framework.Common.Equipment;
using Virgo_DRT.Scheduler;
using Aitex.Core.Util;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.Common.Schedulers;
using Aitex.Core.RT.Event;

namespace Virgo_DRT.Modules.Schedulers
{
    /// <summary>
    /// 定义 FrontOpenUnifed Pod 的调度类
    /// </summary>
    /// 
    public class SchedulerLoadPort : SchedulerModule
    {
        public override bool IsAvailable { get { return _entity.IsIdle && CheckTaskDone(); } }
        
        public override bool IsOnline { get { return _entity.IsOnline; } }
        public override bool IsError { get { return _entity.IsError; } }

        private EfemEntity _entity = null;

        public SchedulerLoadPort(ModuleName module)
            : base(module.ToString())
        {
            _module = module.ToString();
            _entity = Singleton<RouteManager>.Instance.EFEM;
        }

        public bool Load()
        {
            return true;
        }

        public bool Unload()
        {
            return true;
        }

        public bool Monitor()
        {
            return true;
        }

        public override bool IsReadyForPick(ModuleName robot, int slot)
        {
            // Both conditions must hold; the EFEM check runs first and short-circuits the wafer
            // lookup.
            return _entity.IsPrepareTransferReady(Module, EnumTransferType.LoaderPick, slot) &&
            Singleton<WaferManager>.Instance.CheckHasWafer(ModuleHelper.Converter(this._module), slot);
        }

        public override bool IsReadyForPlace(ModuleName robot, int slot)
        {
            return _entity.IsPrepareTransferReady(Module, EnumTransferType.LoaderPlace, slot) &&
                Singleton<WaferManager>.Instance.CheckNoWafer(ModuleHelper.Converter(this._module), slot);
        }

        public bool CheckTaskDone()
        {
            bool done = false;

            switch (_task)
            {
                case TaskType.None:
                    done = true;
                    break;

                case TaskType.PrepareTransfer:
                    {
                        // This checks the EFEM module with Pick at slot 0, not this port with
                        // LoaderPick.
                        done = _entity.IsPrepareTransferReady(ModuleName.EFEM, EnumTransferType.Pick, 0);
                    }
                    break;


                // Any task other than None and PrepareTransfer never reports done here, so
                // IsAvailable stays false for it.
                default:
                    break;
            }

            if (done && _task != TaskType.None)
            {
                LogTaskDone(_task);
                _task = TaskType.None;
            }

            return done;
        }

        internal bool CheckReadyRunJob()
        {
            return _entity.CheckReadyRunNewJob(Module);
        }

        internal bool CheckReadyTransfer()
        {
            return _entity.CheckReadyTransfer(Module);
        }

    }
}
