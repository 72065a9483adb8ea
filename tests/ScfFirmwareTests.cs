/*
 * Runs the SmartClass Fiber host's firmware and factory-reset flows against a simulated device
 * inside ScfHostSession. The flows covered are raw payload upload, hex flashing, the two-part
 * handset update with its configuration and language files, chunked and per-model factory resets,
 * and flashing a V2 power meter through a handset. Image and Record build Intel HEX text with a
 * version block, so each test can check the device's FirmwareVersion after flashing. Simulator
 * switches such as IsUnlocked, IsResponding, CorruptNextUpload and RefusedFile push the flows into
 * their failure results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using EVTARA.FIT.SmartClassFiber;
using EVTARA.FIT.SmartClassFiber.Firmware;
using EVTARA.FIT.USBPowerMeter;
using Xunit;

namespace Tests
{
    /// <summary>
    /// S18 payload upload and firmware flash, S19 handset firmware update parts 1 and 2, S20
    /// factory reset, S46 V2 power-meter firmware in a handset, against the simulated SCF device.
    /// </summary>
    public class ScfFirmwareTests
    {
        /// <summary>
        /// Builds one Intel HEX record: the byte count, the 16-bit address high byte then low byte,
        /// the record type, the data, and a checksum byte that makes all bytes sum to zero modulo
        /// 256. For example, Record(0, 1) gives ":00000001FF": the header bytes 00 00 00 01 sum to
        /// 1, and -1 as a byte is FF.
        /// </summary>
        static string Record(int address, int type, params byte[] data)
        {
            // Only the low 16 bits of the address are kept, which is why Image masks padding
            // addresses with 0xFFFF.
            var bytes = new[] { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type }.Concat(data).ToList();
            bytes.Add((byte)-bytes.Sum(b => b));
            // Each byte is written as two upper-case hex digits after the colon.
            return ":" + string.Concat(bytes.Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// An Intel HEX firmware image: padding records, then the version block at the start of
        /// the code section (0x7000).
        /// </summary>
        static string Image(string version, int padding = 0)
        {
            // Version(string) must be given four parts here: with three, Revision is -1, and that
            // value would be written.
            var v = new Version(version);
            // Each padding record holds 16 zero bytes at address 16 × i, wrapped to 16 bits, so
            // addresses restart after 4096 records.
            var lines = Enumerable.Range(0, padding).Select(i => Record(16 * i & 0xFFFF, 0, new byte[16])).ToList();
            // This type-04 record sets the upper address word to 0x7000, the section marker that
            // the version reader looks for.
            lines.Add(Record(0, 4, 0x70, 0x00));
            // Four marker bytes are followed by Major, Minor and Build as 4-byte integers in the
            // machine's byte order, making 16 bytes in all.
            lines.Add(Record(0, 0, new byte[] { 0x4A, 0x44, 0x53, 0x55 }.Concat(new[] { v.Major, v.Minor, v.Build }.SelectMany(BitConverter.GetBytes)).ToArray()));
            // Revision comes at offset 0x10, straight after those 16 bytes.
            lines.Add(Record(0x10, 0, BitConverter.GetBytes(v.Revision)));
            // Type 01 is the end-of-file record.
            lines.Add(Record(0, 1));
            return string.Join("\r\n", lines);
        }

        /// <summary>
        /// Sums the UTF-8 bytes of the text and writes the total as upper-case hex without padding;
        /// the result is the checksum token placed in factory-reset image names.
        /// </summary>
        static string Sum(string text)
        {
            return Encoding.UTF8.GetBytes(text).Sum(b => b).ToString("X");
        }

        #region S18 upload and flash

        [Fact]
        public void S18_UnlockedDolphinIsFlashedWithTheImageUploadedInBlocks()
        {
            using (var session = new ScfHostSession("P5000i", HardwareIDs.Dolphin.Single()))
            {
                var image = Encoding.ASCII.GetBytes(Image("1.6.2.950", 6000));
                // Each padding record is 42 characters plus CRLF, so 6000 records take 264000
                // bytes, more than 0x40001 = 262145.
                Assert.True(image.Length > 0x40001);
                // The device must be unlocked, otherwise the flash is refused, as the next test
                // shows.
                session.Device.IsUnlocked = true;
                Assert.Equal(FirmwareResult.FirmwareSuccess, session.Host.UpdateFirmware(image));
                Assert.Equal("1.6.2.950", session.Device.FirmwareVersion);
                // Text that is not a hex image is rejected as InvalidFirmware.
                Assert.Equal(FirmwareResult.InvalidFirmware, session.Host.UpdateFirmware(Encoding.ASCII.GetBytes("no image")));

                // The device falls silent once the image is in, then leaves: the flash gets no status.
                var stream = (SCFBinaryMsgStream)((SCFDeviceInterfaceBase)session.Interface).MsgStream;
                stream.MessageReceived += (s, m) =>
                {
                    // IsResponding is checked so that this fires only for the first message
                    // containing "UPL = 1 :".
                    if (session.Device.IsResponding && Encoding.UTF8.GetString(m.Payload).Contains("UPL = 1 :"))
                    {
                        session.Device.IsResponding = false;
                        // The disconnect is delayed half a second on a pool thread, so the handler
                        // returns and the host is left waiting on a silent link before it drops.
                        ThreadPool.QueueUserWorkItem(o => { Thread.Sleep(500); session.Device.DisconnectTcp(); });
                    }
                };
                Assert.Equal(FirmwareResult.UploadFailed, session.Host.UpdateFirmware(Encoding.ASCII.GetBytes(Image("1.6.2.951"))));
            }
        }

        [Fact]
        public void S18_RefusedUnlockStopsTheFlashAndASpoiledBlockFailsTheChecksum()
        {
            using (var session = new ScfHostSession("P5000i", HardwareIDs.Dolphin.Single()))
            {
                Assert.Equal(FirmwareResult.UploadFailed, session.Host.UpdateFirmware(Encoding.ASCII.GetBytes(Image("1.6.2.950"))));
                Assert.Equal("3.1.4.15", session.Device.FirmwareVersion);

                session.Device.CorruptNextUpload = true;
                Assert.False(session.Host.UploadPayload(new SmartFiberFile("X", new byte[] { 1, 2, 3 })));
                // CorruptNextUpload spoils only one upload: the identical retry succeeds.
                Assert.True(session.Host.UploadPayload(new SmartFiberFile("X", new byte[] { 1, 2, 3 })));
            }
        }

        #endregion

        #region S19 handset update

        static SCFFirmwarePackage HandsetPackage()
        {
            // The package holds an HD4i hex at 2.3.1000.3500, two CONFIG texts, Config_ATT.txt
            // (which SetConfig later installs), the German language files and boot.bin.
            return new SCFFirmwarePackage(ScfFirmwareFileTests.MakePackage(
                "{'SchemaVersion':2,'Family':'Orca','HexFiles':[{'Model':'HD4i','Version':'2.3.1000.3500','Path':'hd4i.hex','EncryptionScheme':0}]," +
                "'LanguagePacks':['de-DE']}",
                "hd4i.hex", Image("2.3.1000.3500"), "Config/ATT.TXT", "att", "Config/EVTARA.TXT", "evtara", "Config_ATT.txt", "config att",
                "de-DE/bitmaps.dat", "B", "de-DE/fonts.dat", "F", "de-DE/Strings.txt", "S", "boot.bin", "boot"));
        }

        [Fact]
        public void S19_HandsetIsFlashedThenGetsItsConfigurationAndLanguages()
        {
            using (var session = new ScfHostSession("HD4i", HardwareIDs.Orca.Single(), firmwareVersion: "2.2.900.3000"))
            {
                var device = session.Device;
                var handset = session.Handset;
                var package = HandsetPackage();
                // The pre-flash version is captured once and passed to both update parts.
                var current = new Version(device.FirmwareVersion);
                device.IsUnlocked = true;
                Assert.Equal(FirmwareResult.FirmwareSuccess, handset.UpdateFirmware(current, package));
                Assert.Equal("2.3.1000.3500", device.FirmwareVersion);
                // NeedsUpdate and NeedsWifiUpdate are set after part 1 returns, so they are polled
                // rather than asserted at once.
                MeterSession.WaitFor(() => handset.NeedsUpdate && handset.NeedsWifiUpdate);

                var progress = new List<int>();
                var german = new CultureInfo("de-DE");
                Assert.Equal(FirmwareResult.FirmwareSuccess, handset.UpdateFirmwarePart2(progress.Add, null, current, package, new[] { german }));
                // Part 2 reports progress exactly once, with the value 1.
                Assert.Equal(new[] { 1 }, progress);
                Assert.False(handset.NeedsUpdate);
                Assert.False(handset.UpdateInProgress);
                var files = device.Files;
                // Config and language files are stored under upper-case names, while the language
                // folder keeps the culture's own case.
                Assert.Equal(new[] { "att", "evtara", "F", "S", "B" }, new[] { "CONFIG/ATT.TXT", "CONFIG/EVTARA.TXT",
                    "LANGUAGE/de-DE/FONTS.DAT", "LANGUAGE/de-DE/STRINGS.TXT", "LANGUAGE/de-DE/BITMAPS.DAT" }.Select(f => Encoding.UTF8.GetString(files[f])));
                // The old firmware still runs: the enabled languages wait in LANGUAGE.TXT for the new one.
                Assert.Contains("LANGUAGEPACK 0 VALUE DE-DE", Encoding.UTF8.GetString(files["LANGUAGE.TXT"]));
                IList<CultureInfo> languages;
                Assert.True(handset.GetAvailableLanguages(out languages));
                Assert.Equal(new[] { german }, languages);
                CultureInfo selected;
                Assert.True(handset.GetSelectedLanguage(out selected));
                Assert.Equal(german, selected);
                // A language whose name is no culture's reads as none.
                bool made;
                Assert.True(handset.CreateDirectory(out made, "LANGUAGE/8/"));
                Assert.True(handset.SaveStrings(new SmartFiberFile("pack", Encoding.UTF8.GetBytes("S")), "8"));
                handset.SendCommand("LANGUAGE 8");
                Assert.True(handset.GetSelectedLanguage(out selected));
                // The folder "8" holds strings and is selected, but no culture has that name, so
                // the query succeeds and yields null.
                Assert.Null(selected);

                int wifi;
                Assert.True(handset.UpdateWifi(out wifi));
                // UpdateWifi reports 1 through its out parameter, and the flag then clears
                // asynchronously.
                Assert.Equal(1, wifi);
                MeterSession.WaitFor(() => !handset.NeedsWifiUpdate);

                Assert.Equal(FirmwareResult.FirmwareSuccess, handset.SetConfig(OrcaConfiguration.ATT, package));
                // SetConfig(ATT) writes the content of Config_ATT.txt as CONFIG.TXT, and
                // SetDefaultConfig removes that file.
                Assert.Equal("config att", Encoding.UTF8.GetString(device.Files["CONFIG.TXT"]));
                Assert.Equal(FirmwareResult.FirmwareSuccess, handset.SetDefaultConfig());
                Assert.False(device.Files.ContainsKey("CONFIG.TXT"));
            }

            // A build below 870 gets BOOT.BIN before the image; a card that refuses it fails the update
            // unflashed, and one that refuses a language fails part 2 with the device's log on again.
            using (var session = new ScfHostSession("HD4i", HardwareIDs.Orca.Single()))
            {
                var device = session.Device;
                var handset = session.Handset;
                var current = new Version(device.FirmwareVersion);
                device.IsUnlocked = true;
                device.RefusedFile = "BOOT.BIN";
                Assert.Equal(FirmwareResult.BootFileFailure, handset.UpdateFirmware(current, HandsetPackage()));
                Assert.Equal("3.1.4.15", device.FirmwareVersion);
                device.RefusedFile = "LANGUAGE/de-DE/FONTS.DAT";
                // FONTS.DAT is the file refused here, so part 2 ends with FontFailure; the LOG
                // value is polled because it returns to ACTIVE ON only after the call.
                Assert.Equal(FirmwareResult.FontFailure, handset.UpdateFirmwarePart2(null, null, current, HandsetPackage(), new[] { new CultureInfo("de-DE") }));
                MeterSession.WaitFor(() => device["LOG"] == "ACTIVE ON");

                // Enabled languages whose query went unanswered are asked for again.
                IList<CultureInfo> languages;
                Assert.True(handset.GetAvailableLanguages(out languages));
                device.IsResponding = false;
                Assert.False(handset.GetEnabledLanguages(out languages));
                // Both calls return false: nothing from the unanswered query is kept, so the
                // second call asks the silent device again.
                Assert.False(handset.GetEnabledLanguages(out languages));
            }
        }

        #endregion

        #region S20 factory reset

        [Fact]
        public void S20_ChunkedFactoryResetReimagesEachChunkOnCompatibleHardware()
        {
            using (var session = new ScfHostSession("FVAi-2400", HardwareIDs.Sturgeon.Single()))
            {
                // Builds a Sturgeon reset package with the given HWCompatVersion and two images.
                // Their names follow fvai_<Sum of the chunk text>_<offset>_x.bin, with offsets 0
                // and 4096.
                Func<int, ISCFFactoryResetPackage> package = compat => new SCFFactoryResetPackage(ScfFirmwareFileTests.MakePackage(
                    "{'SchemaVersion':2,'Family':'Sturgeon','HWCompatVersion':" + compat + ",'HexFiles':[],'Images':[" +
                    "{'Path':'fvai_" + Sum("chunk one") + "_0_a.bin','EncryptionScheme':0},{'Path':'fvai_" + Sum("chunk two") + "_4096_b.bin','EncryptionScheme':0}]}",
                    "fvai_" + Sum("chunk one") + "_0_a.bin", "chunk one", "fvai_" + Sum("chunk two") + "_4096_b.bin", "chunk two"));
                var progress = new List<int>();
                Assert.Equal(FactoryResetResult.IncompatibleHardware, session.Host.FactoryReset(package(2), progress.Add));
                // Compatibility version 2 is refused as IncompatibleHardware before any chunk
                // reaches the device.
                Assert.Empty(session.Device.ReimagedChunks);

                Assert.Equal(FactoryResetResult.Success, session.Host.FactoryReset(package(3), progress.Add));
                // With version 3 the reset succeeds, and progress counts 1 through 4 across the
                // two chunks.
                Assert.Equal(new[] { 1, 2, 3, 4 }, progress);
                Assert.Equal(new[] { "chunk one", "chunk two" }, session.Device.ReimagedChunks.Values.Select(Encoding.UTF8.GetString));
                // Each chunk is written at the offset taken from its name.
                Assert.Equal(new[] { 0, 4096 }, session.Device.ReimagedChunks.Keys);
                Assert.Equal(1, session.Device.FactoryResetCount);
                // The message stream's heartbeat is not left paused after the reset.
                Assert.False(((SCFBinaryMsgStream)((SCFDeviceInterfaceBase)session.Interface).MsgStream).IsHeartbeatPaused);
            }
        }

        [Fact]
        public void S20_P5000iFactoryResetFlashesTheImageForItsModel()
        {
            using (var session = new ScfHostSession("P5000i", HardwareIDs.Dolphin.Single(), firmwareVersion: "1.5.0.900"))
            {
                var package = new P5000iFactoryResetPackage(ScfFirmwareFileTests.MakePackage(
                    "{'SchemaVersion':1,'Family':'P5000i','HexFiles':{'P5000i':{'Version':'1.5.1.960','Path':'a.hex','EncryptionScheme':0}}}",
                    "a.hex", Image("1.5.1.960")));
                session.Device.IsUnlocked = true;
                Assert.Equal(FactoryResetResult.Success, session.Host.FactoryReset(package));
                Assert.Equal("1.5.1.960", session.Device.FirmwareVersion);
            }
        }

        #endregion

        #region S46 V2 power meter in a handset

        [Fact]
        public void S46_V2PowerMeterInAHandsetIsFlashedThroughItsLink()
        {
            using (var session = new ScfHostSession("OLP-82", HardwareIDs.Orca.Single()))
            using (session.Device.V2Opm)
            {
                // HW_VER is set to 8 on the device before the handset is taken and HasV2Opm is
                // checked.
                session.Device["HW_VER"] = "8";
                var handset = session.Handset;
                Assert.True(handset.HasV2Opm);
                // The meter's program at 0x10000 starts with its version, 2.2.0.
                var package = new SCFFirmwarePackage(ScfFirmwareFileTests.MakePackage("{'SchemaVersion':2,'Family':'Orca','HexFiles':[]}",
                    "V2Opm.hex", string.Join("\r\n", Record(0, 4, 0x00, 0x01), Record(0, 0, 2, 2, 0, 0xAA, 0x55), Record(0, 1))));
                using (var updater = new V2OrcaOpmFirmwareUpdater(handset, package))
                {
                    Assert.Equal(V2OpmFwUpdateResult.Success, updater.UpdateFirmware((p, s) => { }));
                    // FinalReboot runs before the updater is disposed, and the progress callback
                    // ignores its arguments.
                    updater.FinalReboot();
                }
                // The meter's version changes only after the reboot, so it is polled; the
                // handset's reported V2 version then agrees with it.
                MeterSession.WaitFor(() => session.Device.V2Opm.FirmwareVersionV2 == new Version(2, 2, 0));
                Assert.Equal(new Version(2, 2, 0), handset.V2OpmFirmwareVersion);
            }
        }

        #endregion
    }
}
