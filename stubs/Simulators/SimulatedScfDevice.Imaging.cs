// Stand-in for an SCF device, continued: its camera and screen. It answers the imaging commands
// (video, exposures and shutters, contrast, frame size, magnification, pan, fiber tracking and
// centre, pan motor, still capture, camera buffer, LCD frames and touch screen) from the camera's
// state, reports button presses a test makes, and while video or LCD frames are on sends 'V' and
// 'X' frames drawn from that state (stills are 'S' frames, the camera buffer a file frame): a fiber
// end face whose brightness follows the exposure, whose size follows the magnification, whose place
// follows the pan and the fiber centre and whose edges blur with the focus offset.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using EVTARA.FIT.SmartClassFiber;

namespace Simulators
{
    public partial class SimulatedScfDevice
    {
        #region Camera state

        /// <summary>
        /// The pixel forms of its 'V' frames: the pixel-size byte of the frame header.
        /// </summary>
        public enum VideoEncoding : byte
        {
            Raw = 1,
            FibonacciLossless = 0x81,
            FibonacciLossy = 0xC1,
        }

        // The sensor: a LARGE low-magnification frame shows all of it, a frame pixel a sensor pixel.
        const int SensorWidth = 80;
        const int SensorHeight = 60;
        const int SensorNmPerPixel = 4000;
        // Shutter rows of exposure 0 and rows per unit of exposure.
        const int ShutterRows = 12;
        const double ShutterRowsPerExposure = 0.5;
        // The exposure at which a white face would read 255.
        const double FullScaleExposure = 40;
        const int FramePeriod = 100;
        const int LcdWidth = 32;
        const int LcdHeight = 24;
        const byte CameraBufferFile = 0x43;

        bool _videoOn;
        bool _lcdOn;
        bool _sendingFrames;
        bool _highMag;
        int _panX;
        int _panY;
        // Where the fiber lies on the sensor, and the centre the device reports and tracks (found
        // by centre tracking, or given by the host), in sensor pixels.
        double _fiberX = SensorWidth / 2 + 7;
        double _fiberY = SensorHeight / 2 - 4;
        double _centreX = SensorWidth / 2 + 7;
        double _centreY = SensorHeight / 2 - 4;
        byte _sequenceID;
        int _focusHighWaterMark;
        readonly Dictionary<bool, byte[]> _cameraBuffers = new Dictionary<bool, byte[]>();
        string _touchType = "TAP";
        int _touchX;
        int _touchY;
        string _touchedType;
        int _touchedX = -1;
        int _touchedY = -1;

        /// <summary>
        /// The pixel form of its video frames (raw at first); stills are always raw.
        /// </summary>
        public VideoEncoding VideoForm { get; set; } = VideoEncoding.Raw;

        /// <summary>
        /// How far the fiber face is from best focus, in µm: edges blur and focus quality falls
        /// as it grows.
        /// </summary>
        public double FocusOffset { get; set; }

        /// <summary>
        /// Presses buttons of the device (the BTN mask, e.g. 0x04 capture, 0x01 low and 0x02 high
        /// magnification): it reports the mask as a BTN notice.
        /// </summary>
        public void PressButtons(int mask)
        {
            lock (_lock)
                SendText("BTN = " + mask.ToString("X", CultureInfo.InvariantCulture));
        }

        #endregion

        #region Commands

