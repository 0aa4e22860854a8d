/*
 * Prepares a chamber before a recipe runs. It loads and validates a recipe, then reads pressure,
 * time, temperature and pin limits from the recipe head, falling back to system config where a
 * value is missing or out of range. LoadRecipe has to run before Start so that the head-based
 * properties see the new recipe. Start checks preconditions, resets the routine and opens a
 * process-data record. Monitor is then polled until it returns DONE or FAIL, stepping through
 * closing the slit door, checking the substrate temperature, and pumping down while lowering the
 * lift pin.
 */
using System;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.Fsm;
using Aitex.Core.RT.OperationCenter;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.Routine;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using System.Collections.Generic;
using Aitex.Core.RT.RecipeCenter;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.DBCore;
using System.Threading;

namespace Virgo_DRT.Modules.PMs
{
    internal class PreProcessRoutine : PMRoutineBase
    {
        /// <summary>
        /// Monitor passes SetSlitDoor, SetHeaterTemp, PinDownAndPump and End as step ids to the
        /// base step helpers.
        /// </summary>
        public enum Routine
        {
            SetSlitDoor = 0,
            PinDownAndPump,
            DelayForTest,
            CheckDoor,
            CheckDryPump,
            PumpDown,
            SetRfMatchMode,
            SetElectrodeTemp,
            SetHeaterTemp,
            SetLiftPin,
            End
        }

        /// <summary>
        /// Injected through the constructor, then started and polled from inside
        /// ParallellyPumpAndPinDown.
        /// </summary>
        private readonly PumpDownRoutine _pumpRoutine;
        private readonly TemperatureControlRoutine _TempRoutine;

        public string CurrentRecipeBaseName { get; private set; }
        public string CurrentRecipeRunningName { get; private set; }
        public string CurrentRecipeContent { get; private set; }
        public string CurrentLotName { get; set; }
        public List<RecipeStep> CurrentRecipeStepList { get; set; }
        public RecipeHead CurrentRecipeHead { get; set; }

        /// <summary>
        /// Read in Start from System.MaxTemperatureToleranceToTarget and passed to the substrate
        /// temperature check.
        /// </summary>
        private double _tolerance;
        /// <summary>
        /// Given in seconds; CloseSlitDoor multiplies it by 1000.
        /// </summary>
        private int _timeout;

#region properties from recipe head


        private double BasePressure
        {
            get
            {
                if (CurrentRecipeHead != null)
                {
                    if (!string.IsNullOrEmpty(CurrentRecipeHead.BasePressure))
                    {
                        var value = Convert.ToDouble(CurrentRecipeHead.BasePressure);
                        if (value > 0 && value < 750000)
                            return value;
                    }
                }
                return SC.GetValue<int>(Module + ".Pump.PumpBasePressure");
            }
        }

        /// <summary>
        /// The recipe value must lie in (0, 600), otherwise Module.Pump.PumpTimeLimit is used;
        /// Start additionally rejects 0.01 or less.
        /// </summary>
        private double PumpDownLimit
        {
            get
            {
                if (CurrentRecipeHead != null)
                {
                    if (!string.IsNullOrEmpty(CurrentRecipeHead.PumpDownLimit))
                    {
                        var value = Convert.ToDouble(CurrentRecipeHead.PumpDownLimit);
                        if (value > 0 && value < 600)
                            return value;
                    }
                }
                return SC.GetValue<double>(Module + ".Pump.PumpTimeLimit");
            }
        }

        /// <summary>
        /// Returns 0 when the head has no usable value in (0, 600); that 0 is passed as the target
        /// to CheckSubstrateTemp.
        /// </summary>
        public double SubstrateTemp
        {
            get
            {
                if (CurrentRecipeHead != null)
                {
                    if (!string.IsNullOrEmpty(CurrentRecipeHead.SubstrateTemp))
                    {
                        var value = Convert.ToDouble(CurrentRecipeHead.SubstrateTemp);
                        if (value > 0 && value < 600)
                            return value;
                    }
                }
                return 0;
            }
        }

        /// <summary>
        /// This default is overwritten in Start from Module.CheckSubstrateTempTimeout.
        /// </summary>
        private int _checkSubstrateTempTimeout = 60;

