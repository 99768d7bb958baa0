/*
 * Draws a tiled marking layout from TiledMarkingViewportState over a 3D viewport as one
 * transparent layer. It draws device and workpiece outlines, tile fills and seams, tile numbers,
 * machine travel dimensions, an overflow warning and a legend. While loaded it listens to the
 * state's Changed event and to CompositionTarget.Rendering, redrawing at most about 30 times a
 * second while the state belongs to the controller's model. OnRender passes ProjectToScreen to
 * DrawLayout, which wraps it in a per-frame cache so each model XY point is projected once. Every
 * helper maps points through TryMap, so a point that fails to project drops its shape or label.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Interaction;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

/// <summary>
/// Single transparent draw layer for tile overlay so borders and labels have one alignment.
/// </summary>
internal sealed class TiledMarkingViewportOverlay : FrameworkElement
{
    /// <summary>
    /// DrawLayout splits this cap evenly, allowing at most 128 vertical and 128 horizontal seam
    /// lines per frame.
    /// </summary>
    internal const int MaximumGridLines = 256;

    /// <summary>
    /// Brushes and pens are frozen once, so every overlay instance and every render shares them
    /// without change tracking.
    /// </summary>
    private static readonly Brush GridBrush = FrozenBrush(Color.FromRgb(43, 105, 185));
    private static readonly Brush OuterFill = FrozenBrush(Color.FromArgb(10, 43, 105, 185));
    private static readonly Brush LegendFill = FrozenBrush(Color.FromArgb(238, 246, 250, 255));
    private static readonly Brush MarkingBrush = FrozenBrush(Color.FromRgb(20, 128, 98));
    private static readonly Brush LabelFill = FrozenBrush(Color.FromArgb(244, 255, 255, 255));
    private static readonly Pen MarkingPen = FrozenPen(MarkingBrush, 2.0, DashStyles.Dash);
    private static readonly Pen DimensionPen = FrozenPen(GridBrush, 1.0);
    private static readonly Pen OuterPen = FrozenPen(GridBrush, 2.0);
    private static readonly Pen GridPen = FrozenPen(GridBrush, 1.0, DashStyles.Dash);
    private static readonly Pen ActivePen = FrozenPen(GridBrush, 2.4);
    private static readonly Pen WorkpiecePen = FrozenPen(FrozenBrush(Color.FromRgb(205, 110, 22)), 2.0, DashStyles.Dash);
    private static readonly Pen OverflowPen = FrozenPen(
        FrozenBrush(Color.FromRgb(185, 46, 40)),
        1.6);
    private static readonly Brush OverflowFill = FrozenBrush(
        Color.FromArgb(28, 185, 46, 40));
    private static readonly Brush OverflowNoticeFill = FrozenBrush(
        Color.FromArgb(246, 170, 36, 32));
    /// <summary>
    /// Per-frame cache from model XY to projected point. A failed projection is stored as null, so
    /// it is not retried. DrawLayout clears the cache at its start because the camera may have
    /// moved since the last frame.
    /// </summary>
    private readonly Dictionary<(double X, double Y), Point?> _projectedPoints = [];

    /// <summary>
    /// Any change of Controller, including to null, schedules a redraw.
    /// </summary>
    public static readonly DependencyProperty ControllerProperty =
        DependencyProperty.Register(nameof(Controller), typeof(ViewportController),
            typeof(TiledMarkingViewportOverlay),
            new PropertyMetadata(null, (source, _) => ((TiledMarkingViewportOverlay)source).InvalidateVisual()));

    private readonly TiledMarkingTileLabelCache _labels = new();
    /// <summary>
    /// Stopwatch timestamp of the last throttled invalidate from OnRendering.
    /// </summary>
    private long _lastRefresh;
    /// <summary>
    /// Guards against subscribing twice when Loaded fires again without an Unloaded between.
    /// </summary>
    private bool _attached;

    public ViewportController? Controller
    {
        get => (ViewportController?)GetValue(ControllerProperty);
        set => SetValue(ControllerProperty, value);
    }

    public TiledMarkingViewportOverlay()
    {
        // The overlay takes no mouse input or focus, so interaction reaches the viewport beneath
        // it.
        IsHitTestVisible = false;
        Focusable = false;
        ClipToBounds = true;
        SnapsToDevicePixels = true;
        // Subscriptions are made on Loaded and removed on Unloaded, so the static Changed event
        // does not hold an unloaded overlay.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_attached)
        {
            return;
        }

        _attached = true;
        TiledMarkingViewportState.Changed += Refresh;
        CompositionTarget.Rendering += OnRendering;
        // Redraws at once to pick up any state change made while the overlay was unloaded.
        Refresh();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (!_attached)
        {
            return;
        }

        _attached = false;
        TiledMarkingViewportState.Changed -= Refresh;
        CompositionTarget.Rendering -= OnRendering;
        // Drops cached labels and projections, so a later reload starts fresh.
        _labels.Clear();
        _projectedPoints.Clear();
    }

    private void Refresh()
    {
        // Changed may be raised off the UI thread. In that case the invalidate is posted to the
        // dispatcher instead of called directly.
        if (Dispatcher.CheckAccess())
        {
            InvalidateVisual();
            return;
        }

        _ = Dispatcher.InvokeAsync(InvalidateVisual);
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        // The camera can move without the tiling state changing, so the overlay polls every frame.
        // Frames are skipped while hidden or while the state belongs to another model.
        if (!IsVisible || !TiledMarkingViewportState.IsFor(
                Controller?.WorkspaceController?.Workspace?.Model))
        {
            return;
        }
        long now = Stopwatch.GetTimestamp();
        // Frequency / 30 ticks is about 33 ms. For example, with a frequency of 10,000,000 ticks
        // per second, invalidates closer together than 333,333 ticks are skipped.
        if (now - _lastRefresh < Stopwatch.Frequency / 30)
        {
            return;
        }

        _lastRefresh = now;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var controller = Controller;
        var layout = TiledMarkingViewportState.Layout;
        // Drawing needs a layout, a state that matches the model, a view with a window, and at
        // least 40×40 units of space; otherwise the layer stays empty.
        if (layout is null
            || !TiledMarkingViewportState.IsFor(controller?.WorkspaceController?.Workspace?.Model)
            || controller!.V3dView is null
            || !controller.V3dView.IfWindow()
            || ActualWidth < 40 || ActualHeight < 40)
        {
            return;
        }
        DrawLayout(
            dc,
            layout,
            TiledMarkingViewportState.ActiveIndex,
            ProjectToScreen);
    }

    /// <summary>
    /// Draw order matters: later shapes paint over earlier ones. The order is fills, seams, active
    /// outline, bounds, overflow shading, tile labels (active last), reference marks, machine
    /// ranges, legend and overflow notice.
    /// </summary>
    internal void DrawLayout(DrawingContext dc, TiledMarkingViewportLayout layout,
        int active, Func<double, double, Point?> projector)
    {
        _projectedPoints.Clear();
        var project = projector;
        // Wraps the caller's projector in a memo keyed on the exact doubles. Tile corners shared
        // by neighbouring tiles are then projected only once.
        projector = (x, y) =>
        {
            var key = (x, y);
            if (!_projectedPoints.TryGetValue(key, out var screen))
            {
                screen = project(x, y);
                _projectedPoints.Add(key, screen);
            }
            return screen;
        };
        // The shaded background uses the device bounds when present, otherwise the field. It is
        // outlined here only without a device, because the device outline is drawn later on top.
        var field = layout.FieldBounds;
        // Snugly mark the exact device rectangle that can accept marks.
        DrawRectangle(dc, layout.DeviceBounds ?? field, OuterFill,
            layout.DeviceBounds is null ? OuterPen : null, projector);

        // Walks the points that TiledSeamGeometry.PreviewLine yields across the workpiece bounds,
        // or the field, and draws a dashed segment between each consecutive pair. A vertical seam
        // at X = at spans MinY to MaxY. A segment with an unprojectable end is skipped on its own.
        void Seams(bool vertical, double at)
        {
            TELVIBEX.Occt.Pnt? previous = null;
            var bounds = layout.WorkpieceBounds ?? field;
            foreach (var current in TiledSeamGeometry.PreviewLine(
                vertical, at,
                vertical ? bounds.MinY : bounds.MinX,
                vertical ? bounds.MaxY : bounds.MaxX,
                layout.SeamStyle, layout.SeamWidthMm, layout.SeamPeriodMm))
            {
                if (previous is not null)
                {
                    DrawLine(dc, previous.Value.X, previous.Value.Y, current.X, current.Y, GridPen,
                        projector);
                }
                previous = current;
            }
        }

        // Skip grid drawing when subdivision is off.
        if (!layout.ShowTileGrid)
        {
            // With the grid off, only the device outline, the machine ranges and a legend without
            // the zoom hint are drawn.
            if (layout.DeviceBounds is { } deviceOnly)
            {
                DrawRectangle(dc, deviceOnly, null, OuterPen, projector);
            }

            DrawMachineRanges(dc, layout, projector);
            DrawLegend(dc, layout, false);
            return;
        }

        foreach (var item in TiledMarkingPalette.Regions(layout.Tiles, layout.Columns, layout.Rows))
        {
            // Rectangular colour fills are drawn only for straight seams.
            if (layout.SeamStyle == TileSeamStyle.Straight)
            {
                DrawRectangle(dc, item.Bounds, item.Color, null, projector);
            }
        }

        // Seam positions are the right edges of bottom-row tiles and the top edges of left-column
        // tiles. Length - 1 leaves out the last tile, whose far edge is the outer boundary. For
        // example, 5 columns give 4 interior vertical seams.
        var bottomRow = layout.Tiles.Where(t => t.Row == 0).OrderBy(t => t.Column).ToArray();
        var leftColumn = layout.Tiles.Where(t => t.Column == 0).OrderBy(t => t.Row).ToArray();
        const int budget = MaximumGridLines / 2;
        foreach (var i in SampleIndices(bottomRow.Length - 1, budget))
        {
            Seams(true, bottomRow[i].Bounds.MaxX);
        }
        foreach (var i in SampleIndices(leftColumn.Length - 1, budget))
        {
            Seams(false, leftColumn[i].Bounds.MaxY);
        }

        // An index outside the tile list, such as -1, draws no active outline.
        if (active >= 0 && active < layout.Tiles.Count)
        {
            DrawRectangle(dc, layout.Tiles[active].FieldBounds, null, ActivePen, projector);
        }

        // With a device, the field gets a dashed outline and the device a solid one on top.
        // Without a device, only the workpiece outline is drawn.
        if (layout.DeviceBounds is { } device)
        {
            DrawRectangle(dc, field, null, GridPen, projector);
            DrawRectangle(dc, device, null, OuterPen, projector);
        }
        else if (layout.WorkpieceBounds is { } workpiece)
        {
            DrawRectangle(dc, workpiece, null, WorkpiecePen, projector);
        }

        DrawOverflowArea(dc, layout, projector);

        // Inactive labels are drawn first so the active label ends up on top. anyDenseLabel is set
        // only when a label's centre was on screen but the label fitted nowhere (false); an
        // off-screen tile (null) does not count.
        var anyDenseLabel = false;
        for (var i = 0; i < layout.Tiles.Count; i++)
        {
            if (i != active)
            {
                anyDenseLabel |= DrawNumber(dc, layout.Tiles[i], false, layout.Columns, layout.Rows, projector) == false;
            }
        }

        if (active >= 0 && active < layout.Tiles.Count)
        {
            DrawNumber(dc, layout.Tiles[active], true, layout.Columns, layout.Rows, projector);
        }

        // The reference drawing needs both the datum and the first mark to project.
        if (TryMap(projector, layout.DatumX, layout.DatumY, out var datum)
            && TryMap(projector, layout.FirstMarkX, layout.FirstMarkY, out var firstMark))
        {
            TiledMarkingReferenceDrawing.Draw(dc, datum, firstMark,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }

        DrawMachineRanges(dc, layout, projector);

        DrawLegend(dc, layout, anyDenseLabel);
        DrawOverflowNotice(dc, layout);
    }

    /// <summary>
    /// Outlines the marking range with a label 16 units below its MinY edge midpoint. Then, if a
    /// device exists, it adds X and Y travel dimensions along the device's MaxY and MinX edges. The
    /// projected device centre is required because DrawDimension uses it to push the lines outward.
    /// </summary>
    private void DrawMachineRanges(
        DrawingContext dc,
        TiledMarkingViewportLayout layout,
        Func<double, double, Point?> projector)
    {
        if (layout.MarkingBounds is { } marking)
        {
            DrawRectangle(dc, marking, null, MarkingPen, projector);
            if (TryMap(projector, (marking.MinX + marking.MaxX) / 2, marking.MinY, out var markingTop))
            {
                DrawRangeLabel(dc, TilingText.T("CanvasMarkingRange"), MarkingBrush,
                    new Point(markingTop.X, markingTop.Y + 16));
            }
        }

        if (layout.DeviceBounds is not { } device)
        {
            return;
        }

        var centerMachineX = (device.MinX + device.MaxX) / 2;
        var centerMachineY = (device.MinY + device.MaxY) / 2;
        if (!TryMap(projector, centerMachineX, centerMachineY, out var center))
        {
            return;
        }

        // Put scale labels just outside the valid range outline.
        if (TryMap(projector, device.MinX, device.MaxY, out var a)
            && TryMap(projector, device.MaxX, device.MaxY, out var b))
        {
            DrawDimension(dc, a, b, center,
                TilingText.F("CanvasAxisTravel", "X",
                    device.Width));
        }

        if (TryMap(projector, device.MinX, device.MinY, out var c)
            && TryMap(projector, device.MinX, device.MaxY, out var d))
        {
            DrawDimension(dc, c, d, center,
                TilingText.F("CanvasAxisTravel", "Y",
                    device.Height));
        }
    }

    /// <summary>
    /// Edges shorter than 40 units get no dimension. The normal is flipped to point away from the
    /// centre. Example: from (100,50) to (300,50) with centre (200,150) gives normal (0,1); the dot
    /// product with (0,-100) is -100, so the normal becomes (0,-1) and the line sits at y = 26,
    /// above the edge. Ticks run 16 to 30 units out.
    /// </summary>
    private void DrawDimension(
        DrawingContext dc,
        Point from,
        Point to,
        Point center,
        string label)
    {
        // Straight connectors make clear which edge carries the scales while
        // short ticks mark the ends of the range.
        var vector = to - from;
        if (vector.Length < 40)
        {
            return;
        }

        vector.Normalize();
        var normal = new Vector(-vector.Y, vector.X);
        var middle = new Point((from.X + to.X) / 2, (from.Y + to.Y) / 2);
        if (Vector.Multiply(normal, middle - center) < 0)
        {
            normal = -normal;
        }

        var offset = normal * 24;
        dc.DrawLine(DimensionPen, from + offset, to + offset);
        dc.DrawLine(DimensionPen, from + normal * 16, from + normal * 30);
        dc.DrawLine(DimensionPen, to + normal * 16, to + normal * 30);
        // The label is rotated when the edge is more vertical than horizontal.
        DrawRangeLabel(dc, label, GridBrush, middle + offset, Math.Abs(vector.Y) > Math.Abs(vector.X));
    }

    /// <summary>
    /// Clamps the label box to stay 4 units inside the viewport. Width and height are swapped for
    /// rotated labels. If the label is wider than the viewport, Math.Max makes the lower bound win.
    /// Example: a 100-wide box in a 500-wide view clamps center.X to between 54 and 446.
    /// </summary>
    private void DrawRangeLabel(
        DrawingContext dc,
        string label,
        Brush brush,
        Point center,
        bool vertical = false)
    {
        // Hide the label when its projected anchor is outside the live viewport.
        if (ActualWidth < 64 || ActualHeight < 64
            || center.X < 0 || center.Y < 0
            || center.X > ActualWidth || center.Y > ActualHeight)
        {
            return;
        }

        var text = MakeText(label, brush, 12);
        // Text wraps at the viewport extent along the reading direction, minus 32, and never below
        // 1.
        text.MaxTextWidth = Math.Max(1, (vertical ? ActualHeight : ActualWidth) - 32);
        var width = text.Width + 12;
        var height = text.Height + 6;
        var occupiedWidth = vertical ? height : width;
        var occupiedHeight = vertical ? width : height;
        center = new Point(
            Math.Clamp(center.X, occupiedWidth / 2 + 4,
                Math.Max(occupiedWidth / 2 + 4,
                    ActualWidth - occupiedWidth / 2 - 4)),
            Math.Clamp(center.Y, occupiedHeight / 2 + 4,
                Math.Max(occupiedHeight / 2 + 4,
                    ActualHeight - occupiedHeight / 2 - 4)));
        var left = center.X - width / 2;
        var top = center.Y - height / 2;
        if (vertical)
        {
            // Rotating -90° about the clamped centre keeps the box centred there. Pop must match
            // this push.
            dc.PushTransform(new RotateTransform(-90, center.X, center.Y));
        }

        dc.DrawRoundedRectangle(LabelFill, null, new Rect(left, top, width, height), 3, 3);
        dc.DrawText(text, new Point(left + 6, top + 3));
        if (vertical)
        {
            dc.Pop();
        }
    }

    /// <summary>
    /// Runs only when the area is flagged outside and a device exists. The left and right bands
    /// span the area's full height; the bottom and top bands cover only the X overlap, so no part
    /// is shaded twice. Example: area X 0–120, Y 0–50 with device 0–100 by 0–100 shades only the
    /// right strip 100–120.
    /// </summary>
    private void DrawOverflowArea(
        DrawingContext dc,
        TiledMarkingViewportLayout layout,
        Func<double, double, Point?> projector)
    {
        if (layout.AreaOverflow is not { IsOutside: true }
            || layout.DeviceBounds is not { } device)
        {
            return;
        }

        var area = layout.AreaBounds;
        void Region(double minX, double minY, double maxX, double maxY)
        {
            // Skips empty or inverted bands, for example a left band when the area starts at or
            // right of the device's MinX.
            if (maxX <= minX || maxY <= minY)
            {
                return;
            }

            DrawRectangle(dc, new TiledMarkingBounds(minX, minY, maxX, maxY),
                OverflowFill, null, projector);
        }

        // Shade the parts of the declared area outside the device as clipped bands,
        // then outline the whole declared area.
        Region(area.MinX, area.MinY, Math.Min(area.MaxX, device.MinX), area.MaxY);
        Region(Math.Max(area.MinX, device.MaxX), area.MinY, area.MaxX, area.MaxY);
        var middleMinX = Math.Max(area.MinX, device.MinX);
        var middleMaxX = Math.Min(area.MaxX, device.MaxX);
        Region(middleMinX, area.MinY, middleMaxX, Math.Min(area.MaxY, device.MinY));
        Region(middleMinX, Math.Max(area.MinY, device.MaxY), middleMaxX, area.MaxY);
        DrawRectangle(dc, area, null, OverflowPen, projector);
    }

    /// <summary>
    /// Draws a red box at (12,12) up to 640 units wide, skipped when the viewport leaves 24 units
    /// or less. Title and details wrap untrimmed. Height is 20 units of padding plus both text
    /// heights and a 4-unit gap when details exist.
    /// </summary>
    private void DrawOverflowNotice(DrawingContext dc, TiledMarkingViewportLayout layout)
    {
        if (layout.AreaOverflow is not { IsOutside: true } overflow
            || layout.DeviceBounds is null)
        {
            return;
        }

        var width = Math.Min(640, ActualWidth - 24);
        if (width <= 24)
        {
            return;
        }

        var contentWidth = width - 24;
        var title = MakeText(overflow.Title ?? string.Empty, Brushes.White, 14);
        title.SetFontWeight(FontWeights.SemiBold);
        title.MaxTextWidth = contentWidth;
        title.Trimming = TextTrimming.None;
        var detail = MakeText(overflow.Details ?? string.Empty, Brushes.White, 12);
        detail.MaxTextWidth = contentWidth;
        detail.Trimming = TextTrimming.None;
        var lineGap = string.IsNullOrWhiteSpace(overflow.Details) ? 0 : 4;
        var height = 12 + 8 + title.Height + lineGap + detail.Height;
        dc.DrawRoundedRectangle(OverflowNoticeFill, OverflowPen,
            new Rect(12, 12, width, height), radiusX: 5, radiusY: 5);
        dc.DrawText(title, new Point(24, 14 + 8));
        dc.DrawText(detail, new Point(24, 14 + 8 + title.Height + lineGap));
    }

    /// <summary>
    /// Yields 0, stride, 2·stride and so on below count, with stride = ceil(count / budget), so at
    /// most budget indices. Example: count 300 and budget 128 give stride 3 and 100 indices (0 to
    /// 297). When count ≤ budget, every index is yielded.
    /// </summary>
    internal static IEnumerable<int> SampleIndices(int count, int budget)
    {
        if (count <= 0 || budget <= 0)
        {
            yield break;
        }

        var stride = Math.Max(1, (int)Math.Ceiling(count / (double)budget));
        for (var index = 0; index < count; index += stride)
        {
            yield return index;
        }
    }

    /// <summary>
    /// Projects the model point at z = 0. Returns null when there is no controller or projection
    /// fails. The pixel result is divided by the effective DPI scale to give this element's
    /// coordinates.
    /// </summary>
    private Point? ProjectToScreen(double x, double y)
    {
        if (Controller is null
            || !Controller.PointToScreen(new Pnt(x, y, 0), out var px, out var py))
        {
            return null;
        }

        var dpi = TELVIBEX.Presentation.DpiScaleHelper.GetEffectiveDpi(this);
        return new Point(px / dpi.DpiScaleX, py / dpi.DpiScaleY);
    }

    /// <summary>
    /// Fails on a null projection and on NaN or infinite coordinates. On failure, screen is
    /// default.
    /// </summary>
    private static bool TryMap(Func<double, double, Point?> projector,
        double x, double y, out Point screen)
    {
        var mapped = projector(x, y);
        screen = mapped ?? default;
        return mapped is not null
               && double.IsFinite(screen.X)
               && double.IsFinite(screen.Y);
    }

    private void DrawLine(
        DrawingContext dc, double x0, double y0, double x1, double y1,
        Pen pen, Func<double, double, Point?> projector)
    {
        if (TryMap(projector, x0, y0, out var p0) && TryMap(projector, x1, y1, out var p1))
        {
            dc.DrawLine(pen, p0, p1);
        }
    }

    /// <summary>
    /// All four corners are projected separately, so a rotated or perspective view gives a general
    /// quadrilateral. Any failed corner skips the whole shape.
    /// </summary>
    private void DrawRectangle(
        DrawingContext dc,
        TiledMarkingBounds bounds,
        Brush? fill,
        Pen? pen,
        Func<double, double, Point?> projector)
    {
        if (!TryMap(projector, bounds.MinX, bounds.MinY, out var p0)
            || !TryMap(projector, bounds.MaxX, bounds.MinY, out var p1)
            || !TryMap(projector, bounds.MaxX, bounds.MaxY, out var p2)
            || !TryMap(projector, bounds.MinX, bounds.MaxY, out var p3))
        {
            return;
        }

        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(p0, true, true);
            ctx.LineTo(p1, true, false);
            ctx.LineTo(p2, true, false);
            ctx.LineTo(p3, true, false);
        }

        geometry.Freeze();
        dc.DrawGeometry(fill, pen, geometry);
    }

    /// <summary>
    /// Returns null when the tile centre is off screen or a corner fails, true once a label is
    /// drawn, and false when neither text variant fits. The non-emphasized text is tried before the
    /// emphasized one. For the active tile, the emphasized text only needs to fit the viewport, not
    /// the cell.
    /// </summary>
    private bool? DrawNumber(
        DrawingContext dc,
        TiledMarkingTile tile,
        bool active,
        int columns,
        int rows,
        Func<double, double, Point?> projector)
    {
        // Projected standard-rectangle corners; project every corner so a label cannot
        // straddle adjacent exposure cells.
        var tb = tile.Bounds;
        if (!TryMap(projector, (tb.MinX + tb.MaxX) / 2, (tb.MinY + tb.MaxY) / 2, out var c)
            || c.X < 0 || c.Y < 0 || c.X > ActualWidth || c.Y > ActualHeight)
        {
            return null;
        }
        if (!TryMap(projector, tb.MinX, tb.MinY, out var bl)
            || !TryMap(projector, tb.MaxX, tb.MinY, out var br)
            || !TryMap(projector, tb.MaxX, tb.MaxY, out var tr)
            || !TryMap(projector, tb.MinX, tb.MaxY, out var tl))
        {
            return null;
        }
        // The current DPI goes into the label cache lookup so cached text matches the display
        // scale.
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        for (var emphasized = 0; emphasized < 2; emphasized++)
        {
            var text = _labels.Get(tile.Index, dpi, emphasized == 1);
            var box = new Rect(c.X - text.Width / 2 - 3, c.Y - text.Height / 2 - 2,
                text.Width + 6, text.Height + 4);
            if (!new Rect(0, 0, ActualWidth, ActualHeight).Contains(box))
            {
                if (emphasized == 1)
                {
                    return null;
                }

                continue;
            }
            if (!FitsProjectedCell(box, bl, br, tr, tl) && !(active && emphasized == 1))
            {
                continue;
            }

            dc.DrawRoundedRectangle(TiledMarkingPalette.LabelBrush(tile, columns, rows),
                active ? ActivePen : null, box, 3, 3);
            dc.DrawText(text, new Point(c.X - text.Width / 2, c.Y - text.Height / 2));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Corners must come in bl, br, tr, tl order. The sign of the first cross product sets the
    /// winding, so either screen orientation works. Each label corner must lie on the inner side of
    /// all four edges, within 1e-6. A degenerate cell with |winding| &lt; 1e-6 never fits.
    /// </summary>
    private static bool FitsProjectedCell(
        Rect label, Point bl, Point br, Point tr, Point tl)
    {
        double Cross(Point p, Point q, Point r)
            => (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);

        var winding = Cross(bl, br, tr);
        bool Inside(Point point)
        {
            var side = Math.Sign(winding);
            return Cross(bl, br, point) * side >= -1e-6
                && Cross(br, tr, point) * side >= -1e-6
                && Cross(tr, tl, point) * side >= -1e-6
                && Cross(tl, bl, point) * side >= -1e-6;
        }

        return Math.Abs(winding) >= 1e-6
            && Inside(label.TopLeft) && Inside(label.TopRight)
            && Inside(label.BottomLeft) && Inside(label.BottomRight);
    }

    /// <summary>
    /// The first line shows device travel, workpiece size, or the expanded field, in that order of
    /// preference. The tile summary appears only with the grid on, the marking size only with
    /// marking bounds, and the zoom hint only when labels were dense. The box fits the widest text
    /// plus 20, up to min(480, width - 24), and is centred horizontally.
    /// </summary>
    private void DrawLegend(
        DrawingContext dc,
        TiledMarkingViewportLayout layout,
        bool denseLabels)
    {
        var field = layout.FieldBounds;
        var line = MakeText(
            layout.DeviceBounds is { } device
                ? TilingText.F("CanvasTravelRange", device.Width, device.Height)
                : layout.WorkpieceBounds is { } workpiece
                    ? TilingText.F("WorkpieceSize", workpiece.Width, workpiece.Height)
                    : TilingText.F("ExpandedField", field.Width, field.Height),
            GridBrush, 14);
        var summary = layout.ShowTileGrid
            ? MakeText(
                layout.DeviceBounds is not null
                    ? TilingText.F("ActualTileSummary", layout.Columns, layout.Rows, layout.Tiles.Count)
                    : layout.WorkpieceBounds is not null
                        ? TilingText.F("ExpandedField", field.Width, field.Height)
                        : TilingText.F("Summary", layout.Columns, layout.Rows, layout.Tiles.Count),
                GridBrush, 11)
            : null;
        var marking = layout.MarkingBounds is { } markingBounds
            ? MakeText(TilingText.F(
                    "CanvasMarkingSize",
                    markingBounds.Width,
                    markingBounds.Height),
                MarkingBrush, 13)
            : null;
        var fill = denseLabels ? MakeText(TilingText.T("TileLabelsZoomHint"), GridBrush, 11) : null;
        var width = Math.Min(480, ActualWidth - 24);
        line.MaxTextWidth = Math.Max(1, width - 20);
        if (summary is not null)
        {
            summary.MaxTextWidth = line.MaxTextWidth;
        }
        if (marking is not null)
        {
            marking.MaxTextWidth = line.MaxTextWidth;
        }
        if (fill is not null)
        {
            fill.MaxTextWidth = line.MaxTextWidth;
        }

        var legendWidth = Math.Min(width, Math.Max(
            Math.Max(line.Width, summary?.Width ?? 0),
            Math.Max(marking?.Width ?? 0, fill?.Width ?? 0)) + 20);
        var markingGap = marking is null ? 0.0 : marking.Height + 6.0;
        // 16 covers 8 units of padding at the top and bottom. Each optional row adds its height
        // plus a 6-unit gap.
        var height = 16 + line.Height
            + markingGap
            + (summary is null ? 0 : 6 + summary.Height)
            + (fill is null ? 0 : 6 + fill.Height);
        // The box sits 16 units above the bottom edge but never above y = 12.
        var top = Math.Max(12, ActualHeight - height - 16);
        var left = (ActualWidth - legendWidth) / 2;
        dc.DrawRoundedRectangle(LegendFill, GridPen,
            new Rect(left, top, legendWidth, height), radiusX: 5, radiusY: 5);
        dc.DrawText(line, new Point(left + 10, top + 8));
        if (marking is not null)
        {
            dc.DrawText(marking, new Point(left + 10, top + 14 + line.Height));
        }

        if (summary is not null)
        {
            dc.DrawText(summary, new Point(left + 10, top + 14 + line.Height + markingGap));
        }

        if (fill is not null)
        {
            dc.DrawText(fill, new Point(left + 10,
                top + 20 + line.Height + markingGap + (summary?.Height ?? 0)));
        }
    }

    /// <summary>
    /// Text uses Segoe UI, the current culture, left-to-right flow and this element's DPI.
    /// </summary>
    private FormattedText MakeText(string text, Brush brush, double size)
        => new(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI"),
            size,
            brush,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);

    private static Brush FrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The dash style is optional; the pen is frozen only after it is set.
    /// </summary>
    private static Pen FrozenPen(Brush brush, double width, DashStyle? dash = null)
    {
        var pen = new Pen(brush, width);
        if (dash is not null)
        {
            pen.DashStyle = dash;
        }

        pen.Freeze();
        return pen;
    }
}
