/*
 * Runs the controller's background monitor loops and turns marking settings into per-session laser
 * register values. A port-monitor loop polls the cached GPIO input byte, debounces each bit, and
 * maps configured inputs to door state, pause/resume, red-light and start-mark events, the READY
 * output and safety stops; it discards all latched state whenever the hardware connection
 * generation changes. A status-monitor thread reads 12-byte EP4 packets, accepts status and
 * register-read replies, and resets the pipe or re-arms the transport when packets stop arriving.
 * Session code folds an optional marking config into fields, which BuildSessionParams packages
 * with PWM period and Q-pulse cycles taken from the first non-null pen group.
 */
using System.Runtime.InteropServices;
using System.Threading.Channels;
using TELVIBEX.Core.Hardware;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Core.Laser.Usb;
using TELVIBEX.Laser.Protocol.Usb;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Laser.Protocol.V3;

/// <summary>
/// V3 USB FPGA production laser service.
/// </summary>
public sealed partial class V3LaserHardwareService : ILaserHardwareService, ISynchronizedMarkSessionPreparer
{
    // ═══════════════════════════════════════════════════════════════════════
    // Port monitor — GPIO doorIndex / startMarkIndex detection
    // ═══════════════════════════════════════════════════════════════════════

    private void PortMonitorLoop(PortMonitorConfig config, long generation,
        long hardwareGeneration, CancellationToken cancellationToken,
        ManualResetEventSlim baselineReady)
    {
        // Returns at once when there is no config, or when IsCurrentPortMonitor reports that this
        // generation and token are no longer current.
        if (config == null || !IsCurrentPortMonitor(generation, cancellationToken))
            return;
        bool gpioValid = IsGpioInputStateValid;
        // With no valid GPIO snapshot the loop starts from 0xFF (every bit high); the !gpioValid
        // branch below reseeds from real input once it becomes valid.
        byte prevInput = gpioValid ? _lastValidGpioInput : (byte)0xFF;
        // Per-bit time, in Environment.TickCount64 milliseconds, of the last raw change; the zero
        // start lets any bit settle on the first pass once the tick count exceeds filterMs.
        var bitPressedAt = new long[8];
        // Debounced byte starts equal to the raw baseline, so the first pass reports no changed
        // bits.
        byte debouncedInput = prevInput;
        bool doorClosed = false;
        bool pauseLevel = false;
        bool externalStartLevel = false;
        bool redLightLevel = false;
        bool stopIoTriggered = false;
        long externalStartLastEdgeTick = 0;

        // Initialize door state from current hardware
        if (IsGpioInputStateValid &&
            config.DoorInput?.PortIndex is int initDoorIdx && IsAllowedInputPort(initDoorIdx))
        {
            // Example: door on port 2 with input 0b0000_0100 gives pinHigh true; an ActiveHigh
            // door is then reported open, an active-low one closed.
            bool pinHigh = (prevInput & (1 << initDoorIdx)) != 0;
            _doorOpen = config.DoorInput.ActiveHigh ? pinHigh : !pinHigh;
            // doorClosed is seeded with the same value as _doorOpen and is afterwards only ever
            // cleared, never set, by the door block.
            doorClosed = _doorOpen;
        }
        else
        {
            _doorOpen = false;
        }

        // A negative filter time is clamped to zero, so a raw change is accepted in the same pass
        // that stamps it.
        int filterMs = Math.Max(0, config.FilterTimeMs);
        // The baseline is signalled here only for an already valid snapshot; otherwise the
        // !gpioValid branch signals it once input becomes valid.
        if (gpioValid)
            MarkPortMonitorBaselineReady(generation, hardwareGeneration,
                cancellationToken, baselineReady);

        while (IsCurrentPortMonitor(generation, cancellationToken))
        {
            try
            {
                // A new connection generation means any latched input may belong to the old
                // device, so all levels, timers, door and READY-output state are dropped and the
                // baseline is withdrawn.
                long observedGeneration = Volatile.Read(ref _hardwareConnectionGeneration);
                if (observedGeneration != hardwareGeneration)
                {
                    hardwareGeneration = observedGeneration;
                    gpioValid = false;
                    prevInput = debouncedInput = 0xFF;
                    Array.Clear(bitPressedAt);
                    doorClosed = pauseLevel = externalStartLevel = redLightLevel = stopIoTriggered = false;
                    externalStartLastEdgeTick = 0;
                    _doorOpen = false;
                    _lastLaserReadyOut = null;
                    _laserReadyOutSynced = false;
                    ResetPortMonitorBaseline(generation, baselineReady);
                    // Publishes which hardware generation this monitor has now adopted; the
                    // continue restarts without sleeping so the validity checks run immediately.
                    Interlocked.Exchange(ref _portMonitorHardwareGeneration,
                        hardwareGeneration);
                    continue;
                }

                // Heal a lost resume: while processing and not paused the
                // pause gate must be open.
                if (_isProcessing && !_isPaused && !_pauseGate.IsSet)
                    _pauseGate.Set();

                // Configuration is checked on every pass against the board's allowed input mask.
                // Example: StopIoHighMask 0x0100 with an allowed mask of 0x00FF gives
                // disallowedStopMask 0x0100 and forces the stop branch.
                ushort allowedInputMask = AllowedInputMask();
                bool doorPortUnsafe = config.DoorInput?.PortIndex is int unsafeDoorPort &&
                                      !IsAllowedInputPort(unsafeDoorPort);
                ushort disallowedStopMask = (ushort)((config.StopIoHighMask |
                    config.StopIoLowMask) & ~allowedInputMask);
                if (doorPortUnsafe || disallowedStopMask != 0)
                {
                    // The door is reported open only when the door port itself is disallowed; a
                    // bad stop mask alone leaves it closed.
                    _doorOpen = doorPortUnsafe;
                    // _safetyStopRequested is checked so a stop already underway is not requested
                    // again on every poll.
                    if ((_isProcessing || _isTestLaserRunning) &&
                        Volatile.Read(ref _safetyStopRequested) == 0)
                    {
                        try
                        {
                            PortStatusChanged?.Invoke(Tr.T("Laser_Error_InvalidIoSafetyConfig"),
                                HardwareEventLevel.Error);
                        }
                        catch
                        {
                            // Keep the safety action authoritative even if
                            // an optional UI subscriber fails.
                        }
                        StopProcessingForSafety("invalid board-specific GPIO safety configuration");
                    }
                    // The explicit sleep is needed because continue skips the sleep at the bottom
                    // of the loop, which would otherwise spin.
                    Thread.Sleep(PortMonitorPollIntervalMs);
                    continue;
                }

                // Lost GPIO telemetry withdraws the baseline and, only while a job or test laser
                // runs with a door or stop input configured, stops processing.
                if (!IsGpioInputStateValid)
                {
                    gpioValid = false;
                    ResetPortMonitorBaseline(generation, baselineReady);
                    // doorPortInvalid is true when a door port is configured and allowed, so the
                    // door can only be forced open when it is genuinely monitored.
                    bool doorPortInvalid = config.DoorInput?.PortIndex is int invalidDoorPort &&
                                          IsAllowedInputPort(invalidDoorPort);
                    ushort invalidAllowedMask = AllowedInputMask();
                    // invalidConfiguredStop is true when any configured stop bit, high or low,
                    // lies inside the allowed mask.
                    bool invalidConfiguredStop =
                        ((config.StopIoHighMask | config.StopIoLowMask) &
                         invalidAllowedMask) != 0;
                    if (doorPortInvalid)
                        _doorOpen = true;
                    if (doorPortInvalid || invalidConfiguredStop)
                    {
                        if (_isProcessing || _isTestLaserRunning)
                        {
                            if (Volatile.Read(ref _safetyStopRequested) == 0)
                            {
                                try
                                {
                                    PortStatusChanged?.Invoke(Tr.T("Laser_NotReady"),
                                        HardwareEventLevel.Error);
                                }
                                catch
                                {
                                    // UI notification failure must not weaken
                                    // the fail-closed stop below.
                                }
                                StopProcessingForSafety("GPIO safety telemetry unavailable");
                            }
                        }
                    }
                    Thread.Sleep(PortMonitorPollIntervalMs);
                    continue;
                }

                // First valid pass after an invalid period: raw and debounced state are reseeded
                // from the current byte so the recovery itself is not seen as edges, the door is
                // recomputed, and the baseline is signalled.
                if (!gpioValid)
                {
                    gpioValid = true;
                    prevInput = debouncedInput = _lastValidGpioInput;
                    if (config.DoorInput?.PortIndex is int initDoorIdx2 && IsAllowedInputPort(initDoorIdx2))
                    {
                        bool pinHigh = (debouncedInput & (1 << initDoorIdx2)) != 0;
                        _doorOpen = config.DoorInput.ActiveHigh ? pinHigh : !pinHigh;
                        doorClosed = _doorOpen;
                    }
                    MarkPortMonitorBaselineReady(generation, hardwareGeneration,
                        cancellationToken, baselineReady);
                    // Restarts without sleeping so edge handling begins on the next pass from the
                    // fresh baseline.
                    continue;
                }

                byte current = _lastValidGpioInput;
                long now = Environment.TickCount64;

                // Track per-bit state changes for debounce
                byte changedBits = (byte)(current ^ prevInput);
                for (int bit = 0; bit < 8; bit++)
                    if ((changedBits & (1 << bit)) != 0)
                        bitPressedAt[bit] = now;

                // Accept bits that have been stable for FilterTimeMs
                byte settled = debouncedInput;
                // Example with filterMs 20: bit 3 rises at t=1000; at t=1010 it is still filtered,
                // at t=1020 it is copied into settled. A bounce back at t=1015 restamps the timer
                // and delays acceptance.
                for (int bit = 0; bit < 8; bit++)
                {
                    if (now - bitPressedAt[bit] >= filterMs)
                    {
                        bool pinLevel = (current & (1 << bit)) != 0;
                        bool debLevel = (debouncedInput & (1 << bit)) != 0;
                        if (pinLevel != debLevel)
                        {
                            if (pinLevel) settled |= (byte)(1 << bit);
                            else settled &= (byte)~(1 << bit);
                        }
                    }
                }

                // Notify UI of debounced bit changes
                byte notifyMask = (byte)(settled ^ debouncedInput);
                if (notifyMask != 0)
                {
                    debouncedInput = settled;
                    try { DigitalInputStateChanged?.Invoke((ushort)debouncedInput, (ushort)notifyMask); } catch { }
                }

                // Generation is rechecked after the event because a subscriber may have run for a
                // while; continue returns to the reset branch at the top.
                if (Volatile.Read(ref _hardwareConnectionGeneration) != hardwareGeneration)
                    continue;

                // --- StartMark pulse mode ---
                if (notifyMask != 0 && config.StartMarkPulseMode && config.StartMarkInput?.PortIndex is int spIdx)
                {
                    // Pulse mode reacts only when the start bit's own debounced level changed, and
                    // externalStartLevel lets one activation raise a single ExternalStartMark
                    // until the input goes inactive.
                    if (IsAllowedInputPort(spIdx) && (notifyMask & (1 << spIdx)) != 0)
                    {
                        bool isConfigured = (debouncedInput & (1 << spIdx)) != 0;
                        bool isStart = config.StartMarkInput.ActiveHigh ? isConfigured : !isConfigured;
                        if (isStart && !externalStartLevel) { externalStartLevel = true; try { ExternalStartMark?.Invoke(); } catch { } }
                        else if (!isStart) externalStartLevel = false;
                    }
                }

                // --- Red Light pulse mode ---
                if (config.RedLightInput?.PortIndex is int rlIdx)
                {
                    // Red light is evaluated on every pass but raises start or stop events only
                    // when the active level differs from the tracked redLightLevel.
                    if (IsAllowedInputPort(rlIdx))
                    {
                        bool isRedLightLevel = (debouncedInput & (1 << rlIdx)) != 0;
                        bool redLightActive = config.RedLightInput.ActiveHigh
                            ? isRedLightLevel
                            : !isRedLightLevel;
                        if (redLightActive && !redLightLevel)
                        {
                            redLightLevel = true;
                            try { ExternalStartRedLight?.Invoke(); } catch { }
                        }
                        else if (!redLightActive && redLightLevel)
                        {
                            redLightLevel = false;
                            try { ExternalStopRedLight?.Invoke(); } catch { }
                        }
                    }
                }

                // --- Pause mode ---
                if (config.EnablePauseMode && config.PauseSignalInput?.PortIndex is int pauseIdx)
                {
                    if (IsAllowedInputPort(pauseIdx))
                    {
                        // The decision uses pauseActive and the processing flags, not pauseLevel,
                        // so a held pause input re-pauses a job resumed elsewhere, and a released
                        // one resumes it.
                        bool pinHigh = (debouncedInput & (1 << pauseIdx)) != 0;
                        bool pauseActive = config.PauseSignalInput.ActiveHigh ? pinHigh : !pinHigh;
                        if (pauseActive && !pauseLevel) pauseLevel = true;
                        else if (!pauseActive && pauseLevel) pauseLevel = false;

                        if (pauseActive)
                        {
                            if (_isProcessing && !_isPaused) PauseProcessing();
                        }
                        else
                        {
                            if (_isProcessing && _isPaused) ResumeProcessing();
                        }
                    }
                }
                else
                {
                    // Disabling pause mode clears the tracked level without resuming a job that is
                    // currently paused.
                    pauseLevel = false;
                }

                // --- Door state (always process physical state, independent of pause mode) ---
                if (config.DoorInput?.PortIndex is int dIdx)
                {
                    if (IsAllowedInputPort(dIdx))
                    {
                        // _doorOpen is rewritten from the debounced level every pass; when no door
                        // port is configured the door is always reported closed.
                        bool pinHigh = (debouncedInput & (1 << dIdx)) != 0;
                        bool doorLevel = config.DoorInput.ActiveHigh ? pinHigh : !pinHigh;
                        _doorOpen = doorLevel;
                        if (!doorLevel && doorClosed)
                            doorClosed = false;
                    }
                }
                else
                {
                    _doorOpen = false;
                }

                // --- External start-mark (non-pulse mode) ---
                if (!config.StartMarkPulseMode && config.StartMarkInput?.PortIndex is int sIdx)
                {
                    // Ignore the physical input while a job or synchronized
                    // RED-light loop owns the hardware.  Keep observing its
                    // level so a held start button cannot start after the
                    // activity ends; require release and a 500 ms quiet
                    // interval before the next accepted edge.
                    if (IsAllowedInputPort(sIdx))
                    {
                        bool isConfigured = (debouncedInput & (1 << sIdx)) != 0;
                        bool isStart = config.StartMarkInput.ActiveHigh ? isConfigured : !isConfigured;
                        // While a job or mark loop is busy the edge tick keeps moving to now, so
                        // the 500 ms quiet interval counts from the last busy pass.
                        if (_isProcessing || _markLoopBusy)
                        {
                            externalStartLevel = false;
                            externalStartLastEdgeTick = now;
                        }
                        else if (!isStart)
                        {
                            externalStartLevel = false;
                        }
                        else if (!externalStartLevel && now - externalStartLastEdgeTick >= 500)
                        {
                            externalStartLevel = true;
                            try { ExternalStartMark?.Invoke(); } catch { }
                        }
                    }
                }

                // READY output is driven when the gated ready state differs from the last recorded
                // value (null before the first write) or when the previous drive was not
                // confirmed.
                if (config.LaserReadyOutput?.PortIndex is int)
                {
                    bool laserReadyHardwareOk = IsLaserReadyInputOk && IsLaserReady;
                    // Synchronize the opto-isolated READY output with the
                    // already safety-gated LASER_READY state on every state
                    // transition.  The monitor loop is the authoritative
                    // output owner.
                    bool readyStateChanged = laserReadyHardwareOk != _lastLaserReadyOut;
                    if (readyStateChanged ||
                        !_laserReadyOutSynced)
                    {
                        bool readyOutputDriven = false;
                        try
                        {
                            // The third argument is passed as false to DriveOutputRole on every
                            // call from this loop.
                            readyOutputDriven = DriveOutputRole(config.LaserReadyOutput,
                                laserReadyHardwareOk, false);
                        }
                        catch
                        {
                            // Retry on the next polling cycle.
                        }
                        // After a possibly slow output write, a superseded monitor exits and a new
                        // hardware generation skips recording so the reset branch runs first.
                        if (!IsCurrentPortMonitor(generation, cancellationToken))
                            return;
                        if (Volatile.Read(ref _hardwareConnectionGeneration)
                            != hardwareGeneration)
                            continue;
                        // The value is recorded even if the drive failed, while
                        // _laserReadyOutSynced stays false so the write is retried next pass
                        // without a second state-change event.
                        _lastLaserReadyOut = laserReadyHardwareOk;
                        if (readyOutputDriven)
                            _laserReadyOutSynced = true;
                        if (readyStateChanged)
                        {
                            try { LaserReadyStateChanged?.Invoke(laserReadyHardwareOk); }
                            catch { }
                        }
                    }
                }

                // --- Stop I/O ---
                allowedInputMask = AllowedInputMask();
                // The mask is recomputed because allowed ports may differ from the start of the
                // pass; only allowed high-active and low-active stop bits are checked.
                ushort allowedHighMask = (ushort)(config.StopIoHighMask & allowedInputMask);
                ushort allowedLowMask = (ushort)(config.StopIoLowMask & allowedInputMask);
                if (allowedHighMask != 0 || allowedLowMask != 0)
                {
                    // FindTriggeredStopInput yields an input index, and only a non-negative one
                    // counts as a trigger; stopIoTriggered latches so the message and stop fire
                    // once per activation.
                    if ((_isProcessing || _isTestLaserRunning) &&
                        FindTriggeredStopInput(debouncedInput, allowedHighMask, allowedLowMask)
                        is int stopIdx1 and >= 0)
                    {
                        if (!stopIoTriggered)
                        {
                            stopIoTriggered = true;
                            // Uses the configured message for that input index when one exists and
                            // is non-empty, otherwise the localized format with the index.
                            string msg = stopIdx1 < (config.StopIoMessages?.Length ?? 0) && !string.IsNullOrEmpty(config.StopIoMessages![stopIdx1])
                                ? config.StopIoMessages[stopIdx1]
                                : string.Format(Tr.T("Laser_StopIoTriggeredFmt"), stopIdx1);
                            try { PortStatusChanged?.Invoke(msg, HardwareEventLevel.Fatal); } catch { }
                            StopProcessingForSafety($"external stop input {stopIdx1} triggered");
                        }
                    }
                    else
                    {
                        // The latch clears when no stop input is active or nothing is running, so
                        // a later activation reports again.
                        stopIoTriggered = false;
                    }
                }
                else
                {
                    stopIoTriggered = false;
                }

                // prevInput advances only after a full pass, so early continues keep comparing
                // against the last fully processed sample.
                prevInput = current;
            }
            catch (Exception) { /* transport or mark library not ready yet; retry next cycle */ }

            // Every completed or failed pass waits one poll interval before rechecking.
            Thread.Sleep(PortMonitorPollIntervalMs);
        }
    }

