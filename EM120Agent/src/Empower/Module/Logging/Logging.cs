/*
 * Sets up log4net for the agent. ConfigureLogging expands and creates the log directory, hooks the
 * configuration-changed event of each repository that exists at that moment, and then loads
 * log4net.config from beside the executing assembly and watches it. When a change fires and all
 * repositories report configured, OnConfigurationChanged attaches a size-rolling file appender to
 * each appender named LogFileAppender. The stored path and file name must be set before the config
 * loads, and ConfigureLogging sets them first.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Repository;
using log4net.Layout;
using log4net.Util;

namespace Empower.Module.Logging
{
	public static class Logging
	{
		private static string _logFilename;

#region ConfigureLogging
		private static string _logPath;

		/// <summary>
		/// Adds the rolling log file appender once every logging repository is configured
		/// </summary>
		private static void OnConfigurationChanged(object sender, EventArgs e)
		{
			// Returns early until every repository is configured, so no file appender is attached
			// to a half-loaded setup.
			if (!LogManager.GetAllRepositories().All(delegate (ILoggerRepository l)
			{
				return l.Configured;

			}))
			{
                // any one configuration failed
                return;
			}

            ILoggerRepository[] repos = LogManager.GetAllRepositories();
            foreach (ILoggerRepository repo in repos)
            {
                foreach (IAppender repoAppender in repo.GetAppenders())
                {
                    if ("LogFileAppender".Equals(repoAppender.Name, System.StringComparison.InvariantCulture))
                    {
                        // The named appender must be a BufferingForwardingAppender, or this cast
                        // throws InvalidCastException.
                        BufferingForwardingAppender appender = (BufferingForwardingAppender)repoAppender;

                        RollingFileAppender logfile = new RollingFileAppender();
                        logfile.File = Path.Combine(_logPath, _logFilename);
                        // Five backups of about 1000 KB plus the active file keep the log to
                        // roughly six files.
                        logfile.MaxSizeRollBackups = 5;
                        logfile.MaximumFileSize = "1000KB";
                        logfile.Name = "RollingFileAppender";
                        logfile.RollingStyle = RollingFileAppender.RollingMode.Size;
                        logfile.StaticLogFileName = true;
                        // MinimalLock opens the file only for each write, so other processes can
                        // open it between writes.
                        logfile.LockingModel = new FileAppender.MinimalLock();
                        logfile.AppendToFile = true;

                        PatternString logHeader = new PatternString(" ");
                        // The footer is written when a file is closed on rollover, so the next
                        // file follows it.
                        PatternString logFooter = new PatternString("--------------- ~ LOG CONTINUED FROM PREVIOUS FILE ~ ---------------");
                        // Options are activated before Format so the patterns are parsed; Format
                        // then yields fixed strings.
                        logHeader.ActivateOptions();
                        logFooter.ActivateOptions();

                        PatternLayout layout = new PatternLayout("%date{yyyy-MM-dd HH:mm:ss} [%thread] %-5level %logger{4} - - %message%newline") {
                            Header = logHeader.Format(),
                            Footer = logFooter.Format()
                        };
                        layout.ActivateOptions();

                        logfile.Layout = layout;
                        logfile.ActivateOptions();

                        //the new rolling file appender will not be closed by the buffering forwarding appender
                        //because it will already be initialized
                        appender.AddAppender(logfile);
                    }
                }
            }
        }

		/// <summary>
		/// Configures logging
		/// </summary>
		/// <param name="logPath">directory of the log file (environment variables are expanded)</param>
		/// <param name="logFilename">name of the log file</param>
		public static void ConfigureLogging(string logPath, string logFilename)
		{
			// %ProgramData% and similar variables are expanded here because the directory check
			// and the appender need a real path.
			_logPath = Environment.ExpandEnvironmentVariables(logPath);
			_logFilename = logFilename;

			// Ensure directory exists
			if (!Directory.Exists(_logPath))
			{
				Directory.CreateDirectory(_logPath);
			}

			ILoggerRepository[] repositories = LogManager.GetAllRepositories();
			for (int i = 0; i < repositories.Length; i++)
			{
				// The handler is hooked before ConfigureAndWatch so the first load also reaches
				// OnConfigurationChanged.
				repositories[i].ConfigurationChanged += new
					LoggerRepositoryConfigurationChangedEventHandler(OnConfigurationChanged);
			}

			// The CodeBase URI is unescaped so that escaped characters in folder names, such as
			// spaces, become real path characters.
			FileInfo configFile = new FileInfo(Path.Combine(Path.GetDirectoryName(Uri.UnescapeDataString(
				new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).AbsolutePath)), "log4net.config"));

			// Watching reloads the file on each edit, which raises ConfigurationChanged again.
			log4net.Config.XmlConfigurator.ConfigureAndWatch(configFile);
		}
#endregion
	}
}
