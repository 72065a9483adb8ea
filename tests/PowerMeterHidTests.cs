/*
 * Checks the Minnow chain piece by piece over SimulatedMeter. HIDByteStreamDiscovery finds, opens
 * and drops HID streams. MinnowDeviceInterfaceDiscovery2 keeps an interface across a detach when
 * it is a resurrection candidate. OPMDeviceHost reads identity, readings, wavelengths, references,
 * thresholds, stored records, power settings, calibration, buttons and raw commands. Most tests
 * take their chain from MeterSession, then either change the meter's state directly and check what
 * the host reads, or change it through the host and check the meter. Anything raised on another
 * thread is awaited with MeterSession.WaitFor or with a ManualResetEvent under a time limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Communication.Discovery;
using EVTARA.FIT.Devices;
using EVTARA.FIT.USBPowerMeter;
using OSStubs;
using Simulators;
using Xunit;

namespace Tests
{
    /// <summary>
    /// U1, U2, U5 to U16: Minnow meters over USB HID, against the simulated meter.
    /// </summary>
    public class PowerMeterHidTests
    {
        [Fact]
        public void U1_HidDiscoveryOpensMetersAndReportsArrivalAndRemoval()
        {
            // The discovery looks only at Minnow hardware IDs.
            using (var discovery = new HIDByteStreamDiscovery(OPMHardwareIDs.Minnow))
            {
                var arrived = new List<IMessageStream<byte[]>>();
                var removed = new List<IMessageStream<byte[]>>();
                ((IDiscovery<IMessageStream<byte[]>>)discovery).ItemArrived += (s, e) => arrived.Add(e);
                ((IDiscovery<IMessageStream<byte[]>>)discovery).ItemRemoved += (s, e) => removed.Add(e);
                // A foreign HID device on the bus; the Single(arrived) check below shows it never
                // becomes an arrival.
                var other = SimulatedHidBus.Attach(0x04D8, 0x003D, 65, 65);
                var meter = new SimulatedMeter(MeterSession.V1Serial, new Version(1, 0, 0), DeviceType.VP_60);
                // The discovery picks up this attach, so the first arrival is the meter's stream.
                meter.Attach();
                var stream = MeterSession.WaitFor(() => arrived.FirstOrDefault());
                Assert.Equal("Minnow", stream.Properties["StreamFormat"]);
                Assert.Equal(DeviceFamily.Minnow, stream.Properties["DeviceFamily"]);
                // The stream is already open by the time ItemArrived is raised.
                Assert.True(stream.IsOpen);

                var replies = new List<byte[]>();
                stream.MessageReceived += (s, m) => { lock (replies) replies.Add(m); };
                // A one-byte request, 0x72. The reply echoes it in byte 0, carries the device type
                // in byte 1, and is 64 bytes long.
                stream.Send(new byte[] { 0x72 });
                var reply = MeterSession.WaitFor(() => { lock (replies) return replies.FirstOrDefault(m => m[0] == 0x72); });
                Assert.Equal(64, reply.Length);
                Assert.Equal((byte)DeviceType.VP_60, reply[1]);

                meter.Detach();
                // The removal hands over the same stream object that arrived, and that stream ends
                // up disposed.
                Assert.Same(stream, MeterSession.WaitFor(() => removed.FirstOrDefault()));
                MeterSession.WaitFor(() => stream.IsDisposed);
                Assert.Single(arrived);
                var sent = false;
                ((HIDByteStream)stream).MessageSent += (s, m) => sent = true;
                // A send on the disposed stream raises no MessageSent.
                stream.Send(new byte[] { 0x72 });
                Assert.False(sent);
                SimulatedHidBus.Detach(other);

                // A device with no output report opens no stream and is left closed.
                var inputOnly = SimulatedHidBus.Attach(0x04D8, 0x003E, 65, 0);
                Assert.False(new HIDByteStream(inputOnly.DevicePath).Open());
                Assert.False(inputOnly.WriteReport(new byte[] { 0 }));
                SimulatedHidBus.Detach(inputOnly);

                // Disposing the discovery closes the streams it opened.
                meter.Attach();
                // Skip(1) takes the second arrival, which is the stream opened when the meter was
                // attached again.
                var again = MeterSession.WaitFor(() => arrived.Skip(1).FirstOrDefault());
                // Disposed inside the using so the assert can see the stream it opened closed; the
                // using disposes the discovery again on exit.
                discovery.Dispose();
                Assert.True(again.IsDisposed);
                // The meter is outside any using, so the test disposes it.
                meter.Dispose();
            }
        }

        [Fact]
        public void U1_RemovalFoundWhileAnotherDiscoveryPollsStillReachesTheStreamDiscovery()
        {
            // The second discovery watches an ID that the Minnow discovery ignores in the first
            // test, not the meter's ID.
            using (var discovery = new HIDByteStreamDiscovery(OPMHardwareIDs.Minnow))
            using (var other = new HIDHardwareDiscovery(new[] { new HardwareID(0x04D8, 0x003D) }))
            using (var meter = new SimulatedMeter(MeterSession.V1Serial, new Version(1, 0, 0), DeviceType.VP_60))
            {
                var removed = new ManualResetEvent(false);
                discovery.ItemRemoved += (s, e) => removed.Set();
                // The other discovery polls all along, so it is the one that finds the arrival and
                // the removal.
                new Thread(() =>
                {
                    // Polls until the removal is seen or ten seconds pass, so the thread ends on
                    // its own either way.
                    for (var end = DateTime.Now.AddSeconds(10); DateTime.Now < end && !removed.WaitOne(0); )
                        other.GetAvailableItems();
                }).Start();
                meter.Attach();
                // Waits until the meter's stream is listed before detaching it.
                MeterSession.WaitFor(() => discovery.GetAvailableItems().FirstOrDefault());

                meter.Detach();
                // The removal must reach this discovery's ItemRemoved within five seconds, even
                // when the other discovery's polling is what notices it.
                Assert.True(removed.WaitOne(5000));
            }
        }

        [Fact]
        public void U2_ResurrectionCandidateKeepsItsInterfaceAcrossReEnumeration()
        {
            using (var session = new MeterSession())
            {
                // Only one meter is attached, so there is exactly one interface.
                var disco = session.InterfaceDiscovery;
                var devInterface = disco.GetAvailableItems().Single();
                var reconnected = new ManualResetEvent(false);
                ((IOPMDeviceInterface)devInterface).Reconnected += (s, e) => reconnected.Set();
                var disconnected = new ManualResetEvent(false);
                devInterface.Disconnected += (s, e) => disconnected.Set();
                var removed = new List<IOPMDeviceInterface>();
                disco.ItemRemoved += (s, e) => removed.Add(e);

                // Registering the interface's path as a candidate succeeds while the interface is
                // listed.
                Assert.True(disco.AddResurrectionCandidate(devInterface.ConnectionPathID));
                session.Meter.Detach();
                // The removal has reached the interface (its stream gone) before the meter comes back.
                Assert.True(disconnected.WaitOne(5000));
                // Disconnected but kept: the listing still holds the same object.
                Assert.False(devInterface.IsConnected);
                Assert.Same(devInterface, disco.GetAvailableItems().Single());

                // The firmware version changes while the meter is detached, so reading 1.3.0 later
                // shows the host is talking to the reattached meter.
                session.Meter.FirmwareVersion = new Version(1, 3, 0);
                session.Meter.Attach();
                Assert.True(reconnected.WaitOne(5000));
                Assert.Same(devInterface, disco.GetAvailableItems().Single());
                Version firmware;
                // The session's original host keeps working through the reconnected interface.
                Assert.True(session.Host.GetFirmwareVersion(WaitTimeOut.Default, out firmware));
                Assert.Equal(new Version(1, 3, 0), firmware);
                // Once the candidate has been used, the candidate list empties.
                MeterSession.WaitFor(() => !disco.ResurrectionCandidates.Any());

                // Without protection a removal drops the interface.
                session.Meter.Detach();
                // With no candidate left, the same interface object is removed and the listing is
                // empty.
                Assert.Same(devInterface, MeterSession.WaitFor(() => removed.FirstOrDefault()));
                Assert.Empty(disco.GetAvailableItems());
            }
        }

        [Fact]
        public void U5_IdentityComesFromTheMeter()
        {
            // The same bytes as V2Serial in FirmwareUpdateTests.
            var v2Serial = new byte[] { 0x02, 0x1E, 3, 1, 5, 0x41, 0x42 };
            using (var session = new MeterSession(v2Serial))
            {
                var host = session.Host;
                Assert.Equal(DeviceType.MP_60, host.DeviceType);
                // ModelInfo writes the type with a hyphen.
                Assert.Equal("MP-60", host.ModelInfo);
                Version fw;
                Assert.True(host.GetFirmwareVersion(WaitTimeOut.Default, out fw));
                // GetFirmwareVersion gives the meter's 1.2.3, which is separate from
                // FirmwareVersionV2 below.
                Assert.Equal(new Version(1, 2, 3), fw);
                // SerialNumber returns the bytes the meter was created with.
                Assert.Equal(v2Serial, host.SerialNumber);
                Assert.Equal(2, host.HardwareVersion);
                Assert.Equal("AB-204", host.V2SerialNumber);
                Assert.Equal(new Version(2, 0, 0), host.FirmwareVersionV2);
                Assert.True(host.IsConnected);
                // The path ID contains vid_03eb&pid_2013 exactly while the meter is attached.
                Assert.Equal(session.Meter.IsAttached, host.ConnectionPathID.ToString().Contains("vid_03eb&pid_2013"));
            }
            Assert.Equal(new DateTime(2011, 10, 17), OPMDeviceHost.GetDateTimeFromSerialNumber(MeterSession.V1Serial));
            // Bytes that give no valid date yield DateTime.MinValue rather than an exception.
            Assert.Equal(DateTime.MinValue, OPMDeviceHost.GetDateTimeFromSerialNumber(new byte[] { 1, 11, 13, 40 }));
            // The V1 serial is not taken for a V2 serial.
            Assert.False(OPMDeviceHost.IsV2SerialNumber(MeterSession.V1Serial));
        }

        [Fact]
        public void U6_UnlockIsRefusedUntilTheMeterIsUnlocked()
        {
            using (var session = new MeterSession())
            {
                // The meter starts locked, so the host's unlock attempt fails.
                Assert.False(session.Host.IsUnlocked);
                Assert.False(session.Host.TryUnlock());

                session.Meter.IsUnlocked = true;
                // Once the meter side is unlocked, the same call succeeds and IsUnlocked follows.
                Assert.True(session.Host.TryUnlock());
                Assert.True(session.Host.IsUnlocked);
            }
        }

        [Fact]
        public void U7_ReadingsCarryTheLowLimitCheck()
        {
            // A meter that sends no reading unasked: each reading is the one a request brings.
            using (var session = new MeterSession(readingsUnasked: false))
            {
                var host = session.Host;
                IList<StoredWavelength> stored;
                // This overload returns StoredWavelength objects, whose limits the readings are
                // then checked against.
                Assert.True(host.GetStoredWavelengths(WaitTimeOut.Default, out stored));
                // The low limit is set on the host's object, not sent to the meter. -10.0 is above
                // -12.0, so the first reading passes.
                stored.Single(w => w.Wavelength == 1310).LowLimit = -12.0;

                var readings = new List<IReadingValues>();
                host.ReadingReceived += r => { lock (readings) readings.Add(r); };
                host.RequestReadingValues();
                var first = MeterSession.WaitFor(() => { lock (readings) return readings.FirstOrDefault(); });
                Assert.Equal(-10.0, first.Reading, 3);
                Assert.Equal(1310, first.Wavelength);
                Assert.Equal(ReadingValueType.Valid, first.ReadingType);
                Assert.Equal(true, first.AuxInfo.Get("Passes"));
                // Each reading carries in AuxInfo the limit it was checked against.
                Assert.Equal(-12.0, first.AuxInfo.Get("LowLimit"));

                // -13.0 is below -12.0, so this reading fails; the < -12.5 filter below skips
                // readings still at -10.0.
                session.Meter.SetInputPower(1310, -13.0);
                host.RequestReadingValues();
                var low = MeterSession.WaitFor(() => { lock (readings) return readings.LastOrDefault(r => r.Reading < -12.5); });
                Assert.Equal(false, low.AuxInfo.Get("Passes"));
                // ReadingValues holds the latest reading.
                Assert.Equal(-13.0, host.ReadingValues.Reading, 3);
            }
        }

        [Fact]
        public void U8_WavelengthAndAutoWavelengthFollowTheMeter()
        {
            using (var session = new MeterSession())
            {
                var host = session.Host;
                int wl;
                Assert.True(host.GetWavelength(out wl));
                // 1310 is the wavelength given to SetInputPower in MeterSession.
                Assert.Equal(1310, wl);

                host.Wavelength = 1550;
                // The new wavelength reaches the host asynchronously, so the test waits for the
                // host's value before checking the meter.
                MeterSession.WaitFor(() => host.Wavelength == 1550);
                Assert.Equal(1550, session.Meter.Wavelength);

                bool auto;
                Assert.True(host.GetAutoWavelengthMode(out auto));
                Assert.False(auto);
                host.AutoWavelengthMode = true;
                MeterSession.WaitFor(() => host.AutoWavelengthMode);
                // The meter finds the wavelength of the light on its input.
                MeterSession.WaitFor(() => host.Wavelength == 1310);
            }
        }

        [Fact]
        public void U9_StoredWavelengthsAreListedAddedAndDeleted()
        {
            using (var session = new MeterSession())
            {
                var host = session.Host;
                IList<int> wavelengths;
                Assert.True(host.GetStoredWavelengths(WaitTimeOut.Default, out wavelengths));
                // The meter starts with 850, 1310 and 1550; order is not part of the check.
                Assert.Equal(new[] { 850, 1310, 1550 }, wavelengths.OrderBy(w => w));

                // The added wavelength shows up on the meter.
                Assert.True(host.AddStoredWavelength(1625));
                Assert.Contains(1625, session.Meter.StoredWavelengths);
                // A wavelength the meter already holds is refused.
                Assert.False(host.AddStoredWavelength(850));

                // Deleting 850 leaves three wavelengths, both on the meter and in the host's fresh
                // list.
                Assert.True(host.DelStoredWavelength(850));
                Assert.Equal(new[] { 1310, 1550, 1625 }, session.Meter.StoredWavelengths.OrderBy(w => w));
                Assert.True(host.GetStoredWavelengths(WaitTimeOut.Default, out wavelengths));
                Assert.Equal(3, wavelengths.Count);
                // UpdateWavelengthInfo returns false for a bare StoredWavelength(1310).
                Assert.False(host.UpdateWavelengthInfo(new StoredWavelength(1310)));
                Assert.Equal(10, host.MaxAllowableStoredWavelengths);

                // Clone copies the enabled flag, both limits and the low limit unit.
                var copy = new StoredWavelength(1310) { IsEnabled = true, HighLimit = -2, WarningLimit = -8, LowLimitUnit = "dBm" }.Clone();
                Assert.Equal(new object[] { true, -2.0, -8.0, "dBm" }, new object[] { copy.IsEnabled, copy.HighLimit, copy.WarningLimit, copy.LowLimitUnit });
            }
        }

        [Fact]
        public void U10_ReferenceModeSubtractsTheStoredReference()
        {
            using (var session = new MeterSession())
            {
                var host = session.Host;
                IList<int> wavelengths;
                // Stored wavelengths are loaded, and a first reading is awaited, before reference
                // mode is switched on.
                host.GetStoredWavelengths(WaitTimeOut.Default, out wavelengths);
                // WaitFor keeps polling while ReadingValues is null.
                MeterSession.WaitFor(() => host.ReadingValues);
                Assert.False(host.IsInRefMode);

                Assert.True(host.SetRefMode(true));
                Assert.True(host.IsInRefMode);
                // The reference is taken at the current -10.0 input.
                Assert.True(host.SetReference());
                session.Meter.SetInputPower(1310, -13.5);
                var readings = new List<IReadingValues>();
                host.ReadingReceived += r => { lock (readings) readings.Add(r); };
                // Readings are handed on from a thread pool, so one that came before the reference
                // was taken may still come in: each tells the reference it was taken against.
                var relative = MeterSession.WaitFor(() => { lock (readings) return readings.LastOrDefault(r => r.IsRefMode && r.Reading < -3 && Equals(r.AuxInfo.Get("Reference"), -10.0)); });
                // -13.5 against a -10.0 reference gives -3.5; the < -3 filter in the wait skips
                // the 0.0 readings taken at -10.0.
                Assert.Equal(-3.5, relative.Reading, 3);

                host.SetRefMode(false);
                // With reference mode off, the < -13 filter picks only readings of the new input.
                var absolute = MeterSession.WaitFor(() => { lock (readings) return readings.LastOrDefault(r => !r.IsRefMode && r.Reading < -13); });
                Assert.Equal(-13.5, absolute.Reading, 3);
            }
        }

        [Fact]
        public void U11_ThresholdIsSetAndReadBack()
        {
            using (var session = new MeterSession())
            {
                var host = session.Host;
                // Threshold is NaN until one is set.
                Assert.True(double.IsNaN(host.Threshold));
                host.SetThreshold(-20.5);
                double threshold;
                Assert.True(host.GetThreshold(out threshold));
                Assert.Equal(-20.5, threshold, 3);
                // The set value reaches the meter and reads back from it.
                Assert.Equal(-20.5, session.Meter.Threshold, 3);
            }
        }

        [Fact]
        public void U12_StoredRecordsAreCountedReadAndCleared()
        {
            using (var session = new MeterSession())
            {
                var host = session.Host;
                // Two readings are stored, at -10.0 and at -25.0.
                session.Meter.StoreReading();
                session.Meter.SetInputPower(1310, -25.0);
                session.Meter.StoreReading();

                int count;
                Assert.True(host.GetStoredValueCount(out count));
                Assert.Equal(2, count);
                IList<IReadingValues> records;
                Assert.True(host.GetStoredValues(out records));
                // Records come back in the order they were stored; rounding to three places keeps
                // the comparison exact.
                Assert.Equal(new[] { -10.0, -25.0 }, records.Select(r => Math.Round(r.Reading, 3)));

                // After ClearStoredValues the count reads back as 0.
                Assert.True(host.ClearStoredValues());
                Assert.True(host.GetStoredValueCount(out count));
                Assert.Equal(0, count);
            }
        }

        [Fact]
        public void U13_PowerModeAndLevel()
        {
            using (var session = new MeterSession())
            {
                var host = session.Host;
                host.PermPowerMode = true;
                // The mode set through the host reaches the meter and reads back.
                Assert.True(session.Meter.PermPowerMode);
                Assert.True(host.PermPowerMode);

                int level;
                Assert.True(host.GetDevicePowerLevel(out level));
                // The meter starts at power level 3.
                Assert.Equal(3, level);
                Assert.True(host.SetDevicePowerLevel(1));
                Assert.True(host.GetDevicePowerLevel(out level));
                Assert.Equal(1, level);
            }
        }

        [Fact]
        public void U14_CalibrationValuesAreStoredAndReadBack()
        {
            using (var session = new MeterSession())
            {
                var host = session.Host;
                var calMessages = new List<byte[]>();
                // Collects the raw bytes of every calibration message, which are counted at the
                // end.
                host.CalibrationReceived += (s, e) => { lock (calMessages) calMessages.Add(e.Value); };

                ResistorCalibrationInfo resistorCal;
                Assert.True(host.SendCalibrationCommand(2, 1.25, out resistorCal));
                Assert.Equal(2, resistorCal.Resistor);
                // The resistor reply keeps the raw HID bytes, starting with 0x53.
                Assert.Equal(0x53, resistorCal.HIDResponse[0]);
                // Resistor 8 is refused; the meter holds eight resistor values, at indices 0 to 7.
                Assert.False(host.SendCalibrationCommand(8, 1.0, out resistorCal));

                UpperResistorCalibrationInfo upperCal;
                // The first upper calibration value gets index 0.
                Assert.True(host.SendCalibrationCommand(-3.0, out upperCal));
                Assert.Equal(0, upperCal.Index);

                WavelengthCalibrationInfo waveCal;
                Assert.True(host.SendCalibrationCommand(1550, 0.75, out waveCal));
                // Error is null when the command succeeds.
                Assert.Null(waveCal.Error);
                string result;
                Assert.True(host.CompleteWavelengthCalibration(out result));
                Assert.Equal("OK", result);
                Assert.True(host.CompleteUpperCalibration(out result));

                CalibrationValues values;
                Assert.True(host.GetCalibrationValues(out values));
                Assert.Equal(8, values.ResistorValues.Count);
                Assert.Equal(1.25, values.ResistorValues[2], 3);
                // The 0.75 sent for 1550 lands in the third of five wavelength slots, and the
                // other slots stay at 0.
                Assert.Equal(new[] { 0.0, 0.0, 0.75, 0.0, 0.0 }, values.WavelengthValues.Select(v => Math.Round(v, 3)));
                // Waits for exactly nine messages; a count that moves past nine between polls
                // would time out.
                MeterSession.WaitFor(() => { lock (calMessages) return calMessages.Count == 9; });
            }
        }

        [Fact]
        public void U15_ButtonsRaiseEvents()
        {
            using (var session = new MeterSession())
            {
                var pressed = new ManualResetEvent(false);
                var released = new ManualResetEvent(false);
                session.Host.ButtonPressed += (s, e) => pressed.Set();
                session.Host.ButtonReleased += (s, e) => released.Set();
                session.Meter.PressButton();
                // Pressing raises ButtonPressed within two seconds, and ButtonReleased is not
                // raised yet.
                Assert.True(pressed.WaitOne(2000));
                Assert.False(released.WaitOne(0));
                session.Meter.ReleaseButton();
                Assert.True(released.WaitOne(2000));
            }
        }

        [Fact]
        public void U16_RawCommandsAndBootReachTheMeter()
        {
            using (var session = new MeterSession())
            {
                var host = session.Host;
                // A raw "set wavelength 850" (0x20, 0x0352 little-endian).
                host.SendCommand("20 52 03");
                // The raw command goes through unchanged, and the meter's wavelength changes to
                // 850.
                MeterSession.WaitFor(() => session.Meter.Wavelength == 850);

                var removed = new ManualResetEvent(false);
                session.InterfaceDiscovery.ItemRemoved += (s, e) => removed.Set();
                host.BootDevice();
                // The meter leaves the bus for its bootloader.
                Assert.True(removed.WaitOne(5000));
                // BootCount shows that one boot request reached the meter.
                Assert.Equal(1, session.Meter.BootCount);
                Assert.False(session.Meter.IsAttached);
            }
        }
    }
}
