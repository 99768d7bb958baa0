/*
 * Drives a single CC3D Z axis through injected read, move and stop delegates. A position is
 * trusted only after it has been read back as a pulse count. _initial holds the first verified
 * pulse count and _current the last confirmed one; ConfirmedTravelMm is their difference in
 * millimetres. Each verify or move links the caller's token with an internal stop token. Every
 * caught failure calls StopAsync, which latches the session so that later calls throw.
 * CreateSettings converts an ExtensionAxisConfig into the pulse and millimetre settings that this
 * class and its callers use.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window {
    /// <summary>CC3D 单一 Z 机械层；所有位置由读回脉冲确认。</summary>
    internal sealed class Cc3dMechanicalZMotion {
        private readonly CC3DXYAxisSettings _settings;
        private readonly Func<CancellationToken, Task<CC3DSingleAxisPosition>> _read;
        private readonly Func<double, int, CancellationToken, Task<CC3DSingleAxisPosition>> _move;
        private readonly Func<Task> _stop;
        private int? _initial;
        private int? _current;
        /// <summary>
        /// Null until the first successful verification, and again after a failed move clears
        /// _current.
        /// </summary>
        internal double? ConfirmedTravelMm => _initial is { } start && _current is { } current
            ? _settings.ToMillimeters(current) - _settings.ToMillimeters(start)
            : null;
        private readonly CancellationTokenSource _stopCancellation = new();
        /// <summary>
        /// Volatile, so the latch set by StopAsync is seen by ThrowIfStopped on any thread.
        /// </summary>
        private volatile bool _stopped;
        internal Cc3dMechanicalZMotion(CC3DXYAxisSettings settings, Func<CancellationToken, Task<CC3DSingleAxisPosition>> read, Func<double, int, CancellationToken, Task<CC3DSingleAxisPosition>> move, Func<Task> stop) { _settings = settings; _read = read; _move = move; _stop = stop; }
        /// <summary>
        /// When requireReliefEnabled is set, the mechanical Z flag and soft limits must both be on.
        /// A rotary axis is always rejected, and the flag only selects which message is shown.
        /// </summary>
        internal static CC3DXYAxisSettings CreateSettings(ExtensionAxisConfig config, bool requireReliefEnabled = true) {
            ArgumentNullException.ThrowIfNull(config);
            if ((requireReliefEnabled && (!config.Cc3dMechanicalZEnabled || !config.LimitEnabled)) || config.IsRotaryAxis) throw new InvalidOperationException(AxisSettingsText.T(requireReliefEnabled ? "ZSetupRequired" : "ZReferenceRequired"));
            // Rejects zero speeds, a start speed above the run speed, zero pulses per revolution,
            // and non-finite or non-positive length, scale and ramp times, before any division
            // uses them.
            if (config.StartSpeed == 0 || config.RunSpeed == 0 || config.StartSpeed > config.RunSpeed
                || config.PulsesPerRevolution == 0 || !float.IsFinite(config.LengthPerRevolution) || config.LengthPerRevolution <= 0
                || !double.IsFinite(config.ScaleCompensation) || config.ScaleCompensation <= 0
                || !float.IsFinite(config.AccelTime) || !float.IsFinite(config.DecelTime) || config.AccelTime <= 0 || config.DecelTime <= 0)
                throw new InvalidOperationException(AxisSettingsText.T("ZMotionParametersInvalid"));
            // Pulses per millimetre equal pulses per revolution times scale divided by travel per
            // revolution. Example: 10000 pulses, scale 1, 5 mm per revolution gives 2000 pulses
            // per mm. A RunSpeed of 20000 then gives 10 mm/s, and a StartSpeed of 2000 gives 1
            // mm/s. With a 200 ms ramp, (20000 − 2000) / 0.2 = 90000 pulses/s², which is 45 mm/s².
            // The longer of the two ramp times is used, and the rate is clamped to at least 1
            // before conversion.
            double internalPulsesPerLogical = (double)config.PulsesPerRevolution * config.ScaleCompensation / config.LengthPerRevolution;
            var settings = new CC3DXYAxisSettings {
                PulsesPerMm = internalPulsesPerLogical,
                SpeedMmPerSecond = config.RunSpeed / internalPulsesPerLogical,
                InitialSpeedMmPerSecond = config.StartSpeed / internalPulsesPerLogical,
                AccelerationMmPerSecondSquared = Math.Max(1.0, (config.RunSpeed - (double)config.StartSpeed) / (Math.Max(config.AccelTime, config.DecelTime) / 1000.0)) / internalPulsesPerLogical,
                MinimumMm = config.MinCoord,
                MaximumMm = config.MaxCoord,
                Reverse = config.InvertDirection,
                SoftLimitsEnabled = config.LimitEnabled
            };
            settings.Validate();
            return settings;
        }
        /// <summary>
        /// The stopped check sits outside the try block, so a session that is already stopped
        /// throws without stopping the axis again. A reading that differs from the last confirmed
        /// pulse count means the axis moved unobserved, and the axis is stopped.
        /// </summary>
        internal async Task VerifyAsync(CancellationToken ct) { using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _stopCancellation.Token); ct = linked.Token;
            ThrowIfStopped(ct);
            try { var p = await _read(ct).ConfigureAwait(false); ThrowIfStopped(ct); ValidatePosition(p); if (_current is not null && p.Pulses != _current.Value) throw new InvalidOperationException(AxisSettingsText.T("ZPositionChanged")); _initial ??= p.Pulses; _current = p.Pulses; }
            catch { await StopAsync().ConfigureAwait(false); throw; } }
        internal async Task VerifyAbsoluteAsync(double expectedMm, CancellationToken ct) {
            if (!double.IsFinite(expectedMm)) throw new ArgumentOutOfRangeException(nameof(expectedMm));
            await VerifyAsync(ct).ConfigureAwait(false);
            // The tolerance is half a pulse in millimetres plus a small epsilon. At 2000 pulses
            // per mm that is 0.00025 mm.
            if (Math.Abs(_settings.ToMillimeters(_current!.Value) - expectedMm) <= 0.5 / _settings.PulsesPerMm + 1e-8) return;
            await StopAsync().ConfigureAwait(false);
            throw new InvalidOperationException(AxisSettingsText.T("ZPositionChanged"));
        }
        /// <summary>
        /// The target is computed from the freshly verified pulse count. A target outside soft
        /// limits throws before any move and without stopping. When rounding maps the target to the
        /// current pulse, nothing is moved.
        /// </summary>
        internal async Task MoveByAsync(double deltaMm, CancellationToken ct) { using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _stopCancellation.Token); ct = linked.Token;
            if (!double.IsFinite(deltaMm)) throw new ArgumentOutOfRangeException(nameof(deltaMm));
            await VerifyAsync(ct).ConfigureAwait(false);
            double target = _settings.ToMillimeters(_current!.Value) + deltaMm; ValidateTarget(target);
            int pulseTarget = _settings.ToPulses(target); if (pulseTarget == _current.Value) return;
            // Arrival must match the exact pulse target. On any failure _current is cleared,
            // because the position is unknown, and the session is stopped.
            try { ThrowIfStopped(ct); var p = await _move(target, _current.Value, ct).ConfigureAwait(false); ThrowIfStopped(ct); ValidatePosition(p); if (p.Pulses != pulseTarget) throw new InvalidOperationException(AxisSettingsText.T("ZArrivalUnconfirmed")); _current = p.Pulses; }
            catch { _current = null; await StopAsync().ConfigureAwait(false); throw; } }
        /// <summary>
        /// Any non-zero motor status counts as still moving. A read-back outside soft limits is
        /// also rejected.
        /// </summary>
        private void ValidatePosition(CC3DSingleAxisPosition p) { if (p.MotorStatus != 0) throw new InvalidOperationException(AxisSettingsText.T("ZStillMoving")); ValidateTarget(_settings.ToMillimeters(p.Pulses)); }
        private void ValidateTarget(double target) { if (!double.IsFinite(target) || (_settings.SoftLimitsEnabled && (target < _settings.MinimumMm || target > _settings.MaximumMm))) throw new InvalidOperationException(AxisSettingsText.T("ZOutsideLimits")); }
        private void ThrowIfStopped(CancellationToken ct) { ct.ThrowIfCancellationRequested(); if (_stopped) throw new InvalidOperationException(AxisSettingsText.T("ZSessionStopped")); }
        /// <summary>
        /// The latch is set before the token is cancelled, so a pending read or move woken by the
        /// cancellation also sees the stopped state. Nothing resets it, so the instance cannot be
        /// used after a stop.
        /// </summary>
        internal async Task StopAsync() { _stopped = true; _stopCancellation.Cancel(); await _stop().ConfigureAwait(false); }
    }
}
