// Stands in for the vendor framework's Singleton<T> (Aitex.Core.Util): one lazily made instance per type.
using System;

namespace Aitex.Core.Util
{
    public class Singleton<T> where T : class, new()
    {
        private static readonly Lazy<T> _instance = new Lazy<T>(() => new T());

        public static T Instance => _instance.Value;
    }
}
