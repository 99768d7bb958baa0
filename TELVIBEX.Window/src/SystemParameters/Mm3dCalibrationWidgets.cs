/*
 * Draws two custom WPF calibration views. The first shows one measurement segment as an arrow
 * between two frames, laid out by its axis. The second maps trial points into a centred square
 * plot, draws them as polylines, labels position ids and turns clicks into PositionSelected
 * events. Each element keeps its own state, set through its Update method, which calls
 * InvalidateVisual so that OnRender repaints from that state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;

namespace TELVIBEX.Window.SystemParameters;

public sealed class Mm3dCalibrationSegmentDetail : FrameworkElement {
  internal Mm3dMeasurementSegment? Segment { get; private set; }
  /// <summary>
  /// Assigning Segment alone would not repaint, so InvalidateVisual schedules OnRender with the new
  /// value.
  /// </summary>
  internal void UpdateSegment(Mm3dMeasurementSegment? segment) { Segment = segment; InvalidateVisual(); }
  public Mm3dCalibrationSegmentDetail() {
    Height = 150; ClipToBounds = true;
    AutomationProperties.SetAutomationId(this, "CalibrationSegmentDetail");
  }
  protected override void OnRender(DrawingContext dc) {
    base.OnRender(dc);
    // Nothing is drawn without a segment or when the element is narrower than 120 pixels.
    if (Segment == null || ActualWidth < 120) return;
    dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(247, 249, 252)), null, new(0, 0, ActualWidth, ActualHeight), 4, 4);
    CalibrationDiagramInk.Text(dc, $"{CalibrationDiagramInk.T("SegmentZoom")} · {Segment.Label}", new(12, 8), null, 13, false);
    Point start, end;
    // Axes A and C are laid out horizontally and every other axis vertically. C swaps its
    // endpoints so the arrow runs right to left, and B swaps them so it runs upward from y 117 to
    // y 42.
    bool horizontal = Segment.Axis is "A" or "C";
    if (horizontal) {
      start = new(65, 86); end = new(ActualWidth - 65, 86);
      if (Segment.Axis == "C") (start, end) = (end, start);
    } else {
      start = new(ActualWidth * .48, 42); end = new(ActualWidth * .48, 117);
      if (Segment.Axis == "B") (start, end) = (end, start);
    }
    // The tick is a perpendicular half-length: 32 pixels vertically for horizontal segments and 60
    // pixels horizontally for vertical ones.
    var tick = horizontal ? new Vector(0, 32) : new Vector(60, 0);
    var direction = end - start; direction.Normalize();
    // The gray guide runs 22 pixels past both endpoints, under the blue segment that is drawn
    // next.
    dc.DrawLine(CalibrationDiagramInk.Gray, start - direction * 22, end + direction * 22);
    dc.DrawLine(CalibrationDiagramInk.Gray, start - tick, start + tick);
    dc.DrawLine(CalibrationDiagramInk.Gray, end - tick, end + tick);
    dc.DrawLine(CalibrationDiagramInk.Blue, start, end);
    var arrow = end - start; arrow.Normalize(); var side = new Vector(-arrow.Y, arrow.X);
    // The arrowhead sits 60% of the way along the segment, as two 6-pixel strokes pointing back,
    // spread 3 pixels to each side.
    var mid = start + (end - start) * .6;
    dc.DrawLine(CalibrationDiagramInk.Blue, mid, mid - arrow * 6 + side * 3);
    dc.DrawLine(CalibrationDiagramInk.Blue, mid, mid - arrow * 6 - side * 3);
    dc.DrawEllipse(CalibrationDiagramInk.Start, null, start, 5, 5);
    dc.DrawEllipse(CalibrationDiagramInk.Accent, null, end, 5, 5);
    // A FromRing of 0 is labelled as the plane centre instead of as a numbered frame.
    string fromText = Segment.FromRing == 0 ? CalibrationDiagramInk.T("PlaneCenter") :
      string.Format(CultureInfo.CurrentCulture, CalibrationDiagramInk.T("SegmentFrame"), Segment.FromRing);
    string toText = string.Format(CultureInfo.CurrentCulture, CalibrationDiagramInk.T("SegmentFrame"), Segment.ToRing);
    // Horizontal labels are centred on the endpoint X, above at y 38 and below at y 121. Vertical
    // labels are placed at the left margin for the start and 70 pixels right of the end.
    if (horizontal) {
      CalibrationDiagramInk.Text(dc, fromText, new(start.X, 38), CalibrationDiagramInk.Start, 12, true);
      CalibrationDiagramInk.Text(dc, toText, new(end.X, 38), CalibrationDiagramInk.Accent, 12, true);
      CalibrationDiagramInk.Text(dc, CalibrationDiagramInk.T("SegmentStart"), new(start.X, 121), CalibrationDiagramInk.Start, 11, true);
      CalibrationDiagramInk.Text(dc, CalibrationDiagramInk.T("SegmentEnd"), new(end.X, 121), CalibrationDiagramInk.Accent, 11, true);
    } else {
      CalibrationDiagramInk.Text(dc, $"{CalibrationDiagramInk.T("SegmentStart")} · {fromText}", new(12, start.Y - 8),
        CalibrationDiagramInk.Start, 12, false);
      CalibrationDiagramInk.Text(dc, $"{CalibrationDiagramInk.T("SegmentEnd")} · {toText}", new(end.X + 70, end.Y - 8),
        CalibrationDiagramInk.Accent, 12, false);
    }
  }
}

public sealed class Mm3dCalibrationPlaneDiagram : FrameworkElement {
  internal IReadOnlyList<Mm3dWizardTrialPoint> Points { get; private set; } = [];
  private IReadOnlyList<Mm3dWizardTrialPoint> _backgroundPoints = [];
  internal int? SelectedId { get; private set; }
  internal bool HighlightAll { get; private set; }
  internal event Action<int>? PositionSelected;
  /// <summary>
  /// _span is the full data extent that fits the square plot. _spatial switches labelling to
  /// averaged per-id dots.
  /// </summary>
  private double _span; private bool _spatial;
  internal bool NativeStyle { get; set; }
  private static readonly Pen NativeFocusPen = new(Brushes.Black, 1);
  /// <summary>
  /// The shared static pen is frozen before any instance can draw with it.
  /// </summary>
  static Mm3dCalibrationPlaneDiagram() => NativeFocusPen.Freeze();
  public Mm3dCalibrationPlaneDiagram() {
    MinHeight = 180; MinWidth = 180; ClipToBounds = true; Cursor = Cursors.Hand;
    AutomationProperties.SetAutomationId(this, "CalibrationPlaneDiagram");
  }
  internal void UpdateModel(double span, IReadOnlyList<Mm3dWizardTrialPoint> points, int? id, bool highlightAll = false, bool spatial = false,
      IReadOnlyList<Mm3dWizardTrialPoint>? backgroundPoints = null) {
    _span = span; Points = points ?? []; SelectedId = id; HighlightAll = highlightAll; _spatial = spatial;
    _backgroundPoints = backgroundPoints ?? [];
    InvalidateVisual();
  }
  private Point Map(Mm3dWizardTrialPoint p) {
    // The plot side is the smaller of width minus 52 and height minus 48 (minus 2 each in
    // NativeStyle), never below 0, and the origin is centred with Y flipped. Example: 300x250 with
    // span 100 gives plot 202 and ratio 2.02, so (10, 5) maps to (170.2, 114.9).
    double plot = Math.Max(0, Math.Min(ActualWidth - (NativeStyle ? 2 : 52), ActualHeight - (NativeStyle ? 2 : 48))), ratio = plot / _span;
    return new(ActualWidth / 2 + p.X * ratio, ActualHeight / 2 - p.Y * ratio);
  }
  protected override void OnRender(DrawingContext dc) {
    base.OnRender(dc);
    // With no span or no trial points nothing is drawn, not even the background points.
    if (_span <= 0 || Points.Count == 0) return;
    dc.DrawRectangle(Brushes.White, null, new(0, 0, ActualWidth, ActualHeight));
    Mm3dWizardTrialPoint? a = null;
    // Consecutive background points are joined unless the later one has StartStroke set, which
    // begins a new polyline.
    foreach (var b in _backgroundPoints) {
      if (a != null && !b.StartStroke) dc.DrawLine(CalibrationDiagramInk.Gray, Map(a), Map(b));
      a = b;
    }
    if (NativeStyle) {
      var focus = _span / 2;
      // The crosshair spans half the span on each side of the origin.
      dc.DrawLine(NativeFocusPen, Map(new(-focus, 0, 0, 0, true, 0)), Map(new(focus, 0, 0, 0, false, 0)));
      dc.DrawLine(NativeFocusPen, Map(new(0, -focus, 0, 0, true, 0)), Map(new(0, focus, 0, 0, false, 0)));
    }
    // The weak pass runs first so that selected or highlighted segments are painted on top. Each
    // segment belongs to the pass chosen by its later point's Id.
    foreach (bool strong in new[] { false, true }) {
      Mm3dWizardTrialPoint? prev = null;
      foreach (var p in Points) {
        if (prev != null && !p.StartStroke && (HighlightAll || p.Id == SelectedId) == strong)
          dc.DrawLine(NativeStyle ? NativeFocusPen : strong ? CalibrationDiagramInk.Blue : CalibrationDiagramInk.Gray, Map(prev), Map(p));
        prev = p;
      }
    }
    if (NativeStyle) return;
    // Spatial views with background points use collision-avoiding labels instead of the simple
    // placement below.
    if (_spatial && _backgroundPoints.Count > 0) { DrawDirectionalPointLabels(dc); return; }
    var ids = Points.Select(p => p.Id).Distinct().OrderBy(x => x).ToArray();
    foreach (var id in ids) {
      // When not spatial and there are more than 9 ids, only the first id, the last id and the
      // selected id get labels.
      if (!_spatial && ids.Length > 9 && id != ids[0] && id != ids[^1] && id != SelectedId) continue;
      // The label anchors at the point of that id with the largest X + 0.4·Y.
      var p = Points.Where(p => p.Id == id).MaxBy(p => p.X + p.Y * .4)!; var at = Map(p);
      string text = id.ToString(CultureInfo.InvariantCulture);
      if (_spatial) {
        var group = Points.Where(p => p.Id == id).ToArray();
        // The anchor becomes the centroid of the id's points, copied from the first point with
        // averaged X and Y.
        at = Map(group[0] with { X = group.Average(p => p.X), Y = group.Average(p => p.Y) });
        dc.DrawEllipse(id >= 9 ? Brushes.DarkOrange : CalibrationDiagramInk.Accent, null, at, id == SelectedId ? 5 : 3, id == SelectedId ? 5 : 3);
      }
      // The label is kept at least 25 pixels from the right edge and between 1 and height minus 16
      // vertically.
      var position = new Point(Math.Min(ActualWidth - 25, at.X + 4), Math.Clamp(at.Y - 14, 1, ActualHeight - 16));
      CalibrationDiagramInk.Text(dc, text, position, id == SelectedId ? CalibrationDiagramInk.Accent : CalibrationDiagramInk.Ink, 12, false);
    }
  }
  private void DrawDirectionalPointLabels(DrawingContext dc) {
    // The selected id is ordered first so that it gets first choice of a label spot, and the rest
    // follow in ascending order.
    var positions = Points.GroupBy(p => p.Id)
        .Select(group => { var p0 = group.First(); return (group.Key, Map(p0 with { X = group.Average(p => p.X), Y = group.Average(p => p.Y) })); })
        .OrderByDescending(p => p.Key == SelectedId).ThenBy(p => p.Key).ToArray();
    // occupied holds 4-pixel grid cells. All dots are registered before any label is placed, so no
    // label can cover a dot.
    var occupied = new HashSet<(int, int)>();
    foreach (var p in positions) {
      double r = p.Key == SelectedId ? 5 : 3;
      dc.DrawEllipse(p.Key >= 9 ? Brushes.DarkOrange : CalibrationDiagramInk.Accent, null, p.Item2, r, r);
      foreach (var cell in Cells(new(p.Item2.X - r, p.Item2.Y - r, r * 2, r * 2))) occupied.Add(cell);
    }
    foreach (var p in positions) {
      bool selected = p.Key == SelectedId;
      var text = new FormattedText(p.Key.ToString(CultureInfo.InvariantCulture), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
        new Typeface("Segoe UI, Microsoft YaHei UI"), 12, selected ? CalibrationDiagramInk.Accent : CalibrationDiagramInk.Ink, 1);
      double w = Math.Ceiling(text.Width) + 2, h = Math.Ceiling(text.Height) + 2;
      // The candidates are upper-right, upper-left, lower-right and lower-left. The first one that
      // lies within a 2-pixel margin and touches no occupied cell wins.
      Rect[] candidates = [new(p.Item2.X + 8, p.Item2.Y - h - 4, w, h), new(p.Item2.X - w - 8, p.Item2.Y - h - 4, w, h),
        new(p.Item2.X + 8, p.Item2.Y + 5, w, h), new(p.Item2.X - w - 8, p.Item2.Y + 5, w, h)];
      Rect? label = null;
      foreach (var r in candidates.Where(r => r.Left >= 2 && r.Top >= 2 && r.Right <= ActualWidth - 2 && r.Bottom <= ActualHeight - 2))
        if (!Cells(r).Any(occupied.Contains)) { label = r; break; }
      // Only the selected id falls back to the top-left corner when no candidate fits; other
      // labels are dropped.
      if (label == null && selected) label = new Rect(4, 4, w, h);
      if (label != null) {
        var at = label.Value; dc.DrawRectangle(Brushes.White, null, at); dc.DrawText(text, new(at.X + 1, at.Y + 1));
        // Cells of a placed label are marked so that later labels avoid it.
        foreach (var cell in Cells(at)) occupied.Add(cell);
      }
    }
  }
  internal int? PositionAt(Point point)
  {
    // Each point is projected onto every stroke segment, with t clamped to [0, 1] and a
    // zero-length segment using t 0. The nearest segment under 10 pixels away wins, and its later
    // point's Id is returned. Ties keep the earlier segment.
    if (_span <= 0) return null; int? id = null; double best = 10;
    for (int i = 1; i < Points.Count; i++) {
      var b = Points[i]; if (b.StartStroke) continue;
      var a = Map(Points[i - 1]); var v = Map(b) - a;
      double t = v.LengthSquared == 0 ? 0 : Math.Clamp(Vector.Multiply(point - a, v) / v.LengthSquared, 0, 1);
      double d = (point - (a + v * t)).Length; if (d < best) { best = d; id = b.Id; }
    }
    return id;
  }
  internal bool SelectPositionAt(Point point)
  {
    // The event is raised only when a segment lies within reach of the point.
    if (PositionAt(point) is not { } id) return false;
    PositionSelected?.Invoke(id);
    return true;
  }
  protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
  {
    base.OnMouseLeftButtonDown(e);
    // The click is marked handled only when it selected a position.
    if (SelectPositionAt(e.GetPosition(this))) e.Handled = true;
  }
  /// <summary>
  /// These are the inclusive 4-pixel cells covering the rectangle. Example: Rect(3, 3, 6, 4) spans
  /// x cells 0 to 2 and y cells 0 to 1, which is six cells.
  /// </summary>
  internal static IEnumerable<(int X, int Y)> Cells(Rect rect) {
    for (int y = (int)Math.Floor(rect.Top / 4); y <= (int)Math.Floor(rect.Bottom / 4); y++)
      for (int x = (int)Math.Floor(rect.Left / 4); x <= (int)Math.Floor(rect.Right / 4); x++)
        yield return (x, y);
  }
}
