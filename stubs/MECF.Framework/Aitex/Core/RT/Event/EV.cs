// Stands in for the vendor framework's event centre (Aitex.Core.RT.Event): EV posts logs and the events of Config/EventDefine.xml; alarms raise EventManager.OnAlarmEvent.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Xml;
using Aitex.Core.RT.Log;
using Aitex.Core.Util;

namespace Aitex.Core.RT.Event
{
    public static class EV
    {
        public static void PostInfoLog(string module, string message)
        {
            Singleton<EventManager>.Instance.Post(new EventItem("InfoLog") { Level = EventLevel.Information, Source = module, Description = message });
        }

        public static void PostWarningLog(string module, string message)
        {
            Singleton<EventManager>.Instance.Post(new EventItem("WarningLog") { Level = EventLevel.Warning, Source = module, Description = message });
        }

        public static void PostAlarmLog(string module, string message)
        {
            Singleton<EventManager>.Instance.Post(new EventItem("AlarmLog") { Level = EventLevel.Alarm, Source = module, Description = message });
        }

        public static void PostPopDialogMessage(EventLevel level, string title, string message)
        {
            Singleton<EventManager>.Instance.Post(new EventItem("PopDialog") { Level = level, Source = "System", Description = title + ": " + message });
        }

        /// <summary>Posts the event defined under the enum member's name, its description filled with args.</summary>
        public static void PostMessage(string module, EventEnum eventEnum, params object[] args)
        {
            Singleton<EventManager>.Instance.PostDefined(module, eventEnum.ToString(), args);
        }

        public static void Subscribe(EventItem item)
        {
            Singleton<EventManager>.Instance.Subscribe(item);
        }

        /// <summary>The latest alarms, oldest first.</summary>
        public static List<EventItem> GetAlarmEvent()
        {
            return Singleton<EventManager>.Instance.GetAlarms();
        }
    }

    /// <summary>
    /// EventDefine.xml: &lt;EventDefine&gt; holding &lt;Event Id Name Level Description /&gt;, Level one of EventLevel,
    /// Description a format string filled with the posted args.
    /// </summary>
    public class EventManager
    {
        private const int MaxAlarms = 100;
        private readonly ConcurrentDictionary<string, EventItem> _definitions = new ConcurrentDictionary<string, EventItem>();
        private readonly LinkedList<EventItem> _alarms = new LinkedList<EventItem>();

        public event Action<EventItem> OnAlarmEvent;

        public void Initialize(string eventDefineFile)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(eventDefineFile);
            foreach (XmlElement node in doc.SelectNodes("/EventDefine/Event"))
            {
                Subscribe(new EventItem(node.GetAttribute("Name"))
                {
                    Id = int.Parse(node.GetAttribute("Id")),
                    Level = (EventLevel)Enum.Parse(typeof(EventLevel), node.GetAttribute("Level")),
                    Description = node.GetAttribute("Description"),
                });
            }
        }

        public void Terminate()
        {
            OnAlarmEvent = null;
        }

        internal void Subscribe(EventItem item)
        {
            _definitions[item.Name] = item;
        }

        internal void PostDefined(string module, string name, object[] args)
        {
            if (!_definitions.TryGetValue(name, out EventItem definition))
            {
                LOG.Error($"Event {name} posted by {module} is not defined");
                return;
            }
            Post(new EventItem(name)
            {
                Id = definition.Id,
                Level = definition.Level,
                Source = module,
                Description = string.Format(definition.Description, args),
            });
        }

        internal void Post(EventItem item)
        {
            Singleton<LogManager>.Instance.Write(item.Level == EventLevel.Information ? "INFO" : item.Level == EventLevel.Warning ? "WARN" : "ALARM",
                $"[{item.Source}] {item.Description}");
            if (item.Level != EventLevel.Alarm)
                return;
            lock (_alarms)
            {
                _alarms.AddLast(item);
                if (_alarms.Count > MaxAlarms)
                    _alarms.RemoveFirst();
            }
            OnAlarmEvent?.Invoke(item);
        }

        internal List<EventItem> GetAlarms()
        {
            lock (_alarms)
                return new List<EventItem>(_alarms);
        }
    }
}
