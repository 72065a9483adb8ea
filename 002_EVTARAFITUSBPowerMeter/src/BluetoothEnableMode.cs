namespace EVTARA.FIT.USBPowerMeter
{
    /// <summary>
    /// Holds either a set request (Enable and Mode) or a get reply (Result). Each constructor fills
    /// only its own fields and leaves the others at their defaults.
    /// </summary>
    public class BluetoothEnableMode
    {
        /// <summary>
        /// Enable/Disable
        /// </summary>
        public bool Enable { get; set; }

        /// <summary>
        /// Mode of bluetooth
        /// </summary>
        public byte Mode { get; set; }

        /// <summary>
        /// Result for Get Command
        /// </summary>
        public bool Result { get; set; }

        /// <summary>
        /// Constructor for set OPM Enable/Disable
        /// </summary>
        public BluetoothEnableMode( bool enable, byte mode)
        {
            Enable = enable;
            Mode = mode;
        }

        /// <summary>
        /// Constructor for Get Result
        /// </summary>
        public BluetoothEnableMode( bool result)
        {
            // Enable stays false and Mode stays 0 here, so a reply object cannot be read as a
            // request.
            Result = result;
        }
    }
}
