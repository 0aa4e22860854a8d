// Stands in for the vendor framework's WaferStatus (Aitex.Core.Common).
namespace Aitex.Core.Common
{
    public enum WaferStatus
    {
        /// <summary>No wafer: the load port map reports digit 0.</summary>
        Empty = 0,
        /// <summary>A wafer present: the load port map reports digit 1 (Loadport casts the digit), and jobs take Normal wafers.</summary>
        Normal = 1,
        Exist = Normal,
    }
}
