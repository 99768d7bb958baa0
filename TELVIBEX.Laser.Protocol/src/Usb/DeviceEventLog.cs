/*
 * Recording hooks for transfer errors and for device arrival and removal. Because of
 * [Conditional], calls to them are compiled in only when that symbol is defined, and the bodies
 * are empty anyway.
 */
namespace TELVIBEX.Laser.Protocol.Usb
{
    using System.Diagnostics;

    public static class DeviceEventLog
    {
        [Conditional("TELVIBEX_DEVICE_EVENT_LOG_REMOVED")]
        public static void RecordTransferError(string where, int err, byte endpoint = 0)
        {
        }

        [Conditional("TELVIBEX_DEVICE_EVENT_LOG_REMOVED")]
        public static void RecordArrival(string devicePath)
        {
        }

        [Conditional("TELVIBEX_DEVICE_EVENT_LOG_REMOVED")]
        public static void RecordRemoval(string devicePath)
        {
        }
    }
}