    // ═══════════════════════════════════════════════════════════════════════
    // Status monitor
    // ═══════════════════════════════════════════════════════════════════════

    public void SetHeartbeat(bool enabled)
    {
        // In dump-only mode the heartbeat setting has no effect.
        if (DumpOnly) return;
        if (enabled) StartStatusMonitor();
        else StopStatusMonitor();
    }

    /// <summary>
    /// Starts at most one status thread; the fault flag is checked outside and again inside the
    /// lock, and after a handoff fault it never starts again.
    /// </summary>
    private void StartStatusMonitor()
    {
        if (_ep4ReaderHandoffFaulted) return;
        lock (_statusMonitorLock)
        {
            if (_ep4ReaderHandoffFaulted) return;
            if (_statusMonitorThread != null && _statusMonitorThread.IsAlive) return;

            _statusMonitorStop = false;
            // The previous token source is disposed only when no live thread remains; the new
            // thread captures its own local source, so later replacement of the field does not
            // change its token.
            _statusMonitorCts?.Dispose();
            var monitorCts = new CancellationTokenSource();
            _statusMonitorCts = monitorCts;
            _statusMonitorThread = new Thread(() => StatusMonitorLoop(monitorCts.Token))
            {
                IsBackground = true,
                Name = "V3StatusMonitor"
            };
            _statusMonitorThread.Start();
        }
    }

