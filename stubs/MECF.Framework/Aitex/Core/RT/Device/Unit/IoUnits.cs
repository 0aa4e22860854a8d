// Stands in for the vendor framework's IO units (Aitex.Core.RT.Device.Unit): valve, sensor, cylinder, lid, signal tower and PLC clock, each on the IO points its device model node names.
using System;
using System.Xml;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.IOCore;
using Aitex.Core.Util;

namespace Aitex.Core.RT.Device.Unit
{
    /// <summary>
    /// Device units built from a device model node, each using the IO points its attributes name.
    /// The valve and cylinder write DOs through SetValue, which can refuse with a reason. The
    /// cylinder first drives doOFF, if present, to the opposite of doON. It reports GO or BACK only
    /// when exactly one feedback is on, Error when both are on, and Unknown when neither is. The
    /// signal tower's buzzer blinking runs in Monitor: while blinking, a call toggles the buzzer
    /// once 500 ms have passed, and turns it off when the set time is up. The PLC clock gives
    /// DateTime.MinValue when its six words form no valid date.
    /// </summary>
    public enum CylinderState
    {
        Unknown,
        GO,
        BACK,
        Error,
    }

    /// <summary>Base of the units: a BaseDevice from its node (id, display, schematicId).</summary>
    public abstract class IoUnit : BaseDevice, IDevice
    {
        protected IoUnit(string module, XmlElement node)
            : base(module, node.GetAttribute("id"), node.GetAttribute("display"), node.GetAttribute("schematicId"))
        {
        }
    }

    /// <summary>doOpen: the valve's DO; Status is what it was set to.</summary>
    public class IoValve : IoUnit
    {
        private readonly DOAccessor _doOpen;

        public IoValve(string module, XmlElement node, string ioModule = "") : base(module, node)
        {
            _doOpen = ParseDoNode("doOpen", node, ioModule);
        }

        public bool Status => _doOpen.Value;

        /// <summary>False, with the reason, when the interlock forbids it.</summary>
        public bool TurnValve(bool isOn, out string reason)
        {
            if (!_doOpen.SetValue(isOn, out reason))
            {
                EV.PostWarningLog(Module, $"{Display} {(isOn ? "open" : "close")}: {reason}");
                return false;
            }
            return true;
        }
    }

    /// <summary>diSensor: the sensor's DI.</summary>
    public class IoSensor : IoUnit
    {
        private readonly DIAccessor _diSensor;

        public IoSensor(string module, XmlElement node, string ioModule = "") : base(module, node)
        {
            _diSensor = ParseDiNode("diSensor", node, ioModule);
        }

        public bool Value => _diSensor.Value;
    }

    /// <summary>diON/diOFF: end position feedbacks; doON: drive to ON, doOFF (optional): drive to OFF.</summary>
    public class IoCylinder : IoUnit
    {
        private readonly DIAccessor _diON;
        private readonly DIAccessor _diOFF;
        private readonly DOAccessor _doON;
        private readonly DOAccessor _doOFF;

        public IoCylinder(string module, XmlElement node, string ioModule = "") : base(module, node)
        {
            _diON = ParseDiNode("diON", node, ioModule);
            _diOFF = ParseDiNode("diOFF", node, ioModule);
            _doON = ParseDoNode("doON", node, ioModule);
            _doOFF = ParseDoNode("doOFF", node, ioModule);
        }

        public bool ONFeedback => _diON.Value;

        public bool OFFFeedback => _diOFF.Value;

        public CylinderState State
        {
            get
            {
                if (ONFeedback && !OFFFeedback)
                    return CylinderState.GO;
                if (OFFFeedback && !ONFeedback)
                    return CylinderState.BACK;
                return ONFeedback ? CylinderState.Error : CylinderState.Unknown;
            }
        }

