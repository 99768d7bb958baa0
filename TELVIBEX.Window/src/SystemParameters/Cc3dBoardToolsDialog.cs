/*
 * A WPF dialog that drives one board-tools session per button press against the board that was
 * active and live when it opened. Each action packs its work as a lambda and passes it to Start,
 * which runs it through the captured Execute delegate. That delegate rechecks the board's
 * identity, serial and device path before, during and after the session. A 30-second timeout
 * applies, and only one action runs at a time, guarded by _busy. Date-text resources are first
 * saved as a draft file on this computer. They reach the board only through SendAndArm, which
 * keeps a separate upload record until arming is confirmed. Closing the window while busy is
 * deferred until the running operation ends.
 */
#nullable enable
using System;
using System.ComponentModel;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Laser.Protocol.SOLROVIA;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>CC3D 板卡工具。</summary>
internal sealed partial class Cc3dBoardToolsDialog : System.Windows.Window
{
    private readonly TextBlock _status, _rtc, _offline, _pdm;
    private readonly ComboBox _slot, _channel, _table, _node;
    private readonly TextBox _limit, _divider, _raw;
    private readonly TabControl _tabs;
    private CancellationTokenSource? _cancellation;
    private bool _busy, _closeAfterOperation;
    /// <summary>
    /// Runs an operation inside a board session; the bool asks the session to arm offline mode. It
    /// comes from CreateTarget, which binds it to one specific board.
    /// </summary>
    private readonly Func<Func<CC3DBoardToolsSession, CancellationToken, Task>, bool, CancellationToken, Task> _execute;
    internal Task? PendingOperation { get; private set; }
    /// <summary>
    /// Per-board draft file path, or null when no local app-data directory exists; the upload
    /// record path is derived from it.
    /// </summary>
    private readonly string? _draftPath;
    /// <summary>
    /// _dateDraft is the saved draft not yet sent. _pendingDateUpload is a draft whose upload
    /// started but was never confirmed by a successful arm.
    /// </summary>
    private Cc3dDateResourceDraft? _dateDraft, _pendingDateUpload;
    /// <summary>
    /// Set when the upload record exists but cannot be read; SendAndArm then refuses to send
    /// anything until it is recovered.
    /// </summary>
    private bool _unreadableDateUpload;
    private string? UploadPath => string.IsNullOrWhiteSpace(_draftPath) ? null : _draftPath + ".upload.json";
    private Button? _recoverDraftButton, _discardDraftButton;
    private readonly TextBlock _draftSummary;
    private readonly ComboBox _textSlot, _dateTaskSlot;
    private readonly CheckBox _keepDateLayout;
    /// <summary>
    /// Copy of the header last read from the board. It may be merged into a new resource only for
    /// the slot stored in _dateLayoutSlot.
    /// </summary>
    private byte[]? _dateLayoutTemplate;
    private int _dateLayoutSlot;
    private readonly ComboBox _dateFormat;
    private readonly TextBox _dateTemplate, _datePrefix, _dateSuffix, _dateHeight, _dateField;
    private readonly TextBlock _dateSample, _dateCurrent;

    /// <summary>
    /// Resolving the target first means construction throws InvalidOperationException when no live
    /// SOLROVIA board is active.
    /// </summary>
    public Cc3dBoardToolsDialog() : this(CreateTarget()) { }
    private Cc3dBoardToolsDialog(BoardTarget target) : this(target.Execute, target.DraftPath) { }
    internal static SOLROVIALaserHardwareService ActiveService()
    {
        var service = TELVIBEX.Laser.Protocol.LaserHardwareServiceFactory.BoardManager.ActiveBoard?.Service as SOLROVIALaserHardwareService;
        // Only a live SOLROVIA service is accepted; otherwise the dialog can't be constructed.
        return service is { IsConnectedLive: true } ? service
            : throw new InvalidOperationException("未连接可用的 CC3D 板卡。");
    }

    private void SelectSlot()
    {
        // Choices fills the boxes with boxed ints, so the value must be unboxed as int before it
        // is converted to uint.
        var slot = (uint)(int)_slot.SelectedItem;
        Start(async (s, ct) => ShowSelection(await s.SelectOfflineSlotAsync(slot, ct)));
    }

