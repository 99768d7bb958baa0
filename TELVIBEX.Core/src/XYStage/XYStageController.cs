using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace TELVIBEX.Core.XYStage
{
    /// <summary>
    /// An event-driven XY stage control object.
    ///
    /// Design philosophy: the hardware motion card acts as the single source of truth.
    ///
    /// All motion execution is delegated entirely to the underlying IXYMotionCard. This creates
    /// a closed-loop control where the motion card retains absolute authority over physical positions.
    /// - The XYStageController caches the current position only to calculate the next relative target.
    /// - Once a move is initiated, the application layer polls or waits on hardware status flags
    ///   (`IsAnyAxisMoving`, `IsPositionReached`) to safely determine completion.
    /// - At any time, the software can immediately query `GetEncoderPosition` or `GetCommandPosition`
    ///   to re-sync with the physical hardware state, eliminating dependency on buffered thread states.
    /// </summary>
    public class XYStageController
    {
        /// <summary>
        /// Whether the motion card is currently busy (open-loop query, intentionally without _motionLock).
        /// </summary>
        public bool IsBusy => _motionCard.IsAnyAxisMoving;

        /// <summary>
        /// Whether the compensation table was loaded successfully. Read-only to callers.
        /// </summary>
        public bool IsCompensationLoaded => _compTable.IsLoaded;

        /// <summary>
        /// Whether hardware homing has been performed (set after HomeAsync succeeds).
        /// </summary>
        public bool IsHomingCompleted => _isHomingCompleted;

        // ==========================================
        // Fields
        // ==========================================
        private readonly XYStageConfig _config;
        /// <summary>
        /// Every move, homing step and read-back is delegated to this card; the cached positions
        /// below only serve to compute the next target and feed the UI.
        /// </summary>
        private readonly IXYMotionCard _motionCard;
        private readonly Action<double, double> _positionUpdater;

        /// <summary>
        /// Program coordinates equal the absolute position minus X_ProgramOrigin, so with an origin
        /// of 10 mm an absolute 15 mm is cached as 5 mm.
        /// </summary>
        private double _xPositionMm;    // Cached position in program coordinates (mm)
        private double _yPositionMm;    // Cached position in program coordinates (mm)

        // Backlash compensation: track the last motion direction per logical axis.
        // 0 = never moved / undefined, +1 = positive, -1 = negative.
        private int _lastXDirection;
        /// <summary>
        /// Reset to 0 by homing, so the first move after homing never gets a backlash overshoot.
        /// </summary>
        private int _lastYDirection;

        // Linearization compensation table
        private readonly CompensationTable _compTable = new();

        // Lock guarding all motion operations, eliminating races between concurrent operations across threads
        private readonly SemaphoreSlim _motionLock = new(1, 1);
        /// <summary>
        /// Each motion operation installs its own source here and restores the previous one when
        /// done; StopAll cancels whatever is installed at that moment.
        /// </summary>
        private CancellationTokenSource? _cts;   // All motion operations share this token; StopAll triggers it
        /// <summary>
        /// Cleared by StopAll and by any failed or cancelled homing, so any stop requires homing
        /// again.
        /// </summary>
        private bool _isHomingCompleted;

        // ==========================================
        // Constructor
        // ==========================================
        public XYStageController(XYStageConfig config, IXYMotionCard motionCard, Action<double, double> positionUpdater)
        {
            // Null arguments fail at construction, so no method below needs a null check on these
            // three.
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _motionCard = motionCard ?? throw new ArgumentNullException(nameof(motionCard));
            _positionUpdater = positionUpdater ?? throw new ArgumentNullException(nameof(positionUpdater));

            // Signals and encoder offsets are written before the compensation table is loaded;
            // hardware exceptions escape the constructor.
            _ConfigureHardware();
            LoadCompensationTables();
        }

        // ==========================================
        // Load compensation based on config.CompensationMode.
        //   Off     → clear, no compensation
        //   LoadTxt → load from config.CompensationFilePath (fixed path)
        //   LoadRtl → load from config.CompensationRtlFilePathX/Y (on-demand)
        // Returns true on success, false if load failed.
        // ==========================================
        public bool LoadCompensationTables()
        {
            // Clearing first means a table from an earlier mode or path never survives a reload,
            // even when the new load fails.
            _compTable.Clear();
            switch (_config.CompensationMode)
            {
                case CompensationMode.LoadTxt:
                    // A blank path in LoadTxt mode counts as success with no table loaded, so
                    // moves run uncompensated.
                    if (string.IsNullOrWhiteSpace(_config.CompensationFilePath)) return true;
                    return _compTable.LoadFromTxt(_config.CompensationFilePath);

                case CompensationMode.LoadRtl:
                    return _compTable.LoadFromRtl(
                        _config.CompensationRtlFilePathX,
                        _config.CompensationRtlFilePathY);

                case CompensationMode.None:
                default:
                    return true;
            }
        }

        /// <summary>
        /// Synchronously reconfigure hardware signals and encoder offsets based on current config.
        /// </summary>
        public void ReconfigureHardware()
        {
            // This rewrites the encoder offsets from EncoderInitialPositionX/Y, replacing the
            // offsets that homing set.
            _ConfigureHardware();
            LoadCompensationTables();
        }

        #region —— External control methods (a "limited number" of public interfaces) ——
        /// <summary>
        /// Update the cached position without executing a move (used to "disable motion" and keep UI alignment).
        /// </summary>
        public void SetPosition(double xMm, double yMm)
        {
            // No hardware command and no UI callback; the next jog or move computes its delta from
            // these values.
            _xPositionMm = xMm;
            _yPositionMm = yMm;
        }

        /// <summary>
        /// Jog the axis by one step. If the last move is still executing, the call is skipped
        /// (no center-position assumption); position is updated based on actual hardware position only.
        /// Returns true when the move is executed, false when skipped due to busy state.
        /// </summary>
        /// <param name="speedPercentOverride">Optional one-shot speed percentage (1–100); overrides config for this jog only, does not persist.</param>
        public async Task<bool> JogAsync(XYAxis axis, int direction, double? speedPercentOverride = null)
        {
            // Non-blocking try: a jog arriving while any motion holds the lock is dropped and
            // reports false instead of queuing.
            if (!_motionLock.Wait(0))
            {
                return false;
            }
            try
            {
                await _JogAsyncCore(axis, direction, speedPercentOverride);
                return true;
            }
            finally
            {
                _motionLock.Release();
            }
        }

        private async Task _JogAsyncCore(XYAxis axis, int direction, double? speedPercentOverride)
        {
            // Read the active axis's jog parameters; direction invert depends on the active axis
            double stepMm = _config.JogStep;
            bool axisInvert = axis == XYAxis.X ? _config.X_InvertJog : _config.Y_InvertJog;
            // This is a sign multiplier, not a distance; direction is used as given, so a
            // direction of 2 doubles the step. With JogStep 0.5, direction -1 and inverted jog,
            // the target moves +0.5 mm.
            double signedStepMm = direction * (axisInvert ? -1 : 1);

            // Plain numeric coordinates in the current frame (0 = user-defined zero point per ResetOrigin)
            double currentMm = (axis == XYAxis.X) ? _xPositionMm : _yPositionMm;

            // Target position in the current frame
            double targetMm = currentMm + stepMm * signedStepMm;
            // Clamp against travel range (0 ~ travel). The wrapper below re-clamps in absolute frame.
            targetMm = _ClampToTravel(axis, targetMm);

            // Also clamp against relative soft limits (jog step is the relative displacement)
            targetMm = _ClampToSoftLimits(axis, targetMm);

            // Recomputed after clamping, so a jog at the travel or soft-limit edge gives a delta
            // of zero here.
            double actualDeltaMm = targetMm - currentMm;

            // Already at limit; skip the command entirely to avoid issuing a zero-length move
            if (Math.Abs(actualDeltaMm) < 1e-6)
                return;

            // Convert to physical coordinates: program + PRGAbso (consistent with moveto/jog)
            // ProgAbso = ProgramOrigin, ProRelat = 0, Abso = 0, so ProgOrg = PRGAbso
            // But at "set zero point ON" frame 0, ProgramOrigin is negative, so we must add it back
            double progOrgOffset = (axis == XYAxis.X) ? _config.X_ProgramOrigin : _config.Y_ProgramOrigin;
            // With X_ProgramOrigin 10 and a target of 5, the physical target is 15 mm.
            double physicalMm = targetMm + progOrgOffset;

            // Pulses are a fixed command segment, unaffected by reconfigurations during execution
            double compensatedPositionMm = _ApplyCompensation(axis, physicalMm);

            // Re-apply this axis's speed and acceleration per run (matching the original MoveAxisRelPlsWithLimit)
            _ApplyAxisSpeed(axis, speedPercentOverride);

            // Anti-backlash: if the lead motion changed direction vs. the last move, add a slop overshoot.
            // Inner ball screws have free play — without this, the first step after a reversal moves in
            // the opposite direction. The motor overshoots by the backlash amount and returns, eliminating
            // the dead zone.
            int moveDir = actualDeltaMm > 0 ? 1 : -1;
            // Returns zero unless this move reverses the last committed direction on this axis.
            double slopMm = _GetBacklashCompensation(axis, moveDir);
            // The overshoot follows the move direction: a 15.00 mm target with 0.02 mm backlash
            // moving negative becomes 14.98 mm.
            double slopCompensatedMm = compensatedPositionMm + slopMm * moveDir;

            // Inversion is applied after conversion, so the pulse count sent to the card is
            // negated for an inverted motor.
            int motorTargetPulses = _ApplyMotorInvert(axis, _MmToPulses(axis, slopCompensatedMm));

            // Use a cancellable token so StopAll can cancel the step, and the UI is updated only after completion.
            var cts = new CancellationTokenSource();
            // The previous source is kept so it can be put back only if nothing else replaced ours
            // meanwhile.
            var prevCts = _cts;
            _cts = cts;
            // Kept apart from the slop calculation and written only at the end of the try block,
            // so a cancelled or timed-out jog leaves the previous direction in place.
            var moveDirForBacklash = Math.Sign(actualDeltaMm); // committed only on successful motion
            try
            {
                // Physical single-axis move (already clamped into PRGMinus~PRGPlus range)
                await _motionCard.MoveAxisAbsoluteAsync(_MapAxis(axis), motorTargetPulses, cts.Token);

                // Wait for hardware ready before updating the program coordinate display
                await _AwaitPositioningAsync(axis, cts.Token, applyPositionDelay: false);

                // Update position only after physical movement completes.
                // Use targetMm (the user-visible position), not slopCompensatedMm (which includes slop).
                _UpdatePosition(axis, targetMm);

                // Wait for the motion card in-position signal
                await _WaitForInPositionAsync(axis, cts.Token);

                // Post-move following-error detection
                _CheckPositionError(axis);

                // Commit the new direction. First move at the direction: no slop applied, just record.
                _CommitBacklashDirection(axis, moveDirForBacklash);
            }
            catch (OperationCanceledException)
            {
                // Only the jogged axis is stopped; the cache is then rebuilt from the card's
                // command position, so the display shows where the card was told to go, not the
                // target.
                _motionCard.Stop(_MapAxis(axis));
                _SyncPositionFromHardware();
                Messages.Warning(TELVIBEX.Resources.Localization.Tr.T("Ctl_XYJogCancelled"), null, null);
            }
            catch (TimeoutException ex)
            {
                _motionCard.Stop(_MapAxis(axis));
                _SyncPositionFromHardware();
                Messages.Warning(string.Format(TELVIBEX.Resources.Localization.Tr.T("Ctl_XYJogPositionTimeout"), ex.Message), null, null);
            }
            finally
            {
                // Restores the previous source only if this one is still installed; the local
                // source is disposed either way.
                if (ReferenceEquals(_cts, cts)) _cts = prevCts;
                cts.Dispose();
            }
        }

        /// <summary>
        /// Move to an absolute position. The given (x, y) are in program coordinates (mm).
        /// Internally converted via X/Y_ProgramOrigin to physical coordinates.
        /// If the last move is still executing, the call is skipped.
        /// Position updates use hardware-confirmed positions only; no assumption injection after move_enable calls.
        /// </summary>
        public async Task MoveToAsync(double targetXMm, double targetYMm)
        {
            // Unlike JogAsync, a rejected call returns without any signal to the caller.
            if (!_motionLock.Wait(0))
            {
                return;
            }
            try
            {
                await _MoveToAsyncCore(targetXMm, targetYMm);
            }
            finally
            {
                _motionLock.Release();
            }
        }

        private async Task _MoveToAsyncCore(double targetXMm, double targetYMm)
        {
            // Clamp criterion uses the plain numeric coordinate (0 = user-defined zero point per ResetOrigin).
            // The wrapper re-clamps in the absolute frame to keep ProRelat within MinusTravel~PlusTravel.
            targetXMm = _ClampToTravel(XYAxis.X, targetXMm);
            targetYMm = _ClampToTravel(XYAxis.Y, targetYMm);

            // Clamp soft limits after travel clamping (tighter range)
            targetXMm = _ClampToSoftLimits(XYAxis.X, targetXMm);
            targetYMm = _ClampToSoftLimits(XYAxis.Y, targetYMm);

            // Deltas are taken against the cache, so a stale cache after SetPosition changes which
            // axes are considered to move.
            double deltaXMm = targetXMm - _xPositionMm;
            double deltaYMm = targetYMm - _yPositionMm;

            // Differences up to 1e-6 mm count as no move, so that axis gets no speed setup, no
            // command and no direction commit.
            bool moveX = Math.Abs(deltaXMm) > 1e-6;
            bool moveY = Math.Abs(deltaYMm) > 1e-6;

            if (!moveX && !moveY)
                return;

            // Calculate physical target = program target + origin offset (absolute frame unaffected by which axis is moving)
            double physXMm = targetXMm + _config.X_ProgramOrigin;
            double physYMm = targetYMm + _config.Y_ProgramOrigin;

            // Pulses are a fixed command segment, unaffected by reconfigurations during execution
            double compXMm = _ApplyCompensation(XYAxis.X, physXMm);
            double compYMm = _ApplyCompensation(XYAxis.Y, physYMm);

            // Re-apply this axis's speed and acceleration per run (matching the original MoveAxisAbsWithLimit)
            if (moveX) _ApplyAxisSpeed(XYAxis.X);
            if (moveY) _ApplyAxisSpeed(XYAxis.Y);

            // Anti-backlash: per-axis, detect direction reversals and add slop overshoot.
            int dirX = moveX ? Math.Sign(deltaXMm) : 0;
            int dirY = moveY ? Math.Sign(deltaYMm) : 0;
            double slopAbsXMm = compXMm;
            double slopAbsYMm = compYMm;
            // Slop is only added to an axis that moves; a still axis keeps its compensated target.
            if (moveX) slopAbsXMm += _GetBacklashCompensation(XYAxis.X, dirX) * dirX;
            if (moveY) slopAbsYMm += _GetBacklashCompensation(XYAxis.Y, dirY) * dirY;

            int motorCmdPulsesX = _ApplyMotorInvert(XYAxis.X, _MmToPulses(XYAxis.X, slopAbsXMm));
            int motorCmdPulsesY = _ApplyMotorInvert(XYAxis.Y, _MmToPulses(XYAxis.Y, slopAbsYMm));

            var cts = new CancellationTokenSource();
            var prevCts = _cts;
            _cts = cts;
            try
            {
                // Physical motion command (already clamped into PRGMinus~PRGPlus range)
                XYAxis physX = _MapAxis(XYAxis.X);
                XYAxis physY = _MapAxis(XYAxis.Y);
                // The command pulses are ordered by logical axis but the card call expects card X
                // then card Y, so a swapped mapping swaps them here.
                if (moveX && moveY)
                {
                    // Convert back to card X/Y order
                    int cardXCmd = (physX == XYAxis.X) ? motorCmdPulsesX : motorCmdPulsesY;
                    int cardYCmd = (physX == XYAxis.X) ? motorCmdPulsesY : motorCmdPulsesX;
                    await _motionCard.MoveXYAbsoluteAsync(cardXCmd, cardYCmd, cts.Token);
                }
                else if (moveX)
                {
                    await _motionCard.MoveAxisAbsoluteAsync(physX, motorCmdPulsesX, cts.Token);
                }
                else
                {
                    await _motionCard.MoveAxisAbsoluteAsync(physY, motorCmdPulsesY, cts.Token);
                }

                // Wait for hardware ready before updating the program coordinate display
                var tasks = new[]
                {
                    moveX ? _AwaitPositioningAsync(XYAxis.X, cts.Token, applyPositionDelay: true) : Task.CompletedTask,
                    moveY ? _AwaitPositioningAsync(XYAxis.Y, cts.Token, applyPositionDelay: true) : Task.CompletedTask,
                };
                // Both axes are awaited in parallel; a TimeoutException from either one lands in
                // the catch below.
                await Task.WhenAll(tasks);

                // Update position only after physical movement completes
                if (moveX) _UpdatePosition(XYAxis.X, targetXMm);
                if (moveY) _UpdatePosition(XYAxis.Y, targetYMm);

                // Wait for the motion card in-position signal
                var inPositionTasks = new[]
                {
                    moveX ? _WaitForInPositionAsync(XYAxis.X, cts.Token) : Task.CompletedTask,
                    moveY ? _WaitForInPositionAsync(XYAxis.Y, cts.Token) : Task.CompletedTask,
                };
                await Task.WhenAll(inPositionTasks);

                // Post-move following-error detection
                if (moveX) _CheckPositionError(XYAxis.X);
                if (moveY) _CheckPositionError(XYAxis.Y);

                // Commit the new direction per axis (skip axes that did not move).
                if (moveX) _CommitBacklashDirection(XYAxis.X, dirX);
                if (moveY) _CommitBacklashDirection(XYAxis.Y, dirY);
            }
            catch (OperationCanceledException)
            {
                // Unlike a jog, a failed absolute move stops every axis.
                _motionCard.StopAll();
                _SyncPositionFromHardware();
                Messages.Warning(TELVIBEX.Resources.Localization.Tr.T("Ctl_XYPositionCancelled"), null, null);
            }
            catch (TimeoutException ex)
            {
                _motionCard.StopAll();
                _SyncPositionFromHardware();
                Messages.Warning(string.Format(TELVIBEX.Resources.Localization.Tr.T("Ctl_XYPositionTimeout"), ex.Message), null, null);
            }
            finally
            {
                if (ReferenceEquals(_cts, cts)) _cts = prevCts;
                cts.Dispose();
            }
        }

        /// <summary>
        /// Homing: X and Y axes move independently to their limits and return (mirroring the original MechControlStopLine).
        /// During homing, update_axis_state_callback must not write back position, so positions are visually unchanged.
        /// After homing, the last valid position is pulled from hardware via SyncPositionFromHardware.
        /// Alignment between socket scanning and homing: both drive hardware directly, and neither updates
        /// the cached position during motion, preventing UI coordinates from being updated mid-homing.
        /// </summary>
        public async Task HomeAsync()
        {
            // The lock is taken here and released only in finally, so the end-point move below
            // runs while it is still held.
            if (!_motionLock.Wait(0))
            {
                return;
            }
            var cts = new CancellationTokenSource();
            // Every other operation restores _cts before releasing the lock, so no earlier source
            // is live here and finally resets it to null.
            _cts = cts;

            try
            {
                // X and Y independent concurrent homing
                var tasks = new[]
                {
                    _HomeAxisAsync(XYAxis.X),
                    _HomeAxisAsync(XYAxis.Y),
                };
                // Both axes share one token, so one StopAll cancels both; an exception from either
                // axis fails the whole homing.
                await Task.WhenAll(tasks);

                // Set before the end-point move, and the core move handles its own timeout and
                // cancellation, so a failed end-point move leaves homing marked complete.
                _isHomingCompleted = true;
                Messages.Info(TELVIBEX.Resources.Localization.Tr.T("Ctl_XYHomeComplete"), null, null);

                // Move to home end-point after successful homing
                if (_config.HomeEndPoint > 0)
                {
                    // HomeEndPoint is one-based with 0 disabling it: a value of 3 moves to stored
                    // point index 2.
                    int idx = _config.HomeEndPoint - 1;
                    var (x, y) = _config.GetPPoint(idx);
                    Messages.Info(string.Format(TELVIBEX.Resources.Localization.Tr.T("Ctl_XYHomeEndPointMove"), idx, x, y), null, null);
                    // Calls the core directly because the lock is already held here; MoveToAsync
                    // would fail its Wait(0) and silently skip.
                    await _MoveToAsyncCore(x, y);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported but not rethrown, so the caller sees a normal return
                // with homing marked incomplete.
                _motionCard.StopAll();
                _isHomingCompleted = false;
                _SyncPositionFromHardware();
                Messages.Warning(TELVIBEX.Resources.Localization.Tr.T("Ctl_XYHomeTimeoutOrCancelled"), null, null);
            }
            catch (Exception ex)
            {
                _motionCard.StopAll();
                _isHomingCompleted = false;
                _SyncPositionFromHardware();
                Messages.Error(string.Format(TELVIBEX.Resources.Localization.Tr.T("Ctl_XYHomeFailed"), ex.Message), null, null);
                // Any other failure, including the limit-still-active error from an axis, stops
                // all axes, resyncs, then propagates to the caller.
                throw;
            }
            finally
            {
                if (ReferenceEquals(_cts, cts)) _cts = null;
                cts.Dispose();
                _motionLock.Release();
            }
        }

        /// <summary>
        /// Execute one axis' full homing sequence, mirroring the original MC005 MechControl_MoveRefPoint:
        ///  1. physical move -> origin sensor
        ///  2. (optional) move off origin sensor, so the limit switch is released
        ///  3. (optional) 2D index: second stop from a different axis direction, kills coupler deadband
        ///  4. (optional) HomeOffset move (PRGHomeOffset toggle), achieving the final alignment line
        ///  5. ResetCommandPosition + SetEncoderOffset: pin frame 0 to whatever physical position the
        ///     above steps ended at. Because MC004 has no homing machinery, this is exactly how the
        ///     original mechanism guarantees frame 0 = home (replacing X_SetCounter/Z_SetCounter + Sleep).
        /// </summary>
        private async Task _HomeAxisAsync(XYAxis axis)
        {
            // Lets the second axis skip its sequence if cancellation arrived before it started.
            if (_cts?.IsCancellationRequested == true) return;

            bool invertHome = axis == XYAxis.X ? _config.X_InvertHome : _config.Y_InvertHome;
            double homeSpeed = axis == XYAxis.X ? _config.X_HomeSpeed : _config.Y_HomeSpeed;
            double leaveHomeSpeed = axis == XYAxis.X ? _config.X_LeaveHomeSpeed : _config.Y_LeaveHomeSpeed;
            int indexDirection = axis == XYAxis.X ? _config.X_IndexDirection : _config.Y_IndexDirection;
            double indexDelay = axis == XYAxis.X ? _config.X_IndexDelay : _config.Y_IndexDelay;
            double homeOffset = axis == XYAxis.X ? _config.X_HomeOffset : _config.Y_HomeOffset;
            double accelTime = axis == XYAxis.X ? _config.X_AccelTime : _config.Y_AccelTime;
            double startSpeed = axis == XYAxis.X ? _config.X_StartSpeed : _config.Y_StartSpeed;
            int homeLimitTouchMode = axis == XYAxis.X ? _config.X_HomeLimitTouchMode : _config.Y_HomeLimitTouchMode;
            // Captured once; without an installed source the sequence cannot be cancelled.
            var ct = _cts?.Token ?? CancellationToken.None;
            string axisName = axis == XYAxis.X ? "X" : "Y";

            // Use the logical-to-physical mapping consistent with the rest of the system.
            XYAxis physAxis = _MapAxis(axis);

            // Step 1: seek the origin sensor at the homing speed.
            _motionCard.SetAxisSpeed(physAxis, startSpeed, homeSpeed, accelTime);
            // Speed is set before each phase because the card keeps whatever speed was set last.
            await _motionCard.HomeAxisAsync(physAxis, invertHome, ct);

            // Step 1.5: if a limit switch is active, escape in the opposite direction.
            if (homeLimitTouchMode >= 1)
            {
                if (_motionCard.IsPositiveLimitActive(physAxis) || _motionCard.IsNegativeLimitActive(physAxis))
                {
                    // One reverse seek only; if either limit is still active afterward, homing
                    // fails for this axis.
                    await _motionCard.HomeAxisAsync(physAxis, !invertHome, ct);
                    bool stillTouching = _motionCard.IsPositiveLimitActive(physAxis) ||
                                         _motionCard.IsNegativeLimitActive(physAxis);
                    if (stillTouching)
                        throw new InvalidOperationException(TELVIBEX.Resources.Localization.Tr.F("XYStage_HomeLimitStillActive", axisName));
                }
            }

            // Step 2-3: optional 2D index (re-approach origin from opposite direction at LeaveHomeSpeed).
            if (indexDirection != 0)
            {
                // Original HomeIndexDir: sign>0 = positive direction, sign<0 = negative direction.
                // Convert to the boolean SeekOriginPositive expects (true = positive direction).
                int sign = indexDirection == 1 ? 1 : -1;
                // With inverted homing, the positive index direction is passed as false.
                bool seekPositive = (sign > 0) ? !invertHome : invertHome;
                _motionCard.SetAxisSpeed(physAxis, startSpeed, leaveHomeSpeed, accelTime);
                await _motionCard.HomeAxisAsync(physAxis, seekPositive, ct);
                // The delay is in seconds; 0.25 becomes 250 ms, and values up to 1 ms are skipped.
                if (indexDelay > 0.001)
                    await Task.Delay((int)(indexDelay * 1000), ct);
            }

            // Step 4: optional HomeOffset pre-move to engage the motor straight after the move enable.
            if (Math.Abs(homeOffset) > 1e-6)
            {
                _motionCard.SetAxisSpeed(physAxis, startSpeed, leaveHomeSpeed, accelTime);
                // The offset is a relative move in mm, converted and inverted like any other
                // command.
                int offsetPulses = _MmToPulses(axis, homeOffset);
                offsetPulses = _ApplyMotorInvert(axis, offsetPulses);
                await _motionCard.MoveAxisRelativeAsync(physAxis, offsetPulses, ct);
            }

            // No homing machinery on MC004: pin the current physical position to frame 0, mirroring
            // the original X_SetCounter()/Z_SetCounter() behaviour. Reset both the command position
            // AND the encoder offset, so subsequent positioning (which polls encoder) lands on the
            // user's frame 0 instead of offsetting by a stale residual encoder offset.
            XYAxis resetAxis = _MapAxis(axis);
            // The command position is zeroed at wherever the steps above ended, making that spot
            // absolute 0.
            _motionCard.ResetCommandPosition(resetAxis);
            // The offset is cleared first so the read below returns the uncorrected count; that
            // count negated becomes the new offset.
            _motionCard.SetEncoderOffset(resetAxis, 0);
            int currentRaw = _motionCard.GetEncoderPosition(resetAxis);
            _motionCard.SetEncoderOffset(resetAxis, -currentRaw);

            double programOrigin = axis == XYAxis.X ? _config.X_ProgramOrigin : _config.Y_ProgramOrigin;
            // Absolute 0 in program coordinates is -ProgramOrigin: with an origin of 10 the
            // display shows -10.
            _UpdatePosition(axis, -programOrigin);

            // Reset backlash direction memory — frame 0 is now defined.
            if (axis == XYAxis.X) _lastXDirection = 0; else _lastYDirection = 0;
        }

        /// <summary>
        /// Stop all XY motion immediately and cancel waiting; triggered by the emergency stop button or a motion card error.
        /// </summary>
        public void StopAll()
        {
            // Cancel first so every polling loop and await stops before the card halts; this runs
            // without the lock so it can interrupt a held operation.
            _cts?.Cancel();
            _motionCard.StopAll();
            // The cache is rebuilt from the card even when no motion was active.
            _SyncPositionFromHardware();
            _isHomingCompleted = false;
            Messages.Info(TELVIBEX.Resources.Localization.Tr.T("Ctl_XYEmergencyStop"), null, null);
        }

        /// <summary>
        /// Zero: shift ProgramOrigin by the current display position while keeping the display at zero.
        /// </summary>
        public bool ResetOrigin()
        {
            // Zeroing is refused while any motion holds the lock, since the cached position would
            // be changing underneath it.
            if (!_motionLock.Wait(0))
            {
                Messages.Warning(TELVIBEX.Resources.Localization.Tr.T("Ctl_XYCannotZeroWhileMoving"), null, null);
                return false;
            }
            try
            {
                // The origin absorbs the current position so the physical point becomes the new 0:
                // an origin of 10 with a position of 5 gives 15. The config is changed in place,
                // so travel clamping and later moves use the new origin.
                _config.X_ProgramOrigin += _xPositionMm;
                _config.Y_ProgramOrigin += _yPositionMm;
                _xPositionMm = 0.0;
                _yPositionMm = 0.0;
                _positionUpdater(0.0, 0.0);
                return true;
            }
            finally
            {
                _motionLock.Release();
            }
        }

        /// <summary>
        /// Move to the source point P0–P9 stored in XYStageConfig.
        /// </summary>
        public async Task GoToPPointAsync(int index)
        {
            // The index is passed as given; range handling is left to GetPPoint.
            var (x, y) = _config.GetPPoint(index);
            await MoveToAsync(x, y);
        }

        /// <summary>
        /// Check whether the start point (P-index) needs homing.
        /// Returns true when either ConfirmHomeBeforeEngraving is off (no check) or homing has been done.
        /// Returns false (block) when homing has not been done.
        /// </summary>
        public bool CheckHomingBeforeEngraving()
        {
            if (_config.ConfirmHomeBeforeEngraving && !_isHomingCompleted)
            {
                Messages.Warning(TELVIBEX.Resources.Localization.Tr.T("Ctl_XYNotHomedYet"), null, null);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Move to the configured work end-point at job end.
        /// Skipped when WorkEndPoint == 0 (disabled).
        /// </summary>
        public async Task MoveToWorkEndPointAsync()
        {
            // WorkEndPoint is one-based, so 1 selects point index 0, and values of 0 or below
            // disable it.
            if (_config.WorkEndPoint <= 0) return;
            int idx = _config.WorkEndPoint - 1;
            var (x, y) = _config.GetPPoint(idx);
            Messages.Info(string.Format(TELVIBEX.Resources.Localization.Tr.T("Ctl_XYWorkEndPointMove"), idx, x, y), null, null);
            // Goes through MoveToAsync, so it is silently skipped if another motion holds the
            // lock.
            await MoveToAsync(x, y);
        }
        #endregion

        #region —— Hardware configuration and speed/axis conversion ——
        private void _ConfigureHardware()
        {
            // Use per-axis configuration in MC005's sense (low/high active).
            // X/Y physical axis mapping follows config in MapLogicalToPhysicalAxis unchanged.

            _motionCard.ConfigureAxisSignals(_MapAxis(XYAxis.X), _config.X_LimitSwitchLevel, _config.X_HomeSwitchLevel, _config.X_IndexSwitchLevel, _config.X_PositionSwitchLevel, _config.X_LimitStopMode);
            _motionCard.ConfigureAxisSignals(_MapAxis(XYAxis.Y), _config.Y_LimitSwitchLevel, _config.Y_HomeSwitchLevel, _config.Y_IndexSwitchLevel, _config.Y_PositionSwitchLevel, _config.Y_LimitStopMode);
            // The configured initial positions are truncated to whole counts.
            _motionCard.SetEncoderOffset(_MapAxis(XYAxis.X), (int)_config.EncoderInitialPositionX);
            _motionCard.SetEncoderOffset(_MapAxis(XYAxis.Y), (int)_config.EncoderInitialPositionY);
        }

        /// <summary>
        /// Set the given axis' speed from XYStageConfig speed configuration.
        /// Per-run behaviour matching the original MC005: each move_enable call first applies that
        /// axis' own speed config (Speed/StartSpeed/AccelTime) scaled by SpeedPercent, and takes effect.
        /// When speedPercentOverride is provided it temporarily overrides SpeedPercent (does not persist).
        /// </summary>
        private void _ApplyAxisSpeed(XYAxis axis, double? speedPercentOverride = null)
        {
            double targetSpeed = axis == XYAxis.X ? _config.X_Speed : _config.Y_Speed;
            double startSpeed = axis == XYAxis.X ? _config.X_StartSpeed : _config.Y_StartSpeed;
            double accelTime = axis == XYAxis.X ? _config.X_AccelTime : _config.Y_AccelTime;
            double percent = speedPercentOverride ?? _config.SpeedPercent;
            // Percent is floored at 1 but not capped, so values above 100 scale the speed up.
            if (percent < 1.0) percent = 1.0;   // keep at least 1%
            // X_Speed 50 at 40% gives 20; at 0.5% the floor makes it 0.5.
            double scaledSpeed = targetSpeed * (percent / 100.0);
            // Avoid Speed=0 or negative values
            if (scaledSpeed < 0.1) scaledSpeed = 0.1;
            // Start speed must not exceed target speed
            if (startSpeed > scaledSpeed) startSpeed = scaledSpeed;
            if (accelTime < 0.0) accelTime = 0.0;
            _motionCard.SetAxisSpeed(_MapAxis(axis), startSpeed, scaledSpeed, accelTime);
        }

        /// <summary>
        /// Clamp a target position given in the current frame (where 0 = user-defined zero point per
        /// ResetOrigin) so that its absolute position stays within [0, Travel]. Mirrors the wrapper's
        /// position range check (MC005_MechControl.MechControl_CheckPositionRange).
        /// </summary>
        private double _ClampToTravel(XYAxis axis, double targetMm)
        {
            var travel = axis == XYAxis.X ? _config.X_Travel : _config.Y_Travel;
            // A travel of zero or below disables the travel clamp.
            if (travel <= 0.0) return targetMm;

            // Absolute = ProgramOrigin + target must lie in [0, Travel], so target lies in [-ProgramOrigin, Travel - ProgramOrigin]
            double progOrigin = axis == XYAxis.X ? _config.X_ProgramOrigin : _config.Y_ProgramOrigin;
            double plainMin = -progOrigin;
            double plainMax = travel - progOrigin;
            // With travel 200 and origin 10, targets are kept within -10 to 190.
            return Math.Max(plainMin, Math.Min(plainMax, targetMm));
        }

        private double _ClampToSoftLimits(XYAxis axis, double targetMm)
        {
            bool useSoft;
            double posLimit, negLimit;
            if (axis == XYAxis.X)
            {
                useSoft = _config.X_UseSoftLimits;
                posLimit = _config.X_PositiveSoftLimit;
                negLimit = _config.X_NegativeSoftLimit;
            }
            else
            {
                useSoft = _config.Y_UseSoftLimits;
                posLimit = _config.Y_PositiveSoftLimit;
                negLimit = _config.Y_NegativeSoftLimit;
            }

            if (!useSoft) return targetMm;
            // Swapped limits are reordered instead of rejected.
            if (negLimit > posLimit) { var tmp = posLimit; posLimit = negLimit; negLimit = tmp; }
            // Soft limits apply to program coordinates, so they shift with ResetOrigin.
            return Math.Max(negLimit, Math.Min(posLimit, targetMm));
        }

        /// <summary>
        /// Return the extra mm added to lead pulses for anti-backlash, given the upcoming direction.
        /// Returns 0 when:
        ///   - backlash compensation is effectively disabled (X/Y_Backlash <= epsilon);
        ///   - this is the first move after home/encoder reset (last direction undefined);
        ///   - the new direction is the same as the last direction (no slop crossing).
        /// Returns the configured backlash otherwise.
        /// </summary>
        private double _GetBacklashCompensation(XYAxis axis, int newDirection)
        {
            double backlash = axis == XYAxis.X ? _config.X_Backlash : _config.Y_Backlash;
            // A backlash of 1e-9 mm or below counts as disabled.
            if (backlash <= 1e-9) return 0.0;

            int lastDir = axis == XYAxis.X ? _lastXDirection : _lastYDirection;
            if (lastDir == 0 || newDirection == 0) return 0.0;
            if (newDirection == lastDir) return 0.0;

            return backlash;
        }

        /// <summary>Record the direction a successful move took, used by the next call to detect reversals.</summary>
        private void _CommitBacklashDirection(XYAxis axis, int newDirection)
        {
            // Zero never overwrites a recorded direction.
            if (newDirection == 0) return;
            if (axis == XYAxis.X) _lastXDirection = newDirection;
            else _lastYDirection = newDirection;
        }

        /// <summary>
        /// Apply linearization compensation to a mechanical coordinate in mm.
        /// Returns the compensated mechanical target.
        /// </summary>
        private double _ApplyCompensation(XYAxis axis, double mechPositionMm)
        {
            if (!_compTable.IsLoaded) return mechPositionMm;

            // The table takes 1 for X and 2 for Y.
            int axisMode = axis == XYAxis.X ? 1 : 2;
            return _compTable.ApplyCompensation(axisMode, mechPositionMm);
        }

        /// <summary>
        /// Reverse compensation: physical position → program coordinate (used in _SyncPositionFromHardware).
        /// Compensation is non-invertible; uses forward lookup to approximate:
        ///   mechActual = mechRequest + comp(mechRequest)
        ///   ⇒ mechRequest ≈ mechActual - comp(mechRequest)
        /// One iteration is sufficient because comp values are small.
        /// </summary>
        private double _ReverseCompensation(XYAxis axis, double mechActualMm)
        {
            if (!_compTable.IsLoaded) return mechActualMm;

            int axisMode = axis == XYAxis.X ? 1 : 2;
            // The correction is looked up at the actual position instead of the unknown requested
            // one.
            return mechActualMm - _compTable.GetCompensation(axisMode, mechActualMm);
        }

        // ========================================================================
        /// <summary>Logical → physical axis, following the config's axis mapping.</summary>
        private XYAxis _MapAxis(XYAxis axis)
            => _config.MapToPhysicalAxis(axis);

        /// <summary>Millimeters → pulses on the physical axis (use the corresponding axis in XYStageConfig).</summary>
        private int _MmToPulses(XYAxis axis, double mm)
            => axis == XYAxis.X ? _config.X_MmToPulses(mm) : _config.Y_MmToPulses(mm);

        /// <summary>Physical pulses → mm (use the corresponding axis in XYStageConfig).</summary>
        private double _PulsesToMm(XYAxis axis, int pulses)
            => axis == XYAxis.X ? _config.X_PulsesToMm(pulses) : _config.Y_PulsesToMm(pulses);

        /// <summary>Reverse the command pulses per invertMotor.</summary>
        private int _ApplyMotorInvert(XYAxis axis, int pulses)
        {
            bool invert = axis == XYAxis.X ? _config.X_InvertMotor : _config.Y_InvertMotor;
            return invert ? -pulses : pulses;
        }

        /// <summary>
        /// Sync position from the hardware command position (pulse → mm → inverse compensate → program coords):
        ///   mechMm    = X/Y_PulsesToMm(commandPulses)     (after undoing motor inversion)
        ///   mechUniMm = _ReverseCompensation(mechMm)      (reverse linearization; no-op if Off)
        ///   programMm = mechUniMm - axis.ProgramOrigin
        /// </summary>
        private void _SyncPositionFromHardware()
        {
            // This is the command position, which includes any backlash overshoot from the last
            // move; only inversion, scaling and linearization are undone below.
            int xPulses = _motionCard.GetCommandPosition(_MapAxis(XYAxis.X));
            int yPulses = _motionCard.GetCommandPosition(_MapAxis(XYAxis.Y));

            // Restore motor reversal sign (consistent with _ApplyMotorInvert)
            bool invertX = _config.X_InvertMotor;
            bool invertY = _config.Y_InvertMotor;
            if (invertX) xPulses = -xPulses;
            if (invertY) yPulses = -yPulses;

            double xMmDevice = _config.X_PulsesToMm(xPulses);
            double yMmDevice = _config.Y_PulsesToMm(yPulses);

            double xCompensatedMm = _ReverseCompensation(XYAxis.X, xMmDevice);
            double yCompensatedMm = _ReverseCompensation(XYAxis.Y, yMmDevice);

            // Convert from absolute coords back to program coordinates
            _xPositionMm = xCompensatedMm - _config.X_ProgramOrigin;
            _yPositionMm = yCompensatedMm - _config.Y_ProgramOrigin;
            _positionUpdater(_xPositionMm, _yPositionMm);
        }

        /// <summary>
        /// Update the corresponding axis position and call back the position.
        /// </summary>
        private void _UpdatePosition(XYAxis axis, double mm)
        {
            if (axis == XYAxis.X)
                _xPositionMm = mm;
            else
                _yPositionMm = mm;

            _positionUpdater(_xPositionMm, _yPositionMm);
        }
        #endregion

        #region —— Encoder sync and position confirmation (aligned with wrapper: MechControl_GetEncoderDevice + CheckDistFromRequest) ——
        /// <summary>
        /// Wait for motion completion per XYStageConfig positioning config (aligned with wrapper:
        /// AxisInPosReact = MotionControl.MC004_CheckMoveReaction):
        ///   Timeout — when Timeout ≤ 0.1 s, return immediately without waiting;
        ///             otherwise wait for the IsPositionReached signal and throw TimeoutException if it does not arrive in time.
        ///   Delay   — after the signal triggers, add PositionDelay mechanical settle time (only when applyPositionDelay is set).
        /// </summary>
        private async Task _AwaitPositioningAsync(XYAxis axis, CancellationToken ct, bool applyPositionDelay = true)
        {
            double timeoutSec = axis == XYAxis.X ? _config.X_PositionTimeout : _config.Y_PositionTimeout;
            // PositionTimeout <= 0.1s → instant mode: skip signal wait
            if (timeoutSec <= 0.1) return;

            XYAxis physAxis = _MapAxis(axis);
            var sw = Stopwatch.StartNew();
            bool reached = false;
            while (!ct.IsCancellationRequested && sw.Elapsed.TotalSeconds < timeoutSec)
            {
                if (_motionCard.IsPositionReached(physAxis))
                {
                    reached = true;
                    break;
                }
                // Polls every 5 ms; cancellation during this delay propagates to the caller.
                await Task.Delay(5, ct);
            }
            if (!reached)
            {
                // If the loop ended because of cancellation, this throws
                // OperationCanceledException instead of reporting a timeout.
                ct.ThrowIfCancellationRequested();
                string axisName = axis == XYAxis.X ? "X" : "Y";
                Messages.Warning(string.Format(TELVIBEX.Resources.Localization.Tr.T("Ctl_XYPositionSignalTimeout"), axisName, timeoutSec), null, null);
                throw new TimeoutException($"[XYStage] {axisName} axis position signal not triggered within {timeoutSec:F2}s");
            }

            // Signal triggered: add mechanical settle time
            double delaySec = axis == XYAxis.X ? _config.X_PositionDelay : _config.Y_PositionDelay;
            // Jogs pass false, so only absolute moves get the settle delay.
            if (applyPositionDelay && delaySec > 0.001)
            {
                try
                {
                    await Task.Delay((int)(delaySec * 1000), ct);
                }
                catch (OperationCanceledException) { }
            }
        }

        /// <summary>
        /// In-position check (aligned with wrapper's MechControl_MoveEventResp → WaitInPos):
        /// only active when PositionErrorDetection is enabled for the axis.
        /// Timed poll IsPositionReached; timeout returns silently.
        /// </summary>
        private async Task _WaitForInPositionAsync(XYAxis axis, CancellationToken ct)
        {
            bool detect = axis == XYAxis.X ? _config.X_PositionErrorDetection : _config.Y_PositionErrorDetection;
            if (!detect) return;

            XYAxis physAxis = _MapAxis(axis);
            int waited = 0;
            // Waits at most about 100 ms in 5 ms polls and then returns silently; cancellation
            // here throws.
            while (!_motionCard.IsPositionReached(physAxis) && waited < 100)
            {
                await Task.Delay(5, ct);
                waited += 5;
            }
        }

        private void _CheckPositionError(XYAxis axis)
        {
            bool detect;
            double tolerance;
            if (axis == XYAxis.X)
            {
                detect = _config.X_PositionErrorDetection;
                tolerance = _config.X_PositionErrorTolerance;
            }
            else
            {
                detect = _config.Y_PositionErrorDetection;
                tolerance = _config.Y_PositionErrorTolerance;
            }
            if (!detect) return;

            int encoder = _motionCard.GetEncoderPosition(_MapAxis(axis));
            // Undo encoder inversion
            bool invert = axis == XYAxis.X ? _config.X_InvertEncoder : _config.Y_InvertEncoder;
            if (invert) encoder = -encoder;

            double unit = axis == XYAxis.X ? _config.X_EncoderUnit : _config.Y_EncoderUnit;
            double encoderMm;
            if (Math.Abs(unit) < 1e-9)
                encoderMm = 0;
            else
                encoderMm = encoder / unit;

            // Request program coord → compensate → compare in absolute frame
            double origin = axis == XYAxis.X ? _config.X_ProgramOrigin : _config.Y_ProgramOrigin;
            double currentMm = axis == XYAxis.X ? _xPositionMm : _yPositionMm;
            // Uses the cache the caller just set to the target, without the backlash overshoot.
            double requestAbs = currentMm + origin;

            double expectedDeviceMm = _ApplyCompensation(axis, requestAbs);
            double err = Math.Abs(encoderMm - expectedDeviceMm);
            // A deviation only raises a warning; motion and the cached position are left as they
            // are.
            if (err > tolerance)
            {
                string axisName = axis == XYAxis.X ? "X" : "Y";
                Messages.Warning(string.Format(TELVIBEX.Resources.Localization.Tr.T("Ctl_XYPositionError"), axisName, err, tolerance), null, null);
            }
        }
        #endregion
    }
}
