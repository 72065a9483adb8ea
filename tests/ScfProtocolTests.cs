using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Communication.Streams;
using EVTARA.FIT.Devices;
using EVTARA.FIT.SmartClassFiber;
using EVTARA.FIT.USBPowerMeter;
using Xunit;
using InterfaceMessage = EVTARA.FIT.Communication.ObjectProxies.InterfaceMessage;

namespace Tests
{
    /// <summary>
    /// S4, S8, S9, S50: the SCF framing, the string command layer, the scripted stream and the
    /// model/family mappings.
    /// </summary>
    public class ScfProtocolTests
    {
        /// <summary>
        /// A byte link: what is sent is kept (and fed to the other end, if any), what is fed comes in.
        /// </summary>
        internal class Wire : StreamController<byte[]>
        {
            /// <summary>
            /// Holds every outgoing message, one entry per Send call, so a test can count the
            /// framed bytes or replay them later.
            /// </summary>
            public readonly List<byte[]> Sent = new List<byte[]>();
            /// <summary>
            /// When set, whatever is sent is also handed to this wire, joining two wires into a
            /// loopback.
            /// </summary>
            public Wire Other;

            protected override void HandleSentMessage(byte[] msg)
            {
                Sent.Add(msg);
                if (Other != null)
                    Other.Feed(msg);
            }

            /// <summary>
            /// Each chunk is raised as its own received message, so the test decides exactly where
            /// one read ends and the next starts.
            /// </summary>
            public void Feed(params byte[][] chunks)
            {
                foreach (var chunk in chunks)
                    RaiseMessageReceived(chunk);
            }
        }

        /// <summary>
        /// A scripted device: each command's words are looked up in the script, and the reply
        /// lines sent back in order.
        /// </summary>
        class ScriptedDevice : SCFBinaryMsgStreamController
        {
            /// <summary>
            /// Keys must be upper case, because the command is upper-cased before the lookup. A
            /// command with no entry gets no reply at all, which is how the timeout test gets its
            /// silent command.
            /// </summary>
            public readonly Dictionary<string, string[]> Script = new Dictionary<string, string[]>();
            public readonly List<string> Received = new List<string>();

            protected override void HandleSentStringMsg(string[] words)
            {
                // The words are joined back with single spaces, so "FR PROGRESS" plus "1" is
                // recorded as "FR PROGRESS 1".
                string command = string.Join(" ", words);
                lock (Received) Received.Add(command);
                string[] replies;
                if (Script.TryGetValue(command.ToUpperInvariant(), out replies))
                    foreach (var reply in replies)
                        SimulateStringMsgReceived(reply);
            }

            /// <summary>
            /// Injects a binary frame straight into the receive path, skipping any byte parsing.
            /// </summary>
            public void Push(SCFBinaryMessage msg)
            {
                RaiseMessageReceived(msg);
            }
        }

        /// <summary>
        /// UTF-8 encoding. For the ASCII text used here that is one byte per character, so "MOD =
        /// FVAi-2400" is 15 bytes.
        /// </summary>
        static byte[] Bytes(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }

