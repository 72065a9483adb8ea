/*
 * Tests inspection runs, auto-focus, the focus motor and stored calibrations through the Dolphin
 * and BTM hosts against a simulated SCF device. Each test sets the simulator's state, such as
 * particles, focus offset, enabled features or responsiveness, through session.Device. It then
 * drives the host and gathers results from host events into blocking collections. Take waits up to
 * 20 s for each item. Profile turns the dictionary from the profile text parser into an
 * SCFInspectionProfile, with its zones in index order.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using EVTARA.FIT.Devices;
using EVTARA.FIT.SmartClassFiber;
using Xunit;

namespace Tests
{
    /// <summary>
    /// S25, S26, S29: inspection runs with a profile, auto-focus and the focus motor, and tip
    /// calibrations, through DolphinDeviceHost and BTMDeviceHost made as a caller makes them,
    /// against the simulated SCF device.
    /// </summary>
    public class ScfInspectionTests
    {
        /// <summary>
        /// The profile text has one "key value" pair per CRLF line, and zone lines take the form
        /// "zon N key value"; it defines a core zone from 0 to 25 and a cladding zone from 25 to
        /// 120 that allows at most 5 particles between 2 and 5 in diameter.
        /// </summary>
        const string ProfileText = "profilename \"SM UPC\"\r\nfiberkind SM\r\ncladdingdiam 125\r\ncorediam 9\r\n" +
            "zon 0 name \"Core\"\r\nzon 0 id 0\r\nzon 0 od 25\r\nzon 0 mindirtdiam 0\r\nzon 0 maxdirtdiam 0\r\nzon 0 maxnumdirt 0\r\n" +
            "zon 1 name \"Cladding\"\r\nzon 1 id 25\r\nzon 1 od 120\r\nzon 1 mindirtdiam 2\r\nzon 1 maxdirtdiam 5\r\nzon 1 maxnumdirt 5\r\n";

        /// <summary>
        /// The caller's part: a profile of the text that S48's parser read.
        /// </summary>
        static SCFInspectionProfile Profile(Dictionary<string, object> text)
        {
            // The casts expect strings for names and doubles for diameters; if the parser stored
            // another type for a key, they throw InvalidCastException.
            var profile = new SCFInspectionProfile
            {
                Name = (string)text["profilename"], FiberType = (string)text["fiberkind"],
                CladdingDiameter = (double)text["claddingdiam"], CoreDiameter = (double)text["corediam"],
            };
            // The zones are keyed by zone index, and ordering by that key adds them to the
            // criteria in index order whatever order the dictionary holds them in.
            foreach (var zone in ((Dictionary<int, Dictionary<string, object>>)text["Zones"]).OrderBy(z => z.Key).Select(z => z.Value))
                profile.Criteria.Zones.Add(new SCFInspectionZone
                {
                    Name = (string)zone["name"], InnerDiameter = (double)zone["id"], OuterDiameter = (double)zone["od"],
                    MinimumDirtDiameter = (double)zone["mindirtdiam"], MaximumDirtDiameter = (double)zone["maxdirtdiam"],
                    MaximumNumDirtParticles = (int)zone["maxnumdirt"],
                });
            return profile;
        }

        static T Take<T>(BlockingCollection<T> items)
        {
            T item;
            // If nothing arrives within 20 s, the test fails with "nothing came".
            Assert.True(items.TryTake(out item, 20000), "nothing came");
            return item;
        }

        static ScfHostSession Fvai(string model = "FVAi-2400")
        {
            return new ScfHostSession(model, HardwareIDs.Sturgeon.First());
        }

        [Fact]
        public void S26_ATestWithAProfileReadFromTextGradesTheFaceInItsReportFeatureMapsAndPackage()
        {
            using (var session = new ScfHostSession("P5000i", HardwareIDs.Dolphin.First(), overUsb: true))
            {
                var host = session.Host;
                var reports = new BlockingCollection<string>();
                var maps = new BlockingCollection<VideoImage>();
                var finished = new BlockingCollection<ImportedImagePackage>();
                // A concurrent bag records "map" and "xml" once each kind of progress report
                // reaches its end.
                var progress = new ConcurrentBag<string>();
                host.InspectionResultReceived += (s, e) => reports.Add(e.Value);
                host.FeatureMapReceived += (s, e) => maps.Add(e.Image);
                host.TestFinished += (s, p) => finished.Add(p);
                host.FeatureMapProgress += (s, e) => { if (e.Position == e.Length) progress.Add("map"); };
                host.InspectionXmlProgress += (s, e) => { if (e.Position == e.Length) progress.Add("xml"); };

                // The profile is turned into UTF-8 bytes, parsed, built into a profile and sent,
                // as a caller would do.
                host.SetProfile(Profile(SmartFiberFile.ParseProfileData(Encoding.UTF8.GetBytes(ProfileText))));
                host.InspectOutsideZones = true;
                Assert.True(host.InspectOutsideZones);
                session.Device.EnableFeature("PASSFAIL");
                // As the asserts below expect: an 8-wide particle 30 to the right lies within the
                // cladding ring and is over its limit of 5, so the cladding fails; the 1-wide one
                // is under the minimum of 2 and is not listed; the 10-wide one at 80 lies beyond
                // 120 across and shows under OutsideZones.
                session.Device.AddParticle(30, 0, 8);
                session.Device.AddParticle(20, -20, 1);
                session.Device.AddParticle(80, 0, 10);
                host.TestFiber();

                var package = Take(finished);
                Assert.Equal(TestErrorCode.Success, package.TestErrorCode);
                Assert.Equal(TestErrorCode.Success, host.TestErrorCode);
                // Asked for when the host was made, to judge the results by.
                Assert.Equal(80, host.GreenThreshold);
                Assert.Equal(50, host.YellowThreshold);
                // The report event carries the same XML as the finished package.
                Assert.Equal(package.TestResultXML, Take(reports));
                var report = XElement.Parse(package.TestResultXML);
                Assert.Equal("Fail", (string)report.Attribute("Result"));
                // Each zone becomes "Name:Result:diameters"; the core has no defects, so its
                // string ends with a colon.
                Assert.Equal(new[] { "Core:Pass:", "Cladding:Fail:8" }, report.Elements("Zone")
                    .Select(z => z.Attribute("Name").Value + ":" + z.Attribute("Result").Value + ":" + string.Join(",", z.Elements("Defect").Select(d => d.Attribute("Diameter").Value))));
                Assert.Equal("10", report.Element("OutsideZones").Element("Defect").Attribute("Diameter").Value);

                var high = package.HighMagImage;
                // The low still has twice the nanometres per pixel of the high one, and each
                // feature map has the same scale as its still.
                Assert.Equal(2 * high.NMPerPixel, package.LowMagImage.NMPerPixel);
                Assert.Equal(high.NMPerPixel, package.HighMagResult.FeatureMap.NMPerPixel);
                Assert.Equal(package.LowMagImage.NMPerPixel, package.LowMagResult.FeatureMap.NMPerPixel);
                // The particle 30 µm right of the centre, 15 pixels at 2 µm a pixel: dark in the
                // still, a failing particle of zone 1 in the map.
                int at = (int)high.FiberCenterY * high.Width + (int)high.FiberCenterX;
                Assert.True(high.Image[at + 15] < high.Image[at - 15] / 2);
                var map = package.HighMagResult.FeatureMap.Image;
                // The feature map holds 2 bytes per pixel, so pixel p is at 2*p; the particle side
                // reads 2, 2 and the clear side reads 0, 0.
                Assert.Equal(new byte[] { 2, 2, 0, 0 }, new[] { map[2 * (at + 15)], map[2 * (at + 15) + 1], map[2 * (at - 15)], map[2 * (at - 15) + 1] });
                // Two feature maps must arrive through FeatureMapReceived before the progress of
                // both the map and the XML is awaited.
                Take(maps);
                Take(maps);
                MeterSession.WaitFor(() => progress.Contains("map") && progress.Contains("xml"));

                // The device's own button starts one as well, no TestFiber sent; its report ends it.
                session.Device.PressTestButton();
                Assert.Equal("Fail", (string)XElement.Parse(Take(finished).TestResultXML).Attribute("Result"));

                // A profile the device leaves unanswered is sent once more, then given up.
                session.Device.IsResponding = false;
                // SetProfile runs on a task so that a hang shows up as a failed 15-second wait
                // instead of a stalled test.
                Assert.True(Task.Run(() => host.SetProfile(Profile(SmartFiberFile.ParseProfileData(Encoding.UTF8.GetBytes(ProfileText))))).Wait(15000));
            }
        }

        [Fact]
        public void S26_ATestStartedByTheButtonOfABtmMicroscopeKeepsItBusyUntilItFinishes()
        {
            using (var session = Fvai())
            {
                var host = session.Btm;
                host.MinCentrationUM = 30;
                Assert.Equal(30, host.MinCentrationUM);
                host.MinCentrationUM = null;
                // MinCentrationUM accepts null, and the null is awaited, not read at once.
                MeterSession.WaitFor(() => host.MinCentrationUM == null);
                host.ShowCenteringLimit = true;
                MeterSession.WaitFor(() => host.ShowCenteringLimit == true);

                bool busy = false;
                var finished = new BlockingCollection<ImportedImagePackage>();
                // The flags are read inside the TestStarted handler, so busy records whether the
                // host reported a running test and a busy device while the test was under way.
                host.TestStarted += (s, e) => busy = host.IsRunningTest && host.IsDeviceBusy;
                host.TestFinished += (s, p) => finished.Add(p);
                session.Device.EnableFeature("PASSFAIL");
                session.Device.PressTestButton();
                var package = Take(finished);
                Assert.True(busy);
                // Once the package has arrived, both flags must be clear again.
                Assert.False(host.IsRunningTest || host.IsDeviceBusy);
                Assert.Equal(TestErrorCode.Success, package.TestErrorCode);
                // No particles were added, so a button-started test passes and still comes with a
                // high-magnification feature map.
                Assert.Equal("Pass", (string)XElement.Parse(package.TestResultXML).Attribute("Result"));
                Assert.NotNull(package.HighMagResult.FeatureMap);
            }
        }

        [Fact]
        public void S26_AFiberChekKeepsItsOverlaysRefusesCenteringLimitsAndFailsATestOutOfFocus()
        {
            using (var session = new ScfHostSession("FiberChek", HardwareIDs.Tantor.First()))
            {
                var host = session.Btm;
                host.TestedImageOverlays = OverlayMode.RingsAndTable;
                MeterSession.WaitFor(() => host.TestedImageOverlays == OverlayMode.RingsAndTable);
                // This model leaves ShowCenteringLimit null, where the FVAi host returns a value.
                Assert.Null(host.ShowCenteringLimit);

                var finished = new BlockingCollection<ImportedImagePackage>();
                host.TestFinished += (s, p) => finished.Add(p);
                session.Device.EnableFeature("PASSFAIL");
                // A focus offset of 20 makes the test end with Focus_Too_Low and a package with
                // neither XML nor a high-magnification image.
                session.Device.FocusOffset = 20;
                host.TestFiber();
                var package = Take(finished);
                Assert.Equal(TestErrorCode.Focus_Too_Low, package.TestErrorCode);
                Assert.Equal(TestErrorCode.Focus_Too_Low, host.TestErrorCode);
                Assert.Null(package.TestResultXML);
                Assert.Null(package.HighMagImage);
            }
        }

        [Fact]
        public void S25_AutoFocusAndTheFocusMotorMoveTheFocusAndCountTheirSteps()
        {
            using (var session = Fvai("FVAi-2030"))
            {
                var host = session.Btm;
                var device = session.Device;
                bool busy = false;
                var finished = new BlockingCollection<AutoFocusResultCode>();
                host.AutoFocusStarted += (s, e) => busy = host.IsRunningAutofocus && host.IsDeviceBusy;
                host.AutoFocusFinished += (s, code) => finished.Add(code);
                device.FocusOffset = 12;
                // AutoFocus returns its result directly, and the AutoFocusFinished event reports
                // the same code afterwards.
                Assert.Equal(AutoFocusResultCode.Success, host.AutoFocus());
                Assert.True(busy);
                Assert.False(host.IsRunningAutofocus || host.IsDeviceBusy);
                Assert.Equal(AutoFocusResultCode.Success, Take(finished));
                Assert.Equal(0, device.FocusOffset);

                FocusMotorCalResult calibration;
                Assert.True(host.CalibrateFocusMotor(out calibration));
                Assert.Equal(0, calibration.Result);
                Assert.Equal(1976, calibration.Offset);
                Assert.Equal(20, calibration.Exposure);
                Assert.True(calibration.MinContrast > 0);

                long steps;
                Assert.True(host.GetFocusMotorStepCount(out steps));
                // The step count is 24 + 2*1976 = 3976.
                Assert.Equal(24 + 2 * 1976, steps);
                for (int i = 0; i < 5; i++)
                    host.FocusMotorMoveRel(10);
                MeterSession.WaitFor(() => host.GetFocusMotorStepCount(out steps) && steps == 24 + 2 * 1976 + 50, 15000);
                // The simulator held at most three of the five moves queued at once.
                Assert.Equal(3, device.MostFocusMovesQueued);
                Assert.Equal(25, device.FocusOffset);

                host.ChamferFocusOffset = 40;
                Assert.Equal(40, host.ChamferFocusOffset);
                host.ChamferFocusMove();
                // After the chamfer offset is set to 40, the chamfer move leaves the simulator's
                // focus offset at 20, down from 25.
                MeterSession.WaitFor(() => device.FocusOffset == 20);

                host.AutoFocusOnInsert = true;
                host.NotifyAFOnInsert = true;
                host.TestOnAutoFocus = true;
                Assert.True(host.AutoFocusOnInsert && host.NotifyAFOnInsert && host.TestOnAutoFocus);
                int inserted = 0;
                var tests = new BlockingCollection<ImportedImagePackage>();
                host.AutoFocusedOnFiberInserted += (s, e) => inserted++;
                host.TestFinished += (s, p) => tests.Add(p);
                device.EnableFeature("PASSFAIL");
                // Inserting a fiber with these three flags set must run an auto-focus and then a
                // test, and raise AutoFocusedOnFiberInserted once.
                device.InsertFiber(-7);
                Assert.Equal(AutoFocusResultCode.Success, Take(finished));
                Assert.Equal(TestErrorCode.Success, Take(tests).TestErrorCode);
                MeterSession.WaitFor(() => inserted == 1);
                Assert.Equal(0, device.FocusOffset);
                int count;
                Assert.True(host.GetAutoFocusCount(out count));
                // The count is 2: the explicit AutoFocus call and the one on insert.
                Assert.Equal(2, count);
            }
        }

        [Fact]
        public void S25_AutoFocusFailsWhileTheMotorIsDisabled()
        {
            using (var session = Fvai())
            {
                var host = session.Btm;
                session.Device.FocusOffset = 8;
                host.DisableMotor();
                Assert.Equal(AutoFocusResultCode.NoPower, host.AutoFocus());
                // With the motor disabled, auto-focus returns NoPower and the focus offset stays
                // at 8.
                Assert.Equal(8, session.Device.FocusOffset);
            }
        }

        [Fact]
        public void S29_CalibrationsAreListedWrittenSelectedAndAutoCalibrationSwitched()
        {
            using (var session = Fvai())
            {
                var host = session.Btm;
                // SupportsCalibrationGain is false until LoadCalibrations has run and true after
                // it.
                Assert.False(host.SupportsCalibrationGain);
                Dictionary<int, StoredCalibration> calibrations;
                Assert.True(host.LoadCalibrations(out calibrations));
                // Eight slots come back; slot 0 is "Factory" and active, and slot 3 starts
                // inactive.
                Assert.Equal(8, calibrations.Count);
                Assert.Equal("Factory", calibrations[0].Name);
                Assert.True(calibrations[0].Active);
                Assert.False(calibrations[3].Active);
                Assert.True(host.SupportsCalibrationGain);

                var tip = new StoredCalibration
                {
                    MemorySlot = 3, Name = "Tip 3", UMPP = 0.25, LowMagExpLive = 12, HighMagExpLive = 14, LowMagExpStill = 16,
                    HighMagExpStill = 18, SupportedFibers = 3, SortIndex = 1, MinFocus = 40, NominalFocus = 90, DynamicMPP = true,
                    AutoFocusOffset = 5, Gain = 2,
                };
                Assert.True(host.SendCalibration(tip, true));
                Assert.True(host.LoadCalibrations(out calibrations));
                var back = calibrations[3];
                // Assert.Equal compares the boxed elements, so each literal must have the type of
                // its property, such as 12.0 for a double and 3 for an int, or equal numbers would
                // still differ.
                Assert.Equal(new object[] { true, "Tip 3", 0.25, 12.0, 14.0, 16.0, 18.0, 3, 1, 40.0, 90.0, true, 5, 2 },
                    new object[] { back.Active, back.Name, back.UMPP, back.LowMagExpLive, back.HighMagExpLive, back.LowMagExpStill, back.HighMagExpStill,
                        back.SupportedFibers, back.SortIndex, back.MinFocus, back.NominalFocus, back.DynamicMPP, back.AutoFocusOffset, back.Gain });

                host.SelectCalibration(3);
                MeterSession.WaitFor(() => host.SelectedCalibrationIndex == 3);
                // Selecting slot 3 brings in its live low-magnification exposure of 12.
                Assert.Equal(12, host.Exposure);
                bool status;
                Assert.True(host.MarkCalibrationInactive(0, out status));
                // On the BTM host, the factory slot can be marked inactive, and the host's
                // DeviceCalibrations reflects the change.
                Assert.False(host.DeviceCalibrations[0].Active);

                Assert.Equal(AutoCalSupport.Lighting, host.AutoCalSupport);
                Assert.True(host.SupportsAutoCal);
                Assert.False(host.IsAutoCalEnabled);
                host.IsAutoCalEnabled = true;
                // Auto-calibration is reported as lighting support, starts off, and reads back as
                // on once set.
                Assert.True(host.IsAutoCalEnabled);
            }
        }

        [Fact]
        public void S29_ADolphinDoesNotMarkTheCalibrationInUseInactiveAndReselectsAfterAManualExposure()
        {
            using (var session = new ScfHostSession("P5000i", HardwareIDs.Dolphin.First()))
            {
                var host = session.Host;
                Dictionary<int, StoredCalibration> calibrations;
                Assert.True(host.LoadCalibrations(out calibrations));
                Assert.True(calibrations[0].Active);
                bool status;
                Assert.False(host.MarkCalibrationInactive(0, out status));
                // On the Dolphin, marking slot 0 inactive while it is selected returns false, and
                // status comes back false as well.
                Assert.False(status);

                // Selected again after a manual exposure, the calibration's exposure is back.
                host.SelectCalibration(0);
                host.Exposure = 30;
                // A manual exposure is written to the device's LOWMAGEXPLIVE setting as the string
                // "30".
                Assert.Equal("30", session.Device["LOWMAGEXPLIVE"]);
                host.SelectCalibration(0);
                // Selecting the same slot again writes the calibration's own exposure, "20", back
                // to the device.
                MeterSession.WaitFor(() => session.Device["LOWMAGEXPLIVE"] == "20");
            }
        }
    }
}