    /// <summary>
    /// Signals stop by flag and token and waits 500 ms; if the thread is still blocked, resetting
    /// the EP4 IN pipe frees the read before a second 500 ms wait.
    /// </summary>
    private void StopStatusMonitor()
    {
        lock (_statusMonitorLock)
        {
            Thread? monitorThread = _statusMonitorThread;
            if (monitorThread == null) return;

            _statusMonitorStop = true;
            try { _statusMonitorCts?.Cancel(); } catch { }

            bool stopped = false;
            try { stopped = monitorThread.Join(500); } catch { }
            if (!stopped)
            {
                // Unblock a pending EP4 read, then wait once more.
                try { _transport.ResetEp4InPipe(); } catch (Exception) { }
                try { stopped = monitorThread.Join(500); } catch { }
            }
            if (!stopped)
            {
                // A thread that still will not stop faults the reader handoff permanently and
                // throws, leaving the thread field set, so no second EP4 reader is started next to
                // it.
                FaultEp4ReaderHandoff("status monitor");
                throw new InvalidOperationException(
                    "StatusMonitor did not stop after EP4 reset; refusing unsafe reader handoff.");
            }

            // Fields are cleared only after a confirmed stop.
            _statusMonitorThread = null;
            _statusMonitorCts?.Dispose();
            _statusMonitorCts = null;
        }
    }

