/*
 * Static wrapper around one log4net logger. Initialize picks the entry assembly, or, when there is
 * none, the assembly of the outermost stack frame. It creates a logger named after that assembly
 * once, then loads ObjectServiceLog.config and watches that file for changes. The level methods
 * forward to that logger and fail until Initialize has run.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Reflection;

using log4net;
using log4net.Config;


namespace Item.Logger
{
    /// <summary>
    /// Payload for the script engine's LogMessage event; Timestamp is taken in UTC when the object
    /// is created.
    /// </summary>
    public class LogMessageEventArgs
    {
        public DateTime Timestamp = DateTime.UtcNow;
        public int ErrorCode;
        public LogType EventType;
        public String Message;
        public Exception Exception;
        public bool ReportToUser;
    }

    public static class Log
    {
        private static String ConfigFile = "ObjectServiceLog.config";

        private static ILog logger = null;

        public static void Initialize()
        {
            Assembly assembly = Assembly.GetEntryAssembly();

            if (assembly == null)
                assembly = new StackTrace().GetFrames().Last().GetMethod().Module.Assembly;

            if (logger == null)
                logger = LogManager.GetLogger(assembly, assembly.GetName().Name);

            // Runs on every call even though the logger is created only once, so calling
            // Initialize again reloads the configuration. The relative file name resolves against
            // the current directory.
            XmlConfigurator.ConfigureAndWatch(LogManager.GetRepository(assembly), new FileInfo(ConfigFile));
        }
        public static void Fatal(Object message)
        {
            logger.Fatal(message);
        }

        public static void Fatal(Object message, Exception exception)
        {
            logger.Fatal(message, exception);
        }

        public static void Error(Object message)
        {
            logger.Error(message);
        }

        public static void Error(Object message, Exception exception)
        {
            logger.Error(message, exception);
        }

        public static void Warn(Object message)
        {
            logger.Warn(message);
        }

        public static void Warn(Object message, Exception exception)
        {
            logger.Warn(message, exception);
        }

        public static void Info(Object message)
        {
            logger.Info(message);
        }

        public static void Info(Object message, Exception exception)
        {
            logger.Info(message, exception);
        }

        public static void Debug(Object message)
        {
            logger.Debug(message);
        }
        public static void Debug(Object message, Exception exception)
        {
            logger.Debug(message, exception);
        }
    }
}
