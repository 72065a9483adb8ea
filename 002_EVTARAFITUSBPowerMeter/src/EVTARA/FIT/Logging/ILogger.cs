/*
 * Logging calls by level, from Trace up to Error. Most take a composite format string with
 * arguments, while Warn and Error also take a message with an exception.
 */
using System;

namespace EVTARA.FIT.Logging
{
    /// <summary>
    /// A named logger.
    /// </summary>
    public interface ILogger
    {
        void Trace(string format, params object[] args);
        void Debug(string format, params object[] args);
        void Info(string format, params object[] args);
        void Warn(string format, params object[] args);
        void Warn(string message, Exception exception);
        void Error(string format, params object[] args);
        void Error(string message, Exception exception);
    }
}
