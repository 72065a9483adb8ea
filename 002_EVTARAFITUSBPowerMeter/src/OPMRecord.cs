/*
 * Holds one meter reading with its settings and metadata, and moves it in and out of three
 * formats. The first is the .NET ISerializable path, which is keyed by name and checks a format
 * version. The second is a positional binary form written and read through BinaryWriterEx and
 * BinaryReaderEx. The third is an XML element for export. The full constructor derives IsRefMode
 * and IsThresholdExceeded once from the units and limit, while Pass is recomputed from Reading and
 * Limit on each read. In the binary form, aux info travels as a flagged BinaryFormatter block
 * whose types are limited by a binder.
 */
namespace EVTARA.FIT.USBPowerMeter
{
	using System;
    using System.Collections.Generic;
    using System.Xml;
    using System.Xml.Schema;
    using System.Text;
	using System.Runtime.Serialization;
    using EVTARA.FIT.DotNetCommons;
    using EVTARA.FIT.DotNetCommons.Collections;
    using EVTARA.FIT.SST.FFOS;

	[Serializable]    
    public class OPMRecord : IReadingValues, ISerializable, EVTARA.FIT.SST.FFOS.IFASTSerializable
    {
        /// <summary>
        /// Format version written with every record. The deserialization constructor refuses a
        /// stream that carries a higher version.
        /// </summary>
        public static readonly Version CurVersion = new Version("1.0");
        
        /// <summary>
        /// Version of this instance: CurVersion for new records, or the version read from a stream,
        /// which GetObjectData writes back unchanged.
        /// </summary>
        private Version version = CurVersion;

        /// <summary>
        /// Leaves every reading field at its default and gives AuxInfo an empty bag, so callers can
        /// add entries without a null check.
        /// </summary>
        public OPMRecord()
        {
            AuxInfo = new EVTARA.FIT.DotNetCommons.Collections.PropertyBag();
        }

        public OPMRecord(DateTime timeStamp, double reading, string units, double reference, double limit,
            int wave, int freq, bool autoMode, string model, string devId,
            ReadingValueType readingType = ReadingValueType.Unknown)
        {
            TimeStamp = timeStamp;
            Wavelength = wave;
            Frequency = freq;
            Reading = reading;
            Units = units;
            IsAutoWavelength = autoMode;            
            // The compare ignores case, so units of dB or db both set reference mode; any other
            // units, including null, leave it false.
            IsRefMode = string.Compare(Units, "DB", true) == 0;            
            // Fixed here from the limit passed in; for example, a reading of -30 with a limit of
            // -25 gives true. A NaN limit makes the comparison false.
            IsThresholdExceeded = Reading < limit;
            // This constructor takes no resistor or temperature input, so both start at zero.
            ResistorValue = 0;
            Temperature = 0;
            ReadingType = readingType;
            Reference = reference;
            Model = model;
            DeviceId = devId;            
            Limit = limit;
            AuxInfo = new EVTARA.FIT.DotNetCommons.Collections.PropertyBag();            
        }

        public double Reading { get; private set; }
        public int Wavelength { get; private set; }
        public int Frequency { get; private set; }
        public bool IsAutoWavelength { get; private set; }
        public bool IsRefMode { get; private set; }
        public bool IsWattsMode { get; private set; }
        public bool IsThresholdExceeded { get; private set; }
        public ReadingValueType ReadingType { get; private set; }
        public double ResistorValue { get; private set; }
        public double Temperature { get; private set; }
        public IPropertyBag AuxInfo { get; private set; }
        
        public DateTime TimeStamp { get; private set; }
        public string Units { get; private set; }
        public double Reference { get; private set; }
        public double Limit { get; private set; }

        public string Model { get; private set; }
        public string DeviceId { get; private set; }
        public string Notes { get; set; }
        /// <summary>
        /// Recomputed on every read. It is null when MiscUtils.IsNaN reports the limit as NaN;
        /// otherwise it is true only when the reading is strictly above the limit. For example, -20
        /// against -25 gives true, and -25 against -25 gives false.
        /// </summary>
        public bool? Pass { get { return MiscUtils.IsNaN(Limit) ? null : (bool?)(Reading > Limit); } }

