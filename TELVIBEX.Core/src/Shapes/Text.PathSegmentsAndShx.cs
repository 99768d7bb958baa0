/*
 * Builds text geometry as OCCT edges gathered into one compound, using SHX stroke fonts in MakeSHX
 * and FreeType outlines in GenerateCharWires. MakeSHX measures a reference glyph in each font to
 * scale it to the text height. It then lays each line out straight with justification, bends it
 * onto an arc through _PlaceOnArc, or, when a path edge or adaptor is set, runs every glyph along
 * that curve through TransformToCurve. In path mode it first totals the advances to shrink and
 * centre the run. When no GlyphCurveRun is used, the segment helpers keep each glyph inside one
 * smooth piece of a multi-edge path. Fonts and their measured heights are cached per path, and
 * _CachedFlipCurve holds the orientation of the last closed curve measured.
 */
using TELVIBEX.Occt;
using static TELVIBEX.Common.DoubleExtensions;

namespace TELVIBEX.Core.Shapes;

public partial class Text : Shape2D, IEngravable, IResizableShape, IDisplay2DProvider, IDisplayPoint2DProvider
{
    /// <summary>
    /// When PathCurveAdaptor is null, GetPathAdaptor wraps this edge in a new BRepAdaptor_Curve;
    /// either one being set switches MakeSHX into path-text mode.
    /// </summary>
    public TELVIBEX.Occt.TopoDS_Edge PathEdge { get; set; }
    /// <summary>
    /// Takes precedence over PathEdge in GetPathAdaptor.
    /// </summary>
    public TELVIBEX.Occt.Adaptor3d_Curve PathCurveAdaptor { get; set; }

    /// <summary>
    /// Only shrinks, never enlarges, and only for ArcText without reference layout whose advance
    /// exceeds the path. For example, an advance of 120 on a path of 100 gives 100/120 ≈ 0.833;
    /// every other case, including non-finite or non-positive input, gives 1.0.
    /// </summary>
    protected double GetCurveTextFitScale(double totalAdvance, double pathLength)
    {
        if (this is not ArcText arcText ||
            arcText.UseReferenceLayout ||
            !double.IsFinite(totalAdvance) ||
            !double.IsFinite(pathLength) ||
            totalAdvance <= 0.0 ||
            pathLength <= 0.0 ||
            totalAdvance <= pathLength)
        {
            return 1.0;
        }

        return pathLength / totalAdvance;
    }

    /// <summary>
    /// Centres the run on the arc length at parameter π/2. For example, if that length is 50 and
    /// the run is 30 wide, the run starts at 35. MakeSHX also hands this method to GlyphCurveRun as
    /// a callback taking the occupied width.
    /// </summary>
    protected virtual double CalculateStartPathLength(
        CurveMetric metric,
        double totalTextWidth)
    {
        const double centeredExtentT = Math.PI * 0.5;
        return metric.GetLengthAtParameter(centeredExtentT) -
               totalTextWidth * 0.5;
    }

    /// <summary>
    /// MakeSHX passes this value as the currentArcLen argument of TransformToCurve for every glyph.
    /// </summary>
    protected virtual double GetDistanceFromPath() => 0.0;

    /// <summary>
    /// A null result means no path, so MakeSHX uses straight or arc layout; when only PathEdge is
    /// set, each call creates a new adaptor.
    /// </summary>
    protected Adaptor3d_Curve GetPathAdaptor()
    {
        if (PathCurveAdaptor != null) return PathCurveAdaptor;
        if (PathEdge == null) return null;
        return new BRepAdaptor_Curve(PathEdge);
    }

    /// <summary>
    /// The reference radius RadiusX is passed only for an ArcText using the reference layout; every
    /// other case passes 0.0.
    /// </summary>
    protected CurveMetric CreateCurveMetric(Adaptor3d_Curve curve)
    {
        var adaptorCurve = curve;
        var model = this as ArcText;
        return new CurveMetric(
            adaptorCurve,
            model?.UseReferenceLayout == true ? model.RadiusX : 0.0);
    }

    /// <summary>
    /// 如果路径是多段 BRepAdaptor_CompCurve，导出每段在弧长上的边界区间，
    /// 用于逐字符边界补偿（避免字符跨越段边界时偏移）。
    /// 返回 false 表示路径是单段曲线，不需要逐段补偿。
    /// </summary>
    private static bool _TryGetSegmentLengths(
        Adaptor3d_Curve curve,
        CurveMetric metric,
        out double[] segmentStarts,
        out double[] segmentEnds)
    {
        // The outputs are nulled first, so every false return leaves null arrays, which
        // _AdjustArcLenForSegmentFit treats as "no adjustment".
        segmentStarts = null;
        segmentEnds = null;
        if (curve is null || metric is null) return false;
        if (curve is not BRepAdaptor_CompCurve comp) return false;
        // Closed or periodic composite curves are left unsplit, so only open chains get
        // per-segment compensation.
        if (comp.IsClosed() || comp.IsPeriodic()) return false;

        // C1 intervals break where tangent continuity is lost, which on a composite curve are the
        // joints between its pieces.
        int nIntervals = comp.NbIntervals(GeomAbs_Shape.C1);
        if (nIntervals < 2) return false;

        // The bounds array is 1-based and holds nIntervals + 1 parameters; interval i runs from
        // Value(1 + i) to Value(2 + i), so 3 intervals give 4 parameters.
        var tInts = new TColStd_Array1OfReal(1, nIntervals + 1);
        comp.Intervals(tInts, GeomAbs_Shape.C1);

        segmentStarts = new double[nIntervals];
        segmentEnds = new double[nIntervals];
        for (int i = 0; i < nIntervals; i++)
        {
            double tS = tInts.Value(1 + i);
            double tE = tInts.Value(2 + i);
            // Parameters are converted to arc lengths so they compare directly with the
            // currentPathLength values that MakeSHX advances.
            segmentStarts[i] = metric.GetLengthAtParameter(tS);
            segmentEnds[i] = metric.GetLengthAtParameter(tE);
        }

        return true;
    }

