/*
 * Builds the calibration wizard's pages in code and runs the operator's actions. Text fields read
 * from and write back to the shared `_draft` dictionary, and each edit refreshes navigation and
 * schedules a checkpoint. Button clicks go through `Safe` for synchronous work or `Act` for async
 * work. `Act` sets `_busy`, disables the page and always ends by calling `Render`. `Render` clears
 * the per-page control references, then dispatches on `Flow.Stage` to a page builder such as
 * `LensPage`, so no control survives a stage change or a finished action. The board helpers
 * enumerate boards, connect only when exactly one is found, and seed the trial laser parameters
 * from the pen settings captured on that board.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Window.SystemParameters;

namespace SOLROVIA.CalibrationBench;

internal sealed partial class BenchWizardWindow : Window
{
    /// <summary>
    /// Adds the elements to a new vertical panel in argument order.
    /// </summary>
    private static StackPanel Stack(params UIElement[] elements)
    {
        var result = new StackPanel();
        foreach (UIElement element in elements)
        {
            result.Children.Add(element);
        }
        return result;
    }

    /// <summary>
    /// Lays out its elements side by side with a 12-unit bottom gap; the page code and `Field` use
    /// it for label-plus-control rows.
    /// </summary>
    private static WrapPanel Row(params UIElement[] elements)
    {
        var result = new WrapPanel
        {
            Margin = new Thickness(0, 0, 0, 12),
            VerticalAlignment = VerticalAlignment.Center
        };
        foreach (UIElement element in elements)
        {
            result.Children.Add(element);
        }
        return result;
    }

    /// <summary>
    /// Runs a synchronous handler through `Safe`, so an exception is shown in `_message` instead of
    /// escaping the click. The button is also registered in `_pageControls`, which `Render` empties
    /// on every rebuild.
    /// </summary>
    private Button ActionButton(string caption, Action action, bool enabled = true)
    {
        var button = new Button { Content = caption, IsEnabled = enabled, HorizontalAlignment = HorizontalAlignment.Left };
        button.Click += (_, _) => Safe(action);
        _pageControls.Add(button);
        return button;
    }

    /// <summary>
    /// Builds an `AsyncButton` and then overrides its colours with the accent fill and white text.
    /// </summary>
    private Button PrimaryButton(string caption, Func<Task> action, bool enabled = true)
    {
        Button button = AsyncButton(caption, action, enabled);
        button.Background = Accent;
        button.Foreground = Brushes.White;
        button.BorderBrush = Accent;
        return button;
    }

    /// <summary>
    /// The caption is also passed to `Act` as the action name, so it becomes the busy text (caption
    /// plus "…") and the `action` value in the log entries.
    /// </summary>
    private Button AsyncButton(string caption, Func<Task> action, bool enabled = true)
    {
        var button = new Button { Content = caption, IsEnabled = enabled };
        button.Click += async (_, _) => await Act(action, caption);
        _pageControls.Add(button);
        return button;
    }

    /// <summary>
    /// Creates a text box bound to `_draft[key]`, which must already contain `key` because the
    /// indexer is read here. It returns the whole row, not the box; the span lookup in `LensPage`
    /// relies on the box being the row's second child.
    /// </summary>
    private FrameworkElement Field(string label, string key, Action changed = null, bool enabled = true, double width = 110)
    {
        var box = new TextBox
        {
            Text = _draft[key],
            Width = width,
            MinHeight = 32,
            Padding = new Thickness(6, 4, 6, 4),
            IsEnabled = enabled,
            VerticalContentAlignment = VerticalAlignment.Center,
            FontSize = 14
        };
        // The automation id comes from the draft key, e.g. key "span" gives "Wizard_span".
        AutomationProperties.SetAutomationId(box, $"Wizard_{key}");
        box.TextChanged += (_, _) =>
        {
            // Writes the text back before the callback runs, so `changed` and the navigation
            // refresh already see the new value.
            _draft[key] = box.Text;
            changed?.Invoke();
            UpdateNavigation();
            ScheduleCheckpoint();
        };
        _pageControls.Add(box);
        return Row(new TextBlock { Text = label, MinWidth = 130, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) }, box);
    }

    /// <summary>
    /// Groups rarely used controls in an expander that starts collapsed on every render.
    /// </summary>
    private Expander Advanced(string header, params UIElement[] content) => new()
    {
        Header = header,
        Content = Stack(content),
        IsExpanded = false,
        Margin = new Thickness(0, 4, 0, 12),
        Foreground = Muted
    };

    /// <summary>
    /// Ignored while `Act` is running, so a synchronous handler cannot interleave with an async
    /// action. `caller` is filled in by the compiler with the enclosing member's name; for clicks
    /// wired in `ActionButton` it is "ActionButton".
    /// </summary>
    private void Safe(Action action, [CallerMemberName] string caller = "")
    {
        if (_busy)
        {
            return;
        }

        try
        {
            // Clears any earlier message so it is not mistaken for a result of this action.
            _message.Text = "";
            action();
        }
        catch (Exception ex)
        {
            _message.Text = OperatorErrorText.Format(ex);
            HostedCalibrationLog.Write("ui-error", new
            {
                caller,
                stage = Flow.Stage.ToString(),
                Session.Geometry,
                method = Session.Method.ToString(),
                rangeConfirmed = Session.RangeConfirmed,
                hasBow = Session.HasBow,
                error = ex.ToString()
            });
        }
        // Runs whether the action succeeded or failed, so navigation and the checkpoint reflect
        // whatever state the action left.
        UpdateNavigation();
        ScheduleCheckpoint();
    }

    /// <summary>
    /// Runs one async action at a time; a second call while `_busy` is set returns at once. The
    /// `finally` block always clears the flag, re-enables the page and calls `Render`, so every
    /// control on the page is rebuilt after each action.
    /// </summary>
    private async Task Act(Func<Task> action, string actionName = "下一步")
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        _page.IsEnabled = false;
        UpdateNavigation();
        try
        {
            string busyText = actionName + "…";
            _message.Text = busyText;
            HostedCalibrationLog.Write("ui-action-start", new
            {
                action = actionName,
                stage = Flow.Stage.ToString(),
                laserSelection = _laserType,
                offlineSimulation = Device.IsOfflineSimulation
            });
            // Yielding at Background priority lets the disabled page and busy text paint before
            // the action starts.
            await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
            await action();
            // Clears the busy text only if the action left it in place, so a message the action
            // set itself stays visible.
            if (_message.Text == busyText)
            {
                _message.Text = "";
            }
            HostedCalibrationLog.Write("ui-action-finished", new
            {
                action = actionName,
                stage = Flow.Stage.ToString(),
                offlineSimulation = Device.IsOfflineSimulation
            });
        }
        catch (OperationCanceledException)
        {
            // Cancellation gets its own stop message and, unlike other failures, no log entry.
            _message.Text = "已停止，不会自动继续。";
        }
        catch (Exception ex)
        {
            _message.Text = OperatorErrorText.Format(ex);
            HostedCalibrationLog.Write("ui-action-failed", new
            {
                action = actionName,
                stage = Flow.Stage.ToString(),
                error = ex.ToString()
            });
        }
        finally
        {
            _busy = false;
            _page.IsEnabled = true;
            Render();
        }
    }

    /// <summary>
    /// Parses with the invariant culture, so "1.5" is accepted and "1,5" is not. "NaN" and
    /// "Infinity" parse but are rejected by the finiteness check. The error names the field's label
    /// from `FieldLabels`, or the raw key if it has none.
    /// </summary>
    private double Number(string key)
    {
        if (!double.TryParse(_draft[key], NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value))
        {
            throw new ArgumentException("「" + FieldLabels.GetValueOrDefault(key, key) + "」没填数字。");
        }
        return value;
    }

    /// <summary>
    /// Blank or whitespace-only text gives null; any other text goes through `Number`, so
    /// non-numeric input still throws.
    /// </summary>
    private double? Optional(string key) => _draft[key].Trim().Length == 0 ? null : Number(key);

    /// <summary>
    /// Drops the references to controls of the previous page so later code cannot touch stale
    /// controls, then rebuilds the header, the step list and the page for the current stage.
    /// </summary>
    private void Render()
    {
        _page.Children.Clear();
        _pageControls.Clear();
        _photoCanvas = null;
        _photoStatus = null;
        _resultNote = null;
        _diagram = null;
        _verifyAnchor = null;
        _focusButtons.Clear();
        // A stage that is third in `Flow.Stages` shows step 3; a stage missing from the list gives
        // `IndexOf` −1 and shows step 0.
        _progress.Text = $"第 {Flow.Stages.ToList().IndexOf(Flow.Stage) + 1} 步，共 {Flow.Stages.Count} 步";
        // `_refreshingJump` is set only while the list and its selection are reassigned here,
        // which marks the selection changes made by this code.
        _refreshingJump = true;
        StageItem[] jumps = Flow.Stages.Select((st, i) => new StageItem(st, $"{i + 1}. {BenchWizardFlow.StageName(st)}")).ToArray();
        _stageJump.ItemsSource = jumps;
        _stageJump.SelectedItem = jumps.SingleOrDefault(it => it.Stage == Flow.Stage);
        _stageJump.ToolTip = "跳到某一步";
        _refreshingJump = false;
        // Replaces "CC3D" in the status regardless of case, e.g. "cc3d ready" becomes "3D ready".
        _deviceStatus.Text = OperatorErrorText.ForDisplay(Device.Status?.Replace("CC3D", "3D", StringComparison.OrdinalIgnoreCase));
        // A stage not listed here leaves the page empty, apart from the header set above.
        switch (Flow.Stage)
        {
            case BenchWizardStage.Lens: LensPage(); break;
            case BenchWizardStage.CenterFocus: CenterFocusPage(); break;
            case BenchWizardStage.ScaleCheck: ScaleCheckPage(); break;
            case BenchWizardStage.PlaneFocus: PlaneFocusPage(); break;
            case BenchWizardStage.Measurement: MeasurementPage(); break;
            case BenchWizardStage.EdgeBow: EdgeBowPage(); break;
            case BenchWizardStage.Verification: VerificationPage(); break;
            case BenchWizardStage.Save: SavePage(); break;
        }
        UpdateNavigation();
        ScheduleCheckpoint();
    }

    private void TitleAndHint(string title, string hint)
    {
        _title.Text = title;
        _hint.Text = hint;
    }

    private void LensPage()
    {
        TitleAndHint("镜头", "选择校正方式，核对镜头 SN 和范围。");
        var fresh = new RadioButton { Content = "从头校正", IsChecked = _newLens, Margin = new Thickness(0, 0, 24, 0) };
        // Offered only when an existing lens path is known and its baseline is usable.
        var existing = new RadioButton { Content = "当前镜头", IsChecked = !_newLens, IsEnabled = _existingLens != null && _baselineUnavailable == null };
        fresh.Checked += (_, _) => { _newLens = true; Render(); };
        // Loading goes through `Safe`, so if `LoadCurrentLens` throws, `_newLens` keeps its value
        // and the error appears in the message line.
        existing.Checked += (_, _) => Safe(() =>
        {
            LoadCurrentLens();
            _newLens = false;
            Render();
        });
        _page.Children.Add(Row(fresh, existing));
        var serial = new TextBox { Text = _lensSerialNumber, MinWidth = 240, IsReadOnly = Flow.Configured, Padding = new Thickness(6, 4, 6, 4), MinHeight = 32 };
        AutomationProperties.SetAutomationId(serial, "Wizard_LensSerialNumber");
        serial.ToolTip = "镜头或振镜的厂家序列号，与板卡 SN 分开记录。";
        serial.TextChanged += (_, _) =>
        {
            // A serial number that actually changed invalidates the stored working distance;
            // retyping the same text keeps it.
            if (!string.Equals(_lensSerialNumber, serial.Text, StringComparison.Ordinal))
            {
                _workingDistanceMm = null;
            }
            _lensSerialNumber = serial.Text;
            if (!Flow.Configured)
            {
                _processingFieldMm = null;
            }
            UpdateNavigation();
        };
        _page.Children.Add(Row(new TextBlock { Text = "镜头 / 振镜 SN", MinWidth = 130, VerticalAlignment = VerticalAlignment.Center }, serial));
        _page.Children.Add(Field("镜头名称", "name", null, width: 240));
        if (_baselineUnavailable != null)
        {
            _page.Children.Add(Text("当前镜头含本向导不支持的变换，请从头校正。", 13, Warn));
        }
        if (!_newLens)
        {
            _page.Children.Add(Text($"{_host.InitialLens?.Name ?? Path.GetFileNameWithoutExtension(_existingLens)} · {_draft["field"]} mm", 14, Muted));
            _page.Children.Add(Text("原校正参与本次测量；误差累积时请从头校正。", 13, Muted));
            var preserve = new CheckBox { Content = "沿用原焦面，只校正尺寸", IsChecked = _preservePlane, Margin = new Thickness(0, 0, 0, 12) };
            preserve.Checked += (_, _) => _preservePlane = true;
            preserve.Unchecked += (_, _) => _preservePlane = false;
            _page.Children.Add(preserve);
        }
        TextBox spanBox = null;
        _page.Children.Add(Field("校正范围（mm）", "field", () =>
        {
            // For a new lens whose range was not set by hand, the span follows the field with 5%
            // margin, e.g. a 100 mm field proposes about 105 mm.
            if (_newLens && !_explicitRange && double.TryParse(_draft["field"], NumberStyles.Float, CultureInfo.InvariantCulture, out double field) && double.IsFinite(field))
            {
                _draft["span"] = (field * 1.05).ToString("R", CultureInfo.InvariantCulture);
                if (spanBox != null)
                {
                    spanBox.Text = _draft["span"];
                    // Setting the span box's text fires that box's own change callback, which
                    // marks the range explicit, so the flag is reset to keep auto-filling.
                    _explicitRange = false;
                }
            }
        }, _newLens));
        if (_host.InitialLens?.IsSubset == true)
        {
            _page.Children.Add(Text($"当前使用 {_host.InitialLens.FieldSizeMm} mm；完整校正范围 {_host.InitialLens.CalibrationFieldMm} mm。", 13, Muted));
        }
        var method = new ComboBox { ItemsSource = new[] { "卡尺四段（推荐）", "卡尺两段", "手机点阵" }, SelectedIndex = Array.IndexOf(MethodOrder, _method), Width = 270, MinHeight = 34 };
        // `Math.Max` maps a −1 (no selection) to the first entry of `MethodOrder`.
        method.SelectionChanged += (_, _) => { _method = MethodOrder[Math.Max(0, method.SelectedIndex)]; Render(); };
        _page.Children.Add(Row(new TextBlock { Text = "测量方式", MinWidth = 130, VerticalAlignment = VerticalAlignment.Center }, method));

        string checkpointRoot = null;
        // An `InvalidDataException` from the checkpoint root is treated as having no root, which
        // hides the restore-last button but keeps the open-file button.
        try { checkpointRoot = CurrentCheckpointRoot; } catch (InvalidDataException) { }
        string last = checkpointRoot == null ? null : BenchCheckpoint.LatestPath(Session.Id, checkpointRoot);
        if (last != null)
        {
            _page.Children.Add(Row(ActionButton("恢复上次校正", () => RestoreCheckpoint(last))));
        }
        _page.Children.Add(Row(ActionButton("打开恢复文件", OpenCheckpoint)));
        var advanced = new List<UIElement>
        {
            Field("测量范围（mm）", "span", () => _explicitRange = true, _newLens),
            Field("地址比例 K", "k", () => _explicitRange = true, _newLens)
        };
        // Depends on `Field` returning a row whose children are the label and then the text box.
        spanBox = ((Panel)advanced[0]).Children[1] as TextBox;
        if (_baselineUnavailable != null)
        {
            advanced.Add(Text(_baselineUnavailable, 12, Muted));
        }
        if (_method == BenchMethod.PhoneGrid)
        {
            var points = new ComboBox { ItemsSource = new[] { "9 点（3 × 3）", "25 点（5 × 5）", "49 点（7 × 7）" }, SelectedIndex = Array.IndexOf(new[] { 3, 5, 7 }, _gridSize), Width = 200, MinHeight = 32 };
            // Index 0, 1 and 2 map to grids of 3, 5 and 7 points per side.
            points.SelectionChanged += (_, _) => _gridSize = new[] { 3, 5, 7 }[points.SelectedIndex];
            advanced.Add(Row(new TextBlock { Text = "点阵数量", MinWidth = 130, VerticalAlignment = VerticalAlignment.Center }, points));
        }

        var stepTesting = new CheckBox { Content = "跳步检查（仅诊断）", IsChecked = Session.StepTesting };
        stepTesting.Checked += (_, _) =>
        {
            // Diagnostic step testing is a session setting; turning it on also warns that the
            // session saves only a diagnostic file.
            Session.EnableStepTesting();
            _message.Text = "此会话仅保存诊断档，不用于加工。";
            UpdateNavigation();
            ScheduleCheckpoint();
        };
        stepTesting.Unchecked += (_, _) =>
        {
            Session.DisableStepTesting();
            UpdateNavigation();
            ScheduleCheckpoint();
        };
        advanced.Add(stepTesting);
        _page.Children.Add(Advanced("更多设置", advanced.ToArray()));
    }

    private void OpenCheckpoint()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "恢复校正",
            Filter = "校正记录 (*.json)|*.json",
            CheckFileExists = true
        };
        // `ShowDialog` returns a nullable bool, so a cancelled or dismissed dialog restores
        // nothing.
        if (dialog.ShowDialog(this) == true)
        {
            RestoreCheckpoint(dialog.FileName);
        }
    }

    /// <summary>
    /// Tries to bind the board without operator input. It does nothing while busy or closing, while
    /// the device is busy, or when already connected with a port configuration and, for a hosted
    /// device, a captured pen snapshot.
    /// </summary>
    private async Task AutoBindCurrentBoardAsync()
    {
        if (_busy || _closing || _allowClose || Device.IsBusy)
        {
            return;
        }
        if (Device.Connected && Device.HasPortConfiguration &&
            (Device is not HostedCalibrationDevice || _trialSettingsSnapshot != null))
        {
            return;
        }
        string[] boards = Device.Enumerate();
        // Binding happens only with exactly one board. Any other count resets the last attempt, so
        // the same board is tried again if it reappears alone.
        if (boards.Length != 1)
        {
            _lastAutoBindAttempt = null;
            return;
        }
        // The key combines the board and device status, so a failed bind is not retried until one
        // of them changes.
        string attempt = $"{boards[0]}|{Device.Status}";
        if (attempt == _lastAutoBindAttempt)
        {
            return;
        }
        _lastAutoBindAttempt = attempt;
        await Act(EnsureCurrentBoardAsync, "绑定当前板卡");
    }

    /// <summary>
    /// Uses the negation of the condition that makes auto-binding skip, so it connects only when
    /// that state is not already reached.
    /// </summary>
    private async Task EnsureCurrentBoardAsync()
    {
        if (!Device.Connected || !Device.HasPortConfiguration ||
            (Device is HostedCalibrationDevice && _trialSettingsSnapshot == null))
        {
            await Connect();
        }
    }

    private async Task Connect()
    {
        // Requires exactly one enumerated board and throws an operator-facing error otherwise.
        string[] boards = Device.Enumerate();
        if (boards.Length != 1)
        {
            throw new InvalidOperationException("请先在主程序连接并选择一张板卡。");
        }
        await Device.ConnectAsync(boards[0], this);
        Session.BindBoard(Device.Serial);
        if (Device is HostedCalibrationDevice hosted)
        {
            _laserType = LaserSelection(hosted.CurrentLaserType);
            Mm3dWizardTrialSettings current = hosted.CaptureCurrentPenSettings();
            _trialSettingsSnapshot = current;
            // The draft is seeded from the board only once, so a later reconnect does not
            // overwrite values the operator has typed.
            if (!_trialParametersInitialized)
            {
                _draft["power"] = current.PowerPercent.ToString("R", CultureInfo.InvariantCulture);
                _draft["speed"] = current.MarkSpeedMmPerSecond.ToString("R", CultureInfo.InvariantCulture);
                _draft["frequency"] = current.FrequencyKhz.ToString("R", CultureInfo.InvariantCulture);
                // The pulse width is stored in ns and edited in μs, e.g. 2000 ns becomes "2".
                _draft["pulse"] = (current.PulseWidthNs / 1000.0).ToString("R", CultureInfo.InvariantCulture);
                _continuousWave = current.ContinuousWave;
                _trialParametersInitialized = true;
            }
        }
        // Called only after a successful connect.
        Flow.ReturnToResumeStage();
    }

    private FrameworkElement TrialParameters()
    {
        // Laser type 1 gets the second layout: no power field, a CW checkbox, and Q-width labels.
        bool ir = _laserType == 1;
        var host = new StackPanel();
        if (!ir)
        {
            host.Children.Add(Field("功率（%）", "power"));
        }
        host.Children.Add(Field("速度（mm/s）", "speed"));
        var laserTiming = Stack(Field("频率（kHz）", "frequency"));
        if (ir)
        {
            var cw = new CheckBox { Content = "CW 连续模式", IsChecked = _continuousWave, Margin = new Thickness(0, 0, 0, 10) };
            // Toggling CW re-renders the page so the pulse field's enabled state follows the
            // checkbox.
            cw.Checked += (_, _) =>
            {
                _continuousWave = true;
                Render();
            };
            cw.Unchecked += (_, _) =>
            {
                _continuousWave = false;
                Render();
            };
            laserTiming.Children.Add(cw);
        }
        // The pulse width is editable unless the laser is type 1 and running in CW mode.
        laserTiming.Children.Add(Field(ir ? "Q 高宽（μs）" : "触发高宽（μs）", "pulse", enabled: !ir || !_continuousWave));
        var timing = new Expander
        {
            Header = ir ? "UV 频率与 Q 高宽" : "频率与触发高宽",
            Content = laserTiming,
            IsExpanded = _timingExpanded,
            Margin = new Thickness(0, 0, 0, 10),
            Foreground = Muted
        };
        // Saves the expander state so that `Render` restores it on the next page rebuild.
        timing.Expanded += (_, _) => _timingExpanded = true;
        timing.Collapsed += (_, _) => _timingExpanded = false;
        host.Children.Add(timing);
        if (!ir)
        {
            host.Children.Add(Text("功率默认 0，按你的材料填一个能打出细线的功率。", 13, Muted));
        }
        return host;
    }

    /// <summary>
    /// Both buttons run `Trial` on the same pattern; the flag is true for the red-light position
    /// preview and false for the real mark. Both are enabled only when a board is present and the
    /// laser selection is supported.
    /// </summary>
    private FrameworkElement TrialButtons(BenchPattern kind, string label) => Row(
        AsyncButton("红光看位置", () => Trial(kind, true), Device.HasBoard && SupportedLaserSelection),
        PrimaryButton(label, () => Trial(kind, false), Device.HasBoard && SupportedLaserSelection));
}