        /// <summary>
        /// Tab-separated line of time, wavelength, frequency, reading and units, formatted in the
        /// current culture.
        /// </summary>
        public override string ToString()
        {
            return string.Format(
                "{0}\t{1}\t{2}\t{3}\t{4}",
                TimeStamp,
                Wavelength,
                Frequency,
                Reading,
                Units);
        }

        #region LIMITED_VERSION100_SERIALISE
        /// <summary>
        /// Reads by name the fields that GetObjectData writes. The version is checked first, so a
        /// newer format fails before any field is read.
        /// </summary>
        protected OPMRecord(SerializationInfo info, StreamingContext context)
        {
            version = info.GetValue("Version", typeof(Version)) as Version;
            if (version > CurVersion)
            {
                // The exception carries the type and both versions in Data, so a caller can report
                // which format was rejected.
                Exception ex = new Exception("IncompatibleFormatVersion");
                ex.Data["FormattedType"] = typeof (OPMRecord);
                ex.Data["CurrentVersion"] = CurVersion;
                ex.Data["IncompatibleVersion"] = version;
                throw ex;
            }

            Reading = info.GetDouble("Reading");
            Wavelength = info.GetInt32("Wavelength");
            Frequency = info.GetInt32("Frequency");
            IsAutoWavelength = info.GetBoolean("IsAutoWavelength");
            IsRefMode = info.GetBoolean("IsRefMode");            
            IsThresholdExceeded = info.GetBoolean("IsThresholdExceeded");            
            // Stored as the enum's integer value, so those numbers must stay stable for old
            // records to read back correctly.
            ReadingType = (ReadingValueType)info.GetInt32("ReadingType");
            ResistorValue = info.GetDouble("ResistorValue");
            Temperature = info.GetDouble("Temperature");
            // If the stored value is not an IPropertyBag, the as-cast leaves AuxInfo null instead
            // of throwing.
            AuxInfo = info.GetValue("AuxInfo", typeof(IPropertyBag)) as IPropertyBag;
            TimeStamp = info.GetDateTime("TimeStamp");
            Units = info.GetString("Units");
            Reference = info.GetDouble("Reference");
            Limit = info.GetDouble("Limit");
            Model = info.GetString("Model");
            DeviceId = info.GetString("DeviceId");
            Notes = info.GetString("Notes");
        }

        /// <summary>
        /// Each name written here must match a read in the constructor above; adding a field means
        /// adding it on both sides.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Version", version);
            info.AddValue("Reading", Reading);
            info.AddValue("Wavelength", Wavelength);
            info.AddValue("Frequency", Frequency);
            info.AddValue("IsAutoWavelength", IsAutoWavelength);
            info.AddValue("IsRefMode", IsRefMode);
            info.AddValue("IsThresholdExceeded", IsThresholdExceeded);
            info.AddValue("ReadingType", (int)ReadingType);
            info.AddValue("ResistorValue", ResistorValue);
            info.AddValue("Temperature", Temperature);
            info.AddValue("AuxInfo", AuxInfo);
            info.AddValue("TimeStamp", TimeStamp);
            info.AddValue("Units", Units);
            info.AddValue("Reference", Reference);
            info.AddValue("Limit", Limit);
            info.AddValue("Model", Model);
            info.AddValue("DeviceId", DeviceId);
            info.AddValue("Notes", Notes);
        }
        #endregion LIMITED_VERSION100_SERIALISE

        /// <summary>
        /// Writes one PowerMeterReading element for export. Doubles are rounded to two decimals in
        /// the current culture, and the timestamp uses the u pattern without being converted to
        /// UTC. ResistorValue, Temperature, Units and AuxInfo are not written.
        /// </summary>
        public void SerializeAsFC2XML(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("PowerMeterReading");
            xmlWriter.WriteElementString("Reading", Reading.ToString("F2"));
            xmlWriter.WriteElementString("Wavelength", Wavelength.ToString());
            xmlWriter.WriteElementString("Frequency", Frequency.ToString());
            xmlWriter.WriteElementString("DeviceId", DeviceId);
            xmlWriter.WriteElementString("IsAutoWavelength", IsAutoWavelength.ToString());
            xmlWriter.WriteElementString("IsRefMode", IsRefMode.ToString());
            xmlWriter.WriteElementString("IsThresholdExceeded", IsThresholdExceeded.ToString());
            xmlWriter.WriteElementString("Limit", Limit.ToString("F2"));
            xmlWriter.WriteElementString("Model", Model);
            xmlWriter.WriteElementString("Notes", Notes);
            // A null Pass, which comes from a NaN limit, renders as an empty string.
            xmlWriter.WriteElementString("Pass", Pass.ToString());
            xmlWriter.WriteElementString("ReadingType", ReadingType.ToString());
            xmlWriter.WriteElementString("Reference", Reference.ToString("F2"));
            xmlWriter.WriteElementString("TimeStamp", TimeStamp.ToString("u"));
            xmlWriter.WriteEndElement();
        }