    private void SetWorkLimit()
    {
        // Negative values and thousands separators fail this parse, so only plain non-negative
        // integers reach the board; after writing, the offline state is read back for display.
        if (!uint.TryParse(_limit.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out uint limit))
        { _status.Text = "请输入有效的非负整数。"; return; }
        Start(async (s, ct) => { await s.SetOfflineWorkLimitAsync(limit, ct); await ReadOffline(s, ct); });
    }

    private void ReadPdm()
    {
        ushort channel = (ushort)(int)_channel.SelectedItem;
        Start(async (s, ct) => ShowPdm(await s.ReadPdmAsync(channel, ct)));
    }

    private void SetPdm()
    {
        // Zero is rejected along with parse failures, so the accepted divider range is 1 to 65535.
        if (!ushort.TryParse(_divider.Text, out ushort divider) || divider == 0)
        { _status.Text = "分频值应为 1–65535。"; return; }
        ushort channel = (ushort)(int)_channel.SelectedItem;
        Start(async (s, ct) => ShowPdm(await s.SetPdmAsync(channel, divider, ct)));
    }

    private void SetNode()
    {
        // The raw code is range-checked here, before any session is opened: -1 or 1024 is
        // rejected, while 0 and 1023 pass.
        if (!int.TryParse(_raw.Text, out int raw) || raw is < 0 or > 1023)
        { _status.Text = "原始码应为 0–1023。"; return; }
        short table = (short)(int)_table.SelectedItem, node = (short)(int)_node.SelectedItem;
        Start(async (s, ct) => await s.SetAnalogCalibrationNodeAsync(table, node, raw, ct));
    }

