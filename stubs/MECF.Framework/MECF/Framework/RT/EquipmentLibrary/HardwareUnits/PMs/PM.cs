// Stands in for the vendor framework's chamber base (MECF.Framework.RT.EquipmentLibrary.HardwareUnits.PMs): what a process chamber device offers to the entities and schedulers.
using Aitex.Core.RT.Device;
using Aitex.Core.RT.SCCore;
using MECF.Framework.Common.Schedulers;

namespace MECF.Framework.RT.EquipmentLibrary.HardwareUnits.PMs
{
    /// <summary>A chamber device, registered under its module name (PMA).</summary>
    public abstract class PM : BaseDevice, IDevice
    {
        protected PM(string module) : base(module, module, module, module)
        {
        }

        /// <summary>SC System.{Module}IsInstalled.</summary>
        public bool IsInstalled => SC.GetValue<bool>($"System.{Name}IsInstalled");

        public abstract bool IsError { get; }

        public abstract bool IsIdle { get; }

        public abstract double ChamberPressure { get; }

        public abstract double ChamberPressurePressure { get; }

        public abstract void Home();

        public abstract bool CheckWaterLeak();

        public abstract bool CheckAtm();

        public abstract bool CheckVacuum();

        public abstract bool CheckEnableTransfer(EnumTransferType type);

        public abstract void TransferHandoff(EnumTransferType type);
    }
}
