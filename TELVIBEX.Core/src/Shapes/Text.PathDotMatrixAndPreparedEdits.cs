/*
 * Lays out dot-matrix glyphs along a curve, maps single-line stroke polylines onto a measured
 * path, and backs prepared text edits. MakePathDotMatrix sets glyph spacing through
 * CurveGlyphAdvance and AdjustCurveRunWidth, then builds each glyph's dots in local space and
 * places it with TransformToCurve. Prepared edits move raw field values as boxed objects through
 * ReadPreparedTextData and InstallPreparedTextData. PrepareTextGeometryEdit measures a draft on a
 * detached clone through PreparedTextBounds and turns a requested width or height into scale and
 * skew values. PrepareObjectEditDerivedCaches snapshots derived caches so an edit can clear them
 * on Apply and restore them on Rollback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
    public partial class Text : Shape2D, IEngravable, IResizableShape, IDisplay2DProvider, IDisplayPoint2DProvider
    {
        /// <summary>
        /// 路径文字的点阵版本。
        /// </summary>
        private bool MakePathDotMatrix(
            TELVIBEX.Core.Shapes.Shape.MakeFlags flags,
            TELVIBEX.Core.Shapes.Text pathText,
            TELVIBEX.Occt.Adaptor3d_Curve curve,
            TELVIBEX.Core.Auxiliary.JczDmfFont font,
            string text,
            double pitch,
            double pitchX,
            double width,
            double advance,
            double halfArm)
        {
            // && binds tighter than ||, so either subclass's ReverseOrder flag reverses the
            // characters before layout. For example, "ABC" is laid out as "CBA" from the start
            // position.
            if (pathText is PathText ptPath && ptPath.ReverseOrder || pathText is ArcText arPath && arPath.ReverseOrder)
            {
                var chars = text.ToCharArray();
                Array.Reverse(chars);
                text = new string(chars);
            }

            // A curve of near-zero length (1e-9 or less) cannot host glyphs, so the method returns
            // false before BRep or the mode flags are touched.
            var metric = CreateCurveMetric(curve);
            if (metric.TotalLength <= 1e-9)
            {
                return false;
            }

            // In ArcText reference layout the incoming advance is replaced by width + CharSpacing;
            // otherwise it is kept.
            advance = CurveGlyphAdvance(width, advance);
            // With an aligned anchor the gap after the last glyph is dropped. For example, 3
            // chars, width 2 and advance 3 give 9 - (3 - 2) = 8.
            var runWidth = text.Length * advance;
            if (text.Length > 0 && pathText.UsesAlignedCurveGlyphAnchor(metric.IsClosed))
                runWidth -= advance - width;
            // The returned gap is added to every step, so the run fills the target that
            // AdjustCurveRunWidth wrote into runWidth. The start position is then computed from
            // that widened run.
            var distributionGap = AdjustCurveRunWidth(ref runWidth, text.Length, metric.TotalLength);
            advance += distributionGap;
            var arcLen = CalculateStartPathLength(metric, runWidth);

            // The segment lengths and their cumulative parameters feed _AdjustArcLenForSegmentFit
            // for each glyph below.
            _TryGetSegmentLengths(curve, metric, out var segLengths, out var segCumU);

            // One compound collects every placed glyph and becomes BRep at the end.
            var bb = new BRep_Builder();
            var compound = new TopoDS_Compound();
            bb.MakeCompound(compound);

            for (int ci = 0; ci < text.Length; ci++)
            {
                var ch = text[ci];
                // A character with no dots, or one the font lacks, still consumes one advance, so
                // later glyphs keep their positions.
                if (!font.TryGetDots(ch, out var dots) || dots.Length == 0)
                {
                    arcLen += advance;
                    continue;
                }

                // The fitted position replaces arcLen itself, so any shift applied here carries
                // forward into every later glyph's position.
                arcLen = _AdjustArcLenForSegmentFit(arcLen, width, segLengths, segCumU);

                // Build the unit dot geometry once per glyph, then relocate it per anchor point
                var glyphShape = new TopoDS_Compound();
                bb.MakeCompound(glyphShape);
                foreach (var (cx, cy) in dots)
                {
                    // Each lit cell is drawn at its centre. For example, cx = 2 with pitchX = 0.4
                    // gives localX = (2 + 0.5) * 0.4 = 1.0.
                    var localX = (cx + 0.5) * pitchX;
                    var localY = (cy + 0.5) * pitch;

                    // 点亮点本身
                    var vertex = new TopoDS_Vertex();
                    // The vertex keeps the dot as a point even when neither diagonal below is
                    // built.
                    bb.MakeVertex(vertex, new Pnt(localX, localY, 0), 1e-7);
                    bb.Add(glyphShape, vertex);

                    // 发射对角短线段
                    var edge1 = new BRepBuilderAPI_MakeEdge(
                        new Pnt(localX - halfArm, localY - halfArm, 0),
                        new Pnt(localX + halfArm, localY + halfArm, 0));
                    // The two diagonals form an X that spans ±halfArm on both axes around the dot
                    // centre.
                    var edge2 = new BRepBuilderAPI_MakeEdge(
                        new Pnt(localX - halfArm, localY + halfArm, 0),
                        new Pnt(localX + halfArm, localY - halfArm, 0));
                    // A builder that reports not done is skipped; the vertex already added still
                    // marks the dot.
                    if (edge1.IsDone()) bb.Add(glyphShape, edge1.Edge());
                    if (edge2.IsDone()) bb.Add(glyphShape, edge2.Edge());
                }

                TopoDS_Shape shapeToTransform = glyphShape;
                // Mirroring happens in glyph-local space before placement, so the glyph flips
                // about its own centre rather than about the curve.
                if (IsMirrored || IsFlippedY)
                    shapeToTransform = MirrorShapeAroundCenter(glyphShape, IsMirrored, IsFlippedY);

                var transformed = TransformToCurve(shapeToTransform, curve, arcLen, width * 0.5, GetDistanceFromPath(), metric);
                // A single glyph that cannot be placed aborts the whole build with false, leaving
                // BRep unchanged.
                if (transformed == null || transformed.IsNull())
                {
                    return false;
                }

                bb.Add(compound, transformed);

                arcLen += advance;
            }

            // Point-cloud mode is set and wire-cloud mode cleared before base.MakeInternal runs,
            // so the base build sees the dot compound in the right mode.
            BRep = compound;
            IsPointCloudMode = true;
            IsWireCloudMode = false;
            _CurArcCursorScale = 1.0;
            return base.MakeInternal(flags);
        }

        /// <summary>
        /// True for glyph spacing, for PathText when it reports an aligned anchor for this open or
        /// closed state, or for ArcText reference layout. Callers then drop the trailing gap and
        /// shift each glyph back by half its width.
        /// </summary>
        internal bool UsesAlignedCurveGlyphAnchor(bool closed)
        {
            return UsesGlyphSpacing
                || (this is PathText path && path.UsesAlignedGlyphAnchor(closed))
                || (this is ArcText arc && arc.UseReferenceLayout);
        }

        /// <summary>
        /// Only PathText and ArcText can report an outline baseline; any other Text yields false.
        /// </summary>
        private bool UsesCurveOutlineBaseline => this is PathText paired && paired.UsesOutlineBaseline
            || this is ArcText arc && arc.UsesOutlineBaseline;

        private double ResolveCurveBaselineShift(double minimum, double maximum)
        {
            // Plain Text gets a shift of 0; the subclasses decide from the measured minimum and
            // maximum.
            return this is PathText paired
                ? paired.ResolveBaselineShift(minimum, maximum)
                : this is ArcText arc ? arc.ResolveBaselineShift(minimum, maximum) : 0;
        }

        private bool TryGetCurveCharacterAxis(out double x, out double y)
        {
            if (this is PathText paired)
                return paired.TryGetFixedCharacterAxis(out x, out y);
            if (this is ArcText arc)
                return arc.TryGetFixedCharacterAxis(out x, out y);
            // With no fixed axis the out values are (1, 0) and the result is false, so callers
            // keep the curve tangent.
            x = 1;
            y = 0;
            return false;
        }

        protected double CurveGlyphAdvance(double width, double originalAdvance)
        {
            // For example, width 5 and CharSpacing 1 give an advance of 6 in reference layout.
            return this is ArcText arc && arc.UseReferenceLayout ? width + CharSpacing : originalAdvance;
        }

        protected double AdjustCurveRunWidth(ref double runWidth, int count, double pathLength)
        {
            // Distribution applies only to ArcText reference layout in DistributionAngle mode with
            // at least two characters; in every other case runWidth is untouched and the gap is 0.
            if (this is not ArcText arc
                || !arc.UseReferenceLayout
                || arc.CurveSpacingMode != ArcTextSpacingMode.DistributionAngle
                || count < 2)
            {
                return 0;
            }

            // The run spans the given share of 360 degrees of the path. For example, length 100,
            // angle 90, runWidth 19 and 4 chars give target 25 and gap (25 - 19) / 3 = 2. A run
            // longer than the target gives a negative gap that tightens spacing.
            var target = pathLength * arc.DistributionAngle / 360.0;
            var gap = (target - runWidth) / (count - 1);
            runWidth = target;
            return gap;
        }

        private static double WrapClosedTextLength(double value, double length)
        {
            // The result falls in [0, length), except that a positive exact multiple maps to
            // length. For example, with length 10, 20 gives 10, 0 gives 0 and -3 gives 7.
            var r = value % length;
            if (r < 0)
                r += length;
            return r != 0 || !(value > 0) ? r : length;
        }

        private static void PathNormalProjection(
            double xAxisX,
            double xAxisY,
            double zSign,
            double offsetX,
            double offsetY,
            out double x,
            out double y)
        {
            // Gives the negated components of the offset vector along xAxis and along its
            // perpendicular (-zSign*xAxisY, zSign*xAxisX). For example, xAxis (1,0), zSign 1 and
            // offset (0,1) give (0, -1).
            x = -(offsetX * xAxisX + offsetY * xAxisY);
            y = -(offsetX * -zSign * xAxisY + offsetY * zSign * xAxisX);
        }

        private double GetPathBaselineShift(
            Text path,
            TopoDS_Shape glyph,
            double xAxisX,
            double xAxisY,
            double zSign,
            double offsetX,
            double offsetY,
            double halfWidth)
        {
            // Without an outline baseline the subclass resolves the shift from a zero extent, and
            // the glyph is not measured.
            if (!path.UsesCurveOutlineBaseline)
                return path.ResolveCurveBaselineShift(0, 0);
            PathNormalProjection(xAxisX, xAxisY, zSign, offsetX, offsetY, out var nx, out var ny);
            var minimum = double.PositiveInfinity;
            var maximum = double.NegativeInfinity;
            if (FontType == TextFontType.DotMatrix)
            {
                // Passing TopAbs_EDGE as the avoid type visits only free vertices, so the dot
                // centres are measured and the diagonal end points are not.
                using (var e = new TopExp_Explorer(glyph, TopAbs_ShapeEnum.TopAbs_VERTEX, TopAbs_ShapeEnum.TopAbs_EDGE))
                {
                    for (; e.More(); e.Next())
                    {
                        var point = BRep_Tool.Pnt(e.Current().ToVertex());
                        var value = nx * point.X + ny * point.Y;
                        minimum = Math.Min(minimum, value);
                        maximum = Math.Max(maximum, value);
                    }
                }
            }
            else
            {
                var rotation = default(Trsf);
                // A rotation of atan2(nx, ny) about Z turns the direction (nx, ny) onto +Y, so the
                // box's Y range gives the glyph's extent along that direction.
                rotation.SetRotation(new Ax1(new Pnt(0, 0, 0), new Dir(0, 0, 1)), Math.Atan2(nx, ny));
                using var rotated = new BRepBuilderAPI_Transform(glyph, rotation, true);
                using var bounds = new Bnd_Box();
                BRepBndLib.AddOptimal(rotated.Shape(), bounds, false, false);
                if (!bounds.IsVoid())
                {
                    minimum = bounds.CornerMin().Y;
                    maximum = bounds.CornerMax().Y;
                }
            }
            // Infinite bounds, from an empty glyph or a void box, become 0. The nx * halfWidth
            // term is then taken off the resolved shift.
            return path.ResolveCurveBaselineShift(
                double.IsFinite(minimum) ? minimum : 0,
                double.IsFinite(maximum) ? maximum : 0) - nx * halfWidth;
        }

        private double GetPathBaselineShift(
            Text path,
            List<Pnt2d[]> glyph,
            double xAxisX,
            double xAxisY,
            double zSign,
            double offsetX,
            double offsetY,
            double halfWidth)
        {
            if (!path.UsesCurveOutlineBaseline)
                return path.ResolveCurveBaselineShift(0, 0);
            PathNormalProjection(xAxisX, xAxisY, zSign, offsetX, offsetY, out var nx, out var ny);
            // The bounding box gives the centre that mirroring and flipping reflect about,
            // matching the placement in MapCharPolylinesToManagedPathCore.
            MeasureLocalBbox(glyph, out var left, out var bottom, out var width, out var height);
            var minimum = double.PositiveInfinity;
            var maximum = double.NegativeInfinity;
            foreach (var stroke in glyph)
                foreach (var point in stroke)
                {
                    // Reflection about the box centre: left 0, width 4 and X 1 give 3.
                    var x = _IsMirrored ? 2 * (left + width * 0.5) - point.X : point.X;
                    var y = _IsFlippedY ? 2 * (bottom + height * 0.5) - point.Y : point.Y;
                    var v = nx * x + ny * y;
                    minimum = Math.Min(minimum, v);
                    maximum = Math.Max(maximum, v);
                }
            return path.ResolveCurveBaselineShift(
                double.IsFinite(minimum) ? minimum : 0,
                double.IsFinite(maximum) ? maximum : 0) - nx * halfWidth;
        }

        private List<Pnt2d[]> MapCharPolylinesToManagedPathCore(
            List<Pnt2d[]> localPolylines,
            ManagedPolylineMetric metric,
            double targetLength,
            double offset,
            Text curveText,
            double halfWidth)
        {
            // Returns null when the metric cannot be evaluated at targetLength; the caller then
            // has no placement for this glyph.
            if (!metric.TryEvaluate(targetLength, out var point, out var dx, out var dy))
            {
                return null;
            }

            // ReverseDirection and counter-clockwise winding each flip the side, so when both hold
            // they cancel back to +1.
            var reved = curveText.ReverseDirection ? -1 : 1;
            if (metric.IsCounterClockwise)
            {
                reved = -reved;
            }
            // The normal is the tangent turned -90 degrees times reved. For example, tangent (1,0)
            // with reved 1 gives normal (0,-1).
            var normalX = dy * reved;
            var normalY = -dx * reved;
            var xAxisX = dx;
            var xAxisY = dy;
            var baselineShift = 0.0;
            // Only PathText and ArcText get a fixed character axis, a baseline shift and the
            // half-width anchor shift; other text sits on the tangent at the evaluated point.
            if (curveText is PathText or ArcText)
            {
                if (curveText.TryGetCurveCharacterAxis(out var fixedX, out var fixedY))
                {
                    xAxisX = fixedX;
                    xAxisY = fixedY;
                }
                baselineShift = GetPathBaselineShift(
                    curveText,
                    localPolylines,
                    xAxisX,
                    xAxisY,
                    reved,
                    normalX,
                    normalY,
                    curveText.UsesAlignedCurveGlyphAnchor(metric.IsClosed) ? halfWidth : 0);
                // With an aligned anchor the origin backs off half a glyph width along the
                // character axis, so the glyph is centred on the target length.
                if (curveText.UsesAlignedCurveGlyphAnchor(metric.IsClosed))
                    point = new Pnt2d(point.X - xAxisX * halfWidth, point.Y - xAxisY * halfWidth);
            }
            // The origin moves along the normal, not along the local Y axis, by the user offset
            // plus the baseline shift.
            point = new Pnt2d(
                point.X + normalX * (offset + baselineShift),
                point.Y + normalY * (offset + baselineShift));

            // The local Y axis is the character axis turned +90 degrees times reved. For example,
            // (1,0) with reved 1 gives (0,1).
            var localYAxisX = -reved * xAxisY;
            var localYAxisY = reved * xAxisX;
            MeasureLocalBbox(localPolylines, out var localLeft, out var localBottom, out var localWidth, out var localHeight);

            var result = new List<Pnt2d[]>(localPolylines.Count);
            foreach (var polyline in localPolylines)
            {
                var transformed = new Pnt2d[polyline.Length];
                for (var i = 0; i < polyline.Length; i++)
                {
                    // Mirroring reflects about the box centre in local space before rotation, so
                    // the glyph keeps its footprint on the path.
                    var localX = _IsMirrored ? 2.0 * (localLeft + localWidth * 0.5) - polyline[i].X : polyline[i].X;
                    var localY = _IsFlippedY ? 2.0 * (localBottom + localHeight * 0.5) - polyline[i].Y : polyline[i].Y;
                    // Each world point is origin + localX * xAxis + localY * localYAxis.
                    transformed[i] = new Pnt2d(
                        point.X + localX * xAxisX + localY * localYAxisX,
                        point.Y + localX * xAxisY + localY * localYAxisY);
                }
                result.Add(transformed);
            }

            return result;
        }

        /// <summary>
        /// Returns the boxed backing field for code-text data. Any field not listed throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        internal object ReadPreparedCodeTextData(CodeDataField field) => field switch
        {
            CodeDataField.TextHeight => _Height,
            CodeDataField.TextSingleHeight => _SingleHeight,
            CodeDataField.TextSpacing => _TextSpacing,
            CodeDataField.CharSpacing => _CharSpacing,
            CodeDataField.SpacingMode => _SpacingMode,
            CodeDataField.ScaleX => _ScaleX,
            CodeDataField.ScaleY => _ScaleY,
            CodeDataField.SkewAngle => _SkewAngle,
            CodeDataField.SkewAngleY => _SkewAngleY,
            CodeDataField.IsMirrored => _IsMirrored,
            CodeDataField.IsFlippedY => _IsFlippedY,
            _ => throw new ArgumentOutOfRangeException(nameof(field))
        };

        internal void InstallPreparedCodeTextData(CodeDataField field, object value)
        {
            // The value is unboxed with a direct cast, so a value of the wrong boxed type throws
            // InvalidCastException. This only writes raw fields and does not invalidate derived
            // caches.
            switch (field)
            {
                case CodeDataField.TextHeight: _Height = (double)value; break;
                case CodeDataField.TextSingleHeight: _SingleHeight = (double)value; break;
                case CodeDataField.TextSpacing: _TextSpacing = (double)value; break;
                case CodeDataField.CharSpacing: _CharSpacing = (double)value; break;
                case CodeDataField.SpacingMode: _SpacingMode = (TextSpacingMode)value; break;
                case CodeDataField.ScaleX: _ScaleX = (double)value; break;
                case CodeDataField.ScaleY: _ScaleY = (double)value; break;
                case CodeDataField.SkewAngle: _SkewAngle = (double)value; break;
                case CodeDataField.SkewAngleY: _SkewAngleY = (double)value; break;
                case CodeDataField.IsMirrored: _IsMirrored = (bool)value; break;
                case CodeDataField.IsFlippedY: _IsFlippedY = (bool)value; break;
                default: throw new ArgumentOutOfRangeException(nameof(field));
            }
        }

        /// <summary>
        /// The snapshot is taken when the edit is prepared, not when Apply runs, so Rollback
        /// restores the state from before the edit even after several Apply calls.
        /// </summary>
        internal override (Action Apply, Action Rollback) PrepareObjectEditDerivedCaches()
        {
            var inherited = base.PrepareObjectEditDerivedCaches();
            var baseBox = _BaseBox2d;
            var hasBox = _HasBaseBox2d;
            var paths = _BakedTextPaths;
            var flip = _CachedFlipCurve;
            var flipClosed = _CachedFlipForClosed;
            var characters = _CharacterCache;
            var incremental = _IncrementalBuildMode;
            var autoText = _LastRenderedAutoText;
            return (
                () =>
                {
                    // Apply clears the box flag, baked paths, flip curve, character cache,
                    // incremental mode and last auto text, so the next build recomputes them. It
                    // leaves _BaseBox2d and _CachedFlipForClosed in place, and Rollback restores
                    // those as well.
                    inherited.Apply?.Invoke();
                    _HasBaseBox2d = false;
                    _BakedTextPaths = null;
                    _CachedFlipCurve = null;
                    _CharacterCache = new Dictionary<int, TextCharacterCache>();
                    _IncrementalBuildMode = false;
                    _LastRenderedAutoText = null;
                },
                () =>
                {
                    inherited.Rollback?.Invoke();
                    _BaseBox2d = baseBox;
                    _HasBaseBox2d = hasBox;
                    _BakedTextPaths = paths;
                    _CachedFlipCurve = flip;
                    _CachedFlipForClosed = flipClosed;
                    _CharacterCache = characters;
                    _IncrementalBuildMode = incremental;
                    _LastRenderedAutoText = autoText;
                });
        }

        internal static IDisposable BeginPreparedConstruction()
        {
            // Raises a static depth counter. Each call must be paired with disposing the returned
            // scope.
            _PreparedConstructionDepth++;
            return new PreparedConstructionScope();
        }

        internal static Text CreatePreparedConversion(Func<Text> create, Action<Text> initialize)
        {
            // The scope is disposed in finally before ownership is refreshed, so the refresh runs
            // outside the construction scope. If initialize throws, the partly built text is still
            // refreshed before the exception propagates; if create throws, there is nothing to
            // refresh.
            var scope = BeginPreparedConstruction();
            Text result = null;
            try
            {
                result = create();
                initialize(result);
                return result;
            }
            finally
            {
                scope.Dispose();
                result?.RefreshPreparedTextOwnership();
            }
        }

        internal void RefreshPreparedTextOwnership()
        {
            // Text lacking a Body or an OwnerDocument counts as detached. It drops its auto-text
            // subscription and update interval, while attached text resynchronises both.
            _PreparedTextDetached = Body == null || OwnerDocument == null;
            if (_PreparedTextDetached)
            {
                if (_AutoTextSubscribed)
                {
                    AutoTextConfig.ConfigChanged -= OnAutoTextConfigChanged;
                    _AutoTextSubscribed = false;
                }
                _Controller?.SetUpdateInterval(null, false);
            }
            else
            {
                SyncAutoTextSubscription();
                UpdateAutoTextTimer();
            }
        }

        /// <summary>
        /// Exact type match, so subclasses other than RectangleText do not support prepared text
        /// data.
        /// </summary>
        internal bool SupportsPreparedTextData =>
            GetType() == typeof(Text) || GetType() == typeof(RectangleText);

        /// <summary>
        /// Takes the fields in enum declaration order up to, but not including, BoxWidth, so
        /// reordering TextDataField changes what is captured. Overrides can add later fields.
        /// </summary>
        private protected virtual IEnumerable<TextDataField> PreparedTextFields =>
            Enum.GetValues<TextDataField>().TakeWhile(@field => @field != TextDataField.BoxWidth);

        /// <summary>
        /// Hook run after raw values are installed on a measurement clone, before its caches are
        /// reset.
        /// </summary>
        private protected virtual void PreparedTextRawInstalled()
        {
        }

        private protected virtual object ReadPreparedTextData(TextDataField field) => field switch
        {
            TextDataField.TextContent => _TextContent,
            TextDataField.FontType => _FontType,
            TextDataField.FontPath => _FontPath,
            TextDataField.OtherTtfFontPath => _OtherTtfFontPath,
            TextDataField.EnFontPath => _EnFontPath,
            TextDataField.CnFontPath => _CnFontPath,
            TextDataField.DotMatrixFontPath => _DotMatrixFontPath,
            TextDataField.Height => _Height,
            TextDataField.SingleHeight => _SingleHeight,
            TextDataField.CharSpacing => _CharSpacing,
            TextDataField.TextSpacing => _TextSpacing,
            TextDataField.SpacingMode => _SpacingMode,
            TextDataField.GlyphSpacingVersion => _GlyphSpacingVersion,
            TextDataField.ScaleX => _ScaleX,
            TextDataField.ScaleY => _ScaleY,
            TextDataField.SkewAngle => _SkewAngle,
            TextDataField.SkewAngleY => _SkewAngleY,
            TextDataField.IsMirrored => _IsMirrored,
            TextDataField.IsFlippedY => _IsFlippedY,
            TextDataField.JumpEnabled => _JumpEnabled,
            TextDataField.JumpSize => _JumpSize,
            TextDataField.LineGapMm => _LineGapMm,
            TextDataField.IsBold => _IsBold,
            TextDataField.IsItalic => _IsItalic,
            TextDataField.OtherIsBold => _OtherIsBold,
            TextDataField.OtherIsItalic => _OtherIsItalic,
            TextDataField.OriginalRegularFontPath => _OriginalRegularFontPath,
            _ => throw new ArgumentOutOfRangeException(nameof(field))
        };

        /// <summary>
        /// Nullable fields unbox through nullable casts, so null is accepted for LineGapMm,
        /// OtherIsBold and OtherIsItalic. Other value-type fields throw on null.
        /// </summary>
        private protected virtual void InstallPreparedTextData(TextDataField field, object value)
        {
            switch (field)
            {
                case TextDataField.TextContent: _TextContent = (string)value; break;
                case TextDataField.FontType: _FontType = (TextFontType)value; break;
                case TextDataField.FontPath: _FontPath = (string)value; break;
                case TextDataField.OtherTtfFontPath: _OtherTtfFontPath = (string)value; break;
                case TextDataField.EnFontPath: _EnFontPath = (string)value; break;
                case TextDataField.CnFontPath: _CnFontPath = (string)value; break;
                case TextDataField.DotMatrixFontPath: _DotMatrixFontPath = (string)value; break;
                case TextDataField.Height: _Height = (double)value; break;
                case TextDataField.SingleHeight: _SingleHeight = (double)value; break;
                case TextDataField.CharSpacing: _CharSpacing = (double)value; break;
                case TextDataField.TextSpacing: _TextSpacing = (double)value; break;
                case TextDataField.SpacingMode: _SpacingMode = (TextSpacingMode)value; break;
                case TextDataField.GlyphSpacingVersion: _GlyphSpacingVersion = (int)value; break;
                case TextDataField.ScaleX: _ScaleX = (double)value; break;
                case TextDataField.ScaleY: _ScaleY = (double)value; break;
                case TextDataField.SkewAngle: _SkewAngle = (double)value; break;
                case TextDataField.SkewAngleY: _SkewAngleY = (double)value; break;
                case TextDataField.IsMirrored: _IsMirrored = (bool)value; break;
                case TextDataField.IsFlippedY: _IsFlippedY = (bool)value; break;
                case TextDataField.JumpEnabled: _JumpEnabled = (bool)value; break;
                case TextDataField.JumpSize: _JumpSize = (double)value; break;
                case TextDataField.LineGapMm: _LineGapMm = (double?)value; break;
                case TextDataField.IsBold: _IsBold = (bool)value; break;
                case TextDataField.IsItalic: _IsItalic = (bool)value; break;
                case TextDataField.OtherIsBold: _OtherIsBold = (bool?)value; break;
                case TextDataField.OtherIsItalic: _OtherIsItalic = (bool?)value; break;
                case TextDataField.OriginalRegularFontPath: _OriginalRegularFontPath = (string)value; break;
                default: throw new ArgumentOutOfRangeException(nameof(field));
            }
        }

        private Dictionary<TextDataField, object> CapturePreparedTextData()
        {
            // Builds a snapshot keyed by every field PreparedTextFields yields, read through the
            // virtual reader.
            return PreparedTextFields.ToDictionary(
                field => field,
                ReadPreparedTextData);
        }

        private protected virtual Dictionary<TextDataField, object> PrepareGlyphSpacingDraft(
            IReadOnlyDictionary<TextDataField, object> values)
        {
            // A null draft becomes an empty dictionary, and the caller's dictionary is never
            // modified.
            var copy = values == null
                ? new()
                : new Dictionary<TextDataField, object>(values);
            // Editing spacing mode, char spacing or text spacing without an explicit
            // GlyphSpacingVersion marks the draft as version 1.
            if (!copy.ContainsKey(TextDataField.GlyphSpacingVersion)
                && (copy.ContainsKey(TextDataField.SpacingMode)
                    || copy.ContainsKey(TextDataField.CharSpacing)
                    || copy.ContainsKey(TextDataField.TextSpacing)))
            {
                copy[TextDataField.GlyphSpacingVersion] = 1;
            }
            return copy;
        }

        internal PreparedObjectEditPart PrepareTextDataEdit(
            Model owner,
            IReadOnlyDictionary<TextDataField, object> values)
        {
            // Wraps the normalised draft into an edit part with updateGeometryBox false.
            return new PreparedTextData(
                owner,
                this,
                PrepareGlyphSpacingDraft(values),
                updateGeometryBox: false);
        }

        internal PreparedObjectEditPart PrepareTextAffineEdit(
            Model owner,
            double scaleX,
            double scaleY,
            double skewX,
            double skewY,
            bool mirrorX,
            bool mirrorY)
        {
            // Scales are made positive and raised to at least MinScale; mirroring is carried only
            // by the two flags. For example, a scaleX of -2 becomes 2.
            return PrepareTextDataEdit(owner, new Dictionary<TextDataField, object>()
            {
                [TextDataField.ScaleX] = Math.Max(MinScale, Math.Abs(scaleX)),
                [TextDataField.ScaleY] = Math.Max(MinScale, Math.Abs(scaleY)),
                [TextDataField.SkewAngle] = skewX,
                [TextDataField.SkewAngleY] = skewY,
                [TextDataField.IsMirrored] = mirrorX,
                [TextDataField.IsFlippedY] = mirrorY
            });
        }

        private DisplayBounds2D PreparedTextBounds(IReadOnlyDictionary<TextDataField, object> values)
        {
            // An empty draft changes nothing, so the current bounds are returned without cloning.
            if (values.Count == 0)
            {
                return GetDisplayBounds();
            }

            // The clone is built from a read-only proxy set to skew-unit version 1, so the live
            // text is never changed by measuring.
            var live = CreateReadonlySerializationProxy();
            live._SkewAngleUnitVersion = 1;
            var clone = (Text)(object)ExistingGeometryClone.Create(
                live,
                out _);
            // Auto text is resolved into fixed content on the clone and then switched off, so the
            // measurement uses the current text with no subscriptions.
            if (AutoTextEnabled)
            {
                clone._TextContent = GetEffectiveTextContent();
            }
            clone._AutoTextEnabled = false;
            foreach (var (field, value) in values)
            {
                clone.InstallPreparedTextData(field, value);
            }
            clone.PreparedTextRawInstalled();
            // Clearing the clone's derived caches and runtime forces its bounds to be rebuilt from
            // the installed draft values.
            clone.PrepareObjectEditDerivedCaches().Apply?.Invoke();
            clone.InvalidateRuntime();
            return clone.GetDisplayBounds();
        }

        internal PreparedCurveGeometry PrepareTextGeometryEdit(
            Model owner,
            double? width,
            double? height,
            IReadOnlyDictionary<TextDataField, object> draft = null)
        {
            var current = GetDisplayBounds();
            var values = PrepareGlyphSpacingDraft(draft);
            // Takes a draft value, or the current field when the key is absent or null, and casts
            // it to double, so a non-double entry throws.
            double Read(TextDataField field) => (double)(values.GetValueOrDefault(field) ?? ReadPreparedTextData(field));
            // A uniform Height edit also sets SingleHeight to the same value.
            if (values.TryGetValue(TextDataField.Height, out var uniformHeight))
            {
                values[TextDataField.SingleHeight] = uniformHeight;
            }
            var measured = PreparedTextBounds(values);
            // Invalid current or draft bounds throw ArgumentException instead of returning a
            // broken edit.
            if (!current.IsValid || !measured.IsValid)
            {
                throw new ArgumentException("The text frame is unavailable.");
            }
            if (width != null || height != null)
            {
                // Each null target is left to CurveGeometryBounds.ResizeRatio, which receives the
                // parameter name for its errors.
                var xRatio = CurveGeometryBounds.ResizeRatio(width, measured.Width, nameof(width));
                var yRatio = CurveGeometryBounds.ResizeRatio(height, measured.Height, nameof(height));
                values[TextDataField.ScaleX] = Read(TextDataField.ScaleX) * xRatio;
                values[TextDataField.ScaleY] = Read(TextDataField.ScaleY) * yRatio;
                // Skew is scaled through its tangent so the slant follows the stretch. For
                // example, 45 degrees with xRatio 2 becomes atan(2), about 63.43 degrees.
                values[TextDataField.SkewAngle] = Math.Atan(Math.Tan(
                    Read(TextDataField.SkewAngle) * Math.PI / 180) * xRatio) * 180 / Math.PI;
                values[TextDataField.SkewAngleY] = Math.Atan(Math.Tan(
                    Read(TextDataField.SkewAngleY) * Math.PI / 180) * yRatio) * 180 / Math.PI;
                // Bounds are measured again with the new scale and skew, so the result reflects
                // the actual resized text.
                measured = PreparedTextBounds(values);
            }
            return new PreparedCurveGeometry(
                PrepareTextDataEdit(owner, values),
                current,
                measured);
        }

        /// <summary>Build display polylines for single-line JSF/SHX text.</summary>
        protected internal bool TryBuildSingleLineDisplayPolylines(
            out IReadOnlyList<Pnt2d[]> polylines,
            Adaptor3d_Curve pathOverride = null)
        {
            // For a JSF font, an override path without glyph spacing yields an empty list and so
            // false. SHX fonts always build, with or without an override.
            IReadOnlyList<Pnt2d[]> result = _IsCurrentFontJsf()
                ? UsesGlyphSpacing || pathOverride == null
                    ? BuildJsfDisplayPolylines(pathOverride)
                    : new List<Pnt2d[]>()
                : BuildShxDisplayPolylines(pathOverride);
            // A null build result becomes an empty array, so the out value is never null.
            polylines = result ?? Array.Empty<Pnt2d[]>();
            return polylines.Count > 0;
        }
    }
}
