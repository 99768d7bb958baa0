using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TELVIBEX.Core.Laser;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.Rotary;

/// <summary>
/// Drives one rotary axis through the motion card. The current home, jog or marking session owns
/// _cts, and every State change is raised through StateChanged, with LastError holding text only
/// while in Error.
/// </summary>
public class RotaryController
{
    private readonly RotaryConfig _config;
    private readonly RotarySplitter _splitter;
    private readonly IMotionCard _motionCard;

    private CancellationTokenSource? _cts;
    private int _lastJogDir;

    public RotaryRunState State { get; private set; } = RotaryRunState.Idle;
    public string? LastError { get; private set; }

    public event EventHandler? StateChanged;

    /// <summary>
    /// Returns true when the rotary is executing a move/home, or the motion card is busy.
    /// Used by the rotary attach environment to protect shared motion hardware from
    /// concurrent operations by X/Y/Z axes.
    /// </summary>
    public bool IsBusy =>
        State == RotaryRunState.Moving ||
        State == RotaryRunState.Homing ||
        _motionCard.IsMoving;

    public RotaryController(RotaryConfig config, IMotionCard motionCard)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _motionCard = motionCard ?? throw new ArgumentNullException(nameof(motionCard));
        _splitter = new RotarySplitter(config);

        // Share busy state with config so PropertyGrid can check
        _config.IsMotionBusyProvider = () => IsBusy;

        // Pushed once at construction so the card has the switch levels before any motion. The
        // handler below re-pushes them only when one of these four properties changes.
        _PushSignalConfig();
        
