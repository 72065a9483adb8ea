/*
 * Adds PowerChek framing and a heartbeat to a Bluetooth stream. Outgoing messages are placed after
 * a four-byte header in a 12-byte frame, and incoming buffers lose their first four bytes. Once
 * the stream opens, a timer sends an echo command with six random bytes 1.5 s after the last pulse
 * and waits up to 2 s for a reply. Two misses in a row raise LostHeartbeat and dispose the stream,
 * and any reply clears the miss count.
 */
using System;
using System.Collections.Generic;

using EVTARA.FIT.Communication;

using System.Timers;
using InTheHand.Net.Sockets;
using EVTARA.FIT.Devices;
using EVTARA.FIT.Communication.Streams;
using System.ComponentModel;

namespace EVTARA.FIT.USBPowerMeter
{
    /// <summary>
    /// Represents a communication stream to a power check over bluetooth.
    /// </summary>
    public class PowerChekBTStream2 : BluetoothStream
    {
        #region Constructors ------------------------------
        /// <summary>
        /// Initialize a new instance of <see cref="PowerChekBTStream2"/>
        /// </summary>
        public PowerChekBTStream2(BluetoothDeviceInfo deviceInfo)
            : base(deviceInfo, 20)
        {
            _pulseTimer = new System.Timers.Timer(1500);
            _pulseTimer.Elapsed += pulseTimer_Elapsed;

            this.Properties.Add("DeviceFamily", DeviceFamily.PowerChek);
            this.Properties.Add("StreamFormat", "PowerChek");
        }
        #endregion Constructors ---------------------------

        #region Fields ------------------------------------
        /// <summary>
        /// Device ID of the PowerChek
        /// </summary>
        public const int POWERCHEK_COD = 8388884;

        System.Timers.Timer _pulseTimer;
        /// <summary>
        /// Reset before each echo and set by OnDataRead when data arrives; the pulse handler waits
        /// on it.
        /// </summary>
        System.Threading.ManualResetEvent _echoWait = new System.Threading.ManualResetEvent(false);
        Random _random = new Random();
        byte[] _echoData = new byte[6];
        int _skippedHeartbeatCount;
        /// <summary>
        /// Worst case: with 1.5 s between pulses and 2 s waits, the stream is disposed about 7 s
        /// after the last reply.
        /// </summary>
        const int MaxSkippedHeartbeats = 2;

        static byte[] DEFAULT_HEADER = new byte[]{ 0x0,
                0x91, 0x01, 0x00};
        #endregion Fields ---------------------------------

        #region Overrides ------------------------------------
        /// <summary>
        /// Returns bytes 4 to 19 of the buffer whatever bytesRead says, so the buffer needs at
        /// least 20 bytes or Array.Copy throws.
        /// </summary>
        protected override byte[] PreprocessReadBuffer(byte[] buffer, int bytesRead)
        {
            //This will chop off the 1st 4 bytes of the responses.
            byte[] newBuffer = new byte[16];
            Array.Copy(buffer, 4, newBuffer, 0, newBuffer.Length);
            return newBuffer;
        }

        protected override byte[] PreprocessWriteBuffer(byte[] buffer)
        {
            // Subscribers get a copy of the unframed message, taken before framing, so they never
            // see the header.
            if (MessageSent != null)
            {
                var copy = new byte[buffer.Length];
                Array.Copy(buffer, 0, copy, 0, buffer.Length);
                MessageSent(this, copy);
            }

            //This will pad 4 bytes to front of the command being sent.
            byte[] newBuffer = new byte[12];
            // Frame: header in bytes 0 to 3 and the message from byte 4. A message over 8 bytes
            // makes CopyTo throw, and a shorter one leaves the trailing bytes zero; the 7-byte
            // echo leaves byte 11 zero.
            DEFAULT_HEADER.CopyTo(newBuffer, 0);
            buffer.CopyTo(newBuffer, 4);
            return newBuffer;
        }

        protected override void OnOpened()
        {
            _pulseTimer.Start();
        }
        #endregion ---------------------------------------

        #region PowerChek Specific --------------------------------
        public event EventHandler LostHeartbeat;
        bool _heartbeatEnabled = true;

        public bool HeartbeatEnabled
        {
            get { return _heartbeatEnabled; }
            set
            {
                // Only a change acts: enabling clears the miss count and starts the timer, and
                // disabling stops it.
                if (_heartbeatEnabled != value)
                {
                    _heartbeatEnabled = value;
                    if (_heartbeatEnabled)
                    {
                        _skippedHeartbeatCount = 0;
                        _pulseTimer.Start();
                    }
                    else
                    {
                        _pulseTimer.Stop();
                    }
                }
            }
        }

        private void pulseTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The timer is stopped while this pulse waits, so pulses never overlap; the wait
            // blocks a timer thread for up to 2 s.
            _pulseTimer.Stop();

            _random.NextBytes(_echoData);
            var echoCmd = new byte[7];
            echoCmd[0] = PowerChekMessageIDs.BluetoothHeartbeat;
            Array.Copy(_echoData, 0, echoCmd, 1, 6);

            _echoWait.Reset();
            this.Send(echoCmd);

            var recvedEcho = _echoWait.WaitOne(2000);
            // If heartbeats were turned off during the wait, the result is ignored and the timer
            // stays stopped.
            if (!_heartbeatEnabled) return;

            if (recvedEcho)
            {
                _skippedHeartbeatCount = 0;
                _pulseTimer.Start();
            }
            else
            {
                _skippedHeartbeatCount++;
                if (_skippedHeartbeatCount >= MaxSkippedHeartbeats)
                {
                    if (LostHeartbeat != null)
                    {
                        LostHeartbeat(this, EventArgs.Empty);
                    }
                    

                    Logger.Debug("Lost heartbeat");
                    this.Dispose();
                }
                else
                {
                    Logger.Debug("Skipped {0} heartbeat{1}", _skippedHeartbeatCount, _skippedHeartbeatCount > 1 ? "s" : "");
                    _pulseTimer.Start();
                }
            }
        }

        protected override void OnDataRead(byte[] data)
        {
            // Any data whose first byte is nonzero counts as the echo reply; its content isn't
            // compared with the random bytes sent.
            if (data == null || data.Length < 1 || data[0] == 0) return;
            _echoWait.Set();
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        new public event EventHandler<byte[]> MessageSent;
        #endregion ---------------------------------------------
    }
}
