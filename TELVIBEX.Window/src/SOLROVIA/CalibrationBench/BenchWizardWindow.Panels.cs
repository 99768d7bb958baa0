/*
 * Builds the verification, mid-tick, focus-check and save panels of a calibration wizard by
 * appending controls to the shared `_page` panel. Each page reads `Session` and `Flow` state to
 * decide which sections appear and which buttons are enabled. Button handlers pass field values
 * (read through `Number` or `_draft`) to `Session`, then call `Render` so the page is rebuilt from
 * the new state. Check results carry the SHA-256 of the candidate they were taken against, so the
 * save page counts only checks that match the current candidate. Focus picks persist in `_fcPicks`
 * and `_fcUnclear` across renders and are reset once they are recorded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Common;
using TELVIBEX.Resources.Localization;
using OperatorText = TELVIBEX.Resources.Localization.OperatorErrorText;

namespace SOLROVIA.CalibrationBench;

internal sealed partial class BenchWizardWindow
{
    /// <summary>
    /// For the phone-grid method with a marked candidate, this shows the photo check flow and
    /// returns early. Otherwise it shows the check-pattern diagram with trial buttons, plus cross
    /// length fields for the caliper method. Both paths end with the optional focus check.
    /// </summary>
    private void VerificationPage()
    {
        var grid = Session.Method == BenchMethod.PhoneGrid;
        if (grid && Session.CandidateMarked)
        {
            TitleAndHint("拍检查图，看边角误差", "和刚才一样：方框放同一平面，拍照，点四个角，识别。工具会算出 16 个检查点的最大误差。");
            BuildPhotoInput(_checkPhoto, LoadCheckPhoto, DetectCheckPhoto, "识别检查点", () => _checkRows is not null);
            _page.Children.Add(Row(Field("允许误差（mm）", "tolerance", Session.ClearFieldCheck, true, 110), ActionButton("算误差", () =>
            {
                // The button is enabled only once rows exist, but this also rejects rows detected
                // from an earlier photo: the photo's `MarkRevision` must equal
                // `Session.CheckPhotoStamp`, so a stale detection cannot be scored against the
                // current mark.
                if (_checkRows is null || _checkPhoto.MarkRevision != Session.CheckPhotoStamp)
                {
                    throw new InvalidOperationException("先识别这次的检查图照片。");
                }
                Session.RecordFieldCheck(_checkRows, Number("tolerance"));
                Render();
            }, _checkRows is not null)));
            // A recorded field check is shown green when it passed and in the warning colour
            // otherwise, with a hint to remeasure or save.
            if (Session.FieldCheck is { } last)
            {
                _page.Children.Add(Text($"{last.Points} 个检查点，最大误差 {last.MaximumErrorMm:F2} mm，平均 {last.RmsErrorMm:F2} mm。{(last.Passed ? "合格。" : "超过允许误差。可以回到上一步重新量，或先保存。")}", 18, last.Passed ? Good : Warn));
            }
            _page.Children.Add(Row(ActionButton("先保存，以后再检查", () =>
            {
                // Lets the operator store the candidate unchecked and verify later; the button is
                // enabled only when a candidate exists.
                Flow.SaveCandidateWithoutValidation();
                Render();
            }, Session.Candidate is not null)));
            // At this point the check pattern has already been marked, so the re-mark controls sit
            // inside a collapsed advanced section instead of in the main column.
            _page.Children.Add(Advanced("要重新打检查图？", TrialParameters(),
                TrialButtons(BenchPattern.Check, "重新打检查图")));
            FocusCheckSection();
            return;
        }
        // `grid` selects the wording: phone grid marks a cross plus 16 check points, while the
        // caliper path marks only a cross to measure.
        TitleAndHint(grid ? "检查边角" : "复测",
            grid ? "用算好的校正再打一次：中间一个十字，加 16 个检查点。打完拍照。" : "用算好的校正再打一个十字，量横竖长度，看误差有多大。");
        _page.Children.Add(TwoColumns(Diagram(BenchPattern.Check),
            Stack(TrialParameters(), TrialButtons(BenchPattern.Check,
                grid ? "打检查图" : "打复测十字"))));
        if (!grid)
        {
            // The straightedge hint appears only after bow correction was applied, because the
            // hint refers to edge lines that the check pattern then carries.
            if (Session.BowApplied)
            {
                _page.Children.Add(Text("四条边上各有一条直线：拿钢直尺靠上去，中间和两头都贴住就说明边角修对了。", 14, Muted));
            }
            // Passing true allows the save-without-checking button next to the calculate button,
            // but only in the Verification stage.
            CrossCheckRows(true);
        }
        FocusCheckSection();
    }

    /// <summary>
    /// True when a candidate exists, the method is not phone grid, and the stage is either
    /// Measurement or ScaleCheck after the range step already supplied a measurement.
    /// </summary>
    private bool VerifyHere => Session.Candidate is not null && Session.Method != BenchMethod.PhoneGrid
        && ((Flow.Stage == BenchWizardStage.ScaleCheck && Session.RangeProvidedMeasurement) ||
            Flow.Stage == BenchWizardStage.Measurement);

    // 复核是用新校正再打一次十字，量横竖长度。
    private void CrossCheckBlock(string heading, bool withParameters)
    {
        // The heading is kept as `_verifyAnchor` so that `ShowVerify` can scroll back to this
        // block after a recalculation.
        var head = Text(heading, 16);
        _page.Children.Add(head);
        _verifyAnchor = head;
        var drawing = new ContentControl
        {
            Content = PlanDiagram(BenchPattern.Check),
            VerticalAlignment = VerticalAlignment.Top,
            MaxHeight = 200
        };
        // The label changes once the candidate has been marked, so the operator can tell a first
        // mark from a re-mark.
        var redraw = TrialButtons(BenchPattern.Check,
            Session.CandidateMarked ? "用新校正再打一次" : "用新校正打十字");
        // `withParameters` decides whether the trial parameter inputs sit above the mark button or
        // the button stands alone.
        _page.Children.Add(TwoColumns(drawing,
            withParameters ? Stack(TrialParameters(), redraw) : Stack(redraw)));
        CrossCheckRows(false);
        if (Session.Verified)
        {
            _page.Children.Add(Text("新校正复测合格，可以下一步。", 16, Good));
        }
    }

    /// <summary>
    /// Collects four centre-to-tick distances at 1/3 and 2/3 along each axis and passes them to
    /// `Session.SetAxisTicks`. The button is enabled only when a candidate exists.
    /// </summary>
    private void AxisTicksBlock(string heading)
    {
        _page.Children.Add(Text(heading, 16));
        _page.Children.Add(Text("就在刚才量两端的那张十字上，每条线离中心 1/3、2/3 处各有一道短刻度。按图量四段，都是刻度中心到刻度中心。只量两端时，振镜中段的非线性会让幅面中间差出几毫米。", 13, Muted));
        var rows = Stack(Field("① 横 1/3（mm）", "tickX1", null, true, 90), Field("② 横 2/3（mm）", "tickX2", null, true, 90),
            Field("③ 竖 1/3（mm）", "tickY1", null, true, 90), Field("④ 竖 2/3（mm）", "tickY2", null, true, 90),
            ActionButton(Session.AxisTicks is null ? "按中间刻度重算" : "更新中间刻度", () =>
            {
                Session.SetAxisTicks(Number("tickX1"), Number("tickX2"), Number("tickY1"), Number("tickY2"));
                _message.Text = OperatorText.ForDisplay(Session.ResultSummary);
                Render();
                // The scroll is queued after `Render` so that it targets the rebuilt page once
                // layout has run.
                ShowVerify();
            }, Session.Candidate is not null));
        _page.Children.Add(TwoColumns(TicksDiagram(), rows));
        if (Session.AxisTicks is not null)
        {
            _page.Children.Add(Text("中间刻度已算进校正。", 15, Good));
        }
    }

    // 自画十字 + 中间刻度（粗短线是刻度，细线是十字），示意图不按比例。
    private FrameworkElement TicksDiagram()
    {
        // A fixed 500×330 canvas that the returned `Viewbox` scales. `cx`/`cy` is the cross
        // centre, `halfX`/`halfY` are arm half-lengths in canvas units, and `gap` is the length of
        // a mid tick.
        var canvas = new Canvas { Width = 500, Height = 330, Background = System.Windows.Media.Brushes.White, ClipToBounds = true };
        const double cx = 250, cy = 175, halfX = 185, halfY = 120;
        const double gap = 18;
        Brush dim = System.Windows.Media.Brushes.DarkOrange;
        // Local helper; every shape goes straight into `canvas.Children`, so drawing order is
        // stacking order.
        void Line(double x0, double y0, double x1, double y1, Brush stroke, double width)
            => canvas.Children.Add(new System.Windows.Shapes.Line { X1 = x0, Y1 = y0, X2 = x1, Y2 = y1, Stroke = stroke, StrokeThickness = width });

        void Label(string text, double x, double y, Brush brush, double size)
        {
            var block = new TextBlock { Text = text, Foreground = brush, FontSize = size };
            Canvas.SetLeft(block, x);
            Canvas.SetTop(block, y);
            canvas.Children.Add(block);
        }

        // 横向尺寸：从中心往右量到刻度，字写在线上方
        void WidthLabel(double length, double y, string text)
        {
            Line(cx, y, cx + length, y, dim, 1);
            Line(cx, y - 4, cx, y + 4, dim, 1);
            Line(cx + length, y - 4, cx + length, y + 4, dim, 1);
            Label(text, cx + 4, y - 18, dim, 12);
        }

        // 竖向尺寸：从中心往上量到刻度，字写在线右侧
        void HeightLabel(double length, double x, string text)
        {
            Line(x, cy, x, cy - length, dim, 1);
            Line(x - 4, cy, x + 4, cy, dim, 1);
            Line(x - 4, cy - length, x + 4, cy - length, dim, 1);
            Label(text, x + 4, cy - length / 2 - 8, dim, 12);
        }

        // 两条十字轴
        Line(cx - halfX, cy, cx + halfX, cy, Accent, 1.8);
        Line(cx, cy - halfY, cx, cy + halfY, Accent, 1.8);
        // 每条轴两端的端点小刻度；中间刻度画在 1/3、2/3 处。
        foreach (var (ex, ey) in new[] { (cx - halfX, cy), (cx + halfX, cy) })
        {
            Line(ex, ey - 6, ex, ey + 6, Accent, 1.4);
        }
        foreach (var (ex, ey) in new[] { (cx, cy - halfY), (cx, cy + halfY) })
        {
            Line(ex - 6, ey, ex + 6, ey, Accent, 1.4);
        }
        // 中间刻度：每条轴上 ±1/3、±2/3 处各一道
        foreach (var t in new[] { 1 / 3.0, 2 / 3.0 })
        {
            foreach (var side in new[] { -1, 1 })
            {
                // Vertical ticks use `cy - side*t*halfY`, so side +1 draws the tick above centre,
                // matching the upward height labels.
                Line(cx + side * t * halfX, cy - gap / 2, cx + side * t * halfX, cy + gap / 2, Accent, 2.4);
                Line(cx - gap / 2, cy - side * t * halfY, cx + gap / 2, cy - side * t * halfY, Accent, 2.4);
            }
        }
        // Arm-end numbers run right, top, left, bottom around the cross.
        Label("1", cx + halfX + 6, cy - 10, Ink, 15);
        Label("2", cx + 7, cy - halfY - 12, Ink, 15);
        Label("3", cx - halfX - 16, cy - 10, Ink, 15);
        Label("4", cx + 7, cy + halfY - 6, Ink, 15);
        // The first argument of `TickExpectedMm` is 0 for the horizontal rows and 1 for the
        // vertical rows; the second is the third (1 or 2). The expected length is rounded to whole
        // mm for the "约" hint. The y values 149 and 125 keep the horizontal dimension lines above
        // the axis at y 175.
        WidthLabel(halfX / 3, 149, $"① 约 {Session.TickExpectedMm(0, 1):F0}");
        WidthLabel(2 * halfX / 3, 125, $"② 约 {Session.TickExpectedMm(0, 2):F0}");
        HeightLabel(halfY / 3, 280, $"③ 约 {Session.TickExpectedMm(1, 1):F0}");
        HeightLabel(2 * halfY / 3, 312, $"④ 约 {Session.TickExpectedMm(1, 2):F0}");
        Label("示意图，不按比例。粗短线是刻度，量刻度中心到中心。", 20, 309, Muted, 12);
        // Uniform stretch preserves the canvas proportions while capping the height at 320.
        return new Viewbox { Child = canvas, Stretch = Stretch.Uniform, MaxHeight = 320, VerticalAlignment = VerticalAlignment.Top };
    }

    /// <summary>
    /// `BeginInvoke` runs the scroll at Loaded priority instead of immediately; if no anchor has
    /// been set, the null-conditional skips it.
    /// </summary>
    private void ShowVerify()
    {
        // 等新插入的行排好版，再滚到锚点行。
        Dispatcher.BeginInvoke(new Action(() => _verifyAnchor?.BringIntoView()),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// All three fields pass `Session.ClearDimensionCheck` as their first delegate argument.
    /// Calculate is enabled only when the candidate is marked, i.e. the cross was drawn with the
    /// current correction.
    /// </summary>
    private void CrossCheckRows(bool offerSkip)
    {
        _page.Children.Add(Row(
            Field("十字横长（mm）", "checkX", Session.ClearDimensionCheck, true, 110),
            Field("十字竖长（mm）", "checkY", Session.ClearDimensionCheck, true, 110),
            Field("允许误差（mm）", "tolerance", Session.ClearDimensionCheck, true, 110)));
        var calculate = ActionButton("算误差", () =>
        {
            Session.RecordDimensionCheck(Number("checkX"), Number("checkY"), Number("tolerance"));
            Render();
        }, Session.CandidateMarked);
        _page.Children.Add(offerSkip && Flow.Stage == BenchWizardStage.Verification
            ? Row(calculate, ActionButton("先保存，以后再检查", () => { Flow.SaveCandidateWithoutValidation(); Render(); }, Session.Candidate is not null))
            : Row(calculate));
        // A recorded check shows its result and a refine button. With no check, an unmarked
        // candidate and at least one refinement done, the operator is warned to re-mark instead.
        switch (Session.DimensionCheck)
        {
            case { } check:
            {
                // In the Verification stage the text adds that only the centre size was confirmed,
                // since a cross check says nothing about the corners.
                _page.Children.Add(Text($"最大误差 {check.MaximumErrorMm:F2} mm。{(check.Passed ? "合格。" : "超过允许误差。")}" +
                    (Flow.Stage == BenchWizardStage.Verification ? "这只说明中间的大小对了，四个角没有检查。" : ""), 18, check.Passed ? Good : Warn));
                _page.Children.Add(Row(
                    ActionButton("按复测修正尺寸", () =>
                    {
                        Session.RefineFromDimensionCheck();
                        // Clearing the two length drafts after refining means the old measurement
                        // cannot be resubmitted against the changed correction table; the
                        // tolerance is kept.
                        _draft["checkX"] = _draft["checkY"] = "";
                        _message.Text = OperatorText.ForDisplay(Session.ResultSummary);
                        Render();
                    }, true),
                    new TextBlock { Text = "修正后校正表就变了，材料上这张图作废，必须用新校正再打一次、再量。", VerticalAlignment = VerticalAlignment.Center, Foreground = Muted, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 }));
                break;
            }
            case null when !Session.CandidateMarked && Session.DimensionRefinements > 0:
                _page.Children.Add(Text("尺寸已修正，校正表变了。请用新校正再打一次十字，再量一次。", 16, Warn));
                break;
        }
    }

    // 焦点复核（可选）：在没参与拟合的位置各打一组线，看哪条最清楚。
    private void FocusCheckSection()
    {
        // The whole section is skipped when the flow has no focus stage.
        if (!Flow.NeedsFocus)
        {
            return;
        }
        _page.Children.Add(Text("焦点复核（可选）：在 8 个没参与拟合的位置各打 7 条线，围绕已算好的焦面。焦面对了，每处最清楚的都该是 4 号。", 15, Ink));
        if (_draft["focusCheckStep"].Length == 0)
        {
            // The default step is formatted with the invariant culture so the seeded text does not
            // depend on the operator's decimal separator.
            _draft["focusCheckStep"] = Session.DefaultFocusCheckStep.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        BenchFocusGroup[] pendingGroups;
        try
        {
            // Prefers the groups from the last marked focus-check run; any exception while
            // computing them leaves the section with buttons but no group rows.
            pendingGroups = Session.LastFocusCheckGroups ?? Session.FocusCheckGroups();
        }
        catch
        {
            pendingGroups = [];
        }
        // The pick arrays survive re-renders and are rebuilt only when the group count changes; -1
        // means no pick yet.
        if (_fcPicks.Length != pendingGroups.Length)
        {
            _fcPicks = Enumerable.Repeat(-1, pendingGroups.Length).ToArray();
            _fcUnclear = new bool[pendingGroups.Length];
        }
        // Slot buttons and the unclear boxes are enabled only after a focus-check run has produced
        // values.
        var ready = Session.LastFocusCheckValues is not null;
        _page.Children.Add(Row(
            AsyncButton("红光看位置", () => Trial(BenchPattern.FocusCheck, true), Device.HasBoard && SupportedLaserSelection),
            AsyncButton("打复核线", () => Trial(BenchPattern.FocusCheck, false), Device.HasBoard && SupportedLaserSelection),
            Field("一档（焦点值）", "focusCheckStep", null, true, 80)));
        for (var i = 0; i < pendingGroups.Length; i++)
        {
            // Copies of the loop variables: C# `for` loops share one variable across iterations,
            // so without these copies every handler would see the final index.
            var group = i;
            /*每组一行：组名 + 1..7 七个按钮，已选的那个变色。*/
            var wrap = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
            wrap.Children.Add(new TextBlock
            {
                Text = $"{group + 1} {pendingGroups[group].Name}",
                MinWidth = 110, VerticalAlignment = VerticalAlignment.Center, FontSize = 14
            });
            for (var slot = 0; slot < 7; slot++)
            {
                var capturedSlot = slot;
                var pick = ActionButton((slot + 1).ToString(), () =>
                {
                    _fcPicks[group] = capturedSlot;
                    _fcUnclear[group] = false;
                    Render();
                }, ready);
                pick.MinWidth = 50;
                pick.MinHeight = 28;
                pick.Padding = new Thickness(8, 1, 8, 1);
                pick.Margin = new Thickness(0, 0, 6, 0);
                // Only the picked slot is highlighted, and only when the group is not also marked
                // unclear.
                if (_fcPicks[group] == slot && !_fcUnclear[group])
                {
                    /*已选：用强调色盖过全局按钮样式*/
                    pick.Background = Accent;
                    pick.Foreground = System.Windows.Media.Brushes.White;
                    pick.BorderBrush = Accent;
                }
                wrap.Children.Add(pick);
            }
            var unclear = new CheckBox { Content = "看不清", IsChecked = _fcUnclear[group], IsEnabled = ready, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 10, 0) };
            // Checking "unclear" clears the pick, and picking a slot clears "unclear", so each
            // group holds at most one of the two.
            unclear.Checked += (_, __) => { _fcUnclear[group] = true; _fcPicks[group] = -1; Render(); };
            unclear.Unchecked += (_, __) => { _fcUnclear[group] = false; Render(); };
            wrap.Children.Add(unclear);
            _page.Children.Add(wrap);
        }
        // Recording needs every group to be either picked or marked unclear.
        var enabled = ready && Enumerable.Range(0, pendingGroups.Length).All(g => _fcPicks[g] >= 0 || _fcUnclear[g]);
        _page.Children.Add(Row(PrimaryButtonSync("记录复核", () =>
        {
            // Picks become nullable 0-based slots, e.g. [3, -1] with unclear [false, true] becomes
            // [3, null]; slot 3 is button "4". `_fcUnclear` is cloned because the loop below
            // resets it after the call.
            Session.ConfirmFocusCheck(_fcPicks.Select(p => p < 0 ? (int?)null : p).ToArray(), (bool[])_fcUnclear.Clone());
            _message.Text = OperatorText.ForDisplay(Session.ResultSummary);
            for (var i = 0; i < _fcPicks.Length; i++)
            {
                _fcPicks[i] = -1;
                _fcUnclear[i] = false;
            }
            Render();
        }, enabled), ActionButton("按复核修正焦面",
            () => { Session.ApplyFocusCheck(); _message.Text = OperatorText.ForDisplay(Session.ResultSummary); Render(); },
            Session.FocusCheck is not null && !Session.FocusCheck.Passed && Session.FocusCheck.Unclear == 0)));
        if (Session.FocusCheck is { } result)
        {
            // Three outcomes: passed, inconclusive because of unclear groups, or failed with its
            // largest deviation, each shown alongside the step size.
            _page.Children.Add(Text(result.Passed
                ? $"焦点复核通过，最大偏差 {result.MaximumAbsResidualS:G4}（一档 {result.StepS:G4}）。"
                : (result.Unclear > 0
                    ? $"{result.Unclear} 处看不清，没有结论。"
                    : $"焦点有偏差：最大 {result.MaximumAbsResidualS:G4}（一档 {result.StepS:G4}）。"),
                16, result.Passed ? Good : Warn));
        }
    }

    private void SavePage()
    {
        // A saved receipt is dropped once the result stamp differs. The message is replaced only
        // if it still shows that receipt's text, so any other message is left alone.
        if (_savedReceipt is not null && _savedStateStamp != CurrentResultStamp())
        {
            /*结果变了之后旧收据作废*/
            if (_message.Text == OperatorText.ForDisplay(_savedReceipt.Message))
            {
                _message.Text = "校正结果已改变，请重新保存。";
            }
            _savedReceipt = null;
            _lastExport = null;
            _savedStateStamp = null;
        }
        TitleAndHint("保存校正", "保存到镜头管理，可直接使用。");
        _page.Children.Add(Text(_lensSerialNumber + " · " + Flow.LensName, 20, Accent));
        _page.Children.Add(Text($"校正范围 {Session.Geometry.Field:G6} mm · 将使用 {AppliedFieldMm} mm", 15));
        _page.Children.Add(Text(_workingDistanceMm is { } distance ? $"工作距离 {distance:G6} mm" : "工作距离未记录", 13, Muted));
        _page.Children.Add(Text($"{(_newLens ? "新镜头" : "重新校正")} · 打标范围 {Session.Geometry.Field:G6} mm · " +
                                (Session.Method == BenchMethod.PhoneGrid
                                    ? $"手机拍照 {Session.Geometry.GridSize}×{Session.Geometry.GridSize} 点"
                                    : "卡尺量长度"), 15));
        // Plane status priority: applied plane, then a plane preserved from the original file,
        // then not calibrated at all.
        var planeClause = Session.PlaneApplied ? "焦点：中心和四周都已校正。"
            : Flow.PreservePlane ? "焦点：沿用原文件。" : "焦点：未校正，只修了尺寸。";
        if (Session.BowApplied)
        {
            _page.Children.Add(Text("边角：" + Session.BowText() + " 已修正。", 15));
        }
        if (Session.Shear != 0)
        {
            // `Shear` is in radians and shown in degrees with a forced sign and three decimals;
            // e.g. 0.001 rad shows "+0.057°".
            _page.Children.Add(Text($"两轴不垂直：{Session.Shear * 180 / Math.PI:+0.000;-0.000;0}° 已修正。", 15));
        }
        // With no candidate the hash is null. A check counts only if its `CandidateSha256` equals
        // this hash, so results taken before a later change to the candidate stop counting.
        var candidateHash = Session.Candidate is { } candidate ? BenchSession.Hash(candidate) : null;
        var freshFocus = Session.FocusCheck?.Passed == true && Session.FocusCheck.CandidateSha256 == candidateHash;
        // `staleFocus` is any check for this candidate; it is consulted only when `freshFocus` is
        // false, so in practice it means a check that did not pass.
        var staleFocus = Session.FocusCheck is not null && Session.FocusCheck.CandidateSha256 == candidateHash;
        var freshField = Session.FieldCheck?.Passed == true && Session.FieldCheck.CandidateSha256 == candidateHash;
        var freshDimension = Session.DimensionCheck?.Passed == true && Session.DimensionCheck.CandidateSha256 == candidateHash;
        if (Flow.NeedsFocus)
        {
            _page.Children.Add(Text(freshFocus
                ? $"焦点复核：通过，最大偏差 {Session.FocusCheck!.MaximumAbsResidualS:G4}。"
                : (staleFocus
                    ? $"焦点复核：有偏差 {Session.FocusCheck!.MaximumAbsResidualS:G4}，未修正。"
                    : "焦点复核：未做。"), 15, freshFocus ? Good : Muted));
        }
        // A passed field check outranks a passed dimension check; with neither, the summary says
        // nothing was checked.
        var checkSummary = freshField
            ? $"检查：16 个点最大误差 {Session.FieldCheck!.MaximumErrorMm:F2} mm，合格。"
            : freshDimension
                ? $"检查：中间 {Session.DimensionCheck!.TargetMm:G6} mm 十字合格，四角未检查。"
                : "检查：还没有检查，先保存。";
        // Either the step-testing flag or faked prerequisites triggers the diagnostic-only
        // warning.
        if (Session.StepTesting || Session.PrerequisitesFaked)
        {
            _page.Children.Add(Text("这次用过「试功能」补过前置条件，导出的镜头档只标记为诊断用，不能当生产镜头。", 15, Warn));
        }
        _page.Children.Add(Text(planeClause, 15));
        _page.Children.Add(Text(checkSummary, 15, Session.Verified ? Good : Warn));
        _page.Children.Add(Row(
            AsyncButton("仅保存", () => SaveToHost(false), true)));
        // The receipt message is shown only while both the export and the receipt are still
        // present, i.e. after a save whose result has not changed since.
        if (_lastExport is not null && _savedReceipt is not null)
        {
            _page.Children.Add(Text(OperatorText.ForDisplay(_savedReceipt.Message), 15, Good));
        }
    }

    /// <summary>
    /// The left column takes the remaining width and the right column is fixed at 300. Any margin
    /// already set on the right element is overwritten with an 18-unit left gap.
    /// </summary>
    private static FrameworkElement TwoColumns(UIElement left, UIElement right)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 15) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        grid.Children.Add(left);
        Grid.SetColumn(right, 1);
        if (right is FrameworkElement rightElement)
        {
            rightElement.Margin = new Thickness(18, 0, 0, 0);
        }
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// Stores the pattern kind and its frame in `_diagramKind` and `_diagram`, so these fields
    /// always refer to the most recently built diagram.
    /// </summary>
    private FrameworkElement Diagram(BenchPattern kind)
    {
        _diagramKind = kind;
        var frame = new ContentControl { Content = PlanDiagram(kind), VerticalAlignment = VerticalAlignment.Top };
        _diagram = frame;
        return frame;
    }
}
