// Stands in for the vendor framework's device bases (MECF.Framework.Common.Device.Bases): RF generator, RF match and pump.
using Aitex.Core.Common.DeviceData;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.Device;
using Aitex.Core.Util;

namespace MECF.Framework.Common.Device.Bases
{
    public abstract class RfPowerBase : BaseDevice, IDevice
    {
        protected RfPowerBase()
        {
        }

        protected RfPowerBase(string module, string name) : base(module, name, name, name)
        {
        }

        public virtual bool IsPowerOn { get; set; }

        public virtual bool IsError { get; set; }

        public float ForwardPower { get; set; }

        public float ReflectPower { get; set; }

        public float PowerSetPoint { get; set; }

        public EnumRfPowerControlMode ControlMode { get; set; }

        public EnumRfPowerWorkMode WorkMode { get; set; }

        /// <summary>0 analogue, 1 RS-232 (Virgo_DRT.CommunicationType).</summary>
        public virtual void SetCommunicationMode(int mode)
        {
        }

        public abstract void SetPower(float power);

        public abstract bool SetPowerOnOff(bool on, out string reason);
    }

    public abstract class RfMatchBase : BaseDevice, IDevice
    {
        protected RfMatchBase(string module, string name) : base(module, name, name, name)
        {
        }

        public virtual AITRfMatchData DeviceData => new AITRfMatchData();

        public EnumRfMatchTuneMode TuneMode1 { get; set; }

        public EnumRfMatchTuneMode TuneMode2 { get; set; }

        public float TunePosition1 { get; set; }

        public float TunePosition2 { get; set; }

        public abstract void SetMatchPosition(float c1, float c2, out string reason);

        /// <summary>Moves C1, keeping C2 where it is.</summary>
        public void SetMatchPositionC1(float c1, out string reason)
        {
            SetMatchPosition(c1, TunePosition2, out reason);
        }

        public void SetMatchPositionC2(float c2, out string reason)
        {
            SetMatchPosition(TunePosition1, c2, out reason);
        }

        /// <summary>mode: an EnumRfMatchTuneMode name (Auto, Manual) for both capacitors.</summary>
        public void SetMatchMode(string mode, out string reason)
        {
            reason = string.Empty;
            EnumRfMatchTuneMode tuneMode = (EnumRfMatchTuneMode)System.Enum.Parse(typeof(EnumRfMatchTuneMode), mode, true);
            TuneMode1 = tuneMode;
            TuneMode2 = tuneMode;
        }
    }

    public abstract class PumpBase : BaseDevice, IDevice
    {
        protected PumpBase()
        {
        }

        protected PumpBase(string module, string name, string display, string deviceId) : base(module, name, display, deviceId)
        {
        }

        public abstract bool IsRunning { get; }

        public abstract bool IsError { get; }

        public virtual AITPumpData DeviceData => new AITPumpData
        {
            DeviceName = Name,
            DeviceModule = Module,
            DeviceSchematicId = DeviceID,
            DisplayName = Display,
            IsError = IsError,
            IsOn = IsRunning,
            IsDryPumpEnable = true,
        };

        /// <summary>Publishes {Module}.{Name}.DeviceData.</summary>
        public override bool Initialize()
        {
            DATA.Subscribe($"{Module}.{Name}.DeviceData", () => DeviceData, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            return true;
        }

        public abstract void SetPumpOnOff(bool on);
    }
}