        // Re-push signal config when properties change
        _config.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(RotaryConfig.LimitSwitchLevel) 
                                or nameof(RotaryConfig.HomeSwitchLevel)
                                or nameof(RotaryConfig.IndexSwitchLevel)
                                or nameof(RotaryConfig.LimitStopMode))
            {
                _PushSignalConfig();
            }
        };
    }
    
    private void _PushSignalConfig()
    {
        try
        {
            _motionCard.ConfigureAxisSignals(
                _config.LimitSwitchLevel,
                _config.HomeSwitchLevel,
                _config.IndexSwitchLevel,
                _config.LimitStopMode);
        }
        catch (Exception ex)
        {
            Messages.Warning($"[Rotary] ConfigureAxisSignals failed: {ex.Message}");
        }
    }
    
    private void _PushSpeedConfig(double? overrideMaxSpeed = null)
    {
        // Read UI properties
        double speedRpm = _config.Speed > 0 ? _config.Speed : 20.0;
        // Example: Speed 20 rpm at SpeedPercent 50 gives 10. An override replaces this product but
        // is still clamped below. A non-positive Speed falls back to 20.
        double actualMaxSpeed = overrideMaxSpeed ?? (speedRpm * (_config.SpeedPercent / 100.0));

        // Clamp
        if (actualMaxSpeed > _config.MaxSpeed) actualMaxSpeed = _config.MaxSpeed;
        // The MinSpeed check runs last, so it wins if MinSpeed is configured above MaxSpeed.
        if (actualMaxSpeed < _config.MinSpeed) actualMaxSpeed = _config.MinSpeed;

        // The start speed may never exceed the clamped maximum.
        double startSpeed = Math.Min(_config.StartSpeed, actualMaxSpeed);

        try
        {
            // A failure is only logged, and the card keeps whatever speed it had before.
            _motionCard.SetAxisSpeed(startSpeed, actualMaxSpeed, _config.AccelTime);
        }
        catch (Exception ex)
        {
            Messages.Warning($"[Rotary] SetAxisSpeed failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Cancels any pending motion.
    /// </summary>
    public void Cancel()
    {
        // The token is cancelled before the hardware stop, so wait loops and delays end instead of
        // polling a halted axis.
        _cts?.Cancel();
        _motionCard.Stop();
    }

    /// <summary>
    /// Executes homing sequence: axis HOMEMOVE → wait for position signal → optional
    /// home offset → move EndPoint to P-point.
    ///
    /// Requires <paramref name="currentPositionDegGetter"/> so the P-point move is
    /// computed as a <em>relative</em> deviation from the current position, not
    /// as an absolute DPOS target.
    /// </summary>
    public async Task RunHomingSequence(Func<double> currentPositionDegGetter, CancellationToken ct = default)
    {
        // Busy returns quietly without throwing, so callers cannot tell it from a completed home
        // except by the log.
        if (IsBusy)
        {
            Messages.Warning("[Rotary] Homing ignored: controller is busy.");
            return;
        }

        // Linked to the caller's token, so either Cancel() or the caller can abort homing.
        _cts?.Dispose();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        _SetState(RotaryRunState.Homing);
        try
        {
            // Sensor homing: use firmware HOME MOVE every time.
            Messages.Info("[Rotary] Homing (Sensor): full hardware home (coarse + fine).");
            _PushSpeedConfig(_config.HomeSpeed > 0 ? (double?)_config.HomeSpeed : null);
            await _motionCard.HomeAxisAsync(_config.InvertHome, _cts.Token);
            
            // Wait for the motor to stop moving
            await _AwaitPositionReachedOrThrow("Home", _cts.Token);

            // Delay after arriving at home to let mechanics settle
            if (_config.PositionDelay > 0 && !_cts.Token.IsCancellationRequested)
            {
                try 
                { 
                    // A cancel during settling is swallowed here; the later steps test the token
                    // themselves.
                    await Task.Delay(TimeSpan.FromSeconds(_config.PositionDelay), _cts.Token); 
                } 
                catch (OperationCanceledException) { }
            }

            // Makes the home position read as zero on the card, so the offset and end-point moves
            // below are relative to home.
            _SyncHardwareToCurrentPosition();

            // If home stopped exactly ON a limit switch, we need special handling depending on HomeMode
            if (_motionCard.IsPositiveLimitActive() || _motionCard.IsNegativeLimitActive())
            {
                // Returns in Idle without throwing; the offset and end-point steps are skipped.
                if (_config.HomeMode == 0) // Stop mode
                {
                    Messages.Warning("[Rotary] Homing stopped: limit switch active after home (HomeMode=0).");
                    _SetState(RotaryRunState.Idle);
                    return;
                }
                else
                {
                    // Reverse mode
                    Messages.Warning("[Rotary] Limit switch still active, retrying with reverse.");
                    // Retry homing in the opposite direction. If a limit is still active
                    // afterwards, the state becomes Error and the exception propagates.
                    await _motionCard.HomeAxisAsync(!_config.InvertHome, _cts.Token);
                    await _AwaitPositionReachedOrThrow("Home reverse retry", _cts.Token);
                    _SyncHardwareToCurrentPosition();

                    if (_motionCard.IsPositiveLimitActive() || _motionCard.IsNegativeLimitActive())
                    {
                        var message = "[Rotary] Homing failed: limit switch still active after reverse retry.";
                        Messages.Error(message);
                        _SetState(RotaryRunState.Error, message);
                        throw new InvalidOperationException(message);
                    }
                }
            }

            // Optional HomeOffset: move physically off the home position by this many degrees.
            if (Math.Abs(_config.HomeOffset) > 0.000001)
            {
                if (!_cts.Token.IsCancellationRequested)
                {
                    // The position is not re-zeroed after this move, so the card reads HomeOffset
                    // away from home afterwards. Offsets under 1e-6 degrees count as zero.
                    int offsetPulses = _config.DegreesToPulses(_config.HomeOffset);
                    // Apply direction sign
                    offsetPulses *= GetDirectionSign();
                    await _motionCard.MoveAxisRelativeAsync(offsetPulses, _cts.Token);
                    await _AwaitPositionReachedOrThrow("Home offset", _cts.Token);
                }
            }

            // After home, optionally move EndPoint to P-point using a relative rotation.
            if (!_cts.Token.IsCancellationRequested && _config.HomeEndPoint != HomeEndPointEnum.None)
            {
                double pPointDeg      = _config.GetPPoint(_config.HomeEndPoint);
                // The P-point is logical, measured from ProgramOrigin. Example: origin 10, current
                // 15, P-point 90 gives logical 5 and a move of 85 degrees. A null getter counts as
                // position 0.
                double currentPos     = currentPositionDegGetter?.Invoke() ?? 0.0;
                double logicalCurrent = currentPos - _config.ProgramOrigin;
                double requiredDeltaDeg = pPointDeg - logicalCurrent;

                if (Math.Abs(requiredDeltaDeg) > 0.000001)
                {
                    int deltaPulses = _config.DegreesToPulses(requiredDeltaDeg);
                    deltaPulses *= GetDirectionSign();
                    await _motionCard.MoveAxisRelativeAsync(deltaPulses, _cts.Token);
                    await _AwaitPositionReachedOrThrow("HomeEndPoint", _cts.Token);
                }
            }

            Messages.Info("[Rotary] Homing complete.");
            _SetState(RotaryRunState.Idle);
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends in Idle and is not rethrown; every other exception sets Error and
            // is rethrown.
            Messages.Warning("[Rotary] Homing cancelled.");
            _SetState(RotaryRunState.Idle);
        }
        catch (Exception ex)
        {
            _SetState(RotaryRunState.Error, ex.Message);
            Messages.Error($"[Rotary] Homing failed: {ex.Message}");
            throw;
        }
        finally
        {
            // The home speed set above is replaced by the configured speed for later moves.
            _PushSpeedConfig();
        }
    }

    /// <summary>
    /// Waits for the motor position-reach signal to confirm arrival at the target.
    /// Returns true if the signal was triggered, false on timeout or cancellation.
    ///
    /// Without a configured timeout a default of 20 ms is used. Timeouts of 0.1 s or
    /// less skip the wait and report success immediately.
    /// </summary>
    private async Task<bool> _WaitForPositionReached(CancellationToken ct)
    {
        double timeoutSec = _config.PositionTimeout > 0.0 ? _config.PositionTimeout : 0.02;
        
        // If timeout is extremely short (e.g., <= 0.1s), we bypass the active wait loop 
        // entirely by assuming completion (fire-and-forget). This is useful when physical 
        // position signals are not connected or highly unreliable.
        if (timeoutSec <= 0.1)
        {
            // The default of 0.02 s falls in this branch, so an unset PositionTimeout never waits
            // on the signal.
            return true; // Assume success immediately
        }

        var sw = System.Diagnostics.Stopwatch.StartNew();

        while (!ct.IsCancellationRequested)
        {
            double elapsed = sw.Elapsed.TotalSeconds;
            // Polls every 10 ms until the timeout; a timeout or cancellation returns false.
            if (elapsed >= timeoutSec)
                break;

            if (_motionCard.IsPositionReached())
                return true;

            try { await Task.Delay(10, ct); }
            catch (OperationCanceledException) { return false; }
        }

        return false;
    }

    private async Task _AwaitPositionReachedOrThrow(string context, CancellationToken ct)
    {
        bool reached = await _WaitForPositionReached(ct);
        if (reached)
            return;

        // Cancellation surfaces as OperationCanceledException and only a real timeout as
        // TimeoutException; the jog and homing handlers rely on this split.
        ct.ThrowIfCancellationRequested();

        Messages.Warning(string.Format(Tr.T("Ctl_RotaryPositionSignalTimeout"), context, _config.PositionTimeout));
        throw new TimeoutException(
            $"[Rotary] {context}: position signal not triggered within {_config.PositionTimeout:F2}s");
    }

    /// <summary>
    /// Waits until actual rotary motion for one rotary jog is finished.
    /// </summary>
    private async Task _AwaitPositioningAsync(CancellationToken ct)
    {
        await _AwaitPositionReachedOrThrow("Move", ct);

        // Post-position-reached settling delay (servo drive damping)
        if (_config.PositionDelay > 0 && !ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(_config.PositionDelay), ct);
            }
            catch (OperationCanceledException) { }
        }
    }

    private void _SetState(RotaryRunState state, string? error = null)
    {
        State = state;
        // Any non-Error state clears LastError.
        LastError = state == RotaryRunState.Error ? error : null;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Resets the command position and offsets the encoder so the current position reads as zero.
    /// </summary>
    private void _SyncHardwareToCurrentPosition()
    {
        try
        {
            // The encoder offset is zeroed before reading, so the read value is the raw count.
            // Offsetting by its negative then makes the encoder read 0.
            _motionCard.ResetCommandPosition();
            _motionCard.SetEncoderOffset(0);
            int enc = _motionCard.GetEncoderPosition();
            _motionCard.SetEncoderOffset(-enc);
        }
        catch (Exception ex)
        {
            Messages.Warning($"[Rotary] Hardware position sync failed: {ex.Message}");
        }
    }

    private int GetDirectionSign()
    {
        var dir = _config.AxisDirection;
        int sign = 1;
        // Bit 0 and bit 1 of AxisDirection each flip the sign, and InvertDirection flips it again.
        // Example: 1 gives -1, 3 gives +1, 5 gives -1.
        if ((int)dir % 2 != 0) sign *= -1;
        if (((int)dir / 2) % 2 != 0) sign *= -1;
        if (_config.InvertDirection) sign *= -1;
        return sign;
    }

    private bool _IsWithinSoftLimitsForLogicalDegrees(double logicalDegrees)
    {
        if (!_config.UseSoftLimits)
            return true;

        double negative = _config.NegativeLimit;
        double positive = _config.PositiveLimit;
        // Reversed limits are swapped; both bounds are inclusive.
        if (negative > positive)
            (negative, positive) = (positive, negative);

        return logicalDegrees >= negative && logicalDegrees <= positive;
    }

    /// <summary>Origin = current hardware position (DPOS), i.e. both current and origin become 0.</summary>
    public bool ResetOrigin(double currentPhysicalDeg)
    {
        if (IsBusy)
        {
            Messages.Warning(Tr.T("Ctl_RotaryCannotZeroWhileMoving"));
            return false;
        }

        // Only the logical origin moves; the hardware position is untouched.
        _config.ProgramOrigin = currentPhysicalDeg;
        return true;
    }

    private bool _IsWithinSoftLimitsAfterMoveMm(double currentPhysicalDeg, double deltaMm)
    {
        if (!_config.UseSoftLimits)
            return true;

        // Applies the same direction sign the move will use, so the prediction matches where the
        // axis ends up.
        double deltaDeg = _config.MmToDegrees(deltaMm) * GetDirectionSign();
        double logicalAfter = currentPhysicalDeg + deltaDeg - _config.ProgramOrigin;
        return _IsWithinSoftLimitsForLogicalDegrees(logicalAfter);
    }

    public async Task MoveAxisDegrees(double degrees, double? speedPercentOverride = null)
    {
        if (Math.Abs(degrees) < 0.0001) return;
        
        if (speedPercentOverride.HasValue)
        {
            // Scale the max velocity by the override percentage for this move
            _PushSpeedConfig(_config.Speed > 0 ? _config.Speed * (speedPercentOverride.Value / 100.0) : 20.0 * (speedPercentOverride.Value / 100.0));
        }

        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        int pulses = _config.DegreesToPulses(degrees);
        pulses *= GetDirectionSign();

        try
        {
            await _motionCard.MoveAxisRelativeAsync(pulses, ct);
            await _AwaitPositioningAsync(ct);
            int jogDir = Math.Sign(degrees); // +1 = CW, -1 = CCW
            // Only a move that completed records its direction.
            if (jogDir != 0) _lastJogDir = jogDir;
        }
        catch (OperationCanceledException)
        {
            // ignored
        }
        catch (TimeoutException ex)
        {
            // A timeout is logged and not rethrown; a cancellation is silent.
            Messages.Warning(string.Format(Tr.T("Ctl_RotaryJogPositionTimeout"), ex.Message));
        }
        finally
        {
            if (speedPercentOverride.HasValue) _PushSpeedConfig();
        }
    }

    private async Task MoveAxisMm(double mm)
    {
        // Deltas under 0.001 mm are skipped, so a zero slice step causes no motion.
        if (Math.Abs(mm) < 0.001) return;

        int pulses = _config.MmToPulses(mm);

        // Apply direction sign
        pulses *= GetDirectionSign();
        
        // Uses the running session's token, or none if no session has started.
        var ct = _cts?.Token ?? CancellationToken.None;
        await _motionCard.MoveAxisRelativeAsync(pulses, ct);
        await _AwaitPositioningAsync(ct);
    }

    public async Task RunMarkingSession(TopoDS_Shape shape,
        Func<double> currentPositionDegGetter,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(shape);
        ArgumentNullException.ThrowIfNull(currentPositionDegGetter);

        _cts?.Dispose();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        _SetState(RotaryRunState.Moving);
        try
        {
        Messages.Info(Tr.T("Ctl_RotarySlicingStart"));
        var slices = _splitter.Split(shape);
        Messages.Info(string.Format(Tr.T("Ctl_RotarySlicingComplete"), slices.Count));

        if (slices.Count == 0)
        {
            // With no slices the axis does not move at all.
            return;
        }

        // Sort slices by their angle/index
        slices.Sort((a, b) => a.Index.CompareTo(b.Index));

        // --- Shape parting line alignment ---
        // Find the parting line center (in mm) of the shape's primary rotation axis
        var fullBounds = shape.BoundingBox();
        double shapeParting;
        // AxisDirection values 4 and up use the X extent, the rest the Y extent. Example: Y from
        // -10 to 30 gives a parting line at 10.
        if ((int)_config.AxisDirection >= 4) // Z axis variants
        {
            shapeParting = (fullBounds.CornerMin().X + fullBounds.CornerMax().X) / 2.0;
        }
        else // X and Y axis variants
        {
            shapeParting = (fullBounds.CornerMin().Y + fullBounds.CornerMax().Y) / 2.0;
        }

        // --- Backlash tracking state ---
        var bStrip = new BacklashState
        {
            backlashMm  = _config.Backlash > 0 ? _config.DegreesToMm(_config.Backlash) : 0.0,
            lastMoveDir = 0
        };

        // Move from current position to slice 0 (aligned to parting line)
        double firstMoveMm = slices[0].Position - shapeParting;
        // Example: slice 0 at 25 with parting 10 moves 15 mm. lastMoveDir is still 0 here, so this
        // first move is never padded.
        double firstMoveWithCompensation = _ApplyBacklashRtp(firstMoveMm, ref bStrip);
        // Checked against the live position and the padded delta before moving. On failure,
        // nothing is marked.
        if (!_IsWithinSoftLimitsAfterMoveMm(currentPositionDegGetter(), firstMoveWithCompensation))
        {
            Messages.Warning(Tr.T("Ctl_RotaryStartExceedsSoftLimit"));
            Cancel();
            return;
        }
        await MoveAxisMm(firstMoveWithCompensation);
        // Records the raw delta, not the padded one, so the next reversal test sees the true
        // direction.
        _UpdateBacklashLastMove(firstMoveMm, ref bStrip);

        for (int i = 0; i < slices.Count; i++)
        {
            if (_cts.Token.IsCancellationRequested)
                break;

            var slice = slices[i];

            // Move to next slice (aligned to parting line)
            if (i > 0)
            {
                var prevSlice = slices[i - 1];
                double deltaMm = slice.Position - prevSlice.Position;
                double deltaMmWithCompensation = _ApplyBacklashRtp(deltaMm, ref bStrip);
                if (!_IsWithinSoftLimitsAfterMoveMm(currentPositionDegGetter(), deltaMmWithCompensation))
                {
                    Messages.Warning(string.Format(Tr.T("Ctl_RotarySliceExceedsSoftLimit"), i));
                    Cancel();
                    // Cancel() has set the token, so the post-marking return is skipped too.
                    break;
                }
                await MoveAxisMm(deltaMmWithCompensation);
                _UpdateBacklashLastMove(deltaMm, ref bStrip);
            }

            if (_cts.Token.IsCancellationRequested)
                break;

            // Marks only after the move and settling delay have finished.
            await _motionCard.MarkShapeAsync(slice.Shape, _cts.Token);
        }

        if (!_cts.Token.IsCancellationRequested)
        {
            Messages.Info(Tr.T("Ctl_RotaryMarkingFinished"));

            // --- Post-marking action ---
            // After each full marking cycle, the accumulated axis position must be
            // returned to the current zero origin according to AfterMarkMode.
            // The arc formula: distanceMm = WorkDiameter * π * degrees / 360
            // Full revolution = WorkDiameter * π mm (mechanical circumference)

            double workCircumference = Math.PI * _config.WorkDiameter;

            // Current accumulated physical position in mm (signed, relative to program origin)
            double currentPos = currentPositionDegGetter() - _config.ProgramOrigin;
            // Logical degrees are converted to mm along the arc with the same direction sign used
            // for moves.
            double currentDistMmRaw = _config.DegreesToMm(currentPos * GetDirectionSign());

            // The unnormalized physical delta that brings us back to zero
            double deltaMmRaw = -currentDistMmRaw;

            bool shouldSetCurrentAsZero = false;

            switch (_config.AfterMarkMode)
            {
                case AfterMarkAction.Reverse:
                    {
                        double moveMm = deltaMmRaw;
                        // Forces a non-positive move. Example: circumference 100 and raw +30
                        // becomes -70.
                        if (workCircumference > 1e-6 && moveMm > 0) moveMm -= workCircumference;
                        await MoveAxisMm(_ApplyBacklashRtp(moveMm, ref bStrip));
                        _UpdateBacklashLastMove(moveMm, ref bStrip);
                    }
                    break;

                case AfterMarkAction.Forward:
                    {
                        double moveMm = deltaMmRaw;
                        // Forces a non-negative move. Example: circumference 100 and raw -30
                        // becomes +70.
                        if (workCircumference > 1e-6 && moveMm < 0) moveMm += workCircumference;
                        await MoveAxisMm(_ApplyBacklashRtp(moveMm, ref bStrip));
                        _UpdateBacklashLastMove(moveMm, ref bStrip);
                    }
                    break;

                case AfterMarkAction.Shortest:
                    {
                        double moveMm = deltaMmRaw;
                        if (workCircumference > 1e-6)
                        {
                            // Normalize to the shortest (-C/2, C/2] range
                            moveMm -= Math.Round(moveMm / workCircumference) * workCircumference;
                            // Boundary: -C/2 → C/2
                            if (moveMm <= -workCircumference / 2.0) moveMm += workCircumference;
                            // Safety clamp for any residual floating point edge
                            if (moveMm >  workCircumference / 2.0) moveMm -= workCircumference;
                        }
                        await MoveAxisMm(_ApplyBacklashRtp(moveMm, ref bStrip));
                        _UpdateBacklashLastMove(moveMm, ref bStrip);
                    }
                    break;

                case AfterMarkAction.CurrentAsZeroA:
                case AfterMarkAction.CurrentAsZeroB:
                    {
                        // A and B: stay at current physical position, update origin only
                        shouldSetCurrentAsZero = true;
                    }
                    break;

                case AfterMarkAction.CurrentAsZeroC:
                    {
                        // With a zero WorkDiameter this mode neither moves nor re-zeroes.
                        if (workCircumference > 1e-6)
                        {
                            double halfCir = workCircumference / 2.0;
                            // We want to move to halfCir + currentDistMmRaw, then set that as zero
                            // moveMm = halfCir - currentDistMmRaw
                            double moveMm = halfCir - currentDistMmRaw;

                            // Normalize moveMm to (-halfCir, halfCir] using modulo 360 equivalent
                            moveMm -= Math.Round(moveMm / workCircumference) * workCircumference;
                            if (moveMm <= -halfCir) moveMm += workCircumference;
                            if (moveMm > halfCir) moveMm -= workCircumference;

                            await MoveAxisMm(_ApplyBacklashRtp(moveMm, ref bStrip));
                            _UpdateBacklashLastMove(moveMm, ref bStrip);
                            shouldSetCurrentAsZero = true;
                        }
                    }
                    break;

                case AfterMarkAction.None:
                default:
                    break;
            }

            if (shouldSetCurrentAsZero)
            {
                // Read after any move, so the new origin is the position actually reached.
                _config.ProgramOrigin = currentPositionDegGetter();
            }
        }
        else
        {
            Messages.Warning(Tr.T("Ctl_RotaryMarkingCancelled"));
        }
        }
        finally
        {
            _SetState(RotaryRunState.Idle);
        }
    }

    /// <summary>
    /// Pads a logical axis delta with raw backlash to avoid gear-mesh gap on direction reversal.
    /// </summary>
    private static double _ApplyBacklashRtp(double deltaMm, ref BacklashState s)
    {
        int dir = Math.Sign(deltaMm);
        // Pad only on direction reversal
        if (s.backlashMm > 1e-9 && s.lastMoveDir != 0 && dir != 0 && dir != s.lastMoveDir)
            return deltaMm + dir * s.backlashMm;
        return deltaMm;
    }

    /// <summary>Records the direction of the last raw (un-compensated) axis move.</summary>
    private static void _UpdateBacklashLastMove(double rawDeltaMm, ref BacklashState state)
    {
        int dir = Math.Sign(rawDeltaMm);
        // A zero move keeps the previous direction.
        if (dir != 0) state.lastMoveDir = dir;
    }

    /// <summary>
    /// Passed by ref so the direction updates persist across the session.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct BacklashState
    {
        public double backlashMm;
        public int lastMoveDir;
    }
}
