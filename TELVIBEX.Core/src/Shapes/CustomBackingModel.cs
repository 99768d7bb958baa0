using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// Backing model that maps a source onto the surface of a target body.
    /// </summary>
    [SerializeType]
    public class CustomBackingModel : BackingModel
    {
        /// <summary>
        /// Provides target body guid.
        /// </summary>
        [SerializeMember]
        public Guid TargetBodyGuid { get; set; } = Guid.Empty;
        /// <summary>
        /// Keyed by Shape reference, not equality, so distinct but equal shapes keep separate
        /// prepared geometry.
        /// </summary>
        private readonly Dictionary<Shape, PreparedSurfaceDocumentGeometry> _preparedGeometries = new(ReferenceEqualityComparer.Instance);

        internal TopoDS_Shape? PreparedFaceGeometry;
        internal IReadOnlyList<Pnt>? PreparedFaceSourcePoints;
        internal IReadOnlyList<int>? PreparedFaceSourceIndices;

        /// <summary>
        /// Gets the prepared geometry.
        /// </summary>
        /// <param name="source">Source shape.</param>
        /// <returns>Prepared geometry, or <see langword="null"/> when unavailable.</returns>
        internal PreparedSurfaceDocumentGeometry? GetPreparedGeometry(Shape? source) =>
            source is null || !_preparedGeometries.TryGetValue(source, out var value) ? null : value;

        /// <summary>
        /// Updates prepared geometry.
        /// </summary>
        /// <param name="value">New value.</param>
        internal void SetPreparedGeometry(PreparedSurfaceDocumentGeometry value)
        {
            // The cache owns its entries. Replacing one disposes the previous geometry for the
            // same source.
            GetPreparedGeometry(value.Source)?.Dispose();
            _preparedGeometries[value.Source] = value;
        }

        /// <summary>
        /// Clears prepared geometry.
        /// </summary>
        /// <param name="source">Source shape.</param>
        /// <param name="expected">Expected prepared geometry.</param>
        internal void RemovePreparedGeometry(Shape source,
            PreparedSurfaceDocumentGeometry expected)
        {
            // Evicts only the exact instance the caller holds, so a stale caller cannot remove a
            // newer replacement. Nothing is disposed here.
            if (ReferenceEquals(GetPreparedGeometry(source), expected))
                _preparedGeometries.Remove(source);
        }

        /// <inheritdoc />
        public override ShapeType ShapeType => ShapeType.Solid;
        /// <summary>
        /// Provides archived projection.
        /// </summary>
        [SerializeMember]
        public ArchivedSurfaceProjection? ArchivedProjection { get; set; }

        /// <summary>
        /// Provides face layout.
        /// </summary>
        [SerializeMember]
        public SurfaceFaceLayout? FaceLayout { get; set; }

        /// <summary>
        /// Provides coat layout.
        /// </summary>
        [SerializeMember]
        public SurfaceCoatLayout? CoatLayout { get; set; }

        /// <summary>
        /// Provides layout frame.
        /// </summary>
        [SerializeMember]
        public SurfaceMappingFrame? LayoutFrame { get; set; }

        /// <summary>
        /// Provides z placement.
        /// </summary>
        [SerializeMember]
        public SurfaceMappingZPlacement? ZPlacement { get; set; }

        /// <summary>
        /// Gets whether has chart mapping.
        /// </summary>
        public bool HasChartMapping => Mapping != null || FaceLayout != null || CoatLayout != null;

        /// <summary>
        /// True only with no face or coat layout, and with the mapping absent or in Projection
        /// mode.
        /// </summary>
        internal bool CanDeferProjectionIn2D =>
            FaceLayout == null && CoatLayout == null &&
            (Mapping == null || Mapping.Mode == SurfaceMappingMode.Projection);

        /// <summary>
        /// Gets or sets the prepared geometry.
        /// </summary>
        internal PreparedSurfaceDocumentGeometry? PreparedDocumentGeometry
        {
            get
            {
                // Inside an evaluation scope, the lookup uses the scope's source. Outside one, a
                // value is returned only when exactly one entry exists.
                var source = SurfaceMappingEvaluationScope.CurrentSource;
                if (source is not null) return GetPreparedGeometry(source);
                if (_preparedGeometries.Count == 1)
                {
                    foreach (var single in _preparedGeometries.Values)
                        return single;
                }
                return null;
            }
            set
            {
                // A non-null value is stored under its own Source, whatever the scope's source.
                if (value is not null)
                {
                    SetPreparedGeometry(value);
                    return;
                }
                // Clearing does not dispose; callers dispose first. Outside a scope, nothing is
                // cleared unless exactly one entry exists.
                var source = SurfaceMappingEvaluationScope.CurrentSource;
                if (source is not null)
                {
                    _preparedGeometries.Remove(source);
                    return;
                }
                if (_preparedGeometries.Count == 1) _preparedGeometries.Clear();
            }
        }

        private SurfaceMappingOptions? _mapping;

        private SurfaceMappingOptions? _faceProjectionMapping;
        private bool _mappingRecorded;
        private Body? _mappedTarget;
        private Shape? _mappedShape;
        private long _mappedRevision;
        private Trsf _mappedTransform;
        private SurfaceMappingOptions? _mappedOptions;
        private SurfaceFaceLayout? _mappedFace;
        private SurfaceCoatLayout? _mappedCoat;
        private SurfaceMappingFrame? _mappedLayoutFrame;

        /// <summary>
        /// Gets or sets the mapping.
        /// </summary>
        [SerializeMember]
        public SurfaceMappingOptions? Mapping
        {
            // A face-projection layout owns its projection transform. Its
            // nominal generic mode is stored internally and hidden from UI/API.
            get => FaceLayout is null ? _mapping : _mapping ?? _faceProjectionMapping;
            set
            {
                // A Projection-mode value is stored only in _faceProjectionMapping, so the getter
                // shows it only while FaceLayout is set. Any other value, including null, goes to
                // _mapping.
                var legacy = value is null || value.Mode != SurfaceMappingMode.Projection
                    ? value : null;
                var projection = value?.Mode == SurfaceMappingMode.Projection ? value : null;
                // Keep the mapping item cached by the parameter editor in
                // sync even when a face-projection layout preserves its stored
                // projection instance internally.
                bool changed = !Equals(_mapping, legacy)
                    || (FaceLayout is not null && !Equals(_faceProjectionMapping, projection));
                _mapping = legacy;
                _faceProjectionMapping = projection;
                if (changed) RaisePropertyChanged(nameof(Mapping));
            }
        }

        /// <summary>
        /// Gets or sets projection has outside points.
        /// </summary>
        public bool ProjectionHasOutsidePoints { get; set; }

        /// <summary>
        /// Gets or sets the mapping source points.
        /// </summary>
        public IReadOnlyList<Pnt>? MappingSourcePoints { get; set; }

        /// <summary>
        /// Gets or sets the mapping source indices.
        /// </summary>
        public IReadOnlyList<int>? MappingSourceIndices { get; set; }
        /// <summary>
        /// Gets or sets whether projection was clipped.
        /// </summary>
        public bool ProjectionWasClipped { get; set; }

        internal bool HasProjectedGeometry { get; set; }

        /// <summary>
        /// Determines whether mapping cache is current.
        /// </summary>
        /// <returns>True when the condition is satisfied.</returns>
        public bool IsMappingCacheCurrent() => IsMappingCacheCurrent(CoreContext.Current?.Document);

        internal bool IsMappingCacheCurrent(Model? owner)
        {
            // With no target, the cache counts as current only if it was recorded unbound and an
            // archived projection exists. Otherwise the recorded flag is cleared, so later calls
            // return false until it is recorded again.
            if (owner?.FindInstance(TargetBodyGuid) is not Body target)
            {
                var unbound = ArchivedProjection is not null && _mappingRecorded && _mappedTarget is null;
                _mappedTarget = null;
                _mappedShape = null;
                _mappedOptions = null;
                _mappingRecorded = unbound;
                return unbound;
            }
            // The target and shape are compared by reference and shape revision, and the options
            // by value against the snapshots taken at record time.
            if (!ReferenceEquals(target, _mappedTarget) ||
                !ReferenceEquals(target.Shape, _mappedShape) ||
                (target.Shape?.DisplaySignature ?? 0) != _mappedRevision ||
                !Equals(Mapping, _mappedOptions) || !Equals(FaceLayout, _mappedFace) ||
                !Equals(CoatLayout, _mappedCoat) || !Equals(LayoutFrame, _mappedLayoutFrame))
                return false;
            // Center, rotation, height and Z placement are not snapshotted. They are covered by
            // comparing the resulting transform element by element and exactly.
            var pose = GetMappingTransform(target);
            for (int r = 1; r <= 3; r++)
                for (int c = 1; c <= 4; c++)
                    if (!pose.Value(r, c).Equals(_mappedTransform.Value(r, c))) return false;
            return true;
        }

        /// <summary>
        /// Records mapping cache.
        /// </summary>
        public void RecordMappingCache() => RecordMappingCache(CoreContext.Current?.Document);

        /// <summary>
        /// Snapshots are clones, so later edits to the live layouts show up as inequality. With no
        /// target the revision is 0 and the transform is identity. Without includeWorkpieceIdentity
        /// the target body is not looked up and the record is made as for no target, so it counts
        /// as current only while no workpiece is bound.
        /// </summary>
        internal void RecordMappingCache(Model? owner, bool hasProjectedGeometry = true,
            bool includeWorkpieceIdentity = true)
        {
            HasProjectedGeometry = hasProjectedGeometry;
            _mappingRecorded = true;
            _mappedTarget = includeWorkpieceIdentity ? owner?.FindInstance(TargetBodyGuid) as Body : null;
            _mappedShape = _mappedTarget?.Shape;
            _mappedRevision = _mappedShape?.DisplaySignature ?? 0;
            _mappedTransform = _mappedTarget is null ? Trsf.Identity
                : GetMappingTransform(_mappedTarget);
            _mappedOptions = Mapping?.Clone();
            _mappedFace = FaceLayout?.Clone();
            _mappedCoat = CoatLayout?.Clone();
            _mappedLayoutFrame = LayoutFrame?.Clone();
        }

        /// <summary>
        /// Gets mapping transform.
        /// </summary>
        /// <param name="target">Target body.</param>
        /// <returns>Requested value.</returns>
        public Trsf GetMappingTransform(Body target) => GetMappingTransform(target, target.GetTransformation());

        internal Trsf GetMappingTransform(Body target, Trsf targetPose)
        {
            if (!double.IsFinite(CenterX) || !double.IsFinite(CenterY) ||
                !double.IsFinite(Rotation) || !double.IsFinite(WorkHeight) ||
                !Enum.IsDefined(ZAlignment))
                throw new ArgumentException("模型位置无效，请检查中心、角度和高度。");
            var local = targetPose;
            // With no placement, the target pose is returned unchanged and any layout frame is
            // ignored.
            if (CenterX == 0 && CenterY == 0 && Rotation == 0 &&
                WorkHeight == 0 && !UseZAlignment) return local;
            var target2D = Trsf.Identity;
            // && binds before ||. The placement uses a layout when a LayoutFrame exists outside
            // Coat mode, or in Coat mode when a CoatLayout exists.
            bool layoutPlacement = LayoutFrame is not null && Mapping?.Mode != SurfaceMappingMode.Coat ||
                Mapping?.Mode == SurfaceMappingMode.Coat && CoatLayout is not null;
            if (layoutPlacement)
            {
                // Preserve the numerically stable one-division inverse, and only
                // then compose the user's finite absolute placement.
                target2D = Mapping?.Mode == SurfaceMappingMode.Coat
                    ? new SurfaceMappingFrame
                    {
                        FrameToTarget = CoatLayout!.FrameToTarget,
                    }.Resolve(local)
                    : LayoutFrame!.Resolve(local);
                // From here local is the pose expressed in the layout frame. The placement is
                // applied there, and target2D maps it back.
                local = target2D.Inverted().Multiplied(local);
            }
            bool zPlacement = layoutPlacement && UseZAlignment &&
                ZPlacement is { } authoritative && authoritative.Matches(this);
            if (zPlacement && !double.IsFinite(ZPlacement!.HeightInLayout))
                throw new ArgumentException("模型高度无效。");
            // Fast path with no bounds needed. With a stamped Z placement, the Z translation is 0
            // so the layout height is kept. Example: center (5,0), height 2, no alignment gives a
            // translation of (5,0,2).
            if (Rotation == 0 && (!UseZAlignment || zPlacement))
            {
                // User-defined or restamped chart coordinates own the model Z
                // coordinate. Do not derive a per-model ground from its bounds.
                var translation = Trsf.Identity;
                translation.SetTranslation(new Vec(CenterX, CenterY,
                    UseZAlignment ? 0 : WorkHeight));
                return target2D.Multiplied(translation).Multiplied(local);
            }
            using var box = new Bnd_Box();
            // Chart models retain their ordinal target coordinates until their
            // exact mapping transform is known.  Bound the model by the same
            // transform it will use, never by the document target's frame.
            if (!layoutPlacement)
            {
                // The body's own pose reuses its transformed BRep. Any other pose bounds a moved
                // copy.
                if (targetPose.Equals(target.GetTransformation()))
                {
                    BRepBndLib.Add(target.Shape.GetTransformedBRep(), box);
                }
                else using (var location = new TopLoc_Location(targetPose))
                using (var movedTarget = target.Shape.GetBRep().Moved(location))
                {
                    BRepBndLib.Add(movedTarget, box);
                }
            }
            else using (var layoutLocation = new TopLoc_Location(local))
            using (var moved = target.Shape.GetBRep().Moved(layoutLocation))
            {
                // Legacy coat frames could extend just outside the declared
                // authorized face area (for example at sharply curved edges).
                // Keep their historical tolerance envelope; authoritative
                // face layouts use the exact shared shape bounds.
                if (UseZAlignment && !(Mapping?.Mode != SurfaceMappingMode.Coat &&
                    LayoutFrame?.UseLegacyAlignmentBounds == true))
                    BRepBndLib.AddOptimal(moved, box, false, false);
                else BRepBndLib.Add(moved, box);
            }
            // A zero gap keeps min and max at the measured extent, with no added margin.
            box.SetGap(0);
            if (box.IsVoid()) throw new InvalidOperationException("工件模型没有有效范围。");
            double minX = 0, minY = 0, minZ = 0, maxX = 0, maxY = 0, maxZ = 0;
            box.Get(ref minX, ref minY, ref minZ,
                ref maxX, ref maxY, ref maxZ);
            var center = new Pnt((minX + maxX) / 2, (minY + maxY) / 2, (minZ + maxZ) / 2);
            var rotation = Trsf.Identity;
            // Vertical axis through the box center. Rotation is in degrees, so 90 becomes π/2.
            rotation.SetRotation(new Ax1(center, Dir.DZ), Rotation * Math.PI / 180);
            // Ground the rotated ordered part, then apply its external location.
            double zOffset = UseZAlignment ? ZAlignment switch
            {
                EngravingZAlign.Above => minZ,
                EngravingZAlign.Center => (minZ + maxZ) / 2,
                _ => maxZ,
            } : 0;
            var model = Trsf.Identity;
            double modelZ = WorkHeight;
            // The Z alignment grounds the part in its own target coordinates,
            // not in the local mapping plane being evaluated right now. A
            // local layout frame is constant for every placement in that UV
            // chart, so using the target's Z range would reposition the model
            // on the selected face as the selected target pose changes.
            // An initial automatic layout stamps a per-model chart origin;
            // keep that exact height in subsequent reevaluations.
            if (layoutPlacement && UseZAlignment && ZPlacement?.Matches(this) == true)
            {
                if (!double.IsFinite(ZPlacement.HeightInLayout))
                    throw new ArgumentException("模型高度无效。");
                // A stamped chart origin gives a Z translation of 0, so WorkHeight is ignored
                // here.
                modelZ = zOffset;
            }
            model.SetTranslation(new Vec(CenterX, CenterY, modelZ - zOffset));
            // Applied in order: local pose, rotation about the box center, the center and height
            // translation, then back out of the layout frame.
            return target2D.Multiplied(model).Multiplied(rotation).Multiplied(local);
        }

        /// <summary>
        /// Gets whether should render.
        /// </summary>
        public override bool ShouldRender => false;

        /// <summary>
        /// Clones this entry.
        /// </summary>
        /// <returns>Requested value.</returns>
        public override BackingModel Clone() => CloneCore(false);

        /// <inheritdoc />
        protected override BackingModel CloneCore(bool objectEditDraft)
        {
            // Layouts and Mapping are cloned, while ArchivedProjection is shared. Prepared
            // geometry and the mapping cache state are not copied, so the clone's cache is stale
            // until it is recorded.
            var clone = this.CreateCloneTarget<CustomBackingModel>(objectEditDraft);
            clone.TargetBodyGuid = TargetBodyGuid;
            clone.ArchivedProjection = ArchivedProjection;
            clone.FaceLayout = FaceLayout?.Clone();
            clone.CoatLayout = CoatLayout?.Clone();
            clone.LayoutFrame = LayoutFrame?.Clone();
            clone.ZPlacement = ZPlacement?.Clone();
            clone.Mapping = Mapping?.Clone();
            CopyBasePropertiesTo(clone);
            return clone;
        }

        /// <inheritdoc />
        public override TopoDS_Shape? MakeShape(double width, double height, Pnt center2D, Trsf sourceTransform)
        {
            // A missing target throws only when a chart mapping is remembered, which keeps the
            // mapping for a later reselection. Otherwise there is no shape.
            if (CoreContext.Current?.Document?.FindInstance(TargetBodyGuid) is not Body target ||
                target.Shape is null)
            {
                // A missing target disables a remembered mapping until the user
                // explicitly reselects one. Do not erase its provenance.
                if (HasChartMapping)
                    throw new InvalidOperationException("贴图工件已删除，请重新选择模型。");
                return null;
            }
            SurfaceMappingProjector.ValidateTarget(target);
            var prepared = PreparedDocumentGeometry;
            if (prepared is not null)
            {
                // A current entry returns a relocated handle rather than the cached TargetGeometry
                // instance.
                if (prepared.IsCurrent(this, sourceTransform, null))
                    using (var identity = new TopLoc_Location(Trsf.Identity)) return prepared.TargetGeometry.Moved(identity);
                // Disposed here because clearing through the setter does not dispose.
                prepared.Dispose();
                PreparedDocumentGeometry = null;
            }

            // Chart mappings identify a surface UV chart, not an authored 2D
            // footprint.  Apply only the exact chart/placement transforms; never
            // read ground-truth Height/Width/sketch metadata on this path.
            if (FaceLayout is not null)
                return FaceLayout.Resolve(target.Shape);
            // A non-projection mapping uses the untransformed structural BRep. Invalid geometry
            // throws instead of producing nothing.
            if (Mapping is not null)
            {
                var structural = target.Shape.GetBRep();
                if (structural is null || target.Shape.HasErrors)
                    throw new InvalidOperationException("贴图工件几何无效。");
                return structural;
            }
            if (target.Shape.GetTransformedBRep() is null || target.Shape.HasErrors)
            {
                if (Mapping is not null)
                    throw new InvalidOperationException("贴图工件几何无效。");
                return null;
            }
            // The target is placed by the mapping transform and then expressed in source
            // coordinates, through sourceTransform⁻¹ · mappingTransform.
            var inverse = sourceTransform.Inverted();
            var original = target.Shape.GetBRep();
            var mappingTransform = GetMappingTransform(target);
            // Build the projection, including any swaps or flips implied by
            // the target-to-source transform, into a detached shape instead
            // of mutating the target instance in place.  Retaining that
            // as the document target's cached geometry violates its contract
            // and can spuriously flip face bounds/orientation tests.
            using var builder = new BRepBuilderAPI_Transform(original,
                inverse.Multiplied(mappingTransform), true, target.Shape is MeshShape);
            var result = builder.Shape();
            SurfaceMappingEvaluationScope.RegisterOrdinaryTarget(result, this, target,
                original, builder, sourceTransform, mappingTransform);
            return result;
        }
    }
}
