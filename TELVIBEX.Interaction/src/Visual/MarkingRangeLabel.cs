/*
 * Renders a short text string through WPF into a bitmap, uses it as the texture of a native plane
 * pinned to a 3D anchor with zoom/rotate transform persistence, and positions that plane in screen
 * pixels beside the anchor. Display has to run before UpdatePlacement, because texture creation
 * and placement both dereference the plane it creates. UpdatePlacement projects the anchor and a
 * direction point to the screen and asks ChooseBounds for a rectangle along that direction.
 * ChooseBounds rejects the rectangle if it leaves the viewport margin or overlaps an occupied one,
 * and the label is then shown or hidden in that one view through view affinity. A separate static
 * helper picks the lowest "G" precision from 8 to 17 that spells every distinct value differently.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TELVIBEX.Core;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Extensions;
using TELVIBEX.Occt.Helper;

namespace TELVIBEX.Interaction.Visual;

/// <summary>
/// Screen-space label drawn as a textured plane from WPF-rendered text.
/// Placement is computed from the measured bitmap, beside the anchor point and
/// clear of other labels.
/// </summary>
internal sealed class MarkingRangeLabel : IDisposable
{
    private readonly AIS_InteractiveContext _context;
    private AISX_Plane? _plane;
    private Image_PixMap? _pixels;
    /// <summary>
    /// Point whose screen projection gives the direction away from the anchor for ordinary labels;
    /// height-limit labels project _tangent instead.
    /// </summary>
    private readonly Pnt _outward;
    private readonly Pnt _tangent;
    private bool _visible;
    /// <summary>
    /// DPI scale of the current texture; EnsureTexture re-renders only when no texture exists or
    /// this value differs.
    /// </summary>
    private double _textureDpi;
    private int _pixelWidth;
    private int _pixelHeight;
    /// <summary>
    /// Together with _labelViewId and _visible, caches the last affinity applied so
    /// UpdateViewAffinity can skip native calls when nothing changed.
    /// </summary>
    private ViewportController? _labelView;

    internal string Text { get; }
    internal Pnt Position { get; }
    internal char Axis { get; }
    internal bool IsHeightLimit { get; }
    internal AIS_InteractiveObject? AisObject => _plane;

    internal MarkingRangeLabel(
        AIS_InteractiveContext context,
        string text,
        Pnt position,
        Pnt outward,
        char axis,
        Pnt tangent,
        bool isHeightLimit)
    {
        _context = context;
        Text = text;
        Position = position;
        _outward = outward;
        Axis = axis;
        _tangent = tangent;
        IsHeightLimit = isHeightLimit;
    }

    /// <summary>
    /// Creates the plane, renders its texture and displays it hidden in the given view; visibility
    /// is only turned on later by a successful UpdatePlacement.
    /// </summary>
    internal void Display(ViewportController view)
    {
        _plane = new AISX_Plane();
        _plane.SetColor((Axis == 'Z' ? MarkingRangeVisual.FocusColor : MarkingRangeVisual.FieldColor).ToQuantityColor(), false);
        _plane.SetTransparency(0);
        _plane.SetZLayer(-4);
        // Infinite objects are left out of the view's bounding-box computations.
        _plane.SetInfiniteState(true);
        using var persistence = new Graphic3d_TransformPers(
            Graphic3d_TransModeFlags.Graphic3d_TMF_ZoomRotatePers, Position);
        _plane.SetTransformPersistence(persistence);
        EnsureTexture(view.DpiScale);
        _context.Display(_plane, 0, -1, false);
        // Deactivate drops the label's selection modes, so it is not picked.
        _context.Deactivate(_plane);
        UpdateViewAffinity(view, false);
    }

    private bool EnsureTexture(double dpi)
    {
        if (_pixels != null && _textureDpi == dpi) return false;
        // Padding is at least 2 pixels, otherwise 2 × dpi rounded; at dpi 1.5 it is 3.
        double pad = Math.Max(2, Math.Round(2 * dpi));

        // FormattedText measurement covers the full line box, and
        // TextFormattingMode.Display snaps it to device pixels.
        var brush = new SolidColorBrush(Axis == 'Z'
            ? Color.FromRgb(0x1A, 0x80, 0x6B)
            : Color.FromRgb(0x0A, 0x41, 0x8C));
        var formatted = new FormattedText(
            Text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new System.Windows.Media.FontFamily("Microsoft YaHei"),
                FontStyles.Normal,
                FontWeights.Normal,
                FontStretches.Normal),
            12 * dpi, brush, 1);

        // Sizes round up to whole pixels, e.g. 40.3 wide with pad 3 gives ceil(46.3) = 47; Max(1,
        // …) keeps empty text from producing a zero-sized bitmap.
        int width = Math.Max(1, (int)Math.Ceiling(formatted.WidthIncludingTrailingWhitespace + 2 * pad));
        int height = Math.Max(1, (int)Math.Ceiling(formatted.Height + 2 * pad));

        var visual = new DrawingVisual();
        TextOptions.SetTextRenderingMode(visual, TextRenderingMode.Grayscale);
        TextOptions.SetTextFormattingMode(visual, TextFormattingMode.Display);
        using (var drawingContext = visual.RenderOpen())
        {
            // The outline is stroked first and the text drawn over it, so the halo sits behind the
            // glyphs.
            var geometry = formatted.BuildGeometry(new Point(pad, pad));
            // A semi-opaque warm-white halo keeps the label separated from
            // model ink.
            drawingContext.DrawGeometry(null,
                new Pen(new SolidColorBrush(
                    Color.FromArgb(220, 0xFA, 0xFB, 0xFD)),
                    1.5 * dpi),
                geometry);
            drawingContext.DrawText(formatted, new Point(pad, pad));
        }
        // The bitmap is 96 DPI while the font is already scaled by dpi, so one WPF unit is one
        // pixel.
        var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        // checked makes an oversized bitmap throw instead of wrapping; the stride is 4 bytes per
        // Pbgra32 pixel.
        var bytes = new byte[checked(width * height * 4)];
        target.CopyPixels(bytes, width * 4, 0);

        Image_PixMap? texture = PixMapHelper.CreateFromBytes(bytes, height, width, 4);
        if (texture == null) throw new InvalidOperationException("Could not create the native marking-range text texture.");
        try
        {
            _plane!.SetTexture(texture);
            using var attrs = _plane.Attributes();
            using var shading = attrs.ShadingAspect();
            using var fill = shading.Aspect();
            fill.SetAlphaMode(Graphic3d_AlphaMode.Graphic3d_AlphaMode_Blend);
            fill.SetFaceCulling(Graphic3d_TypeOfBackfacingModel.Graphic3d_TypeOfBackfacingModel_BackCulled);
            using var texmap = fill.TextureMap();
            texmap.DisableRepeat();
            texmap.EnableSmooth();
            _plane.SetSize(width, height);
            // Ownership hand-off: the new pixmap is stored before the old one is released, and
            // texture is nulled so the finally does not dispose it; if anything above throws, the
            // finally disposes the unadopted pixmap.
            var oldPixels = _pixels;
            _pixels = texture;
            texture = null;
            oldPixels?.Dispose();
            _pixelWidth = width;
            _pixelHeight = height;
            _textureDpi = dpi;
        }
        finally { texture?.Dispose(); }
        return true;
    }

    internal bool UpdatePlacement(ViewportController view, int width, int height,
        IReadOnlyList<Rect> occupied, bool canShow = true)
    {
        bool textureChanged = EnsureTexture(view.DpiScale);
        // Cleared first so every early return leaves no reported rectangle.
        ScreenBounds = Rect.Empty;
        if (!canShow || !view.PointToScreen(Position, out int sx, out int sy) ||
            !view.PointToScreen(IsHeightLimit ? _tangent : _outward, out int ox, out int oy))
        {
            return UpdateViewAffinity(view, false) || textureChanged;
        }
        double dx = ox - sx;
        double dy = oy - sy;
        if (IsHeightLimit)
        {
            // Place the label perpendicular to the tangent.
            (dx, dy) = (-dy, dx);
        }

        double length = Math.Sqrt(dx * dx + dy * dy);
        // The fallback applies only to ordinary labels; a degenerate height-limit direction hides
        // the label below.
        if (length < 1 && !IsHeightLimit)
        {
            // Without a usable outward direction, fall back to a fixed
            // direction or to the screen normal of the tangent.
            if (Axis == '\0') { dx = 1; dy = 1; }
            else if (view.PointToScreen(_tangent, out int tx, out int ty))
            {
                // X labels turn the tangent one way and other axes the other: with Axis 'X' and
                // the tangent projecting to (sx + 10, sy), the direction becomes (0, 10); if the
                // tangent does not project, the direction stays degenerate and the label is
                // hidden.
                double sign = Axis == 'X' ? 1 : -1;
                dx = -sign * (ty - sy);
                dy = sign * (tx - sx);
            }
            length = Math.Sqrt(dx * dx + dy * dy);
        }
        if (length < 1) return UpdateViewAffinity(view, false) || textureChanged;
        double gap = Math.Max(4, Math.Round(4 * view.DpiScale));
        Rect bounds = ChooseBounds(sx, sy, _pixelWidth, _pixelHeight,
            width, height, dx / length, dy / length, gap, occupied);
        // Height-limit labels get a second try on the opposite side before being hidden.
        if (IsHeightLimit && bounds.IsEmpty)
        {
            bounds = ChooseBounds(sx, sy, _pixelWidth, _pixelHeight,
                width, height, -dx / length, -dy / length, gap, occupied);
        }
        bool affinityChanged = UpdateViewAffinity(view, !bounds.IsEmpty);
        if (bounds.IsEmpty) return textureChanged || affinityChanged;
        // SetPlane takes the offset from the anchor with screen-down
        // negative: (left - sx,  sy - top).
        double offsetX = bounds.Left - sx;
        double offsetY = sy - bounds.Top;
        ScreenBounds = bounds;
        if (!textureChanged && offsetX == _offsetX && offsetY == _offsetY)
            return affinityChanged;
        // The plane's centre is the top-left offset shifted by half the bitmap size, with y
        // pointing up.
        _plane!.SetPlane(new Pln(new Pnt(offsetX + _pixelWidth / 2d,
                offsetY - _pixelHeight / 2d, 0),
            new Dir(0, 0, 1)));
        _context.RecomputePrsOnly(_plane, false);
        _offsetX = offsetX;
        _offsetY = offsetY;
        return true;
    }

    /// <summary>
    /// NaN never compares equal, so the first successful placement always sets the plane.
    /// </summary>
    private double _offsetX = double.NaN;
    private double _offsetY = double.NaN;
    private int _labelViewId = -1;

    internal Rect ScreenBounds { get; private set; } = Rect.Empty;

    /// <summary>
    /// Hides the plane in every view, then shows it only in this view's identifier when visible is
    /// true; returns whether anything was applied, skipping all native calls when view, identifier
    /// and visibility match the cache.
    /// </summary>
    private bool UpdateViewAffinity(ViewportController view, bool visible)
    {
        using var cView = view.V3dView.View();
        int viewId = cView.Identification();
        if (ReferenceEquals(_labelView, view) && _labelViewId == viewId && _visible == visible) return false;
        _context.SetViewAffinity(_plane, view.V3dView, true);
        var affinity = _plane!.ViewAffinity();
        try
        {
            affinity.SetVisible(false);
            affinity.SetVisible(viewId, visible);
            _labelView = view;
            _labelViewId = viewId;
            _visible = visible;
            return true;
        }
        finally { affinity?.Dispose(); }
    }

    /// <summary>
    /// Places the w × h rectangle so its near edge sits gap pixels beyond the anchor along the unit
    /// direction (dx, dy). With anchor (100, 100), w 40, h 20, direction (1, 0) and gap 4, offset
    /// is 4 + 20 = 24 and the rectangle starts at (104, 90). An anchor outside the viewport, a
    /// rectangle within 4 pixels of an edge, or any overlap with an occupied rectangle yields
    /// Rect.Empty; no other position is tried.
    /// </summary>
    internal static Rect ChooseBounds(double ax, double ay, double w, double h,
        int width, int height, double dx, double dy, double gap, IReadOnlyList<Rect> occupied)
    {
        if (ax < 0 || ax > width || ay < 0 || ay > height) return Rect.Empty;
        double offset = gap + Math.Abs(dx) * w / 2 + Math.Abs(dy) * h / 2;
        var bounds = new Rect(
            Math.Round(ax + dx * offset - w / 2), Math.Round(ay + dy * offset - h / 2), w, h);
        if (bounds.Left < 4 || bounds.Right > width - 4 ||
            bounds.Top < 4 || bounds.Bottom > height - 4)
            return Rect.Empty;
        foreach (var used in occupied)
            if (bounds.IntersectsWith(used)) return Rect.Empty;
        return bounds;
    }

    /// <summary>
    /// Fields are cleared before any native release, so a second call finds nothing to release. The
    /// plane is removed from the context before it is disposed, and the pixmap is released in the
    /// outer finally even if plane cleanup throws.
    /// </summary>
    public void Dispose()
    {
        var plane = _plane;
        var pixels = _pixels;
        _plane = null;
        _pixels = null;
        ScreenBounds = Rect.Empty;
        _labelView = null;
        _labelViewId = -1;
        _visible = false;
        try
        {
            if (plane != null && !plane.IsDisposed())
            {
                // Remove the plane from the context first, then release the
                // native objects.
                try { if (_context != null && !_context.IsDisposed()) _context.Remove(plane, false); }
                catch (SEHException) { }
                catch (ObjectDisposedException) { }
                finally { ReleaseNative(plane.Dispose); }
            }
        }
        finally { if (pixels != null) ReleaseNative(pixels.Dispose); }
    }

    /// <summary>
    /// Swallows the native and already-disposed exceptions a teardown can raise.
    /// </summary>
    private static void ReleaseNative(Action release)
    {
        try { release(); }
        catch (SEHException) { }
        catch (ObjectDisposedException) { }
    }
}

/// <summary>Deterministic spelling shared by visible labels and the summary/debug sink.</summary>
public static class MarkingRangeNumberFormat
{
    /// <summary>
    /// Tries G8 up to G17 and returns the first format under which no two distinct values share a
    /// spelling; for 1.0 and 1.000000001, G8 and G9 both give "1", so the result is "G10". Empty
    /// input returns "G8".
    /// </summary>
    public static string SelectFormat(IEnumerable<double> values, IFormatProvider? provider = null)
    {
        var distinct = values.Distinct().ToArray();
        provider ??= CultureInfo.CurrentCulture;
        for (int precision = 8; precision <= 17; precision++)
        {
            string format = "G" + precision.ToString(CultureInfo.InvariantCulture);
            var spellings = new HashSet<string>(StringComparer.Ordinal);
            bool distinctForAll = true;
            foreach (double value in distinct)
            {
                if (!spellings.Add(value.ToString(format, provider)))
                { distinctForAll = false; break; }
            }
            if (distinctForAll) return format;
        }
        return "G17";
    }
}
