/*
 * Combines a Bluetooth and a USB byte stream for one PowerChek device and routes traffic through
 * one of them, preferring USB. Assigning a USB stream switches input and output to it. Clearing
 * USB falls back to Bluetooth if one is present. A Bluetooth stream takes over routing only when
 * no USB stream exists. Each real change raises property notifications, ending with
 * ConnectionType.
 */
using System;
using System.ComponentModel;
using EVTARA.FIT.Communication;
using EVTARA.FIT.Communication.Adapters;

namespace EVTARA.FIT.USBPowerMeter
{
    public class PowerChekCompositeStream : StreamRouter<byte[]>, INotifyPropertyChanged
    {
        private ConnectionType _mode;
        public event PropertyChangedEventHandler PropertyChanged;
        void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        public IMessageStream<byte[]> BTStream
        {
            get { return GetStream("BT"); }
            internal set
            {
                // Assigning the same stream again does nothing and raises no events.
                if (BTStream != value)
                {
                    RemoveStream("BT");
                    if (value != null)
                        AddStream("BT", value);
                    NotifyPropertyChanged("BTStream");
                    // With USB present, a newly added Bluetooth stream stays registered but idle,
                    // because USB keeps the routing.
                    if (USBStream == null && value != null)
                    {
                        SetInput("BT");
                        SetOutput("BT");
                    }
                    NotifyPropertyChanged("ConnectionType");
                }
            }
        }
        public IMessageStream<byte[]> USBStream
        {
            get { return GetStream("USB"); }
            internal set
            {
                if (USBStream != value)
                {
                    RemoveStream("USB");
                    if (value != null)
                    {
                        AddStream("USB", value);
                        NotifyPropertyChanged("USBStream");
                        SetInput("USB");
                        SetOutput("USB");
                    }
                    else
                    {
                        // Removing USB while Bluetooth exists moves routing back to Bluetooth.
                        if (BTStream != null)
                        {
                            NotifyPropertyChanged("USBStream");
                            SetInput("BT");
                            SetOutput("BT");
                        }
                        else
                        {
                            NotifyPropertyChanged("USBStream");
                        }
                    }
                    NotifyPropertyChanged("ConnectionType");
                }
            }
        }
        public uint SerialNumber { get; internal set; }
        public override string ConnectionString
        {
            // The serial number is shown as eight uppercase hex digits, zero-padded; for example
            // 0x1A2B gives "00001A2B".
            get { return String.Format("{0:X8}", SerialNumber); }
        }
    }
}
