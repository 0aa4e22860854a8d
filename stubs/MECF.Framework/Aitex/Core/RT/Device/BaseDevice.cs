// Stands in for the vendor framework's device base (Aitex.Core.RT.Device): IDevice and BaseDevice with the helpers that read a device's IO, settings and parts from its device model node.
using System;
using System.Xml;
using Aitex.Core.RT.IOCore;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.SCCore;

namespace Aitex.Core.RT.Device
{
    public interface IDevice
    {
        bool Initialize();

        void Monitor();

        void Terminate();

        void Reset();
    }

    public class BaseDevice
    {
        public BaseDevice()
        {
        }

        public BaseDevice(string module, string name, string display, string deviceId)
        {
            Module = module;
            Name = name;
            Display = display;
            DeviceID = deviceId;
        }

        public string Module { get; set; }

        public string Name { get; set; }

        public string Display { get; set; }

        public string DeviceID { get; set; }

        /// <summary>The IDevice calls (DeviceManagerBase makes them): true and nothing, unless a device overrides them.</summary>
        public virtual bool Initialize()
        {
            return true;
        }

        public virtual void Monitor()
        {
        }

        public virtual void Terminate()
        {
        }

        public virtual void Reset()
        {
        }

        /// <summary>The DI named by the node's attribute, as {ioModule}.{value}; null when the attribute is absent.</summary>
        protected DIAccessor ParseDiNode(string name, XmlElement node, string ioModule)
        {
            return Find(IO.DI, name, node, ioModule);
        }

        protected DOAccessor ParseDoNode(string name, XmlElement node, string ioModule)
        {
            return Find(IO.DO, name, node, ioModule);
        }

        protected AIAccessor ParseAiNode(string name, XmlElement node, string ioModule)
        {
            return Find(IO.AI, name, node, ioModule);
        }

        protected AOAccessor ParseAoNode(string name, XmlElement node, string ioModule)
        {
            return Find(IO.AO, name, node, ioModule);
        }

        /// <summary>The setting named by the node's attribute, as {Module}.{value}; null when the attribute is absent.</summary>
        protected SCConfigItem ParseScNode(string name, XmlElement node)
        {
            return ParseScNodeEx(name, node, Module);
        }

        /// <summary>The setting named by the node's attribute, as {ioModule}.{value}; null when the attribute is absent.</summary>
        protected SCConfigItem ParseScNodeEx(string name, XmlElement node, string ioModule)
        {
            string key = node.GetAttribute(name);
            if (string.IsNullOrEmpty(key))
                return null;
            return SC.GetConfigItem(string.IsNullOrEmpty(ioModule) ? key : $"{ioModule}.{key}");
        }

        /// <summary>The device that the node's attribute names, registered as {module}.{value} (made earlier in the device model).</summary>
        public static T ParseDeviceNode<T>(string module, string name, XmlElement node) where T : class
        {
            string id = node.GetAttribute(name);
            if (string.IsNullOrEmpty(id))
                return null;
            T device = DEVICE.GetDevice<T>($"{module}.{id}");
            if (device == null)
                LOG.Error($"Device {module}.{id} ({name} of {node.GetAttribute("id")}) is not defined before it");
            return device;
        }

        /// <summary>A REAL in two words: word Index = low 16 bits, Index + 1 = high 16 bits.</summary>
        protected float _GetRealFloat(AIAccessor ai)
        {
            return ToFloat(ai.Buffer, ai.Index);
        }

        protected float _GetRealFloat(AOAccessor ao)
        {
            return ToFloat(ao.Buffer, ao.Index);
        }

        protected void _SetRealFloat(AOAccessor ao, float value)
        {
            int bits = BitConverter.SingleToInt32Bits(value);
            ao.Buffer[ao.Index] = (short)(bits & 0xFFFF);
            ao.Buffer[ao.Index + 1] = (short)(bits >> 16);
        }

        private static float ToFloat(short[] buffer, int index)
        {
            return BitConverter.Int32BitsToSingle((ushort)buffer[index] | buffer[index + 1] << 16);
        }

        private static string IoName(string name, XmlElement node, string ioModule)
        {
            string io = node.GetAttribute(name);
            if (string.IsNullOrEmpty(io))
                return null;
            return string.IsNullOrEmpty(ioModule) ? io : $"{ioModule}.{io}";
        }

        private static T Find<T>(IoTable<T> table, string name, XmlElement node, string ioModule) where T : IoAccessor
        {
            string ioName = IoName(name, node, ioModule);
            if (ioName == null)
                return null;
            T io = table[ioName];
            if (io == null)
                LOG.Error($"IO {ioName} ({name} of {node.GetAttribute("id")}) is not in the IO map");
            return io;
        }
    }
}
