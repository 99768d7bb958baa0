/*
 * Draws calibration measurement locations. With the proportional method they appear as concentric
 * square rings. With other methods they appear as a point grid. When NativeCumulative is on with
 * the proportional method, a fixed numbered reference drawing replaces both. Callers load data
 * through SetMeasurements or UpdateModel, and trial strokes through UpdateTrialPattern. Each of
 * these only stores state and invalidates, and OnRender picks the drawing path from _method and
 * NativeCumulative. A left click runs SelectMeasurementAt, which hit-tests with MeasurementAt,
 * stores the selected id and axis, repaints and raises the selection events. SelectedMeasurement
 * and SelectedSegments read that same selection state.
 */
using System.Globalization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window.SystemParameters;

public sealed class Mm3dCalibrationMeasurementDiagram : FrameworkElement
{
    /// <summary>
    /// Every brush and pen is frozen by the helpers at the bottom, so these static instances cannot
    /// be modified and can be shared by every diagram instance.
    /// </summary>
    private static readonly SolidColorBrush Ink = Brush(36, 58, 75), Muted = Brush(148, 163, 184), Accent = Brush(22, 100, 171), AccentPale = Brush(227, 239, 250);
    private static readonly Pen RingPen = FrozenPen(Muted, 1), SelectedPen = FrozenPen(Accent, 2.5), AxisPen = FrozenPen(Brush(198, 209, 219), 1), BorderPen = FrozenPen(Brush(219, 227, 234), 1), CenterPen = FrozenPen(Ink, 1.5);
    private static readonly Typeface Regular = new("Segoe UI"), Emphasized = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    /// <summary>
    /// In proportional mode X is the ring's half-side in millimetres and Y plays no part in
    /// drawing. In grid mode X and Y are plot coordinates.
    /// </summary>
    private readonly record struct Location(int Id, double X, double Y);
    private Mm3dWizardMethod _method;
    private Location[] _locations = [];
    private double _spanMm;
    private int? _selectedId;
    private string? _selectedAxis;
    private IReadOnlyList<Mm3dWizardTrialPoint> _trialPoints = [];
    internal string? SelectedAxis => _selectedAxis;
    internal bool NativeCumulative { get; set; }
    /// <summary>
    /// Non-null only for the proportional method with both an id and an axis selected. Example:
    /// rings X 10, 20, 30 with ids 1, 2, 3, selecting id 3 on axis "B" gives inner id 2, with radii
    /// (0,20) and (0,30).
    /// </summary>
    internal Mm3dMeasurementSegment? SelectedMeasurement
    {
        get
        {
            if (_method == Mm3dWizardMethod.Proportional && _selectedAxis != null && _selectedId is { } selectedId)
            {
                // UpdateModel keeps one entry per id and clears a selection whose id is absent, so
                // exactly one ring matches here.
                var ring = _locations.Single(r => r.Id == selectedId);
                // In cumulative mode the segment always starts at the origin with id 0. Otherwise
                // it starts at the nearest smaller ring, or at the default Location (id 0, X 0)
                // when none exists.
                var inner = NativeCumulative
                    ? new Location(0, 0, 0)
                    : _locations.Where(r => r.X < ring.X).OrderBy(r => r.X).LastOrDefault();
                // Axis letters map to model directions: A is +X, B is +Y, C is -X, and anything
                // else (D) is -Y.
                Point signedRadius(double r) => _selectedAxis switch { "A" => new(r, 0), "B" => new(0, r), "C" => new(-r, 0), _ => new(0, -r) };
                return new(_selectedAxis, inner.Id, ring.Id, signedRadius(inner.X), signedRadius(ring.X));
            }
            return null;
        }
    }
    /// <summary>
    /// Each ring, ordered by X, becomes a segment from the previous ring's X (0 for the first) to
    /// its own. Example with axis "A" and rings id 2 at X 10 and id 1 at X 25: ("A2",0,10),
    /// ("A1",10,25).
    /// </summary>
    internal IReadOnlyList<(string Code, double Start, double End)> SelectedSegments =>
        _selectedAxis is null
            ? []
            : _locations.OrderBy(p => p.X).Select((p, i) => (_selectedAxis + p.Id, i == 0 ? 0 : _locations.OrderBy(q => q.X).ElementAt(i - 1).X, p.X)).ToArray();
    internal IReadOnlyList<Mm3dWizardTrialPoint> TrialPoints => _trialPoints;

