using System;
using System.IO;

namespace Model.Log
{
    /// <summary>
    /// Appends one line a call, with time and level, to a file. Safe to share between threads.
    /// </summary>
    public class Log
    {
        static readonly object FileLock = new object();
        readonly string _file;

        public Log(string file)
        {
            _file = file;
        }

        public void LogTrace(string format, params object[] args) => Write("TRACE", format, args);
        public void LogDebug(string format, params object[] args) => Write("DEBUG", format, args);
        public void LogError(string format, params object[] args) => Write("ERROR", format, args);
        public void LogFatal(string format, params object[] args) => Write("FATAL", format, args);

        void Write(string level, string format, object[] args)
        {
            // A message passed alone, such as an exception's, may hold braces of its own.
            var message = args.Length == 0 ? format : string.Format(format, args);
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
            lock (FileLock)
            {
                File.AppendAllText(_file, line);
            }
        }
    }
}
