/*
 * Builds three calibration-wizard pages: finding the centre focus from a ladder of seven lines,
 * finding focus across the plane groups, and setting K and the field size from measured crosses.
 * Each page method appends controls to _page and reads or changes Session and the _draft text
 * fields. Button and checkbox handlers update that state and call Render, so picks must live in
 * fields such as _focusChoice, _planePicks and _planeUnclear between drawings. Edits that make
 * marked lines stale go through the Invalidate methods, which forget the picks, drop the session's
 * trial and disable every button in _focusButtons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SOLROVIA.CalibrationBench;

internal sealed partial class BenchWizardWindow : Window
{
    private void CenterFocusPage()
    {
        // Every visit to this page resets the session's focus position to zero before anything is
        // drawn.
        Session.FocusPosition = 0;
        TitleAndHint("找中心焦点", "在材料中间打 7 条竖线，焦点从很近到很远（第一轮两端差 9 档）。看哪条最细最清楚，点它的编号，下一轮自动围绕它细分。");

        StackPanel diagram = Stack(Diagram(BenchPattern.Focus));
        // Before any pick the button runs the first ladder; after a pick it names the chosen line
        // (one-based) and the step that PickCentreLine has just written to the draft.
        string trialLabel = _focusChoice < 0 ? "打这 7 条线" : $"围绕第 {_focusChoice + 1} 条再打（步长 {_draft["focusStep"]}）";
        // Editing either advanced field makes the marked lines stale, so both callbacks drop the
        // current pick.
        StackPanel side = Stack(TrialParameters(), TrialButtons(BenchPattern.Focus, trialLabel), Advanced("高级：焦点值与步长", Field("中间那条的焦点值", "focusCenter", () => InvalidateFocusSelection()), Field("相邻两条的差", "focusStep", () => InvalidateFocusSelection())));
        _page.Children.Add(TwoColumns(diagram, side));

        _page.Children.Add(Text("材料上最清楚的是第几条？（线下面刻着编号）"));
        _page.Children.Add(Text("七条都一样清楚：这颗镜头景深长，选 4 就行。七条都模糊、或看不出粗细差别：点下面「范围加倍再打」。", 14, Muted));

        WrapPanel picks = new() { Margin = new Thickness(0, 0, 0, 12) };
        // The seven pick buttons stay disabled until the session holds focus values from a marked
        // trial, because PickCentreLine indexes into those values.
        bool canRetick = Session.LastFocusValues is not null;
        for (int i = 0; i < 7; i++)
        {
            // A per-iteration copy, so each click handler captures its own index rather than the
            // shared loop variable.
            int id = i;
            Button button = ActionButton((i + 1).ToString(), () => PickCentreLine(id), canRetick);
            button.MinWidth = 64;
            if (_focusChoice == i)
            {
                button.Background = Accent;
                button.Foreground = Brushes.White;
                button.BorderBrush = Accent;
            }
            picks.Children.Add(button);
            // Kept in _focusButtons so the Invalidate methods can disable them immediately,
            // without waiting for a render.
            _focusButtons.Add(button);
        }
        _page.Children.Add(picks);
        if (_focusChoice >= 0)
        {
            // The first and last of the seven (indices 0 and 6) sit at the ends of the ladder, so
            // the hint says the next round searches outward instead of refining between
            // neighbours.
            _page.Children.Add(Text(_focusChoice is 0 or 6 ? "选在边上：下一次围绕它往外找（步长 " + _draft["focusStep"] + "）。够清楚就直接下一步。" : "下一次会围绕它细分（步长 " + _draft["focusStep"] + "）再打。够清楚就直接下一步。", 14, Muted));
        }

        // The current step is clamped to at least 1 before doubling, so 0 or a negative step
        // becomes 2 and 15 becomes 30. The session then switches to its geometric ladder. The
        // button is enabled only once focus values exist.
        _page.Children.Add(Row(ActionButton("都不清楚？范围加倍再打", () => { _draft["focusStep"] = (Math.Max(1, Number("focusStep")) * 2).ToString(CultureInfo.InvariantCulture); Session.UseGeometricFocusLadder(); InvalidateFocusSelection(); _message.Text = "范围已加倍，请再打一次。"; Render(); }, Session.LastFocusValues is not null)));
    }

    /// <summary>
    /// Records which of the seven centre lines the operator picked,
    /// and sets the next trial up around it.
    /// </summary>
    private void PickCentreLine(int id)
    {
        _focusChoice = id;
        double[] values = Session.LastFocusValues!;
        double centre = values[id];
        // The value BenchSession.NeighbourGap returns for this index sets the size of the next
        // step.
        double nearest = BenchSession.NeighbourGap(values, id);
        _draft["focusCenter"] = centre.ToString(CultureInfo.InvariantCulture);
        // An end line keeps the whole gap so the next ladder can reach past the old range, while
        // an inner line takes a third of it to refine. The result is rounded and never below 5: a
        // gap of 30 gives 30 at an end and 10 inside, and a gap of 12 inside gives 4, raised to 5.
        _draft["focusStep"] = Math.Max(5, Math.Round(id is 0 or 6 ? nearest : nearest / 3)).ToString(CultureInfo.InvariantCulture);
        // After a pick the next trial uses the session's linear ladder, whereas the doubling
        // button selects the geometric one.
        Session.UseLinearFocusLadder();
        Render();
    }

    /// <summary>
    /// Any edit behind the seven lines makes the picks stale: forget the
    /// choice and lock the picks until the trial is run again.
    /// </summary>
    private void InvalidateFocusSelection()
    {
        _focusChoice = -1;
        Session.InvalidateFocusTrial();
        // Disabling in place takes effect at once, so a stale pick cannot be clicked before the
        // page is drawn again.
        foreach (Button button in _focusButtons) button.IsEnabled = false;
        // The diagram is redrawn only when it currently shows the focus pattern, so it reflects
        // the edited centre and step.
        if (_diagram is not null && _diagramKind == BenchPattern.Focus) _diagram.Content = PlanDiagram(BenchPattern.Focus);
    }

    private void PlaneFocusPage()
    {
        TitleAndHint("找四周的焦点", "共 16 组，每组 7 条。按材料上的组号选择最清楚的一条，再逐轮细调。");
        // Groups come from the last marked plane trial or else from the session's list; SafeGroups
        // turns any exception there into an empty array, so the page can still be drawn.
        BenchFocusGroup[] groups = Session.LastPlaneGroups ?? SafeGroups();
        // The pick arrays are reallocated only when the group count changes, which also discards
        // earlier picks; -1 means no pick.
        if (_planePicks!.Length != groups.Length)
        {
            _planePicks = Enumerable.Repeat(-1, groups.Length).ToArray();
            _planeUnclear = new bool[groups.Length];
        }
        // A null PlaneSteps marks the first round. In that round the trial button runs every
        // group, and only then is the doubling button allowed.
        bool firstRound = Session.PlaneSteps is null;
        // Changing the start value also resets the session's per-group centres before
        // invalidating; changing the step only invalidates.
        StackPanel side = Stack(TrialParameters(), TrialButtons(BenchPattern.Plane, firstRound ? "打全部 16 组" : "重打勾选的组"), Advanced("高级：焦点值与步长", Field("起始焦点值", "planeCenter", () => { Session.ResetPlaneCenters(); InvalidatePlaneSelection(); }), Field("相邻两条的差", "planeStep", () => InvalidatePlaneSelection())));
        FrameworkElement diagram = Diagram(BenchPattern.Plane);
        diagram.MaxHeight = 165;
        _page.Children.Add(TwoColumns(diagram, side));

        bool recorded = Session.LastPlaneValues is not null;
        _page.Children.Add(Text(recorded ? "每组最清楚的是第几条？" : firstRound ? "打完后在这里选。" : "勾选要重打的组，打完后在这里选。"));
        if (recorded)
        {
            _page.Children.Add(Text("一组七条都一样清楚就选 4；都模糊或看不出差别就勾「看不清」，下一轮范围加倍。", 14, Muted));
        }
        for (int g = 0; g < groups.Length; g++)
        {
            int group = g;
            WrapPanel row = new();
            row.Margin = new Thickness(0, 0, 0, 4);
            // True when the row is usable: a round has been marked and this group had values in
            // it. Groups left out of a re-run stay disabled. The same flag enables both the number
            // buttons and the unclear box.
            bool lockedRow = recorded && Session.LastPlaneValues![g] is not null;
            row.Children.Add(new TextBlock { Text = (g + 1) + " " + groups[g].Name, MinWidth = 96, VerticalAlignment = VerticalAlignment.Center, FontSize = 14 });
            for (int i = 0; i < 7; i++)
            {
                int id = i;
                // A number pick and the unclear box exclude each other: picking clears the unclear
                // flag, and checking the box clears the pick.
                Button pick = ActionButton((i + 1).ToString(), () => { _planePicks![group] = id; _planeUnclear![group] = false; Render(); }, lockedRow);
                pick.MinWidth = 50;
                pick.MinHeight = 28;
                pick.Padding = new Thickness(8, 1, 8, 1);
                pick.Margin = new Thickness(0, 0, 6, 0);
                // A pick is highlighted only while its group is not also flagged unclear.
                if (_planePicks![g] == id && !_planeUnclear![g])
                {
                    pick.Background = Accent;
                    pick.Foreground = Brushes.White;
                    pick.BorderBrush = Accent;
                }
                row.Children.Add(pick);
                _focusButtons.Add(pick);
            }
            CheckBox unclear = new();
            unclear.Content = "看不清";
            unclear.IsChecked = _planeUnclear![g];
            unclear.IsEnabled = lockedRow;
            unclear.VerticalAlignment = VerticalAlignment.Center;
            unclear.Margin = new Thickness(6, 0, 10, 0);
            // The pick becomes -1, so RecordPlanePicks later passes null for this group together
            // with its unclear flag.
            unclear.Checked += (_, _) => { _planeUnclear![group] = true; _planePicks![group] = -1; Render(); };
            unclear.Unchecked += (_, _) => { _planeUnclear![group] = false; Render(); };
            row.Children.Add(unclear);
            double? rec = Session.PlaneRecorded?[g];
            // A recorded value is shown to six significant digits. Otherwise, after the first
            // round, a group masked for re-run is tagged as pending, and any other group gets an
            // empty tag.
            string tag = rec is not null ? $"已记 {rec:G6}" : Session.PlaneSteps is not null && (Session.PlaneMask?[g] ?? false) ? "待重打" : "";
            row.Children.Add(new TextBlock { Text = tag, MinWidth = 70, VerticalAlignment = VerticalAlignment.Center, Foreground = Muted });
            if (Session.PlaneMask is not null)
            {
                CheckBox recheck = new();
                recheck.Content = "下一轮重打";
                recheck.IsChecked = Session.PlaneMask[g];
                recheck.VerticalAlignment = VerticalAlignment.Center;
                // The re-run mask can be changed only while no marked round is awaiting picks;
                // each change goes straight to the session through Safe.
                recheck.IsEnabled = !recorded;
                CheckBox checkbox = recheck;
                checkbox.Checked += (_, _) => Safe(() => Session.SetPlaneMask(group, true), nameof(PlaneFocusPage));
                checkbox.Unchecked += (_, _) => Safe(() => Session.SetPlaneMask(group, false), nameof(PlaneFocusPage));
                row.Children.Add(checkbox);
            }
            _page.Children.Add(row);
        }
        // Recording is allowed once every group that had values this round has a pick or is
        // flagged unclear. Groups without values in the round do not block it. With no marked
        // round it stays off.
        bool allPicked = recorded && Enumerable.Range(0, groups.Length).All(g => Session.LastPlaneValues![g] is null || _planePicks![g] >= 0 || _planeUnclear![g]);
        // Doubling works as on the centre page, but it also resets the per-group centres and is
        // enabled only after a marked first round.
        _page.Children.Add(Row(PrimaryButtonSync("记录本轮", () => { RecordPlanePicks(); Render(); }, allPicked), ActionButton("都不清楚？范围加倍再打", () => { _draft["planeStep"] = (Math.Max(1, Number("planeStep")) * 2).ToString(CultureInfo.InvariantCulture); Session.ResetPlaneCenters(); InvalidatePlaneSelection(); _message.Text = "范围已加倍，请再打一次。"; Render(); }, recorded && firstRound)));
        double? corners = Session.LastCornerSpread;
        double? wider = Session.LastPlaneSpread;
        // Spreads appear only when both are known. The wording depends on whether the session
        // already holds FocusAsym or still lacks values for some groups.
        if (corners is not null && wider is not null)
        {
            _page.Children.Add(Text(Session.FocusAsym is not null ? $"四个角相差 {corners:F0}，外圈四个方向相差 {wider:F0}：台面是斜的也没关系，已按每一组自己测到的焦点补进校正。" : $"四个角相差 {corners:F0}，外圈四个方向相差 {wider:F0}。还有组没记到值，补齐后每一组都会按自己的焦点补进校正。", 14, Good));
        }
    }

    /// <summary>
    /// Any exception from PlaneGroups yields an empty array, and the page then shows no group rows.
    /// </summary>
    private BenchFocusGroup[] SafeGroups() { try { return Session.PlaneGroups(); } catch { return Array.Empty<BenchFocusGroup>(); } }

    /// <summary>
    /// The operator's picks behind the 16 groups went stale: clear them
    /// and lock the picks until those lines are run again.
    /// </summary>
    private void InvalidatePlaneSelection()
    {
        // Clears both arrays in place, keeping their length equal to the group count.
        for (int i = 0; i < _planePicks!.Length; i++) { _planePicks[i] = -1; _planeUnclear![i] = false; }
        Session.InvalidatePlaneTrial();
        foreach (Button button in _focusButtons) button.IsEnabled = false;
        if (_diagram is not null && _diagramKind == BenchPattern.Plane) _diagram.Content = PlanDiagram(BenchPattern.Plane);
    }

    private void RecordPlanePicks()
    {
        // Unpicked groups (-1) are passed to the session as null.
        int?[] picks = _planePicks!.Select(p => p < 0 ? (int?)null : p).ToArray();
        // The session gets a copy of the unclear flags, because both arrays are cleared right
        // after this call.
        double spread = Session.ConfirmPlaneRound(picks, (bool[])_planeUnclear!.Clone());
        // The extra note appears only with FocusAsym set and when the larger of the last corner
        // spread (0 if unknown) and this round's returned spread exceeds the plane step. For
        // example, spreads of 12 and 20 with a step of 15 add the note.
        _message.Text = TELVIBEX.Resources.Localization.OperatorErrorText.ForDisplay(Session.ResultSummary) + (Session.FocusAsym is not null && Math.Max(Session.LastCornerSpread ?? 0, spread) > Number("planeStep") ? " 各个角、各个方向的焦点不一样，已分别补进校正。" : "");
        // Picks are cleared so the next round starts empty; the caller renders afterwards.
        for (int i = 0; i < _planePicks!.Length; i++) { _planePicks[i] = -1; _planeUnclear![i] = false; }
    }

    private void ScaleCheckPage()
    {
        TitleAndHint("调 K，定幅面", "MM3D 的老规矩：调 K，直到打出来的幅面和设定的一样大。先打小十字估一个 K，再用它打整幅十字确认。");
        // Once the range is confirmed, step one collapses into an expander and its trial
        // parameters are hidden.
        bool confirmed = Session.RangeConfirmed;
        // Step one's controls are collected first so they can go either straight onto the page or
        // inside the expander.
        List<UIElement> first = new();
        if (!confirmed) _page.Children.Add(Text($"① 估 K：打小十字（{Session.ScaleCrossLengthMm:G6} mm），量横线、竖线长度", 16));
        FrameworkElement diagram = Diagram(BenchPattern.Scale);
        diagram.MaxHeight = 170;
        first.Add(TwoColumns(diagram, confirmed ? Stack(TrialButtons(BenchPattern.Scale, "打小十字")) : Stack(TrialParameters(), TrialButtons(BenchPattern.Scale, "打小十字"))));
        // Estimating K needs the small cross to have been marked.
        first.Add(Row(Field("卡尺量横线（mm）", "scaleX"), Field("卡尺量竖线（mm）", "scaleY"), PrimaryButtonSync("估 K", EstimateKFromScales, Session.ScaleMarked)));
        first.Add(Row(new TextBlock { Text = "尺子不一定准。用量整幅的那把尺子再量一次小十字，工具按卡尺修正尺子：", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), Foreground = Muted }, Field("尺子量横线（mm）", "ruleX", null, true, 90), Field("尺子量竖线（mm）", "ruleY", null, true, 90)));
        // The rule factor is mentioned only when it is not exactly 1.
        if (Session.EstimatedFullScaleMm is { } estimate) first.Add(Text($"满量程约 {estimate:G6} mm，K 取 {Session.KText}。" + (Session.RuleFactor != 1 ? $"尺子修正系数 {Session.RuleFactor:F4}。" : ""), 15, Muted));
        if (confirmed)
        {
            _page.Children.Add(Advanced("① 估 K：已完成，K = " + Session.KText + "（要重估再展开）", first.ToArray()));
        }
        else
        {
            foreach (UIElement element in first) _page.Children.Add(element);
        }

        // Confirm: the real full-field cross at the resulting K.
        bool fourLines = Session.Method == BenchMethod.FourLengths;
        _page.Children.Add(Text($"② 确认：用 K = {Session.KText} 打整幅十字（{Session.Geometry.Field:G6} mm），" + (fourLines ? "量中心到四个端点" : "量横线、竖线长度"), 16));
        ComboBox rangeTool = new ComboBox();
        rangeTool.ItemsSource = new[] { "这张图用钢尺量（按①的系数修正）", "这张图用卡尺量（不修正）" };
        // Index 0 means the full cross was measured with the rule; index 1 means the caliper.
        rangeTool.SelectedIndex = Session.RangeMeasuredWithRule ? 0 : 1;
        rangeTool.Width = 280;
        rangeTool.MinHeight = 30;
        rangeTool.Margin = new Thickness(0, 0, 0, 8);
        rangeTool.SelectionChanged += (_, _) => Safe(() =>
        {
            Session.RangeMeasuredWithRule = rangeTool.SelectedIndex == 0;
            // A factor is only the rule's business; do not let a stale
            // one silently keep correcting a caliper reading.
            if (!Session.RangeMeasuredWithRule) Session.RuleFactor = 1.0;
            Render();
        }, nameof(ScaleCheckPage));
        // The box is registered in _pageControls on every render but placed on the page only while
        // the rule factor is not 1. Choosing the caliper resets the factor to 1, so the box is
        // gone after the next render.
        _pageControls.Add(rangeTool);
        if (Session.RuleFactor != 1.0) _page.Children.Add(rangeTool);
        ContentControl range = new() { Content = RangeDiagram(), VerticalAlignment = System.Windows.VerticalAlignment.Top, MaxHeight = 170 };
        _page.Children.Add(TwoColumns(range, Stack(TrialButtons(BenchPattern.Range, Session.RangeConfirmed ? "重新打整幅十字（重新定幅面）" : "打整幅十字"))));
        if (fourLines)
        {
            _page.Children.Add(Row(Field("中心→1 右（mm）", "rangeX"), Field("中心→2 上（mm）", "rangeY"), Field("中心→3 左（mm）", "rangeL"), Field("中心→4 下（mm）", "rangeD")));
            _page.Children.Add(Row(PrimaryButtonSync("确认幅面", ConfirmFourPointRange, Session.RangeMarked)));
        }
        else
        {
            _page.Children.Add(Row(Field("横线长（mm）", "rangeX"), Field("竖线长（mm）", "rangeY"), PrimaryButtonSync("确认幅面", ConfirmTwoPointRange, Session.RangeMarked)));
        }
        // PhoneGrid skips the diagonal fields. The diagonal-only button is enabled once the range
        // is confirmed.
        if (Session.Method != BenchMethod.PhoneGrid)
        {
            _page.Children.Add(Text("可选：再用同一把尺量外框的两条对角线（框角到框角），工具由此算出 X、Y 两轴歪了多少并修掉。不量就当两轴垂直。", 13, Muted));
            _page.Children.Add(Row(Field("对角线 左下→右上（mm）", "diag1"), Field("对角线 左上→右下（mm）", "diag2"), ActionButton("只更新对角线", ApplyDiagonals, confirmed)));
        }
        _page.Children.Add(Text(DigitsHint, 13, Warn));
        if (Session.RangeConfirmed)
        {
            // Shear is held in radians and shown in degrees with an explicit sign and three
            // decimals, so 0.001 shows as +0.057°. The note is omitted when shear is exactly 0.
            _page.Children.Add(Text($"已定：K = {Session.KText}，实际幅面 {Session.Geometry.Span:G6} mm。" + (Session.Method != BenchMethod.PhoneGrid ? "整体比例也已从这张十字算好，不用再量小十字。" : "") + (Session.Shear != 0 ? $"两轴不垂直 {Session.Shear * 180 / Math.PI:+0.000;-0.000;0}°，已修。" : "") + (VerifyHere ? "" : "可以下一步。"), 16, Good));
        }
        else if (Session.KEstimated && !Session.RangeMarked)  // adjust hint is gone once marked
        {
            _page.Children.Add(Text("打出来不到设定幅面会自动把 K 调大一档，偏大会调小一档，然后再打一次。", 14, Muted));
        }

        // With VerifyHere the ratio and cross-check blocks follow on this page, and the prompt to
        // move on above is left out.
        if (VerifyHere)
        {
            AxisTicksBlock("③ 比例法：量中间刻度（强烈建议）");
            CrossCheckBlock($"④ 验证：用刚算好的校正打一个十字（{Session.CheckCrossLengthMm:G6} mm），量长度。准了再往下。", confirmed);
        }

        _page.Children.Add(Advanced("高级：直接填 K", Row(Field("K（1/32 的整数倍）", "kManual"), ActionButton("用这个 K", ApplyManualK, true))));
    }

    private FrameworkElement RangeDiagram()
    {
        Canvas canvas = new() { Width = 500, Height = 280, Background = Brushes.White, ClipToBounds = true };
        BenchPlan target;
        try
        {
            // The plan supplies only the description text here. If building it throws, the error
            // text replaces the drawing.
            target = Session.BuildPlan(BenchPattern.Range, 0, 200);
        }
        catch (Exception error)
        {
            TextBlock failure = Text(TELVIBEX.Resources.Localization.OperatorErrorText.Format(error, null), 14, Muted);
            failure.Width = 440;
            Canvas.SetLeft(failure, 20);
            Canvas.SetTop(failure, 25);
            canvas.Children.Add(failure);
            return new Viewbox { Child = canvas, Stretch = Stretch.Uniform, MaxHeight = 300 };
        }

        // The field is always drawn 220 pixels across, because half of it maps to 110 pixels. For
        // a 100 mm field, half is 50 and the scale is 2.2 pixels per mm.
        double half = Session.Geometry.Field / 2;
        double px = 110 / half;
        TextBlock description = Text(target.Description, 12, Muted);
        description.Width = 470;
        Canvas.SetLeft(description, 12); Canvas.SetTop(description, 10);
        canvas.Children.Add(description);

        Rectangle field = new() { Width = 2 * half * px, Height = 2 * half * px, Stroke = Brushes.LightGray, StrokeThickness = 1.2 };
        // The cross is centred at (250, 152), below the description text.
        Canvas.SetLeft(field, 250 - half * px); Canvas.SetTop(field, 152 - half * px);
        canvas.Children.Add(field);
        canvas.Children.Add(new Line { X1 = 250 - half * px, Y1 = 152, X2 = 250 + half * px, Y2 = 152, Stroke = Accent, StrokeThickness = 1.8 });
        canvas.Children.Add(new Line { X1 = 250, Y1 = 152 - half * px, X2 = 250, Y2 = 152 + half * px, Stroke = Accent, StrokeThickness = 1.8 });
        // Ticks sit at one and two thirds of the half-length on both sides of both arms; for a 100
        // mm field that is about 36.7 and 73.3 pixels from centre.
        foreach (double t in new[] { 1.0 / 3, 2.0 / 3 })
        {
            foreach (int sign in new[] { -1, 1 })
            {
                canvas.Children.Add(new Line { X1 = 250 + sign * t * half * px, Y1 = 148, X2 = 250 + sign * t * half * px, Y2 = 156, Stroke = Accent, StrokeThickness = 1.2 });
                // The vertical arm subtracts because canvas Y grows downward, so sign +1 puts the
                // tick above centre.
                canvas.Children.Add(new Line { X1 = 246, Y1 = 152 - sign * t * half * px, X2 = 254, Y2 = 152 - sign * t * half * px, Stroke = Accent, StrokeThickness = 1.2 });
            }
        }

        // End labels 1 to 4 go right, top, left and bottom, in the same order as the four-length
        // fields.
        foreach ((string text, double dx, double dy) in new[] {
            ("1", half * px - 14, -20.0), ("2", 6.0, -half * px), ("3", -half * px + 4, -20.0), ("4", 6.0, half * px - 18) })
        {
            TextBlock digit = Text(text, 14, Ink);
            Canvas.SetLeft(digit, 250 + dx); Canvas.SetTop(digit, 152 + dy);
            canvas.Children.Add(digit);
        }

        // With FourLengths, each centre-to-end length should be half the field; otherwise each
        // full line should equal the field.
        TextBlock expected = Text(Session.Method == BenchMethod.FourLengths ? $"量中心到四个端点，各应为 {Session.Geometry.Field / 2:G6} mm" : $"量中间横线和竖线，设定 {Session.Geometry.Field:G6} mm", 14, Warn);
        Canvas.SetLeft(expected, 90); Canvas.SetTop(expected, 258);
        canvas.Children.Add(expected);

        return new Viewbox { Child = canvas, Stretch = Stretch.Uniform, MaxHeight = 300, VerticalAlignment = System.Windows.VerticalAlignment.Top };
    }
}
