// Stands in for the vendor framework's ConfigManager (Aitex.Core.RT.ConfigCenter): checks the config folder that the other managers read from.
using System.IO;
using Aitex.Common.Util;
using Aitex.Core.RT.Log;

namespace Aitex.Core.RT.ConfigCenter
{
    public class ConfigManager
    {
        public void Initialize()
        {
            if (Directory.Exists(PathManager.GetCfgDir()))
                LOG.Info($"Config folder {PathManager.GetCfgDir()}");
            else
                LOG.Error($"Config folder {PathManager.GetCfgDir()} is missing");
        }
    }
}
