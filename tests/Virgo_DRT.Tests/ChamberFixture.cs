extern alias sim;
using System;
using System.Diagnostics;
using System.Threading;
using Aitex.Common.Util;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.OperationCenter;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.RT.Core.IoProviders;
using sim::Simulator;
using Virgo_DRT.Instances;
using Xunit;

namespace Virgo_DRT.Tests
{
    // The chamber stand-ins (PLCs, generator, match, pumps) in this process, and the RT's managers started
    // once, in ToolLoader's order, with the shipped config.
    public class ChamberFixture : IDisposable
    {
        public ChamberFixture()
        {
            Sim = new SimulatorHost();
            Sim.Start();
            string cfg = PathManager.GetCfgDir();
            Singleton<LogManager>.Instance.Initialize();
            Singleton<EventManager>.Instance.Initialize(cfg + "EventDefine.xml");
            Singleton<OperationManager>.Instance.Initialize();
            Singleton<DataManager>.Instance.Initialize();
            Singleton<SystemConfigManager>.Instance.Initialize(cfg + "System.sccfg");
            SC.SetItemValue("PMA.Generator.ReflectPowerAlarmTime", 1);
            Singleton<IoProviderManager>.Instance.Initialize(cfg + "IoProviderConfig.xml");
            Singleton<IoManager>.Instance.Initialize(cfg + "Interlock.Virgo_D.xml");
            Singleton<WaferManager>.Instance.Initialize();
            Singleton<DeviceManager>.Instance.Initialize();
            Singleton<DeviceEntity>.Instance.Initialize();
        }

        public SimulatorHost Sim { get; }

        public static bool WaitFor(Func<bool> condition, int timeoutMs = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                if (condition())
                    return true;
                Thread.Sleep(50);
            }
            return condition();
        }

        public void Dispose()
        {
            Singleton<DeviceEntity>.Instance.Terminate();
            Singleton<DeviceManager>.Instance.Terminate();
            Singleton<IoProviderManager>.Instance.Terminate();
            Sim.Stop();
        }
    }

    [CollectionDefinition("Chamber")]
    public class ChamberCollection : ICollectionFixture<ChamberFixture>
    {
    }
}
