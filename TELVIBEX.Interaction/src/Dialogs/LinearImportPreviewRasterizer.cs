/*
 * Draws large line-only previews into a bitmap instead of as vector geometry. ShouldRasterize
 * selects geometry that has no circles or ellipses and at least 100,000 lines. Render fits the
 * geometry's bounds into a fixed 218 by 178 logical frame. It then draws each line with integer
 * Bresenham steps into an alpha-only buffer at twice that resolution. The result is a frozen
 * bitmap, or null when the fit cannot be computed.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TELVIBEX.Exchange;

namespace TELVIBEX.Interaction.Dialogs;

/// <summary>Rasterizes line-only preview geometry with a very large number of segments.</summary>
internal static class LinearImportPreviewRasterizer {
    private const int LogicalWidth = 218;
    private const int LogicalHeight = 178;
    private const int Resolution = 2;
    private const int PixelWidth = LogicalWidth * Resolution;
    private const int PixelHeight = LogicalHeight * Resolution;
    private const int SegmentThreshold = 100_000;

    public static bool ShouldRasterize(SketchPreviewGeometry geometry) =>
        geometry.Circles.Count == 0
        && geometry.Ellipses.Count == 0
        && geometry.Lines.Count >= SegmentThreshold;

    public static BitmapSource? Render(SketchPreviewGeometry geometry) {
        geometry.GetBounds(out var xmin, out var ymin, out var xmax, out var ymax);
        var width = xmax - xmin;
        var height = ymax - ymin;
        // A zero or negative extent, such as that of a single vertical line, becomes 1 so the
        // scale divisions below stay finite.
        if (width <= 0) {
            width = 1;
        }

        if (height <= 0) {
            height = 1;
        }

        // The bounds are fitted and centred into 206 by 166 units inside a 6-unit margin: bounds
        // 100 wide and 50 high give scale 2.06, ox 6 and oy 6 + (166 - 103) / 2 = 37.5.
        var scale = Math.Min(206d / width, 166d / height);
        var ox = 6d + (206d - width * scale) * 0.5;
        var oy = 6d + (166d - height * scale) * 0.5;
        if (!double.IsFinite(scale) || !double.IsFinite(ox) || !double.IsFinite(oy)) {
            return null;
        }

        // Each pixel takes four bytes, all starting at zero, and only alpha is written, so with
        // premultiplied Pbgra32 drawn pixels are opaque black and the rest are transparent.
        var pixels = new byte[PixelWidth * PixelHeight * 4];
        void SetAlpha(int x, int y) {
            // The unsigned casts reject negative coordinates in the same comparison as the upper
            // limit.
            if ((uint)x < (uint)PixelWidth && (uint)y < (uint)PixelHeight) {
                pixels[(y * PixelWidth + x) * 4 + 3] = 255;
            }
        }

        void Plot(int x, int y) {
            // Each point becomes a 2 by 2 block covering the pixel and its upper-left neighbours,
            // which gives strokes two pixels wide.
            SetAlpha(x - 1, y - 1);
            SetAlpha(x, y - 1);
            SetAlpha(x - 1, y);
            SetAlpha(x, y);
        }

        void Draw(TELVIBEX.Occt.Pnt2d start, TELVIBEX.Occt.Pnt2d end) {
            var x0d = start.X;
            var y0d = start.Y;
            var x1d = end.X;
            var y1d = end.Y;
            if (!double.IsFinite(x0d) || !double.IsFinite(y0d) || !double.IsFinite(x1d) || !double.IsFinite(y1d)) {
                return;
            }

            var x0 = (int)Math.Clamp(Math.Round(((x0d - xmin) * scale + ox) * Resolution), 0, PixelWidth - 1);
            // Y is measured down from ymax because bitmap rows grow downward, and every endpoint
            // is clamped into the buffer.
            var y0 = (int)Math.Clamp(Math.Round(((ymax - y0d) * scale + oy) * Resolution), 0, PixelHeight - 1);
            var x1 = (int)Math.Clamp(Math.Round(((x1d - xmin) * scale + ox) * Resolution), 0, PixelWidth - 1);
            var y1 = (int)Math.Clamp(Math.Round(((ymax - y1d) * scale + oy) * Resolution), 0, PixelHeight - 1);

            var dx = Math.Abs(x1 - x0);
            var dy = -Math.Abs(y1 - y0);
            var sx = x0 < x1 ? 1 : -1;
            var sy = y0 < y1 ? 1 : -1;
            // err holds the Bresenham error with dy negative, so each step moves in x, y or both
            // until the end pixel is reached.
            var err = dx + dy;
            while (true) {
                Plot(x0, y0);
                if (x0 == x1 && y0 == y1) {
                    break;
                }

                var curve = err * 2;
                if (curve >= dy) {
                    err += dy;
                    x0 += sx;
                }

                if (curve <= dx) {
                    err += dx;
                    y0 += sy;
                }
            }
        }

        foreach (var (start, end) in geometry.Lines) {
            Draw(start, end);
        }

        // A DPI of 192 makes the 436 by 356 pixels display at 218 by 178 device-independent units.
        var result = BitmapSource.Create(PixelWidth, PixelHeight, 96 * Resolution, 96 * Resolution, PixelFormats.Pbgra32, null, pixels, PixelWidth * 4);
        // Freezing makes the bitmap immutable and usable from other threads.
        result.Freeze();
        return result;
    }
}
