using EVTARA.FIT.Communication;
using EVTARA.FIT.Communication.Adapters;
using EVTARA.FIT.Devices;

namespace EVTARA.FIT.USBPowerMeter
{
    /// <summary>
    /// Convenience wrapper adapter that adds hex logging to the inner stream
    /// and buffers Bluetooth streams.
    /// </summary>
    public class OPMByteStreamAdapter : MessageStreamAdapter
    {
        string _connectionPathID;
        public OPMByteStreamAdapter(IMessageStream<byte[]> innerStream)
        {
            // Only Bluetooth streams get the buffering layer; USB streams are logged directly.
            if (innerStream.ConnectionType.HasFlag(ConnectionType.Bluetooth) )
                innerStream = new BufferedByteStreamAdapter(innerStream);
            var innerStreamLogger = new ByteStreamLoggingAdapter(innerStream, "OPMByteStreamLogger");
            innerStreamLogger.FormatAsHex = true;
            innerStreamLogger.LoggedMessagePrefix = "";
            innerStreamLogger.FilterFunction = FilterFunction;
            Adapt(innerStreamLogger);

            // Read after the possible buffering wrap, so the ID comes from the buffered stream
            // when the link is Bluetooth.
            _connectionPathID = innerStream.ConnectionString;
        }
        public override object ConnectionPathID
        {
            get { return _connectionPathID; }
        }
        /// <summary>
        /// Returns false for messages to leave out of the log; null or empty messages are always
        /// logged.
        /// </summary>
        private bool FilterFunction(byte[] msg)
        {
            if (msg != null && msg.Length > 0)
            {
                var firstByte = msg[0];
                // we don't show the ACK and Beacon Messages since they only would pollute the log
                if (firstByte == 0x10
                    || firstByte == 0x11
                    || firstByte == 0x12
                    || firstByte == 0xAC
                    || firstByte == 0xB3)
                    return false;
            }
            return true;
        }
    }
}
