/*
 * Turns a text shape's content into 2D stroke polylines for display, using either SHX fonts
 * (separate Latin and CJK fonts) or JSF fonts (a primary font, a companion Latin font, GB2312 code
 * lookup and built-in digit strokes). Straight text is laid out line by line with a moving cursor,
 * and justification is applied when a layout width is set. Arc text builds each glyph at the
 * cursor and then bends it with the arc transforms. Path text measures the whole run, fits a scale
 * and start length, then places each glyph along the curve through CurveMetric's
 * length-to-parameter mapping. Both builders set the shared _CurArcCursorScale field during layout
 * and reset it to 1.0 before returning.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Clipper2Lib;
using IxMilia.Shx;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// 文本形状类：封装字符串、字体、大小、坐标
    /// </summary>
    public partial class Text : Shape2D, IEngravable, IResizableShape, IDisplay2DProvider, IDisplayPoint2DProvider
    {
        /// <summary>
        /// Returns polylines in text-local millimetres, or already mapped onto a curve when
        /// pathOverride or GetPathAdaptor() supplies one. A character below 128 uses the English
        /// SHX font and every other character uses the Chinese one. Each glyph is scaled so the
        /// reference glyph's height equals _SingleHeight, widened by _WidthScale and sheared by the
        /// italic angle.
        /// </summary>
        private List<TELVIBEX.Occt.Pnt2d[]> BuildShxDisplayPolylines(TELVIBEX.Occt.Adaptor3d_Curve pathOverride)
        {
            // For CURVE_TEXT path overrides, flip handling depends on closed-curve semantics.
            // Open curve fixed ends (Line/Arc/Ellipse endpoints) should NOT be auto-mirrored.
            // Closed curves (e.g. Circle path) may preserve flip compensation.

            var fontEn = LoadFont(_EnFontPath);
            var fontCn = LoadFont(_CnFontPath);

            // With neither font loadable there is nothing to draw, so an empty list is returned
            // rather than null.
            if (fontEn == null && fontCn == null)
                return new List<TELVIBEX.Occt.Pnt2d[]>();

            // At least one font is non-null here, so these two fallbacks leave both references
            // usable and every glyph lookup below has a font.
            fontEn ??= fontCn;
            fontCn ??= fontEn;

            // Glyph cache per text (font paths may change)
            var glyphCache = new Dictionary<(ShxFont, char), (double, List<IEnumerable<ShxGeoSegment>>)>();

            (double, List<IEnumerable<ShxGeoSegment>>) GetGlyph(ShxFont font, char ch)
            {
                // The cache lives only for this call and is keyed on font and character, so a
                // character repeated in the string is decoded once. It also serves the
                // width-estimate pass and the render pass.
                if (!glyphCache.TryGetValue((font, ch), out var glyph))
                {
                    glyph = GetGlyphMetricsAndPolylines(font, ch);
                    glyphCache[(font, ch)] = glyph;
                }
                return glyph;
            }

            // Reference heights come from 'A' and '你'. For example, hEn = 10 font units and
            // _SingleHeight = 5 mm give baseScaleYEn = 0.5. With _WidthScale = 0.8, baseScaleXEn
            // is 0.4.
            double hEn = GetFontHeight(fontEn, 'A');
            double hCn = GetFontHeight(fontCn, '你');

            // A font with no measurable reference glyph would divide by zero. Using 1 makes the Y
            // scale equal to _SingleHeight instead.
            if (hEn <= 1e-6)
                hEn = 1;
            if (hCn <= 1e-6)
                hCn = 1;

            // Compute base scale: first derive uniform Y scale from height,
            // then multiply X by WidthScale for width-only scaling.
            var baseScaleYEn = _SingleHeight / hEn;
            var baseScaleYCn = _SingleHeight / hCn;
            var baseScaleXEn = baseScaleYEn * _WidthScale;
            var baseScaleXCn = baseScaleYCn * _WidthScale;

            // Italic shear factor: tan(angle) applied in Transform (X += Y * tan)
            double shearFactor = Math.Tan(_ItalicAngle * Math.PI / 180.0);

            // Reversal applies to the whole string, so line order is reversed as well as the
            // characters within each line.
            string str = GetEffectiveTextContent() ?? "";
            bool shouldReverse =
                (this is ArcText arcTextForReverse && arcTextForReverse.ReverseOrder) ||
                (this is PathText pathTextForReverse && pathTextForReverse.ReverseOrder) ||
                (_ArcEnabled && _ArcReverse);
            // Line endings are normalised before any reversal. Otherwise a reversed "\r\n" would
            // become "\n\r" and produce two line breaks.
            str = str
                .Replace("\r\n", "\n")
                .Replace("\r", "\n");
            if (shouldReverse)
            {
                char[] ca = str.ToCharArray();
                Array.Reverse(ca);
                str = new string(ca);
            }

            // An explicit override wins over the shape's own path. Any non-null path switches the
            // layout from cursor-based lines to arc-length placement.
            var activePath = pathOverride ?? GetPathAdaptor();
            bool pathMode = activePath != null;
            // arcLenAnchor is the arc length along the curve at which the current glyph is placed.
            // arcWScale stays 1 unless a path fit changes it.
            double arcLenAnchor = 0;
            double arcWScale = 1.0;       // fit scale
            double visualAdvanceAdjust = 0;
            CurveMetric curveMetric = null;
            double[] curveSegLenStarts = null;
            double[] curveSegLensForFit = null;
            double arcMetricDist = GetDistanceFromPath();
            GlyphSpacingRun pathParams = null;
            GlyphCurveRun continuousPath = null;

            // First pass in path mode: estimate the run's total along-curve width. That width
            // decides the fit scale and the start length before any glyph is drawn.
            if (pathMode)
            {
                double estimatedTotal = 0;
                foreach (char ch in str)
                {
                    if (ch == '\n')
                        continue;
                    // Newlines are skipped here, so text on a path is one continuous run with all
                    // lines joined.
                    bool isEn = ch < 128;
                    var (adv0, _) = GetGlyph(isEn ? fontEn : fontCn, ch);
                    // Advances of 0.01 font units or less, such as a space with no advance, are
                    // treated as 0.5 units so the cursor still moves.
                    double advN = adv0 > 0.01 ? adv0 : 0.5;
                    double advS = advN * (isEn ? baseScaleXEn : baseScaleXCn);
                    estimatedTotal += CurveGlyphAdvance(advS, advS + _TextSpacing);
                }

                curveMetric = CreateCurveMetric(activePath);
                // In the aligned-anchor case, one trailing spacing contribution is removed. The
                // last glyph then adds no gap after itself to the measured width.
                if (UsesAlignedCurveGlyphAnchor(
                        curveMetric.IsClosed))
                {
                    bool hasVisibleGlyph = str.Any(ch => ch != '\n');
                    if (hasVisibleGlyph)
                    {
                        // 末字符不计 TextSpacing
                        estimatedTotal -= CurveGlyphAdvance(
                            0d,
                            _TextSpacing);
                    }
                }
                // With glyph spacing, the width measured from glyph ink extents replaces the
                // advance-based estimate entirely.
                if (UsesGlyphSpacing)
                {
                    pathParams = new GlyphSpacingRun(
                        str
                        .Where(ch => ch != '\n')
                        .Select(
                            ch => MeasureGlyphHorizontalExtent(
                                ch,
                                this)),
                        SpacingMode,
                        _TextSpacing);
                    estimatedTotal = pathParams.Width;
                }

                // AdjustCurveRunWidth may rewrite estimatedTotal through ref. Its return value is
                // added to every glyph advance during placement.
                visualAdvanceAdjust = AdjustCurveRunWidth(
                    ref estimatedTotal,
                    str.Count(ch => ch != '\n'),
                    curveMetric.TotalLength);
                // The fit factor multiplies all four base scales alike, so glyph proportions are
                // kept while the run is resized against the curve length.
                arcWScale = GetCurveTextFitScale(
                    estimatedTotal,
                    curveMetric.TotalLength);
                baseScaleXEn *= arcWScale;
                baseScaleYEn *= arcWScale;
                baseScaleXCn *= arcWScale;
                baseScaleYCn *= arcWScale;
                // The scaled width determines where along the curve the run starts, through
                // CalculateStartPathLength.
                double approxTextW = estimatedTotal * arcWScale;
                arcLenAnchor = CalculateStartPathLength(
                    curveMetric,
                    approxTextW);
                // Per-segment start lengths and lengths are used to nudge glyph anchors so glyphs
                // fit within curve segments.
                _TryGetSegmentLengths(
                    activePath,
                    curveMetric,
                    out curveSegLenStarts,
                    out curveSegLensForFit);
                // A continuous run exists only with glyph spacing. It then supplies each glyph's
                // anchor, x offset and width, replacing the running anchor arithmetic.
                if (pathParams != null)
                {
                    continuousPath = new GlyphCurveRun(
                        this,
                        pathParams,
                        curveMetric.TotalLength,
                        occupied => CalculateStartPathLength(
                            curveMetric,
                            occupied),
                        curveSegLenStarts,
                        curveSegLensForFit);
                }
            }

            var polylines = new List<TELVIBEX.Occt.Pnt2d[]>();
            // curY is the current baseline. It starts at 0 and moves down by the line advance
            // after each line.
            double curY = 0;

            var lines = str.Split('\n');
            // Counts glyphs across all lines, because the continuous run was built over the whole
            // string without newlines.
            int pathGlyphIndex = 0;

            foreach (var line in lines)
            {
                // Measure line width (first pass) — use same base scale as rendering
                double lineW = 0;
                int lineCharCount = 0;

                // Straight and arc text measure the line first so justification and the arc scale
                // know its width. For example, three glyphs 2 mm wide with 0.5 spacing give 6 + 2
                // × 0.5 = 7.
                if (!pathMode)
                {
                    foreach (char ch in line)
                    {
                        bool isEn = ch < 128;
                        var (adv, _) = GetGlyph(isEn ? fontEn : fontCn, ch);
                        double advance = adv > 0.01 ? adv : 0.5;
                        lineW += advance * (isEn ? baseScaleXEn : baseScaleXCn);
                        lineCharCount++;
                    }
                    // Include letter spacing so the line end matches rendered glyph end
                    if (lineCharCount > 1)
                        lineW += (lineCharCount - 1) * _TextSpacing;
                }

                // With glyph spacing, the run gives each glyph's origin. Its width and glyph count
                // replace the advance-based measurement.
                GlyphSpacingRun parsedLine = null;
                if (UsesGlyphSpacing && !pathMode)
                {
                    parsedLine = new GlyphSpacingRun(
                        line.Select(ch => MeasureGlyphHorizontalExtent(ch, this)),
                        SpacingMode,
                        _TextSpacing);
                    lineW = parsedLine.Width;
                    lineCharCount = parsedLine.Glyphs.Length;
                }

                // Justification (straight text only: Path/Arc/… use along-curve layout, not single-line SHX/JSF justification)
                double offsetX = 0;
                double distExtra = 0;
                if (!pathMode)
                {
                    // With a layout width, the line is positioned inside the box. For example,
                    // width 10 and lineW 7 give a centre offset of 1.5. Distribute with 4 glyphs
                    // spreads the 3 mm surplus as distExtra = 1 per gap.
                    if (_LayoutWidth > 0)
                    {
                        switch (_Justification)
                        {
                            case TextJustification.Center:
                                offsetX = (_LayoutWidth - lineW) * 0.5;
                                break;
                            case TextJustification.Right:
                                offsetX = _LayoutWidth - lineW;
                                break;
                            case TextJustification.Distribute:
                                if (lineCharCount > 1)
                                    distExtra = (_LayoutWidth - lineW) / (lineCharCount - 1);
                                break;
                            default:
                                break;
                        }
                    }
                    else if (_Justification == TextJustification.Center)
                    {
                        offsetX = -lineW * 0.5;
                    }
                    else if (_Justification == TextJustification.Right)
                    {
                        offsetX = -lineW;
                    }
                }

                double curX = offsetX;
                // Arc mode bends straight text onto an arc and applies only outside path mode. A
                // path always takes precedence.
                bool isArcMode = _ArcEnabled && !pathMode;

                // Arc mode: cursor scale derived from the line width.
                _CurArcCursorScale = isArcMode ? _ArcCursorScale(lineW) : 1.0;

                int glyphIndex = 0;
                foreach (char ch in line)
                {
                    // With measured origins, the cursor is recomputed for each glyph instead of
                    // accumulated, and the distribute extra grows with the glyph index.
                    if (parsedLine != null)
                        curX = offsetX + parsedLine.Origins[glyphIndex] + glyphIndex * distExtra;
                    glyphIndex++;
                    bool isEn = ch < 128;
                    var font = isEn ? fontEn : fontCn;
                    double glyphBaseScaleX = isEn ? baseScaleXEn : baseScaleXCn;
                    double glyphBaseScaleY = isEn ? baseScaleYEn : baseScaleYCn;
                    var (advance, polylinesRaw) = GetGlyph(font, ch);

                    double advanceUnits = advance > 0.01 ? advance : 0.5;
                    double charW = advanceUnits * glyphBaseScaleX;
                    // The spacing and distribute extra are multiplied by arcWScale so gaps shrink
                    // or grow with the fitted glyphs. Outside path mode the factor is 1.
                    double totalAdv = charW + (_TextSpacing + distExtra) * arcWScale;
                    if (pathMode)
                        totalAdv = CurveGlyphAdvance(
                            charW,
                            totalAdv) + visualAdvanceAdjust;

                    // Path and arc glyphs are built at the origin because their position is
                    // applied afterwards by the mapping. Straight glyphs are built at the cursor
                    // directly.
                    double tx = pathMode || isArcMode ? 0.0 : curX;
                    double ty = pathMode || isArcMode ? 0.0 : curY;
                    if (continuousPath != null)
                    {
                        // pathGlyphIndex counts glyphs across all lines, matching the run built
                        // over the whole string.
                        var placement = continuousPath.Place(
                            pathGlyphIndex++);
                        arcLenAnchor = placement.Item1;
                        tx = placement.Item2;
                        charW = placement.Item3;
                    }

                    // Glyph segments are scaled, sheared and offset here, before any curve or arc
                    // mapping.
                    var polylines2d = BuildShxGlyphSegments(polylinesRaw, tx, ty, glyphBaseScaleX, glyphBaseScaleY, shearFactor);
                    // A glyph with no geometry, such as a space, draws nothing but still advances
                    // in the else branch below.
                    if (polylines2d.Count > 0)
                    {
                        if (pathMode)
                        {
                            // Only the running-anchor layout nudges the anchor into a segment. The
                            // continuous run already placed it.
                            if (continuousPath == null)
                            {
                                arcLenAnchor = _AdjustArcLenForSegmentFit(
                                    arcLenAnchor,
                                    charW,
                                    curveSegLenStarts,
                                    curveSegLensForFit);
                            }
                            // Half the glyph width is passed as the glyph's centre offset. Flip
                            // compensation is requested only for closed or periodic curves, as the
                            // note at the top of the method describes.
                            var mapped = MapCharPolylinesToCurve(
                                polylines2d,
                                activePath,
                                curveMetric,
                                arcLenAnchor,
                                charW * 0.5,
                                arcMetricDist,
                                (activePath.IsClosed() || activePath.IsPeriodic()) && GetFlipForClosedCurve(activePath));
                            if (mapped != null)
                                polylines.AddRange(mapped);
                            // The anchor moves only after mapping, so each glyph is placed at its
                            // own start length.
                            arcLenAnchor += totalAdv;
                        }
                        else if (isArcMode)
                        {
                            // Each polyline is bent using the current cursor position, since the
                            // glyph itself was built at the origin.
                            foreach (var poly in polylines2d)
                                polylines.Add(MapPolylineOnArc(poly, curX, curY));
                            curX += totalAdv;
                        }
                        else
                        {
                            polylines.AddRange(polylines2d);
                            curX += totalAdv;
                        }
                    }
                    else
                    {
                        if (pathMode)
                            arcLenAnchor += totalAdv;
                        else
                            curX += totalAdv;
                    }
                }

                // Draw underline at the baseline of this line (not for path text)
                if (_IsUnderline && !pathMode)
                {
                    // curX has already added spacing after the last glyph, so that spacing is
                    // removed. For example, three 2 mm glyphs with 0.5 spacing leave curX at 7.5,
                    // and the underline ends at 7.
                    double lineEndActual = curX;
                    if (parsedLine != null)
                    {
                        lineEndActual = offsetX + parsedLine.Width
                            + Math.Max(0, lineCharCount - 1) * distExtra;
                    }
                    else if (lineCharCount > 0)
                        lineEndActual -= _TextSpacing + distExtra; // last glyph doesn't add spacing
                    // Empty lines, or lines whose end does not pass the start, get no underline.
                    if (lineEndActual > offsetX)
                    {
                        const double underlineOffset = 0.15;
                        // The underline sits 0.15 × height below the baseline. It is shifted by
                        // the same shear the glyph transform applies at that depth, so it lines up
                        // under italic glyphs.
                        double uy = curY - _SingleHeight * underlineOffset;
                        double underlineShearShift = -_SingleHeight * underlineOffset * shearFactor;
                        polylines.Add(isArcMode
                            ? _ArcUnderline(offsetX + underlineShearShift, lineEndActual + underlineShearShift, uy)
                            : new TELVIBEX.Occt.Pnt2d[]
                        {
                            new TELVIBEX.Occt.Pnt2d(offsetX + underlineShearShift, uy),
                            new TELVIBEX.Occt.Pnt2d(lineEndActual + underlineShearShift, uy)
                        });
                    }
                }

                // Multi-line: next baseline (simplified spacing)
                curY -= GetLineAdvanceMm(_SingleHeight, _LineSpacing);
            }

            // Restores the neutral scale so the value set for the last line does not persist past
            // this call.
            _CurArcCursorScale = 1.0;
            return polylines;
        }

        /// <summary>
        /// Transforms SHX glyph segments (lines and tessellated arcs) into
        /// scaled, sheared and offset polylines.
        /// </summary>
        private List<TELVIBEX.Occt.Pnt2d[]> BuildShxGlyphSegments(
            IEnumerable<IEnumerable<ShxGeoSegment>> paths,
            double offsetX,
            double offsetY,
            double scaleX,
            double scaleY,
            double shearFactor)
        {
            // Shear is proportional to scaled Y, so points on the baseline do not move. For
            // example, y = 10 units, scaleY = 0.5 and tan 15° ≈ 0.268 shift x by about 1.34.
            TELVIBEX.Occt.Pnt2d Transform(double x, double y)
            {
                double shearY = y * scaleY;
                return new TELVIBEX.Occt.Pnt2d(
                    offsetX + x * scaleX + shearY * shearFactor,
                    offsetY + shearY);
            }

            var polylines = new List<TELVIBEX.Occt.Pnt2d[]>();
            // Null input yields an empty list, and null inner geometries are skipped.
            if (paths == null)
                return polylines;

            foreach (var geometry in paths)
            {
                if (geometry == null)
                    continue;

                foreach (var segment in geometry)
                {
                    if (segment is ShxGeoLine line)
                    {
                        var p1 = Transform(line.P1.X, line.P1.Y);
                        var p2 = Transform(line.P2.X, line.P2.Y);
                        // Lines that collapse to a squared length of 1e-10 or less after scaling
                        // are dropped.
                        if (p1.SquareDistance(p2) > 1e-10)
                            polylines.Add(new TELVIBEX.Occt.Pnt2d[] { p1, p2 });
                        continue;
                    }

                    // Arcs with a near-zero radius or sweep are skipped. The signed sweep keeps
                    // the arc's direction, and angles are in radians.
                    if (segment is ShxGeoArc arc && arc.Radius > 1e-9)
                    {
                        double sweep = arc.EndAngle - arc.StartAngle;
                        if (Math.Abs(sweep) <= 1e-9)
                            continue;

                        // The radius is multiplied by the larger scale magnitude, so the chord
                        // tolerance holds in output millimetres rather than font units.
                        int numSegments = CalculateArcSegments(
                            arc.Radius * Math.Max(Math.Abs(scaleX), Math.Abs(scaleY)),
                            Math.Abs(sweep));
                        var arcPoints = new TELVIBEX.Occt.Pnt2d[numSegments + 1];

                        // numSegments + 1 points include both arc end points.
                        for (int i = 0; i <= numSegments; i++)
                        {
                            double angle = arc.StartAngle + sweep * i / numSegments;
                            double x = arc.Center.X + arc.Radius * Math.Cos(angle);
                            double y = arc.Center.Y + arc.Radius * Math.Sin(angle);
                            arcPoints[i] = Transform(x, y);
                        }

                        polylines.Add(arcPoints);
                    }
                }
            }

            return polylines;
        }

        /// <summary>
        /// Chooses the chord count so that each chord's deviation from the arc stays within
        /// SingleLineArcToleranceMm. The step angle is 2·acos(1 − tol/r). For example, tol/r = 0.01
        /// gives a step of about 0.283 rad, and a π sweep gives ceil(11.1) = 12 segments. The
        /// result is clamped to 2..512, and radii at or below the tolerance get 2.
        /// </summary>
        private static int CalculateArcSegments(double radius, double sweep)
        {
            if (radius <= SingleLineArcToleranceMm || sweep <= 1e-9)
                return 2;
            double cosine = Math.Max(
                -1.0,
                Math.Min(1.0, 1.0 - SingleLineArcToleranceMm / radius));
            double angleStep = 2.0 * Math.Acos(cosine);
            // If the step rounds to almost zero, π/64 is used so the count stays finite before
            // clamping.
            if (angleStep <= 1e-6)
                angleStep = System.Math.PI / 64.0;
            int numSegments = (int)Math.Ceiling(sweep / angleStep);
            return Math.Max(2, Math.Min(512, numSegments));
        }

        // ─── JSF font rendering ──────────────────────────────────────────────

        private List<TELVIBEX.Occt.Pnt2d[]> BuildJsfDisplayPolylines(
            TELVIBEX.Occt.Adaptor3d_Curve pathOverride = null)
        {
            // Returns an empty list for empty content, a missing font path, a load failure or a
            // font without glyphs. Nothing is rendered in those cases.
            string str = GetEffectiveTextContent();
            if (string.IsNullOrEmpty(str))
                return new List<TELVIBEX.Occt.Pnt2d[]>();

            // Handle ARC text reversal for JSF (SHX handled its own reversal upstream).
            if (!UsesGlyphSpacing && _ArcEnabled && _ArcReverse)
            {
                // Only the non-spaced layout reverses here. The spaced builder receives the string
                // as it is.
                char[] ca = str.ToCharArray();
                Array.Reverse(ca);
                str = new string(ca);
            }

            // Select effective JSF font: English preferred, then Chinese fallback
            string fontPath = !string.IsNullOrEmpty(_EnFontPath) ? _EnFontPath
                            : !string.IsNullOrEmpty(_CnFontPath)   ? _CnFontPath
                            : _FontPath;

            // With no path in any of the three fields there is no font to draw with.
            if (string.IsNullOrEmpty(fontPath))
                return new List<TELVIBEX.Occt.Pnt2d[]>();

            JsfFont font;
            try
            {
                // A load exception is swallowed, and the text draws nothing.
                font = JsfFontCache.GetOrLoad(fontPath);
            }
            catch
            {
                return new List<TELVIBEX.Occt.Pnt2d[]>();
            }

            if (font == null || font.Glyphs.Count == 0)
                return new List<TELVIBEX.Occt.Pnt2d[]>();

            // Try to also load ROMANS2.jsf as a companion Latin font
            JsfFont latinFont = null;
            try
            {
                // A companion Latin font is looked up in the same directory. It is skipped when
                // the primary font is that file, and any failure leaves latinFont null.
                string dir = Path.GetDirectoryName(fontPath) ?? "";
                string romansPath = Path.Combine(dir, "ROMANS2.jsf");
                if (!string.Equals(Path.GetFileName(fontPath), "ROMANS2.jsf",
                        StringComparison.OrdinalIgnoreCase)
                    && File.Exists(romansPath))
                {
                    latinFont = JsfFontCache.GetOrLoad(romansPath);
                }
            }
            catch { }

            // GB2312 encoding for CJK lookups
            Encoding gb2312 = null;
            // Tries the encoding by name and then by code page 936. If both fail, gb2312 stays
            // null and GB-code glyph lookups are skipped.
            try { gb2312 = Encoding.GetEncoding("GB2312"); }
            catch
            {
                try { gb2312 = Encoding.GetEncoding(936); } catch { }
            }

            if (UsesGlyphSpacing)
            {
                // Glyph-spaced layout, including its own reversal and path handling, is done
                // entirely by BuildSpacedJsfPolylines.
                return BuildSpacedJsfPolylines(
                    font,
                    latinFont,
                    str,
                    gb2312,
                    pathOverride);
            }

            // Text size: use CellHeight (glyph coordinate range) not SingleHeight (em size)
            float cellH = font.CellHeight > 0 ? font.CellHeight : 32f;
            // Non-positive heights default to 5 mm, and the scale maps the cell height to that.
            // For example, a CellHeight of 32 gives 5 / 32 = 0.15625 mm per unit.
            double _jH = _SingleHeight > 0 ? _SingleHeight : 5.0;
            double scale = _jH / cellH;
            // A non-positive line spacing falls back to 1.0.
            double lineAdvHeight = GetLineAdvanceMm(
                _jH,
                _LineSpacing > 0 ? _LineSpacing : 1.0);

            // Compute total line width for arc ScaleXY (first pass)
            double totalArcW = 0;
            // The arc width is estimated from the nominal cell width, not the ink widths used
            // later. For example, 16 × 0.15625 = 2.5 mm plus _CharSpacing per character.
            float stepDefault = font.CellWidth > 0 ? font.CellWidth : 16f;
            foreach (char ch in str)
            {
                if (ch == '\r' || ch == '\n')
                    continue;
                totalArcW += stepDefault * scale + _CharSpacing;
            }
            // The arc cursor scale is fixed once for the whole string from this estimate.
            _CurArcCursorScale = _ArcEnabled ? _ArcCursorScale(totalArcW) : 1.0;

            var polylines = new List<TELVIBEX.Occt.Pnt2d[]>();

            double cursorX = 0;
            double cursorY = 0;
            int rendered = 0;

            foreach (char ch in str)
            {
                // A newline returns the cursor to x = 0 and drops one line. A carriage return is
                // ignored.
                if (ch == '\n') { cursorX = 0; cursorY -= lineAdvHeight; continue; }
                if (ch == '\r') continue;

                // Try primary (Chinese) font first, then Latin companion.
                // This ensures Latin letters and ASCII symbols (=, digits, punctuation)
                // are correctly rendered using the Latin glyph set.
                JsfFont drawFont = font;
                // drawFont starts as the primary font and is switched by the resolver only when
                // the companion font supplied the glyph.
                JsfFont.Glyph g = ResolveJsfGlyph(
                    font,
                    latinFont,
                    ch,
                    gb2312,
                    ref drawFont);

                // ── Built-in digit fallback ──────────────────────────────────
                // For ASCII digits ('0'–'9') not found in any font, use built-in
                // polyline strokes instead of a blank rectangle.
                List<(float X, float Y)[]> builtinStrokes = null;
                if (g == null && ch >= '0' && ch <= '9')
                    builtinStrokes = _GetBuiltinDigitStrokes(ch);

                // An unresolved character draws nothing but advances by the cell width plus 4
                // units, so the gaps stay visible.
                if (g == null && builtinStrokes == null)
                {
                    // Unknown character with no fallback — advance by approx width and skip
                    cursorX += _ApplySpacingMode((font.CellWidth + 4f) * scale, 0d);
                    continue;
                }

                // Determine source cell height for scaling
                double _jHeight = (_SingleHeight > 0) ? _SingleHeight : 5.0;
                // Glyphs scale by their own font's cell height. Built-in digit strokes use a
                // 10-unit cell.
                float srcH   = g != null ? (drawFont.CellHeight > 0 ? drawFont.CellHeight : cellH) : 10f;
                double glyphScale = _jHeight / srcH;

                // Glyph strokes, or the built-in digit strokes.
                var strokeSource = g != null
                    ? (IEnumerable<(float X, float Y)[]>)g.Strokes
                    : builtinStrokes;
                var outwardPath = strokeSource;

                // Vertical shift so the glyph's bounding box bottom sits on the baseline.
                double baselineShiftUnits = g != null ? -g.BBoxMinY : 0f;
                // Horizontal ink extent of the glyph strokes.
                double punctuationLeftUnits = 0d;
                double punctuationRightUnits = 0d;
                // Scans every stroke point for the minimum and maximum X to get the ink width. A
                // glyph with no points falls back to its bounding box.
                if (g != null)
                {
                    punctuationLeftUnits = double.MaxValue;
                    punctuationRightUnits = double.MinValue;
                    foreach (var stroke in g.Strokes)
                    {
                        foreach (var point in stroke)
                        {
                            if (point.Item1 < punctuationLeftUnits)
                                punctuationLeftUnits = point.Item1;
                            if (point.Item1 > punctuationRightUnits)
                                punctuationRightUnits = point.Item1;
                        }
                    }
                    if (punctuationLeftUnits == double.MaxValue)
                    {
                        punctuationLeftUnits = g.BBoxMinX;
                        punctuationRightUnits = g.BBoxMaxX;
                    }
                }
                // Shifting by minus the leftmost ink X makes every glyph's ink start at the
                // cursor, whatever side bearing the font has.
                double advanceLeftUnitsUsed = g != null ? -punctuationLeftUnits : 0d;

                foreach (var stroke in outwardPath)
                {
                    // Strokes with fewer than two points cannot form a segment.
                    if (stroke == null || stroke.Length < 2)
                        continue;

                    // Each pair of consecutive points becomes its own two-point polyline, rather
                    // than one polyline per stroke.
                    for (int i = 0; i < stroke.Length - 1; i++)
                    {
                        // Glyph coordinates shifted so the ink starts at X=0
                        // and the bounding box bottom lies on Y=0.
                        double rawX0 = (stroke[i].X + advanceLeftUnitsUsed)   * glyphScale;
                        double rawY0 = (stroke[i].Y + baselineShiftUnits)     * glyphScale;
                        double rawX1 = (stroke[i + 1].X + advanceLeftUnitsUsed) * glyphScale;
                        double rawY1 = (stroke[i + 1].Y + baselineShiftUnits)   * glyphScale;

                        // Skip zero-length segments
                        if (Math.Abs(rawX1 - rawX0) < 1e-9 && Math.Abs(rawY1 - rawY0) < 1e-9)
                            continue;

                        // In arc mode the cursor-relative point is bent by _ArcTransform, which
                        // uses the arc cursor scale set above.
                        if (_ArcEnabled)
                        {
                            // Arc text: map onto the arc
                            var p0 = _ArcTransform(cursorX + rawX0, cursorY + rawY0);
                            var p1 = _ArcTransform(cursorX + rawX1, cursorY + rawY1);
                            polylines.Add(new TELVIBEX.Occt.Pnt2d[]
                                { new TELVIBEX.Occt.Pnt2d(p0.X, p0.Y),
                                  new TELVIBEX.Occt.Pnt2d(p1.X, p1.Y) });
                        }
                        else
                        {
                            polylines.Add(new TELVIBEX.Occt.Pnt2d[]
                                { new TELVIBEX.Occt.Pnt2d(cursorX + rawX0, cursorY + rawY0),
                                  new TELVIBEX.Occt.Pnt2d(cursorX + rawX1, cursorY + rawY1) });
                        }
                    }
                }

                // Advance cursor by the ink width plus a margin of 15% of the
                // source cell height, capped at the nominal cell width.
                double advanceUnits;
                // The advance is the ink width plus 15% of srcH, capped at the cell width. For
                // example, ink 20 with srcH 32 gives 24.8. That exceeds 16 × 1.2 = 19.2, so the
                // advance becomes 16. A nearly zero-width glyph with strokes gets 3.2 + 4.8 = 8.
                if (g != null)
                {
                    double _jActualW = punctuationRightUnits - punctuationLeftUnits;
                    double _glyphRealW = drawFont.CellWidth > 0 ? drawFont.CellWidth : srcH;
                    advanceUnits = (_jActualW > MinScale ? _jActualW
                        : g.Strokes.Count > 0 ? srcH * 0.1
                        : _glyphRealW) + srcH * 0.15;
                    if (advanceUnits > _glyphRealW * 1.2)
                        advanceUnits = _glyphRealW;
                }
                else
                {
                    // Built-in digit: advance 70% of the source cell height
                    advanceUnits = srcH * 0.7;
                }
                // The scaled advance goes through _ApplySpacingMode before moving the cursor.
                cursorX += _ApplySpacingMode(advanceUnits * glyphScale, 0d);
                rendered++;
            }

            // Fallback: if nothing was rendered (font lacks the chars),
            // emit a placeholder rectangle so the text is non-empty
            if (rendered == 0)
            {
                // The placeholder is half the height wide and the full height tall. It is closed
                // by repeating its first point.
                double hw = (_SingleHeight > 0 ? _SingleHeight : 5.0) * 0.5;
                double hh = (_SingleHeight > 0 ? _SingleHeight : 5.0);
                polylines.Add(new TELVIBEX.Occt.Pnt2d[]
                {
                    new TELVIBEX.Occt.Pnt2d(0,  0), new TELVIBEX.Occt.Pnt2d(hw,  0),
                    new TELVIBEX.Occt.Pnt2d(hw, hh), new TELVIBEX.Occt.Pnt2d(0,  hh),
                    new TELVIBEX.Occt.Pnt2d(0,  0)
                });
            }

            // Restores the neutral arc scale after this pass.
            _CurArcCursorScale = 1.0;
            return polylines;
        }

        /// <summary>
        /// Lookup order: primary by character, then its uppercase form for letters, then its GB
        /// code for non-ASCII. After that the fallback is tried the same three ways. source is
        /// changed only when the fallback supplied the glyph.
        /// </summary>
        private static JsfFont.Glyph ResolveJsfGlyph(
            JsfFont font,
            JsfFont fallback,
            char ch,
            Encoding gb,
            ref JsfFont source)
        {
            JsfFont.Glyph glyph = null;
            if (!font.TryGetGlyph(ch, out glyph)
                && char.IsLetter(ch))
            {
                font.TryGetGlyph(char.ToUpperInvariant(ch), out glyph);
            }
            if (glyph == null && ch > 127 && gb != null)
            {
                byte[] bytes = gb.GetBytes(new[] { ch });
                // A two-byte encoding is combined high byte first. For example, bytes 0x12 and
                // 0x34 give code 0x1234. Single-byte results are not tried.
                if (bytes.Length >= 2)
                    font.TryGetGlyph((char)((bytes[0] << 8) | bytes[1]), out glyph);
            }

            if (glyph == null && fallback != null)
            {
                if (!fallback.TryGetGlyph(ch, out glyph)
                    && char.IsLetter(ch))
                {
                    fallback.TryGetGlyph(
                        char.ToUpperInvariant(ch),
                        out glyph);
                }
                if (glyph != null)
                    source = fallback;
            }
            if (glyph == null && fallback != null && ch > 127 && gb != null)
            {
                byte[] bytes = gb.GetBytes(new[] { ch });
                if (bytes.Length >= 2
                    && fallback.TryGetGlyph(
                        (char)((bytes[0] << 8) | bytes[1]),
                        out glyph))
                    source = fallback;
            }
            return glyph;
        }

        #region Internal classes

        /// <summary>Maps arc length to curve parameter and back, using samples taken along the curve.</summary>
        protected class CurveMetric
        {
            private readonly TELVIBEX.Occt.Adaptor3d_Curve _Curve;
            private readonly double _FirstParam;
            private readonly double _LastParam;
            private readonly double _TotalLength;
            /// <summary>
            /// Pairs of cumulative length and curve parameter. Both increase along the list, which
            /// lets the lookups use binary search and interpolation.
            /// </summary>
            private readonly List<(double Length, double Param)> _Samples;

            private const int SampleCount = 200;

            public double TotalLength => _TotalLength;
            /// <summary>
            /// Periodic curves count as closed, so lengths wrap on them even when IsClosed reports
            /// false.
            /// </summary>
            public bool IsClosed => _Curve != null
                && (_Curve.IsClosed() || _Curve.IsPeriodic());

            public CurveMetric(TELVIBEX.Occt.Adaptor3d_Curve curve)
                : this(curve, 0.0)
            {
            }

            /// <summary>
            /// A positive circularRadius gives length = radius × parameter span with just two
            /// samples. This is exact for a circle parameterised by angle: radius 10 over 0..2π
            /// gives about 62.83.
            /// </summary>
            public CurveMetric(TELVIBEX.Occt.Adaptor3d_Curve curve, double circularRadius)
            {
                _Curve = curve;
                _Samples = new List<(double, double)>(SampleCount + 1);
                if (_Curve == null)
                {
                    _TotalLength = 0;
                    return;
                }
                _FirstParam = _Curve.FirstParameter();
                _LastParam = _Curve.LastParameter();

                // An invalid parameter range leaves zero length and no samples. The lookups then
                // return early through their clamps.
                if (double.IsNaN(_FirstParam) || double.IsNaN(_LastParam) || _LastParam <= _FirstParam)
                {
                    _TotalLength = 0;
                    return;
                }

                _Samples.Add((0.0, _FirstParam));
                if (circularRadius > 0)
                {
                    _TotalLength = circularRadius * (_LastParam - _FirstParam);
                    _Samples.Add((_TotalLength, _LastParam));
                    return;
                }

                // The length is the sum of 200 chord lengths, which is at most the true arc
                // length. The last sample is pinned to _LastParam so rounding cannot stop short of
                // the end.
                double dt = (_LastParam - _FirstParam) / SampleCount;
                double currentLength = 0.0;
                var prevPnt = _Curve.Value(_FirstParam);

                for (int i = 1; i <= SampleCount; i++)
                {
                    double t = _FirstParam + i * dt;
                    if (i == SampleCount) t = _LastParam;
                    
                    var pnt = _Curve.Value(t);
                    currentLength += prevPnt.Distance(pnt);
                    _Samples.Add((currentLength, t));
                    prevPnt = pnt;
                }

                _TotalLength = currentLength;
            }

            /// <summary>
            /// On a closed curve a length past either end continues from the other end (for
            /// example 70 on a 50 long loop is 20); on an open curve it is left as it is.
            /// </summary>
            public double WrapLength(double length)
            {
                if (!IsClosed || _TotalLength <= 0) return length;
                // C# remainder keeps the sign of the dividend, so a negative result is lifted. For
                // example, -10 on a 50 loop gives 40.
                double wrapped = length % _TotalLength;
                return wrapped < 0 ? wrapped + _TotalLength : wrapped;
            }

            /// <summary>
            /// Clamps to the end parameters, then interpolates linearly between the two samples
            /// around the length. For example, samples (10, 0.1) and (20, 0.2) give 0.15 for length
            /// 15.
            /// </summary>
            public double GetParameterAtLength(double length)
            {
                if (length <= 0) return _FirstParam;
                if (length >= _TotalLength) return _LastParam;

                // The comparer looks only at length. A miss means prev.Length < length <
                // next.Length, so both neighbours exist and the divisor is positive.
                int index = _Samples.BinarySearch((length, 0.0), Comparer<(double, double)>.Create((x, y) => x.Item1.CompareTo(y.Item1)));
                if (index >= 0) return _Samples[index].Param;

                int nextIndex = ~index;
                int prevIndex = nextIndex - 1;

                var prev = _Samples[prevIndex];
                var next = _Samples[nextIndex];

                double fraction = (length - prev.Length) / (next.Length - prev.Length);
                return prev.Param + (next.Param - prev.Param) * fraction;
            }

            /// <summary>
            /// Out-of-range parameters are wrapped by whole spans first, so 0..2π maps -π/2 to
            /// 3π/2. A linear scan then interpolates the length.
            /// </summary>
            public double GetLengthAtParameter(double param)
            {
                double curveSpan = _LastParam - _FirstParam;
                while (curveSpan > 0 && param < _FirstParam) param += curveSpan;
                while (curveSpan > 0 && param > _LastParam) param -= curveSpan;

                for (int i = 0; i < _Samples.Count - 1; i++)
                {
                    var prev = _Samples[i];
                    var next = _Samples[i + 1];

                    if (param >= prev.Param && param <= next.Param)
                    {
                        double fraction = (param - prev.Param) / (next.Param - prev.Param);
                        return prev.Length + (next.Length - prev.Length) * fraction;
                    }
                }
                
                // A parameter that still matches no sample interval maps to the full length at or
                // past the end, otherwise to 0.
                if (param >= _LastParam) return _TotalLength;
                return 0;
            }
        }

        /// <summary>Cached glyph geometry.</summary>
        private sealed class CachedGlyphPolylines
        {
            public string SourceFontPath;
            public double AdvanceRaw;          // unscaled advance (font units before scale)
            public System.Collections.Generic.List<TELVIBEX.Occt.Pnt2d[]> RawPolylines;
            public FreeTypeNative.OutlineData RawOutline;
            public bool HasOutline;
        }

        internal sealed partial class ManagedPolylineMetric
        {
            private readonly TELVIBEX.Occt.Pnt2d[] _Points;
            private readonly bool _Closed;
            private readonly double[] _SegmentTangentX;
            private readonly double[] _SegmentTangentY;
            private readonly double[] _StartTangentX;
            private readonly double[] _StartTangentY;
            private readonly double[] _EndTangentX;
            private readonly double[] _EndTangentY;
            /// <summary>
            /// This constant is cos 45°, √2/2.
            /// </summary>
            private const double SmoothCornerCosine = 0.70710678118654752;

            public double[] SegmentStarts { get; }
            public double[] SegmentEnds { get; }
            public double TotalLength { get; }
            public bool IsCounterClockwise { get; }
            public bool IsClosed => _Closed;
        }
        #endregion
    }
}
