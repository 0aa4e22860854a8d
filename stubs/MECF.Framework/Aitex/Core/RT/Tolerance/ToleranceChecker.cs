// Stands in for the vendor framework's ToleranceChecker (Aitex.Core.RT.Tolerance): flags a value out of its range for longer than a time.
using Aitex.Core.Util;

namespace Aitex.Core.RT.Tolerance
{
    public class ToleranceChecker
    {
        private readonly DeviceTimer _timer = new DeviceTimer();
        private double _time;
        private bool _outOfRange;

        public ToleranceChecker()
        {
        }

        public ToleranceChecker(double seconds)
        {
            _time = seconds;
        }

        /// <summary>True while the value has been out of range for the time.</summary>
        public bool Result { get; private set; }

        /// <summary>True on the Monitor call that turned Result true.</summary>
        public bool Trig { get; private set; }

        public bool RST
        {
            set
            {
                if (value)
                    Reset(_time);
            }
        }

        public void Reset(double seconds)
        {
            _time = seconds;
            _outOfRange = false;
            _timer.Stop();
            Result = false;
            Trig = false;
        }

        public void Monitor(double value, double min, double max, double seconds)
        {
            _time = seconds;
            Trig = false;
            if (value >= min && value <= max)
            {
                Reset(seconds);
                return;
            }
            if (!_outOfRange)
            {
                _outOfRange = true;
                _timer.Start(seconds * 1000);
            }
            if (!Result && _timer.IsTimeout())
            {
                Result = true;
                Trig = true;
            }
        }
    }
}
