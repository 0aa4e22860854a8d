/*
 * Shared step helpers that chamber routines build their sequences from. They cover interlock
 * checks on the JetPM chamber, valve and pressure waits, lift pins, the slit door, substrate
 * temperature and pump/vent cycles. Each helper takes a step id and hands an action and a
 * completion test to ExecuteAndWait, Execute, Delay or Loop from ModuleRoutine. It then turns the
 * outcome into RoutineFaildException or RoutineBreakException. A derived routine calls the helpers
 * in sequence inside its Monitor and catches those exceptions, so a step that has not finished
 * ends the call early. Most timeouts are given in seconds and multiplied by 1000.
 */
using System;

using Aitex.Core.RT.Device;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.Routine;
using Aitex.Core.RT.SCCore;
using Virgo_DCommon;
using Virgo_DRT.Devices;

namespace Virgo_DRT.Modules.PMs
{
    internal class PMRoutineBase : ModuleRoutine
    {
        #region Gas flow
        /// <summary>
        /// Opening Gas Valve Timeout, maximum second
        /// </summary>        
        private int dOpenGasValveTimeout = 1;
        /// <summary>
        /// Close Gas Valve Timeout, maximum second
        /// </summary>
        public int dCloseGasValveTimeout = 2;
        #endregion

        /// <summary>
        /// In seconds. The constructor replaces it with the module's OpenCloseSlitValveTimeout
        /// value, and PostProcessRoutine passes it to CloseValve as the hold time.
        /// </summary>
        protected int valveOpenCloseTimeout = 2;


        protected int _PressureTrip1 = 80;
        protected bool bUINotify;

        /// <summary>
        /// Static, so every routine instance shares one value. PostProcessRoutine.Exit passes it as
        /// a string to ProcessDataRecorder.End.
        /// </summary>
        public static System.Guid RecipeRunGuid;

        /// <summary>
        /// Chamber device that every helper reads and drives. It is set once in the constructor and
        /// never replaced.
        /// </summary>
        protected readonly JetPM _chamber;
        public string Display { get; set; }

        #region Constructor
        protected PMRoutineBase(JetPM chamber)
        {
            // Module must be assigned before the reads below, because each key is built from it.
            // For a module named PM1 the first read uses PM1.OpenGasValveTimeout.
            Module = chamber.Module.ToString();
            _chamber = chamber;

            bUINotify = true;

            dOpenGasValveTimeout = SC.GetValue<int>(Module + ".OpenGasValveTimeout");
            dCloseGasValveTimeout = SC.GetValue<int>(Module + ".TimeLimitOfCloseGasValve");

            valveOpenCloseTimeout = SC.GetValue<int>(Module + ".OpenCloseSlitValveTimeout");
        }
        #endregion
        #region Check

        /// <summary>
        /// Needs no step id and does no waiting, so it can be called at any point. It returns RUN
        /// when the lid is closed; otherwise it stops the routine with a message and returns FAIL.
        /// </summary>
        public Result CheckLid()
        {
            if (!_chamber.IsLidClosed)
            {
                Stop("Chamber 盖子必须关");
                return Result.FAIL;
            }
            return Result.RUN;
        }

        protected Result CheckSlitDoor()
        {
            if (!_chamber.IsSlitDoorClosed)
            {
                Stop("传送门必须关");
                return Result.FAIL;
            }
            return Result.RUN;
        }

        /// <summary>
        /// Running state is checked before the error flag, so a pump that is both stopped and in
        /// error reports only the first message.
        /// </summary>
        protected Result CheckDryPump()
        {
            if (!_chamber.IsPumpRunning)
            {
                Stop("泵没有启动");
                return Result.FAIL;
            }

            if (_chamber.HasPumpError)
            {
                Stop("泵状态有错误");
                return Result.FAIL;
            }

            return Result.RUN;
        }

