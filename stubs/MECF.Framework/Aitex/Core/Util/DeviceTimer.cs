// Stands in for the vendor framework's DeviceTimer (Aitex.Core.Util): elapsed time and timeout in milliseconds.
using System.Diagnostics;

namespace Aitex.Core.Util
{
    public class DeviceTimer
    {
        private readonly Stopwatch _watch = new Stopwatch();
        private double _total;

        /// <summary>Starts timing from now; IsTimeout() turns true after timeoutMs.</summary>
        public void Start(double timeoutMs)
        {
            _total = timeoutMs;
            _watch.Restart();
        }

        /// <summary>Sets a new total time and keeps the start (ProcessRoutine extends a paused step with it).</summary>
        public void Restart(double timeoutMs)
        {
            _total = timeoutMs;
            if (!_watch.IsRunning)
                _watch.Start();
        }

        public void Stop()
        {
            _watch.Reset();
        }

        public bool IsTimeout()
        {
            return _watch.IsRunning && _watch.Elapsed.TotalMilliseconds >= _total;
        }

        public double GetElapseTime()
        {
            return _watch.Elapsed.TotalMilliseconds;
        }

        public double GetTotalTime()
        {
            return _total;
        }
    }
}