    private void StatusMonitorLoop(CancellationToken ct)
    {
        // Each packet is read whole into this 12-byte buffer; a short read is treated as no
        // packet.
        var buffer = new byte[12];
        DateTime lastPacketUtc = DateTime.UtcNow;
        DateTime lastStatusUtc = DateTime.UtcNow;
        DateTime nextRecoveryUtc = DateTime.MinValue;
        int coldReArmAttempts = 0;
        bool db25StateInvalidatedForStaleEpisode = false;

        // Staleness is measured from the last accepted status, not the last packet, so
        // register-read replies alone do not keep DB25 state fresh; the fault latches once per
        // stale episode.
        void InvalidateDb25IfStatusStale(DateTime now)
        {
            if (_statusMonitorStop | db25StateInvalidatedForStaleEpisode ||
                (now - lastStatusUtc).TotalMilliseconds < 2000.0)
                return;
            LatchDb25ProtocolFault("EP4 status stale");
            InvalidateCachedAuth();
            db25StateInvalidatedForStaleEpisode = true;
        }

        while (!_statusMonitorStop)
        {
            try
            {
                // Example: if packets stop at t=0, the pipe is reset at 2 s and 4 s, ColdReArm is
                // added at 6 s and 8 s, and after those two attempts only pipe resets follow every
                // 2 s until a full packet arrives.
                if (_transport.ReadEp4Async(buffer, 0, 12, ct).GetAwaiter().GetResult() < 12)
                {
                    DateTime now = DateTime.UtcNow;
                    double silentMs = (now - lastPacketUtc).TotalMilliseconds;
                    InvalidateDb25IfStatusStale(now);
                    if (silentMs >= 2000.0 && now >= nextRecoveryUtc && !_statusMonitorStop)
                    {
                        try { _transport.ResetEp4InPipe(); } catch (Exception) { }
                        if (silentMs >= 6000.0 && coldReArmAttempts < 2)
                        {
                            // Port-monitor hardware state is invalidated before the re-arm, so
                            // GPIO readings from before it are not trusted.
                            InvalidatePortMonitorHardwareState("status-monitor ColdReArm");
                            try { _transport.ColdReArm(); } catch (Exception) { }
                            coldReArmAttempts++;
                        }
                        nextRecoveryUtc = now.AddMilliseconds(2000.0);
                    }
                    continue;
                }

                // Any full packet clears the recovery schedule and the cold re-arm count.
                lastPacketUtc = DateTime.UtcNow;
                nextRecoveryUtc = DateTime.MinValue;
                coldReArmAttempts = 0;

                byte packetType = buffer[0];
                // First byte 0x5A selects status decoding; structurally invalid status is dropped
                // and does not refresh lastStatusUtc.
                if (packetType == 0x5A)
                {
                    var status = _proto.DecodeStatus(buffer);
                    if (!V3SessionExecutor.IsStructurallyValidStatus(status))
                        continue;
                    AcceptStatus(status);
                    lastStatusUtc = DateTime.UtcNow;
                    db25StateInvalidatedForStaleEpisode = false;

                    // The exchange records the latest flags; cached auth is invalidated on every
                    // alarmed packet, but the error is published only when the flags value
                    // changes.
                    int previousAlarmFlags = Interlocked.Exchange(ref _lastReportedAlarmFlags,
                        (int)status.AlarmFlags);
                    if (status.AlarmFlags != 0)
                    {
                        InvalidateCachedAuth();
                        if (previousAlarmFlags != status.AlarmFlags)
                        {
                            // Flags are shown as two hex digits, for example 0x0C.
                            string detail = $"FPGA alarm_flags=0x{status.AlarmFlags:X2}; processing is blocked until recovery.";
                            PublishTechnicalHardwareError("ControllerAlarm", detail,
                                HardwareEventLevel.Error);
                        }
                    }
                }
                else if (packetType == 0x04)
                {
                    if (_proto.DecodeRegReadResponse(buffer, out byte register, out uint value))
                        AcceptRegisterRead(register, value);
                }

                // Checked after every packet too, so a stream of non-status packets still trips
                // the stale path.
                InvalidateDb25IfStatusStale(DateTime.UtcNow);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from StopStatusMonitor ends the loop; other exceptions fall through
                // to the 5 ms pause.
                break;
            }
            catch (Exception)
            {
                // Keep polling; recovery is driven by the stale-status path.
            }

            Thread.Sleep(5);
        }
    }

