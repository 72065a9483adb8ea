using System;
using System.Text;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Logging;

namespace EVTARA.FIT.USBPowerMeter
{
    // the V2OpmFwUpdStream utilizes a custom flavor of SLIP framing, combined with CRC on each frame.
    // It is built on a HIDByteStream for communication with the OPM.
    public class V2OpmFwUpdStream : HIDByteStream
    {
        private static readonly ILogger Logger = LoggingService.GetLogger(typeof(V2OpmFwUpdStream));

        /// <summary>
        /// Each frame fills exactly 65 bytes: the report ID plus 64 framed bytes.
        /// </summary>
        private const int TX_BUFFER_SIZE = 65;  //For whatever reason you must add one.  0 + DATA LENGTH
        private const int RX_BUFFER_SIZE = 65;

        private const byte CMD_GET_VERSION = 0x01;

        private const byte LIB = 0x00;
        private const byte START = 0x01;
        private const byte END = 0x04;
        private const byte ESCAPE = 0x10;

        private MessageReceivedQueue<byte[]> _rxQueue;

        public V2OpmFwUpdStream(string hidPath)
            : base(hidPath)
        {
            //Set the initial buffer offset to 0.  This reserves the first byte for our report ID
            _sendBufferOffset = 0;
            _rxQueue = new MessageReceivedQueue<byte[]>(this);
        }

        public void WriteRaw(byte[] rawData)
        {
            //Make sue we don't allow to send over the buffer length
            if (rawData.Length > _inputBufferLength)
            {
                // Anything longer than the input buffer is cut off rather than rejected.
                byte[] fixedLengthData = new byte[_inputBufferLength];
                Array.Copy(rawData, fixedLengthData, _inputBufferLength);
                rawData = fixedLengthData;
            }
            Send(rawData);
        }

        public byte[] ReadRaw(int timeout, out bool notTimedOut)
        {
            var readResult = _rxQueue.ReceiveNext(timeout);

            if (readResult.TimedOut)
            {
                notTimedOut = false;
                return null;
            }

            notTimedOut = true;
            return readResult.Message;
        }

        public void Write(byte[] payload)
        {
            //Pack up our payload into the Custom SLIP Format.
            var wrappedRequest = WrapPayload(payload);
            WriteRaw(wrappedRequest);
        }

        public byte[] Read(int timeout, out bool notTimedOut, out bool passedCRC)
        {
            var buffer = ReadRaw(timeout, out notTimedOut);
            if (!notTimedOut)
            {
                passedCRC = false;
                return null;
            }

            //Unpack the payload
            var result = UnwrapPayload(buffer);
            // A null result means the frame failed its CRC, and passedCRC reports that.
            passedCRC = (result != null);
            return result;
        }
        
