/*
 * Defines chamber actions that hold a JetPM, plus a lift-pin action. Its Execute asks the matching
 * PM entity to move the pins, and its OnPostWork records the wafer moving between the EFEM robot
 * and the chamber.
 */
using Aitex.Core.RT.Event;
using Aitex.Core.RT.OperationCenter;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using Virgo_DCommon;
using Virgo_DRT.Devices;
using Aitex.Core.RT.SCCore;
using Aitex.Core.RT.Device;
using Aitex.Core.Common.DeviceData;
using System.Security.Principal;
using Aitex.Core.RT.DataCenter;
using Virgo_DRT.Devices.IODevices;
using Virgo_DRT.Module;
using Aitex.Core.Util;
using Recipe = Virgo_DRT.Modules.Recipe;
using Virgo_DRT.Modules;
using MECF.Framework.Common.Schedulers;
using Aitex.Core.RT.Log;
using Aitex.Core.Common;

namespace Virgo_DRT.Devices
{
    abstract class PmActionBase : ActionBase
    {
        /// <summary>
        /// Chamber the action works on, as passed to the constructor.
        /// </summary>
        protected internal JetPM _chamber;
        protected PmActionBase(ModuleName mod, JetPM pm) : base(mod)
        {
            _chamber = pm;
        }
    }


    class PinAction : PmActionBase
    {
        public MovementPosition Pos { get; }
        public bool IsWaferTransfered { get; }
        public PMEntity PmEntity { get; set; }
        public PinAction(ModuleName mod, JetPM pm, MovementPosition pos, bool isTransferWafer) : base(mod, pm)
        {
            Pos = pos;
            IsWaferTransfered = isTransferWafer;
        }

        /// <summary>
        /// Only PMA and PMB resolve an entity; for any other module PmEntity keeps its previous
        /// value, and nothing is posted while that value is null. The action's ID is sent with the
        /// message.
        /// </summary>
        public override void Execute()
        {
            if (Module == ModuleName.PMA)
                PmEntity = Singleton<RouteManager>.Instance.PMA;
            else if (Module == ModuleName.PMB)
                PmEntity = Singleton<RouteManager>.Instance.PMB;

            PmEntity?.PostMsg(PMEntity.MSG.MoveLiftPin, Pos, ID);
        }

        /// <summary>
        /// Acts only for wafer transfers: Up means the wafer went from robot slot 0 to chamber slot
        /// 0, and any other position means it went back to the robot.
        /// </summary>
        public override void OnPostWork(string data = null)
        {
            if (IsWaferTransfered)
            {
                if (Pos == MovementPosition.Up)
                {
                    Singleton<WaferManager>.Instance.WaferMoved(ModuleName.EfemRobot, 0, Module, 0);
                }
                else
                {
                    Singleton<WaferManager>.Instance.WaferMoved(Module, 0, ModuleName.EfemRobot, 0);
                }
            }
        }
    }
}
