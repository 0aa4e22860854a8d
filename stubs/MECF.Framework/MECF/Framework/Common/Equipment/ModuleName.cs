// Stands in for the vendor framework's ModuleName (MECF.Framework.Common.Equipment): every module name the program uses, each its own value.
namespace MECF.Framework.Common.Equipment
{
    /// <summary>
    /// System = 0 serves as "none"; LoadPort1/2 = 1/2 and PMA/PMB = 41/42 are used in arithmetic
    /// (load port index mod - 1, Efem.GetPM mod - PMA). Names that drift (PM1/PMA, Aligner/Aligner1/AL1,
    /// Robot/EfemRobot/RB1, EFEM/Efem) are distinct members, so that tables keyed by module stay valid.
    /// </summary>
    public enum ModuleName
    {
        System = 0,
        LoadPort1 = 1,
        LoadPort2 = 2,
        SystemInit = 3,
        Robot = 4,
        EfemRobot = 5,
        RB1 = 6,
        Efem = 9,
        EFEM = 10,
        LLA = 11,
        LLB = 12,
        Aligner = 15,
        AlignerB = 16,
        Aligner1 = 17,
        Aligner2 = 18,
        AL1 = 19,
        AL2 = 20,
        RT = 21,
        Undefined = 22,
        PMA = 41,
        PMB = 42,
        PMC = 43,
        PM1 = 44,
        PM2 = 45,
    }
}