        #region VERSION110_FASTSERIALIZE
        /// <summary>
        /// Reads fields by position, in exactly the order FASTSerialize writes them; changing the
        /// order or a type on one side shifts every later field.
        /// </summary>
        public OPMRecord(BinaryReaderEx reader)
        {
            Reading = reader.ReadDouble();
            Wavelength = reader.ReadInt32();
            Frequency = reader.ReadInt32();
            IsAutoWavelength = reader.ReadBoolean();
            IsRefMode = reader.ReadBoolean();
            IsThresholdExceeded = reader.ReadBoolean();
            ReadingType = (ReadingValueType)reader.ReadInt32();
            ResistorValue = reader.ReadDouble();
            Temperature = reader.ReadDouble();            
            // The writer sets this flag when aux info is null or empty, so false means a
            // BinaryFormatter block follows. A record saved with null AuxInfo therefore comes back
            // with an empty bag.
            if(!reader.ReadBoolean())
            {
                // Deserializes straight from the underlying stream at its current position, and
                // the binder limits which types may be created.
                AuxInfo = (PropertyBag)new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter() { Binder = new AuxInfoBinder() }.Deserialize(reader.BaseStream);
            }
            else
            {
                AuxInfo = new PropertyBag();
            }
            TimeStamp = reader.ReadDateTime();
            Units = reader.ReadString();
            Reference = reader.ReadDouble();
            Limit = reader.ReadDouble();
            Model = reader.ReadString();
            DeviceId = reader.ReadString();
            Notes = reader.ReadString();
        }

        /// <summary>
        /// Writes the binary layout that the BinaryReaderEx constructor reads back.
        /// </summary>
        public void FASTSerialize(BinaryWriterEx writer)
        {
            writer.Write(Reading);
            writer.Write(Wavelength);
            writer.Write(Frequency);
            writer.Write(IsAutoWavelength);
            writer.Write(IsRefMode);
            writer.Write(IsThresholdExceeded);
            writer.Write((int)ReadingType);
            writer.Write(ResistorValue);
            writer.Write(Temperature);
            bool auxInfoNullorEmpty = AuxInfo == null || AuxInfo.PropertyCount == 0;
            writer.Write(auxInfoNullorEmpty);
            if(!auxInfoNullorEmpty)
            {
                // No binder is set for writing; the reader's binder decides which types can come
                // back.
                new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Serialize(writer.BaseStream, AuxInfo);
            }
            writer.Write(TimeStamp);        
            writer.Write(Units);
            writer.Write(Reference);
            writer.Write(Limit);
            writer.Write(Model);
            writer.Write(DeviceId);
            writer.Write(Notes);            
        }

        /// <summary>
        /// Lets the aux info read back only as the property bag and the framework types its
        /// dictionary is made of; any other type named in the stream is refused.
        /// </summary>
        private sealed class AuxInfoBinder : SerializationBinder
        {
            /// <summary>
            /// A Dictionary&lt;string, object&gt; also serializes its key comparer, so the default
            /// string comparer's runtime type must be allowed for a bag to read back.
            /// </summary>
            private static readonly Type[] AllowedTypes =
            {
                typeof(PropertyBag), typeof(Dictionary<string, object>), typeof(KeyValuePair<string, object>),
                EqualityComparer<string>.Default.GetType()
            };

            /// <summary>
            /// Compares only the full type name and ignores the assembly name from the stream; the
            /// first allowed type with a matching name is returned.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                foreach (var type in AllowedTypes)
                {
                    if (type.FullName == typeName) return type;
                }
                throw new SerializationException("A stored record's aux info may not hold " + typeName);
            }
        }
        #endregion VERSION110_FASTSERIALIZE
    }
}
