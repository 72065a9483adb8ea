/*
 * Merges PowerChek byte-message streams that arrive over Bluetooth and USB into one composite item
 * per device, keyed by the serial number the device reports. Each arriving stream is opened if
 * needed and asked for its serial number. It is then attached to the composite with that number,
 * or wrapped in a new one passed to AddItem; a stream that gives no answer is disposed. Two
 * dictionaries record which connection string gave which serial number, so a removal can find its
 * composite without asking the departed device. A composite goes to RemoveItem once neither its
 * Bluetooth nor its USB stream is set.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Communication.Discovery;
using EVTARA.FIT.Devices;
using EVTARA.FIT.DotNetCommons.Collections;
using EVTARA.FIT.Logging;

namespace EVTARA.FIT.USBPowerMeter
{
    /// <summary>
    /// Items are keyed by the composite's SerialNumber, through the key selector passed to the base
    /// constructor.
    /// </summary>
    public class PowerChekCompositeStreamDiscovery : DiscoveryBase<PowerChekCompositeStream, uint>
    {
        private ILogger Logger = LoggingService.GetLogger(typeof(PowerChekCompositeStreamDiscovery).Name);

        /// <summary>
        /// Set only by the two-source constructor; the single-source constructor leaves both fields
        /// null.
        /// </summary>
        private IDiscovery<IMessageStream<byte[]>> _btStreamDisco;
        private IDiscovery<IMessageStream<byte[]>> _usbStreamDisco;

        /// <summary>
        /// Connection string of each recognised Bluetooth stream mapped to its serial number;
        /// written on arrival, cleared on removal.
        /// </summary>
        private IDictionary<string, uint> _btAddressToSerNoMap;
        /// <summary>
        /// Same as the Bluetooth map but for USB streams, including HID and libusb streams routed
        /// here by OnStreamArrived.
        /// </summary>
        private IDictionary<string, uint> _hidPathToSerNoMap;

        #region Constructors

        /// <summary>
        /// Existing USB streams are handled before existing Bluetooth ones; a device seen on both
        /// ends up as one composite because the second arrival finds its serial number already in
        /// Items.
        /// </summary>
        public PowerChekCompositeStreamDiscovery(IDiscovery<IMessageStream<byte[]>> btStreamDisco, IDiscovery<IMessageStream<byte[]>> usbStreamDisco)
			: base(pck => pck.SerialNumber)
        {
            _btStreamDisco = btStreamDisco;
            _usbStreamDisco = usbStreamDisco;
            _btAddressToSerNoMap = new Dictionary<string, uint>();
            _hidPathToSerNoMap = new Dictionary<string, uint>();

            // Streams that are already available at this point will not raise ItemArrived,
            // so we need to handle them directly.
            foreach (var stream in usbStreamDisco.GetAvailableItems())
				OnUSBStreamArrived(stream);

            foreach (var stream in btStreamDisco.GetAvailableItems())
				OnBTStreamArrived(stream);
        
            btStreamDisco.ItemArrived += btStreamDisco_ItemArrived;
            btStreamDisco.ItemRemoved += btStreamDisco_ItemRemoved;

            usbStreamDisco.ItemArrived += usbStreamDisco_ItemArrived;
            usbStreamDisco.ItemRemoved += usbStreamDisco_ItemRemoved;
        }

        /// <summary>
        /// A single source may deliver streams of any connection type, so every arrival and removal
        /// goes through the dispatch in OnStreamArrived and OnStreamRemoved.
        /// </summary>
        public PowerChekCompositeStreamDiscovery(IDiscovery<IMessageStream<byte[]>> streamDisco)
            : base(pck => pck.SerialNumber)
        {
            _btAddressToSerNoMap = new Dictionary<string, uint>();
            _hidPathToSerNoMap = new Dictionary<string, uint>();

            // See comment above for why we have to operate on the existing streams directly.
            foreach (var stream in streamDisco.GetAvailableItems())
                OnStreamArrived(stream);

            streamDisco.ItemArrived += streamDisco_ItemArrived;
            streamDisco.ItemRemoved += streamDisco_ItemRemoved;
        }

        #endregion Constructors

        #region Event Handlers

        private void btStreamDisco_ItemArrived(object sender, IMessageStream<byte[]> e)
        {
            OnBTStreamArrived(e);
        }

        private void btStreamDisco_ItemRemoved(object sender, IMessageStream<byte[]> e)
        {
            OnBTStreamRemoved(e);
        }

        private void usbStreamDisco_ItemArrived(object sender, IMessageStream<byte[]> e)
        {
            OnUSBStreamArrived(e);
        }

        private void usbStreamDisco_ItemRemoved(object sender, IMessageStream<byte[]> e)
        {
            OnUSBStreamRemoved(e);
        }

		private void streamDisco_ItemArrived(object sender, IMessageStream<byte[]> e)
		{
			OnStreamArrived(e);
		}

		private void streamDisco_ItemRemoved(object sender, IMessageStream<byte[]> e)
		{
			OnStreamRemoved(e);
		}

        #endregion Event Handlers

        #region Stream Handling

		/// <summary>
		/// Routes by ConnectionType after the format check. USB and Bluetooth match only by
		/// equality, while the HID/libusb case is a bit test, so any value carrying either bit
		/// (e.g. USBHid alone) goes to the USB handler. Other types are ignored.
		/// </summary>
		private void OnStreamArrived(IMessageStream<byte[]> stream)
		{
			if (stream.Properties.Get("StreamFormat") as string != "PowerChek")
				return;

			if (stream.ConnectionType == ConnectionType.USB)
			{
				OnUSBStreamArrived(stream);
			}
			else if ((stream.ConnectionType & (ConnectionType.USBHid | ConnectionType.USBLibUsb)) != 0)
			{
				OnUSBStreamArrived(stream);
			}
			else if (stream.ConnectionType == ConnectionType.Bluetooth)
			{
				OnBTStreamArrived(stream);
			}
		}

		/// <summary>
		/// Uses the same routing as OnStreamArrived, so a removed stream is looked up in the same
		/// map it was recorded in on arrival.
		/// </summary>
		private void OnStreamRemoved(IMessageStream<byte[]> stream)
		{
			if (stream.Properties.Get("StreamFormat") as string != "PowerChek")
				return;

			if (stream.ConnectionType == ConnectionType.USB)
			{
				OnUSBStreamRemoved(stream);
			}
			else if ((stream.ConnectionType & (ConnectionType.USBHid | ConnectionType.USBLibUsb)) != 0)
			{
				OnUSBStreamRemoved(stream);
			}
			else if (stream.ConnectionType == ConnectionType.Bluetooth)
			{
				OnBTStreamRemoved(stream);
			}
		}		

        /// <summary>
        /// The format check is repeated here because the two-source constructor calls this
        /// directly, bypassing OnStreamArrived.
        /// </summary>
        private void OnBTStreamArrived(IMessageStream<byte[]> btStream)
        {
            //check stream format
            if (btStream.Properties.Get("StreamFormat") as string != "PowerChek")
                return;


            // Need to open BT stream in order to read serial number.
            if (!btStream.IsOpen)
                btStream.Open();

            // Two attempts of up to one second each, so an unresponsive Bluetooth device blocks
            // the caller for about two seconds.
            var serNo = GetSerialNumber(btStream); // Will only wait 1 second
            if (!serNo.HasValue)
                serNo = GetSerialNumber(btStream); // Will wait 1 second for SerNo response over BT.

            if (serNo.HasValue)
            {
                // The map entry is written whether the composite is new or existing, so a later
                // removal of this connection string can find the serial number.
                _btAddressToSerNoMap[btStream.ConnectionString] = serNo.Value;
                if(Items.ContainsKey(serNo.Value))
                {
                    Items[serNo.Value].BTStream = btStream;
                }
                else
                {
                    PowerChekCompositeStream pck = new PowerChekCompositeStream();
                    pck.BTStream = btStream;
                    pck.SerialNumber = serNo.Value;

                    AddItem(pck);
                }
                
            }
            else
            {
                Logger.Warn("Failed to retrieve serial number from newly arrived BT stream. Ignoring stream.");
                // The stream is not added to the map, so a later removal event for it returns at
                // the first check in OnBTStreamRemoved.
                btStream.Dispose();
            }
        }

        /// <summary>
        /// Finds the serial number through the connection string recorded on arrival, since the
        /// departed device can no longer be asked.
        /// </summary>
        private void OnBTStreamRemoved(IMessageStream<byte[]> btStream)
        {
			if (!_btAddressToSerNoMap.ContainsKey(btStream.ConnectionString))
				return;

			uint serNo = _btAddressToSerNoMap[btStream.ConnectionString];
            _btAddressToSerNoMap.Remove(btStream.ConnectionString);
            if (!Items.ContainsKey(serNo))
                return;

            var pck = Items[serNo];
            pck.BTStream = null;
            // The composite stays in Items while its USB stream is still attached.
            if (pck.USBStream == null)
            {
                RemoveItem(pck);
            }
        }

        /// <summary>
        /// Unlike the Bluetooth path, only one serial-number request is made, so the caller waits
        /// at most about one second.
        /// </summary>
        private void OnUSBStreamArrived(IMessageStream<byte[]> usbStream)
        {
			if (usbStream.Properties.Get("StreamFormat") as string != "PowerChek")
				return;

            // Need to open USB stream in order to read serial number.
            if (!usbStream.IsOpen)
                usbStream.Open();

            var serNo = GetSerialNumber(usbStream);
            if (serNo.HasValue)
            {
                _hidPathToSerNoMap[usbStream.ConnectionString] = serNo.Value;
                if (Items.ContainsKey(serNo.Value))
                {
                    Items[serNo.Value].USBStream = usbStream;
                }
                else
                {
                    PowerChekCompositeStream pck = new PowerChekCompositeStream();
                    pck.USBStream = usbStream;
                    pck.SerialNumber = serNo.Value;
					
                    AddItem(pck);
                }
            }
            else
            {
                Logger.Warn("Failed to retrieve serial number from newly arrived USB stream. Ignoring stream.");
                usbStream.Dispose();
            }
        }

        private void OnUSBStreamRemoved(IMessageStream<byte[]> usbStream)
        {
            if (!_hidPathToSerNoMap.ContainsKey(usbStream.ConnectionString))
                return;

            uint serNo = _hidPathToSerNoMap[usbStream.ConnectionString];
            _hidPathToSerNoMap.Remove(usbStream.ConnectionString);

            if (!Items.ContainsKey(serNo))
                return;

            var pck = Items[serNo];
            pck.USBStream = null;
            // Mirror of the Bluetooth removal: the composite survives while a Bluetooth stream is
            // still attached.
            if (pck.BTStream == null)
            {
                RemoveItem(pck);
            }
        }

		#endregion Stream Handling

		#region SerialNumber

		/// <summary>
		/// Writes the one-byte request, then waits up to 1000 ms for a DataRead buffer of at least
		/// 6 bytes whose first byte is the response ID. The serial number is read with BitConverter
		/// from bytes 2 to 5. Shorter buffers or other IDs are ignored, and null is returned on
		/// timeout.
		/// </summary>
		private static uint? GetSerialNumber(IDeviceIOStream stream)
		{
			uint? serialNo = null;
			ManualResetEvent readWait = new ManualResetEvent(false);
			EventHandler<DataEventArgs> dataHandler = (o, e) =>
				{
					if (e.Bytes.Length >= 6 && e.Bytes[0] == PowerChekMessageIDs.GetPCBASerialNumber_Resp)
					{
						serialNo = BitConverter.ToUInt32(e.Bytes, 2);
						readWait.Set();
					}
				};

			stream.DataRead += dataHandler;
			stream.Write(new byte[] { PowerChekMessageIDs.GetPCBASerialNumber }, 0, 1);

			// The WaitOne result is not checked; serialNo stays null when no matching reply
			// arrived in time.
			readWait.WaitOne(1000);

			// The handler is detached before Close, so a late reply after the timeout no longer
			// reaches the event.
			stream.DataRead -= dataHandler;
			readWait.Close();

			return serialNo;
		}

        /// <summary>
        /// Same request and reply handling as the overload above, using Send and MessageReceived on
        /// a message stream. For a 6-byte reply starting with the response ID, bytes 2 to 5 become
        /// the serial number.
        /// </summary>
        private static uint? GetSerialNumber(IMessageStream<byte[]> stream)
        {
            uint? serialNo = null;
            ManualResetEvent readWait = new ManualResetEvent(false);
            EventHandler<byte[]> dataHandler = (o, bytes) =>
            {
                if (bytes.Length >= 6 && bytes[0] == PowerChekMessageIDs.GetPCBASerialNumber_Resp)
                {
                    serialNo = BitConverter.ToUInt32(bytes, 2);
                    readWait.Set();
                }
            };

            stream.MessageReceived += dataHandler;
            stream.Send(new byte[] { PowerChekMessageIDs.GetPCBASerialNumber });

            readWait.WaitOne(1000);

            stream.MessageReceived -= dataHandler;
            readWait.Close();

            return serialNo;
        }

        #endregion SerialNumber
	}
}
