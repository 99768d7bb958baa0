/*
 * Records, per source shape, which faces of a target solid an exact engraving projection covered,
 * and lets later code reuse that record only while every object it was built against is still the
 * same live instance. A Build is created for one source. Register maps each projected target's
 * faces back to exact face indices, and BeginProjection hands out one Capture per projection,
 * whose Complete folds its hits into the build. Build.Complete then publishes the sorted face set
 * into the shared weak table. TryRead checks a record against the current objects, and
 * TryCaptureForStorage and RestoreFromStorage carry it through persistence, guarded by a SHA-256
 * hash of the solid's data.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Auxiliary;

internal static class OrdinaryProjectionDisplayCoverage
{
    /// <summary>
    /// Upper bound on the face list a record may carry into or out of storage; TryCaptureForStorage
    /// refuses larger records and RestoreFromStorage rejects larger arrays.
    /// </summary>
    internal const int MaximumStoredFaceIndices = 1024;
    //关于源对象与目标所附实体本身的严格弱关联；不扩展二者的托管生命期。
    private static readonly ConditionalWeakTable<Shapes.Shape, Coverage> Completed = new();

    /// <summary>
    /// Drops any record for the source, so TryRead fails until a new build or restore publishes
    /// one.
    /// </summary>
    internal static void Forget(Shapes.Shape source)
        => Completed.Remove(source);

    /// <summary>
    /// Succeeds only if every captured weak reference still resolves to the identical object in use
    /// now and the source's display signature and the requested face count match. The engraving
    /// must still bind the same model, without chart mapping, to this body, and both the
    /// source-to-target pose and the mapping transform must be unchanged. A collected reference or
    /// any mismatch returns false with faces null.
    /// </summary>
    internal static bool TryRead(Topology.Body target, Shapes.Shape source,
        TopoDS_Shape geometry, int faceCount, out int[] faces)
    {
        faces = null;
        if (!Completed.TryGetValue(source, out var coverage) ||
            coverage.FaceCount != faceCount ||
            source.DisplaySignature != coverage.Revision ||
            !coverage.Target.TryGetTarget(out var expected) ||
            !ReferenceEquals(target, expected) ||
            !coverage.Solid.TryGetTarget(out var solid) ||
            !ReferenceEquals(target.Shape, solid) ||
            !coverage.Data.TryGetTarget(out var data) ||
            !ReferenceEquals(solid.Data, data) ||
            !coverage.Geometry.TryGetTarget(out var expectedGeometry) ||
            !ReferenceEquals(geometry, expectedGeometry) ||
            !coverage.TargetGeometry.TryGetTarget(out var expectedBody) ||
            !ReferenceEquals(solid.GetBRep(), expectedBody) ||
            !coverage.Binding.TryGetTarget(out var binding) ||
            source is not Shapes.IEngravable { Engraving: { Enable3D: true, Model3D: var model } engraving } ||
            !ReferenceEquals(engraving.Model3D, binding) ||
            binding.HasChartMapping || binding.TargetBodyGuid != target.Guid ||
            !target.GetTransformation().Inverted().Multiplied(source.GetTransformation())
                .Equals(coverage.RelativePose) || !binding.GetMappingTransform(target)
            .Equals(target.GetTransformation()))
            return false;
        // Hands out a copy so callers cannot alter the stored face list.
        faces = (int[])coverage.Faces.Clone();
        return true;
    }

    /// <summary>
    /// Passing the record's own face count to TryRead makes that check pass, so success depends on
    /// the record still being valid for these objects and holding at most 1024 faces. The hash is
    /// uppercase hex of the solid's current data, 64 characters for SHA-256.
    /// </summary>
    internal static bool TryCaptureForStorage(Topology.Body target, Shapes.Shape source,
        TopoDS_Shape geometry, out string? dataHash, out int faceCount, out int[] faces)
    {
        dataHash = null;
        faceCount = 0;
        faces = null;
        if (!Completed.TryGetValue(source, out var coverage) ||
            coverage.Faces.Length > MaximumStoredFaceIndices ||
            !TryRead(target, source, geometry, coverage.FaceCount, out faces))
            return false;
        faceCount = coverage.FaceCount;
        // TryRead has already confirmed that target.Shape is the recorded solid, so the cast
        // holds.
        dataHash = Convert.ToHexString(SHA256.HashData(((Shapes.Solid)target.Shape).Data));
        return true;
    }

    internal static bool RestoreFromStorage(Topology.Body target, Shapes.Shape source,
        TopoDS_Shape geometry, string? dataHash, int faceCount, int[]? faces)
    {
        // The old record is cleared first, so any rejected input leaves the source with no
        // coverage rather than a stale one, and the Add below cannot collide with an earlier
        // entry.
        Completed.Remove(source);
        // Stored values are accepted only if the body still holds a solid with data and the
        // engraving binds a model mapped to this body without chart mapping. The hash must also
        // equal the current data's hash, so a changed solid discards the saved face list.
        if (target?.Shape is not Shapes.Solid solid || solid.Data is not { Length: > 0 } data ||
            source is not Shapes.IEngravable
            { Engraving: { Enable3D: true, Model3D: Shapes.CustomBackingModel model } engraving } ||
            model.HasChartMapping || model.TargetBodyGuid != target.Guid ||
            geometry is null || geometry.IsNull() ||
            dataHash?.Length != 64 || faceCount <= 0 || faces is not { Length: > 0 } ||
            faces.Length > MaximumStoredFaceIndices || faces.Length > faceCount ||
            !model.GetMappingTransform(target).Equals(target.GetTransformation()) ||
            !string.Equals(dataHash, Convert.ToHexString(SHA256.HashData(data)),
                StringComparison.Ordinal))
            return false;
        // Indices must lie in [0, faceCount) and rise strictly; with faceCount 6, [0, 3, 5] passes
        // while [3, 3] or [5, 2] fails, which also rules out duplicates.
        for (int i = 0; i < faces.Length; i++)
            if (faces[i] < 0 || faces[i] >= faceCount || (i > 0 && faces[i - 1] >= faces[i]))
                return false;
        var body = solid.GetBRep();
        if (body is null || body.IsNull())
            return false;
        // The B-Rep's face count must equal the stored count; the face handles are disposed in
        // every case, including the early return.
        var faceHandles = body.Faces(true);
        try
        {
            if (faceHandles.Count != faceCount)
                return false;
        }
        finally
        {
            foreach (var face in faceHandles)
                face.Dispose();
        }
        // The record captures the current objects, pose and display signature, so it goes stale as
        // soon as any of them changes.
        Completed.Add(source, new Coverage
        {
            Target = new WeakReference<Topology.Body>(target),
            Solid = new WeakReference<Shapes.Solid>(solid),
            Data = new WeakReference<byte[]>(solid.Data),
            TargetGeometry = new WeakReference<TopoDS_Shape>(body),
            Geometry = new WeakReference<TopoDS_Shape>(geometry),
            Binding = new WeakReference<Shapes.CustomBackingModel>(model),
            RelativePose = target.GetTransformation().Inverted()
                .Multiplied(source.GetTransformation()),
            Revision = source.DisplaySignature,
            FaceCount = faceCount,
            Faces = (int[])faces.Clone()
        });
        return true;
    }

    /// <summary>
    /// Snapshot that TryRead compares against; Faces holds ascending exact face indices of the
    /// target solid and FaceCount its total face count.
    /// </summary>
    private sealed class Coverage
    {
        internal WeakReference<Topology.Body> Target = null!;
        internal WeakReference<Shapes.Solid> Solid = null!;
        internal WeakReference<byte[]> Data = null!;
        internal WeakReference<TopoDS_Shape> TargetGeometry = null!;
        internal WeakReference<TopoDS_Shape> Geometry = null!;
        internal WeakReference<Shapes.CustomBackingModel> Binding = null!;
        internal Trsf RelativePose;
        internal long Revision;
        internal int FaceCount;
        internal int[] Faces = null!;
    }

    /// <summary>
    /// Collects one display pass for a source. Any failing step sets _invalid, after which Complete
    /// publishes nothing.
    /// </summary>
    internal sealed class Build
    {
        private readonly Shapes.Shape _source;
        /// <summary>
        /// Keyed by instance identity, so two distinct shape objects are separate entries even if
        /// their geometry is equal.
        /// </summary>
        private readonly Dictionary<TopoDS_Shape, Target> _targets = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Union of exact face indices hit by all completed captures.
        /// </summary>
        private readonly HashSet<int> _hits = [];
        private Target? _acceptedTarget;
        private bool _invalid;
        private int _completedProjections;

        /// <summary>
        /// Removing the record here makes TryRead fail for this source while the build runs.
        /// </summary>
        internal Build(Shapes.Shape source)
        {
            _source = source;
            //仅作为当前显示修订的临时证明；完全释放构建者不清除它。
            Completed.Remove(source);
        }

        /// <summary>
        /// Returns without registering when the solid lacks data, the binding uses chart mapping,
        /// or the supplied transforms differ from the source's and target's current ones. A later
        /// BeginProjection on that unregistered target then invalidates the build.
        /// </summary>
        internal void Register(TopoDS_Shape projectedTarget, Shapes.CustomBackingModel binding,
            Topology.Body target, TopoDS_Shape exactGeometry,
            BRepBuilderAPI_Transform transform, Trsf sourceToWorld, Trsf mappingToWorld)
        {
            if (_invalid || target.Shape is not Shapes.Solid solid || solid.Data is null ||
                binding.HasChartMapping)
                return;
            if (_source is not Shapes.IEngravable
                { Engraving: { Enable3D: true, Model3D: var model } engraving } ||
                !ReferenceEquals(engraving.Model3D, binding) ||
                !sourceToWorld.Equals(_source.GetTransformation()) ||
                !mappingToWorld.Equals(target.GetTransformation()))
                return;
            var exactFaces = exactGeometry.Faces(true);
            var projectedFaces = projectedTarget.Faces(true);
            try
            {
                // Only a one-to-one face correspondence is accepted: equal nonzero counts, with
                // each exact face mapping through the transform to a distinct projected face.
                if (exactFaces.Count == 0 || exactFaces.Count != projectedFaces.Count)
                    return;
                using var map = new TopTools_IndexedMapOfShape();
                foreach (var face in projectedFaces)
                    map.Add(face);
                var indices = new int[projectedFaces.Count];
                Array.Fill(indices, -1);
                for (int i = 0; i < exactFaces.Count; i++)
                {
                    using var modified = transform.ModifiedShape(exactFaces[i]);
                    // FindIndex is one-based and returns 0 when the shape is absent, so -1 marks a
                    // face the transform did not map into the projected shape.
                    int modifiedIndex = map.FindIndex(modified) - 1;
                    if (modifiedIndex < 0 || modifiedIndex >= indices.Length ||
                        indices[modifiedIndex] != -1)
                        return;
                    // Indices is addressed by projected face position and holds the exact face
                    // index; if exact face 0 lands at projected position 2, indices[2] = 0.
                    indices[modifiedIndex] = i;
                }
                if (Array.IndexOf(indices, -1) >= 0)
                    return;
                // Registering the same projected target instance twice throws from Dictionary.Add.
                _targets.Add(projectedTarget, new Target
                {
                    Body = target,
                    Solid = solid,
                    Data = solid.Data,
                    Geometry = exactGeometry,
                    Binding = binding,
                    Indices = indices,
                    RelativePose = target.GetTransformation().Inverted()
                        .Multiplied(sourceToWorld)
                });
            }
            finally
            {
                foreach (var face in exactFaces) face.Dispose();
                foreach (var face in projectedFaces) face.Dispose();
            }
        }

        internal void Invalidate()
            => _invalid = true;
        internal Capture BeginProjection(TopoDS_Shape target, Shapes.EngravingConfig engraving)
        {
            // An unregistered target, or an engraving bound to a different model, invalidates the
            // whole build and yields null instead of a capture.
            if (!_targets.TryGetValue(target, out var exactTarget) ||
                !ReferenceEquals(engraving?.Model3D, exactTarget.Binding))
            {
                _invalid = true;
                return null!;
            }
            return new Capture(this, exactTarget);
        }

        /// <summary>
        /// The record is removed first, so a failed or invalid build leaves none. Publishing also
        /// needs at least one completed projection with hits, and the accepted body, solid, data
        /// and B-Rep must be the same instances as at registration.
        /// </summary>
        internal void Complete(bool succeeded, TopoDS_Shape geometry)
        {
            Completed.Remove(_source);
            if (!succeeded || _invalid || _completedProjections == 0 || _hits.Count == 0 ||
                geometry is null || geometry.IsNull())
                return;
            if (_acceptedTarget is not { } accepted ||
                !ReferenceEquals(accepted.Body.Shape, accepted.Solid) ||
                !ReferenceEquals(accepted.Solid.Data, accepted.Data) ||
                !ReferenceEquals(accepted.Solid.GetBRep(), accepted.Geometry))
                return;
            // FaceCount is the exact face total from registration, and Faces holds the hits sorted
            // ascending, the order RestoreFromStorage later demands.
            Completed.Add(_source, new Coverage
            {
                Target = new WeakReference<Topology.Body>(accepted.Body),
                Solid = new WeakReference<Shapes.Solid>(accepted.Solid),
                Data = new WeakReference<byte[]>(accepted.Data),
                TargetGeometry = new WeakReference<TopoDS_Shape>(accepted.Geometry),
                Geometry = new WeakReference<TopoDS_Shape>(geometry),
                Binding = new WeakReference<Shapes.CustomBackingModel>(accepted.Binding),
                RelativePose = accepted.RelativePose,
                Revision = _source.DisplaySignature,
                FaceCount = accepted.Indices.Length,
                Faces = _hits.OrderBy(value => value).ToArray()
            });
        }

        internal sealed class Target
        {
            internal Topology.Body Body = null!;
            internal Shapes.Solid Solid = null!;
            internal byte[] Data = null!;
            internal TopoDS_Shape Geometry = null!;
            internal Shapes.CustomBackingModel Binding = null!;
            internal int[] Indices = null!;
            internal Trsf RelativePose;
            /// <summary>
            /// Compares the identity of every referenced object, the pose and the face count;
            /// Capture.Complete uses it to invalidate a build whose captures reach differing
            /// targets.
            /// </summary>
            internal bool Matches(Target other) =>
                ReferenceEquals(Body, other.Body) && ReferenceEquals(Solid, other.Solid) &&
                ReferenceEquals(Data, other.Data) && ReferenceEquals(Geometry, other.Geometry) &&
                ReferenceEquals(Binding, other.Binding) &&
                RelativePose.Equals(other.RelativePose) && Indices.Length == other.Indices.Length;
        }

        /// <summary>
        /// Must be completed before disposal; disposing an uncompleted capture, or completing one
        /// not marked exact, invalidates the owning build.
        /// </summary>
        internal sealed class Capture : IDisposable
        {
            private readonly Build _owner;
            private readonly Target _target;
            private bool _exact;
            private bool _completed;
            /// <summary>
            /// Positions in the projected target's face order, filled by the caller before
            /// Complete.
            /// </summary>
            internal ISet<int> Hits { get; } = new HashSet<int>();

            internal Capture(Build owner, Target target)
            {
                _owner = owner;
                _target = target;
            }

            internal void UseExactProjection() => _exact = true;

            internal void Complete()
            {
                _completed = true;
                // The first successful capture fixes the accepted target, and every later one must
                // match it.
                if (!_exact || (_owner._acceptedTarget is { } other && !other.Matches(_target)))
                {
                    _owner._invalid = true;
                    return;
                }
                _owner._acceptedTarget = _target;
                foreach (int index in Hits)
                {
                    // A hit outside the projected face range invalidates the build, and hits
                    // already added no longer matter because Complete then publishes nothing.
                    if (index < 0 || index >= _target.Indices.Length)
                    {
                        _owner._invalid = true;
                        return;
                    }
                    _owner._hits.Add(_target.Indices[index]);
                }
                _owner._completedProjections++;
            }

            public void Dispose()
            {
                if (!_completed)
                    _owner._invalid = true;
            }
        }
    }
}