        public void CheckThrottleValveFullOpen(int id)
        {
            // Commands the throttle valve fully open once, then polls until TVPosition is at least
            // 98. It uses a fixed 20000 ms (20 s) limit rather than a caller-supplied time.
            var res = ExecuteAndWait(id, () =>
            {
                Notify("完全打开蝶阀");
                _chamber.FullOpenTV();
                return true;
            }, () =>
            {
                if (_chamber.TVPosition >= 98)
                {
                    Notify("蝶阀已经完全打开");
                    return true;
                }

                return false;
            }, 20000);

            // When Item1 is set, FAIL or TIMEOUT becomes RoutineFaildException and any other
            // result becomes RoutineBreakException, which the caller's Monitor turns into
            // Result.RUN. When Item1 is clear, the method returns and the caller goes on to its
            // next step.
            if (res.Item1)
            {
                if (res.Item2 == Result.FAIL)
                {
                    Stop("无法打开蝶阀");
                    throw new RoutineFaildException();
                }

                if (res.Item2 == Result.TIMEOUT)
                {
                    Stop("启动蝶阀超时");
                    throw new RoutineFaildException();
                }
                throw new RoutineBreakException();
            }
        }

        protected Result CheckCDA()
        {
            if (!_chamber.IsCDA_OK)
            {
                Stop("CDA 压力信号不正确");
                return Result.FAIL;
            }
            return Result.RUN;
        }


        #endregion

        #region Valve

        protected void CloseAllValve(int id, int time)
        {
            // The completion test is always true, so the step ends as soon as CloseValves has been
            // issued. time is in seconds, so 1 gives a 1000 ms limit.
            var res = ExecuteAndWait(id, () =>
            {
                Notify("关闭所有的阀门");
                _chamber.CloseValves();
                return true;
            }, () => true, time * 1000);

            if (res.Item1)
            {
                if (res.Item2 == Result.FAIL)
                {
                    throw new RoutineFaildException();
                }

                if (res.Item2 == Result.TIMEOUT)
                {
                    throw new RoutineFaildException();
                }

                throw new RoutineBreakException();
            }    
        }

        protected void OpenValve(int id, ValveType vlv, bool bOpen)
        {
            // bOpen false closes the valve instead. The completion test is always true and the
            // limit is a fixed 500 ms.
            var res = ExecuteAndWait(id, () =>
            {
                _chamber.OpenValve(vlv, bOpen);
                Notify($"{(bOpen ? "打开" : "关闭")} {vlv} 阀");
                return true;
            }, () => true, 500);

            if (res.Item1)
            {
                throw new RoutineBreakException();
            }
        }

        protected void CheckATM2(int id, bool on, int time)
        {
            // Sends nothing to the hardware; the action only notifies. The test waits until IsATM
            // matches on: true waits for the signal, false for its absence. On failure the stop
            // message reports IsATM as it is at that moment.
            var res = ExecuteAndWait(id, () =>
             {
                 Notify("等待 ATM 信号 " + (on ? "ON" : "OFF"));
                 return true;
             }, () => on ? _chamber.IsATM : !_chamber.IsATM, time * 1000);

            if (res.Item1)
            {
                if (res.Item2 == Result.FAIL || res.Item2 == Result.TIMEOUT)
                {
                    Stop("ATM 信号仍然 " + (_chamber.IsATM ? "ON" : "OFF"));
                    throw new RoutineFaildException();
                }
                throw new RoutineBreakException();
            }
        }


        #endregion

        #region Pressure

        protected void CheckPressure(int id, int targetPressure, bool morethan, int time)
        {
            var res = ExecuteAndWait(id, () =>
            {
                Notify($"等待压力{(morethan ? "上升" : "下降")} 到 {targetPressure:N} mTorr");
                return true;
            }, () =>
            {
                // Both comparisons are strict, so a pressure exactly equal to targetPressure never
                // completes the wait in either direction. Pressures are in mTorr.
                var b = morethan ? _chamber.ChamberPressure > targetPressure : _chamber.ChamberPressure < targetPressure;
                if (b)
                {
                    Notify($"压力已经到达 {targetPressure:N} mTorr");
                }
                return b;
            }, time * 1000);

            if (res.Item1)
            {
                if (res.Item2 == Result.FAIL)
                {
                    Stop($"当前压力 [{_chamber.ChamberPressure}], 无法到达 [{targetPressure}]");
                    throw new RoutineFaildException();
                }

                if (res.Item2 == Result.TIMEOUT)
                {
                    // Divides by 1000 to show Torr, so 1500 mTorr appears as 1.50.
                    Stop($"检测压力超时, 当前压力 [{(_chamber.ChamberPressure * 0.001):F2}] Torr");
                    throw new RoutineFaildException();
                }
                throw new RoutineBreakException();
            }
        }