    internal void UpdateTrialPattern(IReadOnlyList<Mm3dWizardTrialPoint>? points)
    {
        // The list is copied, so later changes to the caller's collection do not alter what is
        // drawn until this method is called again.
        _trialPoints = points is null ? [] : Array.AsReadOnly(points.ToArray());
        InvalidateVisual();
    }
    /// <summary>
    /// SelectMeasurementAt raises this first, on every successful hit.
    /// </summary>
    public event Action<int>? PointSelected;
    /// <summary>
    /// Raised after PointSelected, and only when an axis was chosen, which happens only in
    /// proportional mode.
    /// </summary>
    public event Action<int, string>? ProportionalMeasurementSelected;
    public Mm3dCalibrationMeasurementDiagram()
    {
        MinWidth = MinHeight = 220;
        ClipToBounds = true;
        Focusable = true;
        Cursor = Cursors.Hand;
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
        AutomationProperties.SetAutomationId(this, "CalibrationMeasurementDiagram");
        AutomationProperties.SetName(this, "Calibration measurement locations");
    }
    internal void SetMeasurements(Mm3dWizardMethod method, IReadOnlyList<Mm3dWizardMeasurementRow>? rows, int? selectedId = null)
    {
        // The largest absolute target sets the scale. Proportional uses |TargetX| only; other
        // methods use the larger of |X| and |Y|. Null or empty rows give 0. Example: grid rows X
        // 15 and -40 give 40, so the span is 80.
        var maxTarget = rows?.Where(r => r is not null && double.IsFinite(r.TargetX) && double.IsFinite(r.TargetY))
            .Select(r => method == Mm3dWizardMethod.Proportional ? Math.Abs(r.TargetX) : Math.Max(Math.Abs(r.TargetX), Math.Abs(r.TargetY)))
            .DefaultIfEmpty().Max() ?? 0;
        // Doubling makes the farthest target land exactly on the plot edge, because Map places
        // span/2 at half the plot width from the centre.
        UpdateModel(method, maxTarget * 2, rows, selectedId);
    }
    internal void UpdateModel(
        Mm3dWizardMethod method,
        double spanMm,
        IReadOnlyList<Mm3dWizardMeasurementRow>? rows,
        int? selectedId = null,
        string? selectedAxis = null)
    {
        VerifyAccess();
        _method = method;
        // A non-finite or non-positive span becomes 0, which OnRender and MeasurementAt treat as
        // nothing to draw or hit.
        _spanMm = double.IsFinite(spanMm) && spanMm > 0 ? spanMm : 0;
        // Rows with id 0 or less, or with non-finite targets, are dropped, and proportional rings
        // also need a positive X radius. The first row wins for a duplicate id, and the result is
        // sorted by id.
        _locations = (rows ?? [])
            .Where(r => r is not null && r.Id > 0 && double.IsFinite(r.TargetX) && double.IsFinite(r.TargetY) && (method != Mm3dWizardMethod.Proportional || r.TargetX > 0))
            .GroupBy(r => r.Id).Select(group => group.First()).Select(r => new Location(r.Id, r.TargetX, r.TargetY)).OrderBy(r => r.Id).ToArray();
        // A selection whose id vanished from the new rows is cleared, so later Single lookups
        // cannot fail.
        _selectedId = selectedId is { } id && _locations.Any(r => r.Id == id) ? selectedId : null;
        _selectedAxis = selectedAxis is "A" or "B" or "C" or "D" ? selectedAxis : null;
        // The cumulative reference drawing is not interactive, so the cursor and focusability
        // signal that; MeasurementAt also returns null in that state.
        var cumulative = NativeCumulative && method == Mm3dWizardMethod.Proportional;
        Cursor = cumulative ? Cursors.Arrow : Cursors.Hand;
        Focusable = !cumulative;
        InvalidateVisual();
    }

