/*
 * Layers a string command channel and a request/response synchronizer over one binary message
 * stream. Incoming binary frames are routed by their header byte to typed events. String replies
 * update the identity fields, the unlock state and the upload counters. Those replies signal
 * manual-reset events that Unlock and Upload wait on, so both methods reset their event before
 * sending. Dispose sets an abort handle shared with the synchronizer so pending waits are woken.
 * Detach releases the streams without disposing them, so they can outlive this object.
 */
namespace EVTARA.FIT.SmartClassFiber
{
    using EVTARA.FIT.Communication;
    using EVTARA.FIT.DotNetCommons;
    using EVTARA.FIT.Logging;
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Threading;

    public class SCFGenericDevice2 : IDisposable, IDetachable
    {
        /// <summary>
        /// Transport under everything else. Detach sets it to null, so members that read it
        /// directly, such as QueueSentMessages, ConnectionString and UpdateExceptionEventHandler,
        /// need the object to still be attached.
        /// </summary>
        private SCFBinaryMsgStream _binaryMsgStream;
        /// <summary>
        /// Signalled by a ULK reply of UNLOCKED or by any RSP reply; Unlock resets it before
        /// sending ULK and then waits on it.
        /// </summary>
        private ManualResetEvent _chgResponseWait;
        private EventHandler<ExceptionEventArgs> _handleThreadProceExceptionEvent;
        /// <summary>
        /// True while this object's handlers are attached to the binary stream's exception events,
        /// so they are attached at most once.
        /// </summary>
        private bool _handlingThreadProcExceptions;
        /// <summary>
        /// Running totals from UPL replies, cleared at the start of each Upload. A checksum of -1
        /// marks a reply that gave "bytes" instead of a checksum.
        /// </summary>
        private int _lastUploadChecksum;
        private int _lastUploadSize;
        private int _lastUploadStatus;
        private SCFStringMsgStream _stringMsgStream;
        private SCFStringMsgSynchronizer _stringMsgSynchronizer;
        /// <summary>
        /// Set on every UPL reply; Upload resets it after each wait.
        /// </summary>
        private ManualResetEvent _uploadWaitHandle;
        /// <summary>
        /// Shared with the synchronizer so Dispose can wake its waits; once it is closed, the
        /// object counts as disposed.
        /// </summary>
        private ManualResetEvent _abortAllWaitHandle;
        private static ILogger Logger = LoggingService.GetLogger(typeof(SCFGenericDevice2));

        public event EventHandler<SmartFiberFile> FileMessage;

        public event EventHandler<VideoImageEventArgs> NewFeatureMap;

        public event EventHandler<string> NewInspectionXml;

        public event EventHandler<VideoImageEventArgs> NewLCDFrame;

        public event EventHandler<VideoImageEventArgs> NewStillImage;

        public event EventHandler<VideoImageEventArgs> NewVideoFrame;

        public event EventHandler<NotificationEventArgs> Notification;

        public event EventHandler<NotificationEventArgs> TextMessage;

        /// <summary>
        /// Subscribers are stored locally, and the stream's exception events are hooked only while
        /// at least one subscriber exists.
        /// </summary>
        public event EventHandler<ExceptionEventArgs> ThreadProceException
        {
            add
            {
                this._handleThreadProceExceptionEvent += value;
                this.UpdateExceptionEventHandler();
            }
            remove
            {
                this._handleThreadProceExceptionEvent -= value;
                this.UpdateExceptionEventHandler();
            }
        }
        /// <summary>
        /// The binary handler is attached before the string stream wraps the same binary stream,
        /// and the synchronizer is given the abort handle that Dispose later sets.
        /// </summary>
        public SCFGenericDevice2(SCFBinaryMsgStream msgStream)
        {
            this._chgResponseWait = new ManualResetEvent(false);
            this._uploadWaitHandle = new ManualResetEvent(false);
            this._abortAllWaitHandle = new ManualResetEvent(false);
            this._binaryMsgStream = msgStream;
            this._binaryMsgStream.MessageReceived += new EventHandler<SCFBinaryMessage>(this.msgStream_DeviceMessageReceived);
            this._stringMsgStream = new SCFStringMsgStream(this._binaryMsgStream);
            this._stringMsgStream.MessageReceived += new EventHandler<SCFStringMessage>(this.OnStringMsgReceived);
            this._stringMsgSynchronizer = new SCFStringMsgSynchronizer(this._stringMsgStream, this._abortAllWaitHandle);
        }