        protected void CheckForeline(int id, uint target, int time)
        {
            // Waits for ForelinePressure strictly below target, in mTorr. Only the timeout branch
            // stops the routine with a message; a FAIL result throws without one.
            var res = ExecuteAndWait(id, () =>
            {
                Notify($"Check foreline pressure, 目标 {target} mTorr");
                return true;
            }, () => _chamber.ForelinePressure < target, time * 1000);

            if (res.Item1)
            {
                if (res.Item2 == Result.FAIL)
                {
                    throw new RoutineFaildException();
                }

                if (res.Item2 == Result.TIMEOUT)
                {
                    Stop($"检查Foreline 压力超时, 当前Foreline 压力值 {_chamber.ForelinePressure}");
                    throw new RoutineFaildException();
                }

                throw new RoutineBreakException();
            }
        }

        protected void CheckVAC(int id, double targetPressure, int time)
        {
            // Overload with a pressure target. It has no start action and completes once
            // ChamberPressure is strictly below targetPressure. Both FAIL and TIMEOUT throw
            // without a stop message.
            var res = ExecuteAndWait(id, () => true, () =>
             {
                 if (_chamber.ChamberPressure < targetPressure)
                 {
                     Notify($"Pump below [{targetPressure}]");
                     return true;
                 }
                 return false;
             }, time * 1000);

            if (res.Item1)
            {
                if (res.Item2 == Result.FAIL)
                {
                    throw new RoutineFaildException();
                }

                if (res.Item2 == Result.TIMEOUT)
                {
                    throw new RoutineFaildException();
                }
                throw new RoutineBreakException();
            }
        }

        protected void CheckVAC(int id, int time)
        {
            // Overload without a target. It waits on the chamber's IsVAC signal instead of a
            // pressure comparison, and stops with a message on FAIL or TIMEOUT.
            var res = ExecuteAndWait(id, () => true, () => _chamber.IsVAC, time * 1000);

            if (res.Item1)
            {
                if (res.Item2 == Result.FAIL)
                {
                    Stop("VAC真空信号 NOT ON");
                    throw new RoutineFaildException();
                }

                if (Result.TIMEOUT == res.Item2)
                {
                    Stop($"VAC 真空信号超时, 当前压力 {_chamber.ChamberPressure}");
                    throw new RoutineFaildException();
                }
                throw new RoutineBreakException();
            }
        }

        #endregion

        #region Lifter pin

        public void SetLiftPinUpDown(int id, bool isUp, int timeout)
        {
            // If SetLiftPin refuses the move, the routine stops with the returned error and the
            // action returns false. Completion is checked with CheckLiftUp or CheckLiftDown to
            // match isUp, and timeout is multiplied by 1000.
            var res = ExecuteAndWait(id, () =>
            {
                Notify("设置 lift pin " + _chamber.Name + " " + (isUp ? "升" : "降"));
                if (_chamber.SetLiftPin(isUp ? MovementPosition.Up : MovementPosition.Down, out var error) == false)
                {
                    Stop(error);
                    return false;
                }
                return true;
            }, () => isUp ? _chamber.CheckLiftUp() : _chamber.CheckLiftDown(), timeout * 1000);

            if (res.Item1)
            {
                if (res.Item2 == Result.FAIL)
                {
                    throw new RoutineFaildException();
                }

                if (res.Item2 == Result.TIMEOUT)
                {
                    Stop($"无法 {(isUp ? "Up" : "Down")} lift pin in {timeout} seconds");
                    throw new RoutineFaildException();
                }
                throw new RoutineBreakException();
            }
        }
        #endregion

        #region Common
        protected void End(int id)
        {
            // Reports counter's elapsed milliseconds as minutes and seconds: 125000 ms gives 2
            // minutes 5 seconds. TimeSpan.Minutes leaves out whole hours, so 3725000 ms also
            // reports 2 minutes 5 seconds. The returned result is not inspected.
            var res = Execute(id, () =>
            {
                double elapsedTime = counter.GetElapseTime();
                TimeSpan ts = TimeSpan.FromMilliseconds(elapsedTime);
                string strNotify = $"完成 in {ts.Minutes} minutes {ts.Seconds} seconds";
                Notify(strNotify);
                return true;
            });
        }
        /// <summary>
        /// Generator power is switched off before all gases are stopped. The method is virtual, so
        /// derived routines can override it.
        /// </summary>
        public virtual void Abort()
        {
            _chamber.GeneratorPowerOn(false);
            _chamber.StopAllGases();
        }
        #endregion

