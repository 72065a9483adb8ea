using EVTARA.FIT.DotNetCommons;

namespace EVTARA.FIT.SmartClassFiber
{
    /// <summary>
    /// Carries a text the device sent on its own (a notification or a text frame) as its Value.
    /// </summary>
    public class NotificationEventArgs : EventArgs<string>
    {
        public NotificationEventArgs(string message)
            : base(message)
        {
        }
    }
}
