/*
 * Drives a mass flow controller whose setpoint is an analog output and whose flow feedback is an
 * analog input, both named in the XML node. Ramp records a start value, a target and a duration,
 * and each Monitor call then writes the linear interpolation until that time is used up. Outside a
 * ramp, Monitor compares the feedback with the setpoint plus or minus toleranceRange over
 * toleranceTime and posts an alarm when the checker trips.
 */
using System.Xml;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.IOCore;
using Aitex.Core.RT.Tolerance;
using Aitex.Core.Util;

namespace Virgo_DRT.Devices.IODevices
{
    /// <summary>
    /// MFC: aoFlow 设定值, aiFlow 反馈 (REAL, sccm); toleranceRange (sccm) / toleranceTime (s): 流量超差报警, 不配置则不检查
    /// </summary>
    public class MfcBase1 : BaseDevice, IDevice
    {
        private readonly AOAccessor _aoFlow;
        private readonly AIAccessor _aiFlow;
        private readonly double _toleranceRange;
        private readonly double _toleranceTime;
        private readonly ToleranceChecker _tolerance = new ToleranceChecker();
        private readonly DeviceTimer _rampTimer = new DeviceTimer();
        private double _rampStart;
        private double _rampTarget;
        private int _rampTime;
        private bool _isRamping;

        public MfcBase1(string module, XmlElement node, string ioModule = "")
        {
            Module = module;
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");
            _aoFlow = ParseAoNode("aoFlow", node, ioModule);
            _aiFlow = ParseAiNode("aiFlow", node, ioModule);
            // A missing or unparsable attribute leaves the value at 0, and a zero range turns the
            // tolerance check off in Monitor.
            double.TryParse(node.GetAttribute("toleranceRange"), out _toleranceRange);
            double.TryParse(node.GetAttribute("toleranceTime"), out _toleranceTime);
        }

        public double SetPoint => _GetRealFloat(_aoFlow);

        public double FeedBack => _GetRealFloat(_aiFlow);

        public bool IsOutOfTolerance => _tolerance.Result;

        /// <summary>从当前设定值线性变化到 setpoint, 用时 timeMs</summary>
        public void Ramp(double setpoint, int timeMs)
        {
            // The ramp starts from the value now on the output, not from the measured flow.
            _rampStart = SetPoint;
            _rampTarget = setpoint;
            _rampTime = timeMs;
            _rampTimer.Start(timeMs);
            _isRamping = true;
            // The immediate Monitor call writes the first point. With timeMs of 0 or less the ramp
            // ends on this call and the target is written directly, so the interpolation never
            // divides by zero.
            Monitor();
        }

        public override void Monitor()
        {
            if (_isRamping)
            {
                double elapsed = _rampTimer.GetElapseTime();
                _isRamping = elapsed < _rampTime;
                // Example: start 100, target 200 and time 4000 ms give 100 + 100 × 1000 / 4000 =
                // 125 sccm after 1000 ms; once the elapsed time reaches 4000, exactly 200 is
                // written and the ramp ends.
                _SetRealFloat(_aoFlow, (float)(_isRamping ? _rampStart + (_rampTarget - _rampStart) * elapsed / _rampTime : _rampTarget));
                // The checker is held reset during a ramp, so the moving setpoint is not counted
                // as out of range.
                _tolerance.RST = true;
                return;
            }

            // No configured range, or a zero or negative setpoint, means no check, and any earlier
            // trip is cleared.
            if (_toleranceRange <= 0 || SetPoint <= 0)
            {
                _tolerance.RST = true;
                return;
            }

            // Example: setpoint 50 and range 2 give the band 48 to 52, and feedback outside it is
            // judged against toleranceTime.
            _tolerance.Monitor(FeedBack, SetPoint - _toleranceRange, SetPoint + _toleranceRange, _toleranceTime);
            if (_tolerance.Trig)
                EV.PostAlarmLog(Module, $"{Display} flow {FeedBack:0.0} out of range [{SetPoint - _toleranceRange:0.0},{SetPoint + _toleranceRange:0.0}] in {_toleranceTime:0} seconds");
        }

        public override void Reset()
        {
            // Only the tolerance checker is cleared; a ramp in progress continues.
            _tolerance.RST = true;
        }
    }
}
