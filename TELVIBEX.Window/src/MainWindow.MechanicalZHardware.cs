/*
 * Drives the CC3D board's Z axis (axis index 2) for manual mechanical Z work: reading inputs and
 * position, moving, jogging, homing and stopping. Every position or motion call goes through
 * RunAsync. RunAsync takes a non-blocking operation gate and a motion launch lease, then opens an
 * observation token through PrepareRequest and drives _stage. Before it returns millimetres,
 * Observe checks that the connection generation, input routing and coordinate reference are still
 * current. A motion revision counter is bumped under _stateGate whenever motion starts, the
 * observed pulse count changes or observations are invalidated, which lets callers detect a stale
 * confirmed position. On failure the observation is invalidated and NaN is reported to the relief
 * Z host.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

partial class MainWindow
{
    internal sealed partial class Cc3dManualZRuntime : Interaction.Panels.Relief.IMechanicalZProgramRuntime,
        Interaction.Panels.Relief.IReliefMechanicalStageRuntime, IDisposable
    {
        /// <summary>
        /// Watch registers the configuration before reading so later changes to it are tracked. The
        /// result is true only when the readout reports the bit as set; an unknown (null) reading
        /// counts as false.
        /// </summary>
        public bool ReadInputBit(ExtensionAxisConfig config, int bit)
        {
            Watch(config);
            var connection = Connection();
            return _readout.Input(
                connection.Board,
                connection.Generation,
                Cc3dZReadoutConfiguration.From(config),
                connection.Connected,
                bit) == true;
        }

        /// <summary>
        /// Snapshots the live board connection together with the home input for calibration. Home
        /// stays null when the axis has no zero signal, when the home input index is outside 0..14,
        /// or when the readout cannot tell.
        /// </summary>
        internal SystemParameters.Mm3dCalibrationZHardwareContext CaptureCalibrationContext(
            ExtensionAxisConfig config)
        {
            Watch(config);
            var connection = Connection();
            var routing = Cc3dZReadoutConfiguration.From(config);
            bool? normalInactive = config.HasZeroSignal &&
                config.Cc3dHomeInputIndex is >= 0 and < 15
                    ? _readout.Input(
                        connection.Board,
                        connection.Generation,
                        routing,
                        connection.Connected,
                        config.Cc3dHomeInputIndex)
                    : null;
            // For a normally closed switch the raw reading is flipped, so a raw true becomes
            // false; a null reading is left as null.
            if (normalInactive.HasValue && config.ZeroSignalNormallyClosed)
            {
                normalInactive = !normalInactive.Value;
            }
            return new SystemParameters.Mm3dCalibrationZHardwareContext(
                new SystemParameters.Mm3dCalibrationZConnection(
                    connection.Board, connection.Board?.DevicePath,
                    connection.Generation, connection.Connected),
                Home: normalInactive);
        }

        /// <summary>
        /// The token is begun as connected only when the live connection is this exact board object
        /// by reference. Any other board instance starts the token with connected set to false.
        /// </summary>
        internal Cc3dZReadoutToken BeginObservation(LaserBoardConnection board, ExtensionAxisConfig config)
        {
            Watch(config);
            var connection = Connection();
            return _readout.Begin(
                board,
                connection.Generation,
                Cc3dZReadoutConfiguration.From(config),
                connection.Connected && ReferenceEquals(connection.Board, board));
        }

        /// <summary>
        /// Compares the token with the current board, generation, routing from config and connected
        /// flag. Unlike the other entry points it does not call Watch.
        /// </summary>
        internal bool IsObservationCurrent(
            Cc3dZReadoutToken token, ExtensionAxisConfig config)
        {
            var connection = Connection();
            return _readout.IsCurrent(
                token,
                connection.Board,
                connection.Generation,
                Cc3dZReadoutConfiguration.From(config),
                connection.Connected);
        }

        /// <summary>
        /// Records a position only while the token is still current. Example: if the last
        /// observation was 1200 pulses, a new 1250 bumps the motion revision once, while another
        /// 1200 leaves it unchanged. The first observation after a null last value never bumps it.
        /// The relief host then gets the millimetre position, or NaN when none is available.
        /// </summary>
        internal bool Observe(
            Cc3dZReadoutToken token,
            ExtensionAxisConfig config,
            CC3DSingleAxisPosition position)
        {
            var connection = Connection();
            bool current = _readout.ObservePosition(
                token,
                connection.Board,
                connection.Generation,
                Cc3dZReadoutConfiguration.From(config),
                connection.Connected,
                position.Pulses);
            if (current)
            {
                // The comparison, the revision bump and the store happen under one lock, so two
                // concurrent observations cannot both skip a change.
                lock (_stateGate)
                {
                    if (_lastObservedPulses is { } previous &&
                        previous != position.Pulses)
                    {
                        Interlocked.Increment(ref _motionRevision);
                    }
                    _lastObservedPulses = position.Pulses;
                }
                Interaction.Panels.Relief.ReliefZAxisHost.ReportCc3dPosition(
                    GetPositionMm(config) ?? double.NaN);
            }
            return current;
        }

        internal bool ObserveInputs(
            Cc3dZReadoutToken token, ExtensionAxisConfig config, ushort inputs)
        {
            var connection = Connection();
            return _readout.ObserveInputs(
                token,
                connection.Board,
                connection.Generation,
                Cc3dZReadoutConfiguration.From(config),
                connection.Connected,
                inputs);
        }

        internal void CompleteObservation(Cc3dZReadoutToken token, bool successful) =>
            _readout.End(token, successful);

        /// <summary>
        /// Stales a single token. The revision bump and the readout invalidation share one lock so
        /// a reader holding _stateGate sees both together. NaN is reported outside the lock.
        /// </summary>
        internal void InvalidateObservation(Cc3dZReadoutToken token)
        {
            lock (_stateGate)
            {
                Interlocked.Increment(ref _motionRevision);
                _readout.Invalidate(token);
            }
            Interaction.Panels.Relief.ReliefZAxisHost.ReportCc3dPosition(double.NaN);
        }

        /// <summary>
        /// Same as InvalidateObservation, but it invalidates every observation instead of one
        /// token.
        /// </summary>
        private void Invalidate()
        {
            lock (_stateGate)
            {
                Interlocked.Increment(ref _motionRevision);
                _readout.Invalidate();
            }
            Interaction.Panels.Relief.ReliefZAxisHost.ReportCc3dPosition(double.NaN);
        }

        /// <summary>
        /// Builds scale-only settings for reads that do not move the axis. A rotary axis is
        /// rejected, as is a missing config, zero pulses per revolution, or a non-finite or
        /// non-positive length or compensation. Example: 3200 pulses per revolution, compensation
        /// 1.0 and 5 mm per revolution give 640 pulses per mm.
        /// </summary>
        private static CC3DXYAxisSettings ReadScale(ExtensionAxisConfig config)
        {
            if (config?.IsRotaryAxis == true)
                throw new InvalidOperationException(AxisSettingsText.T("ZReferenceRequired"));
            if (config == null || config.PulsesPerRevolution == 0 ||
                !float.IsFinite(config.LengthPerRevolution) || config.LengthPerRevolution <= 0 ||
                !double.IsFinite(config.ScaleCompensation) || config.ScaleCompensation <= 0)
            {
                throw new InvalidOperationException(AxisSettingsText.T("ZMotionParametersInvalid"));
            }
            return new CC3DXYAxisSettings
            {
                PulsesPerMm = checked(config.PulsesPerRevolution * config.ScaleCompensation /
                    config.LengthPerRevolution),
                Reverse = config.InvertDirection
            };
        }

        /// <summary>
        /// Opens an observation and picks the settings: a speed override or the default motion
        /// settings when moving, otherwise ReadScale. Settle time is clamped to 0..30000 ms, so
        /// 45000 becomes 30000 and -5 becomes 0. The request is refused if the token went stale
        /// while preparing, or if an expected coordinate reference no longer matches. Any exception
        /// invalidates the token before it is rethrown, so a caller never receives an orphaned
        /// token.
        /// </summary>
        internal (Cc3dZReadoutToken Token, CC3DXYAxisSettings Settings,
            Interaction.Panels.Relief.MechanicalZCoordinateReference Reference, int Settle)
            PrepareRequest(
                LaserBoardConnection board, ExtensionAxisConfig config, bool moving,
                double? speedPercent = null,
                Interaction.Panels.Relief.MechanicalZCoordinateReference expectedReference = null)
        {
            var token = BeginObservation(board, config);
            try
            {
                var settings = moving
                    ? (speedPercent.HasValue
                        ? MechanicalZSpeedOverride.Apply(config, speedPercent.Value)
                        : Cc3dMechanicalZMotion.CreateSettings(config))
                    : ReadScale(config);
                int settle = Math.Clamp(config.SettleTimeMs, 0, 30000);
                var reference = GetCoordinateReference(config);
                if (!IsObservationCurrent(token, config) ||
                    (expectedReference is not null && !expectedReference.Matches(reference)))
                {
                    throw new InvalidOperationException(AxisSettingsText.T("ZPositionChanged"));
                }
                return (token, settings, reference, settle);
            }
            catch
            {
                InvalidateObservation(token);
                throw;
            }
        }

        /// <summary>
        /// Shared engine for reading, moving and homing. It rejects non-finite targets or expected
        /// positions. Homing needs a HomeTimeout that is non-zero and no larger than int.MaxValue
        /// milliseconds.
        /// </summary>
        private async Task<double> RunAsync(
            ExtensionAxisConfig config, double? target, bool relative, CancellationToken ct,
            double? expectedPositionMm = null,
            long? expectedRevision = null,
            bool allowSoftLimitRecovery = false,
            double? speedPercent = null,
            Interaction.Panels.Relief.MechanicalZCoordinateReference expectedReference = null,
            Action<Interaction.Panels.Relief.MechanicalZPositionSample> sampleObserved = null,
            Func<Interaction.Panels.Relief.MechanicalZPositionSample, CancellationToken, Task>
                sampleCommit = null,
            bool home = false)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (target is not null && !double.IsFinite(target.Value))
                throw new ArgumentOutOfRangeException(nameof(target));
            if (expectedPositionMm is not null && !double.IsFinite(expectedPositionMm.Value))
                throw new ArgumentOutOfRangeException(nameof(expectedPositionMm));
            if (home && (config == null || config.HomeTimeout == 0 || config.HomeTimeout > int.MaxValue))
            {
                throw new ArgumentOutOfRangeException(nameof(config),
                    "Z Home timeout must be a positive representable millisecond value.");
            }
            // A zero wait means a second concurrent call fails at once with ZBusy instead of
            // queuing behind the running one.
            if (!await _operationGate.WaitAsync(0, ct).ConfigureAwait(false))
                throw new InvalidOperationException(AxisSettingsText.T("ZBusy"));
            IDisposable lease = null;
            Cc3dZReadoutToken? ownedObservation = null;
            try
            {
                // The process-wide launch gate grants the motion capability. The lease it returns
                // is passed to every stage call below and released in finally.
                if (!TELVIBEX.Common.LaserOperationLaunchGate.TryAcquire(
                    "CC3D manual mechanical Z", TELVIBEX.Common.LaserOperationCapability.Motion, out lease))
                {
                    throw new InvalidOperationException(AxisSettingsText.T("ZBusy"));
                }
                var board = RequireTilingBoard();
                // Moving is true for a target or for homing, so a plain read uses scale-only
                // settings and skips the motion checks.
                var prepared = PrepareRequest(
                    board, config, target is not null || home, speedPercent, expectedReference);
                var observation = prepared.Token;
                ownedObservation = observation;
                var settings = prepared.Settings;
                var programReference = prepared.Reference;
                int settle = prepared.Settle;
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Homing is bounded by HomeTimeout; every other operation gets 600000 ms (10
                // minutes). The linked source is published so StopAsync can cancel it.
                int operationTimeout = home ? checked((int)config.HomeTimeout) : 600_000;
                linked.CancelAfter(operationTimeout);
                lock (_stateGate)
                    _activeCancellation = linked;
                var token = linked.Token;
                var initial = await _stage.ReadPositionAsync(
                    CreateRequest(), lease, token).ConfigureAwait(false);
                // A non-zero motor status means the stage is not idle, so no new command is
                // issued.
                if (initial.MotorStatus != 0)
                    throw new InvalidOperationException(AxisSettingsText.T("ZStillMoving"));
                if (target is not null || home)
                {
                    // A confirmed-position move needs the same motion revision and a position
                    // within half a pulse plus 1e-8 mm. Example: at 640 pulses per mm the
                    // tolerance is about 0.00078 mm.
                    if (expectedPositionMm is not null &&
                        (expectedRevision != MotionRevision ||
                        Math.Abs(settings.ToMillimeters(initial.Pulses) -
                            expectedPositionMm.Value) > 0.5 / settings.PulsesPerMm + 1e-8))
                    {
                        throw new InvalidOperationException(AxisSettingsText.T("ZPositionChanged"));
                    }
                    // The revision is bumped before motion is commanded, so any sample taken
                    // before this point compares as stale.
                    lock (_stateGate)
                        Interlocked.Increment(ref _motionRevision);
                    if (home)
                    {
                        // The initial pulse count is passed as the expected start, so the stage
                        // can detect movement that happened since the read.
                        initial = await _stage.HomeAsync(
                            CreateRequest(0, initial.Pulses), lease, token).ConfigureAwait(false);
                    }
                    else
                    {
                        // A relative target adds the delta to the current position. Example: 6400
                        // pulses at 640 pulses per mm is 10 mm, and a delta of -2.5 gives 7.5 mm.
                        double requestedTarget = relative
                            ? settings.ToMillimeters(initial.Pulses) + target!.Value
                            : target!.Value;
                        initial = await _stage.MoveToAsync(
                            CreateRequest(requestedTarget, initial.Pulses), lease, token).ConfigureAwait(false);
                    }
                }
                // The final position must still be observed on a current token, otherwise the
                // result is discarded as changed.
                if (!Observe(observation, config, initial))
                {
                    throw new InvalidOperationException(AxisSettingsText.T("ZPositionChanged"));
                }
                if (!IsCoordinateReferenceCurrent(config, programReference))
                    throw new InvalidOperationException(AxisSettingsText.T("ZPositionChanged"));
                double mechanicalMm = settings.ToMillimeters(initial.Pulses);
                // The sample carries the revision read after Observe, so it includes any bump
                // caused by the final position.
                var observedSample = new
                    Interaction.Panels.Relief.MechanicalZPositionSample(
                        mechanicalMm, programReference, MotionRevision);
                sampleObserved?.Invoke(observedSample);
                // The commit runs on the linked token before the observation completes. If it
                // throws, the catch below invalidates the observation.
                if (sampleCommit is not null)
                    await sampleCommit(observedSample, token).ConfigureAwait(false);
                CompleteObservation(observation, true);
                return mechanicalMm;

                // The callbacks fail once the observation goes stale or the coordinate reference
                // changes. A board whose service is not the SOLROVIA hardware service always fails the
                // input check.
                CC3DSingleAxisRequest CreateRequest(double value = 0, int? expected = null) => new()
                {
                    DevicePath = board.DevicePath,
                    AxisIndex = 2,
                    AxisSettings = settings,
                    TargetMm = value,
                    ExpectedInitialPulses = expected,
                    CompletionTimeoutMilliseconds = operationTimeout,
                    AllowSoftLimitRecovery = allowSoftLimitRecovery,
                    SettleMilliseconds = settle,
                    SafetyCheck = () => TilingSafety(board, true)
                        && IsObservationCurrent(observation, config)
                        && IsCoordinateReferenceCurrent(config, programReference),
                    InputSafetyCheck = inputs =>
                        ObserveInputs(observation, config, inputs) &&
                        board.Service is TELVIBEX.Laser.Protocol.SOLROVIA.SOLROVIALaserHardwareService hardware &&
                        hardware.IsTiledMotionInputSafe(inputs, requireLaserReady: false),
                    PositionObserved = position =>
                        Observe(observation, config, position)
                };
            }
            catch
            {
                // Once a token is held it is invalidated. Otherwise the failure came before or
                // inside PrepareRequest, which already cleaned up its own token, and the
                // connection state is refreshed instead.
                if (ownedObservation is { } token)
                    InvalidateObservation(token);
                else
                    OnConnectionChanged();
                throw;
            }
            finally
            {
                // The published source is cleared under the lock so StopAsync cannot cancel a
                // source that belongs to a finished operation.
                lock (_stateGate)
                    _activeCancellation = null;
                lease?.Dispose();
                // The gate is released last, so a new call cannot start while the lease is still
                // held.
                _operationGate.Release();
            }
        }

        /// <summary>
        /// With no target and no homing, this only reads and observes the position and never
        /// commands motion.
        /// </summary>
        public Task<double> ReadPositionMmAsync(ExtensionAxisConfig config, CancellationToken ct) =>
            RunAsync(config, null, false, ct);

        /// <summary>
        /// Jogging is the only entry point that allows soft-limit recovery.
        /// </summary>
        public async Task JogByMmAsync(ExtensionAxisConfig config, double deltaMm, CancellationToken ct) =>
            await RunAsync(config, deltaMm, true, ct, allowSoftLimitRecovery: true)
                .ConfigureAwait(false);

        public async Task MoveByMmAsync(ExtensionAxisConfig config, double deltaMm, CancellationToken ct) =>
            await RunAsync(config, deltaMm, true, ct).ConfigureAwait(false);

        public async Task MoveToMmAsync(ExtensionAxisConfig config, double targetMm, CancellationToken ct) =>
            await RunAsync(config, targetMm, false, ct).ConfigureAwait(false);

        /// <summary>
        /// The revision is captured at call time, so the revision check only fails if motion
        /// happens between this call and the initial read.
        /// </summary>
        public async Task MoveFromConfirmedPositionMmAsync(
            ExtensionAxisConfig config, double expectedPositionMm,
            double deltaMm, CancellationToken ct) =>
            await RunAsync(config, deltaMm, true, ct, expectedPositionMm, MotionRevision)
                .ConfigureAwait(false);

        public async Task MoveFromConfirmedPositionMmAsync(
            ExtensionAxisConfig config, double expectedPositionMm,
            double deltaMm, long expectedMotionRevision, CancellationToken ct) =>
            await RunAsync(config, deltaMm, true, ct, expectedPositionMm, expectedMotionRevision)
                .ConfigureAwait(false);

        /// <summary>
        /// It returns true whenever homing completes; failures surface as exceptions, never as
        /// false.
        /// </summary>
        public async Task<bool> HomeAsync(ExtensionAxisConfig config, CancellationToken ct)
        {
            await RunAsync(config, null, false, ct, home: true).ConfigureAwait(false);
            return true;
        }

        public Task<double> HomeFromConfirmedPositionMmAsync(
            ExtensionAxisConfig config, double expectedPositionMm,
            long expectedMotionRevision, CancellationToken ct) =>
            RunAsync(config, null, false, ct, expectedPositionMm,
                expectedMotionRevision, home: true);

        /// <summary>
        /// The counter origin cannot be reset on this axis, so this always throws.
        /// </summary>
        public void ResetOrigin() =>
            throw new InvalidOperationException(AxisSettingsText.T("ZCounterResetUnavailable"));

        public Task StopAsync()
        {
            lock (_stateGate)
            {
                // ObjectDisposedException is ignored because the linked source may already be
                // disposed while RunAsync is unwinding.
                try { _activeCancellation?.Cancel(); } catch (ObjectDisposedException) { }
            }
            // Invalidating every observation makes any in-flight safety check fail even if the
            // stage keeps reporting for a moment.
            Invalidate();
            return _stage.StopAsync();
        }

        /// <summary>
        /// A flag makes repeated calls no-ops. Board and configuration event handlers are detached
        /// before stopping so no callback re-enters during teardown.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _boardManager.BoardDisconnected -= OnBoardChanged;
            _boardManager.BoardConnected -= OnBoardChanged;
            _boardManager.ActiveBoardChanged -= OnConnectionChanged;
            _boardManager.MarkTargetsChanged -= OnConnectionChanged;
            lock (_stateGate)
            {
                foreach (var pair in _watchedConfigurations)
                    pair.Key.PropertyChanged -= OnConfigurationChanged;
                _watchedConfigurations.Clear();
            }
            // It blocks until the stage stop finishes so the stage is idle before it is disposed.
            StopAsync().GetAwaiter().GetResult();
            _stage.Dispose();
        }

        private sealed class CoordinateVersion
        {
            internal long Value;
        }

        private sealed class ConnectionProfile
        {
            internal bool Known;
            internal bool Connected;
            internal long Generation;
            /// <summary>
            /// Each profile gets its own 32-hex-digit key from a new GUID in "N" format.
            /// </summary>
            internal string Key = Guid.NewGuid().ToString("N");
        }
    }
}
