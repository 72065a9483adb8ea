using System;

namespace EVTARA.FIT.Devices
{
    /// <summary>
    /// Raises the named messages that come from a device.
    /// </summary>
    public interface IInterfaceMessageReceived
    {
        event EventHandler<InterfaceMessageEventArgs> InterfaceMessageReceived;
    }
}
