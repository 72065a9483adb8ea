/*
 * Tests the microscope hosts that a caller builds on interfaces from SCF discovery, against the
 * simulated device. Most tests open a Dolphin session over TCP and drive a DolphinDeviceHost:
 * identity and label reads, raw commands, unlock, feature codes, fiber geometry, LED normalisation
 * and memory peeks. The remaining tests check USB speed negotiation and resets through
 * COMPortStreamDiscovery, heartbeat handling with a merged composite stream, and a caller's own
 * FITDeviceHostBase subclass wired by hand to a message stream. USB sessions clear the
 * process-wide p5kForceFS variable before they start, because an environment value set in one test
 * would still be present in the next.
 */
using System;
using System.Linq;
using System.Threading;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Communication.Discovery;
using EVTARA.FIT.Devices;
using EVTARA.FIT.FiberChek.Microscopes;
using EVTARA.FIT.SmartClassFiber;
using Simulators;
using Xunit;

namespace Tests
{
    /// <summary>
    /// S11, S13, S14, S15, S16, S17, S27, S28, S30, S43: the microscope hosts a caller makes on
    /// the interfaces that SCF discovery publishes, against the simulated SCF device.
    /// </summary>
    public class ScfHostTests
    {
        /// <summary>
        /// The Dolphin hardware ID makes the session use DolphinDevInterfaceDiscovery; Orcas stays
        /// null, so there is no handset, and Host is a DolphinDeviceHost.
        /// </summary>
        static ScfHostSession Dolphin()
        {
            return new ScfHostSession("P5000i", HardwareIDs.Dolphin.Single());
        }

        [Fact]
        public void S13_HostReadsIdentityLabelHardwareAndTimeAndFollowsTheLink()
        {
            using (var session = Dolphin())
            {
                var host = session.Host;
                // The simulator keys are set after the host exists, and the host's reads below
                // still return them.
                session.Device["LABEL"] = "C1507-PR01-0042";
                session.Device["HW_ASM"] = "ASM-0815";
                session.Device["HW_VER"] = "B2";

                Assert.IsType<DolphinDevInterface>(session.Interface);
                Assert.Equal("P5000i", host.Model);
                Assert.Equal("SN00C0FFEE", host.SerialNumber);
                Assert.Equal(new Version(3, 1, 4, 15), host.FirmwareVersion);
                Assert.Equal(SCFDeviceType.Dolphin, host.DeviceType);
                Assert.Equal(DeviceFamily.Dolphin, host.DeviceFamily);
                Assert.Equal(ConnectionType.WifiOrTCP, host.ConnectionType);
                // Label, ManufacturingDate and ProductCode all come from the one LABEL value;
                // ProductCode is its second dash-separated field.
                Assert.Equal("C1507-PR01-0042", host.Label);
                Assert.Equal(new DateTime(2007, 3, 15), host.ManufacturingDate);
                Assert.Equal("PR01", host.ProductCode);
                Assert.Equal("ASM-0815", host.GetHardwareAssembly());
                Assert.Equal("B2", host.GetHardwareVersion());
                int time;
                Assert.True(host.GetDeviceTime(out time));
                Assert.InRange(time, 0, 60);

                // The device leaves: the discovery drops its interface and the host says it is gone.
                Assert.True(host.IsConnected);
                var gone = new ManualResetEvent(false);
                host.Disposed += (s, e) => gone.Set();
                session.Device.DisconnectTcp();
                // Dropping the link raises Disposed on the host within 5000 ms.
                Assert.True(gone.WaitOne(5000));
                Assert.False(host.IsConnected);
            }
        }

        [Fact]
        public void S14_RawCommandsEchoAndMultipartReplies()
        {
            using (var session = Dolphin())
            {
                var host = session.Host;
                // SendCommand does not wait for a reply, so the test waits for the simulator's
                // LAMP value to change.
                host.SendCommand("LAMP 4");
                Assert.Equal("4", MeterSession.WaitFor(() => session.Device["LAMP"]));
                Assert.Equal("5", host.SendAndReceive("GAIN", "5", 2000).Response);
                // The multipart read starts on "GAIN" and gathers replies until "GAIN_DONE"; here
                // it gathers one part.
                var parts = host.SendAndReceiveMultiPart("GAIN", "GAIN", "GAIN_DONE", 2000);
                Assert.Equal(new[] { "5" }, parts.Responses.Select(r => r.Response));
                Assert.True(host.Echo("ping", 2000));

                session.Device.IsResponding = false;
                // With the device silent, Echo returns false and SendAndReceive reports TimedOut
                // instead of throwing.
                Assert.False(host.Echo("ping", 500));
                Assert.True(host.SendAndReceive("GAIN", 500).TimedOut);
            }
        }

