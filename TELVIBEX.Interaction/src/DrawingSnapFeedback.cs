/*
 * Provides visual feedback for drawing snaps: a hint key string for each snap kind, and a point
 * aspect for the snap marker. Marker size follows the DPI scale. Aspects are cached by kind and
 * size, so each combination is built once. Guide kinds use a built-in circle marker. Every other
 * kind is drawn as a small RGBA bitmap glyph.
 */
using TELVIBEX.Core;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Helper;
namespace TELVIBEX.Interaction;

internal readonly record struct DrawingSnapPoint(Pnt Point, DrawingSnapKind Kind);

internal static class DrawingSnapFeedback
{
    static readonly Dictionary<(DrawingSnapKind Kind, int Size), Prs3d_PointAspect> _Aspects = new();

    /// <summary>
    /// Any kind not listed, including Midpoint, falls back to the midpoint key.
    /// </summary>
    internal static string HintKey(DrawingSnapKind kind) => kind switch
    {
        DrawingSnapKind.CircleCenter => "Snap_CircleCenter",
        DrawingSnapKind.Center => "Snap_Center",
        DrawingSnapKind.Corner => "Snap_Corner",
        DrawingSnapKind.Endpoint => "Snap_Endpoint",
        DrawingSnapKind.Nearest => "Snap_Nearest",
        DrawingSnapKind.Guide => "Snap_Guide",
        DrawingSnapKind.GuideIntersection => "Snap_GuideIntersection",
        _ => "Snap_Midpoint"
    };

    internal static Prs3d_PointAspect Aspect(DrawingSnapKind kind, double dpi)
    {
        // The marker is 14 pixels scaled by DPI, clamped to 10..56; dpi 1.5 gives 21, and a
        // non-finite dpi counts as 1, giving 14.
        int size = Math.Clamp((int)Math.Round(14d * (double.IsFinite(dpi) ? dpi : 1d)),
            10, 56);
        if (_Aspects.TryGetValue((kind, size), out var cached)) return cached;
        // Guide kinds skip the bitmap and use the O marker scaled by size/7, which is 2 at size
        // 14.
        if (kind is DrawingSnapKind.Guide or DrawingSnapKind.GuideIntersection)
            return _Aspects[(kind, size)] = new Prs3d_PointAspect(
                Aspect_TypeOfMarker.O, new TELVIBEX.Common.Color(0.0500f, 0.5000f, 0.2500f)
                    .ToQuantityColor(), size / 7d);

        var pixels = new byte[size * size * 4];
        // At size 14: center 6.5, arm 5.5, stroke thickness max(1, 1.17) = 1.17 pixels.
        double center = (size - 1) / 2d;
        double arm = center - 1d;
        double thickness = Math.Max(1d, size / 12d);
        for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
        {
            double dx = x - center, dy = y - center;
            // Midpoint draws a triangle with its base at the bottom; Nearest and Guide draw a
            // diamond; GuideIntersection draws an X; all other kinds draw a square outline.
            bool ink = kind switch
            {
                DrawingSnapKind.Midpoint => Math.Abs(dy - arm) <= thickness && Math.Abs(dx) <= arm ||
                    Math.Abs(Math.Abs(dx) * 2 - (dy + arm)) <= thickness * 2 && dy >= -arm && dy <= arm,
                DrawingSnapKind.Nearest or DrawingSnapKind.Guide =>
                    Math.Abs(Math.Abs(dx) + Math.Abs(dy) - arm) <= thickness,
                DrawingSnapKind.GuideIntersection => Math.Abs(dx - dy) <= thickness ||
                    Math.Abs(dx + dy) <= thickness,
                _ => Math.Abs(Math.Max(Math.Abs(dx), Math.Abs(dy)) - arm) <= thickness
            };
            if (!ink) continue;
            int i = ((y * size) + x) * 4;
            // Inked pixels are opaque white in all four channels, and the rest stay fully
            // transparent zeros.
            pixels[i] = pixels[i + 1] = pixels[i + 2] = pixels[i + 3] = 255;
        }
        using var pixMap = PixMapHelper.CreateFromBytes(pixels, size, size, 4);
        using var bitmap = new Graphic3d_MarkerImage(pixMap);
        // The bitmap array is read here, before the pixmap and marker image are disposed at the
        // end of the scope.
        return _Aspects[(kind, size)] = new Prs3d_PointAspect(
            new TELVIBEX.Common.Color(0.0500f, 0.5000f, 0.2500f).ToQuantityColor(),
            size, size, bitmap.GetBitMapArray());
    }
}
