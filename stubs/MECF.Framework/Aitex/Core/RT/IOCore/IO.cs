// Stands in for the vendor framework's IO (Aitex.Core.RT.IOCore): the IO points of every provider, by name.
using System.Collections.Generic;
using Aitex.Core.Util;
using MECF.Framework.RT.Core.IoProviders;

namespace Aitex.Core.RT.IOCore
{
    public static class IO
    {
        public static IoTable<DIAccessor> DI => Singleton<IoManager>.Instance.DiTable;

        public static IoTable<DOAccessor> DO => Singleton<IoManager>.Instance.DoTable;

        public static IoTable<AIAccessor> AI => Singleton<IoManager>.Instance.AiTable;

        public static IoTable<AOAccessor> AO => Singleton<IoManager>.Instance.AoTable;

        /// <summary>The points of one provider (e.g. System.io1), in map order; null for an unknown provider.</summary>
        public static List<DIAccessor> GetDiList(string source) => DI.GetList(source);

        public static List<DOAccessor> GetDoList(string source) => DO.GetList(source);

        public static List<AIAccessor> GetAiList(string source) => AI.GetList(source);

        public static List<AOAccessor> GetAoList(string source) => AO.GetList(source);

        internal static bool CanSetDo(string name, bool value, out string reason)
        {
            return Singleton<IoManager>.Instance.CanSetDo(name, value, out reason);
        }
    }

    /// <summary>Points by name (null for a name no IO map holds) and by provider.</summary>
    public class IoTable<T> where T : IoAccessor
    {
        private readonly Dictionary<string, T> _byName = new Dictionary<string, T>();
        private readonly Dictionary<string, List<T>> _bySource = new Dictionary<string, List<T>>();

        public T this[string name]
        {
            get
            {
                lock (_byName)
                    return _byName.TryGetValue(name, out T item) ? item : null;
            }
        }

        public List<T> GetList(string source)
        {
            lock (_byName)
                return _bySource.TryGetValue(source, out List<T> list) ? new List<T>(list) : null;
        }

        internal void Add(string source, List<T> items)
        {
            lock (_byName)
            {
                if (!_bySource.TryGetValue(source, out List<T> list))
                    _bySource[source] = list = new List<T>();
                foreach (T item in items)
                {
                    _byName[item.Name] = item;
                    list.Add(item);
                }
            }
        }
    }
}
