namespace TELVIBEX.Laser.Protocol.Usb
{
    using TELVIBEX.Core.ExtensionAxis;

    /// <summary>
    /// Send-side log of the laser link: a caller tags the context of the send it is about to make,
    /// so the line of that send can be found in the desktop log.
    /// </summary>
    public static class LaserLogger
    {
        public static void TagSendCtx(string context)
        {
            RotaryAxisDesktopLog.Log("[SendCtx] " + context);
        }
    }
}
