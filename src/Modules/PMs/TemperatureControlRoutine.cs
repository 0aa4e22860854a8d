/*
 * Waits for the substrate temperature to reach a target within a tolerance and a timeout. Start
 * takes the target from its first argument and reads the timeout and tolerance from config.
 * Monitor runs a single CheckSubstrateTemp step and then ends, turning a pending step into RUN and
 * a failure into FAIL. Abort does nothing, since this routine sets no outputs itself.
 */
using Aitex.Core.RT.Log;
using Aitex.Core.RT.Routine;
using Aitex.Core.RT.SCCore;
using System;
using Aitex.Core.RT.Device.Unit;
using Virgo_DRT.Devices;

namespace Virgo_DRT.Modules.PMs
{
    /// <summary>
    /// class TemperatureControlRoutine
    /// </summary>
    internal class TemperatureControlRoutine : PMRoutineBase, IRoutine
    {
        #region 步骤取值
        private enum TCSequence
        {
            kCheckTemperature,
            kEnd
        }
        #endregion

        #region 构造函数
        /// <summary>
        /// init class TemperatureControlRoutine
        /// </summary>
        /// <param name="chamber"></param>
        public TemperatureControlRoutine(JetPM chamber) : base(chamber)
        {
            Name = "PreHeat";
            bUINotify = true;
        }
        #endregion

        #region 方法
        public void Terminate()
        {

        }
        public Result Start(params object[] objs)
        {
            try
            {
                Reset();
                // A missing, null or non-numeric first argument throws here, and the catch turns
                // that into FAIL.
                _TargetTemp = Convert.ToDouble(objs[0]);
                _checkSubstrateTempTimeout = SC.GetValue<int>($"{Module}.CheckSubstrateTempTimeout");
                // The tolerance comes from a system-wide key, not from a module key.
                _tolerance = SC.GetValue<double>($"System.MaxTemperatureToleranceToTarget");
                Notify($"开始, 目标 {_TargetTemp} ℃");
                return Result.RUN;
            }
            catch
            {
                return Result.FAIL;
            }
        }
        public Result Monitor()
        {
            try
            {
                CheckSubstrateTemp((int)TCSequence.kCheckTemperature, _TargetTemp, _checkSubstrateTempTimeout, _tolerance);
                End((int)TCSequence.kEnd);
            }
            catch (RoutineBreakException)
            {
                return Result.RUN;
            }
            catch (RoutineFaildException)
            {
                Notify("出错 ");
                return Result.FAIL;
            }
            catch (Exception ex)
            {
                Stop(ex.Message);
                return Result.FAIL;
            }
            Notify("结束");
            return Result.DONE;
        }
        public override void Abort()
        {

        }
        #endregion
        private double _tolerance;
        /// <summary>
        /// The starting value of 60 is replaced by the config value on each Start.
        /// </summary>
        private int _checkSubstrateTempTimeout = 60;
        private double _TargetTemp = 0;
    }


}
