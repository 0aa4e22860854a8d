// Stands in for the vendor framework's IoManager (MECF.Framework.RT.Core.IoProviders): the IO buffers and maps of all providers, and the DO interlock of Config/Interlock.*.xml.
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Aitex.Core.RT.IOCore;
using Aitex.Core.RT.Log;

namespace MECF.Framework.RT.Core.IoProviders
{
    /// <summary>
    /// Interlock file: &lt;Interlock&gt; holding &lt;Action do="NAME" value="true|false"&gt; with &lt;Limit di|do="NAME" value tip/&gt;
    /// children: writing value to the DO with SetValue needs every limit to hold. Names are IO map names without
    /// the module prefix; the rule applies to each module, its limits read in the same module.
    /// </summary>
    public class IoManager : IIoBuffer
    {
        private class Limit
        {
            public bool IsDo;
            public string Name;
            public bool Value;
            public string Tip;
        }

        private readonly Dictionary<string, Dictionary<int, bool[]>> _di = new Dictionary<string, Dictionary<int, bool[]>>();
        private readonly Dictionary<string, Dictionary<int, bool[]>> _do = new Dictionary<string, Dictionary<int, bool[]>>();
        private readonly Dictionary<string, Dictionary<int, short[]>> _ai = new Dictionary<string, Dictionary<int, short[]>>();
        private readonly Dictionary<string, Dictionary<int, short[]>> _ao = new Dictionary<string, Dictionary<int, short[]>>();
        private readonly Dictionary<string, List<Limit>> _interlocks = new Dictionary<string, List<Limit>>();

        internal IoTable<DIAccessor> DiTable { get; } = new IoTable<DIAccessor>();

        internal IoTable<DOAccessor> DoTable { get; } = new IoTable<DOAccessor>();

        internal IoTable<AIAccessor> AiTable { get; } = new IoTable<AIAccessor>();

        internal IoTable<AOAccessor> AoTable { get; } = new IoTable<AOAccessor>();

        public void Initialize(string interlockFile)
        {
            if (!File.Exists(interlockFile))
            {
                LOG.Error($"Interlock file {interlockFile} not found, DO writes are not checked");
                return;
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(interlockFile);
            lock (_interlocks)
            {
                _interlocks.Clear();
                foreach (XmlElement action in doc.SelectNodes("/Interlock/Action"))
                {
                    List<Limit> limits = new List<Limit>();
                    foreach (XmlElement limit in action.SelectNodes("Limit"))
                    {
                        bool isDo = limit.HasAttribute("do");
                        limits.Add(new Limit
                        {
                            IsDo = isDo,
                            Name = limit.GetAttribute(isDo ? "do" : "di"),
                            Value = bool.Parse(limit.GetAttribute("value")),
                            Tip = limit.GetAttribute("tip"),
                        });
                    }
                    _interlocks[action.GetAttribute("do") + "=" + bool.Parse(action.GetAttribute("value"))] = limits;
                }
            }
        }

        internal bool CanSetDo(string name, bool value, out string reason)
        {
            reason = string.Empty;
            int dot = name.IndexOf('.');
            string module = dot < 0 ? "" : name.Substring(0, dot + 1);
            List<Limit> limits;
            lock (_interlocks)
            {
                if (!_interlocks.TryGetValue(name.Substring(dot + 1) + "=" + value, out limits))
                    return true;
            }
            foreach (Limit limit in limits)
            {
                IoAccessor io = limit.IsDo ? DoTable[module + limit.Name] : DiTable[module + limit.Name];
                bool? actual = io is DOAccessor d ? d.Value : io is DIAccessor i ? i.Value : (bool?)null;
                if (actual != limit.Value)
                {
                    reason = string.IsNullOrEmpty(limit.Tip) ? $"Interlock: {name}={value} needs {module}{limit.Name}={limit.Value}" : limit.Tip;
                    LOG.Write(reason);
                    return false;
                }
            }
            return true;
        }

        public void SetBufferBlock(string source, List<IoBlockItem> lstBlocks)
        {
            lock (_di)
            {
                _di[source] = new Dictionary<int, bool[]>();
                _do[source] = new Dictionary<int, bool[]>();
                _ai[source] = new Dictionary<int, short[]>();
                _ao[source] = new Dictionary<int, short[]>();
                foreach (IoBlockItem block in lstBlocks)
                {
                    switch (block.Type)
                    {
                        case IoType.DI:
                            _di[source][block.Offset] = new bool[block.Size];
                            break;
                        case IoType.DO:
                            _do[source][block.Offset] = new bool[block.Size];
                            break;
                        case IoType.AI:
                            _ai[source][block.Offset] = new short[block.Size];
                            break;
                        case IoType.AO:
                            _ao[source][block.Offset] = new short[block.Size];
                            break;
                    }
                }
            }
        }

        public Dictionary<int, bool[]> GetDiBuffer(string source)
        {
            lock (_di)
                return _di.TryGetValue(source, out var buffer) ? buffer : null;
        }

        public Dictionary<int, bool[]> GetDoBuffer(string source)
        {
            lock (_di)
                return _do.TryGetValue(source, out var buffer) ? buffer : null;
        }

        public Dictionary<int, short[]> GetAiBuffer(string source)
        {
            lock (_di)
                return _ai.TryGetValue(source, out var buffer) ? buffer : null;
        }

        public Dictionary<int, short[]> GetAoBuffer(string source)
        {
            lock (_di)
                return _ao.TryGetValue(source, out var buffer) ? buffer : null;
        }

        public void SetIoMap(string source, int blockOffset, List<DIAccessor> items)
        {
            DiTable.Add(source, items);
        }

        public void SetIoMap(string source, int blockOffset, List<DOAccessor> items)
        {
            DoTable.Add(source, items);
        }

        public void SetIoMap(string source, int blockOffset, List<AIAccessor> items)
        {
            AiTable.Add(source, items);
        }

        public void SetIoMap(string source, int blockOffset, List<AOAccessor> items)
        {
            AoTable.Add(source, items);
        }
    }
}
