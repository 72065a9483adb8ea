using System;
using System.IO;
using EVTARA.FIT.Logging;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace EVTARA.FIT.Communication.Streams
{
    /// <summary>
    /// A message stream over a Bluetooth serial-port (RFCOMM) link. The device sends fixed-size
    /// frames of readSize bytes; each frame becomes one received message. Derived classes shape the
    /// frames and the sent messages with PreprocessReadBuffer and PreprocessWriteBuffer.
    /// </summary>
    public class BluetoothStream : SystemIOStreamWrapper
    {
        protected static readonly ILogger Logger = LoggingService.GetLogger(typeof(BluetoothStream));

        private readonly BluetoothDeviceInfo _deviceInfo;
        private readonly int _readSize;
        private readonly object _lock = new object();
        private BluetoothClient _client;

        /// <summary>
        /// Makes a stream to the device; nothing is connected until Open.
        /// </summary>
        /// <param name="deviceInfo">The device to connect to.</param>
        /// <param name="readSize">The size in bytes of each frame the device sends.</param>
        public BluetoothStream(BluetoothDeviceInfo deviceInfo, int readSize)
            : base(deviceInfo.DeviceAddress.ToString())
        {
            _deviceInfo = deviceInfo;
            _readSize = readSize;
            ConnectionType = ConnectionType.Bluetooth;
            UseDedicatedReadThread = true;
        }

        /// <summary>
        /// Raised after a message was written, with the message as given to Send.
        /// </summary>
        public event EventHandler<byte[]> MessageSent;

        /// <summary>
        /// Connects to the device's serial-port service and starts reading frames. Returns true when
        /// the link is open (also when it already was), false when the connection failed or the
        /// stream is disposed. OnOpened is called once the link is up.
        /// </summary>
        public override bool Open()
        {
            lock (_lock)
            {
                if (IsDisposed) return false;
                if (IsOpen) return true;

                var client = new BluetoothClient();
                try
                {
                    client.Connect(_deviceInfo.DeviceAddress, BluetoothService.SerialPort);
                    Attach(client.GetStream());
                }
                catch (Exception ex)
                {
                    Logger.Warn("Failed to connect to " + ConnectionString, ex);
                    client.Close();
                    return false;
                }
                _client = client;
            }
            Logger.Debug("Opened {0}", ConnectionString);
            OnOpened();
            return true;
        }

        /// <summary>
        /// Writes PreprocessWriteBuffer(msg) to the link, then raises MessageSent. A message sent
        /// while the link is not open is dropped; a failed write disposes the stream. An exception
        /// from PreprocessWriteBuffer goes to the caller.
        /// </summary>
        public override void Send(byte[] msg)
        {
            if (!IsOpen)
            {
                Logger.Warn("{0} is not open; message dropped", ConnectionString);
                return;
            }
            base.Send(PreprocessWriteBuffer(msg));

            var handler = MessageSent;
            if (handler != null && !IsDisposed) handler(this, msg);
        }

        /// <summary>
        /// Turns a message given to Send into the bytes written. The default writes it unchanged.
        /// </summary>
        protected virtual byte[] PreprocessWriteBuffer(byte[] buffer)
        {
            return buffer;
        }

        /// <summary>
        /// Called once Open has connected the link.
        /// </summary>
        protected virtual void OnOpened()
        {
        }

        /// <summary>
        /// Reads one whole frame; 0 when the link was closed.
        /// </summary>
        protected override int Read(Stream stream, byte[] buffer)
        {
            int count = 0;
            while (count < _readSize)
            {
                int read = stream.Read(buffer, count, _readSize - count);
                if (read <= 0) return 0;
                count += read;
            }
            return count;
        }

        /// <summary>
        /// Closes the link.
        /// </summary>
        protected override void OnDispose()
        {
            BluetoothClient client;
            lock (_lock)
            {
                client = _client;
                _client = null;
            }
            if (client != null)
                client.Close();
        }
    }
}