        [Fact]
        public void S4_ServedFrameIsParsedBackAcrossSplitReads()
        {
            var deviceSide = new Wire();
            var server = new SCFByteStreamServer(deviceSide);
            server.Send(new SCFBinaryMessage((byte)'T', Bytes("MOD = FVAi-2400")));
            server.Send(new SCFBinaryMessage((byte)'V', new byte[0]));
            var frames = deviceSide.Sent.SelectMany(f => f).ToArray();
            // The 'T' frame with its 15-byte payload and the empty 'V' frame together take 55
            // bytes. That means each frame adds 20 bytes of framing around its payload.
            Assert.Equal(20 + 15 + 20, frames.Length);

            var hostSide = new Wire();
            var parser = new SCFByteStreamParser(hostSide);
            var received = new List<SCFBinaryMessage>();
            parser.MessageReceived += (s, m) => received.Add(new SCFBinaryMessage(m.Header, m.Payload.ToArray()));
            // Noise before the frame, then the frames cut at odd places (inside the start
            // marker, the length and the payload).
            var stream = Bytes("\\\\x").Concat(frames).ToArray();
            // The three noise bytes plus the first frame byte make the first 4-byte chunk. The
            // later cuts at 13 and 20 fall inside the first frame, and the parser has to carry
            // partial data between reads.
            hostSide.Feed(stream.Take(4).ToArray(), stream.Skip(4).Take(9).ToArray(),
                stream.Skip(13).Take(7).ToArray(), stream.Skip(20).ToArray());

            Assert.Equal(2, received.Count);
            Assert.Equal((byte)'T', received[0].Header);
            Assert.Equal("MOD = FVAi-2400", Encoding.UTF8.GetString(received[0].Payload));
            Assert.Equal((byte)'V', received[1].Header);
            Assert.Empty(received[1].Payload);

            // Host to device: commands go out raw, and the server cuts them into lines.
            var lines = new List<string>();
            // A line arriving with any header other than 'T' would get a "?" prefix, so the
            // expected list also proves the server tags each line with 'T'.
            server.MessageReceived += (s, m) => lines.Add(((byte)m.Header == (byte)'T' ? "" : "?") + Encoding.UTF8.GetString(m.Payload));
            // The command goes out with no header. The empty line between the two carriage returns
            // must not produce a message, since only two lines are expected.
            parser.Send(new SCFBinaryMessage(null, Bytes("\rMOD\r\rSNO\r")));
            // The single raw send is cut after 6 bytes, so "SNO" starts in the second chunk.
            deviceSide.Feed(hostSide.Sent.Single().Take(6).ToArray(), hostSide.Sent.Single().Skip(6).ToArray());
            Assert.Equal(new[] { "MOD", "SNO" }, lines);
        }

        [Fact]
        public void S4_FrameWithWrongTrailerIsDroppedAndTheNextOneRead()
        {
            var deviceSide = new Wire();
            var server = new SCFByteStreamServer(deviceSide);
            server.Send(new SCFBinaryMessage((byte)'N', Bytes("A")));
            server.Send(new SCFBinaryMessage((byte)'N', Bytes("B")));
            var bad = deviceSide.Sent[0].ToArray();
            // Changing only the last byte of the first frame is enough to make the parser reject
            // it.
            bad[bad.Length - 1] = (byte)'T';

            var hostSide = new Wire();
            var parser = new SCFByteStreamParser(hostSide);
            var received = new List<string>();
            parser.MessageReceived += (s, m) => received.Add(Encoding.UTF8.GetString(m.Payload));
            // Both frames come in one chunk, so the parser has to resynchronise on the second
            // frame inside the same read.
            hostSide.Feed(bad.Concat(deviceSide.Sent[1]).ToArray());

            Assert.Equal(new[] { "B" }, received);
        }

