// Stands in for the vendor framework's PeriodicJob (Aitex.Core.Util): runs a job on its own thread every interval until it returns false or is stopped.
using System;
using System.Threading;
using Aitex.Core.RT.Log;

namespace Aitex.Core.Util
{
    public class PeriodicJob
    {
        private readonly int _intervalMs;
        private readonly Func<bool> _job;
        private readonly string _name;
        private readonly bool _isBackground;
        private readonly ManualResetEventSlim _stopEvent = new ManualResetEventSlim(false);
        private Thread _thread;

        public PeriodicJob(int intervalMs, Func<bool> job, string name, bool startNow, bool isBackground)
        {
            _intervalMs = intervalMs;
            _job = job;
            _name = name;
            _isBackground = isBackground;
            if (startNow)
                Start();
        }

        public void Start()
        {
            if (_thread != null)
                return;
            _stopEvent.Reset();
            _thread = new Thread(Run) { Name = _name, IsBackground = _isBackground };
            _thread.Start();
        }

        public void Stop()
        {
            _stopEvent.Set();
            Thread thread = _thread;
            _thread = null;
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join(5000);
        }

        private void Run()
        {
            while (!_stopEvent.IsSet)
            {
                try
                {
                    if (!_job())
                        break;
                }
                catch (Exception ex)
                {
                    LOG.Write(ex, _name);
                }
                _stopEvent.Wait(_intervalMs);
            }
        }
    }
}
