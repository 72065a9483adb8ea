using System.Collections.Generic;
using System;
using System.IO;
using System.Globalization;

namespace EVTARA.FIT.USBPowerMeter
{
    /// <summary>
    /// One decoded line of an Intel HEX file. The Address field already includes any extended
    /// address that was in effect when the line was parsed.
    /// </summary>
    public class IntelHexRecord
    {
        public byte Length { get; set; }
        public UInt32 Address { get; set; }
        public RecordType Type { get; set; }
        // Limit to 255 bytes per the specification.
        public byte[] Data { get; set; } 
        public byte CRC { get; set; }

        public bool IsCrcCorrect { get; set; }

        /// <summary>
        /// Holds the complete record in its binary form.  Useful if you need to recalculate the CRC, etc.
        /// </summary>
        public byte[] BinaryRecord { get; set; }

        public IntelHexRecord()
        {
        }
    }

    /// <summary>
    /// Holds extended address state between calls. Records must therefore be parsed in file order
    /// on a single instance, and a reused parser carries that state over into the next file.
    /// </summary>
    public class IntelHexParser
    {
        //According to Intel Specs if no extended address exists, then it is assumed to be zero
        UInt32 extendedLinearAddress;
        UInt32 extendedSegmentAddress;

        public IntelHexParser()
	    {

        }

        /// <summary>
        /// Every line is parsed, including blank ones and lines after an end-of-file record. Lines
        /// with a bad checksum are returned with IsCrcCorrect false rather than dropped.
        /// </summary>
        public IList<IntelHexRecord> ParseFile(string hexFilePath)
        {
            var records = new List<IntelHexRecord>();
            var fileLines = File.ReadAllLines(hexFilePath);

            //For now we don't check for EOF.  Just return all that we have.

            foreach (var line in fileLines)
            {
                records.Add(ParseRecord(line));
            }
            return records;
        }

        public IntelHexRecord ParseRecord(string hexLine)
        {
            List<byte> dataList = new List<byte>();
            // Starts at index 1 to skip the leading colon. An odd-length line makes the final
            // Substring throw.
            for (int i = 1; i < hexLine.Length; i += 2)
            {
                var hexByte = hexLine.Substring(i, 2);
                //Lets put it into a list first, cause we don't know how long it will be.  Ugh.
                dataList.Add(byte.Parse(hexByte, NumberStyles.HexNumber));
            }

            //Now we can actually parse part.
            return ParseRecord(dataList.ToArray());
        }

        /// <summary>
        /// The array layout is length, address high, address low, type, data, checksum. An empty
        /// array (a blank line) gives an empty record that is not counted as correct; any other
        /// array shorter than length + 5 throws.
        /// </summary>
        public IntelHexRecord ParseRecord(byte[] record)
        {
            IntelHexRecord curRecord = new IntelHexRecord();
            curRecord.BinaryRecord = record;
            if (record.Length == 0)
            {
                curRecord.Data = new byte[0];
                return curRecord;
            }
            curRecord.Length = record[0];
            curRecord.Type = (RecordType)record[3];
            curRecord.Data = new byte[curRecord.Length];
            Array.Copy(record, 4, curRecord.Data, 0, curRecord.Length);
            // Example: bytes 0x12 0x34 give 0x1234, and 0x00010000 is then added from an earlier
            // extended linear address record.
            curRecord.Address = ((UInt32)record[1] << 8) + record[2];
            curRecord.Address += extendedLinearAddress + extendedSegmentAddress;
            curRecord.CRC = record[4 + curRecord.Length];

            //Verify CRC
            byte crcCheck = 0;
            // The two's-complement checksum makes the sum of all bytes, including the checksum,
            // come to 0 modulo 256.
            for (int i = 0; i < curRecord.Length + 5; i++)
            {
                crcCheck += record[i];
            }

            if (crcCheck != 0)
            {
                curRecord.IsCrcCorrect = false;
                // A bad record leaves the extended address state unchanged.
                return curRecord;
            }

            curRecord.IsCrcCorrect = true;

            //Handle Extended Addresses if definied
            switch (curRecord.Type)
            {
                case RecordType.DATA:
                    break;
                case RecordType.EXTENDED_SEGMENT_ADDRESS:
                    //The four hex digits of the the data field are considered the four most significiant digits of the following data recrods.
                    extendedSegmentAddress = ((UInt32)curRecord.Data[0] << 12) + ((UInt32)curRecord.Data[1] << 4);
                    extendedLinearAddress = 0;
                    break;
                case RecordType.EXTENDED_LINEAR_ADDRESS:
                    //The two byte data field represents the upper 16 bits of the starting address.  The lower 16 are 0.
                    extendedLinearAddress = ((UInt32)curRecord.Data[0] << 24) + ((UInt32)curRecord.Data[1] << 16);
                    extendedSegmentAddress = 0;
                    break;
                case RecordType.START_LINEAR_ADDRESS:
                case RecordType.START_SEGMENT_ADDRESS:
                    // A start address says where execution begins; the data records that follow
                    // keep the extended address in effect.
                    break;
                default:
                    // End-of-file records and unknown types reset both extended addresses to zero.
                    extendedSegmentAddress = 0;
                    extendedLinearAddress = 0;
                    break;
            }


            return curRecord;
        }
    }
}
