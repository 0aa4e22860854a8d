// Stands in for the vendor framework's IO provider base (MECF.Framework.RT.Core.IoProviders): a poll thread that reads inputs into and writes outputs from the IO buffer.
using System;
using System.Collections.Generic;
using System.Xml;
using Aitex.Core.Util;

namespace MECF.Framework.RT.Core.IoProviders
{
    public enum IoProviderStateEnum
    {
        Uninitialized,
        Opened,
    }

    public enum IoType
    {
        DI,
        DO,
        AI,
        AO,
    }

    /// <summary>One buffer block of a provider: Size points of Type, keyed by Offset.</summary>
    public class IoBlockItem
    {
        public IoType Type { get; set; }

        public int Offset { get; set; }

        public int Size { get; set; }
    }

    /// <summary>The buffers the providers fill and the IO maps that name their points.</summary>
    public interface IIoBuffer
    {
        void SetBufferBlock(string source, List<IoBlockItem> lstBlocks);

        Dictionary<int, bool[]> GetDiBuffer(string source);

        Dictionary<int, bool[]> GetDoBuffer(string source);

        Dictionary<int, short[]> GetAiBuffer(string source);

        Dictionary<int, short[]> GetAoBuffer(string source);

        void SetIoMap(string source, int blockOffset, List<Aitex.Core.RT.IOCore.DIAccessor> items);

        void SetIoMap(string source, int blockOffset, List<Aitex.Core.RT.IOCore.DOAccessor> items);

        void SetIoMap(string source, int blockOffset, List<Aitex.Core.RT.IOCore.AIAccessor> items);

        void SetIoMap(string source, int blockOffset, List<Aitex.Core.RT.IOCore.AOAccessor> items);
    }

    /// <summary>
    /// A subclass connects in Open() (and calls SetState(Opened)), reads and writes its blocks; each poll
    /// (the job _thread made by Initialize, started by Start) opens it if needed, copies the inputs into the
    /// buffer and writes the outputs. A failed read (null) marks it Uninitialized, so the next poll reconnects.
    /// </summary>
    public abstract class IoProvider
    {
        protected string _source;
        protected IIoBuffer _buffer;
        protected XmlElement _nodeParameter;
        protected List<IoBlockItem> _blockSections;
        protected PeriodicJob _thread;

        public string Module { get; set; }

        public string Name { get; set; }

        public IoProviderStateEnum State { get; set; }

        public abstract void Initialize(string module, string name, List<IoBlockItem> lstBuffers, IIoBuffer buffer, XmlElement nodeParameter, string ioMappingPathFile, string ioModule);

        public void Start()
        {
            _thread?.Start();
        }

        public void Stop()
        {
            _thread?.Stop();
            Close();
            SetState(IoProviderStateEnum.Uninitialized);
        }

        protected void SetState(IoProviderStateEnum state)
        {
            State = state;
        }

        protected bool OnTimer()
        {
            if (State != IoProviderStateEnum.Opened)
            {
                Open();
                if (State != IoProviderStateEnum.Opened)
                    return true;
            }
            foreach (IoBlockItem block in _blockSections)
            {
                switch (block.Type)
                {
                    case IoType.DI:
                        if (!CopyIn(ReadDi(block.Offset, block.Size), _buffer.GetDiBuffer(_source)[block.Offset]))
                            return true;
                        break;
                    case IoType.AI:
                        if (!CopyIn(ReadAi(block.Offset, block.Size), _buffer.GetAiBuffer(_source)[block.Offset]))
                            return true;
                        break;
                    case IoType.DO:
                        WriteDo(block.Offset, _buffer.GetDoBuffer(_source)[block.Offset]);
                        break;
                    case IoType.AO:
                        WriteAo(block.Offset, _buffer.GetAoBuffer(_source)[block.Offset]);
                        break;
                }
            }
            return true;
        }

        /// <summary>Copies what was read into the buffer; a failed read (null) marks the provider Uninitialized.</summary>
        private bool CopyIn<T>(T[] read, T[] buffer)
        {
            if (read == null)
            {
                SetState(IoProviderStateEnum.Uninitialized);
                return false;
            }
            Array.Copy(read, buffer, Math.Min(read.Length, buffer.Length));
            return true;
        }

        protected abstract void SetParameter(XmlElement nodeParameter);

        protected abstract void Open();

        protected abstract void Close();

        protected abstract bool[] ReadDi(int offset, int size);

        protected abstract short[] ReadAi(int offset, int size);

        protected abstract void WriteDo(int offset, bool[] buffer);

        protected abstract void WriteAo(int offset, short[] buffer);
    }
}
