/*
 * Finishes a transfer for a chamber. Monitor runs a single SetSlitDoor step with false, then End,
 * bounded by a timeout that Start reads from configuration. A failed step only posts a notice
 * before returning FAIL. Any other exception stops the routine with its message. Abort does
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
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.Equipment;
using Aitex.Core.RT.Device.Unit;
using Aitex.Core.RT.IOCore;
using Aitex.Core.Common.DeviceData;

namespace Virgo_DRT.Modules.PMs
{
    class PMPostTransferRoutine : PMRoutineBase, IRoutine
    {
        enum RoutineStep
        {
            PumpDown,
            SetSlitDoor,
            SlitDoorDelay,
            kEnd
        }

        private int _timeout;

        public PMPostTransferRoutine(JetPM chamber)
            : base(chamber)
        {
            Name = "PostTransfer";
        }

        public Result Start(params object[] objs)
        {
            Reset();
            // The timeout comes from the same PrepareTransferTimeout setting, in the units
            // SetSlitDoor expects.
            _timeout = SC.GetValue<int>(Module + ".PrepareTransferTimeout");

            Notify("开始");

            return Result.RUN;
        }

        public Result Monitor()
        {
            try
            {
                // Until this step completes it throws RoutineBreakException, and Monitor returns
                // RUN.
                SetSlitDoor((int)RoutineStep.SetSlitDoor, false, this._timeout);
                End((int)RoutineStep.kEnd);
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

            Notify("结束");
            return Result.DONE;
        }

        public override void Abort()
        {
        }
    }
}
