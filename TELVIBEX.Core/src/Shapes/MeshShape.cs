/*
 * Holds a triangle-mesh solid whose geometry comes from one of three sources: persisted MeshData
 * bytes, a source file (STL, or an image turned into a relief), or a clipboard triangle buffer
 * read during deserialization. The Triangles getter resolves these lazily, in that order, and
 * keeps _BaseTriangles, _Triangles, _IndexedMesh and _MeshData in step with a MeshGeometryState
 * that pairs the untransformed triangles with one accumulated row-major 3x4 affine transform.
 * ApplyScale and ApplyAffineTransform compose each resize step onto that transform. They then
 * either swap the new state in directly or, when surface bindings exist on the body, run an edit
 * transaction built from PreparedMeshResize parts and MeshResizeState snapshots. The BRep face is
 * built from the indexed mesh in MakeInternal, and bounds are cached per IndexedMesh instance.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Helper;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core.Shapes;

[SerializeType]
public sealed class MeshShape : Shape, IResizable3DShape, IResizableShape
{
    /// <summary>
    /// Upper bound on triangles for clipboard copies; it is checked when serializing to the
    /// clipboard and when reading an embedded triangle buffer back.
    /// </summary>
    private const int MaxClipboardTriangles = 200_000;

    public const int DetailedSelectionTriangleLimit = 100_000;

    private string _SourcePath;
    private string _SourceFormat = string.Empty;
    private double _ImageWidthMm;
    private double _ImageDepthMm;
    private bool _ImageInvert;
    /// <summary>
    /// When non-empty, the encoded indexed mesh takes precedence over the source file in both the
    /// Triangles getter and OnDeserialized.
    /// </summary>
    private byte[] _MeshData = System.Array.Empty<byte>();
    /// <summary>
    /// Triangles before the accumulated transform; _Triangles holds them after it, and a null
    /// _Triangles makes the next Triangles read rebuild both.
    /// </summary>
    private List<(Pnt, Pnt, Pnt)> _BaseTriangles;
    private List<(Pnt, Pnt, Pnt)> _Triangles;
    /// <summary>
    /// Indexed form of _Triangles; its reference identity also keys the bounds cache.
    /// </summary>
    private IndexedMesh _IndexedMesh;
    private MeshGeometryState _GeometryState = new();

    // Transient runtime-copy payload used only while one clipboard object is serialized.
    // The indexed mesh remains authoritative; no triangle soup is written to the archive.
    [SerializeMember]
    public byte[] ClipboardTriangleData { get; private set; } = System.Array.Empty<byte>();

    // Source file path
    [SerializeMember]
    public string SourcePath
    {
        get => _SourcePath;
        set
        {
            // Clearing the triangle caches forces a rebuild on the next Triangles read, but
            // MeshData is checked first there, so a new path is loaded from disk only while
            // MeshData is empty.
            if (_SourcePath != value)
            {
                SaveUndo("SourcePath");
                _SourcePath = value;
                _BaseTriangles = null;
                _Triangles = null;
                _GeometryState?.ClearRuntimeTriangles();
                Invalidate();
                RaisePropertyChanged("SourcePath");
            }
        }
    }

    [SerializeMember]
    public string SourceFormat
    {
        get => _SourceFormat;
        private set => _SourceFormat = value ?? string.Empty;
    }

    [SerializeMember]
    public byte[] MeshData
    {
        get => _MeshData;
        private set
        {
            // Null is stored as an empty array so the length checks treat it as no persisted data;
            // dropping the caches and bounds source forces a fresh decode.
            _MeshData = value ?? System.Array.Empty<byte>();
            _IndexedMesh = null;
            _Triangles = null;
            _BoundsCacheSrc = null;
        }
    }

    // Image import parameters (serialized for document round-trip)
    [SerializeMember]
    public double ImageWidthMm
    {
        get => _ImageWidthMm;
        set { if (_ImageWidthMm != value) { SaveUndo("ImageWidthMm"); _ImageWidthMm = value; RaisePropertyChanged("ImageWidthMm"); } }
    }
    [SerializeMember]
    public double ImageDepthMm
    {
        get => _ImageDepthMm;
        set { if (_ImageDepthMm != value) { SaveUndo("ImageDepthMm"); _ImageDepthMm = value; RaisePropertyChanged("ImageDepthMm"); } }
    }
    [SerializeMember]
    public bool ImageInvert
    {
        get => _ImageInvert;
        set { if (_ImageInvert != value) { SaveUndo("ImageInvert"); _ImageInvert = value; RaisePropertyChanged("ImageInvert"); } }
    }

    // Geometry scaling metadata. MeshShape owns its base triangles and an
    // explicit accumulated transform.
    [SerializeMember]
    public MeshGeometryState GeometryState
    {
        get => _GeometryState;
        private set
        {
            // A null value becomes a fresh state, and assigning the current instance again returns
            // early, so it records no undo and encodes nothing.
            var candidate = value ?? new MeshGeometryState();
            if (ReferenceEquals(_GeometryState, candidate))
                return;
            var triangles = candidate.TransformedTriangles;
            // When the candidate has no transformed triangles, the indexed mesh stays null and the
            // existing bytes are kept, so the geometry is later rebuilt from them.
            var indexed = triangles is not null ? IndexedMesh.FromTriangles(triangles) : null;
            var meshData = indexed is not null ? XMeshCodec.Encode(indexed) : _MeshData;
            ApplyPreparedGeometry(candidate, indexed, meshData);
        }
    }

    /// <summary>
    /// Installs a state together with an indexed mesh and encoded bytes the caller has already
    /// built, so this method does no indexing or encoding itself.
    /// </summary>
    internal void ApplyPreparedGeometry(MeshGeometryState value,
                                        IndexedMesh? indexedMesh,
                                        byte[] meshData)
    {
        if (ReferenceEquals(_GeometryState, value))
            return;
        // Undo is recorded before any field changes, so the previous state, mesh and bytes can be
        // restored together.
        SaveGeometryUndo(nameof(GeometryState));
        _GeometryState = value;
        _BaseTriangles = value.BaseTriangles;
        _Triangles = value.TransformedTriangles;
        _IndexedMesh = indexedMesh;
        _MeshData = meshData;
        _BoundsCacheSrc = null;
        // While deserializing, only the fields are set; invalidation and geometry notifications
        // are skipped for the object that is still being read.
        if (!IsDeserializing)
        {
            Invalidate();
            RaiseGeometryPropertyChanged(nameof(GeometryState));
            RaiseGeometryPropertyChanged(nameof(Triangles));
            RaiseGeometryPropertyChanged(nameof(MeshData));
        }
    }

    public override ShapeType ShapeType => ShapeType.Solid;

    /// <summary>Create a triangle mesh whose BRep is materialized on demand.</summary>
    public static MeshShape Create(List<(Pnt, Pnt, Pnt)> triangles, string sourcePath)
    {
        // The caller's list serves as both base and transformed triangles under an identity
        // transform; the format is the extension without its dot, e.g. "stl" for "part.stl".
        if (triangles is null) throw new System.ArgumentNullException(nameof(triangles));
        var indexed = IndexedMesh.FromTriangles(triangles);
        return new MeshShape
        {
            _BaseTriangles = triangles,
            _Triangles = triangles,
            _IndexedMesh = indexed,
            _MeshData = XMeshCodec.Encode(indexed),
            _SourcePath = sourcePath,
            _SourceFormat = Path.GetExtension(sourcePath)?.TrimStart('.') ?? string.Empty,
            _GeometryState = new MeshGeometryState(MeshGeometryState.CreateIdentityTransform(), triangles, triangles)
        };
    }

    /// <summary>Create an indexed structural mesh without materializing an OCCT face.</summary>
    public static MeshShape Create(IndexedMesh mesh, string sourcePath, string? sourceFormat = null)
    {
        if (mesh is null) throw new System.ArgumentNullException(nameof(mesh));
        // The mesh is validated, with int.MaxValue passed for both limits, before it is expanded
        // into triangles and encoded.
        mesh.Validate(int.MaxValue, int.MaxValue);
        var triangles = mesh.ToTriangles();
        return new MeshShape
        {
            _BaseTriangles = triangles,
            _Triangles = triangles,
            _IndexedMesh = mesh,
            _MeshData = XMeshCodec.Encode(mesh),
            _SourcePath = sourcePath,
            _SourceFormat = sourceFormat ?? string.Empty,
            _GeometryState = new MeshGeometryState(MeshGeometryState.CreateIdentityTransform(), triangles, triangles)
        };
    }

    /// <summary>Create a mesh and build its persistent indexed BRep in a background-safe step.</summary>
    public static MeshShape? CreatePrepared(List<(Pnt, Pnt, Pnt)> triangles, string sourcePath,
        System.Action<int, int>? progress = null)
    {
        // Returns null for empty input or when no face can be built, so a caller receives either a
        // shape whose BRep is already set or nothing; progress is reported only at the start and
        // at the end.
        if (triangles is null || triangles.Count == 0) return null;
        var shape = Create(triangles, sourcePath);
        progress?.Invoke(0, triangles.Count);
        // Create always assigns _IndexedMesh, so the null-forgiving access holds.
        var indexed = shape._IndexedMesh!;
        var face = TriangulationHelper.CreateFaceFromTriangulation(
            new TriangulationData(indexed.Indices, indexed.Vertices, indexed.Normals));
        progress?.Invoke(triangles.Count, triangles.Count);
        if (face is null || face.IsNull()) return null;
        shape.BRep = face;
        return shape;
    }

    public IReadOnlyList<(Pnt, Pnt, Pnt)>? Triangles
    {
        get
        {
            // The first read after any cache reset resolves the geometry; later reads return the
            // cached list unchanged.
            if (_Triangles is null)
            {
                try
                {
                    // A missing, wrong-length or non-finite transform becomes identity, so a bad
                    // stored transform does not block loading.
                    var transform = NormalizeTransform(_GeometryState?.Transform);
                    var hasSource = !string.IsNullOrEmpty(_SourcePath) && File.Exists(_SourcePath);
                    if (_MeshData is { Length: > 0 })
                    {
                        // Persisted mesh data is the authority once present.
                        _IndexedMesh = XMeshCodec.Decode(_MeshData, int.MaxValue, int.MaxValue);
                        _Triangles = _IndexedMesh.ToTriangles();
                        _BaseTriangles = _Triangles;
                    }
                    else if (hasSource)
                    {
                        // An image width above 1e-9 mm marks an image import, which is meshed as a
                        // relief from width, depth and invert; any other file is read as STL.
                        _BaseTriangles = _ImageWidthMm > 1e-9
                            ? TELVIBEX.Core.Relief.ReliefImageMesher.BuildFromFile(
                                _SourcePath!,
                                _ImageWidthMm,
                                _ImageDepthMm,
                                _ImageInvert)
                            : TELVIBEX.Core.Relief.StlReader.Read(_SourcePath!);
                        // An empty or unreadable source yields null and leaves _Triangles null, so
                        // the next read tries again.
                        if (_BaseTriangles is null || _BaseTriangles.Count == 0) return null;

                        // Triangles read from the file are untransformed, so the stored transform
                        // is reapplied; the result is then encoded into _MeshData, and later
                        // rebuilds take the decode branch above.
                        _Triangles = IsIdentityTransform(transform)
                            ? _BaseTriangles
                            : TransformTriangles(_BaseTriangles, transform);
                        _IndexedMesh = IndexedMesh.FromTriangles(_Triangles);
                        _MeshData = XMeshCodec.Encode(_IndexedMesh);
                    }

                    // Empty results, including a decoded mesh with no triangles, are reported as
                    // null rather than as an empty list.
                    if (_Triangles is null || _Triangles.Count == 0)
                        return null;

                    // Hands the resolved lists and the normalized transform back to the geometry
                    // state so that it matches the caches.
                    _GeometryState ??= new MeshGeometryState();
                    _GeometryState.Transform = transform;
                    _GeometryState.SetRuntimeTriangles(_BaseTriangles, _Triangles);
                }
                catch
                {
                    _BaseTriangles = null;
                    _Triangles = null;
                    _IndexedMesh = null;
                }
            }
            return _Triangles;
        }
    }

    public bool TryGetIndexedMesh(out IndexedMesh? mesh)
    {
        // The cached mesh is the fast path; otherwise the method goes through Triangles, which may
        // load from bytes or from the file, and indexes the result if that load did not.
        if (_IndexedMesh is not null)
        {
            mesh = _IndexedMesh;
            return true;
        }
        var triangles = Triangles;
        if (triangles is not null && triangles.Count > 0)
        {
            _IndexedMesh = IndexedMesh.FromTriangles(triangles);
            mesh = _IndexedMesh;
            return true;
        }
        mesh = null;
        return false;
    }

    /// <summary>Replace the mesh triangles, resetting the accumulated transform.</summary>
    public void SetTriangles(List<(Pnt, Pnt, Pnt)> triangles)
    {
        if (triangles is null) throw new System.ArgumentNullException(nameof(triangles));
        // Assigning through the GeometryState setter records undo, re-indexes, re-encodes and
        // raises the notifications.
        GeometryState = new MeshGeometryState(MeshGeometryState.CreateIdentityTransform(),
            triangles, triangles);
    }

    /// <summary>Apply an affine transform to the mesh geometry.</summary>
    public bool ApplyAffineTransform(double[] stepTransform,
        List<(Pnt, Pnt, Pnt)>? transformedTriangles = null)
    {
        var triangles = Triangles;
        var transform = NormalizeTransform(stepTransform);
        // Returns false without changing anything when there is no geometry or the step lies
        // within 1e-12 of identity in every entry.
        if (triangles is null || triangles.Count == 0 || IsIdentityTransform(transform))
            return false;

        // A caller may pass triangles it has already transformed; a count that differs from the
        // current list rejects them.
        transformedTriangles ??= TransformTriangles(triangles, transform);
        if (transformedTriangles is null || transformedTriangles.Count != triangles.Count)
            return false;

        var oldTransform = NormalizeTransform(_GeometryState?.Transform);
        // The step is applied after the stored transform, because MultiplyTransforms(left, right)
        // maps p to left(right(p)).
        var combined = MultiplyTransforms(transform, oldTransform);
        // Base triangles are taken from the geometry state, then from the cached base list, then
        // from the current triangles, which are copied into a new List only if they are not one
        // already.
        var baseTriangles = _GeometryState?.BaseTriangles ?? _BaseTriangles ?? triangles as List<(Pnt, Pnt, Pnt)> ??
            new List<(Pnt, Pnt, Pnt)>(triangles);
        var preparedState = new MeshGeometryState(combined, baseTriangles, transformedTriangles);
        // When the body has surface bindings, attached coats must move too, so the change goes
        // through the edit transaction; otherwise the setter swaps the state in directly.
        if (Body?.Model is not null &&
            SurfaceResizeBindings.Find(Body).Any())
        {
            var indexed = IndexedMesh.FromTriangles(transformedTriangles);
            ApplyPreparedResize(preparedState, indexed, XMeshCodec.Encode(indexed), transform);
        }
        else GeometryState = preparedState;
        return true;
    }

    /// <summary>
    /// Scale mesh vertices directly and apply the same transform to attached surface coat bases.
    /// Attachments stay bound; their coordinates follow the new scaled bounds.
    /// </summary>
    public bool ApplyScale(double scaleX, double scaleY, double scaleZ, Pnt pivot,
        List<(Pnt, Pnt, Pnt)>? transformedTriangles = null)
    {
        // Row-major 3x4 matrix that scales about the pivot, mapping each axis v to s*v + p*(1-s).
        // With scaleX 2 and pivot.X 10, x becomes 2x - 10, so x = 10 stays put and x = 15 moves to
        // 20.
        var step = new[]
        {
            scaleX, 0, 0, pivot.X * (1.0 - scaleX),
            0, scaleY, 0, pivot.Y * (1.0 - scaleY),
            0, 0, scaleZ, pivot.Z * (1.0 - scaleZ)
        };
        return ApplyAffineTransform(step, transformedTriangles);
    }

    // Returns the local-space bounds of the mesh vertices.
    public bool TryGetLocalBounds(out double xmin, out double xmax,
                                   out double ymin, out double ymax,
                                   out double zmin, out double zmax)
    {
        xmin = xmax = ymin = ymax = zmin = zmax = 0;
        if (!TryGetIndexedMesh(out var mesh))
            return false;

        // Bounds are recomputed only when the indexed mesh instance differs from the one last
        // measured; replacing the mesh or nulling _BoundsCacheSrc triggers a rescan.
        if (!ReferenceEquals(_BoundsCacheSrc, mesh))
        {
            double vxmin = double.MaxValue, vymin = double.MaxValue, vzmin = double.MaxValue;
            double vxmax = double.MinValue, vymax = double.MinValue, vzmax = double.MinValue;
            foreach (var v in mesh!.Vertices)
            {
                if (v.X < vxmin) vxmin = v.X;
                if (v.X > vxmax) vxmax = v.X;
                if (v.Y < vymin) vymin = v.Y;
                if (v.Y > vymax) vymax = v.Y;
                if (v.Z < vzmin) vzmin = v.Z;
                if (v.Z > vzmax) vzmax = v.Z;
            }
            _Bx0 = vxmin; _Bx1 = vxmax;
            _By0 = vymin; _By1 = vymax;
            _Bz0 = vzmin; _Bz1 = vzmax;
            _BoundsCacheSrc = mesh;
        }
        xmin = _Bx0; xmax = _Bx1;
        ymin = _By0; ymax = _By1;
        zmin = _Bz0; zmax = _Bz1;
        return true;
    }

    // Bounds wrapper that yields zeros when no mesh is available.
    private void _LocalBounds(out double xmin, out double xmax,
                               out double ymin, out double ymax,
                               out double zmin, out double zmax)
    {
        // Callers that only need sizes get zero extents when no mesh can be obtained.
        if (!TryGetLocalBounds(out xmin, out xmax, out ymin, out ymax, out zmin, out zmax))
            xmin = xmax = ymin = ymax = zmin = zmax = 0;
    }

    public void GetDimensions(out double width, out double height)
    {
        _LocalBounds(out var xmin, out var xmax, out var ymin, out var ymax, out _, out _);
        width = xmax - xmin;
        height = ymax - ymin;
    }

    public void GetDimensions3D(out double sizeX, out double sizeY, out double sizeZ)
    {
        _LocalBounds(out var xmin, out var xmax, out var ymin, out var ymax,
            out var zmin, out var zmax);
        sizeX = xmax - xmin;
        sizeY = ymax - ymin;
        sizeZ = zmax - zmin;
    }

    public void GetBoundingBoxMin(out double minX, out double minY)
    {
        _LocalBounds(out var xmin, out _, out var ymin, out _, out _, out _);
        minX = xmin; minY = ymin;
    }

    public void SetDimensions(double newWidth, double newHeight)
    {
        // Legacy 2D callers only resize XY. Keep the current Z size unchanged.
        GetDimensions3D(out _, out _, out var sizeZ);
        // With center false the pivot is the minimum corner, so the XY minimum stays fixed while
        // the box grows or shrinks.
        _SetDimensions(newWidth, newHeight, sizeZ, center: false);
    }

    /// <summary>
    /// Resize all three local axes.
    /// </summary>
    public void SetDimensions3D(double newX, double newY, double newZ)
        => _SetDimensions(newX, newY, newZ, center: true);

    private void _SetDimensions(double newX, double newY, double newZ, bool center)
    {
        var triangles = Triangles;
        if (triangles is null || triangles.Count == 0) return;
        _LocalBounds(out var xmin, out var xmax, out var ymin, out var ymax,
            out var zmin, out var zmax);
        var width = xmax - xmin;
        var height = ymax - ymin;
        var depth = zmax - zmin;
        // A flat X or Y extent, or a target below 1e-9 on either of those axes, leaves the mesh
        // unchanged, since the scale factor would be undefined.
        if (width < 1e-9 || height < 1e-9 || newX < 1e-9 || newY < 1e-9) return;

        var scaleX = newX / width;
        var scaleY = newY / height;
        // Z is optional: a flat mesh or a non-positive target keeps its scale at 1. For example, a
        // 20 x 10 x 0 mesh resized to 40 x 10 x 5 gets scales 2, 1 and 1.
        var scaleZ = depth > 1e-9 && newZ > 1e-9 ? newZ / depth : 1.0;
        // A request within 1e-12 of the current size on all axes returns without calling
        // ApplyScale.
        if (System.Math.Abs(scaleX - 1) < 1e-12 && System.Math.Abs(scaleY - 1) < 1e-12 &&
            System.Math.Abs(scaleZ - 1) < 1e-12) return;

        // Scale about the center for center-based handles, otherwise about the
        // minimum corner.
        var pivot = center
            ? new Pnt(xmin + width * 0.5, ymin + height * 0.5, zmin + depth * 0.5)
            : new Pnt(xmin, ymin, zmin);
        ApplyScale(scaleX, scaleY, scaleZ, pivot, null);
    }

    protected override bool MakeInternal(MakeFlags flags)
    {
        // The face is rebuilt from the indexed mesh, with its shared vertices and normals; the
        // make fails when no geometry can be obtained.
        if (!TryGetIndexedMesh(out var mesh))
            return false;
        BRep = TriangulationHelper.CreateFaceFromTriangulation(
            new TriangulationData(mesh!.Indices, mesh.Vertices, mesh.Normals));
        return base.MakeInternal(flags);
    }

    internal static TopoDS_Shape? CreateFaceFromTriangles(IReadOnlyList<(Pnt, Pnt, Pnt)> tris,
        System.Action<int, int>? progress = null)
    {
        if (tris is null || tris.Count == 0) return null;
        // Each triangle contributes three separate vertices and no index list is passed, so
        // corners are not shared between triangles.
        var verts = new Pnt[tris.Count * 3];
        {
            // Progress fires about every fiftieth of the list: for 1000 triangles the step is 20,
            // with reports at 0, 20, ..., 980 and a final 1000 after the face is built.
            int progressStep = System.Math.Max(1, tris.Count / 50);
            progress?.Invoke(0, tris.Count);
            for (int i = 0; i < tris.Count; i++)
            {
                int fv = i * 3;
                verts[fv + 0] = tris[i].Item1;
                verts[fv + 1] = tris[i].Item2;
                verts[fv + 2] = tris[i].Item3;
                int done = i + 1;
                if (done < tris.Count && done % progressStep == 0)
                    progress?.Invoke(done, tris.Count);
            }
        }

        var face = TriangulationHelper.CreateFaceFromTriangulation(
            new TriangulationData(null, verts, null));
        progress?.Invoke(tris.Count, tris.Count);
        return face;
    }

    private static List<(Pnt, Pnt, Pnt)>? TransformTriangles(
        IReadOnlyList<(Pnt, Pnt, Pnt)> triangles, double[] transform)
    {
        if (triangles is null) return null;
        var transformed = new List<(Pnt, Pnt, Pnt)>(triangles.Count);
        foreach (var t in triangles)
            transformed.Add((
                TransformPoint(t.Item1, transform),
                TransformPoint(t.Item2, transform),
                TransformPoint(t.Item3, transform)));
        return transformed;
    }

    /// <summary>
    /// Applies a row-major 3x4 affine matrix: entries 0-2, 4-6 and 8-10 form the linear part, and
    /// entries 3, 7 and 11 form the translation.
    /// </summary>
    private static Pnt TransformPoint(Pnt point, double[] transform)
        => new(
            transform[0] * point.X + transform[1] * point.Y + transform[2] * point.Z + transform[3],
            transform[4] * point.X + transform[5] * point.Y + transform[6] * point.Z + transform[7],
            transform[8] * point.X + transform[9] * point.Y + transform[10] * point.Z + transform[11]);

    /// <summary>
    /// Multiplies the two matrices as 4x4 ones with an implied bottom row of 0 0 0 1; the new
    /// translation is left's linear part applied to right's translation, plus left's translation.
    /// </summary>
    internal static double[] MultiplyTransforms(double[] left, double[] right)
    {
        var result = new double[12];
        for (int row = 0; row < 3; row++)
        {
            int i = row * 4;
            for (int col = 0; col < 3; col++)
                result[i + col] = left[i] * right[col] + left[i + 1] * right[4 + col] + left[i + 2] * right[8 + col];
            result[i + 3] = left[i] * right[3] + left[i + 1] * right[7] + left[i + 2] * right[11] + left[i + 3];
        }
        return result;
    }

    /// <summary>
    /// Null, a length other than 12, or any NaN or infinite entry yields a fresh identity; a valid
    /// array is returned as the same instance.
    /// </summary>
    private static double[] NormalizeTransform(double[]? transform)
    {
        if (transform is null || transform.Length != 12)
            return MeshGeometryState.CreateIdentityTransform();
        for (int i = 0; i < transform.Length; i++)
            if (!double.IsFinite(transform[i]))
                return MeshGeometryState.CreateIdentityTransform();
        return transform;
    }

    private static bool IsIdentityTransform(double[] transform)
    {
        var identity = MeshGeometryState.CreateIdentityTransform();
        for (int i = 0; i < identity.Length; i++)
            if (System.Math.Abs(transform[i] - identity[i]) > 1e-12)
                return false;
        return true;
    }

    /// <summary>
    /// Returns the index of p in verts, appending it only when its coordinate triple is new;
    /// matching uses exact double equality, not a tolerance.
    /// </summary>
    private static int _AddVert(Dictionary<(double, double, double), int> map, List<Pnt> verts, Pnt p)
    {
        var key = (p.X, p.Y, p.Z);
        if (map.TryGetValue(key, out int idx)) return idx;
        idx = verts.Count;
        verts.Add(p);
        map[key] = idx;
        return idx;
    }

    // Bounds cache
    private object _BoundsCacheSrc;
    private double _Bx0, _Bx1, _By0, _By1, _Bz0, _Bz1;

    public override void OnBeginSerializing(SerializationContext context)
    {
        ClipboardTriangleData = System.Array.Empty<byte>();
        // Only clipboard copies are checked: a shape with no obtainable mesh, or with more than
        // MaxClipboardTriangles triangles, records an error on the context instead of throwing.
        if (context is not null &&
            context.Scope == SerializationScope.Clipboard)
        {
            if (!TryGetIndexedMesh(out var mesh))
            {
                context.AddErrors("The mesh source is unavailable and contains no runtime triangles.");
            }
            else if (mesh!.TriangleCount > MaxClipboardTriangles)
            {
                context.AddErrors($"The mesh exceeds the {MaxClipboardTriangles}-triangle copy limit.");
            }
        }
        base.OnBeginSerializing(context);
    }

    public override void OnSerialized(SerializationContext context)
    {
        // Free the serialized triangle buffer once the object has been written.
        ClipboardTriangleData = System.Array.Empty<byte>();
        base.OnSerialized(context);
    }

    public override void OnDeserialized(SerializationContext context)
    {
        List<(Pnt, Pnt, Pnt)>? baseTriangles = null;
        List<(Pnt, Pnt, Pnt)>? tris = null;
        IndexedMesh? indexed = null;
        _GeometryState ??= new MeshGeometryState();
        // The stored transform is sanitized first; mesh data is then tried as a source, and the
        // clipboard buffer after it.
        _GeometryState.Transform = NormalizeTransform(_GeometryState.Transform);
        if (_MeshData is { Length: > 0 })
        {
            indexed = XMeshCodec.Decode(_MeshData, int.MaxValue, int.MaxValue);
            tris = indexed.ToTriangles();
            baseTriangles = tris;
        }
        // Clipboard payloads without mesh data may still carry a triangle buffer.
        else if (context is not null && context.Scope == SerializationScope.Clipboard &&
                 ClipboardTriangleData is { Length: > 0 })
        {
            using var stream = new MemoryStream(ClipboardTriangleData, writable: false);
            using var reader = new BinaryReader(stream);
            // The buffer holds an Int32 count, then per triangle three points of three doubles
            // each, which is 72 bytes per triangle; 2 triangles need exactly 4 + 144 = 148 bytes,
            // and any other length is rejected.
            int count = reader.ReadInt32();
            if (count <= 0 || count > MaxClipboardTriangles ||
                stream.Length != 4L + (long)count * 72L)
            {
                throw new InvalidDataException("Embedded clipboard mesh data is invalid.");
            }
            var restored = new List<(Pnt, Pnt, Pnt)>(count);
            for (int i = 0; i < count; i++)
                restored.Add((ReadPoint(reader), ReadPoint(reader), ReadPoint(reader)));
            tris = restored;
            baseTriangles = restored;
            // Triangles restored from the buffer are indexed and encoded, so the shape carries
            // MeshData from here on.
            indexed = IndexedMesh.FromTriangles(restored);
            _MeshData = XMeshCodec.Encode(indexed);
        }
        _BaseTriangles = baseTriangles;
        _Triangles = tris;
        _GeometryState.SetRuntimeTriangles(_BaseTriangles, _Triangles);
        // If neither source produced data, _IndexedMesh stays null and a later Triangles read can
        // still fall back to the source file.
        _IndexedMesh = indexed ?? (_Triangles is not null && _Triangles.Count > 0 ? IndexedMesh.FromTriangles(_Triangles) : null);
        // Bytes are encoded only when missing, so decoded MeshData is kept exactly as it was read.
        if (_IndexedMesh is not null && (_MeshData is null || _MeshData.Length == 0))
            _MeshData = XMeshCodec.Encode(_IndexedMesh);

        _BoundsCacheSrc = null;
        // The buffer is emptied after use, since the indexed mesh and MeshData now hold the
        // geometry.
        ClipboardTriangleData = System.Array.Empty<byte>();
        base.OnDeserialized(context);
    }

    private static void WritePoint(BinaryWriter writer, Pnt point)
    {
        writer.Write(point.X);
        writer.Write(point.Y);
        writer.Write(point.Z);
    }

    /// <summary>
    /// NaN or infinite coordinates throw, so they never enter a restored mesh.
    /// </summary>
    private static Pnt ReadPoint(BinaryReader reader)
    {
        double x = reader.ReadDouble();
        double y = reader.ReadDouble();
        double z = reader.ReadDouble();
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z))
            throw new InvalidDataException("Embedded clipboard mesh contains a non-finite coordinate.");
        return new Pnt(x, y, z);
    }

    internal void ApplyPreparedResize(MeshGeometryState state, IndexedMesh indexed, byte[] bytes,
                                      double[] step)
    {
        var model = Body?.Model;
        // Without a model or any surface binding, the resize reduces to a plain geometry swap with
        // undo.
        if (model is null || !SurfaceResizeBindings.Find(Body!).Any())
        {
            ApplyPreparedGeometry(state, indexed, bytes);
            return;
        }
        // The preview shape stays outside the document; it is used only to
        // resolve attachment faces and is never registered.
        var previewOwner = new MeshShape();
        // The after-state is installed on the throwaway shape, so its BRep reflects the resized
        // geometry that the bindings map attachments onto.
        var after = new MeshResizeState(Guid, state, indexed, bytes);
        after.Install(previewOwner);
        var shape = previewOwner.GetBRep();
        // Every face index of the preview BRep is passed, so every face is a candidate for
        // rebinding.
        var fullFaceRange = Enumerable.Range(0, shape.Faces().Count()).ToArray();
        var prepared = SurfaceResizeBindings.Prepare(Body!, shape,
            SurfaceCoatPreparation.Signature(previewOwner), step, fullFaceRange);
        // The mesh geometry part is placed at the head of the list, ahead of the parts returned by
        // Prepare.
        prepared.Insert(0, new PreparedMeshResize(model, this, after));
        ObjectEditTransaction.Apply(model, prepared);
    }

    /// <summary>
    /// Transaction part that swaps the mesh between a before snapshot, taken from the live shape at
    /// construction, and the prepared after snapshot; installs skip undo and events, and Publish
    /// raises the geometry notifications separately.
    /// </summary>
    private sealed class PreparedMeshResize : PreparedObjectEditPart
    {
        private readonly MeshShape _mesh;
        private readonly MeshResizeState _before, _after;
        internal override Model Owner { get; }
        internal override string TargetKey => _mesh.Guid + "/mesh-geometry";
        /// <summary>
        /// A part whose before and after states are the same object changes nothing.
        /// </summary>
        internal override bool IsNoOp => ReferenceEquals(_before.State, _after.State);
        internal override IEnumerable<Shape> AffectedShapes => [_mesh];
        internal override IEnumerable<Shape> ChangedGeometryShapes => AffectedShapes;
        internal PreparedMeshResize(Model owner, MeshShape mesh, MeshResizeState after)
        { Owner = owner; _mesh = mesh; _after = after;
          _before = new MeshResizeState(mesh.Guid, mesh._GeometryState,
            mesh._IndexedMesh, mesh._MeshData); }
        /// <summary>
        /// Installation is refused if the mesh has left its document, is no longer its body's
        /// shape, is not the instance registered under its Guid, or has had its geometry state
        /// replaced since the before snapshot.
        /// </summary>
        internal override void ValidateBeforeInstall()
        { if (!ReferenceEquals(_mesh.OwnerDocument, Owner) || !ReferenceEquals(_mesh.Body?.Shape, _mesh) ||
              !ReferenceEquals(Owner.FindInstance(_mesh.Guid), _mesh) ||
              !ReferenceEquals(_mesh._GeometryState, _before.State))
              throw new System.InvalidOperationException("模型已改变，请重新应用尺寸。"); }
        internal override void InstallRaw() => _after.Install(_mesh);
        internal override void RollbackRaw() => _before.Install(_mesh);
        /// <summary>
        /// A clone resolved by Guid receives the after state and is invalidated so that its BRep is
        /// rebuilt; a missing clone, or one that is not a mesh, is skipped.
        /// </summary>
        internal override void ProjectToClone(System.Func<System.Guid, Entity> resolve)
        { if (resolve(_mesh.Guid) is MeshShape clone) { _after.Install(clone); clone.Invalidate(); } }
        /// <summary>
        /// Undo restores the before snapshot.
        /// </summary>
        internal override ObjectEditState CaptureUndoState() => _before;
        internal override void Publish()
        {
            _mesh.RaiseGeometryPropertyChanged(nameof(GeometryState));
            _mesh.RaiseGeometryPropertyChanged(nameof(Triangles));
            _mesh.RaiseGeometryPropertyChanged(nameof(MeshData));
        }
        /// <summary>
        /// Two parts match when they target the same mesh with the same after-state instance.
        /// </summary>
        internal override bool HasSameResult(PreparedObjectEditPart other)
            => other is PreparedMeshResize o && ReferenceEquals(o._mesh, _mesh) &&
               ReferenceEquals(o._after.State, _after.State);
    }

    /// <summary>
    /// Snapshot of the mesh Guid and the four geometry references; Install writes them straight
    /// into a shape's fields and resets its bounds cache, with no undo, invalidation or events.
    /// </summary>
    private sealed class MeshResizeState : ObjectEditState
    {
        private readonly System.Guid _id; private readonly MeshGeometryState _state;
        private readonly IndexedMesh? _indexed; private readonly byte[] _bytes;
        public MeshResizeState(System.Guid id, MeshGeometryState state, IndexedMesh? indexed, byte[] bytes)
        { _id = id; _state = state; _indexed = indexed; _bytes = bytes; }
        internal MeshGeometryState State => _state;
        internal void Install(MeshShape mesh)
        { mesh._GeometryState = _state; mesh._BaseTriangles = _state.BaseTriangles;
          mesh._Triangles = _state.TransformedTriangles; mesh._IndexedMesh = _indexed;
          mesh._MeshData = _bytes; mesh._BoundsCacheSrc = null; }
        /// <summary>
        /// Rebuilds a part for the mesh found by Guid in the given model, with this snapshot as the
        /// target; the before state is captured from that mesh at that moment.
        /// </summary>
        internal override PreparedObjectEditPart Prepare(Topology.Model owner)
            => new PreparedMeshResize(owner, (MeshShape)owner.FindInstance(_id)!, this);
    }
}
