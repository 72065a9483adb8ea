/*
 * A mutable record of one meter reading, whose properties are all plain get/set values that
 * callers fill and read back.
 */
using EVTARA.FIT.DotNetCommons.Collections;

namespace EVTARA.FIT.USBPowerMeter
{
    /// <summary>
    /// A reading as the device interfaces decode it and as the host builds it in reference mode.
    /// </summary>
    public class ReadingValues : IReadingValues
    {
        public ReadingValues()
        {
            // AuxInfo starts as a PropertyBag rather than null, though its public setter can still
            // replace it with null.
            AuxInfo = new PropertyBag();
        }

        public double Reading { get; set; }
        public bool IsRefMode { get; set; }
        public bool IsWattsMode { get; set; }
        public int Wavelength { get; set; }
        public bool IsAutoWavelength { get; set; }
        public int Frequency { get; set; }
        public ReadingValueType ReadingType { get; set; }
        public IPropertyBag AuxInfo { get; set; }
        public bool IsThresholdExceeded { get; set; }
        public double ResistorValue { get; set; }
        public double Temperature { get; set; }

        public override string ToString()
        {
            // Reading -12.346, Wavelength 1550 and Frequency 270 give "-12.35 @ 1550 nm, 270 Hz, "
            // followed by ReadingType; f2 rounds to two decimals using the current culture's
            // decimal separator.
            return string.Format("{0:f2} @ {1} nm, {2} Hz, {3}", Reading, Wavelength, Frequency, ReadingType);
        }
    }
}
