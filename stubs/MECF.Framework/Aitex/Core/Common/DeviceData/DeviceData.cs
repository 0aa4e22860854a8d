// Stands in for the vendor framework's device data and operation names (Aitex.Core.Common.DeviceData) that the devices publish and subscribe.
namespace Aitex.Core.Common.DeviceData
{
    /// <summary>The signal tower's lamps and buzzer as the EFEM reports them.</summary>
    public class AITSignalTowerData
    {
        public bool IsGreenLightOn { get; set; }
        public bool IsRedLightOn { get; set; }
        public bool IsYellowLightOn { get; set; }
        public bool IsWhiteLightOn { get; set; }
        public bool IsBlueLightOn { get; set; }
        public bool IsBuzzerOn { get; set; }
    }

    public class AITRfData
    {
        public string Module { get; set; }
        public string DeviceName { get; set; }
        public double ScalePower { get; set; }
        public double ForwardPower { get; set; }
        public double ReflectPower { get; set; }
        public double PowerSetPoint { get; set; }
        public bool IsRfOn { get; set; }
        public string PowerOnElapsedTime { get; set; }
        public bool IsInterlockOk { get; set; }
    }

    public class AITRfMatchData
    {
    }

    public enum AITRfOperation
    {
        SetPower,
        SetUnMatchedPower,
        SetMatchPositionC1,
        SetMatchPositionC2,
        SetMatchPosition,
        SetMatchMode,
    }

    /// <summary>Digit 0 of the AdTec status: 1 after the "***" remote command.</summary>
    public enum EnumRfPowerControlMode
    {
        Local = 0,
        Remote = 1,
    }

    /// <summary>Digit 1 of the AdTec status.</summary>
    public enum EnumRfPowerWorkMode
    {
        RfOff = 0,
        RfOn = 1,
    }

    public enum EnumRfMatchTuneMode
    {
        Auto,
        Manual,
    }

    public enum RfMatchPresetMode
    {
        Preset,
        Memory,
    }

    public enum RfMode
    {
        ContinuousWaveMode,
        PulsingMode,
    }

    public class AITPumpData
    {
        public string DeviceName { get; set; }
        public string DeviceModule { get; set; }
        public string DeviceSchematicId { get; set; }
        public string DisplayName { get; set; }
        public bool IsError { get; set; }
        public bool IsWarning { get; set; }
        public bool IsOn { get; set; }
        public double WaterFlow { get; set; }
        public bool IsDryPumpEnable { get; set; }
        public bool IsN2PressureEnable { get; set; }
        public bool IsWaterFlowEnable { get; set; }
        public bool WaterFlowWarning { get; set; }
        public bool WaterFlowAlarm { get; set; }
        public bool N2PressureAlarm { get; set; }
        public bool N2PressureWarning { get; set; }
    }

    public enum AITPumpOperation
    {
        Start,
        Stop,
        Error,
    }

    public class AITHeaterData
    {
        public string Module { get; set; }
        public string DeviceName { get; set; }
        public string DeviceSchematicId { get; set; }
        public string DisplayName { get; set; }
        public double FeedBack { get; set; }
        public double MonitorTcFeedBack { get; set; }
        public double Scale { get; set; }
        public double SetPoint { get; set; }
        public bool IsPowerOn { get; set; }
        public bool IsPowerOnSetPoint { get; set; }
        public bool IsControlTcBroken { get; set; }
        public bool IsMonitorTcBroken { get; set; }
        public string Unit { get; set; }
        public bool IsTcDeviation { get; set; }
    }

    public class AITPressureMeterData
    {
        public string DeviceName { get; set; }
        public string DeviceSchematicId { get; set; }
        public string DisplayName { get; set; }
        public double FeedBack { get; set; }
        public string Unit { get; set; }
        public string FormatString { get; set; }
    }

    public enum AITPressureControlOperation
    {
        SetControlPressure,
        SetControlPosition,
        SetControlMode,
        SetChamberPressure,
    }

    /// <summary>PressureMode (GasFlowRoutine) is PressureControl under another name.</summary>
    public enum PressureCtrlMode
    {
        PositionControl,
        PressureControl,
        PressureMode = PressureControl,
    }
}
