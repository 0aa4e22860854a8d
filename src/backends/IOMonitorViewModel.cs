/*
 * Holds the IO point values of two IO sources and refreshes all of them on each timer poll.
 */
using Aitex.Core.RT.IOCore;
using Aitex.Core.UI.MVVM;

namespace Virgo_DRT.Backends
{
    public class IOMonitorViewModel : TimerViewModelBase
    {
        public IoValues[] IoList { get; set; }

        public IOMonitorViewModel() : base("IOMonitorViewModel")
        {
            IoList = new IoValues[2]; // 多个 Io

            for (int i = 0; i < IoList.Length; ++i)
            {
                // Using i + 1 makes the source names one-based: System.io1 and System.io2.
                IoList[i] = new IoValues($"System.io{(i + 1).ToString()}");
            }
        }

        protected override void Poll()
        {
            for (int i = 0; i < IoList.Length; ++i)
            {
                IoList[i].UpdateData();
            }
        }
    }
}
