/*
 * Runs automatic wafer scheduling. It holds control jobs and their process jobs and turns them
 * into robot moves between the two load ports, the two aligner buffers, the EFEM robot and the
 * installed process chambers. It also publishes cycle counters and per-port local job state
 * through DATA subscriptions. CreateJob checks a 25-slot sequence and queues the job as SELECTED,
 * and StartJob, PauseJob, ResumeJob, StopJob and AbortJob move jobs between states. Start latches
 * the cycle settings and puts the chambers in auto; Monitor, polled each scan, drives module
 * tasks, refreshes job state and activates waiting process jobs. Every decision reads each wafer's
 * bound process job and NextSequenceStep back from WaferManager, and parallel mode pins each load
 * port to its own aligner and chamber.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Aitex.Core.Common;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.RecipeCenter;
using Aitex.Core.RT.Routine;
using Aitex.Core.RT.SCCore;
using Aitex.Sorter.Common;
using MECF.Framework.Common.DBCore;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Jobs;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.Common;
using Aitex.Core.Util;
using Virgo_DRT.Scheduler;
using MECF.Framework.Common.Schedulers;
using Virgo_DRT.Modules.Schedulers;

namespace Virgo_DRT.Modules
{
    public class AutoTransfer : TransferModule
    {
        /// <summary>
        /// Source tag used for every warning this scheduler posts to the event log.
        /// </summary>
        const string LogSource = "Scheduler";
        /// <summary>
        /// 循环模式的标志
        /// </summary>
        bool _isCycleMode;
        /// <summary>
        /// 并行模式的标志
        /// </summary>
        bool _isInParallelMode;

        /// <summary>
        /// 是否有工艺任务执行
        /// </summary>
        public bool HasJobRunning
        {
            // True as soon as any control job exists in any state, including SELECTED or PAUSE
            // jobs that have not moved a wafer yet.
            get { return _lstControlJobs.Count > 0; }
        }

        /// <summary>
        /// Control jobs in creation order. GetNextWaferInJobQueue and StartNewJob scan in this
        /// order, so an earlier job's wafers are offered to the robot before a later job's.
        /// </summary>
        List<ControlJobInfo> _lstControlJobs = new List<ControlJobInfo>();
        /// <summary>
        /// Process jobs of all control jobs, linked back by ControlJobName. They are removed
        /// together with their control job on abort or when a finished job is dropped.
        /// </summary>
        List<ProcessJobInfo> _lstProcessJobs = new List<ProcessJobInfo>();

        /// <summary>
        /// Holds only the chambers enabled in config when the scheduler is constructed; nothing
        /// else in this class adds to the list.
        /// </summary>
        List<SchedulerPM> _lstPms = new List<SchedulerPM>();
        /// <summary>
        /// Both aligners, each used as a one-slot buffer where a wafer is aligned for its step's
        /// CoolingTime before or after a chamber.
        /// </summary>
        List<SchedulerAligner> _lstBuffers = new List<SchedulerAligner>();
        List<SchedulerLoadPort> _lstLps = new List<SchedulerLoadPort>();

        /// <summary>
        /// 循环模式的设定循环次数
        /// </summary>
        int _cycleSetPoint = 0;
        /// <summary>
        /// 当前循环模式已完成的循环次数
        /// </summary>
        int _cycledCount = 0;
        /// <summary>
        /// 当前循环模式已完成工艺的片数
        /// </summary>
        int _cycledWafer = 0;
        /// <summary>
        /// Parallel mode only: the chamber each load port's wafers must use. It is filled by
        /// UpdateParallelMode when the mode turns on and read by CheckWaferNeedProcess,
        /// CheckWaferNextProcessIn and the chamber place logic.
        /// </summary>
        Dictionary<ModuleName, ModuleName> _mapLpPm = new Dictionary<ModuleName, ModuleName>();
        /// <summary>
        /// Parallel mode only: LoadPort1 always maps to Aligner1 and LoadPort2 to Aligner2.
        /// </summary>
        Dictionary<ModuleName, ModuleName> _mapLpAligner = new Dictionary<ModuleName, ModuleName>();
        /// <summary>
        /// Load ports waiting for a carrier map by the robot, served first in, first out, one at a
        /// time and without duplicates.
        /// </summary>
        List<ModuleName> _mapTarget = new List<ModuleName>();

        /// <summary>
        /// Chamber membership is fixed here from config, while both buffers and both load ports are
        /// always registered. The subscriptions are closures over the fields, so every poll returns
        /// the current values.
        /// </summary>
        public AutoTransfer()
        {
            if (SC.GetValue<bool>("System.PMAIsInstalled"))
                _lstPms.Add(_pma);
            if (SC.GetValue<bool>("System.PMBIsInstalled"))
                _lstPms.Add(_pmb);
            _lstBuffers.AddRange(new[] { _buffer1, _buffer2 });
            _lstLps.AddRange(new[] { _lp1, _lp2 });

            DATA.Subscribe("Scheduler.CycledCount", () => _cycledCount);
            DATA.Subscribe("Scheduler.CycledWafer", () => _cycledWafer);
            DATA.Subscribe("Scheduler.CycleSetPoint", () => _cycleSetPoint);

            // Publishes process job InnerIds, not names. In cycle mode each new cycle assigns
            // fresh InnerIds, so this list changes between cycles.
            DATA.Subscribe("Scheduler.PjIdList", () => Array.ConvertAll(_lstProcessJobs.ToArray(), x => x.InnerId.ToString()).ToList());

            // CreateJob names a job with an empty JobId "CJ_Local_" plus the port string, so these
            // four entries only report such local jobs and return an empty string when none
            // exists.
            DATA.Subscribe("LP1.LocalJobName", () =>
            {
                if (_lstControlJobs.Exists(x => x.Name == "CJ_Local_LP1"))
                    return "CJ_Local_LP1";
                return "";
            });
            DATA.Subscribe("LP1.LocalJobStatus", () =>
            {
                var cj = _lstControlJobs.Find(x => x.Name == "CJ_Local_LP1");
                if (cj != null)
                    return cj.State.ToString();
                return "";
            });
            DATA.Subscribe("LP2.LocalJobName", () =>
            {
                if (_lstControlJobs.Exists(x => x.Name == "CJ_Local_LP2"))
                    return "CJ_Local_LP2";
                return "";
            });
            DATA.Subscribe("LP2.LocalJobStatus", () =>
            {
                var cj = _lstControlJobs.Find(x => x.Name == "CJ_Local_LP2");
                if (cj != null)
                    return cj.State.ToString();
                return "";
            });
        }

        /// <summary>
        /// 清除整个任务队列，例如切到手动模式时用到
        /// </summary>
        public void Clear()
        {
            // Resets the robot and every chamber, buffer and load port task, then drops all jobs,
            // maps and pending map requests. Wafer records in WaferManager are not changed here,
            // so wafers keep their bound ProcessJob and step.
            _efemRobot.ResetTask();
            foreach (var pm in _lstPms)
            {
                pm.ResetTask();
            }
            foreach (var buffer in _lstBuffers)
            {
                buffer.ResetTask();
            }
            foreach (var lp in _lstLps)
            {
                lp.ResetTask();
            }

            _lstControlJobs.Clear();
            _lstProcessJobs.Clear();

            _mapLpAligner.Clear();
            _mapLpPm.Clear();
            // With the flag reset, the next UpdateParallelMode that finds qualifying jobs rebuilds
            // both maps from scratch.
            _isInParallelMode = false;
            _mapTarget.Clear();
        }

        /// <summary>
        /// 创建工艺任务
        /// </summary>
        /// <param name="param"></param>
        public void CreateJob(Dictionary<string, object> param)
        {
            // Every entry is cast directly, so all four keys must be present with exactly these
            // types.
            var slots = (string[])param["SlotSequence"];
            var jobId = (string)param["JobId"];
            var loadPort = (string)param["Module"];
            var autoStart = (bool)param["AutoStart"];

            // One entry per carrier slot: index i is slot i, shown to the operator as slot i + 1.
            if (slots.Length != 25)
            {
                EV.PostWarningLog(LogSource, $"slot sequence parameter not valid, length is {slots.Length}, should be 25");
                return;
            }
            if (!ModuleHelper.IsLoadPort(ModuleHelper.Converter(loadPort)))
            {
                EV.PostWarningLog(LogSource, $"{loadPort} should be LoadPort");
                return;
            }
            if (string.IsNullOrEmpty(jobId))
            {
                // This default name is what the LP1/LP2 LocalJobName and LocalJobStatus
                // subscriptions look for.
                jobId = "CJ_Local_" + loadPort;
            }
            // Names must be unique because every later command and lookup finds a control job by
            // its name.
            if (_lstControlJobs.Exists(x => x.Name == jobId))
            {
                EV.PostWarningLog(LogSource, $"{jobId} already created");
                return;
            }
            var module = GetModule(loadPort) as SchedulerLoadPort;
            if (!module.CheckReadyRunJob())
            {
                EV.PostWarningLog(LogSource, $"{loadPort} not ready");
                return;
            }

            // Nothing is added to the job lists until every check below passes, so a rejected
            // request leaves no partial job behind.
            var cj = new ControlJobInfo();
            cj.Name = jobId;
            cj.Module = loadPort;
            cj.SetState(EnumControlJobState.SELECTED);

            var pjSlotsDict = new Dictionary<string, bool[]>();
            //保存所有pj ==> slot=>wafer
            var pjWaferDict = new Dictionary<string, List<Tuple<ModuleName, int>>>();
            //pj name ==> sequence name
            var pjSequenceDict = new Dictionary<string, string>();
            // With GroupWaferBySequence on, slots with the same trimmed sequence name form one
            // process job; with it off, each slot is its own job keyed by its index. Example:
            // slots 0 and 1 hold "A" and slot 2 holds "B", which gives two jobs (A with slots 0
            // and 1, B with slot 2) when on and three single-slot jobs when off.
            var groupBySequence = SC.GetValue<bool>("Scheduler.GroupWaferBySequence");
            for (int i = 0; i < 25; ++i)
            {
                // Blank or whitespace-only entries mean the slot takes no part in the job, so
                // those wafers are not checked.
                if (string.IsNullOrEmpty(slots[i]) || string.IsNullOrEmpty(slots[i].Trim()))
                    continue;
                var pjName = groupBySequence ? slots[i].Trim() : i.ToString();
                // The last slot of a group overwrites the stored text, and it is the untrimmed
                // string that is later passed to SequenceInfoHelper.
                pjSequenceDict[pjName] = slots[i];
                if (!pjSlotsDict.ContainsKey(pjName))
                {
                    pjSlotsDict[pjName] = new bool[25];
                }
                if (!pjWaferDict.ContainsKey(pjName))
                {
                    pjWaferDict[pjName] = new List<Tuple<ModuleName, int>>();
                }
                pjSlotsDict[pjName][i] = true;

                // Each listed wafer must be present, in Normal status and not yet processed, and a
                // 3-inch wafer in slot 0 is refused. Any single failure rejects the whole job.
                if (!WaferManager.Instance.CheckHasWafer(loadPort, i))
                {
                    EV.PostWarningLog(LogSource, $"job wafer: {loadPort} slot {i + 1} not in the carrier");
                    return;
                }
                if (!WaferManager.Instance.CheckWafer(ModuleHelper.Converter(loadPort), i, WaferStatus.Normal))
                {
                    EV.PostWarningLog(LogSource, $"job wafer: {loadPort} slot {i + 1} status is {WaferManager.Instance.GetWafer(ModuleHelper.Converter(loadPort), i).Status}");
                    return;
                }
                if (WaferManager.Instance.GetWafer(ModuleHelper.Converter(loadPort), i).ProcessState != EnumWaferProcessStatus.NONE)
                {
                    EV.PostWarningLog(LogSource, $"job wafer: {loadPort} slot {i + 1} process status is {WaferManager.Instance.GetWafer(ModuleHelper.Converter(loadPort), i).ProcessState}");
                    return;
                }
                if (i == 0 && WaferManager.Instance.GetWafer(ModuleHelper.Converter(loadPort), i).Size == WaferSize.INCH3)
                {
                    EV.PostWarningLog(LogSource, $"job wafer: {loadPort} 3 inch slot {i + 1} is not supported.");
                    return;
                }

                // Wafers are appended in ascending slot order, which is the order
                // GetNextWaferInJobQueue later offers them to the robot.
                pjWaferDict[pjName].Add(Tuple.Create(ModuleHelper.Converter(loadPort), i));
            }
            // Reached when every entry was blank, so an all-empty sequence is refused.
            if (pjWaferDict.Count == 0)
            {
                EV.PostWarningLog(LogSource, $"job has not assign wafer");
                return;
            }

            var lstPjCreate = new List<ProcessJobInfo>();
            var pjNames = pjSlotsDict.Keys.ToArray();
            for (int i = 0; i < pjNames.Length; ++i)
            {
                var pj = new ProcessJobInfo();
                // Process jobs are named after the control job plus a 1-based position in the key
                // list; for example jobId "JOB" with two groups gives "JOB_1" and "JOB_2".
                pj.Name = $"{jobId}_{i + 1}";
                pj.Sequence = SequenceInfoHelper.GetInfo(pjSequenceDict[pjNames[i]]);
                pj.ControlJobName = cj.Name;
                pj.SlotWafers = pjWaferDict[pjNames[i]];
                pj.SetState(EnumProcessJobState.SELECTED);

                //check valid pm in cavity sequence
                var checkError = "";
                // Checks run in this order: some chamber of each step is installed, recipe files
                // exist (skipped in ATM mode), then recipe temperatures parse.
                // SetSequenceTemperatureInfo also writes PMATemp/PMBTemp into the step parameters
                // that parallel mapping, preheating and temperature checks read later.
                if (!CheckSequencePmReady(pj.Sequence, out checkError))
                {
                    EV.PostWarningLog(LogSource, $"no valid chamber for the " + checkError);
                    return;
                }
                // In ATM mode a missing recipe file is still caught, by
                // SetSequenceTemperatureInfo, and reported under the temperature message.
                if (!SC.GetValue<bool>("System.IsATMMode"))
                {
                    if (!CheckSequenceRecipeFileValid(pj.Sequence, out checkError))
                    {
                        EV.PostWarningLog(LogSource, $"recipe file not valid in the sequence, " + checkError);
                        return;
                    }
                }
                if (!SetSequenceTemperatureInfo(pj.Sequence, out checkError))
                {
                    EV.PostWarningLog(LogSource, $"sequence recipe temperature not valid, " + checkError);
                    return;
                }

                lstPjCreate.Add(pj);
            }

            // The job is committed only here, and the control job lists its process jobs in
            // creation order, which is the order StartNewJob activates them.
            foreach (var pj in lstPjCreate)
            {
                cj.ProcessJobNameList.Add(pj.Name);
                _lstProcessJobs.Add(pj);
            }
            _lstControlJobs.Add(cj);
            // Re-evaluated at once, so a job on the second port can switch parallel mode on before
            // the next scan.
            UpdateParallelMode();
        }

        /// <summary>
        /// Only marks the process jobs STOP. A STOP job is not PROCESSING, so
        /// GetNextWaferInJobQueue takes no further wafers from its carrier, while wafers already
        /// out keep the job and finish their sequence. UpdateProcessJobStatus then moves it to
        /// FINISH once all its wafers are back in their slots, processed or not.
        /// </summary>
        internal void StopJob(string jobName)
        {
            var cj = _lstControlJobs.Find(x => x.Name == jobName);
            if (cj == null)
            {
                EV.PostWarningLog(LogSource, $"stop job rejected, not found job with id {jobName}");
                return;
            }
            foreach (var pj in _lstProcessJobs)
            {
                if (pj.ControlJobName != cj.Name)
                    continue;
                pj.SetState(EnumProcessJobState.STOP);
            }
        }

        /// <summary>
        /// Unlike StopJob, this drops the job at once. Every wafer of each process job is unbound
        /// (ProcessJob null, step 0), so CheckWaferNeedProcess turns false for it; a wafer left on
        /// the robot or in a chamber is then treated as finished and carried back to its slot.
        /// </summary>
        internal void AbortJob(string jobName)
        {
            var cj = _lstControlJobs.Find(x => x.Name == jobName);
            if (cj == null)
            {
                EV.PostWarningLog(LogSource, $"abort job rejected, not found job with id {jobName}");
                return;
            }
            var delPjList = new List<ProcessJobInfo>();
            foreach (var pj in _lstProcessJobs)
            {
                if (pj.ControlJobName != cj.Name)
                    continue;
                pj.SetState(EnumProcessJobState.REJECT);
                delPjList.Add(pj);

                // Counts for the job record: wafers in Abort state, and wafers neither Processed
                // nor Done. For example, 5 wafers with 2 processed, 1 aborted and 2 untouched give
                // 1 aborted and 2 unprocessed.
                int waferAbortedCount = 0, waferUnprocessedCount = 0;
                var wafers = WaferManager.Instance.GetWaferByProcessJob(pj.Name);
                foreach (var wafer in wafers)
                {
                    wafer.ProcessJob = null;
                    wafer.NextSequenceStep = 0;
                    if (wafer.ProcessState == EnumWaferProcessStatus.Abort)
                        waferAbortedCount++;
                    else if (wafer.ProcessState != EnumWaferProcessStatus.Processed && wafer.ProcessState != EnumWaferProcessStatus.Done)
                        waferUnprocessedCount++;
                }
                //datarecoder abort 
                JobDataRecorder.EndPJ(pj.InnerId.ToString(), waferAbortedCount, waferUnprocessedCount);
            }
            // Removal waits until the foreach has finished, because removing from a List while
            // enumerating it throws.
            foreach (var pj in delPjList)
                _lstProcessJobs.Remove(pj);
            _lstControlJobs.Remove(cj);
        }

        /// <summary>
        /// Only PAUSE moves back to WAITRUN; any other state is left as it is, with no warning.
        /// </summary>
        public void ResumeJob(string jobName)
        {
            var cj = _lstControlJobs.Find(x => x.Name == jobName);
            if (cj == null)
            {
                EV.PostWarningLog(LogSource, $"resume job rejected, not found job with id {jobName}");
                return;
            }
            if (cj.State == EnumControlJobState.PAUSE)
            {
                cj.SetState(EnumControlJobState.WAITRUN);
            }
        }

        /// <summary>
        /// Only SELECTED moves to WAITRUN. StartNewJob then activates its first SELECTED process
        /// job on a later Monitor scan.
        /// </summary>
        internal void StartJob(string jobName)
        {
            var cj = _lstControlJobs.Find(x => x.Name == jobName);
            if (cj == null)
            {
                EV.PostWarningLog(LogSource, $"start job rejected, not found job with id {jobName}");
                return;
            }
            if (cj.State == EnumControlJobState.SELECTED)
            {
                cj.SetState(EnumControlJobState.WAITRUN);
            }
        }

        /// <summary>
        /// Only WAITRUN moves to PAUSE. A paused job is skipped by StartNewJob and
        /// GetNextWaferInJobQueue, and if no job is left WAITRUN, Monitor stops running module
        /// tasks, so wafers already out stop moving too.
        /// </summary>
        internal void PauseJob(string jobName)
        {
            var cj = _lstControlJobs.Find(x => x.Name == jobName);
            if (cj == null)
            {
                EV.PostWarningLog(LogSource, $"pause job rejected, not found job with id {jobName}");
                return;
            }
            if (cj.State == EnumControlJobState.WAITRUN)
            {
                cj.SetState(EnumControlJobState.PAUSE);
            }
        }

        /// <summary>
        /// Only queues the request; MonitorEfemRobotMapTask sends the robot when it is free.
        /// Repeated requests for the same port are stored once.
        /// </summary>
        internal void Map(string moduleName)
        {
            var module = ModuleHelper.Converter(moduleName);
            if (!ModuleHelper.IsLoadPort(module))
            {
                EV.PostWarningLog(LogSource, $"Invalid map target {module}");
                return;
            }
            if (!_mapTarget.Contains(module))
            {
                _mapTarget.Add(module);
            }
            return;
        }

        /// <summary>
        /// 切换到Auto模式时从Remote调用，需确保WaferManager(关健工艺任务状态)已经加载后再调用，即已经切到过finish或pause模式
        /// </summary>
        /// <param name="objs"></param>
        /// <returns></returns>
        public Result Start(params object[] objs)
        {
            // Cycle settings are latched here, so config changes made during a run only take
            // effect on the next Start. The counters restart at zero on every Start.
            _isCycleMode = SC.GetValue<bool>("System.IsCycleMode");
            _cycleSetPoint = _isCycleMode ? SC.GetValue<int>("System.CycleCount") : 0;

            _cycledWafer = 0;
            _cycledCount = 0;

            bool processChamberAvailable = false;

            // Every available chamber is switched to auto, not just the first one, and Start fails
            // only when none is available.
            foreach (var pm in _lstPms)
            {
                if (pm.IsAvailable)
                {
                    pm.SetPMAuto();
                    processChamberAvailable = true;
                }
            }
            if (!processChamberAvailable)
            {
                EV.PostWarningLog(LogSource, $"can not change to auto mode, at least one process chamber be online");
                return Result.FAIL;
            }
            return Result.RUN;
        }

        /// <summary>
        /// Auto模式下的调度控制，须在Scheduler的Monitor里循环调用
        /// </summary>
        public Result Monitor()
        {
            // Module tasks run only while some control job is WAITRUN; otherwise the robot is used
            // only for carrier maps. Job bookkeeping runs on every scan either way, so new,
            // finished or restarted jobs are picked up.
            var runningJob = _lstControlJobs.Find(x => x.State == EnumControlJobState.WAITRUN);
            if (runningJob != null)
            {
                MonitorModuleTasks();
            }
            else
            {
                MonitorEfemRobotMapTask();
            }
            MonitorJobTasks();

            return Result.RUN;
        }

        public Result MonitorJobTasks()
        {
            // Order matters. Parallel mode is updated first so a new mapping applies, then process
            // job completion, then control job completion, which may restart a cycle, and last the
            // activation of SELECTED process jobs.
            UpdateParallelMode();
            UpdateProcessJobStatus();
            UpdateControlJobStatus();
            StartNewJob();

            return Result.DONE;
        }

        void UpdateParallelMode()
        {
            // Parallel mode needs the config switch, a control job on every load port, and no two
            // ports whose first process job uses only one chamber and the same one.
            var parallelMode = SC.GetValue<bool>("Scheduler.IsRunInParallelMode");
            var eachLpHasJob = true;
            // For each port with a job, collects every chamber named in its first process job's
            // sequence together with that chamber's temperature from the first step that names it.
            // The temperatures were stored by SetSequenceTemperatureInfo when the job was created.
            Dictionary<ModuleName, Dictionary<ModuleName, float>> lpPmTempDict = new Dictionary<ModuleName, Dictionary<ModuleName, float>>();
            foreach (var lp in _lstLps)
            {
                // Find returns the first control job for the port, so any further jobs on the same
                // port are ignored when deciding the mode.
                var controlJob = _lstControlJobs.Find(x => ModuleHelper.Converter(x.Module) == lp.Module);
                eachLpHasJob = eachLpHasJob && controlJob != null;
                if (controlJob != null)
                {
                    lpPmTempDict[lp.Module] = new Dictionary<ModuleName, float>();
                    var pjWaitForRun = _lstProcessJobs.FirstOrDefault(x => x.ControlJobName == controlJob.Name);
                    if (pjWaitForRun != null)
                    {
                        var seq = pjWaitForRun.Sequence;
                        for (int i = 0; i < seq.Steps.Count; i++)
                        {
                            var step = seq.Steps[i];
                            foreach (var stepModule in step.StepModules)
                            {
                                if (ModuleHelper.IsPm(stepModule) && !lpPmTempDict[lp.Module].ContainsKey(stepModule))
                                {
                                    lpPmTempDict[lp.Module][stepModule] = (float)seq.Steps[i].StepParameter[stepModule == ModuleName.PMA ? "PMATemp" : "PMBTemp"];
                                }
                            }
                        }
                    }

                }
            }

            // Example: LP1 uses only PMA and LP2 uses only PMA, so both single-chamber ports want
            // the same chamber and parallel mode stays off. LP1 using only PMA and LP2 using PMA
            // and PMB is allowed.
            var abnormal_layered_combined = false;
            ModuleName preSinglePm = ModuleName.System;
            foreach (var lpPmList in lpPmTempDict)
            {
                if (lpPmList.Value.Count == 1)
                {
                    var cpm = lpPmList.Value.First().Key;
                    if (preSinglePm != cpm)
                    {
                        preSinglePm = cpm;
                    }
                    else
                    {
                        abnormal_layered_combined = true;
                        break;
                    }
                }
            }

            // The maps are rebuilt only when the mode changes, so a pairing chosen when parallel
            // mode turns on stays until the mode turns off and back on.
            var parallelMode2 = parallelMode && eachLpHasJob && !abnormal_layered_combined;
            if (parallelMode2 != _isInParallelMode)
            {
                _isInParallelMode = parallelMode2;
                if (parallelMode2)
                {
                    _mapLpAligner[ModuleName.LoadPort1] = ModuleName.Aligner1;
                    _mapLpAligner[ModuleName.LoadPort2] = ModuleName.Aligner2;
                    // If some port uses a single chamber, that port gets it and the other port
                    // gets the other chamber. Example: LP2 uses only PMB, which gives LP2 to PMB
                    // and LP1 to PMA.
                    var pre_process = false;
                    foreach (var lp_pm in lpPmTempDict)
                    {
                        if (lp_pm.Value.Count == 1)
                        {
                            _mapLpPm[lp_pm.Key] = lp_pm.Value.First().Key;
                            var lp2 = lp_pm.Key == ModuleName.LoadPort1 ? ModuleName.LoadPort2 : ModuleName.LoadPort1;
                            var pm2 = _mapLpPm[lp_pm.Key] == ModuleName.PMA ? ModuleName.PMB : ModuleName.PMA;
                            _mapLpPm[lp2] = pm2;
                            pre_process = true;
                            break;
                        }
                    }
                    // When both ports use both chambers, picks the pairing with less total
                    // temperature change from the chambers' current readings. Example: PMA at 300
                    // and PMB at 500, LP1 wants 500 in both and LP2 wants 300 in both; the default
                    // costs |500-300| + |300-500| = 400 and the swap costs 0, so LP1 gets PMB.
                    if (!pre_process)
                    {
                        //default pm tmp setting

                        _mapLpPm[ModuleName.LoadPort1] = ModuleName.PMA;
                        _mapLpPm[ModuleName.LoadPort2] = ModuleName.PMB;
                        var pmATmp = (GetModule(ModuleName.PMA.ToString()) as SchedulerPM).Temperature;
                        var pmBTmp = (GetModule(ModuleName.PMB.ToString()) as SchedulerPM).Temperature;
                        var defaultTmpTotalDiff = Math.Abs(lpPmTempDict[ModuleName.LoadPort1][ModuleName.PMA] - pmATmp) + Math.Abs(lpPmTempDict[ModuleName.LoadPort2][ModuleName.PMB] - pmBTmp);
                        var tmpTotalDiff = Math.Abs(lpPmTempDict[ModuleName.LoadPort1][ModuleName.PMB] - pmBTmp) + Math.Abs(lpPmTempDict[ModuleName.LoadPort2][ModuleName.PMA] - pmATmp);
                        if (tmpTotalDiff < defaultTmpTotalDiff)
                        {
                            _mapLpPm[ModuleName.LoadPort1] = ModuleName.PMB;
                            _mapLpPm[ModuleName.LoadPort2] = ModuleName.PMA;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 检查每个工艺任务的状态
        /// </summary>
        void UpdateProcessJobStatus()
        {
            // A PROCESSING job finishes when every wafer is back in its carrier slot and needs no
            // further chamber. A STOP job finishes once every wafer is back, processed or not.
            // FINISH is not handled again here, so each job ends its record once per cycle.
            foreach (var pj in _lstProcessJobs)
            {
                if (pj.State == EnumProcessJobState.PROCESSING)
                {
                    if (CheckAllWaferReturned(pj, true))
                    {
                        pj.SetState(EnumProcessJobState.FINISH);
                        JobDataRecorder.EndPJ(pj.InnerId.ToString());
                    }
                }
                else if (pj.State == EnumProcessJobState.STOP)
                {
                    if (CheckAllWaferReturned(pj, false))
                    {
                        pj.SetState(EnumProcessJobState.FINISH);
                        JobDataRecorder.EndPJ(pj.InnerId.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// 检查每个控制任务的状态
        /// </summary>
        void UpdateControlJobStatus()
        {
            if (_lstControlJobs.Count == 0)
                return;

            // Stays true only if every control job is FINISH after this pass, which is what closes
            // a cycle.
            var hasJobRunning = true;
            List<ControlJobInfo> finishedCJs = new List<ControlJobInfo>();
            foreach (var cj in _lstControlJobs)
            {
                if (cj.State == EnumControlJobState.WAITRUN)
                {
                    var bAllPjFinished = true;
                    // A process job missing from the list is logged and skipped, so it does not
                    // keep its control job open.
                    foreach (var pjName in cj.ProcessJobNameList)
                    {
                        var pj = _lstProcessJobs.Find(x => x.Name == pjName);
                        if(pj == null)
                        {
                            LOG.Error($"Not find pj named {pjName} in {cj.Name}");
                            continue;
                        }
                        if (pj.State != EnumProcessJobState.ABORT && pj.State != EnumProcessJobState.FINISH)
                        {
                            bAllPjFinished = false;
                            break;
                        }
                    }
                    if (bAllPjFinished)
                    {
                        cj.SetState(EnumControlJobState.FINISH);
                    }
                }
                // The cassette state is polled by name from DATA. A finished job is queued for
                // removal only while the cassette is not UNCLAMPED.
                var cassetteState = (LoadportCassetteState)DATA.Poll(cj.Module + ".CassetteState");
                if (cj.State == EnumControlJobState.FINISH && cassetteState != LoadportCassetteState.UNCLAMPED)
                {
                    finishedCJs.Add(cj);
                }
                hasJobRunning = hasJobRunning && (cj.State == EnumControlJobState.FINISH);
            }

            // Cycle handling runs until the set count is reached. With cycle mode off the set
            // point is 0, so this block is skipped.
            if (_isCycleMode && _cycledCount < _cycleSetPoint)
            {
                //calculate the progress now
                var totalWafers = 0;
                var waferInSeqDone = 0;
                foreach (var pj in _lstProcessJobs)
                {
                    foreach (var wafer in pj.SlotWafers)
                    {
                        totalWafers += 1;
                        var waferInWM = WaferManager.Instance.GetWafer(wafer.Item1, wafer.Item2);
                        if (!waferInWM.IsEmpty && !CheckWaferNeedProcess(wafer.Item1, wafer.Item2)) //跑完的片子是已经返回了晶Y的
                            waferInSeqDone += 1;
                    }
                }
                // Progress is full cycles times wafers per cycle, plus wafers done in this cycle;
                // for example 3 cycles done, 10 wafers per cycle and 4 done now give 34.
                _cycledWafer = _cycledCount * totalWafers + waferInSeqDone;

                // When all jobs are finished, the cycle is counted. If more cycles remain, every
                // control job goes back to WAITRUN and every process job to SELECTED, and the
                // wafers are unbound so they run the sequence again from step 0. Clearing
                // finishedCJs keeps the jobs from being removed below.
                if (hasJobRunning)
                {
                    _cycledCount++;
                    if (_cycledCount < _cycleSetPoint)
                    {
                        foreach (var cj in _lstControlJobs)
                        {
                            cj.SetState(EnumControlJobState.WAITRUN);
                        }
                        finishedCJs.Clear();
                        foreach (var pj in _lstProcessJobs)
                        {
                            pj.SetState(EnumProcessJobState.SELECTED);
                            // A fresh InnerId gives the next cycle its own job record when
                            // ActiveProcessJob calls StartPJ.
                            pj.InnerId = Guid.NewGuid();

                            foreach (var wafer in pj.SlotWafers)
                            {
                                var waferInWM = WaferManager.Instance.GetWafer(wafer.Item1, wafer.Item2);
                                waferInWM.ProcessJob = null;
                                waferInWM.NextSequenceStep = 0;
                                waferInWM.ProcessState = EnumWaferProcessStatus.NONE;
                            }
                        }
                    }
                }
            }


            // remove finished and returned cassette
            foreach (var cj in finishedCJs)
            {
                // Collects the finished job's process jobs first and removes them afterwards,
                // because removing inside the foreach over _lstProcessJobs would throw.
                var p = new List<ProcessJobInfo>();
                foreach (var pj in _lstProcessJobs)
                {
                    if (pj.ControlJobName == cj.Name)
                        p.Add(pj);
                }
                foreach (var pj in p)
                {
                    _lstProcessJobs.Remove(pj);
                }
                _lstControlJobs.Remove(cj);
            }
            // Removing a job can break the rule that every port has a job, so the mode is
            // re-evaluated at once.
            if (finishedCJs.Count > 0)
            {
                UpdateParallelMode();
            }
        }

        /// <summary>
        /// 开始某些等待任务中状态为SELECTED的子任务，当并行条件被打破时会暂停第2个工艺任务
        /// </summary>
        void StartNewJob()
        {
            // Each WAITRUN control job gets at most one SELECTED process job activated per call,
            // the first in its list, so its process jobs become PROCESSING one per scan. The
            // result of ActiveProcessJob is ignored, so a failed activation is retried on the next
            // scan. Outside parallel mode the loop stops after the first WAITRUN job, so a second
            // carrier's job waits until the first one leaves the list.
            foreach (var cj in _lstControlJobs)
            {
                if (cj.State == EnumControlJobState.WAITRUN)
                {
                    foreach (var pjName in cj.ProcessJobNameList)
                    {
                        var pjTemp = _lstProcessJobs.Find(x => x.Name == pjName);
                        if (pjTemp == null)
                        {
                            LOG.Error($"Not find pj named {pjName} in {cj.Name}");
                            continue;
                        }
                        if (pjTemp.State == EnumProcessJobState.SELECTED)
                        {
                            ActiveProcessJob(pjTemp);
                            break;
                        }
                    }
                    if (!_isInParallelMode)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// 激活工艺任务
        /// </summary>
        /// <param name="pj"></param>
        /// <returns></returns>
        bool ActiveProcessJob(ProcessJobInfo pj)
        {
            string checkError;
            // The chambers are checked again at activation, not only at creation.
            if (!CheckSequencePmReady(pj.Sequence, out checkError))
            {
                EV.PostWarningLog(LogSource, $"can not active {pj.Name}, {checkError}");
                return false;
            }

            // Binding the job and resetting the step is what makes CheckWaferNeedProcess see
            // carrier wafers as queued; before this the scheduler ignores them.
            foreach (var wafer in pj.SlotWafers)
            {
                var waferInWM = WaferManager.Instance.GetWafer(wafer.Item1, wafer.Item2);
                waferInWM.ProcessJob = pj;
                waferInWM.NextSequenceStep = 0;
                //db 
                WaferDataRecorder.SetPjInfo(waferInWM.InnerId.ToString(), pj.InnerId.ToString());
            }

            //datarecorder startPJ
            var cjInfo = _lstControlJobs.Find(x => x.Name == pj.ControlJobName);
            // The carrier record is looked up by the control job's load port name.
            CarrierInfo carrierInfo = CarrierManager.Instance.GetCarrier(cjInfo.Module);
            JobDataRecorder.StartPJ(pj.InnerId.ToString(), carrierInfo.InnerId.ToString(), cjInfo.InnerId.ToString(), pj.Name, cjInfo.Module, cjInfo.Module, pj.SlotWafers.Count);

            // The state is set last, so a failed chamber check leaves the job SELECTED for a
            // retry.
            pj.SetState(EnumProcessJobState.PROCESSING);

            return true;
        }

        /// <summary>
        /// 检查各模块的任务状态
        /// </summary>
        /// <returns></returns>
        public Result MonitorModuleTasks()
        {
            // Chambers go first so they start processes, preheat or prepare transfers before the
            // robot looks at them in the same scan; aligners start aligning last.
            MonitorPMTask();
            MonitorEfemRobotTask();
            MonitorBufferTask();

            return Result.DONE;
        }

        void MonitorBufferTask()
        {
            foreach (var buffer in _lstBuffers)
            {
                if (!buffer.IsAvailable)
                    continue;
                if (WaferManager.Instance.CheckNoWafer(buffer.Module, 0))
                    continue;

                // An aligner holding a wafer whose next step names an aligner aligns it for that
                // step's CoolingTime. If the parameter is missing or does not parse, 0 is passed.
                // The step advances only when Align accepts the request.
                if (CheckWaferNextStepIsAlign(buffer.Module, 0))
                {
                    var wafer = WaferManager.Instance.GetWafers(buffer.Module)[0];
                    float maxAlignTime;
                    GetWaferSequenceAlignTime(buffer.Module, 0, out maxAlignTime);
                    if (buffer.Align(maxAlignTime))
                    {
                        wafer.NextSequenceStep++;
                    }
                }
            }
        }

        /// <summary>
        /// 检查EfemRobot的任务
        /// </summary>
        /// <returns></returns>
        void MonitorEfemRobotTask()
        {
            // Modules waiting on the robot first get to finish their transfer handshake. Then map,
            // chamber, buffer and load port moves are tried in that priority order, and each one
            // returns as soon as the robot has been given a command.
            if (!_efemRobot.IsAvailable)
                return;

            foreach (var pm in _lstPms)
            {
                if (pm.IsWaitTransfer(ModuleName.Robot))
                {
                    pm.PostTransfer(ModuleName.Robot);
                }
            }
            foreach (var buffer in _lstBuffers)
            {
                if (buffer.IsWaitTransfer(ModuleName.Robot))
                {
                    buffer.PostTransfer(ModuleName.Robot);
                }
            }
            foreach (var lp in _lstLps)
            {
                if (lp.IsWaitTransfer(ModuleName.Robot))
                {
                    lp.PostTransfer(ModuleName.Robot);
                }
            }
            MonitorEfemRobotMapTask();
            // Any sub-task may start a robot move, so checking availability between them keeps two
            // commands from going out in one scan.
            if (!_efemRobot.IsAvailable)
                return;
            MonitorEfemRobotPMTask();
            if (!_efemRobot.IsAvailable)
                return;
            MonitorEfemRobotBufferTask();
            if (!_efemRobot.IsAvailable)
                return;
            MonitorEfemRobotLoadPortTask();
        }

        void MonitorEfemRobotMapTask()
        {
            if (!_efemRobot.IsAvailable)
                return;
            // Only the head of the queue is tried, so if its port is not available, later ports
            // wait too. The entry is dropped only once the robot accepts the map.
            if (_mapTarget.Count > 0)
            {
                var module = _mapTarget[0];
                var lp = GetModule(module.ToString()) as SchedulerLoadPort;
                if (lp != null && lp.IsAvailable)
                {
                    if (_efemRobot.Map(module))
                        _mapTarget.Remove(module);
                }
            }
        }

        void MonitorEfemRobotPMTask()
        {
            if (!_efemRobot.IsAvailable)
                return;
            // Place: a wafer on the robot that still needs a chamber and is not due for alignment
            // goes to the first available, empty chamber that reports ready to receive.
            if (WaferManager.Instance.CheckHasWafer(ModuleName.EfemRobot, 0) && CheckWaferNeedProcess(ModuleName.EfemRobot, 0) && !CheckWaferNeedAlign(ModuleName.EfemRobot, 0))
            {
                foreach (var pm in _lstPms)
                {
                    if (!pm.IsAvailable || !WaferManager.Instance.CheckNoWafer(pm.Module, 0))
                        continue;

                    // While each port has at most one wafer out, parallel mode sends a wafer only
                    // to its port's mapped chamber; for example an LP1 wafer with LP1 mapped to
                    // PMB skips PMA.
                    if (_isInParallelMode && GetWaferCountOutofLP(ModuleName.LoadPort1) <= 1 && GetWaferCountOutofLP(ModuleName.LoadPort2) <= 1)
                    {
                        var wafer = WaferManager.Instance.GetWafer(ModuleName.EfemRobot, 0);
                        if (wafer.OriginStation == (int)ModuleName.LoadPort1 && _mapLpPm[ModuleName.LoadPort1] != pm.Module)
                            continue;
                        if (wafer.OriginStation == (int)ModuleName.LoadPort2 && _mapLpPm[ModuleName.LoadPort2] != pm.Module)
                            continue;
                    }
                    //check temperature
                    if(!pm.IsReadyForPlace(ModuleName.Robot,0))
                    {
                        continue;
                    }
                    
                    if (_efemRobot.Place(pm.Module, 0, Hand.BLUE))
                    {
                        pm.WaitTransfer(ModuleName.Robot, EnumTransferType.Place, 0);
                        // Returns after the first accepted place, so the robot gets only one
                        // command.
                        return;
                    }
                }
            }

            if (!_efemRobot.IsAvailable)
                return;
            // Pick: among chambers whose wafer needs no further processing there, takes the one
            // whose wafer came from the lowest carrier slot, and only while some aligner is free
            // to receive it. Example: PMA holds a wafer from slot 7 and PMB one from slot 3, so
            // PMB is emptied first.
            if (WaferManager.Instance.CheckNoWafer(ModuleName.EfemRobot, 0))
            {
                ModuleName sourcePm = ModuleName.System;
                int sourceSlot = int.MaxValue;
                foreach (var pm in _lstPms)
                {
                    if (!pm.IsAvailable || WaferManager.Instance.CheckNoWafer(pm.Module, 0) || CheckWaferNeedProcess(pm.Module, 0, pm.Module))
                        continue;

                    var wafer = WaferManager.Instance.GetWafer(pm.Module, 0);
                    var availableTarget = CheckVacuumWaferHasAvailableTarget(pm.Module, 0);
                    if (availableTarget)
                    {
                        var orignSlot = wafer.OriginSlot;
                        if (orignSlot < sourceSlot)
                        {
                            sourceSlot = orignSlot;
                            sourcePm = pm.Module;
                        }
                    }
                }
                if (sourcePm != ModuleName.System)
                {
                    var sourceModule = GetModule(sourcePm.ToString());
                    if (sourceModule.IsReadyForPick(ModuleName.Robot, 0))
                    {
                        if (_efemRobot.Pick(sourceModule.Module, 0, Hand.BLUE))
                        {
                            sourceModule.WaitTransfer(ModuleName.Robot, EnumTransferType.Pick, 0);
                        }
                    }
                }
            }
        }

        void MonitorEfemRobotLoadPortTask()
        {
            if (!_efemRobot.IsAvailable)
                return;

            // In parallel mode GetMaxOutWafer is 1, so each port may have at most one wafer out,
            // and ports are tried in list order.
            if (_isInParallelMode)
            {
                var lp1WaferCount = GetWaferCountOutofLP(ModuleName.LoadPort1);
                var lp2WaferCount = GetWaferCountOutofLP(ModuleName.LoadPort2);
                if (lp1WaferCount <= GetMaxOutWafer() && lp2WaferCount <= GetMaxOutWafer())
                {
                    foreach (var lp in _lstLps)
                    {
                        if (GetWaferCountOutofLP(lp.Module) >= GetMaxOutWafer())
                            continue;
                        if (GetWaferCountInJobQueue(lp.Module) > 0 && WaferManager.Instance.CheckNoWafer(ModuleName.EfemRobot, 0))
                        {
                            var slotItem = GetNextWaferInJobQueue(lp.Module);
                            // A wafer is taken only when every step of its sequence has a
                            // non-chamber module or a chamber already at that step's temperature,
                            // so wafers wait in the carrier rather than at a cold chamber.
                            if (slotItem != null && CheckWaferPmTemperatureIsOk(slotItem.Module, slotItem.Slot))
                            {
                                if (lp.IsReadyForPick(ModuleName.Robot, slotItem.Slot))
                                {
                                    if (_efemRobot.Pick(slotItem.Module, slotItem.Slot, Hand.BLUE))
                                    {
                                        lp.WaitTransfer(ModuleName.Robot, EnumTransferType.Pick, slotItem.Slot);
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Serial mode: fewer than two wafers out in total, from any port, and the next
                // wafer is the first queued one across all jobs.
                if (GetWaferCountOutofLP(ModuleName.Undefined) < GetMaxOutWafer() && GetWaferCountInJobQueue(ModuleName.Undefined) > 0 && WaferManager.Instance.CheckNoWafer(ModuleName.EfemRobot, 0))
                {
                    var slotItem = GetNextWaferInJobQueue(ModuleName.Undefined);
                    if (slotItem != null && CheckWaferPmTemperatureIsOk(slotItem.Module, slotItem.Slot))
                    {
                        var module = GetModule(slotItem.Module.ToString()) as SchedulerLoadPort;
                        if (module.IsReadyForPick(ModuleName.Robot, slotItem.Slot))
                        {
                            if (_efemRobot.Pick(slotItem.Module, slotItem.Slot, Hand.BLUE))
                            {
                                module.WaitTransfer(ModuleName.Robot, EnumTransferType.Pick, slotItem.Slot);
                                return;
                            }
                        }
                    }
                }
            }

            if (!_efemRobot.IsAvailable)
                return;
            // Return: a wafer on the robot with no chamber step left goes back to its origin port
            // and slot.
            if (WaferManager.Instance.CheckHasWafer(ModuleName.EfemRobot, 0) && !CheckWaferNeedProcess(ModuleName.EfemRobot, 0))
            {
                var slot = GetWaferReturnLoadPort(_efemRobot.Module, 0);
                if (slot != null)
                {
                    var module = GetModule(slot.Module.ToString()) as SchedulerLoadPort;
                    if (module.IsReadyForPlace(ModuleName.Robot, slot.Slot))
                    {
                        if (_efemRobot.Place(slot.Module, slot.Slot, Hand.BLUE))
                        {
                            module.WaitTransfer(ModuleName.Robot, EnumTransferType.Place, slot.Slot);
                            return;
                        }
                    }
                }
            }
        }

        void MonitorEfemRobotBufferTask()
        {
            if (!_efemRobot.IsAvailable)
                return;
            // Place into an empty, available aligner when the wafer's next step is alignment.
            // Parallel mode keeps each port's wafers on the mapped aligner under the same
            // one-wafer-out rule as the chamber place.
            if (WaferManager.Instance.CheckHasWafer(ModuleName.EfemRobot, 0) && CheckWaferNeedAlign(ModuleName.EfemRobot, 0))
            {
                foreach (var buffer in _lstBuffers)
                {
                    if (!buffer.IsAvailable || !WaferManager.Instance.CheckNoWafer(buffer.Module, 0))
                        continue;
                    if (_isInParallelMode && GetWaferCountOutofLP(ModuleName.LoadPort1) <= 1 && GetWaferCountOutofLP(ModuleName.LoadPort2) <= 1)
                    {
                        var wafer = WaferManager.Instance.GetWafer(ModuleName.EfemRobot, 0);
                        if (wafer.OriginStation == (int)ModuleName.LoadPort1 && _mapLpAligner[ModuleName.LoadPort1] != buffer.Module)
                            continue;
                        if (wafer.OriginStation == (int)ModuleName.LoadPort2 && _mapLpAligner[ModuleName.LoadPort2] != buffer.Module)
                            continue;
                    }
                    if (!buffer.IsReadyForPlace(ModuleName.Robot, 0))
                    {
                        continue;
                    }

                    if (_efemRobot.Place(buffer.Module, 0, Hand.BLUE))
                    {
                        buffer.WaitTransfer(ModuleName.Robot, EnumTransferType.Place, 0);
                        return;
                    }
                }
            }
            if (!_efemRobot.IsAvailable)
                return;
            // Pick from an aligner whose wafer has finished its alignment step and has somewhere
            // to go: a free chamber that its next step names, or anywhere if it needs no further
            // processing, in which case the load port task returns it. The lowest origin slot
            // wins.
            if (WaferManager.Instance.CheckNoWafer(ModuleName.EfemRobot, 0))
            {
                ModuleName sourceBuffer = ModuleName.System;
                int sourceSlot = int.MaxValue;
                foreach (var buffer in _lstBuffers)
                {
                    if (!buffer.IsAvailable || WaferManager.Instance.CheckNoWafer(buffer.Module, 0) || CheckWaferNeedAlign(buffer.Module, 0))
                        continue;
                    var wafer = WaferManager.Instance.GetWafer(buffer.Module, 0);
                    var availableTarget = CheckBufferWaferHasAvailableTarget(buffer.Module, 0);
                    if (availableTarget)
                    {
                        var orignSlot = wafer.OriginSlot;
                        if (orignSlot < sourceSlot)
                        {
                            sourceSlot = orignSlot;
                            sourceBuffer = buffer.Module;
                        }
                    }
                }
                if (sourceBuffer != ModuleName.System)
                {
                    var sourceModule = GetModule(sourceBuffer.ToString());
                    if (sourceModule.IsReadyForPick(ModuleName.Robot, 0))
                    {
                        if (_efemRobot.Pick(sourceModule.Module, 0, Hand.BLUE))
                        {
                            sourceModule.WaitTransfer(ModuleName.Robot, EnumTransferType.Pick, 0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 检查工艺腔的任务
        /// </summary>
        /// <returns></returns>
        void MonitorPMTask()
        {
            // These flags let each staged wafer (robot, Aligner1, Aligner2) prepare at most one
            // chamber per scan, the first chamber in list order that it qualifies for.
            bool robotLoaded = false;
            bool buffer1Loaded = false;
            bool buffer2Loaded = false;
            foreach (var pm in _lstPms)
            {
                if (!pm.IsAvailable)
                    continue;
                if (WaferManager.Instance.CheckHasWafer(pm.Module, 0))
                {
                    // The recipe is read from the step at the wafer's NextSequenceStep, keyed by
                    // this chamber, and the step advances only when Process accepts.
                    if (CheckWaferNeedProcess(pm.Module, 0, pm.Module))
                    {
                        var wafer = WaferManager.Instance.GetWafer(pm.Module, 0);
                        var recipe = pm.Module == ModuleName.PMA ? wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepParameter["PMARecipe"] : wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepParameter["PMBRecipe"];
                        if (pm.Process((string)recipe, false, true))
                        {
                            WaferManager.Instance.GetWafer(pm.Module, 0).NextSequenceStep++;
                        }
                    }
                    else
                    {
                        // A wafer that needs nothing more here makes the chamber prepare for a
                        // robot pick before the robot arrives.
                        if (!pm.IsReadyForPick(ModuleName.Robot, 0))
                        {
                            pm.PrepareTransfer(ModuleName.Robot, EnumTransferType.Pick, 0);
                        }
                    }
                }
                else
                {
                    // Preheats only while the robot and both aligners are empty. The target is the
                    // temperature of the next queued wafer; in parallel mode that is the next
                    // wafer from the port mapped to this chamber, and for an unmapped chamber it
                    // is the next wafer from any port.
                    if (WaferManager.Instance.CheckNoWafer(ModuleName.EfemRobot,0) && WaferManager.Instance.CheckNoWafer(ModuleName.Aligner1,0) && WaferManager.Instance.CheckNoWafer(ModuleName.Aligner2,0))
                    {
                        var lp = ModuleName.Undefined;
                        if (_isInParallelMode)
                        {
                            foreach (var item in _mapLpPm)
                            {
                                if (item.Value == pm.Module)
                                    lp = item.Key;
                            }
                        }
                        var nextWafer = GetNextWaferInJobQueue(lp);
                        if (nextWafer != null && CheckWaferNeedProcess(nextWafer.Module, nextWafer.Slot, pm.Module))
                        {
                            float setTemp;
                            if (GetWaferTemperatureSetInRecipe(nextWafer.Module, nextWafer.Slot, pm.Module, out setTemp))
                            {
                                if (!pm.IsTemperatureReady(setTemp))
                                {
                                    //预热设置的温度
                                    pm.Preheating(setTemp);
                                    // While the chamber heats, its place preparations are skipped
                                    // for this scan.
                                    continue;
                                }
                            }
                        }
                    }
                    // Availability is checked again before each further request, so no request
                    // goes to a chamber that is no longer available.
                    if (!pm.IsAvailable)
                    {
                        continue;
                    }
                    // A wafer on the robot prepares this chamber only if its very next step names
                    // it, and in parallel mode only if it is its port's chamber. PrepareTransfer
                    // is sent when the chamber is not ready to receive or not at the recipe
                    // temperature.
                    if (!robotLoaded && CheckWaferNeedProcess(ModuleName.EfemRobot, 0, pm.Module) && CheckWaferNextProcessIn(ModuleName.EfemRobot, 0, pm.Module))
                    {
                        robotLoaded = true;
                        float temp;
                        GetWaferTemperatureSetInRecipe(ModuleName.EfemRobot, 0, pm.Module, out temp);
                        if (!pm.IsReadyForPlace(ModuleName.Robot, 0)
                              || !pm.IsTemperatureReady(temp))
                        {
                            pm.PrepareTransfer(ModuleName.Robot, EnumTransferType.Place, 0, temp);
                        }
                    }
                    if (!pm.IsAvailable)
                    {
                        continue;
                    }
                    // An aligner wafer only needs to require this chamber at some later step, not
                    // the next one, so the chamber starts preparing while alignment is still
                    // running.
                    if (!buffer1Loaded && CheckWaferNeedProcess(ModuleName.Aligner1, 0, pm.Module))
                    {
                        buffer1Loaded = true;
                        float temp;
                        GetWaferTemperatureSetInRecipe(ModuleName.Aligner1, 0, pm.Module, out temp);
                        if (!pm.IsReadyForPlace(ModuleName.Robot, 0)
                            || !pm.IsTemperatureReady(temp))
                        {
                            pm.PrepareTransfer(ModuleName.Robot, EnumTransferType.Place, 0, temp);
                        }
                    }
                    if (!pm.IsAvailable)
                    {
                        continue;
                    }
                    if (!buffer2Loaded && CheckWaferNeedProcess(ModuleName.Aligner2, 0, pm.Module))
                    {
                        buffer2Loaded = true;
                        float temp;
                        GetWaferTemperatureSetInRecipe(ModuleName.Aligner2, 0, pm.Module, out temp);
                        if (!pm.IsReadyForPlace(ModuleName.Robot, 0)
                            || !pm.IsTemperatureReady(temp))
                        {
                            pm.PrepareTransfer(ModuleName.Robot, EnumTransferType.Place, 0, temp);
                        }
                    }
                    if (!pm.IsAvailable)
                    {
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// 检查工艺序列是否有可用的工艺腔设施
        /// </summary>
        /// <param name="seq"></param>
        /// <param name="reason"></param>
        /// <returns></returns>
        bool CheckSequencePmReady(SequenceInfo seq, out string reason)
        {
            // A step passes if any of its chambers is installed or it names any non-chamber
            // module; a step with no modules fails. Example: a step naming only PMB while PMB is
            // not installed gives "Step n no valid PM, PMB".
            int i;
            for (i = 0; i < seq.Steps.Count; i++)
            {
                var step = seq.Steps[i];
                var valid = false;
                foreach (var stepModule in step.StepModules)
                {
                    if (ModuleHelper.IsPm(stepModule))
                    {
                        var device = DEVICE.GetDevice<MECF.Framework.RT.EquipmentLibrary.HardwareUnits.PMs.PM>(stepModule.ToString());
                        if (device.IsInstalled)
                        {
                            valid = true;
                            break;
                        }
                    }
                    else
                    {
                        valid = true;
                    }
                }
                if (!valid)
                {
                    break;
                }
            }
            // i stops at the first failing step, or equals the step count when every step passes,
            // so an empty sequence passes.
            if (i < seq.Steps.Count)
            {
                reason = $"Step {i + 1} no valid PM, " + string.Join("|", seq.Steps[i].StepModules);
                return false;
            }
            else
            {
                reason = "";
                return true;
            }
        }

        /// <summary>
        /// 获取当前需要工艺的片数
        /// </summary>
        /// <returns></returns>
        protected int GetUnprocessedWaferCount()
        {
            // Counts only PROCESSING or READY jobs, and only wafers still in their carrier slot,
            // because a wafer that is out leaves its slot record empty.
            int num = 0;
            foreach (var pj in _lstProcessJobs)
            {
                if (pj.State == EnumProcessJobState.PROCESSING || pj.State == EnumProcessJobState.READY)
                    num += GetUnprocessedWaferCount(pj);
            }
            return num;
        }

        /// <summary>
        /// 获取某个工艺任务当前需要工艺的片数
        /// </summary>
        /// <param name="pj"></param>
        /// <returns></returns>
        protected int GetUnprocessedWaferCount(ProcessJobInfo pj)
        {
            var num = 0;
            for (var i = 0; i < pj.SlotWafers.Count; ++i)
            {
                var waferInWM = WaferManager.Instance.GetWafer(pj.SlotWafers[i].Item1, pj.SlotWafers[i].Item2);
                if (waferInWM.IsEmpty)
                    continue;
                if (CheckWaferNeedProcess(pj.SlotWafers[i].Item1, pj.SlotWafers[i].Item2))
                    num++;
            }
            return num;
        }

        /// <summary>
        /// 检查工艺任务的片子是否都已返回到最初的Loadport和Slot
        /// </summary>
        /// <param name="pj"></param>
        /// <param name="checkAllProcessed">true则同时检查片子是否都已经工艺完成</param>
        /// <returns></returns>
        protected bool CheckAllWaferReturned(ProcessJobInfo pj, bool checkAllProcessed)
        {
            // An empty slot means the wafer is still somewhere else; a job with no wafers counts
            // as returned.
            for (var i = 0; i < pj.SlotWafers.Count; ++i)
            {
                var waferInWM = WaferManager.Instance.GetWafer(pj.SlotWafers[i].Item1, pj.SlotWafers[i].Item2);
                // still on the transfer's arm
                if (waferInWM.IsEmpty)
                    return false;
                if (checkAllProcessed && CheckWaferNeedProcess(pj.SlotWafers[i].Item1, pj.SlotWafers[i].Item2))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// True only when the step at NextSequenceStep names either aligner. Empty slots, unbound
        /// wafers and finished sequences give false.
        /// </summary>
        bool CheckWaferNextStepIsAlign(ModuleName module, int slot)
        {
            if (!WaferManager.Instance.CheckHasWafer(module, slot))
                return false;

            var wafer = WaferManager.Instance.GetWafer(module, slot);
            if (wafer.ProcessJob == null || wafer.ProcessJob.Sequence == null)
                return false;
            if (wafer.NextSequenceStep >= wafer.ProcessJob.Sequence.Steps.Count)
                return false;
            if (wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepModules.Contains(ModuleName.Aligner1)
                || wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepModules.Contains(ModuleName.Aligner2))
                return true;
            return false;
        }

        /// <summary>
        /// Returns the temperature from the first step naming this chamber, searching from step 0
        /// rather than the current step. Callers reach it after CheckWaferNeedProcess is true,
        /// which means the wafer has a process job and sequence. When no step names the chamber,
        /// temp is 0 and an error is logged.
        /// </summary>
        bool GetWaferTemperatureSetInRecipe(ModuleName waferModule, int waferSlot, ModuleName pmModule, out float temp)
        {
            var wafer = WaferManager.Instance.GetWafer(waferModule, waferSlot);
            var seq = wafer.ProcessJob.Sequence;
            for (var j = 0; j < seq.Steps.Count; j++)
            {
                var step = seq.Steps[j];
                foreach (var module in step.StepModules)
                {
                    if (module == pmModule)
                    {
                        temp = (float)seq.Steps[j].StepParameter[module == ModuleName.PMA ? "PMATemp" : "PMBTemp"];
                        return true;
                    }
                }
            }
            temp = 0;
            LOG.Error($"Can not find wafer {waferModule} {waferSlot + 1} temperature set in recipe");
            return false;
        }

        /// <summary>
        /// Every step must pass. A step passes if it names a non-chamber module, or if any chamber
        /// in it is already at the step's temperature. Example: a step with PMA at target 400 and
        /// PMB at target 300 passes when PMA reads ready for 400.
        /// </summary>
        bool CheckWaferPmTemperatureIsOk(ModuleName waferModule, int waferSlot)
        {
            var wafer = WaferManager.Instance.GetWafer(waferModule, waferSlot);
            if (wafer.IsEmpty || wafer.ProcessJob == null || wafer.ProcessJob.Sequence == null)
                return false;
            var seq = wafer.ProcessJob.Sequence;
            for (var j = 0; j < seq.Steps.Count; j++)
            {
                var step = seq.Steps[j];
                var temperatureIsOk = false;
                foreach (var module in step.StepModules)
                {
                    if (ModuleHelper.IsPm(module))
                    {
                        var temp = (float)seq.Steps[j].StepParameter[module == ModuleName.PMA ? "PMATemp" : "PMBTemp"];
                        if ((GetModule(module.ToString()) as SchedulerPM).IsTemperatureReady(temp))
                        {
                            temperatureIsOk = true;
                            break;
                        }
                    }
                    else
                    {
                        temperatureIsOk = true;
                    }
                }
                if (!temperatureIsOk)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Same rule as CheckWaferNextStepIsAlign, reached through an empty-wafer check instead of
        /// a presence check.
        /// </summary>
        bool CheckWaferNeedAlign(ModuleName waferModule, int waferSlot)
        {
            var wafer = WaferManager.Instance.GetWafer(waferModule, waferSlot);
            if (wafer.IsEmpty)
                return false;

            if (wafer.ProcessJob == null || wafer.ProcessJob.Sequence == null)
                return false;
            if (wafer.NextSequenceStep >= wafer.ProcessJob.Sequence.Steps.Count)
                return false;
            if (!wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepModules.Contains(ModuleName.Aligner1) && !wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepModules.Contains(ModuleName.Aligner2))
                return false;

            return true;
        }

        /// <summary>
        /// Stricter than CheckWaferNeedProcess: the chamber must be named in the very next step,
        /// not a later one, and in parallel mode it must also be the chamber mapped to the wafer's
        /// origin port.
        /// </summary>
        bool CheckWaferNextProcessIn(ModuleName waferModule, int waferSlot, ModuleName chamber)
        {
            var wafer = WaferManager.Instance.GetWafer(waferModule, waferSlot);
            if (wafer.IsEmpty || wafer.ProcessJob == null || wafer.ProcessJob.Sequence == null || wafer.ProcessJob.Sequence.Steps == null || wafer.ProcessJob.Sequence.Steps.Count <= wafer.NextSequenceStep || wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep] == null || wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepModules == null)
            {
                return false;
            }
            // The origin station is cast back to a load port name to index the map, which holds
            // both ports whenever parallel mode is on.
            if (_isInParallelMode && _mapLpPm[(ModuleName)wafer.OriginStation] != chamber)
                return false;
            
            return wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepModules.Contains(chamber);
        }

        /// <summary>
        /// 检查片子是否有下道工艺
        /// </summary>
        /// <param name="waferModule"></param>
        /// <param name="waferSlot"></param>
        /// <param name="processIn"></param>
        /// <returns></returns>
        public bool CheckWaferNeedProcess(ModuleName waferModule, int waferSlot, ModuleName processIn = ModuleName.System)
        {
            // Looks from the current step to the end for a step naming PMA or PMB; aligner-only
            // steps do not count, so a wafer whose only remaining step is alignment needs nothing.
            // With no chamber given, the first such step answers true. With a chamber given, a
            // matching chamber step answers true, but in parallel mode a wafer from a port mapped
            // elsewhere answers false. Example: steps [Aligner, PMA, PMB] at step 0 with PMB
            // given: step 1 lacks PMB, step 2 has it, so true.
            var wafer = WaferManager.Instance.GetWafer(waferModule, waferSlot);
            if (wafer.IsEmpty)
                return false;

            if (wafer.ProcessJob == null || wafer.ProcessJob.Sequence == null)
                return false;
            if (wafer.NextSequenceStep >= wafer.ProcessJob.Sequence.Steps.Count)
                return false;
            for (int i = wafer.NextSequenceStep; i < wafer.ProcessJob.Sequence.Steps.Count; i++)
            {
                if (wafer.ProcessJob.Sequence.Steps[i].StepModules.Contains(ModuleName.PMA) || wafer.ProcessJob.Sequence.Steps[i].StepModules.Contains(ModuleName.PMB))
                {
                    if (processIn == ModuleName.System)
                        return true;
                    if (_isInParallelMode && _mapLpPm[(ModuleName)wafer.OriginStation] != processIn)
                        return false;
                    if (wafer.ProcessJob.Sequence.Steps[i].StepModules.Contains(processIn))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Looks only at the aligners: true when at least one available aligner is empty.
        /// </summary>
        bool CheckVacuumWaferHasAvailableTarget(ModuleName waferModule, int waferSlot)
        {
            foreach (var buffer in _lstBuffers)
            {
                if (!buffer.IsAvailable)
                    continue;
                if (WaferManager.Instance.CheckNoWafer(buffer.Module, 0))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A wafer with no chamber step left can always leave, since it then returns to its
        /// carrier. Otherwise it needs an empty, available chamber that its next step names.
        /// </summary>
        bool CheckBufferWaferHasAvailableTarget(ModuleName waferModule, int waferSlot)
        {
            if (!CheckWaferNeedProcess(waferModule, waferSlot))
                return true;
            foreach (var pm in _lstPms)
            {
                if (WaferManager.Instance.CheckNoWafer(pm.Module, 0))
                {
                    if (!pm.IsAvailable)
                        continue;
                    if (!CheckWaferNextProcessIn(waferModule, waferSlot, pm.Module))
                        continue;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// For each chamber step with a recipe name, loads the recipe, parses SubstrateTemp from
        /// the root element and stores it as PMATemp or PMBTemp in that step's parameters. Steps
        /// without a recipe are skipped and get no temperature. A missing file, an absent or
        /// non-numeric attribute, or XML that fails to load fails the whole sequence.
        /// </summary>
        bool SetSequenceTemperatureInfo(SequenceInfo seq, out string reason)
        {
            for (int i = 0; i < seq.Steps.Count; i++)
            {
                var step = seq.Steps[i];
                foreach (var module in step.StepModules)
                {
                    if (ModuleHelper.IsPm(module))
                    {
                        string recipeString = module == ModuleName.PMA ? "PMARecipe" : "PMBRecipe";
                        if (seq.Steps[i].StepParameter.ContainsKey(recipeString) && !string.IsNullOrEmpty((string)seq.Steps[i].StepParameter[recipeString]))
                        {
                            var recipe = (string)seq.Steps[i].StepParameter[recipeString];
                            if (!string.IsNullOrEmpty(recipe))
                            {
                                var content = RecipeFileManager.Instance.LoadRecipe("", recipe, false);
                                if (string.IsNullOrEmpty(content))
                                {
                                    reason = "Can not find recipe file" + recipe;
                                    return false;
                                }

                                try
                                {
                                    XmlDocument doc = new XmlDocument();
                                    // With no resolver set, external resources referenced by the
                                    // recipe XML are not fetched.
                                    doc.XmlResolver = null;
                                    doc.LoadXml(content);

                                    var substrateTemp = doc.DocumentElement.HasAttribute("SubstrateTemp") ? doc.DocumentElement.Attributes["SubstrateTemp"].Value : "";
                                    float temp;
                                    // An absent attribute gives an empty string, which fails
                                    // TryParse, so the attribute is required. TryParse reads the
                                    // number with the current culture.
                                    if (!float.TryParse(substrateTemp, out temp))
                                    {
                                        reason = "Invalid substrate temperature in recipe head " + recipe;
                                        return false;
                                    }
                                    else
                                    {
                                        seq.Steps[i].StepParameter[module == ModuleName.PMA ? "PMATemp" : "PMBTemp"] = temp;
                                    }

                                }
                                catch (Exception ex)
                                {
                                    LOG.Write(ex);
                                    reason = "recipe not valid, " + recipe;
                                    return false;
                                }

                            }
                        }
                    }
                }
            }
            reason = "";
            return true;
        }

        /// <summary>
        /// Only checks that each named chamber recipe loads to non-empty content; nothing is
        /// parsed.
        /// </summary>
        bool CheckSequenceRecipeFileValid(SequenceInfo seq, out string reason)
        {
            for (int i = 0; i < seq.Steps.Count; i++)
            {
                var step = seq.Steps[i];
                foreach (var module in step.StepModules)
                {
                    if (ModuleHelper.IsPm(module))
                    {
                        string recipeString = module == ModuleName.PMA ? "PMARecipe" : "PMBRecipe";
                        if (seq.Steps[i].StepParameter.ContainsKey(recipeString) && !string.IsNullOrEmpty((string)seq.Steps[i].StepParameter[recipeString]))
                        {
                            var recipe = (string)seq.Steps[i].StepParameter[recipeString];
                            if (!string.IsNullOrEmpty(recipe))
                            {
                                var content = RecipeFileManager.Instance.LoadRecipe("", recipe, false);
                                if (string.IsNullOrEmpty(content))
                                {
                                    reason = "Can not find recipe file" + recipe;
                                    return false;
                                }
                            }
                        }
                    }
                }
            }
            reason = "";
            return true;
        }

        bool GetWaferSequenceAlignTime(ModuleName module, int slot, out float time)
        {
            // time stays 0 on every failure path. CoolingTime must be stored as a string, because
            // the value is cast before it is parsed.
            time = 0;
            if (!WaferManager.Instance.CheckHasWafer(module, slot))
                return false;
            var wafer = WaferManager.Instance.GetWafer(module, slot);
            if (wafer.ProcessJob == null || wafer.ProcessJob.Sequence == null)
                return false;
            if (wafer.NextSequenceStep >= wafer.ProcessJob.Sequence.Steps.Count)
                return false;
            if (!wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepModules.Contains(ModuleName.Aligner1) && !wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepModules.Contains(ModuleName.Aligner2))
                return false;
            if (!wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepParameter.ContainsKey("CoolingTime"))
                return false;

            if (!Single.TryParse((string)wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepParameter["CoolingTime"], out time))
                return false;
            return true;
        }

        /// <summary>
        /// 获取Robot、Aligner和PM上来自某个LoadPort的片子数量
        /// </summary>
        /// <param name="lp">Undefined则返回所有片子数量</param>
        /// <returns></returns>
        int GetWaferCountOutofLP(ModuleName lp)
        {
            // Counts slot 0 of the robot, both aligners and both chambers by origin station.
            // Example: the robot holds an LP1 wafer and PMA an LP2 wafer, which gives 1 for
            // LoadPort1 and 2 for Undefined.
            int count = 0;
            List<ModuleName> modules =  new List<ModuleName>() { ModuleName.EfemRobot, ModuleName.Aligner1, ModuleName.Aligner2, ModuleName.PMA, ModuleName.PMB };
            foreach (var module in modules)
            {
                if (WaferManager.Instance.CheckHasWafer(module, 0))
                {
                    if(lp== ModuleName.Undefined || WaferManager.Instance.GetWafer(module, 0).OriginStation == (int)lp)
                        count++;
                }
            }
            return count;
        }

        /// <summary>
        /// 获取某个Wafer的原始Loadport和Slot，没有片子则返回null
        /// </summary>
        /// <param name="module"></param>
        /// <param name="slot"></param>
        /// <returns></returns>
        SlotItem GetWaferReturnLoadPort(ModuleName module, int slot)
        {
            // The origin station is cast to a module name, so it names the wafer's source load
            // port.
            var wafer = WaferManager.Instance.GetWafer(module, slot);
            if (!wafer.IsEmpty)
            {
                return new SlotItem((ModuleName)wafer.OriginStation, wafer.OriginSlot);
            }
            return null;
        }

        /// <summary>
        /// 获取Process Job Queue上某个LoadPort等待工艺处理的Wafer的数量
        /// </summary>
        /// <param name="sourceLp"></param>
        /// <returns></returns>
        int GetWaferCountInJobQueue(ModuleName sourceLp)
        {
            // Scans all 25 slots of each port. A slot counts only when its wafer is bound to a
            // process job with a chamber step ahead, which happens in ActiveProcessJob, so
            // SELECTED jobs count nothing.
            int count = 0;

            foreach (var lp in _lstLps)
            {
                for (int i = 0; i < 25; i++)
                {
                    if (CheckWaferNeedProcess(lp.Module, i) && (sourceLp ==  ModuleName.Undefined ||sourceLp == lp.Module))
                        count++;
                }
            }

            return count;
        }

        /// <summary>
        /// 获取Process Job Queue上的第1个等待处理的Wafer的Cassette Loadport和Slot信息
        /// </summary>
        /// <param name="sourceLp"></param>
        /// <returns></returns>
        SlotItem GetNextWaferInJobQueue(ModuleName sourceLp)
        {
            // Returns the first wafer, in control job, then process job, then slot order, that
            // belongs to a PROCESSING process job of a WAITRUN control job and still needs a
            // chamber. Wafers already out are skipped because their carrier slot is empty.
            foreach (var cj in _lstControlJobs)
            {
                if (sourceLp != ModuleName.Undefined && ModuleHelper.Converter(cj.Module) != sourceLp)
                    continue;

                if (cj.State == EnumControlJobState.WAITRUN)
                {
                    foreach (var pj in _lstProcessJobs)
                    {
                        if (pj.ControlJobName == cj.Name && pj.State == EnumProcessJobState.PROCESSING)
                        {
                            foreach (var slotWafer in pj.SlotWafers)
                            {
                                if (CheckWaferNeedProcess(slotWafer.Item1, slotWafer.Item2))
                                    return new SlotItem(slotWafer.Item1, slotWafer.Item2);
                            }
                        }
                    }
                }
            }
            return null;
        }

        int GetMaxOutWafer()
        {
            // The out-of-carrier limit is per port in parallel mode and shared by both ports
            // otherwise; the serial check uses "<", so at most two wafers are out at once.
            return _isInParallelMode ? 1 : 2;

        }

    }
}