        [Fact]
        public void S8_RepliesRejectionsAndBareTextParse()
        {
            // The command part is upper-cased and split into words, but the response keeps its
            // case ("3 of 4"). The surrounding carriage returns are trimmed.
            var reply = SCFStringMsgStream.Parse("\rusbenum count = 3 of 4\r");
            Assert.Equal("USBENUM COUNT", reply.Cmd);
            Assert.Equal(new[] { "USBENUM", "COUNT" }, reply.CmdParts);
            Assert.Equal("3 of 4", reply.Response);
            Assert.Equal(new[] { "3", "of", "4" }, reply.ResponseParts);
            Assert.False(reply.CmdError);

            // Only the first " = " divides command from response, so later ones stay in the
            // response.
            Assert.Equal("1 = 2", SCFStringMsgStream.Parse("X = 1 = 2").Response);

            // A trailing "??" marks a rejection whether or not a leading "??" is present too. In
            // both cases the markers are stripped from Cmd and there is no response.
            foreach (var rejected in new[] { "??XYZ 1??", "XYZ 1??" })
            {
                var error = SCFStringMsgStream.Parse(rejected);
                Assert.True(error.CmdError);
                Assert.Equal("XYZ 1", error.Cmd);
                Assert.Null(error.Response);
                Assert.Empty(error.ResponseParts);
            }

            // Text without " = " is kept whole as the command, with a null response and no error.
            var bare = SCFStringMsgStream.Parse("0:/LOG.TXT 12");
            Assert.Equal("0:/LOG.TXT 12", bare.Cmd);
            Assert.Null(bare.Response);
            Assert.False(bare.CmdError);

            // Through the stream: only 'N' and 'T' frames are text; commands go out as "\rcmd arg\r".
            var device = new ScriptedDevice();
            var strings = new SCFStringMsgStream(device);
            var got = new List<string>();
            strings.MessageReceived += (s, m) => got.Add(m.Cmd + "|" + m.Response);
            // The 'V' frame carries text that would parse, but it never reaches MessageReceived,
            // as the two-item result shows.
            device.Push(new SCFBinaryMessage((byte)'V', Bytes("MOD = V")));
            device.Push(new SCFBinaryMessage((byte)'T', Bytes("\rMOD = T\r")));
            device.Push(new SCFBinaryMessage((byte)'N', Bytes("\rBTN = 4\r")));
            Assert.Equal(new[] { "MOD|T", "BTN|4" }, got);
            strings.Send(new SCFStringMessage("FR PROGRESS", "1"));
            Assert.Equal(new[] { "FR PROGRESS 1" }, device.Received);
        }

