/*
 * Lists controller targets, reads each present device's status one at a time, loads and
 * signature-checks a firmware package, and runs one update at a time through a backend session.
 * The update then restores the business connection and reads the statuses again. Three static int
 * flags (running, commit-critical, finishing) are shared by every instance and by factory
 * maintenance, and are written with Volatile or Interlocked. The running flag is claimed by
 * compare-exchange, so only one update or factory activity holds it. Status refreshes share one
 * task and are invalidated by bumping a generation counter. Progress reports are filtered by run
 * number and phase under a lock before they reach the UI thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Common;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window.SystemParameters
{
    /// <summary>Installs a signed RTL / Boot / complete firmware package on the selected controller.</summary>
    public partial class FirmwareUpdateParametersView
    {
        /// <summary>
        /// Idle is the state when no update runs. SetRunningUi(true) sets Running, and
        /// BeginFinishing sets Finishing once a terminal report or the result arrives.
        /// CancelUpdate_OnClick acts only in Running, and Finishing drops non-terminal progress.
        /// </summary>
        private enum UpdatePhase
        {
            Idle,
            Running,
            Finishing
        }

        /// <summary>
        /// Used as a boolean (0/1) for the whole process. It is claimed by compare-exchange in
        /// StartUpdateAsync or TryBeginFactoryActivity and cleared only in the update's final
        /// cleanup or in FactoryMaintenanceActivity.Dispose.
        /// </summary>
        private static int _anyUpdateRunning;
        /// <summary>
        /// Set while the running work reports a commit-critical stage. CancelUpdate_OnClick refuses
        /// to cancel while it is 1.
        /// </summary>
        private static int _anyCommitCritical;
        /// <summary>
        /// Set by BeginFinishing or FactoryMaintenanceActivity.Finishing, and cleared together with
        /// the running flag.
        /// </summary>
        private static int _anyUpdateFinishing;
        /// <summary>
        /// Blocks repeat clicks while the factory dialog is open and while the board refresh after
        /// it runs. SetRunningUi also reads it when it re-enables the factory button.
        /// </summary>
        private bool _factoryDialogOpening;
        private UpdatePhase _phase = UpdatePhase.Idle;
        /// <summary>
        /// _package, _packageTrusted and _packagePath are set together, and only after the
        /// signature check passes. InspectPackage clears all three first, so a failed load leaves
        /// no usable package.
        /// </summary>
        private UfuPackage? _package;
        private bool _packageTrusted;
        private string _packagePath = string.Empty;
        /// <summary>
        /// Guards _activeRun and _phase, which progress reports read from threads other than the UI
        /// thread.
        /// </summary>
        private readonly object _progressGate = new();
        private CancellationTokenSource? _updateCancellation;
        private IFirmwareUpdateViewSession? _service;
        /// <summary>
        /// Stage of the last logged report, so that each change of stage is logged even between
        /// chunk intervals.
        /// </summary>
        private CC3DFirmwareUpdateStage? _lastLoggedStage;
        private readonly FirmwareUpdateViewBackend _backend;
        /// <summary>
        /// Incremented once per update to give each run its own number.
        /// </summary>
        private int _nextRun;
        /// <summary>
        /// Run whose progress is accepted, or 0 when none is. Late reports from an earlier run
        /// never match and are dropped.
        /// </summary>
        private int _activeRun;
        /// <summary>
        /// In-flight refresh. It is handed back to callers instead of starting a second concurrent
        /// refresh.
        /// </summary>
        private Task? _statusRefreshTask;
        private CancellationTokenSource? _statusCancellation;
        /// <summary>
        /// Each refresh captures this value, and ApplyDeviceStatus ignores writes from an older
        /// value. For example, a refresh captures 3 and CancelStatusRefresh bumps the counter to 4,
        /// so every later write tagged 3 is discarded.
        /// </summary>
        private int _statusGeneration;
        /// <summary>
        /// True while a refresh runs. SetRunningUi keeps Start and Refresh disabled while it is
        /// set.
        /// </summary>
        private bool _refreshingStatuses;
        /// <summary>
        /// True while code swaps combo items, so the SelectionChanged handler does not render
        /// status in the middle of a swap.
        /// </summary>
        private bool _replacingTargets;
        /// <summary>
        /// Note placed on each target while its status is read. CancelStatusRefresh compares
        /// against it to find targets still showing it.
        /// </summary>
        private const string ReadingStatus = "正在只读查询…";

        /// <summary>
        /// Refuses to open while an update runs or the dialog is already opening. Any outcome ends
        /// with a board refresh and with the button re-enabled unless an update now holds the
        /// running flag.
        /// </summary>
        private async void OpenFactoryMaintenance_OnClick(object sender, RoutedEventArgs e)
        {
            if (IsAnyUpdateRunning || _factoryDialogOpening)
                return;
            _factoryDialogOpening = true;
            FactoryMaintenanceButton.IsEnabled = false;
            try
            {
                if (BoardCombo.SelectedItem is not FirmwareUpdateTarget target ||
                    string.IsNullOrWhiteSpace(target.DevicePath))
                {
                    ShowWarning("请先选择维护的控制器。", System.Windows.Window.GetWindow(this));
                    return;
                }
                // Ends any status read first, so no refresh competes with the maintenance dialog
                // for the device.
                await StopStatusRefreshAsync();
                // Checked again after the await, because another update may have claimed the flag
                // in the meantime.
                if (IsAnyUpdateRunning)
                    return;
                var owner = System.Windows.Window.GetWindow(this);
                // The busy callback lets the dialog lock this view's controls and the owner window
                // while it works.
                var dialog = new FactoryMaintenanceDialog(
                    target,
                    new ProductionFactoryMaintenanceViewBackend(_backend, null, null),
                    busy =>
                    {
                        SetRunningUi(busy);
                        (owner as SystemParametersDialog)?.SetFirmwareUpdateRunning(busy);
                    })
                {
                    Owner = owner
                };
                // Modal, so the refresh in finally runs only after the dialog closes.
                dialog.ShowDialog();
            }
            catch (Exception error)
            {
                ShowWarning(error.Message, System.Windows.Window.GetWindow(this));
            }
            finally
            {
                // The nested finally resets the opening flag and the button even if the refresh
                // throws.
                try { await RefreshBoardsAndStatusAsync(); }
                finally
                {
                    _factoryDialogOpening = false;
                    FactoryMaintenanceButton.IsEnabled = !IsAnyUpdateRunning;
                }
            }
        }

        /// <summary>
        /// Returns null when an update or another activity already holds the running flag.
        /// Otherwise it starts with the critical and finishing flags cleared and hands back an
        /// activity whose Dispose releases all three flags.
        /// </summary>
        internal static FactoryMaintenanceActivity? TryBeginFactoryActivity()
        {
            if (Interlocked.CompareExchange(ref _anyUpdateRunning, 1, 0) != 0)
                return null;
            Volatile.Write(ref _anyCommitCritical, 0);
            Volatile.Write(ref _anyUpdateFinishing, 0);
            return new();
        }

        /// <summary>
        /// SetCritical and Finishing write only while the activity is not disposed, so a late call
        /// cannot raise a flag after release. Dispose clears the critical and finishing flags
        /// before it clears running.
        /// </summary>
        internal sealed class FactoryMaintenanceActivity : IDisposable
        {
            private int _disposed;

            internal void SetCritical()
            {
                if (Volatile.Read(ref _disposed) == 0)
                    Volatile.Write(ref _anyCommitCritical, 1);
            }

            internal void Finishing()
            {
                if (Volatile.Read(ref _disposed) == 0)
                    Volatile.Write(ref _anyUpdateFinishing, 1);
            }

            public void Dispose()
            {
                // Interlocked.Exchange makes Dispose idempotent: only the first call releases the
                // flags.
                if (Interlocked.Exchange(ref _disposed, 1) != 0)
                    return;
                Volatile.Write(ref _anyCommitCritical, 0);
                Volatile.Write(ref _anyUpdateFinishing, 0);
                Volatile.Write(ref _anyUpdateRunning, 0);
            }
        }

        /// <summary>
        /// Bound to one run number and may be called from any thread. It updates the
        /// commit-critical flag at once under the gate, so cancel refusal and other windows see it
        /// without waiting for the dispatcher. It then sends the report on to OnProgress on the UI
        /// thread.
        /// </summary>
        private sealed class FirmwareProgressSink : IProgress<CC3DFirmwareUpdateProgress>
        {
            private readonly FirmwareUpdateParametersView _owner;
            private readonly int _run;

            internal FirmwareProgressSink(FirmwareUpdateParametersView owner, int run)
            {
                _owner = owner;
                _run = run;
            }

            public void Report(CC3DFirmwareUpdateProgress value)
            {
                lock (_owner._progressGate)
                {
                    // Drops reports from a stale run, or any arriving after the running flag was
                    // cleared.
                    if (_owner._activeRun != _run || !IsAnyUpdateRunning)
                        return;
                    // Once finishing, only Completed or Failed may still pass, so a late report
                    // cannot clear the critical marker.
                    if (_owner._phase == UpdatePhase.Finishing && !IsTerminal(value))
                        return;
                    // The Committing stage counts as critical even when the report's own flag is
                    // false.
                    bool commitCritical = value.CommitIsCritical ||
                                          value.Stage == CC3DFirmwareUpdateStage.Committing;
                    Volatile.Write(ref _anyCommitCritical,
                        commitCritical ? 1 : 0);
                }
                // Calls OnProgress directly on the UI thread and otherwise queues it. OnProgress
                // repeats the run check, because the queued call may run after the run ended.
                if (_owner.Dispatcher.CheckAccess())
                    _owner.OnProgress(_run, value);
                else
                    _owner.Dispatcher.BeginInvoke(() => _owner.OnProgress(_run, value));
            }
        }

        /// <summary>
        /// Lock-free readers of the shared flags for other windows and for the cancel logic.
        /// </summary>
        internal static bool IsAnyUpdateRunning => Volatile.Read(ref _anyUpdateRunning) != 0;
        internal static bool IsAnyCommitCritical => Volatile.Read(ref _anyCommitCritical) != 0;
        internal static bool IsAnyUpdateFinishing => Volatile.Read(ref _anyUpdateFinishing) != 0;

        /// <summary>
        /// Uses the production backend. The internal constructor accepts any other backend.
        /// </summary>
        public FirmwareUpdateParametersView() : this(new ProductionFirmwareUpdateViewBackend())
        {
        }

        internal FirmwareUpdateParametersView(FirmwareUpdateViewBackend backend)
        {
            _backend = backend ?? throw new ArgumentNullException(nameof(backend));
            InitializeComponent();
            // Stops and awaits any earlier refresh, then refreshes only if the view is still
            // loaded after the await.
            Loaded += async (_, _) =>
            {
                await StopStatusRefreshAsync();
                if (IsLoaded)
                    await RefreshBoardsAndStatusAsync();
            };
            // Cancels without waiting, since Unloaded cannot await.
            Unloaded += (_, _) => CancelStatusRefresh();
            // Ignores the selection changes that item replacement causes itself.
            BoardCombo.SelectionChanged += (_, _) =>
            {
                if (!_replacingTargets)
                    ShowDeviceStatus();
            };
        }

        /// <summary>
        /// Ignored while an update runs, since refreshing would touch the device being updated.
        /// </summary>
        private async void RefreshBoards_OnClick(object sender, RoutedEventArgs e)
        {
            if (!IsAnyUpdateRunning)
                await RefreshBoardsAndStatusAsync();
        }

        /// <summary>
        /// Rebuilds the combo from the backend's targets. A previously selected target that is no
        /// longer enumerated is kept, inserted at the top as absent and disconnected with an
        /// unavailable status. Selection prefers the same path (case-insensitive), then the active
        /// target, then the first item, and ends as null when the list is empty.
        /// </summary>
        internal void RefreshBoards()
        {
            var previous = BoardCombo.SelectedItem as FirmwareUpdateTarget;
            var targets = _backend.GetTargets().ToList();
            if (previous is not null &&
                !targets.Any(item => string.Equals(item.DevicePath, previous.DevicePath, StringComparison.OrdinalIgnoreCase)))
            {
                targets.Insert(0, previous with
                {
                    IsConnected = false,
                    IsActive = false,
                    IsPresent = false,
                    DeviceStatus = CC3DUfuDeviceStatus.Unavailable("USB 未检测到，未读取状态")
                });
            }
            // Suppresses the selection handler during the swap; the status is rendered once
            // afterwards.
            _replacingTargets = true;
            try
            {
                BoardCombo.Items.Clear();
                foreach (var target in targets)
                    BoardCombo.Items.Add(target);
                BoardCombo.SelectedItem = targets.FirstOrDefault(item => SamePath(item.DevicePath, previous?.DevicePath))
                                           ?? targets.FirstOrDefault(item => item.IsActive)
                                           ?? targets.FirstOrDefault();
            }
            finally
            {
                _replacingTargets = false;
            }
            ShowDeviceStatus();
        }

        /// <summary>
        /// Does nothing while an update runs. Otherwise it returns the unfinished refresh if there
        /// is one, so concurrent callers await the same task.
        /// </summary>
        internal Task RefreshBoardsAndStatusAsync()
        {
            if (IsAnyUpdateRunning)
                return Task.CompletedTask;

            var current = _statusRefreshTask;
            if (current is not null && !current.IsCompleted)
                return _statusRefreshTask!;
            _statusRefreshTask = RefreshStatusesCoreAsync();
            return _statusRefreshTask;
        }

        /// <summary>
        /// Reads statuses one by one, putting ReadingStatus on each target first. Absent targets,
        /// such as a reinserted previous selection, are skipped. A null result or a failed read
        /// becomes an unavailable status for that target only, and the loop goes on. Cancellation
        /// by this refresh's own token ends it silently.
        /// </summary>
        private async Task RefreshStatusesCoreAsync()
        {
            // The generation captured here tags every status write, so a cancel or a newer refresh
            // invalidates this one.
            int generation = ++_statusGeneration;
            var cancellation = _statusCancellation = new CancellationTokenSource();
            _refreshingStatuses = true;
            RefreshBoardsButton.IsEnabled = StartButton.IsEnabled = false;
            try
            {
                RefreshBoards();
                var targets = BoardCombo.Items.OfType<FirmwareUpdateTarget>().ToArray();
                foreach (var target in targets)
                {
                    // Checked before each target so a cancel stops the loop between devices.
                    cancellation.Token.ThrowIfCancellationRequested();
                    if (!target.IsPresent)
                        continue;
                    ApplyDeviceStatus(target.DevicePath,
                        CC3DUfuDeviceStatus.Unavailable(ReadingStatus),
                        generation);
                    CC3DUfuDeviceStatus status;
                    try
                    {
                        status = await _backend.ReadStatusAsync(target, cancellation.Token)
                                 ?? CC3DUfuDeviceStatus.Unavailable("未获得状态报告");
                    }
                    catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception error)
                    {
                        OperatorErrorText.RecordDiagnostic("Firmware status query: " + error);
                        status = CC3DUfuDeviceStatus.Unavailable("状态未读取：" + error.Message);
                    }
                    // Checked again after the read, so a cancelled refresh never writes a status
                    // it got late.
                    cancellation.Token.ThrowIfCancellationRequested();
                    ApplyDeviceStatus(target.DevicePath, status, generation);
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // A replacement refresh or Unloaded cleanup owns the landing.
            }
            catch (Exception error)
            {
                OperatorErrorText.RecordDiagnostic("Firmware USB enumeration: " + error);
                if (generation == _statusGeneration)
                {
                    var existing = BoardCombo.Items.OfType<FirmwareUpdateTarget>().ToArray();
                    for (int i = 0; i < existing.Length; i++)
                    {
                        var target = existing[i];
                        ApplyDeviceStatus(target.DevicePath, CC3DUfuDeviceStatus.Unavailable("USB 枚举失败，当前状态未知"), generation);
                    }
                    DeviceStatusText.Text = "USB 枚举失败，未隐藏已有目标：" + error.Message;
                }
            }
            finally
            {
                // Only the refresh whose token source is still current resets the shared state and
                // the buttons. The token source is disposed in every case.
                if (ReferenceEquals(_statusCancellation, cancellation))
                {
                    _statusCancellation = null;
                    _refreshingStatuses = false;
                    // Buttons stay disabled if an update claimed the running flag during the
                    // refresh.
                    RefreshBoardsButton.IsEnabled = StartButton.IsEnabled = !IsAnyUpdateRunning;
                }
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Does not wait for the refresh. It bumps the generation so late results are dropped,
        /// cancels the token, and replaces any lingering ReadingStatus with a cancelled note. That
        /// note is tagged with the new generation, so it passes the generation check.
        /// </summary>
        internal void CancelStatusRefresh()
        {
            _statusGeneration++;
            _statusCancellation?.Cancel();
            foreach (var target in BoardCombo.Items.OfType<FirmwareUpdateTarget>().ToArray())
            {
                if (target.DeviceStatus.Note == ReadingStatus)
                    ApplyDeviceStatus(target.DevicePath,
                        CC3DUfuDeviceStatus.Unavailable("状态读取已取消；点击刷新重新查询"),
                        _statusGeneration);
            }
        }

        /// <summary>
        /// The refresh catches its own cancellation, so awaiting it after Cancel normally completes
        /// instead of throwing.
        /// </summary>
        private async Task StopStatusRefreshAsync()
        {
            CancelStatusRefresh();
            if (_statusRefreshTask is not null)
                await _statusRefreshTask;
        }

        /// <summary>
        /// Drops the write when its generation is stale, and ignores a path with no matching item.
        /// Otherwise it replaces the first matching item with a copy carrying the new status. If
        /// that item was selected, the copy is selected again so the selection follows it.
        /// </summary>
        private void ApplyDeviceStatus(string path, CC3DUfuDeviceStatus status, int generation)
        {
            if (generation != _statusGeneration)
                return;
            int index = -1;
            for (int i = 0; i < BoardCombo.Items.Count; i++)
            {
                if (BoardCombo.Items[i] is FirmwareUpdateTarget target && SamePath(target.DevicePath, path))
                {
                    index = i;
                    break;
                }
            }
            if (index < 0)
                return;
            string? selectedPath = (BoardCombo.SelectedItem as FirmwareUpdateTarget)?.DevicePath;
            var updated = (FirmwareUpdateTarget)BoardCombo.Items[index]! with { DeviceStatus = status };
            _replacingTargets = true;
            try
            {
                BoardCombo.Items[index] = updated;
                if (SamePath(selectedPath, path))
                    BoardCombo.SelectedItem = updated;
            }
            finally
            {
                _replacingTargets = false;
            }
            ShowDeviceStatus();
        }

        /// <summary>
        /// With no selection, which includes an empty list, it shows the no-device hint instead of
        /// status details.
        /// </summary>
        private void ShowDeviceStatus()
        {
            DeviceStatusText.Text = BoardCombo.SelectedItem is FirmwareUpdateTarget target
                ? target.Name + "\n" + target.DeviceStatus.Details
                : "未发现 CC3D USB 设备。恢复模式设备也会列出；点击刷新重新枚举并只读查询。";
        }

        /// <summary>
        /// Case-insensitive; two nulls count as equal.
        /// </summary>
        private static bool SamePath(string? first, string? second)
            => string.Equals(first, second, StringComparison.OrdinalIgnoreCase);

        private void BrowsePackage_OnClick(object sender, RoutedEventArgs e)
            => BrowsePackage();

        /// <summary>
        /// Ignored during an update. A null from the chooser means nothing was picked, and the
        /// current package is kept.
        /// </summary>
        internal void BrowsePackage()
        {
            if (IsAnyUpdateRunning)
                return;
            string? selected = _backend.ChoosePackage(System.Windows.Window.GetWindow(this));
            if (selected is null)
                return;
            InspectPackage(selected);
        }

        /// <summary>
        /// Clears the package state and shows the trust text in red before trying anything, so any
        /// failure leaves no package. The package is stored only after the signature check passes.
        /// The listed exception types show as an unusable package; other exception types reach the
        /// caller.
        /// </summary>
        private void InspectPackage(string path)
        {
            _package = null;
            _packageTrusted = false;
            _packagePath = string.Empty;
            PackagePathText.Text = path ?? string.Empty;
            TrustStatusText.Foreground = System.Windows.Media.Brushes.Firebrick;
            try
            {
                var package = UfuPackage.Load(path);
                var verifier = _backend.CreateVerifier();
                package.RequireTrustedSignature(verifier);
                _package = package;
                _packageTrusted = true;
                // Stored as a full path so the update request does not depend on the current
                // directory.
                _packagePath = Path.GetFullPath(path);
                OperatorErrorText.RecordDiagnostic(
                    $"Firmware package: version=0x{package.FirmwareVersion:X8}; build=0x{package.BuildId:X8}; " +
                    $"kind={package.Kind}; length={package.Length}; sha256={package.Sha256}");
                // For kind "ufp" the summary describes a full package and adds an RTL note that
                // depends on HasRtlMetadata. For any other kind the RTL line is empty.
                string contents = package.Kind == "ufp"
                    ? "完整 RTL / Boot / 主固件"
                    : "仅主固件，保留已确认 RTL / Boot";
                string rtl = package.Kind == "ufp"
                    ? (package.HasRtlMetadata
                        ? "附带 RTL 身份资料作为额外核对条件；资料本身不在包签名内。"
                        : "未附带预期 RTL 版本资料；以签名包内精确位流摘要核对，记录实际 RTL 身份。")
                    : string.Empty;
                PackageSummaryText.Text =
                    $"{contents}\n" +
                    $"固件 {Ufw2Package.FormatFirmwareVersion(package.FirmwareVersion)} · 构建 {package.BuildId:X8}\n" +
                    $"大小 {package.Length:N0} 字节 · SHA-256 {package.Sha256}\n" +
                    rtl;
                TrustStatusText.Foreground = System.Windows.Media.Brushes.ForestGreen;
                // The signing key path is logged only when the verifier is the PEM implementation.
                if (verifier is Ufw2PemSignatureVerifier pem)
                    OperatorErrorText.RecordDiagnostic("Firmware signing key: " + pem.GetKeyPath(1));
                TrustStatusText.Text = "固件签名验证通过。";
            }
            catch (Exception error) when (error is ArgumentException or InvalidDataException or
                IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
            {
                PackageSummaryText.Text = "固件包不可用。";
                TrustStatusText.Text = FirmwareUpdateErrorText.Format(error);
            }
        }

        private async void StartUpdate_OnClick(object sender, RoutedEventArgs e)
        {
            await StartUpdateAsync();
        }

        /// <summary>
        /// Checks permission, package trust and target before claiming the running flag, because
        /// once claimed the flag is released only by the outer finally. Path, package and package
        /// path are captured before any await, so UI changes during the run cannot alter the
        /// request.
        /// </summary>
        internal async Task StartUpdateAsync()
        {
            var owner = System.Windows.Window.GetWindow(this);
            if (!_backend.EnsurePermission(owner))
                return;
            if (_package is null || !_packageTrusted)
            {
                ShowWarning("请先选择能够通过发布公钥验证的 .ufp 或 .ufw2 更新包。", owner);
                return;
            }
            if (BoardCombo.SelectedItem is not FirmwareUpdateTarget target || string.IsNullOrWhiteSpace(target.DevicePath))
            {
                ShowWarning("请选择要更新的控制卡。", owner);
                return;
            }
            if (Interlocked.CompareExchange(ref _anyUpdateRunning, 1, 0) != 0)
            {
                ShowWarning("已有固件更新正在运行。", owner);
                return;
            }

            IDisposable? operation = null;
            string path = target.DevicePath;
            string packagePath = _packagePath;
            UfuPackage package = _package;
            IDisposable? suppression = null;
            bool deviceReleased = false;
            // A new run number, so reports from an earlier update never match.
            int run = ++_nextRun;
            try
            {
                try
                {
                    // Set before the UI changes, so the first report of this run is accepted.
                    lock (_progressGate)
                        _activeRun = run;
                    SetRunningUi(true);
                    (owner as SystemParametersDialog)?.SetFirmwareUpdateRunning(true);
                    _updateCancellation = new CancellationTokenSource();
                    _lastLoggedStage = null;
                    // Ends any status read so that none holds the device during the update.
                    await StopStatusRefreshAsync();
                    var cancellation = _updateCancellation.Token;
                    // A cancel may have arrived during the await above.
                    cancellation.ThrowIfCancellationRequested();
                    // Without the hardware lease it returns here. The finally still runs, and with
                    // deviceReleased false it tries no reconnect.
                    if (!_backend.TryAcquire(out operation))
                    {
                        ShowWarning(
                            "当前硬件作业“" + LaserOperationLaunchGate.CurrentOperation +
                            "”尚未结束。",
                            owner);
                        return;
                    }
                    // Uses the current generation so the write passes the generation check after
                    // the refresh stopped.
                    ApplyDeviceStatus(path, CC3DUfuDeviceStatus.Unavailable("更新运行中，收尾后重新读取状态"), _statusGeneration);
                    // Suppression starts before stopping and disconnecting, so automatic
                    // connection cannot reopen the device during maintenance.
                    suppression = _backend.SuppressAutomaticConnection(path);
                    await _backend.StopProcessingAsync(path, _updateCancellation.Token);
                    AppendLog("正在释放业务USB句柄并进入维护独占模式。", force: true,
                        displayMessage: "正在准备设备维护连接。");
                    // Set before DisconnectAsync, so a failed or cancelled disconnect still leads
                    // cleanup to try a reconnect.
                    deviceReleased = true;
                    await _backend.DisconnectAsync(path, _updateCancellation.Token);

                    _service = _backend.CreateSession();
                    var progress = new FirmwareProgressSink(this, run);
                    var request = new CC3DUfuUpdateRequest
                    {
                        DevicePath = path,
                        PackagePath = packagePath,
                        Package = package,
                        SignatureVerifier = _backend.CreateVerifier(),
                        OperationLease = operation
                    };
                    // Progress goes through the sink tagged with this run, and cancellation
                    // through this update's token.
                    var result = await _service.UpdateAsync(request, progress, cancellation);
                    // A null result or one without Succeeded is treated as a failure.
                    if (result?.Succeeded != true)
                        throw new InvalidDataException("更新未获得最终验收成功结果。");
                    // Stops accepting progress and enters Finishing before the critical flag is
                    // cleared, so a late report cannot set it again.
                    lock (_progressGate)
                        _activeRun = 0;
                    BeginFinishing();
                    Volatile.Write(ref _anyCommitCritical, 0);
                    UpdateProgress.IsIndeterminate = false;
                    // Only this success path shows a full bar; OnProgress caps the bar at 99.
                    UpdateProgress.Value = UpdateProgress.Maximum;
                    StatusText.Text = result.AlreadyConfirmed
                        ? "已是相同且已确认的目标文件；未重复安装或轮换回退槽。"
                        : "UFU1 更新成功：实际组件与原始 ATSHA PASS 验收通过，已持久确认。";
                    AppendLog($"{StatusText.Text}\n操作记录：{result.ManifestPath}", force: true);
                    OperatorErrorText.RecordDiagnostic($"Firmware result: version=0x{result.RunningFirmwareVersion:X8}; authentication={result.Authentication.RawVerdict}; allowed={result.Authentication.ControlAllowed}");
                    _backend.Notify(owner, $"{StatusText.Text}\n运行固件：{Ufw2Package.FormatFirmwareVersion(result.RunningFirmwareVersion)}\n" +
                        $"认证：原始 ATSHA PASS\n操作记录：{result.ManifestPath}", System.Windows.MessageBoxImage.Information);
                }
                catch (OperationCanceledException)
                {
                    StatusText.Text = "更新准备已取消；尚未派发 UFU1 更新进程。";
                    AppendLog(StatusText.Text, force: true);
                }
                catch (Exception error)
                {
                    // Update exceptions carry their own display text; every other error is
                    // formatted generically.
                    StatusText.Text = "更新失败：" + (error is CC3DUfuUpdateException known
                        ? known.DisplayText
                        : FirmwareUpdateErrorText.Format(error));
                    AppendLog(StatusText.Text, force: true);
                    _backend.Notify(owner, StatusText.Text, System.Windows.MessageBoxImage.Error);
                }
            }
            finally
            {
                // Keeps the outcome text so the final message is that text plus an optional note
                // that the connection was not restored.
                string failedMessage = StatusText.Text;
                bool reconnectFailed = false;
                // Repeated here so early returns and failures also enter Finishing and disable
                // cancel.
                BeginFinishing();
                lock (_progressGate)
                    _activeRun = 0;
                try
                {
                    // A failing Dispose is recorded but does not stop the release steps that
                    // follow.
                    try { _service?.Dispose(); }
                    catch (Exception error) { RecordCleanupError("updater dispose", error); }
                    _service = null;
                    _updateCancellation?.Dispose();
                    _updateCancellation = null;
                    bool maintenanceReleased = false;
                    try
                    {
                        suppression?.Dispose();
                        maintenanceReleased = true;
                    }
                    catch (Exception error)
                    {
                        // Do not reconnect while the driver still has a maintenance
                        // open.
                        reconnectFailed = deviceReleased;
                        RecordCleanupError("maintenance release", error);
                    }
                    if (deviceReleased && maintenanceReleased)
                    {
                        try
                        {
                            // The reconnect gets its own 15-second token, because the update's
                            // token has already been disposed.
                            using var reconnect = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                            bool connected = await _backend.ReconnectAsync(path, reconnect.Token);
                            reconnectFailed = !connected;
                            AppendLog(connected
                                    ? "业务板卡连接已恢复。"
                                    : "业务板卡连接未恢复；请保持设备供电，先核对操作记录中的原事务状态。",
                                force: true,
                                displayMessage: connected
                                    ? "控制器连接已恢复。"
                                    : "控制器尚未重新连接，请保持供电并先核对原事务记录。");
                        }
                        catch (Exception error)
                        {
                            reconnectFailed = true;
                            RecordCleanupError("business reconnect", error);
                        }
                    }
                }
                finally
                {
                    // The nested finally releases the lease and the flags even if an earlier
                    // cleanup step throws.
                    try { operation?.Dispose(); }
                    catch (Exception error) { RecordCleanupError("operation release", error); }
                    Volatile.Write(ref _anyCommitCritical, 0);
                    Volatile.Write(ref _anyUpdateFinishing, 0);
                    // The running flag is cleared last, after the critical and finishing flags.
                    Volatile.Write(ref _anyUpdateRunning, 0);
                    (owner as SystemParametersDialog)?.SetFirmwareUpdateRunning(false);
                    SetRunningUi(false);
                    StatusText.Text = failedMessage + (reconnectFailed ? " " + FirmwareUpdateErrorText.ConnectionNotRestored : string.Empty);
                    // Runs after the flag is cleared; before that the refresh would do nothing.
                    try { await RefreshBoardsAndStatusAsync(); }
                    catch (Exception error) { RecordCleanupError("board list refresh", error); }
                }
            }
        }

        /// <summary>
        /// Records a cleanup failure and swallows any error of its own, so cleanup keeps going and
        /// the original outcome is kept.
        /// </summary>
        private void RecordCleanupError(string stage, Exception error)
        {
            try
            {
                OperatorErrorText.RecordDiagnostic("Firmware cleanup (" + stage + "): " + error);
                AppendLog("控制器连接恢复未完成，请保留原目标与操作记录核对状态。", force: true);
            }
            catch
            {
                // This cleanup path must never raise a replacement exception.
            }
        }

        /// <summary>
        /// Acts only in Running with a live token that is not already cancelled. It refuses while
        /// either the shared flag or the session reports a critical commit. The button is then
        /// disabled so cancel cannot be requested twice.
        /// </summary>
        private void CancelUpdate_OnClick(object sender, RoutedEventArgs e)
        {
            if (_phase != UpdatePhase.Running || _updateCancellation is null || _updateCancellation.IsCancellationRequested)
                return;
            if (IsAnyCommitCritical || (_service?.IsCommitCritical ?? false))
            {
                ShowWarning("固件正在写入设备，当前不能取消。请保持设备供电并等待完成。", System.Windows.Window.GetWindow(this));
                return;
            }
            CancelUpdateButton.IsEnabled = false;
            StatusText.Text = "正在安全取消……";
            _updateCancellation?.Cancel();
        }

        /// <summary>
        /// Runs on the UI thread and checks the run again, because a queued call may arrive after
        /// the run ended. A terminal report enters Finishing, which keeps cancel disabled from then
        /// on.
        /// </summary>
        private void OnProgress(int run, CC3DFirmwareUpdateProgress progress)
        {
            lock (_progressGate)
            {
                if (_activeRun != run || !IsAnyUpdateRunning)
                    return;
                // An asynchronous progress delivery can otherwise overwrite
                // the permanent Finishing commit-critical marker.
                if (_phase == UpdatePhase.Finishing && !IsTerminal(progress))
                    return;
            }
            if (IsTerminal(progress))
                BeginFinishing();

            bool commitCritical = progress.CommitIsCritical ||
                                  progress.Stage == CC3DFirmwareUpdateStage.Committing;
            Volatile.Write(ref _anyCommitCritical, commitCritical ? 1 : 0);
            CancelUpdateButton.IsEnabled = _phase == UpdatePhase.Running && !commitCritical;
            StatusText.Text = ProgressText(progress);
            // Percent of confirmed chunks, capped at 99: 120 of 200 chunks gives 60, and 200 of
            // 200 still shows 99 until the success path fills the bar.
            if (progress.TotalChunks > 0)
            {
                UpdateProgress.IsIndeterminate = false;
                UpdateProgress.Value = Math.Clamp(
                    progress.ConfirmedChunks * 100.0 / progress.TotalChunks, 0.0, 99.0);
            }
            else
            {
                // With no chunk count the bar is indeterminate, except for Completed and Failed.
                UpdateProgress.IsIndeterminate = progress.Stage is not CC3DFirmwareUpdateStage.Completed
                    and not CC3DFirmwareUpdateStage.Failed;
            }
            // Logs on every stage change, and otherwise at chunk counts divisible by 50 and at the
            // last chunk. With 200 chunks that is 0, 50, 100, 150 and 200. When no chunk count is
            // known, every report is logged.
            bool everyInterval = progress.TotalChunks == 0 ||
                                 progress.ConfirmedChunks == progress.TotalChunks ||
                                 progress.ConfirmedChunks % 50 == 0;
            if (_lastLoggedStage != progress.Stage || everyInterval)
                AppendLog(progress.Message, true, ProgressText(progress));
            _lastLoggedStage = progress.Stage;
        }

        /// <summary>
        /// The phase is set under the gate because progress reports read it. Start and Refresh also
        /// stay off during a status refresh, and the factory button stays off while its dialog is
        /// opening. Starting resets the bar to indeterminate and clears the log.
        /// </summary>
        private void SetRunningUi(bool running)
        {
            lock (_progressGate)
                _phase = running ? UpdatePhase.Running : UpdatePhase.Idle;
            StartButton.IsEnabled = !running && !_refreshingStatuses;
            RefreshBoardsButton.IsEnabled = !running && !_refreshingStatuses;
            BrowsePackageButton.IsEnabled = !running;
            FactoryMaintenanceButton.IsEnabled = !running && !_factoryDialogOpening;
            BoardCombo.IsEnabled = !running;
            PackagePathText.IsEnabled = !running;
            CancelUpdateButton.IsEnabled = running;
            if (running)
            {
                UpdateProgress.Value = 0;
                UpdateProgress.IsIndeterminate = true;
                LogText.Clear();
            }
            else
            {
                UpdateProgress.IsIndeterminate = false;
            }
        }

        private static bool IsTerminal(CC3DFirmwareUpdateProgress progress)
            => progress.Stage is CC3DFirmwareUpdateStage.Completed or CC3DFirmwareUpdateStage.Failed;

        /// <summary>
        /// Entering Finishing is one-way until SetRunningUi(false). It also raises the shared
        /// finishing flag.
        /// </summary>
        private void BeginFinishing()
        {
            lock (_progressGate)
                _phase = UpdatePhase.Finishing;
            Volatile.Write(ref _anyUpdateFinishing, 1);
            CancelUpdateButton.IsEnabled = false;
        }

        /// <summary>
        /// Writes only when force is true and the message is not blank. The full message goes to
        /// the diagnostic record, while the optional display text is shown with a timestamp.
        /// </summary>
        private void AppendLog(string message, bool force, string? displayMessage = null)
        {
            if (!force || string.IsNullOrWhiteSpace(message))
                return;
            OperatorErrorText.RecordDiagnostic(message);
            string visible = displayMessage ?? message;
            LogText.AppendText($"[{DateTime.Now:HH:mm:ss}] {visible}{Environment.NewLine}");
            LogText.ScrollToEnd();
        }

        /// <summary>
        /// A report with a ProgressUnit uses its own message unchanged. Otherwise each stage has
        /// fixed text, and the transfer percent is rounded to a whole number, so 1 of 3 chunks
        /// shows 33%.
        /// </summary>
        private static string ProgressText(CC3DFirmwareUpdateProgress progress)
        {
            if (progress.ProgressUnit is not null)
                return progress.Message;
            return progress.Stage switch
            {
                CC3DFirmwareUpdateStage.ValidatingPackage => "正在验证固件包…",
                CC3DFirmwareUpdateStage.AcquiringChannel => "正在连接控制器…",
                CC3DFirmwareUpdateStage.IdentifyingRuntime => "正在读取设备版本…",
                CC3DFirmwareUpdateStage.EnteringBootloader => "正在准备设备更新…",
                CC3DFirmwareUpdateStage.PreparingSd => "正在准备设备存储…",
                CC3DFirmwareUpdateStage.BeginningTransfer => "正在准备传输固件…",
                CC3DFirmwareUpdateStage.TransferringData => progress.TotalChunks > 0
                    ? $"正在传输固件：{progress.ConfirmedChunks * 100.0 / progress.TotalChunks:0}%"
                    : "正在传输固件…",
                CC3DFirmwareUpdateStage.Committing => "正在写入固件，请保持设备供电并等待完成。",
                CC3DFirmwareUpdateStage.VerifyingRuntime => "正在验证更新结果…",
                CC3DFirmwareUpdateStage.RestartingFpga => "正在重新启动控制器…",
                CC3DFirmwareUpdateStage.WaitingForReenumeration => "正在等待控制器重新连接…",
                CC3DFirmwareUpdateStage.WritingAudit => "正在保存更新记录…",
                CC3DFirmwareUpdateStage.Completed => "固件更新完成。",
                CC3DFirmwareUpdateStage.Failed => "固件更新未完成，请检查设备连接和固件包。",
                _ => "正在更新固件，请保持设备供电。"
            };
        }

        /// <summary>
        /// Every warning is passed through the operator display formatting before the backend shows
        /// it.
        /// </summary>
        private void ShowWarning(string message, System.Windows.Window? owner)
            => _backend.Notify(owner, OperatorErrorText.ForDisplay(message), MessageBoxImage.Warning);
    }
}
