/*
 * Keeps one TraceLogger per name in a dictionary under a lock, so repeated GetLogger calls with a
 * name return the same instance. Each logger drops lines below the shared MinimumLevel and formats
 * the rest with the invariant culture. It writes each line as a single Trace line holding the
 * time, level, logger name and text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace EVTARA.FIT.Logging
{
    /// <summary>
    /// Ordered from least to most severe; the level filter compares these values numerically, so
    /// the member order matters.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Each message on a link, and the like.
        /// </summary>
        Trace,
        Debug,
        Info,
        Warn,
        Error
    }

    /// <summary>
    /// Hands out one logger per name. Loggers write through System.Diagnostics.Trace, so the
    /// application chooses where the lines go with its trace listeners.
    /// </summary>
    public static class LoggingService
    {
        static readonly Dictionary<string, ILogger> _Loggers = new Dictionary<string, ILogger>();

        /// <summary>
        /// Lines below this level are dropped.
        /// </summary>
        public static LogLevel MinimumLevel { get; set; } = LogLevel.Info;

        /// <summary>
        /// Uses the type's full name as the key, so the result is the same instance GetLogger
        /// returns for that string.
        /// </summary>
        public static ILogger GetLogger(Type type)
        {
            return GetLogger(type.FullName);
        }

        public static ILogger GetLogger(string name)
        {
            lock (_Loggers)
            {
                ILogger logger;
                if (!_Loggers.TryGetValue(name, out logger))
                {
                    logger = new TraceLogger(name);
                    _Loggers[name] = logger;
                }
                return logger;
            }
        }

        class TraceLogger : ILogger
        {
            public TraceLogger(string name)
            {
                Name = name;
            }

            public string Name { get; private set; }

            public void Trace(string format, params object[] args) { Write(LogLevel.Trace, format, args, null); }
            public void Debug(string format, params object[] args) { Write(LogLevel.Debug, format, args, null); }
            public void Info(string format, params object[] args) { Write(LogLevel.Info, format, args, null); }
            public void Warn(string format, params object[] args) { Write(LogLevel.Warn, format, args, null); }
            public void Warn(string message, Exception exception) { Write(LogLevel.Warn, message, null, exception); }
            public void Error(string format, params object[] args) { Write(LogLevel.Error, format, args, null); }
            public void Error(string message, Exception exception) { Write(LogLevel.Error, message, null, exception); }

            void Write(LogLevel level, string format, object[] args, Exception exception)
            {
                // Reads MinimumLevel on every call, so a change also affects loggers already
                // handed out. E.g. with Info as the minimum, Debug (1) is below Info (2) and is
                // dropped.
                if (level < MinimumLevel) return;
                // Formats only when there are arguments, so a message with literal braces and no
                // arguments is written as it is instead of throwing FormatException.
                string text = args != null && args.Length > 0
                    ? String.Format(CultureInfo.InvariantCulture, format, args) : format;
                if (exception != null) text += " " + exception;
                System.Diagnostics.Trace.WriteLine(String.Format(CultureInfo.InvariantCulture, "{0:HH:mm:ss.fff} {1} {2}: {3}",
                    DateTime.Now, level.ToString().ToUpperInvariant(), Name, text));
            }
        }
    }
}
