/*
 * Keeps at most one manual calibration session open in the process, and refuses to start one while
 * any laser, marking or preview work is running. Enter claims the static slot atomically, then
 * checks the busy flags and gives the slot back if they fail. Dispose frees the slot only after
 * every attached device has been detached. A generation counter rises on each successful enter and
 * on each close, so callers can tell whether a session came or went since they last looked.
 */
using System;
using System.Linq;
using System.Threading;

namespace SOLROVIA.CalibrationBench;

internal sealed class ManualCalibrationSessionScope : IDisposable
{
    internal const string BlockReason = "正在手动校正，请先完成或关闭校正窗口。";
    private static ManualCalibrationSessionScope? _current;
    private static long _generation;
    private int _devices;
    private ManualCalibrationSessionScope() { }
    internal static bool IsActive => Volatile.Read(ref _current) is not null;
    internal static long Generation => Interlocked.Read(ref _generation);
    /// <summary>
    /// True only when no session is open and none has opened or closed since the caller read
    /// Generation; e.g. the caller reads 4, then a session enters (5) and closes (6), so 4 no
    /// longer matches.
    /// </summary>
    internal static bool AllowsDocumentStart(long generation) => !IsActive && Generation == generation;
    internal bool IsCurrent => ReferenceEquals(Volatile.Read(ref _current), this);

    internal static ManualCalibrationSessionScope Enter()
    {
        System.Windows.Application.Current?.Dispatcher.VerifyAccess();
        var scope = new ManualCalibrationSessionScope();
        // The slot is claimed before the busy checks, so a second caller fails here at once
        // instead of running the checks alongside the first.
        if (Interlocked.CompareExchange(ref _current, scope, null) is not null)
            throw new InvalidOperationException(BlockReason);
        try
        {
            var runBusy = TELVIBEX.Common.LaserOperationLaunchGate.IsHeld
                || TELVIBEX.Window.MainWindowProcessingParameterBar.IsUiLaserPipelineBusy
                || TELVIBEX.Window.MultiFileMarkManager.IsRunning
                || TELVIBEX.Window.AppCommands.IsRotaryWorkflowBusy
                || (TELVIBEX.Window.MainWindow.Current?.IsExtensionAxis25DActive == true
                    && (TELVIBEX.Interaction.Panels.Relief.ReliefMarkPanelViewModel.Shared.IsMarking
                        || TELVIBEX.Interaction.Panels.Relief.ReliefMarkPanelViewModel.Shared.IsRedLightPreviewing))
                || TELVIBEX.Window.MainWindow.Current?.NormalThreeDHardwareRunCompletion is { IsCompleted: false }
                || TELVIBEX.Laser.Protocol.LaserHardwareServiceFactory.BoardManager.Boards.Any(board =>
                    board.Service.IsProcessing || board.Service.MarkLoopBusy
                    || board.Service.IsRedLightRunning || board.Service.IsTestLaserRunning);
            if (runBusy)
                throw new InvalidOperationException("设备正在运行或收尾，请停止并等待完成后再进入手动校正。");
            Interlocked.Increment(ref _generation);
            return scope;
        }
        catch
        {
            // Releases the slot only if it still holds this scope, so a failed check never clears
            // another session.
            Interlocked.CompareExchange(ref _current, null, scope);
            throw;
        }
    }

    internal static void ThrowIfActive()
    {
        if (IsActive) throw new InvalidOperationException(BlockReason);
    }
    internal void AttachDevice()
    {
        if (!IsCurrent) throw new ObjectDisposedException(nameof(ManualCalibrationSessionScope));
        Interlocked.Increment(ref _devices);
    }
    internal void DetachDevice() => Interlocked.Decrement(ref _devices);

    public void Dispose()
    {
        // A scope that is no longer current does nothing when disposed, so calling Dispose twice
        // has no further effect.
        if (!IsCurrent) return;
        // While devices are attached, Dispose throws and the session stays open.
        if (Volatile.Read(ref _devices) != 0)
            throw new InvalidOperationException("请先停止并释放校正设备，再关闭校正会话。");
        Interlocked.Increment(ref _generation);
        Interlocked.CompareExchange(ref _current, null, this);
    }
}
