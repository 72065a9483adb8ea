using EVTARA.FIT.Devices;
using EVTARA.FIT.DotNetCommons.Collections;

namespace EVTARA.FIT.USBPowerMeter
{
    /// <summary>
    /// Represents a standard OPM reading.
    /// </summary>
    public interface IReadingValues
    {
        /// <summary>
        /// The value reading
        /// </summary>
        double Reading { get; }

        /// <summary>
        /// Whether or not the reading is ref mode. If the power is being displayed as
        /// a difference from reference, a compare, this would be true.
        /// </summary>
        bool IsRefMode { get; }

        /// <summary>
        /// Whether or not the power is being displayed in watts or rather in dBm.
        /// </summary>
        bool IsWattsMode { get; }

        /// <summary>
        /// The wavelength 
        /// </summary>
        int Wavelength { get; }

        /// <summary>
        /// Whether or not the meter in in automatic wavelength mode and has adjusted
        /// to the current wavelength.
        /// </summary>
        bool IsAutoWavelength { get; }

        /// <summary>
        /// The reading frequency
        /// </summary>
        int Frequency { get; }

        /// <summary>
        /// The reading type. Indicates whether the value is valid, too low as per the
        /// device, or too high.
        /// </summary>
        ReadingValueType ReadingType { get; }

        /// <summary>
        /// Additional data.
        /// </summary>
        IPropertyBag AuxInfo { get; }

        /// <summary>
        /// Indicates that the user provided theshold has been exceeded or not.
        /// </summary>
        bool IsThresholdExceeded { get; }

        /// <summary>
        /// Resistor value
        /// </summary>
        double ResistorValue { get; }
        
        /// <summary>
        /// PCBA Temperature value
        /// </summary>
        double Temperature { get; }
    }
}
