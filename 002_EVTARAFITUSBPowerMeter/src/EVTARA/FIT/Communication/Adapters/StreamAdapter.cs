using System;
using System.Collections.Generic;

namespace EVTARA.FIT.Communication.Adapters
{
    /// <summary>
    /// Base of the streams that turn the messages of an inner stream (TInner) into messages of
    /// another kind (TOuter) and back. The derived class's constructor hands the inner stream to
    /// <see cref="AdaptProtected"/>; each inner message then reaches
    /// <see cref="OnInnerMessageReceived"/>, which raises outer messages through
    /// <see cref="RaiseOuterMessageReceived"/>, and <see cref="Send"/> turns an outer message into
    /// inner ones. Properties are the inner stream's. Disposing the adapter disposes the inner
    /// stream, and an inner stream that gets disposed disposes the adapter, so a whole chain goes
    /// together. Detaching lets go of the inner stream without disposing it.
    /// </summary>
    public abstract class StreamAdapter<TOuter, TInner> : IMessageStream<TOuter>, IDetachable
    {
        private readonly object _lock = new object();
        private IMessageStream<TInner> _innerStream;
        private IDictionary<string, object> _properties = new Dictionary<string, object>();
        private bool _isDisposed;

        #region Adapting

        protected StreamAdapter()
        {
        }

        /// <summary>
        /// Sets the inner stream and starts listening to it. Called once, by the derived class's
        /// constructor.
        /// </summary>
        protected void AdaptProtected(IMessageStream<TInner> innerStream)
        {
            lock (_lock)
            {
                _innerStream = innerStream;
                _properties = innerStream.Properties;
            }
            innerStream.MessageReceived += innerStream_MessageReceived;
            innerStream.Disposed += innerStream_Disposed;
        }

        /// <summary>
        /// The inner stream; null once detached or disposed.
        /// </summary>
        protected IMessageStream<TInner> InnerStream
        {
            get { return _innerStream; }
        }

        /// <summary>
        /// Called for each message of the inner stream, on the inner stream's thread.
        /// </summary>
        protected abstract void OnInnerMessageReceived(TInner msg);

        /// <summary>
        /// Raises MessageReceived with this adapter as sender.
        /// </summary>
        protected void RaiseOuterMessageReceived(TOuter msg)
        {
            var received = MessageReceived;
            if (received != null)
                received(this, msg);
        }

        /// <summary>
        /// Called once when the adapter becomes disposed, after it has let go of the inner stream
        /// and before the inner stream is disposed and Disposed is raised.
        /// </summary>
        protected virtual void OnDispose()
        {
        }

        void innerStream_MessageReceived(object sender, TInner msg)
        {
            OnInnerMessageReceived(msg);
        }

        void innerStream_Disposed(object sender, EventArgs e)
        {
            Close(false);
        }

        /// <summary>
        /// Stops listening to the inner stream and forgets it; returns it (null when there was
        /// none).
        /// </summary>
        IMessageStream<TInner> Unhook()
        {
            IMessageStream<TInner> inner;
            lock (_lock)
            {
                inner = _innerStream;
                _innerStream = null;
            }
            if (inner != null)
            {
                inner.MessageReceived -= innerStream_MessageReceived;
                inner.Disposed -= innerStream_Disposed;
            }
            return inner;
        }

        void Close(bool disposeInner)
        {
            lock (_lock)
            {
                if (_isDisposed) return;
                _isDisposed = true;
            }

            var inner = Unhook();
            OnDispose();
            if (disposeInner && inner != null)
                inner.Dispose();

            var disposed = Disposed;
            if (disposed != null)
                disposed(this, EventArgs.Empty);
        }

        #endregion

        #region IDetachable Members

        /// <summary>
        /// Lets go of the inner stream without disposing it: nothing more is received, and Send
        /// has no stream to send on.
        /// </summary>
        /// <param name="recursive">When true, the inner stream is detached in turn (if it can
        /// be).</param>
        public virtual void Detach(bool recursive = true)
        {
            var detachable = Unhook() as IDetachable;
            if (recursive && detachable != null)
                detachable.Detach(true);
        }

        #endregion

        #region IMessageStream<TOuter> Members

        /// <summary>
        /// The inner stream's; null without one.
        /// </summary>
        public virtual string ConnectionString
        {
            get
            {
                var inner = _innerStream;
                return inner == null ? null : inner.ConnectionString;
            }
        }

        /// <summary>
        /// The inner stream's; None without one.
        /// </summary>
        public virtual ConnectionType ConnectionType
        {
            get
            {
                var inner = _innerStream;
                return inner == null ? ConnectionType.None : inner.ConnectionType;
            }
        }

        /// <summary>
        /// Opens the inner stream; false without one.
        /// </summary>
        public bool Open()
        {
            var inner = _innerStream;
            return inner != null && inner.Open();
        }

        public bool IsOpen
        {
            get
            {
                var inner = _innerStream;
                return inner != null && inner.IsOpen;
            }
        }

        public bool IsDisposed
        {
            get { return _isDisposed; }
        }

        /// <summary>
        /// Turns the message into messages of the inner stream and sends them there.
        /// </summary>
        public abstract void Send(TOuter msg);

        public event EventHandler<TOuter> MessageReceived;

        public event EventHandler Disposed;

        /// <summary>
        /// The inner stream's properties (they stay after a detach).
        /// </summary>
        public IDictionary<string, object> Properties
        {
            get { return _properties; }
        }

        /// <summary>
        /// Disposes the adapter and, with it, the inner stream; raises Disposed once.
        /// </summary>
        public void Dispose()
        {
            Close(true);
        }

        #endregion
    }
}
