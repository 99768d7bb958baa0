/*
 * Maps points of a flat layout onto a target solid or mesh and back, using one of four strategies
 * fixed at construction: a coat mapping, a single-face chart, a vertical downward projection, or a
 * wrap chart that casts rays from an axis, a sphere centre or a plane. The constructor derives the
 * chart frame, radius and cone slope from the target's faces or bounding box, and builds the ray
 * index that Hits queries. TryUnproject inverts the chart and confirms the result by projecting
 * forward again. ProjectPolyline subdivides polylines until the mapped curve follows the surface
 * within tolerance.
 */
using TELVIBEX.Core.SurfaceMapping;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Auxiliary;

/// <summary>
/// 将局部平面坐标映射到 CAD 拓扑面或网格表面。
/// </summary>
public sealed class SurfaceMappingProjector : IDisposable
{
    private readonly SurfaceMappingOptions _options;
    /// <summary>
    /// _faceChart and _faceLayout are set together, and only when a face layout is supplied outside
    /// Coat mode. _coat is set only in Coat mode, where the constructor rejects a face layout, so
    /// at most one of these two strategies is active.
    /// </summary>
    private readonly SurfaceFaceChart? _faceChart;
    private readonly SurfaceCoatMapping? _coat;
    private readonly SurfaceFaceLayout? _faceLayout;
    private readonly CancellationToken _cancellation;
    /// <summary>
    /// _target is the shape rays are cast against, and this class disposes it. _meshOwner keeps the
    /// caller's shape, which is passed to SurfaceMeshRayIndex.GetOrCreate and is never disposed
    /// here.
    /// </summary>
    private readonly TopoDS_Shape _target;
    private readonly TopoDS_Shape _meshOwner;
    /// <summary>
    /// _solid and _mesh are alternative ray indexes. Hits uses _mesh when present, otherwise
    /// _solid, or a fresh face intersector in face-chart mode. In Coat mode neither exists until
    /// EnsureCoatPicking builds one on the first pick.
    /// </summary>
    private IntCurvesFace_ShapeIntersector? _solid;
    private bool _coatPickingReady;
    private SurfaceMeshRayIndex? _mesh;
    /// <summary>
    /// Maps target-local coordinates to world. When _usesLayoutFrame is set it maps to the layout
    /// frame instead, because the constructor premultiplies it by the inverse layout transform.
    /// </summary>
    private readonly Trsf _targetToWorld;
    private readonly Trsf _worldToTarget;
    /// <summary>
    /// The layout transforms stay identity unless a layout frame is given outside Coat mode.
    /// </summary>
    private readonly Trsf _layoutToWorld = Trsf.Identity;
    private readonly Trsf _worldToLayout = Trsf.Identity;
    private readonly bool _usesLayoutFrame;
    /// <summary>
    /// _scale converts target-local lengths to millimetres. _radius, _range and the chart
    /// coordinates are kept in target-local units.
    /// </summary>
    private readonly double _scale;
    private readonly double _radius;
    /// <summary>
    /// _slope is the tangent of a cone's semi-angle (0 for cylinders and spheres). _axialScale is
    /// the cosine of that angle, which turns a slant distance along the cone into an axial
    /// distance.
    /// </summary>
    private readonly double _slope;
    private readonly double _axialScale = 1.0;
    /// <summary>
    /// _cos and _sin rotate layout coordinates by options.RotationDegrees.
    /// </summary>
    private readonly double _cos;
    private readonly double _sin;
    /// <summary>
    /// A ray length in target units that exceeds the model: four times the largest box side plus
    /// one. In coat picking it is four times the box diagonal, at least 1.
    /// </summary>
    private double _range;
    /// <summary>
    /// _center, _axis, _front and _right form the chart frame in target coordinates. Curved charts
    /// start rays at _center (shifted along _axis) and sweep them in the _front/_right plane. For
    /// plane charts _front is the outward normal and _right and _axis span the plane.
    /// </summary>
    private readonly Pnt _center;
    private readonly Dir _axis;
    private readonly Dir _front;
    private readonly Dir _right;
    /// <summary>
    /// These two flags select how TryProjectCore builds its ray. When both are false the chart is a
    /// cylinder or cone around _axis.
    /// </summary>
    private readonly bool _sphereChart;
    private readonly bool _planeChart;
    /// <summary>
    /// _inner turns the sweep inward and makes casts keep the nearest hit. _horizontal swaps which
    /// layout coordinate runs around the axis.
    /// </summary>
    private readonly bool _inner;
    private readonly bool _horizontal;
    private bool _disposed;
    /// <summary>
    /// Running count of points ProjectPolyline has added on this instance, used to check memory
    /// only every 65,536 points.
    /// </summary>
    private int _polylinePoints;
    /// <summary>
    /// Maps a source key to its projected world point. See TryProject for why Z is sometimes
    /// dropped from the key.
    /// </summary>
    private readonly Dictionary<(double x, double y, double z), Pnt> _pointCache = new();
    /// <summary>
    /// The longest mapped chord ProjectPolyline allows before subdividing. The constructor lifts it
    /// to infinity for simple solids.
    /// </summary>
    private readonly double _maximumSampleStepMm = 0.5;

    public bool IsCoat => _coat is not null;
    /// <summary>
    /// True when the coat mapping's most recent failure was a boundary failure.
    /// </summary>
    internal bool CoatHitBoundary => _coat?.LastFailure?.IsBoundary == true;
    internal double MaximumSampleStepMm => _maximumSampleStepMm;
    /// <summary>
    /// The chart radius in millimetres; for example _radius 10 with _scale 2 gives 20.
    /// </summary>
    public double ReferenceRadiusMm => _radius * _scale;
    public bool IsProjection => _options.Mode == SurfaceMappingMode.Projection;
    public bool ProjectionWasClipped { get; private set; }
    internal void RecordProjectionClip() => ProjectionWasClipped = true;

