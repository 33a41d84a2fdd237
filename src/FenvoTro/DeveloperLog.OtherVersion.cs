/*
 * Configures log4net once, in the static constructor, then forwards debug, error and info
 * messages, plain or formatted, to one logger named FenvoTro. The config file is picked by process
 * name: that name, with the log folder string removed and cut at its first dot, names a .config
 * file in LOG_CONF_DIR. Without that file, log4net's basic console setup is used.
 */
using log4net;
using log4net.Config;
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace FenvoTro
{
    public static class DeveloperLog
    {
        static ILog log;

        public const string LOG_CONF_DIR = @"C:\Program Files\BrasaVik";

        static DeveloperLog()
        {
            string assemblyName;
            string logConfigFileName;
            XmlDocument log4NetConfig = new XmlDocument();

            assemblyName = Process.GetCurrentProcess().ProcessName.Replace(AppPaths.GetLogFolder(), string.Empty);
            // Keeps only the part before the first dot, e.g. "scanner.vshost" becomes "scanner",
            // so the file sought is scanner.config.
            if (assemblyName.Contains("."))
            {
                assemblyName = assemblyName.Substring(0, assemblyName.IndexOf("."));
            }
            logConfigFileName = Path.Combine(LOG_CONF_DIR, string.Format("{0}.config", assemblyName));
            if (File.Exists(logConfigFileName))
            {
                log4NetConfig.Load(logConfigFileName);
                XmlConfigurator.Configure(log4NetConfig.DocumentElement);
            }
            else
            {
                BasicConfigurator.Configure();
            }

            // An exception anywhere above makes every later use of this class throw
            // TypeInitializationException.
            log = LogManager.GetLogger("FenvoTro");
        }

        public static void LogDebug(string msg)
        {
            log.Debug(msg);
        }

        public static void LogDebug(string format, params object[] args)
        {
            log.DebugFormat(format, args);
        }

        public static void LogError(string msg)
        {
            log.Error(msg);
        }

        public static void LogError(string format, params object[] args)
        {
            log.ErrorFormat(format, args);
        }

        public static void LogInfo(string msg)
        {
            log.Info(msg);
        }

        public static void LogInfo(string format, params object[] args)
        {
            log.InfoFormat(format, args);
        }
    }
}
