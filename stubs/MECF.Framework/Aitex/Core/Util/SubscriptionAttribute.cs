// Stands in for the vendor framework's SubscriptionAttribute (Aitex.Core.Util; every file that names it imports this namespace): marks a published value.
using System;

namespace Aitex.Core.Util
{
    [AttributeUsage(AttributeTargets.Property)]
    public class SubscriptionAttribute : Attribute
    {
        /// <summary>Whether the data recorder keeps a DATA value (DATA.Subscribe's last argument).</summary>
        public enum FLAG
        {
            SaveDB,
            IgnoreSaveDB,
        }

        public SubscriptionAttribute()
        {
        }

        public SubscriptionAttribute(string key)
        {
            Key = key;
        }

        public string Key { get; }
    }
}
