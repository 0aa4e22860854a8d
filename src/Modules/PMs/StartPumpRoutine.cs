/*
 * Starts the chamber dry pump and waits on a foreline pressure check. Start fails if the pump is
 * already running. Otherwise it resets the step state, reads the threshold and timeout from module
 * config, starts the pump and closes the fast and soft pump valves. Monitor runs a single foreline
 * check step and then ends, returning RUN while the step is pending and FAIL on failure. Abort
 * closes the valves and stops the pump.
 */
using Aitex.Core.RT.Log;
using Aitex.Core.RT.Routine;
using Aitex.Core.RT.SCCore;
using System;
using Virgo_DRT.Devices;

namespace Virgo_DRT.Modules.PMs
{
    /// <summary>
    /// class StartPumpRoutine
    /// </summary>
    internal class StartPumpRoutine : PMRoutineBase, IRoutine
    {
        #region 步骤取值
        /// <summary>
        /// Only kCheckForelinePressure and kEnd are used as step ids here.
        /// </summary>
        private enum StartPumpSequence
        {
            kCheckForelinePressure,
            kCloseSoftPumpValve,
            kFastPumpValve,
            kCloseValves,
            kEnd
        }
        #endregion

        private double _chamberForelinePressureThreshold;
        private int _chamberForelinePressureTimeout;

        #region 构造函数
        /// <summary>
        /// 初始化routine
        /// </summary>
        /// <param name="chamber">对应腔体控制对象</param>
        public StartPumpRoutine(JetPM chamber) : base(chamber)
        {
            Name = "LaunchPump";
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
                if (_chamber.IsPumpRunning)
                {
                    Stop("泵已经运行");
                    return Result.FAIL;
                }


                Reset();
                _chamberForelinePressureThreshold = SC.GetValue<double>($"{Module}.DryPump.ChamberForelinePressureThreshold");
                _chamberForelinePressureTimeout = SC.GetValue<int>($"{Module}.DryPump.ChamberForelinePressureTimeout");

                // The pump is started with both the fast and soft pump valves closed.
                _chamber.StartPump(true);
                _chamber.OpenValve(ValveType.FAST_PUMP, false);
                _chamber.OpenValve(ValveType.SOFT_PUMP, false);

                Notify("开始");
                return Result.RUN;
            }
            catch
            {
                // Any exception in Start returns FAIL with no Stop message.
                return Result.FAIL;
            }
        }
        public Result Monitor()
        {
            try
            {
                // The threshold is cast to uint, which drops any fraction, e.g. 2.7 becomes 2.
                CheckForeline((int)StartPumpSequence.kCheckForelinePressure, (uint)_chamberForelinePressureThreshold, _chamberForelinePressureTimeout);
                End((int)StartPumpSequence.kEnd);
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
            _chamber.CloseValves();
            _chamber.StartPump(false);
        }
        #endregion
    }
}
