/*
 * Carries a device property's change to PropertyChanged handlers, raised only when a received
 * value differs from the one last reported.
 */
using System;

namespace EVTARA.FIT.Devices
{
    public class PropertyChangedEventArgs<T> : EventArgs
    {
        public PropertyChangedEventArgs(string propertyName, T oldValue, T newValue)
        {
            PropertyName = propertyName;
            OldValue = oldValue;
            NewValue = newValue;
        }

        /// <summary>
        /// The property's Name, not its message name.
        /// </summary>
        public string PropertyName { get; private set; }
        public T OldValue { get; private set; }
        public T NewValue { get; private set; }
    }
}
