using System;
using System.Collections.Generic;
using System.Linq;
using EVTARA.FIT.Logging;

namespace EVTARA.FIT.Communication.Adapters
{
    /// <summary>
    /// One message stream over several streams held by name (such as "USB" and "BT"). Only the
    /// messages received from the input stream are raised as MessageReceived, and Send goes to
    /// the output stream. Input and output are chosen by name, so a stream added later under that
    /// name takes the part, and while no stream has the name nothing is received or sent.
    /// </summary>
    public class StreamRouter<T> : IMessageStream<T>
    {
        private static readonly ILogger Logger = LoggingService.GetLogger(typeof(StreamRouter<T>));

        private readonly object _lock = new object();
        private readonly Dictionary<string, IMessageStream<T>> _streamMap = new Dictionary<string, IMessageStream<T>>();
        private readonly Dictionary<string, EventHandler<T>> _handlers = new Dictionary<string, EventHandler<T>>();
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();
        private string _inputName;
        private string _outputName;
        private bool _isDisposed;

        #region Streams

        /// <summary>
        /// The streams, by name.
        /// </summary>
        protected IDictionary<string, IMessageStream<T>> StreamMap
        {
            get { return _streamMap; }
        }

        public int StreamCount
        {
            get { lock (_lock) return _streamMap.Count; }
        }

        public IEnumerable<string> StreamNames
        {
            get { lock (_lock) return _streamMap.Keys.ToArray(); }
        }

        /// <summary>
        /// The stream held under the name, or null.
        /// </summary>
        protected IMessageStream<T> GetStream(string name)
        {
            if (name == null) return null;
            lock (_lock)
            {
                IMessageStream<T> stream;
                return _streamMap.TryGetValue(name, out stream) ? stream : null;
            }
        }

        /// <summary>
        /// Holds the stream under the name, in place of any stream held under it before (which is
        /// let go, not disposed).
        /// </summary>
        public virtual void AddStream(string name, IMessageStream<T> stream)
        {
            lock (_lock)
            {
                Unhook(name);
                EventHandler<T> handler = (sender, msg) => stream_MessageReceived(stream, msg);
                stream.MessageReceived += handler;
                _handlers[name] = handler;
                _streamMap[name] = stream;
            }
        }

        /// <summary>
        /// Lets go of the stream held under the name, without disposing it. Input and output keep
        /// their names. False when no stream had the name.
        /// </summary>
        public virtual bool RemoveStream(string name)
        {
            lock (_lock)
            {
                Unhook(name);
                return _streamMap.Remove(name);
            }
        }

        /// <summary>
        /// From now on only messages received from the stream of this name are raised.
        /// </summary>
        public void SetInput(string name)
        {
            lock (_lock) _inputName = name;
        }

        /// <summary>
        /// From now on Send goes to the stream of this name.
        /// </summary>
        public void SetOutput(string name)
        {
            lock (_lock) _outputName = name;
        }

        /// <summary>
        /// Stops listening to the streams, which stay held; nothing more is raised as received.
        /// The held streams themselves are not detached, whatever recursive says.
        /// </summary>
        public virtual void Detach(bool recursive = true)
        {
            lock (_lock)
            {
                foreach (var name in _handlers.Keys.ToArray())
                    Unhook(name);
            }
        }

        void Unhook(string name)
        {
            EventHandler<T> handler;
            if (_handlers.TryGetValue(name, out handler))
            {
                _streamMap[name].MessageReceived -= handler;
                _handlers.Remove(name);
            }
        }

        void stream_MessageReceived(IMessageStream<T> stream, T msg)
        {
            if (stream != GetStream(_inputName))
                return;
            var received = MessageReceived;
            if (received != null)
                received(this, msg);
        }

        #endregion

        #region IMessageStream<T> Members

        /// <summary>
        /// The output stream's ConnectionString, or null without one.
        /// </summary>
        public virtual string ConnectionString
        {
            get
            {
                var output = GetStream(_outputName);
                return output == null ? null : output.ConnectionString;
            }
        }

        /// <summary>
        /// The union of the held streams' connection types.
        /// </summary>
        public virtual ConnectionType ConnectionType
        {
            get
            {
                var type = ConnectionType.None;
                lock (_lock)
                {
                    foreach (var stream in _streamMap.Values)
                        type |= stream.ConnectionType;
                }
                return type;
            }
        }

        /// <summary>
        /// Opens each held stream that is not open yet, and tells whether the output stream is
        /// open.
        /// </summary>
        public bool Open()
        {
            IMessageStream<T>[] streams;
            lock (_lock) streams = _streamMap.Values.ToArray();
            foreach (var stream in streams)
            {
                if (!stream.IsOpen)
                    stream.Open();
            }
            return IsOpen;
        }

        /// <summary>
        /// Whether the output stream is open; false without one.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                var output = GetStream(_outputName);
                return output != null && output.IsOpen;
            }
        }

        public bool IsDisposed
        {
            get { return _isDisposed; }
        }

        /// <summary>
        /// Sends the message on the output stream. Without an output stream the message is
        /// dropped with a warning.
        /// </summary>
        public void Send(T msg)
        {
            var output = GetStream(_outputName);
            if (output == null)
            {
                Logger.Warn("No output stream \"{0}\": message not sent", _outputName);
                return;
            }
            output.Send(msg);
        }

        public event EventHandler<T> MessageReceived;

        public event EventHandler Disposed;

        /// <summary>
        /// The router's own properties (empty at first), not those of the held streams.
        /// </summary>
        public IDictionary<string, object> Properties
        {
            get { return _properties; }
        }

        /// <summary>
        /// Lets go of every held stream and disposes it, then raises Disposed.
        /// </summary>
        public void Dispose()
        {
            KeyValuePair<string, IMessageStream<T>>[] streams;
            lock (_lock)
            {
                if (_isDisposed) return;
                _isDisposed = true;
                streams = _streamMap.ToArray();
            }

            foreach (var pair in streams)
            {
                RemoveStream(pair.Key);
                pair.Value.Dispose();
            }

            var disposed = Disposed;
            if (disposed != null)
                disposed(this, EventArgs.Empty);
        }

        #endregion
    }
}
