/*
 * Exercises PowerChek meters reached over USB HID, Bluetooth or both.
 * PowerChekCompositeStreamDiscovery pairs the links of one meter into one composite stream.
 * PCKDeviceInterfaceDiscovery turns composites into device interfaces. PowerChekDeviceHost then
 * talks over whichever link is present. Each test builds this chain by hand over its own
 * SimulatedPowerChek and checks both what reaches the meter and what the host reads back. The
 * Bluetooth test drives PowerChekBTStream2 on its own, up to the loss of its heartbeat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Communication.Discovery;
using EVTARA.FIT.Devices;
using EVTARA.FIT.USBPowerMeter;
using InTheHand.Net.Sockets;
using Simulators;
using Xunit;

namespace Tests
{
    /// <summary>
    /// U3, U4 and the PowerChek message paths of U5 to U16, against the simulated PowerChek.
    /// </summary>
    public class PowerChekTests
    {
        /// <summary>
        /// The composite's connection string and the interface's serial number show this value as
        /// upper-case hex, "1A2B3C4D". The host's serial bytes hold it least significant byte
        /// first, after a leading 0.
        /// </summary>
        const uint Serial = 0x1A2B3C4D;

        [Fact]
        public void U3_UsbAndBluetoothLinksOfOneMeterFormOneDevice()
        {
            using (var meter = new SimulatedPowerChek(Serial, new Version(2, 1, 0), 0x0010600A1B2C))
            using (var usb = new HIDByteStreamDiscovery(OPMHardwareIDs.PowerChek))
            {
                meter.Attach();
                meter.AttachBluetooth();
                // Waits for the USB stream before any discovery that pairs it is built.
                MeterSession.WaitFor(() => usb.GetAvailableItems().FirstOrDefault());
                // The caller's list of Bluetooth streams.
                var bt = new DiscoveryHelper<IMessageStream<byte[]>, string>(s => s.ConnectionString);
                var btStream = new PowerChekBTStream2(new BluetoothDeviceInfo(meter.BluetoothAddress));
                bt.AddItem(btStream);
                // Takes the caller's Bluetooth list and the USB discovery. Both links belong to
                // one meter, so the Single() below shows they were joined into one composite.
                var composites = new PowerChekCompositeStreamDiscovery(bt, usb);
                var interfaces = new PCKDeviceInterfaceDiscovery(composites);

                var composite = composites.GetAvailableItems().Single();
                Assert.Equal("1A2B3C4D", composite.ConnectionString);
                Assert.NotNull(composite.USBStream);
                Assert.Same(btStream, composite.BTStream);
                // The cast gives access to SerialNumber and Mode, which the test reads.
                var devInterface = (PowerChekDeviceInterface)interfaces.GetAvailableItems().Single();
                Assert.Equal("1A2B3C4D", devInterface.SerialNumber);
                var host = new PowerChekDeviceHost(devInterface);
                Version fw;
                Assert.True(host.GetFirmwareVersion(WaitTimeOut.Default, out fw));
                Assert.Equal(new Version(2, 1, 0), fw);

                // The USB link leaves: the meter is reached over Bluetooth.
                meter.Detach();
                MeterSession.WaitFor(() => composite.USBStream == null);
                Assert.Equal(ConnectionType.Bluetooth, devInterface.Mode);
                host.Wavelength = 1550;
                // With only Bluetooth left, the wavelength set through the host still reaches the
                // meter.
                MeterSession.WaitFor(() => meter.Wavelength == 1550);

                // It comes back: USB takes over again.
                meter.Attach();
                MeterSession.WaitFor(() => composite.USBStream != null);
                int wl;
                // Read after USB returns, so the value set over Bluetooth is still 1550.
                Assert.True(host.GetWavelength(out wl));
                Assert.Equal(1550, wl);
                // HasFlag accepts a mode that names Bluetooth as well as USB.
                Assert.True(devInterface.Mode.HasFlag(ConnectionType.USB));

                var removed = new ManualResetEvent(false);
                // The handler is attached before either link leaves, so the removal is caught
                // whichever removal completes it.
                interfaces.ItemRemoved += (s, e) => removed.Set();
                meter.Detach();
                // USB goes by detach, and Bluetooth by taking it off the caller's list.
                bt.RemoveItem(btStream);
                Assert.True(removed.WaitOne(5000));
                Assert.Empty(composites.GetAvailableItems());
                // The test built the Bluetooth stream and put it on its own list, so it disposes
                // it too.
                btStream.Dispose();

                // A caller's link that is USB HID alone counts as the USB link.
                meter.Attach();
                // A HID stream from the USB discovery, wrapped so that its ConnectionType reads
                // USBHid.
                var link = new HidLink(MeterSession.WaitFor(() => usb.GetAvailableItems().FirstOrDefault()));
                var links = new DiscoveryHelper<IMessageStream<byte[]>, string>(s => s.ConnectionString);
                links.AddItem(link);
                // Built over the caller's list alone, with no USB discovery; the wrapped link
                // still lands in USBStream.
                var single = new PowerChekCompositeStreamDiscovery(links);
                Assert.Same(link, single.GetAvailableItems().Single().USBStream);
                links.RemoveItem(link);
                Assert.Empty(single.GetAvailableItems());
            }
        }

        /// <summary>
        /// Adapts any message stream and reports it as USB HID, so
        /// PowerChekCompositeStreamDiscovery files it as the USB link.
        /// </summary>
        class HidLink : EVTARA.FIT.Communication.Adapters.MessageStreamAdapter
        {
            public HidLink(IMessageStream<byte[]> stream)
            {
                Adapt(stream);
            }

            public override ConnectionType ConnectionType
            {
                get { return ConnectionType.USBHid; }
            }
        }

        /// <summary>
        /// Any message counts as a heartbeat reply, so this meter sends no readings unasked.
        /// </summary>
        [Fact]
        public void U4_BluetoothLinkFramesMessagesAndLosesTheHeartbeat()
        {
            // The long reading interval keeps readings from arriving unasked while the test runs.
            using (var meter = new SimulatedPowerChek(Serial, new Version(2, 1, 0), 0x0010600A1B2D) { ReadingIntervalMs = 60000 })
            {
                meter.AttachBluetooth();
                var stream = new PowerChekBTStream2(new BluetoothDeviceInfo(meter.BluetoothAddress));
                var received = new List<byte[]>();
                stream.MessageReceived += (s, m) => { lock (received) received.Add(m); };
                var lost = new ManualResetEvent(false);
                stream.LostHeartbeat += (s, e) => lost.Set();
                // Open must succeed before anything is sent.
                Assert.True(stream.Open());
                Assert.Equal(ConnectionType.Bluetooth, stream.ConnectionType);

                // A one-byte message, 0x78; the reply found below starts with the same byte.
                stream.Send(new byte[] { 0x78 });
                var reply = MeterSession.WaitFor(() => { lock (received) return received.FirstOrDefault(m => m[0] == 0x78); });
                Assert.Equal(16, reply.Length);
                // The reply is 16 bytes long and carries the serial as a 32-bit value, read by
                // BitConverter at offset 2.
                Assert.Equal(Serial, BitConverter.ToUInt32(reply, 2));

                // Waits for a message starting with 0xB3 before checking that no heartbeat loss
                // has been raised yet.
                MeterSession.WaitFor(() => { lock (received) return received.FirstOrDefault(m => m[0] == 0xB3); });
                Assert.False(lost.WaitOne(0));
                meter.AnswersHeartbeat = false;
                // Once the meter stops answering, LostHeartbeat is raised within ten seconds and
                // the stream then disposes itself.
                Assert.True(lost.WaitOne(10000));
                MeterSession.WaitFor(() => stream.IsDisposed);
            }
        }

        [Fact]
        public void PowerChekMessagesDifferFromMinnowWhereTheirIDsDo()
        {
            using (var meter = new SimulatedPowerChek(Serial, new Version(2, 1, 0), 0x0010600A1B2E) { ReadingIntervalMs = 60000 })
            using (var usb = new HIDByteStreamDiscovery(OPMHardwareIDs.PowerChek))
            {
                // The input is set before Attach, so the requested reading shows -4.0.
                meter.SetInputPower(1310, -4.0);
                meter.Attach();
                MeterSession.WaitFor(() => usb.GetAvailableItems().FirstOrDefault());
                var interfaces = new PCKDeviceInterfaceDiscovery(new PowerChekCompositeStreamDiscovery(usb));
                var host = new PowerChekDeviceHost(interfaces.GetAvailableItems().Single());

                // 0x1A2B3C4D is stored least significant byte first, between a leading zero and
                // two trailing zeros.
                Assert.Equal(new byte[] { 0, 0x4D, 0x3C, 0x2B, 0x1A, 0, 0 }, host.SerialNumber);
                DeviceType type;
                Assert.True(host.GetDeviceType(WaitTimeOut.Default, out type));
                Assert.Equal(DeviceType.PowerChek, type);
                // TryUnlock returns false on this meter.
                Assert.False(host.TryUnlock());

                var reading = new ManualResetEvent(false);
                host.ReadingReceived += r => reading.Set();
                host.RequestReadingValues();
                Assert.True(reading.WaitOne(2000));
                Assert.Equal(-4.0, host.ReadingValues.Reading, 3);

                // The tip index set through the host reaches the meter and reads back unchanged.
                host.SelectedTipIndex = 2;
                Assert.Equal(2, meter.SelectedTip);
                Assert.Equal(2, host.SelectedTipIndex);

                // Threshold and power mode IDs mean other things on a PowerChek.
                double threshold;
                Assert.False(host.GetThreshold(out threshold));

                host.BootDevice();
                // The boot request reaches the meter exactly once.
                MeterSession.WaitFor(() => meter.BootCount == 1);
            }
        }
    }
}
