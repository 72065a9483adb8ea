using System;

namespace EVTARA.FIT.Communication
{
    /// <summary>
    /// Raises the messages of type T that come in.
    /// </summary>
    public interface IReceiveMessage<T>
    {
        event EventHandler<T> MessageReceived;
    }
}
