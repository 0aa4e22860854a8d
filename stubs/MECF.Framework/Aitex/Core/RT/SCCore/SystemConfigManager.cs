// Stands in for the vendor framework's settings (Aitex.Core.RT.SCCore): SC and SystemConfigManager read Config/System.sccfg.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Aitex.Core.RT.Log;
using Aitex.Core.Util;

namespace Aitex.Core.RT.SCCore
{
    public static class SC
    {
        public static T GetValue<T>(string key)
        {
            SCConfigItem item = Singleton<SystemConfigManager>.Instance.GetItem(key);
            if (item == null)
                return default(T);
            return (T)Convert.ChangeType(item.RawValue, typeof(T), CultureInfo.InvariantCulture);
        }

        public static string GetStringValue(string key)
        {
            SCConfigItem item = Singleton<SystemConfigManager>.Instance.GetItem(key);
            return item == null ? null : Convert.ToString(item.RawValue, CultureInfo.InvariantCulture);
        }

        public static SCConfigItem GetConfigItem(string key)
        {
            return Singleton<SystemConfigManager>.Instance.GetItem(key);
        }

        public static bool ContainsItem(string key)
        {
            return Singleton<SystemConfigManager>.Instance.Contains(key);
        }

        public static void SetItemValue(string key, object value)
        {
            SCConfigItem item = Singleton<SystemConfigManager>.Instance.GetItem(key);
            if (item == null)
                return;
            item.SetValue(value);
            LOG.Info($"SC {key} set to {item.RawValue}");
        }
    }

    /// <summary>
    /// System.sccfg: nested &lt;configs name="..."&gt; sections holding &lt;config name type default min max /&gt; items;
    /// an item's key is the section names and its own name joined with dots. Values live in memory only.
    /// </summary>
    public class SystemConfigManager
    {
        private readonly ConcurrentDictionary<string, SCConfigItem> _items = new ConcurrentDictionary<string, SCConfigItem>();

        public void Initialize(string sccfgFile)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(sccfgFile);
            _items.Clear();
            Load(doc.DocumentElement, "");
        }

        public void Terminate()
        {
            _items.Clear();
        }

        /// <summary>Every setting, by key (the SC view lists them).</summary>
        public List<SCConfigItem> GetItemList()
        {
            List<SCConfigItem> items = new List<SCConfigItem>(_items.Values);
            items.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            return items;
        }

        internal bool Contains(string key)
        {
            return _items.ContainsKey(key);
        }

        internal SCConfigItem GetItem(string key)
        {
            if (_items.TryGetValue(key, out SCConfigItem item))
                return item;
            LOG.Error($"SC item {key} is not defined");
            return null;
        }

        private void Load(XmlElement section, string prefix)
        {
            foreach (XmlNode node in section.ChildNodes)
            {
                if (!(node is XmlElement element))
                    continue;
                string name = prefix + element.GetAttribute("name");
                if (element.Name == "configs")
                    Load(element, name + ".");
                else if (element.Name == "config")
                    _items[name] = new SCConfigItem(name, element.GetAttribute("type"), element.GetAttribute("default"),
                        element.GetAttribute("min"), element.GetAttribute("max"));
            }
        }
    }
}
