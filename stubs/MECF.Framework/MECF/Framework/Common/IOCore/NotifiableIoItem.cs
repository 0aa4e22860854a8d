// Stands in for the vendor framework's NotifiableIoItem (MECF.Framework.Common.IOCore): one IO point as the IO view shows it.
using Aitex.Core.UI.MVVM;

namespace MECF.Framework.Common.IOCore
{
    public class NotifiableIoItem : NotifiableItem
    {
        private bool _boolValue;
        private short _shortValue;

        public string Name { get; set; }

        public int Index { get; set; }

        public string Description { get; set; }

        public string Address { get; set; }

        /// <summary>A DI or DO's value; a change raises PropertyChanged.</summary>
        public bool BoolValue
        {
            get { return _boolValue; }
            set
            {
                if (_boolValue == value)
                    return;
                _boolValue = value;
                InvokePropertyChanged(nameof(BoolValue));
            }
        }

        /// <summary>An AI or AO's value; a change raises PropertyChanged.</summary>
        public short ShortValue
        {
            get { return _shortValue; }
            set
            {
                if (_shortValue == value)
                    return;
                _shortValue = value;
                InvokePropertyChanged(nameof(ShortValue));
            }
        }
    }
}