    /// <summary>
    /// 找到包含给定弧长位置的段索引
    /// </summary>
    private static int _FindSegmentIndex(double length, double[] segmentEnds)
    {
        // Linear scan for the first segment whose end, with a 1e-9 tolerance, is at or beyond the
        // length, assuming ascending ends. For ends [10, 25, 40], a length of 25 gives index 1, so
        // a point exactly on a joint belongs to the earlier segment.
        for (int i = 0; i < segmentEnds.Length; i++)
        {
            if (length <= segmentEnds[i] + 1e-9) return i;
        }

        // Lengths past the last end clamp to the last segment; a length of 50 gives 2.
        return segmentEnds.Length - 1;
    }

    /// <summary>
    /// 检查字符跨越段边界时的偏移问题，返回调整后的弧长。
    /// 将整个字符（而不仅仅是中心）保留在一个路径段内，
    /// 避免字符中心越过段边界时产生视觉偏移。
    /// </summary>
    private static double _AdjustArcLenForSegmentFit(
        double currentArcLen,
        double charWidth,
        double[] segmentStarts,
        double[] segmentEnds)
    {
        // Missing, empty or mismatched arrays, and near-zero widths, return the length unchanged.
        if (segmentStarts == null || segmentEnds == null) return currentArcLen;
        if (segmentStarts.Length == 0 || segmentStarts.Length != segmentEnds.Length) return currentArcLen;
        if (charWidth <= 1e-12) return currentArcLen;

        const double overflowTolerance = 1e-9;
        double halfWidth = charWidth * 0.5;
        // The slack allowed at a joint is 10% of the width but at least 0.05. For example, a width
        // of 2 gives 0.2, while a width of 0.3 gives 0.05.
        double boundaryMargin = Math.Max(charWidth * 0.1, 0.05);

        double safeArcLen = currentArcLen;
        // At most one pass per segment, and each continue moves forward to a segment end, so the
        // loop always ends.
        for (int pass = 0; pass < segmentEnds.Length; pass++)
        {
            // The arc length is treated as the glyph's centre, so its right edge lies half a width
            // further on.
            double charRight = safeArcLen + halfWidth;

            // A right edge outside the whole chain leaves the position as it is.
            if (charRight < segmentStarts[0] - overflowTolerance ||
                charRight > segmentEnds[^1] + overflowTolerance)
            {
                return safeArcLen;
            }

            int segIdx = _FindSegmentIndex(charRight, segmentEnds);
            double segEnd = segmentEnds[segIdx];
            double segStart = segmentStarts[segIdx];
            double segSpan = segEnd - segStart;

            // For example, a segment from 10 to 11 has a span of 1; with width 2 and margin 0.2,
            // 1.2 < 2, so the glyph jumps to 11.
            if (segSpan + boundaryMargin < charWidth)
            {
                // 该段太短，放不下整个字符，移到该段末端后重新检查。
                if (segIdx + 1 >= segmentEnds.Length)
                {
                    // No later segment exists to move into, so the current position is kept.
                    return safeArcLen;
                }
                safeArcLen = segEnd;
                continue;
            }

            double remainingInSegment = segEnd - charRight;
            // For example, with a segment end of 20, a position of 19 and width 2, the right edge
            // is at 20 and 0 remains; 0 + 0.2 < 1, so the glyph moves to 20 and the next pass
            // checks the following segment.
            if (remainingInSegment + boundaryMargin < halfWidth)
            {
                if (segIdx + 1 >= segmentEnds.Length)
                {
                    return safeArcLen;
                }
                safeArcLen = segEnd;
                continue;
            }

            // The glyph fits inside this segment.
            break;
        }

        return safeArcLen;
    }

    /// <summary>
    /// Scales first, then slants by the scaled Y, then translates. For example, the point (1, 2)
    /// with scales 2 and 3 and shear 0.268 becomes (2, 6) and then x = 3.608. This is the same
    /// matrix MakeSHX builds for arcs with gp_GTrsf.
    /// </summary>
    private TELVIBEX.Occt.Pnt TransformShxPoint(System.Drawing.PointF pt, double offX, double offY, double scaleX, double scaleY, double shearFactor)
    {
        // 1. 缩放
        double scaledX = pt.X * scaleX;
        double scaledY = pt.Y * scaleY;

        // 2. 斜切（斜体）
        double expectedX = scaledX + scaledY * shearFactor;
        double expectedY = scaledY;

        // 3. 定位与偏移
        return new Pnt(offX + expectedX, offY + expectedY, 0);
    }

