// Stands in for the vendor framework's IO accessors (Aitex.Core.RT.IOCore): one named point of an IO provider's buffer.
namespace Aitex.Core.RT.IOCore
{
    /// <summary>What the IO map says about a point: its place in the map, PLC address and provider.</summary>
    public abstract class IoAccessor
    {
        protected IoAccessor(string name, int index)
        {
            Name = name;
            Index = index;
        }

        /// <summary>{ioModule}.{map name}, e.g. PMA.DI_ATM_Switch.</summary>
        public string Name { get; }

        /// <summary>Position in the provider's block (a bit for DI/DO, a word for AI/AO).</summary>
        public int Index { get; }

        public int IoTableIndex { get; set; }

        public string Addr { get; set; }

        public string Provider { get; set; }

        public int BlockOffset { get; set; }

        public string Description { get; set; }
    }

    public class DIAccessor : IoAccessor
    {
        private readonly bool[] _buffer;
        private readonly bool[] _rawBuffer;

        public DIAccessor(string name, int index, bool[] buffer, bool[] rawBuffer) : base(name, index)
        {
            _buffer = buffer;
            _rawBuffer = rawBuffer;
        }

        public bool Value => _buffer[Index];

        /// <summary>The input as read; setting it overrides the reading until the next poll.</summary>
        public bool RawData
        {
            get { return _rawBuffer[Index]; }
            set { _rawBuffer[Index] = value; }
        }
    }

    public class DOAccessor : IoAccessor
    {
        private readonly bool[] _buffer;

        public DOAccessor(string name, int index, bool[] buffer) : base(name, index)
        {
            _buffer = buffer;
        }

        /// <summary>Setting it writes without the interlock; SetValue checks it.</summary>
        public bool Value
        {
            get { return _buffer[Index]; }
            set { _buffer[Index] = value; }
        }

        /// <summary>Writes value unless Config/Interlock.*.xml forbids it; false with the reason then.</summary>
        public bool SetValue(bool value, out string reason)
        {
            if (!IO.CanSetDo(Name, value, out reason))
                return false;
            _buffer[Index] = value;
            return true;
        }
    }

    public class AIAccessor : IoAccessor
    {
        public AIAccessor(string name, int index, short[] buffer) : base(name, index)
        {
            Buffer = buffer;
        }

        public short[] Buffer { get; }

        public short Value => Buffer[Index];
    }

    public class AOAccessor : IoAccessor
    {
        public AOAccessor(string name, int index, short[] buffer) : base(name, index)
        {
            Buffer = buffer;
        }

        public short[] Buffer { get; }

        public short Value
        {
            get { return Buffer[Index]; }
            set { Buffer[Index] = value; }
        }
    }
}
