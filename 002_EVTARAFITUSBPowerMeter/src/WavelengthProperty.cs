/*
 * Mirrors the meter's current wavelength from the stream of readings. ReadingValuesProperty pushes
 * each reading, and the handler stores its wavelength as the returned value. When that differs
 * from the last one seen, it raises a change event with the old and new numbers to every
 * registered handler.
 */
namespace EVTARA.FIT.USBPowerMeter
{
    using System;
    using EVTARA.FIT.Devices;

    /*
     * Designed to be an observable property
     */
    internal class WavelengthProperty : DeviceProperty<int>
    {

        public WavelengthProperty(ReadingValuesProperty readingValuesProp, ISendInterfaceMessage msgSender)
            : base("Wavelength", "Wavelength", msgSender)
        {
            readingValuesProp.MessageReceived += readingValuesProp_MessageReceived;
        }

        void readingValuesProp_MessageReceived(IReadingValues readings)
        {
            int newValue = readings.Wavelength;
            _returnedValue = newValue;
            ValueInitialized = true;
            if (newValue != _oldValue)
            {
                PropertyChangedEventArgs<int> args = new PropertyChangedEventArgs<int>(this.Name, _oldValue, newValue);
                foreach (Delegate d in _propertyChangedHandlers)
                {
                    d.DynamicInvoke(new object[] { this, args });
                }
            }
            // Updated after notifying, so handlers receive the previous value as old; for example,
            // 1310 followed by 1550 reports old 1310 and new 1550.
            _oldValue = newValue;
        }

    }
}
