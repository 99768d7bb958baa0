using System;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
    /// <summary>
    /// Where one tiled output session last saw the stage arrive (logical table coordinates). Before
    /// each later step the stage must still be there; until the first arrival it must stand at the
    /// captured datum.
    /// </summary>
    internal sealed class TiledOutputPositionLedger
    {
        private CC3DXYPosition? _verified;

        internal bool HasVerifiedPosition => _verified.HasValue;

        internal void Arrived(CC3DXYPosition position) => _verified = position;

        /// <summary>
        /// Throws unless the stage is idle (and in position where that is required) at the last
        /// arrival: pulses exactly, encoder counts within each axis's tolerance when feedback is
        /// required.
        /// </summary>
        internal void Verify(TiledMarkingSettings settings, CC3DXYPosition observed)
        {
            ArgumentNullException.ThrowIfNull(settings);
            var expected = _verified ?? settings.CapturedDatumPosition
                ?? throw new InvalidOperationException(TilingText.T("AlignError"));
            if (observed.MotorStatus != 0 || (settings.RequireExternalInPosition
                && (observed.XInPosition == false || observed.YInPosition == false)))
                throw new InvalidOperationException(TilingText.T("MotionNotReady"));
            if (expected.XPulses != observed.XPulses || expected.YPulses != observed.YPulses ||
                (settings.RequireEncoderFeedback &&
                 (!TiledMarkingDatum.EncoderMatches(expected.XEncoderCounts, observed.XEncoderCounts,
                      settings.XAxis.EncoderToleranceCounts) ||
                  !TiledMarkingDatum.EncoderMatches(expected.YEncoderCounts, observed.YEncoderCounts,
                      settings.YAxis.EncoderToleranceCounts))))
                throw new InvalidOperationException(TilingText.T("ReconnectPositionUnknown"));
        }
    }
}