        private static string ToHexString(byte[] arr)
        {
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < arr.Length; i++)
            {
                stringBuilder.AppendFormat("{0:X2}", arr[i]);
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// The frame is START, then the escaped payload with a little-endian CRC, then END.
        /// Reserved bytes get an ESCAPE prefix. Unused space is left as zeros.
        /// </summary>
        public static byte[] WrapPayload(byte[] payload)
        {
            ushort crc = CalculateCRC(payload);
            //The CRC gets added to the end of the payload
            byte[] payloadWithCRC= new byte[payload.Length + 2];
            Array.Copy(payload, payloadWithCRC, payload.Length);
            payloadWithCRC[payload.Length] = (byte)(crc & 0xFF); //LSB
            payloadWithCRC[payload.Length + 1] = (byte)(crc >> 8); //MSB
            
            //Now we the escape and add the START and END characters
            byte[] wrappedPayload = new byte[TX_BUFFER_SIZE];

            int escapedIter = 0;
            int wrappedIter = 0;

            wrappedPayload[wrappedIter++] = LIB; //Report ID
            wrappedPayload[wrappedIter++] = START; 

            // A payload that is too long is cut off without an error. An escape pair that finds
            // only the last slot free is cut off with it.
            while (escapedIter < payloadWithCRC.Length && wrappedIter < TX_BUFFER_SIZE)
            {
                byte currentByte = payloadWithCRC[escapedIter++];
                if (currentByte == START || currentByte == END || currentByte == ESCAPE)
                {
                    if (wrappedIter == TX_BUFFER_SIZE - 1)
                    {
                        break;
                    }
                    wrappedPayload[wrappedIter++] = ESCAPE;
                }
                wrappedPayload[wrappedIter++] = currentByte;
            }

            //We wil only add the end byte if we have room for it.
            if (wrappedIter < TX_BUFFER_SIZE)
            {
                wrappedPayload[wrappedIter] = END;
            }
            return wrappedPayload;
        }

        /// <summary>
        /// Returns null on a CRC mismatch. The input must hold at least 65 bytes because the loop
        /// runs up to that limit whenever no END is found.
        /// </summary>
        public static byte[] UnwrapPayload(byte[] wrappedPayload)
        {
            byte[] unwrappedPayload = new byte[TX_BUFFER_SIZE];
            int wrappedIter = 0;
            int unwrappedIter = 0;

            // Skips START only when it is at index 0. A leading report ID byte would be copied
            // into the payload.
            if (wrappedPayload[0] == START)
            {
                wrappedIter = 1;
            }

            bool readAgainstEscape = false;

            for (; wrappedIter < TX_BUFFER_SIZE; wrappedIter++)
            {
                // An escaped ESCAPE or END is copied through as data.
                if (wrappedPayload[wrappedIter] == ESCAPE && !readAgainstEscape)
                {
                    readAgainstEscape = true;
                    continue;
                }
                else if (wrappedPayload[wrappedIter] == END && !readAgainstEscape)
                {
                    break;
                }
                else
                {
                    readAgainstEscape = false;
                }

                unwrappedPayload[unwrappedIter] = wrappedPayload[wrappedIter];
                unwrappedIter++;
            }

            //Now actually check our CRC

            //Since we already took the CRC off, the last 2 bytes should be our CRC CHK
            byte crcCheckLSB = unwrappedPayload[unwrappedIter - 2];
            byte crcCheckMSB = unwrappedPayload[unwrappedIter - 1];
            ushort crcCheck = CalculateCRC(unwrappedPayload, unwrappedIter - 2); //Don't include the checksum in the calculation
            if (((crcCheck >> 8) != crcCheckMSB) || ((crcCheck & 0xFF) != crcCheckLSB))
            {
                Logger.Warn("Recieved CRC incorrect.");
                return null;
            }

            //Let's trim our array so we only have what is contained.
            byte[] finalizedPayload = new byte[unwrappedIter - 2];
            Array.Copy(unwrappedPayload, finalizedPayload, finalizedPayload.Length); //Leave out the check-sum

            return finalizedPayload;
        }

        public static ushort CalculateCRC(byte[] data)
        {
            return CalculateCRC(data, data.Length);
        }

        /// <summary>
        /// CalculateCrc
        /// Calculate a CRC-16 (polynomial 0x1021, initial value 0) for a block of data.
        /// 
        /// This function uses a table-driven approach to compute 4 bits
        /// of CRC with each loop iteration.
        /// </summary>
        /// <param name="data">[IN] Pointer to the data buffer</param>
        /// <param name="length">[IN] Number of bytes of data</param>
        /// <returns>CRC-16 calculation</returns>
        private static ushort CalculateCRC(byte[] data, int length)
        {
            // Crc - is the partial result so far
            // Initial value is 0
            uint svalue;
            ushort Crc = 0;
            // This is a nibble table for polynomial 0x1021, which is 4129 in decimal. Entry i is
            // i*0x1021. For example, entry 1 is 0x1021 and entry 2 is 0x2042. All 16 entries fit
            // in 16 bits without any reduction.
            int[] CrcTable = new int[16];

            // Populate the CRC lookup table

            for (int i = 0; i < 16; i++)
            {
                CrcTable[i] = (i * 4129); //When we pass in our value, it is pretty compacted, so no modulo necessary.
            }

            // Begin at the specified data offset, and run through the length
            for (int i = 0; i < length; i++)
            {
                // Calculate a new partial result; 4 bits at a time

                svalue = (uint)((Crc >> 12) ^ (data[i] >> 4));
                // Each byte is processed in two 4-bit steps, high nibble first. The ushort cast
                // drops the bits shifted out above bit 15.
                Crc = (ushort)(CrcTable[svalue & 0xF] ^ (Crc << 4));
                // Only the low nibble counts here because of the & 0xF on the next line.
                svalue = (uint)((Crc >> 12) ^ (data[i]));
                Crc = (ushort)(CrcTable[svalue & 0xF] ^ (Crc << 4));

            }
            // return only the low 16 bits
            return (ushort)(Crc & 0xFFFF);
        }
    }
}
