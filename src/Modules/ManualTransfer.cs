using Aitex.Core.RT.Routine;
using Aitex.Sorter.Common;
using MECF.Framework.Common.Equipment;

namespace Virgo_DRT.Modules
{
    /// <summary>
    /// System.MoveWafer: moves one wafer from a slot to a slot with the EFEM robot's first hand
    /// </summary>
    class ManualTransfer
    {
        private EfemRobotMover _mover;

        /// <summary>
        /// objs: source module, source slot, destination module, destination slot (then four options nobody reads here)
        /// </summary>
        public Result Start(object[] objs)
        {
            // objs needs at least four items of these types, or the casts throw. The hand is
            // always A.
            _mover = new EfemRobotMover(new MoveItemEx((ModuleName)objs[0], (int)objs[1], (ModuleName)objs[2], (int)objs[3], Hand.A));
            return _mover.Start();
        }

        public Result Monitor(object[] objs)
        {
            // Start must run before Monitor; Clear drops the mover.
            return _mover.Monitor();
        }

        public void Clear()
        {
            _mover = null;
        }
    }
}
