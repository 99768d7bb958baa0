using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using IxMilia.Shx;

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
