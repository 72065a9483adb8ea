/*
 * Round-trips an OPMRecord three ways: through its own binary form (FASTSerialize and the
 * BinaryReaderEx constructor), through BinaryFormatter via ISerializable, and into a
 * PowerMeterReading XML element. It also checks the default settings lists. Each record comes from
 * MakeRecord, so the same known field values are compared in every form.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Xml;
using EVTARA.FIT.SST.FFOS;
using EVTARA.FIT.USBPowerMeter;
using Xunit;

namespace Tests
{
    /// <summary>
    /// U20: the saved reading record in its XML and binary forms; U21: the app settings.
    /// </summary>
    public class OPMRecordTests
    {
        static OPMRecord MakeRecord()
        {
            // Positional fields, matched by the asserts below: time stamp, reading, units,
            // reference, limit, wavelength, frequency, a flag, model, device ID and reading type.
            var record = new OPMRecord(new DateTime(2024, 3, 15, 10, 20, 30, DateTimeKind.Utc), -12.5, "dB", -3.25, -20.0,
                1310, 270, true, "MP-60", "AB-123", ReadingValueType.Valid);
            // An aux entry, so the round trips carry AuxInfo as well.
            record.AuxInfo.Set("Passes", true);
            return record;
        }

        [Fact]
        public void FASTSerialize_ReadsBackEveryField()
        {
            var record = MakeRecord();
            var mem = new MemoryStream();
            record.FASTSerialize(new BinaryWriterEx(mem));
            mem.Position = 0;
            // Reads the record back from the same stream, starting at position 0.
            var copy = new OPMRecord(new BinaryReaderEx(mem));

            Assert.Equal(-12.5, copy.Reading);
            Assert.Equal(1310, copy.Wavelength);
            Assert.Equal(270, copy.Frequency);
            Assert.True(copy.IsAutoWavelength);
            Assert.True(copy.IsRefMode);
            Assert.False(copy.IsThresholdExceeded);
            Assert.Equal(ReadingValueType.Valid, copy.ReadingType);
            Assert.Equal(true, copy.AuxInfo.Get("Passes"));
            Assert.Equal(record.TimeStamp, copy.TimeStamp);
            Assert.Equal("dB", copy.Units);
            Assert.Equal(-3.25, copy.Reference);
            Assert.Equal(-20.0, copy.Limit);
            Assert.Equal("MP-60", copy.Model);
            Assert.Equal("AB-123", copy.DeviceId);
            // MakeRecord never sets Notes, so it comes back null.
            Assert.Null(copy.Notes);
            // The reader consumed exactly the bytes that were written.
            Assert.Equal(mem.Length, mem.Position);

            // Aux info of any other type is refused before it is built.
            var other = new MemoryStream();
            // Keeps the first 40 bytes of a valid record and puts a BinaryFormatter-serialized
            // Version where the aux info would follow. The test relies on the aux info starting at
            // that offset.
            other.Write(mem.ToArray(), 0, 40);
            new BinaryFormatter().Serialize(other, new Version(1, 0));
            other.Position = 0;
            Assert.Throws<SerializationException>(() => new OPMRecord(new BinaryReaderEx(other)));
        }

        [Fact]
        public void BinaryFormatter_RoundTripsThroughISerializable()
        {
            var record = MakeRecord();
            // This is the only form checked with Notes set.
            record.Notes = "patch 4";
            var mem = new MemoryStream();
            new BinaryFormatter().Serialize(mem, record);
            mem.Position = 0;
            var copy = (OPMRecord)new BinaryFormatter().Deserialize(mem);

            Assert.Equal("patch 4", copy.Notes);
            Assert.Equal(record.Reading, copy.Reading);
            Assert.Equal(true, copy.AuxInfo.Get("Passes"));
            Assert.Equal(record.Pass, copy.Pass);
        }

        [Fact]
        public void SerializeAsFC2XML_WritesTheReadingElement()
        {
            var sb = new StringBuilder();
            // With no XML declaration, the builder holds just the element that LoadXml parses.
            using (var writer = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
                MakeRecord().SerializeAsFC2XML(writer);
            var doc = new XmlDocument();
            doc.LoadXml(sb.ToString());
            var root = doc.DocumentElement;

            Assert.Equal("PowerMeterReading", root.Name);
            // The reading is written with two decimals, so -12.5 becomes "-12.50".
            Assert.Equal("-12.50", root["Reading"].InnerText);
            Assert.Equal("1310", root["Wavelength"].InnerText);
            Assert.Equal("True", root["Pass"].InnerText);
            // The UTC time stamp uses a sortable format with a space between date and time and a
            // trailing Z.
            Assert.Equal("2024-03-15 10:20:30Z", root["TimeStamp"].InnerText);
        }

        [Fact]
        public void Settings_GiveGlobalWavelengthsAndFrequencies()
        {
            var settings = EVTARA.FIT.USBPowerMeter.Properties.Settings.Default;
            // There are 28 wavelengths, held as strings, from "780" first to "1611" last.
            Assert.Equal(28, settings.GlobalWavelengths.Count);
            Assert.Equal("780", settings.GlobalWavelengths[0]);
            Assert.Equal("1611", settings.GlobalWavelengths[27]);
            // 270, the frequency MakeRecord uses, is one of the displayable frequencies.
            Assert.Equal(new[] { "0", "270", "1000", "2000" }, settings.DisplayableFrequencies.Cast<string>());
        }
    }
}
