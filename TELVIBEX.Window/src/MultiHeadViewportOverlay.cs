/*
 * Draws a laser multi-head layout over a 3D viewport and lets the user edit it. Each enabled
 * head's field and dashed mark region become screen polygons. In an unlocked saved CoBalt layout
 * the user can drag fields or regions with snapping, resize regions with the wheel, or
 * auto-arrange heads, and each change is saved through MultiHeadLayoutStore. ResolveSource picks
 * between stored settings and a preview draft, and CanRender and CanInteract gate every draw and
 * edit. Points pass from head-local millimetres through ToGlobal to world coordinates, then
 * through the controller and DPI scale to element coordinates.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Laser.Protocol;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

/// <summary>
/// 拼幅布局的 2D 视口编辑代理。
/// 覆盖层只绘制可重建的视觉反馈；文档变换仍由 <see cref="MultiHeadLayoutSettings"/>
/// 保存，不能依赖 AIS 的渲染手柄、鼠标捕获或局部坐标状态。
/// </summary>
internal sealed class MultiHeadViewportOverlay : FrameworkElement
{
    /// <summary>
    /// Changing the controller calls OnControllerChanged. That reconnects the camera refresh while
    /// the overlay is attached and re-resolves the source with pending edits discarded.
    /// </summary>
    public static readonly DependencyProperty ControllerProperty =
        DependencyProperty.Register(
            nameof(Controller),
            typeof(ViewportController),
            typeof(MultiHeadViewportOverlay),
            new PropertyMetadata(null, OnControllerChanged));

    // ================================================================
    // 调色板与数据结构
    // ================================================================

    private const double SnapDistanceMm = 3;

    /// <summary>
    /// The settings instance that is drawn and edited: the saved instance, a preview draft, or null
    /// when a non-draft preview is active.
    /// </summary>
    private MultiHeadLayoutSettings? _settings;
    /// <summary>
    /// Last instance read from MultiHeadLayoutStore. SaveLayout writes only when _settings is this
    /// same reference, so a draft instance is never saved from here.
    /// </summary>
    private MultiHeadLayoutSettings? _savedSettings;
    /// <summary>
    /// The workspace model captured by ResolveSource. EnsureCurrentSource compares it by reference
    /// to notice a workspace switch that raised no event.
    /// </summary>
    private Model? _sourceDocument;
    private bool _previewActive;
    /// <summary>
    /// True when the preview state holds a draft for the current document. Drafts are drawn but
    /// never mapped to world points or edited.
    /// </summary>
    private bool _isDraft;
    private bool _attached;
    /// <summary>
    /// Head id that DrawHead highlights while a draft is shown, because draft heads are not
    /// selected by reference.
    /// </summary>
    private string? _draftSelectedHeadId;
    private EditMode _editMode;
    /// <summary>
    /// Target of wheel resizing and of the thicker outline. It is cleared on every source change
    /// because the head instances may be replaced.
    /// </summary>
    private MultiHeadDefinition? _selectedHead;
    /// <summary>
    /// Non-null only between a mouse-down on a head and FinishDrag or CancelInteraction. Every drag
    /// handler tests it first.
    /// </summary>
    private MultiHeadDefinition? _dragHead;
    /// <summary>
    /// In Field mode this is the world offset from the pointer to the field center. In Region mode
    /// it is the head-local offset from the pointer to the region center, so the grabbed point
    /// stays under the pointer.
    /// </summary>
    private (double X, double Y) _dragOffset;
    /// <summary>
    /// Set by the first move that writes coordinates. It decides whether FinishDrag saves and
    /// whether a discarding cancel reloads the stored layout.
    /// </summary>
    private bool _dragChanged;
    /// <summary>
    /// Toolbar button rectangles in element coordinates. DrawToolbar sets them on each render that
    /// shows the toolbar, and CancelInteraction resets them to Rect.Empty, whose Contains is false,
    /// so clicks match a button only after it has been drawn.
    /// </summary>
    private Rect _fieldModeButton;
    private Rect _regionModeButton;
    private Rect _horizontalArrangeButton;
    private Rect _verticalArrangeButton;

    public ViewportController? Controller
    {
        get => (ViewportController?)GetValue(ControllerProperty);
        set => SetValue(ControllerProperty, value);
    }

    /// <summary>
    /// Fallback redraw timer at render priority every 100 ms. UpdateDisplayPolling starts and stops
    /// it, and Unloaded stops it.
    /// </summary>
    private readonly DispatcherTimer _BoardDisplayRefresh = new(DispatcherPriority.Render)
    {
        Interval = TimeSpan.FromMilliseconds(100)
    };
    private readonly ViewportOverlayRefresh _CameraRefresh;
    internal bool IsDisplayPolling { get => _BoardDisplayRefresh.IsEnabled; }
    /// <summary>
    /// Head colors picked by the head's position in priority order, modulo six. The duplicate field
    /// always uses the first entry.
    /// </summary>
    private static readonly Color[] Palette =
    [
        Color.FromRgb(40, 126, 222),
        Color.FromRgb(42, 148, 88),
        Color.FromRgb(228, 126, 38),
        Color.FromRgb(180, 78, 170),
        Color.FromRgb(69, 118, 192),
        Color.FromRgb(32, 146, 147)
    ];

    public MultiHeadViewportOverlay()
    {
        // Wraps RefreshCamera as the callback. It is connected to the current controller on load
        // or controller change and disconnected with null on unload.
        _CameraRefresh = new(RefreshCamera);
        _BoardDisplayRefresh.Tick += (_, _) =>
        {
            // The timer re-checks its own conditions first, so on the tick after polling should
            // end it stops itself and skips the redraw.
            UpdateDisplayPolling();
            if (_BoardDisplayRefresh.IsEnabled)
                InvalidateVisual();
        };
        // Hiding the overlay must stop the timer, and showing it may restart it.
        IsVisibleChanged += (_, _) => UpdateDisplayPolling();
        SnapsToDevicePixels = true;
        // A null cursor falls back to the parent's cursor until HitTestCore sets one over a button
        // or head.
        Cursor = null;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        MouseLeftButtonDown += OnMouseLeftButtonDown;
        MouseMove += OnMouseMove;
        MouseLeftButtonUp += OnMouseLeftButtonUp;
        MouseWheel += OnMouseWheel;
        LostMouseCapture += OnLostMouseCapture;
    }

    /// <summary>
    /// Field moves a head's whole field in world millimetres. Region moves or resizes the mark
    /// region inside the field in head-local millimetres. The mode also picks which shape
    /// FindHeadAt tests.
    /// </summary>
    private enum EditMode
    {
        Field,
        Region
    }

    /// <summary>
    /// 只有已附着、可见、锁定到平面且非预览的拼幅布局（至少两个启用的头）才会驱动 100ms 兜底重绘。
    /// 其余情况下该定时器必须停止，避免空跑 UI。
    /// </summary>
    private void UpdateDisplayPolling()
    {
        // The null-conditional comparisons turn a missing controller, settings or layout into
        // false instead of throwing.
        bool shouldPoll = _attached
            && IsVisible
            && Controller?.LockedToPlane == true
            && _isDraft == false
            && _previewActive == false
            && _settings?.Enabled == true
            && _settings.Layout?.OperationMode == MultiHeadOperationMode.CoBalt
            && (_settings.Layout?.Heads?.Count(static head => head?.Enabled == true) ?? 0) >= 2;
        if (shouldPoll)
            _BoardDisplayRefresh.Start();
        else
            _BoardDisplayRefresh.Stop();
    }

    private static void OnControllerChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        MultiHeadViewportOverlay overlay = (MultiHeadViewportOverlay)sender;
        // Before Loaded the overlay is not attached, and OnLoaded connects the controller itself.
        if (overlay._attached)
            overlay._CameraRefresh.Connect(overlay.Controller);
        // Runs even before load; RefreshPreview returns early while detached.
        overlay.RefreshPreview();
    }

    private void RefreshCamera()
    {
        // A camera change can also change LockedToPlane, so polling is re-evaluated before the
        // redraw.
        UpdateDisplayPolling();
        InvalidateVisual();
    }

    // ================================================================
    // 交互、命中、几何与绘制
    // ================================================================

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Guards against a second Loaded subscribing the static events twice.
        if (_attached)
            return;
        _attached = true;
        // These are static events. They must be removed in OnUnloaded, or the store and preview
        // state keep this overlay reachable and keep calling it.
        MultiHeadLayoutStore.LayoutChanged += RefreshLayout;
        MultiHeadViewportPreviewState.Changed += RefreshPreview;
        _CameraRefresh.Connect(Controller);
        // Loads the stored layout and resolves which settings to show.
        RefreshLayout();
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        if (!_attached)
            return;
        // Cleared first so that refreshes already queued through BeginInvoke return early when
        // they run.
        _attached = false;
        MultiHeadLayoutStore.LayoutChanged -= RefreshLayout;
        MultiHeadViewportPreviewState.Changed -= RefreshPreview;
        _CameraRefresh.Connect(null);
        _BoardDisplayRefresh.Stop();
        // No reload is needed here, because the settings references are dropped on the next lines.
        CancelInteraction();
        _settings = _savedSettings = null;
        _sourceDocument = null;
        _previewActive = _isDraft = false;
        _draftSelectedHeadId = null;
    }

    private void RefreshLayout()
    {
        // The store and preview events may be raised off the UI thread. The call is re-queued on
        // the dispatcher unless it is shutting down, and the queued call re-checks _attached.
        if (!Dispatcher.CheckAccess())
        {
            if (!Dispatcher.HasShutdownStarted)
                _ = Dispatcher.BeginInvoke((Action)RefreshLayout);
            return;
        }
        if (!_attached)
            return;
        // Edits are kept, not reloaded, because the store load just below replaces the saved
        // instance anyway.
        CancelInteraction();
        // The loaded instance reaches _settings only in ResolveSource, and only when neither a
        // draft nor a preview is active.
        _savedSettings = MultiHeadLayoutStore.Load();
        ResolveSource();
    }

    private void RefreshPreview()
    {
        if (!Dispatcher.CheckAccess())
        {
            if (!Dispatcher.HasShutdownStarted)
                _ = Dispatcher.BeginInvoke((Action)RefreshPreview);
            return;
        }
        if (!_attached)
            return;
        // A preview switch discards edits: if a drag had changed the saved instance, the stored
        // layout is read again.
        CancelInteraction(discardEdits: true);
        ResolveSource();
    }

    private void ResolveSource()
    {
        _sourceDocument = Controller?.WorkspaceController?.Workspace?.Model;
        _previewActive = MultiHeadViewportPreviewState.IsActive;
        // Yields the draft and its selected head id only for this document. Without a draft,
        // _isDraft is false.
        _isDraft = MultiHeadViewportPreviewState.TryGet(
            _sourceDocument,
            out MultiHeadLayoutSettings? draft,
            out _draftSelectedHeadId);
        // Precedence is draft, then nothing while any other preview is active, then the saved
        // layout. For example, an active preview whose TryGet fails leaves _settings null, and
        // CanRender then draws nothing.
        _settings = _isDraft ? draft : _previewActive ? null : _savedSettings;
        // Polling depends on the values just resolved, so it is updated before the redraw.
        UpdateDisplayPolling();
        _selectedHead = null;
        InvalidateVisual();
    }

    private void EnsureCurrentSource()
    {
        // 部分导航和预览切换路径不会先发布 LayoutChanged。若工作区已经切换但
        // 草案预览仍是旧文档，任何鼠标操作都必须停止并丢弃旧文档上的编辑。
        if (!ReferenceEquals(_sourceDocument, Controller?.WorkspaceController?.Workspace?.Model)
            || _previewActive != MultiHeadViewportPreviewState.IsActive)
        {
            CancelInteraction(discardEdits: true);
            ResolveSource();
        }
    }

    private void CancelInteraction(bool discardEdits = false)
    {
        // Read before the reset below, because it decides whether the stored layout is reloaded.
        bool dragChanged = _dragChanged;
        _dragHead = null;
        _dragChanged = false;
        _selectedHead = null;
        // Buttons stop matching clicks until the toolbar is drawn again.
        _fieldModeButton = _regionModeButton = _horizontalArrangeButton = _verticalArrangeButton = Rect.Empty;
        Cursor = null;
        if (IsMouseCaptured)
            ReleaseMouseCapture();
        // 拖拽过程会先修改当前引用。取消 modal 草案时丢弃未保存编辑，并恢复
        // 磁盘中的布局；否则下次进入参数页会把取消前的被拦截位置误当成草案。
        if (dragChanged && discardEdits)
        {
            // Only a _settings that is the saved instance is swapped for the fresh load. A draft
            // instance held in _settings is left alone.
            MultiHeadLayoutSettings? previous = _savedSettings;
            _savedSettings = MultiHeadLayoutStore.Load();
            if (ReferenceEquals(_settings, previous))
                _settings = _savedSettings;
        }
    }

    protected override void OnRender(DrawingContext context)
    {
        base.OnRender(context);
        // On success, heads holds the enabled heads in priority order and layout is non-null.
        if (!CanRender(out MultiHeadLayout? layout, out MultiHeadDefinition[] heads) || layout is null)
            return;
        // Projected polygons can extend beyond the element, so drawing is clipped to its bounds.
        context.PushClip(new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)));
        try
        {
            // CanRender lets a non-CoBalt layout through only as a draft. Duplicate is therefore
            // drawn only in preview: one shared field at the origin plus a notice, with no
            // per-head shapes or toolbar.
            if (layout.OperationMode == MultiHeadOperationMode.Duplicate)
            {
                DrawDuplicateField(context, layout);
                DrawDuplicateNotice(context, layout, heads.Length);
                return;
            }
            // Heads are painted in priority order, so later heads cover earlier ones. FindHeadAt
            // searches in reverse so that the visible head wins a click.
            DrawCombinedWorkArea(context, layout);
            for (int i = 0; i < heads.Length; i++)
                DrawHead(context, layout, heads[i], i);
            // Only the toolbar branch sets the button rectangles. A draft or locked layout shows a
            // legend and leaves the buttons empty.
            if (_isDraft)
                DrawPreviewLegend(context);
            else if (IsPlacementLocked(layout))
                DrawLockedLegend(context);
            else
                DrawToolbar(context, layout);
        }
        finally
        {
            context.Pop();
        }
    }

    /// <summary>
    /// Returning null lets the pointer fall through to the viewport below. The overlay claims only
    /// points over a toolbar button or a head, and it sets the cursor as a side effect of each
    /// test.
    /// </summary>
    protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters)
    {
        if (!CanInteract(out MultiHeadLayout? layout, out MultiHeadDefinition[] heads) || layout is null)
        {
            Cursor = null;
            return null;
        }
        if (layout.OperationMode == MultiHeadOperationMode.Duplicate)
        {
            Cursor = null;
            return null;
        }
        Point point = hitTestParameters.HitPoint;
        bool locked = IsPlacementLocked(layout);
        if (locked)
        {
            Cursor = null;
            return null;
        }

        // 工具栏属于拼幅模式交互；锁定后交给 AIS。
        if (!locked
            && (_fieldModeButton.Contains(point)
                || _regionModeButton.Contains(point)
                || _horizontalArrangeButton.Contains(point)
                || _verticalArrangeButton.Contains(point)))
        {
            Cursor = System.Windows.Input.Cursors.Hand;
            return new PointHitTestResult(this, point);
        }
        // This mapping fails for drafts and active previews, so the viewport below keeps those
        // points.
        if (!TryScreenToWorld(point, out Pnt world))
            return null;
        if (FindHeadAt(world, layout, heads) is not null)
        {
            Cursor = locked ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.SizeAll;
            return new PointHitTestResult(this, point);
        }
        Cursor = null;
        return null;
    }

    private bool CanRender(
        out MultiHeadLayout? layout,
        out MultiHeadDefinition[] heads)
    {
        EnsureCurrentSource();
        layout = _settings?.Layout;
        heads = [];
        ViewportController? controller = Controller;
        // Drawing needs an attached overlay, a document, a plane-locked view with a window, a
        // usable element size over 2 units, a defined mode, and a positive finite field size.
        if (!_attached
            || _sourceDocument is null
            || controller is not { V3dView: { } view, LockedToPlane: true }
            || !view.IfWindow()
            || double.IsFinite(ActualWidth) == false
            || double.IsFinite(ActualHeight) == false
            || ActualWidth <= 2
            || ActualHeight <= 2
            || layout is null
            || Enum.IsDefined(layout.OperationMode) == false
            || double.IsFinite(layout.FieldWidthMm) == false
            || double.IsFinite(layout.FieldHeightMm) == false
            || layout.FieldWidthMm <= 0
            || layout.FieldHeightMm <= 0)
        {
            return false;
        }
        // Enabled heads are sorted by Priority, then by HeadId ordinal with null treated as empty.
        // This order fixes palette colors, drawing order, reverse hit order and the order used by
        // ArrangeHeads.
        heads = (layout.Heads ?? [])
            .Where(static head => head?.Enabled == true)
            .OrderBy(static head => head.Priority)
            .ThenBy(static head => head.HeadId ?? string.Empty, StringComparer.Ordinal)
            .ToArray();
        // Without combined bounds from the preview state there is nothing to frame, so nothing is
        // drawn.
        if (heads.Length == 0 || MultiHeadViewportPreviewState.GetBounds(layout) is null)
            return false;
        // In CoBalt one non-finite head value blanks the whole overlay rather than skipping that
        // head.
        if (layout.OperationMode == MultiHeadOperationMode.CoBalt &&
            heads.Any(static head => double.IsFinite(head.CenterXMm) == false ||
                                     double.IsFinite(head.CenterYMm) == false ||
                                     double.IsFinite(head.RotationDeg) == false ||
                                     double.IsFinite(head.MarkRegionCenterXMm) == false ||
                                     double.IsFinite(head.MarkRegionCenterYMm) == false ||
                                     double.IsFinite(head.MarkRegionWidthMm) == false ||
                                     double.IsFinite(head.MarkRegionHeightMm) == false))
        {
            // 任何单行越界都不能被隐藏；否则可能保存一份用户不可见却仍会提交的坏布局。
            return false;
        }
        // Drafts are drawn whatever their enabled state, head count or board connectivity.
        if (_isDraft)
            return true;
        // Outside a draft, drawing needs an enabled CoBalt layout with no preview active.
        if (_previewActive || _settings is not { Enabled: true } || layout.OperationMode != MultiHeadOperationMode.CoBalt)
            return false;
        if (heads.Length < 2)
            return false;
        // Only connected boards with a non-blank stable id are offered to the store's online
        // check.
        var boardIds = LaserHardwareServiceFactory.BoardManager.Boards
            .Where(static board => board?.IsConnected == true &&
                                   !string.IsNullOrWhiteSpace(board.StableId))
            .Select(static board => board.StableId);
        return MultiHeadLayoutStore.IsEnabledForOnlineBoards(_settings, boardIds);
    }

    /// <summary>
    /// 只有完整拼幅布局才允许直接编辑视口中的蓝框和红域。
    /// 未启用或复制模式均不能接受这些操作，否则用户以为改变了物理输出却无实际效果。
    /// </summary>
    private bool CanInteract(
        out MultiHeadLayout? layout,
        out MultiHeadDefinition[] heads)
    {
        // Adds the editing rules to CanRender: no draft, no live preview, CoBalt and not locked.
        // The null-forgiving layout is safe because CanRender succeeds only with a layout.
        return CanRender(out layout, out heads) && !_isDraft &&
               !MultiHeadViewportPreviewState.IsActive &&
               layout!.OperationMode == MultiHeadOperationMode.CoBalt && !IsPlacementLocked(layout);
    }

    private bool IsPlacementLocked(MultiHeadLayout layout)
    {
        // A lock flag counts only for enabled CoBalt settings, so a disabled layout is never
        // treated as locked.
        return _settings?.Enabled == true &&
               layout is not null &&
               layout.OperationMode == MultiHeadOperationMode.CoBalt &&
               _settings.PlacementLocked;
    }

    #region 布局模式工具栏

    private void DrawToolbar(DrawingContext context, MultiHeadLayout layout)
    {
        // Fixed panel at 14,14, sized 283 by 64. Buttons run along y 45: field 22–118, region
        // 123–219, horizontal 224–254, vertical 259–289, all inside the panel's right edge at 297.
        Rect panel = new(14, 14, 283, 64);
        context.DrawRoundedRectangle(
            new SolidColorBrush(Color.FromArgb(225, 250, 252, 254)),
            new Pen(new SolidColorBrush(Color.FromRgb(139, 166, 185)), 1), panel, 4, 4);
        DrawText(context, Tr.T("MultiHead_Title"), new Point(22, 19), Brushes.MidnightBlue, 11, FontWeights.SemiBold);

        _fieldModeButton = new Rect(22, 45, 96, 24);
        _regionModeButton = new Rect(_fieldModeButton.Right + 5, 45, 96, 24);
        _horizontalArrangeButton = new Rect(_regionModeButton.Right + 5, 45, 30, 24);
        _verticalArrangeButton = new Rect(_horizontalArrangeButton.Right + 5, 45, 30, 24);
        DrawButton(context, _fieldModeButton, "FOV",
            _editMode == EditMode.Field, Tr.T("MultiHead_FieldWidth"));
        DrawButton(context, _regionModeButton, "AREA",
            _editMode == EditMode.Region, Tr.T("MultiHead_RegionInstruction"));
        DrawButton(context, _horizontalArrangeButton, "↔", false, "Horizontal stitch");
        DrawButton(context, _verticalArrangeButton, "↕", false, "Vertical stitch");

        string mode = layout.OperationMode == MultiHeadOperationMode.Duplicate ? "COPY" : "TILE";
        string enabled = _settings!.Enabled ? "ON" : "EDIT";
        string state = $"{enabled} · {mode}";
        // The status text starts at panel.Right − 82, which is x 215 here.
        DrawText(context, state, new Point(panel.Right - 82, 19),
            _settings.Enabled ? Brushes.ForestGreen : Brushes.DarkGoldenrod,
            10, FontWeights.Bold);
    }

    /// <summary>
    /// A default definition used as the transform for the duplicate field, so ToGlobal applies its
    /// default center, rotation and flags.
    /// </summary>
    private static readonly MultiHeadDefinition CopyFieldOrigin = new();

    #endregion

    #region 复制与拼接渲染

    private void DrawDuplicateField(DrawingContext context, MultiHeadLayout layout)
    {
        // A full field centered on local 0,0, drawn like a head field but without any per-head
        // offset.
        DrawLocalRectangle(context, CopyFieldOrigin, 0, 0,
            layout.FieldWidthMm, layout.FieldHeightMm,
            new SolidColorBrush(Color.FromArgb(34, 40, 126, 222)),
            new Pen(new SolidColorBrush(Palette[0]), 2));
    }

    private void DrawDuplicateNotice(DrawingContext context, MultiHeadLayout layout, int headCount)
    {
        Rect panel = new(14, 14, 308, 48);
        context.DrawRoundedRectangle(
            new SolidColorBrush(Color.FromArgb(230, 250, 252, 254)),
            new Pen(new SolidColorBrush(Color.FromRgb(139, 166, 185)), 1), panel, 4, 4);
        DrawText(context, Tr.F("MultiHead_CanvasCopySummary", headCount),
            new Point(22, 20), Brushes.MidnightBlue, 11, FontWeights.SemiBold);
        DrawText(context, Tr.F("MultiHead_LocalFieldSize", layout.FieldWidthMm, layout.FieldHeightMm),
            new Point(22, 37), Brushes.DimGray, 10, FontWeights.Normal);
    }

    private void DrawPreviewLegend(DrawingContext context)
    {
        Rect panel = new(14, 14, 248, 30);
        context.DrawRoundedRectangle(
            new SolidColorBrush(Color.FromArgb(228, 250, 252, 254)),
            new Pen(new SolidColorBrush(Color.FromRgb(139, 166, 185)), 1), panel, 4, 4);
        DrawText(context, Tr.T("MultiHeadDock_Preview"),
            new Point(22, 21), Brushes.MidnightBlue, 11, FontWeights.SemiBold);
    }

    private void DrawLockedLegend(DrawingContext context)
    {
        Rect panel = new(14, 14, 248, 46);
        context.DrawRoundedRectangle(
            new SolidColorBrush(Color.FromArgb(228, 250, 252, 254)),
            new Pen(new SolidColorBrush(Color.FromRgb(139, 166, 185)), 1), panel, 4, 4);
        DrawText(context, Tr.T("MultiHead_Title"),
            new Point(22, 20), Brushes.MidnightBlue, 11, FontWeights.SemiBold);
        DrawText(context, Tr.T("MultiHead_LockPlacement"),
            new Point(22, 37), Brushes.DimGray, 10, FontWeights.Normal);
    }

    private void DrawHead(DrawingContext context, MultiHeadLayout layout, MultiHeadDefinition head, int index)
    {
        // The index is the head's place in priority order, so a seventh head reuses the first
        // color.
        Color color = Palette[index % Palette.Length];
        var fill = new SolidColorBrush(Color.FromArgb(34, color.R, color.G, color.B));
        // Drafts skip all board lookups, so their labels and highlighting never depend on
        // hardware.
        LaserBoardConnection? board = _isDraft ? null : FindConnectedBoard(head);
        string? boardPath = board?.DevicePath;
        string? activePath = _isDraft ? null : LaserHardwareServiceFactory.BoardManager.ActiveBoard?.DevicePath;
        // In a draft, a head is selected when its id matches the draft's selected id. Otherwise it
        // is selected when it is the clicked head or when its connected board's device path
        // matches the active board, compared case-insensitively.
        bool selected = _isDraft
            ? !string.IsNullOrWhiteSpace(_draftSelectedHeadId) &&
              string.Equals(head.HeadId, _draftSelectedHeadId, StringComparison.Ordinal)
            : ReferenceEquals(head, _selectedHead) ||
              (!string.IsNullOrWhiteSpace(boardPath) &&
               !string.IsNullOrWhiteSpace(activePath) &&
               string.Equals(boardPath, activePath, StringComparison.OrdinalIgnoreCase));
        var fieldPen = new Pen(new SolidColorBrush(color), selected ? 2.8 : 1.7);
        DrawLocalRectangle(context, head, 0, 0, layout.FieldWidthMm, layout.FieldHeightMm, fill, fieldPen);

        (double x, double y, double width, double height) = GetRegion(head, layout);
        var regionFill = new SolidColorBrush(Color.FromArgb(selected ? (byte)96 : (byte)62, color.R, color.G, color.B));
        var regionPen = new Pen(new SolidColorBrush(color), selected ? 3 : 2) { DashStyle = DashStyles.Dash };
        DrawLocalRectangle(context, head, x, y, width, height, regionFill, regionPen);

        // The label is anchored at the head center. If that point does not project, the shapes
        // stay but the label is skipped.
        if (!TryWorldToScreen(new Pnt(head.CenterXMm, head.CenterYMm, 0), out Point center))
            return;
        string name = string.IsNullOrWhiteSpace(head.Name) ? Tr.T("MultiHead_HeadName") : head.Name;
        // An offline head shows its stable id, or the offline text when the id is blank. A
        // connected board shows its display name plus its model name when one is known.
        string boardText = board is null
            ? string.IsNullOrWhiteSpace(head.StableBoardId) ? Tr.T("Board_Offline") : head.StableBoardId
            : string.IsNullOrWhiteSpace(board.ModelName) ? board.DisplayName : $"{board.DisplayName} · {board.ModelName}";
        string label = _isDraft ? name : $"{name}\n{boardText}";
        DrawText(context, label, new Point(center.X + 7, center.Y + 6),
            new SolidColorBrush(color), 11, FontWeights.SemiBold);
    }

    #endregion

    #region 编辑命中、坐标变换与副作用

    private void DrawCombinedWorkArea(DrawingContext context, MultiHeadLayout layout)
    {
        // Rect built from two points normalises its corners, so the frame is correct whichever way
        // screen Y runs against world Y.
        MultiHeadWorkArea? workspace = MultiHeadViewportPreviewState.GetBounds(layout);
        if (workspace is not { } bounds ||
            !TryWorldToScreen(new Pnt(bounds.MinX, bounds.MaxY, 0), out Point topLeft) ||
            !TryWorldToScreen(new Pnt(bounds.MaxX, bounds.MinY, 0), out Point bottomRight))
            return;
        context.DrawRectangle(null,
            new Pen(new SolidColorBrush(Color.FromRgb(39, 67, 101)), 2) { DashStyle = DashStyles.Dash },
            new Rect(topLeft, bottomRight));
        DrawText(context, Tr.F("MultiHead_WorkspaceSize", bounds.WidthMm, bounds.HeightMm),
            new Point(topLeft.X + 6, topLeft.Y + 6), Brushes.MidnightBlue, 11, FontWeights.SemiBold);
    }

    /// <summary>
    /// Builds the four local corners of a width-by-height box around centerX,centerY, maps them
    /// through ToGlobal to world, then to screen, so rotation, mirroring and swapping show up. For
    /// example, a 100 by 60 field at 0,0 has corners at ±50, ±30. If any corner fails to project,
    /// nothing is drawn.
    /// </summary>
    private void DrawLocalRectangle(DrawingContext context, MultiHeadDefinition head, double centerX,
        double centerY, double width, double height, Brush fill, Pen pen)
    {
        (double X, double Y)[] locals =
        [
            ToGlobal(centerX - width * .5, centerY - height * .5, head),
            ToGlobal(centerX + width * .5, centerY - height * .5, head),
            ToGlobal(centerX + width * .5, centerY + height * .5, head),
            ToGlobal(centerX - width * .5, centerY + height * .5, head)
        ];
        var screens = new List<Point>(4);
        foreach ((double x, double y) in locals)
        {
            if (!TryWorldToScreen(new Pnt(x, y, 0), out Point screen))
                return;
            screens.Add(screen);
        }
        var geometry = new StreamGeometry();
        using (StreamGeometryContext geometryContext = geometry.Open())
        {
            // The figure is filled and closed, so PolyLineTo only needs the remaining three
            // corners.
            geometryContext.BeginFigure(screens[0], true, true);
            geometryContext.PolyLineTo(screens.Skip(1).ToArray(), true, true);
        }
        // Freezing lets WPF keep the geometry without tracking it for changes.
        geometry.Freeze();
        context.DrawGeometry(fill, pen, geometry);
    }

    private void OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!CanInteract(out MultiHeadLayout? layout, out MultiHeadDefinition[] heads) || layout is null)
            return;
        if (layout.OperationMode != MultiHeadOperationMode.CoBalt)
            return;

        Point point = e.GetPosition(this);
        bool locked = IsPlacementLocked(layout);
        // Buttons are tested before heads, using the rectangles from the last render.
        if (!locked && _fieldModeButton.Contains(point))
        {
            _editMode = EditMode.Field;
            InvalidateVisual();
            e.Handled = true;
            return;
        }
        if (!locked && _regionModeButton.Contains(point))
        {
            _editMode = EditMode.Region;
            InvalidateVisual();
            e.Handled = true;
            return;
        }
        if (!locked && _horizontalArrangeButton.Contains(point))
        {
            ArrangeHeads(layout, heads, vertical: false);
            e.Handled = true;
            return;
        }
        if (!locked && _verticalArrangeButton.Contains(point))
        {
            ArrangeHeads(layout, heads, vertical: true);
            e.Handled = true;
            return;
        }
        if (!TryScreenToWorld(point, out Pnt world))
            return;
        // The hit shape follows the edit mode: the whole field in Field mode, only the mark region
        // in Region mode.
        MultiHeadDefinition? head = FindHeadAt(world, layout, heads);
        if (head is null)
            return;
        _selectedHead = head;
        // Clicking a head also makes its connected board the active board.
        SelectHeadBoard(head);
        if (locked)
        {
            // 选择当前卡片仍有助于指示状态；锁定只禁止人工拖拽。
            InvalidateVisual();
            e.Handled = true;
            return;
        }
        _dragHead = head;
        if (_editMode == EditMode.Field)
        {
            // For example, a pointer at 12,3 on a head centered at 10,0 stores offset 2,3, which
            // keeps the center 2,3 away from the pointer during the drag.
            _dragOffset = (world.X - head.CenterXMm, world.Y - head.CenterYMm);
        }
        else
        {
            (double localX, double localY) = ToLocal(world.X, world.Y, head);
            (double regionX, double regionY, double _, double _) = GetRegion(head, layout);
            _dragOffset = (localX - regionX, localY - regionY);
        }
        // Pressing without moving must not save.
        _dragChanged = false;
        // Capture keeps move and up events coming when the pointer leaves the overlay.
        CaptureMouse();
        InvalidateVisual();
        e.Handled = true;
    }

    private void OnMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_dragHead is null)
            return;
        // If editing stops being allowed mid-drag (preview, lock, or source change), the move is
        // reverted rather than left half applied.
        if (!CanInteract(out MultiHeadLayout? layout, out MultiHeadDefinition[] heads) || layout is null)
        {
            CancelInteraction(discardEdits: true);
            return;
        }
        // _dragHead is checked again because the CanInteract call above can cancel the drag
        // through EnsureCurrentSource. Moves with the button already released are ignored.
        if (_dragHead is null || e.LeftButton != MouseButtonState.Pressed || !TryScreenToWorld(e.GetPosition(this), out Pnt world))
            return;
        if (_editMode == EditMode.Field)
        {
            (double snappedX, double snappedY) = SnapFieldCenter(
                _dragHead,
                world.X - _dragOffset.X,
                world.Y - _dragOffset.Y,
                layout,
                heads);
            // Written straight into the head, which belongs to _settings. Nothing reaches the
            // store until FinishDrag.
            _dragHead.CenterXMm = snappedX;
            _dragHead.CenterYMm = snappedY;
        }
        else
        {
            (double localX, double localY) = ToLocal(world.X, world.Y, _dragHead);
            (double _, double _, double width, double height) = GetRegion(_dragHead, layout);
            (double snappedLocalX, double snappedLocalY) = SnapRegionCenter(
                _dragHead,
                localX - _dragOffset.X,
                localY - _dragOffset.Y,
                width,
                height,
                layout,
                heads);
            SetClampedRegionCenter(
                _dragHead,
                snappedLocalX,
                snappedLocalY,
                width,
                height,
                layout);
        }
        _dragChanged = true;
        InvalidateVisual();
        e.Handled = true;
    }

    private void OnMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_dragHead is null)
            return;
        // FinishDrag is also reached through lost capture, so a drag interrupted by another window
        // still ends the same way.
        FinishDrag();
        e.Handled = true;
    }

    private void OnLostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
    {
        FinishDrag();
    }

    private void FinishDrag()
    {
        if (_dragHead is null)
            return;
        // If the layout can no longer be edited, the drag's changes are thrown away instead of
        // saved.
        if (!CanInteract(out MultiHeadLayout? layout, out MultiHeadDefinition[] heads) ||
            layout is null ||
            _dragHead is null)
        {
            CancelInteraction(discardEdits: true);
            return;
        }
        bool changed = _dragChanged;
        // Cleared before releasing capture so that the LostMouseCapture raised by the release
        // finds no drag.
        _dragHead = null;
        _dragChanged = false;
        if (IsMouseCaptured)
            ReleaseMouseCapture();
        // Only a drag that actually moved something is saved.
        if (changed)
            SaveLayout();
        InvalidateVisual();
    }

    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (_editMode != EditMode.Region || _selectedHead is null ||
            !CanInteract(out MultiHeadLayout? layout, out MultiHeadDefinition[] _) ||
            _selectedHead is null || layout == null)
        {
            return;
        }
        if (layout.OperationMode != MultiHeadOperationMode.CoBalt || IsPlacementLocked(layout))
            return;
        (double x, double y, double width, double height) = GetRegion(_selectedHead, layout);
        // Each wheel event changes the size by 5 mm, whatever the size of Delta.
        double delta = e.Delta > 0 ? 5 : -5;
        // Ctrl alone resizes width, Shift alone resizes height, and no modifier or both resize
        // both. Sizes are clamped between 5 mm and the field size. For example, width 100 in a 120
        // field with Ctrl and wheel up becomes 105, and the height stays as it is.
        bool sizeX = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        bool sizeY = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        double newWidth = sizeX || !sizeY ? Math.Clamp(width + delta, 5, layout.FieldWidthMm) : width;
        double newHeight = sizeY || !sizeX ? Math.Clamp(height + delta, 5, layout.FieldHeightMm) : height;
        _selectedHead.MarkRegionWidthMm = newWidth;
        _selectedHead.MarkRegionHeightMm = newHeight;
        // Re-clamps the old center against the new size, so a larger region is pushed back inside
        // the field.
        SetClampedRegionCenter(_selectedHead, x, y, newWidth, newHeight, layout);
        // Every wheel step is saved at once; there is no drag to finish.
        SaveLayout();
        InvalidateVisual();
        e.Handled = true;
    }

    private MultiHeadDefinition? FindHeadAt(Pnt world, MultiHeadLayout layout, IReadOnlyList<MultiHeadDefinition> heads)
    {
        // Searches from the last-drawn head back, so the head painted on top wins where shapes
        // overlap.
        foreach (MultiHeadDefinition head in heads.Reverse())
        {
            (double x, double y) = ToLocal(world.X, world.Y, head);
            if (_editMode == EditMode.Region)
            {
                (double cx, double cy, double width, double height) = GetRegion(head, layout);
                if (Math.Abs(x - cx) <= width * .5 && Math.Abs(y - cy) <= height * .5)
                    return head;
                continue;
            }
            // The field box is centered on the local origin. With a 100 by 100 field, local 40,−50
            // is a hit and 51,0 is a miss.
            if (Math.Abs(x) <= layout.FieldWidthMm * .5 && Math.Abs(y) <= layout.FieldHeightMm * .5)
                return head;
        }
        return null;
    }

    /// <summary>
    /// Lines the heads up edge to edge, centered on the world origin, and resets every region to
    /// the full field. For example, three heads with a 100 mm field width placed horizontally get X
    /// centers −100, 0 and 100.
    /// </summary>
    private void ArrangeHeads(
        MultiHeadLayout layout,
        IReadOnlyList<MultiHeadDefinition> heads,
        bool vertical)
    {
        // 自动排布同样会改变物理输出坐标，因此预览状态和锁定模式都必须拒绝。
        // 它与逐卡拖拽使用同一个禁用条件，避免工具栏按钮成为绕过锁定的后门。
        if (_isDraft || MultiHeadViewportPreviewState.IsActive || IsPlacementLocked(layout))
            return;
        for (int i = 0; i < heads.Count; i++)
        {
            MultiHeadDefinition head = heads[i];
            head.CenterXMm = vertical ? 0 : (i - (heads.Count - 1) / 2.0) * layout.FieldWidthMm;
            head.CenterYMm = vertical ? (i - (heads.Count - 1) / 2.0) * layout.FieldHeightMm : 0;
            head.MarkRegionCenterXMm = 0;
            head.MarkRegionCenterYMm = 0;
            head.MarkRegionWidthMm = layout.FieldWidthMm;
            head.MarkRegionHeightMm = layout.FieldHeightMm;
        }
        // The first head in priority order becomes selected, ready for wheel resizing.
        _selectedHead = heads.FirstOrDefault();
        SaveLayout();
        InvalidateVisual();
    }

    // ================================================================
    // 布局数学
    // ================================================================

    private static (double X, double Y) SnapFieldCenter(
        MultiHeadDefinition head,
        double x,
        double y,
        MultiHeadLayout layout,
        IReadOnlyList<MultiHeadDefinition> heads)
    {
        // Candidates are the world origin plus, for each other head, its center and its center
        // shifted by one field size either way. The dragged field therefore lines up with or abuts
        // a neighbour.
        var xCandidates = new List<double> { 0 };
        var yCandidates = new List<double> { 0 };
        foreach (MultiHeadDefinition other in heads.Where(item => !ReferenceEquals(item, head)))
        {
            xCandidates.Add(other.CenterXMm);
            xCandidates.Add(other.CenterXMm - layout.FieldWidthMm);
            xCandidates.Add(other.CenterXMm + layout.FieldWidthMm);
            yCandidates.Add(other.CenterYMm);
            yCandidates.Add(other.CenterYMm - layout.FieldHeightMm);
            yCandidates.Add(other.CenterYMm + layout.FieldHeightMm);
        }
        return (SnapCoordinate(x, xCandidates), SnapCoordinate(y, yCandidates));
    }

    private static (double X, double Y) SnapRegionCenter(
        MultiHeadDefinition head,
        double x,
        double y,
        double width,
        double height,
        MultiHeadLayout layout,
        IReadOnlyList<MultiHeadDefinition> heads)
    {
        // The region can sit flush with either field edge or centered. For a 100 mm field and a 40
        // mm region, the X candidates are −30, 30 and 0.
        var xCandidates = new List<double>
        {
            -layout.FieldWidthMm * .5 + width * .5,
            layout.FieldWidthMm * .5 - width * .5,
            0
        };
        var yCandidates = new List<double>
        {
            -layout.FieldHeightMm * .5 + height * .5,
            layout.FieldHeightMm * .5 - height * .5,
            0
        };
        // Axis alignment here means no mirror or swap and a rotation that is a whole multiple of
        // 360°.
        if (IsAxisAligned(head))
        {
            // 边界吸附需要两个矩形具有相同的局部轴和坐标朝向。带 X/Y 镜像的头在
            // 局部坐标中并不对应全局方向，不能用这些公式推断相邻红域的边界。
            foreach (MultiHeadDefinition other in heads.Where(item => !ReferenceEquals(item, head) &&
                                                                      IsAxisAligned(item)))
            {
                (double otherRegionX, double otherRegionY, double otherRegionWidth, double otherRegionHeight) =
                    GetRegion(other, layout);
                AddEdgeCandidates(xCandidates, other.CenterXMm, otherRegionX,
                    otherRegionWidth, head.CenterXMm, width);
                AddEdgeCandidates(yCandidates, other.CenterYMm, otherRegionY,
                    otherRegionHeight, head.CenterYMm, height);
            }
        }
        return (SnapCoordinate(x, xCandidates), SnapCoordinate(y, yCandidates));
    }

    private static bool IsAxisAligned(MultiHeadDefinition head)
    {
        if (head is null || head.MirrorX || head.MirrorY || head.SwapXY)
            return false;
        // % keeps the sign, so Abs maps −720 to 0. A result just under 360 from rounding also
        // counts as aligned.
        double normalized = Math.Abs(head.RotationDeg % 360);
        return normalized < 1e-7 || Math.Abs(normalized - 360) < 1e-7;
    }

    private static void AddEdgeCandidates(
        ICollection<double> candidates,
        double otherFieldCenter,
        double otherRegionCenter,
        double otherRegionSize,
        double ownFieldCenter,
        double ownRegionSize)
    {
        // The other region's extent in world millimetres. Each candidate is written as a local
        // region center for the dragged head, in this order: same minimum edge, same maximum edge,
        // own maximum against the other's minimum, own minimum against the other's maximum.
        // Example: other field at 100 with a 40 mm region centered at 0 spans 80–120. An own field
        // at 0 with a 20 mm region gets candidates 90, 110, 70 and 130.
        double otherMin = otherFieldCenter + otherRegionCenter - otherRegionSize * .5;
        double otherMax = otherFieldCenter + otherRegionCenter + otherRegionSize * .5;
        candidates.Add(otherMin - ownFieldCenter + ownRegionSize * .5);
        candidates.Add(otherMax - ownFieldCenter - ownRegionSize * .5);
        candidates.Add(otherMin - ownFieldCenter - ownRegionSize * .5);
        candidates.Add(otherMax - ownFieldCenter + ownRegionSize * .5);
    }

    /// <summary>
    /// Returns the nearest candidate within SnapDistanceMm, or the value unchanged when none is
    /// that close. Because the test is &lt;=, a tie goes to the later candidate: 101.5 against 100
    /// and 103 snaps to 103.
    /// </summary>
    private static double SnapCoordinate(double value, IEnumerable<double> candidates)
    {
        double snapped = value;
        double best = SnapDistanceMm;
        foreach (double candidate in candidates)
        {
            double distance = Math.Abs(value - candidate);
            if (distance <= best)
            {
                snapped = candidate;
                best = distance;
            }
        }
        return snapped;
    }
    private void SelectHeadBoard(MultiHeadDefinition head)
    {
        // Drafts, previews and offline heads leave the active board unchanged.
        if (head is null || _isDraft || MultiHeadViewportPreviewState.IsActive)
            return;
        LaserBoardConnection? board = FindConnectedBoard(head);
        if (board is not null)
            LaserHardwareServiceFactory.BoardManager.SelectBoard(board.DevicePath);
    }

    private static LaserBoardConnection? FindConnectedBoard(MultiHeadDefinition head)
    {
        // The first connected board whose stable id matches, compared case-insensitively. A blank
        // id never matches.
        return head is not null && !string.IsNullOrWhiteSpace(head.StableBoardId)
            ? LaserHardwareServiceFactory.BoardManager.Boards
                .FirstOrDefault(item => item is not null &&
                                         item.IsConnected &&
                                         string.Equals(
                                             item.StableId,
                                             head.StableBoardId,
                                             StringComparison.OrdinalIgnoreCase))
            : null;
    }
    private void SaveLayout()
    {
        // Saves only the very instance loaded from the store, and only while editing is still
        // allowed. This blocks writes from drafts, from previews and from settings replaced during
        // the edit.
        if (_settings is null || _isDraft || MultiHeadViewportPreviewState.IsActive ||
            !ReferenceEquals(_settings, _savedSettings) ||
            !CanInteract(out MultiHeadLayout? layout, out MultiHeadDefinition[] heads))
            return;
        MultiHeadLayoutStore.Save(_settings);
    }

    #endregion

    #region 坐标映射、矩形绘制与工具方法

    private bool TryWorldToScreen(Pnt point, out Point screen)
    {
        screen = default;
        ViewportController? controller = Controller;
        // The controller reports device pixels as integers. Any missing view, unlocked plane or
        // non-finite input gives false, with screen left at default.
        if (controller?.V3dView is not { } view || !controller.LockedToPlane || !view.IfWindow() ||
            !double.IsFinite(point.X) || !double.IsFinite(point.Y) || !double.IsFinite(point.Z) ||
            !controller.PointToScreen(point, out int screenX, out int screenY))
        {
            return false;
        }
        DpiScale dpi = DpiScaleHelper.GetEffectiveDpi(this);
        if (!double.IsFinite(dpi.DpiScaleX) || !double.IsFinite(dpi.DpiScaleY) ||
            dpi.DpiScaleX <= 0 || dpi.DpiScaleY <= 0)
        {
            return false;
        }
        // Device pixels are divided by the DPI scale to get WPF units. At scale 1.5, pixel 300,150
        // becomes 200,100.
        screen = new Point(screenX / dpi.DpiScaleX, screenY / dpi.DpiScaleY);
        return double.IsFinite(screen.X) && double.IsFinite(screen.Y);
    }

    private bool TryScreenToWorld(Point screen, out Pnt world)
    {
        world = Pnt.Origin;
        ViewportController? controller = Controller;
        // Refused while a draft or preview is shown. Hit tests and clicks then find no head and
        // pass through.
        if (_isDraft || MultiHeadViewportPreviewState.IsActive ||
            controller?.V3dView is not { } view || !controller.LockedToPlane || !view.IfWindow() ||
            !double.IsFinite(screen.X) || !double.IsFinite(screen.Y))
        {
            return false;
        }
        DpiScale dpi = DpiScaleHelper.GetEffectiveDpi(this);
        double deviceX = screen.X * dpi.DpiScaleX;
        double deviceY = screen.Y * dpi.DpiScaleY;
        // The range check comes before the int cast, so huge values are rejected instead of
        // overflowing.
        if (!double.IsFinite(deviceX) ||
            !double.IsFinite(deviceY) ||
            dpi.DpiScaleX <= 0 ||
            dpi.DpiScaleY <= 0 ||
            deviceX < int.MinValue || deviceX > int.MaxValue ||
            deviceY < int.MinValue || deviceY > int.MaxValue)
        {
            return false;
        }
        // Rounded to the nearest device pixel, the reverse of the division in TryWorldToScreen.
        int x = (int)Math.Round(deviceX);
        int y = (int)Math.Round(deviceY);
        bool mapped = controller.ScreenToPoint(x, y, out world);
        return mapped && double.IsFinite(world.X) && double.IsFinite(world.Y) && double.IsFinite(world.Z);
    }

    private static (double X, double Y, double Width, double Height) GetRegion(
        MultiHeadDefinition head,
        MultiHeadLayout layout)
    {
        // A non-positive stored width or height means the region covers the whole field along that
        // axis.
        return (head.MarkRegionCenterXMm, head.MarkRegionCenterYMm,
            head.MarkRegionWidthMm > 0 ? head.MarkRegionWidthMm : layout.FieldWidthMm,
            head.MarkRegionHeightMm > 0 ? head.MarkRegionHeightMm : layout.FieldHeightMm);
    }

    private static void SetClampedRegionCenter(MultiHeadDefinition head, double x, double y,
        double width, double height, MultiHeadLayout layout)
    {
        // Keeps the region fully inside the field. With a 100 mm field and a 40 mm region, the
        // center stays within −30 to 30.
        head.MarkRegionCenterXMm = Math.Clamp(x, -layout.FieldWidthMm * .5 + width * .5,
            layout.FieldWidthMm * .5 - width * .5);
        head.MarkRegionCenterYMm = Math.Clamp(y, -layout.FieldHeightMm * .5 + height * .5,
            layout.FieldHeightMm * .5 - height * .5);
    }

    private static (double X, double Y) ToLocal(double globalX, double globalY, MultiHeadDefinition head)
    {
        // Translates to the head center, rotates by the negative angle, then applies mirrors and
        // finally the swap. Example: rotation 90° with the head at 10,0 maps global 10,5 to local
        // 5,0.
        double radians = head.RotationDeg * Math.PI / 180.0;
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);
        double dx = globalX - head.CenterXMm;
        double dy = globalY - head.CenterYMm;
        double localX = cos * dx + sin * dy;
        double localY = -sin * dx + cos * dy;
        if (head.MirrorX) localX = -localX;
        if (head.MirrorY) localY = -localY;
        if (head.SwapXY)
            (localX, localY) = (localY, localX);
        return (localX, localY);
    }

    private static (double X, double Y) ToGlobal(double localX, double localY, MultiHeadDefinition head)
    {
        // Undoes ToLocal in reverse order: swap, then mirrors, then rotation by the positive angle
        // and translation. Local 5,0 on that same head goes back to 10,5.
        if (head.SwapXY)
            (localX, localY) = (localY, localX);
        if (head.MirrorX) localX = -localX;
        if (head.MirrorY) localY = -localY;
        double radians = head.RotationDeg * Math.PI / 180.0;
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);
        return (head.CenterXMm + cos * localX - sin * localY,
            head.CenterYMm + sin * localX + cos * localY);
    }

    private void DrawButton(DrawingContext context, Rect rect, string caption, bool active, string toolTip)
    {
        // The active mode's button gets a blue fill, and the caption sits 5 units in from the
        // top-left corner.
        Color background = active ? Color.FromRgb(193, 224, 250) : Color.FromRgb(245, 248, 250);
        context.DrawRoundedRectangle(new SolidColorBrush(background), new Pen(Brushes.SlateGray, 1), rect, 3, 3);
        DrawText(context, caption, new Point(rect.X + 5, rect.Y + 5), Brushes.MidnightBlue, 9.5, FontWeights.SemiBold);
    }

    private void DrawText(DrawingContext context, string text, Point point,
        Brush brush, double size, FontWeight weight)
    {
        // Text whose anchor lies outside the element is skipped, so labels of heads projected
        // off-screen do not draw.
        if (!double.IsFinite(point.X) || !double.IsFinite(point.Y) ||
            point.X < 0 || point.Y < 0 || point.X >= ActualWidth || point.Y >= ActualHeight)
            return;
        // Width is limited to the space right of the anchor minus 6, and text runs to at most two
        // lines with an ellipsis. PixelsPerDip keeps glyphs sharp at the current DPI.
        var format = new FormattedText(
            text ?? string.Empty,
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(SystemFonts.MessageFontFamily, FontStyles.Normal, weight, FontStretches.Normal),
            size,
            brush,
            VisualTreeHelper.GetDpi(this).PixelsPerDip)
        {
            MaxTextWidth = Math.Max(1, ActualWidth - point.X - 6),
            MaxLineCount = 2,
            Trimming = TextTrimming.CharacterEllipsis
        };
        context.DrawText(format, point);
    }
    #endregion
}
