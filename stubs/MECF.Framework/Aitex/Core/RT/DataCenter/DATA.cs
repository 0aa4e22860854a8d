// Stands in for the vendor framework's data centre (Aitex.Core.RT.DataCenter): DATA publishes named values read on demand by Poll.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Aitex.Core.RT.Log;
using Aitex.Core.Util;

namespace Aitex.Core.RT.DataCenter
{
    public static class DATA
    {
        public static void Subscribe(string key, Func<object> getter, SubscriptionAttribute.FLAG flag = SubscriptionAttribute.FLAG.SaveDB)
        {
            Singleton<DataManager>.Instance.Subscribe(key, getter, flag);
        }

        public static void Subscribe(string module, string key, Func<object> getter, SubscriptionAttribute.FLAG flag = SubscriptionAttribute.FLAG.SaveDB)
        {
            Singleton<DataManager>.Instance.Subscribe(module + "." + key, getter, flag);
        }

        /// <summary>The value's current reading, or null for a key nobody published.</summary>
        public static object Poll(string key)
        {
            return Singleton<DataManager>.Instance.Poll(key);
        }

        public static Dictionary<string, object> PollData(IEnumerable<string> keys)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            foreach (string key in keys)
                result[key] = Poll(key);
            return result;
        }
    }

    public class DataManager
    {
        private readonly ConcurrentDictionary<string, Tuple<Func<object>, SubscriptionAttribute.FLAG>> _items =
            new ConcurrentDictionary<string, Tuple<Func<object>, SubscriptionAttribute.FLAG>>();

        /// <summary>The table is ready once the manager exists; a later subscription of a key replaces the earlier one.</summary>
        public void Initialize()
        {
        }

        internal void Subscribe(string key, Func<object> getter, SubscriptionAttribute.FLAG flag)
        {
            _items[key] = Tuple.Create(getter, flag);
        }

        /// <summary>The values of the items subscribed with the flag, leaving out those whose getter fails.</summary>
        internal Dictionary<string, object> PollAll(SubscriptionAttribute.FLAG flag)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            foreach (KeyValuePair<string, Tuple<Func<object>, SubscriptionAttribute.FLAG>> item in _items)
            {
                if (item.Value.Item2 != flag)
                    continue;
                try
                {
                    result[item.Key] = item.Value.Item1();
                }
                catch (Exception)
                {
                }
            }
            return result;
        }

        internal object Poll(string key)
        {
            if (!_items.TryGetValue(key, out var item))
                return null;
            try
            {
                return item.Item1();
            }
            catch (Exception ex)
            {
                LOG.Write(ex, $"DATA {key}");
                return null;
            }
        }
    }
}
