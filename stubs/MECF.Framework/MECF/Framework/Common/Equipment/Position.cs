// Stands in for the vendor framework's Position (MECF.Framework.Common.Equipment): a slot of a module.
namespace MECF.Framework.Common.Equipment
{
    public class Position
    {
        public ModuleName Module { get; set; }

        public int Slot { get; set; }
    }
}
