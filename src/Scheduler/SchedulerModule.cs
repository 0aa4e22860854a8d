/*
 * Provides the shared task state and default behavior for scheduler modules. Each instance keeps
 * one current task type, a module name converted to a ModuleName on demand, and logging helpers
 * that report task start and finish. A robot claims a module with WaitTransfer, and other code
 * tests the claim with IsWaitTransfer. StopWaitTransfer, called by the default PostTransfer
 * overloads, releases the claim and sets the task back to None. The readiness, preparation,
 * process, cooling and preheating methods return true here unless a subclass overrides them.
 */
using System;
using System.Threading.Tasks;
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
using Aitex.Core.RT.Event;

namespace Virgo_DRT.Scheduler
{
    public class SchedulerModule
    {
        protected string _module;
        public ModuleName Module
        {
            get
            {
                // The stored name string is converted on every read rather than cached.
                return ModuleHelper.Converter(_module);
            }
        }

        /// <summary>
        /// Getter-only auto properties with nothing to set them, so unless a subclass overrides
        /// them they read false.
        /// </summary>
        public virtual bool IsAvailable { get; }
        public virtual bool IsOnline { get; }
        public virtual bool IsError { get; }

        protected enum TaskType
        {
            None, PrepareTransfer, Pick, Place, PickAndPlace, PostTransfer, Preprocess, Process, PostProcess, OpenCover,
            CloseCover, Load, Unload, Align, TransferTarget, Cooling, Heating, Map
        }
        protected TaskType _task = TaskType.None;

        public SchedulerModule(string module)
        {
            _module = module;
        }

        protected void LogTaskStart(TaskType cmd, string message)
        {
            EV.PostInfoLog("Scheduler", string.Format("Task start:{0}, {1}, {2}", _module, cmd, message));
        }

        protected void LogTaskDone(TaskType cmd, string message = "")
        {
            EV.PostInfoLog("Scheduler", string.Format("Task done:{0}, {1}, {2}", _module, cmd, message));
        }

        //reset
        public void ResetTask()
        {
            _task = TaskType.None;
        }

        //start Transfer
        public bool WaitTransfer(ModuleName robot, EnumTransferType transferType, int slot)
        {
            // The claim overwrites whatever task was current without checking it; robot, transfer
            // type and slot are kept so a later PostTransfer(robot) can reuse them.
            _task = TaskType.TransferTarget;
            _inProcessRobot = robot;
            _inTransferType = transferType;
            _inTransferSlot = slot;
            LogTaskStart(_task, string.Format("Note {0} in transfer", robot));
            return true;
        }

        // check if taken by robot
        public bool IsWaitTransfer(ModuleName robot)
        {
            return (_task == TaskType.TransferTarget && _inProcessRobot == robot);
        }

        //stop Transfer
        public virtual bool StopWaitTransfer(ModuleName robot)
        {
            // The log names whatever task is current at the call, and the robot is then reset to
            // System and the task to None whichever robot is passed in.
            LogTaskDone(_task, string.Format("Note {0} transfer complete", robot));
            _inProcessRobot = ModuleName.System;
            _task = TaskType.None;
            return true;
        }

        protected ModuleName _inProcessRobot;
        protected EnumTransferType _inTransferType;
        protected int _inTransferSlot;

        public bool HasWafer(int slot)
        {
            // Tracking lookup for one slot of this module; NoWafer below is its counterpart.
            return Singleton<MECF.Framework.Common.SubstrateTrackings.WaferManager>.Instance.CheckHasWafer(MECF.Framework.Common.Equipment.ModuleHelper.Converter(_module), slot);
        }

        public bool NoWafer(int slot)
        {
            return Singleton<MECF.Framework.Common.SubstrateTrackings.WaferManager>.Instance.CheckNoWafer(MECF.Framework.Common.Equipment.ModuleHelper.Converter(_module), slot);
        }

        #region methods
        public virtual bool IsReadyForPick(ModuleName robot, int slot)
        {
            return true;
        }

        public virtual bool IsReadyForPlace(ModuleName robot, int slot)
        {
            return true;
        }

        public virtual bool PrepareTransfer(ModuleName robot, EnumTransferType type, int slot)
        {
            return true;
        }

        /// <summary>
        /// Here this only ends the transfer claim; SchedulerPM's override also starts the chamber's
        /// post-transfer command.
        /// </summary>
        public virtual bool PostTransfer(ModuleName robot, EnumTransferType type, int slot)
        {
            this.StopWaitTransfer(robot);
            return true;
        }

        public virtual bool PostTransfer(ModuleName robot)
        {
            this.StopWaitTransfer(robot);
            return true;
        }

        public virtual bool Process(string recipeName, bool isCleanRecipe, bool withDummyWafer)
        {
            return true;
        }

        public virtual bool Cooling(int coolingTime)
        {
            return true;
        }

        public virtual bool Preheating(float temperature)
        {
            return true;
        }

        #endregion
    }
}
