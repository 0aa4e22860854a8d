/*
 * Each class wraps one EFEM robot command. Its constructor fixes the operation type and arguments,
 * Execute builds an EfemMessage and sends it through the device's MsgHandler, and OnPostWork takes
 * the reply data and finishes the command. Pick, place and extend also update WaferManager in
 * OnPostWork, so the wafer records follow the robot. The base EfemAction sends a MOV message whose
 * only parameter is the module string, marks the device Running and logs the start. Its OnPostWork
 * sets the device Idle and logs the end. Subclasses reuse or replace these two steps.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Virgo_DRT.Device;
using Virgo_DRT.Device.YASKAWA;
using Aitex.Sorter.Common;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using Aitex.Core.RT.Event;
using Aitex.Core.Common;
using Aitex.Core.Util;

using Virgo_DCommon;

namespace Virgo_DRT.Device.YASKAWA
{
    /// <summary>
    /// Action Base
    /// </summary>
    internal class EfemAction : EfemActionBase
    {
        /// <summary>
        /// The mod argument is not passed on or stored here, so subclasses that need a module
        /// assign Module themselves.
        /// </summary>
        public EfemAction(EfemBase device, ModuleName mod) : base(device)
        {

        }

        public override void Execute()
        {
            // Module selects the entry in Constant.ModuleString, so the subclass constructor must
            // set Module before Execute and Module must have an entry there.
            _efem.MsgHandler.Send(new EfemMessage
            {
                Operation = Type,
                Head = EfemMessage.MsgHead.MOV,
                Parameters =new List<string>{ Constant.ModuleString[Module] }
            });

            // The message goes out before base.Execute runs, and the device is marked Running only
            // after both steps.
            base.Execute();

            _efem.Status = DeviceState.Running;
            EV.PostInfoLog(Module.ToString(), $"Cmd {ID} {Type} Start");
        }

        /// <summary>
        /// data defaults to null so the step can run without a reply; the end log pairs with the
        /// start log written in Execute.
        /// </summary>
        public override void OnPostWork(string data = null)
        {
            _efem.Status = DeviceState.Idle;
            EV.PostInfoLog(Module.ToString(), $"Cmd {ID} {Type} End");
        }
    }

    /// <summary>
    /// 主臂所有模块回 Home
    /// </summary>
    internal class HomeAllAction : EfemAction
    {
        /// <summary>
        /// Sends the same Reset operation as HomeModuleAction; only the module the caller passes,
        /// which becomes the MOV parameter, differs.
        /// </summary>
        public HomeAllAction(EfemBase efem, ModuleName mod) : base(efem, mod)
        {
            Type = EfemOperation.Reset;
            Module = mod;

        }
    }

    /// <summary>
    /// 主臂指定模块回 Home
    /// </summary>
    internal class HomeModuleAction : EfemAction
    {
        public HomeModuleAction(EfemBase efem, ModuleName mod) : base(efem, mod)
        {
            Type = EfemOperation.Reset;
            Module = mod;
        }
    }

    internal class OrgshAction : EfemAction
    {
        public OrgshAction(EfemBase efem, ModuleName mod) : base(efem, mod)
        {
            Type = EfemOperation.Orgsh;
            Module = mod;
        }
    }

    /// <summary>
    /// 主臂模块映射
    /// </summary>
    internal class MapAction : EfemAction
    {
        public MapAction(EfemBase efem, ModuleName mod) : base(efem, mod)
        {
            Type = EfemOperation.Sense;
            Module = mod;
        }

        /// <summary>
        /// Marks the mapped module's own device entry Idle first, then the base sets the EFEM Idle
        /// and logs the end.
        /// </summary>
        public override void OnPostWork(string data)
        {
            _efem[Module].Status = DeviceState.Idle;
            base.OnPostWork(data);
        }
    }

    internal class PickAction : EfemAction
    {
        private MoveParam MoveParam {get;}

        /// <summary>
        /// The base receives ModuleName.System, but Execute is overridden, so the module string
        /// lookup of the base is never used here.
        /// </summary>
        public PickAction(EfemBase efem, MoveParam mp) : base(efem, ModuleName.System)
        {
            Type = EfemOperation.Pick;
            MoveParam = mp;
        }

        /// <summary>
        /// Parameters are the source position in hardware form, the arm string and the wafer size
        /// name; there is no base.Execute call and no start log.
        /// </summary>
        public override void Execute()
        {
            _efem.MsgHandler.Send(new EfemMessage
            {
                Operation = Type,
                Head = EfemMessage.MsgHead.MOV,
                Parameters = new List<string>() {MoveParam.SrcPos.ToHWString(), Constant.ArmString[MoveParam.Arm], MoveParam.WaferSize.ToString() }
            });

            Status = ActionStatus.SendCmd;
            _efem.Status = DeviceState.Running;
        }

        public override void OnPostWork(string data)
        {
            // Moves the wafer record from MoveParam's source module and slot to its destination
            // module and slot, the same move PlaceAction records, so the caller's MoveParam
            // decides what each transfer step means.
            WaferManager.Instance.WaferMoved(MoveParam.SrcModule, MoveParam.SrcSlot, MoveParam.DestModule, MoveParam.DestSlot);
            // The base OnPostWork is not called, so no end log is posted.
            _efem.Status = DeviceState.Idle;
        }
    }

    internal class PlaceAction : EfemAction
    {
        private MoveParam MoveParam { get; }

        public PlaceAction(EfemBase device, MoveParam mp) : base(device, ModuleName.System)
        {
            Type = EfemOperation.Place;
            MoveParam = mp;
        }


        /// <summary>
        /// Same as pick except that the first parameter is the destination position, not the
        /// source.
        /// </summary>
        public override void Execute()
        {
            _efem.MsgHandler.Send(new EfemMessage
            {
                Operation = Type,
                Head = EfemMessage.MsgHead.MOV,
                Parameters = new List<string>() { MoveParam.DestPos.ToHWString(), Constant.ArmString[MoveParam.Arm], MoveParam.WaferSize.ToString() }
            });

            Status = ActionStatus.SendCmd;
            _efem.Status = DeviceState.Running;
        }

        public override void OnPostWork(string data)
        {
            WaferManager.Instance.WaferMoved(MoveParam.SrcModule, MoveParam.SrcSlot, MoveParam.DestModule, MoveParam.DestSlot);
            _efem.Status = DeviceState.Idle;
        }
    }

    internal class ExtendAction : EfemAction
    {
        private ExtendParam ExtParam { get; }

        public ExtendPos TargetPosition
        {
            get => ExtParam.Pos;
        }

        public ExtendAction(EfemBase efem, ExtendParam ep) : base(efem, ModuleName.System)
        {
            Type = EfemOperation.Extend;
            ExtParam = ep;
            // Any arm given in the parameter is overwritten, so every extend is sent and tracked
            // with the lower arm.
            ExtParam.Arm = Hand.Lower; // 此处默认指定下手
        }

        public override void Execute()
        {
            // Parameters are the module in hardware form, the target position name and the arm
            // string.
            _efem.MsgHandler.Send(new EfemMessage
            {
                Operation = Type,
                Head = EfemMessage.MsgHead.MOV,
                Parameters = new List<string>() { ExtParam.Module.ToHWString(), ExtParam.Pos.ToString(), Constant.ArmString[ExtParam.Arm] }
            });

            Status = ActionStatus.SendCmd;
            _efem.Status = DeviceState.Running;
        }

        public override void OnPostWork(string data)
        {
            // The device becomes Idle before any wafer record changes.
            _efem.Status = DeviceState.Idle;
            // Only PB and G4 move a wafer record. With Module X, PB moves the wafer from EfemRobot
            // slot (int)Arm to X slot 0, and G4 moves it from X slot 0 to that robot slot. G1, GB,
            // P1 and P4 only write a debug line.
            switch (TargetPosition)
            {
                case ExtendPos.PB:
                    WaferManager.Instance.WaferMoved(ModuleName.EfemRobot, (int)ExtParam.Arm, ExtParam.Module, 0);
                    break;
                case ExtendPos.G4:
                    WaferManager.Instance.WaferMoved(ExtParam.Module, 0, ModuleName.EfemRobot, (int)ExtParam.Arm);
                    break;
                default:
                    Debug.WriteLine($"MNPT:{TargetPosition} 不需要更新 {nameof(WaferManager)} 信息");
                    break;
            }
        }
    }

    internal class LiftAction : EfemAction
    {
        public LiftAction(EfemBase device, ModuleName mod) : base(device, mod)
        {
            Type = EfemOperation.Turn;
            Module = mod;
        }

        public override void OnPostWork(string data)
        {
            base.OnPostWork(data);
        }
    }

    internal class AlignAction : EfemAction
    {
        private WaferSize _ws { get; }
        public AlignAction(EfemBase device, ModuleName mod, WaferSize size) : base(device, mod)
        {
            Type = EfemOperation.Aligning;
            Module = mod;
            _ws = size;
        }

        /// <summary>
        /// Sends the module in hardware form and the wafer size, and marks the action SendCmd
        /// without changing the device status. Its OnPostWork is empty, so completion neither sets
        /// Idle nor logs.
        /// </summary>
        public override void Execute()
        {
            _efem.MsgHandler.Send(new EfemMessage
            {
                Operation = Type,
                Head = EfemMessage.MsgHead.MOV,
                Parameters = new List<string>() { Module.ToHWString(), _ws.ToString() }
            });

            Status = ActionStatus.SendCmd;
        }

        public override void OnPostWork(string data)
        {
        }
    }

    internal class LedAction : EfemAction
    {
        private LightType Light { get; }
        private LightStatus LtStatus { get; }

        public LedAction(EfemBase device, LightType lt, LightStatus st) : base(device, ModuleName.System)
        {
            Type = EfemOperation.Light;
            Light = lt;
            LtStatus = st;
        }

        /// <summary>
        /// Uses the SET head instead of MOV: the fixed first parameter "STOWER" is followed by the
        /// enum names, for example RED and BLINK for LightType.RED with LightStatus.BLINK.
        /// </summary>
        public override void Execute()
        {
            _efem.MsgHandler.Send(new EfemMessage
            {
                Operation = Type,
                Head = EfemMessage.MsgHead.SET,
                Parameters = new List<string>() { "STOWER", Light.ToString(), LtStatus.ToString() }
            });

            _efem.Status = DeviceState.Running;
            EV.PostInfoLog(Module.ToString(), $"Cmd {ID} {Type} Start");
        }

        public override void OnPostWork(string data)
        {
            base.OnPostWork(data);
        }
    }

    /// <summary>
    /// 主臂出错自动终止
    /// </summary>
    internal class AbortAction : EfemAction
    {
        public AbortAction(EfemBase efem) : base(efem, ModuleName.System)
        {
            Type = EfemOperation.Abort;
        }

        /// <summary>
        /// Sends a MOV message with no Parameters set; the device status is not changed and nothing
        /// is logged.
        /// </summary>
        public override void Execute()
        {
            _efem.MsgHandler.Send(new EfemMessage
            {
                Operation = Type,
                Head = EfemMessage.MsgHead.MOV,
            });
        }
    }

    /// <summary>
    /// 主臂清除报警状态
    /// </summary>
    internal class ClearErrorAction : EfemAction
    {
        public ClearErrorAction(EfemBase efem) : base(efem, ModuleName.System)
        {
            Type = EfemOperation.ClsErr;
        }

        /// <summary>
        /// Sends SET with the single parameter "CLEAR" and logs it; the device status is left as it
        /// was.
        /// </summary>
        public override void Execute()
        {
            _efem.MsgHandler.Send(new EfemMessage
            {
                Operation = Type,
                Head = EfemMessage.MsgHead.SET,
                Parameters = new List<string>() { "CLEAR" }
            });

            EV.PostInfoLog(Module.ToString(), "清除 EFEM 所有错误");
        }
    }
}
