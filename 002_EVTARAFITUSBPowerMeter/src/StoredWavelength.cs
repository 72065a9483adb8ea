/*
 * Data holders for calibration results, plus StoredWavelength, a per-wavelength setting with a
 * reference and limits. StoredWavelength raises PropertyChanged only for Wavelength, Reference and
 * LowLimit; its other properties change silently. Its equality covers those same three values,
 * while Clone copies all seven settable values into a new object that has no subscribers.
 */
using System;
using System.ComponentModel;
using EVTARA.FIT.Devices;

namespace EVTARA.FIT.USBPowerMeter
{
    public class UpperResistorCalibrationInfo
    {
        public double Reading { get; private set; }
        public int Index { get; private set; }

        public string Status { get; set; }

        /// <summary>
        /// Each constructor fills one value and leaves the others at their defaults; for example, a
        /// reading-only instance reports index 0 and a null status.
        /// </summary>
        public UpperResistorCalibrationInfo(double val)
        {
            Reading = val;
        }

        public UpperResistorCalibrationInfo(int val)
        {
            Index = val;
        }

        public UpperResistorCalibrationInfo(string status)
        {
            Status = status;
        }
    }

    public class ResistorCalibrationInfo
    {
        public int Resistor { get; private set; }
        public double Value { get; private set; }

        /// <summary>
        /// Settable after construction, so it stays null until a caller assigns it.
        /// </summary>
        public byte[] HIDResponse { get; set; }

        public ResistorCalibrationInfo(int res, double val)
        {
            Resistor = res;
            Value = val;
        }
    }

    public class WavelengthCalibrationInfo
    {
        public int Wavelength { get; private set; }
        public double Value { get; private set; }

        public byte[] HIDResponse { get; set; }

        public string Error { get; set; }

        public WavelengthCalibrationInfo(int wavlength, double val)
        {
            Wavelength = wavlength;
            Value = val;
        }
    }


    public class StoredWavelength : IEquatable<StoredWavelength>
    {
        #region private fields
        private int _wavelength;
        private double _reference;
        private double _lowLimit;

        #endregion
        #region event handlers
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// NaN limits mark them as unset. The notifications raised here reach no one, because
        /// nothing can have subscribed yet.
        /// </summary>
        public StoredWavelength()
        {
            LowLimit = double.NaN;
            WarningLimit = double.NaN;
            HighLimit = double.NaN;
            _lowLimitUnit = "dB";
        }

        public StoredWavelength(int wavelength) : this()
        {
            Wavelength = wavelength;
        }
        #endregion

        #region public properties
        public int Wavelength
        {
            get { return _wavelength; }
            set
            {
                if (_wavelength != value)
                {
                    _wavelength = value;
                    NotifyPropertyChanged("Wavelength");
                }
            }
        }

        public double Reference
        {
            get { return _reference; }
            set
            {
                if (_reference != value)
                {
                    _reference = value;
                    NotifyPropertyChanged("Reference");
                }
            }
        }

        private string _lowLimitUnit;

        /// <summary>
        /// Setting the unit raises no notification.
        /// </summary>
        public string LowLimitUnit
        {
            get { return _lowLimitUnit; }
            set
            {
                _lowLimitUnit = value;
            }
        }

        public double LowLimit
        {
            get { return _lowLimit; }
            set
            {
                // NaN never equals itself, so assigning NaN when the limit is already NaN still
                // raises a notification.
                if (_lowLimit != value)
                {
                    _lowLimit = value;
                    NotifyPropertyChanged("LowLimit");
                }
            }
        }

        public bool IsEnabled { get; set; }
        public double HighLimit { get; set; }
        public double WarningLimit { get; set; }
        #endregion

        #region IEquatable

        // overload this so debuggers can make more sense of this type
        public override string ToString()
        {
            // For example, wavelength 1310, reference -3.456 and an unset limit print as 1310,
            // -3.46, NaN, with the NaN text taken from the current culture.
            return string.Format("{0}, {1:f2}, {2:f2}", Wavelength, Reference, LowLimit);
        }

        /// <summary>
        /// HighLimit, WarningLimit, IsEnabled and the unit are ignored, and two NaN low limits
        /// count as equal.
        /// </summary>
        public bool Equals(StoredWavelength other)
        {
            return Wavelength == other.Wavelength && Reference == other.Reference &&
                (LowLimit == other.LowLimit || (double.IsNaN(LowLimit) && double.IsNaN(other.LowLimit)));
        }
        #endregion

        public StoredWavelength Clone()
        {
            // The object initializer runs the property setters, so the source's values replace the
            // NaN limits and dB unit set by the default constructor.
            return new StoredWavelength()
            {
                Wavelength = this.Wavelength,
                Reference = this.Reference,
                LowLimit = this.LowLimit,
                LowLimitUnit = this.LowLimitUnit,
                IsEnabled = this.IsEnabled,
                HighLimit = this.HighLimit,
                WarningLimit = this.WarningLimit
            };
        }
    }
}
