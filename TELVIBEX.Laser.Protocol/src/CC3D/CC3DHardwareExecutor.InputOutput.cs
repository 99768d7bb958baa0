/*
 * Runs one CC3D digital input wait or one output write. Each run takes the firmware device lock,
 * opens a new USB transport, drains initial replies and requires runtime authorization before any
 * I/O. Input runs poll a 32-bit snapshot until the masked bits match; output runs set masked bits,
 * upload, verify, and can hold a pulse and then return the bits. Cleanup runs under _shutdownGate,
 * and the first failure is rethrown only after the transport, the lock, the stop source and
 * _runGate have all been released.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using TELVIBEX.Common;

namespace TELVIBEX.Laser.Protocol.CC3D;

internal sealed partial class CC3DHardwareExecutor : IDisposable
{
    /// <summary>
    /// Returns the low 16 input bits from the first poll that matches, or from the first poll when
    /// SampleOnly is set; the loop ends only through that break or an exception, so a successful
    /// return is never null.
    /// </summary>
    private async Task<ushort?> RunInputAsync(
        IDisposable lease,
        LaserOperationCapability capability,
        CancellationTokenSource stop,
        CC3DInputWaitRequest request)
    {
        // These start as null so the finally block disposes only what was actually acquired.
        ICC3DUsbTransport? transport = null;
        CC3DFirmwareDeviceLock? firmwareLock = null;
        Exception? failure = null;
        ushort? result = null;
        try
        {
            try
            {
                ThrowIfStopped();
                // The lock is taken with a two-second timeout and is held until the finally block,
                // which disposes it after the transport.
                firmwareLock = await CC3DFirmwareDeviceLock.AcquireAsync(request.DevicePath, TimeSpan.FromSeconds(2), stop.Token).ConfigureAwait(false);
                ThrowIfStopped();
                transport = _transportFactory() ?? throw new IOException("CC3D input transport is unavailable.");
                lock (_activeGate)
                    _activeTransport = transport;
                if (!await transport.OpenAsync(request.DevicePath, stop.Token).ConfigureAwait(false))
                    throw new IOException("Unable to open the selected CC3D input channel.");
                await DrainInitialRepliesAsync(transport, stop.Token).ConfigureAwait(false);
                ThrowIfStopped();
                _ = await RequireRuntimeAuthorizationAsync(transport, stop.Token).ConfigureAwait(false);

                var clock = Stopwatch.StartNew();
                while (true)
                {
                    ThrowIfStopped();
                    byte[] reply = await ExchangeAsync(transport, Frame(CC3DOpcode.ReadIo, W().U16(0)), stop.Token).ConfigureAwait(false);
                    var data = CC3DFrameCodec.DecodeStandardResponse(CC3DOpcode.ReadIo, reply, reply.Length);
                    // A valid reply is exactly 6 bytes and carries a 4-byte payload; any other
                    // shape is rejected rather than partially read.
                    if (reply.Length != 6 || data.Length != 4)
                        throw new CC3DProtocolException("CC3D input response must contain exactly one 32-bit input snapshot.");
                    ThrowIfStopped();
                    // The cast drops the upper 16 bits, so a snapshot of 0x000100A5 yields 0x00A5.
                    ushort input = (ushort)CC3DBigEndian.ReadUInt32(data.Span);
                    // If no check is supplied, the null result is not equal to false, so the run
                    // continues.
                    if (request.InputSafetyCheck?.Invoke(input) == false)
                        throw new InvalidOperationException("The DB25 STOP interlock latched during the CC3D run.");
                    // With Mask 0x0003, Expected 0x0001 and input 0x00F5, both sides mask to
                    // 0x0001, so the wait succeeds.
                    if (request.SampleOnly || (input & request.Mask) == (request.Expected & request.Mask))
                    {
                        result = input;
                        break;
                    }
                    // A timeout of 0 means no deadline, so every delay is the full poll interval.
                    long remaining = request.TimeoutMilliseconds == 0
                        ? int.MaxValue
                        : request.TimeoutMilliseconds - clock.ElapsedMilliseconds;
                    if (remaining <= 0)
                        throw new CC3DInputWaitTimeoutException(request.Mask, request.Expected, input);
                    // The delay is capped at the time left, so with a 1000 ms timeout, 950 ms
                    // elapsed and a 100 ms interval, the loop waits 50 ms and then reads once
                    // more.
                    await Task.Delay((int)Math.Min(request.PollIntervalMilliseconds, remaining), stop.Token)
                        .ConfigureAwait(false);
                }
            }
            catch (Exception ex) { RecordFailure(ex); }
        }
        finally
        {
            // This wait takes no token, so a cancelled stop source cannot skip cleanup.
            await _shutdownGate.WaitAsync().ConfigureAwait(false);
            try
            {
                ClearBetweenSubmissionOwner(stop);
                // Each dispose has its own catch, so a failing transport still lets the lock be
                // released.
                try { transport?.Dispose(); }
                catch (Exception ex) { RecordFailure(ex); }
                try { firmwareLock?.Dispose(); }
                catch (Exception ex) { RecordFailure(ex); }
            }
            finally
            {
                _shutdownGate.Release();
                // The nested finally releases _runGate even if disposing the stop source throws.
                try { stop.Dispose(); }
                finally { _runGate.Release(); }
            }
        }
        // ExceptionDispatchInfo rethrows the recorded exception with its original stack trace.
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        return result;

        void ThrowIfStopped() => capability.Verify(stop.Token);

        // Errors from the run and from cleanup both pass through CC3DExecutionErrors.First, so a
        // single exception is surfaced.
        void RecordFailure(Exception ex) => failure = CC3DExecutionErrors.First(failure, ex);
    }

    /// <summary>
    /// Returns a receipt of the confirmed mask, the requested value and the final level; on
    /// failure, the same facts are attached to the exception's Data.
    /// </summary>
    private async Task<CC3DOutputWriteReceipt> RunOutputAsync(
        CC3DOutputWriteRequest request,
        IDisposable lease,
        CancellationTokenSource stop)
    {
        ICC3DUsbTransport? transport = null;
        CC3DFirmwareDeviceLock? firmwareLock = null;
        Exception? failure = null;
        // confirmed stays 0 until ApplyAndVerifyAsync has verified a non-returning write, and it
        // then holds the mask that was written.
        ushort confirmed = 0;
        bool channelCertain = true;
        bool pulseReturned = false;
        // A whole-port value is used as given; otherwise the explicit masked value, or the full
        // mask when High is set, is clipped to the mask. With Mask 0x00F0 and MaskedValue 0x0135
        // this gives 0x0030.
        ushort requested = (ushort)(request.WholePort ? request.WholeValue
            : ((request.MaskedValue ?? (request.High ? request.Mask : 0)) & request.Mask));
        try
        {
            try
            {
                ThrowIfStopped();
                firmwareLock = await CC3DFirmwareDeviceLock.AcquireAsync(request.DevicePath, TimeSpan.FromSeconds(2), stop.Token).ConfigureAwait(false);
                ThrowIfStopped();
                transport = _transportFactory() ?? throw new IOException("CC3D output transport is unavailable.");
                lock (_activeGate) _activeTransport = transport;
                if (!await transport.OpenAsync(request.DevicePath, stop.Token).ConfigureAwait(false))
                    throw new IOException("Unable to open the selected CC3D output channel.");
                await DrainInitialRepliesAsync(transport, stop.Token).ConfigureAwait(false);
                ThrowIfStopped();
                _ = await RequireRuntimeAuthorizationAsync(transport, stop.Token).ConfigureAwait(false);
                // A null level stores a baseline of 0 after the mask's DO flags are cleared.
                await StoreBaselineAsync(null, stop.Token).ConfigureAwait(false);
                await UploadAsync(stop.Token).ConfigureAwait(false);
                ThrowIfStopped();
                await ApplyAndVerifyAsync(request.Mask, requested, false).ConfigureAwait(false);
                ThrowIfStopped();
                if (request.Pulse)
                {
                    // The pulse is held by sleeping at most 20 ms at a time and uploading after
                    // each sleep; a 50 ms width waits 20, 20 and 10 ms.
                    var clock = Stopwatch.StartNew();
                    while (true)
                    {
                        long remaining = request.PulseWidthMilliseconds - clock.ElapsedMilliseconds;
                        if (remaining <= 0) break;
                        await Task.Delay((int)Math.Min(20, remaining), stop.Token).ConfigureAwait(false);
                        ThrowIfStopped();
                        await UploadAsync(stop.Token).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex) { RecordOutputFailure(ex); }
        }
        finally
        {
            await _shutdownGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // A return is attempted only when a write was confirmed, even if the run itself
                // failed.
                if (request.Pulse && confirmed != 0)
                {
                    try
                    {
                        if (!channelCertain)
                            throw new IOException("CC3D output pulse return was not sent because the USB channel is uncertain.");
                        EnsureChannelOpened();
                        // This flips the confirmed bits within the request mask: with both at
                        // 0x00F0, the return value is 0x0000.
                        ushort returnRequest = DerivePulseReturnConfirmed(confirmed);
                        // The return is sent with returning set, so it uses CancellationToken.None
                        // and does not overwrite confirmed.
                        await ApplyAndVerifyAsync(confirmed, returnRequest, true).ConfigureAwait(false);
                        pulseReturned = true;
                    }
                    catch (Exception ex) { RecordOutputFailure(ex); }
                }
                ClearBetweenSubmissionOwner(stop);
                try { transport?.Dispose(); }
                catch (Exception ex) { RecordOutputFailure(ex); }
                try { firmwareLock?.Dispose(); }
                catch (Exception ex) { RecordOutputFailure(ex); }
            }
            finally
            {
                _shutdownGate.Release();
                try { stop.Dispose(); }
                finally { _runGate.Release(); }
            }
        }
        if (failure != null)
        {
            // Callers can read from the exception how far the write got and whether the pulse was
            // undone.
            failure.Data["CC3D.IoWrite.ConfirmedMask"] = confirmed;
            failure.Data["CC3D.IoWrite.PulseReturned"] = pulseReturned;
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
        // The third value is the level left on the port: the return value after a pulse, otherwise
        // the requested value.
        return new CC3DOutputWriteReceipt(confirmed, requested, pulseReturned ? DerivePulseReturnConfirmed(confirmed) : requested, pulseReturned);

        void ThrowIfStopped() => request.Capability.Verify(stop.Token);

        void RecordOutputFailure(Exception ex) => failure = CC3DExecutionErrors.First(failure, ex);

        void EnsureChannelOpened()
        {
            if (transport == null)
                throw new IOException("CC3D output channel was not opened.");
        }

        ushort DerivePulseReturnConfirmed(ushort mask) => (ushort)(~mask & request.Mask);

        async Task StoreBaselineAsync(byte? level, CancellationToken token)
        {
            // The DO flags for the whole request mask are cleared before the baseline level is
            // stored.
            await OutputCommandAsync(transport!, Frame(CC3DOpcode.ClearSpecificDoFlag, W().U16(request.Mask).U16(0), 2), Standard, token).ConfigureAwait(false);
            await OutputCommandAsync(transport!, Frame(CC3DOpcode.StoreZeroDo, W().U16(level.GetValueOrDefault()), 2), Standard, token).ConfigureAwait(false);
        }

        async Task UploadAsync(CancellationToken token)
        {
            await OutputCommandAsync(transport!, Frame(CC3DOpcode.UploadMp, W().U16(0).U16(0)), Standard, token).ConfigureAwait(false);
        }

        async Task ApplyAndVerifyAsync(ushort mask, ushort value, bool returning)
        {
            // Writes that return a pulse ignore cancellation, so the bits can still be restored
            // after stop has been signalled.
            CancellationToken token = returning ? CancellationToken.None : stop.Token;
            await OutputCommandAsync(transport!, Frame(CC3DOpcode.SetSpecificDoFlag, W().U16(mask).U16(value), 2), Standard, token).ConfigureAwait(false);
            await UploadAsync(token).ConfigureAwait(false);
            // Verification follows the upload, and confirmed is updated only after the write has
            // been verified.
            await VerifyOutputCoreAsync(transport!, mask, value, returning).ConfigureAwait(false);
            if (!returning)
                confirmed = mask;
        }
    }
}
