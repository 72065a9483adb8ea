/*
 * Exercises the SmartClass Fiber firmware file formats. Package zips are read by
 * SCFFirmwarePackage, P5000iFactoryResetPackage and SCFFactoryResetPackage. The tests also cover
 * the version block inside Intel HEX images, JSON scriptlets loaded through SCFScriptletManager,
 * and the text forms of profiles and connectors together with the binary connector image. Each
 * test builds its inputs in the temp folder or in memory, checks what is read, and checks a round
 * trip wherever a writer exists. MakePackage is internal so that ScfFirmwareTests builds its
 * packages the same way.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using EVTARA.FIT.Devices;
using EVTARA.FIT.Devices.Firmware;
using EVTARA.FIT.SmartClassFiber;
using EVTARA.FIT.SmartClassFiber.Firmware;
using Xunit;

namespace Tests
{
    /// <summary>
    /// S44 firmware packages, S45 hex versions, S47 scriptlets, S48 profile and connector text.
    /// </summary>
    public class ScfFirmwareFileTests
    {
        /// <summary>
        /// Returns a fresh path in the temp folder whose name is a GUID in "N" form (32 hex digits,
        /// no dashes), so tests do not collide. Nothing is created at the path; passing "" gives a
        /// name that can be used as a directory.
        /// </summary>
        static string TempPath(string ext)
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ext);
        }

        /// <summary>
        /// A package zip: the info JSON (single quotes for readability) and text components.
        /// </summary>
        internal static string MakePackage(string infoJson, params string[] nameTextPairs)
        {
            var path = TempPath(".zip");
            // Disposing the archive before the path is returned finishes writing the zip, so the
            // file is complete when a reader opens it.
            using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                // The name/text pairs are flattened into one array with PackageInfo.json first,
                // and single quotes become double quotes so the JSON is valid. For example,
                // MakePackage("{'A':1}", "a.hex", "X") writes PackageInfo.json holding {"A":1} and
                // a.hex holding X. An odd number of pair strings makes entries[i + 1] run past the
                // end.
                var entries = new[] { "PackageInfo.json", infoJson.Replace('\'', '"') }.Concat(nameTextPairs).ToArray();
                // The loop steps by two: entries[i] is the entry name and entries[i + 1] its text,
                // which StreamWriter writes as UTF-8 by default.
                for (int i = 0; i < entries.Length; i += 2)
                    using (var w = new StreamWriter(zip.CreateEntry(entries[i]).Open()))
                        w.Write(entries[i + 1]);
            }
            return path;
        }

        /// <summary>
        /// Null passes straight through, so a missing component can be compared with null instead
        /// of throwing.
        /// </summary>
        static string Text(byte[] data)
        {
            return data == null ? null : Encoding.UTF8.GetString(data);
        }

        #region S44 packages

        [Fact]
        public void S44_PackagesWithSchemeZero_GiveInfoHexByModelLanguagePacksAndResetImages()
        {
            // An Orca package (schema 2): hex list, language packs, config under a '\' name.
            var orca = new SCFFirmwarePackage(MakePackage(
                "{'SchemaVersion':2,'Family':'Orca','V2OpmFirmwareVersion':'1.2'," +
                "'HexFiles':[{'Model':'OLP-82','Version':'2.1.0.880','Path':'fw/orca.hex','EncryptionScheme':0}]," +
                "'LanguagePacks':['en-US','de-DE']}",
                "fw/orca.hex", ":00000001FF", "de-DE/bitmaps.dat", "B", "de-DE/fonts.dat", "F",
                "de-DE/Strings.txt", "S", "Config/ATT.TXT", "att"));
            // The Family string maps to the FirmwareFamily enum.
            Assert.Equal(FirmwareFamily.Orca, orca.Family);
            // This schema-2 info has no top-level Version, and the package version equals the
            // single hex entry's Version.
            Assert.Equal(new Version(2, 1, 0, 880), orca.Version);
            Assert.Equal(":00000001FF", Text(orca.GetHex()));
            // The packs come back sorted by name, with de-DE first, although the JSON lists en-US
            // first.
            Assert.Equal(new[] { "de-DE", "en-US" }, orca.AvailableLanguagePacks.Select(c => c.Name));
            var de = orca.GetLanguagePack(new CultureInfo("de-DE"));
            // The German pack gathers bitmaps.dat, fonts.dat and Strings.txt from the de-DE folder
            // of the zip.
            Assert.Equal(new[] { "B", "F", "S" }, new[] { Text(de.Bitmaps), Text(de.Fonts), Text(de.Strings) });
            // A culture that is not listed yields null rather than an exception.
            Assert.Null(orca.GetLanguagePack(new CultureInfo("fr-FR")));
            // The lookup uses a backslash although the entry is stored as Config/ATT.TXT, so both
            // separators find it; an absent name gives null.
            Assert.Equal("att", Text(orca.GetComponent("Config\\ATT.TXT")));
            Assert.Null(orca.GetComponent("boot.bin"));

            // A P5000i factory reset package (schema 1): hex by model, and the 1.4.1 special case.
            IP5000iFactoryResetPackage p5k = new P5000iFactoryResetPackage(MakePackage(
                "{'SchemaVersion':1,'Family':'P5000i','HexFiles':{" +
                "'P5000i':{'Version':'1.5.0.900','Path':'a.hex','EncryptionScheme':0}," +
                "'P5000i-V':{'Version':'1.5.0.901','Path':'b.hex','EncryptionScheme':0}}}",
                "a.hex", "A", "b.hex", "B", "Dolphin141.hex", "D"));
            Assert.Equal(FirmwareFamily.P5000i, p5k.Family);
            // The Dolphin device type maps to the same P5000i family.
            Assert.Equal(SCFDeviceType.Dolphin.GetFirmwareFamily(), p5k.Family);
            var current = new Version(1, 5, 0, 100);
            // In schema 1, HexFiles is keyed by model, so P5000i-V selects b.hex.
            Assert.Equal("B", Text(((IP5000iFirmwarePackage)p5k).GetHex("P5000i-V", current)));
            // The version comes from the model's info entry, not from the hex content; "A" holds
            // no version block.
            Assert.Equal(new Version(1, 5, 0, 900), p5k.GetVersion("P5000i", current));
            Assert.Equal("D", Text(((IP5000iFirmwarePackage)p5k).GetHex("P5000i", new Version(1, 4, 1, 800))));

            // A chunked factory reset package: checksum token and offset come from the image name.
            ISCFFactoryResetPackage reset = new SCFFactoryResetPackage(MakePackage(
                "{'SchemaVersion':2,'Family':'Sturgeon','Version':'4.0.1.22','HWCompatVersion':3,'HexFiles':[]," +
                "'Images':[{'Path':'5000i_AA_6194754_img.bin','EncryptionScheme':0,'MD5Hash':'00'}]}",
                "5000i_AA_6194754_img.bin", "IMG"));
            // HexFiles is empty here, so the version is the top-level Version.
            Assert.Equal(new Version(4, 0, 1, 22), reset.Version);
            Assert.Equal(3, reset.HWCompatVersion);
            // The image name 5000i_AA_6194754_img.bin is split on underscores: the second field,
            // AA, is the checksum token and the third, 6194754, is the offset.
            Assert.Equal("AA", reset.ImageInfos[0].Checksum);
            Assert.Equal(6194754, reset.ImageInfos[0].Offset);
            // GetImage indexes images in their Images order.
            Assert.Equal("IMG", Text(reset.GetImage(0)));
        }

        [Fact]
        public void S44_ZipWithoutPackageInfo_IsRejected()
        {
            var path = TempPath(".zip");
            // The zip has an entry but no PackageInfo.json, so the constructor must refuse it with
            // InvalidDataException.
            using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
                zip.CreateEntry("a.hex");
            Assert.Throws<InvalidDataException>(() => new SCFFirmwarePackage(path));
        }

        #endregion

        #region S45 hex version

        [Fact]
        public void S45_GetVersion_ReadsTheVersionRecordsAfterTheSectionMarker()
        {
            // A decoy version record before the marker must not be read.
            string hex = string.Join("\r\n",
                ":100000004A445355090000000900000009000000",
                ":0200000470008A",
                ":100000004A44535501000000020000000300000000",
                ":100010000400000000000000000000000000000000");
            Assert.Equal(new Version(1, 2, 3, 4), SCFHexFile.GetVersion(Encoding.ASCII.GetBytes(hex)));

            // With the marker swapped for a type-04 record holding another upper address, the
            // version is still found, so two marker addresses are accepted.
            string fvi = hex.Replace(":0200000470008A", ":020000042000DA");
            Assert.Equal(new Version(1, 2, 3, 4), SCFHexFile.GetVersion(Encoding.ASCII.GetBytes(fvi)));

            string noMarker = hex.Replace(":0200000470008A", ":020000040000FA");
            // When no marker record is present, GetVersion returns null instead of throwing.
            Assert.Null(SCFHexFile.GetVersion(Encoding.ASCII.GetBytes(noMarker)));
        }

        #endregion

        #region S47 scriptlets

        [Fact]
        public void S47_Scriptlets_LoadFilterSaveAndBase64()
        {
            var dir = TempPath("");
            Directory.CreateDirectory(dir);
            // Writes each scriptlet file with single quotes turned into double quotes; the
            // scriptlet's name is the file name without its extension.
            Action<string, string> write = (name, json) => File.WriteAllText(Path.Combine(dir, name), json.Replace('\'', '"'));
            // orca.json is bound to the Orca family and model OLP-82 and runs on init; CmdFormat 0
            // keeps its commands as plain text.
            write("orca.json", "{'Schema':1,'DeviceFamily':'Orca','Model':'OLP-82','Usage':'OnInit','CmdFormat':0,'Cmds':['LOG ACTIVE OFF','ECH X']}");
            // any.json names no family or model, so it matches every device. Its Usage combines
            // two flags, and CmdFormat 1 marks its commands as base64, here encoding "ECH Y".
            write("any.json", "{'Schema':1,'Usage':'OnDemand | OnInit','CmdFormat':1,'Cmds':['" +
                Convert.ToBase64String(Encoding.UTF8.GetBytes("ECH Y")) + "']}");
            // manual.json is OnDemand only, so no init list contains it.
            write("manual.json", "{'Schema':1,'Usage':'OnDemand','CmdFormat':0,'Cmds':['ECH Z']}");
            // old.json has Schema 0 and is left out although it is OnInit.
            write("old.json", "{'Schema':0,'Usage':'OnInit','CmdFormat':0,'Cmds':['ECH Z']}");
            // Unreadable scripts do not hide the others.
            write("bad.json", "{'Schema':1,'Usage':'OnInit','CmdFormat':1,'Cmds':['not base64']}");
            // torn.json is truncated JSON; like bad.json, it must be skipped without stopping the
            // others from loading.
            write("torn.json", "{'Schema':1,");

            var manager = new SCFScriptletManager { ScriptletFolder = dir };
            // With no filter, the init scriptlets are any and orca; the result is sorted because
            // its order is not fixed.
            Assert.Equal(new[] { "any", "orca" }, manager.GetInitScriptlets().Select(s => s.Name).OrderBy(n => n));
            // The model match ignores case, so "olp-82" still selects OLP-82.
            Assert.Equal(new[] { "any", "orca" }, manager.GetInitScriptlets(DeviceFamily.Orca, "olp-82").Select(s => s.Name).OrderBy(n => n));
            // For Sturgeon, only the unbound any.json remains, and its base64 command comes back
            // decoded.
            var other = manager.GetInitScriptlets(DeviceFamily.Sturgeon, "OLP-82").Single();
            Assert.Equal(new[] { "ECH Y" }, other.Cmds);

            // Saved with base64 commands and read back.
            var orca = manager.GetInitScriptlets(DeviceFamily.Orca, "OLP-82").Single(s => s.Name == "orca");
            var saved = Path.Combine(dir, "saved.txt");
            // Saving with format 1 writes the commands as base64, which is checked by finding the
            // encoded first command in the file.
            orca.Save(saved, 1);
            Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("LOG ACTIVE OFF")), File.ReadAllText(saved));
            // Reading the saved file decodes the commands back to plain text and keeps the family,
            // model and usage; the .txt extension does not prevent loading.
            var back = new SCFScriptlet(saved);
            Assert.Equal(new[] { "LOG ACTIVE OFF", "ECH X" }, back.Cmds);
            Assert.Equal(DeviceFamily.Orca, back.DeviceFamily);
            Assert.Equal("OLP-82", back.Model);
            Assert.Equal(SCFScriptletUsage.OnInit, back.Usage);
            Directory.Delete(dir, true);
        }

        #endregion

        #region S48 profile and connector text

        [Fact]
        public void S48_ProfileText_OutAndBackIn()
        {
            // The top-level keys hold a string, an int, a bool, a double and an int-to-int map.
            // "Zones" maps a zone number to that zone's own keys, one of which is a Color.
            var profile = new Dictionary<string, object>
            {
                { "profilename", "SM UPC" }, { "profilekind", 0x12 }, { "findscratches", true },
                { "corediam", 9.5 }, { "profilesort", new Dictionary<int, int> { { 1, 2 } } },
                { "Zones", new Dictionary<int, Dictionary<string, object>> {
                    { 0, new Dictionary<string, object> { { "name", "Core A" }, { "od", 25.5 }, { "maxnumdirt", 3 },
                                                          { "color", Color.FromArgb(255, 0, 128) } } } } },
            };
            // The output is UTF-8 text whose lines end in \r\n.
            byte[] data = SmartFiberFile.UnparseProfileData(profile);
            string text = Encoding.UTF8.GetString(data);
            // The int 0x12 is written in hex with a 0x prefix.
            Assert.Contains("profilekind 0x12\r\n", text);
            // Zone 5 was never given, yet a line marking it off is written, so the writer emits
            // zones beyond those in the dictionary.
            Assert.Contains("zon 5 active off\r\n", text);

            var back = SmartFiberFile.ParseProfileData(data);
            Assert.Equal("SM UPC", back["profilename"]);
            // Numbers parse back to their kinds: 0x12 as an int and 9.5 as a double.
            Assert.Equal(0x12, back["profilekind"]);
            Assert.Equal(true, back["findscratches"]);
            Assert.Equal(9.5, back["corediam"]);
            Assert.Equal(2, ((Dictionary<int, int>)back["profilesort"])[1]);
            var zones = (Dictionary<int, Dictionary<string, object>>)back["Zones"];
            Assert.Equal("Core A", zones[0]["name"]);
            // Zone 0 had no "active" key but was defined, so it reads back as "on"; zone 3, never
            // defined, reads "off".
            Assert.Equal("on", zones[0]["active"]);
            Assert.Equal(25.5, zones[0]["od"]);
            Assert.Equal(3, zones[0]["maxnumdirt"]);
            // The colours are compared through ToArgb because Color equality also compares how the
            // colour was made, not only its channels.
            Assert.Equal(Color.FromArgb(255, 0, 128).ToArgb(), ((Color)zones[0]["color"]).ToArgb());
            Assert.Equal("off", zones[3]["active"]);

            // A named zone turned off, its active line before its name as the parser reads it, stays off.
            var off = SmartFiberFile.ParseProfileData(Encoding.UTF8.GetBytes("zon 0 active off\r\nzon 0 name \"Core\"\r\n"));
            // The profile is parsed, written and parsed again, and zone 0 is still off, so its
            // name does not make the writer mark it on over an explicit off.
            Assert.Equal("off", ((Dictionary<int, Dictionary<string, object>>)SmartFiberFile.ParseProfileData(SmartFiberFile.UnparseProfileData(off))["Zones"])[0]["active"]);
        }

        [Fact]
        public void S48_ConnectorText_AndConnectorImage()
        {
            // There are four columns and one row; the spacings are in micrometres, and a true
            // fiber flag means active.
            var connector = new SCFConnectorDefinition
            {
                Name = "MPO 4", FiberType = "mm", ColumnCount = 4, RowCount = 1, ColumnSpacingUM = 250, RowSpacingUM = 0,
                Fibers = new ReadOnlyCollection<bool>(new[] { true, false, true, true }),
            };
            connector.AuxInfo["uid"] = "u1";
            connector.AuxInfo["Schema"] = "2";
            connector.AuxInfo["ferrule"] = "APC";
            // The Schema key is written as the "schema" header line; ferrule is written before
            // #stop, and uid and version after it.
            connector.AuxInfo["version"] = "3";

            // The fiber type is written in upper case, the fiber count is columns × rows = 4, and
            // spacings are converted from µm to nm, so 250 becomes 250000.
            var expected = new List<string> { "connectorname \"MPO 4\"", "schema 2", "connectorkind MM", "numconnectorfibers 4",
                "numconnectorcolumns 4", "numconnectorrows 1", "columnspacingnm 250000", "rowspacingnm 0",
                "FIBER 0 ACTIVE ON", "FIBER 1 ACTIVE OFF", "FIBER 2 ACTIVE ON", "FIBER 3 ACTIVE ON" };
            // Fibers 4 through 35 are padded as off, giving 36 FIBER lines in all.
            expected.AddRange(Enumerable.Range(4, 32).Select(i => "FIBER " + i + " ACTIVE OFF"));
            // The trailing "" makes the joined text end with a final \r\n.
            expected.AddRange(new[] { "ferrule APC", "#stop", "uid u1", "version 3", "" });
            Assert.Equal(string.Join("\r\n", expected), Encoding.UTF8.GetString(SmartFiberFile.UnparseConnectorData(connector)));
            // A fraction of a nanometre is written with '.' whatever the machine's locale.
            connector.RowSpacingUM = 0.0625;
            var culture = CultureInfo.CurrentCulture;
            // German uses a decimal comma, so 0.0625 µm × 1000 = 62.5 nm would show up as "62,5"
            // if the writer followed the current culture. The finally block restores the culture
            // for other tests.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Contains("rowspacingnm 62.5\r\n", Encoding.UTF8.GetString(SmartFiberFile.UnparseConnectorData(connector)));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            // The image is 3 wide and 2 high with one center and 700 nm per pixel; index 5 lies
            // within its 3 × 2 pixels.
            var image = new SCFConnectorImage(3, 2, 1) { NMPerPixel = 700 };
            image.Centers[0, 0] = 1.5f;
            image.Centers[0, 1] = -2f;
            image.Image[5] = 9;
            // After the ToBinary/FromBinary round trip, the size, scale, center count, center
            // values and pixel bytes must all survive.
            var read = SCFConnectorImage.FromBinary(SCFConnectorImage.ToBinary(image));
            Assert.Equal(new[] { 3, 2, 700, 1 }, new[] { read.Width, read.Height, read.NMPerPixel, read.CenterCount });
            Assert.Equal(new[] { 1.5f, -2f }, new[] { read.Centers[0, 0], read.Centers[0, 1] });
            Assert.Equal(image.Image, read.Image);
        }

        #endregion
    }
}
