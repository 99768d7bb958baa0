/*
 * Manages the USB link to the V3 laser board. Initialize and ReInitDeviceAsync choose and open a
 * transport for a device path, drain stale endpoint state with an out-of-band Abort, start the
 * status monitor, cold re-arm a silent link and attempt a connect-time handshake. When an open
 * fails, the transport is replaced by a loopback that simulates success and DumpOnly is set.
 * _transport, _hasStatus, _openedDevicePath and DumpOnly are shared by the open, reopen and
 * recovery paths, which run while _deviceLock is held. Closing first releases the red pointer and
 * tries a confirmed Abort to reset the cipher before disposing. The same class also formats fiber
 * job parameters for the runtime log, publishes operator-facing faults, and gates test-laser
 * sessions under _ctsLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using TELVIBEX.Core.ActualCut;
using TELVIBEX.Core.Hardware;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Usb;
using TELVIBEX.Laser.Protocol.Usb;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Resources;
using I = TELVIBEX.Core.Laser.Usb.ILaserProtocol;
namespace TELVIBEX.Laser.Protocol.V3
{
    public sealed partial class V3LaserHardwareService : ILaserHardwareService, ISynchronizedMarkSessionPreparer
    {
        /// <summary>
        /// Emits one runtime-log event for a fiber session. It covers the fiber configuration, the
        /// session PWM, Q and flag values, build-time guard and streaming settings, a per-group
        /// summary, and any per-group arrays or session ranges already built. Optional arrays left
        /// null show as "&lt;not-built&gt;", so a call made before the arrays exist can be told
        /// apart from one with empty arrays.
        /// </summary>
        private void LogFiberJobParameters(string eventName, IReadOnlyList<TELVIBEXPenGroup> groups, V3TrackConverter.V3SessionParams sessionParams, uint[] groupPwm = null, uint[] groupQ = null, ushort[] groupMopa = null, V3FiberSessionRange[] sessionRanges = null)
        {
            V3FiberSessionConfig fiber = sessionParams.FiberConfiguration;
            // Returns without logging when there is no fiber configuration or it does not apply.
            if (fiber == null || !fiber.Applies)
                return;
            StringBuilder groupSummary = new StringBuilder();
            int groupCount = groups?.Count ?? 0;
            // The summary is capped at 64 groups to bound the log line. With 70 groups, entries #0
            // to #63 are written and the trailer reports "... 6 more groups".
            int summarizedCount = Math.Min(groupCount, 64);
            for (int groupIndex = 0; groupIndex < summarizedCount; ++groupIndex)
            {
                // Null groups are tolerated: each field falls back to "<null>" or 0 instead of
                // throwing.
                TELVIBEXPenGroup group = groups[groupIndex];
                if (groupIndex > 0)
                    groupSummary.Append(" | ");
                // G17 with the invariant culture gives round-trip precision and a dot separator on
                // any locale, so the logged values match the doubles exactly.
                groupSummary.Append('#').Append(groupIndex)
                    .Append(" label=").Append(group?.Label ?? "<null>")
                    .Append(" power=").Append((group?.PowerPercent ?? 0.0).ToString("G17", CultureInfo.InvariantCulture))
                    .Append(" speed=").Append((group?.SpeedMmPerS ?? 0.0).ToString("G17", CultureInfo.InvariantCulture))
                    .Append(" frequencyHz=").Append((group?.FrequencyHz ?? 0.0).ToString("G17", CultureInfo.InvariantCulture))
                    .Append(" pulseWidthUs=").Append(group == null || !group.PulseWidthUs.HasValue ? "<null>" : group.PulseWidthUs.Value.ToString("G17", CultureInfo.InvariantCulture))
                    .Append(" tracks=").Append(group?.Tracks?.Count ?? 0);
            }
            if (summarizedCount < groupCount)
                groupSummary.Append(" | ... ").Append(groupCount - summarizedCount).Append(" more groups");
            var values = new Dictionary<string, object>
            {
                ["fiberModel"] = fiber.ModelName,
                ["fiberModelId"] = fiber.ModelId,
                ["fiberLaserType"] = fiber.LaserType,
                ["fiberProfile"] = $"0x{fiber.ProfileValue:X8}",
                ["fiberAuxTiming"] = $"0x{fiber.AuxTiming:X8}",
                ["fiberLatchTiming"] = $"0x{fiber.LatchTiming:X8}",
                ["usesMopaAux"] = fiber.UsesMopaAux,
                ["frequencySettleUs"] = fiber.FrequencySettleUs,
                ["mopaSettleUs"] = fiber.MopaSettleUs,
                ["postSessionSettleUs"] = fiber.PostSessionSettleUs,
                ["splitOnFrequencyChange"] = fiber.RequiresSessionBoundaryForFrequencyChange,
                ["splitOnMopaChange"] = fiber.RequiresSessionBoundaryForMopaChange,
                ["sessionPwm"] = sessionParams.PwmPeriod,
                ["sessionQ"] = sessionParams.QPulseCycles,
                ["sessionFlags"] = $"0x{sessionParams.Flags:X8}",
                ["denseTwoFrameActive"] = sessionParams.TwoFrameDenseVectorMode,
                ["denseAdaptiveFrameSpanMax"] = TELVIBEXActualCutAdaptivePolicy.MaximumFrameSpanHardLimit,
                ["denseAdaptiveMaximumStepMm"] = TELVIBEXActualCutAdaptivePolicy.MaximumAdaptiveStepMm,
                ["fifoGuardBuildDefault"] = V3LiveCoordinatorGuardSettings.UseLongTimeoutGuard,
                ["fifoGuardProfile"] = $"{V3LiveCoordinatorGuardSettings.LongTimeoutMs50:F0}/{V3LiveCoordinatorGuardSettings.LongTimeoutMs100:F0}/{V3LiveCoordinatorGuardSettings.LongTimeoutMs200:F0}ms",
                ["streamingFlightBuildDefault"] = V3LiveCoordinatorStreamingFlightSettings.UseStreamingFlightRecorder,
                ["streamingFlightDirectory"] = Environment.GetEnvironmentVariable(V3LiveCoordinatorStreamingFlightSettings.ClassicOverrideEnvironmentName)
                    ?? Environment.GetEnvironmentVariable(V3LiveCoordinatorStreamingFlightSettings.SegmentedOverrideEnvironmentName)
                    ?? "<default-documents>",
                ["groups"] = groupSummary.ToString(),
                ["groupPwm"] = FormatRuntimeArray(groupPwm),
                ["groupQ"] = FormatRuntimeArray(groupQ),
                ["groupMopa"] = FormatRuntimeArray(groupMopa),
                ["sessionRanges"] = FormatFiberSessionRanges(sessionRanges),
            };
            // The groups are copied into a new List for the log call; a null group list passes
            // null.
            LogHardwareRuntime(eventName, null, groups?.ToList(), values: values);
        }

        /// <summary>
        /// Renders up to 64 elements comma-separated. IFormattable values use the invariant
        /// culture, so 1.5 prints as 1.5 on any locale. A null list gives "&lt;not-built&gt;" and
        /// an empty list gives an empty string. With 70 elements, the text ends with ",...6 more".
        /// </summary>
        private static string FormatRuntimeArray<T>(IReadOnlyList<T> values)
        {
            if (values == null)
                return "<not-built>";
            int count = Math.Min(values.Count, 64);
            StringBuilder builder = new StringBuilder();
            for (int index = 0; index < count; ++index)
            {
                if (index > 0)
                    builder.Append(',');
                object value = values[index];
                builder.Append(value is IFormattable formattable
                    ? formattable.ToString(null, CultureInfo.InvariantCulture)
                    : value?.ToString() ?? "<null>");
            }
            if (count < values.Count)
                builder.Append(",...").Append(values.Count - count).Append(" more");
            return builder.ToString();
        }

        /// <summary>
        /// Writes each range as a half-open interval of group indices, so ranges 0..3 and 3..5
        /// print as "[0,3),[3,5)". Null and empty lists get distinct markers so an unbuilt list can
        /// be told from an empty one.
        /// </summary>
        private static string FormatFiberSessionRanges(IReadOnlyList<V3FiberSessionRange> ranges)
        {
            if (ranges == null)
                return "<not-built>";
            if (ranges.Count == 0)
                return "<empty>";
            return string.Join(",", ranges.Select(range => $"[{range.StartGroup},{range.EndGroupExclusive})"));
        }

        public event Action<int, int> ProcessingProgress;
        public event Action<int, int, bool> ExecutionProgress;
        public event Action<int, string> GroupCompleted;
        public event Action<bool, bool> ProcessingStateChanged;
        public event Action<bool> ProcessingPauseStateConfirmed;
        public event Action<TimeSpan> MarkExecutionCompleted;
        public event Action MarkExecutionStarted;
        public event Action ExternalStartMark;
        public event Action<ushort, ushort> DigitalInputStateChanged;
        public event Action ExternalStartRedLight;
        public event Action ExternalStopRedLight;
        public event Action<bool> LaserReadyStateChanged;
        /// <summary>
        /// Carries operator-facing text with a severity; PublishTechnicalHardwareError raises it
        /// with the formatted fault message.
        /// </summary>
        public event Action<string, HardwareEventLevel> PortStatusChanged;
        public event Action TestLaserCompleted;

        /// <summary>
        /// Records a fault in the hardware runtime log with the stage and board identity, then
        /// forwards a formatted message to PortStatusChanged subscribers. A blank message is
        /// replaced with a generic text, so neither the log nor the UI receives an empty fault. A
        /// null stage, board model or serial becomes "&lt;unknown&gt;".
        /// </summary>
        internal void PublishTechnicalHardwareError(
            string stage,
            string technicalMessage,
            HardwareEventLevel level)
        {
            string message = string.IsNullOrWhiteSpace(technicalMessage)
                ? "Unspecified V3 hardware failure."
                : technicalMessage;
            HardwareRuntimeLog.Write(
                "V3.OperatorFault",
                message,
                new Dictionary<string, object>
                {
                    ["stage"] = stage ?? "<unknown>",
                    ["boardCode"] = _boardModelCode,
                    ["boardModel"] = _boardModelName ?? "<unknown>",
                    ["boardSn"] = BoardSerialNumber ?? "<unknown>",
                    ["level"] = level
                });
            try
            {
                PortStatusChanged?.Invoke(V3OperatorError.Format(message), level);
            }
            catch
            {
                // Diagnostics/UI forwarding must never suppress the original V3 fault.
            }
        }

        /// <summary>
        /// Opens the first enumerated board and brings the link up. Once DumpOnly is set, later
        /// calls return at once; it is set when no device is found or the open fails. The whole
        /// sequence, including the 1.5 s sleep, runs under _deviceLock, so it cannot interleave
        /// with ReInitDeviceAsync or TryRecoverIdentityLink.
        /// </summary>
        public void Initialize()
        {
            if (DumpOnly)
                return;

            _deviceLock.Wait();
            try
            {
                IReadOnlyList<string> devices = TELVIBEXDeviceEnumerator.FindDevicePaths();
                // With no device, no transport is created here; only DumpOnly records the offline
                // state.
                if (devices.Count == 0)
                {
                    DumpOnly = true;
                    return;
                }
                // Only the first path is used when several boards are enumerated.
                string firstPath = devices[0];
                bool preferSysDriver = TELVIBEXUsbInterop.IsSysDriverPath(firstPath);
                Thread.Sleep(1500);
                // A non-sys-driver path gets RealTELVIBEXUsbTransport. A sys-driver path gets
                // CyApiTELVIBEXUsbTransport when that is enabled, otherwise TELVIBEXSysTransport
                // with generic bulk I/O. The result is always wrapped by
                // EncryptingTELVIBEXUsbTransport, and ReopenAndRearm and ReInitDeviceAsync repeat
                // the same selection.
                _transport = EncryptingTELVIBEXUsbTransport.Wrap(
                    !preferSysDriver
                        ? (IXD2DUsbTransport)new RealTELVIBEXUsbTransport()
                        : CyApiTELVIBEXUsbTransport.Enabled
                            ? new CyApiTELVIBEXUsbTransport()
                            : new TELVIBEXSysTransport(preferGenericBulkIo: true));
                // The async open is blocked on synchronously. On failure, a loopback transport
                // that simulates success replaces the real one, so later calls still find a
                // transport object.
                if (!_transport.OpenAsync(firstPath).GetAwaiter().GetResult())
                {
                    DumpOnly = true;
                    _transport = new LoopbackTELVIBEXUsbTransport(simulateOk: true);
                    return;
                }
                // The path is stored before the recovery steps because ReopenAndRearm reopens from
                // _openedDevicePath.
                _openedDevicePath = firstPath;
                // Order matters. Stale EP4 frames are drained before the status monitor starts,
                // and the monitor must run for ColdReArmIfSilent to see status. The handshake then
                // waits for status before it quiesces the monitor.
                FlushStaleEp4OnOpen();

                StartStatusMonitor();
                ColdReArmIfSilent();
                TryConnectTimeHandshake();
            }
            finally
            {
                _deviceLock.Release();
            }
        }

        /// <summary>Wait up to <paramref name="ms"/> for the periodic EP-IN
        /// status to deliver a fresh _lastStatus; returns whether one arrived.</summary>
        private bool WaitForStatus(int ms)
        {
            // Polls in 20 ms steps, so waiting rounds up to a multiple of 20: ms=800 gives 40
            // sleeps, and ms=30 gives two sleeps of about 40 ms in total. It returns at once if
            // _hasStatus is already set, so TryRecoverIdentityLink clears the flag first to
            // require a new frame.
            for (int t = 0; t < ms; t += 20)
            {
                if (_hasStatus)
                    return true;
                Thread.Sleep(20);
            }
            return _hasStatus;
        }

        /// <summary>
        /// Runs a one-off handshake through a V3SessionExecutor right after connect. It is skipped
        /// unless idle auth keep-alive is enabled and a real transport is open outside dump mode.
        /// It also gives up if the EP4 reader cannot be acquired or an auxiliary EP4 operation
        /// cannot begin. A throwing or timed-out handshake is swallowed without a report.
        /// </summary>
        private void TryConnectTimeHandshake()
        {
            if (!IdleAuthKeepAliveEnabled || !HasRealTransport || DumpOnly)
                return;

            if (!CanAcquireEp4Reader("connect-time handshake"))
                return;
            if (!TryBeginAuxiliaryEp4Operation("connect-time handshake"))
                return;
            // This outer try makes EndAuxiliaryEp4Operation run on every exit after the auxiliary
            // operation began, including the early return when no status arrives.
            try
            {
            // A status frame must be seen within 1500 ms; otherwise nothing is sent.
            if (!WaitForStatus(1500))
            {
                return;
            }
            // Quiesce the shared EP-IN status listener before the handshake: two readers must never read the same pipe.
            StopStatusMonitor();
            V3SessionExecutor exec = null;
            try
            {
                // The executor reports auth resets by stamping _lastAuthResetUtc, which
                // BestEffortReleaseRedPointerBeforeTransportClose later checks. It reports
                // invalidations through InvalidateCachedAuth.
                exec = new V3SessionExecutor(_transport, _proto,
                    LatchDb25StopInterlock, RecordDb25StopOutput, RecordRedPointerOutput, assertAuthForStrobe: true)
                {
                    OnAuthReset = () => { _lastAuthResetUtc = DateTime.UtcNow; },
                    OnAuthInvalidated = InvalidateCachedAuth,
                };
                // The token bounds the handshake to 3 seconds.
                using (var cts = new CancellationTokenSource(3000))
                {
                    exec.HandshakeOnly(cts.Token);
                }
                return;
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                // The status monitor restarts only if the executor's EP4 reader is confirmed
                // released, keeping one reader per pipe. exec is still null here if the
                // constructor threw.
                if (ConfirmExecutorEp4ReaderReleased(exec, "connect-time handshake"))
                    StartStatusMonitor();
            }
            }
            finally
            {
                EndAuxiliaryEp4Operation();
            }
        }

        /// <summary>Link re-arm on transport open: when no status frame arrives
        /// shortly, issue a cold re-arm and, if the link stays silent, reopen
        /// the transport.</summary>
        private void ColdReArmIfSilent()
        {
            // Skipped in dump mode or when the transport is missing or closed.
            if (DumpOnly || _transport == null || !_transport.IsOpen) return;
            // A status within 800 ms means no re-arm. _hasStatus is not cleared first, so a status
            // already received counts.
            if (WaitForStatus(800)) return;

            // Stopping the monitor first means no status reader is active during ColdReArm. An
            // exception from the re-arm is ignored and the monitor restarts regardless.
            StopStatusMonitor();
            InvalidatePortMonitorHardwareState("silent-link ColdReArm");
            try { _transport.ColdReArm(); }
            catch (Exception) { }
            StartStatusMonitor();

            // Escalation runs in stages: up to 0.8 s, then the re-arm, then up to 1.5 s more. Only
            // if the link stays silent is the transport reopened, after a 200 ms pause.
            if (WaitForStatus(1500))
            {
                return;
            }

            // Still silent: deeper recovery - close, settle, reopen, re-arm again.
            Thread.Sleep(200);
            if (ReopenAndRearm())
            {
                // The wait result is ignored. ReInitDeviceAsync checks DumpOnly afterwards to
                // learn whether the reopen itself failed.
                WaitForStatus(StatusFreshMs);
            }
        }

        /// <summary>
        /// Re-establish the link to the board: re-arm the transport, flush stale endpoint state, restart status
        /// monitoring and verify that an actual status frame arrives; falls back to reopening the transport.
        /// </summary>
        internal bool TryRecoverIdentityLink()
        {
            // Recovery is refused in dump mode, without an open transport, during processing or
            // while the red pointer runs.
            if (DumpOnly || _transport == null || !_transport.IsOpen || _isProcessing || (_redLight?.IsRunning ?? false))
                return false;
            // The lock wait is capped at 1 s, so a busy open or reinit makes this return false
            // instead of blocking.
            if (!_deviceLock.Wait(1000))
                return false;
            try
            {
                string recoveryOperationId = MarkPipelineTimingLog.NewOperationId("board-identity-link-recovery");
                StopStatusMonitor();
                // Clearing _hasStatus makes the next WaitForStatus succeed only on a frame that
                // arrives after the re-arm.
                _hasStatus = false;
                InvalidatePortMonitorHardwareState("identity-link ColdReArm");
                bool rearmed;
                // A throwing ColdReArm is recorded as not re-armed but does not stop recovery; the
                // status wait decides success.
                try { rearmed = _transport.ColdReArm(); }
                catch (Exception)
                {
                    rearmed = false;
                }
                FlushStaleEp4OnOpen();
                StartStatusMonitor();
                bool recovered = WaitForStatus(StatusFreshMs);
                // Both stages log under one operation id, so the cold re-arm and the later reopen
                // appear as one recovery in the timing log.
                MarkPipelineTimingLog.Write(
                    recoveryOperationId,
                    "StageCompleted",
                    "LaserBoard.IdentityLinkRecovery.ColdReArm",
                    status: recovered ? "Success" : "Silent",
                    data: new Dictionary<string, object> { ["rearmed"] = rearmed, ["statusRecovered"] = recovered });
                if (recovered)
                    return true;

                // As a second tier, the handle is reopened after 300 ms and given up to 3 s for
                // status. A failed reopen returns false and leaves a loopback transport with
                // DumpOnly set.
                Thread.Sleep(300);
                bool reopened = ReopenAndRearm();
                bool secondAttempt = reopened && WaitForStatus(3000);
                MarkPipelineTimingLog.Write(
                    recoveryOperationId,
                    "StageCompleted",
                    "LaserBoard.IdentityLinkRecovery.HandleReopen",
                    status: secondAttempt ? "Success" : "Failed",
                    data: new Dictionary<string, object> { ["reopened"] = reopened, ["statusRecovered"] = secondAttempt });
                return secondAttempt;
            }
            finally
            {
                _deviceLock.Release();
            }
        }
        /// <summary>Close and re-open the transport within the same session, then
        /// re-arm it again. Used when ColdReArm alone is not enough.</summary>
        private bool ReopenAndRearm()
        {
            // Without a remembered path nothing can be reopened. ColdReArmIfSilent and
            // TryRecoverIdentityLink call this while holding _deviceLock, so it takes no lock
            // itself.
            var path = _openedDevicePath;
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            // State tied to the old handle is invalidated and the monitor stops. A confirmed Abort
            // is then attempted while the old cipher is still usable, before the old transport is
            // disposed.
            MarkRedPointerExpectationUnknown("transport reopen");
            InvalidatePortMonitorHardwareState("transport reopen");
            StopStatusMonitor();
            BestEffortResetKnownCipherBeforeTransportClose();
            try
            {
                _transport?.StopEp4Listener();
                _transport?.Dispose();
            }
            catch (Exception) { }
            // The status and GPIO input flags are cleared so nothing read from the old handle
            // counts as current.
            _hasStatus = false;
            _hasValidGpioInput = false;

            try
            {
                // The transport type is chosen again from the path, with the same selection as
                // Initialize.
                _transport = EncryptingTELVIBEXUsbTransport.Wrap(
                    !TELVIBEXUsbInterop.IsSysDriverPath(path)
                        ? (IXD2DUsbTransport)new RealTELVIBEXUsbTransport()
                        : CyApiTELVIBEXUsbTransport.Enabled
                            ? new CyApiTELVIBEXUsbTransport()
                            : new TELVIBEXSysTransport(preferGenericBulkIo: true));
                // A failed open leaves dump mode, a loopback transport and no remembered path, so
                // later reopen attempts return false at the path check.
                if (!_transport.OpenAsync(path).GetAwaiter().GetResult())
                {
                    _transport = new LoopbackTELVIBEXUsbTransport(simulateOk: true);
                    DumpOnly = true;
                    _openedDevicePath = null;
                    return false;
                }
                _openedDevicePath = path;
                // A successful reopen clears DumpOnly, which an earlier failure may have set.
                DumpOnly = false;

                // The new handle is drained and re-armed before the monitor starts. A throwing
                // ColdReArm is ignored because callers judge success by whether status arrives.
                FlushStaleEp4OnOpen();
                try { _transport.ColdReArm(); }
                catch (Exception) { }

                StartStatusMonitor();
                return true;
            }
            catch (Exception)
            {
                // Any exception during construction or open falls back to the same loopback
                // dump-mode state as a failed open.
                try { _transport?.Dispose(); } catch { }
                _transport = new LoopbackTELVIBEXUsbTransport(simulateOk: true);
                DumpOnly = true;
                _openedDevicePath = null;
                return false;
            }
        }
        /// <summary>
        /// Despite its name, it sends nothing. It returns true only when a real transport exists, a
        /// status is already held or arrives within timeoutMs, and that status reports valid GPIO
        /// input with zero alarm flags. Any exception yields false.
        /// </summary>
        public bool ConnectAndAuthenticate(int timeoutMs = 3000)
        {
            if (!HasRealTransport)
            {
                return false;
            }

            try
            {
                if (_hasStatus || WaitForStatus(timeoutMs))
                {
                    I.V3Status ls = _lastStatus;
                    if (ls.GpioInputValid && ls.AlarmFlags == 0)
                    {
                        return true;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Handles device arrival and removal notices. It returns true when the board stays or
        /// becomes connected and false when it ends offline, and each false path leaves a loopback
        /// transport with DumpOnly set. ct only bounds the open; every state change happens under
        /// _deviceLock.
        /// </summary>
        public async Task<bool> ReInitDeviceAsync(string devicePath, bool isArrival, CancellationToken ct = default)
        {
            await _deviceLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // A removal notice for another path must not tear down a board that is still
                // present. Example: board A is open, a removal arrives for B, and enumeration
                // still lists A (compared case-insensitively), so the method returns true with
                // nothing changed.
                if (!isArrival && !string.IsNullOrEmpty(devicePath) && !string.IsNullOrEmpty(_openedDevicePath))
                {
                    bool devicePathMatches = string.Equals(devicePath, _openedDevicePath, StringComparison.OrdinalIgnoreCase);
                    bool openedDeviceStillPresent = false;
                    if (!devicePathMatches)
                    {
                        // If enumeration throws, openedDeviceStillPresent stays false, so the
                        // removal falls through to a close.
                        try
                        {
                            foreach (string livePath in TELVIBEXDeviceEnumerator.FindDevicePaths())
                            {
                                if (string.Equals(livePath, _openedDevicePath, StringComparison.OrdinalIgnoreCase))
                                {
                                    openedDeviceStillPresent = true;
                                    break;
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    if (!devicePathMatches && openedDeviceStillPresent)
                    {
                        return true;
                    }
                }

                // Any other removal, and any arrival without a path, closes the transport and goes
                // offline. Resetting _lastAuthResetUtc to MinValue makes a later close skip the
                // red-pointer write until the executor stamps a new value.
                if (!isArrival || string.IsNullOrEmpty(devicePath))
                {
                    SafeCloseTransport();
                    DumpOnly = true;
                    _openedDevicePath = null;
                    _lastAuthResetUtc = DateTime.MinValue;
                    return false;
                }

                // An arrival for the path already open returns without reopening, unless an EP4
                // reader handoff has faulted, in which case the handle is rebuilt.
                if (_transport.IsOpen
                    && !_ep4ReaderHandoffFaulted
                    && string.Equals(_openedDevicePath, devicePath, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // The old transport is fully closed, including the cipher-reset attempt, before
                // the new one is created.
                SafeCloseTransport();
                _lastAuthResetUtc = DateTime.MinValue;

                _transport = EncryptingTELVIBEXUsbTransport.Wrap(
                    !TELVIBEXUsbInterop.IsSysDriverPath(devicePath)
                        ? (IXD2DUsbTransport)new RealTELVIBEXUsbTransport()
                        : CyApiTELVIBEXUsbTransport.Enabled
                            ? new CyApiTELVIBEXUsbTransport()
                            : new TELVIBEXSysTransport(preferGenericBulkIo: true));
                // Unlike Initialize, the open is awaited and honours ct.
                if (!await _transport.OpenAsync(devicePath, ct).ConfigureAwait(false))
                {
                    _transport = new LoopbackTELVIBEXUsbTransport(simulateOk: true);
                    DumpOnly = true;
                    _openedDevicePath = null;
                    return false;
                }
                _openedDevicePath = devicePath;
                DumpOnly = false;

                FlushStaleEp4OnOpen();
                StartStatusMonitor();

                // ColdReArmIfSilent may reopen the transport and set DumpOnly on failure, so the
                // flag is checked before the handshake.
                ColdReArmIfSilent();
                if (DumpOnly)
                    return false;

                TryConnectTimeHandshake();

                // Port monitoring, which SafeCloseTransport stops, restarts with the last saved
                // configuration if one exists.
                if (_portMonitorConfig != null)
                {
                    StartPortMonitoring(_portMonitorConfig);
                }

                return true;
            }
            catch (Exception)
            {
                // Any exception, including cancellation of the open, ends in the same offline
                // loopback state.
                try { _transport?.Dispose(); } catch { }
                _transport = new LoopbackTELVIBEXUsbTransport(simulateOk: true);
                DumpOnly = true;
                _openedDevicePath = null;
                return false;
            }
            finally
            {
                _deviceLock.Release();
            }
        }

        /// <summary>
        /// Tears down the transport in a fixed order. It releases the red pointer while the handle
        /// can still carry commands, marks pointer and output state unknown, and stops port and
        /// status monitoring so no reader is on the pipe. It then tries a confirmed cipher reset,
        /// stops the EP4 listener and disposes the transport. Afterwards _transport is a loopback
        /// and the status flags are cleared; DumpOnly and _openedDevicePath are left to the caller.
        /// </summary>
        private void SafeCloseTransport()
        {
            BestEffortReleaseRedPointerBeforeTransportClose();
            MarkRedPointerExpectationUnknown("transport close");
            InvalidateGpioOutputShadow("transport close");
            StopPortMonitoring();
            StopStatusMonitor();
            BestEffortResetKnownCipherBeforeTransportClose();
            try
            {
                _transport?.StopEp4Listener();
                _transport?.Dispose();
            }
            catch (Exception) { }
            _transport = new LoopbackTELVIBEXUsbTransport(simulateOk: true);
            _hasStatus = false;
            _hasValidGpioInput = false;
        }

        /// <summary>
        /// Stops a running red pointer and waits up to 7 s for its worker. It then writes the
        /// pointer output off unless processing is active, the pointer still runs, the transport is
        /// not real, or no auth reset has been stamped since the last reinit.
        /// </summary>
        private void BestEffortReleaseRedPointerBeforeTransportClose()
        {
            var rr = _redLight;
            if (rr?.IsRunning == true)
            {
                // A preview pointer is a command stream: on close we must stop the pulse and wait
                // for the command worker to release the transport before Dispose, otherwise the
                // worker can still be inside a synchronous USB write while the caller closes the
                // same handle.
                try { StopRedLightForMarking(); rr.StopAndWait(7000); }
                catch (Exception)
                {
                }
            }
            // IsRunning is read again, so if StopAndWait timed out no further write is made on the
            // transport.
            if (_isProcessing || rr?.IsRunning == true || !HasRealTransport || _lastAuthResetUtc == DateTime.MinValue)
                return;
            TryWriteRedPointer(
                false,
                "transport close");
        }

        /// <summary>
        /// Sends an Abort and waits for the board to confirm it, in up to three attempts, to bring
        /// a synchronised encrypted link to a known state before close. It does nothing for a
        /// non-encrypted transport, an unsynchronised cipher, during processing or while the red
        /// pointer runs. Each attempt is logged under one operation id.
        /// </summary>
        private void BestEffortResetKnownCipherBeforeTransportClose()
        {
            if (!HasRealTransport || _isProcessing || (_redLight?.IsRunning ?? false))
                return;
            if (!(_transport is EncryptingTELVIBEXUsbTransport encrypted) || !encrypted.IsCipherSynchronized)
                return;
            string operationId = MarkPipelineTimingLog.NewOperationId("board-close-abort");

            void WriteCloseAbortStage(string status, string outcome, int attempt, Exception exception)
            {
                MarkPipelineTimingLog.Write(
                    operationId,
                    "StageCompleted",
                    "LaserBoard.BestEffortCipherResetBeforeClose",
                    status: status,
                    data: new Dictionary<string, object>
                    {
                        ["attempt"] = attempt,
                        ["outcome"] = outcome,
                        ["outputAction"] = "StopOnly"
                    },
                    exception: exception);
            }

            // Each attempt resets EP2 OUT, writes the Abort with a 750 ms timeout, then reads EP4
            // for up to 1200 ms. A failed write reports false to CompleteAbortConfirmation and
            // moves straight to the next attempt.
            for (int attempt = 1; attempt <= 3; ++attempt)
            {
                bool hostWriteAccepted = false;
                try
                {
                    _transport.ResetEp2OutPipe();
                    using (var cts = new CancellationTokenSource(750))
                    {
                        encrypted.WriteAbortForConfirmationAsync(_proto.EncodeAbort(), cts.Token).GetAwaiter().GetResult();
                        hostWriteAccepted = true;
                    }
                }
                catch (Exception ex)
                {
                    encrypted.CompleteAbortConfirmation(false);
                    WriteCloseAbortStage("AttemptFailed", "WriteFailed", attempt, ex);
                    continue;
                }
                if (!hostWriteAccepted)
                    continue;

                // EP4 IN is reset before reading, so only frames that follow the Abort are
                // examined.
                try { _transport.ResetEp4InPipe(); } catch { }
                bool boardConfirmed = false;
                long deadline = Environment.TickCount64 + 1200;
                var scratch = new byte[12];
                while (Environment.TickCount64 < deadline)
                {
                    try
                    {
                        int frameBytes = _transport.ReadEp4Async(scratch, 0, scratch.Length, CancellationToken.None)
                            .GetAwaiter().GetResult();
                        // A frame confirms when it has at least 12 bytes, starts with 0x5A and has
                        // the low three bits of its third byte clear. Other frames and read errors
                        // are skipped until the deadline.
                        if (frameBytes >= 12 &&
                            scratch[0] == 0x5A &&
                            (scratch[2] & 0x07) == 0)
                        {
                            boardConfirmed = true;
                            break;
                        }
                    }
                    catch
                    {
                    }
                }
                // The result is passed to the encrypting transport either way. An unconfirmed
                // attempt is logged as cipher retained, and the loop retries.
                encrypted.CompleteAbortConfirmation(boardConfirmed);
                if (boardConfirmed)
                {
                    // On confirmation, the cached auth is dropped and EP4 IN is reset again before
                    // returning.
                    InvalidateCachedAuth();
                    try { _transport.ResetEp4InPipe(); } catch { }
                    WriteCloseAbortStage("BoardConfirmed", "Success", attempt, null);
                    return;
                }
                WriteCloseAbortStage("AttemptUnconfirmed", "CipherRetainedForRetry", attempt, null);
            }
            // Reached only when all three attempts fail or go unconfirmed.
            WriteCloseAbortStage("BoardUnconfirmed", "Failed", 3, null);
        }

        /// <summary>Called on transport open / re-arm: resets red-pointer and output
        /// state, submits an out-of-band Abort, then drains queued EP4 status frames
        /// for a short bounded time.</summary>
        private void FlushStaleEp4OnOpen()
        {
            // Pointer and output state from the previous handle is marked unknown before anything
            // is written on the new one.
            MarkRedPointerExpectationUnknown("new USB handle");
            InvalidateGpioOutputShadow("new USB handle");
            _ep4ReaderHandoffFaulted = false;
            // Red-light transitions are reset under _ctsLock: the epoch is incremented, and
            // pending stop, park and start-stop intents and the handoff runner are cleared.
            lock (_ctsLock)
            {
                Interlocked.Increment(ref _redLightTransitionEpoch);
                Interlocked.Exchange(ref _redLightStopForMarkingPending, 0);
                Interlocked.Exchange(ref _parkCenterAfterRedLightStopRequested, 0);
                _redLightStopIntentDuringStart = 0;
                _redLightHandoffRunner = null;
            }
            // Clear residual bytes in the ep2 OUT endpoint before the Abort below.
            try { _transport.ResetEp2OutPipe(); }
            catch (Exception)
            {
            }
            bool hostWriteAccepted = false;
            Exception abortException = null;
            // An encrypted transport sends the Abort through WritePlainAbortForRecoveryAsync; any
            // other transport uses a normal EP2 write. The write is bounded to 750 ms, and only
            // after it is accepted is cached auth invalidated and a 30 ms pause taken.
            try
            {
                var abort = _proto.EncodeAbort();
                using (var cts = new CancellationTokenSource(750))
                {
                    if (_transport is EncryptingTELVIBEXUsbTransport encrypted)
                        encrypted.WritePlainAbortForRecoveryAsync(abort, cts.Token).GetAwaiter().GetResult();
                    else
                        _transport.WriteEp2Async(abort, cts.Token).GetAwaiter().GetResult();
                    hostWriteAccepted = true;
                    InvalidateCachedAuth();
                    System.Threading.Thread.Sleep(30);
                }
            }
            catch (Exception exFlush)
            {
                abortException = exFlush;
            }
            // This log entry is written whether or not the write succeeded; a failure records
            // status "Failed" with the exception.
            string recoveryOperationId = MarkPipelineTimingLog.NewOperationId("board-open-recovery-abort");
            MarkPipelineTimingLog.Write(
                recoveryOperationId,
                "StageCompleted",
                "LaserBoard.OutOfBandAbortOnOpen",
                status: hostWriteAccepted ? "Submitted" : "Failed",
                data: new Dictionary<string, object>
                {
                    ["transportType"] = _transport.GetType().Name,
                    ["zeroPayload"] = true,
                    ["outputAction"] = "StopOnly"
                },
                exception: abortException);

            // EP4 IN is reset after the Abort and before draining; a failure here is ignored.
            try { _transport.ResetEp4InPipe(); }
            catch (Exception)
            {
            }

            // Drain status frames queued during the open/abort transition so the
            // normal reader does not start on stale frames.
            try
            {
                // Draining lasts at most 300 ms and at most 4096 twelve-byte frames. It stops at
                // the first read error or short read.
                var deadline = Stopwatch.StartNew();
                var scratch = new byte[12];
                int drainedFrames = 0;
                while (deadline.ElapsedMilliseconds < 300)
                {
                    int n;
                    try
                    {
                        n = _transport.ReadEp4Async(scratch, 0, scratch.Length, CancellationToken.None)
                            .GetAwaiter().GetResult();
                    }
                    catch
                    {
                        break;
                    }

                    if (n < 12)
                        break;
                    drainedFrames++;
                    if (drainedFrames >= 4096)
                    {
                        break;
                    }
                }
                deadline.Stop();
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Wraps the multi-group call: the arguments become one pen group labelled "default"
        /// holding every track, passed to StartProcessingMultiGroupAsync with true as its final
        /// argument.
        /// </summary>
        public Task<bool> StartProcessingAsync(double power, double speed, double frequency, List<LaserTrack> tracks, double? fieldSize, object userConfig, int ackTimeoutMs = 3000)
        {
            var group = new TELVIBEXPenGroup
            {
                Label = "default",
                PowerPercent = power,
                SpeedMmPerS = speed,
                FrequencyHz = frequency,
                Tracks = tracks,
            };
            return StartProcessingMultiGroupAsync(new List<TELVIBEXPenGroup> { group }, fieldSize, userConfig, ackTimeoutMs, true);
        }

        /// <summary>
        /// Claims the test-laser slot and issues a fresh cancellation token. The DB25 stop,
        /// emission and address-space checks run first, outside _ctsLock. The busy flags, including
        /// MarkLoopBusy again, are then rechecked under the lock, so a concurrent start cannot slip
        /// between check and claim. It returns false with a default token when any activity is
        /// busy, an EP2 output write is outstanding, or an EP4 handoff has faulted.
        /// </summary>
        private bool TryBeginTestLaserSession(out CancellationToken runToken)
        {
            if (MarkLoopBusy ||
                !EnsureProcessAddressSpaceForHardwareOperation("test laser") ||
                !Db25StopAllowsOperation("test laser", true) ||
                !LaserEmissionSafetyAllowsStart("test laser", true))
            {
                runToken = default;
                return false;
            }

            lock (_ctsLock)
            {
                if (MarkLoopBusy ||
                    _isProcessing ||
                    _redLightStarting ||
                    IsRedLightRunning ||
                    _isTestLaserRunning ||
                    _auxiliaryEp4OperationRunning ||
                    _deferredCompletionPulseRunning ||
                    _standaloneEp2OutputWriteCount != 0 ||
                    _ep4ReaderHandoffFaulted)
                {
                    runToken = default;
                    return false;
                }

                // The previous source is disposed and replaced, and the cancel and safety-stop
                // flags are reset, so a stop requested for an earlier run does not cancel this
                // one.
                _runCts?.Dispose();
                _runCts = new CancellationTokenSource();
                _cancelRequested = false;
                _safetyStopRequested = 0;
                _isTestLaserRunning = true;
                runToken = _runCts.Token;
                return true;
            }
        }

        /// <summary>
        /// Releases the test-laser slot and clears the cancel flags under the same lock. _runCts is
        /// kept; the next TryBeginTestLaserSession disposes it.
        /// </summary>
        private void EndTestLaserSession()
        {
            lock (_ctsLock)
            {
                _isTestLaserRunning = false;
                _cancelRequested = false;
                _safetyStopRequested = 0;
            }
        }
    }
}
