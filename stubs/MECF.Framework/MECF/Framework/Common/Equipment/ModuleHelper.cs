// Stands in for the vendor framework's ModuleHelper and ModuleNameString (MECF.Framework.Common.Equipment): module kinds and name parsing, callable as static or extension methods.
using System;

namespace MECF.Framework.Common.Equipment
{
    public static class ModuleHelper
    {
        /// <summary>A module by its name; LP1/LP2, the load ports' short names (their OP and DATA prefixes, a job's Module), give LoadPort1/LoadPort2.</summary>
        public static ModuleName Converter(this string module)
        {
            if (module == "LP1" || module == "LP2")
                return module == "LP1" ? ModuleName.LoadPort1 : ModuleName.LoadPort2;
            return (ModuleName)Enum.Parse(typeof(ModuleName), module);
        }

        public static bool IsLoadPort(this ModuleName module)
        {
            return module == ModuleName.LoadPort1 || module == ModuleName.LoadPort2;
        }

        public static bool IsPm(this ModuleName module)
        {
            return module == ModuleName.PMA || module == ModuleName.PMB || module == ModuleName.PMC
                || module == ModuleName.PM1 || module == ModuleName.PM2;
        }

        public static bool IsAligner(this ModuleName module)
        {
            return module == ModuleName.Aligner || module == ModuleName.AlignerB || module == ModuleName.Aligner1
                || module == ModuleName.Aligner2 || module == ModuleName.AL1 || module == ModuleName.AL2;
        }
    }

    public static class ModuleNameString
    {
        public static ModuleName ToEnum(string module)
        {
            return ModuleHelper.Converter(module);
        }
    }
}
