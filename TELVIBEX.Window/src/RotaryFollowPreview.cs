/*
 * Renders a rotary follow plan as two side-by-side pictures: a shaded cylinder with the artwork
 * wrapped around it, and the same artwork laid flat in a strip. Show stores artwork, plan and
 * progress, derives the circumference, checks the subdivision budget and requests a redraw.
 * OnRender then builds a PreviewLayout, turns the wrapped artwork by the plan's preview angle, and
 * sorts each subdivided piece into completed or pending geometry by its X against the completed
 * length. Only front-facing pieces are drawn, trimmed at the silhouette. While progress is
 * strictly between 0 and 1, a marking spot appears on both views.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

/// <summary>
/// Draws one immutable rotary preview plan in surface and unwrapped coordinates.
/// Wrapped segments are subdivided by angle and their total count is budget limited.
/// </summary>
public sealed partial class RotaryFollowPreview : FrameworkElement
{
    /// <summary>
    /// Upper limit on the summed SegmentCount over all artwork segments; Show sets BudgetExceeded
    /// above it, and OnRender then skips the artwork entirely.
    /// </summary>
    private const int MaximumWrappedSegments = 60_000;
    /// <summary>
    /// Four degrees in radians; each drawn piece of wrapped artwork spans at most this much
    /// rotation, so straight segments bend smoothly around the cylinder.
    /// </summary>
    private const double MaximumSegmentAngle = 4.0 * Math.PI / 180.0;
    private RotaryFollowArtworkSnapshot? _artwork;
    private RotaryFollowPlan? _plan;
    /// <summary>
    /// Kept in [0, 1], and zero whenever there is no plan.
    /// </summary>
    private double _progress;
    /// <summary>
    /// Unwrapped length of one full turn, in the same units as artwork X; it converts X into
    /// rotation angle.
    /// </summary>
    private double _circumference;

    public RotaryFollowPreview()
    {
        // Keeps silhouette trimming and labels from drawing outside the element, and lets input
        // pass through the preview.
        ClipToBounds = true;
        IsHitTestVisible = false;
        SnapsToDevicePixels = true;
        AutomationProperties.SetAutomationId(this, "RotaryFollowPreview");
    }

    /// <summary>
    /// Set by Show; any value other than None stops OnRender from drawing the artwork, leaving only
    /// cylinder, marker, labels and legend.
    /// </summary>
    public RotaryFollowArtworkError RenderError { get; private set; }

    public void Show(RotaryFollowArtworkSnapshot? artwork, RotaryFollowPlan? plan, double progress)
    {
        _artwork = artwork;
        _plan = plan;
        // NaN or infinite progress becomes 0 instead of reaching the clamp.
        _progress = plan is not null && double.IsFinite(progress) ? Math.Clamp(progress, 0.0, 1.0) : 0.0;
        // Without a plan the circumference falls back to the larger of 40π and 110% of the artwork
        // width, so artwork 100 wide gives 110; a plan's value is taken as is and checked just
        // below.
        _circumference = plan?.CircumferenceMm
            ?? Math.Max(40.0 * Math.PI, (artwork?.WidthMm ?? 0.0) * 1.1);
        // A null artwork reports NoArtwork; the geometry check that follows may overwrite it.
        RenderError = artwork?.Error ?? RotaryFollowArtworkError.NoArtwork;
        if (!double.IsFinite(_circumference) || _circumference <= 0)
        {
            RenderError = RotaryFollowArtworkError.NonFiniteGeometry;
        }
        // Sums the pieces OnRender would draw before any drawing happens, leaving both loops as
        // soon as the budget is passed; single-point paths add nothing.
        if (artwork?.IsValid == true && RenderError == RotaryFollowArtworkError.None)
        {
            long segments = 0;
            foreach (IReadOnlyList<global::System.Windows.Point> path in artwork.Polylines)
            {
                for (int i = 1; i < path.Count; i++)
                {
                    segments += SegmentCount(path[i - 1], path[i]);
                    if (segments > MaximumWrappedSegments)
                    {
                        RenderError = RotaryFollowArtworkError.BudgetExceeded;
                        break;
                    }
                }
                if (RenderError != RotaryFollowArtworkError.None)
                {
                    break;
                }
            }
        }
        // Every call redraws, including calls that only change progress.
        InvalidateVisual();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Asks for at most 360 by 260, and for exactly that when the offered size is unbounded.
        return new Size(double.IsFinite(availableSize.Width) ? Math.Min(360, availableSize.Width) : 360,
            double.IsFinite(availableSize.Height) ? Math.Min(260, availableSize.Height) : 260);
    }

    /// <summary>
    /// Splits the element into a left cylinder pane and a right flat pane and picks one scale that
    /// fits both. The height term adds 0.22 diameters because each cap ellipse reaches depth = 0.11
    /// diameters beyond the body. Example: 360 by 260, diameter 50, artwork 100 by 20 gives
    /// flatWidth 158, contentHeight 28, scale min(1.58, 196 / 39) = 1.58, radius 39.5, top about
    /// 105.9, and a flat box at X 188 with width 158.
    /// </summary>
    internal static PreviewLayout LayoutFor(Size size, double diameter,
        double artworkWidth, double artworkHeight)
    {
        const double gutter = 44, margin = 14, chrome = 64;
        double flatWidth = Math.Max(1, (size.Width - gutter) * 0.5);
        // Padding of 8% of the diameter above and below the artwork; the band is never shorter
        // than 30% of the diameter.
        double vertical = diameter * 0.08;
        double contentHeight = Math.Max(artworkHeight + 2 * vertical, diameter * 0.30);
        double scale = Math.Min(flatWidth / Math.Max(diameter, artworkWidth),
            Math.Max(1, size.Height - chrome) / (contentHeight + diameter * 0.22));
        double radius = diameter * scale * 0.5;
        double depth = radius * 0.22;
        double content = contentHeight * scale;
        // Centres the content band between y = 30 and y = height - 34, clear of the pane labels at
        // the top and the legend at the bottom.
        double top = 30 + (size.Height - chrome - content) * 0.5;
        double bottom = top + content;
        // Baseline placed so the scaled artwork is centred in the band: band midpoint plus half
        // the scaled artwork height.
        double artworkBottom = top + (content + artworkHeight * scale) * 0.5;
        double flatArtworkWidth = artworkWidth * scale;
        double flatArtworkHeight = artworkHeight * scale;
        // Center is the middle of the left pane; the flat box is centred horizontally in the right
        // pane, which starts 8 pixels right of the midline, and vertically on the band.
        return new(scale, margin + flatWidth * 0.5, radius, depth, top, bottom, artworkBottom,
            new Rect(size.Width * 0.5 + 8 + (flatWidth - flatArtworkWidth) * 0.5,
                (top + bottom - flatArtworkHeight) * 0.5, flatArtworkWidth, flatArtworkHeight));
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        double width = ActualWidth;
        double height = ActualHeight;
        // Below 80 by 100 nothing is drawn, not even the background.
        if (width < 80 || height < 100)
        {
            return;
        }
        dc.DrawRoundedRectangle(BackgroundBrush, null,
            new global::System.Windows.Rect(0, 0, width, height), 7, 7);

        // Diameter is circumference / π. Width is floored at a tiny positive value and height at
        // zero so the layout stays defined without artwork.
        PreviewLayout layout = LayoutFor(new Size(width, height), _circumference / Math.PI,
            Math.Max(_artwork?.WidthMm ?? 1, 0.000000001), Math.Max(_artwork?.HeightMm ?? 0, 0));
        global::System.Windows.Point Map(global::System.Windows.Point p, double angle) => layout.SurfacePoint(p, angle);
        double center = layout.Center, radius = layout.Radius, depth = layout.Depth;
        double top = layout.Top, bottom = layout.Bottom;
        DrawLabel(dc, "SurfaceView", new(14, 7));
        DrawLabel(dc, "FlatView", new(width * 0.5 + 8, 7));
        DrawCylinder(dc, center, radius, depth, top, bottom);
        if (_artwork is { IsValid: true } && RenderError == RotaryFollowArtworkError.None)
        {
            // Only an explicit counter-clockwise setting mirrors the wrap; no plan counts as
            // clockwise.
            double direction = _plan?.Settings.Clockwise == false ? -1 : 1;
            var preview = _plan?.PreviewAt(_progress);
            // Rotation already made at this progress, relative to the plan's start angle, in
            // radians.
            double movedRadians = preview is { } state
                ? (state.UnwrappedAngleDegrees - _plan!.StartAngleDegrees) * Math.PI / 180.0
                : 0.0;
            double completedLength = preview?.CompletedLengthMm ?? 0.0;
            // Angle of artwork X on the cylinder, where 0 faces the viewer. Example: circumference
            // 100, clockwise, no movement: X 0 gives 0 (front centre) and X 25 gives π/2 (right
            // silhouette).
            double AngleAt(double x) => direction * (x / _circumference) * 2 * Math.PI - movedRadians;
            double frontAngle = (preview?.UnwrappedAngleDegrees ?? 0.0) * Math.PI / 180;
            for (int i = 0; i < 12; i++)
            {
                double angle = Math.PI * i / 6 - frontAngle;
                if (!(Math.Cos(angle) < 0))
                {
                    double x = center + radius * Math.Sin(angle);
                    dc.DrawLine(GridPen, new global::System.Windows.Point(x, top + depth * Math.Cos(angle)),
                        new global::System.Windows.Point(x, bottom + depth * Math.Cos(angle)));
                }
            }
            double frontLineAngle = -frontAngle;
            if (Math.Cos(frontLineAngle) >= 0)
            {
                dc.DrawLine(GridPen,
                    new global::System.Windows.Point(center + radius * Math.Sin(frontLineAngle),
                        top + depth * Math.Cos(frontLineAngle)),
                    new global::System.Windows.Point(center + radius * Math.Sin(frontLineAngle),
                        bottom + depth * Math.Cos(frontLineAngle)));
            }
            // Two geometries, so completed and pending strokes each take one draw call with their
            // own pen.
            var pendingGeometry = new StreamGeometry();
            var completedGeometry = new StreamGeometry();
            using (StreamGeometryContext pendingPath = pendingGeometry.Open())
            using (StreamGeometryContext completedPath = completedGeometry.Open())
            {
                // Draws one straight artwork segment, which must lie wholly on one side of
                // completedLength because the whole segment goes to the geometry chosen by its
                // midpoint X. It is cut into SegmentCount pieces of at most four degrees, each its
                // own open, unfilled figure.
                void DrawPart(global::System.Windows.Point first, global::System.Windows.Point last)
                {
                    // At zero progress everything stays pending.
                    StreamGeometryContext target = _progress > 0 && (first.X + last.X) * 0.5 <= completedLength
                        ? completedPath : pendingPath;
                    int count = SegmentCount(first, last);
                    for (int i = 0; i < count; i++)
                    {
                        global::System.Windows.Point a = Interpolate(first, last, i / (double)count);
                        global::System.Windows.Point b = Interpolate(first, last, (i + 1) / (double)count);
                        double angle = AngleAt(a.X);
                        double nextAngle = AngleAt(b.X);
                        // A piece whose middle angle faces away is skipped whole.
                        if (Math.Cos((angle + nextAngle) * 0.5) < 0)
                        {
                            continue;
                        }
                        // An end behind the silhouette is moved along the piece to where cos turns
                        // non-negative and its angle recomputed, so strokes stop at the cylinder
                        // edge instead of running onto the back.
                        if (Math.Cos(angle) < 0)
                        {
                            double t = VisibilityIntersection(angle, nextAngle);
                            a = Interpolate(a, b, t);
                            angle = AngleAt(a.X);
                        }
                        if (Math.Cos(nextAngle) < 0)
                        {
                            double t = VisibilityIntersection(nextAngle, angle);
                            b = Interpolate(b, a, t);
                            nextAngle = AngleAt(b.X);
                        }
                        target.BeginFigure(Map(a, angle), false, false);
                        target.LineTo(Map(b, nextAngle), true, false);
                    }
                }
                foreach (IReadOnlyList<global::System.Windows.Point> path in _artwork.Polylines)
                {
                    // Single points become dots of radius 1.7 on the surface, drawn only when
                    // front-facing.
                    if (path.Count == 1)
                    {
                        double angle = AngleAt(path[0].X);
                        if (Math.Cos(angle) >= 0)
                        {
                            dc.DrawEllipse(path[0].X <= completedLength && _progress > 0 ? CompletedBrush : PendingBrush,
                                null, Map(path[0], angle), 1.7, 1.7);
                        }
                        continue;
                    }
                    for (int i = 1; i < path.Count; i++)
                    {
                        global::System.Windows.Point start = path[i - 1];
                        global::System.Windows.Point end = path[i];
                        // A segment crossing the completed length is split there so each half is
                        // coloured correctly. Example: start X 10, end X 30, completedLength 15
                        // gives ratio 0.25 and a split at X 15.
                        if ((start.X < completedLength && end.X > completedLength)
                            || (end.X < completedLength && start.X > completedLength))
                        {
                            double ratio = (completedLength - start.X) / (end.X - start.X);
                            global::System.Windows.Point split = Interpolate(start, end, ratio);
                            DrawPart(start, split);
                            DrawPart(split, end);
                        }
                        else
                        {
                            DrawPart(start, end);
                        }
                    }
                }
            }
            // Freezing after both contexts close makes the geometries read-only before they are
            // handed to the drawing context.
            pendingGeometry.Freeze();
            completedGeometry.Freeze();
            dc.DrawGeometry(null, PendingPen, pendingGeometry);
            dc.DrawGeometry(null, CompletedPen, completedGeometry);
            DrawUnwrappedArtwork(dc, layout, completedLength);
            // The marking spot appears only while work is under way, not at 0 or 1.
            if (_progress > 0 && _progress < 1)
            {
                IReadOnlyList<global::System.Windows.Point> intersections = MarkIntersections(_artwork, completedLength);
                if (intersections.Count > 0)
                {
                    // Cycles through the crossing points, sorted by Y, moving on one point per
                    // 1/96 of progress. Example: progress 0.5 with 3 points gives 48 % 3 = 0, the
                    // point with the lowest Y.
                    int which = (int)((_progress * 96) % intersections.Count);
                    // The surface spot uses the completed length's angle, with a leader line from
                    // above the cylinder's right edge.
                    global::System.Windows.Point surface = Map(intersections[which], AngleAt(completedLength));
                    dc.DrawLine(SpotPen, new global::System.Windows.Point(center + radius + 18, top - 12), surface);
                    DrawSpot(dc, surface);
                    DrawSpot(dc, layout.FlatPoint(intersections[which]));
                }
            }
        }
        // Dashed marker down the front of the cylinder, where angle 0 sits lower by the full
        // depth, topped by a downward arrowhead; drawn even when artwork is missing or rejected.
        dc.DrawLine(MarkerPen, new global::System.Windows.Point(center, top + depth - 3),
            new global::System.Windows.Point(center, bottom + depth + 4));
        var arrow = new StreamGeometry();
        using (StreamGeometryContext path = arrow.Open())
        {
            path.BeginFigure(new global::System.Windows.Point(center - 4, top + depth - 10), true, true);
            path.LineTo(new global::System.Windows.Point(center + 4, top + depth - 10), true, false);
            path.LineTo(new global::System.Windows.Point(center, top + depth - 4), true, false);
        }
        arrow.Freeze();
        dc.DrawGeometry(MarkerBrush, null, arrow);
        DrawLegend(dc, width, height);
    }

    /// <summary>
    /// Draws the flat strip: the whole artwork in the pending pen, then the same geometry again in
    /// the completed pen, clipped to the left of the progress line at X = left + completedLength ·
    /// scale.
    /// </summary>
    private void DrawUnwrappedArtwork(DrawingContext dc, PreviewLayout layout, double completedLength)
    {
        global::System.Windows.Point Map(global::System.Windows.Point p) => layout.FlatPoint(p);
        global::System.Windows.Rect bounds = layout.FlatBounds;
        dc.DrawRectangle(StripBrush, BorderPen,
            new global::System.Windows.Rect(bounds.X - 4, bounds.Y - 4, bounds.Width + 8, bounds.Height + 8));
        double x = bounds.X + completedLength * layout.Scale;
        var pending = new StreamGeometry();
        using (StreamGeometryContext path = pending.Open())
        {
            foreach (IReadOnlyList<global::System.Windows.Point> polyline in _artwork!.Polylines)
            {
                // Empty polylines are skipped; single points become dots of radius 1, coloured by
                // progress.
                if (polyline.Count == 0) continue;
                if (polyline.Count == 1)
                {
                    dc.DrawEllipse(polyline[0].X <= completedLength && _progress > 0 ? CompletedBrush : PendingBrush,
                        null, Map(polyline[0]), 1, 1);
                    continue;
                }
                path.BeginFigure(Map(polyline[0]), false, false);
                for (int i = 1; i < polyline.Count; i++)
                {
                    path.LineTo(Map(polyline[i]), true, false);
                }
            }
        }
        pending.Freeze();
        dc.DrawGeometry(null, PendingPen, pending);
        // The clip starts 2 pixels before the strip's left edge so strokes on that edge are fully
        // recoloured.
        if (x > bounds.X)
        {
            dc.PushClip(new RectangleGeometry(new global::System.Windows.Rect(bounds.X - 2, bounds.Y - 2, x - bounds.X + 2, bounds.Height + 4)));
            dc.DrawGeometry(null, CompletedPen, pending);
            dc.Pop();
        }
        dc.DrawLine(SpotPen, new global::System.Windows.Point(x, bounds.Y - 4), new global::System.Windows.Point(x, bounds.Bottom + 4));
    }

    /// <summary>
    /// Collects the points where the vertical line at artwork X = x meets the artwork, sorted by
    /// ascending Y. A vertex lying exactly on x is added once for each segment ending there, so
    /// duplicates are possible. Lone points count only within 1e-8 of x.
    /// </summary>
    internal static IReadOnlyList<global::System.Windows.Point> MarkIntersections(
        RotaryFollowArtworkSnapshot artwork, double x)
    {
        var result = new List<global::System.Windows.Point>();
        foreach (IReadOnlyList<global::System.Windows.Point> path in artwork.Polylines)
        {
            if (path.Count == 1)
            {
                if (Math.Abs(path[0].X - x) < 1e-8)
                {
                    result.Add(path[0]);
                }
                continue;
            }
            for (int i = 1; i < path.Count; i++)
            {
                global::System.Windows.Point a = path[i - 1];
                global::System.Windows.Point b = path[i];
                if (x < Math.Min(a.X, b.X) || x > Math.Max(a.X, b.X)) continue;
                // A vertical segment has no single crossing, so both ends and its midpoint are
                // added.
                if (Math.Abs(a.X - b.X) < 1e-10)
                {
                    result.Add(a);
                    result.Add(Interpolate(a, b, 0.5));
                    result.Add(b);
                }
                else
                {
                    // Example: a at X 0, b at X 10 and x = 4 give the point 40% of the way from a
                    // to b.
                    result.Add(Interpolate(a, b, (x - a.X) / (b.X - a.X)));
                }
            }
        }
        result.Sort((a, b) => a.Y.CompareTo(b.Y));
        return result;
    }

    /// <summary>
    /// Halo, core and small white highlight, drawn largest first so each sits on the one before.
    /// </summary>
    private static void DrawSpot(DrawingContext dc, global::System.Windows.Point point)
    {
        dc.DrawEllipse(SpotHalo, null, point, 6, 6);
        dc.DrawEllipse(SpotBrush, null, point, 3, 3);
        dc.DrawEllipse(Brushes.White, null, point, 1.2, 1.2);
    }

    private void DrawLabel(DrawingContext dc, string key, global::System.Windows.Point point, Brush? brush = null)
    {
        // Text is looked up by key and laid out for the element's current DPI.
        var text = new FormattedText(RotaryFollowText.T(key), CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, new Typeface("Microsoft YaHei"), 11, brush ?? MarkerBrush,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(text, point);
    }

    private void DrawLegend(DrawingContext dc, double width, double height)
    {
        string[] keys = ["PendingPath", "CompletedPath", "MarkingPoint"];
        Brush[] brushes = [PendingBrush, CompletedBrush, SpotBrush];
        for (int i = 0; i < keys.Length; i++)
        {
            // Three equal columns across the width minus 12 pixels each side, each a dot with its
            // label 8 pixels to the right.
            double x = 12 + i * (width - 24) / 3;
            dc.DrawEllipse(brushes[i], null, new global::System.Windows.Point(x + 3, height - 11), 3, 3);
            DrawLabel(dc, keys[i], new global::System.Windows.Point(x + 11, height - 19));
        }
    }

    /// <summary>
    /// Order matters: the bottom cap comes first so the body rectangle hides its upper half,
    /// leaving only the near arc, then the side edges, then the full top cap.
    /// </summary>
    private static void DrawCylinder(DrawingContext dc, double center, double radius, double depth,
        double top, double bottom)
    {
        dc.DrawEllipse(CapBrush, BorderPen, new global::System.Windows.Point(center, bottom), radius, depth);
        dc.DrawRectangle(CylinderBrush, null, new global::System.Windows.Rect(
            center - radius, top, radius * 2, bottom - top));
        dc.DrawLine(BorderPen, new global::System.Windows.Point(center - radius, top), new global::System.Windows.Point(center - radius, bottom));
        dc.DrawLine(BorderPen, new global::System.Windows.Point(center + radius, top), new global::System.Windows.Point(center + radius, bottom));
        dc.DrawEllipse(CapBrush, BorderPen, new global::System.Windows.Point(center, top), radius, depth);
    }

    /// <summary>
    /// Number of pieces needed so each spans at most four degrees of rotation, never fewer than
    /// one. Example: circumference 100 and a step 25 long in X span 90°, giving ceil(22.5) = 23; a
    /// purely vertical step gives 1.
    /// </summary>
    private int SegmentCount(global::System.Windows.Point a, global::System.Windows.Point b)
    {
        double angle = Math.Abs((b.X - a.X) / _circumference) * Math.PI * 2;
        return Math.Max(1, (int)Math.Ceiling(angle / MaximumSegmentAngle));
    }

    private static global::System.Windows.Point Interpolate(global::System.Windows.Point first,
        global::System.Windows.Point last, double part) => new(
        first.X + (last.X - first.X) * part,
        first.Y + (last.Y - first.Y) * part);

    /// <summary>
    /// Bisects the fraction from the hidden angle toward the visible one for the point where cos
    /// becomes non-negative, assuming one sign change in between. Twelve halvings give a precision
    /// of 1/4096; returning high keeps the result on the visible side.
    /// </summary>
    private static double VisibilityIntersection(double hiddenAngle, double visibleAngle)
    {
        double low = 0, high = 1;
        for (int i = 0; i < 12; i++)
        {
            double part = (low + high) * 0.5;
            if (Math.Cos(hiddenAngle + (visibleAngle - hiddenAngle) * part) >= 0)
            {
                high = part;
            }
            else
            {
                low = part;
            }
        }
        return high;
    }

    /// <summary>
    /// Frozen brushes and pens are read-only, so the static instances below can be shared by every
    /// preview.
    /// </summary>
    private static SolidColorBrush Brush(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(global::System.Windows.Media.Color.FromRgb(red, green, blue));
        brush.Freeze();
        return brush;
    }

    private static Pen Pen(Brush brush, double thickness, DashStyle? dash = null)
    {
        var pen = new Pen(brush, thickness);
        if (dash is not null) pen.DashStyle = dash;
        pen.Freeze();
        return pen;
    }

    private static LinearGradientBrush CreateCylinderBrush()
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new global::System.Windows.Point(0, 0.5),
            EndPoint = new global::System.Windows.Point(1, 0.5),
            GradientStops =
            [
                new GradientStop(global::System.Windows.Media.Color.FromRgb(216, 225, 235), 0),
                new GradientStop(global::System.Windows.Media.Color.FromRgb(249, 251, 254), 0.48),
                new GradientStop(global::System.Windows.Media.Color.FromRgb(223, 232, 240), 1)
            ]
        };
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Static fields initialise in declaration order, so each brush must stay above any pen built
    /// from it.
    /// </summary>
    private static readonly Brush BackgroundBrush = Brush(248, 250, 253);
    private static readonly Brush PendingBrush = Brush(141, 153, 168);
    private static readonly Brush CompletedBrush = Brush(24, 132, 113);
    private static readonly Brush BorderBrush = Brush(139, 155, 173);
    private static readonly Brush MarkerBrush = Brush(62, 75, 91);
    private static readonly Brush CapBrush = Brush(232, 238, 245);
    private static readonly Brush StripBrush = Brush(240, 244, 248);
    private static readonly Pen PendingPen = Pen(PendingBrush, 1.55);
    private static readonly Pen CompletedPen = Pen(CompletedBrush, 1.8);
    private static readonly Pen BorderPen = Pen(BorderBrush, 1);
    private static readonly Pen MarkerPen = Pen(MarkerBrush, 1.2, DashStyles.Dash);
    private static readonly Pen GridPen = Pen(Brush(216, 224, 233), 0.7);
    private static readonly Brush SpotBrush = Brush(244, 107, 30);
    private static readonly Brush SpotHalo = Brush(255, 218, 167);
    private static readonly Pen SpotPen = Pen(SpotBrush, 1.3);
    private static readonly LinearGradientBrush CylinderBrush = CreateCylinderBrush();
}
