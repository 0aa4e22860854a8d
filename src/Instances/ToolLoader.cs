using MECF.Framework.RT.Core.Applications;
#if WINDOWS
using MECF.Framework.RT.Core.Backend;
#endif
using System.Configuration;
using Aitex.Common.Util;
using Aitex.Core.RT.ConfigCenter;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.DataCollection;
using Aitex.Core.RT.DBCore;
using Aitex.Core.RT.Event;
using Aitex.Core.RT.Key;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.OperationCenter;
using Aitex.Core.RT.RecipeCenter;
using Aitex.Core.RT.SCCore;
using Aitex.Core.Util;
using Aitex.Core.WCF;
using MECF.Framework.Common.Account;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.RT.Core.IoProviders;
using Virgo_DCommon;
using Virgo_DRT.HostWrapper;
using Virgo_DRT.Modules;
using Virgo_DRT.Modules.Interlocks;
#if WINDOWS
using Virgo_DRT.Backends;
#endif

namespace Virgo_DRT.Instances
{
    class ToolLoader : IRtLoader
    {
        #region 方法
        public void Initialize()
        {
            // 核心工具
            Singleton<LogManager>.Instance.Initialize();
            Singleton<ConfigManager>.Instance.Initialize();
            Singleton<DatabaseManager>.Instance.Initialize(ConfigurationManager.ConnectionStrings["PostgreSQL"].ConnectionString, "virgo_ddb", PathManager.GetCfgDir() + "DBModel.sql");
            Singleton<EventManager>.Instance.Initialize(PathManager.GetCfgDir() + "EventDefine.xml");
            Singleton<OperationManager>.Instance.Initialize();
            Singleton<DataManager>.Instance.Initialize();
            Singleton<RecipeFileManager>.Instance.Initialize(null);
            // 核心数据
            Singleton<SystemConfigManager>.Instance.Initialize(PathManager.GetCfgDir() + "System.sccfg");
            Singleton<IoProviderManager>.Instance.Initialize($"{PathManager.GetCfgDir()}IoProviderConfig.xml");

            Singleton<IoManager>.Instance.Initialize($"{PathManager.GetCfgDir()}Interlock.Virgo_D.xml");
            Singleton<WaferManager>.Instance.Initialize();
            Singleton<AccountExManager>.Instance.Initialize(true);

            // 核心设备
            Singleton<DeviceManager>.Instance.Initialize();
            Singleton<DeviceEntity>.Instance.Initialize();
            Singleton<OperationCheck>.Instance.Initialize();
            Singleton<DataCollectionManager>.Instance.Initialize("virgo_ddb");
            Singleton<KeyManager>.Instance.Initialize(Aitex.Core.RT.Device.DEVICE.GetDevice<Aitex.Core.RT.Device.Unit.IoPlcDateTime>($"PMA.{Virgo_DDevice.PLCDATETIME}"));
#if WINDOWS
            Singleton<RtSystemManager>.Instance.AddCustomBackend("SC", new BackendSCConfigView());
            Singleton<RtSystemManager>.Instance.AddCustomBackend("IO", new IOView());
            Singleton<RtSystemManager>.Instance.AddCustomBackend("FSM", new FSMView());
            Singleton<RtSystemManager>.Instance.AddCustomBackend("License", new LicenseView());
#endif

            Singleton<RouteManager>.Instance.Initialize();
            Singleton<FaManager>.Instance.Initialize();

            LOG.Info("Virgo_DRT succeed to Launch");
        }

        public void Terminate()
        {
            Singleton<FaManager>.Instance.Terminate();
            Singleton<DeviceEntity>.Instance.Terminate();
            Singleton<DeviceManager>.Instance.Terminate();
            Singleton<IoProviderManager>.Instance.Terminate();
            Singleton<SystemConfigManager>.Instance.Terminate();
            Singleton<DataCollectionManager>.Instance.Terminate();
            Singleton<WcfServiceManager>.Instance.Terminate();
            Singleton<EventManager>.Instance.Terminate();
            Singleton<LogManager>.Instance.Terminate();
            Singleton<DatabaseManager>.Instance.Terminate();
           
        }
        #endregion
    }
}
