/*
 * Configures the laser's registers through the transport before a session and at group boundaries
 * inside one, writing each value and then reading it back. Non-fiber lasers get PWM, type and,
 * when QPulseApplies, Q, followed by a parameter settle wait. Fiber configurations that apply are
 * first validated, then get profile and latch registers, optional hardware waits and a MOPA
 * sideband transaction. The sideband and the hardware wait use the same handshake: wait until a
 * status register shows the expected high byte with busy clear, write a start value, then poll
 * until busy clears with DONE set. A rejected model-1 MOPA exchange sets the shared
 * _ipgMopaFallbackActive flag, which swaps in a standard fiber configuration and makes later group
 * changes skip the sideband.
 */
using TELVIBEX.Laser.Protocol.Usb;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser.Usb;
using TELVIBEX.Resources.Localization;
using System.Runtime.CompilerServices;
using static TELVIBEX.Laser.Protocol.V3.V3Protocol;

namespace TELVIBEX.Laser.Protocol.V3;

internal sealed partial class V3SessionExecutor
{
    /// <summary>
    /// Returns false when a fiber request is rejected or a read-back differs; several of these
    /// paths set LastError here. Exceptions from the sideband, the fallback and the hardware waits
    /// propagate to the caller. Validation, then register writes, then core verification, then
    /// fiber-specific verification, settle waits and MOPA run in that order.
    /// </summary>
    private bool ConfigureLaserBeforeSession(
        uint pwm,
        byte laserType,
        uint q,
        uint flags,
        V3FiberSessionConfig? fiberConfiguration,
        ushort? mopaPulseParameter,
        string context,
        CancellationToken ct)
    {
        // A null configuration counts as non-fiber, because the comparison with true is false for
        // null.
        bool fiberActive = fiberConfiguration?.Applies == true;
        if (fiberActive)
        {
            LogFiberRuntime(
                "V3.Fiber.ConfigureRequest",
                fiberConfiguration!,
                context,
                mopaPulseParameter,
                null,
                new Dictionary<string, object?>
                {
                    ["requestedLaserType"] = laserType,
                    ["pwm"] = pwm,
                    ["q"] = q,
                    ["flags"] = $"0x{flags:X8}",
                });

            // All three rejections happen before any register is written, so a rejected request
            // leaves the device's registers as they were.
            if (fiberConfiguration!.Unsupported)
            {
                LastError = Tr.T("Laser_FiberTypeEUnsupported");
                Log($"[V3Executor] {context}: model {fiberConfiguration.ModelName} is unsupported.");
                LogFiberRuntime(
                    "V3.Fiber.ConfigureRejected",
                    fiberConfiguration,
                    context,
                    mopaPulseParameter,
                    null,
                    new Dictionary<string, object?>
                    {
                        ["reason"] = "UnsupportedModel",
                        ["requestedLaserType"] = laserType,
                    });
                return false;
            }
            // The model's catalog laser type must equal the requested type exactly; for example, a
            // model expecting type 4 with a request for type 3 is rejected.
            if (fiberConfiguration.LaserType != laserType)
            {
                LastError = Tr.T("Laser_FiberModelTypeMismatch");
                Log(
                    $"[V3Executor] {context}: fiber model/type mismatch, model={fiberConfiguration.ModelName}, " +
                    $"expectedType={fiberConfiguration.LaserType}, actualType={laserType}.");
                LogFiberRuntime(
                    "V3.Fiber.ConfigureRejected",
                    fiberConfiguration,
                    context,
                    mopaPulseParameter,
                    null,
                    new Dictionary<string, object?>
                    {
                        ["reason"] = "LaserTypeMismatch",
                        ["requestedLaserType"] = laserType,
                    });
                return false;
            }
            // The pulse width is required here because the MOPA step further down dereferences
            // mopaPulseParameter!.Value, which would throw on null.
            if (fiberConfiguration.UsesMopaAux && mopaPulseParameter is null)
            {
                LastError = Tr.T("Laser_MopaPulseInvalid");
                Log($"[V3Executor] {context}: missing MOPA pulse width.");
                LogFiberRuntime(
                    "V3.Mopa.ConfigureRejected",
                    fiberConfiguration,
                    context,
                    mopaPulseParameter,
                    null,
                    new Dictionary<string, object?>
                    {
                        ["reason"] = "MissingPulseParameter",
                    });
                return false;
            }

            // 软件指针先归零，再停止当前输出通道，避免指针灯随 SetStopOutput(false) 意外开出。
            _transport.WriteEp2Async(_proto.EncodeRedPointer(false), ct).GetAwaiter().GetResult();
            // Reports the new pointer state to the observer. Any exception the callback throws is
            // swallowed, so a faulty observer cannot abort configuration.
            try { _onRedPointerOutputWritten?.Invoke(false); } catch { }
            // Output is stopped before any laser register changes, in both the fiber and the
            // non-fiber branch.
            SetStopOutput(true, ct);
            // Fiber order is type, profile, PWM, Q, latch. Q is written unconditionally here,
            // unlike the non-fiber branch, which writes it only when QPulseApplies.
            SendRegWrite(20, laserType, ct);
            SendRegWrite(25, fiberConfiguration.ProfileValue, ct);
            SendRegWrite(16, pwm, ct);
            SendRegWrite(18, q, ct);
            SendRegWrite(30, fiberConfiguration.LatchTiming, ct);
        }
        else
        {
            // Non-fiber order writes PWM before the laser type, and writes register 18 only for
            // types where QPulseApplies.
            SetStopOutput(true, ct);
            SendRegWrite(16, pwm, ct);
            SendRegWrite(20, laserType, ct);
            if (QPulseApplies(laserType))
                SendRegWrite(18, q, ct);
        }

        // The flags write and the trailing register writes are shared by both paths. Register 49
        // is written only when FirmwareWatchdogEnabled is set.
        SendRegWrite(32, flags, ct);
        if (FirmwareWatchdogEnabled)
            SendRegWrite(49, 1440000000u, ct);
        SendRegWrite(50, 60u, ct);

        // Core verification skips the q check when QPulseApplies is false, mirroring the
        // conditional write in the non-fiber branch.
        if (!VerifyConfigRegs(pwm, laserType, q, QPulseApplies(laserType), flags, ct))
        {
            if (fiberActive)
            {
                LogFiberRuntime(
                    "V3.Fiber.CoreRegisterVerificationFailed",
                    fiberConfiguration!,
                    context,
                    mopaPulseParameter,
                    null,
                    new Dictionary<string, object?>
                    {
                        ["pwm"] = pwm,
                        ["q"] = q,
                        ["requestedLaserType"] = laserType,
                        ["flags"] = $"0x{flags:X8}",
                    });
            }
            return false;
        }

        // Verify the fiber-specific profile and latch registers.
        if (!fiberActive)
        {
            // The settle wait passes zero as the previous PWM and Q and false as the sixth
            // argument, whereas the group-boundary call passes real previous values and true.
            WaitForLaserParameterSettle(0, 0, pwm, q, laserType, false, context, ct);
            return true;
        }

        // Evaluation short-circuits, so the latch register is checked only after the profile
        // passes. Each check may rewrite its register up to twice before giving up.
        if (!VerifyRegisterValue(25, fiberConfiguration!.ProfileValue,
                "fiber-profile", ct) ||
            !VerifyRegisterValue(30, fiberConfiguration.LatchTiming,
                "fiber-latch", ct))
        {
            LastError = Tr.T("Laser_FiberConfigVerifyFailed");
            LogFiberRuntime(
                "V3.Fiber.ProfileVerificationFailed",
                fiberConfiguration,
                context,
                mopaPulseParameter,
                null,
                new Dictionary<string, object?>
                {
                    ["pwm"] = pwm,
                    ["q"] = q,
                });
            return false;
        }
        // A non-positive FrequencySettleUs skips the wait entirely; RunFiberHardwareWait would
        // also return at once for it.
        if (fiberConfiguration.FrequencySettleUs > 0)
        {
            RunFiberHardwareWait(
                fiberConfiguration.FrequencySettleUs,
                $"{context}/frequency",
                ct);
        }

        if (fiberConfiguration.UsesMopaAux)
        {
            // Returns false only when the model-1 exchange chooses fallback, and in that case it
            // has already set _ipgMopaFallbackActive.
            bool mopaSidebandAccepted = RunMopaAuxTransaction(
                fiberConfiguration,
                mopaPulseParameter!.Value,
                $"{context}/mopa",
                ct);
            if (!mopaSidebandAccepted)
            {
                // The fallback rewrites the full register set for the standard profile and throws
                // instead of returning false if any read-back differs.
                ApplyIpgMopaFallback(
                    pwm,
                    q,
                    fiberConfiguration.LatchTiming,
                    $"{context}/mopa-fallback",
                    ct);
            }
            // Give the pulse source time to stabilize before final emission.
            if (mopaSidebandAccepted && fiberConfiguration.MopaSettleUs > 0)
            {
                RunFiberHardwareWait(
                    fiberConfiguration.MopaSettleUs,
                    $"{context}/mopa-settle",
                    ct);
            }

            // Keep the existing pulse path in MOPA mode:
            // sideband pulse width, then the ordinary core PWM command.
            SendRegWrite(16, pwm, ct);
            // PWM is rewritten and verified after the sideband exchange even when the fallback has
            // already written the same value.
            if (!VerifyRegisterValue(16, pwm, "mopa-pwm-restore", ct))
            {
                LastError = Tr.T("Laser_FiberConfigVerifyFailed");
                LogFiberRuntime(
                    "V3.Mopa.PwmRestoreVerificationFailed",
                    fiberConfiguration,
                    context,
                    mopaPulseParameter,
                    null,
                    new Dictionary<string, object?>
                    {
                        ["pwm"] = pwm,
                    });
                return false;
            }
        }

        // These values feed only the logs below. When the fallback flag is set, they report
        // catalog entry 0 and a profile built with every option off, matching what the fallback
        // wrote. The flag is read here but not reset, so a value set earlier in the run also
        // counts.
        string effectiveModel = _ipgMopaFallbackActive
            ? V3FiberProfileCatalog.GetModelName(0)
            : fiberConfiguration.ModelName;
        byte effectiveType = _ipgMopaFallbackActive
            ? V3FiberProfileCatalog.ResolveLaserType(0)
            : laserType;
        uint effectiveProfile = _ipgMopaFallbackActive
            ? V3Protocol.BuildFiberProfile(
                0,
                0,
                useSolidState: false,
                pulsedFiberMopa: false,
                pulsedFiberDual: false)
            : fiberConfiguration.ProfileValue;
        Log(
            $"[V3Executor] {context}: fiber config ready, model={effectiveModel}, " +
            $"type={effectiveType}, profile=0x{effectiveProfile:X8}, pwm={pwm}, q={q}, " +
            $"mopaFallback={_ipgMopaFallbackActive}, " +
            $"mopaPulse={(mopaPulseParameter?.ToString() ?? "n/a")}.");
        LogFiberRuntime(
            "V3.Fiber.ConfigureReady",
            fiberConfiguration,
            context,
            mopaPulseParameter,
            null,
            new Dictionary<string, object?>
            {
                ["effectiveModel"] = effectiveModel,
                ["effectiveLaserType"] = effectiveType,
                ["effectiveProfile"] = $"0x{effectiveProfile:X8}",
                ["pwm"] = pwm,
                ["q"] = q,
                ["mopaFallback"] = _ipgMopaFallbackActive,
            });
        return true;
    }