        [Fact]
        public void S15_UnlockIsRefusedUntilTheDeviceIsUnlocked()
        {
            using (var session = Dolphin())
            {
                var host = session.Host;
                // TryUnlock is refused while the simulator is locked, and IsUnlocked follows its
                // result.
                Assert.False(host.TryUnlock());
                Assert.False(host.IsUnlocked);

                session.Device.IsUnlocked = true;
                Assert.True(host.TryUnlock());
                Assert.True(host.IsUnlocked);

                // The probe works on the session interface's own message stream instead of opening
                // a link of its own.
                var probe = new SCFGenericDevice2((SCFBinaryMsgStream)((SCFDeviceInterfaceBase)session.Interface).MsgStream);
                Assert.True(probe.Unlock(2000));
                probe.Detach(false);
                probe.Dispose();
            }
        }

        [Fact]
        public void S27_FeatureCodesAreRefusedUntilTheDeviceEnablesTheFeature()
        {
            using (var session = Dolphin())
            {
                var host = session.Host;
                bool enabled;
                // The codes are sent while the features are off; each getter returns true because
                // the read succeeded, but reports the feature as disabled.
                host.EnablePassFail("1234");
                host.EnableFCMobile("0x5678");
                host.EnableUSBVideo("9ABC");
                Assert.True(host.GetPassFailEnabled(out enabled));
                Assert.False(enabled);
                Assert.True(host.GetFCMobileEnabled(out enabled));
                Assert.False(enabled);
                Assert.True(host.GetUSBVideoEnabled(out enabled));
                Assert.False(enabled);
                Assert.False(host.IsPassFailEnabled);

                // Turning the features on in the simulator is what makes the same getters report
                // enabled.
                session.Device.EnableFeature("PASSFAIL");
                session.Device.EnableFeature("FCMOBILE");
                session.Device.EnableFeature("USBVIDEO");
                Assert.True(host.GetPassFailEnabled(out enabled));
                Assert.True(enabled);
                Assert.True(host.GetFCMobileEnabled(out enabled));
                Assert.True(enabled);
                Assert.True(host.IsFCMobileEnabled);
                Assert.True(host.GetUSBVideoEnabled(out enabled));
                Assert.True(enabled);
            }
        }

        [Fact]
        public void S28_FiberGeometryAndNtscValuesAreSetAndReadBack()
        {
            using (var session = Dolphin())
            {
                var host = session.Host;
                // Before any write, UMPerPixel reads double.MinValue.
                Assert.Equal(double.MinValue, host.UMPerPixel);
                host.UMPerPixel = 0.25;
                host.CladdingDiameter = 125.0;
                host.CoreDiameter = 9.5;
                host.FiberKind = "SM";
                host.NTSCMicronsPerPixel = 0.5;
                host.NTSCCladdingDiameter = 250.0;
                host.NTSCFiberKind = "MM";

                // The device keeps the value as the text "0.25".
                Assert.Equal("0.25", session.Device["UMPERPIXEL"]);
                // A second host on the same interface reads every value back from the device,
                // which shows the writes reached it.
                using (var again = new DolphinDeviceHost((SCFDeviceInterfaceBase)session.Interface))
                {
                    Assert.Equal(0.25, again.UMPerPixel);
                    Assert.Equal(125.0, again.CladdingDiameter);
                    Assert.Equal(9.5, again.CoreDiameter);
                    Assert.Equal("SM", again.FiberKind);
                    Assert.Equal(0.5, again.NTSCMicronsPerPixel);
                    Assert.Equal(250.0, again.NTSCCladdingDiameter);
                    Assert.Equal("MM", again.NTSCFiberKind);
                }
            }
        }

        [Fact]
        public void S30_LedNormalisationFitsTheShuttersAndMemoryIsPeeked()
        {
            using (var session = Dolphin())
            {
                var host = session.Host;
                // The byte is poked straight into the simulator's memory, and GetMemory reads it
                // back by address.
                session.Device.Memory[0x1234] = 0xA5;
                byte value;
                Assert.True(host.GetMemory(0x1234, out value));
                Assert.Equal(0xA5, value);

                session.Device.LedBrightness = 0.5;
                LEDNormalizeResult result;
                Assert.True(host.NormalizeLED(out result));
                Assert.True(result.Pass);
                Assert.Equal(24, result.LowShutter);
                Assert.Equal(1024, result.HighShutter);
                Assert.Equal(0.5, result.ColorOffest);
                // The host's shutter properties take the values the normalisation found.
                Assert.Equal(24, host.Exp0Shutter);
                Assert.Equal(1024, host.Exp1000Shutter);

                // Too dim: normalisation fails with the shutter it reached.
                session.Device.LedBrightness = 0.1;
                Assert.True(host.NormalizeLED(out result));
                Assert.False(result.Pass);
                // A failed normalisation still returns true, carries Pass false, and reports the
                // low shutter it reached.
                Assert.Equal(120, result.LowShutter);
            }
        }