        #region
        public void CloseValve(int stepId, int timeVent)
        {
            // Delay closes PURGE, FAST_VENT and PROCESS, then holds the step for timeVent seconds.
            // With Item1 set, FAIL throws RoutineFaildException and every other result throws
            // RoutineBreakException.
            var ret = Delay(stepId, () =>
            {
                Notify("Vent End Close Vent Valve");
                _chamber.OpenValve(ValveType.PURGE, false);
                _chamber.OpenValve(ValveType.FAST_VENT, false);
                _chamber.OpenValve(ValveType.PROCESS, false);
                return true;
            }, timeVent * 1000);
            if (ret.Item1)
            {
                if (ret.Item2 == Result.FAIL)
                {
                    throw new RoutineFaildException();
                }
                else
                {
                    throw new RoutineBreakException();
                }
            }
        }

        public void VentToPrecision(int stepId, int timeVent)
        {
            // Closes SOFT_PUMP and opens PURGE, then holds for timeVent seconds. PURGE is left
            // open, so a later step such as CloseValve has to close it.
            var ret = Delay(stepId, () =>
            {
                Notify("Vent to precision");
                _chamber.OpenValve(ValveType.SOFT_PUMP, false);
                _chamber.OpenValve(ValveType.PURGE, true);
                return true;
            }, timeVent * 1000);
            if (ret.Item1)
            {
                if (ret.Item2 == Result.FAIL)
                {
                    throw new RoutineFaildException();
                }
                else
                {
                    throw new RoutineBreakException();
                }
            }
        }

        protected void StartLoop(int id, string name, int count, Action<string> notify, Action<string> error)
        {
            // Starts a loop body repeated count times. Each pass notifies with LoopCounter + 1, so
            // the first pass reads 1. Unlike the other helpers, a non-FAIL result with Item1 set
            // throws nothing, so execution carries on into the following steps in the same call.
            var res1 = Loop(id, () =>
            {
                Notify($"{name} 循环 {LoopCounter + 1}");
                return true;
            }, count);
            if (res1.Item1)
            {
                if (res1.Item2 == Result.FAIL) throw new RoutineFaildException();
            }
        }

        protected void EndLoop(int id, Action<string> notify, Action<string> error)
        {
            // Closes the loop opened by StartLoop through ModuleRoutine's EndLoop, with a
            // condition that is always true. FAIL throws RoutineFaildException; any other result
            // with Item1 set throws RoutineBreakException.
            var res1 = EndLoop(id, () => true);
            if (res1.Item1)
            {
                if (res1.Item2 == Result.FAIL) throw new RoutineFaildException();
                throw new RoutineBreakException();
            }
        }

        protected void CyclePump(int id, int target, int timeLimit, bool isStopPumpOnceDone)
        {
            // PROCESS, PURGE and FAST_VENT are closed before FAST_PUMP opens, so the chamber is
            // not vented and pumped at the same time. The test then waits for ChamberPressure
            // strictly below target, in mTorr. For example, timeLimit 60 gives a 60000 ms limit.
            var res = ExecuteAndWait(id, () =>
            {
                Notify($"Pumping to {target} mTorr");
                _chamber.OpenValve(ValveType.PROCESS, false);
                _chamber.OpenValve(ValveType.PURGE, false);
                _chamber.OpenValve(ValveType.FAST_VENT, false);
                _chamber.OpenValve(ValveType.FAST_PUMP, true);
                return true;
            }, () =>
            {
                if (_chamber.ChamberPressure < target)
                {
                    // FAST_PUMP is closed inside the completion test, at the moment the target is
                    // first met.
                    if (isStopPumpOnceDone)
                    {
                        _chamber.OpenValve(ValveType.FAST_PUMP, false);
                    }
                    return true;
                }
                return false;
            }, timeLimit * 1000);

            if (res.Item1)
            {
                if (res.Item2 == Result.FAIL)
                {
                    throw new RoutineFaildException();
                }

                if (res.Item2 == Result.TIMEOUT)
                {
                    Stop($"Pump 压力无法到达 {target} in time {timeLimit}");
                    throw new RoutineFaildException();
                }
                throw new RoutineBreakException();
            }
        }

