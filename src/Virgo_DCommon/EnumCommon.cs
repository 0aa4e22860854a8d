namespace Virgo_DCommon
{
    // Device names: the devices are looked up as "{Module}.{Virgo_DDevice}"
    public enum Virgo_DDevice
    {
        /// <summary>
        /// Each member name is part of the device key, so renaming a member changes which device is
        /// looked up.
        /// </summary>
        PLCDATETIME,
        LID,
        PROCESS,
        FAST_PUMP,
        SOFT_PUMP,
        FAST_VENT,
        PURGE,
        Lift_Pin,
        PIN3INCH,
        PIN4INCH,
        RF1,
        Generator,
        Match,
        Pressure_Control,
        PumpDryPump,
        SKYPUMP,
        EDWARDSPUMP,
    }

    // States of RouteManager
    public enum RtState
    {
        /// <summary>
        /// Init is 0, the value of any RtState field that has not been set.
        /// </summary>
        Init,
        Idle,
        Error,
        Homing,
        Transfer,
        Mapping,
        PickCassette,
        PlaceCassette,
        Auto,
        JobsRunning,
        ReturnWafer,
    }

    // States of PMEntity
    public enum PMState
    {
        Init,
        Idle,
        Error,
        Home,
        GasFlow,
        RfPower,
        Heat,
        LaunchTchPort,
        PumpTchPort,
        Vent,
        Purge,
        LeakCheck,
        PrepareTransfer,
        PostTransfer,
        MoveLiftpin,
        MoveGuidepin,
        RecipeLoad,
        PreHeat,
        Process,
        ProcessEnd,
    }

    // OP names: system ones as they are, chamber ones as "{Module}.{RtOperation}"
    public enum RtOperation
    {
        /// <summary>
        /// The member name, case included, is the OP name string, so a rename changes the
        /// registered OP.
        /// </summary>
        CreateWafer,
        DeleteWafer,
        ReturnWafer,
        SetItemValue,
        gasflow,
        rfpower,
        reset,
        abort,
        launchPump,
        heat,
        pump,
        vacuum,
        purge,
        leakCheck,
        liftPin,
        guidePin,
        online,
        offline,
        autoMode,
        manualMode,
        setProcess,
        abortProcess,
        lockLid,
        unlockLid,
        stepSkip,
    }

    // Positions of cylinders, pins and robot arms
    public enum MovementPosition
    {
        /// <summary>
        /// Unknown comes first, so a field of this type that has not been set reads Unknown.
        /// </summary>
        Unknown,
        Up,
        Down,
        Left,
        Right,
        Extend,
        Retract,
        None,
        Error,
    }

    // SC "{Module}.Rf/match/DryPump.CommunicationType": 1 is a serial device (DeviceManager and JetPM compare with it)
    public enum IoCommunicationType
    {
        /// <summary>
        /// The explicit 1 matches the number stored in the SC setting, so it must not be
        /// renumbered.
        /// </summary>
        IO = 1,
    }
}
