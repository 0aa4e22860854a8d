using Aitex.Sorter.Common;
using MECF.Framework.Common.Equipment;

namespace Virgo_DRT
{
    /// <summary>
    /// Where the robot extends: the module, the position (G get side, P put side) and the arm
    /// </summary>
    class ExtendParam
    {
        /// <summary>
        /// Target module; Pos and Arm complete the extend target.
        /// </summary>
        public ModuleName Module { get; set; }

        public ExtendPos Pos { get; set; }

        public Hand Arm { get; set; }
    }
}
