// Stands in for the vendor framework's SCConfigItem (Aitex.Core.RT.SCCore): one setting of System.sccfg with its type, range and current value.
using System;
using System.Globalization;

namespace Aitex.Core.RT.SCCore
{
    public class SCConfigItem
    {
        private object _value;

        public SCConfigItem(string name, string type, string defaultValue, string min, string max)
        {
            Name = name;
            Type = type;
            Min = min;
            Max = max;
            SetValue(defaultValue);
        }

        /// <summary>The dotted key, e.g. System.PMAIsInstalled.</summary>
        public string Name { get; }

        /// <summary>Bool, Integer, Double or String.</summary>
        public string Type { get; }

        public string Min { get; }

        public string Max { get; }

        public double Value => DoubleValue;

        public double DoubleValue
        {
            get { return Convert.ToDouble(_value, CultureInfo.InvariantCulture); }
            set { SetValue(value); }
        }

        public bool BoolValue => Convert.ToBoolean(_value, CultureInfo.InvariantCulture);

        public int IntValue => Convert.ToInt32(_value, CultureInfo.InvariantCulture);

        /// <summary>The value as its type holds it (what the SC view shows).</summary>
        public object RawValue => _value;

        internal void SetValue(object value)
        {
            switch (Type)
            {
                case "Bool":
                    _value = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                    break;
                case "Integer":
                    _value = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                    break;
                case "Double":
                    _value = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    break;
                default:
                    _value = Convert.ToString(value, CultureInfo.InvariantCulture);
                    break;
            }
        }
    }
}
