/*
 * Writes timestamped lines to a single log file through a lazily created singleton. Every public
 * method funnels into one of two LogAppend overloads. Under a lock, these build a line from local
 * time, level and optionally a type name. WriteString then opens the file in append mode, writes
 * that line and closes the file. Write failures go to Trace and are never passed back to the
 * caller.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace EM130ContentProvider
{
    public sealed class Log
    {
        /// <summary>
        /// Only the level names appear in output, and no level is filtered out.
        /// </summary>
        private enum LogLevel
        {
            Info = 0,
            Warning = 1,
            Debug = 2,
            Error = 3
        }

        private readonly string _savePath;
        private readonly string _logFileName;
        private const string _logFileBaseName = "EM130ContentProvider";

        /// <summary>
        /// Lazy&lt;T&gt; with default settings creates the instance once, even under concurrent
        /// first access.
        /// </summary>
        private static readonly Lazy<Log> _lazy = new Lazy<Log>(() => new Log());

        public static Log Instance => _lazy.Value;

        readonly object _logLock = new object();

        /// <summary>
        /// Creates the log directory when it is missing. An exception here propagates from the
        /// first Instance access.
        /// </summary>
        private Log()
        {
            var logPath = EM130Common.Constants.LogsDirectory;
            if (!Directory.Exists(logPath))
            {
                Directory.CreateDirectory(logPath);
            }
            _savePath = logPath;
            _logFileName = _logFileBaseName + EM130Common.Constants.LogFileExtension;
        }

        public void Info<T>(string message) where T : class
        {
            LogAppend(LogLevel.Info, typeof(T), message);
        }

        public void Info(string message)
        {
            LogAppend(LogLevel.Info, message);
        }

        /// <summary>
        /// Conditional("DEBUG") removes these calls, argument evaluation included, from builds
        /// without DEBUG defined.
        /// </summary>
        [Conditional("DEBUG")]
        public void Debug<T>(string message) where T : class
        {
            LogAppend(LogLevel.Debug, typeof(T), message);
        }

        [Conditional("DEBUG")]
        public void Debug(string message)
        {
            LogAppend(LogLevel.Debug, message);
        }

        public void Warning<T>(string message) where T : class
        {
            LogAppend(LogLevel.Warning, typeof(T), message);
        }

        public void Warning(string message)
        {
            LogAppend(LogLevel.Warning, message);
        }

        public void Error<T>(string message) where T : class
        {
            LogAppend(LogLevel.Error, typeof(T), message);
        }

        public void Error(string message)
        {
            LogAppend(LogLevel.Error, message);
        }

        /// <summary>
        /// The exception's ToString text follows the message on a new line.
        /// </summary>
        public void Error<T>(string message, Exception exception) where T : class
        {
            LogAppend(LogLevel.Error, typeof(T), $"{message + Environment.NewLine}{exception}");
        }

        public void Error(string message, Exception exception)
        {
            LogAppend(LogLevel.Error, $"{message + Environment.NewLine}{exception}");
        }
        
        private void LogAppend(LogLevel logLevel, Type type, string message)
        {
            // The lock keeps lines from concurrent threads from interleaving and serializes the
            // file opens.
            lock (_logLock)
            {
                // The timestamp uses local time with milliseconds after a colon, followed by the
                // level and the type's short name.
                var logMessage = $"[{DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss:fff")}][{logLevel.ToString()}][{type.Name}] {message}";

                WriteString(logMessage);
            }
        }
        
        private void LogAppend(LogLevel logLevel, string message)
        {
            lock (_logLock)
            {
                var logMessage = $"[{DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss:fff")}][{logLevel.ToString()}] {message}";

                WriteString(logMessage);
            }
        }

        private void WriteString(string data)
        {
            try
            {
                // StreamWriter in append mode creates a missing file, and the file is reopened for
                // every line.
                using (var file = new StreamWriter(Path.Combine(_savePath, _logFileName), true))
                {
                    file.WriteLine(data);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.ToString());
            }
        }
    }
}