        partial void AddImagingCommands()
        {
            _settings["LOWMAGEXPLIVE"] = "20";
            _settings["HIGHMAGEXPLIVE"] = "30";
            _settings["LOWMAGEXPSTILL"] = "25";
            _settings["HIGHMAGEXPSTILL"] = "35";
            _settings["ENHANCEUSBCONTRAST"] = "OFF";
            _settings["USBVIDEOSIZE"] = "LARGE";
            _settings["FIBERTRACKING"] = "OFF";
            _settings["CENTERTRACKING"] = "0";
            _settings["STILLIMAGEMAG"] = "BOTH";
            _settings["CAPTUREBUTTONMODE"] = "CAPTURE";
            _settings["SUPPORTSREPEATEDCAPTURE"] = "1";

            _commands["VID"] = argument =>
            {
                if (argument != null && !Choice(argument, "OFF", "ON", ref _videoOn)) return "??VID??";
                if (argument != null && _videoOn) _focusHighWaterMark = 0;
                SendFrames();
                return "VID = " + (_videoOn ? "ON" : "OFF");
            };
            _commands["MAG"] = argument =>
            {
                if (argument != null && !Choice(argument, "LOW", "HIGH", ref _highMag)) return "??MAG??";
                return "MAG = " + (_highMag ? "HIGH" : "LOW");
            };
            _commands["PNX"] = argument => Pan("PNX", argument, ref _panX, _centreX - SensorWidth / 2.0);
            _commands["PNY"] = argument => Pan("PNY", argument, ref _panY, _centreY - SensorHeight / 2.0);
            _commands["CENTER"] = argument =>
            {
                if (argument != null)
                {
                    var xy = argument.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    double x, y;
                    if (xy.Length != 2 || !double.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                        || !double.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                        return "??CENTER??";
                    _centreX = x;
                    _centreY = y;
                }
                return CentreText();
            };
            // The pan motor moves the head: "PANMOTOR microsteps speed" (12 microsteps a sensor
            // pixel); AUTOPAN n moves it at most n pixels towards the fiber centre.
            _commands["PANMOTOR"] = argument =>
            {
                int microsteps;
                if (argument == null || !int.TryParse(argument.Split(Space)[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out microsteps))
                    return "??PANMOTOR??";
                MoveHead(microsteps / 12.0);
                return "PANMOTOR = " + argument;
            };
            _commands["AUTOPAN"] = argument =>
            {
                int steps;
                if (argument == null || !int.TryParse(argument, NumberStyles.Integer, CultureInfo.InvariantCulture, out steps))
                    return "??AUTOPAN??";
                double off = _centreX - SensorWidth / 2.0;
                MoveHead(Math.Sign(off) * Math.Min(Math.Abs(off), Math.Abs(steps)));
                return "AUTOPAN = " + argument;
            };
            _commands["EXP0SHUTTER"] = argument => "EXP0SHUTTER = " + Shutter(0);
            _commands["EXP1000SHUTTER"] = argument => "EXP1000SHUTTER = " + Shutter(1000);
            _commands["CAP"] = argument =>
            {
                SendText("CAP = STARTED");
                string mags = Setting("STILLIMAGEMAG");
                foreach (bool high in mags == "BOTH" ? new[] { false, true } : new[] { mags == "HIGH" })
                {
                    byte[] still = Frame(true, high);
                    _cameraBuffers[high] = still;
                    SendFrame(SCFMessageTypes.StillImageFrame, still);
                }
                return "CAP = 0";
            };
            // The camera buffer of a magnification (the current one when none is named) is the
            // last still taken at it, or one taken now.
            _commands["CAMBUF"] = argument =>
            {
                bool high = _highMag;
                if (argument != null && !Choice(argument, "LOW", "HIGH", ref high)) return "??CAMBUF??";
                byte[] still;
                if (!_cameraBuffers.TryGetValue(high, out still))
                    _cameraBuffers[high] = still = Frame(true, high);
                SendFile(CameraBufferFile, high ? "CAMBUF_H.RAW" : "CAMBUF_L.RAW", still);
                return null;
            };
            _commands["LCD"] = argument =>
            {
                if (argument != null && !Choice(argument, "STOPFRAMES", "SENDFRAMES", ref _lcdOn)) return "??LCD??";
                SendFrames();
                return "LCD " + (_lcdOn ? "SENDFRAMES" : "STOPFRAMES") + " = 1";
            };
            // The touch screen simulator: "TSC SIM TYPE TAP|HOLD", "TSC SIM X n", "TSC SIM Y n",
            // then "TSC SIM EXECUTE" touches the screen there.
            _commands["TSC"] = argument =>
            {
                var words = (argument ?? string.Empty).Split(Space, StringSplitOptions.RemoveEmptyEntries);
                int value = 0;
                if (words.Length < 2 || words[0] != "SIM" || (words[1] != "EXECUTE" && words.Length < 3)
                    || ((words[1] == "X" || words[1] == "Y") && !int.TryParse(words[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out value)))
                    return "??TSC??";
                switch (words[1])
                {
                    case "TYPE":
                        _touchType = words[2];
                        break;
                    case "X":
                        _touchX = value;
                        break;
                    case "Y":
                        _touchY = value;
                        break;
                    case "EXECUTE":
                        _touchedType = _touchType;
                        _touchedX = _touchX;
                        _touchedY = _touchY;
                        break;
                    default:
                        return "??TSC??";
                }
                return "TSC = " + argument;
            };
        }

        /// <summary>
        /// Sets value false for the first word, true for the second; false for any other.
        /// </summary>
        static bool Choice(string argument, string no, string yes, ref bool value)
        {
            if (!argument.Equals(no, StringComparison.OrdinalIgnoreCase) && !argument.Equals(yes, StringComparison.OrdinalIgnoreCase))
                return false;
            value = argument.Equals(yes, StringComparison.OrdinalIgnoreCase);
            return true;
        }

        /// <summary>
        /// Sets or reads a pan offset; while live fiber tracking is on, the view follows the
        /// fiber centre and the offset read is the tracked one.
        /// </summary>
        string Pan(string command, string argument, ref int pan, double tracked)
        {
            int value;
            if (argument != null)
            {
                if (!int.TryParse(argument, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) return "??" + command + "??";
                pan = value;
            }
            value = Setting("FIBERTRACKING") == "LIVE" ? (int)Math.Round(tracked) : pan;
            return command + " = " + value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Moves the head by the given sensor pixels along x: the fiber and its centre move the
        /// other way.
        /// </summary>
        void MoveHead(double pixels)
        {
            _fiberX -= pixels;
            _centreX -= pixels;
        }

        string CentreText()
        {
            return string.Format(CultureInfo.InvariantCulture, "CENTER = {0:f2},{1:f2}", _centreX, _centreY);
        }

        /// <summary>
        /// The shutter rows of an exposure, as LED normalisation last fitted them to the LED.
        /// </summary>
        int Shutter(double exposure)
        {
            return (int)Math.Round((ShutterRows + exposure * ShutterRowsPerExposure) / _normalisedBrightness);
        }

        string Setting(string command)
        {
            string value;
            return _settings.TryGetValue(command, out value) ? value.ToUpperInvariant() : string.Empty;
        }

        double Number(string command, double otherwise)
        {
            double value;
            return double.TryParse(Setting(command), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : otherwise;
        }

        #endregion

        #region Frames

        /// <summary>
        /// Starts the thread that sends a video frame and an LCD frame each period while they are
        /// on and the device has a link.
        /// </summary>
        void SendFrames()
        {
            if (_sendingFrames || (!_videoOn && !_lcdOn)) return;
            _sendingFrames = true;
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(FramePeriod);
                    lock (_lock)
                    {
                        if ((!_videoOn && !_lcdOn) || (_terminal == null && _tcpClient == null))
                        {
                            _sendingFrames = false;
                            return;
                        }
                        if (!IsResponding) continue;
                        if (_videoOn) SendFrame(SCFMessageTypes.VideoFrame, Frame(false, _highMag));
                        if (_lcdOn) SendFrame(SCFMessageTypes.LCDFrame, LcdFrame());
                    }
                }
            }) { IsBackground = true, Name = "SimulatedScfDevice frames " + SerialNumber }.Start();
        }

        /// <summary>
        /// A video frame ('V', in VideoForm, at the USBVIDEOSIZE size) or a still ('S', raw, LARGE,
        /// with the raw focus appended) of the view at a magnification: the 14-byte header
        /// (sequence, pixel form, width, height, focus quality and its high-water mark, nm a pixel,
        /// fiber centre in frame pixels or 0xFFFF when outside), then the pixels.
        /// </summary>
        byte[] Frame(bool still, bool high)
        {
            bool large = still || Setting("USBVIDEOSIZE") != "STD";
            int width = large ? SensorWidth : SensorWidth / 2;
            int height = large ? SensorHeight : SensorHeight / 2;
            // Centre tracking finds the centre in each live frame and reports it when it moved.
            if (!still && Setting("CENTERTRACKING") == "1" && (_centreX != _fiberX || _centreY != _fiberY))
            {
                _centreX = _fiberX;
                _centreY = _fiberY;
                SendText(CentreText());
            }
            double viewX, viewY, scale = Scale(width, high);
            byte[] pixels = Draw(still, high, width, height, out viewX, out viewY);

            int quality = (int)(200 / (1 + Math.Abs(FocusOffset) / 5));
            _focusHighWaterMark = Math.Max(_focusHighWaterMark, quality);
            var form = still ? VideoEncoding.Raw : VideoForm;
            byte[] data = Encode(pixels, width, height, form);
            var frame = new byte[14 + data.Length + (still ? 2 : 0)];
            frame[0] = _sequenceID++;
            frame[1] = (byte)form;
            PutShort(frame, 2, width);
            PutShort(frame, 4, height);
            frame[6] = (byte)quality;
            frame[7] = (byte)_focusHighWaterMark;
            PutShort(frame, 8, (int)(SensorNmPerPixel / scale));
            double fx = (_centreX - viewX) * scale + width / 2.0;
            double fy = (_centreY - viewY) * scale + height / 2.0;
            bool inside = fx >= 0 && fx < width && fy >= 0 && fy < height;
            PutShort(frame, 10, inside ? (int)Math.Round(fx) : 0xFFFF);
            PutShort(frame, 12, inside ? (int)Math.Round(fy) : 0xFFFF);
            Array.Copy(data, 0, frame, 14, data.Length);
            if (still) PutShort(frame, 14 + data.Length, quality * 64);
            return frame;
        }

        /// <summary>
        /// Frame pixels a sensor pixel: the frame's share of the sensor width, doubled at high
        /// magnification.
        /// </summary>
        static double Scale(int width, bool high)
        {
            return width / (double)SensorWidth * (high ? 2 : 1);
        }

        /// <summary>
        /// The view at a magnification drawn at a size: a fiber face (background, cladding, core)
        /// lit by the exposure, contrast-enhanced when set for live video or stills, centred on
        /// the pan offset, or on the fiber centre while tracking follows it.
        /// </summary>
        byte[] Draw(bool still, bool high, int width, int height, out double viewX, out double viewY)
        {
            double scale = Scale(width, high);
            View(still, out viewX, out viewY);
            double gain = Number((high ? "HIGHMAGEXP" : "LOWMAGEXP") + (still ? "STILL" : "LIVE"), 0) / FullScaleExposure;
            string contrast = Setting("ENHANCEUSBCONTRAST");
            bool enhance = contrast == "BOTH" || contrast == (still ? "STILL" : "LIVE");
            double cladding = Number("CLADDINGDIAM", 125) / 2;
            double core = Number("COREDIAM", 9) / 2;
            double blur = 4 + 2 * Math.Abs(FocusOffset);
            var pixels = new byte[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    double sx = viewX + (x + 0.5 - width / 2.0) / scale - _fiberX;
                    double sy = viewY + (y + 0.5 - height / 2.0) / scale - _fiberY;
                    double r = Math.Sqrt(sx * sx + sy * sy) * SensorNmPerPixel / 1000;
                    double level = (0.1 + 0.3 * Edge(cladding - r, blur) + 0.4 * Edge(core - r, blur)) * 255 * gain;
                    DrawParticles(sx, sy, ref level);
                    if (enhance) level = 2 * level - 32;
                    pixels[y * width + x] = (byte)Math.Max(0, Math.Min(255, Math.Round(level)));
                }
            return pixels;
        }

        /// <summary>
        /// The centre of the view on the sensor: the pan offset, or the fiber centre while
        /// tracking follows it.
        /// </summary>
        void View(bool still, out double viewX, out double viewY)
        {
            bool follow = Setting("FIBERTRACKING") == (still ? "CAPTURE" : "LIVE");
            viewX = follow ? _centreX : SensorWidth / 2.0 + _panX;
            viewY = follow ? _centreY : SensorHeight / 2.0 + _panY;
        }

        // What lies on the face (the inspection's particles) changes the level at a point.
        partial void DrawParticles(double x, double y, ref double level);

        /// <summary>
        /// 1 well inside an edge, 0 well outside, a ramp of the blur's width across it.
        /// </summary>
        static double Edge(double inside, double blur)
        {
            return Math.Max(0, Math.Min(1, 0.5 + inside / blur));
        }

        static void PutShort(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
        }

        /// <summary>
        /// The pixels in a frame's pixel form. The Fibonacci forms code each row as its first
        /// pixel (8 bits lossless; the upper 7 bits lossy), then for each next pixel the change
        /// from the one before as a Fibonacci code ending in "11": lossless codes a change d as
        /// 2d+1 (d >= 0) or -2d; lossy codes an even step s of a predictor as s+1 or -s, a step
        /// of 2 showing half of it.
        /// </summary>
        static byte[] Encode(byte[] pixels, int width, int height, VideoEncoding form)
        {
            if (form == VideoEncoding.Raw) return pixels;
            var bits = new BitWriter();
            for (int y = 0; y < height; y++)
            {
                int first = pixels[y * width];
                int previous = form == VideoEncoding.FibonacciLossless ? first : first & ~1;
                bits.Put(form == VideoEncoding.FibonacciLossless ? first : first >> 1, form == VideoEncoding.FibonacciLossless ? 8 : 7);
                for (int x = 1; x < width; x++)
                {
                    int target = pixels[y * width + x];
                    int d = target - previous;
                    if (form == VideoEncoding.FibonacciLossless)
                    {
                        bits.PutFibonacci(d >= 0 ? 2 * d + 1 : -2 * d);
                        previous = target;
                        continue;
                    }
                    int below = 2 * (int)Math.Floor(d / 2.0), step = 0, error = int.MaxValue;
                    foreach (int s in new[] { 0, -2, 2, below, below + 2 })
                    {
                        int shown = previous + (Math.Abs(s) == 2 ? s / 2 : s);
                        if (shown >= 0 && shown <= 255 && Math.Abs(shown - target) < error)
                        {
                            step = s;
                            error = Math.Abs(shown - target);
                        }
                    }
                    bits.PutFibonacci(step >= 0 ? step + 1 : -step);
                    previous += step;
                }
            }
            return bits.ToArray();
        }

        /// <summary>
        /// Bits written first to the highest bit of each byte.
        /// </summary>
        sealed class BitWriter
        {
            readonly List<byte> _bytes = new List<byte>();
            int _count;

            public void Put(int value, int bitCount)
            {
                for (int i = bitCount - 1; i >= 0; i--)
                {
                    if (_count % 8 == 0) _bytes.Add(0);
                    if (((value >> i) & 1) != 0) _bytes[_bytes.Count - 1] |= (byte)(0x80 >> (_count % 8));
                    _count++;
                }
            }

            /// <summary>
            /// A value of 1 or more as the sum of Fibonacci numbers 1, 2, 3, 5 ... (one bit
            /// each, smallest first, no two neighbours), then a 1.
            /// </summary>
            public void PutFibonacci(int value)
            {
                var fibonacci = new List<int> { 1, 2 };
                while (fibonacci[fibonacci.Count - 1] <= value)
                    fibonacci.Add(fibonacci[fibonacci.Count - 1] + fibonacci[fibonacci.Count - 2]);
                var used = new bool[fibonacci.Count];
                int top = -1;
                for (int i = fibonacci.Count - 1; i >= 0; i--)
                    if (fibonacci[i] <= value)
                    {
                        value -= fibonacci[i];
                        used[i] = true;
                        top = Math.Max(top, i);
                    }
                for (int i = 0; i <= top; i++)
                    Put(used[i] ? 1 : 0, 1);
                Put(1, 1);
            }

            public byte[] ToArray()
            {
                return _bytes.ToArray();
            }
        }

        /// <summary>
        /// An LCD frame ('X'): width and height as 4-byte numbers, then 4 bytes (blue, green, red,
        /// alpha) a pixel: the live view in grey at the screen's size, and the last touch marked
        /// (white for a tap, red for a hold).
        /// </summary>
        byte[] LcdFrame()
        {
            double viewX, viewY;
            byte[] view = Draw(false, _highMag, LcdWidth, LcdHeight, out viewX, out viewY);
            var frame = new byte[8 + view.Length * 4];
            BitConverter.GetBytes(LcdWidth).CopyTo(frame, 0);
            BitConverter.GetBytes(LcdHeight).CopyTo(frame, 4);
            for (int i = 0; i < view.Length; i++)
            {
                bool touched = i % LcdWidth == _touchedX && i / LcdWidth == _touchedY;
                frame[8 + 4 * i] = frame[9 + 4 * i] = touched ? (_touchedType == "HOLD" ? (byte)0 : (byte)255) : view[i];
                frame[10 + 4 * i] = touched ? (byte)255 : view[i];
                frame[11 + 4 * i] = 255;
            }
            return frame;
        }

        #endregion
    }
}
