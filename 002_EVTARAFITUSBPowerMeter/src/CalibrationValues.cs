/*
 * Plain holders for calibration data. CalibrationValues starts with two empty lists that callers
 * fill in place, because the setters are private. WavelengthProperties pairs one wavelength with
 * its limit and reference value.
 */
using System.Collections.Generic;
using EVTARA.FIT.Devices;

namespace EVTARA.FIT.USBPowerMeter
{
    public class CalibrationValues
    {
        public List<double> ResistorValues { get; private set; }
        public List<double> WavelengthValues { get; private set; }

        public CalibrationValues()
        {
            ResistorValues = new List<double>();
            WavelengthValues = new List<double>();
        }
    }

    public class WavelengthProperties
    {
        public int Wavelength { get; set; }

        public double Limit { get; set; }

        public double Reference { get; set; }

        public WavelengthProperties(int wave, double limit, double reference)
        {
            Wavelength = wave;
            Limit = limit;
            Reference = reference;
        }
    }
}
