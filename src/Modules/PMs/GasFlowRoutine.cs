/*
 * Starts process gas flow in the chamber and watches it. Start needs the fast pump valve open; if
 * it is shut, Start closes the process valve, stops all gases and fails. Otherwise Start opens the
 * process valve, sends the supplied set points to the flow controllers and sets _gasStatus.
 * Monitor fails and clears _gasStatus when the chamber reports a gas out of range, and otherwise
 * moves to the End step. Abort shuts the flow through StopFlow2. CheckStable and the older step
 * helpers follow the base step pattern: FAIL and TIMEOUT become RoutineFaildException, and other
 * results seen while the step is flagged become RoutineBreakException.
 */
using System;
using Aitex.Core.RT.SCCore;
using Virgo_DRT.Devices;
using System.IO.Ports;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.IOCore;
using System.Threading;
using System.Timers;
using Aitex.Core.RT.Routine;
using Aitex.Core.Util;
using Aitex.Core.Common.DeviceData;

namespace Virgo_DRT.Modules.PMs
{
    class GasFlowRoutine : PMRoutineBase, IRoutine
    {
        private enum RoutineStep
        {
            CheckPressure,
            StartFlow,
            StopFlow,
            CheckStable,
            End,
        }

        /// <summary>
        /// Alarm range and alarm time are read from configuration on each successful Start.
        /// </summary>
        private double _pressureAlarmRange;
        private double _pressureAlarmTime;

        /// <summary>
        /// Public flag. It is set when Start sends the set points and cleared on any Monitor
        /// failure or on Abort.
        /// </summary>
        public bool _gasStatus = false;

        /// <summary>
        /// Four set point slots. Index i goes to gas channel i in FlowGas.
        /// </summary>
        double[] _mfcSetPoint = new double[4];

        public GasFlowRoutine(Devices.JetPM chamber) : base(chamber)
        {
            Name = "Flow gas";
            bUINotify = true;
        }

        public Result Start(params object[] objs)
        {
            // Gas is shut off before failing, so a refused start leaves the process valve closed
            // and no MFC flowing.
            if (!_chamber.IsFastPumpOpened)
            {
                StopFlow2();
                Stop("Pump 阀没有打开");
                return Result.FAIL;
            }

            Reset();
            _pressureAlarmRange = SC.GetValue<double>(Module + ".GasFlowPressureAlarmRange");
            _pressureAlarmTime = SC.GetValue<double>(Module + ".GasFlowPressureAlarmTime");

            Notify("Open valve and flow mfc");
            _chamber.OpenValve(ValveType.PROCESS, true);
            int i = 0;
            // Clearing first means a channel not given in objs is sent 0 rather than the previous
            // run's value. objs fills the four slots in order, so it can carry at most four
            // values.
            Array.Clear(_mfcSetPoint, 0, _mfcSetPoint.Length);
            foreach (var mfcValue in objs)
            {
                _mfcSetPoint[i++] = Convert.ToDouble(mfcValue);
            }
            FlowMfc2(1, _mfcSetPoint);
            _gasStatus = true;
            return Result.RUN;
        }

        public Result Monitor()
        {
            try
            {
                // This is checked on every poll before End, so an out-of-range reading fails the
                // routine whenever it shows up.
                if (_chamber.HasGasOutOfRange)
                {
                    Stop($"流气率越界");
                    _gasStatus = false;
                    return Result.FAIL;
                }
                End((int)RoutineStep.End);
            }
            catch (RoutineBreakException)
            {
                return Result.RUN;
            }
            catch (RoutineFaildException)
            {
                _gasStatus = false;
                return Result.FAIL;
            }
            catch (Exception ex)
            {
                Stop(ex.Message);
                _gasStatus = false;
                return Result.FAIL;
            }

            return Result.DONE;
        }

        /// <summary>
        /// Sends every entry to the channel with the same index, including zeros. For example, {50,
        /// 0, 0, 0} commands channel 0 to 50 and channels 1 to 3 to 0.
        /// </summary>
        public void FlowMfc2(int id, double[] mfcValues)
        {
            for (int i = 0; i < mfcValues.Length; i++)
            {
                _chamber.FlowGas(i, mfcValues[i]);
            }
        }


