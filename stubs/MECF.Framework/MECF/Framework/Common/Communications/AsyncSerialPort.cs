// Stands in for the vendor framework's AsyncSerialPort (MECF.Framework.Common.Communications): a serial line (System.IO.Ports) whose reader thread hands on each message ended by the terminator.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Aitex.Core.RT.Log;

namespace MECF.Framework.Common.Communications
{
    /// <summary>
    /// Received bytes are cut after each terminator; a message, terminator included, goes to OnDataChanged
    /// as ASCII text (isAsciiMode) or to OnBinaryDataChanged as bytes. A failed read or write raises
    /// OnErrorHappened; Open() is false when the port cannot be opened.
    /// </summary>
    public class AsyncSerialPort
    {
        private readonly string _portName;
        private readonly int _baudRate;
        private readonly int _dataBits;
        private readonly Parity _parity;
        private readonly StopBits _stopBits;
        private readonly byte[] _terminator;
        private readonly bool _isAsciiMode;
        private readonly object _locker = new object();
        private SerialPort _port;
        private Thread _reader;
        private volatile bool _running;

        public event Action<string> OnDataChanged;

        public event Action<byte[]> OnBinaryDataChanged;

        public event Action<string> OnErrorHappened;

        public AsyncSerialPort(string port, int baudRate, int dataBits, Parity parity, StopBits stopBits, string terminator = "\r", bool isAsciiMode = true)
        {
            _portName = port;
            _baudRate = baudRate;
            _dataBits = dataBits;
            _parity = parity;
            _stopBits = stopBits;
            _terminator = Encoding.ASCII.GetBytes(terminator);
            _isAsciiMode = isAsciiMode;
        }

        public bool IsOpen => _port != null && _port.IsOpen;

        public bool Open()
        {
            lock (_locker)
            {
                if (IsOpen)
                    return true;
                try
                {
                    _port = new SerialPort(_portName, _baudRate, _parity, _dataBits, _stopBits) { ReadTimeout = 200 };
                    _port.Open();
                }
                catch (Exception ex)
                {
                    LOG.Write($"Serial port {_portName} cannot be opened: {ex.Message}");
                    _port = null;
                    return false;
                }
                _running = true;
                _reader = new Thread(Read) { IsBackground = true, Name = _portName };
                _reader.Start();
                return true;
            }
        }

        public bool Close()
        {
            lock (_locker)
            {
                _running = false;
                try
                {
                    _port?.Close();
                }
                catch (Exception ex)
                {
                    LOG.Write(ex, $"Serial port {_portName} close");
                }
                _port = null;
            }
            if (_reader != null && _reader != Thread.CurrentThread)
                _reader.Join(1000);
            _reader = null;
            return true;
        }

        public bool Write(string message)
        {
            return Write(Encoding.ASCII.GetBytes(message));
        }

        public bool Write(byte[] data)
        {
            lock (_locker)
            {
                if (!IsOpen)
                    return false;
                try
                {
                    _port.Write(data, 0, data.Length);
                    return true;
                }
                catch (Exception ex)
                {
                    OnErrorHappened?.Invoke(ex.Message);
                    return false;
                }
            }
        }

        private void Read()
        {
            SerialPort port = _port;
            List<byte> message = new List<byte>();
            byte[] buffer = new byte[256];
            while (_running)
            {
                int count;
                try
                {
                    count = port.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception ex)
                {
                    if (_running)
                        OnErrorHappened?.Invoke(ex.Message);
                    return;
                }
                for (int i = 0; i < count; i++)
                {
                    message.Add(buffer[i]);
                    if (!EndsWithTerminator(message))
                        continue;
                    byte[] data = message.ToArray();
                    message.Clear();
                    try
                    {
                        if (_isAsciiMode)
                            OnDataChanged?.Invoke(Encoding.ASCII.GetString(data));
                        else
                            OnBinaryDataChanged?.Invoke(data);
                    }
                    catch (Exception ex)
                    {
                        LOG.Write(ex, $"Serial port {_portName} message handler");
                    }
                }
            }
        }

        private bool EndsWithTerminator(List<byte> message)
        {
            if (_terminator.Length == 0 || message.Count < _terminator.Length)
                return false;
            for (int i = 0; i < _terminator.Length; i++)
            {
                if (message[message.Count - _terminator.Length + i] != _terminator[i])
                    return false;
            }
            return true;
        }
    }
}
