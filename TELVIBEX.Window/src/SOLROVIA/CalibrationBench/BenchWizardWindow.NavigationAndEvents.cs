/*
 * Handles the calibration wizard's navigation and window events: stage jumps, Next, Back and Stop,
 * the status and checkpoint timers, Escape, and a close that releases the device before saving.
 * The geometry-entry handlers send the operator's typed numbers to Session, copy the resulting
 * span and K back into the _draft text, show Session.ResultSummary, and re-render.
 * UpdateNavigation decides the Back, Stop and Next buttons from Flow, Session and the picks held
 * in this window, and the status timer calls it on every tick. Small static helpers draw dimension
 * lines and labels onto a Canvas.
 */
namespace SOLROVIA.CalibrationBench;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using TELVIBEX.Window.SystemParameters;

sealed partial class BenchWizardWindow : Window
{
    /// <summary>
    /// Shared brushes used by the drawing helpers and page text in this window.
    /// </summary>
    static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(0x21, 0x25, 0x29));
    static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(0x6C, 0x75, 0x7D));
    static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(37, 99, 168));
    static readonly Brush Good = new SolidColorBrush(Color.FromRgb(0x1E, 0x78, 0x3C));
    static readonly Brush Warn = new SolidColorBrush(Color.FromRgb(0xB0, 0x58, 0x00));
    /// <summary>
    /// Fixed order in which the three bench methods are listed.
    /// </summary>
    static readonly BenchMethod[] MethodOrder = { BenchMethod.FourLengths, BenchMethod.TwoLengths, BenchMethod.PhoneGrid };

    /// <summary>
    /// Maps the _draft keys read through Number and Optional to the label shown beside each entry
    /// field.
    /// </summary>
    static readonly Dictionary<string, string> FieldLabels = new()
    {
        ["field"] = "打标范围", ["span"] = "测量范围", ["k"] = "地址比例 K",
        ["length"] = "线的长度", ["power"] = "功率", ["speed"] = "速度", ["frequency"] = "频率", ["pulse"] = "脉宽",
        ["focusCenter"] = "中间那条的焦点值", ["focusStep"] = "相邻两条的差",
        ["planeCenter"] = "起始焦点值", ["planeStep"] = "相邻两条的差",
        ["tickX1"] = "横线 1/3 刻度之间", ["tickX2"] = "横线 2/3 刻度之间", ["tickY1"] = "竖线 1/3 刻度之间", ["tickY2"] = "竖线 2/3 刻度之间",
        ["scaleX"] = "卡尺量横线", ["scaleY"] = "卡尺量竖线", ["ruleX"] = "尺子量横线", ["ruleY"] = "尺子量竖线",
        ["rangeX"] = "中心→右", ["rangeY"] = "中心→上", ["rangeL"] = "中心→左", ["rangeD"] = "中心→下", ["kManual"] = "K",
        ["bowTop"] = "顶边弯曲", ["bowRight"] = "右边弯曲", ["bowBottom"] = "底边弯曲", ["bowLeft"] = "左边弯曲",
        ["diag1"] = "对角线 左下→右上", ["diag2"] = "对角线 左上→右下", ["checkX"] = "十字横长", ["checkY"] = "十字竖长",
        ["tolerance"] = "允许误差", ["focusCheckStep"] = "一档",
        ["refWidth"] = "方框实际宽", ["refHeight"] = "方框实际高", ["threshold"] = "黑点阈值",
        ["x"] = "横线长", ["y"] = "竖线长", ["left"] = "中心→左", ["down"] = "中心→下",
    };

    /// <summary>
    /// A grid counts as answered only when the newest round actually printed it and the operator
    /// either picked a line or marked it unclear.
    /// </summary>
    bool PlaneGroupAnswered(int g) => Session.LastPlaneValues![g] != null && (_planePicks[g] >= 0 || _planeUnclear[g]);
    bool BowEdgeAnswered(int g) => Session.LastBowValues![g] != null && (_bowPicks[g] >= 0 || _bowUnclear[g]);

    // Ready for Next: no square in this grid, a picked one, or one marked unclear.
    bool PlaneGroupReady(int g) => Session.LastPlaneValues![g] == null || _planePicks[g] >= 0 || _planeUnclear[g];

    // "Recorded" for a finished grid — including one saved on an earlier visit.
    bool PlaneGroupRecorded(int g) => Session.LastPlaneValues![g] == null
        ? Session.PlaneRecorded?[g].HasValue == true
        : _planePicks[g] >= 0;
    /// <summary>
    /// Same rules as the plane grids, applied to the four bow edges; an edge the newest round did
    /// not print falls back to a value saved earlier.
    /// </summary>
    bool BowEdgeReady(int g) => Session.LastBowValues![g] == null || _bowPicks[g] >= 0 || _bowUnclear[g];
    bool BowEdgeRecorded(int g) => Session.LastBowValues![g] == null ? Session.BowRecorded?[g].HasValue == true : _bowPicks[g] >= 0;

    void StageJumpChanged(object sender, SelectionChangedEventArgs e)
    {
        // _refreshingJump stops a jump when the selector is being refilled by code, and choosing
        // the current stage does nothing.
        if (_refreshingJump || _stageJump.SelectedItem is not StageItem item || item.Stage == Flow.Stage) return;
        var target = item.Stage;
        // The focus choice is cleared so a pick made on one stage cannot carry over into the stage
        // being jumped to.
        Safe(() => { Flow.JumpTo(target, Device.Connected, Session.StepTesting); _focusChoice = -1; Render(); }, ".ctor");
    }

    async void NextClicked(object sender, RoutedEventArgs e) => await Act(Next, "下一步");

    void BackClicked(object sender, RoutedEventArgs e)
    {
        Safe(() => { Flow.Back(); _focusChoice = -1; Render(); }, ".ctor");
    }

    async void StopClicked(object sender, RoutedEventArgs e) => await RequestStop();

    async void StatusTick(object? sender, EventArgs e)
    {
        // The device status has "CC3D" shortened to "3D", ignoring case, before it is formatted
        // for display.
        _deviceStatus.Text = TELVIBEX.Resources.Localization.OperatorErrorText.ForDisplay(Device.Status?.Replace("CC3D", "3D", StringComparison.OrdinalIgnoreCase));
        UpdateNavigation();
        // Before the window loads, BindOnLoaded does the binding instead, so ticks only bind a
        // board once the window is up.
        if (IsLoaded) await AutoBindCurrentBoardAsync();
    }

    void CheckpointTick(object? sender, EventArgs e)
    {
        // The checkpoint timer acts as a one-shot. A save requested while the window or device is
        // busy is put off by rescheduling, so a checkpoint is never written in the middle of an
        // operation.
        _checkpointTimer.Stop();
        if (_busy || Device.IsBusy) { ScheduleCheckpoint(); return; }
        SaveCheckpoint();
    }

    void StopTimers(object? sender, EventArgs e)
    {
        _timer.Stop();
        _checkpointTimer.Stop();
    }

    async void BindOnLoaded(object sender, RoutedEventArgs e) => await AutoBindCurrentBoardAsync();

    async void EscapeKeyDown(object sender, KeyEventArgs e)
    {
        // Escape only stops a running device operation. Marking it handled keeps the key from
        // reaching other handlers.
        if (e.Key == Key.Escape && Device.IsBusy) { e.Handled = true; await RequestStop(); }
    }

    static void DrawSegment(Canvas canvas, double x1, double y1, double x2, double y2, Brush brush, double width = 1.8)
    {
        canvas.Children.Add(new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = brush, StrokeThickness = width });
    }

    static void DrawLabel(Canvas canvas, string text, double x, double y, Brush brush, double size = 13)
    {
        var label = Text(text, size, brush);
        Canvas.SetLeft(label, x); Canvas.SetTop(label, y);
        canvas.Children.Add(label);
    }

    /// <summary>
    /// Draws a horizontal dimension bar centred on x = 250, with 5-unit end ticks, and puts the
    /// label to its left using 7.2 units per character. For example, half = 100 and a 4-character
    /// label puts the label's left edge at 250 - 100 - 4 - 28.8 = 117.2.
    /// </summary>
    static void HorizontalSpan(Canvas canvas, Brush dim, double half, double y, string label)
    {
        DrawSegment(canvas, 250 - half, y, 250 + half, y, dim, 1.4);
        DrawSegment(canvas, 250 - half, y - 5, 250 - half, y + 5, dim, 1.4);
        DrawSegment(canvas, 250 + half, y - 5, 250 + half, y + 5, dim, 1.4);
        DrawLabel(canvas, label, 250 - half - 4 - 7.2 * label.Length, y - 10, dim, 12);
    }

    /// <summary>
    /// Vertical counterpart, centred on y = 175, with the label placed just right of the bar near
    /// its lower end.
    /// </summary>
    static void VerticalSpan(Canvas canvas, Brush dim, double half, double x, string label)
    {
        DrawSegment(canvas, x, 175 - half, x, 175 + half, dim, 1.4);
        DrawSegment(canvas, x - 5, 175 - half, x + 5, 175 - half, dim, 1.4);
        DrawSegment(canvas, x - 5, 175 + half, x + 5, 175 + half, dim, 1.4);
        DrawLabel(canvas, label, x + 6, 175 + half - 4, dim, 12);
    }

    /// <summary>
    /// With the default pattern every trial point is shown; with any other pattern only points
    /// whose Id is above 100 are shown.
    /// </summary>
    static bool ShowsTrialPoint(BenchPattern kind, Mm3dWizardTrialPoint point) => kind == default || point.Id > 100;

    static void GuideLine(Canvas canvas, double x1, double y1, double x2, double y2)
    {
        canvas.Children.Add(new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = Brushes.DarkOrange, StrokeThickness = 1.4 });
    }

    void BringVerifyIntoView() => _verifyAnchor?.BringIntoView();

    /// <summary>
    /// Writes span and K back into the draft with invariant "G8" formatting, so the fields show the
    /// values Session accepted. Emptying _planePicks means no plane pick in this window counts
    /// until a new grid is read.
    /// </summary>
    void SyncGeometryDraft()
    {
        _draft["span"] = Session.Geometry.Span.ToString("G8", CultureInfo.InvariantCulture);
        _draft["k"] = Session.Geometry.K.ToString("G8", CultureInfo.InvariantCulture);
        _explicitRange = true;
        _planePicks = Array.Empty<int>();
    }

    void EstimateKFromScales()
    {
        // The rule readings are optional, and a blank field becomes null; both caliper readings
        // are required.
        double? ruleX = _draft["ruleX"].Trim().Length > 0 ? Number("ruleX") : null;
        double? ruleY = _draft["ruleY"].Trim().Length > 0 ? Number("ruleY") : null;
        Session.EstimateK(Number("scaleX"), Number("scaleY"), ruleX, ruleY);
        SyncGeometryDraft();
        _message.Text = TELVIBEX.Resources.Localization.OperatorErrorText.ForDisplay(Session.ResultSummary);
        Render();
    }

    void RangeToolChanged(object sender, SelectionChangedEventArgs e)
    {
        // Index 0 of the tool selector means the range was measured with the rule.
        Session.RangeMeasuredWithRule = sender is Selector { SelectedIndex: 0 };
    }

    void ConfirmFourPointRange()
    {
        // Sends all four centre distances plus the two diagonals, each of which may be missing. If
        // the range is rejected, the four distance fields are cleared so the operator types them
        // again, and the check step opens only for an accepted range.
        bool accepted = Session.ConfirmRange(Number("rangeX"), Number("rangeY"), Number("rangeL"), Number("rangeD"), Optional("diag1"), Optional("diag2"));
        SyncGeometryDraft();
        if (!accepted) _draft["rangeX"] = _draft["rangeY"] = _draft["rangeL"] = _draft["rangeD"] = "";
        _message.Text = TELVIBEX.Resources.Localization.OperatorErrorText.ForDisplay(Session.ResultSummary);
        Render();
        if (accepted) ShowVerify();
    }

    void ConfirmTwoPointRange()
    {
        // The photo method never sends diagonals; the other methods send them when they were
        // filled in.
        bool accepted = Session.ConfirmRange(Number("rangeX"), Number("rangeY"),
            Session.Method == BenchMethod.PhoneGrid ? null : Optional("diag1"),
            Session.Method == BenchMethod.PhoneGrid ? null : Optional("diag2"));
        SyncGeometryDraft();
        if (!accepted) _draft["rangeX"] = _draft["rangeY"] = "";
        _message.Text = TELVIBEX.Resources.Localization.OperatorErrorText.ForDisplay(Session.ResultSummary);
        Render();
        if (accepted) ShowVerify();
    }

    void ApplyDiagonals()
    {
        Session.SetShearFromDiagonals(Number("diag1"), Number("diag2"));
        _message.Text = TELVIBEX.Resources.Localization.OperatorErrorText.ForDisplay(Session.ResultSummary);
        Render();
    }

    void ApplyManualK()
    {
        Session.SetK(Number("kManual"));
        SyncGeometryDraft();
        _message.Text = TELVIBEX.Resources.Localization.OperatorErrorText.ForDisplay(Session.ResultSummary);
        Render();
    }

    void UpdateNavigation()
    {
        // Back is locked on the first stage and while the window is busy. Stop stays available
        // while either the window or the device is working.
        _back.IsEnabled = !_busy && Flow.Stage != BenchWizardStage.Lens;
        _stop.IsEnabled = _busy || Device.IsBusy;
        string? reason = Flow.BlockReason(Device.Connected);
        string label = Flow.Stage switch
        {
            BenchWizardStage.Lens => _newLens ? "新建，下一步" : "用这个镜头，下一步",
            BenchWizardStage.CenterFocus => _focusChoice >= 0 ? "记录，下一步" : "下一步",
            BenchWizardStage.ScaleCheck => "下一步：找四周焦点",
            BenchWizardStage.PlaneFocus => Flow.Stages.Contains(BenchWizardStage.Measurement) ? "记录，去量尺寸" : "记录，去修边角",
            BenchWizardStage.Measurement => Flow.NeedsBow ? "下一步：修边角" : "下一步：检查",
            BenchWizardStage.EdgeBow => "记录，去检查",
            BenchWizardStage.Verification => "下一步：保存",
            _ => DiagnosticResult ? "保存诊断档" : "保存并使用"
        };
        _next.Content = label;

        // Flow's block reason sets the starting state. Each stage-specific block below replaces
        // both the verdict and the reason for its stage.
        bool complete = reason == null;
        if (Flow.Stage == BenchWizardStage.Lens)
        {
            complete = !string.IsNullOrWhiteSpace(_draft["name"]) && (_newLens || _existingLens != null);
            reason = complete ? null : "填名称；已有镜头要先选文件。";
        }
        if (Flow.Stage == BenchWizardStage.CenterFocus)
        {
            // Either a picked best square in this window or one saved on an earlier visit.
            complete = (_focusChoice >= 0 && Session.LastFocusValues != null) || Session.Focus?.Samples[0].Confirmed == true;
            reason = complete ? null : "先打 7 条线，再点最清楚的编号。";
        }
        if (Flow.Stage == BenchWizardStage.PlaneFocus)
        {
            // An unanswered square in the newest grid blocks Next, and so does one only marked unclear.
            bool allSharp = Session.LastPlaneValues != null && _planePicks.Length > 0
                && Enumerable.Range(0, _planePicks.Length).All(g => Session.LastPlaneValues![g] == null || _planePicks[g] >= 0 || _planeUnclear[g]);
            // A grid marked only unclear passes the first check but fails the second, because it
            // needs an actual pick. For example, if grid 3 is unclear with no pick, Next stays
            // disabled unless Session.HasFullFocus is already true.
            complete = Session.HasFullFocus || (allSharp && Enumerable.Range(0, _planePicks.Length).All(g =>
                Session.LastPlaneValues![g] == null ? Session.PlaneRecorded?[g].HasValue == true : _planePicks[g] >= 0));
            reason = complete ? null : "打全部 16 组，每组点一条最清楚的。";
        }
        if (Flow.Stage == BenchWizardStage.EdgeBow)
        {
            bool newestRecorded = Session.LastBowValues != null
                && Enumerable.Range(0, 4).All(g => Session.LastBowValues![g] == null || _bowPicks[g] >= 0 || _bowUnclear[g]);
            // The bow stage always has four edges. It can also be completed by a saved bow or by
            // skipping the stage.
            complete = Session.HasBow || Flow.BowSkipped
                || (newestRecorded && Enumerable.Range(0, 4).All(g => Session.LastBowValues![g] == null ? Session.BowRecorded?[g].HasValue == true : _bowPicks[g] >= 0));
            reason = complete ? null : "打长线，四边各点最直的一条；也可以跳过。";
        }
        // On the measurement stage only the hint text changes; completion was already decided from
        // Flow's reason.
        if (Flow.Stage == BenchWizardStage.Measurement && Session.Candidate == null && Session.MeasurementMarked)
            reason = Session.Method == BenchMethod.PhoneGrid ? "导入照片，点四个角，识别，再计算。" : "填量到的长度，再点计算。";
        if (_resultNote != null)
            _resultNote.Text = Session.Candidate != null
                ? (Session.Method == BenchMethod.PhoneGrid ? "已算好，下一步去检查。" : (Session.Verified ? "已算好，复测合格。" : "已算好，先用新校正复测。"))
                : (Session.MeasurementMarked
                    ? (Session.Method == BenchMethod.PhoneGrid ? "" : "填量到的长度，再点计算。")
                    : "");

        // Leaving without a re-check always says why; once warned, Next says it goes on anyway.
        if (complete && LeavingUnverified)
        {
            // complete stays true, so Next remains enabled. Once the warning for the current
            // UnverifiedKey has been given, only the button label changes.
            if (_unverifiedWarned == UnverifiedKey) _next.Content = "不验证，仍然下一步";
            reason = "新校正还没复测。建议先在本页打十字验一遍。";
        }

        _next.IsEnabled = !_busy && complete;
        _block.Text = _busy ? "正在处理…" : (reason ?? "");
        // The photo method's compute button only works on marks that belong to the current photo.
        foreach (var button in _pageControls.OfType<Button>())
        {
            // The button is found by its text and, for the photo method, enabled only when the
            // marks' revision matches the photo stamp held by Session.
            if (Equals(button.Content, "计算校正") && Session.Method == BenchMethod.PhoneGrid && Flow.Stage == BenchWizardStage.Measurement)
                button.IsEnabled = _photoRows != null && _photo!.MarkRevision == Session.PhotoStamp;
        }
    }

    async void ClosingWindow(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_allowClose) return;
        // Every close request is cancelled first. The real close happens later, once _allowClose
        // is set.
        e.Cancel = true;                                   // no second click can start a second close
        if (_closing) return;
        // The window is busy but the device is not, so there is nothing to release yet; the close
        // is refused instead of racing the running task.
        if (_busy && !Device.IsBusy) { _message.Text = "正在处理，请稍后关闭。"; return; }
        _closing = true;
        try
        {
            await Device.ReleaseAsync();
            SaveCheckpoint();                              // after the release: the recovery record never says "confirmed" before it is
            _allowClose = true;
            // Close is queued instead of called from inside this handler. When it runs, the
            // _allowClose check lets it through.
            Dispatcher.BeginInvoke(Close);
        }
        catch (Exception error)
        {
            // Resetting the flag lets a later close attempt try the release again.
            _closing = false;
            _message.Text = "设备还没确认停止，请按硬件急停：" + TELVIBEX.Resources.Localization.OperatorErrorText.Format(error);
        }
    }
}
