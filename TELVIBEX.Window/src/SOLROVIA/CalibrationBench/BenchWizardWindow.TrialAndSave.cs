/*
 * Draws a scaled preview of a calibration trial plan, runs that plan on the connected device as a
 * real mark or a red-light preview, and saves the computed correction to the host. PlanDiagram and
 * Trial both get a BenchPlan from Session.BuildPlan with values read through Number, but for
 * FocusCheck Trial uses the focusCheckStep field with a zero center while the diagram uses
 * focusCenter and focusStep. After a real run, Trial resets the picks and draft entries that
 * belong to that pattern. SaveToHost needs a current Candidate, exports the lens file, awaits the
 * host save delegate, then records a stamp of the saved state from CurrentResultStamp.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;
using Colors = System.Windows.Media.Colors;
using Brushes = System.Windows.Media.Brushes;
using Brush = System.Windows.Media.Brush;
using Applications = System.Windows.Application;
using FontFamily = System.Windows.Media.FontFamily;
using Mm3dWizardTrialPoint = TELVIBEX.Window.SystemParameters.Mm3dWizardTrialPoint;

namespace SOLROVIA.CalibrationBench;

internal sealed partial class BenchWizardWindow : Window
{
    /// <summary>
    /// Everything is drawn on a fixed 500 by 280 canvas centered near (250, 150) or (250, 152),
    /// then wrapped in a uniform Viewbox capped at 300 high so the diagram scales to its container.
    /// </summary>
    private FrameworkElement PlanDiagram(BenchPattern kind)
    {
        Canvas canvas = new() { Width = 500, Height = 280, Background = Brushes.White, ClipToBounds = true };
        void Line(double x1, double y1, double x2, double y2) =>
            canvas.Children.Add(new System.Windows.Shapes.Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = Warn, StrokeThickness = 1.2 });
        BenchPlan plan;
        // Any exception from Number or BuildPlan is not rethrown; its formatted text is drawn on
        // the canvas instead of the plan.
        try { plan = kind == BenchPattern.Plane ? Session.BuildPlan(kind, Number("planeCenter"), Number("planeStep")) : Session.BuildPlan(kind, Number("focusCenter"), Number("focusStep")); }
        catch (Exception error)
        {
            TextBlock failure = Text(TELVIBEX.Resources.Localization.OperatorErrorText.Format(error), 14, Muted);
            failure.Width = 440; Canvas.SetLeft(failure, 20); Canvas.SetTop(failure, 25); canvas.Children.Add(failure);
            return new Viewbox { Child = canvas, Stretch = System.Windows.Media.Stretch.Uniform, MaxHeight = 300 };
        }
        TextBlock description = Text(plan.Description, 12, Muted);
        description.Width = 470; Canvas.SetLeft(description, 12); Canvas.SetTop(description, 10); canvas.Children.Add(description);
        if (kind == BenchPattern.Plane || kind == BenchPattern.FocusCheck)
        {
            // The half field maps to 110 px, then shrinks by 0.85: a 100 mm field gives normalHalf
            // 50 and planeScale 110 / 50 * 0.85 = 1.87, so the gray square is 187 px wide.
            // Math.Max keeps the divisor at least 1 for fields under 2 mm or zero.
            double normalHalf = Session.Geometry.Field / 2; double planeScale = 110 / Math.Max(normalHalf, 1) * .85;
            Rectangle review = new() { Width = 2 * normalHalf * planeScale, Height = 2 * normalHalf * planeScale, Stroke = Brushes.LightGray, StrokeThickness = 1 };
            Canvas.SetLeft(review, 250 - normalHalf * planeScale); Canvas.SetTop(review, 150 - normalHalf * planeScale); canvas.Children.Add(review);
            for (int i = 0; i < plan.Groups.Length; i++)
            {
                BenchFocusGroup group = plan.Groups[i];
                // Groups with no recorded value are gray; groups with a value use Accent.
                Brush point = plan.GroupValues[i] == null ? Brushes.LightGray : Accent;
                // Y is subtracted because canvas Y grows downward while plan Y grows upward.
                double x = 250 + group.Xmm * planeScale; double y = 150 - group.Ymm * planeScale;
                Rectangle marker = new() { Width = 14, Height = 8, Fill = point };
                Canvas.SetLeft(marker, x - 7); Canvas.SetTop(marker, y - 4); canvas.Children.Add(marker);
                TextBlock label = Text((i + 1).ToString(), 12, point);
                // Two-digit numbers move 3 px further left so they stay roughly centered over the
                // marker.
                Canvas.SetLeft(label, x - (i + 1 >= 10 ? 7 : 4)); Canvas.SetTop(label, y - 22); canvas.Children.Add(label);
            }
            Ellipse axis = new() { Width = 6, Height = 6, Fill = Brushes.Gray }; Canvas.SetLeft(axis, 247); Canvas.SetTop(axis, 147); canvas.Children.Add(axis);
            return new Viewbox { Child = canvas, Stretch = System.Windows.Media.Stretch.Uniform, MaxHeight = 300, VerticalAlignment = VerticalAlignment.Top };
        }
        // Min and Max need at least one point in the plan for every kind drawn from here on.
        double minX = plan.Plan.Points.Min(p => p.X), maxX = plan.Plan.Points.Max(p => p.X), minY = plan.Plan.Points.Min(p => p.Y), maxY = plan.Plan.Points.Max(p => p.Y);
        // The point bounds plus an 8 mm margin are fitted into 390 by 185 px, with the span
        // floored at 12 mm for X and 8 mm for Y. A 40 by 20 mm plan gives min(390 / 48, 185 / 28)
        // = min(8.125, 6.61) = 6.61 px per mm.
        double scale = Math.Min(390 / Math.Max(12, maxX - minX + 8), 185 / Math.Max(8, maxY - minY + 8));
        double cxPart = (minX + maxX) / 2; double cyPart = (minY + maxY) / 2;
        bool phonePlan = Session.Method == BenchMethod.PhoneGrid && kind is BenchPattern.Measure or BenchPattern.Check;
        if (kind == BenchPattern.Bow)
        {
            TextBlock orientation = Text("1 顶边在上，2 右边在右；每条线左端/下端刻着编号", 13, Muted);
            Canvas.SetLeft(orientation, 60); Canvas.SetTop(orientation, 255); canvas.Children.Add(orientation);
        }
        Polyline? currentLine = null;
        foreach (Mm3dWizardTrialPoint point in plan.Plan.Points)
        {
            // In phone plans every Measure point and every Check point with Id above 100 is
            // skipped here, because those are drawn as dots further down.
            if (phonePlan && (kind == BenchPattern.Measure || point.Id > 100))
                continue;
            // A new polyline starts at each StartStroke point, or at the first point, so separate
            // strokes are not joined.
            if (point.StartStroke || currentLine == null)
            {
                currentLine = new Polyline { Stroke = point.Id == 4 && kind == BenchPattern.Check ? Brushes.LightGray : Accent, StrokeThickness = 1.8 };
                canvas.Children.Add(currentLine);
            }
            currentLine.Points.Add(new Point(250 + (point.X - cxPart) * scale, 152 - (point.Y - cyPart) * scale));
        }
        if (phonePlan)
        {
            // Each Id becomes one dot at the center of its points' bounding box. Ids above 100
            // drop 100, so 101 and 1 both count as 1, which gets a 7 px radius and a "1" label;
            // all others get 4 px.
            foreach (IGrouping<int, Mm3dWizardTrialPoint> g in plan.Plan.Points.Where(p => kind == BenchPattern.Measure || p.Id <= 100).GroupBy(p => p.Id))
            {
                double px = (g.Min(p => p.X) + g.Max(p => p.X)) / 2;
                double py = (g.Min(p => p.Y) + g.Max(p => p.Y)) / 2;
                int n = g.Key > 100 ? g.Key - 100 : g.Key;
                double sx = 250 + (px - cxPart) * scale;
                double sy = 152 - (py - cyPart) * scale;
                double d = n == 1 ? 7 : 4;
                Ellipse spot = new() { Width = 2 * d, Height = 2 * d, Fill = Accent };
                Canvas.SetLeft(spot, sx - d); Canvas.SetTop(spot, sy - d); canvas.Children.Add(spot);
                if (n == 1)
                {
                    TextBlock num = Text("1", 12, Accent);
                    Canvas.SetLeft(num, sx + 9); Canvas.SetTop(num, sy - 12); canvas.Children.Add(num);
                }
            }
        }
        if (kind == BenchPattern.Focus)
        {
            // Focus strokes are numbered in stroke order; each label sits 5 px left of its stroke
            // start, on a fixed row at y 235.
            Mm3dWizardTrialPoint[] starts = plan.Plan.Points.Where(p => p.StartStroke).ToArray();
            for (int i = 0; i < starts.Length; i++)
            {
                TextBlock label = Text((i + 1).ToString(), 14);
                Canvas.SetLeft(label, 245 + (starts[i].X - cxPart) * scale); Canvas.SetTop(label, 235); canvas.Children.Add(label);
            }
        }
        else if (!phonePlan && kind != BenchPattern.Bow)
        {
            // Check and Scale use their own cross lengths; every other kind reaching this branch
            // uses the geometry's measurement length.
            double len = kind == BenchPattern.Check ? Session.CheckCrossLengthMm : (kind == BenchPattern.Scale ? Session.ScaleCrossLengthMm : Session.Geometry.MeasurementLength);
            double half = len * scale / 2;
            double left = 250 - half; double right = 250 + half; double top = 152 - half; double bottom = 152 + half;
            // A horizontal dimension line at y 124 and a vertical one 25 px right of the cross,
            // each with end ticks, span the full cross length.
            Line(left, 124, right, 124); Line(left, 120, left, 128); Line(right, 120, right, 128);
            Line(right + 25, top, right + 25, bottom); Line(right + 21, top, right + 29, top); Line(right + 21, bottom, right + 29, bottom);
            if (Session.Method != BenchMethod.PhoneGrid)
            {
                // Arm numbers 1 to 4 go right, top, left and bottom; phone-grid methods leave them
                // out.
                foreach ((string label, double x, double y) in new (string, double, double)[] { ("1", right + 4, 134), ("2", 256, top - 4), ("3", left - 14, 134), ("4", 256, bottom - 18) })
                {
                    TextBlock t = Text(label, 14, Ink); Canvas.SetLeft(t, x); Canvas.SetTop(t, y); canvas.Children.Add(t);
                }
                // Measure adds short cross ticks at one third and two thirds of each half arm,
                // four per axis.
                if (kind == BenchPattern.Measure) foreach (double fraction in new[] { 1 / 3d, 2 / 3d }) foreach (int sign in new[] { -1, 1 })
                {
                    canvas.Children.Add(new Line { X1 = 250 + sign * fraction * half, Y1 = 145, X2 = 250 + sign * fraction * half, Y2 = 159, Stroke = Accent, StrokeThickness = 2.4 });
                    canvas.Children.Add(new Line { X1 = 243, Y1 = 152 - sign * fraction * half, X2 = 257, Y2 = 152 - sign * fraction * half, Stroke = Accent, StrokeThickness = 2.4 });
                }
            }
            TextBlock mark = Text(kind == BenchPattern.Check ? $"量中间十字的横、竖长度，应为 {len:G6} mm" : "① 量横线    ② 量竖线（刻痕中心到中心）", 14, Warn);
            Canvas.SetLeft(mark, 70); Canvas.SetTop(mark, 251); canvas.Children.Add(mark);
        }
        return new Viewbox { Child = canvas, Stretch = System.Windows.Media.Stretch.Uniform, MaxHeight = 300, VerticalAlignment = VerticalAlignment.Top };
    }
    /// <summary>
    /// The checks run before anything else: board refreshed and connected, laser type set, modality
    /// supported. Only then is the session bound to the board serial and the step test prepared,
    /// before the plan is built. Each failure is thrown to the caller.
    /// </summary>
    private async Task Trial(BenchPattern kind, bool preview)
    {
        await EnsureCurrentBoardAsync();
        if (!Device.Connected)
            throw new InvalidOperationException("请先在主程序连接并选择板卡。");
        if (_laserType == 0)
            throw new InvalidOperationException("请在主程序设置激光器类型。");
        LaserPhysicalType modality = SelectedLaser;
        BenchTrialCompiler.RequireSupported(modality);
        Session.BindBoard(Device.Serial);
        Session.PrepareStepTest(kind);
        BenchPlan plan = kind == BenchPattern.Plane ? Session.BuildPlan(kind, Number("planeCenter"), Number("planeStep")) : (kind == BenchPattern.FocusCheck ? Session.BuildPlan(kind, 0, Number("focusCheckStep")) : Session.BuildPlan(kind, Number("focusCenter"), Number("focusStep")));
        bool uv = modality == LaserPhysicalType.Uv;
        // A hosted device must have a settings snapshot; other devices fall back to default
        // settings.
        if (Device is HostedCalibrationDevice && _trialSettingsSnapshot == null)
            throw new InvalidOperationException("当前板卡的笔号参数未能载入，请检查主程序设备设置。" );
        TELVIBEX.Window.SystemParameters.Mm3dWizardTrialSettings settings = _trialSettingsSnapshot == null ? new() : _trialSettingsSnapshot.Snapshot();
        settings.LaserType = modality;
        // UV always runs at 100 percent power. The pulse field is multiplied by 1000, so 0.2
        // becomes 200 ns.
        settings.PowerPercent = uv ? 100 : Number("power");
        settings.MarkSpeedMmPerSecond = Number("speed");
        settings.FrequencyKhz = Number("frequency");
        settings.ContinuousWave = uv && _continuousWave;
        if (settings.UsesPulseWidth(modality))
            settings.PulseWidthNs = Number("pulse") * 1000;
        // The zero-power check is skipped for previews and for UV.
        if (!preview && !uv && settings.PowerPercent <= 0)
            throw new InvalidOperationException("功率是 0，打不出线。先填一个适合材料的功率。");
        string parameterText = uv
            ? $"UV · {(settings.ContinuousWave ? "CW" : "Q 高宽 " + _draft["pulse"] + " μs")} · {settings.FrequencyKhz:G6} kHz"
            : $"{(modality == LaserPhysicalType.Mopa ? "MOPA" : "光纤")} · 功率 {settings.PowerPercent:G6}% · {settings.FrequencyKhz:G6} kHz";
        string repeatWarning = kind == BenchPattern.Measure && Session.Candidate is not null
            ? "注意：重打十字线会清掉刚算好的校正，要重新量、重新算。\n\n"
            : (kind == BenchPattern.Range && Session.RangeConfirmed ? "注意：整幅十字不带校正，是用来重新定幅面的。要看新校正准不准，请用「用新校正打十字」。\n\n" : "");
        // The dialog defaults to Cancel; any result other than OK, including closing it, cancels
        // the run.
        if (!preview && MessageBox.Show(this, $"{repeatWarning}{(Device.IsOfflineSimulation ? "离线自测，不出光" : "即将出光")}：{plan.Description}\n{parameterText} · 速度 {settings.MarkSpeedMmPerSecond:G6} mm/s · {settings.RepeatCount} 次\n\n材料放好了吗？防护到位了吗？", "确认出光", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK)
        {
            _message.Text = "已取消。";
            return;
        }
        _message.Text = preview ? "红光指示中…" : "正在打标，可以按“停止”或 Esc。";
        // The run is awaited before the resets below, so if it throws, no picks or drafts are
        // cleared.
        await Device.RunAsync(Session, plan, settings, modality, preview, !preview, true);
        // Only real runs reset state: picks go to -1, unclear flags to false and draft fields to
        // empty. Measure and Range also clear the tick fields. Previews leave everything as it
        // was.
        if (!preview && kind == BenchPattern.Focus) _focusChoice = -1;
        if (!preview && kind == BenchPattern.Plane) { for (int i = 0; i < _planePicks.Length; i++) { _planePicks[i] = -1; _planeUnclear[i] = false; } }
        if (!preview && kind == BenchPattern.Measure) { _photoRows = null; _photo = new(); _draft["x"] = _draft["y"] = _draft["left"] = _draft["down"] = ""; }
        if (!preview && kind == BenchPattern.Check) { _checkRows = null; _checkPhoto = new(); _draft["checkX"] = _draft["checkY"] = ""; }
        if (!preview && kind == BenchPattern.Scale) { _draft["scaleX"] = _draft["scaleY"] = _draft["ruleX"] = _draft["ruleY"] = ""; }
        if (!preview && kind == BenchPattern.Range) { _draft["rangeX"] = _draft["rangeY"] = _draft["rangeL"] = _draft["rangeD"] = ""; }
        if (!preview && kind is BenchPattern.Measure or BenchPattern.Range) { _draft["tickX1"] = _draft["tickX2"] = _draft["tickY1"] = _draft["tickY2"] = ""; }
        if (!preview && kind == BenchPattern.Bow) { for (int i = 0; i < 4; i++) { _bowPicks[i] = -1; _bowUnclear[i] = false; } }
        if (!preview && kind == BenchPattern.FocusCheck) { for (int i = 0; i < _fcPicks.Length; i++) { _fcPicks[i] = -1; _fcUnclear[i] = false; } }
        _message.Text = Device.IsOfflineSimulation ? "离线模拟完成，没有出光。" : (preview ? "红光指示完成。" : "打完了。等激光停下再去看材料。");
    }
    private async Task SaveToHost(bool applyRequested)
    {
        string serialNumber = BenchWizardHostContext.LensSerialNumberNormalized(_lensSerialNumber);
        // Math.Round uses banker's rounding, so 110.5 becomes 110. checked throws
        // OverflowException if the rounded field does not fit in an int.
        int appliedField = checked((int)Math.Round(Session.Geometry.Field));
        string? resultHash = Session.Candidate is null ? null : BenchSession.Hash(Session.Candidate);
        // This throws before Export, so nothing is exported when there is no candidate.
        if (resultHash is null) throw new InvalidOperationException("校正结果已失效，请重新计算。");
        string exported = Flow.Export(_host.ResultRoot);
        BenchSaveRequest request = new(
            System.IO.Path.Combine(exported, Flow.LensName + ".lens"),
            serialNumber, _host.LaserScene, Session.Id, Session.BoardSerial, resultHash,
            appliedField, AppliedFieldMm, _workingDistanceMm,
            applyRequested, DiagnosticResult, Session.Verified, Session.SavedWithoutValidation);
        // The save cannot be cancelled. The export path, receipt and stamp are only stored after
        // it completes without throwing.
        BenchSaveReceipt receipt = await _saveAsync(request, CancellationToken.None);
        _lastExport = exported;
        _savedReceipt = receipt;
        _savedStateStamp = CurrentResultStamp();
        _message.Text = TELVIBEX.Resources.Localization.OperatorErrorText.ForDisplay(receipt.Message);
        SaveCheckpoint();
    }
    /// <summary>
    /// The stamp hashes the JSON of the session snapshot together with the lens name, serial
    /// number, applied field and working distance, so a change to any of these changes the hashed
    /// input.
    /// </summary>
    private string CurrentResultStamp() =>
        BenchSession.Hash(JsonSerializer.SerializeToUtf8Bytes(new
        {
            Session = Session.CreateSnapshot(),
            Flow.LensName, _lensSerialNumber, Field = AppliedFieldMm, _workingDistanceMm
        }));
    /// <summary>
    /// True only when VerifyHere is on, the session is not verified, and either the stage is past
    /// Measurement or a bow step is still needed.
    /// </summary>
    private bool LeavingUnverified =>
        VerifyHere && !Session.Verified && (Flow.Stage != BenchWizardStage.Measurement || Flow.NeedsBow);
    /// <summary>
    /// Combines the stage name with the candidate hash, leaving the hash empty when there is no
    /// candidate, for example "Measurement:".
    /// </summary>
    private string UnverifiedKey =>
        Flow.Stage.ToString() + ":" + (Session.Candidate != null ? BenchSession.Hash(Session.Candidate) : "");
}
