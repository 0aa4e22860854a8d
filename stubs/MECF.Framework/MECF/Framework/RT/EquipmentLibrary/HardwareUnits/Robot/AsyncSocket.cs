// Stands in for the vendor framework's AsyncSocket (MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robot): a TCP client for a text protocol, used by the EFEM link.
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Aitex.Core.RT.Log;

namespace MECF.Framework.RT.EquipmentLibrary.HardwareUnits.Robot
{
    /// <summary>A failure of the link (logged by the socket).</summary>
    public class ErrorEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Connect("host:port") connects in the background and then reads; each message that ends with the newline
    /// string is handed to OnDataChanged without it. Write sends
    /// the text as given. Failures are logged and raised on OnErrorHappened; the socket does not reconnect.
    /// </summary>
    public class AsyncSocket
    {
        private readonly string _newLine;
        private readonly StringBuilder _received = new StringBuilder();
        private NetworkStream _stream;
        private string _address;

        public event Action<string> OnDataChanged;
        public event Action<ErrorEventArgs> OnErrorHappened;

        public AsyncSocket(string address, string newLine = "\r")
        {
            _address = address;
            _newLine = newLine;
        }

        public void Connect(string address)
        {
            _address = address;
            new Thread(Run) { IsBackground = true, Name = "AsyncSocket " + address }.Start();
        }

        public bool Write(string message)
        {
            NetworkStream stream = _stream;
            if (stream == null)
            {
                Fail($"not connected to {_address}, can not send {message}");
                return false;
            }
            try
            {
                byte[] data = Encoding.ASCII.GetBytes(message);
                lock (this)
                    stream.Write(data, 0, data.Length);
                return true;
            }
            catch (Exception ex)
            {
                Fail($"send to {_address} failed: {ex.Message}");
                return false;
            }
        }

        private void Run()
        {
            byte[] buffer = new byte[4096];
            try
            {
                int colon = _address.LastIndexOf(':');
                TcpClient client = new TcpClient();
                client.Connect(_address.Substring(0, colon), int.Parse(_address.Substring(colon + 1)));
                _stream = client.GetStream();
                LOG.Info($"Connected to {_address}");
                int count;
                while ((count = _stream.Read(buffer, 0, buffer.Length)) > 0)
                    Received(Encoding.ASCII.GetString(buffer, 0, count));
                Fail($"{_address} closed the connection");
            }
            catch (Exception ex)
            {
                Fail($"connection to {_address} failed: {ex.Message}");
            }
            _stream = null;
        }

        private void Received(string text)
        {
            _received.Append(text);
            string all = _received.ToString();
            int start = 0;
            int end;
            while ((end = all.IndexOf(_newLine, start, StringComparison.Ordinal)) >= 0)
            {
                Deliver(all.Substring(start, end - start));
                start = end + _newLine.Length;
            }
            _received.Remove(0, start);
        }

        private void Deliver(string message)
        {
            try
            {
                OnDataChanged?.Invoke(message);
            }
            catch (Exception ex)
            {
                LOG.Write(ex, $"handling [{message}] from {_address}");
            }
        }

        private void Fail(string reason)
        {
            LOG.Error(reason);
            OnErrorHappened?.Invoke(new ErrorEventArgs());
        }
    }
}