    // ═══════════════════════════════════════════════════════════════════════
    // Session configuration
    // ═══════════════════════════════════════════════════════════════════════

    private void ApplySessionConfig(TELVIBEXMarkingConfig? mc)
    {
        // A null config leaves all session fields unchanged, and each nullable setting below
        // overrides its field only when it has a value.
        if (mc == null) return;
        if (mc.LaserType is { } laserType)
        {
            // Fiber resolves its code from the configured model id, the other types map to fixed
            // codes, and any unlisted type becomes 0.
            _laserType = laserType switch
            {
                LaserPhysicalType.Fiber => V3FiberProfileCatalog.ResolveLaserType(_fiberModelId),
                LaserPhysicalType.Co2 => 3,
                LaserPhysicalType.Mopa => 4,
                LaserPhysicalType.UV => 2,
                LaserPhysicalType.Laser => 1,
                _ => 0
            };
        }
        // Pulse width is scaled by 48 counts per microsecond and truncated by the cast; for
        // example 2.51 µs gives 120.48, stored as 120. Zero or negative width stores 0.
        if (mc.PulseWidthUs.HasValue)
            _qPulseCycles = mc.PulseWidthUs.Value > 0 ? (uint)(mc.PulseWidthUs.Value * 48) : 0u;
        // Flags are rebuilt from base 0x4000, keeping only bits 0x200 and 0x1 from before, so any
        // other bits in _flags are dropped. An unset input keeps its previous bit;
        // PwmOutputEnabled true clears 0x1.
        if (mc.PulseWidthInversion.HasValue || mc.PwmOutputEnabled.HasValue)
        {
            bool invert = (_flags & 0x200u) != 0;
            bool disablePwm = (_flags & 0x1u) != 0;
            _flags = 0x4000u;
            bool resolvedInvert = mc.PulseWidthInversion ?? invert;
            bool resolvedDisablePwm = mc.PwmOutputEnabled is { } pwmOn ? !pwmOn : disablePwm;
            if (resolvedInvert) _flags |= 0x200u;
            if (resolvedDisablePwm) _flags |= 0x1u;
        }
        if (mc.MoDelayUs.HasValue) _moDelayUs = mc.MoDelayUs.Value;
        if (mc.FirstPulseSuppressionUs.HasValue) _firstPulseSuppressionUs = mc.FirstPulseSuppressionUs.Value;
        if (mc.VectorPointMode.HasValue) _vectorPointMode = mc.VectorPointMode.Value;
        if (mc.JitterEnabled.HasValue) _jitterEnabled = mc.JitterEnabled.Value;
        if (mc.JitterDiameterMm.HasValue) _jitterDiameterMm = mc.JitterDiameterMm.Value;
        if (mc.JitterSpacingMm.HasValue) _jitterSpacingMm = mc.JitterSpacingMm.Value;
        if (mc.PointTimeMs.HasValue) _pointTimeMs = mc.PointTimeMs.Value;
    }

