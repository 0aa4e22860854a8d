/*
 * Registers CheckOnline and CheckLidClose on the module's Rf.SetPowerOnOff operation; the module
 * name is read from system config when Initialize runs.
 */
using Aitex.Core.RT.OperationCenter;
using Aitex.Core.Util;
using MECF.Framework.Common.OperationCenter;

namespace Virgo_DRT.Modules.Interlocks
{
    internal class OperationCheck : Singleton<OperationCheck>
    {
        public void Initialize()
        {
            string module = Aitex.Core.RT.SCCore.SC.GetStringValue("System.ModuleName");
            OP.AddCheck($"{module}.Rf.SetPowerOnOff", new CheckOnline());
            OP.AddCheck($"{module}.Rf.SetPowerOnOff", new CheckLidClose());
        }
    }
}
