// Stands in for the vendor framework's wafer record (Aitex.Core.Common): WaferInfo, WaferSize and EnumWaferProcessStatus.
using System;
using MECF.Framework.Common.Jobs;

namespace Aitex.Core.Common
{
    /// <summary>
    /// Every spelling the files use, each its own value: THREE/FOUR/SIX (RouteManager), INCH3/INCH4/None
    /// (PM prepare transfer), _3Inch/_4Inch (PMEntity), WS0/WS150/WS200/WS300/Unknown (EFEM and load ports).
    /// WS0 is the size of a wafer nobody gave one.
    /// </summary>
    public enum WaferSize
    {
        WS0 = 0,
        WS150,
        WS200,
        WS300,
        Unknown,
        THREE,
        FOUR,
        SIX,
        INCH3,
        INCH4,
        None,
        _3Inch,
        _4Inch,
    }

    public enum EnumWaferProcessStatus
    {
        NONE = 0,
        InProcess,
        Processed,
        Done,
        Abort,
    }

    /// <summary>The wafer in one slot; an empty slot holds a WaferInfo with IsEmpty true.</summary>
    public class WaferInfo
    {
        public bool IsEmpty { get; set; } = true;

        public Guid InnerId { get; set; }

        public WaferStatus Status { get; set; }

        public WaferSize Size { get; set; }

        public EnumWaferProcessStatus ProcessState { get; set; }

        /// <summary>The module (as int) and slot the wafer was created in: where it returns to.</summary>
        public int OriginStation { get; set; }

        public int OriginSlot { get; set; }

        public int NextSequenceStep { get; set; }

        /// <summary>The process job the wafer runs in; null while it is in none.</summary>
        public ProcessJobInfo ProcessJob { get; set; }
    }
}