    private V3TrackConverter.V3SessionParams BuildSessionParams(
        List<TELVIBEXPenGroup> groups)
    {
        // Null entries are skipped; only the first non-null group sets the PWM timing.
        TELVIBEXPenGroup? firstGroup = null;
        foreach (var penGroup in groups)
        {
            if (penGroup == null) continue;
            firstGroup = penGroup;
            break;
        }

        uint pwmPeriod;
        uint qPulseCycles;
        if (firstGroup is null)
        {
            // Preserve the session's last accepted global PWM timing for RED-light
            // motion; no Q-switch pulse is emitted without a pen group.
            pwmPeriod = _pwmPeriod;
            qPulseCycles = 0;
        }
        else
        {
            (pwmPeriod, qPulseCycles) = ComputeGroupRegs(firstGroup);
        }
        // The resolved period is stored, so a later session without pen groups reuses it and
        // ComputeGroupRegs receives it as its fallback argument.
        _pwmPeriod = pwmPeriod;

        return new V3TrackConverter.V3SessionParams
        {
            PwmPeriod = pwmPeriod,
            MinPwmKHz = _minPwmKHz,
            MaxPwmKHz = _maxPwmKHz,
            QPulseCycles = qPulseCycles,
            Flags = _flags,
            LaserType = _laserType,
            FiberConfiguration = _laserType is 0 or 3
                ? BuildFiberSessionConfiguration()
                : null,
            MoDelayUs = _moDelayUs,
            FirstPulseSuppressionUs = _firstPulseSuppressionUs,
            PowerMappingLut = _powerMappingLut, VectorPointMode = _vectorPointMode,
            TwoFrameDenseVectorMode = false,
            EnablePowerRamp = _enablePowerRamp, StartPowerPercent = _startPowerPercent,
            PowerIncrementPercent = _powerIncrementPercent, PointTimeMs = _pointTimeMs,
            JitterEnabled = _jitterEnabled, JitterDiameterMm = _jitterDiameterMm,
            JitterSpacingMm = _jitterSpacingMm, Calibration = _calibration
        };
    }

