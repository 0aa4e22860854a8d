// Stands in for the vendor framework's DEVICE (Aitex.Core.RT.Device): devices by name and the device operations registered by them.
using System;
using System.Collections.Concurrent;
using Aitex.Core.RT.Log;
using Aitex.Core.RT.OperationCenter;
using Aitex.Core.Util;

namespace Aitex.Core.RT.Device
{
    /// <summary>A device operation: true done, false refused (with reason), null not applicable.</summary>
    public delegate bool? DeviceOperation(out string reason, int time, object[] param);

    public static class DEVICE
    {
        private static readonly ConcurrentDictionary<string, object> _devices = new ConcurrentDictionary<string, object>();
        private static readonly ConcurrentDictionary<string, DeviceOperation> _operations = new ConcurrentDictionary<string, DeviceOperation>();

        /// <summary>The device registered under name, or null if there is none or it is not a T.</summary>
        public static T GetDevice<T>(string name) where T : class
        {
            return _devices.TryGetValue(name, out object device) ? device as T : null;
        }

        public static void Register(string name, DeviceOperation operation)
        {
            _operations[name] = operation;
        }

        /// <summary>True for a device operation registered here or an operation a device subscribed with OP.Subscribe.</summary>
        public static bool CanDo(string name)
        {
            return _operations.ContainsKey(name) || Singleton<OperationManager>.Instance.IsSubscribed(name);
        }

        /// <summary>
        /// Runs the operation registered under name, else the one subscribed under it through OP.DoOperation (with its
        /// checks); false when there is none or it does not return true.
        /// </summary>
        public static bool Do(string name, int time, bool wait, params object[] args)
        {
            if (!_operations.TryGetValue(name, out DeviceOperation operation))
            {
                if (Singleton<OperationManager>.Instance.IsSubscribed(name))
                    return OP.DoOperation(name, out _, time, args);
                LOG.Write($"Device operation {name} is not registered");
                return false;
            }
            try
            {
                bool? result = operation(out string reason, time, args);
                LOG.Info($"Device operation {name} {string.Join(" ", args ?? new object[0])}: {result} {reason}");
                return result == true;
            }
            catch (Exception ex)
            {
                LOG.Write(ex, $"Device operation {name}");
                return false;
            }
        }

        internal static void AddDevice(string name, object device)
        {
            _devices[name] = device;
        }
    }
}