        public void StopFlow2()
        {
            Notify("Close valve and stop to flow MFC");
            _chamber.OpenValve(ValveType.PROCESS, false);
            _chamber.StopAllGases();
        }

        /// <summary>
        /// Older single-step form. It opens the process valve, flows only positive set points, and
        /// waits on HasGasOutOfRange for up to time seconds. On FAIL it stops all gases. On TIMEOUT
        /// it also posts an alarm and switches on the buzzer and red light.
        /// </summary>
        [Obsolete]
        public void FlowMfc(int id, double[] mfcValues, int time)
        {
            var cond = ExecuteAndWait(
                 id,
                 () =>
                 {
                     Notify("Open valve and flow mfc");
                     _chamber.OpenValve(ValveType.PROCESS, true);
                     for (int i = 0; i < mfcValues.Length; i++)
                     {
                         if (mfcValues[i] > 0)
                         {
                             _chamber.FlowGas(i, mfcValues[i]);
                         }
                     }
                     return true;
                 },
                 () => _chamber.HasGasOutOfRange,
                 time * 1000);

            if (cond.Item1)
            {
                if (cond.Item2 == Result.FAIL)
                {
                    _chamber.StopAllGases();
                    throw new RoutineFaildException();
                }
                else if (cond.Item2 == Result.TIMEOUT)
                {
                    _chamber.StopAllGases();
                    EV.PostAlarmLog(Module, $"MFC not flow normally in {time} seconds");
                    _chamber.SwitchOnBuzzerAndRed();
                    throw new RoutineFaildException();
                }
                else
                {
                    throw new RoutineBreakException();
                }
            }
        }

        /// <summary>
        /// Closes the process valve and stops all gases as a single step. A FAIL result stops the
        /// gases again before the routine fails.
        /// </summary>
        [Obsolete]
        public void StopGasFlow(int id)
        {
            var cond = Execute(
                 id,
                 () =>
                 {
                     Notify("Close valve and stop to flow MFC");
                     _chamber.OpenValve(ValveType.PROCESS, false);
                     _chamber.StopAllGases();

                     return true;
                 });

            if (cond.Item1)
            {
                if (cond.Item2 == Result.FAIL)
                {
                    _chamber.StopAllGases();
                    throw new RoutineFaildException();
                }
                else
                {
                    throw new RoutineBreakException();
                }
            }
        }

        /// <summary>
        /// In pressure control mode the step completes once chamber pressure rises above the
        /// target. In any other mode it completes 10 seconds after the step started. After
        /// alarmTime seconds it posts an alarm, sounds the buzzer and fails. For example, alarmTime
        /// 30 in a non-pressure mode finishes at about 10 s, inside the 30000 ms limit.
        /// </summary>
        public void CheckStable(int id, string name, int alarmTime)
        {
            var cond = ExecuteAndWait(
                 id,
                 () =>
                 {
                     Notify(name);
                     // The timer restarts here, so the 10 second wait counts from the step's own
                     // start.
                     delayTimer.Start(0);
                     return true;
                 },
                 () =>
                 {
                     if (_chamber.PressureMode == PressureCtrlMode.PressureMode)
                     {
                         return _chamber.TargetPressure < _chamber.ChamberPressure;
                     }
                     return delayTimer.GetElapseTime() / 1000.0 > 10;
                 },
                 alarmTime * 1000);

            if (cond.Item1)
            {
                if (cond.Item2 == Result.FAIL)
                {
                    throw new RoutineFaildException();
                }
                else if (cond.Item2 == Result.TIMEOUT)
                {
                    EV.PostAlarmLog(Module, $"Gas flow pressure not stable in {alarmTime} seconds");
                    _chamber.SwitchOnBuzzerAndRed();
                    throw new RoutineFaildException();
                }
                else
                {
                    throw new RoutineBreakException();
                }
            }
        }

        /// <summary>
        /// Clearing _gasStatus after the shutdown keeps the flag in line with the closed valve and
        /// stopped gases.
        /// </summary>
        public override void Abort()
        {
            StopFlow2();
            _gasStatus = false;
        }
    }
}