        /// <summary>
        /// A caller's own host on the string-command member framework: a lamp with a settable
        /// level, the model read once, an echo and the device's save notices.
        /// </summary>
        class LampHost : FITDeviceHostBase
        {
            FITDeviceProperty<int> _level;
            FITDeviceReadOnlyProperty<string> _model;
            FITDeviceFunction<string, string> _echo;
            FITDeviceEvent<string> _save;

            public LampHost(ISCFBinaryMsgStream stream)
                : base(stream)
            {
                // toInt reports failure when the reply is not an integer, which lets a member tell
                // a bad reply from a good one.
                ConversionFunc<int> toInt = (SCFStringMessage msg, out int value) => int.TryParse(msg.Response, out value);
                // toText takes the reply as it stands and succeeds only when it is non-null.
                ConversionFunc<string> toText = (SCFStringMessage msg, out string value) => (value = msg.Response) != null;
                // The LAMP property parses with toInt, formats with ToString and raises
                // PropertyChanged as "Level" through NotifyPropertyChanged.
                _level = new FITDeviceProperty<int>("LAMP", _stringMsgStream, toInt, v => v.ToString(), "Level", NotifyPropertyChanged);
                // MOD is read-only, so it gets no formatter and no change notice.
                _model = new FITDeviceReadOnlyProperty<string>("MOD", _stringMsgStream, toText, null, null);
                // ECH sends its argument unchanged and converts the reply with toText.
                _echo = new FITDeviceFunction<string, string>("ECH", _stringMsgStream, v => v, toText);
                // SAVE is given no stream, so it only listens for messages the device sends.
                _save = new FITDeviceEvent<string>("SAVE", toText);
                // The handler runs on the receiving thread, so Saves is locked both here and when
                // the test reads it.
                _save.MessageReceived += v => { lock (Saves) Saves.Add(v); };
                // Registration comes last, after every member field has been assigned.
                RegisterAllMembers(typeof(LampHost));
            }

            public readonly System.Collections.Generic.List<string> Saves = new System.Collections.Generic.List<string>();

            public FITDeviceProperty<int> Level { get { return _level; } }
            public FITDeviceReadOnlyProperty<string> Model { get { return _model; } }
            public FITDeviceFunction<string, string> EchoText { get { return _echo; } }
        }

        [Fact]
        public void S43_CallersOwnHostSendsMembersAndMatchesTheirReplies()
        {
            int port = ScfChain.FreePort();
            // The host is built straight on an identified stream, with no interface discovery
            // between them.
            using (var device = new SimulatedScfDevice("FVAi-2400", "SN00C0FFEE", "3.1.4.15", HardwareIDs.Sturgeon.Single()))
            using (var tcp = new TCPDeviceStreamDiscovery(port, "127.0.0.1"))
            {
                var streams = new SCFBinaryMsgStreamDiscovery(tcp);
                device.ConnectTcp(port);
                var host = new LampHost(MeterSession.WaitFor(() => streams.GetAvailableItems().FirstOrDefault()));
                var changed = new System.Collections.Generic.List<string>();
                host.PropertyChanged += (s, e) => { lock (changed) changed.Add(e.PropertyName); };

                int level;
                // Reading the level before anything has been set fails.
                Assert.False(host.Level.GetValue((WaitTimeOut)1000, out level));
                Assert.True(host.Level.SetValue((WaitTimeOut)1000, 7));
                Assert.Equal("7", device["LAMP"]);
                // After a successful set, Value holds the written level without another read.
                Assert.Equal(7, host.Level.Value);
                // The change is told on the receiving thread, after the waiting caller goes on.
                MeterSession.WaitFor(() => { lock (changed) return changed.Count == 1; });
                lock (changed) Assert.Equal(new[] { "Level" }, changed);
                // The model comes from MOD, the simulator's model string.
                Assert.Equal("FVAi-2400", host.Model.Value);
                string echoed;
                Assert.True(host.EchoText.Execute("hello", (WaitTimeOut)1000, out echoed));
                Assert.Equal("hello", echoed);

                // One save sends two SAVE notices, "STARTED" then "0".
                device.Save(100);
                MeterSession.WaitFor(() => { lock (host.Saves) return host.Saves.Count == 2; });
                Assert.Equal(new[] { "STARTED", "0" }, host.Saves);

                device.IsResponding = false;
                // With the device silent, the set times out and returns false.
                Assert.False(host.Level.SetValue((WaitTimeOut)300, 8));
            }
        }

