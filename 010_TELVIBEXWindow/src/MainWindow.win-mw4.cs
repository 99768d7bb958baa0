using System;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Laser.Protocol;

namespace TELVIBEX.Window;

public partial class MainWindow
{
    /// <summary>
    /// Connects the board at the device path through the manager; true when a connection stands.
    /// </summary>
    private static async Task<bool> _ConnectBoardAsync(
        LaserBoardManager manager,
        string devicePath,
        CancellationToken cancellationToken) =>
        await manager.ConnectAsync(devicePath, cancellationToken).ConfigureAwait(false) is not null;

    /// <summary>
    /// One round (copy) of a tiled job: a session over the round's settings runs the prepared plan
    /// tile by tile and then returns to the work end. A stop of the tiled output after the round's
    /// stop generation was read ends the round. The round's output is reported only when a layer
    /// actually marked.
    /// </summary>
    private async Task ExecuteTiledRoundAsync(
        LaserBoardConnection board,
        TiledMarkingPlan plan,
        TiledMarkingSettings settings,
        NormalThreeDCompilationContext context,
        LaserPhysicalType laserType,
        IDisposable lease,
        bool preview,
        Action<int, int>? progress,
        CancellationToken cancellationToken,
        long stopGeneration,
        Action<MarkOutputAttribution>? completedOutput = null)
    {
        var run = new TiledOutputRun { window = this, stopGeneration = stopGeneration };
        run.ThrowIfStopped(cancellationToken);
        await using var session = new TiledExecutionSession(this, board, context, laserType, settings, lease, preview);
        AttachTiledOutput(session);
        try
        {
            bool produced = await session.ExecutePlanAsync(plan, null, cancellationToken, null, false, progress)
                .ConfigureAwait(false);
            run.ThrowIfStopped(cancellationToken);
            await session.ReturnToEndAsync(cancellationToken, null).ConfigureAwait(false);
            if (produced)
                completedOutput?.Invoke(session.CompletedOutput);
        }
        finally
        {
            DetachTiledOutput(session);
        }
    }
}
