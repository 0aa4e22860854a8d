// Stands in for the vendor framework's DeviceManagerBase (Aitex.Core.RT.Device): builds the devices of the device model file, registers them and runs their Monitor/Reset/Terminate.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using Aitex.Core.RT.DataCenter;
using Aitex.Core.RT.Log;
using Aitex.Core.Util;
using MECF.Framework.Common.Equipment;

namespace Aitex.Core.RT.Device
{
    /// <summary>
    /// Device model file: &lt;DeviceModel type="TOOL"&gt; holding one element per device, the element named after
    /// the device class (IoValve, IoPump, ...) and made with its (module, node, ioModule) constructor, in file
    /// order, so that a device naming another (IoGasStick's mfc) comes after it. Each device is registered as
    /// {module}.{id}, gets Initialize() and its [Subscription] properties published as {Module}.{Name}.{key}.
    /// </summary>
    public class DeviceManagerBase
    {
        private readonly List<IDevice> _devices = new List<IDevice>();
        private Dictionary<string, Type> _types;

        public virtual bool Initialize()
        {
            return true;
        }

        protected bool Initialize(string modelFile, string toolType, ModuleName mod, string ioModule)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(modelFile);
            XmlElement root = doc.DocumentElement;
            if (root.GetAttribute("type") != toolType)
            {
                LOG.Error($"{modelFile} is not the device model of {toolType}");
                return false;
            }
            foreach (XmlNode child in root.ChildNodes)
            {
                if (!(child is XmlElement node))
                    continue;
                try
                {
                    if (!DeviceTypes().TryGetValue(node.Name, out Type type))
                    {
                        LOG.Error($"Device class {node.Name} of {mod}.{node.GetAttribute("id")} not found");
                        continue;
                    }
                    BaseDevice device = (BaseDevice)Activator.CreateInstance(type, mod.ToString(), node, ioModule);
                    Add(device, $"{mod}.{device.Name}");
                }
                catch (Exception ex)
                {
                    LOG.Write(ex, $"Device {mod}.{node.GetAttribute("id")} not created");
                }
            }
            return true;
        }

        /// <summary>Registers a device made by code as {Module}.{Name}.</summary>
        public void AddCustomModuleDevice(BaseDevice device)
        {
            Add(device, $"{device.Module}.{device.Name}");
        }

        /// <summary>Registers a device made by code as {Name} (a chamber, as PMA).</summary>
        public void AddCustomDevice(BaseDevice device)
        {
            Add(device, device.Name);
        }

        public void Monitor()
        {
            ForEach(device => device.Monitor(), "Monitor");
        }

        public void Reset()
        {
            ForEach(device => device.Reset(), "Reset");
        }

        public void Terminate()
        {
            ForEach(device => device.Terminate(), "Terminate");
        }

        /// <summary>Runs action on each device; an exception is logged and the next device goes on.</summary>
        private void ForEach(Action<IDevice> action, string what)
        {
            List<IDevice> devices;
            lock (_devices)
                devices = new List<IDevice>(_devices);
            foreach (IDevice device in devices)
            {
                try
                {
                    action(device);
                }
                catch (Exception ex)
                {
                    LOG.Write(ex, $"{(device as BaseDevice)?.Module}.{(device as BaseDevice)?.Name} {what}");
                }
            }
        }

        private void Add(BaseDevice device, string key)
        {
            DEVICE.AddDevice(key, device);
            foreach (PropertyInfo property in device.GetType().GetProperties())
            {
                SubscriptionAttribute subscription = property.GetCustomAttribute<SubscriptionAttribute>();
                if (subscription != null)
                    DATA.Subscribe($"{device.Module}.{device.Name}.{subscription.Key ?? property.Name}", () => property.GetValue(device));
            }
            if (!(device is IDevice item))
                return;
            lock (_devices)
                _devices.Add(item);
            try
            {
                if (!item.Initialize())
                    LOG.Error($"{key} failed to initialize");
            }
            catch (Exception ex)
            {
                LOG.Write(ex, $"{key} Initialize");
            }
        }

        private Dictionary<string, Type> DeviceTypes()
        {
            if (_types != null)
                return _types;
            _types = new Dictionary<string, Type>();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types;
                }
                foreach (Type type in types)
                {
                    if (type != null && !type.IsAbstract && typeof(BaseDevice).IsAssignableFrom(type))
                        _types[type.Name] = type;
                }
            }
            return _types;
        }
    }

    /// <summary>The entity that runs the devices of T: every device's Monitor() each tick, Reset() on MSG.RESET.</summary>
    public class DeviceEntityT<T> : Fsm.Entity where T : DeviceManagerBase, new()
    {
        public enum MSG
        {
            RESET,
        }

        public DeviceEntityT()
        {
            fsm = new Fsm.StateMachine<DeviceEntityT<T>>("Device", 0, 100);
            AnyStateTransition(Fsm.FSM_MSG.TIMER, OnTimer, Fsm.FSM_STATE.SAME);
            AnyStateTransition(MSG.RESET, OnReset, Fsm.FSM_STATE.SAME);
        }

        private bool OnTimer(object[] param)
        {
            Singleton<T>.Instance.Monitor();
            return true;
        }

        private bool OnReset(object[] param)
        {
            Singleton<T>.Instance.Reset();
            return true;
        }
    }
}