        protected void CycleVent(int id, int target, int timeLimit, bool isStopVentOnceDone)
        {
            // Closes FAST_PUMP, then opens PROCESS and PURGE, and waits for
            // ChamberPressurePressure strictly above target.
            var res = ExecuteAndWait(id, () =>
            {
                Notify($"Venting to {target} mTorr");
                _chamber.OpenValve(ValveType.FAST_PUMP, false);
                _chamber.OpenValve(ValveType.PROCESS, true); 
                _chamber.OpenValve(ValveType.PURGE, true); 
                
                return true;
            }, () =>
            {
                if (_chamber.ChamberPressurePressure > target)
                {
                    if (isStopVentOnceDone)
                    {
                        _chamber.OpenValve(ValveType.PROCESS, false);
                        _chamber.OpenValve(ValveType.PURGE, false);
                        _chamber.OpenValve(ValveType.FAST_VENT, false);
                    }
                    return true;
                }
                return false;
            }, timeLimit * 1000);

            if (res.Item1)
            {
                if (res.Item2 == Result.FAIL)
                {
                    throw new RoutineFaildException();
                }

                if (res.Item2 == Result.TIMEOUT)
                {
                    Stop($"Purge 压力无法到达 {target} in purge time {timeLimit}");
                    // The valves are closed on timeout as well as on success, so the chamber is
                    // not left venting after a failed wait when isStopVentOnceDone is set.
                    if (isStopVentOnceDone)
                    {
                        _chamber.OpenValve(ValveType.PROCESS, false);
                        _chamber.OpenValve(ValveType.PURGE, false);
                        _chamber.OpenValve(ValveType.FAST_VENT, false);
                    }
                    throw new RoutineFaildException();
                }
                throw new RoutineBreakException();
            }
        }

        protected void CheckSubstrateTemp(int id, double target, int time, double tolerance)
        {
            // The heater is set to target once, with an extra notice when the feedback already
            // exceeds it. The step completes when the absolute difference is within tolerance:
            // target 200 with tolerance 2 accepts 198 through 202 inclusive.
            var res = ExecuteAndWait(id, () =>
             {
                 if (_chamber.SubstrateTempFB > target)
                 {
                     Notify($"当前温度{_chamber.SubstrateTempFB} ℃, 大于目标 {target.ToString()} ℃");
                 }
                 _chamber.HeatSubstrate(target);
                 Notify($"检查底座温度值,当前温度{_chamber.SubstrateTempFB} ℃, 目标 {target.ToString()} ℃");
                 return true;
             }, () =>
             {
                 if (Math.Abs(_chamber.SubstrateTempFB - target) <= tolerance)
                     return true;
                 return false;
             }, time * 1000);

            if (res.Item1)
            {
                if (res.Item2 == Result.FAIL)
                {
                    throw new RoutineFaildException();
                }

                if (res.Item2 == Result.TIMEOUT)
                {
                    Stop($"检查底座温度超时, 当前底座温度值 {_chamber.SubstrateTempFB}");
                    throw new RoutineFaildException();
                }
                throw new RoutineBreakException();
            }
        }
        #endregion

        #region slit door
        /// <param name="isOpen">true 表示开门，false 表示关门</param>
        /// <param name="timeout">等待门完全打开时间，超过这个时间则认为门未打开</param>
        protected void SetSlitDoor(int id, bool isOpen, int timeout)
        {
            // A non-empty error from SetSlitDoor stops the routine and makes the action return
            // false. Otherwise completion waits for CheckSlitDoorOpen or CheckSlitDoorClose,
            // matching isOpen.
            var res = ExecuteAndWait(id, () =>
            {
                Notify("设置传送门 " + _chamber.Name + " " + (isOpen ? "开" : "关"));
                _chamber.SetSlitDoor(isOpen, out string error);
                if (!string.IsNullOrEmpty(error))
                {
                    Stop(error);
                    return false;
                }
                return true;
            }, () => isOpen ? _chamber.CheckSlitDoorOpen() : _chamber.CheckSlitDoorClose(), timeout * 1000);

            if (res.Item1)
            {
                if (res.Item2 == Result.FAIL)
                {
                    throw new RoutineFaildException();
                }

                if (res.Item2 == Result.TIMEOUT)
                {
                    Stop($"无法 {(isOpen ? "开" : "关")} 传送门 in {timeout} seconds");
                    throw new RoutineFaildException();
                }
                throw new RoutineBreakException();
            }
        }

        #endregion


    }
}
