// Stands in for the vendor framework's SlotItem (MECF.Framework.Common.Schedulers): a slot of a module.
using MECF.Framework.Common.Equipment;

namespace MECF.Framework.Common.Schedulers
{
    public class SlotItem
    {
        public SlotItem(ModuleName module, int slot)
        {
            Module = module;
            Slot = slot;
        }

        public ModuleName Module { get; }

        public int Slot { get; }
    }
}