    /// <summary>
    /// Validates the input, picks the mapping strategy, derives the chart frame and builds the ray
    /// index. On any exception it disposes what it created and rethrows.
    /// </summary>
    public SurfaceMappingProjector(
        TopoDS_Shape targetLocal,
        Trsf targetToWorld,
        SurfaceMappingOptions options,
        SurfaceFaceLayout? faceLayout = null,
        CancellationToken cancellationToken = default,
        SurfaceCoatLayout? coatLayout = null,
        SurfaceMappingFrame? layoutFrame = null,
        Trsf? frameTargetToWorld = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();
        // Checks that 4 MiB of mapping memory is available before any geometry work starts.
        SurfaceMeshMemoryBudget.EnsureMappingHeadroom(4L * 1024 * 1024);
        if (targetLocal is null || targetLocal.IsNull())
            throw SurfaceMappingFailureScope.GeometryFailure("工件模型为空，无法贴图。");
        _options = options.Clone();
        // A layout frame rebases the mapping: targetToWorld becomes worldToLayout × targetToWorld,
        // so the rest of the class works in layout coordinates. The frame is resolved against
        // frameTargetToWorld when that is given, else against targetToWorld.
        if (layoutFrame is not null && options.Mode != SurfaceMappingMode.Coat)
        {
            _layoutToWorld = layoutFrame.Resolve(frameTargetToWorld ?? targetToWorld);
            _worldToLayout = _layoutToWorld.Inverted();
            targetToWorld = _worldToLayout.Multiplied(targetToWorld);
            _usesLayoutFrame = true;
        }
        _targetToWorld = targetToWorld;
        _worldToTarget = targetToWorld.Inverted();
        // Every entry of the three rows by four columns must be finite before the transform is
        // used for the scale or the geometry.
        for (int row = 1; row <= 3; row++)
            for (int col = 1; col <= 4; col++)
                if (!double.IsFinite(targetToWorld.Value(row, col)))
                    throw new ArgumentException("工件变换无效。");
        // The scale is the length of the transform's first column, so a transform that doubles
        // local X gives _scale 2. Lengths below 1e-9 are rejected.
        _scale = Math.Sqrt(targetToWorld.Value(1, 1) * targetToWorld.Value(1, 1) +
            targetToWorld.Value(2, 1) * targetToWorld.Value(2, 1) +
            targetToWorld.Value(3, 1) * targetToWorld.Value(3, 1));
        if (!double.IsFinite(_scale) || _scale < 1e-9)
            throw new ArgumentException("工件比例无效。");
        // Degrees to radians. For example 90° gives _cos 0 and _sin 1, which later turns layout
        // (u, v) into (-v, u).
        double angle = options.RotationDegrees * Math.PI / 180.0;
        _cos = Math.Cos(angle);
        _sin = Math.Sin(angle);
        _inner = options.Mode is SurfaceMappingMode.CylinderVerticalInner or SurfaceMappingMode.CylinderHorizontalInner;
        _horizontal = options.Mode is SurfaceMappingMode.CylinderHorizontal or SurfaceMappingMode.CylinderHorizontalInner;
        _target = targetLocal.Moved(new TopLoc_Location(Trsf.Identity));
        _meshOwner = targetLocal;
        _cancellation = cancellationToken;
        try
        {
        // Coat mode hands all mapping to SurfaceCoatMapping and returns early, leaving the ray
        // index unbuilt until EnsureCoatPicking runs.
        if (options.Mode == SurfaceMappingMode.Coat)
        {
            if (coatLayout is null || faceLayout is not null)
                throw new SurfaceMappingException("贴覆关系不完整，请重新应用包裹。");
            _coat = new SurfaceCoatMapping(coatLayout, targetToWorld, options.RotationDegrees,
                options.OffsetU, options.OffsetV, cancellationToken,
                SurfaceMeshMemoryBudget.EnsureCoatHeadroom);
            // The coat and face-chart mapping paths never read _radius; 1 only keeps
            // ReferenceRadiusMm positive.
            _radius = 1;
            return;
        }
        // A face layout maps onto a single face through SurfaceFaceChart, after converting _target
        // to a face.
        if (faceLayout is not null)
        {
            faceLayout.Validate();
            _faceLayout = faceLayout.Clone();
            _faceChart = new SurfaceFaceChart(_target.ToFace(), options.Mode);
            _range = _faceChart.Range;
            _radius = 1;
            return;
        }
        // Mesh targets take the plain bounding box unless an inner mode needs the tighter one.
        // B-rep targets use the optimal box and fall back to the triangulation-based box when the
        // optimal one comes out void.
        bool meshTarget = ProjectionHelper.IsMeshProjectionTarget(_target);
        if (meshTarget)
            SurfaceMeshMemoryBudget.EnsureExtractionHeadroom();
        using Bnd_Box box = new();
        if (_inner || !meshTarget)
        {
            BRepBndLib.AddOptimal(_target, box, false, false);
            if (box.IsVoid())
                BRepBndLib.Add(_target, box, true);
        }
        else
        {
            BRepBndLib.Add(_target, box);
        }
        if (box.IsVoid())
            throw SurfaceMappingFailureScope.GeometryFailure("工件模型没有有效范围。");
        // center is the bounding-box centre and dimension its largest side. Models larger than 1e7
        // mm at the current scale are rejected.
        double minX = 0, minY = 0, minZ = 0, maxX = 0, maxY = 0, maxZ = 0;
        box.Get(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
        Pnt center = new((minX + maxX) / 2, (minY + maxY) / 2, (minZ + maxZ) / 2);
        _center = center;
        double dimension = Math.Max(maxX - minX, Math.Max(maxY - minY, maxZ - minZ));
        if (!Finite(center) || !double.IsFinite(dimension) || dimension <= 1e-8 || dimension * _scale > 1e7)
            throw SurfaceMappingFailureScope.GeometryFailure("工件模型范围无效。");
        // For example a 100-unit box gives _range 401 and an initial _radius of 50.
        _range = dimension * 4 + 1;
        _radius = dimension / 2;
        // The default frame before any face is found: axis +Y, front +Z, right +X.
        _axis = Dir.DY;
        _front = Dir.DZ;
        _right = Dir.DX;
        bool wrap = options.Mode == SurfaceMappingMode.Wrap;
        // When overrideAxis is set, the axis is later laid flat in the world XY plane. It applies
        // only to an Auto axis in Wrap or inner modes.
        bool overrideAxis = options.Axis == SurfaceMappingAxis.Auto && (wrap || _inner);
        bool mappingSurfaceFound = false;
        double selectedRadius = 0;
        // sphereFaces counts sphere, cylinder and cone faces; cylinderFaces counts plane faces;
        // otherFaces counts the rest. Together they later decide whether the step limit is lifted.
        int sphereFaces = 0, cylinderFaces = 0, otherFaces = 0;
        // Only solids are scanned. Meshes and other shapes keep the bounding-box frame.
        if (_target.ShapeType() == TopAbs_ShapeEnum.TopAbs_SOLID)
            foreach (TopoDS_Face face in _target.Faces())
            {
                using BRepAdaptor_Surface adaptor = new(face);
                GeomAbs_SurfaceType type = adaptor.GetSurfaceType();
                if (type is GeomAbs_SurfaceType.GeomAbs_Sphere or GeomAbs_SurfaceType.GeomAbs_Cylinder or GeomAbs_SurfaceType.GeomAbs_Cone)
                    sphereFaces++;
                else if (type == GeomAbs_SurfaceType.GeomAbs_Plane)
                    cylinderFaces++;
                else
                    otherFaces++;
                double candidate = 0;
                Pnt candidateCenter;
                Dir candidateAxis;
                double candidateSlope;
                // Each analytic face proposes a radius, a centre and an axis. Faces of any other
                // type are skipped.
                switch (adaptor.GetSurfaceType())
                {
                    case GeomAbs_SurfaceType.GeomAbs_Sphere:
                        {
                            gp_Sphere sphere = adaptor.Sphere();
                            candidate = sphere.Radius();
                            candidateCenter = sphere.Location();
                            candidateAxis = Dir.DY;
                            candidateSlope = 0;
                            break;
                        }
                    case GeomAbs_SurfaceType.GeomAbs_Cylinder:
                        {
                            gp_Cylinder cylinder = adaptor.Cylinder();
                            candidate = cylinder.Radius();
                            candidateCenter = cylinder.Location();
                            candidateAxis = cylinder.Axis().Direction;
                            candidateSlope = 0;
                            break;
                        }
                    case GeomAbs_SurfaceType.GeomAbs_Cone:
                        {
                            gp_Cone cone = adaptor.Cone();
                            candidateCenter = cone.Location();
                            candidateAxis = cone.Axis().Direction;
                            candidateSlope = Math.Tan(cone.SemiAngle());
                            // For a cone the candidate radius is taken at the height of the box
                            // centre. For example RefRadius 10, a 45° semi-angle (slope 1) and a
                            // box centre 5 units along the axis from the cone location give 15.
                            candidate = cone.RefRadius() + Dot(new Vec(candidateCenter, center), candidateAxis) * candidateSlope;
                            break;
                        }
                    default:
                        continue;
                }
                // The first valid candidate is always taken. After that, outer modes keep only a
                // strictly larger radius and inner modes only a strictly smaller one, so the chart
                // hugs the outermost or innermost curved face.
                if (!double.IsFinite(candidate) || candidate <= 1e-8 ||
                    (mappingSurfaceFound && (_inner ? candidate >= selectedRadius : candidate <= selectedRadius))) continue;
                mappingSurfaceFound = true;
                selectedRadius = candidate;
                _radius = candidate;
                // A sphere becomes a sphere chart only in Wrap mode. The chart centre is the
                // sphere centre, or for a cylinder or cone the box centre projected onto the face
                // axis.
                bool sphereSurface = adaptor.GetSurfaceType() == GeomAbs_SurfaceType.GeomAbs_Sphere;
                _sphereChart = wrap && sphereSurface;
                _center = sphereSurface ? candidateCenter : AddScaled(candidateCenter, candidateAxis, Dot(new Vec(candidateCenter, center), candidateAxis));
                _axis = candidateAxis;
                // The cone slope is kept only in Wrap mode without an explicit radius. _axialScale
                // = 1/sqrt(1+slope²), for example 0.7071 at slope 1.
                _slope = wrap && options.RadiusMm == 0 ? candidateSlope : 0;
                _axialScale = _slope == 0 ? 1 : 1 / Math.Sqrt(1 + _slope * _slope);
            }
        // A single curved face with at most two planes and no other faces lifts the sample-step
        // limit. Polyline refinement is then driven by tolerance and angle only.
        if (mappingSurfaceFound && sphereFaces == 1 && cylinderFaces <= 2 && otherFaces == 0)
            _maximumSampleStepMm = double.PositiveInfinity;
        // axialCylinder marks an Auto-axis Wrap onto a cylinder or cone whose axis is vertical in
        // world. Such a part switches to a plane chart when it has a plane whose world normal is
        // vertical.
        bool axialCylinder = overrideAxis && wrap && mappingSurfaceFound && !_sphereChart &&
            Math.Abs(_axis.Transformed(_targetToWorld).Z) > 0.99999999;
        // Wrap falls back to plane faces when no curved face was found, or when axialCylinder is
        // set.
        if (wrap && (!mappingSurfaceFound || axialCylinder))
        {
            double selectedElevation = double.NegativeInfinity;
            if (_target.ShapeType() == TopAbs_ShapeEnum.TopAbs_SOLID)
                foreach (TopoDS_Face face in _target.Faces())
                {
                    using BRepAdaptor_Surface adaptor = new(face);
                    if (adaptor.GetSurfaceType() != GeomAbs_SurfaceType.GeomAbs_Plane) continue;
                    Pln plane = adaptor.Plane();
                    Dir facingTarget = plane.Axis.Direction;
                    Dir facing = overrideAxis ? facingTarget.Transformed(_targetToWorld) : facingTarget;
                    // For axialCylinder, only planes whose world normal is vertical qualify.
                    if (axialCylinder && Math.Abs(facing.Z) < 0.99999999) continue;
                    double elevation = overrideAxis
                        ? plane.Location.Transformed(_targetToWorld).Z
                        : plane.Location.Z;
                    // Alignment with Z dominates the score (×1e9) and height breaks ties, so the
                    // highest plane facing up or down wins. Normals and heights are measured in
                    // world when overrideAxis is set, else in target coordinates.
                    double candidate = Math.Abs(facing.Z) * 1e9 + elevation;
                    if (candidate <= selectedElevation) continue;
                    selectedElevation = candidate;
                    _planeChart = true;
                    // _front is flipped to point toward +Z in the measuring frame. The centre is
                    // the box centre moved along _front onto the plane.
                    _front = facing.Z < 0 ? Negated(facingTarget) : facingTarget;
                    _right = Perpendicular(_front, Dir.DX, Dir.DY);
                    _axis = Cross(_front, _right);
                    _center = AddScaled(center, _front, -Dot(new Vec(plane.Location, center), _front));
                }
            // With neither a curved face nor a plane, Wrap charts a sphere around the box centre,
            // with a radius of half the largest box side.
            if (!mappingSurfaceFound)
                _sphereChart = !_planeChart;
        }
        if (!_planeChart)
        {
            // Without a curved face outside Wrap, the axis is the box's longest side: X if
            // strictly longest, otherwise Z if longer than Y, otherwise Y.
            if (!mappingSurfaceFound && !wrap)
                _axis = maxX - minX > Math.Max(maxY - minY, maxZ - minZ) ? Dir.DX :
                    maxZ - minZ > maxY - minY ? Dir.DZ : Dir.DY;
            // A user-chosen axis overrides the found axis and recentres the chart on the box
            // centre.
            if (options.Axis != SurfaceMappingAxis.Auto)
            {
                Dir userAxis = options.Axis switch
                {
                    SurfaceMappingAxis.X => Dir.DX,
                    SurfaceMappingAxis.Y => Dir.DY,
                    _ => Dir.DZ
                };
                _axis = userAxis;
                _center = center;
            }
            // The radius then comes from the box: half the larger of the two sides across the
            // axis. For example a 40×100×60 box with axis Y gives 30.
            if (!mappingSurfaceFound && !wrap || options.Axis != SurfaceMappingAxis.Auto)
                _radius = Math.Abs(_axis.X) > .9 ? Math.Max(maxY - minY, maxZ - minZ) / 2 :
                    Math.Abs(_axis.Y) > .9 ? Math.Max(maxX - minX, maxZ - minZ) / 2 : Math.Max(maxX - minX, maxY - minY) / 2;
            // _front is +Z made perpendicular to the axis, or -Y when the axis lies along Z.
            // _right completes the frame as axis × front.
            _front = Perpendicular(_axis, Dir.DZ, new Dir(0, -1, 0));
            _right = Cross(_axis, _front);
        }
        // For overrideAxis, the axis is flattened onto the world XY plane; a vertical axis becomes
        // X in horizontal modes and Y otherwise. _front becomes world +Z and _right the horizontal
        // direction across the axis, all converted back to target coordinates. A tilted axis also
        // discards the cone slope.
        if (overrideAxis)
        {
            Dir screenAxis = _axis.Transformed(_targetToWorld);
            Dir planted = Math.Sqrt(screenAxis.X * screenAxis.X + screenAxis.Y * screenAxis.Y) > 1e-8 ? new Dir(screenAxis.X, screenAxis.Y, 0) :
                (_horizontal ? Dir.DX : Dir.DY);
            _axis = planted.Transformed(_worldToTarget);
            _front = Dir.DZ.Transformed(_worldToTarget);
            _right = Cross(planted, Dir.DZ).Transformed(_worldToTarget);
            if (Math.Abs(screenAxis.Z) > 1e-8)
            {
                _slope = 0;
                _axialScale = 1;
            }
        }
        // An explicit radius in millimetres overrides every other choice, converted to target
        // units: 20 mm at _scale 2 gives 10.
        if (options.RadiusMm > 0) _radius = options.RadiusMm / _scale;
        if (!double.IsFinite(_radius) || _radius <= 1e-8)
            throw SurfaceMappingFailureScope.GeometryFailure("请设置有效参考半径。");
        // B-rep targets get an OCCT intersector with tolerance 1e-3. Mesh targets use the mesh ray
        // index.
        if (!meshTarget)
        {
            _solid = new IntCurvesFace_ShapeIntersector();
            _solid.Load(_target, 1e-3);
        }
        else
        {
            _mesh = SurfaceMeshRayIndex.GetOrCreate(targetLocal);
        }
        }
        catch
        {
            // Releases what the constructor created, then rethrows. The caller's shape is left
            // alone.
            _coat?.Dispose();
            _solid?.Dispose();
            _target.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Looks up the bound body in the current document by GUID and builds the projector for it.
    /// </summary>
    public static SurfaceMappingProjector FromBinding(Shapes.CustomBackingModel model)
    {
        Topology.Body? target = CoreContext.Current?.Document?.FindInstance(model.TargetBodyGuid) as Topology.Body;
        if (target?.Shape is null)
            throw SurfaceMappingFailureScope.GeometryFailure("找不到贴图工件，请重新选择模型。");
        return FromBinding(model, target);
    }

    /// <summary>
    /// Validates the binding, then maps onto the assigned face when the face layout resolves one,
    /// otherwise onto the whole B-rep. The body's own transform is passed so a layout frame is
    /// resolved against it.
    /// </summary>
    internal static SurfaceMappingProjector FromBinding(Shapes.CustomBackingModel model, Topology.Body target)
    {
        ValidateBinding(model, target);
        TopoDS_Face? assignedFace = model.FaceLayout?.Resolve(target.Shape!);
        TopoDS_Shape mappingTarget = assignedFace ?? target.Shape!.GetBRep();
        return new SurfaceMappingProjector(mappingTarget, model.GetMappingTransform(target),
            model.Mapping ?? new SurfaceMappingOptions(), model.FaceLayout,
            CoreContext.DetachedGeometryCancellation, model.CoatLayout, model.LayoutFrame,
            target.GetTransformation());
    }

    /// <summary>
    /// Coat bindings whose recorded mesh no longer matches the body are rejected, so a coat layout
    /// built for other geometry is not applied.
    /// </summary>
    internal static void ValidateBinding(Shapes.CustomBackingModel model, Topology.Body target)
    {
        if (target?.Shape is null)
            throw new SurfaceMappingException("找不到贴图工件，请重新选择模型。");
        ValidateTarget(target);
        if (model.Mapping?.Mode == SurfaceMappingMode.Coat && model.CoatLayout?.Mesh is { } mesh &&
            !SurfaceCoatPreparation.MatchesMesh(target.Shape!, mesh))
            throw new SurfaceMappingException("工件几何已改变，请重新应用包裹。");
    }

    /// <summary>
    /// Rejects point-cloud bodies and shapes that are neither solid nor mesh, then checks the
    /// memory budget for the body.
    /// </summary>
    internal static void ValidateTarget(Topology.Body target)
    {
        if (target.FindComponent<Relief.CrystalPointCloudComponent>() is not null)
            throw SurfaceMappingFailureScope.GeometryFailure(TELVIBEX.Resources.Localization.SurfaceMappingText.T("PointCloudNoSurface"));
        if (target.Shape!.ShapeType is not (Shapes.ShapeType.Solid or Shapes.ShapeType.Mesh))
            throw SurfaceMappingFailureScope.GeometryFailure("请选择实体或网格工件。");
        SurfaceMeshMemoryBudget.EnsureForTarget(target);
    }

    /// <summary>
    /// Public projection entry: checks cancellation, moves the point into the layout frame if there
    /// is one, and caches successful results.
    /// </summary>
    public bool TryProject(Pnt sourceWorld, out Pnt surfaceWorld)
    {
        _cancellation.ThrowIfCancellationRequested();
        surfaceWorld = default;
        if (_disposed || !Finite(sourceWorld))
            return false;
        // Outside coat and layout-frame modes TryProjectCore reads only X and Y. Z is therefore
        // zeroed in the key, and points that differ only in Z share one entry.
        var key = (sourceWorld.X, sourceWorld.Y, IsCoat || _usesLayoutFrame ? sourceWorld.Z : 0);
        if (_pointCache.TryGetValue(key, out surfaceWorld))
            return true;
        Pnt projectionOrigin = _usesLayoutFrame ? sourceWorld.Transformed(_worldToLayout) : sourceWorld;
        if (!TryProjectCore(projectionOrigin, out surfaceWorld))
            return false;
        if (_usesLayoutFrame)
            surfaceWorld = surfaceWorld.Transformed(_layoutToWorld);
        // The cache is emptied once it holds 65,536 entries. Failed projections are never cached.
        if (_pointCache.Count >= 65_536) _pointCache.Clear();
        _pointCache[key] = surfaceWorld;
        return true;
    }

    private bool TryProjectCore(Pnt sourceWorld, out Pnt surfaceWorld)
    {
        surfaceWorld = default;
        if (_disposed || !Finite(sourceWorld))
            return false;
        if (_coat is not null)
            return _coat.TryProject(sourceWorld, out surfaceWorld);
        if (_faceChart is not null)
        {
            // Face chart: the offset from the layout's source centre is scaled, rotated and added
            // to the chart centre, together with the millimetre offsets in target units. With no
            // rotation, layout scale 1 and zero offsets, a point 3 right of the source centre
            // gives chartU = ChartCenterX + 3.
            double chartU = _faceLayout!.ChartCenterX +
                _cos * ((sourceWorld.X - _faceLayout.SourceCenterX) * _faceLayout.Scale) -
                _sin * ((sourceWorld.Y - _faceLayout.SourceCenterY) * _faceLayout.Scale) +
                _options.OffsetU / _scale;
            double chartV = _faceLayout.ChartCenterY +
                _sin * ((sourceWorld.X - _faceLayout.SourceCenterX) * _faceLayout.Scale) +
                _cos * ((sourceWorld.Y - _faceLayout.SourceCenterY) * _faceLayout.Scale) +
                _options.OffsetV / _scale;
            // A point outside the face chart marks the projection as clipped.
            if (!_faceChart.TryMap(chartU, chartV, out Pnt mappedLocal))
            {
                ProjectionWasClipped = true;
                return false;
            }
            surfaceWorld = mappedLocal.Transformed(_targetToWorld);
            return Finite(surfaceWorld);
        }
        // Projection mode drops a ray straight down in world from _range above the chart centre
        // and keeps the first, topmost hit within 2 × _range.
        if (_options.Mode == SurfaceMappingMode.Projection)
        {
            Pnt localCenter = _center.Transformed(_targetToWorld);
            Pnt source = new(sourceWorld.X, sourceWorld.Y, localCenter.Z + _range * _scale);
            if (!Cast(source.Transformed(_worldToTarget), new Dir(0, 0, -1).Transformed(_worldToTarget), 0, 2 * _range, true, false, out Pnt mapped))
            {
                ProjectionWasClipped = true;
                return false;
            }
            surfaceWorld = mapped.Transformed(_targetToWorld);
            return Finite(surfaceWorld);
        }
        // Wrap and cylinder modes turn the layout point into target-unit offsets from the layout
        // origin, rotated into (turned, altitude).
        double uLocal = (sourceWorld.X - _options.LayoutOriginX + _options.OffsetU) / _scale;
        double vLocal = (sourceWorld.Y - _options.LayoutOriginY + _options.OffsetV) / _scale;
        double turned = _cos * uLocal - _sin * vLocal;
        double altitude = _sin * uLocal + _cos * vLocal;
        Pnt eye;
        Dir eyeSight;
        if (_planeChart)
        {
            // Plane chart: the eye stands _range in front of the plane at (turned, altitude) along
            // _right and _axis, and looks back along -_front.
            eye = AddScaled(AddScaled(AddScaled(_center, _right, turned), _axis, altitude), _front, _range);
            eyeSight = Negated(_front);
        }
        else
        {
            // Horizontal modes swap the roles: -altitude runs around the axis and turned runs
            // along it.
            double angular = _horizontal ? -altitude : turned;
            double height = _horizontal ? turned : altitude;
            bool sphereChart = _sphereChart;
            // stP is the axial offset (slant distance × _axialScale) and gridP is the cone radius
            // there. Arc length divided by that radius gives the angle: radius 10 and angular
            // 15.708 give π/2, so the ray points along _right.
            double stP = sphereChart ? 0 : height * _axialScale;
            double gridP = _radius + stP * _slope;
            if (!double.IsFinite(gridP) || gridP <= 1e-8)
                return false;
            double angle = angular / gridP;
            if (!double.IsFinite(angle) || Math.Abs(angle) > 1e6)
                return false;
            // Inner modes negate the front component so the sweep starts from the opposite side.
            Vec longitude = AddScaled(_front, _inner ? -Math.Cos(angle) : Math.Cos(angle), _right, Math.Sin(angle));
            if (sphereChart)
            {
                // Sphere chart: height is a meridian arc, so latitude = height/radius. Points
                // within 1e-7 of a pole are rejected, and the ray leaves the sphere centre.
                double latitude = height / gridP;
                if (Math.Abs(latitude) >= Math.PI / 2 - 1e-7)
                    return false;
                eyeSight = new Dir(
                    longitude.X * Math.Cos(latitude) + _axis.X * Math.Sin(latitude),
                    longitude.Y * Math.Cos(latitude) + _axis.Y * Math.Sin(latitude),
                    longitude.Z * Math.Cos(latitude) + _axis.Z * Math.Sin(latitude));
                eye = _center;
            }
            else
            {
                eye = AddScaled(_center, _axis, stP);
                eyeSight = new Dir(longitude);
            }
        }
        // Outer cylinder and sphere charts keep the farthest hit along the ray, which is the
        // outermost surface. Inner and plane charts keep the nearest hit.
        if (!Cast(eye, eyeSight, 1e-7, _range * 2, _inner || _planeChart, false, out Pnt hit))
            return false;
        surfaceWorld = hit.Transformed(_targetToWorld);
        return Finite(surfaceWorld);
    }

    /// <summary>
    /// Returns the angle around the axis in radians for curved charts and 0 in other modes.
    /// ProjectPolyline uses it to limit how far one segment may turn.
    /// </summary>
    internal double AngularCoordinate(Pnt sourceWorld)
    {
        if (_usesLayoutFrame) sourceWorld = sourceWorld.Transformed(_worldToLayout);
        if (_coat is not null || _faceChart is not null || _planeChart || _options.Mode == SurfaceMappingMode.Projection) return 0;
        double u = (sourceWorld.X - _options.LayoutOriginX + _options.OffsetU) / _scale;
        double v = (sourceWorld.Y - _options.LayoutOriginY + _options.OffsetV) / _scale;
        double turned = _cos * u - _sin * v;
        double altitude = _sin * u + _cos * v;
        double height = _horizontal ? turned : altitude;
        double gridRadius = _radius + (_sphereChart ? 0 : height * _axialScale) * _slope;
        return (_horizontal ? -altitude : turned) / gridRadius;
    }

    /// <summary>
    /// Inverse of TryProject. In non-coat modes, preferredSourceWorld supplies the Z of the result.
    /// For curved charts it also picks which turn around the axis is meant.
    /// </summary>
    public bool TryUnproject(Pnt surfaceWorld, Pnt? preferredSourceWorld, out Pnt sourceWorld)
    {
        if (!_usesLayoutFrame)
            return TryUnprojectCore(surfaceWorld, preferredSourceWorld, out sourceWorld);
        sourceWorld = default;
        if (!TryUnprojectCore(surfaceWorld.Transformed(_worldToLayout),
            preferredSourceWorld?.Transformed(_worldToLayout), out Pnt layout))
            return false;
        sourceWorld = layout.Transformed(_layoutToWorld);
        return true;
    }

    private bool TryUnprojectCore(Pnt surfaceWorld, Pnt? preferredSourceWorld, out Pnt sourceWorld)
    {
        sourceWorld = default;
        if (_disposed || !Finite(surfaceWorld)) return false;
        if (_coat is not null) return _coat.TryUnproject(surfaceWorld, preferredSourceWorld, out sourceWorld);
        if (_faceChart is not null)
        {
            // Face chart inverse: the same affine layout transform is undone in reverse order.
            if (!_faceChart.TryInverse(surfaceWorld.Transformed(_worldToTarget), out double chartU, out double chartV))
                return false;
            double localU = chartU - _faceLayout!.ChartCenterX - _options.OffsetU / _scale;
            double localV = chartV - _faceLayout.ChartCenterY - _options.OffsetV / _scale;
            sourceWorld = new Pnt(
                (_cos * localU + _sin * localV) / _faceLayout.Scale + _faceLayout.SourceCenterX,
                (-_sin * localU + _cos * localV) / _faceLayout.Scale + _faceLayout.SourceCenterY,
                preferredSourceWorld?.Z ?? 0);
            return true;
        }
        if (_options.Mode == SurfaceMappingMode.Projection)
        {
            // Keeps X and Y and accepts the result only if projecting it again lands within
            // max(0.002 × _scale, 1e-5) of the given point. A point below the topmost surface
            // therefore fails.
            sourceWorld = new Pnt(surfaceWorld.X, surfaceWorld.Y, preferredSourceWorld?.Z ?? 0);
            return TryProjectCore(sourceWorld, out Pnt forward) &&
                forward.Distance(surfaceWorld) <= Math.Max(0.002 * _scale, 1e-5);
        }

        Pnt local = surfaceWorld.Transformed(_worldToTarget);
        Vec offset = new(_center, local);
        double uLocal;
        double vLocal;
        if (_planeChart)
        {
            uLocal = Dot(offset, _right);
            vLocal = Dot(offset, _axis);
        }
        else
        {
            // Curved chart: along is the axial offset and normal the radial distance. Points on
            // the axis have no angle and fail.
            double along = Dot(offset, _axis);
            double normal = Math.Sqrt(Math.Pow(Dot(offset, _right), 2) + Math.Pow(Dot(offset, _front), 2));
            if (normal < 1e-10) return false;
            // state recovers the along-axis layout coordinate: a meridian arc for spheres, or the
            // slant length along/_axialScale for cylinders and cones.
            double state = _sphereChart ? Math.Atan2(along, normal) * _radius : along / _axialScale;
            double gridRadius = _radius + (_sphereChart ? 0 : along * _slope);
            if (gridRadius <= 1e-8) return false;
            double angle = Math.Atan2(Dot(offset, _right), (_inner ? -1 : 1) * Dot(offset, _front));
            if (preferredSourceWorld is Pnt seed)
            {
                double seedU = (seed.X - _options.LayoutOriginX + _options.OffsetU) / _scale;
                double seedV = (seed.Y - _options.LayoutOriginY + _options.OffsetV) / _scale;
                // The seed's own angle picks the 2π branch. For example angle 0.1 and seed angle
                // 6.4 add one full turn to give 6.383, so layouts wrapped more than once map back
                // to the same winding.
                double seedState = (_horizontal ? -(_sin * seedU + _cos * seedV) : _cos * seedU - _sin * seedV) / gridRadius;
                angle += Math.Round((seedState - angle) / (2 * Math.PI)) * 2 * Math.PI;
            }
            // Here height is the arc length around the axis. The roles are swapped back for
            // horizontal modes, mirroring TryProjectCore.
            double height = angle * gridRadius;
            uLocal = _horizontal ? state : height;
            vLocal = _horizontal ? -height : state;
        }
        // Undoes the rotation and scale. The result counts only if it projects back onto the given
        // point within the same tolerance as the projection inverse.
        sourceWorld = new Pnt(
            (_cos * uLocal + _sin * vLocal) * _scale + _options.LayoutOriginX - _options.OffsetU,
            (-_sin * uLocal + _cos * vLocal) * _scale + _options.LayoutOriginY - _options.OffsetV,
            preferredSourceWorld?.Z ?? 0);
        return TryProjectCore(sourceWorld, out Pnt projected) && projected.Distance(surfaceWorld) <= Math.Max(0.002 * _scale, 1e-5);
    }

    /// <summary>
    /// Callers of this overload cannot accept split output, so any break from a coat mapping is an
    /// error.
    /// </summary>
    public List<Pnt> ProjectPolyline(IReadOnlyList<Pnt> source, Trsf sourceToWorld, out int[] sourceIndices, double tolerance = 5e-3)
    {
        List<Pnt> points = ProjectPolyline(source, sourceToWorld, out sourceIndices, out int[] breaks, tolerance);
        if (breaks.Length != 0)
            throw new SurfaceMappingException("分层包裹轨迹需要保留分段。");
        return points;
    }

    /// <summary>
    /// Maps a polyline given in sourceToWorld's frame onto the surface and returns points in that
    /// same frame. sourceIndices[i] is the output index reached at source vertex i. breaks lists
    /// the output indices where a new disconnected piece starts.
    /// </summary>
    internal List<Pnt> ProjectPolyline(IReadOnlyList<Pnt> source, Trsf sourceToWorld, out int[] sourceIndices, out int[] breaks, double tolerance = 5e-3)
    {
        // Keeps one coat operation open for the whole call. Outside Coat mode the value is null,
        // which using allows.
        using var _ = BeginCoatWork();
        breaks = [];
        if (IsCoat)
        {
            // Coat: each source segment is sampled as a straight world-space line through
            // MapCoatCurve, which may return several pieces.
            SurfaceCoatWorkspace.EnsureTemporary(4L * source.Count);
            sourceIndices = new int[source.Count];
            List<Pnt> result = [];
            List<int> resultBreaks = [];
            Trsf inverse = sourceToWorld.Inverted();
            // A single vertex has no segment, so it is projected directly.
            if (source.Count == 1)
            {
                if (!TryProject(source[0].Transformed(sourceToWorld), out Pnt onlyMapped))
                    throw new SurfaceMappingException("图案下方没有可包裹的曲面。");
                result.Add(onlyMapped.Transformed(inverse));
            }
            for (int i = 1; i < source.Count; i++)
            {
                Pnt a = source[i - 1].Transformed(sourceToWorld);
                Pnt b = source[i].Transformed(sourceToWorld);
                IReadOnlyList<IReadOnlyList<Pnt>> mapped = MapCoatCurve(t => new Pnt(
                    a.X + (b.X - a.X) * t,
                    a.Y + (b.Y - a.Y) * t,
                    a.Z + (b.Z - a.Z) * t), 0, 1, tolerance, 0);
                for (int c = 0; c < mapped.Count; c++)
                {
                    // Each piece after the first in a segment starts a break. A segment whose
                    // first point lies within 1e-9 of the last output point skips that duplicate.
                    if (c > 0) resultBreaks.Add(result.Count);
                    for (int p = 0; p < mapped[c].Count; p++)
                    {
                        Pnt local = mapped[c][p].Transformed(inverse);
                        if (c == 0 && p == 0 && result.Count > 0 && result[^1].Distance(local) < 1e-9) continue;
                        // Workspace space is rechecked every 1024 output points, at 96 bytes per
                        // point plus 4 per source vertex.
                        if ((result.Count & 1023) == 0)
                            SurfaceCoatWorkspace.EnsureTemporary(96L * (result.Count + 1) + 4L * source.Count);
                        result.Add(local);
                    }
                }
                sourceIndices[i] = result.Count - 1;
            }
            CheckCoatWorkProgress(force: true);
            breaks = [.. resultBreaks];
            return result;
        }
        // Other modes: an empty source gives an empty result, and any vertex or midpoint that
        // cannot be mapped throws.
        sourceIndices = new int[source.Count];
        List<Pnt> points = [];
        if (source.Count == 0) return points;
        Trsf inverseTransform = sourceToWorld.Inverted();
        Pnt Map(Pnt p)
        {
            if (!TryProject(p.Transformed(sourceToWorld), out Pnt mapped))
                throw new SurfaceMappingException(CoatHitBoundary ? "图案下方没有可包裹的曲面。" : "图案超出所选曲面。");
            return mapped;
        }
        // Every 65,536th point added on this instance checks mapping memory: at least 4 MiB, or 48
        // bytes per collected point.
        void AddPoint(Pnt point)
        {
            if ((++_polylinePoints & 0xFFFF) == 0)
                SurfaceMeshMemoryBudget.EnsureMappingHeadroom(
                    Math.Max(4L * 1024 * 1024, 48L * Math.Max(4, points.Count)));
            points.Add(point.Transformed(inverseTransform));
        }
        // Recursively halves the source segment a–b, whose ends map to target1 and target2, until
        // the mapped midpoint lies within tolerance of the chord midpoint. Each accepted piece
        // emits only its end point, so the output stays ordered and each joint appears once.
        void Refine(Pnt a, Pnt b, Pnt target1, Pnt target2, int depth)
        {
            Pnt middle = new((a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2);
            Pnt mappedMiddle = Map(middle);
            Pnt targetMiddle = new((target1.X + target2.X) / 2, (target1.Y + target2.Y) / 2, (target1.Z + target2.Z) / 2);
            bool needsRefinement;
            if (IsCoat)
            {
                Pnt q1 = Map(new Pnt((3 * a.X + b.X) / 4, (3 * a.Y + b.Y) / 4, (3 * a.Z + b.Z) / 4));
                Pnt q3 = Map(new Pnt((a.X + 3 * b.X) / 4, (a.Y + 3 * b.Y) / 4, (a.Z + 3 * b.Z) / 4));
                needsRefinement = a.Transformed(sourceToWorld).Distance(b.Transformed(sourceToWorld)) > 0.1 ||
                    DistanceToSegment(mappedMiddle, target1, target2) > tolerance ||
                    DistanceToSegment(q1, target1, target2) > tolerance ||
                    DistanceToSegment(q3, target1, target2) > tolerance;
            }
            else
            {
                // Also splits while the mapped chord exceeds MaximumSampleStepMm or the segment
                // turns more than π/8 around the axis. For example a straight 2 mm chord under the
                // 0.5 mm limit splits twice, into four 0.5 mm pieces.
                needsRefinement = mappedMiddle.Distance(targetMiddle) > tolerance ||
                    target1.Distance(target2) > MaximumSampleStepMm ||
                    Math.Abs(AngularCoordinate(a.Transformed(sourceToWorld)) - AngularCoordinate(b.Transformed(sourceToWorld))) > Math.PI / 8;
            }
            if (needsRefinement)
            {
                // Depth 20 caps one segment at 2^20 pieces. Needing deeper refinement fails the
                // whole call.
                if (depth >= 20) throw new SurfaceMappingException("表面变化过快，无法生成所需精度的轨迹。");
                Refine(a, middle, target1, mappedMiddle, depth + 1);
                Refine(middle, b, mappedMiddle, target2, depth + 1);
            }
            else
            {
                AddPoint(target2);
            }
        }
        // The first vertex is emitted here because Refine emits only segment end points.
        // sourceIndices[0] stays 0, the first output point.
        Pnt previous = Map(source[0]);
        AddPoint(previous);
        for (int i = 1; i < source.Count; i++)
        {
            Pnt mapped = Map(source[i]);
            Refine(source[i - 1], source[i], previous, mapped, 0);
            sourceIndices[i] = points.Count - 1;
            previous = mapped;
        }
        return points;
    }

    /// <summary>
    /// These helpers work only in Coat mode. They pass CheckCoatOutputBudget so long outputs are
    /// checked against both memory budgets.
    /// </summary>
    internal IReadOnlyList<IReadOnlyList<Pnt>> MapCoatCurve(Func<double, Pnt> curve, double first, double last, double tolerance = 1e-3, int minimumDepth = 4,
        CoatMeshMap.SamplingCache? sampling = null)
        => _coat!.MapCurve(curve, first, last, tolerance, CheckCoatOutputBudget, minimumDepth, sampling);
    internal CoatStrokeBuffer MapCoatEdges(IReadOnlyList<CoatEdgeWork> edges, Trsf sourceToWorld) =>
        _coat!.MapEdges(edges, sourceToWorld, CheckCoatOutputBudget);
    internal IDisposable? BeginCoatWork() => _coat?.BeginOperation();
    internal void CheckCoatWorkProgress(bool force = false)
    {
        _cancellation.ThrowIfCancellationRequested();
        SurfaceCoatWorkspace.CheckProgress(force);
    }
    internal void CheckCoatNativeWrite(long nextBatchBytes)
    {
        _cancellation.ThrowIfCancellationRequested();
        SurfaceCoatWorkspace.EnsureTemporary(nextBatchBytes);
    }
    private static void CheckCoatOutputBudget(int count)
    {
        // Each check needs at least 4 MiB, or 96 bytes per point: 100,000 points need 9.6 MB.
        long bytes = Math.Max(4L * 1024 * 1024, 96L * count);
        SurfaceCoatWorkspace.EnsureTemporary(bytes);
        SurfaceMeshMemoryBudget.EnsureMappingHeadroom(bytes);
    }

    /// <summary>
    /// Builds the coat-mode ray index on the first pick, because the constructor's Coat branch
    /// returns before building one. _range becomes four times the box diagonal, at least 1.
    /// </summary>
    private void EnsureCoatPicking()
    {
        if (_coat is null || _coatPickingReady) return;
        _cancellation.ThrowIfCancellationRequested();
        using Bnd_Box box = new();
        BRepBndLib.AddOptimal(_target, box, false, false);
        if (box.IsVoid())
            BRepBndLib.Add(_target, box, true);
        if (box.IsVoid())
            throw new SurfaceMappingException("贴图模型没有有效范围。");
        double range = Math.Max(1.0, box.CornerMin().Distance(box.CornerMax()) * 4);
        if (!ProjectionHelper.IsMeshProjectionTarget(_target))
        {
            IntCurvesFace_ShapeIntersector solid = new();
            // A failed load disposes the new intersector before rethrowing, so no half-built index
            // is kept.
            try { solid.Load(_target, 1e-3); }
            catch { solid.Dispose(); throw; }
            _solid = solid;
        }
        else
        {
            _mesh = SurfaceMeshRayIndex.GetOrCreate(_meshOwner, _target);
        }
        _range = range;
        _coatPickingReady = true;
    }

    /// <summary>
    /// Casts a world ray at the target and returns the layout point whose surface image it hits.
    /// Every hit within ±10000 × _range, or only ahead when forwardOnly is set, is unprojected. The
    /// candidate closest to preferred wins; without preferred, the hit with the smallest ray
    /// parameter wins.
    /// </summary>
    public bool TryPick(Pnt worldOrigin, Dir worldDirection, bool forwardOnly, Pnt? preferred, out Pnt sourceWorld)
    {
        sourceWorld = default;
        if (_disposed || !Finite(worldOrigin)) return false;
        using var _ = BeginCoatWork();
        EnsureCoatPicking();
        if (_usesLayoutFrame)
        {
            worldOrigin = worldOrigin.Transformed(_worldToLayout);
            worldDirection = worldDirection.Transformed(_worldToLayout);
        }
        Pnt local = worldOrigin.Transformed(_worldToTarget);
        Dir localDirection = worldDirection.Transformed(_worldToTarget);
        List<double> hits = Hits(local, localDirection, forwardOnly ? 0 : -_range * 10000, _range * 10000);
        double best = double.PositiveInfinity;
        bool found = false;
        foreach (double h in hits)
        {
            // Hit points are taken back to world before TryUnproject, which applies the layout
            // frame itself.
            Pnt targetWorld = AddScaled(local, localDirection, h).Transformed(_targetToWorld);
            if (_usesLayoutFrame) targetWorld = targetWorld.Transformed(_layoutToWorld);
            if (!TryUnproject(targetWorld, preferred, out Pnt candidate)) continue;
            double cost = preferred is Pnt p ? candidate.Distance(p) : h;
            if (cost < best) { best = cost; sourceWorld = candidate; found = true; }
        }
        return found;
    }

    /// <summary>
    /// Hits come back sorted, so nearest takes the first parameter and otherwise the last.
    /// </summary>
    private bool Cast(Pnt origin, Dir direction, double minimum, double maximum, bool nearest, bool requireTwo, out Pnt point)
    {
        point = default;
        List<double> hits = Hits(origin, direction, minimum, maximum);
        if (hits.Count == 0 || (requireTwo && hits.Count < 2)) return false;
        point = AddScaled(origin, direction, nearest ? hits[0] : hits[^1]);
        return true;
    }

    /// <summary>
    /// Collects ray parameters in [minimum, maximum] from the mesh index, from a per-call face
    /// intersector with tolerance 1e-6 in face-chart mode, or from the solid intersector.
    /// </summary>
    private List<double> Hits(Pnt origin, Dir direction, double minimum, double maximum)
    {
        var result = new List<double>();
        if (_mesh is not null)
        {
            _mesh.Hits(origin, direction, minimum, maximum, result);
        }
        else
        {
            using var axis = new gp_Lin(origin, direction);
            if (_faceChart is not null)
            {
                using var intersector = new IntCurvesFace_ShapeIntersector();
                intersector.Load(_target, 1e-6);
                intersector.Perform(axis, minimum, maximum);
                if (intersector.IsDone())
                    for (int i = 1; i <= intersector.NbPnt(); i++)
                        result.Add(intersector.WParameter(i));
            }
            else
            {
                _solid!.Perform(axis, minimum, maximum);
                if (_solid.IsDone())
                    for (int i = 1; i <= _solid.NbPnt(); i++)
                        result.Add(_solid.WParameter(i));
            }
        }
        // After sorting, non-finite and out-of-range values are removed. So is any value within
        // 1e-6 of the one before it, so near-coincident hits count once.
        result.Sort();
        for (int i = result.Count - 1; i >= 0; i--)
            if (!double.IsFinite(result[i]) || result[i] < minimum || result[i] > maximum || i > 0 && Math.Abs(result[i] - result[i - 1]) < 1e-6)
                result.RemoveAt(i);
        return result;
    }

    private static Pnt AddScaled(Pnt point, Dir axis, double distance) =>
        new(point.X + axis.X * distance, point.Y + axis.Y * distance, point.Z + axis.Z * distance);

    private static Vec AddScaled(Dir a, double x, Dir b, double y) =>
        new(a.X * x + b.X * y, a.Y * x + b.Y * y, a.Z * x + b.Z * y);

    private static double Dot(Vec a, Dir b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    private static Dir Negated(Dir a) => new(-a.X, -a.Y, -a.Z);

    private static Dir Cross(Dir first, Dir second) => new(
        first.Y * second.Z - first.Z * second.Y,
        first.Z * second.X - first.X * second.Z,
        first.X * second.Y - first.Y * second.X);

    /// <summary>
    /// Removes the axis component from preferred. If the rest has squared length below 1e-10
    /// (preferred parallel to the axis), the fallback is returned. For example axis +Y and
    /// preferred (0, 1, 1)/√2 give +Z.
    /// </summary>
    private static Dir Perpendicular(Dir axis, Dir preferred, Dir fallback)
    {
        double along = axis.X * preferred.X + axis.Y * preferred.Y + axis.Z * preferred.Z;
        Vec free = new(preferred.X - along * axis.X, preferred.Y - along * axis.Y, preferred.Z - along * axis.Z);
        return free.X * free.X + free.Y * free.Y + free.Z * free.Z < 1e-10 ? fallback : new Dir(free);
    }

    /// <summary>
    /// Measures from p to the closest point of segment a–b, with the projection parameter clamped
    /// to [0, 1]; a zero-length segment measures to a. For example p (1, 1, 0), a (0, 0, 0) and b
    /// (2, 0, 0) give 1.
    /// </summary>
    internal static double DistanceToSegment(Pnt p, Pnt a, Pnt b)
    {
        double vx = b.X - a.X, vy = b.Y - a.Y, vz = b.Z - a.Z;
        double ss = vx * vx + vy * vy + vz * vz;
        double t = ss == 0 ? 0 : Math.Clamp(((p.X - a.X) * vx + (p.Y - a.Y) * vy + (p.Z - a.Z) * vz) / ss, 0, 1);
        return p.Distance(new Pnt(a.X + t * vx, a.Y + t * vy, a.Z + t * vz));
    }

    private static bool Finite(Pnt p) => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z);

    /// <summary>
    /// Repeated calls do nothing. After disposal, the projection, unprojection and pick methods
    /// return false. The mesh index is dropped, not disposed, and the caller's shape is left alone.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _pointCache.Clear();
        _mesh = null;
        _coat?.Dispose();
        _solid?.Dispose();
        _faceChart?.Dispose();
        _target.Dispose();
    }
}
