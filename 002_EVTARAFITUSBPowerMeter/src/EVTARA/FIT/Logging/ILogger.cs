using System;

namespace EVTARA.FIT.Logging
{
    /// <summary>
    /// A named logger.
    /// </summary>
    public interface ILogger
    {
        string Name { get; }
        void Debug(string format, params object[] args);
        void Info(string format, params object[] args);
        void Warn(string format, params object[] args);
        void Warn(string message, Exception exception);
        void Error(string message);
        void Error(string message, Exception exception);
    }
}
