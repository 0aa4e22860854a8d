// Stands in for what the two dry pumps (Sky, Edwards) share: a pump that runs, and a fault that stops it.
namespace Simulator
{
    /// <summary>Base of the dry pump stand-ins: IsRunning can't be set while Fault is; setting Fault stops the pump.</summary>
    public abstract class DryPumpSim : SerialSim
    {
        protected readonly object _lock = new object();
        protected bool _running;
        protected bool _fault;

        protected DryPumpSim(string module, string name, string path) : base(module, name, path)
        {
        }

        public bool IsRunning
        {
            get { lock (_lock) return _running; }
            set { lock (_lock) _running = value && !_fault; }
        }

        public bool Fault
        {
            get { lock (_lock) return _fault; }
            set
            {
                lock (_lock)
                {
                    _fault = value;
                    if (value)
                        _running = false;
                }
            }
        }
    }
}
