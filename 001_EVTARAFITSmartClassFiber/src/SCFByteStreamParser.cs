using System;
using System.Linq;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Communication.Adapters;
using EVTARA.FIT.Logging;
using System.Text;

namespace EVTARA.FIT.SmartClassFiber
{
	/// <summary>
    /// Class the parses an incoming stream of bytes and turns them into distinct messages with command and raw binary data.
	/// </summary>
	public class SCFByteStreamParser : StreamAdapter<SCFBinaryMessage, byte[]>
	{
		/// <summary>
		/// One frame being parsed.
		/// </summary>
		class MessageFrame
		{
			/// <summary>
			/// The Sequence ID.
			/// </summary>
			public uint SequenceID;
            /// <summary>
            /// The number of bytes expected as indicated in the frame.
            /// </summary>
            public int Length;
            /// <summary>
            /// The number of bytes actually received so far.
            /// </summary>
            public int BytesReceived;
            /// <summary>
            /// The raw bytes of the message.
            /// </summary>
			public byte[] Data;
            /// <summary>
            /// Returns the byte at specified index, in the <see cref="Data"/> array.
            /// </summary>
            /// <param name="index">The index.</param>
            /// <returns></returns>
			public byte this[int index]
			{
				get { return Data[index]; }
			}
            /// <summary>
            /// The message type. Initially set to "N".
            /// </summary>
			public byte Type = (byte)'N';
		}

        /// <summary>Holds the frame start marker.</summary>
        internal const UInt32 _StartOfMsg = ('-' << 24) | ('-' << 16) | ('\\' << 8) | ('\\' << 0);
        /// <summary>Holds the frame end marker.</summary>
        internal const UInt32 _EndOfMsg = ('/' << 24) | ('/' << 16) | ('-' << 8) | ('-' << 0);
        /// <summary>
        /// Gets or sets the enable progress messages.
        /// </summary>
        /// <value>The enable progress messages.</value>
        internal bool EnableProgressMessages { get; set; }

        /// <summary>Holds the last received message ID.</summary>
        uint _LastMsgID = 0xff;
		/// <summary>Holds the last started message ID.</summary>
		uint _LastStartedMsgID = 0xff;
		/// <summary>
		/// Enumerator of the various steps/states during message parsing.
		/// </summary>
		enum State { msgStart1, msgStart2, msgStart3, msgStart4, msgSeqID1A, msgSeqID2A, msgSeqID3A, msgTypeA, msgLen1, msgLen2, msgLen3, msgLen4, msgReceiving, 
            /// <summary>
            /// States in wire order: 4 start bytes, 3 ASCII sequence digits, 1 type byte, 4 length
            /// bytes (low byte first), the payload, 4 end bytes, then the digits and type repeated
            /// as a trailer.
            /// </summary>
            msgEnd1, msgEnd2, msgEnd3, msgEnd4, msgSeqID1B, msgSeqID2B, msgSeqID3B, msgTypeB }

        /// <summary>
        /// A NOP end-of-message indicator.
        /// </summary>
        private static readonly byte[] NOPBytes = Encoding.ASCII.GetBytes("\rNOP\r");
        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly ILogger Logger = LoggingService.GetLogger(typeof(SCFByteStreamParser));
        /// <summary>
        /// The state holds the current state of the message parser.
        /// </summary>
        State _State = State.msgStart1;
		/// <summary>
		/// Short for message.
		/// </summary>
        MessageFrame _Msg = null;


        /// <summary>
        /// Initializes a new instance of the <see cref="SCFByteStreamParser"/> class.
        /// </summary>
        /// <param name="byteStream">The byte stream.</param>
		public SCFByteStreamParser(IMessageStream<byte[]> byteStream)
		{
			AdaptProtected(byteStream);
		}

        /// <summary>
        /// Called when a message from the inner device is received.
        /// </summary>
        /// <param name="bytes">The bytes from the inner stream.</param>
		protected override void OnInnerMessageReceived(byte[] bytes)
		{
			// Chunks may split or join frames at any point. All parsing state lives in fields, so
			// one frame can span many calls.
			ProcessBytes(bytes);
		}

        /// <summary>
        /// Sends the specified SCF binary message.
        /// </summary>
        /// <param name="msg">The SCF binary message.</param>
        /// <exception cref="System.InvalidOperationException">Cannot send message because InnerStream is null</exception>
        /// <exception cref="System.ArgumentNullException">msg</exception>
		public override void Send(SCFBinaryMessage msg)
		{
			if (msg == null)
				throw new ArgumentNullException("msg");

			if (InnerStream == null)
				throw new InvalidOperationException("Cannot send message because InnerStream is null");

			// The payload is forwarded as is; no framing is added on this side.
			InnerStream.Send(msg.Payload);
		}


