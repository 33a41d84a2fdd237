/*
 * Gives the program one shared log4net logger behind static debug, info and error helpers. The
 * static constructor runs once, before the first helper call. It picks a per-process XML config
 * file from a fixed folder, and when that file is missing it falls back to log4net's basic console
 * setup.
 */
using System;
using System.Diagnostics;
using System.IO;
using log4net;
using log4net.Config;
using System.Xml;

namespace FenvoTro
{
    public static class DeveloperLog
    {
        public const String LOG_CONF_DIR = @"C:\Program Files\BrasaVik";
        private static readonly ILog logger;

        static DeveloperLog()
        {

            String configFilePath;
            // Removing ".vshost" lets a hosted debug run use the same config file name as the
            // plain executable.
            string processName = Process.GetCurrentProcess().ProcessName.Replace(".vshost", string.Empty);

            //if running as service logfile/config file will have Service suffix
            if (processName.Contains("Service"))
            {
                // Cuts at the first occurrence, so "ScannerService" gives "Scanner" and
                // "MyServiceHost" gives "My".
                processName = processName.Substring(0, processName.IndexOf("Service"));
            }

            configFilePath = Path.Combine(LOG_CONF_DIR, String.Format("{0}.log.conf", processName));

            var doc = new XmlDocument();
            // With no resolver, loading the file does not fetch external DTDs or entities.
            doc.XmlResolver = null;
            if (File.Exists(configFilePath))
            {
                doc.Load(configFilePath);
                XmlConfigurator.Configure(doc.DocumentElement);

            }
            else
            {
                BasicConfigurator.Configure();

            }
            // All the helpers below write through this one named logger, whatever class calls
            // them.
            logger = LogManager.GetLogger(@"VoodooLogger");
        }

        public static void LogDebug(String msg)
        {
            logger.Debug(msg);
        }

        /// <summary>
        /// The format overloads pass format and args to log4net's *Format methods, which format
        /// them in String.Format style.
        /// </summary>
        public static void LogDebug(String format, params Object[] args)
        {
            logger.DebugFormat(format, args);
        }

        public static void LogError(String msg)
        {
            logger.Error(msg);
        }

        public static void LogError(String format, params Object[] args)
        {
            logger.ErrorFormat(format, args);
        }


        public static void LogInfo(String msg)
        {
            logger.Info(msg);
        }

        public static void LogInfo(String format, params Object[] args)
        {
            logger.InfoFormat(format, args);
        }
    }

}
