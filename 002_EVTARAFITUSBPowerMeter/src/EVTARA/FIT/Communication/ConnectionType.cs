using System;

namespace EVTARA.FIT.Communication
{
    /// <summary>
    /// The kind of link a stream runs over. A stream reports the flags of its one link; a
    /// composite stream reports the union of its links' flags.
    /// </summary>
    [Flags]
    public enum ConnectionType
    {
        None = 0,
        USB = 1,

        /// <summary>
        /// A serial port. The serial ports here are the virtual COM ports of USB devices, so it is
        /// the same value as USB.
        /// </summary>
        Serial = USB,

        USBHid = 2,
        USBLibUsb = 4,
        Bluetooth = 8,

        /// <summary>
        /// The Bluetooth serial port profile (RFCOMM), which every Bluetooth stream here uses, so
        /// it is the same value as Bluetooth.
        /// </summary>
        SPP = Bluetooth,

        /// <summary>
        /// Carried over the Internet Protocol.
        /// </summary>
        IP = 0x10,

        /// <summary>
        /// A local network, wired or wireless.
        /// </summary>
        LAN = 0x20,

        /// <summary>
        /// A TCP connection.
        /// </summary>
        TCP = 0x40,

        /// <summary>
        /// The other kind of Wi-Fi link; named "Wifi" like TCP.
        /// </summary>
        ALLOY_CC = 0x80,

        /// <summary>
        /// All the Wi-Fi and TCP kinds together. A device that connects in by TCP (TCPServerStream)
        /// reports it, as its link may be either.
        /// </summary>
        WifiOrTCP = IP | LAN | TCP | ALLOY_CC,

        /// <summary>
        /// The device can be reached through the services of an IP transport; a composite stream
        /// adds it whenever one of its links is an IP link.
        /// </summary>
        TransportServices = 0x100
    }
}
