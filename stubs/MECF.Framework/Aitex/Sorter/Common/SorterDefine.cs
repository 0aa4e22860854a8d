// Stands in for the vendor framework's robot hand, device, load port and door state enums (Aitex.Sorter.Common).
namespace Aitex.Sorter.Common
{
    /// <summary>A robot hand; its value is the robot's wafer slot. A/BLUE name the first hand and Lower the lower one.</summary>
    public enum Hand
    {
        Atm = 0,
        UpperVacuum = 1,
        LowerVacuum = 2,
        A = Atm,
        BLUE = Atm,
        Lower = LowerVacuum,
    }

    public enum DeviceState
    {
        Idle,
        Running,
        Busy,
        Error,
    }

    public enum LoadportCassetteState
    {
        NoCassette,
        Placed,
        UNCLAMPED,
    }

    /// <summary>A door or lid: Closed, or Unloaded (open).</summary>
    public enum LidState
    {
        Closed,
        Unloaded,
    }
}
