/*
 * Runs a marking job across several CC3D heads while a guard watches every head's board for
 * disconnection. The constructor snapshots the layout and head list. ExecuteAsync runs the core
 * execution on the guard's token, which follows the caller's token and is also cancelled on
 * disconnect. A cancellation caused by a disconnect, or one that finds any head disconnected,
 * becomes a localized multi-head disconnect error. Other cancellations propagate unchanged.
 */
using TELVIBEX.Core.Laser;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

partial class MainWindow
{
    internal sealed partial class Cc3dMultiHeadSession
    {
        private readonly MainWindow _owner;
        private readonly MultiHeadLayout _layout;
        private readonly IReadOnlyList<Head> _heads;

        internal Cc3dMultiHeadSession(MainWindow owner, MultiHeadLayout layout, IReadOnlyList<Head> heads)
        {
            _owner = owner;
            // Copying the layout and heads keeps later changes made by the caller from affecting a
            // running session.
            _layout = layout.DeepClone();
            _heads = heads.ToArray();
        }

        internal async Task ExecuteAsync(
            IReadOnlyList<TELVIBEXPenGroup> groups,
            CC3DExecutionMode mode,
            IDisposable lease,
            CancellationToken ct,
            bool previewLoop = false,
            AutoTextMarkingState autoTextState = null,
            Action<MarkOutputAttribution> completedOutput = null)
        {
            // The guard covers the device path of every head and is disposed when execution ends,
            // on success or failure.
            using var disconnect = new MultiHeadCc3dDisconnectGuard(
                LaserHardwareServiceFactory.BoardManager,
                _heads.Select(h => h.Board.DevicePath), ct);
            try
            {
                await ExecuteCoreAsync(
                    groups, mode, lease, disconnect.Token, previewLoop, autoTextState, completedOutput)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (disconnect.DisconnectedPath is not null
                || _heads.Any(h => !h.Board.IsConnected))
            {
                // User cancellation while every head is still connected does not reach here and
                // propagates as OperationCanceledException.
                throw new InvalidOperationException(AxisSettingsText.T("MultiHeadDisconnected"));
            }
        }
    }
}
