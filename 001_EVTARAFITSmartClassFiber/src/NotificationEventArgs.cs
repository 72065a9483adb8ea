using System;

namespace EVTARA.FIT.SmartClassFiber
{
    /// <summary>
    /// Carries a text the device sent on its own (a notification or a text frame).
    /// </summary>
    public class NotificationEventArgs : EventArgs
    {
        public NotificationEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }
}
