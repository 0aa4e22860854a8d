// Stands in for the vendor framework's view-model bases (Aitex.Core.UI.MVVM): change notices, and polling on a timer while a view shows.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using Aitex.Core.Util;

namespace Aitex.Core.UI.MVVM
{
    /// <summary>An object a view binds to: it tells the view which property changed.</summary>
    public class NotifiableItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void InvokePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>Calls Poll() on its own thread every PollIntervalMs while the timer is enabled (while the view shows).</summary>
    public abstract class TimerViewModelBase : NotifiableItem
    {
        public const int PollIntervalMs = 500;

        private readonly PeriodicJob _timer;

        protected TimerViewModelBase(string name)
        {
            _timer = new PeriodicJob(PollIntervalMs, () =>
            {
                Poll();
                return true;
            }, name, false, true);
        }

        public void EnableTimer(bool enable)
        {
            if (enable)
                _timer.Start();
            else
                _timer.Stop();
        }

        protected abstract void Poll();
    }

    /// <summary>
    /// Each tick reads the keys of its [Subscription(key)] properties through PollDataFunction, sets the properties
    /// whose value changed and raises PropertyChanged for them.
    /// </summary>
    public abstract class SubscriptionViewModelBase : TimerViewModelBase
    {
        private readonly Dictionary<string, PropertyInfo> _subscriptions = new Dictionary<string, PropertyInfo>();

        protected SubscriptionViewModelBase(string name) : base(name)
        {
            foreach (PropertyInfo property in GetType().GetProperties())
            {
                SubscriptionAttribute subscription = property.GetCustomAttribute<SubscriptionAttribute>();
                if (subscription?.Key != null && property.CanWrite)
                    _subscriptions[subscription.Key] = property;
            }
        }

        public Func<IEnumerable<string>, Dictionary<string, object>> PollDataFunction { get; set; }

        protected override void Poll()
        {
            Dictionary<string, object> values = PollDataFunction?.Invoke(_subscriptions.Keys);
            if (values == null)
                return;
            foreach (KeyValuePair<string, object> value in values)
            {
                if (!_subscriptions.TryGetValue(value.Key, out PropertyInfo property))
                    continue;
                Type type = property.PropertyType;
                object converted = value.Value == null || type.IsInstanceOfType(value.Value) ? value.Value
                    : type == typeof(string) ? Convert.ToString(value.Value, CultureInfo.InvariantCulture)
                    : Convert.ChangeType(value.Value, type, CultureInfo.InvariantCulture);
                if (Equals(property.GetValue(this), converted))
                    continue;
                property.SetValue(this, converted);
                InvokePropertyChanged(property.Name);
            }
        }
    }
}
