using System;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.SOLROVIA;

#nullable enable

namespace TELVIBEX.Window
{
    public partial class MainWindow
    {
        /// <summary>
        /// The CC3D connection a rotary session was opened on: its service, device path and
        /// connection generation. Any reconnect, close or removal changes the generation, so the
        /// session stops counting the connection as its own.
        /// </summary>
        private sealed class RotaryCc3dConnectionSnapshot
        {
            private readonly SOLROVIALaserHardwareService _service;
            private readonly string _devicePath;
            private readonly long _generation;

            internal RotaryCc3dConnectionSnapshot(SOLROVIALaserHardwareService service, string devicePath, long generation)
            {
                _service = service;
                _devicePath = devicePath;
                _generation = generation;
            }

            /// <summary>
            /// Current while the board is still served by the same service on the same path, the
            /// service still has that path open, and the live epoch is the captured one and valid.
            /// Device paths compare without regard to case.
            /// </summary>
            internal bool IsCurrent(
                ILaserHardwareService? boardService,
                string? boardDevicePath,
                string? openedDevicePath,
                (long Generation, bool Valid) epoch)
            {
                return ReferenceEquals(boardService, _service)
                    && string.Equals(boardDevicePath, _devicePath, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(openedDevicePath, _devicePath, StringComparison.OrdinalIgnoreCase)
                    && epoch.Valid
                    && epoch.Generation == _generation;
            }
        }
    }
}
