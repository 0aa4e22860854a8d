/*
 * Measures the chamber leak rate. Start needs the lid, slit door and dry pump checks all to return
 * RUN. It then resets the steps, starts delayTimer and reads the pump time, wait time and allowed
 * rate. Monitor runs the shared pump-down routine and holds for the pump time. It then closes the
 * fast pump valve and records the chamber pressure. After waiting the configured time it records
 * the pressure again and compares the rise per minute with the allowed rate. ElapseTime reads the
 * same timer that Start begins. Abort is passed on to the pump-down routine.
 */
using Virgo_DRT.Devices;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.Routine;
using Aitex.Core.RT.SCCore;

namespace Virgo_DRT.Modules.PMs
{
    class LeakCheckRoutine : PMRoutineBase
    {
        private enum LeakCheckStep
        {
            PumpDown,
            CheckDoor,
            CheckDryPump,
            CloseAllValve,
            OpenPumpingValve,
            OpenGasFinalValve,
            OpenMfc1Valve,
            OpenMfc2Valve,
            OpenMfc3Valve,
            OpenMfc4Valve,
            OpenMfc5Valve,
            RecordStartPressure,
            RecordEndPressure,

            PumpDownDelay,
            StartPressureDelay,
            EndPressureDelay,

            ClosePumpValve,
            LeakCheckDelay,
            CalcLeakCheck,
            End,
            EndLeakCheck,
            AbortLeakCheck,
            CheckPressure

        }

        private double _lowerLimitPressure;
        private double _upperLimitPressure;
        private int _leakCheckTimeLimit;
        private int _leakCheckPumpTimeLimit;
        private double _leakRate;
        /// <summary>
        /// Pump-down routine supplied by the caller. It is run as the first Monitor step and is
        /// also what Abort stops.
        /// </summary>
        private readonly PumpDownRoutine _pumpdownRoutine;

        /// <summary>
        /// Rate from the last calculation, in mt per minute. It is still readable after the routine
        /// ends.
        /// </summary>
        public double LeakRate { get; private set; }
        /// <summary>
        /// Milliseconds since Start, truncated to whole seconds, so 2500 ms reads as 2.
        /// </summary>
        public int ElapseTime { get { return (int)(delayTimer.GetElapseTime() / 1000); } }

        /// <summary>
        /// Pressures captured by the two record steps. CalcLeakCheck reads both.
        /// </summary>
        private double _beginPressure = 0.0;
        private double _endPressure = 0.0;
        
        public LeakCheckRoutine(Devices.JetPM chamber, PumpDownRoutine _pdRoutine)
            : base(chamber)
        {
            Name = "leak check";
            bUINotify = true;
            _pumpdownRoutine = _pdRoutine;
        }

        public void Terminate()
        {
        }

        public Result Start(params object[] objs)
        {
            // All three checks must return RUN, and they are evaluated left to right. A failing
            // check leaves the steps, the timer and the settings untouched.
            if (this.CheckLid() == Result.RUN && this.CheckSlitDoor() == Result.RUN && this.CheckDryPump() == Result.RUN)
            {
                this.Reset();
                this.delayTimer.Start(0.0);
                // The wait time set here is used twice: as the hold before the end pressure is
                // read, and as the time base in the rate formula.
                this._leakCheckPumpTimeLimit = SC.GetValue<int>(Module + ".Pump.LeakCheckPumpingTime");
                this._leakCheckTimeLimit = SC.GetValue<int>(Module + ".Pump.LeakCheckWaitTime");
                this._leakRate = SC.GetValue<double>(Module + ".Pump.LeakRate");
                return Result.RUN;
            }
            return Result.FAIL;
        }

        public Result Monitor()
        {
            try
            {
                this.ExecuteRoutine((int)LeakCheckStep.PumpDown, _pumpdownRoutine);
                this.TimeDelay((int)LeakCheckStep.PumpDownDelay, this._leakCheckPumpTimeLimit);
                // Closing the fast pump valve before the start pressure is taken isolates the
                // chamber, so the wait measures the pressure rise.
                this.OpenValve((int)LeakCheckStep.ClosePumpValve, ValveType.FAST_PUMP, false);
                this.RecordBeginPressure((int)LeakCheckStep.RecordStartPressure);
                this.TimeDelay((int)LeakCheckStep.EndPressureDelay, this._leakCheckTimeLimit);
                this.RecordEndPressure((int)LeakCheckStep.RecordEndPressure);
                // The last argument, 0, is passed as the step's time limit.
                this.CalcLeakCheck((int)LeakCheckStep.CalcLeakCheck, this._leakRate, this._leakCheckTimeLimit, 0);
                this.End((int)LeakCheckStep.End);
            }
            catch (RoutineBreakException)
            {
                return Result.RUN;
            }
            catch (RoutineFaildException)
            {
                return Result.FAIL;
            }
            return Result.DONE;
        }

