using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using EVTARA.FIT.Logging;

namespace EVTARA.FIT.Communication.Streams
{
    /// <summary>
    /// A message stream over a System.IO.Stream that a derived class supplies through
    /// <see cref="Attach"/> once it has one (from its Open, or when its link comes up). Each
    /// chunk a read returns is one received message; each message sent is written as it is.
    /// Derived classes may read in their own way (<see cref="Read"/>) and shape the received
    /// messages (<see cref="PreprocessReadBuffer"/>). When the stream ends or fails, the wrapper
    /// disposes itself.
    /// </summary>
    public abstract class SystemIOStreamWrapper : IMessageStream<byte[]>
    {
        private static readonly ILogger Logger = LoggingService.GetLogger(typeof(SystemIOStreamWrapper));

        private const int ReadBufferSize = 16384;

        private readonly object _lock = new object();
        private readonly object _writeLock = new object();
        private readonly IDictionary<string, object> _properties = new Dictionary<string, object>();
        private readonly string _connectionString;
        private Stream _stream;
        private volatile bool _isDisposed;

        protected SystemIOStreamWrapper(string connectionString)
        {
            _connectionString = connectionString;
        }

        #region Settings

        /// <summary>
        /// When true, each received message is an array taken from ByteArrayPool (one given back
        /// there earlier, or a new one); when false, a new array. Either way no later read reuses
        /// it.
        /// </summary>
        public bool UseByteArrayPool { get; set; }

        /// <summary>
        /// When true, a thread of the stream's own reads it; when false (at first), reads are
        /// asynchronous and their results come on pool threads.
        /// </summary>
        public bool UseDedicatedReadThread { get; set; }

        #endregion

        #region Reading

        /// <summary>
        /// Takes the stream to read and write, and starts reading it. Does nothing but close the
        /// stream once the wrapper is disposed.
        /// </summary>
        protected void Attach(Stream stream)
        {
            lock (_lock)
            {
                if (_isDisposed)
                {
                    stream.Close();
                    return;
                }
                _stream = stream;
            }

            if (UseDedicatedReadThread)
            {
                var thread = new Thread(ReadThreadProc);
                thread.Name = GetType().Name + " " + _connectionString;
                thread.IsBackground = true;
                thread.Start(stream);
            }
            else
            {
                BeginRead(stream, new byte[ReadBufferSize]);
            }
        }

        void ReadThreadProc(object state)
        {
            var stream = (Stream)state;
            var buffer = new byte[ReadBufferSize];
            while (true)
            {
                int read;
                try
                {
                    read = Read(stream, buffer);
                }
                catch (Exception ex)
                {
                    ReadFailed(ex);
                    return;
                }
                if (!Received(buffer, read))
                    return;
            }
        }

        void BeginRead(Stream stream, byte[] buffer)
        {
            try
            {
                stream.BeginRead(buffer, 0, buffer.Length, ReadCallback, Tuple.Create(stream, buffer));
            }
            catch (Exception ex)
            {
                ReadFailed(ex);
            }
        }

        void ReadCallback(IAsyncResult ar)
        {
            var state = (Tuple<Stream, byte[]>)ar.AsyncState;
            int read;
            try
            {
                read = state.Item1.EndRead(ar);
            }
            catch (Exception ex)
            {
                ReadFailed(ex);
                return;
            }
            if (Received(state.Item2, read))
                BeginRead(state.Item1, state.Item2);
        }

        /// <summary>
        /// Raises the bytes read as a message; at the end of the stream disposes the wrapper.
        /// Returns whether to read on.
        /// </summary>
        bool Received(byte[] buffer, int read)
        {
            if (read <= 0)
            {
                if (!_isDisposed)
                {
                    Logger.Debug("{0} was closed at the other end", _connectionString);
                    Dispose();
                }
                return false;
            }

            try
            {
                var message = PreprocessReadBuffer(buffer, read);
                OnDataRead(message);
                var received = MessageReceived;
                if (received != null)
                    received(this, message);
            }
            catch (Exception ex)
            {
                Logger.Warn("Handling a message from " + _connectionString + " failed", ex);
            }
            return !_isDisposed;
        }

        void ReadFailed(Exception ex)
        {
            if (!_isDisposed)
            {
                Logger.Debug("Read from {0} failed: {1}", _connectionString, ex.Message);
                Dispose();
            }
        }

        /// <summary>
        /// Reads the bytes of the next message into the buffer (on the dedicated read thread);
        /// returns their count, 0 at the end of the stream. The default is one Read.
        /// </summary>
        protected virtual int Read(Stream stream, byte[] buffer)
        {
            return stream.Read(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Turns the bytes read into the message raised. The default returns a copy of the first
        /// bytesRead bytes (an array of ByteArrayPool with UseByteArrayPool). The buffer is reused
        /// for the next read.
        /// </summary>
        protected virtual byte[] PreprocessReadBuffer(byte[] buffer, int bytesRead)
        {
            var message = UseByteArrayPool ? ByteArrayPool.Next(bytesRead) : new byte[bytesRead];
            Array.Copy(buffer, message, bytesRead);
            return message;
        }

        /// <summary>
        /// Called with each message, before MessageReceived is raised.
        /// </summary>
        protected virtual void OnDataRead(byte[] data)
        {
        }

        /// <summary>
        /// Called once when the wrapper becomes disposed, after the stream is closed and before
        /// Disposed is raised.
        /// </summary>
        protected virtual void OnDispose()
        {
        }

        #endregion

        #region IMessageStream<byte[]> Members

        public string ConnectionString
        {
            get { return _connectionString; }
        }

        /// <summary>
        /// The kind of link, set by the derived class's constructor.
        /// </summary>
        public ConnectionType ConnectionType { get; set; }

        /// <summary>
        /// Nothing to open here: tells whether a stream is attached and the wrapper not disposed.
        /// </summary>
        public virtual bool Open()
        {
            return IsOpen;
        }

        public bool IsOpen
        {
            get { return _stream != null && !_isDisposed; }
        }

        public bool IsDisposed
        {
            get { return _isDisposed; }
        }

        /// <summary>
        /// Writes the message. A message sent while no stream is attached is dropped; a failed
        /// write disposes the wrapper.
        /// </summary>
        public virtual void Send(byte[] msg)
        {
            var stream = _stream;
            if (stream == null || _isDisposed)
            {
                Logger.Warn("{0} is not open; message dropped", _connectionString);
                return;
            }
            try
            {
                lock (_writeLock)
                {
                    stream.Write(msg, 0, msg.Length);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Write to {0} failed: {1}", _connectionString, ex.Message);
                Dispose();
            }
        }

        public event EventHandler<byte[]> MessageReceived;

        public event EventHandler Disposed;

        public IDictionary<string, object> Properties
        {
            get { return _properties; }
        }

        /// <summary>
        /// Closes the stream and raises Disposed (once).
        /// </summary>
        public void Dispose()
        {
            Stream stream;
            lock (_lock)
            {
                if (_isDisposed) return;
                _isDisposed = true;
                stream = _stream;
            }
            if (stream != null)
            {
                try
                {
                    stream.Close();
                }
                catch (Exception ex)
                {
                    Logger.Warn("Closing " + _connectionString + " failed", ex);
                }
            }
            OnDispose();
            Logger.Debug("Disposed {0}", _connectionString);

            var disposed = Disposed;
            if (disposed != null)
                disposed(this, EventArgs.Empty);
        }

        #endregion
    }
}
