/*
 * Tests the handset host and the BTM host that the Orca discovery builds when a simulated SCF
 * device plays a handset or a microscope main board. Each test opens its own ScfHostSession and
 * disposes it through using. The session links the device, identifies its streams and waits for
 * the handset host. For models other than HD4i and OLP_82 it also waits for a microscope interface
 * and joins a host to the handset through MicDeviceHost. The tests then drive the host's profile,
 * connector, image store, file system, battery, power, clock, application mode and user-info
 * members, and check the replies against the simulator's state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using EVTARA.FIT.Communication.Discovery;
using EVTARA.FIT.Devices;
using EVTARA.FIT.FiberChek.Microscopes;
using EVTARA.FIT.SmartClassFiber;
using EVTARA.FIT.USBPowerMeter;
using Xunit;

namespace Tests
{
    /// <summary>
    /// S12, S31, S32, S33, S34, S35, S36, S37, S38, S40: the handset host (and the BTM host where
    /// the member is there) that SCF discovery makes for a handset or a microscope's main board,
    /// against the simulated SCF device playing one.
    /// </summary>
    public class ScfHandsetTests
    {
        /// <summary>
        /// With the default HD4i model the session waits for no microscope interface, so Interface,
        /// Host and Btm stay null. Tests built on this helper use only Handset and Device.
        /// </summary>
        static ScfHostSession Handset(string model = "HD4i")
        {
            return new ScfHostSession(model, HardwareIDs.Orca.Single());
        }

        /// <summary>
        /// The FVAi-2400 on the Sturgeon ID comes up as an OrcaBTMDevInterface, so Host is a
        /// BTMDeviceHost and the Btm cast holds.
        /// </summary>
        static ScfHostSession Microscope()
        {
            return new ScfHostSession("FVAi-2400", HardwareIDs.Sturgeon.Single());
        }

        [Fact]
        public void S12_HandsetArrivesWithTheInterfacesOfItsParts()
        {
            using (var session = Handset("OLP-82P"))
            {
                // OrcaDevInterfaceDiscovery publishes several item kinds, and the cast picks the
                // OPM list. Single() also asserts that exactly one OPM arrived.
                var opm = ((IDiscovery<IOPMDeviceInterface>)session.Orcas).GetAvailableItems().Single();
                Assert.IsType<OrcaOPMDevInterface>(opm);
                Assert.IsType<OrcaPCMDevInterface>(session.Interface);
                // TryFindHandset maps a part's interface back to the handset host that owns it;
                // this is the same lookup the session constructor asserts before it joins the
                // hosts.
                Assert.Same(session.Handset, session.Orcas.TryFindHandset((IDeviceInterface)opm));
                // The session constructor assigned Host to MicDeviceHost, so this checks that the
                // join holds.
                Assert.Same(session.Host, session.Handset.MicDeviceHost);
                Assert.Equal(SCFDeviceType.OLP_82P, session.Handset.DeviceType);
                Assert.Equal("OLP-82P", ((SCFDeviceInterfaceBase)opm).ModelInfo);
            }
        }

        [Fact]
        public void S12_AnOpmPluggedInLaterGetsItsInterfaceAndTheHandsetLeavesWithItsLink()
        {
            using (var session = Microscope())
            {
                IDiscovery<IOPMDeviceInterface> opms = session.Orcas;
                Assert.IsType<OrcaBTMDevInterface>(session.Interface);
                // A main board starts with no OPM plugged in, so the OPM list is empty until the
                // simulator says otherwise.
                Assert.Empty(opms.GetAvailableItems());

                // The OPM interface arrives asynchronously, so the test waits for it rather than
                // reading the list once.
                session.Device.OpmConnected = true;
                var opm = MeterSession.WaitFor(() => opms.GetAvailableItems().FirstOrDefault());
                Assert.Same(session.Handset, session.Orcas.TryFindHandset((IDeviceInterface)opm));
                session.Device.OpmConnected = false;
                MeterSession.WaitFor(() => !opms.GetAvailableItems().Any());

                IDiscovery<OrcaHandsetDevHost> handsets = session.Orcas;
                // Dropping the TCP link removes the handset, given up to 10000 ms, and with it
                // every microscope interface of that device.
                session.Device.DisconnectTcp();
                MeterSession.WaitFor(() => !handsets.GetAvailableItems().Any(), 10000);
                Assert.Empty(((IDiscovery<IMicroscopeDevInterface>)session.Orcas).GetAvailableItems());

                // Once the discovery is disposed, a link that comes after gets no host.
                session.Orcas.Dispose();
                // The event shows that the new link reached the stream layer, so the empty handset
                // list below comes from the disposed discovery and not from a missing link.
                var linked = new ManualResetEvent(false);
                session.Streams.ItemArrived += (s, e) => linked.Set();
                // The reconnect uses the port that the session's TCP link discovery listens on.
                ScfDiscoveryTests.Connect(session.Device, ((TCPDeviceStreamDiscovery)session.Links).Port);
                Assert.True(linked.WaitOne(10000));
                // handsets is the same object as session.Orcas, so this queries the disposed
                // discovery.
                Assert.Empty(handsets.GetAvailableItems());
            }
        }

        [Fact]
        public void S31_ProfilesAreSavedListedLoadedAppliedAndDeleted()
        {
            using (var session = Microscope())
            {
                var handset = session.Handset;
                int count;
                // The simulator starts with one profile, "SM UPC" on handle "1", as the map and
                // selection below show.
                Assert.True(handset.GetProfileCount(out count));
                Assert.Equal(1, count);

                // UnparseProfileData turns the name/value dictionary into the profile's byte
                // payload; the same bytes are compared after LoadProfile.
                var data = SmartFiberFile.UnparseProfileData(new Dictionary<string, object> { { "profilename", "MM APC" }, { "claddingdiam", 125.0 } });
                var saved = handset.SaveProfile(new SmartFiberFile("MMAPC", data));
                Assert.Equal(SmartFiberFileStatus.Success, saved.Status);
                // The new profile takes handle "2", the next one after the existing "1".
                Assert.Equal("2", saved.Handle);
                // The count read before is kept; the device tells the host the new one.
                Assert.True(handset.GetProfileCount(out count));
                Assert.Equal(2, count);
                var map = handset.LoadProfileMap();
                Assert.Equal(new[] { "MM APC", "SM UPC" }, map.Keys.OrderBy(k => k));
                Assert.Equal("2", map["MM APC"]);
                // LoadProfileMap both returns the name-to-handle map and keeps it in
                // DeviceProfileMap, as the same instance.
                Assert.Same(map, handset.DeviceProfileMap);
                Assert.Equal(data, handset.LoadProfile("2").Data);

                Assert.Equal("1", session.Btm.SelectedProfileHandle);
                session.Btm.SelectedProfileHandle = "2";
                // The selection is applied by the device asynchronously, so the test waits until
                // the getter reports "2".
                MeterSession.WaitFor(() => session.Btm.SelectedProfileHandle == "2" ? "applied" : null);

                Assert.Equal(SmartFiberFileStatus.Success, handset.DeleteProfile("2"));
                Assert.True(handset.GetProfileCount(out count));
                Assert.Equal(1, count);
                // Deleting the selected profile leaves no selection, and the handle reads "-1".
                Assert.Equal("-1", session.Btm.SelectedProfileHandle);
                // A handle the device does not hold.
                Assert.Equal(SmartFiberFileStatus.FileNotFound, handset.DeleteProfile("2"));
                Assert.Equal(SmartFiberFileStatus.FileNotFound, handset.LoadProfile("2").Status);
            }
        }

        [Fact]
        public void S32_ConnectorsAndTheMultiFiberConnectorTest()
        {
            using (var session = Microscope())
            {
                var btm = session.Btm;
                var connector = new SCFConnectorDefinition
                {
                    Name = "MPO 12",
                    FiberType = "sm",
                    RowCount = 1,
                    ColumnCount = 12,
                    ColumnSpacingUM = 250,
                    Fibers = new ReadOnlyCollection<bool>(Enumerable.Range(0, 12).Select(i => i != 11).ToList()),
                };
                var saved = btm.SaveConnector(connector, null);
                Assert.Equal(SmartFiberFileStatus.Success, saved.Status);
                int count;
                Assert.True(btm.GetConnectorCount(out count));
                Assert.Equal(1, count);
                // The connector map is keyed by connector name and gives the handle that
                // SaveConnector returned.
                Assert.Equal(saved.Handle, btm.LoadConnectorMap()["MPO 12"]);
                var read = btm.GetConnector(saved.Handle);
                Assert.Equal("MPO 12", read.Name);
                Assert.Equal(250.0, read.ColumnSpacingUM);
                Assert.Equal(connector.Fibers, read.Fibers);

                btm.SelectedConnectorHandle = saved.Handle;
                MeterSession.WaitFor(() => btm.SelectedConnectorHandle == saved.Handle ? "applied" : null);
                // The simulator runs the multi-fiber test with fiber 3 failing.
                session.Device.RunConnectorTest(3);
                // Results arrive asynchronously, so the test waits until all 12 states are in.
                var states = MeterSession.WaitFor(() => btm.LastConnectorTestResults.Length == 12 ? btm.LastConnectorTestResults : null);
                Assert.Equal(ConnTestFiberState.Fail, states[3]);
                Assert.Equal(ConnTestFiberState.Ignored, states[11]);
                // Of 12 fibers, one fails (3) and one is ignored (11), so 12 − 1 − 1 = 10 pass.
                Assert.Equal(10, states.Count(s => s == ConnTestFiberState.Pass));

                ImportedImagePackage fiber;
                Assert.True(btm.GetConnectorFiberTest(3, out fiber, 5000));
                Assert.Equal(32, fiber.HighMagImage.Width);
                // The feature map is checked by counting its nonzero bytes.
                Assert.Equal(3, fiber.HighMagResult.FeatureMap.Image.Count(b => b != 0));
                SCFConnectorImage image;
                Assert.True(btm.GetConnectorImage(out image, 5000));
                Assert.Equal(12, image.CenterCount);
                Assert.Equal(-1375f, image.Centers[0, 0]);

                Assert.Equal(SmartFiberFileStatus.Success, btm.DeleteConnector(saved.Handle));
                Assert.True(btm.GetConnectorCount(out count));
                Assert.Equal(0, count);
                // A handle the device does not hold.
                Assert.Equal(SmartFiberFileStatus.FileNotFound, btm.DeleteConnector(saved.Handle));
            }
        }

        [Fact]
        public void S33_StoredImagesAreListedImportedAndDeleted()
        {
            using (var session = Handset())
            {
                var handset = session.Handset;
                int saves = 0;
                // The handler can run on a thread other than the test's, so the count is
                // incremented atomically.
                handset.ImageSaveFinished += (s, e) => Interlocked.Increment(ref saves);
                string single = session.Device.StoreImage("Fiber 1");
                // Storing with a group and two defects gives a grouped image of type Fail, with
                // two marked feature bytes after import.
                string inspected = session.Device.StoreImage("Fiber 4", "Panel 12", defects: 2);
                // Both saves complete asynchronously; the test waits for two ImageSaveFinished
                // events before querying the store.
                MeterSession.WaitFor(() => saves == 2 ? "saved" : null);

                ImageStoreInfo info;
                Assert.True(handset.GetImageStoreInfo(out info));
                Assert.Equal(2, info.FileCount);
                List<StoredImageInfo> images;
                Assert.True(handset.GetStoredImageInfos(out images));
                // The listing gives handles in the order the images were stored.
                Assert.Equal(new[] { single, inspected }, images.Select(i => i.Handle));
                // An image stored without a group has a null Group.
                Assert.Null(images[0].Group);
                Assert.Equal("Panel 12", images[1].Group.Name);
                Assert.Equal(StoredImageType.Fail, images[1].Type);

                bool locked;
                // The store is locked before importing and unlocked at the end.
                Assert.True(handset.LockImageStore(out locked));
                Assert.True(locked);
                ImportedImagePackage package;
                Assert.True(handset.ImportImage(inspected, out package));
                // The low and high magnification images each carry their own scale in NMPerPixel.
                Assert.Equal(500u, package.LowMagImage.NMPerPixel);
                Assert.Equal(250u, package.HighMagImage.NMPerPixel);
                Assert.Equal(2, package.HighMagResult.FeatureMap.Image.Count(b => b != 0));
                Assert.Contains("Result=\"Fail\"", package.TestResultXML);
                // The raw metadata holds the fiber name given to StoreImage.
                Assert.Contains("Fiber 4", Encoding.UTF8.GetString(package.RawMetadata.Data));
                Assert.True(handset.ImportImage(single, out package));
                // An image stored without inspection comes back as a SingleImage.
                Assert.NotNull(package.SingleImage);
                // A handle the store does not hold.
                Assert.True(handset.ImportImage("I99", out package));
                // The call still returns true; the failure for the unknown handle shows only in
                // ImportStatus.
                Assert.Equal(SmartFiberFileStatus.InternalError, package.ImportStatus);

                Assert.Equal(SmartFiberFileStatus.Success, handset.ImportDelete(single));
                // Unlike profiles and connectors, a second delete of a stored image reports
                // InternalError rather than FileNotFound.
                Assert.Equal(SmartFiberFileStatus.InternalError, handset.ImportDelete(single));
                // ImportDeleteAll clears the image that is left, the inspected one.
                Assert.Equal(SmartFiberFileStatus.Success, handset.ImportDeleteAll());
                Assert.True(handset.GetImageStoreInfo(out info));
                Assert.Equal(0, info.FileCount);
                bool unlocked;
                Assert.True(handset.UnlockImageStore(out unlocked));
                Assert.True(unlocked);
            }
        }

        [Fact]
        public void S34_FileSystemListsMakesGetsSavesAndDeletes()
        {
            using (var session = Handset())
            {
                var handset = session.Handset;
                bool done;
                // The parent directory is made before the child; saving into a directory that does
                // not exist fails, as the last check shows.
                Assert.True(handset.CreateDirectory(out done, "LANGUAGE/"));
                Assert.True(done);
                Assert.True(handset.CreateDirectory(out done, "LANGUAGE/EN-US/"));
                Assert.True(done);
                var config = Encoding.UTF8.GetBytes("CONFIG 1\r\n");
                Assert.True(handset.SaveUpload(new SmartFiberFile("CONFIG", config), "CONFIG.TXT"));
                // SaveBootBin writes to BOOT.BIN at the root, where the simulator's Files map
                // holds it.
                Assert.True(handset.SaveBootBin(new SmartFiberFile("BOOT.BIN", new byte[] { 1, 2, 3, 4 })));
                var pack = new SmartFiberFile("pack", Encoding.UTF8.GetBytes("pack data"));
                // The same pack is saved three times, and each call writes it under its own fixed
                // file name inside LANGUAGE/EN-US.
                Assert.True(handset.SaveFonts(pack, "EN-US"));
                Assert.True(handset.SaveStrings(pack, "EN-US"));
                Assert.True(handset.SaveBitmaps(pack, "EN-US"));

                // Listing entries carry a "0:" prefix and the full path, and come in this order.
                Assert.Equal(new[] { "0:LANGUAGE/EN-US/BITMAPS.DAT", "0:LANGUAGE/EN-US/FONTS.DAT", "0:LANGUAGE/EN-US/STRINGS.TXT" },
                    handset.GetDirectoryListing("LANGUAGE/EN-US"));
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, session.Device.Files["BOOT.BIN"]);
                var file = handset.GetFile("CONFIG.TXT");
                Assert.Equal("CONFIG.TXT", file.Name);
                Assert.Equal(config, file.Data);

                // Deleting LANGUAGE removes its contents too, so its listing is empty afterwards.
                Assert.True(handset.DeleteFileorDirectory(out done, "LANGUAGE"));
                Assert.True(done);
                Assert.Empty(handset.GetDirectoryListing("LANGUAGE"));
                // A file the store lacks.
                Assert.True(handset.DeleteFileorDirectory(out done, "LANGUAGE/EN-US/FONTS.DAT"));
                // The exchange succeeds but done is false, because the file went with its
                // directory.
                Assert.False(done);
                Assert.Null(handset.GetFile("NONE.TXT"));
                // SaveUpload fails when the target directory is missing.
                Assert.False(handset.SaveUpload(new SmartFiberFile("X", config), "NODIR/X.TXT"));
            }
        }

        [Fact]
        public void S35_BatteryLevelVoltsChargeAndHealth()
        {
            using (var session = Handset())
            {
                // Simulator state is set before the host's properties are read.
                session.Device.BatteryPercent = 64;
                session.Device.OnExternalPower = true;
                var handset = session.Handset;
                Assert.Equal(64, handset.BatteryLevelPercent);
                Assert.Equal(3.88, handset.BatteryLevelVolts);
                // Running on external power reads as Charging.
                Assert.Equal(BatteryChargeState.Charging, handset.BatteryChargeState);
                Assert.Equal(BatteryHealth.Good, handset.BatteryHealth);
            }
        }

        [Fact]
        public void S35_WithoutABatteryItsLevelReadTimesOut()
        {
            using (var session = Handset())
            {
                session.Device.BatteryPercent = null;
                var handset = session.Handset;
                // With no battery, the percent and volts reads give null instead of a value.
                Assert.Null(handset.BatteryLevelPercent);
                Assert.Null(handset.BatteryLevelVolts);
            }
        }

        [Fact]
        public void S36_AutoOffAndScreensaverTimesAndThePowerOffNotice()
        {
            using (var session = Microscope())
            {
                var handset = session.Handset;
                // These are the simulator's starting times; only the screensaver-on-power value is
                // written here.
                Assert.Equal(AutoOffTime.TenMin, handset.AutoOffOnBattery);
                Assert.Equal(AutoOffTime.Never, handset.AutoOffOnPower);
                Assert.Equal(AutoOffTime.OneMin, handset.ScreensaverOnBattery);
                handset.ScreensaverOnPower = AutoOffTime.ThirtyMin;
                Assert.Equal(AutoOffTime.ThirtyMin, handset.ScreensaverOnPower);

                var gone = new ManualResetEvent(false);
                // The device's power-off notice disposes the BTM host, and after that it reports
                // not connected.
                session.Btm.Disposed += (s, e) => gone.Set();
                session.Device.PowerOff();
                Assert.True(gone.WaitOne(5000));
                Assert.False(session.Btm.IsConnected);
            }
        }

        [Fact]
        public void S37_HandsetClockIsReadAndSetOneFieldAtATime()
        {
            using (var session = Handset())
            {
                var handset = session.Handset;
                // The simulator clock starts at 2001-02-03 04:05:06, checked within 60 s because
                // time passes during setup.
                Assert.Equal(new DateTime(2001, 2, 3, 4, 5, 6), handset.GetCurrentDateTime(), TimeSpan.FromSeconds(60));
                handset.SyncDateTime();
                // The handset is set one field at a time, so it gets 70 s of tolerance against the
                // main board's 5 s.
                Assert.Equal(DateTime.Now, session.Device.Clock, TimeSpan.FromSeconds(70));
                Assert.Equal(session.Device.Clock, handset.GetCurrentDateTime(), TimeSpan.FromSeconds(2));
                int seconds;
                Assert.True(handset.GetDeviceTime(out seconds));
                // The device time read here must fall between 0 and 120.
                Assert.InRange(seconds, 0, 120);

                // Its clock passes from 31 January into February; the month set then is answered.
                foreach (var field in new[] { "MONTH 1", "DAY 31", "HOUR 23", "MIN 59", "SEC 59" })
                    Assert.False(handset.SendAndReceive("RTC " + field.Split(' ')[0], field.Split(' ')[1], 2000).TimedOut);
                // The 1500 ms wait lets the clock set to 23:59:59 on 31 January tick past
                // midnight; without it the month read could still be 1.
                Thread.Sleep(1500);
                Assert.Equal("2", handset.SendAndReceive("RTC MONTH", "2", 2000).Response);

                // A read that fails gives DateTime.MinValue, not the last time read.
                session.Device.IsResponding = false;
                Assert.Equal(DateTime.MinValue, handset.GetCurrentDateTime());
            }
        }

        [Fact]
        public void S37_MainBoardClockIsSetInOneMessage()
        {
            using (var session = Microscope())
            {
                session.Handset.SyncDateTime();
                // A main board takes the whole time in one message, so its clock lands within 5 s
                // of now.
                Assert.Equal(DateTime.Now, session.Device.Clock, TimeSpan.FromSeconds(5));
            }
        }

        [Fact]
        public void S38_HandsetApplicationMode()
        {
            using (var session = Handset())
            {
                var handset = session.Handset;
                // A handset starts in PCM and can switch to OPM.
                Assert.Equal(AppState.PCM, handset.AppState);
                handset.AppState = AppState.OPM;
                Assert.Equal(AppState.OPM, handset.AppState);
                // A handset keeps no USB application.
                handset.USBAppState = USBAppState.PCM;
                Assert.Equal(USBAppState.NONE, handset.USBAppState);
            }
        }

        [Fact]
        public void S38_MainBoardUsbApplication()
        {
            using (var session = Microscope())
            {
                var handset = session.Handset;
                // A main board starts with no USB application, keeps the one set, and reports
                // AppState NONE.
                Assert.Equal(USBAppState.NONE, handset.USBAppState);
                handset.USBAppState = USBAppState.OPM;
                Assert.Equal(USBAppState.OPM, handset.USBAppState);
                Assert.Equal(AppState.NONE, handset.AppState);
            }
        }

        [Fact]
        public void S40_UserInfoFieldsAreWrittenAndReadBack()
        {
            using (var session = Handset())
            {
                var handset = session.Handset;
                handset.SetUserInfoFieldValue(UserInfoFieldID.Company, "Acme Fiber");
                // Both writes go out before either field is read back.
                handset.SetUserInfoFieldValue(UserInfoFieldID.JobID, "JOB-0815");
                // A write's reply is not waited for and can answer the next read, so each field is
                // read until the value written comes back.
                MeterSession.WaitFor(() => handset.GetUserInfoFieldValue(UserInfoFieldID.Company) == "Acme Fiber");
                MeterSession.WaitFor(() => handset.GetUserInfoFieldValue(UserInfoFieldID.JobID) == "JOB-0815");
                // An empty value clears the field.
                handset.SetUserInfoFieldValue(UserInfoFieldID.JobID, "");
                MeterSession.WaitFor(() => handset.GetUserInfoFieldValue(UserInfoFieldID.JobID) == "");
            }
        }
    }
}
