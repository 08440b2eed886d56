/*
 * Appends timestamped, level-tagged lines to one log file in the module's common application data
 * Logs folder through a lazily created singleton. Info, Warning and Error messages are formatted
 * under a lock and written by reopening the file in append mode for each line. Debug writes
 * nothing.
 */
using System;
using System.IO;

namespace Brimeto.Empower.EM940
{
   public sealed class Log
   {
      private readonly string _savePath;
      private readonly string _logFileName;

      private const string _logFileBaseName = "EM940ContentProvider-log";

      private enum LogLevel
      {
         Info,
         Debug,
         Warning,
         Error,
      }

      /// <summary>
      /// Lazy's default thread-safe mode builds one instance even when several threads log first at
      /// the same time.
      /// </summary>
      private static readonly Lazy<Log> _lazy = new Lazy<Log>(() => new Log());
      public static Log Instance => _lazy.Value;

      private readonly object _logLock = new object();

      /// <summary>
      /// Creates the Logs directory if it is missing, the first time Instance is read.
      /// </summary>
      private Log()
      {
         string savePath  = Constants.LogsDirectory;
         if (!Directory.Exists(savePath))
         {
            Directory.CreateDirectory(savePath);
         }
         _savePath = savePath;
         _logFileName = _logFileBaseName + Constants.LogFileExtension;
      }

      public void Info(string message)
      {
         this.LogAppend(LogLevel.Info, message);
      }

      /// <summary>
      /// Returns without writing, so every Debug call in the provider leaves no trace in the file.
      /// </summary>
      public void Debug(string message)
      {
      }

      public void Warning(string message)
      {
         this.LogAppend(LogLevel.Warning, message);
      }

      public void Error(string message)
      {
         this.LogAppend(LogLevel.Error, message);
      }

      public void Error(string message, Exception exception)
      {
         // The message is followed by a newline and then the exception's full text.
         this.LogAppend(LogLevel.Error, string.Format("{0}{1}", message + Environment.NewLine, exception));
      }

      private void LogAppend(LogLevel logLevel, string message)
      {
         lock (_logLock)
         {
            string logMessage = string.Format(
                       "[{0}][{1}] {2}",
                       DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss:fff"),
                       logLevel.ToString(),
                       message);

            WriteString(logMessage);
         }
      }

      private void WriteString(string data)
      {
         try
         {
            // true opens the file for append, and it is closed after each line.
            using (var stream = new StreamWriter(Path.Combine(_savePath, _logFileName), true))
            {
               stream.WriteLine(data);
            }
         }
         // the file logger should ignore all exceptions.
         catch { }
      }
   }
}
