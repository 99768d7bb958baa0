/*
 * Draws a WPF overlay on a 3D viewport: the current rotary work area as a filled quadrilateral,
 * captured document artwork that lies outside that area in red, and a notice box. A session change
 * or a new Controller calls Refresh. Refresh captures the artwork again only when the session
 * revision has moved, and it reports whether any artwork point lies outside the area. A per-frame
 * Rendering hook also redraws at most about thirty times a second, so positions are projected
 * through the viewport again as the view moves. Loaded and Unloaded add and remove the static
 * event subscriptions.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using TELVIBEX.Core;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Panels.ExtensionAxis;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;

namespace TELVIBEX.Window;

/// <summary>
/// Draws the actual rotary production envelope in the CW / Arc / Spiral 2D view. It uses the
/// viewport projection directly, so CW button translation and interactive zoom/pan update it.
/// </summary>
internal sealed class RotaryWorkAreaViewportOverlay : FrameworkElement {
    private static readonly Pen BoundaryPen = new(Brushes.SteelBlue, 1.8);
    private static readonly Pen OutsidePen = new(Brushes.Firebrick, 2.2);
    private static readonly Brush RangeFill = new SolidColorBrush(Color.FromArgb(10, 40, 108, 180));
    private RotaryFollowArtworkSnapshot? _source;
    private long _lastRender;
    private bool _attached;
    private long _revision = -1;

    public static readonly DependencyProperty ControllerProperty =
        DependencyProperty.Register(
            nameof(Controller),
            typeof(ViewportController),
            typeof(RotaryWorkAreaViewportOverlay),
            new PropertyMetadata(null, (source, _) => ((RotaryWorkAreaViewportOverlay)source).Refresh()));

    public ViewportController? Controller {
        get => (ViewportController?)GetValue(ControllerProperty);
        set => SetValue(ControllerProperty, value);
    }

    /// <summary>
    /// Freezing makes the shared pens and brush read-only, so every instance can use them without
    /// WPF change tracking.
    /// </summary>
    static RotaryWorkAreaViewportOverlay() {
        BoundaryPen.Freeze();
        OutsidePen.Freeze();
        RangeFill.Freeze();
    }

    public RotaryWorkAreaViewportOverlay() {
        // Not hit-testable, so mouse input reaches the viewport beneath.
        IsHitTestVisible = false;
        ClipToBounds = true;
        Loaded += (_, _) => {
            // Loaded can fire more than once; this flag keeps the handlers from being subscribed
            // twice.
            if (_attached) {
                return;
            }
            _attached = true;
            RotaryWorkAreaSession.Changed += Refresh;
            CompositionTarget.Rendering += Rendering;
            Refresh();
        };
        Unloaded += (_, _) => {
            _attached = false;
            // Static events hold a reference to this overlay, so the handlers must be removed here
            // or the overlay stays reachable after it leaves the tree.
            RotaryWorkAreaSession.Changed -= Refresh;
            CompositionTarget.Rendering -= Rendering;
            _source = null;
            // Resetting the revision makes the next Loaded capture the artwork again.
            _revision = -1;
        };
    }

    private void Refresh() {
        // Session events may be raised off the UI thread, so the call is posted to the dispatcher
        // instead.
        if (!Dispatcher.CheckAccess()) {
            Dispatcher.BeginInvoke(new Action(Refresh));
            return;
        }
        // Artwork is captured only for a new revision; otherwise only a redraw is requested.
        if (_revision != RotaryWorkAreaSession.Revision) {
            _revision = RotaryWorkAreaSession.Revision;
            try {
                _source = RotaryWorkAreaSession.IncludeDocumentArtwork
                    && RotaryWorkAreaSession.IsFor(Controller?.WorkspaceController?.Workspace?.Model)
                    ? RotaryFollowArtwork.CaptureCurrent(
                        RotaryWorkAreaSession.SelectedOnly,
                        RotaryWorkAreaSession.SourceBodies,
                        fallbackToAll: true)
                    : null;
            }
            catch (Exception ex) {
                _source = null;
                System.Diagnostics.Trace.TraceError(
                    "Rotary work-area overlay capture failed: {0}",
                    ex);
            }
            // Polyline points are stored relative to the world origin, so the origin is added
            // before testing them against the area; the report is true if any single point falls
            // outside.
            if ((_source?.IsValid ?? false) && RotaryWorkAreaSession.CurrentArea is { } area) {
                RotaryWorkAreaSession.ReportRemovedParts(_source.Polylines
                    .SelectMany(p => p)
                    .Any(p => !area.Contains(p.X + _source.WorldOriginX, p.Y + _source.WorldOriginY)));
            }
        }
        InvalidateVisual();
    }

    private void Rendering(object? sender, EventArgs args) {
        if (!IsVisible
            || !RotaryWorkAreaSession.IsFor(Controller?.WorkspaceController?.Workspace?.Model)) {
            return;
        }
        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        // Throttles to one redraw per Frequency/30 ticks; with a 10 MHz stopwatch that is 333,333
        // ticks, about 33 ms.
        if (now - _lastRender < System.Diagnostics.Stopwatch.Frequency / 30) {
            return;
        }
        _lastRender = now;
        InvalidateVisual();
    }

    private bool Project(double x, double y, out Point result) {
        result = default;
        if (Controller?.V3dView is null || !Controller.V3dView.IfWindow()
            || !Controller.PointToScreen(new Pnt(x, y, 0), out int screenX, out int screenY)) {
            return false;
        }
        var dpi = DpiScaleHelper.GetEffectiveDpi(this);
        // PointToScreen returns device pixels, and dividing by the DPI scale converts them to WPF
        // units: 300 px at scale 1.5 becomes 200.
        result = new Point(screenX / dpi.DpiScaleX, screenY / dpi.DpiScaleY);
        return double.IsFinite(result.X) && double.IsFinite(result.Y);
    }

    protected override void OnRender(DrawingContext dc) {
        base.OnRender(dc);
        // All four corners must project, or nothing is drawn at all, not even the notice.
        if (!RotaryWorkAreaSession.IsFor(Controller?.WorkspaceController?.Workspace?.Model)
            || RotaryWorkAreaSession.CurrentArea is not { } area || !Project(area.MinX, area.MinY, out Point p0)
            || !Project(area.MaxX, area.MinY, out Point p1) || !Project(area.MaxX, area.MaxY, out Point p2)
            || !Project(area.MinX, area.MaxY, out Point p3)) {
            return;
        }
        // Each corner is projected separately and the four are joined as a closed polygon, so the
        // drawn shape follows the projection even when it is not axis-aligned.
        var rectangle = new StreamGeometry();
        using (var context = rectangle.Open()) {
            context.BeginFigure(p0, isFilled: true, isClosed: true);
            context.PolyLineTo([p1, p2, p3], isStroked: true, isSmoothJoin: false);
        }
        rectangle.Freeze();
        dc.DrawGeometry(RangeFill, BoundaryPen, rectangle);
        if (_source?.IsValid == true
            && _source.OwnerIdentity == RotaryWorkAreaSession.Document) {
            // The clip is the control bounds minus the envelope, which hides every artwork segment
            // inside the range and leaves only the parts outside visible in red.
            dc.PushClip(new CombinedGeometry(GeometryCombineMode.Exclude,
                new RectangleGeometry(new Rect(0, 0, Math.Max(0, ActualWidth), Math.Max(0, ActualHeight))),
                rectangle));
            foreach (var polyline in _source.Polylines) {
                Point? previous = null;
                foreach (Point source in polyline) {
                    if (!Project(source.X + _source.WorldOriginX, source.Y + _source.WorldOriginY, out Point screen)) {
                        // A point that cannot be projected breaks the line, so no segment bridges
                        // the gap.
                        previous = null;
                        continue;
                    }
                    if (previous is { } last) {
                        dc.DrawLine(OutsidePen, last, screen);
                    } else if (polyline.Count == 1) {
                        // A polyline with a single point has no segment, so it is drawn as a dot.
                        dc.DrawEllipse(Brushes.Firebrick, null, screen, 2.5, 2.5);
                    }
                    previous = screen;
                }
            }
            dc.Pop();
        }
        string text = RotaryWorkAreaSession.Notice;
        // MaxTextWidth is ActualWidth less 36, capped at 680 and never below 1: a width of 400
        // gives 364, and 20 gives 1. The 36 is the 10 left margin, 16 padding and 10 right margin.
        var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), 12, RotaryWorkAreaSession.HasRemovedParts ? Brushes.Firebrick : Brushes.SteelBlue,
            VisualTreeHelper.GetDpi(this).PixelsPerDip) {
            MaxTextWidth = Math.Max(1, Math.Min(680, ActualWidth - 36))
        };
        dc.DrawRoundedRectangle(Brushes.WhiteSmoke, null,
            new Rect(10, 10, formatted.Width + 16, formatted.Height + 12), 4, 4);
        // The text starts at 18,16, which is the box origin 10,10 plus half of the 16 horizontal
        // and 12 vertical padding.
        dc.DrawText(formatted, new Point(18, 16));
    }
}
