// Stands in for the vendor framework's event types (Aitex.Core.RT.Event): EventItem, EventLevel and the EventEnum names posted with EV.PostMessage.
namespace Aitex.Core.RT.Event
{
    public enum EventLevel
    {
        Information,
        Warning,
        Alarm,
    }

    /// <summary>The events of Config/EventDefine.xml that the code posts by name.</summary>
    public enum EventEnum
    {
        DefaultWarning,
        DefaultAlarm,
        DefaultParameterChanged,
        WaferCreate,
        WaferDelete,
    }

    public class EventItem
    {
        public EventItem(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public int Id { get; set; }

        public EventLevel Level { get; set; }

        /// <summary>The module that posted it (PMA, System, ...).</summary>
        public string Source { get; set; }

        /// <summary>In a definition the text with {0}.. places; in a posted event the text filled in.</summary>
        public string Description { get; set; }
    }
}