    /// <summary>
    /// Asks for at most 300 in each dimension and falls back to 300 when the available size is
    /// unbounded.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(Math.Min(300, double.IsInfinity(availableSize.Width) ? 300 : availableSize.Width),
            Math.Min(300, double.IsInfinity(availableSize.Height) ? 300 : availableSize.Height));

    private Rect PlotBounds()
    {
        // Reserves 88 px across and 72 px down for axis labels and keeps the plot square and
        // centred. Example: 300×300 gives side min(212,228)=212 at origin (44,44).
        var side = Math.Max(0, Math.Min(ActualWidth - 88, ActualHeight - 72));
        return new((ActualWidth - side) / 2, (ActualHeight - side) / 2, side, side);
    }

    /// <summary>
    /// Model Y grows upward, so it is subtracted on screen. Example: span 80, plot width 212 and
    /// point (40,0) map to centre X plus 106, the right edge.
    /// </summary>
    private Point Map(Location p, Rect plot) => new(plot.X + plot.Width / 2 + p.X / _spanMm * plot.Width, plot.Y + plot.Height / 2 - p.Y / _spanMm * plot.Height);

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        if (ActualWidth < 1 || ActualHeight < 1) return;
        if (NativeCumulative && _method == Mm3dWizardMethod.Proportional)
        {
            DrawNativeReference(drawingContext);
            return;
        }
        drawingContext.DrawRoundedRectangle(Brushes.White, BorderPen, new(0.5, 0.5, Math.Max(0, ActualWidth - 1), Math.Max(0, ActualHeight - 1)), 4, 4);
        var plot = PlotBounds();
        // Below 10 px only the border is left, since axes and marks would overlap.
        if (plot.Width < 10) return;
        var center = new Point(plot.X + plot.Width / 2, plot.Y + plot.Height / 2);
        DrawAxes(drawingContext, plot, center);
        // Axes stay visible even when there is no scale or no location.
        if (_spanMm <= 0 || _locations.Length == 0) return;
        // The 4 px inset clip keeps labels and marks that spill past the plot margins inside the
        // rounded border.
        drawingContext.PushClip(new RectangleGeometry(new Rect(4, 4, ActualWidth - 8, ActualHeight - 8)));
        DrawTrialPattern(drawingContext, plot);
        if (_method == Mm3dWizardMethod.Proportional) DrawRings(drawingContext, plot, center);
        else DrawGrid(drawingContext, plot);
        drawingContext.Pop();
    }

    /// <summary>
    /// Ignores the target coordinates and uses only the location count, capped at four. Example:
    /// 200×200 with four locations gives side 198 and step 24.75, so the squares have half-sides
    /// 24.75 to 99. Labels sit mid-band at (ordinal-0.5)·step: A along +X, B up the vertical axis,
    /// C along -X, and D down the vertical axis.
    /// </summary>
    private void DrawNativeReference(DrawingContext dc)
    {
        dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, ActualWidth, ActualHeight));
        var n = Math.Min(4, _locations.Length);
        if (n == 0) return;
        var side = Math.Max(0, Math.Min(ActualWidth, ActualHeight) - 2);
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        var pen = new Pen(Brushes.Black, 1);
        var step = side / (2 * n);
        dc.DrawLine(pen, new(center.X - side / 2, center.Y), new(center.X + side / 2, center.Y));
        dc.DrawLine(pen, new(center.X, center.Y - side / 2), new(center.X, center.Y + side / 2));
        for (var ordinal = 1; ordinal <= n; ordinal++)
        {
            var half = step * ordinal;
            var label = step * (ordinal - 0.5);
            dc.DrawRectangle(null, pen, new(center.X - half, center.Y - half, half * 2, half * 2));
            var top = Formatted($"A{ordinal.ToString(CultureInfo.InvariantCulture)}", 15, Brushes.Black, false);
            var right = Formatted($"B{ordinal.ToString(CultureInfo.InvariantCulture)}", 15, Brushes.Black, false);
            var bottom = Formatted($"C{ordinal.ToString(CultureInfo.InvariantCulture)}", 15, Brushes.Black, false);
            var left = Formatted($"D{ordinal.ToString(CultureInfo.InvariantCulture)}", 15, Brushes.Black, false);
            dc.DrawText(top, new(center.X + label - top.Width / 2, center.Y - top.Height - 1));
            dc.DrawText(right, new(center.X - right.Width - 1, center.Y - label - right.Height / 2));
            dc.DrawText(bottom, new(center.X - label - bottom.Width / 2, center.Y + 1));
            dc.DrawText(left, new(center.X + 1, center.Y + label - left.Height / 2));
        }
    }
    /// <summary>
    /// Consecutive trial points are joined into a polyline. A point with StartStroke begins a new
    /// stroke, so no line leads into it.
    /// </summary>
    private void DrawTrialPattern(DrawingContext dc, Rect plot)
    {
        Mm3dWizardTrialPoint? previous = null;
        foreach (var point in _trialPoints)
        {
            if (previous is not null && !point.StartStroke)
                dc.DrawLine(RingPen, Map(new(previous.Id, previous.X, previous.Y), plot), Map(new(point.Id, point.X, point.Y), plot));
            previous = point;
        }
    }
    /// <summary>
    /// The axis lines run 7 px past the plot, with arrowheads on +X and up. Proportional mode
    /// labels the ends with localized direction names instead of ±X and ±Y.
    /// </summary>
    private void DrawAxes(DrawingContext dc, Rect plot, Point center)
    {
        dc.DrawLine(AxisPen, new(plot.Left - 7, center.Y), new(plot.Right + 7, center.Y));
        dc.DrawLine(AxisPen, new(center.X, plot.Bottom + 7), new(center.X, plot.Top - 7));
        dc.DrawLine(AxisPen, new(plot.Right + 7, center.Y), new(plot.Right + 2, center.Y - 3));
        dc.DrawLine(AxisPen, new(plot.Right + 7, center.Y), new(plot.Right + 2, center.Y + 3));
        dc.DrawLine(AxisPen, new(center.X, plot.Top - 7), new(center.X - 3, plot.Top - 2));
        dc.DrawLine(AxisPen, new(center.X, plot.Top - 7), new(center.X + 3, plot.Top - 2));
        var proportional = _method == Mm3dWizardMethod.Proportional;
        Text(dc, proportional ? CalibrationText.T("DirectionA") : "+X", new(plot.Right + 9, center.Y - 8), Ink, 12, false);
        var negativeAxis = Formatted(proportional ? CalibrationText.T("DirectionC") : "-X", 12, Ink, false);
        dc.DrawText(negativeAxis, new(plot.Left - 9 - negativeAxis.Width, center.Y - 7));
        TextCentered(dc, proportional ? CalibrationText.T("DirectionB") : "+Y", new(center.X, plot.Top - 22), Ink, 12);
        TextCentered(dc, proportional ? CalibrationText.T("DirectionD") : "-Y", new(center.X, plot.Bottom + 10), Ink, 12);
    }

    /// <summary>
    /// Each ring is a square with half-side X/span·plot width. Unselected rings are drawn first, so
    /// the selected one paints on top.
    /// </summary>
    private void DrawRings(DrawingContext dc, Rect plot, Point center)
    {
        var ordered = _locations.OrderBy(p => p.X).ToArray();
        foreach (var ring in ordered.Where(r => r.Id != _selectedId)) DrawRing(ring, false);
        foreach (var ring in ordered.Where(r => r.Id == _selectedId)) DrawRing(ring, true);
        if (_selectedId is { } selectedId && _selectedAxis is not null)
        {
            var ring = ordered.Single(r => r.Id == selectedId);
            var r = ring.X / _spanMm * plot.Width;
            // These are screen vectors, so B points up with negative Y and D points down.
            var radial = _selectedAxis switch { "A" => new Vector(1, 0), "B" => new Vector(0, -1), "C" => new Vector(-1, 0), _ => new Vector(0, 1) };
            var p = center + radial * r;
            var tangent = new Vector(-radial.Y, radial.X);
            // Uses the same rule as SelectedMeasurement outside cumulative mode: the largest
            // smaller X, or 0 when the selected ring is innermost.
            var inner = ordered.Where(r => r.X < ring.X).Select(r => r.X).DefaultIfEmpty(0).Max() / _spanMm * plot.Width;
            dc.DrawLine(SelectedPen, center + radial * inner, p);
            // The dot radius is 28% of the pixel gap between inner and selected ring, clamped to
            // 1.6–4. Example: a 10 px gap gives 2.8. The arrowhead is 45% of the gap, capped at 7.
            var y = Math.Min(4, Math.Max(1.6, (r - inner) * 0.28));
            dc.DrawEllipse(CalibrationDiagramInk.Start, null, center + radial * inner, y, y);
            dc.DrawEllipse(Accent, null, p, y, y);
            var arrow = Math.Min(7, (r - inner) * 0.45);
            dc.DrawLine(SelectedPen, p, p - radial * arrow + tangent * (arrow * 0.5));
            dc.DrawLine(SelectedPen, p, p - radial * arrow - tangent * (arrow * 0.5));
            // previousRadius trails one ring behind, so the label for the selected ring can sit at
            // the midpoint of its own band.
            var previousRadius = 0.0;
            for (var index = 0; index < ordered.Length; index++)
            {
                var current = ordered[index];
                var currentRadius = current.X / _spanMm * plot.Width;
                var selected = current.Id == selectedId;
                if (!selected)
                {
                    previousRadius = currentRadius;
                    continue;
                }
                var annotation = center + radial * ((previousRadius + currentRadius) / 2);
                var valuePoint = center + radial * currentRadius;
                dc.DrawLine(selected ? SelectedPen : AxisPen, valuePoint - tangent * 3, valuePoint + tangent * 3);
                // Labels are pushed perpendicular to the axis: up for horizontal axes and right
                // for vertical axes.
                var along = radial.Y == 0 ? new Vector(0, -1) : new Vector(1, 0);
                // This estimates the ring gap in pixels as if the rings were evenly spread. The
                // labels are staggered across 1, 2 or 4 slots of 13 px. Example: spacing 15 gives
                // 2 slots, so index 3 is offset 14+13=27 px.
                var spacing = plot.Width / (2 * ordered.Length);
                var slots = spacing >= 24 ? 1 : spacing >= 12 ? 2 : 4;
                var anchor = annotation + along * (14 + (index % slots) * 13);
                var text = Formatted($"{_selectedAxis}{current.Id}", spacing < 5 ? selected ? 9 : 8 : selected ? 12 : 10, selected ? Accent : Ink, selected);
                var origin = new Point(anchor.X - text.Width / 2, anchor.Y - text.Height / 2);
                dc.DrawLine(AxisPen, annotation, anchor);
                // The white backing keeps ring and leader lines from showing through the label
                // text.
                dc.DrawRoundedRectangle(Brushes.White, null, new(origin.X - 1, origin.Y - 1, text.Width + 2, text.Height + 2), 1, 1);
                dc.DrawText(text, origin);
                previousRadius = currentRadius;
            }
        }
        dc.DrawLine(CenterPen, new(center.X - 3, center.Y), new(center.X + 3, center.Y));
        dc.DrawLine(CenterPen, new(center.X, center.Y - 3), new(center.X, center.Y + 3));
        Text(dc, "0", new(center.X + 5, center.Y + 3), Ink, 10, false);
        // With trial strokes present, only the selected ring is outlined. The accent pen is used
        // only when no axis is chosen, because otherwise the arrow marks the selection.
        void DrawRing(Location ring, bool selected)
        {
            var r = ring.X / _spanMm * plot.Width;
            if (_trialPoints.Count == 0 || selected)
                dc.DrawRectangle(null, selected && _selectedAxis == null ? SelectedPen : RingPen, new(center.X - r, center.Y - r, r * 2, r * 2));
            var slotSpacing = plot.Width / (2 * ordered.Length);
            // With no axis chosen, unselected rings are labelled only when the gap is at least 10
            // px, plus the innermost and outermost rings.
            if (selected || _selectedAxis is null && (slotSpacing >= 10 || ring.Id == ordered[0].Id || ring.Id == ordered[^1].Id))
                Label(dc, ring.Id, new(center.X + r + 4, center.Y - r - 7), selected);
        }
    }

    private void DrawGrid(DrawingContext dc, Rect plot)
    {
        // The distinct X and Y values estimate grid density. Example: 5 columns on a 212 px plot
        // give spacing 53, a dot radius of 2.3 after clamping 8.48, and labels on every point.
        var columns = Math.Max(1, _locations.Select(r => r.X).Distinct().Count());
        var rows = Math.Max(1, _locations.Select(r => r.Y).Distinct().Count());
        var spacing = plot.Width / Math.Max(1, Math.Max(columns, rows) - 1);
        var radius = Math.Clamp(spacing * 0.16, 0.7, 2.3);
        var labelEveryPoint = spacing >= 21;
        var minX = _locations.Min(p => p.X);
        var maxX = _locations.Max(p => p.X);
        var minY = _locations.Min(p => p.Y);
        var maxY = _locations.Max(p => p.Y);
        foreach (var point in _locations.Where(p => p.Id != _selectedId)) Draw(point, false);
        foreach (var point in _locations.Where(p => p.Id == _selectedId)) Draw(point, true);
        void Draw(Location point, bool selected)
        {
            var p = Map(point, plot);
            if (selected)
                dc.DrawEllipse(AccentPale, null, p, 8, 8);
            dc.DrawEllipse(selected ? Accent : Brushes.White, selected ? SelectedPen : RingPen, p, selected ? 3.6 : radius, selected ? 3.6 : radius);
            // This is true only at the bounding box corners, which keeps a sparse set of labels
            // when the grid is dense.
            var edge = (point.X == minX || point.X == maxX) && (point.Y == minY || point.Y == maxY);
            if (labelEveryPoint || selected || edge)
                Label(dc, point.Id, new(p.X + (selected ? 8 : 4), p.Y - (selected ? 10 : 15)), selected);
        }
    }
    private void Label(DrawingContext dc, int id, Point origin, bool selected)
    {
        var text = Formatted(id.ToString(CultureInfo.InvariantCulture), selected ? 13 : 11, selected ? Accent : Ink, selected);
        // The text is kept inside the element. Math.Max keeps the clamp's upper bound at least 5,
        // because Math.Clamp throws when min exceeds max on a narrow element.
        origin.X = Math.Clamp(origin.X, 5, Math.Max(5, ActualWidth - text.Width - 9));
        origin.Y = Math.Clamp(origin.Y, 5, Math.Max(5, ActualHeight - text.Height - 7));
        if (selected) dc.DrawRoundedRectangle(AccentPale, null, new(origin.X - 3, origin.Y - 1, text.Width + 6, text.Height + 2), 3, 3);
        dc.DrawText(text, origin);
    }

    /// <summary>
    /// Returns the id of the nearest location within 12 px, looking only inside the plot grown by
    /// 12 px. Proportional distance is the Chebyshev distance from the centre minus the ring's
    /// half-side. Example: half-side 50 px and a click at dx 48, dy 10 give 2, a hit. Ties keep the
    /// earlier id.
    /// </summary>
    internal int? MeasurementAt(Point position)
    {
        if (NativeCumulative && _method == Mm3dWizardMethod.Proportional) return null;
        if (_spanMm <= 0 || _locations.Length == 0) return null;
        var plot = PlotBounds();
        var center = new Point(plot.X + plot.Width / 2, plot.Y + plot.Height / 2);
        if (!new Rect(plot.Left - 12, plot.Top - 12, plot.Width + 24, plot.Height + 24).Contains(position)) return null;
        Location closest = default;
        var distance = double.PositiveInfinity;
        foreach (var point in _locations)
        {
            var candidate = _method == Mm3dWizardMethod.Proportional
                ? Math.Abs(Math.Max(Math.Abs(position.X - center.X), Math.Abs(position.Y - center.Y)) - point.X / _spanMm * plot.Width)
                : (Map(point, plot) - position).Length;
            if (candidate < distance) { distance = candidate; closest = point; }
        }
        return distance <= 12 ? closest.Id : null;
    }

    internal bool SelectMeasurementAt(Point position)
    {
        VerifyAccess();
        var selected = MeasurementAt(position);
        if (selected is null) return false;
        string? axis = null;
        if (_method == Mm3dWizardMethod.Proportional)
        {
            var plot = PlotBounds();
            var dx = position.X - (plot.X + plot.Width / 2);
            var dy = position.Y - (plot.Y + plot.Height / 2);
            // The dominant direction picks the axis, and exact diagonals go to the horizontal
            // side. Screen Y grows down, so dy≤0 means B, which is up.
            axis = Math.Abs(dx) >= Math.Abs(dy) ? dx >= 0 ? "A" : "C" : dy <= 0 ? "B" : "D";
        }
        // In grid mode axis is null here, which also clears any axis kept from an earlier
        // proportional selection.
        _selectedId = selected;
        _selectedAxis = axis;
        InvalidateVisual();
        PointSelected?.Invoke(selected.Value);
        if (axis is not null)
            ProportionalMeasurementSelected?.Invoke(selected.Value, axis);
        return true;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // A miss leaves the event unhandled, so it continues to bubble.
        if (!SelectMeasurementAt(e.GetPosition(this))) return;
        Focus();
        e.Handled = true;
    }
    /// <summary>
    /// Uses the element's current PixelsPerDip, so measured text widths match what is rendered at
    /// this DPI.
    /// </summary>
    private FormattedText Formatted(string text, double size, Brush color, bool selected) =>
        new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, selected ? Emphasized : Regular, size, color, null,
            TextFormattingMode.Display, VisualTreeHelper.GetDpi(this).PixelsPerDip);
    private void Text(DrawingContext dc, string text, Point position, Brush color, double size, bool selected) => dc.DrawText(Formatted(text, size, color, selected), position);
    private void TextCentered(DrawingContext dc, string text, Point position, Brush color, double size)
    { var v = Formatted(text, size, color, false); dc.DrawText(v, new(position.X - v.Width / 2, position.Y)); }
    private static SolidColorBrush Brush(byte r, byte g, byte b) { var brush = new SolidColorBrush(Color.FromRgb(r, g, b)); brush.Freeze(); return brush; }
    private static Pen FrozenPen(Brush brush, double thickness) { var pen = new Pen(brush, thickness); pen.Freeze(); return pen; }
}
