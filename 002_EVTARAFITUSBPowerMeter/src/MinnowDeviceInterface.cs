/*
 * Translates between named interface messages and the byte packets of an HID power meter.
 * EncodeMessage maps a message type and its data to a packet whose first byte is the command ID,
 * built by Message from single bytes and byte arrays; a null result means the type has no packet
 * here. DecodeMessage turns one reply into zero or more named messages, first through the table of
 * flag replies and then by ID. Calibration values arrive over several packets and are collected in
 * _calValues from the first resistor part to the last wavelength part.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Devices;

namespace EVTARA.FIT.USBPowerMeter
{
    /// <summary>
    /// Device interface of the HID power meters of the Minnow family. Each HID message starts
    /// with its ID (<see cref="DeviceMessageIDs"/>); numbers follow little-endian, wavelengths as
    /// 16-bit integers and analog values as 32-bit floats. A property whose get and set share one
    /// ID takes a second byte: 0 to get, 1 to set, followed by the value.
    /// </summary>
    public class MinnowDeviceInterface : DefaultDeviceInterface
    {
        /// <summary>
        /// Second byte for an ID shared by get and set. E.g. DevicePowerLevel with null data
        /// encodes as PowerLevel, 0; with 3 it encodes as PowerLevel, 1, 3.
        /// </summary>
        protected const byte GetValueOp = 0;
        protected const byte SetValueOp = 1;

        /// <summary>
        /// The key that follows the BootIntoV2FwUpdateMode ID.
        /// </summary>
        static readonly byte[] V2FwUpdateKey = { 0x42, 0x16, 0x67, 0x00, 0x45, 0x83, 0x27, 0x41 };

        /// <summary>
        /// The wavelength calibration store commands and the wavelengths they store.
        /// </summary>
        static readonly Dictionary<int, byte> WaveCalIDs = new Dictionary<int, byte>
        {
            { 850, DeviceMessageIDs.StoreFirstWavValue },
            { 1310, DeviceMessageIDs.StoreSecondWavValue },
            { 1550, DeviceMessageIDs.StoreThirdWavValue },
            { 1490, DeviceMessageIDs.Store1490WaveValue },
            { 1625, DeviceMessageIDs.Store1625WaveValue },
        };

        /// <summary>
        /// The replies whose second byte is a flag or a success, and the messages they stand for.
        /// </summary>
        static readonly Dictionary<byte, string> BoolReplies = new Dictionary<byte, string>
        {
            { DeviceMessageIDs.SetAutoWaveMode_Resp, "AutoWavelengthMode" },
            { DeviceMessageIDs.AddWavelength_Resp, "AddStoredWavelength" },
            { DeviceMessageIDs.DelWavelength_Resp, "DelStoredWavelength" },
            { DeviceMessageIDs.SetPermMode_Resp, "PermPowerMode" },
            { DeviceMessageIDs.SetDBMode, "IsRefMode" },
            { DeviceMessageIDs.SetReference, "SetReference" },
            { DeviceMessageIDs.Unlock_Resp, "Unlock" },
            { DeviceMessageIDs.ClearStoredValues_Resp, "ClearStoredValues" },
        };

        /// <summary>
        /// The calibration values being collected. It is made on the first resistor part, filled by
        /// later parts, then reported and cleared on the last wavelength part; it is null outside
        /// such a run.
        /// </summary>
        private CalibrationValues _calValues;

        /// <summary>
        /// Forwards the discovery object as a plain object to the protected constructor, which
        /// subclasses can call with a discoverer of their own.
        /// </summary>
        public MinnowDeviceInterface(IMessageStream<byte[]> stream, MinnowDeviceInterfaceDiscovery2 discovery)
            : this(stream, (object)discovery)
        {
        }

        /// <summary>
        /// Wraps the HID message stream in an OPMByteStreamAdapter before passing it to the base
        /// interface with the discoverer.
        /// </summary>
        protected MinnowDeviceInterface(IMessageStream<byte[]> stream, object discoverer)
            : base(new OPMByteStreamAdapter(stream), discoverer)
        {
        }

        #region Encoding
        /// <summary>
        /// Chooses the packet by the message type string; null data means a get, anything else is
        /// the value to set. Each case unboxes the data as the type it expects, so e.g. a
        /// Wavelength set with a boxed double throws InvalidCastException.
        /// </summary>
        protected override byte[] EncodeMessage(InterfaceMessage msg)
        {
            object data = msg.Data;
            switch (msg.MessageType as string)
            {
                case "ReadingValues":
                    return Message(DeviceMessageIDs.GetReadingValues);
                case "FirmwareVersion":
                    return Message(DeviceMessageIDs.GetFirmwareVer);
                case "FirmwareVersionV2":
                    return Message(DeviceMessageIDs.GetFirmwareVerV2);
                case "DeviceType":
                    return Message(DeviceMessageIDs.GetDeviceType);
                case "SerialNumber":
                    return Message(DeviceMessageIDs.GetSerialNumber);
                case "UnlockChallenge":
                    return Message(DeviceMessageIDs.GetUnlockChallenge);
                case "Unlock":
                    // The byte array in the data follows the ID unchanged.
                    return Message(DeviceMessageIDs.Unlock, (byte[])data);
                case "Wavelength":
                    // E.g. setting 1310 (0x051E) sends SetWavelength, 0x1E, 0x05: the value as
                    // BitConverter writes a 16-bit integer on a little-endian host.
                    return data == null ? Message(DeviceMessageIDs.GetWavelength)
                        : Message(DeviceMessageIDs.SetWavelength, UInt16Bytes((int)data));
                case "SetAutoWaveMode":
                    return GetOrSetBool(DeviceMessageIDs.SetAutoWaveMode, data);
                case "Threshold":
                    // The threshold goes out as a 4-byte single-precision float, so the double is
                    // rounded to float precision.
                    return data == null ? Message(DeviceMessageIDs.GetThreshold)
                        : Message(DeviceMessageIDs.SetThreshold, FloatBytes((double)data));
                case "SetPermMode":
                    return GetOrSetBool(DeviceMessageIDs.SetPermMode, data);
                case "StoredWavelengths":
                    // Only a get has a packet; any data gives null, which is the same result as an
                    // unknown type.
                    return data == null ? Message(DeviceMessageIDs.GetDeviceWavlengths) : null;
                case "AddStoredWavelength":
                    return Message(DeviceMessageIDs.AddWavelength, UInt16Bytes((int)data));
                case "DelStoredWavelength":
                    return Message(DeviceMessageIDs.DelWavelength, UInt16Bytes((int)data));
                case "StoredValueCount":
                    return Message(DeviceMessageIDs.GetStoredValueCount);
                case "ClearStoredValues":
                    return Message(DeviceMessageIDs.ClearStoredValues);
                case "StoredValue":
                    // The data must be a boxed byte holding the record index; a boxed int fails
                    // the cast.
                    return Message(DeviceMessageIDs.GetStoredValue, (byte)data);
                case "IsRefMode":
                    return GetOrSetBool(DeviceMessageIDs.SetDBMode, data);
                case "SetReference":
                    return Message(DeviceMessageIDs.SetReference);
                case "SendCalCommand":
                    // Resistor numbers are offsets from StoreFirstValue: resistor 2 sends
                    // StoreFirstValue + 2 followed by the value as a float. DecodeMessage
                    // subtracts the same base to recover the number from the reply.
                    var resistorCal = (ResistorCalibrationInfo)data;
                    return Message((byte)(DeviceMessageIDs.StoreFirstValue + resistorCal.Resistor),
                        FloatBytes(resistorCal.Value));
                case "SendUpperCalCommand":
                    // Only the reading is sent. The decoded reply builds its info from the integer
                    // in byte 1.
                    return Message(DeviceMessageIDs.HPWavCal, FloatBytes(((UpperResistorCalibrationInfo)data).Reading));
                case "SendWaveCalCommand":
                    var waveCal = (WavelengthCalibrationInfo)data;
                    // Only wavelengths listed in WaveCalIDs have a store command. E.g. 1490 maps
                    // to Store1490WaveValue, while 1300 gives null and no packet.
                    byte waveCalID;
                    return WaveCalIDs.TryGetValue(waveCal.Wavelength, out waveCalID)
                        ? Message(waveCalID, FloatBytes(waveCal.Value)) : null;
                case "SendWaveCalComplete":
                    return Message(DeviceMessageIDs.EndCalibration);
                case "SendUpperCalComplete":
                    return Message(DeviceMessageIDs.CalSavedToEEProm);
                case "CalibrationValues":
                    return Message(DeviceMessageIDs.RequestCalValues);
                case "DevicePowerLevel":
                    // The level is sent as a single byte, so in an unchecked context values above
                    // 255 wrap; e.g. 300 becomes 44.
                    return data == null ? Message(DeviceMessageIDs.PowerLevel, GetValueOp)
                        : Message(DeviceMessageIDs.PowerLevel, SetValueOp, (byte)(int)data);
                case "BootDevice":
                    return Message(DeviceMessageIDs.BootDevice);
                case "BootIntoV2FwUpdateMode":
                    // The fixed key bytes follow the ID.
                    return Message(DeviceMessageIDs.BootIntoV2FwUpdateMode, V2FwUpdateKey);
                // Returns the parsed bytes as they are, without Message, so the first hex value
                // becomes the ID. A token that is not hex makes byte.Parse throw FormatException.
                case "AdHocCommand":
                    // A raw command is written as hex bytes, e.g. "10" or "20 DE 05".
                    return ((string)data).Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(b => byte.Parse(b, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToArray();
            }
            // Null for any message type not handled above.
            return null;
        }

        /// <summary>
        /// Puts the ID first, then the parts in order: byte arrays are appended whole and any other
        /// part is unboxed as a byte, so a boxed int part throws InvalidCastException. E.g.
        /// Message(id, SetValueOp, (byte)1) gives id, 1, 1.
        /// </summary>
        protected static byte[] Message(byte id, params object[] parts)
        {
            var bytes = new List<byte> { id };
            foreach (var part in parts)
            {
                if (part is byte[])
                    bytes.AddRange((byte[])part);
                else
                    bytes.Add((byte)part);
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// Truncates to 16 bits, so 70000 becomes 4464. The two bytes come in the host's byte
        /// order.
        /// </summary>
        protected static byte[] UInt16Bytes(int value)
        {
            return BitConverter.GetBytes((ushort)value);
        }

        /// <summary>
        /// Narrows to single precision first, giving four bytes.
        /// </summary>
        protected static byte[] FloatBytes(double value)
        {
            return BitConverter.GetBytes((float)value);
        }

        /// <summary>
        /// A get (no data) or a set of a bool property whose get and set share one ID.
        /// </summary>
        static byte[] GetOrSetBool(byte id, object data)
        {
            // E.g. setting true gives id, 1, 1, and a get gives id, 0.
            return data == null ? Message(id, GetValueOp) : Message(id, SetValueOp, (bool)data ? (byte)1 : (byte)0);
        }
        #endregion

        #region Decoding
        /// <summary>
        /// A null or empty packet gives an empty list. Flag replies are looked up before the ID
        /// switch, so an ID listed in BoolReplies never reaches the switch.
        /// </summary>
        protected override IEnumerable<InterfaceMessage> DecodeMessage(byte[] msg)
        {
            var result = new List<InterfaceMessage>();
            if (msg == null || msg.Length == 0)
                return result;
            string boolReply;
            if (BoolReplies.TryGetValue(msg[0], out boolReply))
            {
                // Any non-zero byte 1 means true; e.g. AddWavelength_Resp, 0 reports false for
                // AddStoredWavelength.
                result.Add(new InterfaceMessage(boolReply, msg[1] != 0));
                return result;
            }
            switch (msg[0])
            {
                case DeviceMessageIDs.GetReadingValues_Resp:
                    result.Add(new InterfaceMessage("ReadingValues", ParseReading(msg, 1)));
                    break;
                case DeviceMessageIDs.GetWavelength_Resp:
                    // Bytes 1 and 2 hold the 16-bit wavelength.
                    result.Add(new InterfaceMessage("Wavelength", (int)BitConverter.ToUInt16(msg, 1)));
                    break;
                case DeviceMessageIDs.GetDeviceWavlengths_Resp:
                    // The count, then each wavelength.
                    IDictionary<int, StoredWavelength> wavelengths = new Dictionary<int, StoredWavelength>();
                    // Byte 1 is the count, and wavelength i sits at bytes 2 + 2i and 3 + 2i; e.g.
                    // a count of 2 reads bytes 2–3 and 4–5. A repeated wavelength keeps a single
                    // dictionary entry.
                    for (int i = 0; i < msg[1]; i++)
                    {
                        int wl = BitConverter.ToUInt16(msg, 2 + 2 * i);
                        wavelengths[wl] = new StoredWavelength(wl);
                    }
                    result.Add(new InterfaceMessage("StoredWavelengths", wavelengths));
                    break;
                case DeviceMessageIDs.ButtonRelease_Resp:
                    result.Add(new InterfaceMessage("ButtonRelease", true));
                    break;
                case DeviceMessageIDs.ButtonPress_Resp:
                    result.Add(new InterfaceMessage("ButtonPress", true));
                    break;
                case DeviceMessageIDs.GetThreshold_Resp:
                    // The 4-byte float at bytes 1–4, widened to double.
                    result.Add(new InterfaceMessage("Threshold", (double)BitConverter.ToSingle(msg, 1)));
                    break;
                case DeviceMessageIDs.HPWavCal:
                    result.Add(new InterfaceMessage("SendUpperCalCommand", new UpperResistorCalibrationInfo((int)msg[1])));
                    break;
                case DeviceMessageIDs.EndCalibration:
                    // Zero-terminated text starting at byte 1.
                    result.Add(new InterfaceMessage("SendWaveCalComplete", ParseText(msg, 1)));
                    break;
                case DeviceMessageIDs.CalSavedToEEProm:
                    result.Add(new InterfaceMessage("SendUpperCalComplete", ParseText(msg, 1)));
                    break;
                case DeviceMessageIDs.GetFirmwareVer_Resp:
                    // Bytes 1–3 are the major, minor and build numbers.
                    result.Add(new InterfaceMessage("FirmwareVersion", new Version(msg[1], msg[2], msg[3])));
                    break;
                case DeviceMessageIDs.GetFirmwareVerV2_Resp:
                    result.Add(new InterfaceMessage("FirmwareVersionV2", new Version(msg[1], msg[2], msg[3])));
                    break;
                case DeviceMessageIDs.GetDeviceType_Resp:
                    // A byte that DeviceType does not name still casts, giving an unnamed enum
                    // value.
                    result.Add(new InterfaceMessage("DeviceType", (DeviceType)msg[1]));
                    break;
                case DeviceMessageIDs.PowerLevel:
                    result.Add(new InterfaceMessage("DevicePowerLevel", (int)msg[1]));
                    break;
                case DeviceMessageIDs.GetSerialNumber_Resp:
                    // Seven bytes from byte 1; Slice zero-fills any bytes the packet lacks.
                    result.Add(new InterfaceMessage("SerialNumber", Slice(msg, 1, 7)));
                    break;
                case DeviceMessageIDs.GetUnlockChallenge_Resp:
                    // Eight bytes from byte 1, zero-filled when the packet is short.
                    result.Add(new InterfaceMessage("UnlockChallenge", Slice(msg, 1, 8)));
                    break;
                case DeviceMessageIDs.GetStoredValueCount_Resp:
                    result.Add(new InterfaceMessage("StoredValueCount", (int)BitConverter.ToUInt16(msg, 1)));
                    break;
                // The reading starts at byte 2, one byte later than in a ReadingValues reply.
                case DeviceMessageIDs.GetStoredValue_Resp:
                    // Byte 1 is the index of the record.
                    result.Add(new InterfaceMessage("StoredValue", ParseReading(msg, 2)));
                    break;
                default:
                    // Resistor store replies carry the store ID, and subtracting StoreFirstValue
                    // gives the resistor number. E.g. StoreFirstValue + 3 gives resistor 3, with
                    // the float from bytes 1–4; the whole packet is kept as HIDResponse.
                    if (msg[0] >= DeviceMessageIDs.StoreFirstValue && msg[0] <= DeviceMessageIDs.StoreEightValue)
                    {
                        result.Add(new InterfaceMessage("SendCalCommand",
                            new ResistorCalibrationInfo(msg[0] - DeviceMessageIDs.StoreFirstValue, BitConverter.ToSingle(msg, 1))
                            { HIDResponse = msg }));
                    }
                    else if (WaveCalIDs.ContainsValue(msg[0]))
                    {
                        // A non-zero status byte is the device's error code.
                        int wl = WaveCalIDs.First(p => p.Value == msg[0]).Key;
                        // Finds the wavelength whose store ID matches. The value is read from
                        // bytes 2–5, after the status byte at 1.
                        result.Add(new InterfaceMessage("SendWaveCalCommand",
                            new WavelengthCalibrationInfo(wl, BitConverter.ToSingle(msg, 2))
                            {
                                HIDResponse = msg,
                                Error = msg[1] == 0 ? null : "Calibration error " + msg[1]
                            }));
                    }
                    else if (msg[0] >= DeviceMessageIDs.ResistorCalValuesPart1 && msg[0] <= DeviceMessageIDs.WavelengthCalValuesPart5)
                    {
                        // Each calibration part is also passed on raw before its values are
                        // collected.
                        result.Add(new InterfaceMessage("CalMessageReceived", msg));
                        AddCalibrationPart(msg, result);
                    }
                    break;
            }
            return result;
        }

        /// <summary>
        /// The calibration values come in nine parts: four of two resistor values each, then five
        /// of one wavelength value each. The last part completes them.
        /// </summary>
        void AddCalibrationPart(byte[] msg, List<InterfaceMessage> result)
        {
            // The first resistor part starts a new collection and drops any run that is
            // unfinished.
            if (msg[0] == DeviceMessageIDs.ResistorCalValuesPart1)
                _calValues = new CalibrationValues();
            // Parts that arrive before a first resistor part has started a collection are ignored.
            if (_calValues == null)
                return;
            // Resistor parts hold two floats, at bytes 1–4 and 5–8. This test counts IDs up to
            // ResistorCalValuesPart4 as resistor parts and higher IDs in the range as wavelength
            // parts.
            if (msg[0] <= DeviceMessageIDs.ResistorCalValuesPart4)
            {
                _calValues.ResistorValues.Add(BitConverter.ToSingle(msg, 1));
                _calValues.ResistorValues.Add(BitConverter.ToSingle(msg, 5));
            }
            else
            {
                _calValues.WavelengthValues.Add(BitConverter.ToSingle(msg, 1));
            }
            if (msg[0] == DeviceMessageIDs.WavelengthCalValuesPart5)
            {
                // The finished set is reported once and then cleared, so the next run has to begin
                // with a first resistor part.
                result.Add(new InterfaceMessage("CalibrationValues", _calValues));
                _calValues = null;
            }
        }

        /// <summary>
        /// A reading: power (float), wavelength (16 bits), frequency (16 bits), flags (bit 0
        /// auto-wavelength, bit 1 reference mode, bit 2 watts, bit 3 threshold exceeded), reading
        /// type, range resistor, temperature (float).
        /// </summary>
        protected static ReadingValues ParseReading(byte[] msg, int offset)
        {
            // From the offset: float at 0–3, wavelength 4–5, frequency 6–7, flags 8, type 9,
            // resistor 10, temperature 11–14. A ReadingValues reply (offset 1) therefore needs 16
            // bytes, and a StoredValue reply (offset 2) needs 17.
            byte flags = msg[offset + 8];
            return new ReadingValues
            {
                Reading = BitConverter.ToSingle(msg, offset),
                Wavelength = BitConverter.ToUInt16(msg, offset + 4),
                Frequency = BitConverter.ToUInt16(msg, offset + 6),
                IsAutoWavelength = (flags & 1) != 0,
                IsRefMode = (flags & 2) != 0,
                IsWattsMode = (flags & 4) != 0,
                IsThresholdExceeded = (flags & 8) != 0,
                ReadingType = (ReadingValueType)msg[offset + 9],
                ResistorValue = msg[offset + 10],
                Temperature = BitConverter.ToSingle(msg, offset + 11)
            };
        }

        protected static byte[] Slice(byte[] msg, int offset, int length)
        {
            var bytes = new byte[length];
            // Copies what the packet has, up to the length, and leaves the rest zero. E.g. slicing
            // a 5-byte packet from byte 1 for 7 bytes copies 4 bytes and leaves 3 zeros.
            Array.Copy(msg, offset, bytes, 0, Math.Min(length, msg.Length - offset));
            return bytes;
        }

        /// <summary>
        /// Zero-terminated ASCII text.
        /// </summary>
        static string ParseText(byte[] msg, int offset)
        {
            // Stops at the first zero byte at or after the offset, or at the end if there is none.
            // E.g. id, 'O', 'K', 0 read from 1 finds the zero at 3 and gives "OK".
            int end = Array.IndexOf(msg, (byte)0, offset);
            return Encoding.ASCII.GetString(msg, offset, (end < 0 ? msg.Length : end) - offset);
        }
        #endregion
    }
}
