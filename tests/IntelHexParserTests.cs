using System.IO;
using System.Linq;
using EVTARA.FIT.USBPowerMeter;
using Xunit;

namespace Tests
{
    /// <summary>
    /// U19: Intel HEX parsing, and the V2 bootloader frames and CRC that U18 rests on.
    /// </summary>
    public class IntelHexParserTests
    {
        [Fact]
        public void ParseFile_AppliesExtendedAddressesAndChecksums()
        {
            var path = Path.GetTempFileName();
            File.WriteAllLines(path, new[]
            {
                ":0400100001020304E2",   // data at 0x0010
                ":020000040001F9",       // extended linear address 0x0001xxxx
                ":02002000AABB79",       // data at 0x00010020
                ":020000021000EC",       // extended segment address 0x1000 -> 0x10000
                ":02000300CCDD52",       // data at 0x10003
                ":0400000300003800C1",   // start segment address, the base stays
                ":02000400EEFF0D",       // data at 0x10004
                ":02000400EEFF0E",       // bad checksum
                ":00000001FF",
                "",                      // a blank line
            });
            var records = new IntelHexParser().ParseFile(path);
            File.Delete(path);

            Assert.Equal(10, records.Count);
            Assert.Equal(0x10u, records[0].Address);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, records[0].Data);
            Assert.Equal(RecordType.EXTENDED_LINEAR_ADDRESS, records[1].Type);
            Assert.Equal(0x10020u, records[2].Address);
            Assert.Equal(0x10003u, records[4].Address);
            Assert.Equal(RecordType.START_SEGMENT_ADDRESS, records[5].Type);
            Assert.Equal(0x10004u, records[6].Address);
            Assert.All(records.Take(7), r => Assert.True(r.IsCrcCorrect));
            Assert.False(records[7].IsCrcCorrect);
            Assert.Equal(RecordType.END_OF_FILE, records[8].Type);
            Assert.False(records[9].IsCrcCorrect);
        }

        [Fact]
        public void V2Frame_EscapesReservedBytesAndCarriesCrc()
        {
            Assert.Equal(0x31C3, V2OpmFwUpdStream.CalculateCRC(System.Text.Encoding.ASCII.GetBytes("123456789")));

            var payload = new byte[] { 0x03, 0x01, 0x04, 0x10, 0x55 };
            var frame = V2OpmFwUpdStream.WrapPayload(payload);
            Assert.Equal(65, frame.Length);
            Assert.Equal(new byte[] { 0x00, 0x01, 0x03, 0x10, 0x01, 0x10, 0x04, 0x10, 0x10, 0x55 }, frame.Take(10));

            // The device side sees the report without its report ID.
            var received = frame.Skip(1).Concat(new byte[1]).ToArray();
            Assert.Equal(payload, V2OpmFwUpdStream.UnwrapPayload(received));

            received[4] ^= 0xFF;
            Assert.Null(V2OpmFwUpdStream.UnwrapPayload(received));

            // A byte to escape that meets the last slot is cut off with its escape.
            Assert.Equal(65, V2OpmFwUpdStream.WrapPayload(Enumerable.Repeat((byte)0x55, 62).Concat(new byte[] { 0x10 }).ToArray()).Length);
        }
    }
}
