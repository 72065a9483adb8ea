// Stand-in for an SCF device, continued: what every microscope and handset answers beside its
// identity (label and hardware, time, USB speed and resets, features enabled by code, LED
// normalisation and memory), computed from the simulated device's own state.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Simulators
{
    public partial class SimulatedScfDevice
    {
        readonly HashSet<string> _enabledFeatures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int _usbResets;
        double _normalisedBrightness = 1;

        #region Microscope state

        /// <summary>
        /// A setting of its store as "CMD value" sets it (its label is "LABEL", its hardware
        /// "HW_ASM" and "HW_VER", a geometry value "UMPERPIXEL" ...), or null before it is set.
        /// </summary>
        public string this[string command]
        {
            get
            {
                lock (_lock)
                {
                    string value;
                    return _settings.TryGetValue(command, out value) ? value : null;
                }
            }
            set
            {
                lock (_lock) _settings[command] = value;
            }
        }

        /// <summary>
        /// The speed its USB link runs at, "FS" or "HS"; a USB reset changes it.
        /// </summary>
        public string UsbSpeed { get; private set; }

        /// <summary>
        /// Whether the link failed to come up at high speed since it was made.
        /// </summary>
        public bool HighSpeedFailure { get; set; }

        /// <summary>
        /// The brightness of its LED, 1 as made; LED normalisation fits the shutter rows of each
        /// exposure to it, and fails below 0.2.
        /// </summary>
        public double LedBrightness { get; set; }

        /// <summary>
        /// The memory that MEM peeks at.
        /// </summary>
        public readonly byte[] Memory = new byte[0x10000];

        /// <summary>
        /// Enables a feature that is enabled by code ("PASSFAIL", "FCMOBILE" or "USBVIDEO"). The
        /// device takes no code itself: only a test's own call enables a feature.
        /// </summary>
        public void EnableFeature(string feature)
        {
            lock (_lock) _enabledFeatures.Add(feature);
        }

        /// <summary>
        /// A save started on the device itself: it says so, is busy for the given time and answers
        /// nothing (the heartbeat included), then says the save finished.
        /// </summary>
        public void Save(int busyMs)
        {
            lock (_lock) SendText("SAVE = STARTED");
            IsResponding = false;
            Thread.Sleep(busyMs);
            IsResponding = true;
            lock (_lock) SendText("SAVE = 0");
        }

        #endregion

        partial void AddMicroscopeCommands()
        {
            UsbSpeed = "FS";
            LedBrightness = 1.0;
            _settings["USBCONNECTMODE"] = "AUTO";

            _commands["USP"] = argument => "USP = " + UsbSpeed;
            _commands["USBENUM"] = argument => argument == null ? null
                : argument.ToUpperInvariant() == "COUNT" ? "USBENUM COUNT = " + _usbResets
                : argument.ToUpperInvariant() == "HSFAILURE" ? "USBENUM HSFAILURE = " + (HighSpeedFailure ? "1" : "0")
                : "??USBENUM??";
            // The link goes and comes back at the speed asked for.
            _commands["RSU"] = argument =>
            {
                _usbResets++;
                new Thread(() =>
                {
                    Thread.Sleep(100);
                    DetachUsb();
                    UsbSpeed = argument == "HS" ? "HS" : "FS";
                    AttachUsb();
                }) { IsBackground = true }.Start();
                return null;
            };
            // A restart: its clock starts again from zero.
            _commands["RST"] = argument =>
            {
                _poweredOn.Restart();
                return null;
            };
            foreach (var feature in new[] { "PASSFAIL", "FCMOBILE", "USBVIDEO" })
            {
                string name = feature;
                // A code sent is refused: the feature stays as it is.
                _commands[name] = argument => name + " = " + (_enabledFeatures.Contains(name) ? "Enabled" : "Disabled");
            }
            // LED normalisation: the shutters are fitted to its brightness (answered with those of
            // exposure 0 and 1000 and the colour offset left); too dim, it fails with the shutter
            // of exposure 0 it would need.
            _commands["MFG"] = argument =>
            {
                if (LedBrightness < 0.2)
                    return "MFG = " + (int)Math.Round(ShutterRows / LedBrightness);
                _normalisedBrightness = LedBrightness;
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, "MFG = {0} {1} {2:0.00}", Shutter(0), Shutter(1000), 1 - LedBrightness);
            };
            _commands["MEM"] = argument =>
            {
                int location = Convert.ToInt32(argument);
                return "MEM = " + location + " " + Memory[location];
            };
        }
    }
}
