using System; 
using System.Collections.Generic;
using MECF.Framework.Common.Equipment;
using Virgo_DCommon;



namespace Virgo_DRT.Device
{
    /// <summary>
    /// Payload for an EFEM action report. ID is 16-bit, so it runs from 0 to 65535.
    /// </summary>
    class EfemActionArgs : EventArgs
    {
        public UInt16 ID { set; get; }
        public ModuleName Module { get; set; }
        public EfemOperation CommandType { set; get; }
        public ActionStatus Status { set; get; }
        public string Data { set; get; }
    }

    class EfemEventArgs : EventArgs
    {
        public string EvtStr { set; get; }
        public ModuleName Module { set; get; }
        public EfemOperation CommandType { set; get; }
        public IList<string> DataList { set; get; }
    }

    /// <summary>
    /// Factor is kept as a string because its radix depends on the error kind, as noted below.
    /// </summary>
    class EfemErrorArgs : EventArgs
    {
        // An integer factor code for a NAK/CAN message is a three-digit hexadecimal 
        // numeral for a communication error or a two-digit decimal numeral
        // for a normal operational error.
        public string Factor { set; get; }
        public string Description { set; get; }
        public ModuleName Module { set; get; }
        public string Message { set; get; }
    }
}
