/*
 * Carries one device message to InterfaceMessageReceived handlers; DeviceHostBase hands it on to
 * its members.
 */
using System;

namespace EVTARA.FIT.Devices
{
    public class InterfaceMessageEventArgs : EventArgs
    {
        public InterfaceMessageEventArgs(InterfaceMessage message)
        {
            Message = message;
        }

        public InterfaceMessage Message { get; private set; }
    }
}