    private (uint pwmPeriod, uint qPulseCycles) ComputeGroupRegs(TELVIBEXPenGroup? g)
    {
        // With a null group the frequency passed is 0.0, and the Q-pulse cycle count stays 0.
        uint period = V3TrackConverter.FreqToClampedPeriod(
            g?.FrequencyHz ?? 0.0, _minPwmKHz, _maxPwmKHz, _pwmPeriod);
        uint cycles = 0;

        if (g != null)
        {
            // For codes 2 and 4, continuous wave uses period minus 1 cycles; pulsed width times 48
            // is rounded and kept below the period. Example: period 500, 12 µs gives 576, reduced
            // to 499.
            if (_laserType is 2 or 4)
            {
                if (g.ContinuousWave == true)
                    cycles = period > 0 ? period - 1 : 0;
                else
                {
                    cycles = (uint)Math.Round(Math.Max(0.0, g.PulseWidthUs ?? 0.0) * 48);
                    if (cycles >= period)
                        cycles = period > 0 ? period - 1 : 0;
                }
            }
            else if (_laserType is 0 or 3)
            {
                // The fiber profile owns the duration. UI/job PulseWidth is the
                // MOPA AUX command value, not the Q-switch pulse length.
                cycles = ComputeFiberPrrHighCycles(period, _fiberPrrHighWidthUs);
            }
        }

        return (period, cycles);
    }

