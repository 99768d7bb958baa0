/*
 * Turns text into OCCT wire geometry from TrueType glyph outlines read through FreeType. Each
 * character is matched to a face, which is the configured font or, if that lacks the character, a
 * system fallback font. Its outline comes from a disk cache or is loaded from the face under a
 * lock, then is scaled and emitted as wires. GenerateRawTextCompound runs line layout,
 * justification and underlining, and places glyphs straight, on an arc or along a path curve,
 * where TransformToCurve positions each glyph by arc length. A second route flattens outlines into
 * polylines by sampling quadratic and cubic Béziers, and keeps them in a static cache with a
 * capacity limit and oldest-first eviction. That cache is dropped when FreeTypeFontCache
 * invalidates a face.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxMilia.Shx;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// A text annotation shape.
    /// </summary>
    public partial class Text : Shape2D, IEngravable, IResizableShape, IDisplay2DProvider, IDisplayPoint2DProvider
    {
        /// <summary>
        /// Runs once per type, so every FaceInvalidated event from the shared font cache reaches
        /// ClearGlyphPolylineCache, and polylines built from an invalidated face are not reused.
        /// </summary>
        static Text()
        {
            FreeTypeFontCache.FaceInvalidated += ClearGlyphPolylineCache;
        }

        /// <summary>
        /// Not cached here: each read calls the registry again.
        /// </summary>
        public List<TimePresetItem> AvailablePresets => TimeFormatRegistry.GetPresets();

        /// <summary>
        /// Reference pixel height the FreeType faces are sized to before loading outlines.
        /// </summary>
        private static uint _GlyphRefPixelHeight => 118110u;

        /// <summary>
        /// Body font fallback: when the configured TTF lacks a glyph for a character,
        /// a system Chinese font is used so the character still renders.
        /// </summary>
        private static string? _ResolveFallbackFontPath()
        {
            try
            {
                // An empty Fonts folder path means there is nowhere to look, so the method reports
                // no fallback.
                string fontsDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Fonts);
                if (string.IsNullOrEmpty(fontsDir)) return null;
                // Prefer Microsoft YaHei, then SimSun, then SimHei.
                string[] candidates = { "msyh.ttc", "msyh.ttf", "msyhl.ttc", "simsun.ttc", "simsun.ttf", "simhei.ttf" };
                // The array order decides priority: the first file that exists wins, so if both
                // msyh.ttc and simsun.ttc are present, msyh.ttc is returned.
                foreach (string candidate in candidates)
                {
                    string full = Path.Combine(fontsDir, candidate);
                    if (File.Exists(full)) return full;
                }
            }
            catch { /* fall through to null; no fallback is a graceful degradation */ }
            return null;
        }

        /// <summary>
        /// Pick the (face, fontPath) for <c>ch</c>. Uses the main face if it has the
        /// char in its cmap; otherwise falls back to the system font, sized to the
        /// reference pixel height. Returns false when neither face holds the glyph.
        /// </summary>
        internal static bool ResolveGlyphFace(
            string? mainFontPath, nint mainFace,
            char ch,
            out nint useFace, out string? useFontPath)
        {
            // Primary.
            useFace = mainFace;
            // The outputs start as the main pair, so callers get defined values even when the
            // method returns false.
            useFontPath = mainFontPath;
            // A zero main face returns false at once, without trying the fallback.
            if (mainFace == IntPtr.Zero) return false;
            if (FreeTypeNative.FaceHasChar(mainFace, ch)) return true;

            // System YaHei — last resort for glyphs missing from the configured family.
            string? fbPath = _FallbackFontPath;
            // There is no point trying the fallback when none was found, or when it is the same
            // file as the main font (compared case-insensitively), because that face has already
            // failed the cmap check.
            if (string.IsNullOrEmpty(fbPath) || string.Equals(fbPath, mainFontPath, StringComparison.OrdinalIgnoreCase))
                return false;
            nint fbFace = FreeTypeFontCache.GetFace(fbPath);
            if (fbFace == IntPtr.Zero || !FreeTypeNative.FaceHasChar(fbFace, ch))
                return false;
            // Pixel sizing is applied only once the fallback is chosen, so its outlines are
            // produced at the same reference height as the main face, which
            // GenerateRawTextCompound sizes the same way.
            FreeTypeFontCache.SetPixelSizesIfNeeded(fbPath, 0, _GlyphRefPixelHeight);
            useFace = fbFace;
            useFontPath = fbPath;
            return true;
        }

        /// <summary>
        /// Reads the outline from the glyph outline disk cache, otherwise loads it with
        /// <see cref="FreeTypeNative.TryLoadCharAndGetOutline"/> under a single lock so
        /// concurrent FreeType calls on the shared face never interleave.
        /// </summary>
        private static bool _LoadOutlineCached(
            IntPtr facePtr, string? fontPath, char ch, out FreeTypeNative.OutlineData? outline)
        {
            // A UTF-16 char is used directly as the code point, so a character outside the BMP
            // arrives here as two separate surrogate values.
            uint codepoint = (uint)ch;
            if (Auxiliary.GlyphOutlineDiskCache.TryGet(fontPath, codepoint, out outline))
                return true;

            // Checked once without the lock for speed, then again inside it, because another
            // thread may have stored the outline while this one waited.
            lock (_GlyphBuildLock)
            {
                if (Auxiliary.GlyphOutlineDiskCache.TryGet(fontPath, codepoint, out outline))
                    return true;
                // A failed load stores nothing, so a later call for the same character tries
                // FreeType again.
                if (!FreeTypeNative.TryLoadCharAndGetOutline(facePtr, ch, out outline))
                    return false;
                Auxiliary.GlyphOutlineDiskCache.Put(fontPath, codepoint, outline);
                return true;
            }
        }

        /// <summary>
        /// Maps a glyph shape onto the path curve at the given arc length, offset
        /// sideways from the curve and oriented along its tangent.
        /// </summary>
        private TopoDS_Shape TransformToCurve(
            TopoDS_Shape charShape, Adaptor3d_Curve curve,
            double baseArcLen, double charHalfWidth, double offset, CurveMetric metric)
        {
            // Callers treat a null result as a glyph that cannot be placed and simply do not add
            // it.
            if (charShape == null || curve == null || metric == null) return null;

            double totalLength = metric.TotalLength;
            // The arc length targets the glyph's center, e.g. a base of 10 and a half width of 2
            // give 12.
            double arcLen = baseArcLen + charHalfWidth;
            double firstParam = curve.FirstParameter();
            double lastParam = curve.LastParameter();
            // Closed or periodic curves wrap lengths around; open curves instead clamp to an end
            // and extrapolate.
            bool isClosed = curve.IsClosed() || curve.IsPeriodic();
            double param = 0;
            double overrun = 0;
            // A curve of near-zero length cannot be parameterized by length, so nothing is placed.
            if (totalLength <= 1e-9) return null;

            if (isClosed)
            {
                arcLen = WrapClosedTextLength(arcLen, totalLength);
                param = metric.GetParameterAtLength(arcLen);
            }
            else if (arcLen < 0)
            {
                param = firstParam;
                // The glyph sits at the start parameter, and overrun records the distance before
                // it, e.g. an arcLen of -3 gives an overrun of 3.
                overrun = -arcLen;
            }
            else if (arcLen > totalLength)
            {
                param = lastParam;
                // Past the end, e.g. arcLen 105 on a curve of length 100 gives an overrun of 5
                // from the last parameter.
                overrun = arcLen - totalLength;
            }
            else
            {
                param = metric.GetParameterAtLength(arcLen);
            }

            var origin = default(Pnt);
            var tangent = default(Vec);
            // D1 fills in both the point and the first derivative; the derivative's direction
            // becomes the glyph's reading direction.
            curve.D1(param, ref origin, ref tangent);

            // Beyond the ends of an open curve, continue along the end tangent.
            if (!isClosed && overrun > 1e-9 && tangent.Magnitude() > 1e-9)
            {
                var tangentDir = new Dir(tangent);
                var step = new Vec(tangentDir.ToXYZ());
                // The sign picks the direction: a negative arcLen moves backward along the start
                // tangent by the overrun, and a positive one moves forward past the end.
                origin.Translate(step.Scaled(arcLen < 0 ? -overrun : overrun));
            }

            // A vanishing tangent cannot define an orientation frame, so the glyph is dropped.
            if (tangent.Magnitude() <= 1e-6) return null;

            var xDir = new Dir(tangent);
            var xVec = new Vec(xDir.X, xDir.Y, xDir.Z);
            // Closed curves may flip the plane normal according to GetFlipForClosedCurve;
            // ReverseDirection then negates whichever normal resulted, so the two together cancel
            // out.
            bool flip = isClosed && GetFlipForClosedCurve(curve);
            var normal = new Dir(0, 0, 1);
            if (flip) normal = new Dir(0, 0, -1);
            if (ReverseDirection) normal = new Dir(-normal.X, -normal.Y, -normal.Z);
            var normalVec = new Vec(normal.X, normal.Y, normal.Z);
            // Side direction is tangent × normal. With tangent +X and normal +Z this is
            // (1,0,0)×(0,0,1) = (0,-1,0), so a positive offset moves the glyph toward -Y.
            var sideVec = xVec.Crossed(normalVec);

            var charAxis = xDir;
            double baselineShift = 0;
            // Only PathText and ArcText may swap in their own character axis and receive a
            // baseline shift; other Text instances keep the tangent as the axis.
            if (this is PathText || this is ArcText)
            {
                if (TryGetCurveCharacterAxis(out double axisX, out double axisY))
                    charAxis = new Dir(axisX, axisY, 0);
                baselineShift = GetPathBaselineShift(
                    this, charShape, charAxis.X, charAxis.Y, normal.Z, sideVec.X, sideVec.Y,
                    UsesAlignedCurveGlyphAnchor(isClosed) ? charHalfWidth : 0);
            }

            // The path distance and the baseline shift combine into a single sideways move, which
            // is skipped when it is negligible.
            if (Math.Abs(offset + baselineShift) > 1e-6)
                origin.Translate(sideVec.Scaled(offset + baselineShift));

            // With aligned anchors the arc length points at the glyph's center, so the origin is
            // moved back half a width along the axis to where the glyph's local origin belongs.
            if (UsesAlignedCurveGlyphAnchor(isClosed))
            {
                var axisVec = new Vec(charAxis.X, charAxis.Y, charAxis.Z);
                origin.Translate(axisVec.Scaled(-charHalfWidth));
            }

            // The target frame has its origin on the curve, Z along the chosen normal and X along
            // the character axis; the source is the world XY frame the glyph was drawn in. The
            // copy flag gives a new shape instead of reusing the input's geometry.
            var target = new Ax3(new Ax2(origin, normal, charAxis));
            var source = new Ax3(new Ax2(new Pnt(0, 0, 0), new Dir(0, 0, 1), new Dir(1, 0, 0)));
            var trsf = default(Trsf);
            trsf.SetTransformation(target, source);
            return new BRepBuilderAPI_Transform(charShape, trsf, true).Shape();
        }

        /// <summary>
        /// Builds the text's glyph compound from the TrueType outlines: line layout,
        /// justification, underline, and arc or path placement. Returns null when the
        /// text, font or face is missing, or when building fails.
        /// </summary>
        protected TELVIBEX.Occt.TopoDS_Shape GenerateRawTextCompound(
            double? overrideHeight = null,
            double? overrideWidthScale = null,
            string? overrideText = null)
        {
            // An override text replaces the shape's own content; empty text produces no geometry.
            string text = overrideText ?? GetEffectiveTextContent();
            if (string.IsNullOrEmpty(text)) return null;
            // A missing font file ends the call before any FreeType work is done.
            if (!File.Exists(_FontPath)) return null;

            // Override height and width scale let callers build at a size other than the stored
            // one without changing the shape.
            double h = overrideHeight ?? _Height;
            double wScale = overrideWidthScale ?? _Width;

            // Hollow and jump text are built by their own path.
            if (_HollowText || UsesTextJump)
                return BuildHollowTextShape(h, wScale, text);

            // Every placed glyph and underline goes into this one compound, which is the return
            // value.
            var builder = new BRep_Builder();
            var rawCompound = new TopoDS_Compound();
            builder.MakeCompound(rawCompound);

            // Arc / Reverse Text order
            string stringToDraw = text;
            
            // Reversing the whole string also reverses line order and turns "\r\n" into "\n\r";
            // e.g. "AB\nC" draws as "C\nBA", and the later removal of '\r' keeps the split clean.
            bool isArcTextMode = false;
            if (this is ArcText aText && (aText.ReverseOrder)) isArcTextMode = true;
            if (this is PathText pText && pText.ReverseOrder) isArcTextMode = true;

            if (isArcTextMode || _ArcEnabled && _ArcReverse)
            {
                var charArr = stringToDraw.ToCharArray();
                Array.Reverse(charArr);
                stringToDraw = new string(charArr);
            }

            // Path-attached text when a path curve is available.
            var pathAdaptorEarly = GetPathAdaptor();
            // Any non-null path adaptor switches the whole call into path mode; there, glyphs are
            // placed by arc length only, so line breaks do not restart the path position.
            bool isPathTextMode = pathAdaptorEarly != null;

            CurveMetric curveMetricEarly = null;
            double[] curveSegLengthsEarly = null, curveSegUsEarly = null;
            // This per-call cache serves the measuring and drawing passes so each character is
            // resolved and loaded once. Characters that fail to resolve are never stored, so they
            // are retried in each pass and skipped each time.
            var glyphCache = new Dictionary<char, FreeTypeNative.OutlineData?>();

            try
            {
                string? sourceFontPath = _FontPath;
                nint facePtr = FreeTypeFontCache.GetFace(sourceFontPath);
                // A zero face pointer from the shared cache means the font cannot be used, and the
                // call yields null.
                if (facePtr == IntPtr.Zero) return null;

                uint pixelHeight = _GlyphRefPixelHeight;
                // The face is sized to the reference pixel height before the cap-height query, so
                // the factor and the outlines share one scale.
                FreeTypeFontCache.SetPixelSizesIfNeeded(sourceFontPath, 0, pixelHeight);

                double capCurve = FreeTypeFontCache.GetCapHeightFactor(sourceFontPath, facePtr, pixelHeight);
                // Scale grows in proportion to the requested height: e.g. doubling h doubles
                // targetScaleCurve and every glyph advance derived from curveLayoutScale.
                double targetScaleCurve = h / _GlyphReferenceHeightMm * capCurve;
                double curveLayoutScale = 0.08466666666666667 * targetScaleCurve;

                // This branch returns its own result, so none of the layout, reversal handling or
                // underline code below applies to it.
                if (UsesGlyphSpacing && isPathTextMode)
                {
                    return BuildSpacedNativeTtfCurve(
                        stringToDraw, facePtr, curveLayoutScale, wScale, pathAdaptorEarly);
                }

                double startPathLengthCurve = 0;
                double fitArcScale = 1.0; // Whole-run fit; compresses glyph advances.
                double curveLineWidthFit = 0;
                double distanceFromPath = GetDistanceFromPath();
                // The measuring pass covers the whole string across all lines, with '\r' and '\n'
                // skipped, because path text is laid out as one continuous run.
                if (isPathTextMode)
                {
                    double totalRawCurveWidth = 0;
                    double rawAdvanceSumCurve = 0;
                    double lastCurveGlyphAdvanceOverhang = 0;
                    int rawGlyphCurve = 0;
                    foreach (char ch in stringToDraw)
                    {
                        if (ch == '\r' || ch == '\n') continue;

                        if (!glyphCache.TryGetValue(ch, out var outline))
                        {
                            if (!ResolveTextGlyphFace(
                                    sourceFontPath, facePtr, ch,
                                    out nint glyphFace, out string glyphFontPath)
                                || !_LoadOutlineCached(glyphFace, glyphFontPath, ch, out outline))
                                continue;
                            glyphCache[ch] = outline;
                        }

                        // AdvanceX is in 26.6 fixed point, so dividing by 64 gives pixels, e.g.
                        // 640 becomes 10, before layout and width scaling.
                        double glyphWidthCurve = outline!.AdvanceX / 64.0 * curveLayoutScale * wScale;
                        // Character spacing is added after every glyph, including the last one.
                        totalRawCurveWidth += glyphWidthCurve + _CharSpacing;
                        double metricWidthCurve = CurveGlyphAdvance(
                            glyphWidthCurve,
                            _ApplySpacingMode(glyphWidthCurve, 0));
                        rawGlyphCurve++;
                        rawAdvanceSumCurve += metricWidthCurve;
                        // Aligned anchors drop the last glyph's trailing gap.
                        lastCurveGlyphAdvanceOverhang = metricWidthCurve - glyphWidthCurve;
                    }
                    curveMetricEarly = CreateCurveMetric(pathAdaptorEarly);
                    // With aligned anchors the width becomes the sum of the adjusted advances,
                    // minus the last glyph's extra beyond its own width.
                    if (UsesAlignedCurveGlyphAnchor(curveMetricEarly.IsClosed))
                        totalRawCurveWidth = rawAdvanceSumCurve - lastCurveGlyphAdvanceOverhang;
                    // AdjustCurveRunWidth may change the total through ref, and its return value
                    // is added to every glyph's advance in the drawing pass.
                    curveLineWidthFit = AdjustCurveRunWidth(
                        ref totalRawCurveWidth, rawGlyphCurve, curveMetricEarly.TotalLength);
                    // The fit scale is multiplied into curveLayoutScale, so in the drawing pass
                    // both glyph size and advance are compressed by it.
                    fitArcScale = GetCurveTextFitScale(rawAdvanceSumCurve, curveMetricEarly.TotalLength);
                    // Compress text along the path by the uniform fit scale.
                    curveLayoutScale *= fitArcScale;
                    startPathLengthCurve = CalculateStartPathLength(curveMetricEarly, totalRawCurveWidth * fitArcScale);
                    // The segment lengths feed _AdjustArcLenForSegmentFit, which adjusts each
                    // glyph's start length before placement.
                    _TryGetSegmentLengths(pathAdaptorEarly, curveMetricEarly, out curveSegLengthsEarly, out curveSegUsEarly);
                }

                double cursorXCurve = 0;
                double cursorYCurve = 0;
                // The line advance derives from the height and the line spacing setting; the
                // cursor drops by it after every line.
                double lineAdvCurve = GetLineAdvanceMm(h, _LineSpacing * 0.05);
                // Italic angle goes from degrees to a slope, e.g. 15° gives about 0.268, used for
                // measuring glyph runs and slanting the underline's ends.
                double tanItCurve = Math.Tan(_ItalicAngle * Math.PI / 180.0);

                // Removing '\r' first means CRLF and reversed LF-CR endings both split into the
                // same lines.
                foreach (string line in stringToDraw.Replace("\r", "").Split('\n'))
                {
                    double lineWidth = 0;
                    int charCount = 0;
                    // For straight and arc text the line width is the sum of advances plus the
                    // gaps between glyphs, e.g. three glyphs of width 5 with spacing 1 give 15 + 2
                    // = 17. Unresolvable characters add neither width nor a gap.
                    if (!isPathTextMode)
                    {
                        foreach (char ch in line)
                        {
                            if (!glyphCache.TryGetValue(ch, out var outline))
                            {
                                if (!ResolveTextGlyphFace(
                                        sourceFontPath, facePtr, ch,
                                        out nint glyphFace, out string glyphFontPath)
                                    || !_LoadOutlineCached(glyphFace, glyphFontPath, ch, out outline))
                                    continue;
                                glyphCache[ch] = outline;
                            }
                            double gw = outline!.AdvanceX / 64.0 * curveLayoutScale * wScale;
                            lineWidth += gw;
                            charCount++;
                        }
                        if (charCount > 1)
                        {
                            lineWidth += (charCount - 1) * _CharSpacing;
                        }
                    }

                    // With glyph spacing the measured run replaces both the width and the count
                    // computed above.
                    GlyphSpacingRun? fontSpacingRun = (UsesGlyphSpacing && !isPathTextMode)
                        ? MeasureTtfGlyphRun(line, facePtr, curveLayoutScale, wScale, tanItCurve, _CharSpacing)
                        : null;
                    int fontSpacingIndex = 0;
                    if (fontSpacingRun != null)
                    {
                        lineWidth = fontSpacingRun.Width;
                        charCount = fontSpacingRun.Glyphs.Length;
                    }

                    double deltaXCurve = 0;
                    double deltaYCurve = 0;
                    if (!isPathTextMode)
                    {
                        if (_LayoutWidth > 0)
                        {
                            switch (_Justification)
                            {
                                case TextJustification.Center:
                                    deltaXCurve = (_LayoutWidth - lineWidth) / 2.0;
                                    break;
                                case TextJustification.Right:
                                    deltaXCurve = _LayoutWidth - lineWidth;
                                    break;
                                case TextJustification.Distribute:
                                    if (charCount > 1)
                                    {
                                        deltaYCurve = (_LayoutWidth - lineWidth) / (charCount - 1);
                                    }
                                    break;
                                default:
                                    deltaXCurve = 0;
                                    break;
                            }
                        }
                        else
                        {
                            // Without a layout box, alignment is relative to the insertion point,
                            // e.g. a line of 40 starts at -20 when centered and at -40 when
                            // right-aligned.
                            switch (_Justification)
                            {
                                case TextJustification.Center:
                                    deltaXCurve = -lineWidth / 2.0;
                                    break;
                                case TextJustification.Right:
                                    deltaXCurve = -lineWidth;
                                    break;
                                default:
                                    deltaXCurve = 0;
                                    break;
                            }
                        }
                    }

                    cursorXCurve = deltaXCurve;
                    double xOffset = cursorXCurve;

                    // Arc text uses its own cursor scale for this line.
                    _CurArcCursorScale = (_ArcEnabled && !isPathTextMode)
                        ? _ArcCursorScale(lineWidth)
                        : 1.0;

                    foreach (char ch in line)
                    {
                        if (!glyphCache.TryGetValue(ch, out var outline))
                        {
                            if (!ResolveTextGlyphFace(
                                    sourceFontPath, facePtr, ch,
                                    out nint glyphFace, out string glyphFontPath)
                                || !_LoadOutlineCached(glyphFace, glyphFontPath, ch, out outline))
                                continue;
                            glyphCache[ch] = outline;
                        }
                        // In path mode curveLayoutScale already includes the fit scale, so gw is
                        // the compressed width.
                        double gw = outline!.AdvanceX / 64.0 * curveLayoutScale * wScale;

                        if (fontSpacingRun != null)
                        {
                            // The glyph's start is the line offset plus its measured run origin
                            // plus one Distribute gap per preceding glyph.
                            xOffset = deltaXCurve + fontSpacingRun.Origins[fontSpacingIndex]
                                + fontSpacingIndex * deltaYCurve;
                            fontSpacingIndex++;
                        }

                        // The spacing mode sees the width before fit compression, and the result
                        // is compressed again. Outside path mode fitArcScale is 1, so this reduces
                        // to _ApplySpacingMode(gw, deltaYCurve).
                        double metricWidth = _ApplySpacingMode(gw / fitArcScale, deltaYCurve) * fitArcScale;
                        if (isPathTextMode)
                        {
                            metricWidth = CurveGlyphAdvance(gw, metricWidth) + curveLineWidthFit;
                        }

                        // Path and arc glyphs are built at the local origin because a transform
                        // places them afterward; straight text has its cursor position built into
                        // the wires.
                        double glyphXOffset = (isPathTextMode || (_ArcEnabled && !isPathTextMode)) ? 0.0 : xOffset;
                        double glyphYOffset = (isPathTextMode || (_ArcEnabled && !isPathTextMode)) ? 0.0 : cursorYCurve;

                        var drawWiresCurve = GenerateCharWires(
                            outline,
                            glyphXOffset,
                            glyphYOffset,
                            curveLayoutScale,
                            UsesGlyphSpacing ? wScale : (double?)null);
                        // Glyphs that yield no wires, such as a space, still advance the cursor in
                        // the else branch below.
                        if (drawWiresCurve != null && drawWiresCurve.Count > 0)
                        {
                            if (isPathTextMode)
                            {
                                var charShapeCurve = new TopoDS_Compound();
                                builder.MakeCompound(charShapeCurve);
                                foreach (var w in drawWiresCurve)
                                    builder.Add(charShapeCurve, w);

                                TopoDS_Shape charFinalForDrawCurve = charShapeCurve;
                                // Mirror/flip acts on the glyph in local (pre-curve)
                                // space BEFORE TransformToCurve maps it onto the path —
                                // so the flip mirrors the glyph shape, not the glyph
                                // position along the curve. The bbox center is
                                // mirror-invariant, so the glyph stays put on the path.
                                if (IsMirrored || IsFlippedY)
                                {
                                    var mirrored = MirrorShapeAroundCenter(charShapeCurve, IsMirrored, IsFlippedY);
                                    if (mirrored != null) charFinalForDrawCurve = mirrored;
                                }

                                // The start length is refined for the path's segments before
                                // placement, and the adjusted value carries forward to the next
                                // glyph.
                                startPathLengthCurve = _AdjustArcLenForSegmentFit(
                                    startPathLengthCurve, gw,
                                    curveSegLengthsEarly, curveSegUsEarly);
                                var rotatedWiresCurve = TransformToCurve(
                                    charFinalForDrawCurve, pathAdaptorEarly,
                                    startPathLengthCurve, gw / 2.0, distanceFromPath, curveMetricEarly);
                                if (rotatedWiresCurve != null) builder.Add(rawCompound, rotatedWiresCurve);

                                startPathLengthCurve += metricWidth;
                            }
                            else if (_ArcEnabled)
                            {
                                var charShape = new TopoDS_Compound();
                                builder.MakeCompound(charShape);
                                foreach (var w in drawWiresCurve)
                                    builder.Add(charShape, w);

                                // The glyph is built at the origin and then moved onto the arc
                                // from the line's x cursor and y position; a null placement is
                                // dropped, but the cursor still advances.
                                var placedWire = _PlaceOnArc(charShape, xOffset, cursorYCurve);
                                if (placedWire != null) builder.Add(rawCompound, placedWire);
                                xOffset += metricWidth;
                            }
                            else
                            {
                                foreach (var w in drawWiresCurve)
                                    builder.Add(rawCompound, w);
                                xOffset += metricWidth;
                            }
                        }
                        else
                        {
                            if (isPathTextMode)
                            {
                                startPathLengthCurve += metricWidth;
                            }
                            else
                            {
                                xOffset += metricWidth;
                            }
                        }
                    }

                    if (_IsUnderline && !isPathTextMode)
                    {
                        // The underline ends at the line start plus the run width plus the
                        // Distribute gaps; otherwise it ends at the final cursor.
                        double lineWidthVal = fontSpacingRun != null
                            ? deltaXCurve + fontSpacingRun.Width
                                + Math.Max(0, charCount - 1) * deltaYCurve
                            : xOffset;
                        // The cursor includes the spacing and gap after the last glyph, so these
                        // are removed, e.g. a cursor at 18 with spacing 1 ends the underline at
                        // 17.
                        if (fontSpacingRun == null && charCount > 0) lineWidthVal -= (_CharSpacing + deltaYCurve);
                        // A line with no measurable extent past its start gets no underline.
                        if (lineWidthVal > deltaXCurve)
                        {
                            // The underline sits 0.15 h below the line's baseline and both ends
                            // shift by that drop times the italic slope, e.g. h 10 at 15° shifts
                            // them by about -0.40.
                            double underlineYCurve = cursorYCurve - (h * 0.15);
                            
                            double deltaTanItCurve = - (h * 0.15) * tanItCurve;
                            
                            // Anchor on deltaXCurve (the line start), so the underline
                            // spans the line from its own start.
                            // On an arc the underline is bent like the glyphs, one edge per step.
                            TELVIBEX.Occt.Pnt2d[] underlineCurve = _ArcEnabled
                                ? _ArcUnderline(deltaXCurve + deltaTanItCurve, lineWidthVal + deltaTanItCurve, underlineYCurve)
                                : [new(deltaXCurve + deltaTanItCurve, underlineYCurve), new(lineWidthVal + deltaTanItCurve, underlineYCurve)];
                            var wireUnderlineCurve = new BRepBuilderAPI_MakeWire();
                            // One edge is added per consecutive pair of points, so a straight
                            // underline is a single edge and an arc underline follows the arc in
                            // steps.
                            for (int i = 1; i < underlineCurve.Length; i++)
                                wireUnderlineCurve.Add(new BRepBuilderAPI_MakeEdge(
                                    new Pnt(underlineCurve[i - 1].X, underlineCurve[i - 1].Y, 0),
                                    new Pnt(underlineCurve[i].X, underlineCurve[i].Y, 0)).Edge());
                            builder.Add(rawCompound, wireUnderlineCurve.Wire());
                        }
                    }
                    // The cursor drops in every mode, though path glyphs are built with y 0 and do
                    // not use it.
                    cursorYCurve -= lineAdvCurve;
                }
            }
            catch (Exception)
            {
                // Any failure while building yields null, and the arc cursor scale is restored
                // just as on success.
                _CurArcCursorScale = 1.0;
                return null;
            }
            _CurArcCursorScale = 1.0;

            return rawCompound;
        }

        /// <summary>
        /// Mirrors a shape about its bounding-box center: <paramref name="mirrorX"/>
        /// across the plane normal to X, <paramref name="mirrorY"/> across the plane
        /// normal to Y.
        /// </summary>
        private TELVIBEX.Occt.TopoDS_Shape MirrorShapeAroundCenter(TELVIBEX.Occt.TopoDS_Shape shape, bool mirrorX, bool mirrorY)
        {
            if (shape == null) return null;
            // With no mirroring requested the same shape instance is returned.
            if (!mirrorX && !mirrorY) return shape;

            var box = new Bnd_Box();
            BRepBndLib.Add(shape, box);
            // An empty bounding box has no center, so the shape is returned unchanged.
            if (box.IsVoid()) return shape;

            double xmin = 0, ymin = 0, zmin = 0, xmax = 0, ymax = 0, zmax = 0;
            box.Get(ref xmin, ref ymin, ref zmin,
                    ref xmax, ref ymax, ref zmax);

            // Only X and Y centers matter; both mirror planes pass through (cx, cy, 0).
            double cx = (xmin + xmax) / 2.0;
            double cy = (ymin + ymax) / 2.0;

            var result = shape;

            if (mirrorX)
            {
                var trsfMirror = new Trsf();
                // The plane through the center with an X normal maps x to 2·cx − x, e.g. cx 5
                // sends x 2 to 8.
                trsfMirror.SetMirror(new Ax2(new Pnt(cx, cy, 0), new Dir(1, 0, 0)));
                result = new BRepBuilderAPI_Transform(result, trsfMirror, true).Shape();
            }

            if (mirrorY)
            {
                var trsfMirror = new Trsf();
                trsfMirror.SetMirror(new Ax2(new Pnt(cx, cy, 0), new Dir(0, 1, 0)));
                // Applied after the X mirror; a mirror about the center keeps the box center in
                // place, so reusing cx and cy stays correct.
                result = new BRepBuilderAPI_Transform(result, trsfMirror, true).Shape();
            }

            return result;
        }

        /// <summary>Current number of cached glyph polyline entries (diagnostic).</summary>
        public static int GlyphPolylineCacheCount => _GlyphPolylineCache.Count;

        /// <summary>
        /// Invalidate cached glyph polylines. <paramref name="fontPath"/> may match a cache
        /// key's font path, its secondary font path, or the cached glyph's source font.
        /// Null clears the whole cache.
        /// </summary>
        public static void ClearGlyphPolylineCache(string? fontPath = null)
        {
            // A null or empty path clears both the polylines and the insertion-order queue under
            // the build lock.
            if (string.IsNullOrEmpty(fontPath))
            {
                lock (_GlyphPolylineBuildLock)
                {
                    _GlyphPolylineCache.Clear();
                    _GlyphPolylineInsertOrder.Clear();
                }
                return;
            }

            // Keys are collected first and removed afterward, so the dictionary is not modified
            // while its keys are being enumerated.
            var keysToDrop = new System.Collections.Generic.List<(string, string?, string?, bool?, bool?, uint)>();
            foreach (var key in _GlyphPolylineCache.Keys)
            {
                // A key matches when the path equals its primary or secondary font path, or the
                // font its glyph was actually loaded from, which catches fallback-font glyphs;
                // comparisons ignore case.
                if (string.Equals(key.Item1, fontPath, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(key.Item2, fontPath, StringComparison.OrdinalIgnoreCase)
                    || (_GlyphPolylineCache.TryGetValue(key, out var glyph)
                        && glyph is not null
                        && string.Equals(glyph.SourceFontPath, fontPath, StringComparison.OrdinalIgnoreCase)))
                {
                    keysToDrop.Add(key);
                }
            }
            foreach (var key in keysToDrop)
                _GlyphPolylineCache.TryRemove(key, out _);
        }

        /// <summary>
        /// Returns the cached polylines for a glyph, building them from the glyph's outline
        /// on a miss. When the cache is full, the oldest entries are evicted first.
        /// </summary>
        private CachedGlyphPolylines GetOrBuildGlyphPolylines(string fontPath, nint facePtr, char ch)
        {
            // The key includes the secondary font settings and style flags, so the same character
            // under different font combinations gets separate entries.
            var key = (fontPath, _OtherTtfFontPath, OriginalRegularFontPath, _OtherIsBold, _OtherIsItalic, (uint)ch);
            // The fast path reads without the lock; only misses serialize on the build lock.
            if (_GlyphPolylineCache.TryGetValue(key, out var cached))
                return cached;

            // A character no face can supply returns null and is not cached, so it is resolved
            // again on every call.
            if (!ResolveTextGlyphFace(fontPath, facePtr, ch, out nint glyphFace, out string glyphFontPath))
                return null;

            lock (_GlyphPolylineBuildLock)
            {
                // Checked again under the lock because another thread may have built the entry
                // while this one waited.
                if (_GlyphPolylineCache.TryGetValue(key, out cached))
                    return cached;

                // The disk cache is keyed by the resolved glyph font path, so outlines loaded from
                // the fallback font are stored under the fallback file.
                if (!Auxiliary.GlyphOutlineDiskCache.TryGet(glyphFontPath, ch, out FreeTypeNative.OutlineData outline))
                {
                    if (!FreeTypeNative.TryLoadCharAndGetOutline(glyphFace, ch, out outline))
                        return null;
                    Auxiliary.GlyphOutlineDiskCache.Put(glyphFontPath, ch, outline);
                }

                // AdvanceRaw is the advance in pixels. Glyphs with no points or contours, such as
                // a space, keep their advance but never get polylines.
                var glyph = new CachedGlyphPolylines
                {
                    SourceFontPath = glyphFontPath,
                    AdvanceRaw = outline.AdvanceX / 64.0,
                    RawOutline = outline,
                    HasOutline = outline?.Points != null && outline.Points.Length != 0
                        && outline.Contours != null && outline.Contours.Length != 0
                };
                if (glyph.HasOutline)
                    glyph.RawPolylines = BuildPolylinesFromOutline(outline, double.NaN);

                // When the cache is full, up to 2048 of the oldest keys are dequeued; keys already
                // missing from the dictionary are dequeued without counting toward that number.
                if (_GlyphPolylineCache.Count >= _GlyphPolylineCacheCapacity)
                {
                    int toEvict = 2048;
                    while (toEvict > 0 && _GlyphPolylineInsertOrder.Count > 0)
                    {
                        var oldest = _GlyphPolylineInsertOrder.Dequeue();
                        if (_GlyphPolylineCache.TryRemove(oldest, out _))
                            toEvict--;
                    }
                }

                _GlyphPolylineCache[key] = glyph;
                // Every insertion is queued, so eviction order follows insertion order and not
                // recent use.
                _GlyphPolylineInsertOrder.Enqueue(key);
                return glyph;
            }
        }

        /// <summary>
        /// Flattens a FreeType outline (26.6 fixed-point units, divided by 64) into closed
        /// polylines. A positive <paramref name="rawChordTolerance"/> sets the conic segment
        /// counts; otherwise a fixed count per conic is used.
        /// </summary>
        private static List<Pnt2d[]>? BuildPolylinesFromOutline(
            FreeTypeNative.OutlineData? outline,
            double rawChordTolerance = double.NaN)
        {
            var polylines = new List<Pnt2d[]>();
            // Missing outline data yields an empty list, not null.
            if (outline == null || outline.Points == null || outline.Points.Length == 0
                || outline.Contours == null || outline.Contours.Length == 0)
                return polylines;

            var pts = outline.Points;
            var tags = outline.Tags;
            var contours = outline.Contours;
            int contourStart = 0;
            // The vertex total is tracked only in tolerance mode, where segment counts can grow
            // without bound.
            long tessellationVertices = 0;
            bool chordBoundedTessellation =
                double.IsFinite(rawChordTolerance) && rawChordTolerance > 0.0;

            for (int cIdx = 0; cIdx < contours.Length; cIdx++)
            {
                // Each contour entry is that contour's last point index, e.g. [3, 9] covers points
                // 0–3 and then 4–9.
                int contourEnd = contours[cIdx];
                int n = contourEnd - contourStart + 1;
                // Contours with fewer than two points cannot form an outline and are skipped.
                if (n < 2)
                {
                    contourStart = contourEnd + 1;
                    continue;
                }

                int sIdx = contourStart;
                int cnt = n;
                // Indices wrap modulo the contour length, so reading i + 1 or i + 2 past the end
                // reaches back to the contour's first points and closes it.
                Pnt2d GetPnt(int idxRaw)
                {
                    var fp = pts[sIdx + (idxRaw % cnt)];
                    return new Pnt2d(fp.x / 64.0, fp.y / 64.0);
                }
                // Only the low two bits of a FreeType tag classify the point as on-curve, conic
                // control or cubic control.
                byte GetTag(int idxRaw) => (byte)(tags[sIdx + (idxRaw % cnt)] & 0b11);
                var pathPts = new List<Pnt2d>(n * 2);
                Pnt2d startPt;
                int iStart;

                // The walk starts at an on-curve point; if both the first and last points are
                // conic controls, their midpoint is the implied on-curve start.
                if (GetTag(0) == FT_CURVE_TAG_ON)
                {
                    startPt = GetPnt(0);
                    iStart = 1;
                }
                else if (GetTag(n - 1) == FT_CURVE_TAG_ON)
                {
                    startPt = GetPnt(n - 1);
                    iStart = 0;
                }
                else
                {
                    var p0f = GetPnt(0);
                    var pnf = GetPnt(n - 1);
                    startPt = new Pnt2d((p0f.X + pnf.X) / 2.0, (p0f.Y + pnf.Y) / 2.0);
                    iStart = 0;
                }

                pathPts.Add(startPt);

                // Exactly n points are visited starting at iStart; with iStart 1 the last
                // iteration reads point 0 again through wrapping.
                for (int i = iStart; i < n + iStart; i++)
                {
                    byte cTag = GetTag(i);
                    var cPt = GetPnt(i);

                    if (cTag == FT_CURVE_TAG_ON)
                    {
                        // Points within a squared distance of 1e-12 of the previous one are not
                        // repeated.
                        if (startPt.SquareDistance(cPt) > 1e-12)
                            pathPts.Add(cPt);
                        startPt = cPt;
                    }
                    else if (cTag == FT_CURVE_TAG_CONIC) // conic Bezier
                    {
                        int nextIdx = i + 1;
                        byte nextTag = GetTag(nextIdx);
                        var nextPt = GetPnt(nextIdx);

                        Pnt2d endConic;
                        Pnt2d controlConic = cPt;
                        bool didConsumeNext;

                        if (nextTag == FT_CURVE_TAG_ON)
                        {
                            endConic = nextPt;
                            didConsumeNext = true;
                        }
                        else
                        {
                            // Two consecutive conic controls imply an on-curve midpoint, e.g.
                            // controls at (0,0) and (4,0) give an end of (2,0); the second control
                            // is then handled on the next iteration.
                            endConic = new Pnt2d((cPt.X + nextPt.X) / 2.0, (cPt.Y + nextPt.Y) / 2.0);
                            didConsumeNext = false;
                        }

                        int segments = GetConicSegments(startPt, controlConic, endConic, rawChordTolerance);
                        SampleConic(startPt, controlConic, endConic, segments, pathPts);

                        startPt = endConic;
                        // A next point used as the conic's end is skipped so it is not processed
                        // again.
                        if (didConsumeNext) i++;
                    }
                    else if (cTag == FT_CURVE_TAG_CUBIC) // cubic Bezier
                    {
                        // A cubic needs two control points followed by an on-curve point.
                        if (GetTag(i + 1) != FT_CURVE_TAG_CUBIC || GetTag(i + 2) != FT_CURVE_TAG_ON)
                            throw new System.InvalidOperationException("A font glyph contains an invalid cubic outline.");
                        var control1 = cPt;
                        var control2 = GetPnt(i + 1);
                        var endCubic = GetPnt(i + 2);
                        SampleCubic(startPt, control1, control2, endCubic, rawChordTolerance, pathPts);
                        startPt = endCubic;
                        i += 2;
                    }
                    else
                    {
                        throw new System.InvalidOperationException("A font glyph contains an unsupported outline tag.");
                    }
                }

                if (pathPts.Count >= 2)
                {
                    var last = pathPts[pathPts.Count - 1];
                    var first = pathPts[0];
                    // The polyline is closed by appending its first point unless the last point
                    // already matches it.
                    if (first.SquareDistance(last) > 1e-12) pathPts.Add(first);
                    // The 2,000,000-vertex cap counts across all contours of the glyph, and only
                    // in tolerance mode.
                    if (chordBoundedTessellation
                        && (tessellationVertices += pathPts.Count) > 2_000_000)
                        throw new System.InvalidOperationException(
                            "Font outline tessellation exceeds the x86 vertex limit.");
                    polylines.Add(pathPts.ToArray());
                }

                contourStart = contourEnd + 1;
            }

            return polylines;
        }

        private static int GetConicSegments(
            Pnt2d p0,
            Pnt2d p1,
            Pnt2d p2,
            double rawChordTolerance)
        {
            // Without a positive finite tolerance every conic gets 8 segments.
            if (!double.IsFinite(rawChordTolerance) || rawChordTolerance <= 0.0)
                return 8;
            // p0 − 2p1 + p2 is the curve's constant second difference; a quadratic's largest
            // distance from its chord is a quarter of its length, and splitting into n pieces
            // divides that by n².
            double ddx = p0.X - 2.0 * p1.X + p2.X;
            double ddy = p0.Y - 2.0 * p1.Y + p2.Y;
            double excess = Math.Sqrt(ddx * ddx + ddy * ddy);
            // One segment is enough when the deviation fits the tolerance; otherwise n =
            // ceil(√(excess / 4·tol)), e.g. excess 16 with tol 0.25 gives 4.
            double segments = excess <= rawChordTolerance * 4.0
                ? 1.0
                : Math.Ceiling(Math.Sqrt(excess / (4.0 * rawChordTolerance)));
            // Non-finite or huge counts fail instead of being clamped, so a glyph is never
            // flattened more coarsely than requested.
            if (!double.IsFinite(segments) || segments > 2_000_000)
                throw new System.InvalidOperationException(
                    "Font outline tessellation cannot meet the requested tolerance within the x86 vertex limit.");
            return Math.Clamp((int)segments, 1, 2_000_000);
        }

        /// <summary>
        /// Returns the glyph's polylines: the cached reference set, or a fresh set
        /// flattened at a positive chord tolerance. Null when the glyph has no outline.
        /// </summary>
        private static List<Pnt2d[]>? GetGlyphPolylines(CachedGlyphPolylines glyph, double rawChordTolerance)
        {
            // A null glyph or one without an outline yields null, which is different from an empty
            // list.
            if (glyph?.HasOutline != true)
                return null;
            // Non-finite/zero requests use the cached polylines; positive tolerances
            // derive a fresh outline flattening.
            return double.IsFinite(rawChordTolerance) && rawChordTolerance > 0.0
                ? BuildPolylinesFromOutline(glyph.RawOutline, rawChordTolerance)
                : glyph.RawPolylines;
        }

        private static void SampleConic(
            Pnt2d p0, Pnt2d p1, Pnt2d p2, int segments, List<Pnt2d> buf)
        {
            // At least one segment is sampled, so the conic's end point is always appended.
            if (segments < 1) segments = 1;
            // Sampling starts at k = 1 because the start point is already the buffer's last entry,
            // and k = segments lands exactly on p2; e.g. t = 0.5 gives 0.25·p0 + 0.5·p1 + 0.25·p2.
            for (int k = 1; k <= segments; k++)
            {
                double t = (double)k / segments;
                double omt = 1.0 - t;
                double x = omt * omt * p0.X + 2.0 * omt * t * p1.X + t * t * p2.X;
                double y = omt * omt * p0.Y + 2.0 * omt * t * p1.Y + t * t * p2.Y;
                buf.Add(new Pnt2d(x, y));
            }
        }
    }
}