    /// <summary>
    /// 使用 SHX 字体生成文本几何。
    /// </summary>
    protected bool MakeSHX(MakeFlags flags)
    {
        // This is an offset handed to TransformToCurve, not a position along the path.
        double currentArcLen = GetDistanceFromPath();
        // _ItalicAngle is in degrees; 0 gives no slant.
        double shearFactor = Math.Tan(_ItalicAngle * Math.PI / 180.0);

        var fontEn = LoadFont(_EnFontPath);
        var fontCn = LoadFont(_CnFontPath);
        // With no font at all, BRep becomes an empty compound and base.MakeInternal is not run.
        if (fontEn == null && fontCn == null)
        {
            BRep = new TELVIBEX.Occt.TopoDS_Compound();
            return false;
        }

        // 英文或中文字体缺失时的回退处理：
        // 如果只选择了一种字体，则对另一种语言也使用该字体。
        if (fontEn == null) fontEn = fontCn;
        if (fontCn == null) fontCn = fontEn;

        var glyphGeoCache = new System.Collections.Generic.Dictionary<(IxMilia.Shx.ShxFont, char), (double, System.Collections.Generic.List<System.Collections.Generic.IEnumerable<ShxGeoSegment>>)>();

        var builder = new BRep_Builder();
        TELVIBEX.Occt.TopoDS_Compound result = new TELVIBEX.Occt.TopoDS_Compound();
        builder.MakeCompound(result);

        // Each font is scaled so that its reference glyph ('A' or '你') measures _SingleHeight. For
        // example, a height of 5 with 'A' measuring 10 font units gives 0.5; _WidthScale then
        // stretches X only.
        double heightCharPt = _SingleHeight;
        double fontHeightEn = GetFontHeight(fontEn, 'A');
        double fontHeightCn = GetFontHeight(fontCn, '你');
        // Degenerate heights fall back to 1.0 so the divisions below stay finite.
        if (fontHeightEn <= 0.000001) fontHeightEn = 1.0;
        if (fontHeightCn <= 0.000001) fontHeightCn = 1.0;

        double baseScaleY_En = heightCharPt / fontHeightEn;
        double baseScaleY_Cn = heightCharPt / fontHeightCn;

        double baseScaleX_En = baseScaleY_En * _WidthScale;
        double baseScaleX_Cn = baseScaleY_Cn * _WidthScale;

        double totalAdvance = 0;
        double currentY = 0;

        // "\r\n" is joined first, as the reversal below would turn it into "\n\r" and two breaks.
        string textContent = (GetEffectiveTextContent() ?? "").Replace("\r\n", "\n");
        // Reversal happens for ArcText or PathText with ReverseOrder, or for an arc with
        // _ArcReverse.
        bool shouldReverseText = this is ArcText arcText && arcText.ReverseOrder ||
                                 this is PathText pathText && pathText.ReverseOrder ||
                                 (_ArcEnabled && _ArcReverse);
        if (shouldReverseText)
        {
            char[] chars = textContent.ToCharArray();
            System.Array.Reverse(chars);
            textContent = new string(chars);
        }
        // Any lone '\r' left after reversal also becomes a line break.
        var normalizedTextContent = textContent.Replace("\r\n", "\n").Replace("\r", "\n");
        // 获取文本路径及其弧长度量
        GlyphSpacingRun globalMetrics = null;
        Adaptor3d_Curve pathAdaptor = GetPathAdaptor();
        bool pathTextMode = pathAdaptor != null;
        double currentPathLength = 0.0;
        double pathFitScale = 1.0;
        double pathEndSideBearingCompensation = 0.0;
        CurveMetric curveMetric = null;
        double[] segStarts = null;
        double[] segEnds = null;

        // First pass in path mode: the total advance of all glyphs on every line sizes and centres
        // the whole run on the one path.
        if (pathTextMode)
        {
            totalAdvance = 0;
            foreach (char ch in normalizedTextContent)
            {
                if (ch == '\n') continue;
                // Code points below 128 use the English font; all others use the Chinese font.
                bool isEnForMetrics = ch < 128;
                var metricsFont = isEnForMetrics ? fontEn : fontCn;
                double metricsScaleX = isEnForMetrics ? baseScaleX_En : baseScaleX_Cn;
                double metricsWidth = GetOrBuildGlyph(metricsFont, ch).Item1;
                // Empty or near-zero glyph widths count as 0.5 font units, so spaces still
                // advance. The same substitution is made in the line pass below.
                if (metricsWidth <= 0.01) metricsWidth = 0.5;
                double metricsUnitWidth = metricsWidth * metricsScaleX;
                double metricsAdvance = CurveGlyphAdvance(metricsUnitWidth, metricsUnitWidth + _TextSpacing);
                totalAdvance += metricsAdvance;
            }

            curveMetric = CreateCurveMetric(pathAdaptor);
            // For a run with at least one glyph, one spacing-only advance is subtracted when the
            // aligned glyph anchor applies to this open or closed path.
            if (UsesAlignedCurveGlyphAnchor(curveMetric.IsClosed) &&
                normalizedTextContent.Any(ch => ch != '\n'))
            {
                totalAdvance -= CurveGlyphAdvance(0.0, _TextSpacing);
            }

            // With glyph spacing, the run's width from per-glyph bounds and advances replaces the
            // summed total.
            if (UsesGlyphSpacing)
            {
                globalMetrics = new GlyphSpacingRun(
                    normalizedTextContent
                        .Where(ch => ch != '\n')
                        .Select(ch =>
                        {
                            bool isEn = ch < 128;
                            IxMilia.Shx.ShxFont font = isEn ? fontEn : fontCn;
                            (double advance, _) = GetOrBuildGlyph(font, ch);

                            // Side bearings are measured with each glyph's own X scale, as for
                            // straight text.
                            double visualBearingScale = isEn ? baseScaleX_En : baseScaleX_Cn;
                            var visualBounds = GetGlyphHorizontalBounds(
                                ch,
                                0.0,
                                0.0,
                                visualBearingScale,
                                visualBearingScale,
                                0.0,
                                false);

                            return new GlyphHorizontalExtent(
                                visualBounds.MinX,
                                visualBounds.MaxX,
                                advance);
                        }),
                    SpacingMode,
                    _TextSpacing);
                totalAdvance = globalMetrics.Width;
            }

            // May adjust totalAdvance by reference; the returned value is added to each glyph's
            // advance further down.
            pathEndSideBearingCompensation = AdjustCurveRunWidth(
                ref totalAdvance,
                normalizedTextContent.Count(ch => ch != '\n'),
                curveMetric.TotalLength);
            // The fit scale applies to X and Y of both fonts, so glyphs shrink uniformly, and the
            // start position is computed from the fitted width.
            pathFitScale = GetCurveTextFitScale(totalAdvance, curveMetric.TotalLength);
            baseScaleX_En *= pathFitScale;
            baseScaleY_En *= pathFitScale;
            baseScaleX_Cn *= pathFitScale;
            baseScaleY_Cn *= pathFitScale;
            currentPathLength = CalculateStartPathLength(
                curveMetric,
                totalAdvance * pathFitScale);

            // 尝试检测多段路径（BRepAdaptor_CompCurve 拼接）
            _TryGetSegmentLengths(pathAdaptor, curveMetric, out segStarts, out segEnds);
        }

        GlyphCurveRun curveRun = null;
        // When present, curveRun supplies each glyph's path length, X offset and advance, and the
        // segment-fit adjustment is skipped.
        if (globalMetrics != null)
        {
            // The run starts where the path layout places a run of its fitted width.
            curveRun = new GlyphCurveRun(
                this,
                globalMetrics,
                curveMetric.TotalLength,
                occupied => CalculateStartPathLength(curveMetric, occupied),
                segStarts,
                segEnds);
        }

        // In path mode currentPathLength is not reset per line, so later lines continue along the
        // same path. curveRunIndex counts across lines, while globalIndex restarts for each line.
        string[] lines = normalizedTextContent.Split('\n');
        int curveRunIndex = 0;
        currentY = 0;

        foreach (var line in lines)
        {
            double lineWidth = 0;
            int charCount = 0;
            // The straight width is the scaled widths plus spacing between glyphs. For example,
            // three glyphs 2 wide with spacing 0.5 give 7.
            if (!pathTextMode)
            {
                // 逐字符计算行宽
                foreach (char ch in line)
                {
                    if (ch == '\r') continue;
                    bool isEn = ch < 128;
                    var font = isEn ? fontEn : fontCn;
                    double scaleXBase = isEn ? baseScaleX_En : baseScaleX_Cn;

                    var (geoW, _) = GetOrBuildGlyph(font, ch);
                    if (geoW <= 0.01) geoW = 0.5;

                    double effectWidth = geoW * scaleXBase;
                    lineWidth += effectWidth;
                    charCount++;
                }

                if (charCount > 1)
                    lineWidth += (charCount - 1) * _TextSpacing;
            }

            GlyphSpacingRun lineSpacingRun = null;
            // With glyph spacing, the run's width and glyph count replace the simple sum.
            if (UsesGlyphSpacing && !pathTextMode)
            {
                lineSpacingRun = new GlyphSpacingRun(
                    line.Where(ch => ch != '\r').Select(ch =>
                    {
                        bool isEn = ch < 128;
                        IxMilia.Shx.ShxFont font = isEn ? fontEn : fontCn;
                        (double advance, _) = GetOrBuildGlyph(font, ch);
                        double visualBearingScale = isEn ? baseScaleX_En : baseScaleX_Cn;
                        var visualBounds = GetGlyphHorizontalBounds(
                            ch,
                            0.0,
                            0.0,
                            visualBearingScale,
                            visualBearingScale,
                            0.0,
                            false);

                        return new GlyphHorizontalExtent(
                            visualBounds.MinX,
                            visualBounds.MaxX,
                            advance);
                    }),
                    SpacingMode,
                    _TextSpacing);
                lineWidth = lineSpacingRun.Width;
                charCount = lineSpacingRun.Glyphs.Length;
            }

            double startX = 0;
            double unjustifiedWidth = 0.0;
            double distributeSpacing = 0.0;
            if (!pathTextMode)
            {
                // With a layout width, Distribute spreads the leftover over the gaps. For example,
                // a width of 20, a line of 14 and 4 glyphs give 2 per gap; Center and Right offset
                // the start instead.
                if (_LayoutWidth > 0.0)
                {
                    switch (_Justification)
                    {
                        case TextJustification.Center:
                            startX = (_LayoutWidth - lineWidth) / 2.0;
                            break;
                        case TextJustification.Right:
                            startX = _LayoutWidth - lineWidth;
                            break;
                        case TextJustification.Distribute:
                            if (charCount > 1)
                            {
                                distributeSpacing = (_LayoutWidth - lineWidth) / (charCount - 1);
                            }
                            break;
                        default:
                            startX = 0.0;
                            break;
                    }
                }
                else
                {
                    // Without a layout width, the line is anchored around x = 0.
                    switch (_Justification)
                    {
                        case TextJustification.Center:
                            startX = -lineWidth / 2.0;
                            break;
                        case TextJustification.Right:
                            startX = -lineWidth;
                            break;
                        default:
                            startX = 0.0;
                            break;
                    }
                }
            }

            double lineStartX = startX;
            // Keeps the line's start X as the underline's start.
            unjustifiedWidth = lineStartX;

            // The arc cursor scale is set per line and reset to 1.0 after the whole build.
            _CurArcCursorScale = (_ArcEnabled && !pathTextMode) ? _ArcCursorScale(lineWidth) : 1.0;
            int globalIndex = 0;

            foreach (char ch in line)
            {
                if (ch == '\r') continue;
                if (lineSpacingRun != null)
                {
                    // With a spacing run, each glyph's X comes from the run's origin plus the
                    // distribute gaps before it; this replaces the startX increments below.
                    startX = lineStartX + lineSpacingRun.Origins[globalIndex] +
                             globalIndex * distributeSpacing;
                }
                bool isEn = ch < 128;
                var font = isEn ? fontEn : fontCn;
                double scaleY = isEn ? baseScaleY_En : baseScaleY_Cn;
                double scaleX = isEn ? baseScaleX_En : baseScaleX_Cn;

                var cacheData = GetOrBuildGlyph(font, ch);
                double geoW = cacheData.Item1;

                if (geoW <= 0.01) geoW = 0.5;
                double effectAdvance = geoW * scaleX;

                // Spacing is multiplied by pathFitScale, which stays 1.0 outside path mode.
                double sizeWidth = effectAdvance + (_TextSpacing + distributeSpacing) * pathFitScale;
                if (pathTextMode)
                {
                    sizeWidth = CurveGlyphAdvance(effectAdvance, sizeWidth) +
                                pathEndSideBearingCompensation;
                }

                double glyphX, glyphY;
                bool arcMode = _ArcEnabled && !pathTextMode;
                // Path and arc glyphs are built at the origin and placed afterwards; straight
                // glyphs are built in place.
                if (pathTextMode || arcMode)
                {
                    glyphX = 0;
                    glyphY = 0;
                }
                else
                {
                    glyphX = startX;
                    glyphY = currentY;
                }

                // The run's values replace the computed path length, X offset and advance.
                if (curveRun != null)
                {
                    (currentPathLength, glyphX, effectAdvance) = curveRun.Place(curveRunIndex);
                }

                var glyphGeometry = cacheData.Item2;
                TELVIBEX.Occt.TopoDS_Compound glyphShape = new TELVIBEX.Occt.TopoDS_Compound();
                builder.MakeCompound(glyphShape);
                bool hasGeometry = false;

                foreach (var geo in glyphGeometry)
                {
                    foreach (var seg in geo)
                    {
                        if (seg is ShxGeoLine geoLine)
                        {
                            TELVIBEX.Occt.Pnt p1 = TransformShxPoint(geoLine.P1, glyphX, glyphY, scaleX, scaleY, shearFactor);
                            TELVIBEX.Occt.Pnt p2 = TransformShxPoint(geoLine.P2, glyphX, glyphY, scaleX, scaleY, shearFactor);
                            // Zero-length strokes are skipped.
                            if (p1.SquareDistance(p2) > 1e-10)
                            {
                                builder.Add(glyphShape, new BRepBuilderAPI_MakeEdge(p1, p2).Edge());
                                hasGeometry = true;
                            }
                        }
                        else if (seg is ShxGeoArc geoArc)
                        {
                            // The arc is made in font units around its centre in the XY plane,
                            // then transformed. Shear and unequal scaling need a general
                            // transform, which gp_GTrsf provides and a plain gp_Trsf cannot.
                            TELVIBEX.Occt.Pnt arcCenter = new TELVIBEX.Occt.Pnt(geoArc.Center.X, geoArc.Center.Y, 0);
                            Ax2 arcAxis = gp.XOY;
                            arcAxis.Location = arcCenter;
                            TopoDS_Edge arcEdge = new BRepBuilderAPI_MakeEdge(
                                    new gp_Circ(arcAxis, geoArc.Radius),
                                    geoArc.StartAngle,
                                    geoArc.EndAngle)
                                .Edge();

                            // 缩放、斜切与平移合成为一个仿射变换
                            var glyphTrsf = new gp_GTrsf();
                            // x' = scaleX·x + scaleY·shear·y + glyphX and y' = scaleY·y + glyphY,
                            // the same mapping as TransformShxPoint.
                            glyphTrsf.SetValue(1, 1, scaleX);
                            glyphTrsf.SetValue(1, 2, scaleY * shearFactor);
                            glyphTrsf.SetValue(1, 4, glyphX);
                            glyphTrsf.SetValue(2, 1, 0.0);
                            glyphTrsf.SetValue(2, 2, scaleY);
                            glyphTrsf.SetValue(2, 4, glyphY);
                            glyphTrsf.SetValue(3, 3, 1.0);

                            TopoDS_Shape arcShape = new BRepBuilderAPI_GTransform(arcEdge, glyphTrsf, true).Shape();
                            if (arcShape != null)
                            {
                                builder.Add(glyphShape, arcShape);
                                hasGeometry = true;
                            }
                        }
                    }
                }

                // Glyphs without geometry still advance the cursor, so spaces keep their width.
                if (hasGeometry)
                {
                    if (pathTextMode)
                    {
                        TopoDS_Shape finalGlyphShape = glyphShape;
                        // Mirroring is applied to the flat glyph before it is bent onto the curve.
                        if (IsMirrored || IsFlippedY)
                        {
                            TopoDS_Shape mirrored = MirrorShapeAroundCenter(glyphShape, IsMirrored, IsFlippedY);
                            if (mirrored != null)
                            {
                                finalGlyphShape = mirrored;
                            }
                        }

                        if (curveRun == null)
                        {
                            // Only without a GlyphCurveRun is the glyph pushed off segment joints
                            // here.
                            currentPathLength = _AdjustArcLenForSegmentFit(currentPathLength, effectAdvance, segStarts, segEnds);
                        }

                        TopoDS_Shape curvedShape = TransformToCurve(
                            finalGlyphShape,
                            pathAdaptor,
                            currentPathLength,
                            effectAdvance / 2.0,
                            currentArcLen,
                            curveMetric);
                        if (curvedShape != null)
                        {
                            builder.Add(result, curvedShape);
                        }

                        // The cursor advances after placement, so the adjustment above shifts all
                        // later glyphs too.
                        currentPathLength += sizeWidth;
                    }
                    else if (arcMode)
                    {
                        TopoDS_Shape arcShape = _PlaceOnArc(glyphShape, startX, currentY);
                        if (arcShape != null)
                        {
                            builder.Add(result, arcShape);
                        }

                        startX += sizeWidth;
                    }
                    else
                    {
                        builder.Add(result, glyphShape);

                        startX += sizeWidth;
                    }
                }
                else
                {
                    if (pathTextMode)
                    {
                        currentPathLength += sizeWidth;
                    }
                    else
                    {
                        startX += sizeWidth;
                    }
                }

                globalIndex++;
                curveRunIndex++;
            }

            // A text-cell underline is drawn as a separate edge so that it does
            // not rely on a particular SHX glyph's underscore advancing exactly
            // one cell width.
            if (_IsUnderline && !pathTextMode)
            {
                // With a spacing run, the end is the start plus the run width and the distribute
                // gaps. Otherwise the trailing spacing is removed from startX; for example, three
                // glyphs 2 wide with spacing 0.5 end at 7.5 - 0.5 = 7.
                double underlineEnd = startX;
                if (lineSpacingRun != null)
                    underlineEnd = lineStartX + lineSpacingRun.Width +
                                   Math.Max(0, charCount - 1) * distributeSpacing;
                else if (charCount > 0)
                    underlineEnd -= (_TextSpacing + distributeSpacing);

                // No underline is drawn for an empty or zero-length line.
                if (underlineEnd > unjustifiedWidth)
                {
                    // The underline sits 15% of the height below the baseline and is shifted by
                    // the shear at that depth, so it lines up with slanted glyphs.
                    double lineY = currentY - _SingleHeight * 0.15;
                    double lineShear = -_SingleHeight * 0.15 * shearFactor;
                    // On an arc the underline is bent like the glyphs, one edge per step.
                    TELVIBEX.Occt.Pnt2d[] underline = _ArcEnabled
                        ? _ArcUnderline(unjustifiedWidth + lineShear, underlineEnd + lineShear, lineY)
                        : [new(unjustifiedWidth + lineShear, lineY), new(underlineEnd + lineShear, lineY)];
                    // Consecutive points are joined by straight edges, giving one edge for a
                    // straight line and several along an arc.
                    for (int i = 1; i < underline.Length; i++)
                        builder.Add(result, new BRepBuilderAPI_MakeEdge(
                                new TELVIBEX.Occt.Pnt(underline[i - 1].X, underline[i - 1].Y, 0),
                                new TELVIBEX.Occt.Pnt(underline[i].X, underline[i].Y, 0))
                            .Edge());
                }
            }

            // Lines stack downward from y = 0.
            currentY -= GetLineAdvanceMm(_SingleHeight, _LineSpacing);
        }

        BRep = result;
        _CurArcCursorScale = 1.0;

        // BRep is assigned before the base build, which runs last.
        return base.MakeInternal(flags);
    }

