/*
 * Loads firmware images embedded in this assembly as manifest resources into static properties.
 * Load walks every resource name and gives each name to the first empty property whose substring
 * test it passes. LoadResource then reads the resource's bytes and a version parsed from the name.
 * The properties stay null until a matching resource is found, so callers must call Load and check
 * its result before reading them.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using EVTARA.FIT.Logging;

namespace EVTARA.FIT.USBPowerMeter
{
    /// <summary>
    /// Provides the embedded firmware.
    /// </summary>
    class OPMFirmware
    {
        private static ILogger _Logger;
        private static ILogger Logger
        {
            get
            {
                if (_Logger == null)
                {
                    _Logger = LoggingService.GetLogger(typeof(OPMFirmware));    
                }
                return _Logger;
            }
        }

        /// <summary>
        /// Set only when every required image is present. A failed or partial Load is therefore
        /// retried on the next call, and that retry fills only the properties that are still null.
        /// </summary>
        private static bool _FirmwareLoaded = false;

        /// <summary>
        /// Minnow MP-60/MP-80 Firmware
        /// </summary>
        public static FirmwareInfo MinnowFirmware { get; private set; }
        
        /// <summary>
        /// Minnow V2 Firmware
        /// </summary>
        public static FirmwareInfo V2MinnowFirmware { get; private set; }
        
        /// <summary>
        /// Goby OPM Firmware (VP-60/VP-80)
        /// </summary>
        public static FirmwareInfo GobyFirmware { get; private set; }
        
        /// <summary>
        /// Cuda OPM Firmware
        /// </summary>
        public static FirmwareInfo Cuda1Firmware { get; private set; }
        
        /// <summary>
        /// Cuda OPM Firmware (HP3-60/HP3-80)
        /// </summary>
        public static FirmwareInfo Cuda2Firmware { get; private set; }
        
        /// <summary>
        /// Remora OPM firmware
        /// </summary>
        public static FirmwareInfo RemoraFirmware { get; private set; }

        
        /// <summary>
        /// Minnow MP Firmware Downgrade to 1.1.4 
        /// </summary>
        public static FirmwareInfo MinnowFirmware114 { get; private set; }


        // PowerChek Firmware
        public static FirmwareInfo PowerChekFirmware { get; private set; }

        /// <summary>
        /// Attempts to loads the embedded firmware.
        /// </summary>
        /// <returns><c>true</c> if the firmware was loaded properly.</returns>
        public static bool Load()
        {
            // Once all required images are loaded, later calls skip the resource scan entirely.
            if (_FirmwareLoaded)
            {
                return true;
            }

            try
            {
                Assembly currentAssembly = typeof(OPMFirmware).Assembly;
                foreach (string resourceName in currentAssembly.GetManifestResourceNames())
                {
                    // The first passing test in this chain handles a name, and each property keeps
                    // the first resource that matched it. A name containing "V2Minnow" also
                    // contains "Minnow", but the "V2" exclusion here sends it on to the next test.
                    if ( resourceName.Contains("Minnow") && !resourceName.Contains("V2") && MinnowFirmware == null)
                    {
                        MinnowFirmware = LoadResource(currentAssembly, resourceName);
                    }
                    else if (resourceName.Contains("V2Minnow") && (V2MinnowFirmware == null))
                    {
                        V2MinnowFirmware = LoadResource(currentAssembly, resourceName);
                    }
                    else if (resourceName.Contains("Goby") && GobyFirmware == null)
                    {
                        GobyFirmware = LoadResource(currentAssembly, resourceName);
                    }
                    else if (resourceName.Contains("Remora") && RemoraFirmware == null)
                    {
                        RemoraFirmware = LoadResource(currentAssembly, resourceName);
                    }
                    else if (resourceName.Contains("Cuda1") && Cuda1Firmware == null)
                    {
                        Cuda1Firmware = LoadResource(currentAssembly, resourceName);
                    }
                    else if (resourceName.Contains("Cuda2") && Cuda2Firmware == null)
                    {
                        Cuda2Firmware = LoadResource(currentAssembly, resourceName);
                    }
                    else if (resourceName.Contains("MP-60-Downgrade") && MinnowFirmware114 == null)
                    {
                        // MinnowFirmware114 is not part of the success check below, so Load can
                        // return true while it is still null.
                        MinnowFirmware114 = LoadResource(currentAssembly, resourceName);
                    }
                    else if (resourceName.Contains("PowerChek") && PowerChekFirmware == null)
                    {
                        PowerChekFirmware = LoadResource(currentAssembly, resourceName);
                    }
                }
            }
            
            catch (Exception x)
            {
                // An exception from any resource ends the scan. Properties filled before it are
                // kept, and the check below decides the result.
                Logger.Error("Exception loading OPM firmware from resources", x);
            }

            // Success needs seven of the eight properties, all except MinnowFirmware114.
            _FirmwareLoaded = (MinnowFirmware != null) && (V2MinnowFirmware!= null)
                                    && (GobyFirmware != null) && (RemoraFirmware != null)
                                    && (Cuda1Firmware != null) && (Cuda2Firmware != null) && (PowerChekFirmware != null);
            return _FirmwareLoaded;
        }

        private static FirmwareInfo LoadResource(Assembly currentAssembly, string resourceName)
        {
            byte[] firmware = null;

            // The version comes from the first parenthesized text in the resource name: "(1.2.3)"
            // gives 1.2.3. With no parentheses it stays 0.0.0.0. Text that Version.Parse rejects,
            // including empty "()", throws to Load's catch.
            Match m = Regex.Match(resourceName, @"\((.*?)\)");
            Version firmwareVersion = new Version(0, 0, 0, 0);
            if (m.Length > 0 && m.Groups.Count == 2)
            {
                firmwareVersion = Version.Parse(m.Groups[1].Value);
            }

            // The whole resource is read with a single Read call into an array sized to the
            // stream's length.
            using (Stream resourceStream = currentAssembly.GetManifestResourceStream(resourceName))
            {
                firmware = new byte[resourceStream.Length];
                resourceStream.Read(firmware, 0, firmware.Length);
            }

            return new FirmwareInfo(firmware, firmwareVersion);
        }
    }
}
