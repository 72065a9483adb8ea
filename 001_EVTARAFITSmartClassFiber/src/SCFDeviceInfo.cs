using System;
using EVTARA.FIT.Devices;

namespace EVTARA.FIT.SmartClassFiber
{

    /// <summary>
    /// Device information for a Smart Class Fiber device.
    /// </summary>
	[Serializable]
	public class SCFDeviceInfo : DeviceInfo, ISCFDeviceInfo
	{
        /// <summary>
        /// Initializes a new instance of the <see cref="SCFDeviceInfo"/> class.
        /// </summary>
        public SCFDeviceInfo()
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="SCFDeviceInfo"/> class.
        /// </summary>
        /// <param name="other">The other.</param>
        public SCFDeviceInfo(ISCFDeviceInfo other)
            : base(other)
        {
            // The base constructor copies the common DeviceInfo fields; only the two SCF-specific
            // values are copied here. other must not be null.
            DeviceType = other.DeviceType;
            DeviceFamily = other.DeviceFamily;
        }

        #region ISCFDeviceInfo Members

        /// <summary>
        /// Gets or sets the type of the device (DolphinInspector, ORCA, etc.).
        /// </summary>
        public SCFDeviceType DeviceType { get; set; }

        /// <summary>
        /// Gets or sets the device family for this device (SmartClassFiber, SmartClassOptical).
        /// </summary>
        public DeviceFamily DeviceFamily { get; set; }

        #endregion
    }
}
