/*
 * Exercises discovery and identification of SCF devices against simulated devices attached over a
 * simulated USB serial port, connected over TCP to a loopback listener, or offered as Wi-Fi access
 * points. Each test builds discoveries first and connects the device afterwards, then polls with
 * MeterSession.WaitFor, because links arrive, are identified and leave on other threads. Some
 * tests wire the discoveries by hand; others use ScfChain, which merges USB and TCP links into one
 * composite per serial number. Helpers here supply a Sturgeon simulator, a connect-and-retry loop,
 * a write-blocking interceptor, an ordered message log and a link without properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Communication.Discovery;
using EVTARA.FIT.Communication.Streams;
using EVTARA.FIT.Devices;
using EVTARA.FIT.SmartClassFiber;
using OSStubs;
using Simulators;
using Xunit;

namespace Tests
{
    /// <summary>
    /// S1, S2, S3, S5, S6, S7, S8, S10, S42: SCF devices found and identified over serial ports and
    /// TCP, against the simulated SCF device.
    /// </summary>
    public class ScfDiscoveryTests
    {
        /// <summary>
        /// The device carries the single hardware ID of the Sturgeon family, so a
        /// COMPortStreamDiscovery made with HardwareIDs.Sturgeon matches its port.
        /// </summary>
        static SimulatedScfDevice Sturgeon(string serialNumber)
        {
            return new SimulatedScfDevice("FVAi-2400", serialNumber, "3.1.4.15", HardwareIDs.Sturgeon.Single());
        }

        /// <summary>
        /// Connects the device to the port once something listens there (a discovery listens
        /// again a while after a connection ends).
        /// </summary>
        internal static void Connect(SimulatedScfDevice device, int port)
        {
            // A SocketException means nothing listens yet, so returning false makes WaitFor try
            // again; any other exception escapes and fails the test.
            MeterSession.WaitFor(() =>
            {
                try
                {
                    device.ConnectTcp(port);
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Lets the application read settings but not write them.
        /// </summary>
        class ReadOnlyInterceptor : SCFBinaryMsgStreamInterceptor
        {
            public ReadOnlyInterceptor(IMessageStream<byte[]> device, IMessageStream<byte[]> application)
                : base(device, application)
            {
            }

            /// <summary>
            /// A message for which this returns false is not relayed to the device. Only payloads
            /// starting with "EXP " (a write such as "EXP 12") are held back; a bare "EXP" read
            /// passes. S10 depends on exactly this split.
            /// </summary>
            protected override bool OnClientToServerMsg(SCFBinaryMessage msg)
            {
                return !Encoding.UTF8.GetString(msg.Payload).StartsWith("EXP ");
            }
        }

        /// <summary>
        /// Messages are logged from the sending thread and the reading thread, so every add here
        /// and every read in the tests locks Lines, and "&gt; " and "&lt; " keep direction visible.
        /// </summary>
        class MessageLog : ISCFMessageLogger
        {
            public readonly List<string> Lines = new List<string>();

            public void LogSentMessage(string cxnString, string renderedMsg, object typeCode, byte[] msgData)
            {
                lock (Lines) Lines.Add("> " + renderedMsg);
            }

            public void LogReceivedMessage(string cxnString, string renderedMsg, byte typeCode, byte[] msgData)
            {
                lock (Lines) Lines.Add("< " + renderedMsg);
            }
        }

        /// <summary>
        /// A link without properties, which a message stream allows.
        /// </summary>
        class BareWire : ScfProtocolTests.Wire, IMessageStream
        {
            /// <summary>
            /// Implemented explicitly, so only the non-generic IMessageStream view reports null
            /// properties; S5 checks that the heartbeat still runs on such a link.
            /// </summary>
            IDictionary<string, object> IMessageStream.Properties
            {
                get { return null; }
            }
        }

        [Fact]
        public void S1_SerialPortOfAPluggedDeviceIsFoundTaggedAndLost()
        {
            using (var ports = new COMPortStreamDiscovery(HardwareIDs.Sturgeon))
            using (var device = Sturgeon("SN-S1"))
            using (var other = new SimulatedScfDevice("P5000i", "SN-P5", "1.0", HardwareIDs.Dolphin.Single()))
            {
                // ItemRemoved is collected so the test can check that the very object that was
                // listed is the one reported gone.
                var removed = new List<COMPortStream>();
                ports.ItemRemoved += (s, e) => removed.Add(e);
                // The Dolphin device is attached first; because the discovery filters on the
                // Sturgeon IDs, Single() below fails if its port were listed too.
                other.AttachUsb();
                device.AttachUsb();

                var port = ports.GetAvailableItems().Single();
                Assert.Equal(device.SerialPortName, port.ConnectionString);
                Assert.Equal(ConnectionType.USB, port.ConnectionType);
                Assert.Equal(HardwareIDs.Sturgeon.Single(), port.Properties["HardwareID"]);
                Assert.Equal(DeviceFamily.Sturgeon, port.Properties["DeviceFamily"]);
                // Nothing is awaited before the next assert, so the port already present must be
                // identified by the time the message-stream discovery lists it.
                var streams = new SCFBinaryMsgStreamDiscovery(ports);
                Assert.Equal("SN-S1", streams.GetAvailableItems().Single().SerialNumber);

                // Detaching must raise ItemRemoved with the same port object, dispose it, and
                // empty the message-stream list as well.
                device.DetachUsb();
                Assert.Same(port, removed.Single());
                Assert.True(port.IsDisposed);
                Assert.Empty(streams.GetAvailableItems());
            }
        }

        [Fact]
        public void S2_DevicesThatConnectInOverTcpArriveAndLeave()
        {
            int port = ScfChain.FreePort();
            using (var device = Sturgeon("SN-S2"))
            {
                using (var tcp = new TCPDeviceStreamDiscovery(port, "127.0.0.1"))
                {
                    // ItemRemoved is subscribed through the IDiscovery<IMessageStream<byte[]>>
                    // interface and signals this event, which the test waits on for up to 5000 ms.
                    var removed = new ManualResetEvent(false);
                    ((IDiscovery<IMessageStream<byte[]>>)tcp).ItemRemoved += (s, e) => removed.Set();
                    device.ConnectTcp(port);
                    var stream = MeterSession.WaitFor(() => tcp.GetAvailableItems().FirstOrDefault());
                    // The connection string is the listening address and port, not the client's
                    // endpoint.
                    Assert.Equal("127.0.0.1:" + port, stream.ConnectionString);
                    Assert.Equal(ConnectionType.WifiOrTCP, stream.ConnectionType);
                    Assert.Equal("SCF", stream.StreamFormat);

                    device.DisconnectTcp();
                    Assert.True(removed.WaitOne(5000));
                    Assert.True(stream.IsDisposed);
                    // The discovery listens again for the next connection.
                    Connect(device, port);
                    // A new connection gives a new stream object rather than reusing the disposed
                    // one.
                    Assert.NotSame(stream, MeterSession.WaitFor(() => tcp.GetAvailableItems().FirstOrDefault()));
                    device.DisconnectTcp();
                }

                // This machine has no Wi-Fi interface, so a discovery that follows the watcher
                // listens nowhere.
                using (var watcher = new WifiIPAddressWatcher())
                using (var tcp = new TCPDeviceStreamDiscovery(port, watcher, DeviceFamily.Tantor, "SCF"))
                {
                    Assert.Null(watcher.IPAddress);
                    Assert.Null(tcp.IPAddress);
                    // With no address to listen on, the connection is refused.
                    Assert.Throws<SocketException>(() => device.ConnectTcp(port));
                }

                // The obsolete twins: the watcher finds no address either; one given by hand is
                // listened on.
                using (var tantor = new TantorTCPStreamDiscovery { Port = port })
                using (var watcher = new TantorIPAddressWatcher(tantor))
                {
                    Assert.Null(tantor.IPAddress);
                    // Setting the address by hand makes the obsolete discovery listen on it.
                    tantor.IPAddress = "127.0.0.1";
                    device.ConnectTcp(port);
                    var stream = MeterSession.WaitFor(() => tantor.GetAvailableItems().FirstOrDefault());
                    Assert.Equal("SCF", stream.Properties["StreamFormat"]);
                    device.DisconnectTcp();
                    // Removal after disconnect is not immediate, so the empty list is polled for.
                    MeterSession.WaitFor(() => !tantor.GetAvailableItems().Any());
                }
            }
        }

        [Fact]
        public void S3_ManagerJoinsTheAccessPointOfADeviceInRange()
        {
            using (var device = new SimulatedScfDevice("FiberChek", "FC-S3", "1.0.1233", HardwareIDs.Tantor.Single()))
            {
                // HomeNetwork stays in range throughout, yet GetAvailableSSIDs below lists only
                // the device's access point.
                WlanService.AddAccessPoint("HomeNetwork");
                var manager = new SCFWAPManager(new[] { "FiberChek-S3" });
                device.AttachWifi("FiberChek-S3");

                // WaitFor returns the first non-null value, here the SSID the manager joined from
                // its auto-connect list.
                Assert.Equal("FiberChek-S3", MeterSession.WaitFor(() => manager.CurrentConnection));
                Assert.Equal(new[] { "FiberChek-S3" }, manager.GetAvailableSSIDs());
                // The manager stops scanning just after it says it is connected; the access point
                // leaves once it has.
                Thread.Sleep(500);

                device.DetachWifi();
                // CurrentConnection is cleared at once on detach, while the SSID list is only
                // polled until empty.
                Assert.Null(manager.CurrentConnection);
                MeterSession.WaitFor(() => !manager.GetAvailableSSIDs().Any());
                manager.ForceStop();

                // Every instrument in range when a manager is made is listed.
                WlanService.AddAccessPoint("FiberChek-S3a");
                WlanService.AddAccessPoint("FiberChek-S3b");
                // Both FiberChek access points count and HomeNetwork does not, giving 2.
                Assert.Equal(2, new SCFWAPManager().GetAvailableSSIDs().Count());
                // One of them on the auto-connect list is joined at once, and is no longer listed
                // once it leaves.
                var joining = new SCFWAPManager(new[] { "FiberChek-S3a" });
                // Not polled: the join must already have happened when the constructor returns.
                Assert.Equal("FiberChek-S3a", joining.CurrentConnection);
                WlanService.RemoveAccessPoint("FiberChek-S3a");
                Assert.Null(joining.CurrentConnection);
                MeterSession.WaitFor(() => joining.GetAvailableSSIDs().SequenceEqual(new[] { "FiberChek-S3b" }));
                joining.ForceStop();
                manager.ForceStop();
                // WlanService is static, so every access point added here is removed to keep later
                // tests from seeing it.
                WlanService.RemoveAccessPoint("FiberChek-S3b");
                WlanService.RemoveAccessPoint("HomeNetwork");
            }
        }

        [Fact]
        public void S5_OneMessageStreamPerConnectionKeptAliveByTheHeartbeat()
        {
            int port = ScfChain.FreePort();
            using (var device = Sturgeon("SN-S5"))
            using (var tcp = new TCPDeviceStreamDiscovery(port, "127.0.0.1"))
            {
                device.ConnectTcp(port);
                var byteStream = MeterSession.WaitFor(() => tcp.GetAvailableItems().FirstOrDefault());
                // Get returns the same message stream for the same byte stream, which is what
                // keeps one message stream per connection.
                var stream = SCFBinaryMsgStream.Get(byteStream);
                Assert.Same(stream, SCFBinaryMsgStream.Get(byteStream));
                var log = new MessageLog();
                stream.MessageLogger = log;
                var lost = false;
                stream.LostHeartbeat += (s, e) => lost = true;
                var received = new List<string>();
                // Each entry is the header byte as a character followed by the payload text, so a
                // header 'T' with reply "SNO = SN-S5" is stored as "TSNO = SN-S5".
                stream.MessageReceived += (s, m) => { lock (received) received.Add((char)(byte)m.Header + Encoding.UTF8.GetString(m.Payload)); };

                Assert.True(stream.Open());
                // A 500 ms interval means the 2000 ms sleep below spans about four heartbeat
                // periods, enough for a lost heartbeat to show.
                stream.HeartbeatIntervalMS = 500;
                stream.IsHeartbeatEnabled = true;
                // The payload is framed by carriage returns with no header; the log shows the
                // rendered "SNO", not the raw bytes.
                stream.Send(new SCFBinaryMessage(null, Encoding.UTF8.GetBytes("\rSNO\r")));
                MeterSession.WaitFor(() => { lock (received) return received.Contains("TSNO = SN-S5"); });
                Thread.Sleep(2000);

                Assert.False(lost);
                Assert.False(stream.IsDisposed);
                lock (received) Assert.Contains("TECH = HB", received);
                // Only the first two lines are checked, because heartbeat traffic follows them in
                // the log.
                lock (log.Lines) Assert.Equal(new[] { "> SNO", "< SNO = SN-S5" }, log.Lines.Take(2));
                // Disposing the message stream must also dispose the byte stream beneath it.
                stream.Dispose();
                Assert.True(byteStream.IsDisposed);

                // A link without properties: no pulse while paused, even at a shorter interval; a
                // silent one is closed once resumed; disabling the heartbeat then does nothing.
                var wire = new BareWire();
                var bare = SCFBinaryMsgStream.Get(wire);
                bare.IsHeartbeatEnabled = true;
                bare.IsHeartbeatPaused = true;
                bare.HeartbeatIntervalMS = 200;
                // Exactly one message has gone out since enabling; while paused, even the shorter
                // 200 ms interval sends no more.
                Assert.Single(wire.Sent);
                bare.IsHeartbeatPaused = false;
                // The wire never answers, so after resuming the heartbeat closes it; the test
                // waits for that disposal.
                MeterSession.WaitFor(() => wire.IsDisposed);
                // Disabling after the link is closed must not throw.
                bare.IsHeartbeatEnabled = false;
            }
        }

        [Fact]
        public void S6_EachNewLinkIsIdentifiedOrReportedUnresponsive()
        {
            int port = ScfChain.FreePort();
            using (var device = new SimulatedScfDevice("FiberChek", "FC-S6", "!1.0.1233", HardwareIDs.Tantor.Single()))
            using (var tcp = new TCPDeviceStreamDiscovery(port, "127.0.0.1"))
            {
                var unresponsive = new List<SCFBinaryMsgStream>();
                // The second argument is called with each link that fails identification; such
                // links never appear in GetAvailableItems.
                var streams = new SCFBinaryMsgStreamDiscovery(tcp, (s, e) => unresponsive.Add(e));
                device.ConnectTcp(port);

                var stream = MeterSession.WaitFor(() => streams.GetAvailableItems().FirstOrDefault());
                Assert.Equal("FiberChek", stream.Model);
                Assert.Equal(SCFDeviceType.FiberChek, stream.DeviceType);
                Assert.Equal(DeviceFamily.Tantor, stream.DeviceFamily);
                Assert.Equal("FC-S6", stream.SerialNumber);
                Assert.Equal(new Version(1, 0, 1233), stream.FirmwareVersion);
                Assert.False(stream.IsNotResponding);

                // A device that does not answer is reported and not listed.
                device.DisconnectTcp();
                // The first link must be gone before the silent one connects, so the two
                // identifications do not overlap.
                MeterSession.WaitFor(() => !streams.GetAvailableItems().Any());
                device.IsResponding = false;
                Connect(device, port);
                // Up to 10000 ms is allowed, since the report only comes after identification
                // gives up.
                var silent = MeterSession.WaitFor(() => unresponsive.FirstOrDefault(), 10000);
                Assert.True(silent.IsNotResponding);
                // Model stays null because no identity reply ever arrived.
                Assert.Null(silent.Model);
                Assert.Empty(streams.GetAvailableItems());

                // A silent SmartClass on USB is reported, not listed, and left open for the handler.
                device.AttachUsb();
                using (var ports = new COMPortStreamDiscovery(HardwareIDs.Tantor))
                {
                    var usb = ports.GetAvailableItems().Single();
                    // Marking the port SmartClass before the message-stream discovery is built
                    // changes how its silent link is handled: reported, but not disposed.
                    usb.Properties["DeviceFamily"] = DeviceFamily.SmartClass;
                    var smartClass = new SCFBinaryMsgStreamDiscovery(ports, (s, e) => unresponsive.Add(e));
                    // Last() because the silent TCP link is already in the list; the USB report
                    // arrives during construction, with no wait.
                    Assert.Equal(usb.ConnectionString, unresponsive.Last().ConnectionString);
                    Assert.Empty(smartClass.GetAvailableItems());
                    Assert.False(usb.IsDisposed);
                    device.DetachUsb();
                }
            }
        }

        [Fact]
        public void S6_LinkThatLeavesWhileBeingIdentifiedIsDroppedAndTheNextIsIdentified()
        {
            int port = ScfChain.FreePort();
            using (var device = Sturgeon("SN-S6"))
            using (var tcp = new TCPDeviceStreamDiscovery(port, "127.0.0.1"))
            {
                var streams = new SCFBinaryMsgStreamDiscovery(tcp);
                // Connects, does not answer, and leaves while it is being identified: once as the
                // first command reaches it, once 300 ms after it connected.
                foreach (var readFirst in new[] { true, false })
                    using (var silent = MeterSession.WaitFor(() => { try { return new TcpClient("127.0.0.1", port); } catch (SocketException) { return null; } }))
                    {
                        // With readFirst, the client blocks until the first identification command
                        // arrives and only then starts its 300 ms wait, so it leaves in the middle
                        // of identification.
                        if (readFirst) silent.GetStream().Read(new byte[64], 0, 64);
                        // Without readFirst, the link closes 300 ms after connecting, whatever the
                        // discovery has sent.
                        Thread.Sleep(300);
                    }

                // The discovery listens again only a while after a connection ends, hence the
                // retrying Connect.
                Connect(device, port);
                Assert.Equal("SN-S6", MeterSession.WaitFor(() => streams.GetAvailableItems().SingleOrDefault()).SerialNumber);
                // The pause lets any timeouts left from the dropped links run out; the device must
                // still be the one listed afterwards.
                Thread.Sleep(2500);
                Assert.Equal("SN-S6", streams.GetAvailableItems().Single().SerialNumber);
            }
        }

        [Fact]
        public void S7_LinksOfOneDeviceFormOneCompositeThatFollowsTheLinksLeft()
        {
            using (var chain = new ScfChain())
            using (var device = Sturgeon("SN-S7"))
            {
                device.ConnectTcp(chain.Port);
                // TCP connects first, so the composite exists before USB joins; the cast exposes
                // its per-link streams.
                var composite = (SCFCompositeStream)MeterSession.WaitFor(() => chain.Devices.GetAvailableItems().FirstOrDefault());
                device.AttachUsb();
                // The test waits until the USB link has joined the same composite rather than
                // forming a second one.
                MeterSession.WaitFor(() => composite.USBStream);
                Assert.Same(composite, chain.Devices.GetAvailableItems().Single());
                // A composite is named by the device's serial number, not by any link address.
                Assert.Equal("SN-S7", composite.ConnectionString);
                Assert.Equal(ConnectionType.USB | ConnectionType.WifiOrTCP | ConnectionType.TransportServices, composite.ConnectionType);

                // USB is preferred: the command goes out, and the reply comes back, over USB.
                var overUsb = 0;
                // Counts EXP replies that arrive on the USB link, to show which link carried the
                // exchange.
                composite.USBStream.MessageReceived += (s, m) =>
                {
                    if (Encoding.UTF8.GetString(m.Payload).StartsWith("EXP")) Interlocked.Increment(ref overUsb);
                };
                var sync = new SCFStringMsgSynchronizer(new SCFStringMsgStream(composite));
                // With two arguments the command sets EXP to 12 and the reply echoes the value.
                Assert.Equal("12", sync.SendAndReceive("EXP", "12", 2000).Response);
                MeterSession.WaitFor(() => overUsb == 1);

                // USB leaves: the composite goes on over TCP.
                device.DetachUsb();
                Assert.Null(composite.USBStream);
                // Reading EXP returns the value set earlier, now carried over TCP because the USB
                // link is gone.
                Assert.Equal("12", sync.SendAndReceive("EXP", 2000).Response);

                // TCP leaves too: the device is gone.
                var removed = new ManualResetEvent(false);
                chain.Devices.ItemRemoved += (s, e) => removed.Set();
                device.DisconnectTcp();
                Assert.True(removed.WaitOne(5000));
                Assert.Empty(chain.Devices.GetAvailableItems());
            }
        }

        /// <summary>
        /// The heartbeat runs on TCP links, and on USB links of FiberChek firmware of build 1233
        /// and later.
        /// </summary>
        [Fact]
        public void LostHeartbeatRemovesTheDevice()
        {
            using (var chain = new ScfChain())
            using (var device = new SimulatedScfDevice("FiberChek", "FC-HB", "1.0.1233", HardwareIDs.Tantor.Single()))
            {
                device.AttachUsb();
                device.ConnectTcp(chain.Port);
                var composite = (SCFCompositeStream)MeterSession.WaitFor(() => chain.Devices.GetAvailableItems().FirstOrDefault());
                MeterSession.WaitFor(() => composite.TCPStream);
                var port = chain.Usb.GetAvailableItems().Single();
                var lost = 0;
                // LostHeartbeat is expected twice, once for each link, since this firmware build
                // runs the heartbeat over USB as well as TCP.
                composite.LostHeartbeat += (s, e) => Interlocked.Increment(ref lost);
                var removed = new ManualResetEvent(false);
                chain.Devices.ItemRemoved += (s, e) => removed.Set();
                COMPortStream removedPort = null;
                chain.Usb.ItemRemoved += (s, e) => removedPort = e;
                // A discovery of the same port, disposed before, reports nothing.
                var gone = new COMPortStreamDiscovery(HardwareIDs.Tantor);
                var removedByGone = 0;
                gone.ItemRemoved += (s, e) => removedByGone++;
                // Disposed before the device goes silent; removedByGone must stay 0, proving a
                // disposed discovery raises nothing.
                gone.Dispose();
                var portClosed = new ManualResetEvent(false);
                port.Disposed += (s, e) => portClosed.Set();

                // Once the device stops answering, both heartbeats fail, the composite is removed
                // within 10 s, and the USB port is reported removed and then closed.
                device.IsResponding = false;
                Assert.True(removed.WaitOne(10000));
                Assert.Equal(2, lost);
                Assert.Same(port, removedPort);
                Assert.True(portClosed.WaitOne(5000));
                Assert.Equal(0, removedByGone);
            }
        }

        [Fact]
        public void S8_SettingsAreSetReadBackRefusedAndGatheredUpToTheFence()
        {
            using (var chain = new ScfChain())
            using (var device = Sturgeon("SN-S8"))
            {
                device.AttachUsb();
                var composite = MeterSession.WaitFor(() => chain.Devices.GetAvailableItems().FirstOrDefault());
                var sync = new SCFStringMsgSynchronizer(new SCFStringMsgStream(composite));

                // Before any set, GAIN is unknown to the device: CmdError is true and Response is
                // null.
                var unknown = sync.SendAndReceive("GAIN", 2000);
                Assert.True(unknown.CmdError);
                Assert.Null(unknown.Response);
                // The lower-case command still sets the value, and the reply echoes "4 x".
                Assert.Equal("4 x", sync.SendAndReceive("gain", "4 x", 2000).Response);
                var gain = sync.SendAndReceive("GAIN", 2000);
                Assert.False(gain.CmdError);
                Assert.Equal("4 x", gain.Response);

                // Gathers GAIN replies up to the GAIN_DONE fence; one reply arrives before it, so
                // TimedOut stays false.
                var parts = sync.SendAndReceiveMultiPart("GAIN", "GAIN", "GAIN_DONE", 2000);
                Assert.False(parts.TimedOut);
                Assert.Equal(new[] { "4 x" }, parts.Responses.Select(r => r.Response));
            }
        }

        [Fact]
        public void S10_InterceptorRelaysBetweenDeviceAndApplicationThroughItsFilters()
        {
            int port = ScfChain.FreePort();
            using (var device = Sturgeon("SN-S10"))
            using (var tcp = new TCPDeviceStreamDiscovery(port, "127.0.0.1"))
            {
                device.ConnectTcp(port);
                var deviceStream = MeterSession.WaitFor(() => tcp.GetAvailableItems().FirstOrDefault());
                var application = new ScfProtocolTests.Wire();
                // The two wires are joined through Other; the interceptor takes one as its
                // application side and the session runs on the other.
                application.Other = new ScfProtocolTests.Wire { Other = application };
                // The interceptor is not stored; it does its work through the two streams handed
                // to it.
                new ReadOnlyInterceptor(deviceStream, application.Other);

                var session = new SCFGenericDevice2(SCFBinaryMsgStream.Get(application));
                Assert.Equal("FVAi-2400", session.SendAndReceive("MOD", 2000).Response);
                // The filtered write never reaches the device, so only the short 500 ms timeout
                // ends the wait.
                Assert.True(session.SendAndReceive("EXP", "12", 500).TimedOut);
                // The read passes the filter and returns a command error, since the value was
                // never set.
                Assert.True(session.SendAndReceive("EXP", 2000).CmdError);
                session.Dispose();
            }
        }

        [Fact]
        public void S42_ProbeSessionOnARawSerialStreamReadsTheIdentity()
        {
            using (var device = Sturgeon("SN-S42"))
            {
                device.AttachUsb();
                // The port is opened by name, with no discovery involved, and wrapped as a message
                // stream.
                var stream = SCFBinaryMsgStream.Get(COMPortStreamDiscovery.GetStream(device.SerialPortName));
                Assert.True(stream.Open());
                var probe = new SCFGenericDevice2(stream);

                // SNO and VER go out without waiting; their replies fill SerialNumber and
                // FirmwareVersion by the time MOD's reply returns.
                probe.Send("SNO");
                probe.Send("VER");
                Assert.Equal("FVAi-2400", probe.SendAndReceive("MOD", 2000).Response);
                Assert.Equal("FVAi-2400", probe.Model);
                Assert.Equal("SN-S42", probe.SerialNumber);
                Assert.Equal("3.1.4.15", probe.FirmwareVersion);
                Assert.False(probe.Unlock(2000));
                // Upload returns 3 for the three bytes given.
                Assert.Equal(3, probe.Upload(new byte[] { 1, 2, 3 }));
                probe.Dispose();
            }
        }
    }
}