        /// <summary>
        /// Re-raises the stream's exception with this object as sender; the output handler below
        /// does the same.
        /// </summary>
        private void binaryMsgStream_InputProcException(object sender, ExceptionEventArgs e)
        {
            if (this._handleThreadProceExceptionEvent != null)
            {
                this._handleThreadProceExceptionEvent(this, e);
            }
        }

        private void binaryMsgStream_OutputProcException(object sender, ExceptionEventArgs e)
        {
            if (this._handleThreadProceExceptionEvent != null)
            {
                this._handleThreadProceExceptionEvent(this, e);
            }
        }

        /// <summary>
        /// Both strings are read as hex. When the challenge parses to 0, which is also the default
        /// passed in, the response is 0 and the serial is not used.
        /// </summary>
        private static uint ComputeChallengeResponse(string challengeStr, string snoStr)
        {
            int num = MiscUtils.TryParseHexInt(challengeStr, 0);
            int num2 = MiscUtils.TryParseHexInt(snoStr, 0);
            return ((num == 0) ? ((uint)0) : ComputeChallengeResponse(num, num2));
        }

        /// <summary>
        /// XORs the serial into a constant, rotates the low 16 bits right by (challenge low byte
        /// mod 16) and the high 16 bits left by (challenge top byte mod 16), then XORs the result
        /// with the challenge. For example, a low byte of 0x13 gives 19 mod 16 = 3, so a low half
        /// of 0x0001 becomes 0x2000. A shift of 0 leaves its half unchanged, because the shift by
        /// 16 is masked away.
        /// </summary>
        private static uint ComputeChallengeResponse(int challenge, int sno)
        {
            int num = 1431520330;
            num ^= sno;
            int num2 = challenge & 0xff;
            int num3 = num & 0xffff;
            int num4 = ((num3 >> (num2 % 0x10)) | (num3 << (0x10 - (num2 % 0x10)))) & 0xffff;
            num2 = (challenge >> 0x18) & 0xff;
            int num5 = (num >> 0x10) & 0xffff;
            int num6 = (((num5 << (num2 % 0x10)) | (num5 >> (0x10 - (num2 % 0x10)))) & 0xffff) << 0x10;
            num = num6 | num4;
            return (uint)(challenge ^ num);
        }

        /// <summary>
        /// Handlers are always removed. The binary stream is detached only when recursive is true,
        /// while the string stream and synchronizer are always called with the flag passed on.
        /// After this, Dispose no longer disposes any of the three.
        /// </summary>
        public void Detach(bool recursive = true)
        {
            if (this._binaryMsgStream != null)
            {
                this._binaryMsgStream.MessageReceived -= new EventHandler<SCFBinaryMessage>(this.msgStream_DeviceMessageReceived);
            }
            if (this._stringMsgStream != null)
            {
                this._stringMsgStream.MessageReceived -= new EventHandler<SCFStringMessage>(this.OnStringMsgReceived);
            }
            if ((this._binaryMsgStream != null) && recursive)
            {
                this._binaryMsgStream.Detach(true);
            }
            if (this._stringMsgStream != null)
            {
                this._stringMsgStream.Detach(recursive);
            }
            if (this._stringMsgSynchronizer != null)
            {
                this._stringMsgSynchronizer.Detach(recursive);
            }
            this._binaryMsgStream = null;
            this._stringMsgStream = null;
            this._stringMsgSynchronizer = null;
        }

