// Stands in for LibUsbDotNet's device notify info (the package is not served here).
namespace LibUsbDotNet.DeviceNotify
{
    /// <summary>
    /// The device a notification is about.
    /// </summary>
    public class UsbDeviceNotifyInfo
    {
        internal UsbDeviceNotifyInfo(int idVendor, int idProduct, string name)
        {
            IdVendor = idVendor;
            IdProduct = idProduct;
            Name = name;
        }

        public int IdVendor { get; private set; }

        public int IdProduct { get; private set; }

        /// <summary>
        /// The device path.
        /// </summary>
        public string Name { get; private set; }
    }
}
