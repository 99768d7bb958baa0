/*
 * Lays text glyph outlines along a 2D polyline path or an OCCT curve, applies an optional
 * scale-and-skew pass to finished polylines, supplies cached vertex points and bounds for 2D
 * dot-matrix display, and selects bold and italic font faces for the primary and the "other" font.
 * The managed curve builder walks the text twice: first to measure advances and find where the run
 * starts, then to place each glyph's hollow outlines at its running arc length. Dot display
 * geometry is rebuilt only when DisplaySignature changes. Style members record undo, resolve face
 * files through FontFileResolver and raise notifications for the derived EffectiveOther values.
 */
#pragma warning disable CA2211
#pragma warning disable
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes {
    public partial class Text : Shape2D, IEngravable,IResizableShape, IDisplay2DProvider, IDisplayPoint2DProvider {
        /// <summary>
        /// Builds curve-space outlines for a whole string. The text is walked twice with the same
        /// newline skipping, so the measured run width matches what is placed. Each glyph is
        /// centred at its running arc length plus half its raw advance. An empty list comes back
        /// for a null or one-point path, or for a path of near-zero length.
        /// </summary>
        protected internal IReadOnlyList<Pnt2d[]> BuildCurvePolylinesManaged(
            string text, IntPtr facePtr, double unitScale, double widthScaleToUse,
            double shearFactor, Pnt2d[] path, bool isClosed, Text curveText,
            double rawChordTolerance)
        {
            if (path == null || path.Length < 2)
                return Array.Empty<Pnt2d[]>();
            // The chord tolerance that HollowGlyph later uses is replaced by
            // HollowGlyphTolerance's result for this scale, width and shear.
            rawChordTolerance = HollowGlyphTolerance(
                unitScale, widthScaleToUse, shearFactor, rawChordTolerance);

            var displayText = text ?? string.Empty;
            // Reversal works per char, so "ABC" is laid out as "CBA" before measuring, and both
            // passes see the reversed order.
            if ((curveText is PathText && ((PathText)curveText).ReverseOrder)
                || (curveText is ArcText && ((ArcText)curveText).ReverseOrder))
            {
                var chars = displayText.ToCharArray();
                Array.Reverse(chars);
                displayText = new string(chars);
            }

            var metric = new ManagedPolylineMetric(path, isClosed);
            if (metric.TotalLength <= 1e-9)
                return Array.Empty<Pnt2d[]>();

            // In glyph-spacing mode the rest of this method is skipped, and the spaced builder
            // does all of the layout.
            if (UsesGlyphSpacing)
                return BuildSpacedManagedTtfCurve(displayText, facePtr, unitScale, widthScaleToUse,
                    shearFactor, metric, isClosed, curveText, rawChordTolerance);

            // Pre-measure total advance so labels can be centered on the path.
            double totalAdvance = 0;
            // totalAdvance sums raw advances plus _CharSpacing, while layoutAdvance sums the
            // per-glyph advances from CurveGlyphAdvance. lastLayoutCorrection keeps only the final
            // glyph's difference between the two.
            double layoutAdvance = 0;
            double lastLayoutCorrection = 0;
            int charCount = 0;
            foreach (char c in displayText)
            {
                if (c == '\n' || c == '\r') continue;
                var cachedMeasure = GetOrBuildGlyphPolylines(_FontPath, facePtr, c);
                if (cachedMeasure != null)
                {
                    var rawAdvanceMeasure = cachedMeasure.AdvanceRaw * unitScale * widthScaleToUse;
                    totalAdvance += rawAdvanceMeasure + _CharSpacing;
                    var advanceMeasure = curveText.CurveGlyphAdvance(rawAdvanceMeasure,
                        _ApplySpacingMode(rawAdvanceMeasure, 0));
                    charCount++;
                    layoutAdvance += advanceMeasure;
                    lastLayoutCorrection = advanceMeasure - rawAdvanceMeasure;
                }
            }

            // With the aligned anchor, the last glyph counts only its raw width. For example, two
            // glyphs of raw width 10 and layout width 12 give layoutAdvance 24, a correction of 2
            // and a totalAdvance of 22.
            if (curveText.UsesAlignedCurveGlyphAnchor(isClosed))
                totalAdvance = layoutAdvance - lastLayoutCorrection;

            // AdjustCurveRunWidth may rewrite totalAdvance through ref. Its return value is added
            // to every glyph advance in the placement pass.
            var extraPerChar = curveText.AdjustCurveRunWidth(ref totalAdvance, charCount, metric.TotalLength);
            // The fit scale is measured on the unscaled layoutAdvance, then applied to unitScale.
            // Glyph size and advances in the second pass therefore shrink or grow with it.
            var curveFitScale = curveText.GetCurveTextFitScale(layoutAdvance, metric.TotalLength);
            unitScale *= curveFitScale;
            totalAdvance *= curveFitScale;
            // PathText and ArcText compute their own start position. Any other text starts at
            // minus half the run, so a run of 40 starts at -20 and is centred on arc length 0.
            double arcLen = curveText is PathText path2
                ? path2.CalculateLayoutStart(metric.TotalLength, totalAdvance, isClosed)
                : curveText is ArcText arc
                    ? arc.CalculateLayoutStart(metric.TotalLength, totalAdvance)
                    : -totalAdvance * 0.5;

            // Hollow path: stitch outlines (outer + counters) in curve space.
            var allPolys = new List<Pnt2d[]>();
            // Running vertex total shared through ref by every AppendWithVertexBudget call for
            // this string.
            long vertices = 0;
            foreach (char c in displayText)
            {
                if (c == '\n' || c == '\r') continue;

                var glyph = GetOrBuildGlyphPolylines(_FontPath, facePtr, c);
                if (glyph == null) continue;

                // Raw glyph advance, then wrapped by spacing mode.
                double rawAdvance = glyph.AdvanceRaw * unitScale * widthScaleToUse;
                // rawAdvCore keeps the raw width, which centres the glyph; advance, which moves
                // the cursor, can differ from it.
                double rawAdvCore = rawAdvance;
                // Dividing by curveFitScale hands _ApplySpacingMode the same unscaled width it saw
                // in the measuring pass. Multiplying back restores the fitted scale.
                double advance = curveText.CurveGlyphAdvance(
                    rawAdvance, _ApplySpacingMode(rawAdvance / curveFitScale, 0) * curveFitScale) + extraPerChar;

                var charPolylines = HollowGlyph(glyph, rawChordTolerance);
                if (charPolylines != null && charPolylines.Count > 0)
                {
                    // For every curve text except ArcText, _AdjustArcLenForSegmentFit may shift
                    // the glyph's start using the path's segment start and end lengths before it
                    // is mapped.
                    if (curveText is not ArcText)
                        arcLen = _AdjustArcLenForSegmentFit(arcLen, rawAdvCore,
                            metric.SegmentStarts, metric.SegmentEnds);
                    // Keep outer outline and counters together; do not keep only the longest loop.
                    var placed = PlaceGlyphPolylines(charPolylines, 0, 0,
                        unitScale, widthScaleToUse, shearFactor);
                    // Target length is the glyph centre. The offset from the path comes from
                    // GetDistanceFromPath, and half the raw width is passed on as the half-width.
                    var curvePieces = MapCharPolylinesToManagedPathCore(placed, metric,
                        arcLen + rawAdvCore * 0.5,
                        GetDistanceFromPath(), curveText, rawAdvCore * 0.5);
                    if (curvePieces != null)
                    {
                        foreach (var curvePiece in curvePieces)
                            AppendWithVertexBudget(allPolys, curvePiece, ref vertices, true);
                    }
                }

                // The cursor moves even when a glyph has no outlines, so a space still takes its
                // advance. Only glyphs that GetOrBuildGlyphPolylines returns null for are skipped
                // without moving it.
                arcLen += advance;
            }

            return FinishHollowText(allPolys);
        }

        /// <summary>
        /// Same mapping with a half-width of 0.
        /// </summary>
        private List<Pnt2d[]> MapCharPolylinesToManagedPath(
            List<Pnt2d[]> localPolylines,
            ManagedPolylineMetric metric,
            double targetLength,
            double offset,
            Text curveText)
        {
            return MapCharPolylinesToManagedPathCore(localPolylines, metric, targetLength,
                offset, curveText, 0);
        }

        /// <summary>
        /// C# % keeps the dividend's sign, so negatives are wrapped up into [0, 2π); -π/2 becomes
        /// 3π/2.
        /// </summary>
        private static double NormalizeRadians(double value)
        {
            value %= Math.PI * 2.0;
            return value < 0 ? value + Math.PI * 2.0 : value;
        }

        /// <summary>
        /// Places one glyph's local outlines on an OCCT curve, centred at baseArcLen +
        /// charHalfWidth. It returns null for a curve of near-zero length or where the tangent is
        /// degenerate.
        /// </summary>
        private List<Pnt2d[]> MapCharPolylinesToCurve(List<Pnt2d[]> localPolylines, Adaptor3d_Curve curve, CurveMetric metric, double baseArcLen,
            double charHalfWidth, double offset, bool flipForClosed) {
            double total = metric.TotalLength;
            if (total <= 1e-9)
                return null;

            double u = baseArcLen + charHalfWidth;

            // Closed or periodic curves wrap the length. Open curves clamp to an end parameter and
            // later push the point along the end tangent: with total 100 and u 105, the point sits
            // 5 past the last parameter; with u -3, it sits 3 before the first.
            bool isClosed = curve.IsClosed() || curve.IsPeriodic();
            double targetParam;
            double outDist = 0;
            var first = curve.FirstParameter();
            var last = curve.LastParameter();
            if (isClosed) {
                u = WrapClosedTextLength(u, total);
                targetParam = metric.GetParameterAtLength(u);
            }
            else if (u < 0) {
                targetParam = first;
                outDist = -u;
            }
            else if (u > total) {
                targetParam = last;
                outDist = u - total;
            }
            else {
                targetParam = metric.GetParameterAtLength(u);
            }

            Pnt pOnCurve = default;
            Vec d1 = default;
            curve.D1(targetParam, ref pOnCurve, ref d1);
            if (!isClosed && outDist > 1e-9 && d1.Magnitude() > 1e-9) {
                var dir = new Dir(d1);
                var ext = new Vec(dir.ToXYZ());
                pOnCurve.Translate(ext.Scaled(u < 0 ? -outDist : outDist));
            }
            // Tested after the extension step, so an overshoot on a degenerate end tangent is left
            // unmoved and then rejected here.
            if (d1.Magnitude() <= 1e-6) return null;

            Dir tangent = new Dir(d1);
            var tangentVec = new Vec(tangent.X, tangent.Y, tangent.Z);
            // The normal starts at +Z and is negated once for flipForClosed and once for
            // ReverseDirection; when both apply it returns to +Z. yDir is tangent × normal, so a
            // +X tangent with a +Z normal gives -Y, the right-hand side of travel.
            Dir surfaceNormal = new Dir(0, 0, 1);
            if (flipForClosed) surfaceNormal = new Dir(0, 0, -1);
            if (ReverseDirection) surfaceNormal = new Dir(-surfaceNormal.X, -surfaceNormal.Y, -surfaceNormal.Z);
            var surfaceNormalVec = new Vec(surfaceNormal.X, surfaceNormal.Y, surfaceNormal.Z);
            Vec yDir = tangentVec.Crossed(surfaceNormalVec);
            Dir xDir = tangent;

            double localYOffset = 0;
            Text textShape = this;
            if (textShape is PathText || textShape is ArcText)
            {
                // For path and arc text, the character axis may override the tangent as xDir. The
                // baseline shift is measured from the local outlines in that frame.
                if (TryGetCurveCharacterAxis(out var locePathXDirX, out var locePathXDirY))
                {
                    xDir = new Dir(locePathXDirX, locePathXDirY, 0);
                }
                localYOffset = GetPathBaselineShift(this, localPolylines,
                    xDir.X, xDir.Y, surfaceNormal.Z, yDir.X, yDir.Y,
                    UsesAlignedCurveGlyphAnchor(isClosed) ? charHalfWidth : 0);
            }

            // Apply baseline/content offset after the path-tangent frame is known.
            if (Math.Abs(offset + localYOffset) > 1e-6)
            {
                // The combined offset moves the anchor sideways along yDir. Net shifts within 1e-6
                // are ignored.
                pOnCurve.Translate(yDir.Scaled(offset + localYOffset));
            }
            // With the aligned anchor, the point moves back half a glyph width along xDir, so
            // local x = 0 lands before the centre rather than on it.
            if (UsesAlignedCurveGlyphAnchor(isClosed))
            {
                var xExt = new Vec(xDir.X, xDir.Y, xDir.Z);
                pOnCurve.Translate(xExt.Scaled(-charHalfWidth));
            }

            // The transform treats glyph coordinates as relative to the frame at pOnCurve, with x
            // along xDir and y = normal × xDir, and rewrites them in global coordinates.
            Ax3 finalAx3 = new Ax3(new Ax2(pOnCurve, surfaceNormal, xDir));
            Ax3 displayAx3 = new Ax3(new Ax2(new Pnt(0, 0, 0), new Dir(0, 0, 1), new Dir(1, 0, 0)));
            Trsf moveTrsf = new Trsf();
            moveTrsf.SetTransformation(finalAx3, displayAx3);

            // Mirroring reflects about the centre of the glyph's own bounding box, so the glyph
            // stays in place. With a box spanning x 0 to 10, x = 2 becomes 8.
            bool flipLocal = _IsMirrored || _IsFlippedY;
            double boxX = 0, boxY = 0, boxW = 0, boxH = 0;
            if (flipLocal)
                MeasureLocalBbox(localPolylines, out boxX, out boxY, out boxW, out boxH);

            var curvePolylines = new List<Pnt2d[]>(localPolylines.Count);
            foreach (var loop in localPolylines)
            {
                var curveLoop = new Pnt2d[loop.Length];
                for (int i = 0; i < loop.Length; i++)
                {
                    double px = loop[i].X;
                    double py = loop[i].Y;
                    if (flipLocal)
                    {
                        double centerX = boxX + boxW * 0.5;
                        double centerY = boxY + boxH * 0.5;
                        if (_IsMirrored) px = 2.0 * centerX - px;
                        if (_IsFlippedY) py = 2.0 * centerY - py;
                    }
                    // Z is dropped after the transform, so only the planar position survives.
                    var result = new Pnt(px, py, 0).Transformed(moveTrsf);
                    curveLoop[i] = new Pnt2d(result.X, result.Y);
                }

                curvePolylines.Add(curveLoop);
            }

            return curvePolylines;
        }
        /// <summary>
        /// Returns zeros for an empty set or one with only empty loops, because the min and max
        /// values stay inverted.
        /// </summary>
        private static void MeasureLocalBbox(List<Pnt2d[]> polylines, out double x, out double y, out double w, out double h)
        {
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var loop in polylines)
            {
                foreach (var p in loop)
                {
                    if (p.X < minX) minX = p.X;
                    if (p.Y < minY) minY = p.Y;
                    if (p.X > maxX) maxX = p.X;
                    if (p.Y > maxY) maxY = p.Y;
                }
            }

            if (minX > maxX || minY > maxY)
            {
                x = y = w = h = 0;
                return;
            }

            x = minX; y = minY; w = maxX - minX; h = maxY - minY;
        }
        /// <summary>
        /// Scales and skews about the minimum corner of all points. Near-identity parameters
        /// (within 1e-12) or no points at all return the input list itself, not a copy.
        /// </summary>
        protected internal static IReadOnlyList<Pnt2d[]> ApplyPost2DTransform(IReadOnlyList<Pnt2d[]> polys,
            double scaleX, double scaleY, double skewXRad, double skewYRad)
        {
            if (Math.Abs(scaleX - 1.0) <= 1e-12 && Math.Abs(scaleY - 1.0) <= 1e-12
                && Math.Abs(skewXRad) <= 1e-12 && Math.Abs(skewYRad) <= 1e-12) return polys;
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var loop in polys)
            {
                foreach (var p in loop)
                {
                    if (p.X < minX) minX = p.X;
                    if (p.Y < minY) minY = p.Y;
                    if (p.X > maxX) maxX = p.X;
                    if (p.Y > maxY) maxY = p.Y;
                }
            }
            if (minX > maxX || minY > maxY) return polys;
            double cx = minX, cy = minY;
            return ApplyPost2DTransformAroundAnchor(polys, scaleX, scaleY, skewXRad, skewYRad, cx, cy);
        }
        /// <summary>
        /// Each point, taken relative to the anchor, maps to x' = scaleX·x + tan(skewX)·y and y' =
        /// tan(skewY)·x + scaleY·y. For example, (3, 1) with skewX of 45° becomes (4, 1), and (3,
        /// 1) with scaleX 2 becomes (6, 1).
        /// </summary>
        protected internal static IReadOnlyList<Pnt2d[]> ApplyPost2DTransformAroundAnchor(IReadOnlyList<Pnt2d[]> polys,
            double scaleX, double scaleY, double skewXRad, double skewYRad, double anchorX = 0, double anchorY = 0)
        {
            if (Math.Abs(scaleX - 1.0) <= 1e-12 && Math.Abs(scaleY - 1.0) <= 1e-12
                && Math.Abs(skewXRad) <= 1e-12 && Math.Abs(skewYRad) <= 1e-12) return polys;
            double a = scaleX, b = scaleY, c = skewXRad, d = skewYRad;
            bool flipX = a < -1e-9, flipY = b < -1e-9;
            if (flipX) { a = -a; d = -d; }
            if (flipY) { b = -b; c = -c; }
            double tcx = Math.Tan(c), ty = Math.Tan(d);
            var result = new List<Pnt2d[]>(polys.Count);
            foreach (var loop in polys)
            {
                var nl = new Pnt2d[loop.Length];
                for (int i = 0; i < loop.Length; i++)
                {
                    double lx = loop[i].X - anchorX, ly = loop[i].Y - anchorY;
                    if (flipX) lx = -lx;
                    if (flipY) ly = -ly;
                    double px = a * lx + tcx * ly;
                    double py = ty * lx + b * ly;
                    nl[i] = new Pnt2d(px + anchorX, py + anchorY);
                }
                result.Add(nl);
            }
            return result;
        }


        /// <summary>
        /// 2D dot display applies only to DotMatrix fonts that are not a CodeBase and not engraved
        /// with an active 3D model.
        /// </summary>
        private bool _SupportsDotMatrixDisplay2D =>
            FontType == TextFontType.DotMatrix &&
            this is not Primitives.CodeBase &&
            !(Engraving is { Enable3D: true, Model3D: not null });

        /// <summary>
        /// Empty for unsupported text; otherwise the cache is refreshed first, so the returned list
        /// matches the current DisplaySignature.
        /// </summary>
        IReadOnlyList<Pnt2d> IDisplayPoint2DProvider.GetDisplayPoints() {
            if (!_SupportsDotMatrixDisplay2D)
                return Array.Empty<Pnt2d>();

            _UpdateDotDisplayGeometry();
            return _DotDisplayPoints;
        }
        private DisplayBounds2D _GetDotDisplayBounds() {
            _UpdateDotDisplayGeometry();
            return _DotDisplayBounds;
        }

        /// <summary>
        /// The cache is rebuilt only when it is missing or its signature is stale. Points are BRep
        /// vertices found outside any edge, and bounds come from an optimal bounding box. A null
        /// shape or an empty box leaves the bounds Empty.
        /// </summary>
        private void _UpdateDotDisplayGeometry()
        {
            if (_DotDisplayPoints != null && _DotDisplaySignature == DisplaySignature)
                return;

            var points = new List<Pnt2d>();
            var bounds = DisplayBounds2D.Empty;
            var brep = GetBRep();
            if (brep != null && !brep.IsNull())
            {
                using (var explorer = new TopExp_Explorer(brep,
                           TopAbs_ShapeEnum.TopAbs_VERTEX,
                           TopAbs_ShapeEnum.TopAbs_EDGE))
                {
                    while (explorer.More())
                    {
                        // Each vertex keeps only X and Y; Z is discarded.
                        var vertex = BRep_Tool.Pnt(explorer.Current().ToVertex());
                        points.Add(new Pnt2d(vertex.X, vertex.Y));
                        explorer.Next();
                    }
                }

                using (var bndBox = new Bnd_Box())
                {
                    BRepBndLib.AddOptimal(brep, bndBox, false, false);
                    if (!bndBox.IsVoid())
                    {
                        var min = bndBox.CornerMin();
                        var max = bndBox.CornerMax();
                        bounds = new DisplayBounds2D(min.X, min.Y, max.X, max.Y);
                    }
                }
            }

            // Results are stored even when empty, so later calls skip the rebuild until the
            // signature changes.
            _DotDisplayPoints = points;
            _DotDisplayBounds = bounds;
            _DotDisplaySignature = DisplaySignature;
        }

        /// <summary>
        /// True during deserialization or an undo restore, when ApplyPrimaryFontStyle must not
        /// re-resolve the face file.
        /// </summary>
        private bool RestoringFontStyles =>
            IsDeserializing || CoreContext.Current?.UndoHandler?.IsRestoring == true;

        /// <summary>
        /// A setter call with an unchanged value does nothing. Otherwise undo is recorded before
        /// the write, and ApplyPrimaryFontStyle may then swap _FontPath, adding a second undo entry
        /// for FontPath.
        /// </summary>
        [SerializeMember]
        public bool IsItalic
        {
            get => _IsItalic;
            set
            {
                if (_IsItalic == value) return;
                SaveUndo(nameof(IsItalic));
                _IsItalic = value;
                ApplyPrimaryFontStyle(_IsBold, value);
                Invalidate();
                RaisePropertyChanged(nameof(IsItalic));
                RaisePropertyChanged(nameof(EffectiveOtherIsItalic));
            }
        }

        /// <summary>
        /// Null means inherit. No face file is resolved here; OtherStyleFontPath picks the file at
        /// its point of use.
        /// </summary>
        [SerializeMember]
        public bool? OtherIsBold
        {
            get => _OtherIsBold;
            set
            {
                if (_OtherIsBold == value) return;
                SaveUndo(nameof(OtherIsBold));
                _OtherIsBold = value;
                Invalidate();
                RaisePropertyChanged(nameof(OtherIsBold));
                RaisePropertyChanged(nameof(EffectiveOtherIsBold));
            }
        }

        [SerializeMember]
        public bool? OtherIsItalic
        {
            get => _OtherIsItalic;
            set
            {
                if (_OtherIsItalic == value) return;
                SaveUndo(nameof(OtherIsItalic));
                _OtherIsItalic = value;
                Invalidate();
                RaisePropertyChanged(nameof(OtherIsItalic));
                RaisePropertyChanged(nameof(EffectiveOtherIsItalic));
            }
        }

        /// <summary>
        /// Precedence: the explicit override first, then the other font file's own style, then the
        /// primary flag OR'ed with the primary file's style.
        /// </summary>
        public bool EffectiveOtherIsBold => _OtherIsBold ?? (!string.IsNullOrWhiteSpace(_OtherTtfFontPath)
            ? FontFileResolver.GetFaceStyle(_OtherTtfFontPath).Bold
            : _IsBold || FontFileResolver.GetFaceStyle(_FontPath).Bold);
        public bool EffectiveOtherIsItalic => _OtherIsItalic ?? (!string.IsNullOrWhiteSpace(_OtherTtfFontPath)
            ? FontFileResolver.GetFaceStyle(_OtherTtfFontPath).Italic
            : _IsItalic || FontFileResolver.GetFaceStyle(_FontPath).Italic);

        /// <summary>
        /// Takes the flags from the file itself and writes the fields directly, so no undo is
        /// recorded and no face swap happens. The regular path falls back to the given path.
        /// </summary>
        internal void SelectPrimaryFontFaceStyle(string path)
        {
            var style = FontFileResolver.GetFaceStyle(path);
            OriginalRegularFontPath = FontFileResolver.GetVariantPath(path, false, false) ?? path;
            _IsBold = style.Bold;
            _IsItalic = style.Italic;
            RaisePropertyChanged(nameof(IsBold));
            RaisePropertyChanged(nameof(IsItalic));
            RaisePropertyChanged(nameof(EffectiveOtherIsBold));
            RaisePropertyChanged(nameof(EffectiveOtherIsItalic));
        }

        /// <summary>
        /// IsItalic's setter returns early on an unchanged value, so the explicit
        /// ApplyPrimaryFontStyle call still re-resolves the face when nothing changed.
        /// </summary>
        public void SetPrimaryFontStyle(bool bold, bool italic)
        {
            IsBold = bold;
            IsItalic = italic;
            ApplyPrimaryFontStyle(bold, italic);
            Invalidate();
        }

        /// <summary>
        /// Fallback order: the bold+italic variant, then the bold-only variant, then the source. A
        /// bold-italic request with no such file therefore gets the bold face.
        /// </summary>
        private static string ResolveStyleFace(string source, bool bold, bool italic)
        {
            return FontFileResolver.GetVariantPath(source, bold, italic)
                ?? FontFileResolver.GetVariantPath(source, bold, false)
                ?? source;
        }

        /// <summary>
        /// OriginalRegularFontPath is used only if it is non-blank and exists on disk; otherwise
        /// the current _FontPath is the source.
        /// </summary>
        private string PrimaryStyleSource =>
            string.IsNullOrWhiteSpace(OriginalRegularFontPath) || !File.Exists(OriginalRegularFontPath)
                ? _FontPath : OriginalRegularFontPath;

        /// <summary>
        /// Acts only on TTF fonts outside restore. The source is normalised to its regular variant
        /// before the style face is resolved. Undo is recorded only when the path actually changes,
        /// but notifications are always raised.
        /// </summary>
        private void ApplyPrimaryFontStyle(bool bold, bool italic)
        {
            if (_FontType != TextFontType.TTF || RestoringFontStyles) return;
            var source = PrimaryStyleSource;
            var regular = FontFileResolver.GetVariantPath(source, false, false) ?? source;
            var path = ResolveStyleFace(regular, bold, italic);
            if (_FontPath != path)
            {
                SaveUndo(nameof(FontPath));
                _FontPath = path;
            }
            OriginalRegularFontPath = regular;
            RaisePropertyChanged(nameof(FontPath));
            RaisePropertyChanged(nameof(EffectiveOtherIsBold));
            RaisePropertyChanged(nameof(EffectiveOtherIsItalic));
        }

        /// <summary>
        /// With no overrides, the other font path is used as-is, or the main path if it is blank.
        /// With an override, the source is the existing other file, else the existing original
        /// regular file, else mainPath, resolved with the effective flags.
        /// </summary>
        private string OtherStyleFontPath(string mainPath)
        {
            if (_OtherIsBold == null && _OtherIsItalic == null)
                return string.IsNullOrWhiteSpace(_OtherTtfFontPath) ? mainPath : _OtherTtfFontPath!;
            var source = string.IsNullOrWhiteSpace(_OtherTtfFontPath) || !File.Exists(_OtherTtfFontPath)
                ? (!string.IsNullOrWhiteSpace(OriginalRegularFontPath) && File.Exists(OriginalRegularFontPath)
                    ? OriginalRegularFontPath : mainPath)
                : _OtherTtfFontPath!;
            return ResolveStyleFace(source, EffectiveOtherIsBold, EffectiveOtherIsItalic);
        }

        /// <summary>
        /// Completes a batch of prepared text-data values. The primary block runs when a font path
        /// is supplied or a primary flag is given. Each flag is the explicit value, else the new
        /// file's style, else the current flag OR'ed with the current file's style.
        /// </summary>
        internal void AddPreparedFontStyleData(IDictionary<TextDataField, object> values,
            bool? bold, bool? italic, bool? otherBold, bool? otherItalic)
        {
            var hasFontPath = values.TryGetValue(TextDataField.FontPath, out var rawFontPath);
            if (hasFontPath || bold != null || italic != null)
            {
                var source = hasFontPath ? (string)rawFontPath! : PrimaryStyleSource;
                var regular = FontFileResolver.GetVariantPath(source, false, false) ?? source;
                var inherited = FontFileResolver.GetFaceStyle(hasFontPath ? source : _FontPath);
                var primaryBold = bold ?? (hasFontPath ? inherited.Bold : _IsBold || inherited.Bold);
                var primaryItalic = italic ?? (hasFontPath ? inherited.Italic : _IsItalic || inherited.Italic);
                // Storing the regular path lets later style toggles resolve from it rather than
                // from a styled face.
                values[TextDataField.OriginalRegularFontPath] = regular;
                values[TextDataField.FontPath] = ResolveStyleFace(regular, primaryBold, primaryItalic);
                values[TextDataField.IsBold] = primaryBold;
                values[TextDataField.IsItalic] = primaryItalic;
            }
            // A new other font path fills in both other flags from that file unless they are
            // given. Without one, only flags passed explicitly are written.
            if (values.TryGetValue(TextDataField.OtherTtfFontPath, out var rawOtherPath))
            {
                var inherited = FontFileResolver.GetFaceStyle((string)rawOtherPath!);
                values[TextDataField.OtherIsBold] = otherBold ?? inherited.Bold;
                values[TextDataField.OtherIsItalic] = otherItalic ?? inherited.Italic;
            }
            else
            {
                if (otherBold != null) values[TextDataField.OtherIsBold] = otherBold.Value;
                if (otherItalic != null) values[TextDataField.OtherIsItalic] = otherItalic.Value;
            }
        }

        /// <summary>
        /// Runs after a prepared text-data edit that carried font style fields: the field writes
        /// raise nothing for the derived style values, so they are raised here, as
        /// RestoreFontStyleState raises them.
        /// </summary>
        internal void AfterPreparedFontStyleDataEdit()
        {
            RaisePropertyChanged(nameof(EffectiveOtherIsBold));
            RaisePropertyChanged(nameof(EffectiveOtherIsItalic));
        }

        /// <summary>
        /// Undo is recorded for all seven values before any write. The fields are then set
        /// directly, bypassing setter face resolution, and the nine notifications follow
        /// Invalidate.
        /// </summary>
        internal void RestoreFontStyleState(string path, string regular, bool bold, bool italic,

            string otherPath, bool? otherBold, bool? otherItalic)
        {
            SaveUndo(nameof(FontPath));
            SaveUndo(nameof(OriginalRegularFontPath));
            SaveUndo(nameof(IsBold));
            SaveUndo(nameof(IsItalic));
            SaveUndo(nameof(OtherTtfFontPath));
            SaveUndo(nameof(OtherIsBold));
            SaveUndo(nameof(OtherIsItalic));
            _FontPath = path;
            _OriginalRegularFontPath = regular;
            _IsBold = bold;
            _IsItalic = italic;
            _OtherTtfFontPath = otherPath;
            _OtherIsBold = otherBold;
            _OtherIsItalic = otherItalic;
            Invalidate();
            foreach (var property in new[]
                     {
                         nameof(FontPath), nameof(OriginalRegularFontPath), nameof(IsBold),
                         nameof(IsItalic), nameof(OtherTtfFontPath), nameof(OtherIsBold),
                         nameof(OtherIsItalic), nameof(EffectiveOtherIsBold), nameof(EffectiveOtherIsItalic)
                     })
                RaisePropertyChanged(property);
        }

        /// <summary>
        /// Routes through the target's restore, so the target gets its own undo entries and
        /// notifications. Values are read through this instance's public properties.
        /// </summary>
        internal void CopyFontStylesTo(Text target)
        {
            target.RestoreFontStyleState(FontPath, OriginalRegularFontPath, IsBold, IsItalic,
                OtherTtfFontPath, OtherIsBold, OtherIsItalic);
        }
    }
}
