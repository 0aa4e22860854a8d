// Stands in for the serial line of one RS-232 device: a pty pair made by socat, the device end opened with SerialPort.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace Simulator
{
    /// <summary>
    /// Base of the serial stand-ins. The RT opens <see cref="Path"/>; the stand-in opens Path + ".sim".
    /// Incoming bytes are cut into commands at '\r' ('\n' is dropped) and handed to <see cref="OnCommand"/>.
    /// A new serial device is one subclass answering its commands, added to <see cref="PmSim.Devices"/>.
    /// </summary>
    public abstract class SerialSim
    {
        private readonly object _writeLock = new object();
        private Process _socat;
        private SerialPort _port;
        private Thread _reader;
        private volatile bool _running;

        public string Module { get; }
        public string Name { get; }

        /// <summary>The path the RT opens (its SC port setting).</summary>
        public string Path { get; }
        public string SimPath => Path + ".sim";

        /// <summary>Told about each command received, except the periodic polls.</summary>
        public Action<string> Log { get; set; }

        protected SerialSim(string module, string name, string path)
        {
            Module = module;
            Name = name;
            Path = path;
        }

        public virtual void Start()
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
            Unlink(Path);
            Unlink(SimPath);
            _socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,raw,echo=0,link={Path} pty,raw,echo=0,link={SimPath}") { UseShellExecute = false });
            for (int i = 0; i < 100 && !(File.Exists(Path) && File.Exists(SimPath)); i++)
                Thread.Sleep(50);
            if (!File.Exists(SimPath))
                throw new IOException("socat did not make " + SimPath);

            _port = new SerialPort(SimPath, 9600, Parity.None, 8, StopBits.One) { ReadTimeout = 200 };
            _port.Open();
            _running = true;
            _reader = new Thread(ReadLoop) { IsBackground = true, Name = Module + "." + Name };
            _reader.Start();
        }

        public virtual void Stop()
        {
            _running = false;
            _reader?.Join(1000);
            try
            {
                _port?.Close();
            }
            catch (Exception)
            {
            }
            if (_socat != null && !_socat.HasExited)
            {
                _socat.Kill();
                _socat.WaitForExit(2000);
            }
            _socat?.Dispose();
            _socat = null;
            Unlink(Path);
            Unlink(SimPath);
        }

        private static void Unlink(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (IOException)
            {
            }
        }

        private void ReadLoop()
        {
            var buf = new byte[256];
            var line = new StringBuilder();
            while (_running)
            {
                int n;
                try
                {
                    n = _port.Read(buf, 0, buf.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception)
                {
                    if (!_running)
                        break;
                    Thread.Sleep(100);
                    continue;
                }
                for (int i = 0; i < n; i++)
                {
                    char c = (char)buf[i];
                    if (c == '\r')
                    {
                        Handle(line.ToString());
                        line.Clear();
                    }
                    else if (c != '\n')
                    {
                        line.Append(c);
                    }
                }
            }
        }

        private void Handle(string cmd)
        {
            try
            {
                OnCommand(cmd);
            }
            catch (Exception ex)
            {
                Log?.Invoke($"{Module}.{Name}: {ex.Message}");
            }
        }

        /// <summary>One command as the driver sent it, without its '\r'.</summary>
        protected abstract void OnCommand(string cmd);

        protected void LogCommand(string cmd)
        {
            if (cmd != "")
                Log?.Invoke($"{Module}.{Name} <- {cmd}");
        }

        /// <summary>Sends one reply in a single write.</summary>
        protected void Send(byte[] data)
        {
            lock (_writeLock)
            {
                if (_port != null && _port.IsOpen)
                    _port.Write(data, 0, data.Length);
            }
        }

        protected void Send(string text) => Send(Encoding.ASCII.GetBytes(text));
    }
}
