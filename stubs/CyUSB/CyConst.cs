// Stand-in for the board vendor's CyUSB driver library (not served by any registry): the
// constants and class-GUID switch the callers use.
namespace CyUSB
{
    public static class CyConst
    {
        public const byte DEVICES_CYUSB = 1;
        public const byte TGT_DEVICE = 0;
        public const byte REQ_VENDOR = 2;
        public const byte DIR_TO_HOST = 0x80;

        /// <summary>No driver is installed, so there is no device class to bind the GUID to.</summary>
        public static void SetClassGuid(string guid)
        {
        }
    }
}
