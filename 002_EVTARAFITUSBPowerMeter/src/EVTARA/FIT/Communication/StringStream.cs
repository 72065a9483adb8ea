using System;
using System.Collections.Generic;
using System.Text;

namespace EVTARA.FIT.Communication
{
    /// <summary>
    /// A text stream over a byte stream, in ASCII. Each sent string gets EndingTxChars appended.
    /// Received bytes are raised as one string a message, or, with SplitRxOnLineBreaks, as one
    /// string a line. Disposing it disposes the byte stream; when the byte stream is disposed, so
    /// is this one.
    /// </summary>
    public class StringStream : IMessageStream<string>
    {
        private static readonly char[] LineBreaks = { '\r', '\n' };

        private readonly object _lock = new object();
        private readonly IMessageStream<byte[]> _innerStream;
        private readonly StringBuilder _partialLine = new StringBuilder();
        private bool _isDisposed;

        public StringStream(IMessageStream<byte[]> innerStream)
        {
            _innerStream = innerStream;
            EndingTxChars = String.Empty;
            _innerStream.MessageReceived += innerStream_MessageReceived;
            _innerStream.Disposed += innerStream_Disposed;
        }

        #region Settings

        /// <summary>
        /// Appended to each sent string, such as "\r". Empty at first.
        /// </summary>
        public string EndingTxChars { get; set; }

        /// <summary>
        /// When true, the received text is cut at each CR or LF and each non-empty line is raised
        /// as one message; a line not yet ended waits for the bytes that end it. When false (at
        /// first), each received message is raised as one string.
        /// </summary>
        public bool SplitRxOnLineBreaks { get; set; }

        #endregion

        #region Receiving

        void innerStream_MessageReceived(object sender, byte[] bytes)
        {
            var text = Encoding.ASCII.GetString(bytes);
            if (!SplitRxOnLineBreaks)
            {
                RaiseMessageReceived(text);
                return;
            }

            var lines = new List<string>();
            lock (_lock)
            {
                _partialLine.Append(text);
                var parts = _partialLine.ToString().Split(LineBreaks);
                _partialLine.Clear();
                _partialLine.Append(parts[parts.Length - 1]);
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    if (parts[i].Length > 0)
                        lines.Add(parts[i]);
                }
            }
            foreach (var line in lines)
                RaiseMessageReceived(line);
        }

        void RaiseMessageReceived(string msg)
        {
            var received = MessageReceived;
            if (received != null)
                received(this, msg);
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

            var disposed = Disposed;
            if (disposed != null)
                disposed(this, EventArgs.Empty);
        }

        #endregion

        #region IMessageStream<string> Members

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

        /// <summary>
        /// Sends the string with EndingTxChars appended, as ASCII, then raises MessageSent with
        /// the string as given.
        /// </summary>
        public void Send(string msg)
        {
            _innerStream.Send(Encoding.ASCII.GetBytes(msg + EndingTxChars));

            var sent = MessageSent;
            if (sent != null)
                sent(this, msg);
        }

        public event EventHandler45<string> MessageReceived;

        public event EventHandler45<string> MessageSent;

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
    }
}
