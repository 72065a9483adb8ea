using System;
using System.Collections.Generic;
using System.Text;
using EVTARA.FIT.Communication.Adapters;

namespace EVTARA.FIT.Communication
{
    /// <summary>
    /// A text stream over a byte stream, in ASCII. Each sent string gets EndingTxChars appended.
    /// Received bytes are raised as one string a message, or, with SplitRxOnLineBreaks, as one
    /// string a line. Disposing it disposes the byte stream; when the byte stream is disposed, so
    /// is this one.
    /// </summary>
    public class StringStream : StreamAdapter<string, byte[]>
    {
        private static readonly char[] LineBreaks = { '\r', '\n' };

        private readonly object _lock = new object();
        private readonly StringBuilder _partialLine = new StringBuilder();

        public StringStream(IMessageStream<byte[]> innerStream)
        {
            EndingTxChars = String.Empty;
            AdaptProtected(innerStream);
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

        protected override void OnInnerMessageReceived(byte[] bytes)
        {
            var text = Encoding.ASCII.GetString(bytes);
            if (!SplitRxOnLineBreaks)
            {
                RaiseOuterMessageReceived(text);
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
                RaiseOuterMessageReceived(line);
        }

        /// <summary>
        /// Sends the string with EndingTxChars appended, as ASCII; without a byte stream it is
        /// dropped.
        /// </summary>
        public override void Send(string msg)
        {
            var inner = InnerStream;
            if (inner != null)
                inner.Send(Encoding.ASCII.GetBytes(msg + EndingTxChars));
        }
    }
}
