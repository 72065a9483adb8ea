using System;

namespace EVTARA.FIT.Communication
{
    /// <summary>
    /// The kind of link a stream runs over.
    /// </summary>
    [Flags]
    public enum ConnectionType
    {
        None = 0,
        USB = 1,
        USBHid = 2,
        USBLibUsb = 4,
        Bluetooth = 8
    }
}
