/*
 * A WPF dialog that runs factory SD-card maintenance against one device. Read-only queries
 * (status, probe, record, blank check) run straight away. Writes (clear, resume, initialize) first
 * need a review step: it reads the current status, builds a plan and shows the target for the
 * operator to confirm. Every run passes through RunAsync, which claims a shared factory activity,
 * hands the request to the backend with a progress sink and a finishing callback, and resets all
 * run state in its finally block. Flags that background callbacks also touch are guarded by _gate,
 * and a per-run number lets updates from an ended run be dropped.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window.SystemParameters;

public partial class FactoryMaintenanceDialog : System.Windows.Window
{
    private readonly FirmwareUpdateTarget _target;
    private readonly FactoryMaintenanceViewBackend _backend;
    /// <summary>
    /// Optional callback that gets true when a run starts and false when it ends.
    /// </summary>
    private readonly Action<bool>? _ownerBusy;
    /// <summary>
    /// Guards the run flags, _active and the cancellation source, which progress and finishing
    /// callbacks may read or write off the UI thread.
    /// </summary>
    private readonly object _gate = new();
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Activity claimed for the current run; Finishing and SetCritical are forwarded to it while
    /// _gate is held.
    /// </summary>
    private FirmwareUpdateParametersView.FactoryMaintenanceActivity? _activity;
    private bool _running;
    /// <summary>
    /// Set once progress reports a critical commit; from then until the run ends, cancel and close
    /// are refused.
    /// </summary>
    private bool _critical;
    private bool _finishing;
    /// <summary>
    /// Records that a close was asked for during a cancellable run; RunAsync closes the window in
    /// its finally block.
    /// </summary>
    private bool _closePending;
    /// <summary>
    /// Incremented once per run to give it a number; _active holds the number of the live run, or 0
    /// when idle.
    /// </summary>
    private int _generation;
    private int _active;
    /// <summary>
    /// Package and verifier are stored together, and only after the signature check passes in
    /// InspectPackage.
    /// </summary>
    private UfuPackage? _package;
    private IUfw2SignatureVerifier? _verifier;
    /// <summary>
    /// Result of the last review; ExecuteReviewedAsync refuses to run without it, and any change of
    /// options or package clears it.
    /// </summary>
    private ReviewedOperation? _review;

    internal FactoryMaintenanceDialog(
        FirmwareUpdateTarget target,
        FactoryMaintenanceViewBackend backend,
        Action<bool>? ownerBusy = null)
    {
        // Both the target and a non-blank device path are required, because every request is sent
        // to that path.
        _target = target ?? throw new ArgumentNullException(nameof(target));
        if (string.IsNullOrWhiteSpace(target.DevicePath))
            throw new ArgumentException(
                "Device path is required.",
                nameof(target));

        _backend = backend ?? throw new ArgumentNullException(nameof(backend));
        _ownerBusy = ownerBusy;

        InitializeComponent();
        TargetText.Text = "目标：" + target.Name;
        // Routes window closing through TryRequestClose so a close can be refused or deferred
        // while a run is active.
        Closing += OnClosing;
        RefreshOptions();
    }

    /// <summary>
    /// Only these three operations change the card; ReadAsync rejects them, so they can run only
    /// through a review.
    /// </summary>
    internal static bool IsWrite(CC3DFactoryOperation operation) =>
        operation is CC3DFactoryOperation.SdClear
            or CC3DFactoryOperation.SdResume
            or CC3DFactoryOperation.SdInitialize;

    /// <summary>
    /// Index 1 maps to resume and 2 to initialize; any other index, including -1 for no selection,
    /// falls back to SdClear.
    /// </summary>
    internal CC3DFactoryOperation SelectedOperation =>
        OperationCombo.SelectedIndex switch
        {
            1 => CC3DFactoryOperation.SdResume,
            2 => CC3DFactoryOperation.SdInitialize,
            _ => CC3DFactoryOperation.SdClear
        };

    /// <summary>
    /// Initialize always uses scope 1; otherwise ScopeCombo index 1 gives 2, so a clear with index
    /// 1 yields 2u, and every other index gives 1.
    /// </summary>
    internal uint SelectedScope =>
        SelectedOperation is CC3DFactoryOperation.SdInitialize
            ? 1u
            : ScopeCombo.SelectedIndex == 1 ? 2u : 1u;

    internal bool Running { get { lock (_gate) return _running; } }
    internal bool CommitCritical { get { lock (_gate) return _critical; } }
    internal bool Finishing { get { lock (_gate) return _finishing; } }

    private void OptionsChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire during InitializeComponent, before ReviewPanel is assigned.
        if (ReviewPanel is null) return;
        // A change of operation or scope invalidates any earlier review.
        _review = null;
        ReviewPanel.Visibility = Visibility.Collapsed;
        RefreshOptions();
    }

    private void RefreshOptions()
    {
        bool idle = !Running;
        bool metadata = SelectedOperation is CC3DFactoryOperation.SdInitialize;
        // Initialize has a fixed scope and needs no package, so the scope combo is disabled and
        // the package panel is hidden.
        ScopeCombo.IsEnabled = idle && !metadata;
        OperationCombo.IsEnabled = idle;
        PackagePanel.Visibility = metadata ? Visibility.Collapsed : Visibility.Visible;
        ChoosePackageButton.IsEnabled = ReviewButton.IsEnabled =
            ReadStatusButton.IsEnabled = BlankCheckButton.IsEnabled =
            ProbeButton.IsEnabled = RecordButton.IsEnabled = idle;
        ExecuteButton.IsEnabled = idle && _review is not null;
        // Cancel is possible only while a run is live and before the critical or finishing phase.
        CancelButton.IsEnabled = Running && !CommitCritical && !Finishing;
        CancelButton.Content = "取消查询 / 准备";
        // Close stays enabled during a cancellable run because OnClosing turns the close into a
        // cancel plus a deferred close.
        CloseButton.IsEnabled = !CommitCritical && !Finishing;

        OperationHint.Text = metadata
            ? "重建固定位置的 SD 元数据，无需固件包。"
            : SelectedOperation is CC3DFactoryOperation.SdResume
                ? "读取原维护记录，核对同一卡及同一签名包后继续。"
                : SelectedScope == 2
                    ? "整卡清除会删除 SD 卡上的全部用户数据。"
                    : "仅清除协议指定的固定升级区。";
    }

    /// <summary>
    /// These handlers use async void; RunAsync catches its own failures, so nothing escapes to the
    /// dispatcher from these read operations.
    /// </summary>
    private async void ReadStatus_Click(object sender, RoutedEventArgs e) =>
        await ReadAsync(CC3DFactoryOperation.Status);

    private async void Probe_Click(object sender, RoutedEventArgs e) =>
        await ReadAsync(CC3DFactoryOperation.SdProbe);

    private async void Record_Click(object sender, RoutedEventArgs e) =>
        await ReadAsync(CC3DFactoryOperation.SdRecord);

    private async void BlankCheck_Click(object sender, RoutedEventArgs e) =>
        await ReadAsync(CC3DFactoryOperation.BlankCheck);

    private async void Review_Click(object sender, RoutedEventArgs e) =>
        await ReviewAsync();

    private async void Execute_Click(object sender, RoutedEventArgs e) =>
        await ExecuteReviewedAsync();

    private void Cancel_Click(object sender, RoutedEventArgs e) => CancelCurrent();
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void ChoosePackage_Click(object sender, RoutedEventArgs e)
    {
        if (Running) return;
        // A null path means the operator picked nothing, and the current package is then kept.
        string? path = _backend.ChoosePackage(this);
        if (path is not null) InspectPackage(path);
    }

    internal void InspectPackage(string path)
    {
        if (Running) return;

        // Everything is cleared before loading, so a failed load leaves no usable package and no
        // stale review.
        _package = null;
        _verifier = null;
        _review = null;
        ReviewPanel.Visibility = Visibility.Collapsed;
        try
        {
            var package = UfuPackage.Load(path);
            // Only the "ufp" kind is accepted; any other kind is rejected and reported through
            // ShowFailure.
            if (package.Kind != "ufp")
                throw new InvalidDataException("此操作需要完整签名 .ufp 包。");
            var verifier = _backend.CreateVerifier();
            package.RequireTrustedSignature(verifier);
            // Reached only if RequireTrustedSignature returned without throwing.
            _package = package;
            _verifier = verifier;
            PackageText.Text = Path.GetFileName(path) + " · 签名通过";
        }
        catch (Exception ex)
        {
            PackageText.Text = "未载入可用签名包。";
            ShowFailure(ex);
        }
        RefreshOptions();
    }

    internal Task<CC3DFactoryResult?> ReadAsync(CC3DFactoryOperation operation)
    {
        if (IsWrite(operation))
            throw new ArgumentException(
                "Use a reviewed operation for mutations.",
                nameof(operation));
        // Record and blank check always use scope 1, while status and probe follow the selected
        // scope.
        uint scope = operation is CC3DFactoryOperation.SdRecord or CC3DFactoryOperation.BlankCheck
            ? 1u
            : SelectedScope;
        return RunAsync(new CC3DFactoryRequest
        {
            Operation = operation,
            DevicePath = _target.DevicePath,
            Scope = scope
        });
    }

    internal async Task ReviewAsync()
    {
        // Selection and package are captured before the await so that changes made during the
        // status read can be detected afterwards.
        if (Running) return;
        var operation = SelectedOperation;
        uint scope = SelectedScope;
        var package = _package;
        var verifier = _verifier;
        _review = null;
        ReviewPanel.Visibility = Visibility.Collapsed;
        if (operation is not CC3DFactoryOperation.SdInitialize &&
            package is null)
        {
            StatusText.Text = "请先选择签名 .ufp 包。";
            return;
        }

        // The review performs a fresh status read, and the plan is built from that observed
        // snapshot.
        var observed = await RunAsync(new CC3DFactoryRequest
        {
            Operation = CC3DFactoryOperation.Status,
            DevicePath = _target.DevicePath,
            Scope = scope
        });
        // Null means the read failed, was cancelled or could not start. If the operation, scope or
        // package instance changed meanwhile, the result is dropped and no review is shown.
        if (observed is null || operation != SelectedOperation ||
            scope != SelectedScope || !ReferenceEquals(package, _package))
        {
            return;
        }

        try
        {
            // The plan gets the package only for non-initialize operations and a resume flag only
            // for SdResume; if it throws, no review is stored.
            var plan = CC3DFactoryPlan.FromSnapshot(
                observed,
                _target.DevicePath,
                scope,
                operation is CC3DFactoryOperation.SdInitialize
                    ? null
                    : package,
                operation is CC3DFactoryOperation.SdResume);
            _review = new ReviewedOperation(
                operation,
                scope,
                package,
                verifier,
                plan);
            string phase = OperationName(operation);
            string target = operation is CC3DFactoryOperation.SdInitialize
                ? "固定位置元数据"
                : scope == 2u
                    ? "整张 SD 卡（全部用户数据）"
                    : "固定升级区";
            // package! is safe here because any non-initialize operation returned early above when
            // package was null.
            ReviewText.Text =
                $"目标：{_target.Name}\n操作：{phase}\n范围：{target}\n卡片 CID：{plan.Cid}" +
                (operation is CC3DFactoryOperation.SdInitialize
                    ? ""
                    : "\n签名包 SHA-256：" + package!.Sha256);
            ReviewPanel.Visibility = Visibility.Visible;
            StatusText.Text = "已读取当前卡信息。核对以上目标、范围和操作后执行。";
        }
        catch (Exception ex)
        {
            ShowFailure(ex);
        }
        RefreshOptions();
    }

    internal async Task ExecuteReviewedAsync()
    {
        if (Running) return;
        var review = _review;
        // The review must still match the current operation, scope and the same package instance.
        if (review is null ||
            review.Operation != SelectedOperation ||
            review.Scope != SelectedScope ||
            !ReferenceEquals(review.Package, _package))
        {
            StatusText.Text = "请先核对当前目标与操作。";
            return;
        }
        // If the backend denies permission, nothing runs and the review is kept.
        if (!_backend.EnsurePermission(this)) return;
        // The review is consumed before running, so a plan can be executed at most once per
        // review.
        _review = null;
        ReviewPanel.Visibility = Visibility.Collapsed;
        await RunAsync(new CC3DFactoryRequest
        {
            Operation = review.Operation,
            DevicePath = _target.DevicePath,
            Scope = review.Scope,
            Package = review.Operation == CC3DFactoryOperation.SdInitialize
                ? null
                : review.Package,
            SignatureVerifier = review.Verifier,
            Plan = review.Plan
        });
    }

    internal void CancelCurrent()
    {
        // Checking and cancelling under the lock keeps AcceptProgress from marking the run
        // critical between the check and the Cancel call.
        lock (_gate)
        {
            if (!_running || _critical || _finishing || _cancellation is null)
                return;
            _cancellation.Cancel();
        }
        StatusText.Text = "正在取消查询 / 维护准备。";
        CancelButton.IsEnabled = false;
    }

    /// <summary>
    /// Returns true only when nothing is running. Otherwise it returns false: either refused during
    /// the critical or finishing phase, or deferred by setting _closePending and cancelling.
    /// </summary>
    internal bool TryRequestClose()
    {
        lock (_gate)
        {
            if (!_running) return true;
            if (_critical || _finishing) return false;
            _closePending = true;
        }
        CancelCurrent();
        return false;
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!TryRequestClose()) e.Cancel = true;
    }

    private async Task<CC3DFactoryResult?> RunAsync(CC3DFactoryRequest request)
    {
        // Only one run at a time; callers treat null as "no result".
        if (Running) return null;
        var activity = FirmwareUpdateParametersView.TryBeginFactoryActivity();
        if (activity is null) // Another bounded owner entered first.
        {
            StatusText.Text = "另一维护操作正在执行或收尾。";
            return null;
        }
        // The run number ties the progress sink, the finishing callback and the dispatcher updates
        // to this run.
        int run = ++_generation;
        lock (_gate)
        {
            _activity = activity;
            _active = run;
            _running = true;
            _critical = _finishing = false;
            // Each run gets its own cancellation source, which is disposed in finally.
            _cancellation = new CancellationTokenSource();
        }
        RefreshOptions();
        StageProgress.IsIndeterminate = true;
        StageProgress.Value = 0;
        StageText.Text = "";
        StatusText.Text = IsWrite(request.Operation) ? "正在准备维护。" : "正在读取。";

        try
        {
            _ownerBusy?.Invoke(true);
            // The backend receives a sink tagged with this run and a callback it may invoke to
            // enter the finishing phase early.
            var result = await _backend.ExecuteAsync(
                request,
                new ProgressSink(this, run),
                () => BeginFinishing(run),
                _cancellation!.Token);
            // A null result is treated as a failure and reported through ShowFailure.
            if (result is null)
                throw new InvalidDataException("维护没有返回可核对的结果。");
            StageProgress.IsIndeterminate = false;
            StageProgress.Value = 100;
            StatusText.Text = IsWrite(request.Operation)
                ? OperationName(request.Operation) + "已完成。" : "读取结束。";
            if (!string.IsNullOrWhiteSpace(_backend.CleanupNote))
                StatusText.Text += " " + _backend.CleanupNote;
            StageText.Text = "";
            // A default JsonElement has ValueKind Undefined, so an absent snapshot or completion
            // is shown as empty.
            DetailText.Text = result.Snapshot.ValueKind == System.Text.Json.JsonValueKind.Undefined
                ? ""
                : result.Snapshot.ToString();
            if (result.Completion.ValueKind != System.Text.Json.JsonValueKind.Undefined)
                DetailText.Text += "\n" + result.Completion;
            DetailText.Text += "\n操作记录：" + result.ManifestPath;
            SnapshotText.Text = Summarize(result);
            return result;
        }
        catch (OperationCanceledException) when (_cancellation!.IsCancellationRequested)
        {
            StatusText.Text = IsWrite(request.Operation) ? "维护准备已取消。" : "查询已取消。";
            return null;
        }
        catch (Exception ex)
        {
            ShowFailure(ex);
            return null;
        }
        finally
        {
            // Marks finishing even if the backend never called the callback; _active still equals
            // run at this point, so the call takes effect.
            BeginFinishing(run);
            lock (_gate)
            {
                // Resetting _active first makes queued dispatcher actions and late progress for
                // this run return without effect.
                _active = 0;
                _cancellation!.Dispose();
                _cancellation = null;
            }
            activity.Dispose();
            lock (_gate)
            {
                _activity = null;
                _running = _critical = _finishing = false;
            }
            _ownerBusy?.Invoke(false);
            StageProgress.IsIndeterminate = false;
            RefreshOptions();
            // The deferred close runs OnClosing again, and since _running is now false,
            // TryRequestClose allows it.
            if (_closePending && IsVisible) Close();
        }
    }

    private void BeginFinishing(int run)
    {
        lock (_gate)
        {
            // Calls tagged with an earlier run number are ignored.
            if (_active != run) return;
            _finishing = true;
            _activity?.Finishing();
        }
        // The backend may call this from another thread, so the refresh is posted to the
        // dispatcher.
        UpdateOnDispatcher(run, RefreshOptions);
    }

    private void AcceptProgress(int run, CC3DFactoryProgress progress)
    {
        lock (_gate)
        {
            // Progress that arrives after finishing began, or from another run, is discarded.
            if (_active != run || _finishing) return;
            if (progress.CommitIsCritical)
            {
                // The critical flag stays set until the finally block of RunAsync clears it.
                _critical = true;
                _activity?.SetCritical();
            }
        }
        UpdateOnDispatcher(run, () =>
        {
            // Checked again because this action may run after finishing began.
            if (Finishing) return;
            StatusText.Text = progress.Message;
            StageProgress.IsIndeterminate = progress.Total == 0;
            // For Done 50 and Total 200 this gives 25. Values are clamped to 99, so 100 appears
            // only on success, and a Total of 0 makes the bar indeterminate.
            StageProgress.Value = progress.Total == 0
                ? 0 : Math.Clamp(progress.Done * 100.0 / progress.Total, 0, 99);
            // Known unit names are translated; any other unit is shown as given.
            string unit = progress.Unit == "sectors" ? "扇区"
                : progress.Unit == "bytes" ? "字节" : progress.Unit;
            StageText.Text = progress.Total > 0
                ? $"当前阶段：{progress.Done:N0} / {progress.Total:N0} {unit}" : "";
            RefreshOptions();
        });
    }

    private void UpdateOnDispatcher(int run, Action action)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() =>
            {
                // Checked at execution time, because the run may have ended between posting and
                // running.
                lock (_gate) { if (_active != run) return; }
                action();
            });
        }
        else
        {
            lock (_gate) { if (_active != run) return; }
            action();
        }
    }

    private void ShowFailure(Exception error)
    {
        // The full exception goes to the diagnostic record, while the status line shows only the
        // message formatted for display.
        OperatorErrorText.RecordDiagnostic("Factory maintenance: " + error);
        StatusText.Text = OperatorErrorText.ForDisplay(error.Message);
        if (error is CC3DFactoryException fe && !string.IsNullOrEmpty(fe.ManifestPath))
            DetailText.Text = "操作记录：" + fe.ManifestPath;
    }

    private static string OperationName(CC3DFactoryOperation operation) => operation switch
    {
        CC3DFactoryOperation.SdClear => "清除",
        CC3DFactoryOperation.SdResume => "继续清除",
        CC3DFactoryOperation.SdInitialize => "初始化元数据",
        _ => "查询"
    };

    private static string Summarize(CC3DFactoryResult result)
    {
        // For a blank check, first_bad equal to uint.MaxValue is read as a blank region; any other
        // value means data is present.
        if (result.Operation == CC3DFactoryOperation.BlankCheck &&
            result.Completion.ValueKind == System.Text.Json.JsonValueKind.Object &&
            result.Completion.TryGetProperty("first_bad", out var first) &&
            first.TryGetUInt32(out uint firstBad))
        {
            return firstBad == uint.MaxValue
                ? "固件区域为空白。"
                : "固件区域存在数据。";
        }
        if (result.Snapshot.ValueKind == System.Text.Json.JsonValueKind.Object &&
            result.Snapshot.TryGetProperty("probe", out var probe) &&
            probe.ValueKind == System.Text.Json.JsonValueKind.Object &&
            probe.TryGetProperty("cid", out var cid) &&
            cid.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            // For a status read, the summary is flagged partial when status, transport or record
            // is missing, or carries a non-null error.
            bool partial = result.Operation == CC3DFactoryOperation.Status &&
                (!HasObject(result.Snapshot, "status") ||
                 !HasObject(result.Snapshot, "transport") ||
                 !HasObject(result.Snapshot, "record"));
            return "卡片 CID：" + cid.GetString() +
                (partial ? "\n部分维护信息未读取，请查看诊断记录。" : "");
        }
        // If no CID was found, only a record read that holds a valid record counts as success.
        return result.Operation == CC3DFactoryOperation.SdRecord &&
               HasObject(result.Snapshot, "record")
            ? "维护记录已读取。"
            : "未读到完整维护信息，请查看诊断记录。";
    }

    /// <summary>
    /// True only if the named property is an object and has no error property, or its error is
    /// null.
    /// </summary>
    private static bool HasObject(
        System.Text.Json.JsonElement parent,
        string name) =>
        parent.ValueKind == System.Text.Json.JsonValueKind.Object &&
        parent.TryGetProperty(name, out var value) &&
        value.ValueKind == System.Text.Json.JsonValueKind.Object &&
        (!value.TryGetProperty("error", out var error) ||
         error.ValueKind == System.Text.Json.JsonValueKind.Null);

    /// <summary>
    /// Binds the run number to each report, so AcceptProgress can drop reports from a run that has
    /// ended.
    /// </summary>
    private sealed class ProgressSink : IProgress<CC3DFactoryProgress>
    {
        private readonly FactoryMaintenanceDialog _owner;
        private readonly int _run;

        internal ProgressSink(FactoryMaintenanceDialog owner, int run)
        {
            _owner = owner;
            _run = run;
        }

        public void Report(CC3DFactoryProgress value) =>
            _owner.AcceptProgress(_run, value);
    }

    /// <summary>
    /// Holds what the operator reviewed; the plan and verifier are passed unchanged to the execute
    /// request.
    /// </summary>
    private sealed record ReviewedOperation(
        CC3DFactoryOperation Operation,
        uint Scope,
        UfuPackage? Package,
        IUfw2SignatureVerifier? Verifier,
        CC3DFactoryPlan Plan);
}
