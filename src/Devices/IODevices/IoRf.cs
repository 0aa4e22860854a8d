/*
 * Controls an RF generator through I/O points named in its XML node. One digital output switches
 * it and one analog output carries the power setpoint. Two analog inputs are read into forward and
 * reflected power on each Monitor call.
 */
using System.Xml;
using Aitex.Core.RT.IOCore;
using MECF.Framework.Common.Device.Bases;

namespace Virgo_DRT.Devices.IODevices
{
    /// <summary>
    /// 模拟量控制的射频电源: doPowerOn, aoPowerSetPoint (REAL, W), aiForwardPower / aiReflectPower (REAL, W)
    /// </summary>
    public class IoRf : RfPowerBase
    {
        private readonly DOAccessor _doPowerOn;
        private readonly AOAccessor _aoPowerSetPoint;
        private readonly AIAccessor _aiForwardPower;
        private readonly AIAccessor _aiReflectPower;

        public IoRf(string module, XmlElement node, string ioModule = "")
        {
            Module = module;
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");
            _doPowerOn = ParseDoNode("doPowerOn", node, ioModule);
            _aoPowerSetPoint = ParseAoNode("aoPowerSetPoint", node, ioModule);
            _aiForwardPower = ParseAiNode("aiForwardPower", node, ioModule);
            _aiReflectPower = ParseAiNode("aiReflectPower", node, ioModule);
        }

        public override bool IsPowerOn
        {
            // The on state is read back from the digital output itself, not from a measured
            // signal; assignments are ignored, so switching goes through SetPowerOnOff.
            get => _doPowerOn.Value;
            set { }
        }

        public override void Monitor()
        {
            ForwardPower = _GetRealFloat(_aiForwardPower);
            ReflectPower = _GetRealFloat(_aiReflectPower);
        }

        public override void SetPower(float power)
        {
            _SetRealFloat(_aoPowerSetPoint, power);
            // PowerSetPoint mirrors the value just written, so it reports the last request rather
            // than reading the output point back.
            PowerSetPoint = power;
        }

        public override bool SetPowerOnOff(bool on, out string reason)
        {
            return _doPowerOn.SetValue(on, out reason);
        }
    }
}
