using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EVTARA.FIT.Communication.Discovery;
using EVTARA.FIT.Devices;
using EVTARA.FIT.SmartClassFiber;
using EVTARA.FIT.USBPowerMeter;
using Xunit;

namespace Tests
{
    /// <summary>
    /// S39: the power meter of a handset, through the OPM interface that SCF discovery publishes
    /// and part 002's OPMDeviceHost on it, and the OPM data and state the handset host keeps,
    /// against the simulated SCF device playing an OLP-82 (its meter inside) or a microscope's
    /// main board (a meter plugged in or not).
    /// </summary>
    public class ScfPowerMeterTests
    {
        // The handset's serial number: the unlock and the OPM host both read it as hex after "0x".
        const string Serial = "0x00C0FFEE";

        static ScfHostSession Olp82()
        {
            return new ScfHostSession("OLP-82", HardwareIDs.Orca.Single(), serialNumber: Serial);
        }

        [Fact]
        public void S39_LiveReadingsThroughOPMDeviceHostOnTheHandset()
        {
            using (var session = Olp82())
            {
                session.Device.SetOpmInput(1310, -10.0);
                // The handset is published before its OPM interface.
                var opm = MeterSession.WaitFor(() => ((IDiscovery<IOPMDeviceInterface>)session.Orcas).GetAvailableItems().SingleOrDefault());
                var host = new OPMDeviceHost(opm);
                Assert.Equal(DeviceType.ORCA, host.DeviceType);
                Assert.Equal("OLP-82", host.ModelInfo);
                Assert.Equal(Encoding.UTF8.GetBytes(Serial), host.SerialNumber);

                var readings = new List<IReadingValues>();
                host.ReadingReceived += r => { lock (readings) readings.Add(r); };
                Func<IReadingValues> next = () =>
                {
                    lock (readings) readings.Clear();
                    host.RequestReadingValues();
                    return MeterSession.WaitFor(() => { lock (readings) return readings.FirstOrDefault(); });
                };
                var reading = next();
                Assert.Equal(-10.0, reading.Reading, 3);
                Assert.Equal(1310, reading.Wavelength);
                Assert.False(reading.IsAutoWavelength);

                IList<int> wavelengths;
                Assert.True(host.GetStoredWavelengths(WaitTimeOut.Default, out wavelengths));
                Assert.Equal(new[] { 850, 1300, 1310, 1550 }, wavelengths.OrderBy(w => w));
                host.SetThreshold(-40.0);
                double threshold;
                Assert.True(host.GetThreshold(out threshold));
                Assert.Equal(-40.0, threshold, 3);

                // In reference mode the reading is the loss against the reference the meter took.
                Assert.True(host.SetRefMode(true));
                Assert.True(host.SetReference());
                Assert.Equal(0.0, next().Reading, 3);
                session.Device.SetOpmInput(1310, -13.5);
                reading = next();
                Assert.Equal(-3.5, reading.Reading, 3);
                Assert.Equal(-10.0, reading.AuxInfo.GetDouble("Reference"), 3);
                // The meter takes its reference from light the host has not read yet; the host
                // keeps the reference it stored from its last reading.
                session.Device.SetOpmInput(1310, -20.0);
                Assert.True(host.SetReference());
                reading = next();
                Assert.Equal(-6.5, reading.Reading, 3);
                Assert.Equal(-13.5, reading.AuxInfo.GetDouble("Reference"), 3);

                // Auto-wavelength follows the light.
                host.AutoWavelengthMode = true;
                session.Device.SetOpmInput(1550, -20.0);
                MeterSession.WaitFor(() => next().Wavelength == 1550);
                bool auto;
                Assert.True(host.GetAutoWavelengthMode(out auto));
                Assert.True(auto);
                Assert.Equal(1550, host.Wavelength);

                // Factory calibration through the handset: each step is answered with what the
                // meter kept.
                ResistorCalibrationInfo resistor;
                Assert.True(host.SendCalibrationCommand(3, 1.25, out resistor));
                Assert.Equal(3, resistor.Resistor);
                Assert.Equal(1.25, resistor.Value, 4);
                WavelengthCalibrationInfo wavelength;
                Assert.True(host.SendCalibrationCommand(1550, -10.5, out wavelength));
                Assert.Equal(1550, wavelength.Wavelength);
                Assert.Equal(-10.5, wavelength.Value, 4);
                UpperResistorCalibrationInfo upper;
                Assert.True(host.SendCalibrationCommand(2.5, out upper));
                Assert.True(host.SendCalibrationCommand(3.5, out upper));
                Assert.Equal(1, upper.Index);
                string finished;
                Assert.True(host.CompleteUpperCalibration(out finished));
                Assert.Equal("2", finished);
                Assert.True(host.CompleteWavelengthCalibration(out finished));
                Assert.Equal("1", finished);
            }
        }

        [Fact]
        public void S39_StoredOpmDataTypeAndCalibrationDate()
        {
            using (var session = Olp82())
            {
                var handset = session.Handset;
                session.Device.SetOpmInput(1310, -7.25, 270);
                session.Device.StoreOpmReading();
                var data = handset.LoadOPMData();
                Assert.Equal(2u, data.Version);
                var record = data.Records.Single();
                Assert.Equal(-7.25, record.Reading, 3);
                Assert.Equal(1310, record.Wavelength);
                Assert.Equal(270, record.Frequency);
                Assert.Equal(session.Device.Clock.Date, record.TimeStamp.Date);

                // A blank line, as at the end of a data file, is passed over.
                var blank = new StoredOPMData { Version = 2 };
                blank.ParseRecords(new List<string> { "Date,Time,Power", "" });
                Assert.Equal(3, blank.Fields.Count);

                Assert.True(handset.DeleteOPMData());
                Assert.Empty(handset.LoadOPMData().Records);

                Assert.True(handset.IsOPMConnected);
                Assert.Equal(OPMType.STD, handset.OPMType);
                Assert.True(handset.SetOPMType(OPMType.HIGHPOWER));
                OPMType type;
                Assert.True(handset.GetOPMType(out type));
                Assert.Equal(OPMType.HIGHPOWER, type);
                Assert.Equal(new DateTime(2027, 6, 30), handset.OPMCalExpDate);
            }
        }

        [Fact]
        public void S39_AnOpmNotConnected()
        {
            using (var session = new ScfHostSession("FVAi-2400", HardwareIDs.Sturgeon.Single(), serialNumber: Serial))
            {
                var handset = session.Handset;
                Assert.False(handset.IsOPMConnected);
                Assert.Equal(OPMType.NONE, handset.OPMType);
                Assert.Equal(default(DateTime), handset.OPMCalExpDate);
            }
        }
    }
}