        /// <summary>
        /// Delays for time seconds through the base Delay, posting name as a notice. While the
        /// result is RUN it throws RoutineBreakException, so Monitor returns RUN; any other result
        /// falls through.
        /// </summary>
        public void DelayLeakCheck(int id, string name, double time)
        {
            var cond = Delay(id, () =>
            {
                this.Notify(name);
                return true;
            }, time * 1000);

            if (cond.Item1)
            {
                if (cond.Item2 == Result.RUN)
                {
                    throw new RoutineBreakException();
                }
            }
        }

        public void CheckChamberPressure(int id, double target, out double pressure, int time)
        {
            // The out value is the pressure at call time, taken before the wait starts.
            pressure = _chamber.ChamberPressure;
            var cond = ExecuteAndWait(id, () => true, () =>
            {
                // Below target the condition posts a notice and succeeds. At or above target it
                // calls Stop and returns false.
                if (_chamber.ChamberPressure < target)
                {
                    Notify($"腔体压力 [{_chamber.ChamberPressure}] mt, 低于 [{target}] mt");
                    return true;
                }
                else
                {
                    Stop($"腔体压力 [{_chamber.ChamberPressure}], 高于 [{target}]");
                    return false;
                }
            }, time * 1000);

            if (cond.Item1)
            {
                if (cond.Item2 == Result.FAIL)
                {
                    throw new RoutineFaildException();
                }
                else if (cond.Item2 == Result.TIMEOUT)
                {
                    throw new RoutineFaildException();
                }
                else
                {
                    throw new RoutineBreakException();
                }
            }
        }

        public void RecordBeginPressure(int id)
        {
            // Samples the pressure once, in the step action. The condition is always true, and the
            // limit is 1000 ms.
            var cond = ExecuteAndWait(
                 id,
                 () =>
                 {
                     _beginPressure = _chamber.ChamberPressure;
                     Notify($"腔体压力初始值 {_beginPressure} mt");
                     return true;
                 },
                 () => true, 1000);

            if (cond.Item1)
            {
                if (cond.Item2 == Result.FAIL)
                {
                    throw new RoutineFaildException();
                }
                else if (cond.Item2 == Result.TIMEOUT)
                {
                    throw new RoutineFaildException();
                }
                else
                {
                    throw new RoutineBreakException();
                }
            }
        }

        public void RecordEndPressure(int id)
        {
            // Same pattern as RecordBeginPressure, but it fills _endPressure.
            var cond = ExecuteAndWait(
                 id,
                 () =>
                 {
                     _endPressure = _chamber.ChamberPressure;
                     Notify($"腔体压力结束值 {_endPressure} mt");
                     return true;
                 },
                 () => true, 1000);

            if (cond.Item1)
            {
                if (cond.Item2 == Result.FAIL)
                {
                    throw new RoutineFaildException();
                }
                else if (cond.Item2 == Result.TIMEOUT)
                {
                    throw new RoutineFaildException();
                }
                else
                {
                    throw new RoutineBreakException();
                }
            }
        }

        public void CalcLeakCheck(int id, double target, int timeRate, int time)
        {
            var cond = ExecuteAndWait(
                 id,
                 () =>
                 {
                     return true;
                 },
                 () =>
                 {
                     // timeRate is seconds turned into minutes. For example, begin 10 mt, end 13
                     // mt and timeRate 180 give 3 / 3 = 1 mt/min. The cast to double keeps
                     // fractions, so 90 counts as 1.5 minutes.
                     LeakRate = (_endPressure - _beginPressure) / ((double)timeRate / 60);
                     // A rate equal to target is treated as too high.
                     if (LeakRate < target)
                     {
                         Notify($"腔体漏率 [{LeakRate}] mt/min, 低于 [{target}] mt/min");
                         return true;
                     }
                     else
                     {
                         Stop($"腔体漏率 [{LeakRate}] mt/min, 高于 [{target}] mt/min");
                         return false;
                     }
                 },
                 time * 1000);

            if (cond.Item1)
            {
                if (cond.Item2 == Result.FAIL)
                {
                    throw new RoutineFaildException();
                }
                else if (cond.Item2 == Result.TIMEOUT)
                {
                    throw new RoutineFaildException();
                }
                else
                {
                    throw new RoutineBreakException();
                }
            }
        }

        public override void Abort()
        {
            // Only the pump-down routine is aborted; the fast pump valve is left in whatever state
            // the steps reached.
            _pumpdownRoutine.Abort();
        }
    }
}
