using System;

namespace EVTARA.FIT.USBPowerMeter
{
    /// <summary>
    /// Carries an exception from a device interface's message-processing thread to the thread the
    /// host marshals it to.
    /// </summary>
    public class MessageProcThreadException : Exception
    {
        public MessageProcThreadException(Exception innerException)
            : base("Exception in device message processing thread: " + innerException.Message, innerException)
        {
        }
    }
}