        /// <summary>
        /// Reset the message parsing state.
        /// </summary>
		public void Reset()
		{
			// Callers do not advance past the rejected byte, so it is read again in msgStart1 as a
			// possible frame start.
			_State = State.msgStart1;
			_Msg = null;
		}


		//  STATES:
		//  ================================================================
		//  
		//        RESET TOKEN
		//       +-----+
		//       |     |
        //  +----V-----+--------+
        //  |      msgStart1    |
        //  +--------+----+-----+
        //  +--------V----+-----+
        //  |      msgStart2    |
        //  +--------+----+-----+
        //  +--------V----+-----+
        //  |      msgStart3    |
        //  +--------+----+-----+
        //  +--------V----+-----+--->create new msg
        //  |      msgStart4    |
        //  +--------+----+-----+
        //  +--------V----+-----+
		//  |     msgSeqID1A    |
        //  +--------+----+-----+
        //  +--------V----+-----+
        //  |     msgSeqID2A    |
        //  +--------+----+-----+
        //  +--------V----+-----+
        //  |     msgSeqID3A    |---------->NEW MSG ID
        //  +--------+----+-----+
        //  +--------V----+-----+
        //  |      msgTypeA     |---------->NEW MSG TYPE
        //  +--------+----+-----+
        //  +--------V----+-----+
        //  |      msgLen1      |
        //  +--------+----+-----+
        //  +--------V----+-----+
        //  |      msgLen2      |
        //  +--------+----+-----+
        //  +--------V----+-----+
        //  |      msgLen3      |
        //  +--------+----+-----+
        //  +--------V----+-----+
        //  |      msgLen4      |------------>NEW MSG LEN
        //  +--------+----+-----+
        //  +--------V----+-----+
        //  |      receiving    |
        //  +--------+----+-----+
        //  +--------V----+-----+
        //  |    msgEnd1        |
        //  +--------+----+-----+
        //  +--------V----+-----+
        //  |    msgEnd2        |
        //  +--------+----+-----+
        //  +--------V----+-----+
        //  |    msgEnd3        |
        //  +--------+----+-----+
        //  +--------V----+-----+
        //  |    msgEnd4        |
        //  +--------+----+-----+
        //  +--------V----+-----+
        //  |   msgSeqID1B      |
        //  +--------+----+-----+
        //  +--------V----+-----+
        //  |   msgSeqID2B      |
        //  +--------+----+-----+
        //  +--------V----+-----+
        //  |   msgSeqID3B      |--------->MSG ID CHECK
        //  +--------+----+-----+
        //  +--------V----+-----+
        //  |      msgTypeB     |------->MSG TYPE CHECK
        //  |                   +--\   
        //  +----+----+-----+--+   |
        //       |    |     |      |
        //       |    |     +------+
	    //       |    |
        //       |    +-------->after dispatch
	    //       +------------->after error
		//
		//  ================================================================

        /// <summary>
        /// Dispatches the received message to the <see cref="OuterMessageReceived "/> event.
        /// </summary>
		private void _DispatchMsg()
		{
			// Data is handed out by reference. Reset follows, so the parser no longer holds it.
			RaiseOuterMessageReceived(new SCFBinaryMessage(_Msg.Type, _Msg.Data));
		}

