/*
 * Reads a pressure from an analog input that holds a 32-bit float across two consecutive channel
 * values and publishes it to the data center. The constructor takes the names, the unit and the AI
 * binding from an XML node. Initialize must run afterwards to register the subscriptions that read
 * Value on demand.
 */
using System;
using System.Xml;
using Aitex.Core.Common.DeviceData;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.IOCore;
using Aitex.Core.Util;

namespace Virgo_DRT.Devices.IODevices
{
    public class IoPressureMeter : BaseDevice, IDevice
    {
        private readonly AIAccessor _ai = null;

        private readonly double min = -3276.8;
        private readonly double max = 29490.3;

        public enum UnitType
        {
            Torr, Pascal, Mbar, Pascal972B, mTorr
        }


        public double Value
        {
            get
            {
                // The first two bytes come from the value at Index and the last two from the next
                // one, so Index + 1 must lie inside the buffer. The four bytes are read as one
                // float in the machine's byte order: on little-endian, values 0x0000 then 0x3F80
                // give bytes 00 00 80 3F, which is 1.0f.
                var low = BitConverter.GetBytes(_ai.Buffer[_ai.Index]);
                var high = BitConverter.GetBytes(_ai.Buffer[_ai.Index + 1]);
                return BitConverter.ToSingle(new[] { low[0], low[1], high[0], high[1] }, 0);
            }
        }

        public string Unit { get; set; }

        public IoPressureMeter(string module, XmlElement node, string ioModule = "")
        {
            Module = module;
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");
            Unit = node.GetAttribute("unit");
            _ai = ParseAiNode("aiValue", node, ioModule);
            min = short.MaxValue * min / 10;
            max = short.MaxValue * max / 10;
        }

        public bool Initialize()
        {
            // The plain Value key is saved to the database. The aggregate object is rebuilt on
            // each read, is not saved, and shows the value with no decimals.
            DATA.Subscribe($"{Module}.{Name}.Value", () => Value, SubscriptionAttribute.FLAG.SaveDB);
            DATA.Subscribe($"{Module}.{Name}", () =>
            {
                var data = new AITPressureMeterData
                {
                    DeviceName = Name,
                    DeviceSchematicId = DeviceID,
                    DisplayName = Display,
                    FeedBack = Value,
                    Unit = this.Unit,
                    FormatString = "F0"
                };
                return data;
            }, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            return true;
        }

        public void Terminate()
        {

        }

        public void Monitor()
        {

        }

        public void Reset()
        {

        }
    }
}