        [Fact]
        public void S16_BusyDeviceIsToleratedAndASilentOneIsLost()
        {
            // merged: true puts SCFCompositeStreamDiscovery on the links, and that layer runs the
            // heartbeat.
            using (var session = new ScfHostSession("FiberChek", HardwareIDs.Tantor.Single(), merged: true))
            {
                // Silent for longer than a heartbeat loss while it saves.
                var host = session.Btm;
                // Save blocks for its duration, so it runs on its own thread while the test
                // watches the busy flags.
                var saving = new Thread(() => session.Device.Save(5000));
                saving.Start();
                MeterSession.WaitFor(() => host.IsDeviceBusy && host.IsSaving);
                saving.Join();
                // Busy clears when the save ends; the link survived the silence and still answers
                // an echo.
                MeterSession.WaitFor(() => !host.IsDeviceBusy);
                Assert.True(host.IsConnected);
                Assert.True(host.Echo("after", 2000));

                // Silent while idle: the first loss drops the device.
                var lost = 0;
                ((SCFDeviceInterfaceBase)session.Interface).LostHeartbeat += (s, e) => Interlocked.Increment(ref lost);
                var gone = new ManualResetEvent(false);
                ((IDiscovery<IMicroscopeDevInterface>)session.Orcas).ItemRemoved += (s, e) => gone.Set();
                session.Device.IsResponding = false;
                Assert.True(gone.WaitOne(15000));
                // The first lost heartbeat on an idle device removes it, so exactly one loss is
                // counted.
                Assert.Equal(1, lost);
            }
        }

        /// <summary>
        /// A Dolphin unit whose firmware knows high speed, plugged in over USB, its connect mode AUTO.
        /// </summary>
        static ScfHostSession DolphinOverUsb(bool unlocked, bool highSpeedFailure = false, string firmwareVersion = "1.6.1128.2147")
        {
            // The variable is cleared so that a value left in the process environment does not
            // carry into this session's speed negotiation.
            Environment.SetEnvironmentVariable("p5kForceFS", null);
            var device = new SimulatedScfDevice("P5000i", "SN00C0FFEE", firmwareVersion, HardwareIDs.Dolphin.Single());
            device.IsUnlocked = unlocked;
            device.HighSpeedFailure = highSpeedFailure;
            return new ScfHostSession(device, overUsb: true);
        }