    internal static uint ComputeFiberPrrHighCycles(uint pwmPeriod, double prrHighWidthUs)
    {
        // A period of 0 or 1 leaves no room for a high phase below it, so no cycles are returned.
        if (pwmPeriod <= 1) return 0;

        // NaN or infinite widths fall back to 1 µs and negative widths become 0.
        double width = double.IsNaN(prrHighWidthUs) ||
            double.IsInfinity(prrHighWidthUs)
            ? 1.0
            : Math.Max(0.0, prrHighWidthUs);

        uint cycles = (uint)Math.Round(width * 48.0);
        // A width that rounds to zero is raised to 48 cycles (1 µs). Example: 0.004 µs gives
        // round(0.192) = 0, so 48; with period 40 and width 2 µs, 96 is clamped to 39.
        if (cycles == 0) cycles = 48;
        if (cycles >= pwmPeriod) cycles = pwmPeriod - 1;
        return cycles;
    }

    private V3FiberSessionConfig? BuildFiberSessionConfiguration() =>
        V3FiberProfileCatalog.Create(_fiberModelId, _fiberPrrHighWidthUs,
            _mopaAuxHalfCycles, _mopaAuxPreGuardUs, _mopaAuxPostGuardUs);

    private static ushort[]? BuildGroupMopaPulseParameters(
        IReadOnlyList<TELVIBEXPenGroup> groups,
        V3FiberSessionConfig? fiberConfiguration)
    {
        // Returns null unless a fiber configuration exists and uses the MOPA AUX path.
        if (fiberConfiguration == null || !fiberConfiguration.UsesMopaAux)
            return null;

        // Array indices match the group list one to one, so null groups still take a slot and pass
        // a null pulse width to the normalizer.
        var parameters = new ushort[groups.Count];
        for (int index = 0; index < groups.Count; index++)
        {
            try
            {
                parameters[index] = V3FiberProfileCatalog.NormalizeMopaPulseParameter(
                    groups[index]?.PulseWidthUs);
            }
            catch (ArgumentOutOfRangeException exception)
            {
                // The first out-of-range group is logged with model and group context, then the
                // whole build fails with a localized InvalidOperationException wrapping the
                // original exception.
                const string code = "V3.Mopa.InvalidPulseParameter";
                const string detail =
                    "The JPT/IPG MOPA pulse parameter is outside the supported 1..65535 range.";
                Dictionary<string, object?> context = new()
                {
                    ["model"] = fiberConfiguration.ModelName,
                    ["modelId"] = fiberConfiguration.ModelId,
                    ["groupIndex"] = index
                };
                context["groupLabel"] = groups[index]?.Label ?? "<null>";
                context["pulseWidthUs"] = groups[index]?.PulseWidthUs is { } width
                    ? (object)width : "<null>";
                TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write(
                    code, detail, context, exception);
                throw new InvalidOperationException(TELVIBEX.Resources.Localization.Tr
                    .T("Laser_MopaPulseInvalid"), exception);
            }
        }
        return parameters;
    }
}
