/*
 * Runs the after-process sequence for a JetPM chamber. Start parses the recipe text and loads
 * purge settings. Monitor is then called again while it returns RUN and runs the steps named by
 * PostProcessSequence. It turns RF power off through a sub-routine, closes all valves, optionally
 * repeats pump-and-vent purge cycles, lowers the lift pins, runs the supplied vent routine, sets
 * the pins to the recipe's after-vent state and closes the vent valves. Exit sounds the buzzer and
 * ends the data record under RecipeRunGuid.
 */
using System;
using System.Collections.Generic;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.Routine;
using Aitex.Core.RT.SCCore;

using MECF.Framework.Common.DBCore;
using Aitex.Core.Equipment.SusceptorDefine;
using Virgo_DRT.Devices;

namespace Virgo_DRT.Modules.PMs
{
    internal class PostProcessRoutine : PMRoutineBase
    {

        /// <summary>
        /// Each member, cast to int, is the step id passed to a helper, so the values must stay
        /// distinct.
        /// </summary>
        private enum PostProcessSequence
        {
            DelayForTest,
            RFPowerOff,
            StopGasFlow,
            CloseAllValves,
            ClosePumpValve,
            DelayWaitValve,
            Loop,
            Pump,
            PumpDelay,
            Vent,
            VentDelay,
            EndLoop,
            ClosePurgeValve,
            SetLiftPin,
            VentEndToPrecision,
            SetLiftPinAfterVent,
            VentEndCloseVentValve,
            End,

        }

        public string RecipeName { get; private set; }
        public string RecipeContext { get; private set; }
        RecipeHead head;

        /// <summary>
        /// Loaded in Start. The pressures are the mTorr targets given to CyclePump and CycleVent,
        /// and the time limits are the seconds those helpers multiply by 1000.
        /// </summary>
        int _purgeCycleCount;
        int _purgeVentPressure;
        int _purgePumpPressure;
        int _purgeVentTimeLimit;
        int _purgePumpTimeLimit;
        int _purgeVentStableTime;
        int _purgePumpStableTime;
        int _ventTime;

        /// <summary>
        /// Check whether waiting for purge is active
        /// </summary>
        private bool PurgeActive
        {
            // Defaults to true when no head was parsed or its PurgeActive text is empty. Otherwise
            // Convert.ToBoolean parses it, accepting True or False in any case and throwing
            // FormatException on other text; Monitor's general catch turns that into FAIL.
            get
            {
                if (head != null)
                {
                    if (!string.IsNullOrEmpty(head.PurgeActive))
                    {
                        return Convert.ToBoolean(head.PurgeActive);
                    }
                }
                return true;
            }
        }
        public bool PinStateAfterVent
        {
            // Only the exact text "Up" gives true; any other text, an empty value or no head gives
            // false.
            get
            {
                if (head != null)
                {
                    if (!string.IsNullOrEmpty(head.PinStateAfterVent))
                    {
                        return head.PinStateAfterVent == "Up" ? true : false;
                    }
                }
                return false;
            }
        }
        private readonly RfPowerRoutine _rfPowerRoutine;
        private readonly VentRoutine _ventRoutine;
        public PostProcessRoutine(JetPM chamber, VentRoutine _vRoutine)
            : base(chamber)
        {

            Name = "PostProcess";

            // prepare sub routine
            _rfPowerRoutine = new RfPowerRoutine(_chamber, false);
            _ventRoutine = _vRoutine;
        }
        public void Terminate()
        {

        }
        /// <summary>
        /// objs[0] must be the recipe name and objs[1] the recipe text. A missing or non-string
        /// argument throws, is logged and returns FAIL.
        /// </summary>
        public Result Start(params object[] objs)
        {
            try
            {
                Reset();


                RecipeName = (string)objs[0];
                RecipeContext = (string)objs[1];

                List<RecipeStep> _steps;
                // A recipe that Recipe.Parse rejects returns FAIL before any setting is read.
                if (!Recipe.Parse(RecipeContext, out head, out _steps))
                {
                    return Result.FAIL;
                }


                // Each setting is read as a double and the int cast cuts off the fraction, so 2.9
                // cycles become 2.
                _purgeCycleCount = (int)SC.GetValue<double>($"{_chamber.Module}.Purge.PurgeCycleCount");
                _purgeVentPressure = (int)SC.GetValue<double>($"{_chamber.Module}.Purge.PurgeVentPressure");
                _purgePumpPressure = (int)SC.GetValue<double>($"{_chamber.Module}.Purge.PurgePumpPressure");
                _purgeVentTimeLimit = (int)SC.GetValue<double>($"{_chamber.Module}.Purge.PurgeVentTimeLimit");
                _purgePumpTimeLimit = (int)SC.GetValue<double>($"{_chamber.Module}.Purge.PurgePumpTimeLimit");
                _purgeVentStableTime = (int)SC.GetValue<double>($"{_chamber.Module}.Purge.PurgeVentStableTime");
                _purgePumpStableTime = (int)SC.GetValue<double>($"{_chamber.Module}.Purge.PurgePumpStableTime");
                _ventTime = (int)SC.GetValue<double>($"{_chamber.Module}.VentTime"); 
            }
            catch (Exception ex)
            {
                LOG.Write(ex, "Post process Start has exception", 2);
                return Result.FAIL;
            }

            Notify("开始");
            return Result.RUN;
        }