        [Fact]
        public void S11_DolphinOnUsbIsPublishedAfterItsSpeedIsNegotiated()
        {
            // A unit that unlocks is moved up to high speed and published when it comes back.
            using (var session = DolphinOverUsb(true))
            {
                Assert.IsType<DolphinDevInterface>(session.Interface);
                Assert.Equal("HS", session.Device.UsbSpeed);
                int resets;
                Assert.True(session.Host.GetResetCount(out resets));
                // Moving the unit to high speed took exactly one reset.
                Assert.Equal(1, resets);
            }

            // So is a later firmware whose revision number is lower.
            using (var session = DolphinOverUsb(true, firmwareVersion: "1.6.1200.900"))
                Assert.Equal("HS", session.Device.UsbSpeed);

            // One that stays locked is reset to full speed and published when it comes back.
            using (var session = DolphinOverUsb(false))
            {
                // A locked unit ends at full speed after one reset, and its own speed read agrees.
                Assert.Equal("FS", session.Device.UsbSpeed);
                int resets;
                Assert.True(session.Host.GetResetCount(out resets));
                Assert.Equal(1, resets);
                USBSpeed speed;
                Assert.True(session.Host.GetSpeed(out speed));
                Assert.Equal(USBSpeed.FS, speed);
            }

            // One that recorded a failure to come up at high speed keeps its speed, with no USB reset.
            using (var session = DolphinOverUsb(true, highSpeedFailure: true))
            {
                Assert.Equal("FS", session.Device.UsbSpeed);
                int resets;
                Assert.True(session.Host.GetResetCount(out resets));
                // With a recorded high-speed failure, no reset is done and the reset count stays
                // 0.
                Assert.Equal(0, resets);
            }

            // Disposing the discovery disposes the interface it holds on a TCP link, and empties it.
            using (var session = Dolphin())
            {
                // Dolphins is set only for Dolphin hardware IDs, so it is non-null here.
                session.Dolphins.Dispose();
                Assert.Empty(session.Dolphins.GetAvailableItems());
                // A link that comes after is left alone.
                var linked = new ManualResetEvent(false);
                session.Streams.ItemArrived += (s, e) => linked.Set();
                ScfDiscoveryTests.Connect(session.Device, ((TCPDeviceStreamDiscovery)session.Links).Port);
                Assert.True(linked.WaitOne(10000));
                Assert.Empty(session.Dolphins.GetAvailableItems());
            }

            // The same over the serial ports themselves (the constructor that takes byte streams);
            // a unit that does not answer is reported and not published.
            Environment.SetEnvironmentVariable("p5kForceFS", null);
            using (var ports = new COMPortStreamDiscovery(HardwareIDs.Dolphin))
            using (var device = new SimulatedScfDevice("P5000i", "SN00C0FFEE", "1.6.1128.2147", HardwareIDs.Dolphin.Single()))
            using (var silent = new SimulatedScfDevice("P5000i", "SN00BADBAD", "1.6.1128.2147", HardwareIDs.Dolphin.Single()))
            {
                var unresponsive = 0;
                // The second argument is called for each unit that does not answer; it is counted
                // atomically because it runs off the test thread.
                var dolphins = new DolphinDevInterfaceDiscovery(ports, (s, e) => Interlocked.Increment(ref unresponsive));
                silent.IsResponding = false;
                silent.AttachUsb();
                // The silent unit is attached first and counted before the good unit appears, so
                // the single unit published below is the responsive one.
                MeterSession.WaitFor(() => unresponsive == 1, 30000);
                device.AttachUsb();
                var found = MeterSession.WaitFor(() => dolphins.GetAvailableItems().FirstOrDefault(), 30000);
                using (var host = new DolphinDeviceHost((SCFDeviceInterfaceBase)found))
                    Assert.Equal("SN00C0FFEE", host.SerialNumber);
                Assert.Single(dolphins.GetAvailableItems());
                // This unit is never unlocked, so, like the locked unit above, it ends at full
                // speed.
                Assert.Equal("FS", device.UsbSpeed);
                // This discovery is not in a using block, so it is disposed by hand.
                dolphins.Dispose();
            }
        }

        [Fact]
        public void S17_UsbSpeedModesAndResets()
        {
            using (var session = DolphinOverUsb(true))
            {
                var host = session.Host;
                USBSpeed speed;
                Assert.True(host.GetSpeed(out speed));
                Assert.Equal(USBSpeed.HS, speed);
                Assert.True(host.IsUSBConnectModeSupported);
                Assert.Equal(USBConnectMode.AUTO, host.USBConnectMode);
                // The mode and the force flag are written to the device as "HIGH" and "ON".
                host.SetUSBConnectMode(USBConnectMode.HIGH);
                Assert.Equal("HIGH", session.Device["USBCONNECTMODE"]);
                Assert.False(host.ForceUSBFS);
                host.ForceUSBFS = true;
                Assert.Equal("ON", session.Device["FORCEUSBFS"]);
                bool failed;
                Assert.True(host.GetHighSpeedFailure(out failed));
                Assert.False(failed);

                // A reset restarts the device: its clock starts again.
                int time = 0;
                // The test waits until the device time is at least 1, so the 0 read after Reset
                // shows a restart and not a clock that had only just started.
                MeterSession.WaitFor(() => host.GetDeviceTime(out time) && time >= 1);
                host.Reset();
                Assert.True(host.GetDeviceTime(out time));
                Assert.Equal(0, time);

                // A USB reset to full speed: the link goes and comes back at that speed.
                var removed = new ManualResetEvent(false);
                session.Dolphins.ItemRemoved += (s, e) => removed.Set();
                host.ResetUSB("FS");
                // ResettingUSB is true as soon as ResetUSB returns, before the link drops.
                Assert.True(host.ResettingUSB);
                Assert.True(removed.WaitOne(5000));
                var again = MeterSession.WaitFor(() => session.Dolphins.GetAvailableItems().FirstOrDefault(), 15000);
                // The link that comes back gets a new interface object, and its speed is full
                // speed.
                Assert.NotSame(session.Interface, again);
                Assert.Equal("FS", session.Device.UsbSpeed);
            }
        }
    }
}
