/*
 * Runs a chamber cycle purge as a step-driven routine. Start refuses to run while RF is on or
 * while the pump is not running with the fast pump valve open. Otherwise it reads the purge
 * settings from configuration and closes the valves. Monitor is then polled until it stops
 * returning RUN. Each call walks the step list: pump down and hold, vent and hold, repeated for
 * the configured cycle count, then one final pump-down before End. Abort closes the valves.
 */
using System;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.Routine;
using Aitex.Core.RT.SCCore;

namespace Virgo_DRT.Modules.PMs
{
    class CyclePurgeRoutine : PMRoutineBase
    {
        private enum RoutineStep
        {
            CheckRfOff,
            CheckPumping,
            CloseAllValves,
            Loop,
            Pump,
            PumpDelay,
            Vent,
            VentDelay,
            EndLoop,
            PumpDefault,
            End,
        }

        /// <summary>
        /// Purge settings are reloaded on every Start. The cycle count drives the loop, and each
        /// pressure, time limit and hold time feeds its matching step.
        /// </summary>
        private int _purgeCycleCount;
        private int _purgeVentPressure;
        private int _purgePumpPressure;
        private int _purgeVentTimeLimit;
        private int _purgePumpTimeLimit;
        private int _purgeVentStableTime;
        private int _purgePumpStableTime;

        public CyclePurgeRoutine(Devices.JetPM chamber)
            : base(chamber)
        {
            Name = "Cycle purge";
            bUINotify = true;
        }

        public Result Start(params object[] objs)
        {
            // The checks come before Reset and before the settings are read, so a refused start
            // never touches the step state or the configuration.
            if (_chamber.IsGeneratorON)
            {
                base.Stop($"射频必须关闭");
                return Result.FAIL;
            }
            if (!_chamber.IsPumpRunning || !_chamber.IsFastPumpOpened)
            {
                Stop($"泵组状态不正确");
                return Result.FAIL;
            }

            Reset();

            // Each value is read as a double and truncated to int, so a configured 2.9 becomes 2.
            _purgeCycleCount = (int)SC.GetValue<double>(Module + ".Purge.PurgeCycleCount");
            _purgeVentPressure = (int)SC.GetValue<double>(Module + ".Purge.PurgeVentPressure");
            _purgePumpPressure = (int)SC.GetValue<double>(Module + ".Purge.PurgePumpPressure");
            _purgeVentTimeLimit = (int)SC.GetValue<double>(Module + ".Purge.PurgeVentTimeLimit");
            _purgePumpTimeLimit = (int)SC.GetValue<double>(Module + ".Purge.PurgePumpTimeLimit");
            _purgeVentStableTime = (int)SC.GetValue<double>(Module + ".Purge.PurgeVentStableTime");
            _purgePumpStableTime = (int)SC.GetValue<double>(Module + ".Purge.PurgePumpStableTime");
            
            // Closing every valve first gives the first pump step a known starting state.
            _chamber.CloseValves();
            return Result.RUN;
        }

        public Result Monitor()
        {
            try
            {
                // The steps from Loop to EndLoop repeat _purgeCycleCount times. The PumpDefault
                // step after EndLoop runs once, with the same pressure and limit but with false as
                // its last argument.
                StartLoop((int)RoutineStep.Loop, "腔体 Cycle Purge", _purgeCycleCount, Notify, Stop);
                CyclePump((int)RoutineStep.Pump, _purgePumpPressure, _purgePumpTimeLimit, true);
                TimeDelay((int)RoutineStep.PumpDelay, _purgePumpStableTime);
                CycleVent((int)RoutineStep.Vent, _purgeVentPressure, _purgeVentTimeLimit, true);
                TimeDelay((int)RoutineStep.VentDelay, _purgeVentStableTime);
                EndLoop((int)RoutineStep.EndLoop, Notify, Stop);
                CyclePump((int)RoutineStep.PumpDefault, _purgePumpPressure, _purgePumpTimeLimit, false);
                End((int)RoutineStep.End);
            }
            catch (RoutineBreakException)
            {
                // A step that is still in progress throws RoutineBreakException. Returning RUN
                // tells the caller to poll Monitor again.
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

        public override void Abort()
        {
            // Closing the valves is the whole abort; no pump or vent step is undone in any other
            // way.
            _chamber.CloseValves();
        }
    }
}
