/*
 * Declares message and device contracts. Every hardware message exposes its raw string, and an
 * EFEM message also carries the robot operation it belongs to. A load port exposes module, state,
 * cassette, map and wafer data, plus home, map and online commands.
 */
using Aitex.Core.Common;
using Virgo_DCommon;

namespace Virgo_DRT
{
    internal interface IHardwareMessage
    {
        /// <summary>
        /// 消息的字符串表达
        /// </summary>
        string RawString { get; set; }
    }
}

namespace Virgo_DRT.Device
{
    internal interface IEfemMessage : IHardwareMessage
    {
        /// <summary>
        /// 消息对应主臂操作
        /// </summary>
        EfemOperation Operation { get; set; }
    }

    internal interface ILoadport
    {
        MECF.Framework.Common.Equipment.ModuleName Module { get; set; }

        Aitex.Sorter.Common.DeviceState Status { get; set; }

        bool HasCassette { get; set; }

        bool IsMapped { get; set; }

        WaferStatus[] WaferInfo { get; set; }

        void Home();

        void Map();

        void SetOnline(bool on);
    }
}
