/*
 * Tracks the meter's reference-mode flag from pushed readings. Each reading from
 * ReadingValuesProperty updates the stored value, marks it initialized and, when the flag differs
 * from the previous reading, raises a change event to every registered handler.
 */
namespace EVTARA.FIT.USBPowerMeter
{
    using System;
    using EVTARA.FIT.Devices;

    internal class RefModeProperty : DeviceProperty<bool>
    {
        public RefModeProperty(ReadingValuesProperty readingValuesProp, ISendInterfaceMessage msgSender)
            : base("IsRefMode", "IsRefMode", msgSender)
        {
            readingValuesProp.MessageReceived += readingValuesProp_MessageReceived;
        }

        void readingValuesProp_MessageReceived(IReadingValues readings)
        {
            bool newValue = readings.IsRefMode;
            _returnedValue = newValue;
            ValueInitialized = true;
            if (newValue != _oldValue)
            {
                PropertyChangedEventArgs<bool> args = new PropertyChangedEventArgs<bool>(this.Name, _oldValue, newValue);
                foreach (Delegate d in _propertyChangedHandlers)
                {
                    // DynamicInvoke runs handlers synchronously on the thread raising
                    // MessageReceived, and wraps any handler exception in a
                    // TargetInvocationException.
                    d.DynamicInvoke(new object[] { this, args });
                }
            }
            _oldValue = newValue;
        }

    }
}