        /// <summary>
        /// Parsed with Convert.ToInt32, so a decimal string such as "500.5" throws instead of
        /// falling back. Missing or non-positive values give 1000.
        /// </summary>
        private int PinDownPressure
        {
            get
            {
                if (CurrentRecipeHead != null)
                {
                    if (!string.IsNullOrEmpty(CurrentRecipeHead.PinDownPressure))
                    {
                        var value = Convert.ToInt32(CurrentRecipeHead.PinDownPressure);
                        if (value > 0)
                           return value;
                    }
                }
                return 1000;
            }
        }
        /// <summary>
        /// Ensures the pin-down command is sent at most once per run even though the wait condition
        /// is polled repeatedly; Start clears it.
        /// </summary>
        private bool _bPinDownExecuted = false;
        /// <summary>
        /// In milliseconds; the timeout messages divide by 1000 to report 60 seconds.
        /// </summary>
        private  readonly int _PumpingAndPinDownTimeout = 60000;

        /// <summary>
        /// True only for the exact string "Up"; any other value means the pin is lowered during
        /// pumping.
        /// </summary>
        public bool PumpingPinIsUp 
        {
            get
            {
                if (CurrentRecipeHead != null)
                {
                    if (!string.IsNullOrEmpty(CurrentRecipeHead.PumpingPinState))
                        return CurrentRecipeHead.PumpingPinState == "Up" ? true : false;
                }
                return false;
            }
        }
    #endregion

        public PreProcessRoutine(Virgo_DRT.Devices.JetPM chamber, PumpDownRoutine pdr)
            : base(chamber)
        {
            Name = "Pre Process";
            _pumpRoutine = pdr;
        }

        public void Terminate()
        {
        }

        /// <summary>
        /// Expects the recipe name in param[0]. The head and step list are assigned only after
        /// loading, validation and parsing all succeed, so a failure leaves the previous recipe's
        /// head in effect for the properties above.
        /// </summary>
        public Result LoadRecipe(params object[] param)
        {
            CurrentRecipeBaseName = (string)param[0];

            CurrentRecipeContent =
                RecipeFileManager.Instance.LoadRecipe("", CurrentRecipeBaseName, true);

            if (string.IsNullOrEmpty(CurrentRecipeContent))
            {
                EV.PostInfoLog(ModuleName.RT.ToString(), "error during read recipe file " + CurrentRecipeBaseName);
                return Result.FAIL;
            }

            List<string> errorRecipeInfo;
            if (!RecipeFileManager.Instance.CheckRecipe(ModuleName.RT.ToString(), CurrentRecipeContent, out errorRecipeInfo))
            {
                EV.PostAlarmLog(Module, "recipe file content not valid " + CurrentRecipeBaseName);
                string result = "";
                // Error entries are joined with no separator into the dialog text.
                foreach (var v in errorRecipeInfo)
                    result += v;
                EV.PostPopDialogMessage(EventLevel.Alarm, "recipe file not valid", result);
                return Result.FAIL;
            }

           
            {
                CurrentRecipeRunningName = (CurrentRecipeBaseName ?? "");
            }

            RecipeHead recipeHead;
            List<RecipeStep> recipeStepList;
            if (!Recipe.Parse(CurrentRecipeContent, out recipeHead, out recipeStepList))
                return Result.FAIL;



            CurrentRecipeStepList = recipeStepList;
            CurrentRecipeHead = recipeHead;

            return Result.DONE;
        }

        /// <summary>
        /// Returns FAIL unless both the slit-door and dry-pump checks report RUN, or when the base
        /// pressure or pump-down limit is outside its accepted range.
        /// </summary>
        public Result Start(params object[] param)
        {
            if (CheckSlitDoor() != Result.RUN || CheckDryPump() != Result.RUN)
                return Result.FAIL;
            _chamber.SetGeneratorCommunicationMode(1);
            _tolerance = SC.GetValue<double>("System.MaxTemperatureToleranceToTarget");

            try
            {
                _timeout = SC.GetValue<int>(Module + ".PrepareTransferTimeout");

                // Each access re-evaluates the getter, reading the recipe head or config again.
                if (BasePressure <= 0 || BasePressure >= 760000)
                {
                    return Result.FAIL;
                }

                if (PumpDownLimit <= 0.01 || PumpDownLimit >= 600)
                {
                    return Result.FAIL;
                }
                _checkSubstrateTempTimeout = SC.GetValue<int>(Module + ".CheckSubstrateTempTimeout");

                Reset();
                // A fresh GUID per run keys the recorded process data. The running name must
                // contain a backslash, otherwise index 1 throws; that exception is logged and
                // rethrown.
                RecipeRunGuid = Guid.NewGuid();
                ProcessDataRecorder.Start(RecipeRunGuid.ToString(), CurrentRecipeRunningName.Split('\\')[1], null, CurrentRecipeRunningName.Split('\\')[0]);
            }
            catch (Exception ex)
            {
                LOG.Write(ex, "Preprocess Start has exception");
                throw ex;
            }
            Notify("开始");
            // Cleared so the new run sends the pin-down command again.
            _bPinDownExecuted = false;
            return Result.RUN;
        }

