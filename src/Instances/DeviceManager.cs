/*
 * Builds the devices for each installed process module and routes device operations to them.
 * Initialize reads the install flags from system config and calls InitPM for each installed
 * module. It then subscribes Invoke to the "DeviceOperation" operation. InitPM loads the shared
 * device model file for that module and adds RF generator, match and dry pump devices only when
 * their config selects IO communication and a matching maker. It always finishes by adding a
 * JetPM. Invoke unpacks the module, command and arguments and hands them to DEVICE.Do.
 */
using System;
using Aitex.Core.RT.Device;
using Aitex.Core.RT.OperationCenter;
using Aitex.Core.RT.SCCore;
using MECF.Framework.Common.Equipment;
using Virgo_DCommon;
using Virgo_DRT.Devices;

namespace Virgo_DRT.Instances
{
    public class DeviceManager : DeviceManagerBase
    {
        readonly string device_model_file;
        public DeviceManager()
        {
            // The model file sits in the Config folder under the application base directory; both
            // PMA and PMB load this same file.
            device_model_file = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "DeviceModelVirgo_D.xml");
        }
        public override bool Initialize()
        {
            if (SC.GetValue<bool>("System.PMAIsInstalled"))
                InitPM(ModuleName.PMA);
            if (SC.GetValue<bool>("System.PMBIsInstalled"))
                InitPM(ModuleName.PMB);

            OP.Subscribe("DeviceOperation", Invoke);

            return true;
        }

        private void InitPM(ModuleName mod)
        {
            base.Initialize(device_model_file, "Virgo_D", mod, mod.ToString());

            if(SC.GetValue<int>($"{mod}.Rf.CommunicationType") == (int)IoCommunicationType.IO &&
                SC.GetValue<int>($"{mod}.Rf.MFG") == (int)GeneratorMFG.AdTec)
            {
                AddCustomModuleDevice(new AdTecGenerator(mod));
            }
            // The match device needs all three settings: match enabled, IO communication and the
            // AdTec maker.
            if(SC.GetValue<bool>($"{mod}.match.EnableMatch") && 
                SC.GetValue<int>($"{mod}.match.CommunicationType") == (int)IoCommunicationType.IO &&
                SC.GetValue<int>($"{mod}.match.MFG") == (int)MatchMFG.AdTec)
            {
                AddCustomModuleDevice(new AdTecMatch(mod));
            }
            if (SC.GetValue<int>($"{mod}.DryPump.CommunicationType") == (int)IoCommunicationType.IO)
            {
                // Only SKY and Edwards makers get a custom pump device; any other maker adds no
                // pump device.
                if (SC.GetValue<int>($"{mod}.DryPump.MFG") == (int)DryPumpMFG.SKY)
                {
                    AddCustomModuleDevice(new SkyPump(mod));
                }
                else if (SC.GetValue<int>($"{mod}.DryPump.MFG") == (int)DryPumpMFG.Edwards)
                {
                     AddCustomModuleDevice(new EdwardsPump(mod));
                }
            }

            AddCustomDevice(new JetPM(mod));
        }

        /// <summary>
        /// args needs at least two items, module then command; the rest are turned into strings,
        /// e.g. ("PMA", "Cmd", 5) calls DEVICE.Do("PMA.Cmd", 0, true, "5").
        /// </summary>
        private bool Invoke(string arg1, object[] args)
        {
            string module = (string)args[0];
            string cmd = (string)args[1];
            object[] cmdargs = new object[args.Length - 2];
            for (int i = 2; i < args.Length; i++) cmdargs[i - 2] = args[i].ToString();
            DEVICE.Do(string.Format("{0}.{1}", module, cmd), 0, true, cmdargs);

            return true;
        }
    }
}
