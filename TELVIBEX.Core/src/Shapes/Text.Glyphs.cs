using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using IxMilia.Shx;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// SHX glyph metrics: a glyph's ink width and segment paths, cached per font, and its
    /// horizontal ink bounds under the text's scale and italic shear.
    /// </summary>
    public partial class Text
    {
        // Glyphs are cached per loaded font object, so a font path change (a new font object)
        // never reuses another font's glyphs.
        private static readonly ConditionalWeakTable<ShxFont, Dictionary<char, (double, List<IEnumerable<ShxGeoSegment>>)>> _ShxGlyphCache = new();

        /// <summary>
        /// The glyph's width in font units and its segment paths. The width is the right edge of
        /// the ink measured from the glyph origin, so a glyph without ink (a space) is 0 wide; the
        /// layout loops give such glyphs their 0.5 advance.
        /// </summary>
        private static (double, List<IEnumerable<ShxGeoSegment>>) GetGlyphMetricsAndPolylines(ShxFont font, char ch)
        {
            if (font == null) return (0, new List<IEnumerable<ShxGeoSegment>>());
            var paths = font.GetGlyphGeometries(ch).Select(path => (IEnumerable<ShxGeoSegment>)path.ToList()).ToList();
            var extent = MeasureShxGlyphExtent(paths, 0, 1, 1, 0);
            double width = paths.Any(path => path.Any()) ? Math.Max(0, extent.Maximum) : 0;
            return (width, paths);
        }

        private static (double, List<IEnumerable<ShxGeoSegment>>) GetOrBuildGlyph(ShxFont font, char ch)
        {
            if (font == null) return GetGlyphMetricsAndPolylines(font, ch);
            var glyphs = _ShxGlyphCache.GetOrCreateValue(font);
            lock (glyphs)
            {
                if (!glyphs.TryGetValue(ch, out var glyph))
                    glyphs[ch] = glyph = GetGlyphMetricsAndPolylines(font, ch);
                return glyph;
            }
        }

        /// <summary>
        /// The horizontal ink bounds of <paramref name="ch"/> placed at (originX, originY) with the
        /// given scales and shear. Codes below 128 use the English font, others the Chinese font,
        /// each standing in for the other when missing. A glyph without ink spans its advance
        /// (width 0.5 font units, as in layout) unless <paramref name="inkOnly"/> is set, which
        /// gives an empty span at the origin.
        /// </summary>
        private (double MinX, double MaxX) GetGlyphHorizontalBounds(char ch, double originX, double originY,
            double scaleX, double scaleY, double shear, bool inkOnly)
        {
            var font = ch < 128 ? LoadFont(_EnFontPath) ?? LoadFont(_CnFontPath) : LoadFont(_CnFontPath) ?? LoadFont(_EnFontPath);
            var (width, paths) = GetOrBuildGlyph(font, ch);
            double advance = (width <= 0.01 ? 0.5 : width) * scaleX;
            if (!paths.Any(path => path.Any()))
                return inkOnly ? (originX, originX) : (originX, originX + advance);
            var extent = MeasureShxGlyphExtent(paths, advance, scaleX, scaleY, shear);
            // The origin's Y moves the sheared X as any glyph point's Y does.
            double shift = originX + originY * shear;
            return (extent.Minimum + shift, extent.Maximum + shift);
        }

        /// <summary>
        /// One JSF stroke glyph for the spaced layout, in millimetres: the glyph is looked up as
        /// the plain layout does (<see cref="ResolveJsfGlyph"/>, then the built-in digit strokes),
        /// its ink moved to start at x 0 with the box bottom on the baseline, scaled from its
        /// font's cell height (10 for built-in digits) to <paramref name="height"/> and sheared.
        /// The advance follows the plain layout (ink width plus 15 % of the cell height, at most
        /// the cell width beyond 1.2 cells; 70 % of the cell for built-in digits). A
        /// <paramref name="fixedWidth"/> above 0 stretches the ink to that width and makes it the
        /// advance. <paramref name="charSpacing"/> is added to the advance. A character found
        /// nowhere gives no strokes and advances the cell width plus 4 units.
        /// </summary>
        private static StrokeGlyph JsfGlyph(JsfFont font, JsfFont fallback, char c, double height, float emSize,
            double fixedWidth, double charSpacing, double shear, System.Text.Encoding encoding)
        {
            JsfFont source = font;
            JsfFont.Glyph glyph = ResolveJsfGlyph(font, fallback, c, encoding, ref source);
            List<(float X, float Y)[]> strokes = glyph?.Strokes ?? (c >= '0' && c <= '9' ? _GetBuiltinDigitStrokes(c) : null);
            if (strokes == null)
            {
                double empty = (font.CellWidth + 4f) * height / emSize + charSpacing;
                return new StrokeGlyph(new List<Pnt2d[]>(), new GlyphHorizontalExtent(0, empty, empty));
            }
            double srcH = glyph != null ? (source.CellHeight > 0 ? source.CellHeight : emSize) : 10f;
            double scale = height / srcH;
            double left = double.MaxValue, right = double.MinValue;
            foreach (var stroke in strokes)
                foreach (var point in stroke)
                {
                    left = Math.Min(left, point.X);
                    right = Math.Max(right, point.X);
                }
            if (left == double.MaxValue)
            {
                left = glyph?.BBoxMinX ?? 0;
                right = glyph?.BBoxMaxX ?? 0;
            }
            double inkWidth = right - left;
            double advanceUnits;
            if (glyph != null)
            {
                double cellWidth = source.CellWidth > 0 ? source.CellWidth : srcH;
                advanceUnits = (inkWidth > MinScale ? inkWidth : glyph.Strokes.Count > 0 ? srcH * 0.1 : cellWidth) + srcH * 0.15;
                if (advanceUnits > cellWidth * 1.2) advanceUnits = cellWidth;
            }
            else advanceUnits = srcH * 0.7;
            double advance = advanceUnits * scale;
            double stretch = 1.0;
            if (fixedWidth > 0)
            {
                if (inkWidth * scale > MinScale) stretch = fixedWidth / (inkWidth * scale);
                advance = fixedWidth;
            }
            double baseline = glyph != null ? -glyph.BBoxMinY : 0;
            var paths = new List<Pnt2d[]>();
            double min = double.PositiveInfinity, max = double.NegativeInfinity;
            foreach (var stroke in strokes)
            {
                if (stroke == null || stroke.Length < 2) continue;
                var path = new Pnt2d[stroke.Length];
                for (int i = 0; i < stroke.Length; i++)
                {
                    double y = (stroke[i].Y + baseline) * scale;
                    double x = (stroke[i].X - left) * scale * stretch + y * shear;
                    path[i] = new Pnt2d(x, y);
                    min = Math.Min(min, x);
                    max = Math.Max(max, x);
                }
                paths.Add(path);
            }
            advance += charSpacing;
            return new StrokeGlyph(paths, double.IsFinite(min)
                ? new GlyphHorizontalExtent(min, max, advance)
                : new GlyphHorizontalExtent(0, advance, advance));
        }

        /// <summary>
        /// Measures this text's straight layout as a function of font height and width factor,
        /// before the post scale and skew: Bounds(height, width) lays a detached copy of the text
        /// out at that height and width (spacings kept, hollow text and jumps off, as the fitted
        /// height measurement does) and bounds its display geometry (dots for dot-matrix text);
        /// Height(height) is the ink height at width 1. Results are cached per argument pair.
        /// Null for text without content.
        /// </summary>
        protected LinearGlyphMeasurement CreateLinearGlyphMeasurement()
        {
            string content = GetEffectiveTextContent();
            if (string.IsNullOrEmpty(content)) return null;
            var measurement = new Text();
            var parameters = TextParameters.FromText(this);
            parameters.AutoTextEnabled = false;
            parameters.ApplyTo(measurement);
            measurement.TextContent = content;
            measurement.ScaleX = measurement.ScaleY = 1;
            measurement.SkewAngle = measurement.SkewAngleY = 0;
            measurement.RestoreGlyphSpacingState(GlyphSpacingVersion, SpacingMode, CharSpacing, TextSpacing);
            measurement.HollowText = false;
            measurement.JumpEnabled = false;
            bool dots = FontType == TextFontType.DotMatrix;
            var cache = new Dictionary<(double, double), LinearGlyphBounds>();
            LinearGlyphBounds Bounds(double height, double width)
            {
                if (cache.TryGetValue((height, width), out var known)) return known;
                measurement.Height = measurement.SingleHeight = height;
                measurement.Width = measurement.WidthScale = width;
                var points = dots
                    ? ((IDisplayPoint2DProvider)measurement).GetDisplayPoints().ToArray()
                    : measurement.GetDisplayPolylines().SelectMany(line => line).ToArray();
                var bounds = points.Length == 0
                    ? new LinearGlyphBounds(double.NaN, double.NaN, double.NaN, double.NaN)
                    : new LinearGlyphBounds(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
                cache[(height, width)] = bounds;
                return bounds;
            }
            return new LinearGlyphMeasurement(Bounds, height => Bounds(height, 1).Height);
        }

        /// <summary>The curve parameter at an arc length, wrapped around a closed curve.</summary>
        private static double _ArcParamAtLength(CurveMetric metric, double length)
            => metric.GetParameterAtLength(metric.WrapLength(length));

        /// <summary>
        /// The horizontal extent of <paramref name="ch"/> in <paramref name="text"/>'s SHX layout:
        /// the font scales from the single-character height over the reference glyph heights
        /// ('A' and '你'), the width scale and the italic shear, as the SHX builders compute them.
        /// </summary>
        private static GlyphHorizontalExtent MeasureGlyphHorizontalExtent(char ch, Text text)
        {
            var fontEn = text.LoadFont(text._EnFontPath);
            var fontCn = text.LoadFont(text._CnFontPath);
            fontEn ??= fontCn;
            fontCn ??= fontEn;
            bool isEn = ch < 128;
            var font = isEn ? fontEn : fontCn;
            double fontHeight = text.GetFontHeight(font, isEn ? 'A' : '你');
            if (fontHeight <= 1e-6) fontHeight = 1;
            double scaleY = text._SingleHeight / fontHeight;
            double scaleX = scaleY * text._WidthScale;
            double shear = Math.Tan(text._ItalicAngle * Math.PI / 180.0);
            var (width, paths) = GetOrBuildGlyph(font, ch);
            double advance = (width <= 0.01 ? 0.5 : width) * scaleX;
            return MeasureShxGlyphExtent(paths, advance, scaleX, scaleY, shear);
        }
    }
}