        public Result Monitor()
        {           
            // The steps are written in order. A step still in progress throws
            // RoutineBreakException, which this method turns into RUN so that the next poll
            // re-enters the sequence.
            try
            {
                CloseSlitDoor((int)Routine.SetSlitDoor, _timeout);
                CheckSubstrateTemp((int)Routine.SetHeaterTemp, SubstrateTemp, _checkSubstrateTempTimeout, _tolerance);
                ParallellyPumpAndPinDown((int)Routine.PinDownAndPump);
                End((int)Routine.End);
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
                // Any other exception stops the routine with its message and reports FAIL.
                Stop(ex.Message);
                return Result.FAIL;
            }

            Notify("结束");

            return Result.DONE;
        }

        public void Exit()
        {
        }
        protected void CloseSlitDoor(int id, int timeout)
        {
            // The action sends a close command only if the door is not already closed; the
            // condition polls the door state until the timeout, converted from seconds to
            // milliseconds.
            var res = ExecuteAndWait(id, () =>
                {
                    Notify("设置传送门 " + _chamber.Name + " 关");
                    if (!_chamber.CheckSlitDoorClose())
                    {
                        string info;
                        _chamber.SetSlitDoor(false, out info);
                    }
                    return true;
                },
                () => _chamber.CheckSlitDoorClose(), timeout * 1000);
            
            // As the branches here use it, Item1 true means the step has not completed on this
            // pass: FAIL or TIMEOUT abort the routine, and anything else waits for the next poll.
            if (res.Item1)
            {
                if (res.Item2 == Result.FAIL)
                    throw new RoutineFaildException();
                else if (res.Item2 == Result.TIMEOUT)
                {
                    Stop(string.Format("无法关传送门 in {0} seconds", timeout));
                    throw new RoutineFaildException();
                }
                throw new RoutineBreakException();
            }      
        }

        private void ParallellyPumpAndPinDown(int id)
        {
            // The pump routine is started once with the base pressure as its target, and its
            // Monitor is then polled from the wait condition.
            var res = ExecuteAndWait(id, () =>
            {
                _pumpRoutine.Start(BasePressure);
                return true;
            },
                                   delegate
                                   {
                                       if (!_bPinDownExecuted)
                                       {
                                           // The pin is lowered once pressure falls to the
                                           // pin-down pressure. For example, with a chamber at 800
                                           // and a PinDownPressure of 1000 it lowers now. If
                                           // PinDownPressure is not above BasePressure, it lowers
                                           // on the first poll.
                                           if (!PumpingPinIsUp && (_chamber.ChamberPressure <= PinDownPressure || PinDownPressure <= BasePressure))
                                           {
                                               _bPinDownExecuted = true;
                                               Notify("设置 lift pin " + _chamber.Name + " 降");
                                               string info;
                                               if (!_chamber.SetLiftPin(Virgo_DCommon.MovementPosition.Down, out info))
                                               {
                                                   Stop(info);
                                                   throw new RoutineFaildException();
                                               }
                                           }

                                       }
                                      
                                       bool pinDown = _chamber.CheckLiftDown();
                                       var result = _pumpRoutine.Monitor();
                                       // The step completes only when pumping reports DONE and the
                                       // pin is down, or the recipe wants the pin kept up during
                                       // pumping.
                                       return ( pinDown || PumpingPinIsUp ) && result == Result.DONE;
                                   }, _PumpingAndPinDownTimeout);
            if (res.Item1)
            {
                if (res.Item2 == Result.FAIL)
                    throw new RoutineFaildException();
                if (res.Item2 == Result.TIMEOUT)
                {
                    // The timeout message blames the pin if it is still not down, and otherwise
                    // blames pumping.
                    Stop(!_chamber.CheckLiftDown()
                             ? string.Format("Set Pin Down timeout in {0} seconds", _PumpingAndPinDownTimeout/1000)
                             : string.Format("Pumping timeout  in {0} seconds", _PumpingAndPinDownTimeout/1000));
                    throw new RoutineFaildException();
                }
                throw new RoutineBreakException();
            }
        }
        
    }
}
