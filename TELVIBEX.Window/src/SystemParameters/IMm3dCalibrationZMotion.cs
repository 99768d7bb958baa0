/*
 * Disposable Z-axis motion for calibration. Reading and jogging return a position in millimetres,
 * and capture, relative moves and verification accept cancellation. StopAsync takes no token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace TELVIBEX.Window.SystemParameters
{
    internal interface IMm3dCalibrationZMotion : IDisposable
    {
        Task<double> ReadAsync(CancellationToken ct);
        Task<double> JogAsync(double deltaMm, CancellationToken ct);
        Task CaptureStartAsync(double relativeZ, CancellationToken ct);
        Task MoveToRelativeAsync(double relativeZ, CancellationToken ct);
        Task VerifyAsync(CancellationToken ct);
        Task StopAsync();
    }
}
