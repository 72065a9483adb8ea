using System;
using System.Collections.Generic;
using System.Threading;

namespace EVTARA.FIT.Communication.Streams
{
    /// <summary>
    /// A message stream with no link behind it, for simulating one: each message sent is handed to
    /// <see cref="HandleSentMessage"/>, and a derived class makes messages come in with
    /// <see cref="RaiseMessageReceived"/>.
    /// </summary>
    public class StreamController<T> : IMessageStream<T>
    {
        private static int _LastNumber;

        private readonly IDictionary<string, object> _properties = new Dictionary<string, object>();
        private readonly string _connectionString;
        private bool _isOpen;
        private bool _isDisposed;

        public StreamController()
        {
            _connectionString = GetType().Name + " " + Interlocked.Increment(ref _LastNumber);
        }

        #region Simulation

        /// <summary>
        /// Called with each message sent, on the sender's thread. Does nothing here.
        /// </summary>
        protected virtual void HandleSentMessage(T msg)
        {
        }

        /// <summary>
        /// Raises MessageReceived with the message, on the caller's thread.
        /// </summary>
        protected void RaiseMessageReceived(T msg)
        {
            var received = MessageReceived;
            if (received != null)
                received(this, msg);
        }

        #endregion

        #region IMessageStream<T> Members

        /// <summary>
        /// The class name and a number, different for each controller.
        /// </summary>
        public string ConnectionString
        {
            get { return _connectionString; }
        }

        /// <summary>
        /// None: there is no link.
        /// </summary>
        public ConnectionType ConnectionType
        {
            get { return ConnectionType.None; }
        }

        /// <summary>
        /// Marks the stream open; false once disposed.
        /// </summary>
        public bool Open()
        {
            if (_isDisposed)
                return false;
            _isOpen = true;
            return true;
        }

        public bool IsOpen
        {
            get { return _isOpen; }
        }

        public bool IsDisposed
        {
            get { return _isDisposed; }
        }

        /// <summary>
        /// Hands the message to HandleSentMessage.
        /// </summary>
        public void Send(T msg)
        {
            HandleSentMessage(msg);
        }

        public event EventHandler<T> MessageReceived;

        public event EventHandler Disposed;

        public IDictionary<string, object> Properties
        {
            get { return _properties; }
        }

        /// <summary>
        /// Marks the stream closed and raises Disposed (once).
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;
            _isDisposed = true;
            _isOpen = false;

            var disposed = Disposed;
            if (disposed != null)
                disposed(this, EventArgs.Empty);
        }

        #endregion
    }
}
