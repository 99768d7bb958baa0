/*
 * Models a chain of straight 2D segments whose points become an OCCT wire. The wire can be widened
 * into filled stroke contours, is hatched from the engraving settings, and can be combined with a
 * projected 3D engraving body. Each setter records undo, replaces its backing value, calls
 * Invalidate so MakeInternal rebuilds BRep, then raises notifications; inside a Topology.Model the
 * geometry-specific undo and notification calls are used. Display, boolean and path consumers all
 * read GetDisplayPolylines, which caches stroke contours against DisplaySignature. A non-empty
 * TransientCurvePaths takes the place of the point list for display and, at zero stroke width, for
 * the wire. A preview that CreationPreview reports as detached records no undo and raises only
 * runtime notifications.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using TELVIBEX.Occt;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// Polyline - multiple connected straight lines (distinct from Chain which supports arcs)
    /// </summary>
    [SerializeType]
    public sealed class PolyLine : Shape2D, IEngravable, IResizableShape, INodeEditable, Core.Shapes.IDisplay2DProvider, ICreationPreview
    {
        /// <summary>
        /// Set to true only by CreatePreview and back to false only by EndPreview, because the
        /// setter is private.
        /// </summary>
        public bool IsCreationPreview { get; private set; }

        internal static PolyLine CreatePreview()
            => new PolyLine { IsCreationPreview = true };

        void ICreationPreview.EndPreview()
            => IsCreationPreview = false;

        /// <summary>
        /// Hands this preview to CreationPreview, which produces the body that ends up in the given
        /// model.
        /// </summary>
        internal Topology.Body CompletePreview(Topology.Model owner)
            => CreationPreview.Complete(this, owner);

        protected override void SaveUndo(
            [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "",
            object value = null)
        {
            // While CreationPreview reports this shape as detached, no undo entry is recorded, so
            // editing a preview leaves the undo history unchanged.
            if (!CreationPreview.IsDetached(this))
                base.SaveUndo(propertyName, value);
        }

        protected override void RaisePropertyChanged(
            [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            // A detached preview gets only the runtime notification and returns early, so the base
            // change notification is never raised for it.
            if (CreationPreview.IsDetached(this))
            {
                RaiseRuntimePropertyChanged(propertyName);
                return;
            }

            base.RaisePropertyChanged(propertyName);
        }

        private void _SaveGeometryPropertyUndo(
            [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            // Returns early during deserialization so that loading records no undo. Inside a
            // Topology.Model the geometry undo is used; elsewhere the SaveUndo override above,
            // which still applies the detached-preview rule.
            if (IsDeserializing)
                return;

            if (OwnerDocument is Topology.Model)
                SaveGeometryUndo(propertyName);
            else
                SaveUndo(propertyName);
        }

        private void _RaiseGeometryPropertyChanged(
            [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            // Routes notifications the same way as the undo helper: geometry notification inside a
            // Topology.Model, otherwise the RaisePropertyChanged override, which sends detached
            // previews to runtime notifications.
            if (OwnerDocument is Topology.Model)
                RaiseGeometryPropertyChanged(propertyName);
            else
                RaisePropertyChanged(propertyName);
        }

        [SerializeMember]
        public ObservableCollection<Pnt2d> Points
        {
            get => _Points;
            set
            {
                // Only assigning a different collection instance records undo and triggers a
                // rebuild; edits to the items of the current collection do not pass through this
                // setter.
                if (!ReferenceEquals(_Points, value))
                {
                    _SaveGeometryPropertyUndo();
                    // A null assignment stores a new empty collection, so _Points is non-null
                    // after any set. Length is notified as well because it is computed from these
                    // points.
                    _Points = value ?? new ObservableCollection<Pnt2d>();
                    Invalidate();
                    _RaiseGeometryPropertyChanged();
                    _RaiseGeometryPropertyChanged(nameof(Length));
                }
            }
        }

        private double _StrokeWidth;

        /// <summary>
        /// Centerline stroke width in local drawing-plane units. Zero preserves
        /// the existing display-only centerline behavior.
        /// </summary>
        [SerializeMember]
        public double StrokeWidth
        {
            get => _StrokeWidth;
            set
            {
                // NaN, infinities and negative widths throw ArgumentOutOfRangeException. An equal
                // value returns before any undo is recorded.
                if (!double.IsFinite(value) || value < 0)
                    throw new ArgumentOutOfRangeException(nameof(value));
                if (_StrokeWidth == value)
                    return;

                _SaveGeometryPropertyUndo();
                _StrokeWidth = value;
                Invalidate();
                _RaiseGeometryPropertyChanged();
            }
        }

        private StrokeExpansionMode _StrokeExpansion;

        /// <summary>
        /// Outline expansion used by the non-zero centerline stroke contour.
        /// </summary>
        [SerializeMember]
        public StrokeExpansionMode StrokeExpansion
        {
            get => _StrokeExpansion;
            set
            {
                // Only named members of StrokeExpansionMode are accepted; an integer cast to the
                // enum outside its members throws.
                if (!Enum.IsDefined(typeof(StrokeExpansionMode), value))
                    throw new ArgumentOutOfRangeException(nameof(value));
                if (_StrokeExpansion == value)
                    return;

                _SaveGeometryPropertyUndo();
                _StrokeExpansion = value;
                Invalidate();
                _RaiseGeometryPropertyChanged();
            }
        }

        /// <summary>
        /// Last stroke outline built from the point list. GetDisplayPolylines reuses it while
        /// _StrokeDisplaySignature equals the current DisplaySignature.
        /// </summary>
        private IReadOnlyList<Pnt2d[]> _StrokeContours;
        /// <summary>
        /// Because _StrokeContours starts null, the first non-transient stroke request always
        /// builds contours, whatever this starting value is.
        /// </summary>
        private long _StrokeDisplaySignature = -1;

        /// <summary>
        /// Determines if the polyline can be continued (it is not closed).
        /// </summary>
        public bool CanContinue
        {
            get
            {
                // Closed means the last point exactly equals the first, with no tolerance.
                // Example: (0,0),(5,0),(0,0) is closed and cannot continue. Fewer than two points
                // also returns false.
                if (Points.Count >= 2)
                {
                    bool isClosed = Points[0].X == Points[Points.Count - 1].X &&
                                    Points[0].Y == Points[Points.Count - 1].Y;
                    return !isClosed;
                }
                return false;
            }
        }

        /// <summary>
        /// Preserves the first and last endpoint coordinates of a source line.
        /// </summary>
        [SerializeMember]
        public bool PreserveSourceLineEndpoints { get; set; }



        /// <summary>
        /// Replacing this collection records undo and notifies, with the same reference and null
        /// rules as Points. The corners are not read by _GetPointsForGeometry or MakeInternal.
        /// </summary>
        [SerializeMember]
        public ObservableCollection<Pnt> FrameworkCorners
        {
            get => _FrameworkCorners;
            set
            {
                if (!ReferenceEquals(_FrameworkCorners, value))
                {
                    _SaveGeometryPropertyUndo();
                    _FrameworkCorners = value ?? new ObservableCollection<Pnt>();
                    _RaiseGeometryPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Calculated total length of the polyline (sum of all segments)
        /// </summary>
        public double Length
        {
            get
            {
                double len = 0;
                // Sum of the distances between consecutive points. A closed polyline counts its
                // closing segment only because its first point is repeated at the end. Example:
                // (0,0),(3,4),(3,10) gives 5 + 6 = 11.
                if (_Points == null || _Points.Count < 2) return 0;
                for (int i = 1; i < _Points.Count; i++)
                {
                    len += _Points[i].Distance(_Points[i - 1]);
                }
                return len;
            }
            set
            {
                double currentLen = Length;
                if (currentLen < 1e-6) return; // Avoid div by zero

                // Scales every point about the first point by value divided by the current length,
                // which multiplies every segment length by the same factor. Example: current
                // length 10 and value 15 give scale 1.5, so a point at (4,0) relative to the
                // origin point moves to (6,0).
                if (Math.Abs(currentLen - value) > 1e-6)
                {
                    SaveUndo();
                    double scale = value / currentLen;

                    if (_Points != null && _Points.Count >= 2)
                    {
                        var origin = _Points[0];
                        var newPoints = new ObservableCollection<Pnt2d>();
                        newPoints.Add(origin);

                        for (int i = 1; i < _Points.Count; i++)
                        {
                            var pt = _Points[i];
                            newPoints.Add(new Pnt2d(
                                origin.X + (pt.X - origin.X) * scale,
                                origin.Y + (pt.Y - origin.Y) * scale
                            ));
                        }
                        // The collection is replaced directly rather than through Points, which is
                        // why Length and Points are both notified below.
                        _Points = newPoints;
                    }

                    Invalidate();
                    RaisePropertyChanged();
                    RaisePropertyChanged(nameof(Points));
                }
            }
        }

        public void GetDimensions(out double width, out double height)
        {
            var pts = _GetPointsForGeometry();
            // Axis-aligned extent of the points. Each dimension is floored at 0.001, and fewer
            // than two points report 0.001 by 0.001. Example: (1,2),(4,2) gives width 3 and height
            // 0.001.
            if (pts.Length == 0) { width = 0.001; height = 0.001; return; }

            double minX = pts[0].X, maxX = pts[0].X;
            double minY = pts[0].Y, maxY = pts[0].Y;

            for (int i = 1; i < pts.Length; i++)
            {
                var p = pts[i];
                if (p.X < minX) minX = p.X;
                if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.Y > maxY) maxY = p.Y;
            }

            width = Math.Abs(maxX - minX);
            height = Math.Abs(maxY - minY);
            if (width < 0.001) width = 0.001;
            if (height < 0.001) height = 0.001;
        }

        public void SetDimensions(double newWidth, double newHeight)
        {
            // Negative sizes are taken as their magnitude, and sizes below 0.001 are raised to the
            // same floor that GetDimensions reports.
            newWidth = Math.Abs(newWidth);
            newHeight = Math.Abs(newHeight);
            if (newWidth < 0.001) newWidth = 0.001;
            if (newHeight < 0.001) newHeight = 0.001;

            var pts = _GetPointsForGeometry();
            if (pts.Length == 0) return;

            double minX = pts[0].X, maxX = pts[0].X;
            double minY = pts[0].Y, maxY = pts[0].Y;

            for (int i = 1; i < pts.Length; i++)
            {
                var p = pts[i];
                if (p.X < minX) minX = p.X;
                if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.Y > maxY) maxY = p.Y;
            }

            double currentW = Math.Abs(maxX - minX);
            double currentH = Math.Abs(maxY - minY);

            // An axis with no extent keeps scale 1, so a size request on that axis has no effect.
            // Example: a 4 x 0 line resized to 8 x 3 gets scaleX 2 and scaleY 1.
            double scaleX = currentW > 1e-6 ? newWidth / currentW : 1.0;
            double scaleY = currentH > 1e-6 ? newHeight / currentH : 1.0;

            // Nothing is recorded or changed when both scales are within 1e-6 of 1.
            if (Math.Abs(scaleX - 1.0) < 1e-6 && Math.Abs(scaleY - 1.0) < 1e-6) return;

            _SaveGeometryPropertyUndo(nameof(Points));

            var newPoints = new ObservableCollection<Pnt2d>();
            foreach (var p in pts)
            {
                // Scaling is anchored at the bounding-box minimum corner, so that corner stays
                // fixed. Example: minX 1, point x 3 and scaleX 2 give 1 + 2·2 = 5.
                double x = minX + (p.X - minX) * scaleX;
                double y = minY + (p.Y - minY) * scaleY;
                newPoints.Add(new Pnt2d(x, y));
            }

            // Undo is recorded under the Points name before the backing collection is swapped
            // directly.
            _Points = newPoints;
            Invalidate();
            _RaiseGeometryPropertyChanged(nameof(Points));
            _RaiseGeometryPropertyChanged(nameof(Length));
        }

        /// <summary>
        /// SetDimensions scales width and height independently.
        /// </summary>
        public bool KeepAspectRatio => false;

        public void GetBoundingBoxMin(out double minX, out double minY)
        {
            var pts = _GetPointsForGeometry();
            // Minimum corner of the points, or (0,0) when there are fewer than two points.
            if (pts.Length == 0) { minX = 0; minY = 0; return; }

            minX = pts[0].X;
            minY = pts[0].Y;

            for (int i = 1; i < pts.Length; i++)
            {
                if (pts[i].X < minX) minX = pts[i].X;
                if (pts[i].Y < minY) minY = pts[i].Y;
            }
        }

        public override ShapeType ShapeType => ShapeType.Sketch;

        public static PolyLine CreateFromPoints(params Pnt2d[] points)
        {
            // Null or fewer than two points throws with a localized message. The points go into a
            // new collection assigned to the field, so no undo or notification is produced.
            if (points == null || points.Length < 2)
                throw new ArgumentException(Tr.T("Polyline_Error_MinPoints"));

            var polyline = new PolyLine();
            polyline._Points = new ObservableCollection<Pnt2d>(points);
            return polyline;
        }

        private ObservableCollection<Pnt2d> _Points = new ObservableCollection<Pnt2d>();
        private ObservableCollection<Pnt> _FrameworkCorners = new ObservableCollection<Pnt>();

        /// <summary>
        /// Engraving parameters of the polyline.
        /// </summary>
        [SerializeMember]
        public EngravingConfig Engraving { get; set; } = new EngravingConfig();

        /// <summary>
        /// Transient boolean-operation representation. When set, it is used
        /// instead of the points for geometry and display.
        /// </summary>
        public List<Boolean2DTool.CurvePath> TransientCurvePaths { get; set; }

        public PolyLine()
        {
            _Points = new ObservableCollection<Pnt2d>();
            if (Engraving == null)
            {
                Engraving = new EngravingConfig();
            }
        }

        protected override bool MakeInternal(MakeFlags flags)
        {
        try
        {
            // With zero stroke width and transient boolean paths, the wire rebuilt from those
            // paths becomes BRep, skipping hatching and the 3D step. If the rebuild returns null,
            // building continues from the points.
            if (StrokeWidth == 0 &&
                TransientCurvePaths != null && TransientCurvePaths.Count > 0)
            {
                var structuralWire = Boolean2DTool.RebuildAsWires(TransientCurvePaths, false);
                if (structuralWire != null)
                {
                    BRep = structuralWire;
                    return base.MakeInternal(flags);
                }
            }

            var pts = _GetPointsForGeometry();
            // Fewer than two points clears BRep and reports failure.
            if (pts.Length < 2)
            {
                BRep = null;
                return false;
            }

            var wire = new BRepBuilderAPI_MakeWire();

            for (int i = 1; i < pts.Length; i++)
            {
                var p1 = pts[i - 1];
                var p2 = pts[i];

                // Consecutive points within 1e-6 of each other produce no edge, so repeated points
                // do not add zero-length edges.
                if (p1.IsEqual(p2, 1e-6)) continue;

                var edge = new BRepBuilderAPI_MakeEdge(p1, p2).Edge();
                wire.Add(edge);
            }

            // A failed wire build clears BRep and reports failure.
            if (!wire.IsDone())
            {
                BRep = null;
                return false;
            }

            // With a positive stroke width, the filled outlines from GetDisplayPolylines become
            // the shape; otherwise the centerline wire assembled above is used.
            var wireShape = StrokeWidth > 0
                ? PolyLineStroke.BuildWires(GetDisplayPolylines())
                : wire.Wire();
            if (wireShape is null)
                return false;

            // A non-zero centerline width is represented as filled stroke contours.

            var hatchResult = HatchBuilder.CreateHatchedShapeStructured(wireShape, Engraving);
            // Only the first item of HatchBuilder's result is kept as BRep.
            BRep = hatchResult.Item1;

            // Generate 3D engraving if configured and the bounds are not void
            if (GetType() == typeof(PolyLine) && Engraving.Enable3D)
            {
                // Slope and cylinder engraving models are left out of this step. Any other
                // non-null model gets a 3D body sized from the bounds of the hatched 2D result.
                var model = Engraving.Model3D;
                if (model != null &&
                    !(model is SlopeModel) &&
                    !(model is CylinderModel))
                {
                    Bnd_Box bbox = new Bnd_Box();
                    BRepBndLib.Add(BRep, bbox);

                    if (!bbox.IsVoid())
                    {
                        double xmin = 0, ymin = 0, zmin = 0;
                        double xmax = 0, ymax = 0, zmax = 0;
                        bbox.Get(ref xmin, ref ymin, ref zmin, ref xmax, ref ymax, ref zmax);

                        double w = xmax - xmin;
                        double h = ymax - ymin;

                        // The 3D body reaches 2 units beyond the 2D bounds on every side. Example:
                        // a 10 x 4 box centered at (5,2) gives a 14 x 8 body centered at (5,2,0).
                        double margin = 2.0;

                        double totalW = w + margin * 2.0;
                        double totalH = h + margin * 2.0;
                        double cx = (xmin + xmax) / 2.0;
                        double cy = (ymin + ymax) / 2.0;

                        var lineCenter = new Pnt(cx, cy, 0);
                        // The body's transformation, or identity when there is no body, is passed
                        // both to the model and to the projection.
                        var boundingTrsf = Body?.GetTransformation() ?? Trsf.Identity;
                        var shape3d = Engraving.Model3D.MakeShape(totalW, totalH, lineCenter, boundingTrsf);

                        if (shape3d != null)
                        {
                            var orig = BRep;
                            var projected = Auxiliary.ProjectionHelper.ProjectForEngraving(shape3d, BRep, Engraving, Body?.GetTransformation() ?? Trsf.Identity);

                            TopoDS_Shape finalFace = orig;
                            // The projected result replaces the 2D shape only when it has at least
                            // one child; otherwise the unprojected hatch is kept.
                            if (projected != null && projected.NbChildren() > 0)
                                finalFace = projected;

                            // Combine 2D Face and 3D Solid
                            BRep_Builder builder = new BRep_Builder();
                            TopoDS_Compound compound = new TopoDS_Compound();
                            builder.MakeCompound(compound);

                            // The 3D body goes into the compound only when the model asks to be
                            // rendered; the 2D or projected face is always added.
                            if (Engraving.Model3D.ShouldRender)
                                builder.Add(compound, shape3d);

                            builder.Add(compound, finalFace);
                            BRep = compound;
                        }
                    }
                }
            }

            return base.MakeInternal(flags);
        }
        catch (Exception)
        {
            // Any exception during the build clears BRep and reports failure instead of
            // propagating.
            BRep = null;
            return false;
        }
        }

        /// <summary>
        /// Get points for geometry building
        /// </summary>
        private Pnt[] _GetPointsForGeometry()
        {
            // Lifts the 2D points onto z = 0. Fewer than two points give an empty array, which the
            // sizing methods treat as having no extent.
            if (_Points == null || _Points.Count < 2)
                return Array.Empty<Pnt>();

            var result = new Pnt[_Points.Count];
            for (int i = 0; i < _Points.Count; i++)
                result[i] = new Pnt(_Points[i].X, _Points[i].Y, 0);

            return result;
        }

        /// <summary>
        /// Get all CurvePaths for boolean operations and preview.
        /// </summary>
        public List<Boolean2DTool.CurvePath> GetCurvePaths()
        {
            var paths = new List<Boolean2DTool.CurvePath>();
            if (_Points == null || _Points.Count < 2) return paths;

            // Emits a single path with one line segment per consecutive pair, including
            // zero-length pairs. Closure uses the same exact first-equals-last test as
            // CanContinue.
            var path = new Boolean2DTool.CurvePath
            {
                IsClosed = _Points[0].X == _Points[_Points.Count - 1].X && _Points[0].Y == _Points[_Points.Count - 1].Y,
                OperandIndex = 0
            };

            for (int i = 0; i < _Points.Count - 1; i++)
            {
                var p1 = _Points[i];
                var p2 = _Points[i + 1];
                var seg = new Boolean2DTool.LineSegment(p1, p2);
                path.Segments.Add(seg);
            }

            paths.Add(path);
            return paths;
        }

        /// <summary>
        /// Update Points from CurvePaths.
        /// </summary>
        public void SetCurvePaths(List<Boolean2DTool.CurvePath> paths)
        {
            // Only the first path is read. Points become the first segment's start followed by
            // every segment's end, so n segments give n + 1 points.
            if (paths == null || paths.Count == 0) return;
            var path = paths[0];
            if (path.Segments.Count == 0) return;

            var newPoints = new ObservableCollection<Pnt2d>();
            // Add start point of first segment
            newPoints.Add(path.Segments[0].StartPoint);
            // Add end point of each segment
            foreach (var seg in path.Segments)
            {
                newPoints.Add(seg.EndPoint);
            }

            // If closed, ensure last point equals first
            if (path.IsClosed)
            {
                // When a closed path's final end point differs from its start, the start is
                // appended so the closure test used elsewhere recognises it.
                if (newPoints[newPoints.Count - 1].X != newPoints[0].X ||
                    newPoints[newPoints.Count - 1].Y != newPoints[0].Y)
                    newPoints.Add(newPoints[0]);
            }

            // Assigning through Points records undo, invalidates and notifies.
            Points = newPoints;
        }

        /// <summary>
        /// Constant identity values; SetDimensions and the Length setter rewrite the points rather
        /// than storing factors.
        /// </summary>
        public double ScaleX => 1.0;
        public double ScaleY => 1.0;
        public double SkewAngle => 0.0;
        public double SkewAngleY => 0.0;

        public IReadOnlyList<Pnt2d[]> GetDisplayPolylines()
        {
            bool transient = TransientCurvePaths != null && TransientCurvePaths.Count > 0;
            // Cached contours are returned only with a positive width, no transient paths and an
            // unchanged DisplaySignature. Transient results are rebuilt on every call and never
            // cached.
            if (StrokeWidth > 0 && !transient && _StrokeContours != null
                && _StrokeDisplaySignature == DisplaySignature)
            {
                return _StrokeContours;
            }

            IReadOnlyList<Pnt2d[]> centerline;
            if (transient)
            {
                // Transient paths are flattened with a 0.01 tolerance.
                centerline = Boolean2DTool.BuildDisplayPolylines(TransientCurvePaths, 0.01);
            }
            else
            {
                if (_Points == null || _Points.Count < 2)
                    return Array.Empty<Pnt2d[]>();

                // Copies the points into an array so the result does not share the observable
                // collection.
                var points = new Pnt2d[_Points.Count];
                for (int i = 0; i < points.Length; ++i)
                    points[i] = _Points[i];
                centerline = new[] { points };
            }

            // At zero width the centerline itself is the display. Otherwise PolyLineStroke expands
            // it into stroke contours using the chosen expansion mode.
            if (StrokeWidth == 0)
                return centerline;

            var contours = PolyLineStroke.Build(centerline, StrokeWidth, StrokeExpansion);
            if (!transient)
            {
                _StrokeContours = contours;
                _StrokeDisplaySignature = DisplaySignature;
            }
            return contours;
        }

        public IReadOnlyList<Pnt2d[]> GetBooleanPolylines(double localTolerance)
        {
            // The tolerance is not used; boolean operations receive exactly what is displayed,
            // stroke contours included.
            return GetDisplayPolylines();
        }

        public IReadOnlyList<Pnt2d[]> GetPathPolylines(double localTolerance)
        {
            // As with boolean polylines, the tolerance is not used and the displayed polylines are
            // returned.
            return GetDisplayPolylines();
        }

        public bool SupportsDirectHatch => DirectHatchHelper.SupportsLinearFill(Engraving);

        public IReadOnlyList<Pnt2d[]> GetDisplayHatches()
            => DirectHatchHelper.Hatches((IDisplay2DProvider)this, Engraving);
    }
}
