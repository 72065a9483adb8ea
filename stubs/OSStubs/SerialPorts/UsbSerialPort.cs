// Part of the stand-in for the operating system's list of USB serial ports (on Windows, the COM ports
// Plug and Play lists with the USB id of the device behind each). See UsbSerialPortList.

namespace OSStubs
{
    /// <summary>
    /// A serial port that a USB device provides.
    /// </summary>
    public sealed class UsbSerialPort
    {
        public UsbSerialPort(string portName, int vendorId, int productId)
        {
            PortName = portName;
            VendorId = vendorId;
            ProductId = productId;
        }

        /// <summary>
        /// The name to open the port by (here the slave path of a pseudo-terminal).
        /// </summary>
        public string PortName { get; private set; }

        public int VendorId { get; private set; }

        public int ProductId { get; private set; }
    }
}
