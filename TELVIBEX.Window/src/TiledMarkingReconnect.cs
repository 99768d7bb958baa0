using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
#if false // repeat: the older main window's reconnect run (its only caller is MainWindow.NormalThreeDProcessingRound.cs, left out); TiledReconnectResumeGate is built
    /// <summary>
    /// A reconnect run with reconnect enabled, the current attempt aborted on interrupt, and every
    /// failure treated as fatal.
    /// </summary>
    internal static class TiledMarkingReconnectRun
    {
        internal static Task ExecuteAsync(
            Func<TiledMarkingRunCheckpoint, bool, CancellationToken, Task> attempt,
            Func<TiledMarkingRunCheckpoint, CancellationToken, Task> waitForContinue,
            CancellationToken cancellationToken,
            Func<bool> allowReconnect = null,
            Action<Exception> recovering = null)
        {
            return TiledMarkingRunRecovery.ExecuteAsync(
                attempt, waitForContinue, cancellationToken, reconnect: true, abortCurrentOnInterrupt: true,
                allowReconnect: allowReconnect, failureIsFatal: _ => true, recovering: recovering);
        }
    }
#endif

    /// <summary>
    /// Keeps the last confirmed stage position and the target of a move in progress, so that after
    /// a reconnect the stage must be at one of the two.
    /// </summary>
    internal sealed class TiledReconnectPosition
    {
        private TELVIBEX.Laser.Protocol.CC3D.CC3DXYPosition? _verified;
        private TELVIBEX.Laser.Protocol.CC3D.CC3DXYPosition? _pending;

        internal void Verified(TELVIBEX.Laser.Protocol.CC3D.CC3DXYPosition position)
        {
            _verified = position;
            // A confirmed position replaces any expected move.
            _pending = null;
        }

        internal void ExpectMove(TiledMarkingSettings settings, double x, double y)
        {
            // The move starts from the last confirmed position, or the captured datum before any
            // move. With neither, alignment has not happened.
            var before = _verified ?? settings.CapturedDatumPosition
                         ?? throw new InvalidOperationException(TilingText.T("AlignError"));
            _pending = before with
            {
                XPulses = settings.XAxis.ToPulses(x),
                YPulses = settings.YAxis.ToPulses(y),
                XEncoderCounts = settings.RequireEncoderFeedback
                    ? settings.XAxis.EncoderTarget(before.XEncoderCounts!.Value, x - settings.XAxis.ToMillimeters(before.XPulses)) : before.XEncoderCounts,
                YEncoderCounts = settings.RequireEncoderFeedback
                    ? settings.YAxis.EncoderTarget(before.YEncoderCounts!.Value, y - settings.YAxis.ToMillimeters(before.YPulses)) : before.YEncoderCounts,
            };
        }

        internal void Validate(TiledMarkingSettings settings, TELVIBEX.Laser.Protocol.CC3D.CC3DXYPosition observed)
        {
            // Pulses must match exactly; encoder counts need only match within each axis
            // tolerance.
            bool Matches(TELVIBEX.Laser.Protocol.CC3D.CC3DXYPosition? expected) =>
                expected is { } p && p.XPulses == observed.XPulses && p.YPulses == observed.YPulses &&
                (!settings.RequireEncoderFeedback ||
                 (TiledMarkingDatum.EncoderMatches(p.XEncoderCounts, observed.XEncoderCounts, settings.XAxis.EncoderToleranceCounts) &&
                  TiledMarkingDatum.EncoderMatches(p.YEncoderCounts, observed.YEncoderCounts, settings.YAxis.EncoderToleranceCounts)));

            MainWindow.ValidateTilingTarget(settings.XAxis, settings.XAxis.ToMillimeters(observed.XPulses));
            MainWindow.ValidateTilingTarget(settings.YAxis, settings.YAxis.ToMillimeters(observed.YPulses));
            // Any nonzero motor status fails. A null in-position flag is not treated as a failure.
            if (observed.MotorStatus != 0 || (settings.RequireExternalInPosition
                && (observed.XInPosition == false || observed.YInPosition == false)))
                throw new InvalidOperationException(TilingText.T("MotionNotReady"));
            // The stage passes if it is still at the start of the move or has already reached the
            // target.
            if (!Matches(_verified ?? settings.CapturedDatumPosition) && !Matches(_pending))
                throw new InvalidOperationException(TilingText.T("ReconnectPositionUnknown"));
        }
    }
}
