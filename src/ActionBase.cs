using System.Threading;
using MECF.Framework.Common.Equipment;

namespace Virgo_DRT
{
    /// <summary>
    /// An action queued on a device: a unique ID, Status Pending until Execute sends it (SendCmd); OnPostWork runs when it completes
    /// </summary>
    abstract class ActionBase
    {
        /// <summary>
        /// Shared by every action type; Interlocked keeps concurrent constructors from getting the
        /// same value.
        /// </summary>
        private static int _lastId;

        protected ActionBase(ModuleName module)
        {
            // Cast to 16 bits, so the 65,536th action gets ID 0 and IDs repeat in a long run.
            ID = (ushort)Interlocked.Increment(ref _lastId);
            Module = module;
            Status = ActionStatus.Pending;
        }

        public ushort ID { get; }

        public ActionStatus Status { get; set; }

        public ModuleName Module { get; set; }

        public virtual void Execute()
        {
            Status = ActionStatus.SendCmd;
        }

        public virtual void OnPostWork(string data = null)
        {
        }
    }
}
