/*
 * Runs a table recipe on the chamber as a state machine that Monitor advances one tick per call.
 * Start takes the recipe names, content, header and step list from a positional argument array,
 * checks the RF interlock, counts today's runs of the recipe and opens the process valve. Each
 * pass applies a step's commands through the operation center, waits on the step timer, then moves
 * on, jumping back from a loop end step to its loop start step. Pause, resume and skip change the
 * timer and state, and resume and skip also rewrite the step's time in the recipe XML.
 * UpdateRecipe then swaps the step list under the same lock Monitor holds, while
 * CalcEstimatedRecipeEndTime refreshes the remaining-time estimate about once per second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using Aitex.Core.Common;
using Aitex.Core.Common.DeviceData;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.OperationCenter;
using Aitex.Core.RT.RecipeCenter;
using Aitex.Core.RT.Routine;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using MECF.Framework.Common.DBCore;
using MECF.Framework.Common.Equipment;
using Virgo_DRT.Devices;

namespace Virgo_DRT.Modules.PMs
{
    internal class ProcessRoutine : PMRoutineBase
    {
        /// <summary>
        /// States driven by Monitor: ExecStep issues commands, TimeWait waits on StepTimer,
        /// ConditionWait turns into StepCompleted on the next tick, Paused makes Monitor do nothing
        /// until ResumeRecipe restores the saved state, and RecipeCompleted/Error make every later
        /// Monitor call return DONE/FAIL.
        /// </summary>
        private enum RecipeEngineState
        {
            Error,                  //开始
            RecipeCompleted,        //结束
            ExecStep,               //执行Step                
            TimeWait,               //等待超时
            ConditionWait,          //等待讯号(DRT机台没有外部讯号,暂时进不了这个状态)
            StepCompleted,          //执行Step完毕
            Paused
        }

        /// <summary>
        /// Guards _recipeTotalCycle, which Start writes and TotalCycle reads.
        /// </summary>
        private object _lockerTotalCycle = new object();
        /// <summary>
        /// Run counts keyed by DateTimeRecipeBaseName (date prefix plus base recipe name); Start
        /// drops every key not carrying today's prefix.
        /// </summary>
        private Dictionary<string, int> _recipeTotalCycle = new Dictionary<string, int>();

        /// <summary>
        /// Started at 0 by PauseRecipe; its elapsed time is the pause duration that ResumeRecipe
        /// adds to the step and that CurStepLeftTime and PausedTime report.
        /// </summary>
        private DeviceTimer _beginPauseTimer = new DeviceTimer();
        /// <summary>
        /// Held by Monitor for a whole tick and by UpdateRecipe, so the step list cannot be
        /// replaced halfway through a state transition.
        /// </summary>
        private object _recipeLocker = new object();
        public DateTime RecipeStartTime { get; private set; }
        private RecipeEngineState _state = RecipeEngineState.ExecStep;
        /// <summary>
        /// State saved by PauseRecipe and put back by ResumeRecipe.
        /// </summary>
        private RecipeEngineState _pausedState = RecipeEngineState.ExecStep;
        /// <summary>
        /// Throttles CalcEstimatedRecipeEndTime: it only recomputes after this timer times out and
        /// then restarts it for 1000 ms.
        /// </summary>
        private DeviceTimer _estimatedTimeCalcTimer = new DeviceTimer();
        /// <summary>
        /// Taken from Start and post-incremented by every successful UpdateRecipe, so the renamed
        /// recipe carries the number before the increment.
        /// </summary>
        public int RecipeChangeNo
        {
            get;
            private set;
        }

        public string CurrentRecipeBaseName { get; private set; }
        public string CurrentRecipeRunningName { get; private set; }
        public string CurrentRecipeContent { get; private set; }
        public string CurrentLotName { get; set; }


        /// <summary>
        /// Steps indexed by CurStepNum; replaced wholesale by UpdateRecipe and the setter.
        /// </summary>
        private List<RecipeStep> _recipeStepList = new List<RecipeStep>();
        public List<RecipeStep> CurrentRecipeStepList
        {
            get
            {
                return _recipeStepList;
            }

            set
            {
                _recipeStepList = value;
            }
        }


        public RecipeHead CurrentRecipeHead { get; set; }

        public int CurStepNum { get; private set; }
        public int CurStepTotalLoopCount { get; private set; }


        //单Step执行总时间
        public double CurStepTotalTime
        {
            // Step duration in ms: StepTime is in seconds, so 2.5 gives 2500; 0 when there are no
            // steps or the recipe has completed or failed.
            get { return _recipeStepList != null && _recipeStepList.Count > 0 && _state != RecipeEngineState.RecipeCompleted && _state != RecipeEngineState.Error ? _recipeStepList[CurStepNum].StepTime * 1000 : 0; }
        }

        public int CurrentLoopCount { get; private set; }

        #region Recipe Pause
        /// <summary>
        /// PauseRecipe 请求,早晚会响应
        /// </summary>
        public bool IsPaused { get; private set; }

        public string CurStepComment
        {
            get
            {
                if (_recipeStepList == null || _recipeStepList.Count == 0)
                {
                    return string.Empty;
                }
                else
                {
                    // No state check here, which works because completion clamps CurStepNum to the
                    // last step instead of leaving it one past the end.
                    return _recipeStepList[CurStepNum].StepName;
                }
            }
        }

        //单Step剩余时间
        public double CurStepLeftTime
        {
            get
            {
                if (IsPaused)
                {
                    // StepTimer keeps running while paused, so adding the pause duration holds the
                    // value where the pause began: total 10000, 4000 elapsed before a 2000 ms
                    // pause gives 10000 - 6000 + 2000 = 6000.
                    return StepTimer.GetTotalTime() - StepTimer.GetElapseTime() + _beginPauseTimer.GetElapseTime();
                }
                else
                {
                    return StepTimer.GetTotalTime() - StepTimer.GetElapseTime();
                }
            }
        }

        public double CurStepElpasedTime
        {
            get { return _recipeStepList != null && _recipeStepList.Count > 0 && _state != RecipeEngineState.RecipeCompleted && _state != RecipeEngineState.Error ? StepTimer.GetElapseTime() : 0; }
        }

        public double CurStepTotalRfTime
        {
            get
            {
                if (_recipeStepList != null && _recipeStepList.Count > 0 && _state != RecipeEngineState.RecipeCompleted && _state != RecipeEngineState.Error)
                {
                    return _recipeStepList[CurStepNum].RecipeCommands.ContainsKey("Rf.SetPower") && !string.IsNullOrEmpty(_recipeStepList[CurStepNum].RecipeCommands["Rf.SetPower"]) && Convert.ToDouble(_recipeStepList[CurStepNum].RecipeCommands["Rf.SetPower"]) > 0.1 ? CurStepTotalTime : 0;
                }
                else
                {
                    return 0;
                }
            }
        }

        public int TotalCycle
        {
            get
            {
                // Returns 0 before any recipe has a base name.
                if (string.IsNullOrEmpty(DateTimeRecipeBaseName))
                    return 0;
                lock (_lockerTotalCycle)
                {
                    if (_recipeTotalCycle.ContainsKey(DateTimeRecipeBaseName))
                        return _recipeTotalCycle[DateTimeRecipeBaseName];
                }

                return 0;
            }
        }

        public string DateTimeRecipeBaseName
        {
            get
            {
                if (string.IsNullOrEmpty(CurrentRecipeBaseName))
                    return "";

                // The key uses the clock at each read, so the same recipe gets a new key once the
                // date changes.
                return DateTime.Now.ToString("yyyyMMdd") + CurrentRecipeBaseName;
            }
        }

        public double PausedTime
        {
            // Pause duration in ms, 0 when not paused; ResumeRecipe reads it before clearing
            // IsPaused.
            get { return IsPaused ? _beginPauseTimer.GetElapseTime() : 0; }
        }

        /// <summary>
        /// Milliseconds still to run, as last computed by CalcEstimatedRecipeEndTime; 0 after
        /// completion.
        /// </summary>
        public double EstimatedTotalLeftTime
        {
            get;
            private set;
        }

        #endregion

        private DeviceTimer StepTimer = new DeviceTimer();
     

        public ProcessRoutine(JetPM chamber) : base(chamber)
        {
            Name = "ProcessRoutine";
            // DateTime(0) marks "never started".
            RecipeStartTime = new DateTime(0);
            EstimatedTotalLeftTime = 0;
            // With the step list still empty, this returns early once past the timer check.
            CalcEstimatedRecipeEndTime();
        }
			

        public int RecipeTotalStepNum
        {
            get { return _recipeStepList.Count; }
        }

        /// <summary>
        /// Arguments must be in this order and of these types: base name, running name, change
        /// number, lot, XML content, RecipeHead, step list; a short array or wrong type throws
        /// before anything else runs.
        /// </summary>
        public Result Start(params object[] param)
        {
            RecipeStartTime = DateTime.Now;
            CurrentRecipeBaseName = (string)param[0];
            CurrentRecipeRunningName = (string)param[1];
            RecipeChangeNo = (int)param[2];
            CurrentLotName = (string)param[3];
            CurrentRecipeContent = (string)param[4];
            CurrentRecipeHead = (RecipeHead)param[5];
            CurrentRecipeStepList = (List<RecipeStep>)param[6];

            // The fields above are already set when the interlock check fails and VERIFYFAIL is
            // returned.
            if (!_chamber.IsRFGInterlockOn)
            {
                EV.PostAlarmLog(Module, "射频电源 Interlock条件不满足");
                return Result.VERIFYFAIL;
            }

            //记录总的Recipe次数
            lock (_lockerTotalCycle)
            {
                // First run of the day for this recipe starts at 1, later runs add 1.
                if (_recipeTotalCycle.ContainsKey(DateTimeRecipeBaseName))
                    _recipeTotalCycle[DateTimeRecipeBaseName] += 1;
                else
                {
                    _recipeTotalCycle[DateTimeRecipeBaseName] = 1;
                }

                // Keys are collected first because a Dictionary cannot be modified while it is
                // enumerated.
                List<string> delList = new List<string>();
                foreach (KeyValuePair<string, int> kv in _recipeTotalCycle)
                {
                    if (!kv.Key.StartsWith(DateTime.Now.ToString("yyyyMMdd")))
                        delList.Add(kv.Key);
                }

                foreach (string key in delList)
                {
                    _recipeTotalCycle.Remove(key);
                }
            }


            _chamber.OpenValve(ValveType.PROCESS, true);
            

            // Step and loop counters restart so the first ExecStep reads step 0 with no loop pass
            // counted.
            CurStepNum = CurStepTotalLoopCount = CurrentLoopCount = 0;
            // First estimate refresh comes 1 s after start.
            _estimatedTimeCalcTimer.Start(1000);
            EV.PostInfoLog(Module, "工艺程序 " + CurrentRecipeRunningName + " 开始运行");
            ProcessDataRecorder.UpdateStatus(RecipeRunGuid.ToString(), Aitex.Core.Equipment.SusceptorDefine.SusceptorStatus.Processing.ToString());
            // Next Monitor call begins executing step 0.
            _state = RecipeEngineState.ExecStep;
            return Result.RUN;
        }

        public void Exit()
        {
            _chamber.IsPressureToleranceEnabled = false;
            TimeSpan ts = DateTime.Now - RecipeStartTime;
            // Hours are total hours and may exceed 24; minutes and seconds are not zero-padded,
            // e.g. 1:5:3.
            string runTime = string.Format("{0}:{1}:{2}", (int)ts.TotalHours, ts.Minutes, ts.Seconds);
            // Only a recipe that reached RecipeCompleted counts as normal; Error from AbortRecipe,
            // a failure or an exit mid-step all raise the aborted warning and dialog.
            bool recipeNormalEnded = _state == RecipeEngineState.RecipeCompleted;
            if (recipeNormalEnded)
            {
                EV.PostInfoLog(Module, "工艺程序 " + CurrentRecipeRunningName + " 正常运行完毕");
            }
            else
            {
                string mechage = string.Format("Recipe：{0}\r\nStart time：{1:yyyy/MM/dd HH:mm:ss}\r\nEnd time：{2:yyyy/MM/dd HH:mm:ss}\r\nTotal time：{3}",
                                                  CurrentRecipeRunningName, RecipeStartTime, DateTime.Now, runTime);
                EV.PostWarningLog(Module, mechage);
                EV.PostPopDialogMessage(EventLevel.Warning, Module + " recipe was aborted", mechage);
            }

            // Clearing the running name leaves DateTimeRecipeBaseName and TotalCycle still based
            // on CurrentRecipeBaseName.
            CurrentRecipeRunningName = string.Empty;
            CurrentLotName = string.Empty;
        }

        public Result Monitor()
        {
            string resultString = string.Empty;
            // Runs every tick but only recomputes when its own 1 s timer has expired.
            CalcEstimatedRecipeEndTime();
            _chamber.Monitor();
            // Chamber errors end the recipe before the step machine runs.
            if (_chamber.IsError)
            {
                return Result.FAIL;
            }

            if (_chamber.CheckFactoryScrubberSysAlarm)
            {
                // On a factory scrubber alarm both pump valves are closed before failing.
                _chamber.OpenValve(ValveType.FAST_PUMP, false);
                _chamber.OpenValve(ValveType.SOFT_PUMP, false);
                EV.PostAlarmLog(Module, Module + " " + Name + " Factory Scrubber System is alarm ");
                return Result.FAIL;
            }

            lock (_recipeLocker)
            {
                try
                {
                    switch (_state)
                    {
                        case RecipeEngineState.ExecStep:
                            #region 开始执行当前Step 设定参数

                            //设置Loop的循环总次数
                            if (_recipeStepList[CurStepNum].IsLoopStartStep)
                            {
                                // Each arrival at a loop start step counts one pass: LoopCount 3
                                // makes CurrentLoopCount 1, 2, 3 on the three passes, and at the
                                // loop end 3 >= 3 leaves the loop; LoopCount 0 keeps the count at
                                // 0, so the loop runs once.
                                CurStepTotalLoopCount = _recipeStepList[CurStepNum].LoopCount;
                                if (CurStepTotalLoopCount == 0)
                                {
                                    CurrentLoopCount = 0;
                                }
                                else
                                {
                                    CurrentLoopCount++;
                                }
                            }


                            // Step length in ms; TimeWait waits for this timer.
                            StepTimer.Start(_recipeStepList[CurStepNum].StepTime * 1000);
                            EV.PostInfoLog(Module, $"工艺程序 {CurrentRecipeRunningName} 第{CurStepNum + 1} 步开始：{_recipeStepList[CurStepNum].StepName}");

                            foreach (string cmd in _recipeStepList[CurStepNum].RecipeCommands.Keys)
                            {
                                string para = _recipeStepList[CurStepNum].RecipeCommands[cmd];
                                // Commands with a blank parameter are skipped.
                                if (string.IsNullOrWhiteSpace(para))
                                {
                                }
                                else 

                                {
                                    // Operations are addressed as Module + "." + command key; if
                                    // one is refused the recipe fails, although commands earlier
                                    // in the same step were already issued.
                                    if (!OP.CanDoOperation(Module + "." + cmd, out resultString, para))
                                    {
                                        EV.PostAlarmLog(Module, "不能执行 " + cmd + ", " + resultString);
                                        return Result.FAIL;
                                    }

                                    // The actuation time passed with each command is the step
                                    // length, or 0 for a jump step.
                                    int actuationTimeMs = (int)(_recipeStepList[CurStepNum].StepTime * 1000); //默认情况下命令执行时间是 Step 的执行时间
                                    if (_recipeStepList[CurStepNum].IsJumpStep)
                                        actuationTimeMs = 0;
                                    OP.DoOperation(Module + "." + cmd, out resultString, actuationTimeMs, para);
                                }
                            }

                            string endConditionStr = _recipeStepList[CurStepNum].EndBy;

                            // Any end condition other than empty, EndByStepTime or EndByRfTime
                            // (case-insensitive) goes to ConditionWait, which completes the step
                            // on the next tick without waiting for the timer.
                            if (!string.IsNullOrEmpty(endConditionStr) &&
                                string.Compare(endConditionStr, "EndByStepTime", StringComparison.OrdinalIgnoreCase) != 0 &&
                                string.Compare(endConditionStr, "EndByRfTime", StringComparison.OrdinalIgnoreCase)!= 0)
                            {
                                _state = RecipeEngineState.ConditionWait;
                            }
                            else
                            {
                                _state = RecipeEngineState.TimeWait;
                            }
                            #endregion
                            break;

                        case RecipeEngineState.TimeWait:
                            #region 等待当前Step执行完毕 或 用户触发Process完成

                            // Pressure stability is checked on every tick while the step runs.
                            _chamber.CheckPressureStability();

                            if (StepTimer.IsTimeout())
                            {
                                _state = RecipeEngineState.StepCompleted;
                            }
                            #endregion
                            break;

                        case RecipeEngineState.ConditionWait:
                            _state = RecipeEngineState.StepCompleted;
                            break;
                        case RecipeEngineState.Paused:
                            break;
                        case RecipeEngineState.StepCompleted:
                            #region Recipe当前Step执行完,执行下一Step
                            EV.PostInfoLog(Module, $"工艺程序 {CurrentRecipeRunningName} 第{CurStepNum + 1}步结束");

                            //判断是否为LoopEndStep，如果是的话，有两种可能性：1.进入下一step.2.返回到LoopStartStep
                            if (_recipeStepList[CurStepNum].IsLoopEndStep)
                            {
                                //记录Loop的总共次数
                                for (int i = CurStepNum; i >= 0; i--)
                                {
                                    if (_recipeStepList[i].IsLoopStartStep)
                                    {
                                        CurStepTotalLoopCount = _recipeStepList[i].LoopCount;
                                        break;
                                    }
                                }


                                //判断是否结束Loop
                                if (CurrentLoopCount >= CurStepTotalLoopCount)
                                {
                                    CurStepTotalLoopCount = CurrentLoopCount = 0;
                                    CurStepNum++;
                                }
                                else  //回到LoopStart的Step
                                {
                                    // Searches backward from the step before the end step; finding
                                    // no loop start throws, and the catch below turns that into
                                    // FAIL.
                                    int location = CurStepNum - 1;
                                    int startStepIndex = -1;
                                    while (location >= 0)
                                    {
                                        if (_recipeStepList[location].IsLoopStartStep)
                                        {
                                            startStepIndex = location;
                                            break;
                                        }

                                        location--;
                                    }

                                    if (startStepIndex == -1)
                                        throw new Exception("Loop End control error");

                                    CurStepNum = startStepIndex;
                                }

                                // Leaving a loop whose end step is the last step moves CurStepNum
                                // past the list, which ends the recipe.
                                if (CurStepNum < _recipeStepList.Count)
                                {
                                    _state = RecipeEngineState.ExecStep;
                                }
                                else
                                {
                                    EV.PostInfoLog(Module, "工艺 " + CurrentRecipeRunningName + " 完毕");
                                    // CurStepNum is clamped to the last step so index-based
                                    // properties stay in range after completion.
                                    CurStepNum = _recipeStepList.Count - 1;
                                    _state = RecipeEngineState.RecipeCompleted;
                                    return Result.DONE;
                                }
                            }
                            else
                            {
                                // A plain step advances unless it is the last one.
                                if (CurStepNum < _recipeStepList.Count - 1)
                                {
                                    CurStepNum++;
                                    _state = RecipeEngineState.ExecStep;
                                }
                                else
                                {
                                    EV.PostInfoLog(Module, "工艺 " + CurrentRecipeRunningName + " 完毕");
                                    CurStepNum = _recipeStepList.Count - 1;
                                    _state = RecipeEngineState.RecipeCompleted;
                                    return Result.DONE;
                                }
                            }
                            #endregion
                            break;

                        case RecipeEngineState.RecipeCompleted:
                            return Result.DONE;

                        case RecipeEngineState.Error:
                            return Result.FAIL;
                    }
                }
                catch (Exception ex)
                {
                    EV.PostAlarmLog(Module, $"{CurStepNum + 1}, 语法错误, {ex.Message}");
                    return Result.FAIL;
                }
            }


            return Result.RUN;
        }

        /// <summary>
        /// Pauses only while a step is waiting; the step timer is not stopped, and its lost time is
        /// made up in ResumeRecipe.
        /// </summary>
        public void PauseRecipe()
        {
			
            //非时间等待，不能Pause Recipe
            if (_state != RecipeEngineState.TimeWait && _state != RecipeEngineState.ConditionWait)
                return;

            if (!IsPaused)
            {
                IsPaused = true;

               
                //Pause Step Timer
                _pausedState = _state;
                _state = RecipeEngineState.Paused;
                _beginPauseTimer.Start(0);
                EV.PostInfoLog(Module, $"工艺程序'{CurrentRecipeRunningName}'第{CurStepNum + 1}步暂停");
            }

        }

        /// <summary>
        /// Extends the paused step by the pause length, both in the recipe XML (through
        /// UpdateRecipe) and in StepTimer, then restores the saved state and re-issues the step's
        /// commands.
        /// </summary>
        public void ResumeRecipe()
        {
            if (IsPaused)
            {
                string stepXml = CurrentRecipeContent;
                int curStepIndex = CurStepNum;
                XmlDocument doc = new XmlDocument();

                doc.LoadXml(stepXml);
                XmlNodeList xmlList = doc.SelectNodes("/TableRecipeData/Step");
                // Steps are matched by position among /TableRecipeData/Step elements, so XML step
                // N must correspond to list step N.
                if (curStepIndex >= 0 && curStepIndex < xmlList.Count)
                {
                    XmlElement step = xmlList[curStepIndex] as XmlElement;
                    // PausedTime is read while IsPaused is still true; after it is cleared it
                    // returns 0. Example: 10000 ms step plus 2500 ms pause gives 12500 ms, written
                    // as 00:00:12 because the format drops milliseconds.
                    double timeMs = CurStepTotalTime + PausedTime;
                    if (timeMs < 0)
                        timeMs = 0;

                    TimeSpan ts = new TimeSpan(0, 0, 0, 0, (int)timeMs);

                    string timeStr = ((int)ts.TotalHours).ToString("00") + ":" + ts.Minutes.ToString("00") + ":" + ts.Seconds.ToString("00");
                    step.SetAttribute("Time", timeStr);

                    LOG.Write(string.Format("执行Resume命令，将当前第{0}步时间修改为{1}", curStepIndex, timeStr));

                    // Reparses the edited XML and replaces the step list and running name; the
                    // lock it takes waits for any Monitor tick in progress.
                    UpdateRecipe(doc.OuterXml); //update xml
                }

                IsPaused = false;

                _state = _pausedState;
                EV.PostInfoLog(Module, $"工艺程序'{CurrentRecipeRunningName}'第{CurStepNum + 1}步继续");
                double elapse = StepTimer.GetElapseTime() - _beginPauseTimer.GetElapseTime();
                double restTime = StepTimer.GetTotalTime() - elapse;
                if (restTime < 0)
                    restTime = 0;

                // The step timer restarts with its total lengthened by the pause duration, e.g.
                // 10000 + 2500 = 12500 ms.
                StepTimer.Restart(StepTimer.GetTotalTime() + _beginPauseTimer.GetElapseTime());
                // Commands are re-sent through DEVICE rather than OP; unknown ones are logged and
                // skipped, and blank parameters are not filtered here.
                foreach (string cmd in _recipeStepList[CurStepNum].RecipeCommands.Keys)
                {
                    if (!DEVICE.CanDo(cmd))
                    {
                        EV.PostInfoLog(Module, "不可识别的工艺程序控制命令" + cmd);
                        continue;
                    }
                    
                    int actuationTimeMs = (int)(_recipeStepList[CurStepNum].StepTime * 1000); //默认情况下命令执行时间是 Step 的执行时间
                    if (_recipeStepList[CurStepNum].IsJumpStep)
                        actuationTimeMs = 0;
                    DEVICE.Do(cmd, actuationTimeMs, false, _recipeStepList[CurStepNum].RecipeCommands[cmd]);
                }
            }
        }

        public void AbortRecipe()
        {
            // Resuming first clears IsPaused and leaves the Paused state before Error is set, so
            // the next Monitor returns FAIL.
            ResumeRecipe();

            _state = RecipeEngineState.Error;
            CalcEstimatedRecipeEndTime();
            EV.PostInfoLog(Module, "工艺程序被终止运行");
        }

        public void SkipCurrentRecipeStep()
        {
            // Skipping is refused while paused.
            if (_state == RecipeEngineState.Paused)
            {
                EV.PostInfoLog(Module, "在 Pause Recipe 状态下不能执行 Skip to next step 命令");
            }
            else
            {
				try
                {
                    string stepXml = CurrentRecipeContent;
                    int curStepIndex = CurStepNum;
                    XmlDocument doc = new XmlDocument();

                    doc.LoadXml(stepXml);
                    XmlNodeList xmlList = doc.SelectNodes("/TableRecipeData/Step");
                    if (curStepIndex >= 0 && curStepIndex < xmlList.Count)
                    {
                        XmlElement step = xmlList[curStepIndex] as XmlElement;
                        // Records the time actually run as the step's Time: total 10000 ms with
                        // 6000 ms left writes 00:00:04.
                        double timeMs = CurStepTotalTime - CurStepLeftTime;
                        if (timeMs < 0)
                            timeMs = 0;

                        TimeSpan ts = new TimeSpan(0, 0, 0, 0, (int)timeMs);
                        string timeStr = ((int)ts.TotalHours).ToString("00") + ":" + ts.Minutes.ToString("00") + ":" + ts.Seconds.ToString("00");
                        step.SetAttribute("Time", timeStr);

                        LOG.Write(string.Format("step skipped，step {0} time changed to {1}", curStepIndex, timeStr));

                        UpdateRecipe(doc.OuterXml); //update xml
                    }
                }
                catch (Exception ex)
                {
                    LOG.Write(ex);
                }

                //当前状态实在等待确认，即327之前执行SkipRecipe没有意义
                if (_state == RecipeEngineState.ConditionWait || _state == RecipeEngineState.TimeWait)
                {
                    _state = RecipeEngineState.StepCompleted;
                    EV.PostMessage(Module, EventEnum.DefaultWarning, new object[] { Module, CurrentRecipeRunningName, CurStepNum + 1 });
                }
            }
        }

		public bool UpdateRecipe(string newRecipeContent)
        {
            // Same lock as Monitor, so the list is never swapped mid-tick.
            lock (_recipeLocker)
            {
                RecipeHead header = null;       //new recipe header
                List<RecipeStep> stepList = null;
                // If parsing fails, a parameter-changed event is posted and the running list, name
                // and content stay as they were.
                if (!Recipe.Parse(newRecipeContent, out header, out stepList))
                {
                    EV.PostMessage(Module, EventEnum.DefaultParameterChanged, Module, CurrentRecipeRunningName);
                    return false;
                }

                string oldRcpName = CurrentRecipeRunningName;
                // New running name is timestamp-basename-(n), where n is RecipeChangeNo before the
                // increment.
                CurrentRecipeRunningName = $"{DateTime.Now:yyyyMMddHHmmss}-{CurrentRecipeBaseName}-({RecipeChangeNo++})";

                // CurStepNum is kept, so it indexes into the new list.
                _recipeStepList = stepList;
                CurrentRecipeContent = newRecipeContent;

                EV.PostInfoLog(Module, $"运行工艺程序'{oldRcpName}'第{CurStepNum + 1}步时更新工艺程序为'{CurrentRecipeRunningName}");

                // The updated content is saved to recipe history under the running name.
                Singleton<RecipeFileManager>.Instance.SaveRecipeHistory(ModuleName.System.ToString(), CurrentRecipeRunningName, CurrentRecipeContent, true);
            }

            return true;
        }

        public override string ToString()
        {
            return "recipe running";
        }

        protected void sendRecipeStopToSmart()
        {

        }

        #region Util Method

        /// <summary>
        /// Recomputes EstimatedTotalLeftTime in ms as the current step's time left, plus the rest
        /// of the enclosing loop, plus every later step, with later loops multiplied by their
        /// LoopCount.
        /// </summary>
        protected void CalcEstimatedRecipeEndTime()
        {
            try
            {
                if (!_estimatedTimeCalcTimer.IsTimeout())
                    return;

                _estimatedTimeCalcTimer.Start(1000);
                // Reset before the early returns, so completion or an out-of-range step leaves the
                // estimate at 0.
                EstimatedTotalLeftTime = 0;

                if (_state == RecipeEngineState.RecipeCompleted)
                    return;

                if (CurStepNum < 0 || CurStepNum > _recipeStepList.Count - 1)
                    return;

                if (CurStepLeftTime > 0)
                {
                    EstimatedTotalLeftTime = CurStepLeftTime;
                }

                int stepNumberCalc = CurStepNum;

                //判断当前是否处于一个未知Loop内,如果要回到Loop开始，即回到第一种情况。
                bool curInLoop = false; //表征在LoopEndStep 的 curStepNum 之前是否为Loop结束步骤
                int stepStartIndex = 0;
                int stepEndIndex = 0;

                #region 查找Loop Start/End Step
                // Scanning forward, the current step counts as inside a loop when a loop end step
                // comes before any later loop start step.
                for (int i = CurStepNum; i < _recipeStepList.Count; i++)
                {
                    if (_recipeStepList[i].IsLoopEndStep)
                    {
                        stepEndIndex = i;
                        curInLoop = true;
                        break;
                    }
                    else if (i > CurStepNum && _recipeStepList[i].IsLoopStartStep)
                    {
                        curInLoop = false;
                        break;
                    }
                }
                #endregion

                if (curInLoop)
                {
                    #region Loop内的step时间
                    stepStartIndex = CurStepNum;
                    for (int i = CurStepNum; i >= 0; i--)
                    {
                        if (_recipeStepList[i].IsLoopStartStep)
                        {
                            stepStartIndex = i;
                            break;
                        }
                    }

                    //处于非外部Loop，但包含了该重复次数的Step时间 + 处于内部Loop的重复次数下的Step时间
                    //例如：Step执行次数：1,(2,3,4,5,6,7,8)*3
                    //当前处于Loop 2,计算6，7，8 * (总次数 - 当前次数 + 1），即3 - 2 + 1 = 2步
                    //处于Loop 3，计算2，3，4，5，6，7，8 * (总次数 - 当前次数)，即3 - 3 = 0 步(当前步骤已结束
                    //Step 1 只需要计算 * (总次数 - 当前次数) （0次）
                    for (int i = CurStepNum + 1; i <= stepEndIndex; i++)
                    {
                        // Example: loop over indices 1..3, each 10 s, LoopCount 3, current index 2
                        // on pass 2: index 3 adds 10000 × (3 - 2 + 1) = 20000, indices 1 and 2 add
                        // 10000 × (3 - 2) each, giving 40000 ms besides the current step's time
                        // left.
                        EstimatedTotalLeftTime += _recipeStepList[i].StepTime * 1000 * (_recipeStepList[stepStartIndex].LoopCount - CurrentLoopCount + 1);
                    }

                    for (int i = stepStartIndex; i <= CurStepNum; i++)
                    {
                        EstimatedTotalLeftTime += _recipeStepList[i].StepTime * 1000 * (_recipeStepList[stepStartIndex].LoopCount - CurrentLoopCount);
                    }

                    #endregion

                    // Steps after the enclosing loop are added by the loop below.
                    stepNumberCalc = stepEndIndex + 1;
                }
                else
                {
                    stepNumberCalc = stepNumberCalc + 1;
                }

                for (int i = stepNumberCalc; i < _recipeStepList.Count; i++)
                {
                    if (_recipeStepList[i].IsLoopStartStep)
                    {
                        stepStartIndex = i;
                        stepEndIndex = i + 1;
                        double loopStepTimeSum = 0;

                        // A later loop's time is the sum of its steps from loop start to loop end,
                        // multiplied by its LoopCount.
                        for (int j = i; j < _recipeStepList.Count; j++)
                        {
                            loopStepTimeSum += (_recipeStepList[j].StepTime * 1000);
                            if (_recipeStepList[j].IsLoopEndStep)
                            {
                                stepEndIndex = j;
                                break;
                            }
                        }

                        //在Loop开始的Step往后的所有时间 * 循环次数
                        EstimatedTotalLeftTime += loopStepTimeSum * _recipeStepList[stepStartIndex].LoopCount;
                        // Jumps to the loop end; the for increment then moves to the step after
                        // it.
                        i = stepEndIndex;
                    }
                    else
                    {
                        EstimatedTotalLeftTime += _recipeStepList[i].StepTime * 1000;
                    }
                }

                
            }
            catch (Exception ex)
            {
                // On an exception the estimate keeps whatever had been added so far.
                LOG.Write(ex);
            }


        }
        #endregion
    }
}
