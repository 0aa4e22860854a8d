using Aitex.Sorter.Common;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;

namespace Virgo_DRT.Modules
{
    /// <summary>
    /// A wafer move and the robot hand that carries it
    /// </summary>
    class MoveItemEx : MoveItem
    {
        public MoveItemEx(ModuleName sourceModule, int sourceSlot, ModuleName destinationModule, int destinationSlot, Hand robotHand)
            : base(sourceModule, sourceSlot, destinationModule, destinationSlot)
        {
            RobotHand = robotHand;
        }

        /// <summary>
        /// Set once when the item is built; every pick and place of the move uses it.
        /// </summary>
        public Hand RobotHand { get; }
    }
}