    /// <summary>
    /// On non-fiber lasers it writes PWM and, when QPulseApplies, Q without comparing them to the
    /// previous values, verifying nothing and leaving the session running. On fiber lasers it
    /// pauses the session and writes only the values that changed, verifying each one. It throws on
    /// any failure instead of returning a status.
    /// </summary>
    private void ApplyGroupLaserConfiguration(
        uint previousPwm,
        uint previousQ,
        ushort? previousMopaPulse,
        uint nextPwm,
        uint nextQ,
        ushort? nextMopaPulse,
        byte laserType,
        V3FiberSessionConfig? fiberConfiguration,
        string context,
        CancellationToken ct)
    {
        // Set to true only after every fiber step succeeds. When a step throws, the finally block
        // skips the resume, so the session is not resumed here.
        bool useSessionLaserBarrier = false;
        if (fiberConfiguration is null || !fiberConfiguration.Applies)
        {
            SendRegWrite(16, nextPwm, ct);
            if (QPulseApplies(laserType))
                SendRegWrite(18, nextQ, ct);
            WaitForLaserParameterSettle(
                previousPwm,
                previousQ,
                nextPwm,
                nextQ,
                laserType,
                true,
                context,
                ct);
            // The non-fiber path returns before the pause, so only the fiber path below sees the
            // pause and resume barrier.
            return;
        }

        // Runs outside the try block, so a pause timeout or alarm throws before any register write
        // and without an attempt to resume.
        PauseSessionForLaserConfiguration(context, ct);
        try
        {
            if (previousPwm != nextPwm)
            {
                SendRegWrite(16, nextPwm, ct);
                if (!VerifyRegisterValue(16, nextPwm, "group-pwm", ct))
                {
                    throw new InvalidOperationException(
                        "Fiber PWM register verification failed.");
                }
            }

            if (previousQ != nextQ)
            {
                SendRegWrite(18, nextQ, ct);
                if (!VerifyRegisterValue(18, nextQ, "group-prr-high", ct))
                {
                    throw new InvalidOperationException(
                        "Fiber PRR high-time register verification failed.");
                }
            }

            // The sideband runs only for MOPA models, only while no fallback is active, and only
            // when the pulse changed. For example, previous pulse 120 and next pulse 120 with a
            // PWM change skips this block and takes the frequency wait below.
            if (fiberConfiguration.UsesMopaAux
                && !_ipgMopaFallbackActive
                && nextMopaPulse != previousMopaPulse)
            {
                // A group whose pulse is null after one that had a pulse counts as a change, and
                // is rejected here rather than being sent.
                if (nextMopaPulse is null)
                    throw new InvalidOperationException(
                        "MOPA pulse width is missing at a group boundary.");
                bool mopaSidebandAccepted = RunMopaAuxTransaction(
                    fiberConfiguration,
                    nextMopaPulse.Value,
                    context + "/mopa",
                    ct);
                if (!mopaSidebandAccepted)
                {
                    ApplyIpgMopaFallback(
                        nextPwm,
                        nextQ,
                        fiberConfiguration.LatchTiming,
                        context + "/mopa-fallback",
                        ct);
                }
                if (mopaSidebandAccepted && fiberConfiguration.MopaSettleUs > 0)
                {
                    RunFiberHardwareWait(
                        fiberConfiguration.MopaSettleUs,
                        context + "/mopa-settle",
                        ct);
                }
                // PWM is rewritten after the sideband even when it did not change, then verified,
                // matching the pre-session MOPA path.
                SendRegWrite(16, nextPwm, ct);
                if (!VerifyRegisterValue(16, nextPwm, "group-mopa-pwm-restore", ct))
                {
                    throw new InvalidOperationException(
                        "MOPA PWM restore verification failed.");
                }
            }
            else if (previousPwm != nextPwm
                     && fiberConfiguration.FrequencySettleUs > 0)
            {
                RunFiberHardwareWait(
                    fiberConfiguration.FrequencySettleUs,
                    context + "/frequency",
                    ct);
            }
            useSessionLaserBarrier = true;
        }
        finally
        {
            if (useSessionLaserBarrier)
                ResumeSessionAfterLaserConfiguration(context, ct);
        }
    }

