// Stand-in for the board vendor's CyUSB driver library (not served by any registry): with no
// driver and no board attached, every device list is empty and every lookup finds nothing.
namespace CyUSB
{
    public sealed class USBDeviceList : IDisposable
    {
        /// <summary>Enumerates the devices of the given driver class; no board is attached here.</summary>
        public USBDeviceList(byte deviceMask)
        {
        }

        public int Count => 0;

        public CyUSBDevice this[int index] => null;

        public CyUSBDevice this[int vendorId, int productId] => null;

        public void Dispose()
        {
        }
    }

    /// <summary>One attached board; the empty device list never hands one out.</summary>
    public sealed class CyUSBDevice
    {
        private CyUSBDevice()
        {
        }

        public ushort VendorID { get; }
        public ushort ProductID { get; }
        public string Path { get; } = "";
        public CyUSBEndPoint[] EndPoints { get; } = Array.Empty<CyUSBEndPoint>();
        public CyControlEndPoint ControlEndPt { get; }

        public CyUSBEndPoint EndPointOf(byte address) => EndPoints.FirstOrDefault(e => e.Address == address);
    }
}
