using System;
using EVTARA.FIT.Devices;

namespace EVTARA.FIT.Communication.Adapters
{
    /// <summary>
    /// Base of the byte stream adapters. It hands everything on to the inner stream given to
    /// <see cref="Adapt"/>, and offers that stream both as a message stream and as a device I/O
    /// stream: each received message is raised as MessageReceived and as DataRead.
    /// Disposing the adapter disposes the inner stream; when the inner stream is disposed, so is
    /// the adapter.
    /// </summary>
    public abstract class MessageStreamAdapter : StreamAdapter<byte[], byte[]>, IDeviceIOStream
    {
        /// <summary>
        /// Sets the stream that this adapter hands on to. Called once, by the derived class's
        /// constructor.
        /// </summary>
        protected void Adapt(IMessageStream<byte[]> innerStream)
        {
            AdaptProtected(innerStream);
        }

        /// <summary>
        /// Names the connection for the device interface that uses this adapter: the inner
        /// stream's ConnectionString unless a derived class says otherwise.
        /// </summary>
        public virtual object ConnectionPathID
        {
            get { return ConnectionString; }
        }

        /// <summary>
        /// Called for each message the inner stream receives, on the inner stream's thread. The
        /// default raises MessageReceived and then DataRead for it, with this adapter as sender.
        /// </summary>
        protected override void OnInnerMessageReceived(byte[] msg)
        {
            RaiseOuterMessageReceived(msg);

            var dataRead = DataRead;
            if (dataRead != null)
                dataRead(this, new DataEventArgs(msg));
        }

        /// <summary>
        /// Sends the message on the inner stream; without one it is dropped.
        /// </summary>
        public override void Send(byte[] msg)
        {
            var inner = InnerStream;
            if (inner != null)
                inner.Send(msg);
        }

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
