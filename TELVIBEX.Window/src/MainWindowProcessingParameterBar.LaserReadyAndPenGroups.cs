/*
 * Hosts the processing bar's laser controls: multi-head layout opening and saving, the laser-ready
 * light, the laser power switch, mark path preview, choosing the bodies to mark, and checking that
 * mark paths stay inside the workspace limits. Bodies come from the whole document or from the
 * selection, ordered by SelectionSortService. They then go through BuildPenGroups into
 * BuildPenGroupsCore, which applies pending 2.5D edits, checks that the context did not change,
 * and builds pen groups through MarkJobBuilder. When timing logs are on, each stage is timed and
 * logged, and optional statistics are collected. The range check works on those statistics. Two
 * private fields carry state between calls: _powerOn tracks the power switch and
 * _boardModelQueryRunning guards the background board model query.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Editors.Shapes.Primitives;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

public partial class MainWindowProcessingParameterBar : UserControl
{
    // ================================ 多头布局 =================================

    /// <param name="owner">父窗口：为空时取本控件所在窗口。</param>
    internal void OpenMultiHeadLayout(System.Windows.Window? owner = null)
    {
        // The resolved window is used both as the permission prompt owner and as the dialog owner.
        owner ??= System.Windows.Window.GetWindow(this);
        if (!UserSession.EnsurePermission(UserPermission.OperateLaser, owner)) return;

        // When a mode owner exists, the workspace takes over. Boards are passed as a lambda, so
        // they are read when the workspace needs them rather than now, and
        // SaveMultiHeadLayoutSettings is handed over as its save callback.
        var modeOwner = ResolveModeOwner();
        if (modeOwner != null)
        {
            modeOwner.ShowMultiHeadWorkspace(
                () => BoardManager.Boards,
                SaveMultiHeadLayoutSettings);
            return;
        }

        // Fallback path: a modal dialog seeded with the stored layout, the current boards and pen
        // groups built from the red-light target bodies.
        var dlg = new MultiHeadLayoutDialog(MultiHeadLayoutStore.Load(), BoardManager.Boards, BuildMultiHeadLayoutPreviewGroups(), false)
        {
            Owner = owner
        };
        // Cancelling, or a dialog without a result, leaves the stored layout untouched.
        if (dlg.ShowDialog() != true || dlg.Result == null)
        {
            return;
        }

        if (dlg.Result.Enabled)
        {
            // Enabling needs the static multi-head workspace to activate first. ResolveModeOwner
            // is called again here, and a null owner counts as a failed activation.
            bool activated = ResolveModeOwner()?.TryActivateStaticMultiHeadWorkspace() == true;
            if (!activated)
            {
                // 保持实时工作台是各重运行工作区的唯一激活权，避免启用失败却改写布局配置。
                ShowInfo(AxisSettingsText.T("MultiHeadCloseCurrentMode"));
                return;
            }
        }
        // Reached for a disabled layout, or for an enabled layout whose activation succeeded.
        SaveMultiHeadLayoutSettings(dlg.Result);
    }

    private bool SaveMultiHeadLayoutSettings(MultiHeadLayoutSettings settings)
    {
        // Returns false while the workspace is busy or permission is refused, so the workspace
        // callback learns that nothing was written.
        if (MainWindow.IsMultiHeadWorkspaceBusy
            || !UserSession.EnsurePermission(UserPermission.OperateLaser, ResolveModeOwner()))
        {
            return false;
        }

        // Saves first so the status UI refresh reads the new settings.
        MultiHeadLayoutStore.Save(settings);
        UpdateMultiHeadStatusUi();
        // 虚拟总布局模式：保存后把相机自动缩放到"虚拟大幅面的整体边界"，
        // 让各头的画幅在相机视野里首尾连续（而不是各头各画各的）。
        if (settings.Enabled && settings.Layout?.OperationMode == MultiHeadOperationMode.VirtualLayout)
        {
            // Zooming happens only when a work area can be computed for the layout.
            MultiHeadWorkArea? area = MultiHeadWorkAreaCalculator.Get(settings.Layout);
            if (area is MultiHeadWorkArea b)
            {
                var ctrl = InteractiveContext.Current?.ViewportController;
                // Skipped when there is no viewport or its view has no window attached.
                if (ctrl?.V3dView != null && ctrl.V3dView.IfWindow())
                {
                    // The box spans the min and max corners at Z = 0 and is disposed at the end of
                    // the scope.
                    using var box = new Occt.Bnd_Box();
                    box.Add(new Occt.Pnt(b.MinX, b.MinY, 0));
                    box.Add(new Occt.Pnt(b.MaxX, b.MaxY, 0));
                    ctrl.ZoomFit(box);
                }
            }
        }
        return true;
    }

    private List<TELVIBEXPenGroup> BuildMultiHeadLayoutPreviewGroups()
    {
        try
        {
            var bodies = GetTargetBodiesForRedLight(); // 与「红光预览」一致
            if (bodies.Count == 0)
                return new List<TELVIBEXPenGroup>();

            // Layout preview skips auto-text preparation and ignores layer output flags, so every
            // target body can appear in the preview.
            return BuildPenGroups(
                bodies,
                autoTextState: null,
                autoRotateHatchState: null,
                prepareAutoText: false,
                diagnosticStage: "MultiHead.LayoutPreview",
                respectLayerOutput: false);
        }
        catch
        {
            // Any build failure gives an empty preview rather than stopping the layout dialog from
            // opening.
            return new List<TELVIBEXPenGroup>();
        }
    }

    private void QueryBoardModelAsync()
    {
        // Nothing to query once a board model is known.
        if (!string.IsNullOrEmpty(LaserDeviceState.BoardModel)) return;
        if (_boardModelQueryRunning) return; // 已有查询协程在跑，避免重复
        // The flag is set before the task starts, so a repeat call made before the worker runs
        // returns early.
        _boardModelQueryRunning = true;

        void Loop()
        {
            try
            {
                // Up to 6 attempts, 1 s apart, so at most about 6 s in total. The value read is
                // not stored here; a non-empty result only ends the loop early.
                for (int i = 0; i < 6; i++) // 最多查 6 次，每次间隔 1s
                {
                    try
                    {
                        var model = Svc.ReadBoardModel();
                        if (!string.IsNullOrEmpty(model)) return; // 读到了
                    }
                    catch { }
                    System.Threading.Thread.Sleep(1000);
                }
            }
            finally
            {
                // Cleared on every exit, whether a model was found or not, so a later call can
                // start a new query.
                _boardModelQueryRunning = false;
            }
        }
        // Runs on the thread pool, so the Thread.Sleep calls never block the UI thread.
        System.Threading.Tasks.Task.Run(Loop);
    }

    // ---------------- 活动状态（激光就绪） ----------------

    /// <summary>读系统参数刷新激光就绪指示。</summary>
    private void RefreshLaserReadyIndicator()
    {
        // 唯一口径：LaserReadyOutput.PortIndex 配置 + LaserReadyInput 状态。
        var cfg = AppContext.Current?.LoadLocalSettings<ConfigParametersSettings>("ConfigParametersSettings");
        // cfg may be null when there is no AppContext or no stored settings; the overload then
        // hides the indicator.
        RefreshLaserReadyIndicator(cfg);
    }

    /// <summary>按系统参数的激光就绪口显示指示灯，并立即读一次当前状态。</summary>
    private void RefreshLaserReadyIndicator(ConfigParametersSettings? cfg)
    {
        // Visible only when a port index is configured and BoardIoMap allows output on it; a
        // missing config or port collapses it.
        int? idx = cfg?.LaserReadyOutput?.PortIndex;
        if (idx is int i && BoardIoMap.Current.AllowsOutput(i))
        {
            LaserReadyIndicator.Visibility = Visibility.Visible;
            // Reads the current input state at once, so the light is correct before any change
            // callback arrives.
            UpdateLaserReadyIndicator(Svc.IsLaserReadyInputOk); // LaserReadyInput 当前状态
        }
        else
        {
            LaserReadyIndicator.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>激光就绪状态由板卡读线程变化后回调；仅切换到 UI 线程刷新绿/灰指示，不访问 UI 线程硬件。</summary>
    private void OnLaserReadyStateChanged(bool ready)
    {
        try
        {
            // BeginInvoke queues the update and returns, so the board read thread never waits on
            // the UI thread. The value is captured in the closure.
            Dispatcher.BeginInvoke(new Action(() => UpdateLaserReadyIndicator(ready)));
        }
        catch { /* 窗口关闭/Dispatcher 不可用时静默跳过，板卡线程不能因状态刷新异常 */ }
    }

    /// <summary>激光就绪指示当前态：绿=就绪，灰=未就绪。</summary>
    private void UpdateLaserReadyIndicator(bool ready)
    {
        if (ready)
        {
            // A new brush is assigned on each update, and the text comes from localized keys.
            LaserReadyDot.Fill = new SolidColorBrush(Color.FromRgb(0x2E, 0xCC, 0x40));
            LaserReadyText.Text = Tr.T("LaserReady_Ready");
        }
        else
        {
            LaserReadyDot.Fill = new SolidColorBrush(Color.FromRgb(0x99, 0x99, 0x99));
            LaserReadyText.Text = Tr.T("LaserReady_NotReady");
        }
    }

    /// <summary>主界面「电源开关」：配置了激光电源输出口时显示。</summary>
    private void RefreshPowerSwitchVisibility()
    {
        var cfg = AppContext.Current?.LoadLocalSettings<ConfigParametersSettings>("ConfigParametersSettings");
        RefreshPowerSwitchVisibility(cfg);
    }

    private void RefreshPowerSwitchVisibility(ConfigParametersSettings? cfg)
    {
        // Same rule as the ready indicator, applied to the configured laser power output port.
        int? idx = cfg?.LaserPowerOutput?.PortIndex;
        if (idx is int i && BoardIoMap.Current.AllowsOutput(i))
        {
            // The previous visibility is recorded so the reset below only happens when the button
            // goes from hidden to visible, not on every refresh.
            bool wasVisible = PowerSwitchButton.Visibility == Visibility.Visible;
            PowerSwitchButton.Visibility = Visibility.Visible;
            if (!wasVisible)
            {
                // The code does not read the port level back, so each appearance starts from the
                // off state and the off label.
                _powerOn = false; // 每次显示起点按「关」
                PowerSwitchButton.Content = Tr.T("MW_PowerOff");
            }
        }
        else
        {
            PowerSwitchButton.Visibility = Visibility.Collapsed;
        }
    }

    private void OnPowerSwitchClick(object sender, RoutedEventArgs e)
    {
        // Power switching needs exactly one board selected, then OperateLaser permission.
        if (!RequireSingleBoardSelection()) return;
        if (!UserSession.EnsurePermission(UserPermission.OperateLaser, System.Windows.Window.GetWindow(this))) return;
        // Settings are reloaded on each click, and the port is re-validated, because the
        // configuration can change after the button became visible.
        var cfg = AppContext.Current?.LoadLocalSettings<ConfigParametersSettings>("ConfigParametersSettings");
        var cfgPort = cfg?.LaserPowerOutput;
        if (cfgPort?.PortIndex is not int p || !BoardIoMap.Current.AllowsOutput(p))
        { ShowInfo(Tr.T("MW_PowerPortNotConfigured")); return; }
        // The target state is the opposite of the tracked state, not a value read from the
        // hardware.
        bool turnOn = !_powerOn;
        if (!LaserOperationLaunchGate.TryAcquire(
            Tr.T("MW_OperationLaserPowerSwitch"), out var gateLease))
        { ShowInfo(Tr.T("MW_PowerSwitchFailed")); return; }
        // The gate lease is released at the end of this block, including on the early returns.
        using (gateLease)
        {
            var hardware = Svc;
            // Switching is refused while processing, a mark loop, the red light or the test laser
            // is running.
            if (hardware.IsProcessing || hardware.MarkLoopBusy || hardware.IsRedLightRunning || hardware.IsTestLaserRunning)
            {
                ShowInfo(Tr.T("MW_PowerSwitchFailed"));
                return;
            }
            // Maps the logical state to the pin level. With ActiveHigh, on writes true. Without it
            // (active low), on writes false and off writes true.
            bool level = cfgPort.ActiveHigh ? turnOn : !turnOn;
            // _powerOn and the label change only after SetGpioOutput reports success, so a failed
            // write keeps the previous state.
            if (!hardware.SetGpioOutput(p, level)) { ShowInfo(Tr.T("MW_PowerSwitchFailed")); return; }
            _powerOn = turnOn;
            PowerSwitchButton.Content = _powerOn ? Tr.T("MW_PowerOn") : Tr.T("MW_PowerOff");
        }
    }
    /// <summary>「仅加工选中对象」开关（红光预览与打标共用，勾选时二者都只针对当前选中的图形）。</summary>

    public bool IsSelectionProcessingEnabled =>
        SelectionProcessing.IsChecked == true;

    /// <summary>
    /// Scope changes invalidate the tiling artwork only when no batch model is loaded and no batch
    /// context change is in progress.
    /// </summary>
    private void OnTilingSelectionScopeChanged(object sender, RoutedEventArgs e)
    {
        // 单体/选中图形切换只改变传递范围。
        if (_batchModel == null && !_changingBatchContext)
            ResolveModeOwner()?.InvalidateTilingArtworkScope();

        // The sort overlay is rebuilt from document order only while it is shown.
        if (SelectionSortService.IsDocumentOrderVisible && !_changingBatchContext)
            SelectionSortService.RebuildOverlayFromDocumentOrder();
    }

    /// <summary>
    /// True when the red light loop should run. The preview header button stays
    /// available while Continue is checked so the user can stop preview without
    /// unchecking the physical red-light output.
    /// </summary>

    internal bool IsRedLightLoopEnabled =>
        ContinuousProcessing.IsChecked == true || RedLightContinuous.IsChecked == true;

    /// <summary>
    /// 按当前「仅加工选中对象」设置预览打标路径。
    /// </summary>
    public void PreviewMarkPath() => PreviewMarkPathForCurrentContext(IsSelectionProcessingEnabled);

    /// <summary>
    /// Static, so it goes through LaserHardwareServiceFactory.Instance instead of the instance Svc.
    /// </summary>
    internal static void PreviewMarkPathForCurrentContext(bool selectedOnly)
    {
        if (LaserHardwareServiceFactory.Instance.IsProcessing)
        {
            ShowPreviewInfo(Tr.T("MW_PreviewBlockedByMarking"));
            return;
        }

        // 支持外部修改3D高度而未失焦的场景。
        if (!FlushObject25DBeforeSnapshot())
        {
            // The flush reports false when the context, document or workspace changed underneath
            // it, so preview stops here.
            ShowPreviewInfo(Tr.T("ObjEng_TargetGone"));
            return;
        }

        // Uses the same body sources as the red light: only the selected markable bodies, or all
        // of them.
        var bodies = selectedOnly ? GetSelectedBodies() : GetAllBodies();
        if (bodies.Count == 0)
        {
            ShowPreviewInfo(selectedOnly ? Tr.T("MW_SelectAtLeastOneShape") : Tr.T("MW_DocEmptyNoPreview"));
            return;
        }

        // Falls back to default settings, and so default speed limits, when no settings are
        // stored.
        var appConf = AppContext.Current?.LoadLocalSettings<ConfigParametersSettings>("ConfigParametersSettings") ?? new ConfigParametersSettings();

        // Build trajectory tracks for the bodies.
        List<TELVIBEXPenGroup> penGroups;
        try
        {
            // Unlike the layout preview, this applies the configured speed limits and respects
            // layer output. Only InvalidOperationException, such as a changed 2.5D snapshot,
            // becomes a message; other exceptions propagate.
            penGroups = BuildPenGroups(bodies, appConf.MaxSpeedMmPerS, appConf.MinSpeedMmPerS,
                prepareAutoText: false,
                diagnosticId: null, diagnosticStage: "Mark.BuildPenGroups", respectLayerOutput: true);
        }
        catch (InvalidOperationException ex)
        {
            ShowPreviewInfo(OperatorErrorText.Format(ex, null));
            return;
        }
        // Tracks are flattened in pen group order, skipping null groups and groups without tracks.
        var tracks = new List<LaserTrack>();
        foreach (var g in penGroups)
        {
            if (g?.Tracks == null || g.Tracks.Count == 0) continue;
            tracks.AddRange(g.Tracks);
        }
        if (tracks.Count == 0)
        {
            ShowPreviewInfo(Tr.T("MW_NoPreviewTracks"));
            return;
        }

        // A separate message covers the case where tracks exist but the preview DTO build yields
        // nothing.
        var built = LaserPreviewHelper.BuildPreviewDtos(tracks);
        if (built?.Dtos == null || built.Dtos.Count == 0)
        {
            ShowPreviewInfo(Tr.T("MW_NoPreviewTracksEmpty"));
            return;
        }

        LaserPreviewHelper.ShowPreviewWindow(built);
    }

    /// <summary>
    /// The CC3D path defers to RedLightPreviewHelper with the workspace controller, which may be
    /// null. The default path uses the plain selection or document lists.
    /// </summary>
    private List<Body> GetTargetBodiesForRedLight(bool cc3dPreview = false)
    {
        var selectedOnly = SelectionProcessing.IsChecked == true;
        if (cc3dPreview)
            return RedLightPreviewHelper.SelectCc3dPreviewBodies(
                InteractiveContext.Current?.WorkspaceController, selectedOnly);
        return selectedOnly ? GetSelectedBodies() : GetAllBodies();
    }

    /// <summary>
    /// Scans the document for markable bodies, then applies SelectionSortService ordering.
    /// </summary>
    private static List<Body> GetAllBodies()
    {
        var res = new List<Body>();
        // No document gives an empty list.
        if (InteractiveContext.Current?.Document is not { } doc) return res;
        foreach (var entity in doc)
        {
            if (entity is not Body b) continue;
            if (!IsMarkableBody(b)) continue;
            res.Add(b);
        }
        return SelectionSortService.Order(res);
    }

    private static List<Body> GetSelectedBodies()
    {
        // Preserve current selection (do NOT clear).
        var sel = InteractiveContext.Current?.WorkspaceController?.Selection?.SelectedEntities;
        // A missing selection at any level gives an empty list.
        if (sel == null) return new List<Body>();

        // 选中集合用 HashSet 做 O(1) 查表，避免文档扫描时出现 O(n²) 交集。
        // Preserve the document order used by redlight preview and loop planning.
        var selectedBodies = new HashSet<Body>(sel.OfType<Body>());
        // With a document, bodies are taken in document enumeration order, limited to selected
        // markable ones, before SelectionSortService ordering.
        var doc = InteractiveContext.Current?.Document;
        if (doc != null)
        {
            return SelectionSortService.Order(doc.OfType<Body>()
                .Where(body => selectedBodies.Contains(body) && IsMarkableBody(body)));
        }

        // Without a document, the ordering is applied to the selected bodies in set enumeration
        // order.
        return SelectionSortService.Order(selectedBodies
            .Where(IsMarkableBody));
    }

    /// <summary>
    /// Markable means non-null, visible and having a shape that implements IEngravable.
    /// </summary>
    private static bool IsMarkableBody(Body? b) => b != null && b.IsVisible && b.Shape is IEngravable;

    /// <summary>
    /// 检查 mark 轨迹点是否超出当前工作区范围。
    /// 超出时内联提示并返回 true（阻止加工）；无越界返回 false。
    /// </summary>
    private bool CheckPenGroupsOutOfRange(MarkBuildStatistics statistics, string? diagnosticId)
    {
        // Without a workspace there is no limit to check, so processing is not blocked.
        var ws = InteractiveContext.Current?.WorkspaceController?.Workspace;
        if (ws is null) return false;

        // The stopwatch exists only when timing logs are on; otherwise nothing is timed or
        // written.
        var boundaryStopwatch = MarkPipelineTimingLog.IsEnabled ? Stopwatch.StartNew() : null;
        // The limit rectangle comes from the workspace origin plus its width and height.
        var outGroups = FindOutOfRangePenGroups(
            statistics,
            ws.LimitRectOriginX, ws.LimitRectOriginY,
            ws.LimitRectWidth, ws.LimitRectHeight);

        if (boundaryStopwatch is not null)
        {
            boundaryStopwatch.Stop();
            // Without a caller id, a fresh "mark-range" operation id keeps the log entry
            // distinguishable.
            MarkPipelineTimingLog.Write(
                diagnosticId ?? MarkPipelineTimingLog.NewOperationId("mark-range"),
                "StageCompleted",
                "Mark.RangeCheck",
                boundaryStopwatch.ElapsedMilliseconds,
                "Success",
                GetPenGroupDiagnostics(statistics));
        }

        // No groups out of range means marking may proceed.
        if (outGroups.Count == 0) return false;

        // At most five labels are listed. With 8 groups out of range, five names are shown and the
        // "and N more" text is formatted with the remaining count, 3.
        var display = outGroups.Count <= 5
            ? string.Join("\n", outGroups)
            : string.Join("\n", outGroups.Take(5)) + string.Format(Tr.T("MW_AndNMore"), outGroups.Count - 5);

        // The list is shown inline, and true tells the caller to stop processing.
        ShowInfo(string.Format(Tr.T("MW_OutOfRangeInline"), display));
        return true;
    }

    /// <summary>
    /// True only when normal 3D output failed because its layer conditions were not met. Any
    /// success, or any other output type, yields false.
    /// </summary>
    internal static bool IsLayerConditionSkipResult(bool normalThreeDOutput, bool success, bool layerConditionsNotMet)
        => normalThreeDOutput && !success && layerConditionsNotMet;

    /// <summary>
    /// True only when normal 3D output failed because there was no field content. Any success, or
    /// any other output type, yields false.
    /// </summary>
    internal static bool IsNoFieldContentResult(bool normalThreeDOutput, bool success, bool noFieldContent)
        => normalThreeDOutput && !success && noFieldContent;

    /// <summary>
    /// Convenience overload: collects statistics from the pen groups, then checks them with the
    /// same rules.
    /// </summary>
    internal static List<string> FindOutOfRangePenGroups(
        IReadOnlyList<TELVIBEXPenGroup> penGroups,
        double originX, double originY, double width, double height,
        double tolerance = 0.01)
    {
        return FindOutOfRangePenGroups(MarkBuildStatistics.Collect(penGroups), originX, originY, width, height, tolerance);
    }

    internal static List<string> FindOutOfRangePenGroups(
        MarkBuildStatistics statistics,
        double originX, double originY, double width, double height,
        double tolerance = 0.01)
    {
        var outGroups = new List<string>();
        // Null statistics or no groups return an empty list, which means nothing is out of range.
        if (statistics?.Groups is not { Count: > 0 }) return outGroups;

        // Example: origin (-50, -50) with width and height 100 gives bounds -50 to 50 on both
        // axes.
        double minX = originX, minY = originY;
        double maxX = originX + width, maxY = originY + height;
        // A NaN or infinite tolerance falls back to 0.01, and a negative one is clamped to 0.
        double tol  = double.IsFinite(tolerance) ? Math.Max(0, tolerance) : 0.01;
        var reportedLabels = new HashSet<string>(StringComparer.Ordinal);

        foreach (var g in statistics.Groups)
        {
            // Null groups and groups without points are never reported.
            if (g is null || g.PointCount == 0L) continue;
            double v = g.JitterRadius;
            // Invalid points, or having no finite point at all, count as out of range. Example:
            // MinX -49.8 with jitter 0.3 gives -50.1, which is below -50 - 0.01, so the group is
            // reported.
            bool outOfRange = g.HasInvalidPoint || !g.HasFinitePoint
                // JitterRadius 保守扩大包围范围。
                || g.MinX - v < minX - tol || g.MaxX + v > maxX + tol
                || g.MinY - v < minY - tol || g.MaxY + v > maxY + tol;
            if (!outOfRange) continue;
            // Unlabeled groups are named by their 1-based index, so GroupIndex 2 shows as "#3".
            string label = string.IsNullOrWhiteSpace(g.Label) ? $"#{g.GroupIndex + 1}" : g.Label;
            // HashSet.Add returns false for a repeat, so each label appears once even when several
            // groups share it.
            if (reportedLabels.Add(label)) outGroups.Add(label);
        }
        return outGroups;
    }

    private static bool HasDynamicAutoText(IReadOnlyList<Body> bodies)
        => MarkJobBuilder.HasDynamicAutoText(bodies);

    private static bool HasAutoRotateHatch(IReadOnlyList<Body> bodies)
        => MarkJobBuilder.HasAutoRotateHatch(bodies);

    /// <summary>
    /// 只有成功的打标产出才推进连续数字/角度。
    /// 该方法是成功后的单一入口，避免单笔、单层循环与取消/失败时出现不同推进语义。
    /// </summary>
    internal static void CommitSuccessfulRoundOutput(
        bool succeeded,
        MarkOutputAttribution? output,
        AutoTextMarkingState? autoText,
        AutoRotateHatchMarkingState? autoHatch)
    {
        // Failed or cancelled rounds leave the auto-text counters and hatch angles unchanged.
        if (!succeeded) return;

        // Without output attribution, both states use the parameterless advance; otherwise the
        // attribution-aware overload. Either state may be null and is then skipped.
        if (output is null)
        {
            autoText?.AdvanceAfterSuccessfulMark();
            autoHatch?.AdvanceAfterSuccessfulMark();
        }
        else
        {
            autoText?.AdvanceAfterSuccessfulMark(output);
            autoHatch?.AdvanceAfterSuccessfulMark(output);
        }
    }

    /// <summary>
    /// PenGroup 构造统一经由 MarkJobBuilder。
    /// </summary>
    private static List<TELVIBEXPenGroup> BuildPenGroups(
        IReadOnlyList<Body> bodies,
        double maxSpeedMmPerS = double.PositiveInfinity,
        double minSpeedMmPerS = 0,
        AutoTextMarkingState? autoTextState = null,
        AutoRotateHatchMarkingState? autoRotateHatchState = null,
        bool prepareAutoText = true,
        string? diagnosticId = null,
        string diagnosticStage = "Mark.BuildPenGroups",
        bool respectLayerOutput = true)
    {
        // Asks the core not to collect statistics, although it still collects them when timing
        // logs are on, and returns only the groups.
        return BuildPenGroupsCore(
            bodies,
            maxSpeedMmPerS,
            minSpeedMmPerS,
            autoTextState,
            autoRotateHatchState,
            prepareAutoText,
            diagnosticId,
            diagnosticStage,
            collectStatistics: false,
            respectLayerOutput).Groups;
    }

    /// <summary>
    /// Always collects statistics and keeps the core's default of respecting layer output.
    /// </summary>
    private static (List<TELVIBEXPenGroup> Groups, MarkBuildStatistics? Statistics) BuildPenGroupsWithStatistics(
        IReadOnlyList<Body> bodies,
        double maxSpeedMmPerS = double.PositiveInfinity,
        double minSpeedMmPerS = 0,
        AutoTextMarkingState? autoTextState = null,
        AutoRotateHatchMarkingState? autoRotateHatchState = null,
        bool prepareAutoText = true,
        string? diagnosticId = null,
        string diagnosticStage = "Mark.BuildPenGroups")
        => BuildPenGroupsCore(
            bodies,
            maxSpeedMmPerS,
            minSpeedMmPerS,
            autoTextState,
            autoRotateHatchState,
            prepareAutoText,
            diagnosticId,
            diagnosticStage,
            collectStatistics: true);

    internal static bool FlushObject25DBeforeSnapshot()
    {
        // The context, document and controller are captured before the flush so they can be
        // compared afterwards.
        var ctx = InteractiveContext.Current;
        var model = ctx?.Document;
        var controller = ctx?.WorkspaceController;
        if (model is null)
        {
            // Without a document there is nothing to flush and nothing that could change.
            return true;
        }

        // VerifyAccess throws when called off the application's UI thread; the check is skipped if
        // there is no Application.
        Application.Current?.Dispatcher.VerifyAccess();
        TELVIBEX.Interaction.Editors.Shapes.Object25DParametersPropertyPanel.Flush25DParameters(model);

        // Reference comparisons report false if the flush left a different context, document or
        // workspace controller current.
        return ReferenceEquals(ctx, InteractiveContext.Current)
            && ReferenceEquals(ctx?.Document, model)
            && ReferenceEquals(ctx?.WorkspaceController, controller);
    }

    private static (List<TELVIBEXPenGroup> Groups, MarkBuildStatistics? Statistics) BuildPenGroupsCore(
        IReadOnlyList<Body> bodies,
        double maxSpeedMmPerS,
        double minSpeedMmPerS,
        AutoTextMarkingState? autoTextState,
        AutoRotateHatchMarkingState? autoRotateHatchState,
        bool prepareAutoText,
        string? diagnosticId,
        string diagnosticStage,
        bool collectStatistics,
        bool respectLayerOutput = true)
    {
        // Captures the core document, interactive context and controller so the check after the
        // flush can detect replacement.
        var model = CoreContext.Current?.Document;
        var ctx = InteractiveContext.Current;
        var controller = ctx?.WorkspaceController;

        // Resolve any in-flight Object2.5D parameter edits before tessellating geometry.
        foreach (var activeModel in bodies?.Where(IsMarkableBody).Select(body => body.Model).Distinct().ToArray()
                                     ?? Array.Empty<Model>())
        {
            // Each distinct model behind the markable bodies is flushed once; a null body list
            // flushes nothing.
            TELVIBEX.Interaction.Editors.Shapes.Object25DParametersPropertyPanel.Flush25DParameters(activeModel);
        }

        if (!ReferenceEquals(model, CoreContext.Current?.Document)
            || !ReferenceEquals(ctx, InteractiveContext.Current)
            || !ReferenceEquals(controller, ctx?.WorkspaceController))
        {
            // Callers such as PreviewMarkPathForCurrentContext catch this exception type and show
            // its message.
            throw new InvalidOperationException(Tr.T("ObjEng_25DSnapshotChanged"));
        }

        // An id is generated only when logging is on and none was supplied, so every later Write
        // call with diagnosticId! has a value.
        var diagnosticsEnabled = MarkPipelineTimingLog.IsEnabled;
        if (diagnosticsEnabled && diagnosticId is null)
            diagnosticId = MarkPipelineTimingLog.NewOperationId("trajectory");
        var buildStopwatch = diagnosticsEnabled ? Stopwatch.StartNew() : null;
        // Pen settings come from the current core document and may be null.
        var penConfigs = CoreContext.Current?.Document?.Pens;
        var sortSettings = SelectionSortService.Settings;
        List<TELVIBEXPenGroup> penGroups;
        try
        {
            // Body order is preserved as given, which is already sorted by SelectionSortService;
            // path reversal follows the sort settings.
            penGroups = MarkJobBuilder.BuildPenGroups(
            bodies, penConfigs, LaserDeviceState.CurrentType, maxSpeedMmPerS, minSpeedMmPerS,
                preserveBodyOrder: true,
                sortSettings.ReversePath, autoTextState, prepareAutoText, autoRotateHatchState,
                respectLayerOutput);

            if (buildStopwatch is not null)
            {
                buildStopwatch.Stop();
                MarkPipelineTimingLog.Write(
                    diagnosticId!,
                    "StageCompleted",
                    diagnosticStage,
                    buildStopwatch.ElapsedMilliseconds,
                    "Success",
                    new Dictionary<string, object?>
                    {
                        ["bodyCount"] = bodies?.Count ?? 0,
                        ["penGroupCount"] = penGroups?.Count ?? 0
                    });
            }
        }
        catch (Exception ex)
        {
            // The failure is logged with its elapsed time, then rethrown unchanged with its
            // original stack.
            if (buildStopwatch is not null)
            {
                buildStopwatch.Stop();
                MarkPipelineTimingLog.Write(
                    diagnosticId!,
                    "StageCompleted",
                    diagnosticStage,
                    buildStopwatch.ElapsedMilliseconds,
                    "Error",
                    new Dictionary<string, object?>
                    {
                        ["bodyCount"] = bodies?.Count ?? 0
                    },
                    ex);
            }
            throw;
        }

        // Statistics stay null unless requested or needed for the timing log.
        MarkBuildStatistics? statistics = null;
        if (collectStatistics || diagnosticsEnabled)
        {
            var statisticsStopwatch = diagnosticsEnabled ? Stopwatch.StartNew() : null;
            // The statistics log stage mirrors the build stage name, as
            // GetMarkStatisticsDiagnosticStage derives it.
            var statisticsStage = GetMarkStatisticsDiagnosticStage(diagnosticStage);
            try
            {
                statistics = MarkBuildStatistics.Collect(penGroups!);
                if (statisticsStopwatch is not null)
                {
                    statisticsStopwatch.Stop();
                    MarkPipelineTimingLog.Write(
                        diagnosticId!,
                        "StageCompleted",
                        statisticsStage,
                        statisticsStopwatch.ElapsedMilliseconds,
                        "Success",
                        GetPenGroupDiagnostics(statistics, bodies?.Count ?? 0));
                }
            }
            catch (Exception ex)
            {
                if (statisticsStopwatch is not null)
                {
                    statisticsStopwatch.Stop();
                    MarkPipelineTimingLog.Write(
                        diagnosticId!,
                        "StageCompleted",
                        statisticsStage,
                        statisticsStopwatch.ElapsedMilliseconds,
                        "Error",
                        new Dictionary<string, object?>
                        {
                            ["bodyCount"] = bodies?.Count ?? 0,
                            ["penGroupCount"] = penGroups?.Count ?? 0
                        },
                        ex);
                }
                // Statistics failures propagate like build failures after being logged.
                throw;
            }
        }

        return (penGroups!, statistics);
    }

    /// <summary>
    /// Keeps the suffix of the build stage: "Mark.BuildPenGroups.X" becomes
    /// "Mark.CollectStatistics.X", while "MultiHead.LayoutPreview" or an empty stage gives plain
    /// "Mark.CollectStatistics".
    /// </summary>
    internal static string GetMarkStatisticsDiagnosticStage(string? buildStage)
    {
        if (string.IsNullOrEmpty(buildStage) || !buildStage.StartsWith("Mark.BuildPenGroups", StringComparison.Ordinal))
            return "Mark.CollectStatistics";

        return "Mark.CollectStatistics" + buildStage.Substring("Mark.BuildPenGroups".Length);
    }
    private static IReadOnlyDictionary<string, object?>? GetPenGroupDiagnostics(
        MarkBuildStatistics? statistics,
        int? bodyCount = null)
    {
        // Returns null when logging is off, so no dictionary is built.
        if (!MarkPipelineTimingLog.IsEnabled)
            return null;

        var values = new Dictionary<string, object?>
        {
            ["penGroupCount"] = statistics?.PenGroupCount ?? 0,
            ["trackCount"] = statistics?.TrackCount ?? 0L,
            ["pointCount"] = statistics?.PointCount ?? 0L
        };
        // The body count is added only when a caller supplies it; the range check does not.
        if (bodyCount.HasValue)
            values["bodyCount"] = bodyCount.Value;

        return values;
    }
}
