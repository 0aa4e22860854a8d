// Stands in for the vendor framework's MoveParam (Aitex.Sorter.Common): one robot move of a wafer from a source slot to a destination slot.
using Aitex.Core.Common;
using MECF.Framework.Common.Equipment;

namespace Aitex.Sorter.Common
{
    public class MoveParam
    {
        public MoveParam(ModuleName srcModule, byte srcSlot, ModuleName destModule, byte destSlot, Hand arm, WaferSize waferSize)
        {
            SrcModule = srcModule;
            SrcSlot = srcSlot;
            DestModule = destModule;
            DestSlot = destSlot;
            Arm = arm;
            WaferSize = waferSize;
        }

        public ModuleName SrcModule { get; }

        public int SrcSlot { get; }

        public ModuleName DestModule { get; }

        public int DestSlot { get; }

        public Hand Arm { get; }

        public WaferSize WaferSize { get; }

        public Position SrcPos => new Position { Module = SrcModule, Slot = SrcSlot };

        public Position DestPos => new Position { Module = DestModule, Slot = DestSlot };
    }
}
