/*
 * Translates between instrument identifiers and the library's classification enums. A model string
 * reported by an instrument becomes an SCFDeviceType, and that type then maps to a firmware
 * family, a device family and a display model. A device family maps back to its device types,
 * hardware IDs and display name. PopulateDeviceInfo opens a message stream and queries the
 * instrument in a fixed order: model, then serial number, then firmware version, storing each
 * answer on the stream. It also formats connection-type flags and parses doubles leniently.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EVTARA.FIT.USBPowerMeter;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Devices;
using EVTARA.FIT.Devices.Firmware;
using EVTARA.FIT.DotNetCommons;

namespace EVTARA.FIT.SmartClassFiber {
    public static class SCFUtils {
        /// <summary>
        /// Returns the <see cref="SCFDeviceType"/> corresponding to the instrument's model string.
        /// </summary>
        public static SCFDeviceType GetDeviceType(string model)
        {
            // Only the first space-separated token is matched, so "P5000i 2.1" resolves as
            // "P5000i". A null model throws here.
            model = model.Split(' ').First().Trim();
            // String switch matching is ordinal and case-sensitive, so "p5000i" or a name with an
            // unlisted suffix falls through to Unknown.
            switch (model)
            {
                case "P5000i":
                case "P5000i-V":
                    return SCFDeviceType.Dolphin;
                case "bufeo":
                case "bufeo-V":
                case "bufeo-Navy":
                    return SCFDeviceType.Bufeo;
                case "delphin":
                case "delphin-V":
                    return SCFDeviceType.Boto;
                case "chum":
                    return SCFDeviceType.Chum;
                case "HD4i":
                    return SCFDeviceType.HD4i;
                case "HD4iP":
                    return SCFDeviceType.HD4iP;
                case "OLP-82":
                    return SCFDeviceType.OLP_82;
                case "OLP-82P":
                    return SCFDeviceType.OLP_82P;
                case "FVA-2400i":
                case "FVAi-2400":
                    return SCFDeviceType.FVAi_2400;
                case "FVD-2400i":
                case "FVDi-2400":
                    return SCFDeviceType.FVDi_2400;
                case "FVAi-2200":
                    return SCFDeviceType.FVAi_2200;
                case "FVDi-2200":
                    return SCFDeviceType.FVDi_2200;
                case "FVAi-2080":
                    return SCFDeviceType.FVAi_2080;
                case "FVDi-2080":
                    return SCFDeviceType.FVDi_2080;
                case "FVAi-2400L":
                case "FVAi-2400-L":
                    return SCFDeviceType.FVAi_2400_L;
                case "FVDi-2400L":
                case "FVDi-2400-L":
                    return SCFDeviceType.FVDi_2400_L;
                case "FVAi-2030":
                    return SCFDeviceType.FVAi_2030;
                case "TANTOR":
                case "FiberChek":
                    return SCFDeviceType.FiberChek;
                case "Pacu":
                    return SCFDeviceType.Pacu;
                case "Sidewinder":
                    return SCFDeviceType.Sidewinder;
                case "Viper":
                    // The "Viper" name has no enum value of its own and resolves to FVAm_1000.
                    return SCFDeviceType.FVAm_1000;
                case "Raven":
                    return SCFDeviceType.Raven;
                default:
                    return SCFDeviceType.Unknown;
            }
        }

        /// <summary>
        /// Sets the model, device type, serial number and firmware version of the message stream by querying the instrument.
        /// </summary>
        public static void PopulateDeviceInfo(SCFBinaryMsgStream msgStream)
        {
            // The stream is opened before the device wrapper is built on it, and every exit below
            // detaches the wrapper with Detach(false).
            msgStream.Open();
            var device = new SCFGenericDevice2(msgStream);

            // TIM is sent twice without reading a reply, before the first query that waits for
            // one.
            device.Send("TIM");
            device.Send("TIM");

            // Determine instrument model string
            var resp = device.SendAndReceive("MOD", 500);
            if (resp.TimedOut || MiscUtils.IsNullOrWhiteSpace(resp.Response)) {
                resp = device.SendAndReceive("MOD", 1500);
                if (resp.TimedOut || MiscUtils.IsNullOrWhiteSpace(resp.Response)) {
                    msgStream.IsNotResponding = true;
                    device.Detach(false);
                    return;
                }
            }
            // The reply is cut to its first token here, and GetDeviceType applies the same cut
            // again.
            var model = resp.Response.Split(' ').First().Trim();

            // Assemble device info
            msgStream.Model = model;
            msgStream.DeviceType = GetDeviceType(model);
            // A unit that reports "Sidewinder" but whose HardwareID is in the Viper set is renamed
            // to "Viper"/FVAm_1000. This relies on HardwareID already being set on the stream
            // before this call.
            if (msgStream.DeviceType == SCFDeviceType.Sidewinder && HardwareIDs.Viper.Contains(msgStream.HardwareID)) {
                msgStream.Model = "Viper";
                msgStream.DeviceType = SCFDeviceType.FVAm_1000;
            }
            // A family that is already known is kept, so only Unknown is replaced by the family
            // derived from the device type.
            if (msgStream.DeviceFamily == DeviceFamily.Unknown) {
                msgStream.DeviceFamily = GetDeviceFamily(msgStream.DeviceType);
            }

            // Determine instrument serial number
            resp = device.SendAndReceive("SNO", 500);
            if (resp.TimedOut || MiscUtils.IsNullOrWhiteSpace(resp.Response)) {
                resp = device.SendAndReceive("SNO", 1500);
                if (resp.TimedOut || MiscUtils.IsNullOrWhiteSpace(resp.Response)) {
                    msgStream.IsNotResponding = true;
                    device.Detach(false);
                    return;
                }
            }
            // The serial number is stored exactly as received, without trimming.
            msgStream.SerialNumber = resp.Response;

            // Determine instrument firmware version
            resp = device.SendAndReceive("VER", 500);
            if (resp.TimedOut || MiscUtils.IsNullOrWhiteSpace(resp.Response)) {
                resp = device.SendAndReceive("VER", 1500);
                if (resp.TimedOut || MiscUtils.IsNullOrWhiteSpace(resp.Response)) {
                    msgStream.IsNotResponding = true;
                    device.Detach(false);
                    return;
                }
            }
            // Every "!" character is removed before the version is parsed; the parse result is
            // stored as returned.
            msgStream.FirmwareVersion = MiscUtils.TryParseVersion(resp.Response.Replace("!", ""));
            device.Detach(false);
        }

        /// <summary>
        /// Builds a "|"-joined label in the fixed order USB, Wifi, BTh. ALLOY_CC and TCP both
        /// produce one "Wifi" token, so USB|TCP|ALLOY_CC gives "USB|Wifi". When no flag matches,
        /// the result is "None".
        /// </summary>
        public static string FormatConnectionType(ConnectionType cxnType)
        {
            var tokens = new List<string>();
            if (cxnType.HasFlag(ConnectionType.USB))
            {
                tokens.Add("USB");
            }
            if (cxnType.HasFlag(ConnectionType.ALLOY_CC) || cxnType.HasFlag(ConnectionType.TCP)) {
                tokens.Add("Wifi");
            }
            if (cxnType.HasFlag(ConnectionType.SPP))
            {
                tokens.Add("BTh");
            }
            if (tokens.Count == 0)
            {
                return "None";
            }
            return string.Join("|", tokens);
        }

        /// <summary>
        /// Values not listed, including every other OrcaDeviceType member, return
        /// FirmwareFamily.Unknown.
        /// </summary>
        public static FirmwareFamily GetFirmwareFamily(this OrcaDeviceType deviceType) {
            switch (deviceType) {
                case OrcaDeviceType.HD4i:
                case OrcaDeviceType.HD4iP:
                case OrcaDeviceType.OLP_82:
                case OrcaDeviceType.OLP_82P:
                    return FirmwareFamily.Orca;
                case OrcaDeviceType.FVAi_2400:
                case OrcaDeviceType.FVAi_2400_L:
                case OrcaDeviceType.FVAi_2200:
                case OrcaDeviceType.FVAi_2080:
                case OrcaDeviceType.FVDi_2400:
                case OrcaDeviceType.FVDi_2400_L:
                case OrcaDeviceType.FVDi_2200:
                case OrcaDeviceType.FVDi_2080:
                    return FirmwareFamily.Sturgeon;
                case OrcaDeviceType.FiberChek:
                    return FirmwareFamily.Tantor;
                case OrcaDeviceType.Sidewinder:
                    return FirmwareFamily.Sidewinder;
                default:
                    return FirmwareFamily.Unknown;
            }
        }

        /// <summary>
        /// FVAi_2030 belongs to the Sturgeon device family and passes IsSturgeon, but it gets
        /// FirmwareFamily.Sturgeon_2 here. Raven and Unknown both return FirmwareFamily.Unknown.
        /// </summary>
        public static FirmwareFamily GetFirmwareFamily(this SCFDeviceType deviceType) {
            switch (deviceType) {
                case SCFDeviceType.Dolphin:
                case SCFDeviceType.Bufeo:
                case SCFDeviceType.Boto:
                    return FirmwareFamily.Dolphin;
                case SCFDeviceType.HD4i:
                case SCFDeviceType.HD4iP:
                case SCFDeviceType.OLP_82:
                case SCFDeviceType.OLP_82P:
                    return FirmwareFamily.Orca;
                case SCFDeviceType.FVAi_2400:
                case SCFDeviceType.FVAi_2400_L:
                case SCFDeviceType.FVAi_2200:
                case SCFDeviceType.FVAi_2080:
                case SCFDeviceType.FVDi_2400:
                case SCFDeviceType.FVDi_2400_L:
                case SCFDeviceType.FVDi_2200:
                case SCFDeviceType.FVDi_2080:
                    return FirmwareFamily.Sturgeon;
                case SCFDeviceType.FVAi_2030:
                    return FirmwareFamily.Sturgeon_2;
                case SCFDeviceType.FiberChek:
                    return FirmwareFamily.Tantor;
                case SCFDeviceType.Sidewinder:
                case SCFDeviceType.FVAm_1000:
                    return FirmwareFamily.Sidewinder;
                case SCFDeviceType.Pacu:
                    return FirmwareFamily.Pacu;
                default:
                    return FirmwareFamily.Unknown;
            }
        }

        /// <summary>
        /// Matches the same four types that GetDeviceFamily puts in DeviceFamily.Orca.
        /// </summary>
        public static bool IsOrca(this SCFDeviceType deviceType) {
            return deviceType == SCFDeviceType.HD4i ||
                   deviceType == SCFDeviceType.HD4iP ||
                   deviceType == SCFDeviceType.OLP_82 ||
                   deviceType == SCFDeviceType.OLP_82P;
        }

        /// <summary>
        /// Covers all nine Sturgeon device types, including FVAi_2030.
        /// </summary>
        public static bool IsSturgeon(this SCFDeviceType deviceType) {
            return (deviceType == SCFDeviceType.FVAi_2400 ||
                    deviceType == SCFDeviceType.FVAi_2400_L ||
                    deviceType == SCFDeviceType.FVAi_2200 ||
                    deviceType == SCFDeviceType.FVAi_2080 ||
                    deviceType == SCFDeviceType.FVDi_2400 ||
                    deviceType == SCFDeviceType.FVDi_2400_L ||
                    deviceType == SCFDeviceType.FVDi_2200 ||
                    deviceType == SCFDeviceType.FVDi_2080 ||
                    deviceType == SCFDeviceType.FVAi_2030);
        }

        /// <summary>
        /// The sets are checked in order and the first one that contains the ID wins. Viper IDs
        /// resolve to the Sidewinder family, and Minnow and PowerChek come from the power-meter ID
        /// sets.
        /// </summary>
        public static DeviceFamily GetDeviceFamily(HardwareID hardwareID) {
            if (HardwareIDs.Dolphin.Contains(hardwareID)) {
                return DeviceFamily.Dolphin;
            } else if (HardwareIDs.Orca.Contains(hardwareID)) {
                return DeviceFamily.Orca;
            } else if (HardwareIDs.Sturgeon.Contains(hardwareID)) {
                return DeviceFamily.Sturgeon;
            } else if (HardwareIDs.Tantor.Contains(hardwareID)) {
                return DeviceFamily.Tantor;
            } else if (HardwareIDs.Pacu.Contains(hardwareID)) {
                return DeviceFamily.Pacu;
            } else if (HardwareIDs.Sidewinder.Contains(hardwareID)) {
                return DeviceFamily.Sidewinder;
            } else if (HardwareIDs.Viper.Contains(hardwareID)) {
                return DeviceFamily.Sidewinder;
            } else if (HardwareIDs.Raven.Contains(hardwareID)) {
                return DeviceFamily.Raven;
            } else if (OPMHardwareIDs.Minnow.Contains(hardwareID)) {
                return DeviceFamily.Minnow;
            } else if (OPMHardwareIDs.PowerChek.Contains(hardwareID)) {
                return DeviceFamily.PowerChek;
            } else {
                return DeviceFamily.Unknown;
            }
        }

        /// <summary>
        /// Inverse of GetDeviceTypes: every type listed there maps back to the family it is listed
        /// under.
        /// </summary>
        public static DeviceFamily GetDeviceFamily(this SCFDeviceType type) {
            switch (type) {
                case SCFDeviceType.Unknown:
                    return DeviceFamily.Unknown;
                case SCFDeviceType.Dolphin:
                case SCFDeviceType.Bufeo:
                case SCFDeviceType.Boto:
                    return DeviceFamily.Dolphin;
                case SCFDeviceType.HD4i:
                case SCFDeviceType.HD4iP:
                case SCFDeviceType.OLP_82:
                case SCFDeviceType.OLP_82P:
                    return DeviceFamily.Orca;
                case SCFDeviceType.FVAi_2400:
                case SCFDeviceType.FVAi_2400_L:
                case SCFDeviceType.FVAi_2200:
                case SCFDeviceType.FVAi_2080:
                case SCFDeviceType.FVDi_2400:
                case SCFDeviceType.FVDi_2400_L:
                case SCFDeviceType.FVDi_2200:
                case SCFDeviceType.FVDi_2080:
                case SCFDeviceType.FVAi_2030:
                    return DeviceFamily.Sturgeon;
                case SCFDeviceType.FiberChek:
                    return DeviceFamily.Tantor;
                case SCFDeviceType.Pacu:
                    return DeviceFamily.Pacu;
                case SCFDeviceType.Sidewinder:
                case SCFDeviceType.FVAm_1000:
                    return DeviceFamily.Sidewinder;
                case SCFDeviceType.Raven:
                    return DeviceFamily.Raven;
                default:
                    return DeviceFamily.Unknown;
            }
        }

        /// <summary>
        /// Minnow, PowerChek and Unknown have no entry and return null, so callers must handle a
        /// null name.
        /// </summary>
        public static string GetDisplayName(this DeviceFamily family) {
            switch (family) {
                case DeviceFamily.Dolphin:
                    return "P5000i";
                case DeviceFamily.Orca:
                    return "OLP-82x/HD4ix";
                case DeviceFamily.Sturgeon:
                    return "FVAi/FVDi-xxxx";
                case DeviceFamily.Tantor:
                    return "FiberChek";
                case DeviceFamily.Pacu:
                    return "FBPP-WiFi";
                case DeviceFamily.Sidewinder:
                    return "Sidewinder";
                case DeviceFamily.Raven:
                    return "Raven";
                default:
                    return null;
            }
        }

        /// <summary>
        /// The three Dolphin-family types share "P5000i". Other types use their enum name with
        /// underscores turned into hyphens, so FVAi_2400_L gives "FVAi-2400-L" and Unknown gives
        /// "Unknown".
        /// </summary>
        public static string GetDisplayModel(this SCFDeviceType deviceType) {
            switch (deviceType) {
                case SCFDeviceType.Dolphin:
                case SCFDeviceType.Bufeo:
                case SCFDeviceType.Boto:
                    return "P5000i";
                case SCFDeviceType.Pacu:
                    return "FBPP-WiFi";
                default:
                    return deviceType.ToString().Replace("_", "-");
            }
        }

        /// <summary>
        /// Returns a new array on each call. Families without SCF device types, such as Minnow,
        /// PowerChek and Unknown, get an empty array rather than null.
        /// </summary>
        public static SCFDeviceType[] GetDeviceTypes(this DeviceFamily family) {
            switch (family) {
                case DeviceFamily.Dolphin:
                    return new[] {
                        SCFDeviceType.Dolphin,
                        SCFDeviceType.Bufeo,
                        SCFDeviceType.Boto
                    };
                case DeviceFamily.Orca:
                    return new[] {
                        SCFDeviceType.HD4i,
                        SCFDeviceType.HD4iP,
                        SCFDeviceType.OLP_82,
                        SCFDeviceType.OLP_82P
                    };
                case DeviceFamily.Sturgeon:
                    return new[] {
                        SCFDeviceType.FVAi_2400,
                        SCFDeviceType.FVAi_2400_L,
                        SCFDeviceType.FVAi_2200,
                        SCFDeviceType.FVAi_2080,
                        SCFDeviceType.FVDi_2400,
                        SCFDeviceType.FVDi_2400_L,
                        SCFDeviceType.FVDi_2200,
                        SCFDeviceType.FVDi_2080,
                        SCFDeviceType.FVAi_2030
                    };
                case DeviceFamily.Tantor:
                    return new[] { SCFDeviceType.FiberChek };
                case DeviceFamily.Pacu:
                    return new[] { SCFDeviceType.Pacu };
                case DeviceFamily.Sidewinder:
                    return new[] { 
                        SCFDeviceType.Sidewinder,
                        SCFDeviceType.FVAm_1000
                    };
                case DeviceFamily.Raven:
                    return new[] { SCFDeviceType.Raven };
                default:
                    return new SCFDeviceType[] { };
            }
        }

        /// <summary>
        /// For Sidewinder this returns only HardwareIDs.Sidewinder, even though
        /// GetDeviceFamily(HardwareID) also maps Viper IDs to that family. Unlisted families get an
        /// empty sequence.
        /// </summary>
        public static IEnumerable<HardwareID> GetHardwareIDs(this DeviceFamily family) {
            switch (family) {
                case DeviceFamily.Dolphin:
                    return HardwareIDs.Dolphin;
                case DeviceFamily.Orca:
                    return HardwareIDs.Orca;
                case DeviceFamily.Sturgeon:
                    return HardwareIDs.Sturgeon;
                case DeviceFamily.Tantor:
                    return HardwareIDs.Tantor;
                case DeviceFamily.Pacu:
                    return HardwareIDs.Pacu;
                case DeviceFamily.Sidewinder:
                    return HardwareIDs.Sidewinder;
                case DeviceFamily.Raven:
                    return HardwareIDs.Raven;
                case DeviceFamily.Minnow:
                    return OPMHardwareIDs.Minnow;
                case DeviceFamily.PowerChek:
                    return OPMHardwareIDs.PowerChek;
                default:
                    return Enumerable.Empty<HardwareID>();
            }
        }

        /// <summary>
        /// Parses with NumberStyles.Any under the invariant culture, so "1,234.5" gives 1234.5
        /// whatever the machine's locale. Failures never throw; each is turned into a fallback
        /// value instead.
        /// </summary>
        public static double ParseDouble(string s) {
            try {
                return Double.Parse(s, NumberStyles.Any, CultureInfo.InvariantCulture);
            } catch (OverflowException) {
                // When Double.Parse throws OverflowException, the sign of the text picks the
                // clamp: "-1e400" gives Double.MinValue, and any other text gives Double.MaxValue.
                if (s.Trim().StartsWith("-")) {
                    return Double.MinValue;
                } else {
                    return Double.MaxValue;
                }
            } catch (FormatException) {
                // Malformed text gives 0.0 unless it reads "NaN" in any letter case, so a result
                // of 0.0 cannot be told apart from a real zero.
                if (MiscUtils.EqualsIgnoreCase(s.Trim(), "NaN")) {
                    return Double.NaN;
                }
                else
                {
                    return 0.0;
                }
            } catch (Exception) {
                // Any other exception, including the one thrown for a null argument, also gives
                // 0.0.
                return 0.0;
            }
        }
    }
}