        /// <summary>
        /// Processes the bytes that were received from the inner stream.
        /// </summary>
        /// <param name="inData">The bytes received from the stream, parsed into a message on successful completion.</param>
		private void ProcessBytes(byte[] inData)
		{
			int i = 0;
			while (i < inData.Length)
			{
				// note the while loop increments logic must intentionally handle
				// each state, so the 'inc' isn't done in each case(msg).

				// STATE: msgStart1
				if (_State == State.msgStart1)
				{
					// Every byte is consumed while hunting for the start marker, so bytes between
					// frames are skipped one at a time.
					if (inData[i++] == '\\')
						_State = State.msgStart2;
				}
				// STATE: msgStart2
				else if (_State == State.msgStart2)
				{
					// On mismatch i is not advanced; the same byte is retried in msgStart1.
					if (inData[i] == '\\')
					{
						++i;
						_State = State.msgStart3;
					}
					else
						Reset();
				}
				// STATE: msgStart3
				else if (_State == State.msgStart3)
				{
					if (inData[i] == '-')
					{
						++i;
						_State = State.msgStart4;
					}
					else
						Reset();
				}
				// STATE: msgStart4
				else if (_State == State.msgStart4)
				{
					if (inData[i] == '-')
					{
						++i;
						// A fresh frame is created only after all four start bytes match, so any
						// earlier partial frame is dropped.
						_Msg = new MessageFrame();
						_State = State.msgSeqID1A;
					}
					else
						Reset();
				}
				// STATE: msgSeqID1A
				else if (_State == State.msgSeqID1A)
				{
					byte seqIDChar1A = inData[i];
					if (seqIDChar1A >= '0' && seqIDChar1A <= '9')
					{
						++i;
						// The three ASCII digits are packed first-digit-lowest, e.g. "042" gives
						// 0x30 | 0x34<<8 | 0x32<<16 = 0x323430.
						_Msg.SequenceID = seqIDChar1A;
						_State = State.msgSeqID2A;
					}
					else
						Reset();
				}

				// STATE: msgSeqID2A
				else if (_State == State.msgSeqID2A)
				{
					byte SeqIDChar2A = inData[i];
					if (SeqIDChar2A >= '0' && SeqIDChar2A <= '9')
					{
						++i;
						_Msg.SequenceID |= (UInt32)(SeqIDChar2A << 8);
						_State = State.msgSeqID3A;
					}
					else
						Reset();
				}


				// STATE: msgSeqID3A
				else if (_State == State.msgSeqID3A)
				{
					byte seqIDChar3A = inData[i];
					if (seqIDChar3A >= '0' && seqIDChar3A <= '9')
					{
						++i;
						_Msg.SequenceID |= (UInt32)(seqIDChar3A << 16);
						_State = State.msgTypeA;

                        // Compute the ID as a number only, and log potential skipped messages.
                        uint newMsgID = (seqIDChar3A - 48u) +
                            (10 * (((_Msg.SequenceID >> 8) & 0xff) - 48u)) +
                            (100 * ((_Msg.SequenceID & 0xff) - 48u));

						// For "042" the number is (0x32-48) + 10*(0x34-48) + 100*(0x30-48) = 2 +
						// 40 + 0 = 42. 0xff in _LastMsgID means nothing has been dispatched yet. A
						// gap is only logged; the frame is still parsed.
						if (newMsgID == 0 && _LastMsgID != 0xff)
							Logger.Debug("Error: Skipped msg. Currend ID is {0}\n       Last started msg was {1}\n       Last dispatched msg was {2}",
								newMsgID, _LastStartedMsgID, _LastMsgID);
						else if (newMsgID != _LastMsgID + 1)
						{
							// Skip warning on start of first message
							if (_LastMsgID != 0xff || newMsgID != 0)
								Logger.Debug("Error: Skipped msg. Currend ID is {0}\n       Last started msg was {1}\n       Last dispatched msg was {2}",
									newMsgID, _LastStartedMsgID, _LastMsgID);
						}
						// Recorded when the header is read, even if the frame is later dropped, so
						// the log can show started and dispatched IDs side by side.
						_LastStartedMsgID = newMsgID;
					}
					else
						Reset();
				}
				// STATE: msgTypeA
				else if (_State == State.msgTypeA)
				{
					byte msgType = inData[i];
					// Only these type letters start a valid frame; any other byte drops it.
					if (msgType == 'V' || msgType == 'S' || msgType == 'F' || msgType == 'N' ||
						msgType == 'I' || msgType == 'T' || msgType == 'P' || msgType == 'L' ||
						msgType == 'X')
					{
						++i;
						_Msg.Type = msgType;
                        _State = State.msgLen1;
                    }
                    else
                    {
						Reset();
                    }
				}
					
				// STATE: msgLen1
				else if (_State == State.msgLen1)
				{
					// Length is a 32-bit little-endian value: bytes 10 27 00 00 give 0x2710 =
					// 10000. Every byte value is accepted, so these states never reset.
					byte msgLen1 = inData[i++];
					_Msg.Length = (msgLen1);
					_State = State.msgLen2;
				}

				// STATE: msgLen2
				else if (_State == State.msgLen2)
				{
					byte msgLen2 = inData[i++];
					_Msg.Length |= (msgLen2 << 8);
					_State = State.msgLen3;
				}

				// STATE: msgLen3
				else if (_State == State.msgLen3)
				{
					byte msgLen3 = inData[i++];
					_Msg.Length |= (msgLen3<<16);
					_State = State.msgLen4;
				}

				// STATE: msgLen4
				else if (_State == State.msgLen4)
				{
					byte msgLen4 = inData[i++];
					_Msg.Length |= (msgLen4<<24);
					// A top byte of 0x80 or more makes the int negative and the frame is dropped.
					// Zero is allowed and gives an empty payload.
					if (_Msg.Length < 0)
					{
						Reset();
					}
					else
					{
						_Msg.Data = ByteArrayPool.Next(_Msg.Length);
						_State = State.msgReceiving;
					}
				}

				// STATE: msgReceiving
				else if (_State == State.msgReceiving)
				{
					// Copies at most what is left in this chunk. E.g. a 300-byte payload with 40
					// received and 100 bytes left in the chunk copies 100, leaving 160 for later
					// chunks.
					int bytesToCopy = Math.Min(inData.Length - i, _Msg.Length - _Msg.BytesReceived);

					System.Array.Copy(inData, i, _Msg.Data, _Msg.BytesReceived, bytesToCopy);
					_Msg.BytesReceived += bytesToCopy;

                    if (EnableProgressMessages)
                    {
                        // Progress is raised after each copy for F, I, L and S frames. The header
                        // is 0x5000 | type, e.g. 0x5046 for 'F'. The payload is bytes received,
                        // then total length, as two Int32 in BitConverter's byte order.
                        if ((_Msg.Type == (byte)'F') ||
                            (_Msg.Type == (byte)'I') ||
                            (_Msg.Type == (byte)'L') ||
                            (_Msg.Type == (byte)'S'))
                        {
                            // Send "progress notification".
                            UInt16 Header = (UInt16)(0x5000 | _Msg.Type);
                            byte[] progressInfo = new byte[8];
                            System.Array.Copy(BitConverter.GetBytes(_Msg.BytesReceived), 0, progressInfo, 0, 4);
                            System.Array.Copy(BitConverter.GetBytes(_Msg.Length), 0, progressInfo, 4, 4);

                            this.RaiseOuterMessageReceived(new SCFBinaryMessage(Header, progressInfo));
                        }
                    }
					i += bytesToCopy;

					// The end marker is checked only after the full length has arrived, so payload
					// bytes are never scanned for markers.
					if (_Msg.BytesReceived == _Msg.Length)
					{
						_State = State.msgEnd1;
					}
				}


				// STATE:  msgEnd1
				else if (_State == State.msgEnd1)
				{
					// The end marker must follow the payload directly; any other byte drops the
					// whole frame.
					if (inData[i] == '-')
					{
						++i;
						_State = State.msgEnd2;
					}
					else
						Reset();
				}

				// STATE:  msgEnd2
				else if (_State == State.msgEnd2)
				{
					if (inData[i] == '-')
					{
						++i;
						_State = State.msgEnd3;
					}
					else
						Reset();
				}

				// STATE:  msgEnd3
				else if (_State == State.msgEnd3)
				{
					if (inData[i] == '/')
					{
						++i;
						_State = State.msgEnd4;
					}
					else
						Reset();
				}

				// STATE:  msgEnd4
				else if (_State == State.msgEnd4)
				{
					if (inData[i] == '/')
					{
						++i;
						_State = State.msgSeqID1B;
					}
					else
						Reset();
				}

				// STATE: msgSeqID1B
				else if (_State == State.msgSeqID1B)
				{
					// The trailer digits must equal the header digits in the same order; a
					// mismatch drops the frame.
					if (inData[i] == (_Msg.SequenceID & 0xff))
					{
						++i;
						_State = State.msgSeqID2B;
					}
					else
						Reset();
				}

				// STATE: msgSeqID2B
				else if (_State == State.msgSeqID2B)
				{
					if (inData[i] == ((_Msg.SequenceID >> 8) & 0xff))
					{
						++i;
						_State = State.msgSeqID3B;
					}
					else
						Reset();
				}

				// STATE: msgSeqID3B
				else if (_State == State.msgSeqID3B)
				{
					if (inData[i] == ((_Msg.SequenceID >> 16) & 0xff))
					{
						++i;
						_State = State.msgTypeB;
					}
					else
						Reset();
				}

				// STATE: msgTypeB
				else if (_State == State.msgTypeB)
				{
					// The frame is dispatched only if the trailing type matches the leading one.
					// Either way the parser then resets for the next frame.
					if (inData[i] == _Msg.Type)
					{
						++i;

                        // _LastMsgID changes only for dispatched frames, using the same digit
                        // arithmetic as the header check.
                        _LastMsgID = (_Msg.SequenceID >> 16) - 48u;
                        _LastMsgID += 10u * (((_Msg.SequenceID >> 8) & 0xff) - 48u);
                        _LastMsgID += 100u * ((_Msg.SequenceID & 0xff) - 48u);
						_DispatchMsg();
					}

					Reset();
				}
			}
		}
	}
}
