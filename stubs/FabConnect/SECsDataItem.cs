// Stands in for the FabConnect SECS/GEM library: the SECS data items of a message body.
using System;
using System.Collections.Generic;

namespace FabConnect.SecsGemInterface.Common
{
    public enum SECsFormat
    {
        List,
        ASCII,
    }

    /// <summary>
    /// Value formats of the variables in the equipment model.
    /// </summary>
    public enum SECSFormats
    {
        List,
        ASCII,
        Boolean,
    }

    public class SECsEventArgs : EventArgs
    {
    }

    /// <summary>
    /// One item of a message body: a named value, or a list of items.
    /// </summary>
    public class SECsDataItem
    {
        private readonly List<SECsDataItem> _items = new List<SECsDataItem>();

        public SECsDataItem(SECsFormat format)
        {
            Format = format;
        }

        public string Name { get; private set; }

        public object Value { get; private set; }

        public SECsFormat Format { get; private set; }

        public int Count
        {
            get { return _items.Count; }
        }

        public SECsDataItem this[int index]
        {
            get { return _items[index]; }
        }

        public SECsDataItem AddList()
        {
            SECsDataItem list = new SECsDataItem(SECsFormat.List);
            _items.Add(list);
            return list;
        }

        public void Add(string name, object value, SECsFormat format)
        {
            _items.Add(new SECsDataItem(format) { Name = name, Value = value });
        }

        public void Add(string name, string value)
        {
            Add(name, value, SECsFormat.ASCII);
        }

        public void Clear()
        {
            _items.Clear();
        }

        public override string ToString()
        {
            return Format == SECsFormat.List ? string.Join(",", _items) : Convert.ToString(Value);
        }
    }
}
