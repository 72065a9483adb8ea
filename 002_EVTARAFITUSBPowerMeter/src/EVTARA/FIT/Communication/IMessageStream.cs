using System;
using System.Collections.Generic;

namespace EVTARA.FIT.Communication
{
    /// <summary>
    /// A connection that sends and receives whole messages of type T.
    /// </summary>
    public interface IMessageStream<T> : IDisposable
    {
        /// <summary>
        /// Names the connection (a device path, a port name, an address).
        /// </summary>
        string ConnectionString { get; }

        ConnectionType ConnectionType { get; }

        bool Open();

        bool IsOpen { get; }

        bool IsDisposed { get; }

        void Send(T msg);

        event EventHandler45<T> MessageReceived;

        event EventHandler45<T> MessageSent;

        event EventHandler Disposed;

        /// <summary>
        /// Tags that discoveries read, such as "DeviceFamily" and "StreamFormat".
        /// </summary>
        IDictionary<string, object> Properties { get; }
    }
}