    /// <summary>
    /// 从 FreeType 字形轮廓构建 Occt 线框（外轮廓 + 内部孔洞）
    /// </summary>
    private List<TopoDS_Wire> GenerateCharWires(FreeTypeNative.OutlineData outline, double startX, double startY, double scale, double? widthScale = null)
    {
        // Each contours entry is the last point index of one contour, and point coordinates are
        // 26.6 fixed point, hence the division by 64.
        var wires = new List<TopoDS_Wire>();
        var pts = outline.Points;
        var tags = outline.Tags;
        var contours = outline.Contours;
        int startIndex = 0;
        double shearFactor = Math.Tan(_ItalicAngle * Math.PI / 180.0);

        for (int c = 0; c < contours.Length; c++)
        {
            int endIndex = contours[c];
            int count = endIndex - startIndex + 1;

            TopoDS_Wire MakeWire(int startIdxRaw, int countLocal)
            {
                Pnt GetPnt(int idxRaw)
                {
                    // Indices wrap modulo the contour size, so looking past the last point returns
                    // to the contour's first point.
                    int idx = startIndex + idxRaw % count; // 循环环绕
                    FreeTypeNative.FT_Vector p = pts[idx];
                    double yRaw = p.y / 64.0 * scale;
                    double xRaw = p.x / 64.0 * scale;
                    // widthScale, or _Width when it is null, stretches X, and the slant is added
                    // in proportion to Y.
                    double rawX = xRaw * (widthScale ?? _Width) + yRaw * shearFactor;
                    double x = startX + rawX;
                    double y = startY + yRaw;
                    return new TELVIBEX.Occt.Pnt(x, y, 0);
                }

                // 获取点标记（最后 2 位表示标记）
                byte GetTag(int idxRaw) => (byte)(tags[startIndex + idxRaw % count] & 0x03);

                // Contours with fewer than two points produce no wire.
                if (countLocal < 2) return null;

                var edges = new List<TopoDS_Edge>();
                TELVIBEX.Occt.Pnt start;

                // 寻找起点：优先取曲线上的点，否则取中点
                int firstIdx = 0;
                // Start at the first on-curve point found at either end; if both are control
                // points, start at the implied on-point between them.
                if (GetTag(0) == FT_CURVE_TAG_ON) // On - Curve
                {
                    start = GetPnt(0);
                    firstIdx = 1;
                }
                else if (GetTag(countLocal - 1) == FT_CURVE_TAG_ON) // On - Curve
                {
                    start = GetPnt(countLocal - 1);
                    firstIdx = 0;
                }
                else
                {
                    // 都是控制点，取中点
                    var p1 = GetPnt(0);
                    var p2 = GetPnt(countLocal - 1);
                    start = new TELVIBEX.Occt.Pnt(((p1.X + p2.X) / 2), ((p1.Y + p2.Y) / 2), 0);
                    firstIdx = 0;
                }

                int idxStart = firstIdx;

                // countLocal steps from firstIdx, so the final wrapped index returns to the start
                // and closes the contour.
                for (int i = idxStart; i < countLocal + idxStart; i++)
                {
                    int currIdx = i;
                    byte currTag = GetTag(currIdx);
                    var currPnt = GetPnt(currIdx);

                    if (currTag == FT_CURVE_TAG_ON) // On：直线
                    {
                        if (!start.IsEqual(currPnt, 1e-6))
                        {
                            edges.Add(new BRepBuilderAPI_MakeEdge(start, currPnt).Edge());
                        }
                        start = currPnt;
                    }
                    else if (currTag == FT_CURVE_TAG_CONIC) // Control：二次样条
                    {
                        int nextIdx = i + 1;
                        // 取下一个点
                        byte nextTag = GetTag(nextIdx);
                        var nextPnt = GetPnt(nextIdx);

                        TELVIBEX.Occt.Pnt endP;
                        TELVIBEX.Occt.Pnt ctrlP = currPnt;
                        bool consumedNext = false;

                        // Two control points in a row imply an on-curve point at their midpoint,
                        // which ends this quadratic piece.
                        if (nextTag == FT_CURVE_TAG_ON) // Next is On
                        {
                            endP = nextPnt;
                            consumedNext = true; // 消费后续点
                        }
                        else // Next is also Control
                        {
                            // 取中点
                            endP = new TELVIBEX.Occt.Pnt(((currPnt.X + nextPnt.X) / 2), ((currPnt.Y + nextPnt.Y) / 2), 0);
                        }

                        try
                        {
                            var poles = new TColgp_Array1OfPnt(1, 3);
                            poles.SetValue(1, start);
                            poles.SetValue(2, ctrlP);
                            poles.SetValue(3, endP);

                            var curve = new TELVIBEX.Occt.Geom_BezierCurve(poles);
                            edges.Add(new BRepBuilderAPI_MakeEdge(curve).Edge());
                        }
                        catch
                        {
                            // If the Bezier cannot be built, a straight edge keeps the contour
                            // connected.
                            edges.Add(new BRepBuilderAPI_MakeEdge(start, endP).Edge());
                        }

                        start = endP;
                        if (consumedNext)
                        {
                            i++; // 跳过已消费的点
                        }
                    }
                    else // tag == 2 (Cubic)
                    {
                        // 三次控制点按直线处理
                        if (!start.IsEqual(currPnt, 1e-6))
                            edges.Add(new BRepBuilderAPI_MakeEdge(start, currPnt).Edge());
                        start = currPnt;
                        i++;
                    }
                }

                // A contour whose edges cannot be joined into a wire returns null and is dropped.
                if (edges.Count > 0)
                {
                    try
                    {
                        var w = new BRepBuilderAPI_MakeWire();
                        foreach (var edge in edges)
                        {
                            w.Add(edge);
                        }
                        if (w.IsDone())
                        {
                            return w.Wire();
                        }
                    }
                    catch
                    {
                        // 忽略无法连接成线框的轮廓
                    }
                }
                return null;
            }

            var wire = MakeWire(startIndex, count);
            if (wire != null) wires.Add(wire);

            // The next contour begins after this one's last index.
            startIndex = endIndex + 1;
        }

        return wires;
    }