        /// <summary>
        /// Setting the abort handle first wakes any thread blocked in Receive or SendAndReceive
        /// before the streams go away. Streams already let go by Detach are left alone, and the
        /// wait handles are closed last, so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            // A closed abort handle means Dispose has already run.
            if (this._abortAllWaitHandle.SafeWaitHandle.IsClosed)
            {
                return;
            }
            this._abortAllWaitHandle.Set();
            if (this._binaryMsgStream != null)
            {
                this._binaryMsgStream.Dispose();
            }
            if (this._stringMsgStream != null)
            {
                this._stringMsgStream.Dispose();
            }
            if (this._stringMsgSynchronizer != null)
            {
                this._stringMsgSynchronizer.Dispose();
            }
            this._chgResponseWait.Close();
            this._uploadWaitHandle.Close();
            this._abortAllWaitHandle.Close();
        }

        /// <summary>
        /// Frames with a null payload are dropped. A header that is not a byte is treated as frame
        /// type 0.
        /// </summary>
        private void msgStream_DeviceMessageReceived(object sender, SCFBinaryMessage e)
        {
            if ((e != null) && (e.Payload != null))
            {
                byte frameType = 0;
                if (e.Header is byte)
                {
                    frameType = (byte)e.Header;
                }
                string text = null;
                switch (frameType)
                {
                    case SCFMessageTypes.FileInfo:
                        if (this.FileMessage != null)
                        {
                            byte[] payload = e.Payload;
                            // Layout: byte 0 is the type, bytes 1 to 13 hold a UTF-8 name padded
                            // with NUL, and the file data starts at byte 14. Shorter payloads are
                            // dropped without an event; a payload of exactly 14 bytes gives empty
                            // Data.
                            int dataOffset = 14;
                            int nameLength = 13;
                            if (payload.Length < dataOffset)
                            {
                                break;
                            }
                            SmartFiberFile file = new SmartFiberFile();
                            file.Status = SmartFiberFileStatus.Success;
                            file.Type = payload[0];
                            string nameField = Encoding.UTF8.GetString(payload, 1, nameLength);
                            // The name is cut at the first NUL; if there is none, all 13 bytes are
                            // kept.
                            int nameEnd = nameField.IndexOf('\0');
                            file.Name = (nameEnd >= 0) ? nameField.Substring(0, nameEnd) : nameField;
                            file.Data = new byte[payload.Length - dataOffset];
                            int index = 0;
                            int payloadIndex = dataOffset;
                            while (index < file.Data.Length)
                            {
                                file.Data[index] = payload[payloadIndex];
                                index++;
                                payloadIndex++;
                            }
                            this.FileMessage(this, file);
                        }
                        break;

                    case 0x4e:
                        // The whole payload is decoded as UTF-8 even when no one is subscribed.
                        text = Encoding.UTF8.GetString(e.Payload);
                        if (this.Notification != null)
                        {
                            this.Notification(this, new NotificationEventArgs(text));
                        }
                        break;

                    // Frames of this type and the next three listed types are accepted and
                    // ignored.
                    case SCFMessageTypes.PowerMeterData:
                        break;

                    case 0x51:
                        break;

                    case 0x52:
                        break;

                    case SCFMessageTypes.StillImageFrame:
                        if (this.NewStillImage != null)
                        {
                            // Still images and feature maps also carry a copy of the raw payload;
                            // video and LCD frames carry only the decoded frame.
                            VideoImageEventArgs args = new VideoImageEventArgs(SCFMessageProcessor.CreateVideoFrame(e.Payload), e.Payload.ToArray<byte>());
                            this.NewStillImage(this, args);
                        }
                        break;

                    case SCFMessageTypes.TextFrame:
                        text = Encoding.UTF8.GetString(e.Payload);
                        if (this.TextMessage != null)
                        {
                            this.TextMessage(this, new NotificationEventArgs(text));
                        }
                        break;

                    case 0x55:
                        break;

                    case SCFMessageTypes.VideoFrame:
                        if (this.NewVideoFrame != null)
                        {
                            VideoImageEventArgs args = new VideoImageEventArgs(SCFMessageProcessor.CreateVideoFrame(e.Payload));
                            this.NewVideoFrame(this, args);
                        }
                        break;

                    case SCFMessageTypes.LCDFrame:
                        if (this.NewLCDFrame != null)
                        {
                            VideoImageEventArgs args = new VideoImageEventArgs(SCFMessageProcessor.CreateLCDFrame(e.Payload));
                            this.NewLCDFrame(this, args);
                        }
                        break;

                    case SCFMessageTypes.FeatureMap:
                        if (this.NewFeatureMap != null)
                        {
                            VideoImageEventArgs args = new VideoImageEventArgs(SCFMessageProcessor.CreateFeatureMap(e.Payload), e.Payload.ToArray<byte>());
                            this.NewFeatureMap(this, args);
                        }
                        break;

                    case SCFMessageTypes.InspectionReport:
                        if (this.NewInspectionXml != null)
                        {
                            string xml = Encoding.UTF8.GetString(e.Payload);
                            this.NewInspectionXml(this, xml);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Replies flagged as command errors, and replies with a null payload, are ignored. The
        /// payload is split on spaces with empty entries removed.
        /// </summary>
        private void OnStringMsgReceived(object sender, SCFStringMessage msg)
        {
            if (!msg.CmdError)
            {
                if (msg.Payload != null)
                {
                    string header = msg.Header;
                    string payload = msg.Payload;
                    string[] fields = payload.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                    switch (header)
                    {
                        case "SNO":
                            // The identity fields keep the first non-empty value; later replies
                            // never overwrite it.
                            if (string.IsNullOrEmpty(this.SerialNumber) && !string.IsNullOrEmpty(payload))
                            {
                                this.SerialNumber = payload;
                            }
                            return;

                        case "MOD":
                            if (string.IsNullOrEmpty(this.Model) && !string.IsNullOrEmpty(payload))
                            {
                                this.Model = payload;
                            }
                            return;

                        case "VER":
                            if (string.IsNullOrEmpty(this.FirmwareVersion) && !string.IsNullOrEmpty(payload))
                            {
                                this.FirmwareVersion = payload;
                            }
                            return;

                        case "ULK":
                            // Only UNLOCKED wakes Unlock. Any other ULK reply sets IsUnlocked to
                            // false and waits for the CHG/RSP exchange.
                            this.IsUnlocked = payload == "UNLOCKED";
                            if (this.IsUnlocked)
                            {
                                this._chgResponseWait.Set();
                            }
                            return;

                        case "UPL":
                            // The expected form is "<status> : <size> <checksum|bytes>". For
                            // example, "1 : 1048576 0x1A2B" gives status 1, size += 1048576 and
                            // checksum += 0x1A2B. Size and checksum add up across chunks;
                            // int.Parse throws if a numeric field is malformed.
                            this._lastUploadStatus = int.Parse(fields[0]);
                            if ((fields.Length >= 4) && (fields[1] == ":"))
                            {
                                this._lastUploadSize += int.Parse(fields[2]);
                                if (fields[3] == "bytes")
                                {
                                    this._lastUploadChecksum = -1;
                                }
                                else
                                {
                                    // An optional 0x prefix is stripped before parsing the
                                    // checksum as hex.
                                    string checksumText = fields[3].StartsWith("0x") ? fields[3].Substring(2) : fields[3];
                                    this._lastUploadChecksum += int.Parse(checksumText, NumberStyles.HexNumber);
                                }
                            }
                            this._uploadWaitHandle.Set();
                            return;

                        case "RSP":
                            // A payload of "1" means unlocked. Any RSP reply ends Unlock's wait,
                            // whether the unlock succeeded or not.
                            this.IsUnlocked = payload == "1";
                            this._chgResponseWait.Set();
                            return;

                        case "CHG":
                            // The challenge is answered at once with an RSP built from the stored
                            // serial number.
                            this.OnUnlockChallengeReceived(payload);
                            return;
                    }
                }
            }
        }

        /// <summary>
        /// The response is sent as the unsigned decimal value. SerialNumber comes from an earlier
        /// SNO reply, which Unlock requests first when it is unknown.
        /// </summary>
        private void OnUnlockChallengeReceived(string challenge)
        {
            uint num = ComputeChallengeResponse(challenge, this.SerialNumber);
            string arg = "RSP " + num.ToString();
            this.Send(arg);
        }

        public bool QueueSentMessages
        {
            get
            {
                return this._binaryMsgStream.QueueSentMessages;
            }
            set
            {
                this._binaryMsgStream.QueueSentMessages = value;
            }
        }

        /// <summary>
        /// The synchronizer handles the wait; setting the shared abort handle in Dispose wakes it.
        /// </summary>
        public SCFCmdResponse Receive(string cmd, int timeout = -1)
        {
            return this._stringMsgSynchronizer.Receive(cmd, timeout);
        }

        public void Send(string msg)
        {
            this._stringMsgStream.Send(msg);
        }

        /// <summary>
        /// Raw bytes are sent under the "UploadPayload" header; Upload uses this for chunk data
        /// after each UPL command.
        /// </summary>
        public void Send(byte[] data)
        {
            this._binaryMsgStream.Send(new SCFBinaryMessage("UploadPayload", data));
        }

        public SCFCmdResponse SendAndReceive(string cmd, int timeout = -1)
        {
            return this._stringMsgSynchronizer.SendAndReceive(cmd, null, timeout);
        }

        public SCFCmdResponse SendAndReceive(string cmd, string arg, int timeout = -1)
        {
            return this._stringMsgSynchronizer.SendAndReceive(cmd, arg, timeout);
        }

        public SCFMultiPartResponse SendAndReceiveMultiPart(string sendCmd, string receiveCmd, string completionEcho, int timeout = -1)
        {
            return this._stringMsgSynchronizer.SendAndReceiveMultiPart(sendCmd, receiveCmd, completionEcho, timeout);
        }

        /// <summary>
        /// Hooks or unhooks only when subscribers go from none to some or from some to none, since
        /// adding a new delegate each time would stack duplicate handlers.
        /// </summary>
        private void UpdateExceptionEventHandler()
        {
            if ((this._handleThreadProceExceptionEvent != null) && !this._handlingThreadProcExceptions)
            {
                this._binaryMsgStream.OutputProcException += new EventHandler<ExceptionEventArgs>(this.binaryMsgStream_OutputProcException);
                this._binaryMsgStream.InputProcException += new EventHandler<ExceptionEventArgs>(this.binaryMsgStream_InputProcException);
                this._handlingThreadProcExceptions = true;
            }
            else if ((this._handleThreadProceExceptionEvent == null) && this._handlingThreadProcExceptions)
            {
                this._binaryMsgStream.OutputProcException -= new EventHandler<ExceptionEventArgs>(this.binaryMsgStream_OutputProcException);
                this._binaryMsgStream.InputProcException -= new EventHandler<ExceptionEventArgs>(this.binaryMsgStream_InputProcException);
                this._handlingThreadProcExceptions = false;
            }
        }

        /// <summary>
        /// When SerialNumber is null, an SNO request with a 1000 ms timeout runs first so the
        /// challenge response can use the serial. An empty serial does not trigger the request.
        /// </summary>
        public bool Unlock(int timeout)
        {
            if (!this.IsUnlocked)
            {
                if (this.SerialNumber == null)
                {
                    this.SendAndReceive("SNO", 0x3e8);
                }
                // Reset before sending so an earlier signal cannot end this wait at once.
                this._chgResponseWait.Reset();
                this.Send("ULK");
                // With a timeout of 0 or less, the call does not wait and returns whatever state
                // replies have set so far.
                if (timeout > 0)
                {
                    this._chgResponseWait.WaitOne(timeout);
                }
            }
            return this.IsUnlocked;
        }

        /// <summary>
        /// Sends data in chunks of up to 1 MiB. Each chunk is announced with "UPL size offset" and
        /// followed by the bytes. Returns the size the device confirmed, -1 if the checksum does
        /// not match, or the device's final status. Empty data returns 0 without sending anything.
        /// </summary>
        public int Upload(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            if (data.Length == 0)
            {
                return 0;
            }
            int length = data.Length;
            int checksum = 0;
            // The local checksum is the plain int sum of all bytes; for example, {1, 2, 255} gives
            // 258.
            foreach (byte value in data)
            {
                checksum += value;
            }
            Logger.Debug("Upload: size={0} checksum={1}", new object[] { length, checksum });
            // Both figures use the total length, not the chunk size; std is only logged.
            int std = (int)(0.0012 * length);
            int expectedTimeMS = (int)(1.0 * length);
            Logger.Debug("Upload: expectedTimeMS={0} (std={1})", new object[] { expectedTimeMS, std });
            this._uploadWaitHandle.Reset();
            this._lastUploadStatus = 0;
            this._lastUploadSize = 0;
            this._lastUploadChecksum = 0;
            int offset = 0;
            int sizeN = 0;
            while (length > 0)
            {
                if (length > 0x100000)
                {
                    sizeN = 0x100000;
                }
                else
                {
                    sizeN = length;
                }
                length -= sizeN;
                byte[] dataN = new byte[sizeN];
                int dataIndex = offset;
                for (int j = 0; j < sizeN; j++)
                {
                    dataN[j] = data[dataIndex];
                    dataIndex++;
                }
                this.Send("UPL " + sizeN.ToString() + " " + offset.ToString());
                offset += sizeN;
                bool acknowledged = this._uploadWaitHandle.WaitOne(500);
                this._uploadWaitHandle.Reset();
                // The chunk is abandoned only when an acknowledgement arrived with a status other
                // than 1. If no reply comes within 500 ms, the data is sent anyway.
                if ((this._lastUploadStatus != 1) && acknowledged)
                {
                    break;
                }
                // Cleared so that the final status reflects the data acknowledgement, not the
                // announcement.
                this._lastUploadStatus = 0;
                this.Send(dataN);
                // Waits at least 1000 ms, or 6 ms per byte of the whole upload. For 3 MiB, that is
                // three chunks at offsets 0, 1048576 and 2097152, each waiting 18874368 ms. Above
                // about 357 million bytes, the product overflows int and the 1000 ms floor
                // applies.
                int millisecondsTimeout = Math.Max(0x3e8, 6 * expectedTimeMS);
                acknowledged = this._uploadWaitHandle.WaitOne(millisecondsTimeout);
                this._uploadWaitHandle.Reset();
            }
            Logger.Debug("Upload: UPL ack wait expired");
            Logger.Debug("Upload: _lastUploadChecksum={0} _lastUploadStatus={1}", new object[] { this._lastUploadChecksum, this._lastUploadStatus });
            // A device that answered "bytes" instead of a checksum is trusted when its status is
            // 1; no checksum comparison is made.
            if ((this._lastUploadChecksum == -1) && (this._lastUploadStatus == 1))
            {
                return this._lastUploadSize;
            }
            if (checksum != this._lastUploadChecksum)
            {
                return -1;
            }
            if (this._lastUploadStatus == 1)
            {
                return this._lastUploadSize;
            }
            return this._lastUploadStatus;
        }

        public string ConnectionString
        {
            get
            {
                return this._binaryMsgStream.ConnectionString;
            }
        }

        /// <summary>
        /// Set only by replies handled in OnStringMsgReceived.
        /// </summary>
        public string FirmwareVersion { get; private set; }

        /// <summary>
        /// Rewritten by every ULK and RSP reply, so it can go back to false.
        /// </summary>
        public bool IsUnlocked { get; private set; }

        public string Model { get; private set; }

        public string SerialNumber { get; private set; }
    }
}
