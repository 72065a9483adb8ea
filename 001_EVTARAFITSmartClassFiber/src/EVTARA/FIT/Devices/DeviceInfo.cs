using System;

namespace EVTARA.FIT.Devices
{
    /// <summary>
    /// A copy of what a device told about itself, kept after the device has gone.
    /// </summary>
    [Serializable]
    public class DeviceInfo : IDeviceInfo
    {
        #region - Constructors -

        public DeviceInfo()
        {
        }

        /// <summary>
        /// Copies the values of <paramref name="other"/>. A source that keeps no calibration date
        /// (the SCF message streams throw NotSupportedException for it) leaves CalibrationDate
        /// null.
        /// </summary>
        public DeviceInfo(IDeviceInfo other)
        {
            Model = other.Model;
            SerialNumber = other.SerialNumber;
            FirmwareVersion = other.FirmwareVersion;
            try
            {
                CalibrationDate = other.CalibrationDate;
            }
            catch (NotSupportedException)
            {
                CalibrationDate = null;
            }
        }

        #endregion

        #region - IDeviceInfo Members -

        public string Model { get; set; }

        public string SerialNumber { get; set; }

        public Version FirmwareVersion { get; set; }

        public DateTime? CalibrationDate { get; set; }

        #endregion
    }
}
