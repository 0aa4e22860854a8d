// Stands in for the vendor framework's MoveItem (MECF.Framework.Common.Schedulers): one wafer move from a source slot to a destination slot.
using MECF.Framework.Common.Equipment;

namespace MECF.Framework.Common.Schedulers
{
    public class MoveItem
    {
        public MoveItem(ModuleName sourceModule, int sourceSlot, ModuleName destinationModule, int destinationSlot)
        {
            SourceModule = sourceModule;
            SourceSlot = sourceSlot;
            DestinationModule = destinationModule;
            DestinationSlot = destinationSlot;
        }

        public ModuleName SourceModule { get; }

        public int SourceSlot { get; }

        public ModuleName DestinationModule { get; }

        public int DestinationSlot { get; }
    }
}
