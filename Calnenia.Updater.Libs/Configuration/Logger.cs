/*
 * Static facade that sends error, info, warning, fatal and raw event messages to one shared NLog
 * logger, so callers need no logger instance of their own.
 */
using System;
using NLog;

namespace Calnenia.Updater.Libs.Configuration
{
    public static class Logger
    {
        /// <summary>
        /// GetCurrentClassLogger names this logger after this class, so every entry is logged under
        /// the Logger class name rather than the caller's.
        /// </summary>
        static readonly NLog.Logger _Logger = LogManager.GetCurrentClassLogger();

        public static void Error(string message)
        {
            _Logger.Error(message);
        }

        public static void Error(Exception ex)
        {
            // The exception-only overloads pass a null message, so NLog records the exception by
            // itself.
            Error(ex, null);
        }

        public static void Error(Exception ex, string message)
        {
            _Logger.Error(ex, message);
        }

        public static void Info(string message)
        {
            _Logger.Info(message);
        }

        public static void Warning(string message)
        {
            _Logger.Warn(message);
        }

        public static void Fatal(Exception ex)
        {
            Fatal(ex, null);
        }

        public static void Fatal(Exception ex, string message)
        {
            _Logger.Fatal(ex, message);
        }

        public static void Log(LogEventInfo info)
        {
            _Logger.Log(info);
        }
    }
}