        [Fact]
        public void S9_ScriptedRepliesAnswerCommandsAndMultiPartRequests()
        {
            var device = new ScriptedDevice();
            device.Script["MOD"] = new[] { "MOD = FVAi-2400" };
            device.Script["CAL"] = new[] { "CAL 0 NAME = \"SM\"", "CAL 1 NAME = \"MM\"", "VID = ON" };
            device.Script["ECH CAL_DONE"] = new[] { "ECH = CAL_DONE" };
            var abort = new ManualResetEvent(false);
            var sync = new SCFStringMsgSynchronizer(new SCFStringMsgStream(device), abort);

            // The lower-case "mod" still matches the script, because ScriptedDevice upper-cases
            // the command before looking it up.
            SCFCmdResponse model = sync.SendAndReceive("mod", 2000);
            Assert.False(model.TimedOut);
            Assert.Equal("FVAi-2400", model.Response);

            // The "ECH CAL_DONE" entry supplies the reply that ends the multi-part wait. The "VID
            // = ON" line in between is left out, so only the two CAL replies are collected.
            SCFMultiPartResponse cals = sync.SendAndReceiveMultiPart("CAL", "CAL", "CAL_DONE", 2000);
            Assert.False(cals.TimedOut);
            Assert.Equal(new[] { "\"SM\"", "\"MM\"" }, cals.Responses.Select(r => r.Response));

            // A command without reply: the abort handle ends the wait at once, as timed out.
            ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(200); abort.Set(); });
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // The 10 s limit is far above the 5 s bound checked below. Finishing in time therefore
            // proves the abort set after 200 ms ended the wait, not the timeout.
            SCFCmdResponse silent = sync.SendAndReceive("SNO", 10000);
            Assert.True(silent.TimedOut);
            Assert.Null(silent.Response);
            Assert.True(watch.ElapsedMilliseconds < 5000);
        }

        [Fact]
        public void S9_MessageProcessorSendsDeviceCommandsAndNamesTheReplies()
        {
            var device = new ScriptedDevice();
            device.Script["LOWMAGEXPLIVE 12.5"] = new[] { "LOWMAGEXPLIVE = 12.46" };
            device.Script["BATTERY HEALTH"] = new[] { "BATTERY HEALTH = UNDER_TEMP" };
            device.Script["TIMEOUT 1 SCREENSAVER 5MIN"] = new[] { "TIMEOUT 1 SCREENSAVER = 5MIN" };
            var processor = new SCFMessageProcessor(device);
            var got = new List<InterfaceMessage>();
            var done = new CountdownEvent(3);
            // The IsSet check stops extra messages from signalling past zero, which
            // CountdownEvent.Signal would reject with an exception.
            processor.MessageReceived += (s, m) => { lock (got) got.Add(m); if (!done.IsSet) done.Signal(); };

            processor.Send(new InterfaceMessage("Exposure", 12.5));
            processor.Send(new InterfaceMessage("BatteryHealth"));
            processor.Send(new InterfaceMessage("Screensaver_OnPower", AutoOffTime.FiveMin));
            Assert.True(done.Wait(2000));

            // The payload is the 12.5 that was sent, not the 12.46 the device echoed.
            Assert.Equal(12.5, got.Single(m => m.Header == "Exposure").Payload);
            Assert.Equal(BatteryHealth.UnderTemp, got.Single(m => m.Header == "BatteryHealth").Payload);
            Assert.Equal(AutoOffTime.FiveMin, got.Single(m => m.Header == "Screensaver_OnPower").Payload);
            Assert.Equal(new[] { "LOWMAGEXPLIVE 12.5", "BATTERY HEALTH", "TIMEOUT 1 SCREENSAVER 5MIN" }, device.Received);

            // The interface over these layers reads as gone once disconnected, and disposes again.
            IDeviceInterface link = new DolphinDevInterface2(new Wire());
            link.Disconnect();
            Assert.False(link.IsConnected);
            Assert.True(link.IsDisposed);
            Assert.Null(link.ConnectionPathID);
            link.Dispose();
        }

        [Fact]
        public void S50_ModelFamilyHardwareIdAndConnectionTypeMappings()
        {
            // A model string that starts with a known model plus extra text still maps to that
            // model.
            Assert.Equal(SCFDeviceType.FVAi_2400_L, SCFUtils.GetDeviceType("FVAi-2400-L rev 3"));
            Assert.Equal(SCFDeviceType.FVAm_1000, SCFUtils.GetDeviceType("Viper"));
            // Matching is case-sensitive: the lower-case name maps to Unknown.
            Assert.Equal(SCFDeviceType.Unknown, SCFUtils.GetDeviceType("fvai-2400"));

            foreach (var family in new[] { DeviceFamily.Dolphin, DeviceFamily.Orca, DeviceFamily.Sturgeon,
                DeviceFamily.Tantor, DeviceFamily.Pacu, DeviceFamily.Sidewinder, DeviceFamily.Raven })
            {
                Assert.All(family.GetDeviceTypes(), t => Assert.Equal(family, t.GetDeviceFamily()));
                var id = family.GetHardwareIDs().Single();
                HardwareID read = null;
                // The hardware ID's text form must parse back even when lower-cased, and it must
                // map to the same family.
                Assert.True(HardwareID.TryParse(id.ToString().ToLowerInvariant(), ref read));
                Assert.Equal(family, SCFUtils.GetDeviceFamily(read));
            }
            Assert.Equal(DeviceFamily.Sidewinder, SCFUtils.GetDeviceFamily(HardwareIDs.Viper.Single()));
            Assert.Equal(DeviceFamily.PowerChek, SCFUtils.GetDeviceFamily(OPMHardwareIDs.PowerChek.Single()));
            Assert.Equal(DeviceFamily.Unknown, SCFUtils.GetDeviceFamily(new HardwareID()));

            // TCP is shown as "Wifi" and ALLOY_CC adds nothing to the text. The flags that are
            // shown are joined with "|".
            Assert.Equal("USB|Wifi", SCFUtils.FormatConnectionType(ConnectionType.USB | ConnectionType.TCP | ConnectionType.ALLOY_CC));
            Assert.Equal("BTh", SCFUtils.FormatConnectionType(ConnectionType.SPP));
            Assert.Equal("None", SCFUtils.FormatConnectionType(ConnectionType.None));
            Assert.Equal("P5000i", SCFDeviceType.Boto.GetDisplayModel());
            Assert.Equal("FVAi-2400-L", SCFDeviceType.FVAi_2400_L.GetDisplayModel());
        }
    }
}
