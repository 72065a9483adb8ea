/*
 * Represents one file exchanged with the device (type byte, name, raw bytes, status) and converts
 * between connector or profile settings and the device's line-based text format.
 * UnparseConnectorData and UnparseProfileData write one "key value" line per setting, ending each
 * line with CR LF, and return the text as UTF-8 bytes. ParseProfileData reads such bytes back into
 * a dictionary keyed by the first token of each line. UnparseProfileData accepts the key names and
 * value types ParseProfileData produces, so a parsed profile can be written back out: strings,
 * booleans, doubles, ints, Color, and nested dictionaries under "profilesort" and "Zones". The
 * static methods share no state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Drawing;

using EVTARA.FIT.DotNetCommons;

namespace EVTARA.FIT.SmartClassFiber
{
    /// <summary>
    /// A named block of bytes plus a status; Type is never set by either constructor, so it stays 0
    /// unless a caller assigns it.
    /// </summary>
    public class SmartFiberFile
    {
        public Byte Type { get; set; }
        public String Name { get; set; }
        public Byte[] Data { get; set; }
        public SmartFiberFileStatus Status { get; set; }

        public VideoImage CreateVideoImage()
        {
            return SCFMessageProcessor.CreateVideoFrame(Data);
        }

        #region Constructors
        /// <summary>
        /// Every new instance starts with Status set to Success; the two-argument constructor
        /// chains here to get the same default.
        /// </summary>
        public SmartFiberFile()
        {
            Status = SmartFiberFileStatus.Success;
        }

        /// <summary>
        /// Name and Data are stored as given, with no copy or null check, so the caller's array is
        /// shared with this object.
        /// </summary>
        public SmartFiberFile(String name, Byte[] data): this()
        {
            Name = name;
            Data = data;
        }
        #endregion

        #region ToString
        public override string ToString()
        {
            // Size is reported as 0 when Data is null, so an instance with no data can still be
            // printed.
            return String.Format("Type = {0}, Name = {1}, Size = {2}, Status = {3}", Type, Name, Data != null ? Data.Length : 0, Status);
        }
        #endregion

        #region UnparseData
        /// <summary>
        /// Writes the header lines first, then a 36-line fiber table, then the extra AuxInfo
        /// fields. It ends with a "#stop" line followed by uid and version. AuxInfo keys are
        /// compared case-insensitively, but each line keeps the key's own spelling.
        /// </summary>
        public static Byte[] UnparseConnectorData(SCFConnectorDefinition connector)
        {
            Byte[] data = null;
            using (StringWriter sw = new StringWriter(CultureInfo.InvariantCulture))
            {
                // CR LF on every platform, as in the device's other text files (see
                // UnparseProfileData).
                sw.NewLine = "\r\n";
                sw.WriteLine("connectorname \"{0}\"", connector.Name);

                // if schema has not been set by the server then set it to zero
                String schema = null;
                // The first AuxInfo entry whose key is "schema" in any casing wins, and the loop
                // stops there.
                foreach(var fld in connector.AuxInfo)
                {
                    if(fld.Key.ToLowerInvariant() == "schema")
                    {
                        schema = fld.Value;
                        break;
                    }
                }
                // A missing, empty or whitespace-only schema is written as "0".
                if(MiscUtils.IsNullOrWhiteSpace(schema))
                {
                    schema = "0";
                }
                sw.WriteLine("schema {0}", schema);

                // FiberType must not be null, since it is upper-cased before writing.
                sw.WriteLine("connectorkind {0}", connector.FiberType.ToUpperInvariant());
                sw.WriteLine("numconnectorfibers {0}", connector.Fibers.Count);
                sw.WriteLine("numconnectorcolumns {0}", connector.ColumnCount);
                sw.WriteLine("numconnectorrows {0}", connector.RowCount);
                // Spacing is stored in micrometres but written in nanometres, so 250.0 um is
                // written as 250000. The StringWriter uses the invariant culture, so a fraction is
                // written with '.' on any machine locale.
                sw.WriteLine("columnspacingnm {0}", connector.ColumnSpacingUM*1000.0);
                sw.WriteLine("rowspacingnm {0}", connector.RowSpacingUM*1000.0);
                // One line per entry in Fibers, with the bool mapped to ON or OFF; with 12 fibers
                // this writes FIBER 0 to FIBER 11.
                for (int i = 0; i < connector.Fibers.Count; i++)
                {
                    sw.WriteLine(String.Format("FIBER {0} ACTIVE {1}",i,connector.Fibers[i]?"ON":"OFF"));
                }
                // Pads the table to 36 fibers: with 12 fibers, FIBER 12 to FIBER 35 are written as
                // OFF. With 36 or more fibers this loop writes nothing, and every fiber was
                // already written above.
                for(int i = connector.Fibers.Count; i < 36; i++)
                {
                    sw.WriteLine(String.Format("FIBER {0} ACTIVE OFF", i));
                }
                // write out all the connector data that came to us from the server, except uid and version
                foreach (var fld in connector.AuxInfo)
                {
                    String fldName = fld.Key.ToLowerInvariant();
                    if (fldName == "uid" || fldName == "version" || fldName == "schema") 
                        continue; // we've already handled schema, so skip it.
                    sw.WriteLine("{0} {1}", fld.Key, fld.Value);
                }
                // Everything after this marker is uid and version, so those two fields always come
                // after all other settings.
                sw.WriteLine("#stop");
                // write out uid and version after the stop marker
                foreach (var fld in connector.AuxInfo)
                {
                    String fldName = fld.Key.ToLowerInvariant();
                    if (fldName == "uid" || fldName == "version")
                        sw.WriteLine("{0} {1}", fld.Key, fld.Value);
                }
                sw.Flush();
                data = Encoding.UTF8.GetBytes(sw.ToString());
            }
            return data;
        }

        /// <summary>
        /// Writes each known key with the value format its case expects. Keys are matched
        /// case-insensitively but written with the dictionary's own spelling. Lines follow the
        /// order in which the dictionary enumerates its keys. Unknown keys are dropped, so nothing
        /// is written for them.
        /// </summary>
        public static Byte[] UnparseProfileData(Dictionary<String, Object> profileDict)
        {
            Byte[] data = null;
            using (StringWriter sw = new StringWriter(CultureInfo.InvariantCulture))
            {
                // CR LF on every platform: ParseProfileData splits lines on '\r'.
                sw.NewLine = "\r\n";
                foreach (var profileKey in profileDict.Keys)
                {
                    switch (profileKey.ToLower())
                    {
                        case "profilename":
                            sw.WriteLine("{0} \"{1}\"", profileKey, profileDict[profileKey]);
                            break;
                        case "profilekind":
                            // The value must be an integer type for the X format; for example, 26
                            // is written as "0x1A". ParseProfileData strips the "0x" and reads the
                            // hex digits back as 26.
                            sw.WriteLine("{0} 0x{1:X}", profileKey, profileDict[profileKey]);
                            break;
                        case "finddarkscratches":
                        case "findscratches":
                            // The value must be a bool; the cast throws otherwise.
                            sw.WriteLine("{0} {1}", profileKey, ((bool)profileDict[profileKey])?"on":"off");
                            break;
                        case "schema":
                        case "fiberkind":
                        case "corediam":
                        case "claddingdirtsensitivity":
                        case "claddingchipsensitivity":
                        case "ferruledirtsensitivity":
                        case "scratchsensitivity":
                        case "maximumscratches":
                        case "claddingdiam":
                        case "ferrulediam":
                        case "maxcoresaturation":
                            sw.WriteLine("{0} {1}", profileKey, profileDict[profileKey]);
                            break;
                        // ParseProfileData skips "#stop" lines, so this key is only written when a
                        // caller puts it into the dictionary.
                        case "#stop":
                            sw.WriteLine("{0}", profileKey);
                            break;
                        case "fcprometadata":
                            sw.WriteLine("{0} {1}",profileKey,profileDict[profileKey]);
                            break;
                        case "profilesort":
                            // The value must be a Dictionary<int, int>. Each channel becomes its
                            // own "profilesort channel value" line, which is the form
                            // ParseProfileData accumulates back into one dictionary.
                            Dictionary<int, int> sortDict = profileDict[profileKey] as Dictionary<int, int>;
                            foreach(var chIdx in sortDict.Keys)
                            {
                                sw.WriteLine("{0} {1} {2}", profileKey, chIdx, sortDict[chIdx]);
                            }
                            break;
                        case "endfacedetection":
                            String epVal = ((bool)profileDict[profileKey])?"ON":"OFF";
                            sw.WriteLine("{0} {1}", profileKey, epVal);
                            break;
                        case "zones":
                            // The value must map zone numbers to property dictionaries, as
                            // ParseProfileData builds under "Zones". Every line is prefixed "zon"
                            // and the zone number, and property names are matched
                            // case-insensitively.
                            Dictionary<int, Dictionary<String, Object>> zones = profileDict[profileKey] as Dictionary<int, Dictionary<String, Object>>;
                            foreach(int zoneNum in zones.Keys)
                            {
                                Dictionary<String, Object> zoneProps = zones[zoneNum];
                                foreach (String prop in zoneProps.Keys)
                                {
                                    switch (prop.ToLower())
                                    {
                                        case "name":
                                            // Writing a zone name also marks that zone active, so
                                            // a named zone is written with "active on", unless the
                                            // zone has an "active" key, whose own line is written.
                                            sw.WriteLine("zon {0} {1} \"{2}\"", zoneNum, prop, zoneProps[prop]);
                                            // The check for an existing "active" key ignores case,
                                            // so "Active" also suppresses the extra "active on"
                                            // line.
                                            if (!zoneProps.Keys.Any(k => k.ToLower() == "active"))
                                                sw.WriteLine("zon {0} {1} {2}", zoneNum, "active", "on");
                                            break;
                                        // These values are written with their own
                                        // invariant-culture formatting. "active" holds the string
                                        // ParseProfileData stored, such as "on", so it is written
                                        // back unchanged.
                                        case "active":
                                        case "id":
                                        case "od":
                                        case "maxdirtdiam":
                                        case "maxdirtarea":
                                        case "mindirtdiam":
                                        case "mindirtarea":
                                        case "maxsumdirtdiam":
                                        case "maxsumdirtarea":
                                        case "maxchipextent":
                                        case "maxchipdiam":
                                        case "maxchiparea":
                                        case "minchiparea":
                                        case "minchipdiam":
                                        case "minchipextent":
                                        case "maxsumchipextent":
                                        case "maxsumchiparea":
                                        case "maxsumchipdiam":
                                        case "maxdefectdiam":
                                        case "mindefectdiam":
                                        case "maxsumdefectarea":
                                        case "minscratchwidth":
                                        case "maxscratchwidth":
                                        case "maxnumchip":
                                        case "maxnumdirt":
                                        case "maxnumscratch":
                                        case "maxnumdefect":
                                        case "exclusionid":
                                        case "exclusionod":
                                            sw.WriteLine("zon {0} {1} {2}", zoneNum, prop, zoneProps[prop]);
                                            break;
                                        case "hasexclusionzone":
                                            Object el = zoneProps[prop];
                                            // Only a bool is written; any other value type leaves
                                            // no line for this property.
                                            if(el is Boolean)
                                                sw.WriteLine("zon {0} {1} {2}", zoneNum, prop, ((Boolean)el)?"ON":"OFF");
                                            break;
                                        case "color":
                                            if (zoneProps[prop] is Color)
                                            {
                                                Color c = (Color)zoneProps[prop];
                                                // The alpha byte is masked off and six hex digits
                                                // are always written. For example, pure blue is
                                                // written as 0x0000FF. ParseProfileData adds full
                                                // alpha back on read.
                                                sw.WriteLine("zon {0} {1} 0x{2:X6}", zoneNum, prop, c.ToArgb() & 0x00FFFFFF);
                                            }
                                            break; 
                                        default:
                                            break;
                                    }
                                }
                            }
                            // Marks the remaining zones up to 5 inactive, counting zone keys
                            // rather than the highest zone number. With zones 0, 1 and 2 this
                            // writes "active off" for zones 3, 4 and 5. With keys 0 and 4 it
                            // writes lines for zones 2 to 5, so zone 4 gets an "active off" after
                            // its own lines.
                            for (int zoneNum = zones.Keys.Count; zoneNum < 6; zoneNum++)
                            {
                                sw.WriteLine("zon {0} {1} {2}", zoneNum, "active", "off");
                            }
                            break;
                        default:
                            break;
                    }
                }
                sw.Flush();
                data = Encoding.UTF8.GetBytes(sw.ToString());
            }
            return data;
        }

        /// <summary>
        /// Returns a dictionary with all the profiles keys and values.
        /// </summary>
        /// <param name="profileData">The data for the profiles</param>
        public static Dictionary<String, Object> ParseProfileData(Byte[] profileData)
        {
            // Values are typed by key: booleans, doubles, ints or strings. "profilesort" becomes a
            // Dictionary<int, int> and zone lines are grouped under "Zones". A key's stored
            // spelling is the one used in the line, while matching ignores case.
            Dictionary<String, Object> profileDict = new Dictionary<string, object>();
            String profileDat = Encoding.UTF8.GetString(profileData);
            // Only CR splits lines; the LF of a CR LF pair stays at the start of the next line.
            // The tokenizer below treats that LF as whitespace, so it never appears in a token.
            String[] lines = profileDat.Split(new Char[] { '\r' });

            foreach (String line in lines)
            {
                // A token is either a run without quotes or whitespace, or a whole quoted string.
                // Value is the full match, quotes included, which is why names later have quotes
                // removed. For example, profilename "SM 9um" yields the tokens profilename and "SM
                // 9um". Only token 1 is kept for single-value keys, so an unquoted value
                // containing spaces is cut to its first word. A known key with no value token
                // makes the token access throw.
                MatchCollection matchCol = Regex.Matches(line, "(?<match>[^\"\\s]+)|\"(?<match>[^\"]*)\"", RegexOptions.None);
                if (matchCol.Count > 0)
                {
                    switch (matchCol[0].Value.ToLower())
                    {
                        case "profilesort":
                            Dictionary<int, int> sortDict = new Dictionary<int, int>();
                            // Several profilesort lines add to the same dictionary; a repeated
                            // channel keeps the last value. Non-numeric channel or value tokens
                            // make Convert.ToInt32 throw.
                            if (profileDict.ContainsKey(matchCol[0].Value))
                            {
                                sortDict = profileDict[matchCol[0].Value] as Dictionary<int, int>;
                            }
                            else
                            {
                                sortDict = new Dictionary<int, int>();
                                profileDict[matchCol[0].Value] = sortDict; // set the new dict
                            }
                            int channel = Convert.ToInt32(matchCol[1].Value);
                            sortDict[channel] = Convert.ToInt32(matchCol[2].Value);
                            break;
                        case "profilename":
                            profileDict[matchCol[0].Value] = matchCol[1].Value.Replace("\"", String.Empty);
                            break;
                        case "fcprometadata":
                        case "fiberkind":
                        case "schema":
                            // These are stored as raw token text, so any surrounding quotes are
                            // kept.
                            profileDict[matchCol[0].Value] = matchCol[1].Value;
                            break;
                        case "finddarkscratches":
                        case "findscratches":
                            Boolean fds = false;
                            // Both "true" and "on" in any casing read as true; every other value,
                            // including a typo, reads as false.
                            if (MiscUtils.EqualsIgnoreCase(matchCol[1].Value, "true") || MiscUtils.EqualsIgnoreCase(matchCol[1].Value, "on"))
                            {
                                fds = true;
                            }
                            profileDict[matchCol[0].Value] = fds;
                            break;
                        case "corediam":
                        case "claddingdirtsensitivity":
                        case "claddingchipsensitivity":
                        case "ferruledirtsensitivity":
                        case "scratchsensitivity":
                        case "claddingdiam":
                        case "ferrulediam":
                        case "maxcoresaturation":
                            profileDict[matchCol[0].Value] = SCFUtils.ParseDouble(matchCol[1].Value);
                            break;
                        case "maximumscratches":
                            int maxscra = 0;
                            // A value that is not an int skips the line, so the key stays absent
                            // rather than defaulting to 0.
                            if (!Int32.TryParse(matchCol[1].Value, out maxscra)) 
                                continue;
                            profileDict[matchCol[0].Value] = maxscra;
                            break;
                        case "profilekind":
                            int profileKind = 0;
                            // The value is hex digits, with the "0x" prefix UnparseProfileData
                            // writes or without it. An unparsable value skips the line.
                            String kind = matchCol[1].Value;
                            if (kind.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                                kind = kind.Substring(2);
                            if (!Int32.TryParse(kind, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out profileKind))
                                continue;
                            profileDict[matchCol[0].Value] = profileKind;
                            break;
                        case "endfacedetection":
                            // Only "ON" in any casing gives true.
                            Boolean endfaceDetection = MiscUtils.EqualsIgnoreCase(matchCol[1].Value, "ON");
                            profileDict[matchCol[0].Value] = endfaceDetection;
                            break;
                        case "zon":
                            // Zone lines with fewer than four tokens are ignored. The zone number
                            // must be an integer, or int.Parse throws.
                            if (matchCol.Count >= 4)
                            {
                                int zoneNum = int.Parse(matchCol[1].Value);
                                // The container key is always spelled "Zones". UnparseProfileData
                                // matches it case-insensitively as "zones".
                                if (!profileDict.ContainsKey("Zones"))
                                {
                                    profileDict.Add("Zones", new Dictionary<int, Dictionary<String, Object>>());
                                }
                                Dictionary<int, Dictionary<String, Object>> zones = profileDict["Zones"] as Dictionary<int, Dictionary<String, Object>>;
                                if (!zones.ContainsKey(zoneNum))
                                {
                                    zones[zoneNum] = new Dictionary<string, object>();
                                }
                                Dictionary<String, Object> zoneDict = zones[zoneNum];
                                switch (matchCol[2].Value.ToLower())
                                {
                                    case "name":
                                        zoneDict[matchCol[2].Value] = matchCol[3].Value.Replace("\"", String.Empty);
                                        break;
                                    case "color":
                                        // The hex value gets full alpha so the Color is opaque;
                                        // TryParseHexInt is given 0 as its fallback. For example,
                                        // 0x0000FF reads back as opaque blue.
                                        zoneDict[matchCol[2].Value] = Color.FromArgb(MiscUtils.TryParseHexInt(matchCol[3].Value, 0x00000000) | unchecked((int)0xFF000000));
                                        break;
                                    case "active":
                                        // Kept as the raw token, such as "on" or "off", not as a
                                        // bool.
                                        zoneDict[matchCol[2].Value] = matchCol[3].Value;
                                        break;
                                    case "hasexclusionzone":
                                        zoneDict[matchCol[2].Value] = MiscUtils.EqualsIgnoreCase(matchCol[3].Value, "on");
                                        break;
                                    case "id":
                                    case "od":
                                    case "maxdirtdiam":
                                    case "maxdirtarea":
                                    case "mindirtdiam":
                                    case "mindirtarea":
                                    case "maxsumdirtdiam":
                                    case "maxsumdirtarea":
                                    case "maxchipextent":
                                    case "maxchipdiam":
                                    case "maxchiparea":
                                    case "minchiparea":
                                    case "minchipdiam":
                                    case "minchipextent":
                                    case "maxsumchipextent":
                                    case "maxsumchiparea":
                                    case "maxsumchipdiam":
                                    case "maxdefectdiam":
                                    case "mindefectdiam":
                                    case "maxsumdefectarea":
                                    case "minscratchwidth":
                                    case "maxscratchwidth":
                                    case "exclusionid":
                                    case "exclusionod":
                                        zoneDict[matchCol[2].Value] = SCFUtils.ParseDouble(matchCol[3].Value);
                                        break;
                                    case "maxnumchip":
                                    case "maxnumdirt":
                                    case "maxnumscratch":
                                    case "maxnumdefect":
                                        int maxVal;
                                        // Accepts any number style under the invariant culture. An
                                        // unparsable count leaves the property absent.
                                        if (Int32.TryParse(matchCol[3].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out maxVal))
                                        {
                                            zoneDict[matchCol[2].Value] = maxVal;
                                        }
                                        break;
                                    default:
                                        break;
                                }
                            }
                            break;
                        default:
                            // Lines starting with any other key are skipped, including "#stop" and
                            // connector fields such as uid and version.
                            continue;
                    }
                }
            }
            return profileDict;
        }
        #endregion
    }
}
