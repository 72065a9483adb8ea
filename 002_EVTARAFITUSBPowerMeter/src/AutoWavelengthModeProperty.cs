/*
 * Copies the auto-wavelength flag from each reading into a boolean device property. Every reading
 * from the readings property updates the returned value and marks it initialized. Registered
 * change handlers run only when the flag differs from the one seen in the previous reading, so the
 * first reading fires them only if the flag is true.
 */
using EVTARA.FIT.Devices;

namespace EVTARA.FIT.USBPowerMeter
{
    class AutoWavelengthModeProperty : DeviceProperty<bool>
    {
        public AutoWavelengthModeProperty(ReadingValuesProperty readingValuesProp, ISendInterfaceMessage msgSender)
            : base("AutoWavelengthMode", "SetAutoWaveMode", msgSender)
        {
            readingValuesProp.MessageReceived += new System.Action<IReadingValues>(readingValuesProp_MessageReceived);
        }

        void readingValuesProp_MessageReceived(IReadingValues readings)
        {
            bool newValue = readings.IsAutoWavelength;

            _returnedValue = newValue;
            ValueInitialized = true;

            if (newValue != _oldValue)
            {
                var propChangedEvent = new PropertyChangedEventArgs<bool>(Name, _oldValue, newValue);

                foreach (var handler in _propertyChangedHandlers)
                {
                    handler.DynamicInvoke(this, propChangedEvent);
                }
            }

            _oldValue = newValue;
        }
    }
}
