// Stands in for the vendor framework's logging (Aitex.Core.RT.Log): LOG writes to a daily file under the log folder and echoes to standard error.
using System;
using System.IO;
using System.Text;
using Aitex.Common.Util;
using Aitex.Core.Util;

namespace Aitex.Core.RT.Log
{
    public static class LOG
    {
        public static void Info(string message)
        {
            Singleton<LogManager>.Instance.Write("INFO", message);
        }

        public static void Write(string message)
        {
            Singleton<LogManager>.Instance.Write("INFO", message);
        }

        public static void Write(Exception ex, string message = null, int stackLevel = 0)
        {
            Singleton<LogManager>.Instance.Write("ERROR", message == null ? ex.ToString() : message + ": " + ex);
        }

        public static void Error(string message, Exception ex = null)
        {
            Singleton<LogManager>.Instance.Write("ERROR", ex == null ? message : message + ": " + ex);
        }
    }

    public class LogManager
    {
        private readonly object _locker = new object();
        private StreamWriter _writer;

        public void Initialize()
        {
            Directory.CreateDirectory(PathManager.GetLogDir());
            string file = Path.Combine(PathManager.GetLogDir(), $"{DateTime.Now:yyyyMMdd}.log");
            lock (_locker)
            {
                _writer?.Dispose();
                _writer = new StreamWriter(file, true, Encoding.UTF8) { AutoFlush = true };
            }
        }

        public void Terminate()
        {
            lock (_locker)
            {
                _writer?.Dispose();
                _writer = null;
            }
        }

        internal void Write(string level, string message)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
            lock (_locker)
            {
                _writer?.WriteLine(line);
                Console.Error.WriteLine(line);
            }
        }
    }
}
