/*
 * Homes the chamber device as a one-step routine. Start resets the steps and posts a start notice.
 * Each Monitor call drives the Home step and returns RUN while that step reports it is pending,
 * then posts an end notice and returns DONE. If the chamber is null or not installed, no step runs
 * and Monitor returns DONE at once. Failures post a stop message and return FAIL. Abort does
 * nothing.
 */
using System;
using Virgo_DRT.Devices;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.Routine;
using Aitex.Core.RT.SCCore;
using System.Threading;
using Aitex.Core.Util;
using Aitex.Core.RT.IOCore;
using Aitex.Core.Common.DeviceData;

namespace Virgo_DRT.Modules.PMs
{
    class PMHomeRoutine : PMRoutineBase, IRoutine
    {
        enum RoutineStep
        {
            Home
        }

        public PMHomeRoutine(JetPM chamber)
            : base(chamber)
        {
            Name = "Homing";
        }

        public Result Init()
        {
            return Result.RUN;
        }

        public Result Start(params object[] objs)
        {
            Reset();

            Notify("开始");

            return Result.RUN;
        }

        public Result Monitor()
        {
            try
            {
                // With no installed chamber the step is skipped, so homing is treated as finished.
                if (_chamber != null && _chamber.IsInstalled)
                {
                    Home((int)RoutineStep.Home, 10);
                }
            }
            catch (RoutineBreakException)
            {
                return Result.RUN;
            }
            catch (RoutineFaildException)
            {
                Stop("出错");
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

        #region submodule method
        /// <summary>
        /// Calls the chamber's Home once. The wait condition is always true, and timeout seconds
        /// become the millisecond limit, so 10 gives 10000 ms. FAIL and TIMEOUT each stop the
        /// routine with their own message before failing.
        /// </summary>
        public void Home(int id, int timeout)
        {
            var cond = ExecuteAndWait(
                id,
                () =>
                {
                    Notify("Run " + _chamber.Name + " home");
                    _chamber.Home();
                    return true;
                },
                () => true,
                timeout * 1000);

            if (cond.Item1)
            {
                if (cond.Item2 == Result.FAIL)
                {
                    Stop(_chamber.Name + " error");
                    throw new RoutineFaildException();
                }
                else if (cond.Item2 == Result.TIMEOUT)
                {
                    Stop($"超时, over {timeout} seconds");
                    throw new RoutineFaildException();
                }
                else
                {
                    throw new RoutineBreakException();
                }
            }
        }
        #endregion
    }
}
