/*
 * Translates between the library's named interface messages and PowerChek byte messages, on top of
 * the Minnow device interface. EncodeMessage maps a message type name to a PowerChek message ID,
 * returns null for SetPermMode and Threshold, and passes any other name to the Minnow base.
 * DecodeMessage chooses by the first byte: it builds PowerChek messages for some IDs, yields
 * nothing for others, and leaves the rest to the base. Mode reports the link type of the composite
 * stream given at construction.
 */
using System.Collections.Generic;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Devices;

namespace EVTARA.FIT.USBPowerMeter
{
    /// <summary>
    /// Device interface of a PowerChek over its composite USB / Bluetooth stream. It speaks the
    /// Minnow message set except where <see cref="PowerChekMessageIDs"/> gives an ID another
    /// meaning.
    /// </summary>
    public class PowerChekDeviceInterface : MinnowDeviceInterface
    {
        /// <summary>
        /// Kept as the composite type because the base receives it only as a stream, and Mode needs
        /// its ConnectionType.
        /// </summary>
        private readonly PowerChekCompositeStream _compositeStream;

        public PowerChekDeviceInterface(PowerChekCompositeStream stream, PCKDeviceInterfaceDiscovery discovery)
            : base(stream, discovery)
        {
            _compositeStream = stream;
        }

        /// <summary>
        /// The link the meter is reached over now.
        /// </summary>
        public ConnectionType Mode
        {
            get { return _compositeStream.ConnectionType; }
        }

        protected override byte[] EncodeMessage(InterfaceMessage msg)
        {
            switch (msg.MessageType as string)
            {
                case "ReadingValues":
                    return Message(PowerChekMessageIDs.GetReadingValues);
                case "SerialNumber":
                    return Message(PowerChekMessageIDs.GetPCBASerialNumber);
                case "BootDevice":
                    return Message(DeviceMessageIDs.BootPowerChek);
                case "SelectedTipIndex":
                    // Null Data asks for the selected tip; otherwise Data must be a boxed int,
                    // which is unboxed and then cut to one byte, so index 3 is sent as 3 and 259
                    // as 3.
                    return msg.Data == null ? Message(PowerChekMessageIDs.GetSelectedTip)
                        : Message(PowerChekMessageIDs.SetSelectedTip, (byte)(int)msg.Data);
                case "SetPermMode":
                case "Threshold":
                    // These IDs stand for tips and power units on a PowerChek.
                    return null;
            }
            return base.EncodeMessage(msg);
        }

        protected override IEnumerable<InterfaceMessage> DecodeMessage(byte[] msg)
        {
            // Null or empty input yields no messages, which also keeps msg[0] below in range.
            if (msg == null || msg.Length == 0)
                return new InterfaceMessage[0];
            switch (msg[0])
            {
                case PowerChekMessageIDs.GetPCBASerialNumber_Resp:
                    // The serial number is cut from the bytes that follow the ID byte.
                    return new[] { new InterfaceMessage("SerialNumber", Slice(msg, 1, 7)) };
                case PowerChekMessageIDs.GetSelectedTip:
                    // The byte after the ID is the tip index, from 0 to 255.
                    return new[] { new InterfaceMessage("SelectedTipIndex", (int)msg[1]) };
                case PowerChekMessageIDs.SetSelectedTip:
                    // The reply to a set reports success as a bool (true when byte 1 is nonzero),
                    // not the index.
                    return new[] { new InterfaceMessage("SelectedTipIndex", msg[1] != 0) };
                case PowerChekMessageIDs.AddTip_Resp:
                case PowerChekMessageIDs.DeleteTip_Resp:
                case PowerChekMessageIDs.GetDeviceTips_Resp:
                case PowerChekMessageIDs.SetPowerUnits:
                case PowerChekMessageIDs.GetBluetoothStatus_Resp:
                case PowerChekMessageIDs.BluetoothHeartbeat:
                case PowerChekMessageIDs.Echo:
                    // These IDs are recognised, but they yield no messages and never reach the
                    // base decoder.
                    return new InterfaceMessage[0];
            }
            // Any other first byte is decoded as a Minnow message.
            return base.DecodeMessage(msg);
        }
    }
}
