/*
 * Exposes a throttle valve as properties mapped onto I/O points named in its XML node. The mode
 * and the two setpoints read and write analog outputs, so their getters return the last value
 * written to those points. Only PositionFeedback reads an analog input. The class adds no
 * monitoring; each access touches its point directly.
 */
using System.Xml;
using Aitex.Core.Common.DeviceData;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.IOCore;

namespace Virgo_DRT.Devices.IODevices
{
    /// <summary>
    /// 蝶阀: aoPressureMode (word, PressureCtrlMode), aoPositionSetPoint and aoPressureSetPoint (REAL),
    /// aiPositionFeedback (REAL, %)
    /// </summary>
    public class IoThrottleValve : BaseDevice, IDevice
    {
        private readonly AOAccessor _aoPressureMode;
        private readonly AOAccessor _aoPositionSetPoint;
        private readonly AOAccessor _aoPressureSetPoint;
        private readonly AIAccessor _aiPositionFeedback;

        public IoThrottleValve(string module, XmlElement node, string ioModule = "")
        {
            Module = module;
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");
            _aoPressureMode = ParseAoNode("aoPressureMode", node, ioModule);
            _aoPositionSetPoint = ParseAoNode("aoPositionSetPoint", node, ioModule);
            _aoPressureSetPoint = ParseAoNode("aoPressureSetPoint", node, ioModule);
            _aiPositionFeedback = ParseAiNode("aiPositionFeedback", node, ioModule);
        }

        public PressureCtrlMode PressureMode
        {
            // The mode is held on the output as the enum's integer value in a short word, and the
            // getter casts it back.
            get => (PressureCtrlMode)_aoPressureMode.Value;
            set => _aoPressureMode.Value = (short)value;
        }

        public float PositionSetpoint
        {
            // Both setpoints are 32-bit REAL values held in analog output points and go through
            // the base class float helpers.
            get => _GetRealFloat(_aoPositionSetPoint);
            set => _SetRealFloat(_aoPositionSetPoint, value);
        }

        public float PressureSetpoint
        {
            get => _GetRealFloat(_aoPressureSetPoint);
            set => _SetRealFloat(_aoPressureSetPoint, value);
        }

        public float PositionFeedback => _GetRealFloat(_aiPositionFeedback);
    }
}
