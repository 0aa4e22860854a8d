/*
 * Runs one RF step on a JetPM chamber as a polled step routine. Built for on, it sets the match
 * position and then applies RF power for a set time; built for off, it switches the generator off.
 * Start refuses to run unless the fast pump valve is open, resets the step state and reads the
 * setpoints. Monitor turns RoutineBreakException into RUN, meaning a step is still pending, and
 * RoutineFaildException into FAIL. It returns DONE only when every step has passed.
 */
using System;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.Routine;
using Virgo_DRT.Devices;

namespace Virgo_DRT.Modules.PMs
{
    /// <summary>
    /// class RfPowerRoutine
    /// </summary>
    internal class RfPowerRoutine : PMRoutineBase, IRoutine
    {
        private enum RoutineStep
        {
            kRFPowerOn,
            kRFPowerOFF,
            MatchOn,
            End,
        }

        /// <summary>
        /// init class RfPowerRoutine
        /// </summary>
        /// <param name="chamber"></param>
        public RfPowerRoutine(JetPM chamber, bool bON) : base(chamber)
        {
            Name = "RF Power";
            // The direction is fixed for the life of the object; the other direction needs a
            // separate instance.
            _ON = bON;
        }

        public Result Start(params object[] objs)
        {
            if (!_chamber.IsFastPumpOpened)
            {
                Stop("Pump 阀没有打开");
                return Result.FAIL;
            }

            Reset();

            if (_ON)
            {
                // The on direction needs four arguments in order: power, on time, match C1 and
                // match C2, e.g. (300, 10, 50, 60).
                if (objs == null || objs.Length < 4)
                    throw new ArgumentException("RF routine argument error");

                _rfPower = Convert.ToDouble(objs[0]);
                _rfPowerOnTime = Convert.ToDouble(objs[1]);
                _matchC1 = Convert.ToDouble(objs[2]);
                _matchC2 = Convert.ToDouble(objs[3]);
            }
            else
            {
                // The off direction ignores its arguments and zeroes all setpoints.
                _rfPower = 0;
                _matchC1 = 0;
                _matchC2 = 0;
                _rfPowerOnTime = 0;
            }

            return Result.RUN;
        }

        /// <summary>
        /// 主循环
        /// </summary>
        /// <returns></returns>
        public Result Monitor()
        {
            try
            {
                if (_ON)
                {
                    // The match position is set before the generator is powered, because the steps
                    // run in call order.
                    MatchOn((int)RoutineStep.MatchOn, "Match On");
                    RFPowerOn((int)RoutineStep.kRFPowerOn, "RF Power On");
                }
                else
                {
                    RFPowerOFF((int)RoutineStep.kRFPowerOFF, "RF Power OFF");
                }

                End((int)RoutineStep.End);
            }
            catch (RoutineBreakException)
            {
                return Result.RUN;
            }
            catch (RoutineFaildException)
            {
                return Result.FAIL;
            }
            catch (Exception ex)
            {
                Stop(ex.Message);
                return Result.FAIL;
            }

            return Result.DONE;
        }

        public void RFPowerOn(int id, string name)
        {
            // The first delegate applies the setpoint and turns power on. The second ends the step
            // once Elapsed reaches the on time, stopping gases, closing the process valve and
            // switching power off. The limit is the on time times 1000, e.g. 10 gives 10000.
            var ret = ExecuteAndWait(id, () =>
            {
                Notify($"放电开始, 设定值 {_rfPower}");
                _chamber.GeneratorSetpower((float)_rfPower);
                return _chamber.GeneratorPowerOn(true);
            }, () =>
            {
                if (Elapsed >= _rfPowerOnTime)
                {
                    Notify("放电结束");
                    _chamber.StopAllGases();
                    _chamber.OpenValve(ValveType.PROCESS, false);
                    _chamber.GeneratorPowerOn(false);
                    return true;
                }
                return false;

            }, _rfPowerOnTime * 1000);

            // Item1 true means the step has not finished normally. A FAIL result shuts gases, the
            // process valve and the generator before failing; any other result means the step is
            // still pending.
            if (ret.Item1)
            {
                if (ret.Item2 == Result.FAIL)
                {
                    _chamber.StopAllGases();
                    _chamber.OpenValve(ValveType.PROCESS, false);
                    _chamber.GeneratorPowerOn(false);
                    throw new RoutineFaildException();
                }
                else
                {
                    throw new RoutineBreakException();
                }
            }
        }

        public void RFPowerOFF(int id, string name)
        {
            var ret = ExecuteAndWait(id, () =>
            {
                Notify("放电停止");
                return _chamber.GeneratorPowerOn(false);
            }, () =>
            {
                // There is nothing to wait for: the step completes once power-off has been
                // requested, with a 2000 limit.
                return true;
            }, 2000); ;

            if (ret.Item1)
            {
                if (ret.Item2 == Result.FAIL)
                {
                    // On failure, gases and the process valve are shut before failing.
                    _chamber.StopAllGases();
                    _chamber.OpenValve(ValveType.PROCESS, false);
                    throw new RoutineFaildException();
                }
                else
                {
                    throw new RoutineBreakException();
                }
            }
        }

        public void MatchOn(int id, string name)
        {
            var ret = ExecuteAndWait(id, () =>
            {
                Notify($"Match C1设定值 {_matchC1}, Match C2设定值 {_matchC2}");

                // The step's start result is whether the match accepted both positions.
                if (_chamber.SetMatchPosition((float)_matchC1, (float)_matchC2))
                {
                    return true;
                }
                return false;
            }, () =>
            {
                return true;
            });

            if (ret.Item1)
            {
                if (ret.Item2 == Result.FAIL)
                {
                    // A match failure fails at once with no shutdown; this routine has not powered
                    // RF yet at this point.
                    throw new RoutineFaildException();
                }
                else
                {
                    throw new RoutineBreakException();
                }
            }
        }


        /// <summary>
        /// Abort zeroes the setpoint and switches the generator off, leaving gases and valves as
        /// they are.
        /// </summary>
        public override void Abort()
        {
            _chamber.GeneratorSetpower(0);
            _chamber.GeneratorPowerOn(false);
        }

        private readonly bool _ON;
        /// <summary>
        /// The setpoints are captured in Start and are all zero in the off direction.
        /// </summary>
        private double _rfPower;
        private double _matchC1;
        private double _matchC2;
        private double _rfPowerOnTime;
    }
}
