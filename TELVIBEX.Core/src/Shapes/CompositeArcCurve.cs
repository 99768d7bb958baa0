/*
 * Models an open 2D curve made of chained circular arcs and turns it into kernel geometry,
 * hatching and polylines. The first arc passes through Points[0], Points[1] and Points[2]. Each
 * later arc runs from Points[i-1] to Points[i], through SegmentMidPoints[i-3] when that entry
 * exists, and otherwise leaves the previous arc tangentially. MakeInternal builds a wire from
 * these arcs, applies the scale and skew matrix, hatches it and optionally adds a 3D engraving
 * model, while BuildManagedPolylines tessellates the same arcs and applies the same matrix point
 * by point. A non-empty TransientCurvePaths replaces the Points-based curve in both routes, and
 * GetCurvePaths and SetCurvePaths convert between the two representations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Common;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// Points and SegmentMidPoints stay in unscaled local coordinates. ScaleX, ScaleY and the two
    /// skew angles are applied afterwards as one affine map, so edits to the anchors never have to
    /// account for mirroring or shear.
    /// </summary>
    [TELVIBEX.Common.Serialization.SerializeType]
    public sealed class CompositeArcCurve : Shape2D, IEngravable, IResizableShape, INodeEditable, IDisplay2DProvider
    {
        /// <summary>
        /// 幾何變換：X向比例（用於鏡像）
        /// </summary>
        private double _ScaleX = 1.0;

        /// <summary>
        /// A negative value mirrors along X, because both _ApplyScaleSkew and
        /// _ApplyDisplayScaleSkew multiply X by it. A change within 1e-12 is ignored, so
        /// reassigning the same value calls no SaveUndo and no Invalidate.
        /// </summary>
        [TELVIBEX.Common.Serialization.SerializeMember]
        public double ScaleX
        {
            get => _ScaleX;
            set
            {
                if (Math.Abs(_ScaleX - value) > 1e-12)
                {
                    // SaveUndo runs before the assignment, while the old value is still in the
                    // field.
                    SaveUndo("ScaleX");
                    _ScaleX = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(ScaleX));
                }
            }
        }
 
        private double _ScaleY = 1.0;

        /// <summary>
        /// Follows the same pattern as ScaleX for the Y axis. SetDimensions multiplies this value
        /// rather than replacing it, so a mirroring sign survives a resize.
        /// </summary>
        [TELVIBEX.Common.Serialization.SerializeMember]
        public double ScaleY
        {
            get => _ScaleY;
            set
            {
                if (Math.Abs(_ScaleY - value) > 1e-12)
                {
                    SaveUndo("ScaleY");
                    _ScaleY = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(ScaleY));
                }
            }
        }
 
        private double _SkewAngle = 0.0;

        /// <summary>
        /// Shear in degrees that adds tan(SkewAngle) times Y to X, so at 45° the point (0, 10)
        /// moves to (10, 10). Near 90° the tangent grows without bound. Changes are compared
        /// against 1e-7 degrees.
        /// </summary>
        [TELVIBEX.Common.Serialization.SerializeMember]
        public double SkewAngle
        {
            get => _SkewAngle;
            set
            {
                if (Math.Abs(_SkewAngle - value) > 1e-7)
                {
                    SaveUndo("SkewAngle");
                    _SkewAngle = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(SkewAngle));
                }
            }
        }
        /// <summary>
        /// 2D剪力（度）：X軸向Y軸偏移
        /// </summary>
        private double _SkewAngleY = 0.0;

        /// <summary>
        /// Adds tan(SkewAngleY) times X to Y, and fills the second row of the same matrix that
        /// SkewAngle uses.
        /// </summary>
        [TELVIBEX.Common.Serialization.SerializeMember]
        public double SkewAngleY
        {
            get => _SkewAngleY;
            set
            {
                if (Math.Abs(_SkewAngleY - value) > 1e-7)
                {
                    SaveUndo("SkewAngleY");
                    _SkewAngleY = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(SkewAngleY));
                }
            }
        }

        /// <summary>
        /// Nothing in the build or tessellation code here reads these corners, and changing them
        /// calls no Invalidate.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<TELVIBEX.Occt.Pnt> _FrameworkCorners = new System.Collections.ObjectModel.ObservableCollection<TELVIBEX.Occt.Pnt>();

        /// <summary>
        /// The list of absolute physical 3D positions of the 4 corners of the design framework.
        /// </summary>
        [TELVIBEX.Common.Serialization.SerializeMember]
        public System.Collections.ObjectModel.ObservableCollection<TELVIBEX.Occt.Pnt> FrameworkCorners
        {
            get => _FrameworkCorners;
            set
            {
                // The comparison is by reference, so assigning a different collection with equal
                // contents still calls SaveUndo. A null assignment stores a fresh empty
                // collection, which keeps the getter from returning null.
                if (_FrameworkCorners != value)
                {
                    SaveUndo("FrameworkCorners");
                    _FrameworkCorners = value ?? new System.Collections.ObjectModel.ObservableCollection<TELVIBEX.Occt.Pnt>();
                    RaisePropertyChanged(nameof(FrameworkCorners));
                }
            }
        }

        /// <summary>
        /// Defined 2D anchor points of the geometric path.
        /// </summary>
        [TELVIBEX.Common.Serialization.SerializeMember]
        public System.Collections.ObjectModel.ObservableCollection<TELVIBEX.Occt.Pnt2d> Points { get; } = new System.Collections.ObjectModel.ObservableCollection<TELVIBEX.Occt.Pnt2d>();

        /// <summary>
        /// Intermediate 2D points on the arcs between anchor points.
        /// </summary>
        [TELVIBEX.Common.Serialization.SerializeMember]
        public System.Collections.ObjectModel.ObservableCollection<TELVIBEX.Occt.Pnt2d> SegmentMidPoints { get; } = new System.Collections.ObjectModel.ObservableCollection<TELVIBEX.Occt.Pnt2d>();

        /// <summary>
        /// This is a plain auto-property: replacing it calls no SaveUndo and raises no
        /// notification. It feeds hatching, the 3D branch of MakeInternal and the direct-hatch
        /// members.
        /// </summary>
        [TELVIBEX.Common.Serialization.SerializeMember]
        public EngravingConfig Engraving { get; set; } = new EngravingConfig();

        /// <summary>
        /// Both collections are get-only, so these subscriptions stay attached for the object's
        /// lifetime, except during the temporary detach in SetCurvePaths.
        /// </summary>
        public CompositeArcCurve()
        {
            Points.CollectionChanged += _Points_CollectionChanged;
            SegmentMidPoints.CollectionChanged += _SegmentMidPoints_CollectionChanged;
        }

        /// <summary>
        /// Every change to the stored midpoints calls SaveUndo and Invalidate, including the
        /// midpoints that _Points_CollectionChanged adds itself.
        /// </summary>
        private void _SegmentMidPoints_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            SaveUndo(nameof(_SegmentMidPoints_CollectionChanged));
            Invalidate();
        }

        /// <summary>
        /// Keeps SegmentMidPoints in step with Points. A single-item Add stores the midpoint of the
        /// segment that has just been followed by a newer point, which fixes that segment's shape
        /// against later edits. A removal or reset trims the midpoints so that the count fits the
        /// remaining anchors.
        /// </summary>
        private void _Points_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add && e.NewItems != null && e.NewItems.Count == 1)
            {
                int count = Points.Count;
                // Nothing is stored below five anchors. The segment ending at the newest point is
                // always left to the tangent rule.
                if (count >= 5)
                {
                    // With five anchors, newPointIndex is 2 and lastIndex is 3. The segment from
                    // Points[2] to Points[3] is segment i = 3, which owns SegmentMidPoints[0], and
                    // it is the one that receives a midpoint.
                    int lastIndex = count - 2;
                    int newPointIndex = count - 3;

                    ArcCurve lastArc = null;

                    // The arc ending at Points[newPointIndex] is rebuilt the same way
                    // _CreateExactPropertyOutline builds it, because the next segment's tangent
                    // comes from this arc.
                    if (newPointIndex == 2)
                    {
                        // First arc of the composite arc: [0], [1], [2]
                        if (!CalculateThreePointArc(Points[0], Points[1], Points[2], out lastArc))
                            lastArc = null;
                    }
                    else
                    {
                        // newPointIndex >= 3, so [newPointIndex - 1], SegmentMidPoints[newPointIndex - 3], [newPointIndex]
                        int midIdx = newPointIndex - 3;
                        // With six anchors, midIdx is 0, so this uses the arc from Points[2]
                        // through SegmentMidPoints[0] to Points[3]. If that midpoint is missing,
                        // lastArc stays null and no midpoint is added.
                        if (midIdx >= 0 && midIdx < SegmentMidPoints.Count)
                        {
                            if (!CalculateThreePointArc(Points[newPointIndex - 1], SegmentMidPoints[midIdx], Points[newPointIndex], out lastArc))
                                lastArc = null;
                        }
                    }

                    // The count check stops a second midpoint from being added for the same
                    // segment. With newPointIndex 3 it allows at most one existing entry, so the
                    // new midpoint lands at index 1.
                    if (lastArc != null && SegmentMidPoints.Count <= newPointIndex - 2)
                    {
                        // This is the arc the outline draws when no midpoint is stored. Saving a
                        // point on it gives the same circle from the three-point construction, so
                        // the shape looks the same but no longer depends on the tangent.
                        if (CalculateTangentArc(lastArc, Points[newPointIndex], Points[lastIndex], out var nextArc))
                        {
                            var circ = new gp_Circ2d(new Ax2d(nextArc.Center, new Dir2d(1, 0)), nextArc.RadiusX);
                            double sAngle = nextArc.StartAngle;
                            double eAngle = nextArc.EndAngle;
                            // The wrap keeps the average inside the span: 350 and 10 become 350
                            // and 370, whose midpoint is 360.
                            if (eAngle < sAngle)
                                eAngle += 360.0;

                            // ElCLib.Value on a circle whose X axis is (1, 0) maps an angle in
                            // radians to center + r(cos, sin).
                            double midAngleRad = ((sAngle + eAngle) / 2.0) * System.Math.PI / 180.0;
                            Pnt2d midPt = ElCLib.Value(midAngleRad, circ);

                            // This Add also fires _SegmentMidPoints_CollectionChanged, so SaveUndo
                            // and Invalidate run once more on top of the calls at the end of this
                            // handler.
                            SegmentMidPoints.Add(midPt);
                        }
                    }
                }
            }
            else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove || e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
            {
                // After a reset, or with fewer than three anchors, no arc exists, so every
                // midpoint is removed.
                if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset || Points.Count < 3)
                {
                    SegmentMidPoints.Clear();
                }
                else
                {
                    // Points.Count - 4 matches what the Add branch builds up: five anchors hold
                    // one midpoint and six hold two. Only trailing entries are removed, and each
                    // removal fires the midpoint handler.
                    int expectedCount = Math.Max(0, Points.Count - 4);
                    while (SegmentMidPoints.Count > expectedCount)
                    {
                        SegmentMidPoints.RemoveAt(SegmentMidPoints.Count - 1);
                    }
                }
            }
            // These calls run for every action, including Replace and Move, which change anchors
            // without touching the midpoints.
            SaveUndo(nameof(_Points_CollectionChanged));
            Invalidate();
            RaisePropertyChanged(nameof(Points));
        }

        public override ShapeType ShapeType => ShapeType.Sketch;

        double INodeEditable.ScaleX => this.ScaleX;
        double INodeEditable.ScaleY => this.ScaleY;

        /// <summary>
        /// Proportions are never locked, so SetDimensions may scale X and Y by different factors.
        /// </summary>
        public bool KeepAspectRatio => false;

        /// <summary>
        /// Measures whatever MakeInternal left in BRep, so the size includes scale, skew, hatch
        /// content and any 3D model. A void box reports 1 by 1, and each side is clamped to at
        /// least 0.001.
        /// </summary>
        public void GetDimensions(out double width, out double height)
        {
            // Must ensure shape is built to query bounding box
            if (this.BRep == null) MakeInternal(Shape.MakeFlags.None);

            var box = new TELVIBEX.Occt.Bnd_Box();
            if (this.BRep != null) TELVIBEX.Occt.BRepBndLib.Add(this.BRep, box);
            
            if (box.IsVoid())
            {
                width = 1.0;
                height = 1.0;
                return;
            }

            double xmin = 0, ymin = 0, zmin = 0, xmax = 0, ymax = 0, zmax = 0;
            box.Get(ref xmin, ref ymin, ref zmin, ref xmax, ref ymax, ref zmax);

            width = xmax - xmin;
            height = ymax - ymin;

            if (width < 0.001) width = 0.001;
            if (height < 0.001) height = 0.001;
        }

        /// <summary>
        /// Converts a target size into factors relative to the measured size: a 20-wide curve asked
        /// to be 30 wide gets ScaleX multiplied by 1.5. The signs of the requested size are
        /// dropped, so this never mirrors, while an existing negative scale keeps its sign.
        /// </summary>
        public void SetDimensions(double newWidth, double newHeight)
        {
            double w = Math.Abs(newWidth);
            double h = Math.Abs(newHeight);
            if (w < 0.001) w = 0.001;
            if (h < 0.001) h = 0.001;

            GetDimensions(out double currentW, out double currentH);
            double sx = currentW > 1e-6 ? w / currentW : 1.0;
            double sy = currentH > 1e-6 ? h / currentH : 1.0;

            // Factors within 1e-5 of 1 count as no change, and the method returns before SaveUndo.
            if (Math.Abs(sx - 1.0) < 1e-5 && Math.Abs(sy - 1.0) < 1e-5) return;

            // The scale setters below call SaveUndo again, each only when its factor actually
            // changes the stored value.
            SaveUndo(nameof(SetDimensions));
            ScaleX *= sx;
            ScaleY *= sy;
        }

        /// <summary>
        /// Gets the local 2D bounding box minimum (X, Y) in flip frame. Builds the shape if needed.
        /// </summary>
        public void GetBoundingBoxMin(out double minX, out double minY)
        {
            if (BRep == null)
                MakeInternal(Shape.MakeFlags.None);
            
            var box = new TELVIBEX.Occt.Bnd_Box();
            if (BRep != null) TELVIBEX.Occt.BRepBndLib.Add(BRep, box);
            
            // An empty shape reports (0, 0) instead of reading the void box.
            if (box.IsVoid())
            {
                minX = 0;
                minY = 0;
                return;
            }

            double xmin = 0, ymin = 0, zmin = 0, xmax = 0, ymax = 0, zmax = 0;
            box.Get(ref xmin, ref ymin, ref zmin, ref xmax, ref ymax, ref zmax);

            minX = xmin;
            minY = ymin;
        }

        // ------------------------------------------------------------------
        // BRep / Hatching Pipeline
        // ------------------------------------------------------------------

        private TELVIBEX.Occt.TopoDS_Shape _CreateExactPropertyOutline()
        {
            // Builds the untransformed open wire. Three anchors are the minimum for the opening
            // arc, and a null result makes MakeInternal fall back to an empty compound.
            if (Points == null || Points.Count < 3) return null;

            var wireMaker = new TELVIBEX.Occt.BRepBuilderAPI_MakeWire();
            ArcCurve lastArc = null;

            // CreateEdgeFromArc3D always runs counter-clockwise from StartAngle to EndAngle, while
            // the path may cross an arc the other way. Reversing the edge when its first vertex is
            // more than 1e-4 from the expected start keeps consecutive edges head to tail.
            void _AddEdgeToWire(TELVIBEX.Occt.BRepBuilderAPI_MakeWire maker, ArcCurve arc, TELVIBEX.Occt.Pnt2d expectedStart)
            {
                var edge = CreateEdgeFromArc3D(arc);
                // A failed edge is skipped silently, and the loop goes on with the next arc.
                if (edge == null) return;

                var startV = TELVIBEX.Occt.TopExp.FirstVertex(edge);
                var startP3d = TELVIBEX.Occt.BRep_Tool.Pnt(startV);
                var startP2d = new TELVIBEX.Occt.Pnt2d(startP3d.X, startP3d.Y);

                if (startP2d.Distance(expectedStart) > 0.0001)
                {
                    edge.Reverse();
                }
                maker.Add(edge);
            }

            if (!CalculateThreePointArc(Points[0], Points[1], Points[2], out lastArc))
                return null;

            _AddEdgeToWire(wireMaker, lastArc, Points[0]);

            // Segment i runs from Points[i-1] to Points[i] and owns SegmentMidPoints[i-3]. When
            // that midpoint is missing or the three points cannot define a circle, the arc is
            // built tangent to the previous one instead.
            for (int i = 3; i < Points.Count; i++)
            {
                ArcCurve nextArc = null;
                bool ok = false;

                int midIdx = i - 3;
                if (midIdx >= 0 && midIdx < SegmentMidPoints.Count)
                {
                    if (CalculateThreePointArc(Points[i - 1], SegmentMidPoints[midIdx], Points[i], out nextArc))
                        ok = true;
                }

                if (!ok && lastArc != null)
                {
                    ok = CalculateTangentArc(lastArc, Points[i - 1], Points[i], out nextArc);
                }

                // A segment that neither construction can build ends the wire here, so later
                // anchors are dropped from the outline. GetCurvePaths differs: it skips the
                // segment and continues.
                if (!ok) break;

                _AddEdgeToWire(wireMaker, nextArc, Points[i - 1]);
                lastArc = nextArc;
            }

            // IsDone is false when no edge was added, for example when the opening arc's edge
            // could not be built.
            if (!wireMaker.IsDone()) return null;
            return wireMaker.Wire();
        }

        /// <summary>
        /// Maps x to ScaleX*x + tan(SkewAngle)*y and y to tan(SkewAngleY)*x + ScaleY*y, and leaves
        /// Z unchanged. _ApplyDisplayScaleSkew uses the same coefficients on polylines, so both
        /// routes agree. The identity case returns the input shape itself.
        /// </summary>
        private TELVIBEX.Occt.TopoDS_Shape _ApplyScaleSkew(TELVIBEX.Occt.TopoDS_Shape shape)
        {
            if (shape == null || shape.IsNull())
                return null;

            if (Math.Abs(_ScaleX - 1.0) <= 1e-12 && Math.Abs(_ScaleY - 1.0) <= 1e-12 && Math.Abs(_SkewAngle) <= 1e-12 && Math.Abs(_SkewAngleY) <= 1e-12)
                return shape;

            // gp_GTrsf rows and columns are 1-based. Column 4 is the translation, and it is held
            // at zero so the map pivots on the local origin.
            var gtrsf = new TELVIBEX.Occt.gp_GTrsf();
            gtrsf.SetValue(1, 1, _ScaleX);
            gtrsf.SetValue(1, 2, Math.Tan(_SkewAngle.ToRad()));
            gtrsf.SetValue(1, 3, 0);
            gtrsf.SetValue(1, 4, 0);

            gtrsf.SetValue(2, 1, Math.Tan(_SkewAngleY.ToRad()));
            gtrsf.SetValue(2, 2, _ScaleY);
            gtrsf.SetValue(2, 3, 0);
            gtrsf.SetValue(2, 4, 0);

            gtrsf.SetValue(3, 1, 0);
            gtrsf.SetValue(3, 2, 0);
            gtrsf.SetValue(3, 3, 1);
            gtrsf.SetValue(3, 4, 0);

            // The true argument asks BRepBuilderAPI_GTransform to copy the geometry instead of
            // modifying the input shape.
            var gtrsfBuilder = new TELVIBEX.Occt.BRepBuilderAPI_GTransform(shape, gtrsf, true);
            return gtrsfBuilder.Shape();
        }

        /// <summary>
        /// Returns null whenever transient curve paths are set, so direct marking only ever
        /// receives the exact arc outline built from Points.
        /// </summary>
        internal TELVIBEX.Occt.TopoDS_Shape CreateExactOutlineForDirectMarking()
        {
            if (TransientCurvePaths != null && TransientCurvePaths.Count > 0)
                return null;

            return _ApplyScaleSkew(_CreateExactPropertyOutline());
        }

        /// <summary>
        /// Picks the 2D source (transient paths first, then the Points outline), transforms it,
        /// hatches it, and in 3D mode wraps the result with a projected engraving. With no usable
        /// anchors it stores an empty compound and returns true without calling the base build.
        /// </summary>
        protected override bool MakeInternal(Shape.MakeFlags flags)
        {
            try
            {
                TELVIBEX.Occt.TopoDS_Shape composite = null;
                if (TransientCurvePaths != null && TransientCurvePaths.Count > 0)
                {
                    // If rebuilding the transient paths gives null, the Points outline is used
                    // instead.
                    composite = Boolean2DTool.RebuildAsWires(TransientCurvePaths, false);
                }
                if (composite == null)
                {
                    composite = _CreateExactPropertyOutline();
                    if (composite == null)
                    {
                        // This leaves a non-null but empty BRep, which GetDimensions reads as a
                        // void box and reports as 1 by 1.
                        var comp = new TELVIBEX.Occt.TopoDS_Compound();
                        new TELVIBEX.Occt.BRep_Builder().MakeCompound(comp);
                        BRep = comp;
                        return true;
                    }
                }

                if (composite == null) return false;

                // Scale and skew are applied before hatching, so the hatch lines are generated in
                // the transformed frame instead of being sheared afterwards.
                composite = _ApplyScaleSkew(composite);

                var hatchResult = HatchBuilder.CreateHatchedShapeStructured(composite, Engraving, true, null, null);
                BRep = hatchResult.Item1;

                if (Engraving.Enable3D)
                {
                    var m3d = Engraving.Model3D;
                    // Slope and cylinder models skip this branch, so for them BRep stays the plain
                    // hatched result.
                    bool isCutModel = (m3d is SlopeModel || m3d is CylinderModel);

                    if (m3d != null && !isCutModel)
                    {
                        // Base dimensions for scale mapping (XY bounding box size)
                        var globalBox = new TELVIBEX.Occt.Bnd_Box();
                        // The box is measured on the hatched, transformed BRep, so the probe
                        // covers the outline together with its hatch.
                        TELVIBEX.Occt.BRepBndLib.Add(BRep, globalBox);
                        
                        if (!globalBox.IsVoid())
                        {
                            double gxmin = 0, gymin = 0, gzmin = 0, gxmax = 0, gymax = 0, gzmax = 0;
                            globalBox.Get(ref gxmin, ref gymin, ref gzmin, ref gxmax, ref gymax, ref gzmax);

                            // The probe gets 2 units of margin on each side and is centred on the
                            // box at Z = 0, so a 10 by 6 curve gets a 14 by 10 probe.
                            var probeCenter = new TELVIBEX.Occt.Pnt((gxmin + gxmax) / 2.0, (gymin + gymax) / 2.0, 0);
                            // Without a Body, the identity transform is used.
                            var bodyTransform = Body?.GetTransformation() ?? TELVIBEX.Occt.Trsf.Identity;

                            // Build Protruding 3D shape using original BRep for AABB mapping
                            var probe3D = Engraving.Model3D.MakeShape(gxmax - gxmin + 4.0, gymax - gymin + 4.0, probeCenter,bodyTransform);
                            
                            if (probe3D != null)
                            {
                                // Engraving Mapping: BaseShape = Original BRep (Marks follow original CAD path)
                                // TargetShape = Composite BRep (Height map aligns to contour points/edges)
                                var engravedShape3D = TELVIBEX.Core.Auxiliary.ProjectionHelper.ProjectForEngraving(probe3D, BRep, Engraving, Body?.GetTransformation() ?? TELVIBEX.Occt.Trsf.Identity);
                                
                                var builder = new TELVIBEX.Occt.BRep_Builder();
                                var comp3D = new TELVIBEX.Occt.TopoDS_Compound();
                                builder.MakeCompound(comp3D);
                                
                                // Dual-view display: 2D lines + 3D surface
                                builder.Add(comp3D, engravedShape3D ?? BRep);
                                // The engraved result is always kept, or the hatched BRep when
                                // projection gave null. The probe surface itself is added only
                                // when the model's ShouldRender is set.
                                if (Engraving.Model3D.ShouldRender)
                                {
                                    builder.Add(comp3D, probe3D);
                                }
                                BRep = comp3D;
                            }
                        }
                    }
                }

                // Only the non-empty path reaches the base build; the early return above skips it.
                return base.MakeInternal(flags);
            }
            catch (Exception)
            {
                // Any exception from the kernel, hatching or projection leaves BRep null and
                // reports failure. The next GetDimensions or GetBoundingBoxMin call therefore
                // tries to build again.
                BRep = null;
                return false;
            }
        }

        /// <summary>
        /// This property is not marked for serialization and calls no SaveUndo or Invalidate. While
        /// it is non-empty, it replaces the Points curve in MakeInternal and BuildManagedPolylines
        /// and makes CreateExactOutlineForDirectMarking return null.
        /// </summary>
        public System.Collections.Generic.List<TELVIBEX.Core.Shapes.Boolean2DTool.CurvePath> TransientCurvePaths { get; set; }

        /// <summary>
        /// Converts the anchors into one open CurvePath with the same arc rules as the outline. A
        /// segment that cannot be built is skipped, and the next one is still tried, tangent to the
        /// last arc that succeeded. Too few anchors or an unusable opening arc give an empty list
        /// rather than an empty path.
        /// </summary>
        public System.Collections.Generic.List<TELVIBEX.Core.Shapes.Boolean2DTool.CurvePath> GetCurvePaths()
        {
            var paths = new System.Collections.Generic.List<TELVIBEX.Core.Shapes.Boolean2DTool.CurvePath>();
            if (Points.Count < 3) return paths;

            var currentPath = new TELVIBEX.Core.Shapes.Boolean2DTool.CurvePath { IsClosed = false, OperandIndex = 0 };
            
            ArcCurve lastArc = null;
            if (CalculateThreePointArc(Points[0], Points[1], Points[2], out lastArc))
            {
                // The direction is decided from Points[0], so the opening arc is recorded as
                // running from Points[0] to Points[2].
                currentPath.Segments.Add(_CreateArcSegment(lastArc, Points[0], Points[2]));
            }
            else
            {
                return paths;
            }

            for (int i = 3; i < Points.Count; i++)
            {
                ArcCurve nextArc = null;
                bool ok = false;

                int midIdx = i - 3;
                if (midIdx >= 0 && midIdx < SegmentMidPoints.Count)
                {
                    if (CalculateThreePointArc(Points[i - 1], SegmentMidPoints[midIdx], Points[i], out nextArc))
                        ok = true;
                }

                if (!ok && lastArc != null)
                {
                    if (CalculateTangentArc(lastArc, Points[i - 1], Points[i], out nextArc))
                        ok = true;
                }

                if (ok)
                {
                    currentPath.Segments.Add(_CreateArcSegment(nextArc, Points[i - 1], Points[i]));
                    lastArc = nextArc;
                }
            }

            paths.Add(currentPath);
            return paths;
        }

        /// <summary>
        /// The arc helpers here store each arc as a counter-clockwise degree span with StartAngle
        /// below EndAngle. This method recovers the travel direction by checking which end lies
        /// nearer pStart. For example, with centre (0, 0), radius 1, span 0 to 90 and pStart (0,
        /// 1), the 90° end is nearer, so the segment is clockwise with start π/2 and end 0.
        /// </summary>
        private TELVIBEX.Core.Shapes.Boolean2DTool.ArcSegment _CreateArcSegment(ArcCurve arc, TELVIBEX.Occt.Pnt2d pStart, TELVIBEX.Occt.Pnt2d pEnd)
        {
            double startAngleRad = arc.StartAngle * Math.PI / 180.0;
            double endAngleRad = arc.EndAngle * Math.PI / 180.0;

            var center = arc.Center;
            var radius = arc.RadiusX;

            var arcPStart = new TELVIBEX.Occt.Pnt2d(center.X + radius * Math.Cos(startAngleRad), center.Y + radius * Math.Sin(startAngleRad));
            var arcPEnd = new TELVIBEX.Occt.Pnt2d(center.X + radius * Math.Cos(endAngleRad), center.Y + radius * Math.Sin(endAngleRad));

            // A tie counts as clockwise. Angles above 360 are harmless, because only their sine
            // and cosine are used.
            bool isCCW = pStart.Distance(arcPStart) < pStart.Distance(arcPEnd);
            
            // If the logical sequence is reversed, swap angles for the Operand segment
            double opStart = startAngleRad;
            double opEnd = endAngleRad;
            if (!isCCW)
            {
                opStart = endAngleRad;
                opEnd = startAngleRad;
            }

            return new TELVIBEX.Core.Shapes.Boolean2DTool.ArcSegment(
                arc.Center,
                arc.RadiusX,
                opStart,
                opEnd,
                isCCW);
        }

        /// <summary>
        /// Writes the same direction-resolved values as _CreateArcSegment into an existing segment.
        /// It also recomputes the start and end points from the chosen angles, so they lie exactly
        /// on the circle.
        /// </summary>
        private void _UpdateArcSegmentFromArcCurve(TELVIBEX.Core.Shapes.Boolean2DTool.ArcSegment seg, ArcCurve arc, TELVIBEX.Occt.Pnt2d pStart)
        {
            if (seg == null) return;

            double startAngleRad = arc.StartAngle * Math.PI / 180.0;
            double endAngleRad = arc.EndAngle * Math.PI / 180.0;

            var center = arc.Center;
            var radius = arc.RadiusX;

            var arcPStart = new TELVIBEX.Occt.Pnt2d(center.X + radius * Math.Cos(startAngleRad), center.Y + radius * Math.Sin(startAngleRad));
            var arcPEnd = new TELVIBEX.Occt.Pnt2d(center.X + radius * Math.Cos(endAngleRad), center.Y + radius * Math.Sin(endAngleRad));

            bool isCCW = pStart.Distance(arcPStart) < pStart.Distance(arcPEnd);
            
            // If the logical sequence is reversed, swap angles for the Operand segment
            double opStart = startAngleRad;
            double opEnd = endAngleRad;
            if (!isCCW)
            {
                opStart = endAngleRad;
                opEnd = startAngleRad;
            }

            seg.Center = arc.Center;
            seg.Radius = arc.RadiusX;
            seg.StartAngle = opStart;
            seg.EndAngle = opEnd;
            seg.IsCounterClockwise = isCCW;
            
            seg.StartPoint = new TELVIBEX.Occt.Pnt2d(center.X + radius * Math.Cos(opStart), center.Y + radius * Math.Sin(opStart));
            seg.EndPoint = new TELVIBEX.Occt.Pnt2d(center.X + radius * Math.Cos(opEnd), center.Y + radius * Math.Sin(opEnd));
        }

        /// <summary>
        /// Rebuilds the anchors from the first path only. The first segment supplies Points[0..2]
        /// as start, midpoint and end, and each later segment adds its midpoint to SegmentMidPoints
        /// and its end to Points. Three segments therefore give five anchors and two midpoints, so
        /// every segment after the first has a stored midpoint. The start points of later segments
        /// are not read, which assumes the path is continuous.
        /// </summary>
        public void SetCurvePaths(System.Collections.Generic.List<TELVIBEX.Core.Shapes.Boolean2DTool.CurvePath> paths)
        {
            if (paths == null || paths.Count == 0) return;
            var mainPath = paths[0]; // Take the first continuous curve path
            
            if (mainPath.Segments.Count == 0) return;
            // A single SaveUndo covers the whole replacement, and it runs only after the
            // empty-path checks pass.
            SaveUndo("SetCurvePaths");

            var newPoints = new System.Collections.Generic.List<TELVIBEX.Occt.Pnt2d>();
            var newMidPoints = new System.Collections.Generic.List<TELVIBEX.Occt.Pnt2d>();

            var firstSeg = mainPath.Segments[0];
            newPoints.Add(firstSeg.StartPoint);
            newPoints.Add(_GetSegmentMidpoint(firstSeg));
            newPoints.Add(firstSeg.EndPoint);

            for (int i = 1; i < mainPath.Segments.Count; i++)
            {
                var seg = mainPath.Segments[i];
                newMidPoints.Add(_GetSegmentMidpoint(seg));
                newPoints.Add(seg.EndPoint);
            }

            // The handlers are detached so that the Add branch generates no midpoints of its own
            // and no per-item SaveUndo runs while the anchors are reloaded. Invalidate and the
            // notification are issued once at the end instead.
            Points.CollectionChanged -= _Points_CollectionChanged;
            Points.Clear();
            foreach (var p in newPoints) Points.Add(p);
            Points.CollectionChanged += _Points_CollectionChanged;

            SegmentMidPoints.CollectionChanged -= _SegmentMidPoints_CollectionChanged;
            SegmentMidPoints.Clear();
            foreach (var m in newMidPoints) SegmentMidPoints.Add(m);
            SegmentMidPoints.CollectionChanged += _SegmentMidPoints_CollectionChanged;

            Invalidate();
            RaisePropertyChanged(nameof(Points));
        }

        /// <summary>
        /// For a circular arc parameterised by angle, the parameter midpoint is the angular
        /// midpoint. When MakeCurve gives null, the chord midpoint is used instead.
        /// </summary>
        private TELVIBEX.Occt.Pnt2d _GetSegmentMidpoint(TELVIBEX.Core.Shapes.Boolean2DTool.CurveSegment seg)
        {
            var curve = seg.MakeCurve();
            if (curve != null)
            {
                double f = curve.FirstParameter();
                double l = curve.LastParameter();
                double mid = (f + l) / 2.0;
                return curve.Value(mid);
            }
            return new TELVIBEX.Occt.Pnt2d((seg.StartPoint.X + seg.EndPoint.X) / 2.0, (seg.StartPoint.Y + seg.EndPoint.Y) / 2.0);
        }

        /// <summary>
        /// Finds the circle through the three points and returns the part from p1 to p3 that passes
        /// through p2. For example, p1 (1, 0), p2 (0, 1), p3 (-1, 0) give centre (0, 0) and angles
        /// 0, 90 and 180; 90 lies between, so the span is 0 to 180. With p2 at (0, -1) it does not,
        /// so the span is stored as 180 to 360, which still passes through 270.
        /// </summary>
        public static bool CalculateThreePointArc(TELVIBEX.Occt.Pnt2d p1, TELVIBEX.Occt.Pnt2d p2, TELVIBEX.Occt.Pnt2d p3, out ArcCurve arc)
        {
            arc = new ArcCurve();
            const double tol = 1e-5;
            // When neighbouring points coincide, the circle is undefined, so the method returns
            // false with a default ArcCurve.
            if (p1.Distance(p2) < tol || p2.Distance(p3) < tol)
                return false;

            // When the ends meet, p2 is taken as the opposite end of a diameter. The result is a
            // full circle that starts and ends at p1.
            if (p1.Distance(p3) < tol)
            {
                var mid = new TELVIBEX.Occt.Pnt2d((p1.X + p2.X) / 2.0, (p1.Y + p2.Y) / 2.0);
                var r = p1.Distance(p2) / 2.0;
                arc.Center = mid;
                arc.RadiusX = r;
                arc.RadiusY = r;
                arc.Rotation = 0;
                double startAngle = _GetAngle(p1, mid);
                arc.StartAngle = startAngle;
                arc.EndAngle = startAngle + 360.0;
                return true;
            }

            // gce_MakeCirc2d fails for collinear points, and the false return makes callers fall
            // back to a tangent arc or stop.
            var circ = new TELVIBEX.Occt.gce_MakeCirc2d(p1, p2, p3);
            if (!circ.IsDone()) return false;

            var circle = circ.Value();
            arc.Center = circle.Location();
            arc.RadiusX = circle.Radius();
            arc.RadiusY = circle.Radius();
            arc.Rotation = 0;

            double a1 = _GetAngle(p1, circle.Location());
            double a2 = _GetAngle(p2, circle.Location());
            double a3 = _GetAngle(p3, circle.Location());

            bool isCCW = false;
            double start = a1;
            double mid1 = a2;
            double end = a3;

            // Unwrapping against a1 turns "p2 lies counter-clockwise between p1 and p3" into a
            // plain comparison.
            if (mid1 < start) mid1 += 360.0;
            if (end < start) end += 360.0;

            if (mid1 > start && mid1 < end)
                isCCW = true;

            if (isCCW)
            {
                arc.StartAngle = a1;
                // Each wrap makes EndAngle larger than StartAngle, so EndAngle can exceed 360 but
                // stays below 720.
                if (a3 <= a1) a3 += 360.0;
                arc.EndAngle = a3;
            }
            else
            {
                arc.StartAngle = a3;
                if (a1 <= a3) a1 += 360.0;
                arc.EndAngle = a1;
            }
            return true;
        }

        /// <summary>
        /// Builds the arc that leaves lastArc at pStart without a corner and ends at pEnd. pStart
        /// is expected to lie at one end of lastArc, because the tangent there is taken
        /// perpendicular to the radius.
        /// </summary>
        public static bool CalculateTangentArc(ArcCurve lastArc, TELVIBEX.Occt.Pnt2d pStart, TELVIBEX.Occt.Pnt2d pEnd, out ArcCurve nextArc)
        {
            if (!_CalculateTangentAtEnd(lastArc, pStart, out var tanStart))
            {
                nextArc = null;
                return false;
            }
            return _CalculateTangentArcCore(pStart, tanStart, pEnd, out nextArc);
        }

        /// <summary>
        /// The centre lies on the normal n to the tangent at pStart. Solving |pStart + R*n - pEnd|
        /// = |R| for a unit n gives R = |d|² / (2 d·n), where d runs from pStart to pEnd. For
        /// example, pStart (0, 0), tangent (1, 0) and pEnd (1, 1) give R = 1, centre (0, 1), stored
        /// span 270 to 360. The formula needs a unit tanStart, which _CalculateTangentAtEnd
        /// provides.
        /// </summary>
        private static bool _CalculateTangentArcCore(TELVIBEX.Occt.Pnt2d pStart, TELVIBEX.Occt.Vec2d tanStart, TELVIBEX.Occt.Pnt2d pEnd, out ArcCurve nextArc)
        {
            nextArc = new ArcCurve();

            var v_start_end = new TELVIBEX.Occt.Vec2d(pStart, pEnd);
            double sqLen = v_start_end.SquareMagnitude();
            if (sqLen < 1e-9)
                return false;

            var normal_start = new TELVIBEX.Occt.Vec2d(-tanStart.Y, tanStart.X);
            double dot = v_start_end.Dot(normal_start);

            // When pEnd lies on the tangent line, the radius would be infinite, so no arc is
            // produced.
            if (Math.Abs(dot) < 1e-9)
                return false;

            // A negative R puts the centre to the right of the tangent, which means a clockwise
            // turn; the radius is its magnitude.
            double R = sqLen / (2.0 * dot);
            var center = pStart.Translated(normal_start.Multiplied(R));
            double r = Math.Abs(R);

            nextArc.Center = center;
            nextArc.RadiusX = r;
            nextArc.RadiusY = r;
            nextArc.Rotation = 0;

            var circ = new TELVIBEX.Occt.gp_Circ2d(new TELVIBEX.Occt.Ax2d(center, new TELVIBEX.Occt.Dir2d(1, 0)), r);
            double p1Param = TELVIBEX.Occt.ElCLib.Parameter(circ, pStart);
            double p2Param = TELVIBEX.Occt.ElCLib.Parameter(circ, pEnd);

            var vCenterStart = new TELVIBEX.Occt.Vec2d(center, pStart);
            // The cross product is positive when the tangent turns counter-clockwise about the
            // centre. For clockwise arcs, start and end are swapped so that the stored span stays
            // counter-clockwise.
            double cross = vCenterStart.X * tanStart.Y - vCenterStart.Y * tanStart.X;
            bool isCCWStart = cross > 0;

            double sAngle = p1Param * 180.0 / System.Math.PI;
            double eAngle = p2Param * 180.0 / System.Math.PI;

            if (sAngle < 0) sAngle += 360.0;
            if (eAngle < 0) eAngle += 360.0;

            if (isCCWStart)
            {
                if (eAngle <= sAngle) eAngle += 360.0;
                nextArc.StartAngle = sAngle;
                nextArc.EndAngle = eAngle;
            }
            else
            {
                if (sAngle <= eAngle) sAngle += 360.0;
                nextArc.StartAngle = eAngle;
                nextArc.EndAngle = sAngle;
            }

            return true;
        }

        /// <summary>
        /// Returns the unit tangent for continuing past pt, picking one of the two directions
        /// perpendicular to the radius. Since the span runs counter-clockwise, leaving through its
        /// end means counter-clockwise and leaving through its start means clockwise. Which end pt
        /// sits at is judged by angular distance folded into 0 to 180, and a tie picks
        /// counter-clockwise.
        /// </summary>
        private static bool _CalculateTangentAtEnd(ArcCurve arc, TELVIBEX.Occt.Pnt2d pt, out TELVIBEX.Occt.Vec2d tangent)
        {
            tangent = TELVIBEX.Occt.Vec2d.Zero;
            var v = new TELVIBEX.Occt.Vec2d(arc.Center, pt);
            if (v.SquareMagnitude() < 1e-9) return false;

            var tAntiCCW = new TELVIBEX.Occt.Vec2d(-v.Y, v.X).Normalized();

            double ptAngle = _GetAngle(pt, arc.Center);
            if (ptAngle < 0) ptAngle += 360.0;

            // EndAngle may be above 360 while ptAngle stays below it: 10 against 370 gives 360,
            // which folds to 0.
            double diffStart = Math.Abs(ptAngle - arc.StartAngle);
            if (diffStart > 180.0) diffStart = 360.0 - diffStart;

            double diffEnd = Math.Abs(ptAngle - arc.EndAngle);
            if (diffEnd > 180.0) diffEnd = 360.0 - diffEnd;

            if (diffStart < diffEnd)
            {
                tangent = tAntiCCW.Reversed();
            }
            else
            {
                tangent = tAntiCCW;
            }
            return true;
        }

        private static bool _CalculateArcFromTwoPointsAndTangent(TELVIBEX.Occt.Pnt2d pStart, TELVIBEX.Occt.Pnt2d pEnd, TELVIBEX.Occt.Vec2d tanEnd, out ArcCurve arc)
        {
            arc = new ArcCurve();
            var nEnd = new TELVIBEX.Occt.Vec2d(-tanEnd.Y, tanEnd.X);
            if (nEnd.SquareMagnitude() < 1e-9) return false;
            nEnd.Normalize();

            var vSeChord = new TELVIBEX.Occt.Vec2d(pStart.X - pEnd.X, pStart.Y - pEnd.Y);
            double sqLen = vSeChord.SquareMagnitude();
            double dot = vSeChord.Dot(nEnd);

            if (Math.Abs(dot) < 1e-9) return false;
            double R = -sqLen / (2.0 * dot);
            var center = pEnd.Translated(nEnd.Multiplied(R));
            double r = Math.Abs(R);

            arc.Center = center;
            arc.RadiusX = r;
            arc.RadiusY = r;
            arc.Rotation = 0;

            var circ = new TELVIBEX.Occt.gp_Circ2d(new TELVIBEX.Occt.Ax2d(center, new TELVIBEX.Occt.Dir2d(1, 0)), r);
            double p1Param = TELVIBEX.Occt.ElCLib.Parameter(circ, pStart);
            double p2Param = TELVIBEX.Occt.ElCLib.Parameter(circ, pEnd);

            var vCenterEnd = new TELVIBEX.Occt.Vec2d(center, pEnd);
            double cross = vCenterEnd.X * tanEnd.Y - vCenterEnd.Y * tanEnd.X;
            bool isCCW = cross > 0;

            double sAngle = p1Param * 180.0 / System.Math.PI;
            double eAngle = p2Param * 180.0 / System.Math.PI;

            if (sAngle < 0) sAngle += 360.0;
            if (eAngle < 0) eAngle += 360.0;

            if (isCCW)
            {
                if (eAngle <= sAngle) eAngle += 360.0;
                arc.StartAngle = sAngle;
                arc.EndAngle = eAngle;
            }
            else
            {
                if (sAngle <= eAngle) sAngle += 360.0;
                arc.StartAngle = eAngle;
                arc.EndAngle = sAngle;
            }

            return true;
        }

        /// <summary>
        /// Returns the angle of p as seen from c, in degrees within [0, 360). The point comes first
        /// and the centre second.
        /// </summary>
        private static double _GetAngle(TELVIBEX.Occt.Pnt2d p, TELVIBEX.Occt.Pnt2d c)
        {
            double dx = p.X - c.X;
            double angle = System.Math.Atan2(p.Y - c.Y, dx) * 180.0 / System.Math.PI;
            if (angle < 0) angle += 360.0;
            return angle;
        }

        /// <summary>
        /// Puts the arc on a circle in the XY plane at Z = 0 with axis +Z, so the parameter
        /// increases counter-clockwise, matching the stored span in radians. Any kernel exception
        /// yields null, which _AddEdgeToWire skips.
        /// </summary>
        private static TELVIBEX.Occt.TopoDS_Edge CreateEdgeFromArc3D(ArcCurve arc)
        {
            try
            {
                var center = new TELVIBEX.Occt.Pnt(arc.Center.X, arc.Center.Y, 0.0);
                var circleGeom = new TELVIBEX.Occt.Geom_Circle(new TELVIBEX.Occt.Ax2(center, TELVIBEX.Occt.Dir.DZ), arc.RadiusX);
                double startRad = arc.StartAngle * System.Math.PI / 180.0;
                double endRad = arc.EndAngle * System.Math.PI / 180.0;
                var trimmedCurve = new TELVIBEX.Occt.Geom_TrimmedCurve(circleGeom, startRad, endRad);
                var maker = new TELVIBEX.Occt.BRepBuilderAPI_MakeEdge(trimmedCurve);
                if (maker.IsDone())
                    return maker.Edge();
            }
            catch { }
            return null;
        }
        public System.Collections.Generic.IReadOnlyList<TELVIBEX.Occt.Pnt2d[]> GetDisplayPolylines()
        {
            // Display tessellation uses a fixed 0.01 tolerance and skips the positive
            // closure-tolerance check that the other variants apply.
            return BuildManagedPolylines(0.01, requireTolerance: false, requestedClosureTolerance: 1e-7);
        }

        public System.Collections.Generic.IReadOnlyList<TELVIBEX.Occt.Pnt2d[]> GetBooleanPolylines(double localTolerance)
        {
            // Boolean uses the unified managed polyline provider. Immutable managed lines are returned directly.
            return BuildManagedPolylines(localTolerance, requireTolerance: true, requestedClosureTolerance: 1e-7);
        }

        public System.Collections.Generic.IReadOnlyList<TELVIBEX.Occt.Pnt2d[]> GetPathPolylines(double localTolerance)
        {
            // Path planning uses the same managed polyline projection as Boolean.
            return BuildManagedPolylines(localTolerance, requireTolerance: true, requestedClosureTolerance: 1e-7);
        }

        public System.Collections.Generic.IReadOnlyList<TELVIBEX.Occt.Pnt2d[]> GetPathPolylines(double localTolerance, double localContinuityTolerance)
        {
            return BuildManagedPolylines(localTolerance, requireTolerance: true, requestedClosureTolerance: localContinuityTolerance);
        }

        /// <summary>
        /// Wraps the polylines as a single contour set, or returns no sets when tessellation
        /// produced none.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<TELVIBEX.Occt.Pnt2d[]>> GetBooleanContourSets(double localTolerance, double localClosureTolerance)
        {
            var result = BuildManagedPolylines(localTolerance, requireTolerance: true, requestedClosureTolerance: localClosureTolerance);

            return result.Count == 0
                ? System.Array.Empty<System.Collections.Generic.IReadOnlyList<TELVIBEX.Occt.Pnt2d[]>>()
                : new System.Collections.Generic.IReadOnlyList<TELVIBEX.Occt.Pnt2d[]>[] { result };
        }

        /// <summary>
        /// The curve is tessellated before the transform is applied. The requested tolerances are
        /// therefore first passed through ManagedCurveTessellator together with the matrix
        /// coefficients.
        /// </summary>
        private System.Collections.Generic.IReadOnlyList<TELVIBEX.Occt.Pnt2d[]> BuildManagedPolylines(
            double requestedTolerance,
            bool requireTolerance,
            double requestedClosureTolerance)
        {
            double skewX = Math.Tan(_SkewAngle.ToRad());
            double skewY = Math.Tan(_SkewAngleY.ToRad());
            double intrinsicTolerance = ManagedCurveTessellator.GetLocalTolerance(
                _ScaleX, skewX, skewY, _ScaleY, requestedTolerance);
            double safeClosureTolerance = requireTolerance
                ? ManagedCurveTessellator.GetStrictLocalTolerance(
                    _ScaleX, skewX, skewY, _ScaleY, requestedClosureTolerance)
                : 1e-7;
            // The negated comparison also catches NaN, which fails every comparison. A strict
            // request with a non-positive or NaN closure tolerance therefore gets an empty result.
            if (requireTolerance && !(safeClosureTolerance > 0.0))
                return System.Array.Empty<TELVIBEX.Occt.Pnt2d[]>();

            // TransientCurvePaths?.Count > 0 is false when the list is null, and then the
            // Points-based paths from GetCurvePaths are used.
            var result = new System.Collections.Generic.List<TELVIBEX.Occt.Pnt2d[]>(
                ManagedCurveTessellator.Build(
                    TransientCurvePaths?.Count > 0 ? TransientCurvePaths : GetCurvePaths(),
                    intrinsicTolerance,
                    requireTolerance ? 2000000 : 4096,
                    requireTolerance: requireTolerance,
                    continuityTolerance: safeClosureTolerance));
            _ApplyDisplayScaleSkew(result);
            return result;
        }

        /// <summary>
        /// Applies the same affine map as _ApplyScaleSkew to each polyline point in place. With
        /// ScaleX -1 and no skew, (3, 2) becomes (-3, 2).
        /// </summary>
        private void _ApplyDisplayScaleSkew(System.Collections.Generic.List<TELVIBEX.Occt.Pnt2d[]> result)
        {
            if (result == null || result.Count == 0) return;
            if (Math.Abs(_ScaleX - 1.0) > 1e-12 || Math.Abs(_ScaleY - 1.0) > 1e-12 || Math.Abs(_SkewAngle) > 1e-12 || Math.Abs(_SkewAngleY) > 1e-12)
            {
                double skewX = Math.Tan(_SkewAngle.ToRad());
                double skewY = Math.Tan(_SkewAngleY.ToRad());
                for (int p = 0; p < result.Count; p++)
                {
                    var polyArr = result[p];
                    for (int i = 0; i < polyArr.Length; i++)
                    {
                        var pt = polyArr[i];
                        polyArr[i] = new TELVIBEX.Occt.Pnt2d(
                            pt.X * _ScaleX + skewX * pt.Y,
                            skewY * pt.X + pt.Y * _ScaleY);
                    }
                }
            }
        }

        /// <summary>
        /// Whether the direct-hatch route applies depends only on the engraving settings, as
        /// DirectHatchHelper judges them.
        /// </summary>
        public bool SupportsDirectHatch => DirectHatchHelper.SupportsLinearFill(Engraving);

        public System.Collections.Generic.IReadOnlyList<TELVIBEX.Occt.Pnt2d[]> GetDisplayHatches()
        {
            return DirectHatchHelper.Hatches(this, Engraving);
        }
    }
}