    private IxMilia.Shx.ShxFont LoadFont(string path)
    {
        // A missing path or missing file yields null.
        if (string.IsNullOrEmpty(path)) return null;
        try
        {
            if (!System.IO.File.Exists(path)) return null;
            // The Lazy in _FontCache, using ExecutionAndPublication, makes concurrent callers for
            // one path share a single load.
            var lazy = _FontCache.GetOrAdd(
                path,
                fontPath => new Lazy<IxMilia.Shx.ShxFont>(
                    () => IxMilia.Shx.ShxFont.Load(fontPath),
                    LazyThreadSafetyMode.ExecutionAndPublication));
            return lazy.Value;
        }
        catch
        {
            // A failed load is removed from the cache, so a later call tries again.
            _FontCache.TryRemove(path, out _);
            return null;
        }
    }

    private double GetFontHeight(IxMilia.Shx.ShxFont font, char ch)
    {
        if (font == null) return 1.0;
        // The cache key is the Chinese font path when this is the same cached instance, otherwise
        // the English path.
        string fontPath = ReferenceEquals(font, LoadFont(_CnFontPath)) ? _CnFontPath : _EnFontPath;
        if (!string.IsNullOrEmpty(fontPath) &&
            _ShxFontHeightCache.TryGetValue((fontPath, ch), out double cachedHeight))
        {
            return cachedHeight;
        }

        // The height is the vertical extent of the glyph's strokes, with arcs counted by their
        // full circle's top and bottom.
        var geos = font.GetGlyphGeometries(ch).ToList();
        if (!geos.Any()) return 1.0;

        float minY = float.MaxValue;
        float maxY = float.MinValue;
        bool valid = false;

        foreach (var geo in geos)
        {
            foreach (var seg in geo)
            {
                if (seg is ShxGeoLine line)
                {
                    if (line.P1.Y < minY) minY = line.P1.Y;
                    if (line.P1.Y > maxY) maxY = line.P1.Y;
                    if (line.P2.Y < minY) minY = line.P2.Y;
                    if (line.P2.Y > maxY) maxY = line.P2.Y;
                    valid = true;
                }
                else if (seg is ShxGeoArc arc)
                {
                    float aTop = arc.Center.Y + arc.Radius;
                    float aBottom = arc.Center.Y - arc.Radius;
                    if (aBottom < minY) minY = aBottom;
                    if (aTop > maxY) maxY = aTop;
                    valid = true;
                }
            }
        }

        if (!valid) return 1.0;
        double h = Math.Abs(maxY - minY);
        // Extents not above MinScale are cached as 1.0.
        double result = h > MinScale ? h : 1.0;
        if (!string.IsNullOrEmpty(fontPath))
            _ShxFontHeightCache[(fontPath, ch)] = result;
        return result;
    }

