/*
 * Schedules a process chamber by wrapping its PM entity from the RouteManager and the JetPM device
 * of the same name, which supplies the substrate temperature. The commands are prepare transfer,
 * post transfer, process and preheat. Each one sets the current task, stores the entity's token
 * and logs the start, and returns false when the token is NONE. CheckTaskDone polls the entity's
 * acknowledgment plus a task-specific condition. When that passes it logs and clears the task,
 * which IsAvailable relies on along with the entity being idle and online. In ATM mode processing
 * is not sent to the entity; a timed delay replaces it, and the wafer status in slot 0 is updated
 * directly.
 */
using System;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Fsm;
using Aitex.Core.Util;
using Virgo_DRT.Modules;
using Virgo_DRT.Devices;
using MECF.Framework.Common.DBCore;
using MECF.Framework.RT.Core;
using Virgo_DCommon;
using System.Diagnostics;
using MECF.Framework.Common.Schedulers;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.SCCore;
using MECF.Framework.Common;
using MECF.Framework.Common.Equipment;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.Log;
using Aitex.Core.WCF;
using Aitex.Core.Common;
using FileAccess = System.IO.FileAccess;
using System.IO;
using MECF.Framework.Common.SubstrateTrackings;

namespace Virgo_DRT.Scheduler
{
    public class SchedulerPM : SchedulerModule
    {
        public override bool IsAvailable
        {
            get
            {
                return _entity.IsIdle && _entity.IsOnline && CheckTaskDone();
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

        private Virgo_DRT.Module.PMEntity _entity = null;
        private int _entityTaskToken = (int)FSM_MSG.NONE;
        private DeviceTimer _timerProcess = new DeviceTimer();

        /// <summary>
        /// Robot, transfer type and slot of the current prepare or post transfer, kept so
        /// CheckTaskDone can ask the entity whether that exact transfer is ready.
        /// </summary>
        private ModuleName _taskRobot;
        private EnumTransferType _taskTransferType;
        private int _taskSlot;
        private JetPM _pm;

        public float Temperature
        {
            get { return _pm.SubstrateTempFB; }
        }

        public SchedulerPM(ModuleName chamber) : base(chamber.ToString())
        {
            // PMA and PMB each take their own entity from the RouteManager; the device lookup
            // below uses the module name.
            switch (chamber)
            {
                case ModuleName.PMA:
                    _entity = Singleton<Virgo_DRT.Modules.RouteManager>.Instance.PMA;
                    break;

                case ModuleName.PMB:
                    _entity = Singleton<Virgo_DRT.Modules.RouteManager>.Instance.PMB;
                    break;

                default:
                    break;
            }
            _pm = DEVICE.GetDevice<JetPM>(this.Module.ToString());
        }

        #region overrides
        public override bool IsReadyForPick(ModuleName robot, int slot)
        {
            // Pick needs the entity prepared for this robot, type and slot and the chamber slot to
            // hold a wafer; place needs the same preparation and an empty slot.
            return _entity.IsPrepareTransferReady(robot, EnumTransferType.Pick, slot) && WaferManager.Instance.CheckHasWafer(ModuleHelper.Converter(_module), slot);
        }

        public override bool IsReadyForPlace(ModuleName robot, int slot)
        {
            return _entity.IsPrepareTransferReady(robot, EnumTransferType.Place, slot) && WaferManager.Instance.CheckNoWafer(ModuleHelper.Converter(_module), slot);
        }

        public bool IsTemperatureReady(float temp)
        {
            // The comparison is strict: with feedback 148, target 150 and tolerance 5 the gap of 2
            // passes, while a tolerance of 2 fails.
            return Math.Abs(Temperature - temp) < SC.GetValue<double>("System.MaxTemperatureToleranceTransferWafer");
        }

        public override bool PrepareTransfer(ModuleName robot, EnumTransferType type, int slot)
        {
            _task = TaskType.PrepareTransfer;
            _taskRobot = robot;
            _taskSlot = slot;
            _taskTransferType = type;
            _entityTaskToken = _entity.InvokePrepareTransfer(robot, type, slot);
            // The task stays PrepareTransfer and the start is logged even when the entity returns
            // NONE; only the return value reports the refusal.
            LogTaskStart(_task, string.Format("{0} {1} slot {2}", robot, type, slot + 1));
            return _entityTaskToken != (int)FSM_MSG.NONE;
        }
        public bool PrepareTransfer(ModuleName robot, EnumTransferType type, int slot, float temp)
        {
            _task = TaskType.PrepareTransfer;
            _taskRobot = robot;
            _taskSlot = slot;
            _taskTransferType = type;
            _entityTaskToken = _entity.InvokePrepareTransfer(robot, type, slot, temp);
            LogTaskStart(_task, string.Format("{0} {1} slot {2}", robot, type, slot + 1));
            return _entityTaskToken != (int)FSM_MSG.NONE;
        }

        public override bool PostTransfer(ModuleName robot, EnumTransferType type, int slot)
        {
            // StopWaitTransfer runs first so it logs and clears the transfer claim before the task
            // is replaced by PostTransfer.
            this.StopWaitTransfer(robot);
            _task = TaskType.PostTransfer;
            _taskRobot = robot;
            _taskSlot = slot;
            _taskTransferType = type;
            _entityTaskToken = _entity.InvokePostTransfer(robot, type, slot);
            LogTaskStart(_task, string.Format("{0} {1} slot {2}", robot, type, slot + 1));
            return _entityTaskToken != (int)FSM_MSG.NONE;
        }

        public override bool PostTransfer(ModuleName robot)
        {
            this.StopWaitTransfer(robot);
            _task = TaskType.PostTransfer;
            _taskRobot = robot;
            // This overload takes the slot and transfer type saved earlier by WaitTransfer.
            _taskSlot = _inTransferSlot;
            _taskTransferType = _inTransferType;
            _entityTaskToken = _entity.InvokePostTransfer(robot, _inTransferType, _inTransferSlot);
            LogTaskStart(_task, string.Format("{0} {1} slot {2}", robot, _inTransferType, _inTransferSlot + 1));
            return _entityTaskToken != (int)FSM_MSG.NONE;
        }

        public override bool Process(string recipeName, bool isCleanRecipe, bool withWafer)
        {
            _task = TaskType.Process;
            LogTaskStart(_task, string.Format("recipe: {0}, clean: {1}, with wafer: {2}", recipeName, isCleanRecipe, withWafer));
            if (SC.GetValue<bool>("System.IsATMMode"))
            {
                int delay = SC.GetValue<int>("System.ATMCyclePMDelayTime");
                // The configured delay is in seconds and the timer takes milliseconds, so 30
                // becomes 30000; the entity is not invoked and the token is left unchanged.
                _timerProcess.Start(delay * 1000);
                EV.PostInfoLog("Scheduler", string.Format("System run in ATM mode, process skipped, delay {0} seconds", delay));
                Singleton<WaferManager>.Instance.UpdateWaferProcessStatus(this.Module, 0, EnumWaferProcessStatus.InProcess);
                return true;
            }

            _entityTaskToken = _entity.InvokeProcess(recipeName);
            return _entityTaskToken != (int)FSM_MSG.NONE;
        }
        private float _paramTemp;
        public override bool Preheating(float temperature)
        {
            _task = TaskType.Heating;

            // Kept so CheckTaskDone can compare the chamber temperature with the requested value.
            _paramTemp = temperature;

            _entityTaskToken = _entity.InvokePreHeat(temperature);

            LogTaskStart(_task, string.Format("preheat to {0}", temperature));
            return _entityTaskToken != (int)FSM_MSG.NONE;
        }

        public bool CheckTaskDone()
        {
            bool ret = false;

            switch (_task)
            {
                case TaskType.None:
                    ret = true;
                    break;

                case TaskType.PrepareTransfer:
                    ret = _entity.CheckAcked(_entityTaskToken) && _entity.IsPrepareTransferReady(_taskRobot, _taskTransferType, _taskSlot);
                    break;

                case TaskType.PostTransfer:
                    ret = _entity.CheckAcked(_entityTaskToken);
                    break;

                case TaskType.Heating:
                    ret = _entity.CheckAcked(_entityTaskToken) && IsTemperatureReady(_paramTemp);
                    break;

                case TaskType.Process:
                    // The mode is read again here, so the branch follows the setting at check
                    // time, not the one in force when Process started.
                    if (SC.GetValue<bool>("System.IsATMMode"))
                    {
                        ret = (_timerProcess.IsTimeout() && _entity.IsIdle);
                        // Marks slot 0 as processed only on the poll that first sees the delay
                        // over and the entity idle, because the task is cleared right after.
                        if (ret) Singleton<WaferManager>.Instance.UpdateWaferProcessStatus(this.Module, 0, EnumWaferProcessStatus.Processed);
                    }
                    else
                    {
                        // Outside ATM mode, completion needs both the acknowledgment of the
                        // process command and the entity reporting the wafer processed.
                        ret = _entity.CheckAcked(_entityTaskToken) && _entity.IsProcessed();
                    }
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
        #endregion

        public bool Monitor()
        {
            return true;
        }

        public void SetPMAuto()
        {
            _entity.SetAuto();
        }
    }
}
