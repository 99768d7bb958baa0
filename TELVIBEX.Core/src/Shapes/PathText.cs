/*
 * Builds text laid out along a path. _PreparePathGeometry resolves the path, either the operand's
 * B-Rep in XOY or the serialized Path, into PathEdge and a curve adaptor; closed wires are
 * normalized so their signed area is negative. MakeInternal lays out glyphs with scale and skew
 * neutralized, keeps that result as _BaseCompound, then applies ScaleX/ScaleY/skew through
 * _ApplyShapeTransform around an anchor. GetUngappedDisplayPolylines produces the matching display
 * polylines, caches them by DisplaySignature, and records the anchor and decoration count. The
 * IResizableShape members turn resize requests into scale and offset changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using Boolean2DTool = TELVIBEX.Core.Shapes.Boolean2DTool;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// Represents text distributed along a path.
    /// </summary>
    public partial class PathText : Text, IResizableShape
    {
        /// <summary>
        /// Any position other than Original means glyphs are placed relative to an aligned anchor.
        /// </summary>
        internal Boolean UsesAlignedGlyphAnchor(Boolean closed)
        {
            return closed
                ? ClosedPosition != PathTextClosedPosition.Original
                : OpenPosition != PathTextOpenPosition.Original;
        }

        /// <summary>
        /// Where text starts along the path. Closed, non-Original case with integer position p:
        /// unreversed uses (4 - p) % 4 quarter turns, so p = 1, length 100, width 20, Offset 0
        /// gives 75 - 10 = 65; reversed uses p turns and gives 25 - 10 = 15. Open Center with
        /// Offset 5 gives 5 + 0.5 * 80 = 45, or 100 - 45 - 20 = 35 when reversed. Closed Original
        /// uses ratio 0.
        /// </summary>
        internal Double CalculateLayoutStart(Double length, Double textWidth, Boolean closed)
        {
            if (closed && ClosedPosition != PathTextClosedPosition.Original)
            {
                Int32 position = (Int32)ClosedPosition;
                Int32 turns = ReverseDirection ? position : (4 - position) % 4;
                return turns * length * 0.25 + (ReverseDirection ? -Offset : Offset) - textWidth * 0.5;
            }
            Double positionRatio = closed
                ? 0.0
                : OpenPosition switch { PathTextOpenPosition.Center => 0.5, PathTextOpenPosition.Right => 1.0, _ => 0.0 };
            Double start = Offset + positionRatio * (length - textWidth);
            return ReverseDirection ? length - start - textWidth : start;
        }


        public PathText()
        {
            Name = "PathText";
            ReverseDirection = false;
        }

        /// <summary>
        /// New text starts Left/Start positioned with the double-line font. The hide flag is
        /// written straight to the field, so no undo entry or notification is produced.
        /// </summary>
        public static PathText Create(Body targetBody, IShapeOperand pathOperand,
                                      SubshapeReference pathRef,
                                      String text, Boolean hideOriginalPath = true)
        {
            PathText pathText = new PathText
            {
                OpenPosition = PathTextOpenPosition.Left,
                ClosedPosition = PathTextClosedPosition.Start,
                TextContent = text,
                FontType = TextFontType.DoubleLine_TTF,
                _AttachAndHidePath = hideOriginalPath
            };

            if (pathOperand != null)
            {
                // A fresh BodyShapeOperand wraps the same body and shape. Other operand types, or
                // one without a body, leave the text without a path.
                if (pathOperand is BodyShapeOperand bodyOperand && bodyOperand.Body != null)
                {
                    pathText.PathOperand = new BodyShapeOperand(bodyOperand.Body, bodyOperand.Shape);
                }
            }

            targetBody.AddShape(pathText, true);
            return pathText;
        }

        #region IResizableShape

        Boolean IResizableShape.KeepAspectRatio => false;

        /// <summary>
        /// Measures the XY bounding box of the current B-Rep. A missing or void box reports 1×1,
        /// and each side is at least MinScale, so SetDimensions never divides by zero.
        /// </summary>
        void IResizableShape.GetDimensions(out Double width, out Double height)
        {
            TopoDS_Shape outlines = GetBRep();
            if (outlines == null || outlines.IsNull())
            {
                width = 1.0;
                height = 1.0;
                return;
            }
            using var bndBox = new Bnd_Box();
            BRepBndLib.AddOptimal(outlines, bndBox, true, false);
            if (bndBox.IsVoid())
            {
                width = 1.0;
                height = 1.0;
                return;
            }
            Double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
            bndBox.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);
            width = Math.Max(xMax - xMin, MinScale);
            height = Math.Max(yMax - yMin, MinScale);
        }

        /// <summary>
        /// Turns a requested size into multiplicative factors. Width 50 resized to 100 gives
        /// factorX 2: ScaleX 1 becomes 2 and Offset 10 becomes 20, while DistanceFromPath follows
        /// factorY. Changes within 1e-4 of unity in both axes are ignored.
        /// </summary>
        void IResizableShape.SetDimensions(Double newWidth, Double newHeight)
        {
            ((IResizableShape)this).GetDimensions(out Double currentWidth, out Double currentHeight);
            if (currentWidth < MinScale || currentHeight < MinScale)
                return;

            Double factorX = newWidth / currentWidth;
            Double factorY = newHeight / currentHeight;
            if (Math.Abs(factorX - 1.0) < 1e-4 && Math.Abs(factorY - 1.0) < 1e-4)
                return;

            SaveUndo(nameof(IResizableShape.SetDimensions));

            ScaleX *= factorX;
            ScaleY *= factorY;
            // These fields are written directly, so they fall under the SaveUndo above instead of
            // each property setter saving its own entry.
            if (Math.Abs(_DistanceFromPath) > 1e-6)
            {
                _DistanceFromPath *= factorY;
                RaisePropertyChanged(nameof(DistanceFromPath));
            }
            if (Math.Abs(_Offset) > 1e-6)
            {
                _Offset *= factorX;
                RaisePropertyChanged(nameof(Offset));
            }

            Invalidate();
            RaisePropertyChanged(nameof(ScaleX));
            RaisePropertyChanged(nameof(ScaleY));
        }

        #endregion

        /// <summary>
        /// A null metric is treated as an open path of length 0.
        /// </summary>
        protected override Double CalculateStartPathLength(CurveMetric metric, Double totalTextWidth)
        {
            return CalculateLayoutStart(metric?.TotalLength ?? 0.0, totalTextWidth, metric?.IsClosed ?? false);
        }

        private Boolean TryGetPathCurveForInfo(out PathCurve curve)
        {
            curve = Path;
            return curve != null;
        }

        internal Boolean TryGetManagedPathPolyline(Double localTolerance, out Pnt2d[] polyline, out Boolean isClosed)
        {
            // Uses a continuity tolerance of 1e-7 in local units.
            return TryGetManagedPathPolyline(localTolerance, 0.0000001, out polyline, out isClosed);
        }

        /// <summary>
        /// Returns the path as a polyline in world frame. Takes the shape from PathOperand or Path,
        /// which must implement IDisplay2DProvider, and tessellates it with tolerances mapped
        /// through the body transform. Uses the first polyline with at least two points and
        /// transforms every point. Fails on any non-finite coordinate. Closed polylines are
        /// returned clockwise.
        /// </summary>
        internal Boolean TryGetManagedPathPolyline(
            Double localTolerance,
            Double localContinuityTolerance,
            out Pnt2d[] polyline,
            out Boolean isClosed)
        {
            polyline = null;
            isClosed = false;
            Body pathBody = null;
            Shape pathShape;
            if (PathOperand != null)
            {
                pathShape = PathOperand.Shape;
                pathBody = PathOperand.Body;
            }
            else
            {
                pathShape = Path;
            }

            if (pathShape is not IDisplay2DProvider displayProvider)
                return false;

            // A managed path is displayed through its final body transform.
            // Evaluate it in the same local frame as the text tessellation.
            Trsf sourceToWorld = pathBody?.GetTransformation() ?? Trsf.Identity;
            // The images of the origin and unit X/Y axes give the linear part of the transform;
            // the deltas below are its matrix entries.
            Pnt TransformToTarget(Pnt point) => point.Transformed(sourceToWorld);
            Pnt originWorld = TransformToTarget(new Pnt(0, 0, 0));
            Pnt xWorld = TransformToTarget(new Pnt(1, 0, 0));
            Pnt yWorld = TransformToTarget(new Pnt(0, 1, 0));
            Double localDeltaX = xWorld.X - originWorld.X;
            Double localDeltaXY = yWorld.X - originWorld.X;
            Double localDeltaY = xWorld.Y - originWorld.Y;
            Double localDeltaYY = yWorld.Y - originWorld.Y;
            Double length = ManagedCurveTessellator.GetLocalTolerance(
                localDeltaX, localDeltaXY, localDeltaY, localDeltaYY, localTolerance);
            Double localContinuity = ManagedCurveTessellator.GetStrictLocalTolerance(
                localDeltaX, localDeltaXY, localDeltaY, localDeltaYY, localContinuityTolerance);
            // Written as !(x > 0), so a NaN tolerance is rejected too.
            if (!(localContinuity > 0))
                return false;

            var paths = displayProvider.GetPathPolylines(length, localContinuity);
            var source = paths?.FirstOrDefault(path => path != null && path.Length >= 2);
            if (source == null)
                return false;

            Pnt2d[] converted = new Pnt2d[source.Length];
            for (Int32 index = 0; index < source.Length; index++)
            {
                Pnt point = TransformToTarget(new Pnt(source[index].X, source[index].Y, 0));
                if (!Double.IsFinite(point.X) || !Double.IsFinite(point.Y))
                    return false;
                converted[index] = new Pnt2d(point.X, point.Y);
            }
            // Closed means at least four points, such as a triangle with its start repeated, and
            // endpoints within 1e-7.
            isClosed = converted.Length >= 4 && converted[0].Distance(converted[converted.Length - 1]) <= 1e-7;
            // Positive signed area means counter-clockwise. Reversing makes closed polylines
            // clockwise, like _CreateCurveAdaptorFromWireCwNormalized does for wires.
            if (isClosed && SignedArea(converted) > 0.0)
                Array.Reverse(converted);
            polyline = converted;
            return true;
        }

        /// <summary>
        /// Shoelace area. For (0,0),(1,0),(1,1),(0,1),(0,0) the terms are 0+1+1+0 = 2, giving +1
        /// for this counter-clockwise square. The closing term is added only when the endpoints
        /// differ by more than 1e-12; fewer than three points gives 0.
        /// </summary>
        private static Double SignedArea(Pnt2d[] points)
        {
            Double result = 0.0;
            Int32 count = points?.Length ?? 0;
            if (count < 3)
                return 0.0;
            for (Int32 index = 0; index < count - 1; index++)
                result += points[index].X * points[index + 1].Y - points[index + 1].X * points[index].Y;
            if (points[0].Distance(points[points.Length - 1]) > 1e-12)
                result += points[points.Length - 1].X * points[0].Y - points[0].X * points[points.Length - 1].Y;
            return result * 0.5;
        }

        private Adaptor3d_Curve _CreateCurveAdaptorFromWire(TopoDS_Wire wire)
        {
            return new BRepAdaptor_CompCurve(wire, false);
        }

        // エッジリストから CompCurve アダプタを作成
        private Adaptor3d_Curve _CreateCurveAdaptorFromEdges(List<TopoDS_Edge> edges)
        {
            if (edges == null || edges.Count == 0) return null;
            var wireMaker = new BRepBuilderAPI_MakeWire();
            foreach (var edge in edges) wireMaker.Add(edge);
            if (!wireMaker.IsDone()) return null;
            return new BRepAdaptor_CompCurve(wireMaker.Wire(), false);
        }

        /// <summary>
        /// An edge gets a plain curve adaptor. A wire, or the first wire of a compound, gets the
        /// clockwise-normalized composite adaptor. A shape with loose edges chains them all, with
        /// PathEdge set to the first one. Null input leaves both properties unchanged.
        /// </summary>
        private void _ResolvePathFromShape(TopoDS_Shape pathShape)
        {
            if (pathShape == null) return;

            if (pathShape is TopoDS_Edge edge)
            {
                this.PathEdge = edge;
                this.PathCurveAdaptor = new BRepAdaptor_Curve(edge);
            }
            else if (pathShape is TopoDS_Wire wire)
            {
                PathCurveAdaptor = _CreateCurveAdaptorFromWireCwNormalized(wire);
                var edges = wire.Edges(true);
                if (edges.Count > 0) this.PathEdge = edges[0];
            }
            else
            {
                var wires = pathShape.Wires(true);
                if (wires.Count > 0)
                {
                    var w = wires[0];
                    PathCurveAdaptor = _CreateCurveAdaptorFromWireCwNormalized(w);
                    var edges = w.Edges(true);
                    if (edges.Count > 0) this.PathEdge = edges[0];
                }
                else
                {
                    var edges = pathShape.Edges(true);
                    if (edges.Count > 0)
                    {
                        // 複数エッジがつながっている場合もあるため（折れ線の変換結果など）
                        this.PathEdge = edges[0];

                        // 全エッジから CompCurve を作る
                        var edgeAdaptor = _CreateCurveAdaptorFromEdges(edges);
                        PathCurveAdaptor = edgeAdaptor ?? new BRepAdaptor_Curve(edges[0]);
                    }
                }
            }
        }

        /// <summary>
        /// Open curves are returned unchanged. A closed or periodic wire with positive area is
        /// rebuilt reversed, and the reversed adaptor is used only if its sampled area is actually
        /// negative; otherwise the original is kept.
        /// </summary>
        private Adaptor3d_Curve _CreateCurveAdaptorFromWireCwNormalized(TopoDS_Wire wire)
        {
            if (wire == null) return null;

            var adaptor = new BRepAdaptor_CompCurve(wire, false);
            if (!adaptor.IsClosed() && !adaptor.IsPeriodic())
                return adaptor;

            if (_SignedAreaOfAdaptor(adaptor) <= 0.0)
                return adaptor;

            var reversedWire = _RebuildReversedWire(wire);
            if (reversedWire != null)
            {
                var reversedAdaptor = new BRepAdaptor_CompCurve(reversedWire, false);
                if (_SignedAreaOfAdaptor(reversedAdaptor) < 0.0)
                    return reversedAdaptor;
            }

            return adaptor;
        }

        private TopoDS_Wire _RebuildReversedWire(TopoDS_Wire wire)
        {
            try
            {
                var edges = wire.Edges(true);
                if (edges.Count == 0) return null;

                var wireMaker = new BRepBuilderAPI_MakeWire();
                // Reverses both the edge order and each edge's orientation, so the rebuilt wire
                // runs end to start.
                for (Int32 i = edges.Count - 1; i >= 0; i--)
                {
                    var e = edges[i];
                    ((TopoDS_Shape)e).Reverse();
                    wireMaker.Add(e);
                }
                if (wireMaker.IsDone()) return wireMaker.Wire();
            }
            catch
            {
                // 失敗時は元のwireを使う
            }
            return null;
        }

        /// <summary>
        /// Samples 64 chords plus the closing chord. The result is twice the signed area, which is
        /// enough because callers only test its sign. An empty or inverted parameter range gives 0,
        /// which counts as not counter-clockwise.
        /// </summary>
        private static Double _SignedAreaOfAdaptor(Adaptor3d_Curve curve)
        {
            const Int32 N = 64;
            Double lo = curve.FirstParameter();
            Double hi = curve.LastParameter();
            if (!(hi > lo)) return 0.0;

            Pnt prev = curve.Value(lo);
            Pnt first = prev;
            Double area = 0.0;
            for (Int32 i = 1; i <= N; i++)
            {
                Double t = lo + (hi - lo) * i / N;
                Pnt p = curve.Value(t);
                area += prev.X * p.Y - p.X * prev.Y;
                prev = p;
            }
            area += prev.X * first.Y - first.X * prev.Y;
            return area;
        }

        /// <summary>
        /// Empty until MakeInternal has built _BaseCompound; each call returns a new box.
        /// </summary>
        public Bnd_Box GetBaseBoundingBox()
        {
            if (_BaseCompound != null)
            {
                var box = new Bnd_Box();
                BRepBndLib.AddOptimal(_BaseCompound, box, true, false);
                return box;
            }
            return new Bnd_Box();
        }

        private TopoDS_Shape _PreparePathGeometry()
        {
            // Cleared first so a stale path never survives when no new path resolves.
            PathEdge = null;
            PathCurveAdaptor = null;

            TopoDS_Shape shapeToProcess = null;
            if (PathOperand != null)
            {
                shapeToProcess = ((IShapeOperand)PathOperand).GetBRep(Ax3.XOY);
            }
            else if (Path != null && Path.Make(Shape.MakeFlags.None))  // 旧プロパティはフォールバック
            {
                shapeToProcess = Path.GetBRep();
            }

            _ResolvePathFromShape(shapeToProcess);
            return shapeToProcess;
        }

        protected override Int32 TextDecorationCount => _PathDisplayDecorationCount;

        /// <summary>
        /// Returns cached polylines while the signature matches. Otherwise it rebuilds the path,
        /// lays out single-line or outline glyphs, and optionally adds the path outline. It then
        /// applies scale/skew around the anchor, or without one. Early empty returns do not update
        /// the cache, so the next call recomputes them.
        /// </summary>
        protected internal override IReadOnlyList<Pnt2d[]> GetUngappedDisplayPolylines()
        {
            Int64 signature = this.DisplaySignature;
            if (_PathDisplayCache != null && _PathDisplayCacheSignature == signature)
                return _PathDisplayCache;

            // Reset before the rebuild so a previous anchor or decoration count cannot carry over
            // into this result.
            _PathDisplayDecorationCount = 0;
            _PathDisplayTransformAnchor = null;
            _PreparePathGeometry();
            var pathAdaptor = this.GetPathAdaptor();
            if (pathAdaptor == null) return base.GetUngappedDisplayPolylines();

            if (this.FontType == TextFontType.DotMatrix)
            {
                return Array.Empty<Pnt2d[]>();
            }

            IReadOnlyList<Pnt2d[]> originalPolylines;
            if (FontType == TextFontType.SingleLine_SHX)
            {
                if (!TryBuildSingleLineDisplayPolylines(out originalPolylines, pathAdaptor))
                    return Array.Empty<Pnt2d[]>();
            }
            else
            {
                if (!_TryPrepareDisplay(out var ctx)) return Array.Empty<Pnt2d[]>();
                originalPolylines = BuildCurvePolylines(ctx.Text, ctx.FacePtr,
                    ctx.UnitScale, ctx.WidthScale, ctx.ShearFactor, pathAdaptor);
            }

            var decoratedPolylines = originalPolylines;
            if (UsesBakedPathTransformAnchor &&
                TryGetManagedPathPolyline(0.01, out Pnt2d[] managedPathPolyline, out _))
            {
                // Detached text keeps the source path in the same scaled/skewed
                // frame in which its text was laid out.  Anchor once so freezing
                // the path curve cannot visibly move the outline or attachment.
                Double minX = managedPathPolyline.Min(point => point.X);
                Double minY = managedPathPolyline.Min(point => point.Y);
                foreach (var polyline in originalPolylines)
                    foreach (var point in polyline)
                    {
                        minX = Math.Min(minX, point.X);
                        minY = Math.Min(minY, point.Y);
                    }
                _PathDisplayTransformAnchor = new Pnt2d(minX, minY);

                if (AttachAndHidePath)
                {
                    // The path outline goes last, and a count of 1 marks it as the one trailing
                    // non-glyph entry.
                    decoratedPolylines = new List<Pnt2d[]>(originalPolylines) { managedPathPolyline };
                    _PathDisplayDecorationCount = 1;
                }
            }

            // SkewAngle feeds the parameter named skewY and SkewAngleY the one named skewX. In
            // _ApplyShapeTransform, SkewAngle likewise shears X by Y.
            double skewY = TELVIBEX.Common.DoubleExtensions.ToRad(this.SkewAngle);
            double skewX = TELVIBEX.Common.DoubleExtensions.ToRad(this.SkewAngleY);
            IReadOnlyList<Pnt2d[]> postTransformed;
            if (_PathDisplayTransformAnchor is Pnt2d anchor)
                postTransformed = Text.ApplyPost2DTransformAroundAnchor(
                    decoratedPolylines, ScaleX, ScaleY, skewY, skewX, anchor.X, anchor.Y);
            else
                postTransformed = Text.ApplyPost2DTransform(
                    decoratedPolylines, ScaleX, ScaleY, skewY, skewX);
            _PathDisplayCache = postTransformed;
            _PathDisplayCacheSignature = signature;
            return _PathDisplayCache;
        }

        protected override Boolean MakeInternal(Shape.MakeFlags flags)
        {
            // Build the glyph geometry in the text's local frame.  ScaleX/ScaleY and
            // skew are post display/export deformation properties, not part of path
            // layout or rotation-independent offset vectors.
            SkipInternalTransformation = true;
            TopoDS_Shape pathShape = _PreparePathGeometry();
            // Base layout sees neutral scale and skew, so glyph placement and offsets come out in
            // the unscaled frame. The saved values are restored before the failure check below, so
            // a failed build also gets its values back.
            Double savedScaleX = base.ScaleX;
            Double savedScaleY = base.ScaleY;
            Double savedSkewAngle = base.SkewAngle;
            Double savedSkewAngleY = base.SkewAngleY;
            base.ScaleX = 1.0;
            base.ScaleY = 1.0;
            base.SkewAngle = 0.0;
            base.SkewAngleY = 0.0;
            Boolean textOk = base.MakeInternal(flags);
            base.ScaleX = savedScaleX;
            base.ScaleY = savedScaleY;
            base.SkewAngle = savedSkewAngle;
            base.SkewAngleY = savedSkewAngleY;
            SkipInternalTransformation = false;
            if (!textOk) return false;
            TopoDS_Shape finalText = BRep;

            // The source path remains internal construction data.  Preserve a
            // detached copy in the exported B-Rep independently from live file
            // dependencies, and keep it under the same PathText local transform.
            var compoundBuilder = new BRep_Builder();
            var compound = new TopoDS_Compound();
            compoundBuilder.MakeCompound(compound);
            if (finalText != null)
                compoundBuilder.Add(compound, finalText);
            // Including the path makes the compound's bounding box cover it too, matching the
            // anchor the display path computes from path and glyph points.
            if (pathShape != null && UsesBakedPathTransformAnchor)
                compoundBuilder.Add(compound, pathShape);
            _BaseCompound = compound;
            // No explicit anchor, so the pivot is the minimum corner of _BaseCompound.
            TopoDS_Shape transformedText = _ApplyShapeTransform(finalText);
            TopoDS_Shape renderedText = HatchOutlineIfFillEnabled(transformedText);
#pragma warning disable CS0618
            // While a serialized Path is attached and hidden, the B-Rep holds the rendered text
            // and the equally transformed path; otherwise it holds only the text.
            if (pathShape != null && _AttachAndHidePath && Path != null)
#pragma warning restore CS0618
            {
                var annotCompoundBuilder = new BRep_Builder();
                var annotCompound = new TopoDS_Compound();
                annotCompoundBuilder.MakeCompound(annotCompound);
                if (renderedText != null) annotCompoundBuilder.Add(annotCompound, renderedText);
                annotCompoundBuilder.Add(annotCompound, _ApplyShapeTransform(pathShape));
                BRep = annotCompound;
            }
            else
            {
                BRep = renderedText;
            }
            return true;
        }

        /// <summary>
        /// True when any post setting differs from identity, meaning scale 1 and skew 0, by more
        /// than 1e-12.
        /// </summary>
        private Boolean HasPathPostTransform =>
            Math.Abs(ScaleX - 1.0) > 1e-12 ||
            Math.Abs(ScaleY - 1.0) > 1e-12 ||
            Math.Abs(SkewAngle) > 1e-12 ||
            Math.Abs(SkewAngleY) > 1e-12;

        /// <summary>指定した形状に ScaleX/ScaleY/SkewAngle/SkewAngleY を適用した形状を返す。</summary>
        private TopoDS_Shape _ApplyShapeTransform(TopoDS_Shape input, Pnt2d? transformAnchor = null)
        {
            // Unchanged input is returned as the same object, which CreateDetachedPath relies on
            // to skip disposal.
            if (input == null || !HasPathPostTransform) return input;

            // Transform visible text around its local bottom-left point so the
            // rendered reflection stays attached in the local ScaleX/ScaleY frame.
            Double anchorX, anchorY;
            if (transformAnchor is Pnt2d explicitAnchor)
            {
                anchorX = explicitAnchor.X;
                anchorY = explicitAnchor.Y;
            }
            else
            {
                using var box = new Bnd_Box();
                // The fallback pivot is the lower-left corner of _BaseCompound or BRep. A void box
                // leaves the shape unchanged.
                BRepBndLib.AddOptimal(_BaseCompound ?? BRep, box, true, false);
                if (box.IsVoid()) return input;
                var boxMin = box.CornerMin();
                anchorX = boxMin.X;
                anchorY = boxMin.Y;
            }

            Double scaleX = ScaleX, scaleY = ScaleY;
            Double skewAngle = SkewAngle, skewAngleY = SkewAngleY;
            TopoDS_Shape current = input;

            // 負のスケール：BRepBuilderAPI_Transform でミラーしてから絶対値のスケールを適用する。
            // gp_GTrsf の SetValue(1,1, 負値) は逆変換の行列式が負になるため BRepOffsetAPI_MakeThickSolid
            // の内部 Boolean（OCC Io.gxx クラッシュ）を引き起こす。ミラーを先に適用することで回避する。
            if (scaleX < -1e-9)
            {
                var mirrorTrsf = new Trsf();
                mirrorTrsf.SetMirror(new Ax2(new Pnt(anchorX, 0, 0), new Dir(1, 0, 0)));
                var mt = new BRepBuilderAPI_Transform(current, mirrorTrsf, true);
                // Mirroring across x = anchorX reverses the shear that SkewAngleY applies, so its
                // sign flips. If the mirror fails, the negative scale is left for the matrix
                // below.
                if (mt.IsDone()) { current = mt.Shape(); scaleX = -scaleX; skewAngleY = -skewAngleY; }
            }
            if (scaleY < -1e-9)
            {
                var mirrorTrsf = new Trsf();
                mirrorTrsf.SetMirror(new Ax2(new Pnt(0, anchorY, 0), new Dir(0, 1, 0)));
                var mt = new BRepBuilderAPI_Transform(current, mirrorTrsf, true);
                if (mt.IsDone()) { current = mt.Shape(); scaleY = -scaleY; skewAngle = -skewAngle; }
            }

            if (Math.Abs(scaleX - 1.0) > 1e-12 ||
                Math.Abs(scaleY - 1.0) > 1e-12 ||
                Math.Abs(skewAngle) > 1e-12 ||
                Math.Abs(skewAngleY) > 1e-12)
            {
                // Linear part [[sx, tan(SkewAngle)], [tan(SkewAngleY), sy]] relative to the pivot.
                // For sx = 2 and pivot (10, 5), the point (12, 5) maps to (14, 5); SkewAngle 45
                // shifts x by the height above the pivot.
                var gtrsf = new gp_GTrsf();
                gtrsf.SetValue(1, 1, scaleX);
                gtrsf.SetValue(1, 2, Math.Tan(skewAngle.ToRad()));
                gtrsf.SetValue(2, 1, Math.Tan(skewAngleY.ToRad()));
                gtrsf.SetValue(2, 2, scaleY);
                gtrsf.SetValue(3, 3, 1.0);
                var toOrigin = new Trsf();
                toOrigin.SetTranslation(new Vec(-anchorX, -anchorY, 0));
                var fromOrigin = new Trsf();
                fromOrigin.SetTranslation(new Vec(anchorX, anchorY, 0));
                // The product is fromOrigin · gtrsf · toOrigin, so points are moved to the pivot,
                // deformed, then moved back.
                var full = new gp_GTrsf(fromOrigin); full.Multiply(gtrsf); full.Multiply(new gp_GTrsf(toOrigin));
                var transform = new BRepBuilderAPI_GTransform(current, full, true);
                // If the general transform fails, the possibly mirrored shape is returned without
                // scale or skew.
                if (transform.IsDone()) current = transform.Shape();
            }

            return current;
        }

        [SerializeMember]
        public PathTextOpenPosition OpenPosition
        {
            get => _OpenPosition;
            set
            {
                if (_OpenPosition == value) return;
                SaveUndo(nameof(OpenPosition));
                _OpenPosition = value;
                Invalidate();
                RaisePropertyChanged(nameof(OpenPosition));
            }
        }

        [SerializeMember]
        public PathTextClosedPosition ClosedPosition
        {
            get => _ClosedPosition;
            set
            {
                if (_ClosedPosition == value) return;
                SaveUndo(nameof(ClosedPosition));
                _ClosedPosition = value;
                Invalidate();
                RaisePropertyChanged(nameof(ClosedPosition));
            }
        }

        public Boolean IsClosedPath
        {
            get
            {
                // Same precedence as PathTypeText: the managed polyline first, then the serialized
                // Path.
                if (PathOperand != null && TryGetManagedPathPolyline(0.01, out _, out Boolean managedClosed))
                    return managedClosed;
                return Path != null && (Path.IsClosed() || Path.IsPeriodic());
            }
        }

        internal Boolean UsesOutlineBaseline
        {
            get
            {
                PathTextBaseline baseline = Baseline;
                // These baselines depend on the measured outline extents passed to
                // ResolveBaselineShift rather than on font height.
                return baseline == PathTextBaseline.OutlineTop ||
                       baseline == PathTextBaseline.OutlineBottom ||
                       baseline == PathTextBaseline.OutlineMidline;
            }
        }

        /// <summary>
        /// Vertical shift for the chosen baseline. With Height 10 and SingleHeight 0, Top gives
        /// -10, Bottom 10 and Midline -5. The Font variants use Height directly for DotMatrix
        /// fonts. The Outline variants use the supplied minimum, maximum or their mean, and any
        /// other value gives 0.
        /// </summary>
        internal Double ResolveBaselineShift(Double minimum, Double maximum)
        {
            Double height = SingleHeight > 1e-6 ? SingleHeight : Height;
            Double fontHeight = FontType == TextFontType.DotMatrix ? Height : height;
            Double baseline = Baseline switch
            {
                PathTextBaseline.Top => -height,
                PathTextBaseline.Bottom => height,
                PathTextBaseline.Midline => -height * 0.5,
                PathTextBaseline.FontTop => fontHeight,
                PathTextBaseline.FontMidline => fontHeight * 0.5,
                PathTextBaseline.OutlineTop => maximum,
                PathTextBaseline.OutlineBottom => minimum,
                PathTextBaseline.OutlineMidline => (minimum + maximum) * 0.5,
                _ => 0.0,
            };
            return baseline;
        }
    }
}