    public void ApplyBoldSwitch(bool bold)
    {
        // Only the bold flag changes; the current italic state is passed through.
        ApplyPrimaryFontStyle(bold, _IsItalic);
    }

    private void ApplyAlignmentRotation(TextAlignment oldAlignment, TextAlignment newAlignment)
    {
        // Returns without change when there is no Body or the alignment does not change.
        if (Body == null) return;

        // Rotate around the visual center of the laid-out text bounds.
        if (oldAlignment == newAlignment) return;

        // The shape is built first if it is missing, since the pivot comes from its bounds.
        var shape = GetBRep();
        if (shape == null)
        {
            Make(MakeFlags.None);
            shape = GetBRep();
        }

        if (shape == null)
        {
            return;
        }

        Bnd_Box bounds = new Bnd_Box();
        try
        {
            // Uses exact bounds, falling back to the shape's own BoundingBox if that throws.
            BRepBndLib.Add(shape, bounds, true);
        }
        catch
        {
            bounds = shape.BoundingBox();
        }

        if (bounds.IsVoid())
        {
            return;
        }

        double minX = 0.0, minY = 0.0, minZ = 0.0, maxX = 0.0, maxY = 0.0, maxZ = 0.0;
        bounds.Get(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
        TELVIBEX.Occt.Pnt center = new TELVIBEX.Occt.Pnt((minX + maxX) / 2.0, (minY + maxY) / 2.0, (minZ + maxZ) / 2.0);

        // Which world point does that center correspond to right now?
        Trsf currentTrsf = Body.GetTransformation();
        TELVIBEX.Occt.Pnt currentWorldCenter = center.Transformed(currentTrsf);

        // Only Horizontal-to-Vertical and Vertical-to-Horizontal rotate; any other pair returns
        // below.
        double angle = 0.0;
        // Horizontal(Left) -> Vertical(Up): 90 degree clockwise => -90
        if (oldAlignment == TextAlignment.Horizontal && newAlignment == TextAlignment.Vertical)
        {
            angle = -90.0;
        }
        // Vertical(Up) -> Horizontal(Left): 90 degree counter-clockwise => +90
        else if (oldAlignment == TextAlignment.Vertical && newAlignment == TextAlignment.Horizontal)
        {
            angle = 90.0;
        }

        if (Math.Abs(angle) < 0.000001) return;

        // The same rotation is applied to Body.Rotation and used for the
        // center-pivot position math.
        Quaternion awayRotation = new Quaternion(TELVIBEX.Occt.Dir.DZ.ToVec(), angle.ToRad());
        Quaternion currentRot = Body.Rotation;
        // The new turn about Z is composed in front of the current rotation.
        Quaternion rotQuat = awayRotation.Multiplied(currentRot);

        // The position is chosen so that the rotated local centre lands on the same world point.
        // With identity rotation, a centre at (10, 0, 0) turned -90° maps to (0, -10, 0), so
        // Position becomes the world centre minus that vector.
        Trsf tempTrsf = new Trsf(rotQuat, Vec.Zero);
        TELVIBEX.Occt.Pnt newCenterDisplacement = center.Transformed(tempTrsf);

        Vec vecOriginToNewCenter = new Vec(TELVIBEX.Occt.Pnt.Origin, newCenterDisplacement);
        TELVIBEX.Occt.Pnt newWorldCenter = currentWorldCenter.Translated(vecOriginToNewCenter.Reversed());

        Body.Position = newWorldCenter;
        Body.Rotation = rotQuat;

        // Invalidate runs after both Position and Rotation are set.
        Invalidate();
    }

    /// <summary>
    /// 缓存闭合曲线的 Flip 计算结果；通过采样计算有向面积确定方向
    /// </summary>
    private bool GetFlipForClosedCurve(TELVIBEX.Occt.Adaptor3d_Curve curve)
    {
        // 检查是否与上次是同一条曲线
        if (curve == _CachedFlipCurve)
            return _CachedFlipForClosed;

        // The shoelace sum over 128 samples in the XY plane is positive for counterclockwise
        // curves, which then return true.
        double cFirst = curve.FirstParameter();
        double cLast = curve.LastParameter();
        const int sampleCount = 128; // 128 点
        double signedArea = 0.0;

        // 使用多段三角形面积总和
        var first = curve.Value(cFirst);
        var prev = first;
        for (int i = 1; i <= sampleCount; i++)
        {
            double tCurrent = cFirst + (cLast - cFirst) * i / sampleCount;
            var next = curve.Value(tCurrent);
            signedArea += (prev.X * next.Y - next.X * prev.Y);
            prev = next;
        }
        // 闭合
        signedArea += (prev.X * first.Y - first.X * prev.Y);

        _CachedFlipCurve = curve;
        _CachedFlipForClosed = signedArea > 0;
        return _CachedFlipForClosed;
    }
}
