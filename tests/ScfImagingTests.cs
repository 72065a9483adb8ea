/*
 * Checks the microscope camera path of the Dolphin and BTM hosts against a simulated SCF device.
 * Each test opens a ScfHostSession and turns a stream on through the host. It then changes the
 * host's or the simulator's state and checks the frames that arrive through host events. NextFrame
 * subscribes to NewVideoFrame only for the length of one call, skips two frames and returns the
 * third, so each check sees the effect of the setter just before it. Pixels and At read a frame's
 * byte buffer by row-major index. Video has to be on before NextFrame is called, or each of its
 * waits runs out after 10 seconds and the test fails.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using EVTARA.FIT.Devices;
using EVTARA.FIT.SmartClassFiber;
using Simulators;
using Xunit;

namespace Tests
{
    /// <summary>
    /// S21, S22, S23, S24, S41: microscope imaging through DolphinDeviceHost and BTMDeviceHost made
    /// as a caller makes them, against the simulated SCF device's camera: live video in each pixel
    /// form, exposure, magnification and pan, still capture and the camera buffer, the buttons,
    /// and the LCD remote.
    /// </summary>
    public class ScfImagingTests
    {
        /// <summary>
        /// Builds a Dolphin session with model "P5000i" and the first Dolphin hardware ID; overUsb
        /// is passed straight through to the session, and only S24 sets it.
        /// </summary>
        static ScfHostSession Dolphin(bool overUsb = false)
        {
            return new ScfHostSession("P5000i", HardwareIDs.Dolphin.First(), overUsb);
        }

        /// <summary>
        /// Builds a BTM session with model "FVAi-2400" and the first Sturgeon hardware ID; the
        /// pixel form, pan and LCD tests use it.
        /// </summary>
        static ScfHostSession Btm()
        {
            return new ScfHostSession("FVAi-2400", HardwareIDs.Sturgeon.First());
        }

        /// <summary>
        /// The third video frame after the call, so that frames already on their way (with the
        /// device's state before the call) are passed over.
        /// </summary>
        static VideoImage NextFrame(DolphinDeviceHost host)
        {
            // The unbounded queue holds frames raised by the event until the loop below takes
            // them, so a frame that arrives between two TryTake calls is not lost.
            var frames = new BlockingCollection<VideoImage>();
            EventHandler<VideoImageEventArgs> take = (s, e) => frames.Add(e.Image);
            host.NewVideoFrame += take;
            try
            {
                VideoImage frame = null;
                // Each TryTake waits up to 10 s; if any of the three waits runs out, the test
                // fails with "no video frame", and frame keeps the last one taken.
                for (int i = 0; i < 3; i++)
                    Assert.True(frames.TryTake(out frame, 10000), "no video frame");
                return frame;
            }
            finally
            {
                // Unsubscribing in finally, on a normal return or on a failed assert, stops later
                // frames from piling up in a queue nobody reads.
                host.NewVideoFrame -= take;
            }
        }

        /// <summary>
        /// Takes Width*Height bytes, one byte per pixel, so any bytes the buffer holds past the
        /// picture are left out of comparisons between frames.
        /// </summary>
        static byte[] Pixels(VideoImage image)
        {
            return image.Image.Take(image.Width * image.Height).ToArray();
        }

        /// <summary>
        /// Row-major lookup of a pixel's first byte: with width 8, the point (3, 2) is index 2*8+3
        /// = 19.
        /// </summary>
        static int At(VideoImage image, int x, int y)
        {
            return image.Image[y * image.Width + x];
        }

        [Fact]
        public void S21_LiveVideoFramesCarryTheFiberAndFocusWhileVideoIsOn()
        {
            using (var session = Dolphin())
            {
                var host = session.Host;
                int modeChanges = 0;
                // Interlocked keeps the count exact if the event is raised off the test thread.
                host.LiveVideoModeChanged += () => Interlocked.Increment(ref modeChanges);

                host.VideoState = true;
                Assert.True(host.VideoState);
                // The count is checked at once, so the event must already have fired by the time
                // the VideoState setter returns.
                Assert.Equal(1, modeChanges);
                var frame = NextFrame(host);
                // In an unimpaired raw frame, every pixel is counted as good.
                Assert.Equal(frame.Width * frame.Height, frame.GoodPixels);
                Assert.Equal(4000u, frame.NMPerPixel);
                Assert.True(frame.FiberCenterX < frame.Width && frame.FiberCenterY < frame.Height);
                // The fiber centre must be more than twice as bright as the corner pixel (0, 0).
                Assert.True(At(frame, (int)frame.FiberCenterX, (int)frame.FiberCenterY) > 2 * At(frame, 0, 0));
                // The focus starts at its best, so the quality equals its own high-water mark.
                Assert.Equal(frame.FocusHighWaterMark, frame.FocusQuality);

                // The defocus is set on the simulator, not the host; the next frame drops in
                // quality, while the high-water mark keeps the earlier peak.
                session.Device.FocusOffset = 10;
                var blurred = NextFrame(host);
                Assert.True(blurred.FocusQuality < frame.FocusQuality);
                Assert.Equal(frame.FocusQuality, blurred.FocusHighWaterMark);

                host.VideoState = false;
                Assert.False(host.VideoState);
                Assert.Equal(2, modeChanges);
                // The first sleep lets frames already in flight arrive before the counter is
                // attached; then a further 500 ms must bring none.
                Thread.Sleep(500);
                int late = 0;
                host.NewVideoFrame += (s, e) => Interlocked.Increment(ref late);
                Thread.Sleep(500);
                Assert.Equal(0, late);
            }
        }

        [Fact]
        public void S21_EachVideoPixelFormDecodesToThePictureOfTheRawForm()
        {
            using (var session = Btm())
            {
                var host = session.Host;
                host.VideoState = true;
                // The default form is the raw one; this frame is the reference that both coded
                // forms are compared against.
                var raw = NextFrame(host);

                // The pixel form is switched on the simulated device, and the host must decode
                // each form without being told.
                session.Device.VideoForm = SimulatedScfDevice.VideoEncoding.FibonacciLossless;
                var lossless = NextFrame(host);
                Assert.True(lossless.OriginalMessageLength < raw.OriginalMessageLength);
                // Lossless coding must give a shorter message and exactly the same bytes as the
                // raw frame, which depends on the simulated scene staying unchanged between
                // frames.
                Assert.Equal(Pixels(raw), Pixels(lossless));

                session.Device.VideoForm = SimulatedScfDevice.VideoEncoding.FibonacciLossy;
                var lossy = NextFrame(host);
                Assert.True(lossy.OriginalMessageLength < raw.OriginalMessageLength);
                Assert.Equal(raw.Width * raw.Height, lossy.GoodPixels);
                // Lossy coding may move each pixel by at most 1 from the raw value, and all pixels
                // must still be counted good.
                Assert.True(Pixels(raw).Zip(Pixels(lossy), (a, b) => Math.Abs(a - b)).Max() <= 1);
            }
        }

        [Fact]
        public void S21_ShortAndOversizedVideoFramesAreDropped()
        {
            var header = new byte[] { 7, 1, 8, 0, 8, 0, 200, 200, 0xA0, 0x0F, 4, 0, 4, 0 };
            // The full header with a 64-byte zero body is accepted; the two cases below, a cut
            // header and too short a body, must give null rather than a partial frame.
            Assert.NotNull(SCFMessageProcessor.CreateVideoFrame(header.Concat(new byte[64]).ToArray()));
            Assert.Null(SCFMessageProcessor.CreateVideoFrame(header.Take(10).ToArray()));
            Assert.Null(SCFMessageProcessor.CreateVideoFrame(header.Concat(new byte[10]).ToArray()));
            // Two header bytes are changed and a much larger body appended; this oversized frame
            // must also be rejected.
            header[2] = 0xD0;
            header[3] = 0x07;
            Assert.Null(SCFMessageProcessor.CreateVideoFrame(header.Concat(new byte[2000 * 8]).ToArray()));

            // Fibonacci-coded frames whose code is corrupt (a code longer than any) or cut short.
            foreach (byte form in new byte[] { 0x81, 0xC1 })
            {
                var coded = new byte[] { 7, form, 8, 0, 8, 0, 200, 200, 0xA0, 0x0F, 4, 0, 4, 0, 0x80 };
                Assert.Null(SCFMessageProcessor.CreateVideoFrame(coded.Concat(new byte[] { 0, 1 }).Concat(new byte[64]).ToArray()));
                // The code bytes alone, with no body after them, are the cut-short case for each
                // of the two forms.
                Assert.Null(SCFMessageProcessor.CreateVideoFrame(coded));
            }

            // Chunks of two-byte pixels follow one another.
            var image = new VideoImage(2, 1, 2);
            // AddPixels appends each chunk after the one before instead of writing from the start,
            // so the buffer reads 1, 2, 3, 4.
            image.AddPixels(new byte[] { 1, 2 });
            image.AddPixels(new byte[] { 3, 4 });
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, image.Image.Take(4));
        }

        [Fact]
        public void S22_ExposuresShuttersContrastAndFrameSizeSetTheVideo()
        {
            using (var session = Dolphin())
            {
                var host = session.Host;
                host.VideoState = true;
                // Each exposure setter is read back through its getter before its effect on the
                // video is checked.
                host.Exposure = 10;
                Assert.Equal(10, host.Exposure);
                double dim = Pixels(NextFrame(host)).Average(p => p);
                host.Exposure = 30;
                Assert.Equal(30, host.Exposure);
                var bright = NextFrame(host);
                // Raising the exposure from 10 to 30 must raise the mean pixel value by more than
                // 2.5 times.
                Assert.True(Pixels(bright).Average(p => p) > 2.5 * dim);

                host.HighExposure = 35.5;
                host.LowExposureStill = 15;
                host.HighExposureStill = 18;
                Assert.Equal(35.5, host.HighExposure);
                Assert.Equal(15, host.LowExposureStill);
                Assert.Equal(18, host.HighExposureStill);
                // Both shutter values must be positive, and Exp1000Shutter must be above
                // Exp0Shutter.
                Assert.True(host.Exp0Shutter > 0 && host.Exp1000Shutter > host.Exp0Shutter);

                host.EnhanceUSBContrast = ImageContrast.LIVE;
                Assert.Equal(ImageContrast.LIVE, host.EnhanceUSBContrast);
                var enhanced = NextFrame(host);
                // Range is max minus min over the picture bytes; live contrast enhancement must
                // widen it compared with the unenhanced bright frame.
                Func<VideoImage, int> range = f => Pixels(f).Max() - Pixels(f).Min();
                Assert.True(range(enhanced) > range(bright));

                // Replies still come at once after the video has kept the TCP link busy a while.
                Thread.Sleep(2000);
                // After two seconds of video, Echo must still be answered within 500 ms.
                Assert.True(host.Echo("ping", 500));
                host.FrameSize = LiveVideoParameters.STD;
                Assert.Equal(LiveVideoParameters.STD, host.FrameSize);
                var small = NextFrame(host);
                // Switching to STD halves both the width and the height compared with the earlier
                // frame.
                Assert.Equal(bright.Width / 2, small.Width);
                Assert.Equal(bright.Height / 2, small.Height);
            }
        }

        [Fact]
        public void S23_MagnificationPanMotorsTrackingAndCentreMoveTheFiberInTheFrame()
        {
            using (var session = Btm())
            {
                // Btm is the BTMDeviceHost view of the session; the pan, magnification and
                // tracking members used below are on it.
                var host = session.Btm;
                int magChanges = 0;
                host.MagnificationChanged += () => Interlocked.Increment(ref magChanges);
                host.VideoState = true;
                var low = NextFrame(host);

                host.PhysicalPanX(2);
                // PhysicalPanX(2) moves the fiber centre 2 pixels toward lower X in the next
                // frame.
                Assert.Equal(low.FiberCenterX - 2, NextFrame(host).FiberCenterX);
                host.AutoPanX(100);
                var centred = NextFrame(host);
                // AutoPanX(100) brings the fiber's X to half the frame width.
                Assert.Equal((uint)centred.Width / 2, centred.FiberCenterX);

                host.Magnification = ZoomLevel.High;
                Assert.Equal(ZoomLevel.High, host.Magnification);
                // The MagnificationChanged event must have fired once by the time the setter
                // returns.
                Assert.Equal(1, magChanges);
                var high = NextFrame(host);
                Assert.Equal(low.NMPerPixel / 2, high.NMPerPixel);
                // High magnification halves the nanometres per pixel and doubles the fiber's Y
                // distance from the frame middle; for example, 5 pixels off at low becomes 10 at
                // high.
                Assert.Equal(2 * ((int)low.FiberCenterY - low.Height / 2), (int)high.FiberCenterY - high.Height / 2);

                host.PanX = 3;
                host.PanY = -2;
                // PanX and PanY take effect only after UpdatePanXY; at high magnification, pan 3
                // moves X by -6 and pan -2 moves Y by +4, so each unit moves the fiber 2 pixels
                // the opposite way.
                host.UpdatePanXY();
                Assert.Equal(3, host.PanX);
                Assert.Equal(-2, host.PanY);
                var panned = NextFrame(host);
                Assert.Equal(high.FiberCenterX - 6, panned.FiberCenterX);
                Assert.Equal(high.FiberCenterY + 4, panned.FiberCenterY);

                host.FiberCenter = new FiberCenter(30, 20);
                Assert.Equal(30, host.FiberCenter.XCenter);
                Assert.Equal(20, host.FiberCenter.YCenter);
                host.FiberTracking = FiberTracking.LIVE;
                Assert.Equal(FiberTracking.LIVE, host.FiberTracking);
                var tracked = NextFrame(host);
                Assert.Equal((uint)tracked.Width / 2, tracked.FiberCenterX);
                // With live tracking on, frames put the fiber at the middle of the frame whatever
                // centre was set before.
                Assert.Equal((uint)tracked.Height / 2, tracked.FiberCenterY);

                host.CenterTracking = true;
                Assert.True(host.CenterTracking);
                // Found again where the fiber lies: its y on the sensor, as the first frame
                // (low magnification, no pan, the whole sensor) showed it.
                MeterSession.WaitFor(() => host.FiberCenter.YCenter != 20);
                // The found Y must equal the first frame's, which was taken at low magnification
                // with no pan.
                Assert.Equal(low.FiberCenterY, host.FiberCenter.YCenter);
            }
        }

        [Fact]
        public void S24_StillsCameraBufferAndButtons()
        {
            // This test is the only one that runs the session over USB.
            using (var session = Dolphin(overUsb: true))
            {
                var host = session.Host;
                var stills = new BlockingCollection<VideoImage>();
                var progress = new BlockingCollection<ProgressEventArgs>();
                host.NewStillImage += (s, e) => stills.Add(e.Image);
                host.StillImageProgress += (s, e) => progress.Add(e);
                // Repeated capture must be supported here; with capture set to BOTH, one Capture
                // call hands back two stills.
                Assert.True(host.SupportsRepeatedCapture);
                host.StillImageCapture = StillImageCaptureType.BOTH;
                Assert.Equal(StillImageCaptureType.BOTH, host.StillImageCapture);

                host.Capture();
                VideoImage first, second;
                Assert.True(stills.TryTake(out first, 10000));
                Assert.True(stills.TryTake(out second, 10000));
                // One at each magnification (they may be handed on in either order).
                var low = first.NMPerPixel > second.NMPerPixel ? first : second;
                var high = low == first ? second : first;
                Assert.Equal(2 * high.NMPerPixel, low.NMPerPixel);
                // The raw still focus is 64 times the focus quality; for example, a quality of 10
                // gives 640.
                Assert.Equal(low.FocusQuality * 64, low.StillImageRawFocus);
                // Waits for a progress report whose Position has reached Length.
                MeterSession.WaitFor(() => progress.Any(p => p.Position == p.Length));

                SmartFiberFile file;
                // The high-magnification buffer is a file of type 0x43 whose Data decodes, through
                // the same frame parser, to the high still's pixels; without a zoom argument the
                // buffer holds the low still.
                Assert.True(host.GetCameraBuffer(out file, ZoomLevel.High));
                Assert.Equal((byte)0x43, file.Type);
                Assert.Equal(Pixels(high), Pixels(SCFMessageProcessor.CreateVideoFrame(file.Data)));
                Assert.True(host.GetCameraBuffer(out file));
                Assert.Equal(Pixels(low), Pixels(SCFMessageProcessor.CreateVideoFrame(file.Data)));

                int captures = 0, mags = 0;
                host.CaptureButtonPressed += () => Interlocked.Increment(ref captures);
                host.MagnificationButtonPressed += () => Interlocked.Increment(ref mags);
                // Each button value raises only its own event; the final assert shows the
                // magnification press did not count as a second capture.
                session.Device.PressButtons(0x04);
                MeterSession.WaitFor(() => captures == 1);
                session.Device.PressButtons(0x02);
                MeterSession.WaitFor(() => mags == 1);
                Assert.Equal(1, captures);
            }
        }

        [Fact]
        public void S41_LcdFramesShowTheScreenAndTheTouchesSent()
        {
            using (var session = Btm())
            {
                var host = session.Btm;
                // The probe is a second device object on the session's message stream, so it
                // receives the LCD frames the host asked for; it is detached at the end.
                var probe = new SCFGenericDevice2((SCFBinaryMsgStream)((SCFDeviceInterfaceBase)session.Interface).MsgStream);
                var frames = new BlockingCollection<VideoImage>();
                probe.NewLCDFrame += (s, e) => frames.Add(e.Image);

                host.LCDStreamState = LCDStreamState.SENDFRAMES;
                Assert.Equal(LCDStreamState.SENDFRAMES, host.LCDStreamState);
                VideoImage frame;
                Assert.True(frames.TryTake(out frame, 10000));
                // LCD frames carry 4 bytes per pixel.
                Assert.Equal(4, frame.BytesPerPixel);

                host.SendTouchScreenCommandType(LCDCommandType.HOLD);
                host.SendTouchXPoint(5);
                host.SendTouchYPoint(7);
                // The command type and the touch point are only queued; ExecuteLCDCommands sends
                // them.
                host.ExecuteLCDCommands();
                // Byte i of pixel (5, 7), at 4 bytes a pixel; with width 100, the index is
                // (7*100+5)*4+i = 2820+i.
                Func<VideoImage, int, byte> at = (f, i) => f.Image[(7 * f.Width + 5) * 4 + i];
                // Frames are taken until one shows bytes 0, 0 and 255 at the touch point.
                MeterSession.WaitFor(() => frames.TryTake(out frame, 10000) && at(frame, 0) == 0 && at(frame, 1) == 0 && at(frame, 2) == 255);

                host.LCDStreamState = LCDStreamState.STOPFRAMES;
                Assert.Equal(LCDStreamState.STOPFRAMES, host.LCDStreamState);
                Thread.Sleep(500);
                // Frames still in the queue after the stop are drained, and no new one may then
                // arrive within 500 ms.
                while (frames.TryTake(out frame)) { }
                Assert.False(frames.TryTake(out frame, 500));
                probe.Detach(false);
            }
        }
    }
}
