/*
 * Turns the text's TrueType glyph outlines into 2D polylines for display, bounds, boolean
 * operations and direct hatching. Glyph curves are flattened, either by adaptive cubic subdivision
 * or by fixed 12-step sampling. PlaceGlyphPolylines then scales and shears them into layout units,
 * and the text is laid out along straight lines, a circular arc or a path adaptor. A post
 * transform (scale, mirror, skew) is applied last. GetUngappedDisplayPolylines and
 * GetDisplayBounds cache their results under DisplaySignature, so any change that alters the
 * geometry must also change that signature. When a finite positive tolerance drives flattening,
 * vertex totals are capped at 2,000,000 and an InvalidOperationException is thrown beyond that.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Laser;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// 矢量文本图元：
    ///   - 字体类型选择（TTF / 单轨 SHX）
    ///   - 直排 / 阵列 / 跟随曲线 三种布局
    ///   - 自动化功能（序列号、计数、定时、结果）
    ///   - 加工优化（镂空、文本分割、模式识别）
    /// </summary>
    public partial class Text : Shape2D, IEngravable, IResizableShape, IDisplay2DProvider, IDisplayPoint2DProvider
    {
        /// <summary>
        /// Appends points of the cubic Bezier p0..p3 to output without p0, which the caller is
        /// expected to have added already. A non-finite or non-positive tolerance gives 12 uniform
        /// samples at t = 1/12 … 1; for example, t = 0.5 yields (p0 + 3·p1 + 3·p2 + p3) / 8.
        /// Otherwise the curve is split adaptively until each piece is flat enough.
        /// </summary>
        private static void SampleCubic(Pnt2d p0, Pnt2d p1, Pnt2d p2, Pnt2d p3,
                                        double rawChordTolerance, List<Pnt2d> output)
        {
            if (!double.IsFinite(rawChordTolerance) || rawChordTolerance <= 0.0)
            {
                for (int i = 1; i <= 12; i++)
                {
                    double t = i / 12.0;
                    double inverse = 1.0 - t;
                    output.Add(new Pnt2d(
                        inverse * inverse * inverse * p0.X + 3 * inverse * inverse * t * p1.X
                            + 3 * inverse * t * t * p2.X + t * t * t * p3.X,
                        inverse * inverse * inverse * p0.Y + 3 * inverse * inverse * t * p1.Y
                            + 3 * inverse * t * t * p2.Y + t * t * t * p3.Y));
                }
                return;
            }

            // The cap is measured from the current count, so it limits only the points this curve
            // adds. The checked addition throws OverflowException if output already holds close to
            // int.MaxValue points.
            int pointLimit = checked(output.Count + 2000000);
            SampleCubicAdaptive(p0, p1, p2, p3,
                                rawChordTolerance, output, 0, pointLimit);
        }

        /// <summary>
        /// Recursive de Casteljau split at t = 0.5. Flatness is the larger distance of the two
        /// control points from the p0–p3 chord, and a flat piece appends only its end point. The
        /// left half is recursed before the right, so points come out in order along the curve.
        /// </summary>
        private static void SampleCubicAdaptive(Pnt2d p0, Pnt2d p1, Pnt2d p2,
                                                Pnt2d p3, double tolerance,
                                                List<Pnt2d> output,
                                                int depth, int pointLimit)
        {
            double flatness = Math.Max(DistanceToSegment(p1, p0, p3),
                                       DistanceToSegment(p2, p0, p3));
            if (flatness <= tolerance)
            {
                output.Add(p3);
                return;
            }
            // Rather than emitting a coarse point, this fails once 24 levels of splitting or the
            // point cap are reached. The depth bound keeps recursion at most 24 frames deep per
            // curve.
            if (depth >= 24 || output.Count >= pointLimit)
            {
                throw new InvalidOperationException(
                    "Font outline tessellation cannot meet the requested tolerance within the x86 vertex limit.");
            }

            // These midpoints are the de Casteljau construction. Here center is the curve point at
            // t = 0.5, (p0, m01, m012, center) are the left half's control points, and (center,
            // m123, m23, p3) are the right half's.
            Pnt2d m01 = Midpoint(p0, p1);
            Pnt2d m12 = Midpoint(p1, p2);
            Pnt2d m23 = Midpoint(p2, p3);
            Pnt2d m012 = Midpoint(m01, m12);
            Pnt2d m123 = Midpoint(m12, m23);
            Pnt2d center = Midpoint(m012, m123);
            SampleCubicAdaptive(p0, m01, m012, center, tolerance,
                                output, depth + 1, pointLimit);
            SampleCubicAdaptive(center, m123, m23, p3, tolerance,
                                output, depth + 1, pointLimit);
        }

        private static Pnt2d Midpoint(Pnt2d first, Pnt2d second)
        {
            return new Pnt2d((first.X + second.X) * 0.5,
                             (first.Y + second.Y) * 0.5);
        }

        /// <summary>
        /// Distance from point to the closest point of the segment, not of the infinite line. The
        /// projection parameter is clamped to [0,1]. Example: point (1,1) against segment
        /// (0,0)–(2,0) gives parameter 0.5, projection (1,0) and distance 1.
        /// </summary>
        private static double DistanceToSegment(Pnt2d point, Pnt2d start,
                                                Pnt2d end)
        {
            double dx = end.X - start.X;
            double dy = end.Y - start.Y;
            double lengthSquared = dx * dx + dy * dy;
            // A degenerate segment whose squared length is at most 1e-24 is treated as a single
            // point, which also avoids dividing by zero below.
            if (lengthSquared <= 1e-24) return point.Distance(start);

            double parameter = Math.Clamp(
                ((point.X - start.X) * dx + (point.Y - start.Y) * dy)
                / lengthSquared, 0.0, 1.0);
            double projectedX = start.X + parameter * dx;
            double projectedY = start.Y + parameter * dy;
            double ex = point.X - projectedX;
            double ey = point.Y - projectedY;
            return Math.Sqrt(ex * ex + ey * ey);
        }

        // ════════════════════════════════════════════════════
        //  共享辅助
        // ════════════════════════════════════════════════════

        private static List<Pnt2d[]> PlaceGlyphPolylines(List<Pnt2d[]> rawPolylines,
                                                         double startX, double startY,
                                                         double unitScale, double widthFactor,
                                                         double shearFactor)
        {
            // Returns a fresh empty list for null or empty input; the input arrays are never
            // modified, since each polyline is copied into a new array.
            if (rawPolylines == null || rawPolylines.Count == 0)
                return new List<Pnt2d[]>();

            // The mapping is x' = unitScale·(widthFactor·x + shearFactor·y) + startX and y' =
            // unitScale·y + startY. Example: unitScale 0.1, width 1, shear 0.2, point (10,50),
            // start (5,0) gives x' = 1 + 1 + 5 = 7 and y' = 5.
            double sx = unitScale * widthFactor;
            double sxShear = unitScale * shearFactor;
            double sy = unitScale;

            var result = new List<Pnt2d[]>(rawPolylines.Count);
            foreach (var poly in rawPolylines)
            {
                var mapped = new Pnt2d[poly.Length];
                for (int k = 0; k < poly.Length; k++)
                {
                    double rx = poly[k].X;
                    double ry = poly[k].Y;
                    mapped[k] = new Pnt2d(sx * rx + sxShear * ry + startX,
                                          sy * ry + startY);
                }
                result.Add(mapped);
            }
            return result;
        }

        /// <summary>
        /// Returns the transformed display outline, rebuilding only when DisplaySignature differs
        /// from the cached one.
        /// </summary>
        protected internal virtual IReadOnlyList<Pnt2d[]> GetUngappedDisplayPolylines()
        {
            long sig = DisplaySignature;
            if (_DisplayPolyCache != null && _DisplayPolyCacheSig == sig)
            {
                // A cache hit with non-empty geometry is still reported to the production-log
                // capture, so observers see geometry on every call.
                if (_DisplayPolyCache.Count > 0)
                    ProductionLogTextCapture.ObserveGeometry(this, _DisplayPolyCache);
                return _DisplayPolyCache;
            }

            // Begin may return null, hence the null-conditional CacheGeometry below; the using
            // block disposes it after the build.
            using (var capture = ProductionLogTextCapture.Begin(this))
            {
                IReadOnlyList<Pnt2d[]> result;
                var raw = TryBuildRawDisplayPolylines(out var r) ? r : null;
                if (raw == null)
                {
                    result = Array.Empty<Pnt2d[]>();
                }
                else if (SkipInternalTransformation)
                {
                    result = raw;
                }
                else
                {
                    // With a path adaptor present, mirror and Y-flip signs are not applied here;
                    // only scale and skew are.
                    bool isAdaptorPath = GetPathAdaptor() != null;
                    double sx = _ScaleX * (_IsMirrored && !isAdaptorPath ? -1.0 : 1.0);
                    double sy = _ScaleY * (_IsFlippedY && !isAdaptorPath ? -1.0 : 1.0);
                    double sk = _SkewAngle.ToRad();
                    double sky = _SkewAngleY.ToRad();
                    result = ApplyPost2DTransform(raw, sx, sy, sk, sky);
                }

                if (result.Count > 0)
                    capture?.CacheGeometry(result);

                // Empty results are cached as well, so a failed build is not retried until the
                // signature changes.
                _DisplayPolyCache = result;
                _DisplayPolyCacheSig = sig;
                return result;
            }
        }

        public virtual IReadOnlyList<Pnt2d[]> GetBooleanPolylines(double localTolerance)
        {
            // Boolean geometry uses a fixed closure tolerance of 1e-07 for the PathText path.
            return JumpTextContours(BuildBooleanPolylines(localTolerance, 1e-07));
        }

        public virtual IReadOnlyList<IReadOnlyList<Pnt2d[]>> GetBooleanContourSets(
            double localTolerance, double localClosureTolerance)
        {
            // Only PathText passes the caller's closure tolerance through; other shapes ignore
            // localClosureTolerance. The result is either one contour set or an empty array.
            var contours = this is PathText qtext
                ? JumpTextContours(BuildBooleanPolylines(localTolerance, localClosureTolerance))
                : GetBooleanPolylines(localTolerance);
            return contours != null && contours.Count > 0
                ? new[] { contours }
                : Array.Empty<IReadOnlyList<Pnt2d[]>>();
        }

        private IReadOnlyList<Pnt2d[]> BuildBooleanPolylines(double localTolerance,
                                                             double localClosureTolerance)
        {
            // Non-PathText shapes always use the linear/arc builder here, even when GetPathAdaptor
            // would return an adaptor. Mirror and flip signs are always applied, unlike in the
            // display path.
            if (this is not PathText shape)
            {
                if (!_TryPrepareDisplay(out var context)) return Array.Empty<Pnt2d[]>();
                // The requested tolerance is converted back through the post transform and the
                // glyph placement scale, so flattening runs in raw glyph units.
                double glyphTolerance = GetRawGlyphTolerance(
                    localTolerance, context.UnitScale, context.WidthScale,
                    context.ShearFactor, _ScaleX, _ScaleY,
                    _SkewAngle.ToRad(), _SkewAngleY.ToRad());
                return ApplyPost2DTransform(
                    BuildLinearOrArcPolylines(context.Text, context.FacePtr,
                                              context.UnitScale, context.WidthScale,
                                              context.ShearFactor,
                                              rawChordTolerance: glyphTolerance),
                    _ScaleX * (_IsMirrored ? -1.0 : 1.0),
                    _ScaleY * (_IsFlippedY ? -1.0 : 1.0),
                    _SkewAngle.ToRad(), _SkewAngleY.ToRad());
            }

            double skewX = shape.SkewAngle.ToRad();
            double skewY = shape.SkewAngleY.ToRad();
            double pathTolerance = ManagedCurveTessellator.GetLocalTolerance(
                shape.ScaleX, Math.Tan(skewX), Math.Tan(skewY),
                shape.ScaleY, localTolerance);
            double pathClosure = ManagedCurveTessellator.GetStrictLocalTolerance(
                shape.ScaleX, Math.Tan(skewX), Math.Tan(skewY),
                shape.ScaleY, localClosureTolerance);
            // The negated comparison also rejects a NaN closure tolerance. Failing to get the path
            // polyline or to prepare the font yields an empty array.
            if (!(pathClosure > 0.0)
                || !shape.TryGetManagedPathPolyline(pathTolerance, pathClosure,
                                                    out var pathPoints,
                                                    out bool pathClosed)
                || !_TryPrepareDisplay(out var glyphContext))
                return Array.Empty<Pnt2d[]>();

            double glyphRawTolerance = GetRawGlyphTolerance(
                localTolerance, glyphContext.UnitScale, glyphContext.WidthScale,
                glyphContext.ShearFactor, shape.ScaleX, shape.ScaleY,
                shape.SkewAngle.ToRad(), shape.SkewAngleY.ToRad());
            // Applies the PathText's own scale and skew, with no mirror or flip sign.
            return ApplyPost2DTransform(
                BuildCurvePolylinesManaged(glyphContext.Text, glyphContext.FacePtr,
                                           glyphContext.UnitScale, glyphContext.WidthScale,
                                           glyphContext.ShearFactor, pathPoints, pathClosed,
                                           shape, glyphRawTolerance),
                shape.ScaleX, shape.ScaleY, skewX, skewY);
        }

        protected internal static double GetRawGlyphTolerance(
            double localTolerance, double unitScale, double widthScale,
            double shearFactor, double postScaleX, double postScaleY,
            double postSkewX, double postSkewY)
        {
            // Converts in two stages, each using absolute values so mirroring or negative skew
            // cannot produce a negative tolerance. The first stage undoes the post affine
            // transform and the second undoes the placement matrix used by PlaceGlyphPolylines:
            // unitScale·width, unitScale·shear, 0, unitScale.
            double afterAffine = ManagedCurveTessellator.GetLocalTolerance(
                Math.Abs(postScaleX), Math.Abs(Math.Tan(postSkewX)),
                Math.Abs(Math.Tan(postSkewY)), Math.Abs(postScaleY), localTolerance);
            return ManagedCurveTessellator.GetLocalTolerance(
                Math.Abs(unitScale * widthScale), Math.Abs(unitScale * shearFactor),
                0.0, Math.Abs(unitScale), afterAffine);
        }

        private bool TryBuildRawDisplayPolylines(out IReadOnlyList<Pnt2d[]> raw)
        {
            raw = null;
            // Single-line SHX fonts take their own builder and receive the path adaptor directly;
            // the TTF preparation step is not needed for them.
            if (_FontType == TextFontType.SingleLine_SHX)
                return TryBuildSingleLineDisplayPolylines(out raw, GetPathAdaptor());
            if (!_TryPrepareDisplay(out var ctx)) return false;
            var pathAdaptor = GetPathAdaptor();
            raw = pathAdaptor != null
                ? BuildCurvePolylines(ctx.Text, ctx.FacePtr, ctx.UnitScale,
                                      ctx.WidthScale, ctx.ShearFactor, pathAdaptor)
                : BuildLinearOrArcPolylines(ctx.Text, ctx.FacePtr, ctx.UnitScale,
                                            ctx.WidthScale, ctx.ShearFactor);
            // An empty build reports failure, and the caller then treats raw as absent.
            return raw != null && raw.Count > 0;
        }

        // ════════════════════════════════════════════════════
        //  扫描填充 (Direct Hatch)  2026-04-26
        // ════════════════════════════════════════════════════

        /// <summary>
        /// 只有当以下全部成立时，文本可走"轮廓扫描"路线：
        ///  1. FontType == TTF（不是 SHX 单线）
        ///  2. Engraving 是直线族（Scan / Fill / OffsetFill）
        /// </summary>
        public virtual bool SupportsDirectHatch =>
            _FontType == TextFontType.TTF_Semi
            && DirectHatchHelper.SupportsLinearFill(Engraving);

        public virtual IReadOnlyList<Pnt2d[]> GetDisplayHatches()
        {
            // Hatching is offered only for TTF text with a linear fill engraving; otherwise an
            // empty list is returned.
            if (!SupportsDirectHatch)
            {
                return Array.Empty<Pnt2d[]>();
            }
            return JumpTextHatches(DirectHatchHelper.Hatches(this, Engraving));
        }

        public virtual DisplayBounds2D GetDisplayBounds()
        {
            // Dot-matrix display has its own bounds and bypasses the cache below.
            if (_SupportsDotMatrixDisplay2D)
                return _GetDotDisplayBounds();

            long signature = DisplaySignature;
            if (_DisplayBoundsValid && signature == _DisplayBoundsSig)
                return _DisplayBoundsCache;

            DisplayBounds2D result;
            var polylines = GetDisplayPolylines();
            if (polylines == null || polylines.Count == 0)
            {
                result = DisplayBounds2D.Empty;
            }
            else
            {
                double minX = double.MaxValue, minY = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue;
                foreach (var poly in polylines)
                {
                    // Null polylines are skipped. If every polyline is empty, the minima stay
                    // above the maxima and the result becomes Empty.
                    if (poly == null) continue;
                    foreach (var p in poly)
                    {
                        if (p.X < minX) minX = p.X;
                        if (p.Y < minY) minY = p.Y;
                        if (p.X > maxX) maxX = p.X;
                        if (p.Y > maxY) maxY = p.Y;
                    }
                }
                result = minX > maxX || minY > maxY
                    ? DisplayBounds2D.Empty
                    : new DisplayBounds2D(minX, minY, maxX, maxY);
            }
            // _DisplayBoundsValid marks that the cache has been filled at least once, so an unset
            // signature field can never match by accident.
            _DisplayBoundsCache = result;
            _DisplayBoundsSig = signature;
            _DisplayBoundsValid = true;
            return result;
        }

        internal Func<CancellationToken, DisplayBounds2D> CreateDetachedDisplayBoundsBuilder(
            out long capturedSignature)
        {
            // Captures the effective text and the signature at call time, so the returned builder
            // measures this exact state even if the original later changes.
            string normalizedText = GetEffectiveTextContent() ?? "";
            capturedSignature = DisplaySignature;

            // MemberwiseClone is shallow. Auto-text, its list and the controller are detached on
            // the copy so it keeps the frozen text; the new list keeps it from sharing the
            // original's auto-text list.
            var snapshot = (Text)MemberwiseClone();
            snapshot._TextContent = normalizedText;
            snapshot._AutoTextEnabled = false;
            snapshot._AutoText = null;
            snapshot._AutoTextList = new List<AutoTextConfig>();
            snapshot._AutoTextSubscribed = false;
            snapshot._Controller = null;

            return cancellationToken =>
            {
                // Wait sits outside the try, so a cancellation while waiting throws without
                // releasing a gate slot it never took. Only one slot taken here is released in the
                // finally.
                _DetachedDisplayBoundsBuildGate.Wait(cancellationToken);
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    return snapshot.GetDisplayBounds();
                }
                finally
                {
                    _DetachedDisplayBoundsBuildGate.Release();
                }
            };
        }

        protected internal bool _TryPrepareDisplay(out DisplayPrepareContext ctx)
        {
            ctx = default;
            var text = GetEffectiveTextContent();
            // Fails for empty text, a non-TTF font type, a missing font file, or a face that
            // cannot be loaded; on failure ctx stays default.
            if (string.IsNullOrEmpty(text)) return false;
            if (_FontType != TextFontType.TTF_Semi) return false;
            if (string.IsNullOrEmpty(_FontPath) || !File.Exists(_FontPath)) return false;

            var face = FreeTypeFontCache.GetFace(_FontPath);
            if (face == IntPtr.Zero) return false;

            const uint fineSamplePpem = 118110u;
            // The pixel size is set before the cap-height factor is read, and both use the same
            // ppem, so the factor matches the sampled outlines.
            FreeTypeFontCache.SetPixelSizesIfNeeded(
                _FontPath, 0, fineSamplePpem);
            double capH = FreeTypeFontCache.GetCapHeightFactor(
                _FontPath, face, fineSamplePpem);
            // heightRatio scales the requested height against the reference height, weighted by
            // the font's cap-height factor.
            double heightRatio = _Height / _GlyphReferenceHeightMm * capH;

            ctx.UnitScale = 0.08466666666666667 * heightRatio;
            ctx.WidthScale = _Width;
            // The italic angle is in degrees and becomes a shear; for example, 15° gives tan ≈
            // 0.268.
            ctx.ShearFactor = Math.Tan(_ItalicAngle * Math.PI / 180.0);
            ctx.Text = text;
            ctx.FacePtr = face;
            ctx.FontHeight = _Height;
            return true;
        }

        // -------- 公共辅助 ：间距模式 --------

        /// <summary>
        /// 根据间距模式计算实际推进距离
        /// </summary>
        private double _ApplySpacingMode(double charWidth, double extraSpacing, double charSpacing)
        {
            // Example with glyph width 3, extra 0 and spacing 1: Center advances 1 because
            // charSpacing replaces the glyph width, Link and Auto advance 3 because spacing is
            // ignored, and the default advances 4.
            switch (SpacingMode)
            {
                case TextSpacingMode.Center:
                    return charSpacing + extraSpacing;
                case TextSpacingMode.Link:
                    return charWidth + extraSpacing;
                case TextSpacingMode.Auto:
                    return charWidth + extraSpacing;
                default:
                    return charWidth + charSpacing + extraSpacing;
            }
        }



        // -------- 直排 / Cosmic 弧形 --------

        protected internal IReadOnlyList<Pnt2d[]> BuildLinearOrArcPolylines(
            string text, IntPtr facePtr, double unitScale,
            double widthScaleToUse, double shearFactor,
            double? charSpacingOverride = null,
            double? layoutWidthOverride = null,
            TextJustification? justificationOverride = null,
            double rawChordTolerance = double.NaN,
            double? fontHeightOverride = null)
        {
            // Lays out TTF text line by line, left to right, starting at (0,0) with later lines
            // stacked downward. An unset tolerance is resolved by HollowGlyphTolerance. Reversing
            // the whole string for arc text also reverses the order of lines.
            rawChordTolerance = HollowGlyphTolerance(
                unitScale, widthScaleToUse, shearFactor, rawChordTolerance);
            double charSpacingToUse = charSpacingOverride ?? _CharSpacing;
            double layoutWidthToUse = layoutWidthOverride ?? _LayoutWidth;
            var justificationToUse = justificationOverride ?? _Justification;
            bool arc = _ArcEnabled;
            if (arc && _ArcReverse)
            {
                var arr = text.ToCharArray();
                Array.Reverse(arr);
                text = new string(arr);
            }

            var result = new List<Pnt2d[]>();
            long vertexCount = 0;
            // Hollowed outlines are built once per distinct glyph within this call.
            var glyphCache = new Dictionary<CachedGlyphPolylines, List<Pnt2d[]>>();
            // The vertex cap is enforced only when a finite positive tolerance drives flattening;
            // the default NaN does not enforce it.
            bool enforceVertexBudget = rawChordTolerance > 0.0
                                       && double.IsFinite(rawChordTolerance);
            double curY = 0.0;
            // fontHeightOverride is honoured only when _LineGapMm is set; otherwise _Height is
            // used.
            double fontHeightToUse = _LineGapMm == null ? _Height
                : (fontHeightOverride ?? _Height);
            double lineAdvance = GetLineAdvanceMm(fontHeightToUse,
                                                  _LineSpacing * 0.05);
            // CR characters are dropped and lines are split on LF. An empty line adds no geometry
            // but still moves curY down.
            string[] lines = text.Replace("\r", "").Split('\n');

            foreach (var line in lines)
            {
                // First pass: the line width is the sum of glyph advances plus spacing between
                // glyphs. Example: three glyphs of 2 mm each with spacing 0.5 give 7.
                double charWidthTotal = 0.0;
                int charCountWithRealGlyph = 0;
                foreach (char c in line)
                {
                    var g = GetOrBuildGlyphPolylines(_FontPath, facePtr, c);
                    if (g != null)
                    {
                        charWidthTotal += g.AdvanceRaw * unitScale * widthScaleToUse;
                        charCountWithRealGlyph++;
                    }
                }
                if (charCountWithRealGlyph > 1)
                    charWidthTotal += (charCountWithRealGlyph - 1) * charSpacingToUse;

                // When glyph spacing applies, the measured run replaces both the width and the
                // glyph count.
                var ttfRun = UsesGlyphSpacing
                    ? MeasureTtfGlyphRun(line, facePtr, unitScale,
                                         widthScaleToUse, shearFactor, charSpacingToUse)
                    : null;
                if (ttfRun != null)
                {
                    charWidthTotal = ttfRun.Width;
                    charCountWithRealGlyph = ttfRun.Glyphs.Length;
                }

                // Apply paragraph alignment inside the explicit layout width.
                double startX = 0.0;
                double distributionGap = 0.0;
                // Example with layout width 20 and run width 7: Center gives startX 6.5, Right
                // gives 13, and Distribute with three glyphs adds a gap of 6.5 after each glyph.
                // Distribute with a single glyph adds no gap, and a run wider than the layout
                // gives a negative gap.
                if (layoutWidthToUse > 0)
                {
                    switch (justificationToUse)
                    {
                        case TextJustification.Center:
                            startX = (layoutWidthToUse - charWidthTotal) / 2.0;
                            break;
                        case TextJustification.Right:
                            startX = layoutWidthToUse - charWidthTotal;
                            break;
                        case TextJustification.Distribute:
                            if (charCountWithRealGlyph > 1)
                                distributionGap = (layoutWidthToUse - charWidthTotal)
                                                  / (charCountWithRealGlyph - 1);
                            break;
                        default: startX = 0.0; break;
                    }
                }
                else
                {
                    // No explicit width: baseline-centered layout.
                    switch (justificationToUse)
                    {
                        // Without a layout width, Center places the run symmetrically around x = 0
                        // and Right ends it at x = 0.
                        case TextJustification.Center: startX = -charWidthTotal / 2.0; break;
                        case TextJustification.Right: startX = -charWidthTotal; break;
                        default: startX = 0.0; break;
                    }
                }
                double curX = startX;
                double advanceExtra = distributionGap;
                double lineStartX = curX;
                int ttfGlyphIndex = 0;

                // _CurArcCursorScale is instance state read by MapPolylineOnArc; it is reset to 1
                // after the last line.
                _CurArcCursorScale = arc ? _ArcCursorScale(charWidthTotal) : 1.0;

                foreach (char c in line)
                {
                    var g = GetOrBuildGlyphPolylines(_FontPath, facePtr, c);
                    // Characters the font cannot supply are skipped entirely and do not advance
                    // the cursor.
                    if (g == null) continue;
                    double origAdvancePerCharX = g.AdvanceRaw * unitScale * widthScaleToUse;
                    double advance = _ApplySpacingMode(origAdvancePerCharX, advanceExtra,
                                                       charSpacingToUse);
                    if (ttfRun != null)
                    {
                        // In glyph-spacing mode each glyph's position comes from the measured
                        // origins plus the distribution gaps, overriding the running advance. The
                        // index counts only glyphs that exist.
                        curX = startX + ttfRun.Origins[ttfGlyphIndex]
                               + ttfGlyphIndex * advanceExtra;
                        ++ttfGlyphIndex;
                    }

                    if (!glyphCache.TryGetValue(g, out var outlineRaw))
                    {
                        outlineRaw = HollowGlyph(g, rawChordTolerance);
                        glyphCache[g] = outlineRaw;
                    }

                    if (outlineRaw != null && outlineRaw.Count > 0)
                    {
                        // On an arc the glyph is placed at the origin; its cursor position is
                        // handed to MapPolylineOnArc, which bends it onto the circle.
                        double startXForPlace = arc ? 0.0 : curX;
                        double startYForPlace = arc ? 0.0 : curY;

                        var placed = PlaceGlyphPolylines(outlineRaw, startXForPlace,
                                                         startYForPlace, unitScale,
                                                         widthScaleToUse, shearFactor);

                        if (arc)
                        {
                            foreach (var poly in placed)
                                AppendWithVertexBudget(
                                    result, MapPolylineOnArc(poly, curX, curY),
                                    ref vertexCount, enforceVertexBudget);
                        }
                        else
                        {
                            foreach (var poly in placed)
                                AppendWithVertexBudget(
                                    result, poly, ref vertexCount, enforceVertexBudget);
                        }
                    }
                    curX += advance;
                }

                if (_IsUnderline && !arc)
                {
                    // Without a measured run, curX ends past a trailing spacing and gap, which is
                    // subtracted; this matches the default spacing mode. Example: glyphs of 2 and
                    // 2 with spacing 0.5 from x = 0 end at 5, and the underline stops at 4.5.
                    double underlineEndX = ttfRun == null ? curX :
                        lineStartX + ttfRun.Width + Math.Max(0, charCountWithRealGlyph - 1)
                                                  * advanceExtra;
                    if (ttfRun == null && charCountWithRealGlyph > 0)
                        underlineEndX -= charSpacingToUse + advanceExtra;
                    if (underlineEndX > lineStartX)
                    {
                        // The underline sits 0.15 of the font height below the baseline. It is
                        // shifted by the shear at that depth so it lines up with italic glyph
                        // bottoms.
                        double uy = curY - fontHeightToUse * 0.15;
                        double ox = -fontHeightToUse * 0.15 * shearFactor;
                        AppendWithVertexBudget(result,
                            new[] { new Pnt2d(lineStartX + ox, uy),
                                    new Pnt2d(underlineEndX + ox, uy) },
                            ref vertexCount, enforceVertexBudget);
                    }
                }
                // Lines stack downward by the line advance.
                curY -= lineAdvance;
            }

            _CurArcCursorScale = 1.0;
            return FinishHollowText(result);
        }

        private static void AppendWithVertexBudget(List<Pnt2d[]> output,
                                                   Pnt2d[] polyline,
                                                   ref long vertexCount,
                                                   bool enforce)
        {
            // Null polylines are ignored. With enforcement on, the running total is summed with
            // overflow checking and fails once it passes 2,000,000 vertices.
            if (polyline == null) return;
            if (enforce)
            {
                vertexCount = checked(vertexCount + polyline.Length);
                if (vertexCount > 2000000L)
                    throw new InvalidOperationException(
                        "Managed text contours exceed the x86 vertex limit.");
            }
            output.Add(polyline);
        }

        private Pnt2d[] MapPolylineOnArc(Pnt2d[] local, double cursorX, double cursorY)
        {
            // A radius under 1e-6 falls back to 1 so the division below stays finite.
            double radius = _ArcDiameter * 0.5;
            if (radius < 1e-6) radius = 1.0;
            double baseArcRad = _ArcBaseAngle * Math.PI / 180.0;

            double theta = cursorX * _CurArcCursorScale;
            // Arc length along the baseline becomes an angle subtracted from the base angle, so
            // text advances with decreasing angle.
            double angleToUse = baseArcRad - theta / radius;

            var pathCenter = _ArcTransform(cursorX, cursorY);

            // The tangent is (sin a, −cos a), reversed for upside-down text. Example: at a = 90°
            // the tangent is (1,0) and the outside normal is (0,1), giving upright text moving
            // right.
            double cosA = Math.Sin(angleToUse);
            double sinA = Math.Cos(angleToUse);

            double tangentX = cosA;
            double tangentY = -sinA;

            if (_ArcTextUpsideDown)
            {
                tangentX = -cosA;
                tangentY = sinA;
            }

            // The normal is the tangent rotated a quarter turn counter-clockwise, negated for
            // inside text. Local x runs along the tangent and local y along the normal, both from
            // the mapped cursor point.
            double centerSign = _ArcTextInside ? -1.0 : 1.0;
            double normalX = -centerSign * tangentY;
            double normalY = centerSign * tangentX;

            var output = new Pnt2d[local.Length];
            for (int i = 0; i < local.Length; i++)
            {
                double lx = local[i].X;
                double ly = local[i].Y;

                double dx = lx * tangentX + ly * normalX;
                double dy = lx * tangentY + ly * normalY;

                double x = pathCenter.X + dx;
                double y = pathCenter.Y + dy;
                output[i] = new Pnt2d(x, y);
            }
            return output;
        }

        // -------- 曲线场景 --------

        protected internal IReadOnlyList<Pnt2d[]> BuildCurvePolylines(
            string text, IntPtr facePtr, double unitScale,
            double widthScaleToUse, double shearFactor,
            Adaptor3d_Curve pathAdaptor)
        {
            // Places all characters along the path adaptor in one run; line breaks are skipped,
            // not started as new rows. Reverse order applies for ArcText, PathText or arc reverse,
            // and glyph-spacing text is delegated to BuildSpacedTtfCurve.
            string textToUse = text;
            if ((this is ArcText arcShape && arcShape.ReverseOrder) ||
                (this is PathText pathShape && pathShape.ReverseOrder) ||
                _ArcEnabled && _ArcReverse)
            {
                char[] arr = textToUse.ToCharArray();
                Array.Reverse(arr);
                textToUse = new string(arr);
            }

            if (UsesGlyphSpacing)
                return BuildSpacedTtfCurve(textToUse, facePtr, unitScale, widthScaleToUse,
                                           shearFactor, pathAdaptor);

            string[] lines = textToUse.Replace("\r", "").Split('\n');
            double rawTolerance = HollowGlyphTolerance(
                unitScale, widthScaleToUse, shearFactor, double.NaN);

            var result = new List<Pnt2d[]>();
            var distToUse = GetDistanceFromPath();
            // The first pass sums two widths. The unscaled one is glyph width plus _CharSpacing;
            // the scaled one is the spacing-mode advance. The extra of the last glyph is kept so a
            // trailing gap can be removed.
            double totalOrigWidthUnscaled = 0.0;
            double totalOrigWidthScaled = 0.0;
            double lastOrigAdvanceUnscaled = 0.0;
            int charCountWithReal = 0;
            foreach (var line in lines)
            {
                foreach (char c in line)
                {
                    if (c == '\r' || c == '\n')
                        continue;

                    var g = GetOrBuildGlyphPolylines(_FontPath, facePtr, c);
                    if (g == null)
                        continue;

                    double origWidth = g.AdvanceRaw * unitScale * widthScaleToUse;
                    totalOrigWidthUnscaled += origWidth + _CharSpacing;
                    double effectiveAdvance = CurveGlyphAdvance(
                        origWidth, _ApplySpacingMode(origWidth, 0.0));
                    charCountWithReal++;
                    totalOrigWidthScaled += effectiveAdvance;
                    lastOrigAdvanceUnscaled = effectiveAdvance - origWidth;
                }
            }

            var curveMetric = CreateCurveMetric(pathAdaptor);
            // With aligned anchoring on a closed curve, the run width becomes the spacing-mode
            // total minus the last glyph's extra.
            if (UsesAlignedCurveGlyphAnchor(curveMetric.IsClosed))
                totalOrigWidthUnscaled = totalOrigWidthScaled - lastOrigAdvanceUnscaled;

            // AdjustCurveRunWidth may rewrite the total through ref. Its return value is added to
            // every glyph's advance below.
            double usedWidth = AdjustCurveRunWidth(
                ref totalOrigWidthUnscaled, charCountWithReal,
                curveMetric.TotalLength);

            double usedWidthScaled = totalOrigWidthScaled;
            double pathFitScale = GetCurveTextFitScale(
                usedWidthScaled, curveMetric.TotalLength);
            // The fit scale enlarges or shrinks all later glyph sizes. origWidth in the second
            // pass is therefore already scaled, and the spacing mode is evaluated on the unscaled
            // width and then rescaled.
            unitScale *= pathFitScale;
            double arcLen = CalculateStartPathLength(
                curveMetric, totalOrigWidthUnscaled * pathFitScale);
            _TryGetSegmentLengths(pathAdaptor, curveMetric,
                                  out var segStartsForFit, out var segEndsForFit);

            // Orientation flipping is considered only for closed or periodic paths.
            bool flipForClosed = (pathAdaptor.IsClosed() || pathAdaptor.IsPeriodic())
                                 && GetFlipForClosedCurve(pathAdaptor);

            foreach (var line in lines)
            {
                foreach (char c in line)
                {
                    if (c == '\r' || c == '\n')
                        continue;

                    var g = GetOrBuildGlyphPolylines(_FontPath, facePtr, c);
                    if (g == null)
                        continue;

                    double origWidth = g.AdvanceRaw * unitScale * widthScaleToUse;
                    double effectiveAdvance = CurveGlyphAdvance(
                        origWidth,
                        _ApplySpacingMode(origWidth / pathFitScale, 0.0) * pathFitScale)
                                              + usedWidth;

                    // Glyphs without an outline, such as spaces, are not mapped but still advance
                    // the arc length.
                    if (g.HasOutline && g.RawPolylines != null && g.RawPolylines.Count > 0)
                    {
                        arcLen = _AdjustArcLenForSegmentFit(arcLen, origWidth, segStartsForFit, segEndsForFit);
                        double charX = 0.0;
                        double charY = 0.0;
                        // Each glyph is placed at the origin and mapped about its horizontal
                        // midpoint (half its width) at the current arc length; a null mapping adds
                        // nothing.
                        var placed = PlaceGlyphPolylines(HollowGlyph(g, rawTolerance),
                                                         charX, charY, unitScale,
                                                         widthScaleToUse, shearFactor);
                        var mapped = MapCharPolylinesToCurve(
                            placed, pathAdaptor, curveMetric,
                            arcLen, origWidth / 2.0, distToUse, flipForClosed);
                        if (mapped != null)
                            result.AddRange(mapped);
                    }

                    arcLen += effectiveAdvance;
                }
            }

            return FinishHollowText(result);
        }
    }
}
