// Stand-in for the board vendor's CyUSB driver library (not served by any registry): endpoints
// with no device behind them. Every transfer fails with nothing moved, as the driver reports a
// transfer to a device that is gone; an overlapped transfer is never accepted.
namespace CyUSB
{
    public class CyUSBEndPoint
    {
        internal CyUSBEndPoint(byte address) => Address = address;

        public byte Address { get; }
        public uint TimeOut { get; set; }

        /// <summary>USBD status of the last transfer; no request reaches a device, so it stays 0.</summary>
        public uint UsbdStatus { get; }

        public bool XferData(ref byte[] buf, ref int len)
        {
            len = 0;
            return false;
        }

        public bool Abort() => false;

        public bool Reset() => false;
    }

    public sealed class CyControlEndPoint : CyUSBEndPoint
    {
        internal CyControlEndPoint() : base(0)
        {
        }

        public byte Target { get; set; }
        public byte ReqType { get; set; }
        public byte Direction { get; set; }
        public byte ReqCode { get; set; }
        public ushort Value { get; set; }
        public ushort Index { get; set; }
    }

    public sealed class CyBulkEndPoint : CyUSBEndPoint
    {
        internal CyBulkEndPoint(byte address) : base(address)
        {
        }

        /// <summary>Bytes the caller reserves for the OVERLAPPED block of one queued transfer.</summary>
        public int OverlapSignalAllocSize => System.Runtime.InteropServices.Marshal.SizeOf<OVERLAPPED>();

        public bool BeginDataXfer(ref byte[] singleXfer, ref byte[] buffer, ref int len, ref byte[] ov) => false;

        /// <summary>Waits on the transfer's event; with no transfer begun it only times out.</summary>
        public bool WaitForXfer(IntPtr ovEvent, uint timeOut) => PInvoke.WaitForSingleObject(ovEvent, timeOut) == 0;

        public bool FinishDataXfer(ref byte[] singleXfer, ref byte[] buffer, ref int len, ref byte[] ov)
        {
            len = 0;
            return false;
        }
    }
}
