/*
 * Builds the list of controller devices shown by the firmware update wizard and supplies the
 * hardware operations it calls. Boards known to the board manager are merged with paths from USB
 * enumeration, so a device can appear as connected, as physically present only, or as connected
 * but not detected on USB. Status reads, processing stop, disconnect, reconnect and the update
 * session each go through the board manager, the launch gate or the update service. The abstract
 * backend gives the wizard one surface, and the production subclass binds it to these services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using TELVIBEX.Common;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.SOLROVIA;

namespace TELVIBEX.Window.SystemParameters
{
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Resources.Localization;
using Window = System.Windows.Window;
/// <summary>Immutable physical-device row presented by the firmware wizard.</summary>
internal sealed record FirmwareUpdateTarget(
    string DevicePath,
    string Name,
    bool IsActive,
    bool IsConnected)
{
    /// <summary>
    /// Starts true so a target built directly counts as present until a merge sets it from USB
    /// enumeration.
    /// </summary>
    private readonly bool _isPresent = true;
    /// <summary>
    /// Placeholder status until a real read replaces it through the init accessor, usually via a
    /// with expression.
    /// </summary>
    private readonly CC3DUfuDeviceStatus _deviceStatus =
        CC3DUfuDeviceStatus.Unavailable("状态未读取");

    internal bool IsPresent
    {
        get => _isPresent;
        init => _isPresent = value;
    }

    internal CC3DUfuDeviceStatus DeviceStatus
    {
        get => _deviceStatus;
        init => _deviceStatus = value;
    }

    /// <summary>
    /// Absent devices get the unavailable suffix after the name, and the status summary always
    /// follows the separator.
    /// </summary>
    public string DisplayName => $"{(IsPresent ? Name : Name + FirmwareUpdateErrorText.TargetUnavailableSuffix)} · {DeviceStatus.Summary}";
}

internal abstract class FirmwareUpdateViewBackend
{
    internal abstract IReadOnlyList<FirmwareUpdateTarget> GetTargets();

    /// <summary>
    /// Default returns a placeholder status without touching hardware; the production backend
    /// overrides it.
    /// </summary>
    internal virtual Task<CC3DUfuDeviceStatus> ReadStatusAsync(
        FirmwareUpdateTarget target,
        CancellationToken token) =>
        Task.FromResult(CC3DUfuDeviceStatus.Unavailable("状态未读取"));

    internal abstract bool EnsurePermission(Window owner);
    internal abstract string? ChoosePackage(Window owner);
    internal abstract IUfw2SignatureVerifier CreateVerifier();
    internal abstract void Notify(Window owner, string message, MessageBoxImage image);
    internal abstract bool TryAcquire(out IDisposable lease);
    internal abstract IDisposable SuppressAutomaticConnection(string devicePath);
    internal abstract Task StopProcessingAsync(string devicePath, CancellationToken token);
    internal abstract Task DisconnectAsync(string devicePath, CancellationToken token);
    internal abstract Task<bool> ReconnectAsync(string devicePath, CancellationToken token);
    internal abstract IFirmwareUpdateViewSession CreateSession();
}

internal sealed class ProductionFirmwareUpdateViewBackend : FirmwareUpdateViewBackend
{
    /// <summary>
    /// Null when built by the parameterless constructor, in which case Manager resolves the shared
    /// board manager on every access.
    /// </summary>
    private readonly LaserBoardManager? _manager;
    private readonly Func<IReadOnlyList<string>> _enumeratePaths;
    private readonly Func<string, CancellationToken, Task<CC3DUfuDeviceStatus>> _readStatus;

    internal ProductionFirmwareUpdateViewBackend()
    {
        // Parameterless construction uses real USB enumeration and the real status probe.
        _enumeratePaths = SOLROVIADeviceEnumerator.FindDevicePaths;
        _readStatus = (path, token) => CC3DUfuStatusProbe.ReadAsync(path, token);
    }

    /// <summary>
    /// Enumerates no USB paths and never reads status, so only the manager's boards appear and each
    /// keeps the placeholder status.
    /// </summary>
    internal ProductionFirmwareUpdateViewBackend(LaserBoardManager? manager) : this(
        manager,
        () => Array.Empty<string>(),
        (_, _) => Task.FromResult(CC3DUfuDeviceStatus.Unavailable("状态未读取")))
    { }

    internal ProductionFirmwareUpdateViewBackend(
        LaserBoardManager? manager,
        Func<IReadOnlyList<string>> enumeratePaths,
        Func<string, CancellationToken, Task<CC3DUfuDeviceStatus>> readStatus)
    {
        _manager = manager ?? throw new ArgumentNullException(nameof(manager));
        _enumeratePaths = enumeratePaths ?? throw new ArgumentNullException(nameof(enumeratePaths));
        _readStatus = readStatus ?? throw new ArgumentNullException(nameof(readStatus));
    }

    private LaserBoardManager Manager => _manager ?? LaserHardwareServiceFactory.BoardManager;
    /// <summary>
    /// Each managed board becomes a connected target whose name replaces CC3D case-insensitively,
    /// falls back to a default label when null, and is active only if it is the same instance as
    /// the manager's active board.
    /// </summary>
    internal override IReadOnlyList<FirmwareUpdateTarget> GetTargets() => MergeTargets(
        Manager.Boards.Select(board => new FirmwareUpdateTarget(
            board.DevicePath,
            OperatorErrorText.ForDisplay((board.DisplayName?.Replace("CC3D", "控制器",
                StringComparison.OrdinalIgnoreCase)) ?? "控制器"),
            ReferenceEquals(board, Manager.ActiveBoard), true)),
        _enumeratePaths());

    /// <summary>
    /// Only enumerated paths that pass the production path check count as physical, and matching in
    /// both the set and the dictionary ignores case.
    /// </summary>
    internal static IReadOnlyList<FirmwareUpdateTarget> MergeTargets(
        IEnumerable<FirmwareUpdateTarget> connected,
        IEnumerable<string?> physicalPaths)
    {
        var physical = new HashSet<string>((physicalPaths ?? Array.Empty<string?>())
            .Select(path => path?.TrimEnd('\0'))
            .Where(path => SOLROVIADeviceEnumerator.MatchesProductionDevicePath(path!))!,
            StringComparer.OrdinalIgnoreCase);
        var merged = new Dictionary<string, FirmwareUpdateTarget>(StringComparer.OrdinalIgnoreCase);
        foreach (var target in connected)
        {
            // Paths are trimmed of trailing NUL characters before use as keys, so a padded path
            // and a plain one collapse into one entry.
            var path = target.DevicePath.TrimEnd('\0');
            var usbIdentity = UsbIdentity(path);
            // A connected board with a duplicate path overwrites the earlier entry; the USB
            // identity is appended unless the name already contains it.
            merged[path] = target with
            {
                DevicePath = path,
                IsPresent = physical.Contains(path),
                Name = target.Name.Contains(usbIdentity, StringComparison.OrdinalIgnoreCase)
                    ? target.Name
                    : $"{target.Name} {usbIdentity}"
            };
        }

        // Physical devices without a managed board are added as neither active nor connected.
        foreach (var path in physical.Where(path => !merged.ContainsKey(path)))
        {
            merged.Add(path, new FirmwareUpdateTarget(path, "控制器 " + UsbIdentity(path), false, false));
        }

        return merged.Values.ToArray();
    }

    /// <summary>
    /// A path split on '#' into exactly four parts yields the third, so "a#b#c#d" gives "c"; any
    /// other shape returns the whole path.
    /// </summary>
    private static string UsbIdentity(string path)
    {
        var parts = path.Split('#');
        return parts?.Length == 4 ? parts[2] : path;
    }

    internal override async Task<CC3DUfuDeviceStatus> ReadStatusAsync(
        FirmwareUpdateTarget target,
        CancellationToken token)
    {
        // Devices missing from USB are not probed at all.
        if (!target.IsPresent)
        {
            return CC3DUfuDeviceStatus.Unavailable("USB 未检测到，未读取状态");
        }

        return await Manager.ReadOnlyMaintenanceAsync(target.DevicePath, async ct =>
        {
            IDisposable? ownedLease = null;
            // A lease is needed only when a managed board owns this path; for unmanaged devices
            // ownedLease stays null, and disposing null in the using block is a no-op.
            if (Manager.Boards.Any(
                    board => string.Equals(board.DevicePath, target.DevicePath, StringComparison.OrdinalIgnoreCase))
                && !LaserOperationLaunchGate.TryAcquire("CC3D read-only firmware status", out ownedLease))
            {
                // Failing to get the lease yields an unavailable status instead of an exception,
                // so the row stays listed.
                return CC3DUfuDeviceStatus.Unavailable("已有硬件会话，暂未取得只读通信独占；设备仍保留在列表中");
            }
            using (ownedLease)
            {
                return await _readStatus(target.DevicePath, ct).ConfigureAwait(false);
            }
        }, token).ConfigureAwait(false);
    }

    internal override bool EnsurePermission(Window owner) =>
        UserSession.EnsurePermission(UserPermission.SystemParameter, owner);
    internal override string? ChoosePackage(Window owner)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择 UFU1 签名更新包",
            Filter = "SOLROVIA 签名更新包 (*.ufp;*.ufw2)|*.ufp;*.ufw2|完整 RTL/Boot/固件 (*.ufp)|*.ufp|仅主固件 (*.ufw2)|*.ufw2",
            CheckFileExists = true,
            Multiselect = false
        };
        // A cancelled or closed dialog returns null through GetValueOrDefault.
        return dialog.ShowDialog(owner).GetValueOrDefault() ? dialog.FileName : null;
    }
    internal override IUfw2SignatureVerifier CreateVerifier() => new Ufw2PemSignatureVerifier();
    internal override void Notify(Window owner, string message, MessageBoxImage image) =>
        MessageBox.Show(owner, message, "SOLROVIA 固件更新", MessageBoxButton.OK, image);

    /// <summary>
    /// Requests both serial and controller-maintenance capabilities under one lease, which the
    /// caller must dispose.
    /// </summary>
    internal override bool TryAcquire(out IDisposable lease) =>
        LaserOperationLaunchGate.TryAcquire("CC3D firmware update",
            LaserOperationCapability.Serial | LaserOperationCapability.ControllerMaintenance,
            out lease);

    internal override IDisposable SuppressAutomaticConnection(string devicePath) =>
        Manager.SuppressAutomaticConnection(devicePath);

    internal override async Task StopProcessingAsync(string devicePath, CancellationToken token)
    {
        var connection = Manager.Boards.FirstOrDefault(board =>
            string.Equals(board.DevicePath, devicePath, StringComparison.OrdinalIgnoreCase));
        // A path with no managed board has nothing to stop and returns at once.
        if (connection is null)
        {
            return;
        }

        connection.Service.StopProcessing();
        // Polls up to 20 times at 100 ms, about two seconds, and a cancelled token ends the wait
        // through Task.Delay.
        for (var i = 0; i < 20 && connection.IsProcessing; i++)
        {
            await Task.Delay(100, token);
        }

        // Still processing after the wait throws, so the caller does not go on to update.
        if (connection.IsProcessing)
        {
            throw new InvalidOperationException("控制卡加工作业未能安全停止，固件更新未开始。");
        }
    }

    internal override async Task DisconnectAsync(string devicePath, CancellationToken token)
    {
        await Manager.DisconnectAsync(devicePath, token);
    }

    internal override async Task<bool> ReconnectAsync(string devicePath, CancellationToken token)
    {
        // Success means the manager returned a connection object rather than null.
        return await Manager.ConnectAsync(devicePath, token) is not null;
    }

    internal override IFirmwareUpdateViewSession CreateSession() => new ProductionSession();

    /// <summary>
    /// Forwards the update and commit-critical flag to one update service per session, and
    /// disposing the session disposes that service.
    /// </summary>
    private sealed class ProductionSession : IFirmwareUpdateViewSession
    {
        private readonly CC3DUfuUpdateService _service = new();

        public bool IsCommitCritical => _service.IsCommitCritical;
        public Task<CC3DUfuUpdateResult> UpdateAsync(
            CC3DUfuUpdateRequest request,
            IProgress<CC3DFirmwareUpdateProgress> progress,
            CancellationToken cancellationToken) =>
            _service.UpdateAsync(request, progress, cancellationToken);
        public void Dispose() => _service.Dispose();
    }
}
}