        public bool SetCylinder(bool isOn, out string reason)
        {
            if (_doOFF != null && !_doOFF.SetValue(!isOn, out reason))
                return false;
            if (!_doON.SetValue(isOn, out reason))
                return false;
            EV.PostInfoLog(Module, $"{Display} {(isOn ? "ON" : "OFF")}");
            return true;
        }
    }

    /// <summary>diON: lid open, diOFF: lid closed.</summary>
    public class IoLid : IoUnit
    {
        private readonly DIAccessor _diON;
        private readonly DIAccessor _diOFF;

        public IoLid(string module, XmlElement node, string ioModule = "") : base(module, node)
        {
            _diON = ParseDiNode("diON", node, ioModule);
            _diOFF = ParseDiNode("diOFF", node, ioModule);
        }

        public bool ONFeedback => _diON.Value;

        public bool OFFFeedback => _diOFF.Value;
    }

    /// <summary>doRed, doYellow, doGreen, doBuzzer: the lamps and the buzzer.</summary>
    public class IoSignalTower : IoUnit
    {
        private const int BlinkInterval = 500;
        private readonly DOAccessor _doRed;
        private readonly DOAccessor _doYellow;
        private readonly DOAccessor _doGreen;
        private readonly DOAccessor _doBuzzer;
        private readonly DeviceTimer _blinkTime = new DeviceTimer();
        private readonly DeviceTimer _blinkToggle = new DeviceTimer();
        private bool _blinking;

        public IoSignalTower(string module, XmlElement node, string ioModule = "") : base(module, node)
        {
            _doRed = ParseDoNode("doRed", node, ioModule);
            _doYellow = ParseDoNode("doYellow", node, ioModule);
            _doGreen = ParseDoNode("doGreen", node, ioModule);
            _doBuzzer = ParseDoNode("doBuzzer", node, ioModule);
        }

        /// <summary>Sounds the buzzer on and off for the given seconds.</summary>
        public void BuzzerBlinking(double seconds)
        {
            _blinking = true;
            _blinkTime.Start(seconds * 1000);
            _blinkToggle.Start(BlinkInterval);
            _doBuzzer.Value = true;
        }

        public void SwitchOnBuzzerAndRed()
        {
            _blinking = false;
            _doRed.Value = true;
            _doBuzzer.Value = true;
        }

        public override void Monitor()
        {
            if (!_blinking)
                return;
            if (_blinkTime.IsTimeout())
            {
                _blinking = false;
                _doBuzzer.Value = false;
            }
            else if (_blinkToggle.IsTimeout())
            {
                _doBuzzer.Value = !_doBuzzer.Value;
                _blinkToggle.Start(BlinkInterval);
            }
        }

        public override void Reset()
        {
            _blinking = false;
            _doBuzzer.Value = false;
            _doRed.Value = false;
        }
    }

    /// <summary>aiYear, aiMonth, aiDay, aiHour, aiMinute, aiSecond: the PLC's clock, one word each.</summary>
    public class IoPlcDateTime : IoUnit
    {
        private readonly AIAccessor[] _ai;

        public IoPlcDateTime(string module, XmlElement node, string ioModule = "") : base(module, node)
        {
            _ai = new[]
            {
                ParseAiNode("aiYear", node, ioModule), ParseAiNode("aiMonth", node, ioModule), ParseAiNode("aiDay", node, ioModule),
                ParseAiNode("aiHour", node, ioModule), ParseAiNode("aiMinute", node, ioModule), ParseAiNode("aiSecond", node, ioModule),
            };
        }

        /// <summary>DateTime.MinValue while the PLC reports no valid date.</summary>
        public DateTime CurrentDateTime
        {
            get
            {
                try
                {
                    return new DateTime(_ai[0].Value, _ai[1].Value, _ai[2].Value, _ai[3].Value, _ai[4].Value, _ai[5].Value);
                }
                catch (ArgumentException)
                {
                    return DateTime.MinValue;
                }
            }
        }
    }
}
