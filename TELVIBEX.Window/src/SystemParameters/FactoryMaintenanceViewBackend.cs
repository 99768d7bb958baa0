/*
 * Runs CC3D factory maintenance for one device path, dividing requests into read-only and write
 * operations. Permission checks, package choice and the signature verifier come from the firmware
 * update backend. A read-only request runs inside the board manager's read-only maintenance. A
 * write request takes the firmware operation lease and suppresses automatic connection. If the
 * board's business connection was up, the write path also stops processing and disconnects before
 * running. Afterwards it undoes these steps in reverse and reports any cleanup failure through
 * CleanupNote.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Common;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window.SystemParameters;

internal abstract class FactoryMaintenanceViewBackend
{
    internal abstract bool EnsurePermission(System.Windows.Window owner);
    internal abstract string? ChoosePackage(System.Windows.Window owner);
    internal abstract IUfw2SignatureVerifier CreateVerifier();
    internal virtual string? CleanupNote => null;

    internal abstract Task<CC3DFactoryResult> ExecuteAsync(
        CC3DFactoryRequest request,
        IProgress<CC3DFactoryProgress> progress,
        Action? finishing,
        CancellationToken token);
}

internal sealed class ProductionFactoryMaintenanceViewBackend : FactoryMaintenanceViewBackend
{
    private readonly FirmwareUpdateViewBackend _firmware;
    private readonly LaserBoardManager? _manager;
    /// <summary>
    /// Runs the actual request; when no delegate is injected, it defaults to ExecuteServiceAsync,
    /// which creates a fresh service per call.
    /// </summary>
    private readonly Func<CC3DFactoryRequest, IProgress<CC3DFactoryProgress>, CancellationToken, Task<CC3DFactoryResult>> _execute;
    /// <summary>
    /// Set only by CleanupFailure and cleared at the start of each ExecuteAsync, so it describes
    /// the most recent call on this instance.
    /// </summary>
    private string? _cleanupNote;

    internal ProductionFactoryMaintenanceViewBackend(
        FirmwareUpdateViewBackend firmware,
        LaserBoardManager? manager = null,
        Func<CC3DFactoryRequest, IProgress<CC3DFactoryProgress>, CancellationToken, Task<CC3DFactoryResult>>? execute = null)
    {
        _firmware = firmware ?? throw new ArgumentNullException(nameof(firmware));
        _manager = manager;
        _execute = execute ?? ExecuteServiceAsync;
    }

    /// <summary>
    /// Read on every access, so without an injected manager each use goes to the shared board
    /// manager.
    /// </summary>
    private LaserBoardManager Manager => _manager ?? LaserHardwareServiceFactory.BoardManager;

    internal override bool EnsurePermission(System.Windows.Window owner) => _firmware.EnsurePermission(owner);
    internal override string? ChoosePackage(System.Windows.Window owner) => _firmware.ChoosePackage(owner);
    internal override IUfw2SignatureVerifier CreateVerifier() => _firmware.CreateVerifier();
    internal override string? CleanupNote => _cleanupNote;

    private static async Task<CC3DFactoryResult> ExecuteServiceAsync(
        CC3DFactoryRequest request,
        IProgress<CC3DFactoryProgress> progress,
        CancellationToken token)
    {
        // The service is disposed as soon as its single run completes or throws.
        using var service = new CC3DFactoryService();
        return await service.ExecuteAsync(request, progress, token).ConfigureAwait(false);
    }

    internal override async Task<CC3DFactoryResult> ExecuteAsync(
        CC3DFactoryRequest request,
        IProgress<CC3DFactoryProgress> progress,
        Action? finishing,
        CancellationToken token)
    {
        _cleanupNote = null;
        if (!FactoryMaintenanceDialog.IsWrite(request.Operation))
        {
            try
            {
                return await Manager
                    .ReadOnlyMaintenanceAsync<CC3DFactoryResult>(request.DevicePath, async ct =>
                    {
                        IDisposable? readLease = null;
                        // The launch-gate lease is needed only when the path matches a known
                        // board, compared case-insensitively and whether or not it is connected.
                        // Unknown paths run with no lease.
                        if (Manager.Boards.Any(board =>
                                string.Equals(board.DevicePath, request.DevicePath, StringComparison.OrdinalIgnoreCase))
                            && !LaserOperationLaunchGate.TryAcquire("CC3D read-only factory status", out readLease))
                        {
                            throw new InvalidOperationException("控制器正在使用，未取得只读通道；当前任务保持不变。");
                        }
                        try
                        {
                            return await _execute(request, progress, ct).ConfigureAwait(false);
                        }
                        finally { readLease?.Dispose(); }
                    }, token)
                    .ConfigureAwait(false);
            }
            finally { finishing?.Invoke(); }
        }
        IDisposable? operationLease = null;
        IDisposable? maintenance = null;
        bool restore = false;
        try
        {
            // This lease stays held until the outermost finally, so nothing else starts on the
            // controller during maintenance or reconnection.
            if (!_firmware.TryAcquire(out operationLease))
            {
                throw new InvalidOperationException("控制器正在使用，维护尚未开始。");
            }
            token.ThrowIfCancellationRequested();
            // Only a connected board counts, and the check is made before suppression changes the
            // connection state.
            bool businessConnected = Manager.Boards.Any(board =>
                board.IsConnected && string.Equals(board.DevicePath, request.DevicePath, StringComparison.OrdinalIgnoreCase));
            // Suppression comes before the disconnect so the board is not reconnected
            // automatically while maintenance runs.
            maintenance = _firmware.SuppressAutomaticConnection(request.DevicePath);
            if (businessConnected)
            {
                await _firmware.StopProcessingAsync(request.DevicePath, token).ConfigureAwait(false);
                // Set after processing stops but before the disconnect, so a failed disconnect
                // still leads to a reconnect attempt.
                restore = true;
                await _firmware.DisconnectAsync(request.DevicePath, token).ConfigureAwait(false);
            }
            // The request is copied field by field so the held operation lease travels with it to
            // the executor.
            var adapted = new CC3DFactoryRequest
            {
                Operation = request.Operation,
                DevicePath = request.DevicePath,
                Scope = request.Scope,
                Package = request.Package,
                SignatureVerifier = request.SignatureVerifier,
                Plan = request.Plan,
                OperationLease = operationLease,
                AuditRoot = request.AuditRoot
            };
            return await _execute(adapted, progress, token).ConfigureAwait(false);
        }
        finally
        {
            // Called before any cleanup, so the caller is told the operation is finishing even if
            // reconnection later takes up to 15 seconds.
            finishing?.Invoke();
            // Becomes true only if disposing the suppression succeeded. If that disposal fails,
            // reconnection is skipped, but the operation lease is still released below.
            var releaseLease = false;
            try
            {
                try
                {
                    maintenance?.Dispose();
                    releaseLease = true;
                }
                catch (Exception ex) { CleanupFailure(ex); }
                if (restore && releaseLease)
                {
                    try
                    {
                        // Uses its own 15-second limit instead of the caller's token, so
                        // reconnection is still tried after the operation was cancelled.
                        using var reconnect = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                        // A false result is a failure without an exception, so it is wrapped and
                        // recorded like any other cleanup error.
                        if (!await _firmware.ReconnectAsync(request.DevicePath, reconnect.Token).ConfigureAwait(false))
                        {
                            CleanupFailure(new InvalidOperationException("Business connection not restored."));
                        }
                    }
                    catch (Exception ex) { CleanupFailure(ex); }
                }
            }
            finally { try { operationLease?.Dispose(); } catch (Exception ex) { CleanupFailure(ex); } }
        }
    }

    /// <summary>
    /// Every cleanup failure sets the same fixed note. A null error still writes a diagnostic, with
    /// nothing after the prefix.
    /// </summary>
    private void CleanupFailure(Exception? error)
    {
        _cleanupNote = "业务连接未恢复，请保持供电并核对操作记录。";
        OperatorErrorText.RecordDiagnostic("Factory maintenance cleanup: " + error?.ToString());
    }
}
