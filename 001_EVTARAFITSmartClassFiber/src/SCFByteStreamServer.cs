using System;
using EVTARA.FIT.Communication.Adapters;
using EVTARA.FIT.Communication;

namespace EVTARA.FIT.SmartClassFiber
{
	/// <summary>
	/// A basic SCF server. This encapsulates byte-level communication to a device/client 
	/// with support for:<br/>
	/// 1. Client Auth message - informs the client of the device's type<br/>
	/// 2. Response Message - binary response to a text command<br/>
	/// 3. Error message - reports error resulting from binary command<br/>
	/// </summary>
	public class SCFByteStreamServer : StreamAdapter<SCFBinaryMessage, byte[]>
	{
		/// <summary>
		/// The sequence number.
		/// </summary>
		int _sequenceNumber = 0;

		/// <summary>
		/// The start of frame indicator.
		/// </summary>
		static readonly byte[] _StartFrameMarker = new byte[] { 0x5C, 0x5C, 0x2D, 0x2D };

		/// <summary>
		/// The end of frame indicator.
		/// </summary>
		static readonly byte[] _EndFrameMarker = new byte[] { 0x2D, 0x2D, 0x2F, 0x2F };

		// Buffer used for text message receiving
		/// <summary>
		/// The receiving buffer.
		/// </summary>
		private byte[] _rxBuffer;

		/// <summary>
		/// The current receiving buffer position.
		/// </summary>
		private int _rxBufferIndex;

		/// <summary>
		/// Set when the current text message does not fit into the receiving buffer.
		/// </summary>
		private bool _rxBufferOverflow;

        /// <summary>
        /// The object used to synchronize the Send process.
        /// </summary>
	    private object _sendLock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="SCFByteStreamServer"/> class.
        /// </summary>
        /// <param name="innerStream">The inner message stream.</param>
        public SCFByteStreamServer(IMessageStream<byte[]> innerStream)
		{
			// Text lines longer than 1024 bytes cannot be held; they are discarded whole at the
			// next carriage return.
			_rxBuffer = new byte[1024];

			AdaptProtected(innerStream);
		}

		/// <summary>
		/// Gets or sets a flag indicating how all messages are received: as Text or as ByteArray messages.
		/// </summary>
		public bool ReceiveAsBinary
		{
			get;
			set;
		}

		/// <summary>
		/// Called when a message is received from the inner message stream.
		/// </summary>
		/// <param name="msg">The message.</param>
		protected override void OnInnerMessageReceived(byte[] msg)
		{
			// If the message should be received with byte encoding (PCM speaking with PCC) then just send 'L' marker.
			if (ReceiveAsBinary)
			{
				// Binary mode forwards each inner chunk at once as one 'L' message, with no
				// framing or buffering.
				this.RaiseOuterMessageReceived(new SCFBinaryMessage((byte)'L', msg));
			}
			else
			{
				// Need to adapt byte[] to SCFBinaryMessage (technically an SCFTextMessage)
				// So, incoming bytes are concatenated in a private buffer
				// until a carriage return completes the text message, which is then sent outwards

				for (int i = 0; i < msg.Length; i++)
				{
					// Once an end of line is found, we know the message is complete
					if (msg[i] == '\r')
					{
						// The carriage return itself is never stored, while any other byte, '\n'
						// included, is. After an overflow the whole line is dropped and buffering
						// restarts.
						if (_rxBufferOverflow)
						{
							_rxBufferIndex = 0;
							_rxBufferOverflow = false;
						}
						else
						{
							DispatchTextMessage();
						}
						continue;
					}

					if (_rxBufferIndex < _rxBuffer.Length)
					{
						_rxBuffer[_rxBufferIndex++] = msg[i];
					}
					else
					{
						_rxBufferOverflow = true;
					}
				}
			}
		}

        /// <summary>
        /// Dispatches the text message.
        /// </summary>
		private void DispatchTextMessage()
		{
			// Empty lines, such as the second CR of "\r\r", raise nothing. The bytes are copied so
			// the buffer can be reused.
			if (_rxBufferIndex > 0)
			{
				byte[] msg = new byte[_rxBufferIndex];
				System.Array.Copy(_rxBuffer, msg, msg.Length);

				this.RaiseOuterMessageReceived(new SCFBinaryMessage((byte)'T', msg));
				_rxBufferIndex = 0;
			}
		}

        /// <summary>
        /// Sends the specified message to the inner stream.
        /// </summary>
        /// <param name="msg">The message.</param>
        /// <exception cref="System.ArgumentNullException">msg</exception>
        /// <exception cref="System.ArgumentException">
        /// Message header cannot be null
        /// or
        /// Message header is not of type byte
        /// or
        /// Message payload cannot be null
        /// </exception>
		public override void Send(SCFBinaryMessage msg)
		{
			if (msg == null)
				throw new ArgumentNullException("msg");

			if (msg.Header == null)
				throw new ArgumentException("Message header cannot be null");

			// The header must be a boxed byte; an int header such as 84 is rejected even though it
			// would fit.
			if (!(msg.Header is byte))
				throw new ArgumentException("Message header is not of type byte");

			if (msg.Payload == null)
				throw new ArgumentException("Message payload cannot be null");

		    // Numbering and the inner send share one lock, so frames leave in numbering order and
		    // concurrent callers never reuse a number.
		    lock (this._sendLock)
		    {
				int payloadLength = msg.Payload.Length;

				// Increment the sequence number -- wrap at 255
				string seqNumString = _sequenceNumber.ToString("d3");
				// % 255 gives 000 through 254, then 000 again.
				_sequenceNumber = (_sequenceNumber + 1) % 255;

				// We need to construct a buffer which is command + length + size
				byte[] packetBuffer = new byte[payloadLength + 20];

				System.Array.Copy(_StartFrameMarker, 0, packetBuffer, 0, 4);
				packetBuffer[4] = (byte)seqNumString[0];
				packetBuffer[5] = (byte)seqNumString[1];
				packetBuffer[6] = (byte)seqNumString[2];
				packetBuffer[7] = (byte)msg.Header;

				// Length is written in BitConverter's byte order; SCFByteStreamParser reads it low
				// byte first.
				System.Array.Copy(BitConverter.GetBytes(payloadLength), 0, packetBuffer, 8, 4);

				System.Array.Copy(msg.Payload, 0, packetBuffer, 12, payloadLength);

				System.Array.Copy(_EndFrameMarker, 0, packetBuffer, payloadLength + 12, 4);
				packetBuffer[payloadLength + 16] = (byte)seqNumString[0];
				packetBuffer[payloadLength + 17] = (byte)seqNumString[1];
				packetBuffer[payloadLength + 18] = (byte)seqNumString[2];
				packetBuffer[payloadLength + 19] = (byte)msg.Header;

				this.InnerStream.Send(packetBuffer);
			}
		}
	}
}
