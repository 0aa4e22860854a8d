// Stands in for the vendor framework's KeyManager (Aitex.Core.RT.Key): the tool's licence check, kept in force with no key.
using System;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.Device.Unit;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.Log;

namespace Aitex.Core.RT.Key
{
    /// <summary>
    /// The licence key is the maker's; none is made or shipped here and nothing sets the tool licensed. At start it
    /// reports the tool unlicensed (an alarm, a log line and DATA System.License.IsLicensed for the License view),
    /// dated by the PLC clock it is given. It blocks nothing by itself.
    /// </summary>
    public class KeyManager
    {
        public void Initialize(IoPlcDateTime plcClock)
        {
            DATA.Subscribe("System.License.IsLicensed", () => false);
            DateTime now = plcClock?.CurrentDateTime ?? DateTime.MinValue;
            string when = now == DateTime.MinValue ? "PLC clock not read" : $"PLC time {now:yyyy-MM-dd HH:mm:ss}";
            LOG.Error($"No valid licence key: the tool is unlicensed ({when})");
            EV.PostAlarmLog("System", "No valid licence key: the tool is unlicensed");
        }
    }
}
