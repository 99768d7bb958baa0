/*
 * Checks that CC3DFirmwareDeviceLock grants one holder per device path, ignores case and a
 * trailing NUL when comparing paths, and frees the path once the holder is disposed.
 */
using TELVIBEX.Laser.Protocol.CC3D;
using Xunit;

namespace TELVIBEX.Tests.Protocol;

public class CC3DFirmwareDeviceLockTests
{
    [Fact]
    public async Task OneDevicePathHasOneOwnerAtATime()
    {
        // A fresh GUID keeps the path unique, so no other test holds this lock.
        string path = @"\\?\usb#vid_04b4&pid_1004#" + Guid.NewGuid().ToString("N") + "#{ae18aa60-7f6a-11d4-97dd-00010229b959}";
        using (await CC3DFirmwareDeviceLock.AcquireAsync(path, TimeSpan.FromSeconds(1), default))
        {
            // The same device under another spelling is still the same device.
            await Assert.ThrowsAsync<TimeoutException>(() =>
                CC3DFirmwareDeviceLock.AcquireAsync(path.ToUpperInvariant() + "\0", TimeSpan.FromMilliseconds(100), default));
        }
        using var again = await CC3DFirmwareDeviceLock.AcquireAsync(path, TimeSpan.FromSeconds(1), default);
    }
}
