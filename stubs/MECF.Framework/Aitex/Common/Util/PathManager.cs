// Stands in for the vendor framework's PathManager (Aitex.Common.Util): the config and log folders beside the program.
using System;
using System.IO;

namespace Aitex.Common.Util
{
    public static class PathManager
    {
        public static string GetCfgDir()
        {
            return AppContext.BaseDirectory + "Config" + Path.DirectorySeparatorChar;
        }

        public static string GetLogDir()
        {
            return AppContext.BaseDirectory + "Logs" + Path.DirectorySeparatorChar;
        }
    }
}
