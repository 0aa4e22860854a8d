/*
 * Vents the chamber to atmosphere as a polled step routine. Start runs the lid, slit door and CDA
 * checks. Only when all of them return RUN does it reset the steps, close all valves and read the
 * vent timing from module config. Monitor opens the process and fast vent valves, waits for
 * atmosphere, waits a delay and then closes all valves. On a step failure it closes the fast vent,
 * purge and process valves before returning FAIL.
 */
using Aitex.Core.RT.Log;
using Aitex.Core.RT.Routine;
using Aitex.Core.RT.SCCore;
using System;
using Virgo_DRT.Devices;

namespace Virgo_DRT.Modules.PMs
{
    /// <summary>
    ///  class VentRoutine
    /// </summary>
    internal class VentRoutine : PMRoutineBase, IRoutine
    {
        #region 步骤取值
        /// <summary>
        /// Only kOpenProcessValve, kOpenFastVentValve, kCheckATM, kVentDelay, kCloseValves and kEnd
        /// are used as step ids here.
        /// </summary>
        private enum VentSequence
        {
            kCloseValves,
            kOpenSoftVentValve,
            kOpenFastVentValve,
            kVentToPrecision,
            kVentDelay,
            kCloseVentValve,
            kEnd,
            kCheckLidSignal,
            kCheckSlitDoor,
            kCheckThrottleValveStatus,
            kCheckN2,
            kOpenProcessValve,
            kOpenN2Supply,
            kCheckChamberPressure,
            kCheckATM
        }
        #endregion

        private int _ventTime;
        private int _ventTimeDelay = 1;
        private int _checkATMTimeout = 90;

        #region 构造函数
        /// <summary>
        /// 构造函数
        /// </summary>
        public VentRoutine(JetPM chamber) : base(chamber)
        {
            Name = "vent";
            bUINotify = true;
        }
        #endregion

        #region 方法
        public Result Start(params object[] objs)
        {
            // The && stops at the first check that does not return RUN, so later checks are then
            // skipped.
            if (CheckLid() == Result.RUN &&
                CheckSlitDoor() == Result.RUN &&
                CheckCDA() == Result.RUN)
            {
                Reset();
                _chamber.CloseValves();
                // VentTime is read as a double and truncated, e.g. 12.8 becomes 12.
                _ventTime = (int)SC.GetValue<double>($"{Module}.VentTime");
                _checkATMTimeout = SC.GetValue<int>($"{Module}.CheckATMTimeout");
                _ventTimeDelay = SC.GetValue<int>($"{Module}.VentTimeDelay");
                Notify("开始");
                return Result.RUN;
            }
            // A failed pre-check returns FAIL without Reset and without touching any valve.
            return Result.FAIL;
        }
        public Result Monitor()
        {
            try
            {
                OpenValve((int)VentSequence.kOpenProcessValve, ValveType.PROCESS, true);
                OpenValve((int)VentSequence.kOpenFastVentValve, ValveType.FAST_VENT, true);

                CheckATM2((int)VentSequence.kCheckATM, true, _checkATMTimeout);

                TimeDelay((int)VentSequence.kVentDelay, _ventTimeDelay);

                CloseAllValve((int)VentSequence.kCloseValves, 0);
                End((int)VentSequence.kEnd);

            }
            catch (RoutineBreakException)
            {
                return Result.RUN;
            }
            catch (RoutineFaildException)
            {
                _chamber.OpenValve(ValveType.FAST_VENT, false);
                _chamber.OpenValve(ValveType.PURGE, false);
                _chamber.OpenValve(ValveType.PROCESS, false);
                Notify("出错");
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
        /// <summary>
        /// Abort closes all valves but runs no atmosphere check.
        /// </summary>
        public override void Abort()
        {
            _chamber.CloseValves();
        }
        #endregion
    }
}
