using System;
using System.Collections.Generic;

namespace EVTARA.FIT.Communication
{
    /// <summary>
    /// A connection, whatever the type of its messages.
    /// </summary>
    public interface IMessageStream : IDisposable
    {
        /// <summary>
        /// Names the connection (a device path, a port name, an address).
        /// </summary>
        string ConnectionString { get; }

        ConnectionType ConnectionType { get; }

        bool Open();

        bool IsOpen { get; }

        bool IsDisposed { get; }

        event EventHandler Disposed;

        /// <summary>
        /// Tags that discoveries read, such as "DeviceFamily" and "StreamFormat".
        /// </summary>
        IDictionary<string, object> Properties { get; }
    }
}
