namespace EVTARA.FIT.SmartClassFiber
{
    /// <summary>
    /// The outcome of a focus motor calibration (AUTOFOCUS CALIBRATE), filled in line by line from
    /// the device's EXP, MINCONTRAST, OFFSET and CALIBRATE replies.
    /// </summary>
    public class FocusMotorCalResult
    {
        public double Exposure { get; set; }

        public double MinContrast { get; set; }

        public double Offset { get; set; }

        /// <summary>
        /// The device's result code for the calibration.
        /// </summary>
        public int Result { get; set; }
    }
}
