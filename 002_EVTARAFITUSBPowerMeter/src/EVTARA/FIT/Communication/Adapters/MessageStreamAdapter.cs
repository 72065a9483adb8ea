using System;
using System.Collections.Generic;
using EVTARA.FIT.Devices;

namespace EVTARA.FIT.Communication.Adapters
{
    /// <summary>
    /// Base of the byte stream adapters. It hands everything on to the inner stream given to
    /// <see cref="Adapt"/>, and offers that stream both as a message stream and as a device I/O
    /// stream: each received message is raised as MessageReceived and as DataRead.
    /// Disposing the adapter disposes the inner stream; when the inner stream is disposed, the
    /// adapter counts as disposed too and raises its own Disposed.
    /// </summary>
    public abstract class MessageStreamAdapter : IMessageStream<byte[]>, IDeviceIOStream
    {
        private readonly object _lock = new object();
        private IMessageStream<byte[]> _innerStream;
        private bool _isDisposed;

        #region Adapting

        /// <summary>
        /// Sets the stream that this adapter hands on to. Called once, by the derived class's
        /// constructor.
        /// </summary>
        protected void Adapt(IMessageStream<byte[]> innerStream)
        {
            _innerStream = innerStream;
            _innerStream.MessageReceived += innerStream_MessageReceived;
            _innerStream.Disposed += innerStream_Disposed;
        }

        /// <summary>
        /// Names the connection for the device interface that uses this adapter: the inner
        /// stream's ConnectionString unless a derived class says otherwise.
        /// </summary>
        public virtual object ConnectionPathID
        {
            get { return _innerStream.ConnectionString; }
        }

        /// <summary>
        /// Called for each message the inner stream receives, on the inner stream's thread. The
        /// default raises it at once through <see cref="RaiseMessageReceived"/>.
        /// </summary>
        protected virtual void OnInnerMessageReceived(byte[] msg)
        {
            RaiseMessageReceived(msg);
        }

        /// <summary>
        /// Raises MessageReceived and then DataRead for the message, with this adapter as sender.
        /// </summary>
        protected void RaiseMessageReceived(byte[] msg)
        {
            var received = MessageReceived;
            if (received != null)
                received(this, msg);

            var dataRead = DataRead;
            if (dataRead != null)
                dataRead(this, new DataEventArgs(msg));
        }

        /// <summary>
        /// Called once when the adapter becomes disposed, before Disposed is raised.
        /// </summary>
        protected virtual void OnDispose()
        {
        }

        void innerStream_MessageReceived(object sender, byte[] msg)
        {
            OnInnerMessageReceived(msg);
        }

        void innerStream_Disposed(object sender, EventArgs e)
        {
            Close(false);
        }

        void Close(bool disposeInner)
        {
            lock (_lock)
            {
                if (_isDisposed) return;
                _isDisposed = true;
            }

            _innerStream.MessageReceived -= innerStream_MessageReceived;
            _innerStream.Disposed -= innerStream_Disposed;
            if (disposeInner)
                _innerStream.Dispose();

            OnDispose();

            var disposed = Disposed;
            if (disposed != null)
                disposed(this, EventArgs.Empty);
        }

        #endregion

        #region IMessageStream<byte[]> Members

        public string ConnectionString
        {
            get { return _innerStream.ConnectionString; }
        }

        public ConnectionType ConnectionType
        {
            get { return _innerStream.ConnectionType; }
        }

        public bool Open()
        {
            return _innerStream.Open();
        }

        public bool IsOpen
        {
            get { return _innerStream.IsOpen; }
        }

        public bool IsDisposed
        {
            get { return _isDisposed || _innerStream.IsDisposed; }
        }

        public virtual void Send(byte[] msg)
        {
            _innerStream.Send(msg);
        }

        public event EventHandler45<byte[]> MessageReceived;

        public event EventHandler Disposed;

        public IDictionary<string, object> Properties
        {
            get { return _innerStream.Properties; }
        }

        public void Dispose()
        {
            Close(true);
        }

        #endregion

        #region IDeviceIOStream Members

        /// <summary>
        /// Raised after MessageReceived, once for each received message.
        /// </summary>
        public event EventHandler<DataEventArgs> DataRead;

        /// <summary>
        /// Sends the bytes from offset, count long, as one message.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            var msg = new byte[count];
            Array.Copy(buffer, offset, msg, 0, count);
            Send(msg);
        }

        #endregion
    }
}