        public Result Monitor()
        {
            try
            {
                if (SC.GetValue<bool>("System.IsSimulatorMode"))
                {
                    TimeDelay((int)PostProcessSequence.DelayForTest, 10);
                }

                // Any helper below may throw RoutineBreakException, which returns RUN;
                // RoutineFaildException and any other exception return FAIL.
                ExecuteRoutine((int)PostProcessSequence.RFPowerOff, _rfPowerRoutine);
                CloseAllValve((int)PostProcessSequence.CloseAllValves, 1);

                // PurgeActive is evaluated on every call, from the head parsed in Start.
                if (PurgeActive)
                {
                    // The four steps between StartLoop and EndLoop make one purge cycle, repeated
                    // _purgeCycleCount times. Each cycle pumps below the pump pressure, waits for
                    // the pump stable time, vents above the vent pressure, then waits for the vent
                    // stable time.
                    StartLoop((int)PostProcessSequence.Loop, "", _purgeCycleCount, Notify, Stop);
                    CyclePump((int)PostProcessSequence.Pump, _purgePumpPressure, _purgePumpTimeLimit, true);
                    TimeDelay((int)PostProcessSequence.PumpDelay, _purgePumpStableTime);

                    CycleVent((int)PostProcessSequence.Vent, _purgeVentPressure, _purgeVentTimeLimit, true);
                    TimeDelay((int)PostProcessSequence.VentDelay, _purgeVentStableTime);

                    EndLoop((int)PostProcessSequence.EndLoop, Notify, Stop);
                }
                // The pins go down before venting; after the vent routine they are set from
                // PinStateAfterVent.
                SetLiftPinUpDown((int)PostProcessSequence.SetLiftPin, false, 5000);

                ExecuteRoutine((int)PostProcessSequence.VentEndToPrecision, _ventRoutine);

                SetLiftPinUpDown((int)PostProcessSequence.SetLiftPinAfterVent, PinStateAfterVent, 5000);
                // The vent valves are closed, then the step holds for valveOpenCloseTimeout
                // seconds.
                CloseValve((int)PostProcessSequence.VentEndCloseVentValve, valveOpenCloseTimeout);

                End((int)PostProcessSequence.End);
            }
            catch (RoutineBreakException)
            {
                return Result.RUN;
            }
            catch (RoutineFaildException)
            {
                Notify("出错");
                return Result.FAIL;
            }
            catch (Exception ex)
            {
                Stop(ex.Message);
                return Result.FAIL;
            }

            // Reached only when every step has finished without throwing.
            Notify("结束");
            return Result.DONE;
        }

        public void Exit()
        {
            // Runs whatever Monitor returned, and uses the static RecipeRunGuid shared by all
            // routine instances.
            _chamber.BuzzerBlinking(SC.GetValue<double>("System.BuzzerBlinkingTime"));
            ProcessDataRecorder.End(RecipeRunGuid.ToString(), SusceptorStatus.Post_AfterProcessComplete.ToString());
        }


    }
}
