using Virgo_DCommon;

namespace Virgo_DRT.Device
{
    /// <summary>
    /// An EFEM command; it acts on the EFEM's own module (EfemRobot) unless the action sets another Module
    /// </summary>
    abstract class EfemActionBase : ActionBase
    {
        protected readonly EfemBase _efem;

        /// <summary>
        /// Module starts as the device's Module. Subclasses may overwrite it, and the routing of
        /// completions depends on it.
        /// </summary>
        protected EfemActionBase(EfemBase device) : base(device.Module)
        {
            _efem = device;
        }

        public EfemOperation Type { get; set; }
    }
}
