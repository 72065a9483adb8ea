using System;

namespace EVTARA.FIT.Devices
{
    /// <summary>
    /// What a device tells about itself.
    /// </summary>
    public interface IDeviceInfo
    {
        string Model { get; }

        string SerialNumber { get; }

        Version FirmwareVersion { get; }

        /// <summary>
        /// When the device was last calibrated, or null when it is not known.
        /// </summary>
        DateTime? CalibrationDate { get; }
    }
}
