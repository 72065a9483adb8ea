using EVTARA.FIT.Devices;

namespace EVTARA.FIT.Communication
{
    /// <summary>
    /// A serial port and the USB id of the device that provides it.
    /// </summary>
    public class COMPortInfo
    {
        public COMPortInfo(string portName, HardwareID hardwareID)
        {
            PortName = portName;
            HardwareID = hardwareID;
        }

        /// <summary>
        /// The name to open the port by.
        /// </summary>
        public string PortName { get; private set; }

        /// <summary>
        /// The USB id of the device behind the port; null when not known.
        /// </summary>
        public HardwareID HardwareID { get; private set; }

        public override string ToString()
        {
            return PortName + " (" + HardwareID + ")";
        }
    }
}