    private void ShowRtc(DateTimeOffset utc)
    {
        // Operations may finish on a thread-pool thread after ConfigureAwait(false), so UI updates
        // are marshalled back onto the dispatcher.
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => ShowRtc(utc)); return; }
        _rtc.Text = $"UTC  {utc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}{Environment.NewLine}本地  {utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture)}";
    }

    private void ShowPdm(CC3DPdmSettings p)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => ShowPdm(p)); return; }
        _divider.Text = p.Divider.ToString(CultureInfo.CurrentCulture);
        _pdm.Text = $"通道 {p.Channel} · 分频 {p.Divider} · 更新速率 {p.UpdatesPerSecond:N0} 次/秒";
    }

    /// <summary>
    /// Reads the selection, then the progress, in one session. ShowSelection must run first because
    /// it replaces _offline.Text, and the progress line is then appended to it.
    /// </summary>
    private async Task ReadOffline(CC3DBoardToolsSession s, CancellationToken ct)
    {
        var selection = await s.ReadOfflineSelectionAsync(ct);
        var progress = await s.ReadOfflineProgressAsync(ct);
        await Dispatcher.InvokeAsync(() =>
        {
            ShowSelection(selection);
            _offline.Text += $"{Environment.NewLine}任务状态：{State(progress.State)}；已馈送 {progress.Fed} / {progress.Total}";
        });
    }

    private void ShowSelection(CC3DOfflineSelection s)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => ShowSelection(s)); return; }
        _slot.SelectedItem = (int)s.HostSlot;
        _offline.Text = $"主机槽 {s.HostSlot} · 引脚槽 {s.PinSlot} · 锁存槽 {(s.LatchedSlot?.ToString() ?? "—")}{Environment.NewLine}{State(s.State)}{(s.FaultLocked ? " · 停止/故障锁定" : "")}";
    }

    /// <summary>
    /// Maps offline states to display text; any value not listed shows as unknown.
    /// </summary>
    private static string State(CC3DOfflineState state) => state switch
    {
        CC3DOfflineState.Idle => "空闲",
        CC3DOfflineState.WaitTrigger => "等待外部启动",
        CC3DOfflineState.Feeding => "馈送任务",
        CC3DOfflineState.Draining => "等待任务排空",
        CC3DOfflineState.Error => "故障",
        CC3DOfflineState.WaitRelease => "等待释放",
        _ => "未知状态"
    };

    private void Start(Func<CC3DBoardToolsSession, CancellationToken, Task> operation, bool armOffline = false)
    {
        // Repeated clicks during an operation are dropped. Run sets _busy synchronously before its
        // first await, so a second click cannot slip in.
        if (_busy) return;
        PendingOperation = Run(operation, armOffline);
    }

    private async Task Run(Func<CC3DBoardToolsSession, CancellationToken, Task> operation, bool armOffline)
    {
        _busy = true; _tabs.IsEnabled = false; _status.Text = "正在处理…";
        // Every operation is cancelled after 30 seconds. OnClosing can cancel it earlier through
        // _cancellation.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        _cancellation = cts;
        try
        {
            await _execute(operation, armOffline, cts.Token).ConfigureAwait(false);
            // The completion message replaces only the generic progress text, so a status set by
            // the operation itself is kept.
            await Dispatcher.InvokeAsync(() => { if (_status.Text == "正在处理…") _status.Text = "操作完成。"; });
        }
        catch (Exception error)
        {
            await Dispatcher.InvokeAsync(() =>
            {
                // When it is uncertain whether arming took effect, the window stays open even if a
                // close was requested, so the message remains visible.
                if (error is CC3DOfflinePreparationUncertainException) _closeAfterOperation = false;
                // Only cancellation and known tool, state or access errors show their own text;
                // any other failure gets a generic message.
                _status.Text = error is OperationCanceledException ? "操作已取消。"
                    : error is CC3DBoardToolException or InvalidOperationException or UnauthorizedAccessException ? error.Message
                    : "操作未完成，详细原因已写入日志。";
            });
        }
        finally
        {
            // Cleanup runs on the UI thread for success and failure alike, re-enables the tabs,
            // and performs a close that OnClosing deferred.
            await Dispatcher.InvokeAsync(() =>
            {
                _busy = false;
                _cancellation = null;
                _tabs.IsEnabled = true;
                if (_closeAfterOperation) Close();
            });
        }
    }

    private static BoardTarget CreateTarget()
    {
        var service = ActiveService();
        // The device path and serial are captured at open time so that a later reconnection to a
        // different board or port is detected.
        string path = service.OpenedDevicePath, serial = service.BoardSerialNumber;
        string? local = AppContext.Current?.LocalAppDataDirectory;
        // Hex SHA-256 of "serial|path" names the draft file, giving each board-and-port pair its
        // own drafts.
        string id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(serial + "|" + path)));
        void ValidateTargetIdentity()
        {
            if (!ReferenceEquals(service, LaserHardwareServiceFactory.BoardManager.ActiveBoard?.Service) ||
                !service.IsConnectedLive ||
                service.OpenedDevicePath != path ||
                service.BoardSerialNumber != serial)
                throw new InvalidOperationException("板卡连接已改变，请关闭并重新打开板卡工具。");
        }
        // Identity is checked before the session, inside it, and after it. If the last check fails
        // after the board acknowledged arming, the error is wrapped as an uncertain-preparation
        // exception so the UI keeps the window open.
        return new(async (operation, arm, ct) =>
        {
            ValidateTargetIdentity();
            bool armed = await service.UseBoardToolsAsync(async (s, token) =>
            {
                ValidateTargetIdentity();
                await operation(s, token);
                return s.ArmAcknowledged;
            }, ct, arm);
            try { ValidateTargetIdentity(); }
            catch (Exception error) when (armed)
            { throw new CC3DOfflinePreparationUncertainException(true, error); }
        }, string.IsNullOrWhiteSpace(local) ? null : Path.Combine(local, "SOLROVIA", "BoardTools", id + ".json"));
    }

    private sealed record BoardTarget(Func<Func<CC3DBoardToolsSession, CancellationToken, Task>, bool, CancellationToken, Task> Execute, string? DraftPath);

    private void RestoreDateDraft()
    {
        // Each file is loaded independently. A read failure leaves the file on disk and only
        // reports it, so the next load can retry.
        try { _dateDraft = Cc3dDateResourceDraft.Load(_draftPath); }
        catch (Exception error) when (IsDraftReadError(error))
        { _status.Text = "日期草稿读取失败，原文件已保留。"; }
        try { _pendingDateUpload = Cc3dDateResourceDraft.Load(UploadPath); }
        catch (Exception error) when (IsDraftReadError(error))
        {
            _unreadableDateUpload = true;
            _status.Text = "上次日期下发记录无法读取，原文件已保留；请先恢复记录再提交资源。";
        }
        UpdateDraftSummary();
    }

    private static bool IsDraftReadError(Exception ex)
        => ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException or ArgumentException;

    private void UpdateDraftSummary()
    {
        // The buttons are created outside this method and must exist before the first call.
        _recoverDraftButton!.Visibility = _pendingDateUpload == null ? Visibility.Collapsed : Visibility.Visible;
        _discardDraftButton!.IsEnabled = _dateDraft != null;
        _draftSummary.Text = _dateDraft == null ? "没有待下发的日期草稿。"
            : $"电脑草稿：任务 {_dateDraft.TaskSlot} / 文字槽 {_dateDraft.Resource.Slot}{Environment.NewLine}{_dateDraft.Description}";
        // An unconfirmed upload is appended after the draft summary, so both can be seen together.
        if (_pendingDateUpload != null) _draftSummary.Text += $"{Environment.NewLine}任务 {_pendingDateUpload.TaskSlot} / 文字槽 {_pendingDateUpload.Resource.Slot} 上次下发结果未确认；恢复草稿后完整下发。";
        if (_unreadableDateUpload) _draftSummary.Text += $"{Environment.NewLine}上次下发记录无法读取，暂不能提交日期资源。";
    }

    private void RestorePendingDateUpload()
    {
        if (_pendingDateUpload == null) return;
        try
        {
            // Copies the unconfirmed upload back into the draft file and selects its task slot.
            // The board itself is not contacted.
            _pendingDateUpload.Save(_draftPath);
            _dateDraft = _pendingDateUpload;
            _slot.SelectedItem = _dateDraft.TaskSlot;
            UpdateDraftSummary();
            _status.Text = "已恢复电脑草稿，板卡未改变；请先读取当前状态。";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { _status.Text = "电脑草稿未保存，请检查文件是否被占用。"; }
    }

    private void DiscardDateDraft()
    {
        try
        {
            // Only an IOException is reported; the upload record is not touched here.
            Cc3dDateResourceDraft.Remove(_draftPath);
            _dateDraft = null;
            UpdateDraftSummary();
            _status.Text = "已丢弃电脑草稿，板卡未改变。";
        }
        catch (IOException) { _status.Text = "草稿未删除，请检查文件是否被占用。"; }
    }

    private void SendAndArm()
    {
        uint slot = (uint)(int)_slot.SelectedItem;
        var draft = _dateDraft;
        // Checks run in order: unreadable record, then a mismatched pending upload, then a draft
        // for another task. For example, a pending task 3 / text slot 2 with a draft for task 3 /
        // text slot 5 is refused.
        if (_unreadableDateUpload) { _status.Text = "上次日期下发记录无法读取，请恢复原记录后再提交；读取和撤防仍可使用。"; return; }
        if (_pendingDateUpload != null && (draft == null || draft.TaskSlot != _pendingDateUpload.TaskSlot || draft.Resource.Slot != _pendingDateUpload.Resource.Slot))
        { _status.Text = "板卡可能保留上次的部分文字资源，请先恢复未确认草稿并完整下发。"; return; }
        if (draft != null && draft.TaskSlot != slot) { _status.Text = $"日期草稿属于任务 {draft.TaskSlot}，请选择该任务或先丢弃草稿。"; return; }
        Start(async (s, ct) =>
        {
            await s.SelectOfflineSlotAsync(slot, ct);
            if (draft != null)
            {
                bool hadPendingUpload = _pendingDateUpload != null;
                // The upload record is written before any board write. If the process stops
                // mid-upload, the record survives and forces a full resend next time.
                draft.Save(UploadPath);
                await Dispatcher.InvokeAsync(() => { _pendingDateUpload = draft; UpdateDraftSummary(); });
                // WriteAttempts tells a failure before any write apart from a partial write. Only
                // the first case, with no earlier pending record, lets the record be deleted.
                int writesBefore = s.WriteAttempts;
                try { await s.ApplyDateResourceAsync(draft.Resource, ct); }
                catch
                {
                    // 无写入即失败时未改变任务槽；恢复记录仍须保留以防前态不明。
                    if (s.WriteAttempts == writesBefore && !hadPendingUpload)
                    { await Dispatcher.InvokeAsync(() => { Cc3dDateResourceDraft.Remove(UploadPath); _pendingDateUpload = null; UpdateDraftSummary(); }); }
                    throw;
                }
            }
            var armed = await s.ArmOfflineAsync(ct);
            ShowSelection(armed);
            // Both records are removed only after arming is confirmed. If deletion fails, the user
            // is warned not to send again.
            if (draft != null) await Dispatcher.InvokeAsync(() => {
                try { Cc3dDateResourceDraft.Remove(UploadPath); _pendingDateUpload = null; Cc3dDateResourceDraft.Remove(_draftPath); _dateDraft = null; }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                { _status.Text = "布防已确认，但电脑记录未能删除；请勿重复下发。"; }
                UpdateDraftSummary();
                _dateCurrent.Text = "资源已下发，布防已确认。字形记录数与元数据已核对。";
            });
        }, armOffline: true);
    }

    private StackPanel Page(string title)
    {
        var panel = new StackPanel { Margin = new Thickness(12) };
        _tabs.Items.Add(new TabItem { Header = title, Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
        return panel;
    }

    private static TextBlock Text(string text) => new()
    {
        Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 10)
    };

    private static TextBox Input(string text) => new()
    {
        Text = text, Width = 110, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0)
    };

    /// <summary>
    /// Fills the box with every int from first to last inclusive and selects the first one.
    /// </summary>
    private static ComboBox Choices(int first, int last)
    {
        var box = new ComboBox { Width = 110, Margin = new Thickness(0, 0, 8, 0) };
        for (int value = first; value <= last; value++) box.Items.Add(value);
        box.SelectedIndex = 0;
        return box;
    }

    private static Button Button(string label, RoutedEventHandler click)
    {
        var button = new Button
        {
            Content = label, Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 8, 8),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        button.Click += click;
        return button;
    }

    private static WrapPanel Row(string label, params UIElement[] controls)
    {
        var panel = new WrapPanel { Margin = new Thickness(0, 8, 0, 6) };
        // An empty label adds no caption column, so the controls start at the left edge.
        if (label.Length > 0) panel.Children.Add(new TextBlock { Text = label, Width = 100, VerticalAlignment = VerticalAlignment.Center });
        foreach (var control in controls) panel.Children.Add(control);
        return panel;
    }

    private void AddDatePage()
    {
        // Keys are the format codes the board header uses. Only 24 enables the free template, and
        // it is the default.
        var formats = new[]
        {
            new KeyValuePair<int,string>(1,"月/日/年"), new(16,"时:分"), new(17,"时:分:秒"),
            new(18,"年月日（两位年）"), new(19,"年月日时分秒"), new(24,"自定义模板")
        };
        _dateFormat.ItemsSource = formats;
        _dateFormat.DisplayMemberPath = "Value";
        _dateFormat.SelectedValuePath = "Key";
        _dateFormat.SelectedValue = 24;
        _dateTemplate.Width = 300;
        // The field size is prefilled from the main window only when that value is finite and
        // positive; otherwise the text box is left as it is.
        double normalField = MainWindow.Current?.CurrentNormalThreeDFieldSizeExact ?? 0;
        if (double.IsFinite(normalField) && normalField > 0)
            _dateField.Text = normalField.ToString(CultureInfo.CurrentCulture);
        var page = Page("脱机日期文字");
        page.Children.Add(Text("供已有脱机任务中的对应文字槽使用；实际加工时由板卡读取 RTC 日期。"));
        page.Children.Add(Row("任务槽", _dateTaskSlot));
        page.Children.Add(Row("文字槽", _textSlot, Button("读取当前文字", (_, _) => ReadDateHeader())));
        page.Children.Add(_dateCurrent);
        page.Children.Add(_keepDateLayout);
        page.Children.Add(Text("默认使用直线排版；读取的是板卡当前驻留文字，不代表从 SD 任务载入。"));
        page.Children.Add(Row("日期格式", _dateFormat));
        page.Children.Add(Row("模板", _dateTemplate));
        page.Children.Add(Text("%Y 年 · %M 月 · %D 日 · %H 时 · %N 分 · %S 秒；%2M 表示补齐两位月份。"));
        page.Children.Add(Row("前缀 / 后缀", _datePrefix, _dateSuffix));
        page.Children.Add(Row("任务幅面（mm）", _dateField));
        page.Children.Add(Row("字高（mm）", _dateHeight));
        page.Children.Add(_dateSample);
        page.Children.Add(Button("保存电脑草稿", (_, _) => PrepareDate()));
        page.Children.Add(Text("此处只保存电脑草稿；到“脱机任务”点击“下发并布防”才会修改板卡。布防后外部 Start 可触发加工。"));
        _textSlot.SelectionChanged += (_, _) =>
        {
            // Keeping the layout is allowed only when a header was read for the slot now selected.
            // Changing the slot unticks the option.
            _keepDateLayout.IsEnabled = _dateLayoutTemplate != null && (int)_textSlot.SelectedItem == _dateLayoutSlot;
            if (!_keepDateLayout.IsEnabled) _keepDateLayout.IsChecked = false;
        };
        // Height and field changes do not refresh the preview, because the preview does not use
        // them.
        _dateFormat.SelectionChanged += (_, _) => DatePreview();
        _dateTemplate.TextChanged += (_, _) => DatePreview();
        _datePrefix.TextChanged += (_, _) => DatePreview();
        _dateSuffix.TextChanged += (_, _) => DatePreview();
        DatePreview();
    }

    private void DatePreview()
    {
        if (_dateFormat.SelectedValue is not int format) return;
        _dateTemplate.IsEnabled = format == 24;
        try
        {
            // The header is built only to validate the inputs and is then discarded. An
            // ArgumentException message is shown in place of the sample.
            CC3DAutoTextProtocol.DateHeader((int)_textSlot.SelectedItem, format,
                _dateTemplate.Text, _datePrefix.Text, _dateSuffix.Text, 4096u);
            // The sample formats a fixed instant, so the preview text does not change over time.
            _dateSample.Text = "示例：" + _datePrefix.Text +
                CC3DAutoTextProtocol.FormatDate(format, _dateTemplate.Text,
                    new DateTimeOffset(2027, 1, 2, 3, 4, 5, TimeSpan.Zero)) + _dateSuffix.Text;
        }
        catch (ArgumentException error) { _dateSample.Text = error.Message; }
    }

    private void ReadDateHeader()
    {
        int slot = (int)_textSlot.SelectedItem;
        Start(async (s, ct) =>
        {
            var header = await s.ReadAutoTextHeaderAsync(slot, ct);
            await Dispatcher.InvokeAsync(() =>
            {
                // The header is cloned so later edits cannot change the stored layout template.
                // Keeping the layout stays disabled for an all-zero header.
                _dateLayoutTemplate = (byte[])header.Clone();
                _dateLayoutSlot = slot;
                _keepDateLayout.IsEnabled = header.Any(static b => b != 0);
                _keepDateLayout.IsChecked = false;
                // The format code is read big-endian at byte 22. Only the codes offered in the
                // format list are accepted; anything else is reported as not a date.
                int format = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(22));
                if (format is 1 or >= 16 and <= 19 or 24)
                {
                    _dateFormat.SelectedValue = format;
                    if (format == 24) _dateTemplate.Text = ReadText(header, 32, 32);
                    // Stored prefix and suffix lengths are capped at 8 characters: a stored length
                    // of 12 reads only 8.
                    int prefix = Math.Min(8, (int)BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(172)));
                    int suffix = Math.Min(8, (int)BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(174)));
                    _datePrefix.Text = ReadText(header, 128, prefix);
                    _dateSuffix.Text = ReadText(header, 144, suffix);
                    if (double.TryParse(_dateField.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double field) && field > 0)
                    {
                        // Height in mm is raw × 1000 × field / (4096 × 65535). For example, raw
                        // 26843 with a field of 100 gives about 9.99995. The height is left
                        // unchanged when the field text is invalid.
                        uint height = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(160));
                        _dateHeight.Text = (height / 4096d * 1000D * field / 65535D)
                            .ToString("G6", CultureInfo.CurrentCulture);
                    }
                    _dateCurrent.Text = "已读取日期文字配置。";
                }
                else _dateCurrent.Text = "当前文字槽不是日期格式。";
            });
        });
    }
    /// <summary>
    /// Reads up to count big-endian UTF-16 code units from start, stopping at the first zero unit.
    /// </summary>
    private static string ReadText(byte[] header, int start, int count)
    {
        var text = new StringBuilder();
        for (int i = 0; i < count; i++)
        {
            ushort value = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(start + i * 2));
            if (value == 0) break;
            text.Append((char)value);
        }
        return text.ToString();
    }

    private void PrepareDate()
    {
        try
        {
            // Both numbers are parsed with the current culture, matching how the field default is
            // written.
            if (!double.TryParse(_dateHeight.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double height))
                throw new ArgumentException("请输入有效的文字高度。");
            int slot = (int)_textSlot.SelectedItem, format = (int)_dateFormat.SelectedValue;
            if (!double.TryParse(_dateField.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double field))
                throw new ArgumentException("请输入任务使用的幅面。");
            var resource = Cc3dDateFontBuilder.Build(slot, format, _dateTemplate.Text, _datePrefix.Text, _dateSuffix.Text,
                height, field);
            // The merge happens only if the option is ticked and the stored header belongs to the
            // same text slot, so a header from another slot is never reused.
            if (_keepDateLayout.IsChecked == true && _dateLayoutTemplate != null && _dateLayoutSlot == slot)
                resource = new CC3DAutoTextResource(slot, CC3DAutoTextProtocol.MergeDateHeader(_dateLayoutTemplate, resource.Header),
                    resource.Font, resource.Glyphs);
            var draft = new Cc3dDateResourceDraft((int)_dateTaskSlot.SelectedItem, _dateSample.Text, resource);
            draft.Save(_draftPath);
            _dateDraft = draft;
            // Selecting the draft's task on the offline tab lines it up with the slot check in
            // SendAndArm.
            _slot.SelectedItem = draft.TaskSlot;
            UpdateDraftSummary();
            _dateCurrent.Text = "电脑草稿已保存；板卡未改变。";
            _status.Text = "请到“脱机任务”查看草稿，再单独点击“下发并布防”。";
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or OverflowException or IOException or UnauthorizedAccessException)
        { _status.Text = error.Message; }
    }

    private void CloseClick(object sender, RoutedEventArgs e) => Close();

    private void ReadRtcClick(object sender, RoutedEventArgs e) => Start(async (s, ct) => ShowRtc(await s.ReadRtcAsync(ct)));

    private void SetRtcClick(object sender, RoutedEventArgs e) => Start(async (s, ct) => ShowRtc(await s.SetRtcAsync(DateTimeOffset.UtcNow, ct)));

    private void SelectSlotClick(object sender, RoutedEventArgs e) => SelectSlot();

    private void ReadOfflineClick(object sender, RoutedEventArgs e) => Start(ReadOffline);

    private void SendAndArmClick(object sender, RoutedEventArgs e) => SendAndArm();

    private void DisarmClick(object sender, RoutedEventArgs e) => Start(async (s, ct) => ShowSelection(await s.DisarmOfflineAsync(ct)));

    private void RecoverDraftClick(object sender, RoutedEventArgs e) => RestorePendingDateUpload();

    private void DiscardDraftClick(object sender, RoutedEventArgs e) => DiscardDateDraft();

    private void SetWorkLimitClick(object sender, RoutedEventArgs e) => SetWorkLimit();

    private void ReadPdmClick(object sender, RoutedEventArgs e) => ReadPdm();

    private void SetPdmClick(object sender, RoutedEventArgs e) => SetPdm();

    private void SetNodeClick(object sender, RoutedEventArgs e) => SetNode();

    private void OnClosing(object sender, CancelEventArgs e)
    {
        // While an operation runs, closing is cancelled and the operation is cancelled instead.
        // Run's cleanup closes the window once it ends.
        if (!_busy) return;
        _closeAfterOperation = true;
        _cancellation?.Cancel();
        e.Cancel = true;
        _status.Text = "正在结束当前操作…";
    }
}
