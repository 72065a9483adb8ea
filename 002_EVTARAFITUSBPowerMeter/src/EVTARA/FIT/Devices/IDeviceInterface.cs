using System;

namespace EVTARA.FIT.Devices
{
    /// <summary>
    /// A connection to one device that speaks in named messages (<see cref="InterfaceMessage"/>).
    /// </summary>
    public interface IDeviceInterface : ISendInterfaceMessage, IInterfaceMessageReceived, IDisposable
    {
        void Connect();
        void Disconnect();
        bool IsConnected { get; }
        bool IsDisposed { get; }
        object ConnectionPathID { get; }
        string ModelInfo { get; }

        /// <summary>
        /// The discovery that found this interface, or null.
        /// </summary>
        object Discoverer { get; }

        event EventHandler Disconnected;
    }
}