    /// <summary>
    /// Makes up to three reads with a 2000 ms timeout each. After the first and second mismatch it
    /// rewrites the expected value; a third mismatch returns false without another write. Success
    /// is logged, while failure is left for the caller to report.
    /// </summary>
    private bool VerifyRegisterValue(byte address, uint expected, string name, CancellationToken ct)
    {
        uint actual = uint.MaxValue;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            actual = ReadRegister(address, ct, 2000);
            if (actual == expected)
            {
                Log($"[V3Executor] {name} verify OK: reg=0x{address:X2}, value=0x{actual:X8}, attempt={attempt + 1}.");
                return true;
            }
            if (attempt < 2)
                SendRegWrite(address, expected, ct);
        }
        return false;
    }

    /// <summary>
    /// Returns true when the pulse command is accepted. It returns false after setting
    /// _ipgMopaFallbackActive when the model-1 checks choose fallback, and throws on a mismatch or
    /// a failed handshake. The AUX timing register is written and verified before the pulse command
    /// is transferred.
    /// </summary>
    private bool RunMopaAuxTransaction(
        V3FiberSessionConfig configuration,
        ushort pulseParameter,
        string context,
        CancellationToken ct)
    {
        LogFiberRuntime(
            "V3.Mopa.AuxTransactionRequest",
            configuration,
            context,
            pulseParameter,
            null,
            null);
        try
        {
        // Guards against use with a configuration that has no MOPA sideband; this throw also
        // passes through the rethrowing catch.
        if (!configuration.UsesMopaAux)
            throw new InvalidOperationException("MOPA sideband transaction is not enabled.");

        SendRegWrite(27, configuration.AuxTiming, ct);
        if (!VerifyRegisterValue(27, configuration.AuxTiming,
            "fiber-aux-timing", ct))
        {
            throw new InvalidOperationException(
                "Fiber AUX timing verification failed.");
        }

        uint mopaWord = V3Protocol.BuildMopaPulseCommand(pulseParameter);
        uint? writeResponse;

        // RequiresMopaAuxResponse decides whether a response read is attempted. The result is null
        // when no response is required, when the status lacks RX support, or when the response
        // read times out.
        writeResponse = ExecuteMopaAuxTransfer(
            mopaWord,
            configuration.RequiresMopaAuxResponse,
            context + "/write",
            ct);

        // Only model 1 has its write response and readback evaluated; every other MOPA model takes
        // the write-only branch.
        if (configuration.ModelId == 1)
        {
            // The catalog maps the nullable response to a disposition. The log reports
            // "unavailable" for null and "zero" for any non-null value that leads to fallback.
            var writeResponseDisposition = V3FiberProfileCatalog.EvaluateIpgMopaWriteResponse(
                writeResponse);
            if (writeResponseDisposition == V3MopaReadbackDisposition.FallbackToStandardFiber)
            {
                _ipgMopaFallbackActive = true;
                string observedState = writeResponse is null ? "unavailable" : "zero";
                Log(
                    $"[V3Executor] {context}: IPG MOPA write response is {observedState}; " +
                    "falling back to standard IPG_YLP fiber mode for this processing run.");
                LogFiberRuntime(
                    "V3.Mopa.AuxTransactionFallback",
                    configuration,
                    context,
                    pulseParameter,
                    null,
                    new Dictionary<string, object?>
                    {
                        ["writeResponse"] = writeResponse is null
                            ? "<unavailable>"
                            : $"0x{writeResponse.Value:X8}",
                        ["readResponse"] = "<not-run>",
                    });
                return false;
            }

            // Nullable .Value throws InvalidOperationException on null, so any null response that
            // gets past the fallback check fails here.
            uint actualWriteResponse = writeResponse!.Value;
            // The message shows only the low 24 bits of the response, for example 0x12A50001 is
            // shown as A50001.
            if (writeResponseDisposition == V3MopaReadbackDisposition.Mismatch)
            {
                throw new InvalidOperationException(
                    $"IPG MOPA write response mismatch ({context}, " +
                    $"expected=0xA50000, " +
                    $"actual=0x{actualWriteResponse & 0x00FFFFFFu:X6}).");
            }

            // Read the pulse width back with a separate read transaction.
            uint? actualReadResponse = ExecuteMopaAuxTransfer(
                V3Protocol.BuildMopaReadCommand(),
                requireResponse: true,
                context + "/readback",
                ct);
            // The readback is judged against the requested pulse, so a read that succeeds but
            // holds a different pulse falls into Mismatch.
            var readbackDisposition = V3FiberProfileCatalog.EvaluateIpgMopaReadback(
                actualReadResponse,
                pulseParameter);
            if (readbackDisposition == V3MopaReadbackDisposition.FallbackToStandardFiber)
            {
                _ipgMopaFallbackActive = true;
                string observedState = actualReadResponse is null ? "unavailable" : "zero";
                Log(
                    $"[V3Executor] {context}: IPG MOPA readback is {observedState}; " +
                    "falling back to standard IPG_YLP fiber mode for this processing run.");
                LogFiberRuntime(
                    "V3.Mopa.AuxTransactionFallback",
                    configuration,
                    context,
                    pulseParameter,
                    null,
                    new Dictionary<string, object?>
                    {
                        ["writeResponse"] = writeResponse is null
                            ? "<unavailable>"
                            : $"0x{writeResponse.Value:X8}",
                        ["readResponse"] = actualReadResponse is null
                            ? "<unavailable>"
                            : $"0x{actualReadResponse.Value:X8}",
                    });
                return false;
            }

            if (readbackDisposition == V3MopaReadbackDisposition.Mismatch)
            {
                // The expected value ORs the pulse into the low bits; for example, pulse 0x0064
                // gives 0xA50064.
                throw new InvalidOperationException(
                    $"IPG MOPA pulse readback mismatch ({context}, " +
                    $"expected=0x{0xA50000u | pulseParameter:X6}, " +
                    $"actual=0x{actualReadResponse!.Value & 0x00FFFFFFu:X6}).");
            }

            Log(
                $"[V3Executor] {context}: IPG MOPA readback OK, " +
                $"writeRx=0x{writeResponse.Value:X8}, readRx=0x{actualReadResponse!.Value:X8}, " +
                $"pulse={pulseParameter}.");
            LogFiberRuntime(
                "V3.Mopa.AuxTransactionComplete",
                configuration,
                context,
                pulseParameter,
                null,
                new Dictionary<string, object?>
                {
                    ["writeResponse"] = writeResponse is null
                        ? "<unavailable>"
                        : $"0x{writeResponse.Value:X8}",
                    ["readResponse"] = actualReadResponse is null
                        ? "<unavailable>"
                        : $"0x{actualReadResponse.Value:X8}",
                });
        }
        else
        {
            // Other MOPA models are write-only: no readback is requested.
            Log(
                $"[V3Executor] {context}: {configuration.ModelName} MOPA write accepted; " +
                "no defined AUX response is required.");
            LogFiberRuntime(
                "V3.Mopa.AuxTransactionComplete",
                configuration,
                context,
                pulseParameter,
                null,
                new Dictionary<string, object?>
                {
                    ["writeResponse"] = writeResponse is null
                        ? "<not-required>"
                        : $"0x{writeResponse.Value:X8}",
                    ["readback"] = "not-required",
                });
        }
        return true;
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Writes the five registers in the same order as the pre-session fiber path, then verifies
    /// them in a &amp;&amp; chain that stops at the first mismatch. It does not set
    /// _ipgMopaFallbackActive; RunMopaAuxTransaction sets that flag before returning false.
    /// </summary>
    private void ApplyIpgMopaFallback(
        uint pwm,
        uint q,
        uint latchTiming,
        string context,
        CancellationToken ct)
    {
        byte standardFiberType = V3FiberProfileCatalog.ResolveLaserType(0);
        uint standardProfile = V3Protocol.BuildFiberProfile(
            0,
            0,
            useSolidState: false,
            pulsedFiberMopa: false,
            pulsedFiberDual: false);

        // Switch to a complete, verified standard IPG_YLP fiber configuration.
        SendRegWrite(20, standardFiberType, ct);
        SendRegWrite(25, standardProfile, ct);
        SendRegWrite(16, pwm, ct);
        SendRegWrite(18, q, ct);
        SendRegWrite(30, latchTiming, ct);

        bool ok =
            VerifyRegisterValue(20, standardFiberType,
                "mopa-fallback-laser-type", ct) &&
            VerifyRegisterValue(25, standardProfile,
                "mopa-fallback-fiber-profile", ct) &&
            VerifyRegisterValue(16, pwm,
                "mopa-fallback-pwm", ct) &&
            VerifyRegisterValue(18, q,
                "mopa-fallback-prr-high", ct) &&
            VerifyRegisterValue(30, latchTiming,
                "mopa-fallback-latch", ct);
        if (!ok)
        {
            throw new InvalidOperationException(
                $"IPG MOPA fallback to standard fiber failed ({context}).");
        }

        Log(
            $"[V3Executor] {context}: standard fiber fallback applied, " +
            $"type={standardFiberType}, profile=0x{standardProfile:X8}, pwm={pwm}, q={q}.");
    }

    /// <summary>
    /// Runs one sideband word through registers 26, 28 and 29: write and verify the payload, wait
    /// until 28 is ready, start, poll to completion, then optionally read the response from 29. It
    /// returns null rather than throwing when a response is not required, not supported or not
    /// received within 250 ms.
    /// </summary>
    private uint? ExecuteMopaAuxTransfer(
        uint txWord,
        bool requireResponse,
        string context,
        CancellationToken ct)
    {
        SendRegWrite(26, txWord, ct);
        if (!VerifyRegisterValue(26, txWord, "fiber-aux-tx", ct))
            throw new InvalidOperationException("Fiber AUX payload verification failed.");

        // Register flow: payload, ready check, start, done check.
        uint status = WaitForFiberStatusReady(
            28,
            0xA5000000u,
            "MOPA AUX",
            context,
            ct);

        HardwareRuntimeLog.Write(
            "V3.Mopa.AuxStatusBeforeStart",
            context,
            new Dictionary<string, object?>
            {
                ["tx"] = $"0x{txWord:X8}",
                ["status"] = $"0x{status:X8}",
                ["transport"] = _transport?.GetType().Name ?? "<null>",
                ["transportOpen"] = _transport?.IsOpen == true,
            },
            null);
        // The start write comes only after the payload is verified and the status shows the
        // executor idle, so a transfer never starts on a stale payload or while busy.
        SendRegWrite(
            28,
            V3Protocol.BuildFiberAuxStart(32),
            ct);

        // The deadline is checked only after the status tests, so a status that finishes late
        // still succeeds when busy is clear and DONE is set.
        var deadline = DateTime.UtcNow.AddMilliseconds(1500);
        while (true)
        {
            CheckCancel(ct);
            status = ReadRequiredRegister(28, context, ct);
            // Status 0xA5000001 keeps polling. Status 0xA5000002 leaves the loop because busy is
            // clear and DONE is set. Status 0xA5000000 throws because busy cleared without DONE,
            // and any status with bit 2 set throws as rejected.
            if ((status & 0xFF000000u) != 0xA5000000u)
            {
                throw new NotSupportedException(
                    $"MOPA AUX executor is unavailable ({context}, status=0x{status:X8}).");
            }
            if ((status & 0x00000004u) != 0)
            {
                throw new InvalidOperationException(
                    $"MOPA AUX transaction was rejected ({context}, status=0x{status:X8}).");
            }
            if ((status & 0x00000001u) == 0)
            {
                if ((status & 0x00000002u) != 0)
                    break;
                throw new InvalidOperationException(
                    $"MOPA AUX transaction ended without DONE ({context}, status=0x{status:X8}).");
            }
            if (DateTime.UtcNow >= deadline)
            {
                throw new TimeoutException(
                    $"MOPA AUX transaction timed out ({context}, status=0x{status:X8}).");
            }
            SleepWithCancel(1, ct);
        }

        if (!requireResponse)
        {
            Log(
                $"[V3Executor] {context}: MOPA AUX complete, " +
                $"tx=0x{txWord:X8}, response=not-required, status=0x{status:X8}.");
            HardwareRuntimeLog.Write(
                "V3.Mopa.AuxTransferComplete",
                context,
                new Dictionary<string, object?>
                {
                    ["tx"] = $"0x{txWord:X8}",
                    ["rx"] = "<not-required>",
                    ["status"] = $"0x{status:X8}",
                },
                null);
            return null;
        }

        // When bit 0x40 is clear, the response register is not read at all and null is returned,
        // even though a response was required.
        if ((status & 0x00000040u) == 0)
        {
            Log(
                $"[V3Executor] {context}: MOPA AUX completed without RX support, " +
                $"status=0x{status:X8}.");
            HardwareRuntimeLog.Write(
                "V3.Mopa.AuxTransferComplete",
                context,
                new Dictionary<string, object?>
                {
                    ["tx"] = $"0x{txWord:X8}",
                    ["rx"] = "<unsupported>",
                    ["status"] = $"0x{status:X8}",
                },
                null);
            return null;
        }
        // A single 250 ms attempt is used, unlike the default three attempts of 2000 ms, so a
        // missing response is reported quickly as null.
        if (!TryReadRequiredRegister(
                29,
                context + "/response",
                ct,
                out uint response,
                maxAttempts: 1,
                readTimeoutMs: 250))
        {
            Log(
                $"[V3Executor] {context}: MOPA AUX completed but REG 0x1D " +
                $"did not return a response within 250 ms.");
            HardwareRuntimeLog.Write(
                "V3.Mopa.AuxTransferComplete",
                context,
                new Dictionary<string, object?>
                {
                    ["tx"] = $"0x{txWord:X8}",
                    ["rx"] = "<unavailable>",
                    ["status"] = $"0x{status:X8}",
                },
                null);
            return null;
        }

        Log(
            $"[V3Executor] {context}: MOPA AUX complete, " +
            $"tx=0x{txWord:X8}, rx=0x{response:X8}, status=0x{status:X8}.");
        HardwareRuntimeLog.Write(
            "V3.Mopa.AuxTransferComplete",
            context,
            new Dictionary<string, object?>
            {
                ["tx"] = $"0x{txWord:X8}",
                ["rx"] = $"0x{response:X8}",
                ["status"] = $"0x{status:X8}",
            },
            null);
        return response;
    }

    /// <summary>
    /// Runs a device-timed wait using the same handshake as the sideband transfer, on status
    /// register 42 with a different magic and the duration in register 31. The duration is capped
    /// at 100000 µs, so a request of 250000 µs waits 100000 µs.
    /// </summary>
    private void RunFiberHardwareWait(
        int durationUs,
        string context,
        CancellationToken ct)
    {
        // Zero or negative durations return before anything is logged or written.
        if (durationUs <= 0)
            return;

        uint safeDurationUs = (uint)Math.Min(
            100000,
            durationUs);
        HardwareRuntimeLog.Write(
            "V3.Fiber.HardwareWaitRequest",
            context,
            new Dictionary<string, object?>
            {
                ["durationUs"] = safeDurationUs,
                ["transport"] = _transport?.GetType().Name ?? "<null>",
                ["transportOpen"] = _transport?.IsOpen == true,
            },
            null);
        try
        {
        uint status = WaitForFiberStatusReady(
            42,
            0xA6000000u,
            "fiber wait",
            context,
            ct);
        HardwareRuntimeLog.Write(
            "V3.Fiber.HardwareWaitStatusBeforeStart",
            context,
            new Dictionary<string, object?>
            {
                ["durationUs"] = safeDurationUs,
                ["status"] = $"0x{status:X8}",
            },
            null);

        SendRegWrite(31, safeDurationUs, ct);
        if (!VerifyRegisterValue(31, safeDurationUs,
                "fiber-wait-duration", ct))
        {
            throw new InvalidOperationException(
                "Fiber hardware wait duration verification failed.");
        }

        SendRegWrite(42, 1u, ct);
        // The polling deadline is the duration in milliseconds plus 1500; for 100000 µs that is
        // 100 + 1500 = 1600 ms.
        var deadline = DateTime.UtcNow.AddMilliseconds(
            safeDurationUs / 1000.0 + 1500.0);
        while (true)
        {
            CheckCancel(ct);
            // The status bits are tested in the same order as in the sideband transfer: wrong high
            // byte means unavailable, bit 2 means rejected, a clear busy bit needs DONE, and
            // otherwise polling continues until the deadline.
            status = ReadRequiredRegister(42, context, ct);
            if ((status & 0xFF000000u) != 0xA6000000u)
            {
                throw new NotSupportedException(
                    $"Fiber hardware wait executor is unavailable ({context}, status=0x{status:X8}).");
            }
            if ((status & 0x00000004u) != 0)
            {
                throw new InvalidOperationException(
                    $"Fiber hardware wait was rejected ({context}, status=0x{status:X8}).");
            }
            if ((status & 0x00000001u) == 0)
            {
                if ((status & 0x00000002u) != 0)
                    break;
                throw new InvalidOperationException(
                    $"Fiber hardware wait ended without DONE ({context}, status=0x{status:X8}).");
            }
            if (DateTime.UtcNow >= deadline)
            {
                throw new TimeoutException(
                    $"Fiber hardware wait timed out ({context}, status=0x{status:X8}).");
            }
            SleepWithCancel(1, ct);
        }
        Log(
            $"[V3Executor] {context}: hardware wait complete, durationUs={safeDurationUs}, " +
            $"status=0x{status:X8}.");
        HardwareRuntimeLog.Write(
            "V3.Fiber.HardwareWaitComplete",
            context,
            new Dictionary<string, object?>
            {
                ["durationUs"] = safeDurationUs,
                ["status"] = $"0x{status:X8}",
            },
            null);
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Uses the default three attempts of up to 2000 ms each, which matches the count stated in the
    /// timeout message.
    /// </summary>
    private uint ReadRequiredRegister(byte address, string context, CancellationToken ct)
    {
        if (TryReadRequiredRegister(address, context, ct, out uint value))
            return value;
        throw new TimeoutException(
            $"REG_READ 0x{address:X2} timed out during {context} after 3 attempts.");
    }

    /// <summary>
    /// A read returning uint.MaxValue is treated as a timeout, so a register that really holds
    /// 0xFFFFFFFF is indistinguishable from a failed read. Attempts are separated by a cancellable
    /// 5 ms sleep, and value is uint.MaxValue on failure.
    /// </summary>
    private bool TryReadRequiredRegister(
        byte address,
        string context,
        CancellationToken ct,
        out uint value,
        int maxAttempts = 3,
        int readTimeoutMs = 2000)
    {
        if (maxAttempts <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxAttempts));
        if (readTimeoutMs <= 0)
            throw new ArgumentOutOfRangeException(nameof(readTimeoutMs));

        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            value = ReadRegister(address, ct, readTimeoutMs);
            if (value != uint.MaxValue)
                return true;
            if (attempt < maxAttempts)
            {
                Log(
                    $"[V3Executor] REG_READ 0x{address:X2} timed out during {context}; " +
                    $"retry {attempt + 1}/{maxAttempts}.");
                SleepWithCancel(5, ct);
            }
        }

        value = uint.MaxValue;
        return false;
    }

    /// <summary>
    /// For example, with magic 0xA5000000, status 0xA5000002 is ready, 0xA5000001 is busy, and
    /// 0xA4000000 fails the magic test.
    /// </summary>
    internal static bool IsFiberStatusReadyForStart(uint status, uint magic)
    {
        if ((status & 0xFF000000u) != magic)
            return false;

        // Only the busy bit blocks a new start; a DONE bit left over from an
        // earlier transaction does not.
        return (status & 0x00000001u) == 0;
    }

    /// <summary>
    /// At least one read happens before the deadline is checked. A wrong high byte throws
    /// NotSupportedException immediately, without waiting for the deadline. A status that stays
    /// busy past FifoGuardMaximumAckAgeMilliseconds throws InvalidOperationException, and reads are
    /// spaced by a cancellable 2 ms sleep.
    /// </summary>
    private uint WaitForFiberStatusReady(
        byte address,
        uint magic,
        string name,
        string context,
        CancellationToken ct)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(
            FifoGuardMaximumAckAgeMilliseconds);
        while (true)
        {
            uint status = ReadRequiredRegister(address, context, ct);
            if (IsFiberStatusReadyForStart(status, magic))
                return status;
            if ((status & 0xFF000000u) != magic)
            {
                throw new NotSupportedException(
                    $"{name} executor is unavailable ({context}, status=0x{status:X8}).");
            }
            if (DateTime.UtcNow >= deadline)
            {
                throw new InvalidOperationException(
                    $"{name} executor remained busy for {FifoGuardMaximumAckAgeMilliseconds:F0} ms " +
                    $"({context}, status=0x{status:X8}).");
            }
            SleepWithCancel(2, ct);
        }
    }

    /// <summary>
    /// Inserts the exception's status as eight hex digits into the localized template.
    /// </summary>
    private static string FormatFiberExecutorNotReady(
        FiberExecutorNotReadyException ex)
    {
        return string.Format(
            Tr.T("Laser_FiberExecutorNotReadyFmt"),
            $"0x{ex.Status:X8}");
    }

    /// <summary>
    /// The pause command is sent synchronously on EP2, and the method returns only after the status
    /// stream confirms a paused, active session.
    /// </summary>
    private void PauseSessionForLaserConfiguration(string context, CancellationToken ct)
    {
        _transport.WriteEp2Async(_proto.EncodePause(), ct).GetAwaiter().GetResult();
        WaitForSessionPauseState(paused: true, context, ct);
    }

    private void ResumeSessionAfterLaserConfiguration(string context, CancellationToken ct)
    {
        _transport.WriteEp2Async(_proto.EncodeResume(), ct).GetAwaiter().GetResult();
        WaitForSessionPauseState(paused: false, context, ct);
    }

    /// <summary>
    /// Snapshots the latest frame sequence on entry and accepts only a status with a different
    /// sequence, so a status received before the command is not taken as confirmation. If no status
    /// existed on entry, any status counts. A nonzero alarm throws at once, and the wait ends with
    /// TimeoutException after 1200 ms.
    /// </summary>
    private void WaitForSessionPauseState(bool paused, string context, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(1200);
        bool hadStatus = _hasStatus;
        byte pausedStatusSeq = hadStatus ? _latestStatus.FrameSeq : (byte)0;
        while (DateTime.UtcNow < deadline)
        {
            CheckCancel(ct);
            if (_hasStatus)
            {
                var s = _latestStatus;
                if (!hadStatus || s.FrameSeq != pausedStatusSeq)
                {
                    if (s.AlarmFlags != 0)
                    {
                        throw new InvalidOperationException(
                            $"Laser configuration barrier alarmed ({context}, alarm=0x{s.AlarmFlags:X2}).");
                    }
                    // A status from an inactive session never satisfies the wait, even when its
                    // Paused flag matches.
                    if (s.SessionActive && s.Paused == paused)
                    {
                        Log($"[V3Executor] {context}: session {(paused ? "paused" : "resumed")}.");
                        return;
                    }
                }
            }
            Thread.Sleep(2);
        }
        throw new TimeoutException(
            $"Session did not enter {(paused ? "paused" : "running")} state during {context}.");
    }

    /// <summary>
    /// Returns the first group's pulse, or null when the configuration is not MOPA or the array is
    /// null or empty. It also returns null when expectedGroupCount is positive and differs from the
    /// array length, for example 3 expected with 2 entries. A count of zero or less skips the
    /// length check.
    /// </summary>
    private static ushort? ResolveInitialMopaPulse(
        V3FiberSessionConfig? configuration,
        ushort[] groupMopaPulseParameters,
        int expectedGroupCount)
    {
        if (configuration is null || !configuration.UsesMopaAux)
            return null;
        // A null result passed to ConfigureLaserBeforeSession for a MOPA model makes it reject
        // with MissingPulseParameter.
        if (groupMopaPulseParameters is null ||
            groupMopaPulseParameters.Length == 0 ||
            expectedGroupCount > 0 && groupMopaPulseParameters.Length != expectedGroupCount)
        {
            return null;
        }
        return groupMopaPulseParameters[0];
    }

    /// <summary>
    /// Returns null for a non-MOPA configuration or an out-of-range index, without checking the
    /// array against the group count. At a boundary, a null next pulse after a non-null previous
    /// pulse makes ApplyGroupLaserConfiguration throw.
    /// </summary>
    private static ushort? GetGroupMopaPulse(
        V3FiberSessionConfig? configuration,
        ushort[] groupMopaPulseParameters,
        int groupIndex)
    {
        if (configuration is null ||
            !configuration.UsesMopaAux ||
            groupMopaPulseParameters is null ||
            groupIndex < 0 ||
            groupIndex >= groupMopaPulseParameters.Length)
        {
            return null;
        }
        return groupMopaPulseParameters[groupIndex];
    }

    /// <summary>
    /// Nullable comparison treats null and null as equal and null versus any value as different, so
    /// a pulse appearing or disappearing counts as a change.
    /// </summary>
    private static bool GroupLaserConfigurationDiffers(
        uint previousPwm,
        uint previousQ,
        ushort? previousMopaPulse,
        uint nextPwm,
        uint nextQ,
        ushort? nextMopaPulse)
    {
        return previousPwm != nextPwm ||
               previousQ != nextQ ||
               previousMopaPulse != nextMopaPulse;
    }
}
