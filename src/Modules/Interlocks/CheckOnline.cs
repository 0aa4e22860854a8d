/*
 * Interlock check that always allows the operation with an empty reason, whatever the arguments.
 */
using MECF.Framework.Common.OperationCenter;


namespace Virgo_DRT.Modules.Interlocks
{
    internal class CheckOnline : IInterlockChecker
    {
        public bool CanDo(out string reason, object[] args)
        {
            reason = string.Empty;
            return true;
        }
    }
}
