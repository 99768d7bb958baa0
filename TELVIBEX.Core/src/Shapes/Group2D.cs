using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Clipper2Lib;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Topology;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;
namespace TELVIBEX.Core.Shapes
{
    [SerializeType]
    public sealed class Group2D : Shape2D, IResizableShape, IEngravable, IDisplay2DProvider, IPenIndexedDisplay2DProvider
    {
        /// <summary>
        /// Nesting limit checked by ValidateObjectGraph. The root group counts as depth 1, so a
        /// chain of 64 groups passes and a 65th level throws.
        /// </summary>
        private const int MaxGroupDepth = 64;
        /// <summary>
        /// Default entry budget. It is the total number of child entries counted once per distinct
        /// group reachable from this one. ValidateObjectGraph uses it unless a caller passes
        /// another budget or serialization has replaced _GeometryEntryBudget.
        /// </summary>
        public const int MaxGroupEntries = 10000;

        /// <summary>
        /// Distinct child shapes with which this group is currently registered as a dependent.
        /// Reference equality keeps separate but equal-looking shapes apart.
        /// SynchronizeChildDependencies rebuilds the set and Remove empties it.
        /// </summary>
        private readonly HashSet<Shape> _ChildDependencyShapes =
            new HashSet<Shape>(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// For each child shape, the list index and the exact ChildEntry object it occupied at the
        /// last synchronization. OnOperandShapeInvalidated uses this to ignore notifications from a
        /// shape that has since been moved, replaced or dropped from the list.
        /// </summary>
        private readonly Dictionary<Shape, List<(int Slot, ChildEntry Entry)>> _ChildDependencySlots =
            new Dictionary<Shape, List<(int, ChildEntry)>>(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Re-entrancy guard. A nested call reached while the maps are being rebuilt returns at
        /// once instead of starting a second rebuild partway through the first.
        /// </summary>
        private bool _SynchronizingChildDependencies;
        /// <summary>
        /// The flat group BRep kept by FinishSurfaceGroup just before projection onto a 3D backing.
        /// It stays null when no projection applies, and an object edit clears it.
        /// GetSurfacePlanarDrawing rebuilds it on demand.
        /// </summary>
        private TopoDS_Shape _SurfacePlanarDrawing;
        // 复制、序列化与跨文档插入公用同一预算；这里的读作用域写入最终校验值。
        private int _GeometryEntryBudget = MaxGroupEntries;

        public Group2D()
        {
            // Makes sure a config exists before any fill, outline or 3D query reads Engraving.
            // Many members dereference it without a null check.
            Engraving ??= new EngravingConfig();
        }

        /// <summary>
        /// Reconciles the dependent registrations with the current children in three steps. First
        /// it unregisters from shapes that are gone. Then it registers with present shapes that do
        /// not yet list this group. Finally it rebuilds the slot map from scratch. Null entries,
        /// null shapes and the group itself are excluded, so a group placed in its own list never
        /// depends on itself. Example: children [A, B, A] register A and B once each, and the slot
        /// map records A at 0 and 2 and B at 1.
        /// </summary>
        private void SynchronizeChildDependencies()
        {
            if (_SynchronizingChildDependencies)
                return;
            _SynchronizingChildDependencies = true;
            // The finally block clears the guard even if a registration throws. Without it, every
            // later synchronization would be skipped.
            try
            {
                var current = new HashSet<Shape>(
                    _Children.Where(entry => entry?.Shape != null && entry.Shape != this)
                             .Select(entry => entry.Shape),
                    ReferenceEqualityComparer.Instance);
                // ToArray materializes the stale shapes before any RemoveDependent call, so no
                // dependency change happens while _ChildDependencyShapes is still being
                // enumerated.
                foreach (var dependency in _ChildDependencyShapes
                             .Where(shape => !current.Contains(shape)).ToArray())
                    dependency.RemoveDependent(this);
                // GetDependents is checked first so that a group already registered, for example
                // after deserialization or undo, is not added a second time.
                foreach (var dependency in current)
                    if (!dependency.GetDependents().Any(dependent => dependent == this))
                        dependency.AddDependent(this);

                // The shape set and the slot map are replaced wholesale rather than diffed.
                // Indices must match the current list, because a pure reorder changes which
                // invalidations count even though the set of shapes is unchanged.
                _ChildDependencyShapes.Clear();
                _ChildDependencyShapes.UnionWith(current);
                _ChildDependencySlots.Clear();
                for (int i = 0; i < _Children.Count; i++)
                {
                    var entry = _Children[i];
                    if (entry?.Shape == null || entry.Shape == this)
                        continue;
                    if (!_ChildDependencySlots.TryGetValue(entry.Shape, out var slots))
                        _ChildDependencySlots.Add(entry.Shape, slots = []);
                    slots.Add((i, entry));
                }
            }
            finally
            {
                _SynchronizingChildDependencies = false;
            }
        }

        /// <summary>
        /// When IsRuntimeChangeNotification is set, the dependency maps are left alone. Every other
        /// invalidation first resynchronizes, so entries swapped in place are registered before
        /// geometry is rebuilt.
        /// </summary>
        public override void Invalidate()
        {
            if (!IsRuntimeChangeNotification)
                SynchronizeChildDependencies();
            base.Invalidate();
        }

        /// <summary>
        /// A shape found in the slot map is handled entirely here. It invalidates the group only if
        /// at least one recorded slot is still in range, still holds the same ChildEntry object,
        /// and that entry still holds the shape. Example: A was recorded at slot 2 and the list has
        /// shrunk to two entries, so slot 2 is out of range and the notification is dropped.
        /// Operands that are not recorded children, such as a predecessor, go to the base handler.
        /// </summary>
        protected override void OnOperandShapeInvalidated(IShapeOperand operand)
        {
            if (operand is Shape member &&
                _ChildDependencySlots.TryGetValue(member, out var slots))
            {
                // Only react when the member still sits in the recorded slot of this group.
                if (slots.Any(slot => slot.Slot < _Children.Count &&
                                    ReferenceEquals(_Children[slot.Slot], slot.Entry) &&
                                    ReferenceEquals(slot.Entry.Shape, member)))
                    base.Invalidate();
                // A recorded member never reaches the base handler, even when none of its slots is
                // valid any more.
                return;
            }
            base.OnOperandShapeInvalidated(operand);
        }

        /// <summary>
        /// Raising Children always resynchronizes first. This covers callers that mutate the list
        /// in place and then announce it. The resynchronization happens before listeners run.
        /// </summary>
        protected override void RaisePropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (propertyName == nameof(Children))
                SynchronizeChildDependencies();
            base.RaisePropertyChanged(propertyName);
        }

        /// <summary>
        /// Unregisters from every recorded child before the base removal, so a removed group stops
        /// receiving member invalidations. Both maps are emptied to match.
        /// </summary>
        public override void Remove()
        {
            foreach (var child in _ChildDependencyShapes)
                child.RemoveDependent(this);
            _ChildDependencyShapes.Clear();
            _ChildDependencySlots.Clear();
            base.Remove();
        }

        internal override (System.Action Apply, System.Action Rollback)
            PrepareObjectEditDerivedCaches()
        {
            // Apply drops the cached planar drawing, so the next GetSurfacePlanarDrawing
            // rebuilds it. Rollback puts back the drawing captured here. Both run the inherited
            // action first and resynchronize child dependencies last.
            var inherited = base.PrepareObjectEditDerivedCaches();
            // The cached drawing is captured before Apply clears it. Rollback can then restore
            // exactly the pre-edit drawing without a rebuild.
            var surface = _SurfacePlanarDrawing;
            return (() =>
            {
                // Either inherited action may be null; the null-conditional Invoke simply skips
                // it.
                inherited.Item1?.Invoke();
                _SurfacePlanarDrawing = null;
                SynchronizeChildDependencies();
            }, () =>
            {
                inherited.Item2?.Invoke();
                _SurfacePlanarDrawing = surface;
                SynchronizeChildDependencies();
            });
        }

        /// <summary>
        /// Returns the flat drawing recorded by the last FinishSurfaceGroup. If the shape has a
        /// BRep without errors but nothing is cached, Make runs once to produce it. If afterwards
        /// there is still no BRep, errors are flagged, or no drawing was recorded, the method
        /// throws SurfaceMappingException instead of returning null. No drawing is recorded when 3D
        /// is off or the backing is a slope or cylinder model.
        /// </summary>
        internal TopoDS_Shape GetSurfacePlanarDrawing()
        {
            if (GetBRep() != null && !HasErrors && _SurfacePlanarDrawing == null)
                Make(MakeFlags.None);
            if (GetBRep() == null || HasErrors || _SurfacePlanarDrawing == null)
                throw new SurfaceMappingException("群组曲面映射失败，请检查模型与图案位置。");
            return _SurfacePlanarDrawing;
        }

        /// <summary>
        /// Produces the unprojected fill source for chart-mapped custom backings. It clones this
        /// group through ExistingGeometryClone, clears the clone's surface mapping for a planar
        /// build, and copies the ordered stage runtime from this config so the clone hatches the
        /// same way. MakeInternal reads the clone's BRep and projects it itself.
        /// </summary>
        internal Group2D CreatePlanarSurfaceFillSource()
        {
            var clone = (Group2D)ExistingGeometryClone.Create(this, out _);
            SurfaceCoatPreparation.ClearMappingForPlanarSource(clone, false);
            clone.Engraving.CopyOrderedStageRuntimeFrom(Engraving);
            return clone;
        }

        /// <summary>
        /// Builds a backing workpiece sized like the one in FinishSurfaceGroup. The flat drawing's
        /// bounding box is padded by 4 in X and Y (2 per side) and centred on the box centre at Z
        /// 0, under the body transform. Example: a drawing spanning X 10..30 and Y 0..5 gives a 24
        /// × 9 workpiece centred at (20, 2.5, 0). A void box returns null. A missing drawing throws
        /// through GetSurfacePlanarDrawing.
        /// </summary>
        internal TopoDS_Shape CreateStandardProjectionSurface()
        {
            var source = GetSurfacePlanarDrawing();
            using var bounds = new Bnd_Box();
            BRepBndLib.Add(source, bounds);
            if (bounds.IsVoid())
                return null;
            double minX = 0.0, minY = 0.0, minZ = 0.0, maxX = 0.0, maxY = 0.0, maxZ = 0.0;
            bounds.Get(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
            var transform = Body?.GetTransformation() ?? Trsf.Identity;
            return Engraving.Model3D.MakeShape(maxX - minX + 4.0, maxY - minY + 4.0,
                new Pnt((minX + maxX) / 2.0, (minY + maxY) / 2.0, 0.0), transform);
        }

        /// <summary>
        /// Final step of every successful MakeInternal path, and it always clears the planar cache
        /// first. A projection happens only when 3D is enabled with a backing that is neither a
        /// SlopeModel nor a CylinderModel. In that case the flat BRep is kept as the planar
        /// drawing, a padded workpiece is built around its bounds, and BRep is replaced by the
        /// projection. In every other case the flat BRep goes straight to the base MakeInternal.
        /// </summary>
        private bool FinishSurfaceGroup(MakeFlags flags)
        {
            _SurfacePlanarDrawing = null;
            if (Engraving is { Enable3D: true, Model3D: { } backing } &&
                backing is not SlopeModel and not CylinderModel)
            {
                var activeBacking = Engraving.Model3D;
                _SurfacePlanarDrawing = BRep;
                using var bounds = new Bnd_Box();
                BRepBndLib.Add(BRep, bounds);
                // An empty drawing has no box to size a workpiece. A custom backing still records
                // its mapping cache without workpiece identity, and the empty flat BRep is passed
                // on unprojected.
                if (bounds.IsVoid())
                {
                    if (activeBacking is CustomBackingModel noPlacementEmpty)
                        noPlacementEmpty.RecordMappingCache(
                            CoreContext.Current?.Document, includeWorkpieceIdentity: false);
                    return base.MakeInternal(flags);
                }

                double minX = 0.0, minY = 0.0, minZ = 0.0, maxX = 0.0, maxY = 0.0, maxZ = 0.0;
                bounds.Get(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ);
                var transform = Body?.GetTransformation() ?? Trsf.Identity;
                // The +4 pads the workpiece by 2 on each side of the drawing. Its centre is the
                // box centre at Z 0, so workpiece and drawing share the local frame that the body
                // transform then places.
                var workpiece = activeBacking.MakeShape(
                    maxX - minX + 4, maxY - minY + 4, new Pnt((minX + maxX) / 2, (minY + maxY) / 2, 0), transform);
                if (workpiece == null || workpiece.IsNull())
                    throw new SurfaceMappingException("找不到群组贴图工件。");
                // ProjectForEngraving maps the flat BRep onto the workpiece surface. A null or
                // null-shape result aborts the make with SurfaceMappingException instead of
                // leaving an empty BRep.
                BRep = ProjectionHelper.ProjectForEngraving(
                    workpiece, BRep, Engraving, transform);
                if (BRep == null || BRep.IsNull())
                    throw new SurfaceMappingException("群组未生成有效曲面图案。");

                // Rendered backings are added to the mapped result as one compound.
                if (activeBacking is not CustomBackingModel && activeBacking.ShouldRender)
                {
                    // The compound holds the projected pattern first and the workpiece second.
                    // Custom backings skip this step, so for them only the mapped pattern becomes
                    // the BRep.
                    using var compoundBuilder = new BRep_Builder();
                    TopoDS_Shape resultCompound = new TopoDS_Compound();
                    compoundBuilder.MakeCompound((TopoDS_Compound)resultCompound);
                    compoundBuilder.Add(resultCompound, BRep);
                    compoundBuilder.Add(resultCompound, workpiece);
                    BRep = resultCompound;
                }
            }

            return base.MakeInternal(flags);
        }

        /// <summary>
        /// Replacement source size recorded by one of the CaptureReplacementSourceDimensions
        /// overloads before the group enters a document. Zero means nothing has been captured yet.
        /// Once both values are positive they are never overwritten.
        /// </summary>
        [SerializeMember]
        public double ReplacementSourceWidth { get; private set; }

        [SerializeMember]
        public double ReplacementSourceHeight { get; private set; }

        /// <summary>
        /// Records the group's scaled lightweight bounds as the replacement source size. It throws
        /// if the group or its body already belongs to a document. It returns early once both
        /// values are positive, and leaves them untouched when bounds are unavailable, non-finite,
        /// or empty in either axis. Example: lightweight bounds X −5..15 and Y 0..8 store 20 × 8.
        /// </summary>
        public void CaptureReplacementSourceDimensions()
        {
            if (OwnerDocument != null || Body?.OwnerDocument != null)
                throw new InvalidOperationException("Replacement source dimensions must be captured before insertion.");
            if (ReplacementSourceWidth > 0.0 && ReplacementSourceHeight > 0.0)
                return;
            if (TryGetLightweightLocalBounds(out double minX, out double minY, out double maxX, out double maxY) &&
                double.IsFinite(maxX - minX) && double.IsFinite(maxY - minY) &&
                maxX > minX && maxY > minY)
            {
                ReplacementSourceWidth = maxX - minX;
                ReplacementSourceHeight = maxY - minY;
            }
        }

        /// <summary>
        /// Runs the depth, cycle and entry-budget checks of ValidateObjectGraph with the current
        /// budget. Any violation surfaces as InvalidDataException, and the entry count is
        /// discarded.
        /// </summary>
        public void ValidateReplacementGeometryStructure()
        {
            ValidateObjectGraph();
        }

        /// <summary>
        /// Same before-insertion rule as the parameterless overload, but the caller supplies the
        /// sizes. Non-finite or negative values throw, values already captured are kept, and a zero
        /// in either axis records nothing.
        /// </summary>
        public void CaptureReplacementSourceDimensions(double width, double height)
        {
            if (OwnerDocument != null || Body?.OwnerDocument != null)
                throw new InvalidOperationException("Replacement source dimensions must be captured before insertion.");
            if (!double.IsFinite(width) || !double.IsFinite(height) || width < 0.0 || height < 0.0)
                throw new ArgumentOutOfRangeException(nameof(width));
            if (ReplacementSourceWidth > 0.0 && ReplacementSourceHeight > 0.0)
                return;
            if (width > 0.0 && height > 0.0)
            {
                ReplacementSourceWidth = width;
                ReplacementSourceHeight = height;
            }
        }

        /// <summary>
        /// Sets the group scale on a group not yet in a document, writing fields directly without
        /// undo records. It validates the graph, then forbids growing either axis beyond its
        /// current absolute scale when any reachable shape is a vector union object. It then
        /// recomputes the unscaled base size from every child's lightweight vertices and derives
        /// Width and Height. A child without a shape or without lightweight bounds, or any scaled
        /// bound that is not finite, throws before a field changes.
        /// </summary>
        public void SetDetachedReplacementScale(double scaleX, double scaleY)
        {
            if (OwnerDocument != null || Body?.OwnerDocument != null)
                throw new InvalidOperationException("Replacement scale must be prepared before insertion.");
            if (!double.IsFinite(scaleX) || !double.IsFinite(scaleY) || scaleX < 0.0 || scaleY < 0.0)
                throw new ArgumentOutOfRangeException(nameof(scaleX), "Replacement scales must be finite and nonnegative.");
            ValidateObjectGraph();
            // The 1.000000001 factor allows rounding noise only. Example: with _ScaleX 2, a
            // request of 2.0000000019 passes, while 2.1 throws when a union is present. Shrinking
            // always passes this check.
            if (InspectReplacementScaleTree(this) &&
                (scaleX > Math.Abs(_ScaleX) * 1.000000001 || scaleY > Math.Abs(_ScaleY) * 1.000000001))
                throw new InvalidOperationException(
                    Tr.T("Replace_VectorUnionExpansionUnsupported"));
            // Sentinel extremes so that the first placed vertex replaces them. hasBounds separates
            // real bounds from the untouched sentinels.
            const double invalidLowerBound = double.MaxValue;
            const double invalidUpperBound = double.MinValue;
            double minX = invalidLowerBound, maxX = invalidUpperBound,
                   minY = invalidLowerBound, maxY = invalidUpperBound;
            bool hasBounds = false;
            foreach (var entry in _Children)
            {
                if (entry?.Shape == null || !_TryGetLightweightVertices(entry.Shape, out var xs, out var ys))
                    throw new InvalidOperationException("Replacement geometry has no supported bounds.");
                _AddChildEntryBounds(entry, xs, ys, ref minX, ref minY, ref maxX, ref maxY, ref hasBounds);
            }
            double width = maxX - minX, height = maxY - minY;
            // Checks the base extent and every product with the new scale. A scale that would
            // overflow the scaled bounds is rejected rather than producing infinite dimensions.
            if (!hasBounds || !double.IsFinite(width) || !double.IsFinite(height) ||
                !double.IsFinite(minX * scaleX) || !double.IsFinite(maxX * scaleX) ||
                !double.IsFinite(minY * scaleY) || !double.IsFinite(maxY * scaleY) ||
                !double.IsFinite(width * scaleX) || !double.IsFinite(height * scaleY))
                throw new ArgumentOutOfRangeException(nameof(scaleX), "Replacement scale produces invalid bounds.");
            // The base size is floored at 0.001, so later divisions by the base in SetDimensions
            // and SetDimensionsSigned never see zero.
            _BaseWidth = Math.Max(width, 0.001);
            _BaseHeight = Math.Max(height, 0.001);
            _ScaleX = scaleX;
            _ScaleY = scaleY;
            _Width = _BaseWidth * scaleX;
            _Height = _BaseHeight * scaleY;
            // The fields were written directly, so after invalidation each dependent property,
            // including the private base sizes, is announced explicitly.
            Invalidate();
            RaisePropertyChanged(nameof(ScaleX));
            RaisePropertyChanged(nameof(ScaleY));
            RaisePropertyChanged(nameof(BaseWidth));
            RaisePropertyChanged(nameof(BaseHeight));
            RaisePropertyChanged(nameof(Width));
            RaisePropertyChanged(nameof(Height));
        }

        /// <summary>
        /// Iterative post-order walk over everything reachable from root through group children,
        /// matrix and ring array sources, and predecessors. It returns true when any reachable
        /// shape is a PathCurve flagged as a vector union object. Each shape is pushed once for
        /// expansion and once for completion. The active set holds shapes on the current path, and
        /// the unions map memoizes finished shapes, so shared sub-trees are expanded once.
        /// Completing a group also validates the coordinates of each of its entries.
        /// </summary>
        private static bool InspectReplacementScaleTree(Shape root)
        {
            var unions = new Dictionary<Shape, bool>(ReferenceEqualityComparer.Instance);
            bool HasUnion(Shape shape) => shape is not null && unions.TryGetValue(shape, out var value) && value;
            var active = new HashSet<Shape>(ReferenceEqualityComparer.Instance);
            var tasks = new Stack<(Shape Shape, bool Complete)>();
            tasks.Push((root, false));
            while (tasks.Count > 0)
            {
                var task = tasks.Pop();
                var shape = task.Shape;
                if (shape is null)
                    continue;
                if (task.Complete)
                {
                    // A shape's result combines its own flag with the memoized results of
                    // everything it references. Post-order guarantees those references completed
                    // earlier. ValidateReplacementEntryCoordinates has already rejected null child
                    // shapes.
                    bool union = shape is PathCurve { IsVectorUnionObject: true };
                    if (shape is Group2D complexChildParent)
                    {
                        foreach (var entry in complexChildParent.Children)
                        {
                            ValidateReplacementEntryCoordinates(entry);
                            union |= HasUnion(entry.Shape);
                        }
                    }
                    if (shape is MatrixArrayShape completedMatrixArray)
                        union |= HasUnion(completedMatrixArray.SourceShape);
                    if (shape is RingArrayShape completedRingArray)
                        union |= HasUnion(completedRingArray.SourceShape);
                    if (shape.Predecessor is Shape predecessor)
                        union |= HasUnion(predecessor);
                    active.Remove(shape);
                    unions[shape] = union;
                    continue;
                }
                else if (unions.ContainsKey(shape))
                    continue;

                // active.Add fails only for a shape still on the current path, that is, a shape
                // reachable from itself.
                if (!active.Add(shape))
                    throw new InvalidOperationException("Replacement geometry contains a cycle.");
                tasks.Push((shape, true));
                if (shape.Predecessor is Shape oldPredecessor)
                    tasks.Push((oldPredecessor, false));
                if (shape is MatrixArrayShape matrixArray)
                    tasks.Push((matrixArray.SourceShape, false));
                if (shape is RingArrayShape ringArray)
                    tasks.Push((ringArray.SourceShape, false));
                if (shape is Group2D group)
                {
                    group.ValidateObjectGraph();
                    // Children are pushed in reverse so the stack expands them in list order.
                    for (int i = group.Children.Count - 1; i >= 0; i--)
                        tasks.Push((group.Children[i]?.Shape, false));
                }
            }
            return HasUnion(root);
        }

        /// <summary>
        /// Throws unless the entry has a shape, finite offset, rotation and skew, lightweight
        /// vertices of equal non-zero length, and finite skew tangents. Every vertex must also stay
        /// finite after the full placement: mirror, skew, rotation, then offset. Example: a vertex
        /// at 1e300 with a skew tangent of 1e10 overflows the sheared coordinate to infinity and
        /// throws.
        /// </summary>
        private static void ValidateReplacementEntryCoordinates(ChildEntry entry)
        {
            if (entry?.Shape == null || !double.IsFinite(entry.OffsetX) ||
                !double.IsFinite(entry.OffsetY) || !double.IsFinite(entry.Rotation) ||
                !double.IsFinite(entry.SkewX) || !double.IsFinite(entry.SkewY) ||
                !_TryGetLightweightVertices(entry.Shape, out var xs, out var ys) ||
                xs == null || ys == null || xs.Length == 0 || xs.Length != ys.Length)
                throw new InvalidOperationException("Replacement geometry contains invalid coordinates.");

            double c = Math.Cos(entry.Rotation);
            double s = Math.Sin(entry.Rotation);
            double e = Math.Tan(entry.SkewX);
            double f = Math.Tan(entry.SkewY);
            if (!double.IsFinite(e) || !double.IsFinite(f))
                throw new InvalidOperationException("Replacement geometry contains an invalid skew.");
            double mx = entry.MirrorX ? -1 : 1;
            double my = entry.MirrorY ? -1 : 1;
            for (int i = 0; i < xs.Length; i++)
            {
                double x = xs[i], y = ys[i];
                // Same mirror-then-shear-then-rotate order as _CreateChildTransform, without the
                // group scale, so these checks match the coordinates the geometry will actually
                // use.
                double sx = mx * x + e * my * y;
                double sy = f * mx * x + my * y;
                double tx = sx * c - sy * s;
                double ty = sx * s + sy * c;
                double px = entry.OffsetX + tx;
                double py = entry.OffsetY + ty;
                if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(sx) ||
                    !double.IsFinite(sy) || !double.IsFinite(tx) || !double.IsFinite(ty) ||
                    !double.IsFinite(px) || !double.IsFinite(py))
                    throw new InvalidOperationException("Replacement geometry contains invalid transformed coordinates.");
            }
        }

        /// <summary>
        /// Assigning a different list object records undo, replaces null with an empty list,
        /// rebinds every child (recursively through nested groups) to this body, invalidates and
        /// notifies. Assigning the same reference does nothing. In-place edits are therefore not
        /// seen here; the mutating methods of this class call SaveChildrenUndo and Invalidate
        /// themselves.
        /// </summary>
        [SerializeMember]
        public List<ChildEntry> Children
        {
            get => _Children;
            set
            {
                if (!ReferenceEquals(_Children, value))
                {
                    SaveUndo(nameof(Children));
                    _Children = value ?? [];
                    if (Body != null)
                        UpdateChildBodies(Body);
                    Invalidate();
                    RaisePropertyChanged(nameof(Children));
                }
            }
        }

        /// <summary>
        /// Ordered child list. Positions matter, because SelectedChildIndex, the dependency slot
        /// map and captured placement frames all refer to entries by index.
        /// </summary>
        private List<ChildEntry> _Children = [];

        /// <summary>返回群组按文档顺序展开后的叶子图形。</summary>
        public IEnumerable<Shape2D> EnumerateLeafShapes() => EnumerateLeafShapes([]);

        /// <summary>
        /// Walks depth-first in list order and descends into nested groups. A group already on the
        /// current path yields nothing, which stops cyclic graphs. The group is removed from
        /// visited on exit, so a nested group listed twice yields its leaves twice.
        /// </summary>
        private IEnumerable<Shape2D> EnumerateLeafShapes(HashSet<Group2D> visited)
        {
            if (!visited.Add(this))
                yield break;
            foreach (var entry in _Children ?? Enumerable.Empty<ChildEntry>())
            {
                if (entry?.Shape is Group2D nested)
                {
                    foreach (var child in nested.EnumerateLeafShapes(visited))
                        yield return child;
                }
                else if (entry?.Shape != null)
                    yield return entry.Shape;
            }
            visited.Remove(this);
        }

        /// <summary>只有全部叶子共享同一笔值时才返回该值。</summary>
        public bool TryGetUniformChildPenNumber(out int penNumber) =>
            TryGetUniformChildPenNumber([], out penNumber);

        /// <summary>
        /// A nested group without its own fill and with at least one child contributes its own
        /// uniform pen, found recursively. Any other non-null shape, including an empty or
        /// self-filled nested group, contributes its entry's PenNumber. The first mismatch, or a
        /// cycle, returns false. Example: two entries with pen 2 plus a nested group whose leaves
        /// all use pen 2 give true and 2. A group with no shapes returns false with −1.
        /// </summary>
        private bool TryGetUniformChildPenNumber(HashSet<Group2D> visited, out int penNumber)
        {
            penNumber = -1;
            if (!visited.Add(this))
                return false;
            bool found = false;
            foreach (var entry in _Children ?? Enumerable.Empty<ChildEntry>())
            {
                if (entry?.Shape is Group2D nested && !nested._HasOwnFill() && nested._Children.Count > 0)
                {
                    if (!nested.TryGetUniformChildPenNumber(visited, out int nestedPen))
                        return false;
                    if (!found)
                    {
                        penNumber = nestedPen;
                        found = true;
                    }
                    else if (penNumber != nestedPen)
                        return false;
                }
                else if (entry?.Shape != null)
                {
                    if (!found)
                    {
                        penNumber = entry.PenNumber;
                        found = true;
                    }
                    else if (penNumber != entry.PenNumber)
                        return false;
                }
            }
            visited.Remove(this);
            return found;
        }

        /// <summary>将群组内所有叶子切换到同一笔；不改变组合几何、位置或输出顺序。</summary>
        public void SetAllChildPenNumbers(int penNumber) =>
            SetAllChildPenNumbers(penNumber, []);

        /// <summary>
        /// Records one children snapshot in each group it reaches. It sets the pen on every entry
        /// with a shape, including entries that hold nested groups, recurses into those groups, and
        /// invalidates each group. visited stops cycles but is cleared on exit, so a nested group
        /// referenced twice is updated twice.
        /// </summary>
        private void SetAllChildPenNumbers(int penNumber, HashSet<Group2D> visited)
        {
            if (!visited.Add(this))
                return;
            SaveChildrenUndo();
            foreach (var entry in _Children ?? Enumerable.Empty<ChildEntry>())
            {
                if (entry?.Shape == null)
                    continue;
                entry.PenNumber = penNumber;
                if (entry.Shape is Group2D nested)
                    nested.SetAllChildPenNumbers(penNumber, visited);
            }
            Invalidate();
            visited.Remove(this);
        }

        /// <summary>
        /// Follows SelectedChildIndex down through nested groups and returns the deepest selected
        /// entry with the group that owns it. Descent stops at the first entry whose shape is not a
        /// group or whose own selection is out of range, and that entry is returned. Example: the
        /// root selects 1, and the group at index 1 selects −1, so the result is the root and its
        /// entry 1. An invalid root selection, or a group repeating on the path, gives false with
        /// both outputs null.
        /// </summary>
        public bool TryGetSelectedChild(out Group2D ownerGroup, out ChildEntry entry)
        {
            ownerGroup = null;
            entry = null;
            var group = this;
            var visited = new HashSet<Group2D>();
            while (group.SelectedChildIndex >= 0 &&
                   group.SelectedChildIndex < group._Children.Count && visited.Add(group))
            {
                ownerGroup = group;
                entry = group._Children[group.SelectedChildIndex];
                if (entry?.Shape is Group2D child &&
                    child.SelectedChildIndex >= 0 &&
                    child.SelectedChildIndex < child._Children.Count)
                    group = child;
                else
                    return entry != null;
            }
            ownerGroup = null;
            entry = null;
            return false;
        }

        /// <summary>保存当前列表引用的快照作为一个可撤销动作；子条目本身不重复独立快照。</summary>
        public void SaveChildrenUndo()
        {
            // Each entry is copied field by field into a new ChildEntry that shares the same
            // shape. Later edits to live entries therefore leave the snapshot intact, while the
            // shapes themselves are not duplicated. The copy is stored as the undo value for
            // Children.
            var snapshot = _Children.Select(e => new ChildEntry
            {
                Name = e.Name,
                PenNumber = e.PenNumber,
                OffsetX = e.OffsetX,
                OffsetY = e.OffsetY,
                Z = e.Z,
                Rotation = e.Rotation,
                SkewX = e.SkewX,
                SkewY = e.SkewY,
                MirrorX = e.MirrorX,
                MirrorY = e.MirrorY,
                Shape = e.Shape
            }).ToList();
            SaveUndo(nameof(Children), snapshot);
        }

        /// <summary>
        /// Stored as given, without a range check; every reader treats a value outside 0..Count−1
        /// as no selection. The notification is raised even when the value is unchanged.
        /// </summary>
        public int SelectedChildIndex
        {
            get => _SelectedChildIndex;
            set
            {
                _SelectedChildIndex = value;
                RaisePropertyChanged(nameof(SelectedChildIndex));
            }
        }

        private int _SelectedChildIndex = -1;

        /// <summary>
        /// Scaled width. The private setter notifies only on changes above 1e-10. Most code writes
        /// _Width directly and raises Width itself.
        /// </summary>
        public double Width
        {
            get => _Width;
            private set
            {
                if (Math.Abs(_Width - value) > 1e-10)
                {
                    _Width = value;
                    RaisePropertyChanged(nameof(Width));
                }
            }
        }

        public double Height
        {
            get => _Height;
            private set
            {
                if (Math.Abs(_Height - value) > 1e-10)
                {
                    _Height = value;
                    RaisePropertyChanged(nameof(Height));
                }
            }
        }

        /// <summary>
        /// These follow the rule base size times absolute group scale. OnAfterUndo, OnDeserialized,
        /// SetScaleCommitted and RecalculateBounds all recompute them that way.
        /// </summary>
        private double _Width = 1.0;
        private double _Height = 1.0;
        /// <summary>
        /// Group-level engraving configuration. When it has an enabled fill, the group is hatched
        /// as one combined shape instead of child by child, and display outlines and hatches follow
        /// that choice.
        /// </summary>
        [SerializeMember]
        public EngravingConfig Engraving
        {
            get; set;
        } = new EngravingConfig();

        /// <summary>
        /// Group scale on X, applied after each child's placement; a negative value mirrors the
        /// whole group. The private setter records undo and invalidates only on changes above
        /// 1e-10. BakeScale drives it on nested groups.
        /// </summary>
        [SerializeMember]
        public double ScaleX
        {
            get => _ScaleX;
            private set
            {
                if (Math.Abs(_ScaleX - value) > 1e-10)
                {
                    SaveUndo(nameof(ScaleX));
                    _ScaleX = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(ScaleX));
                }
            }
        }
        [SerializeMember]
        public double ScaleY
        {
            get => _ScaleY;
            private set
            {
                if (Math.Abs(_ScaleY - value) > 1e-10)
                {
                    SaveUndo(nameof(ScaleY));
                    _ScaleY = value;
                    Invalidate();
                    RaisePropertyChanged(nameof(ScaleY));
                }
            }
        }
        private double _ScaleX = 1.0;
        private double _ScaleY = 1.0;

        /// <summary>
        /// Unscaled width of the placed children's extent. The private setter records undo but
        /// neither invalidates nor notifies, so callers update Width afterwards.
        /// </summary>
        [SerializeMember]
        private double BaseWidth
        {
            get => _BaseWidth;
            set
            {
                if (Math.Abs(_BaseWidth - value) > 1e-10)
                { SaveUndo(nameof(BaseWidth)); _BaseWidth = value; }
            }
        }
        [SerializeMember]
        private double BaseHeight
        {
            get => _BaseHeight;
            set
            {
                if (Math.Abs(_BaseHeight - value) > 1e-10)
                { SaveUndo(nameof(BaseHeight)); _BaseHeight = value; }
            }
        }
        private double _BaseWidth = 1.0;
        private double _BaseHeight = 1.0;

        /// <summary>
        /// True when the body holds a different shape, which means this group lives inside another
        /// group's entry and shares that body. BakeNegativeScale then leaves the body position
        /// untouched.
        /// </summary>
        private bool IsNested => Body != null && Body.Shape != this;
        /// <summary>
        /// Placement of one child inside a group. The child's local geometry is mirrored by MirrorX
        /// and MirrorY, sheared by the tangents of SkewX and SkewY, rotated by Rotation radians
        /// about the local origin, and finally offset. Z is kept but the 2D matrix ignores it.
        /// PenNumber is the fallback pen for displays that supply none.
        /// </summary>
        [SerializeTypeAttribute]
        public class ChildEntry
        {
            [SerializeMember]
            public string Name
            {
                get; set;
            }
            [SerializeMember]
            public int PenNumber
            {
                get; set;
            }
            [SerializeMember]
            public double OffsetX
            {
                get; set;
            }
            [SerializeMember]
            public double OffsetY
            {
                get; set;
            }
            [SerializeMember]
            public double Z
            {
                get; set;
            }
            [SerializeMember]
            public double Rotation
            {
                get; set;
            }
            private double _SkewX, _SkewY;
            [SerializeMember]
            public double SkewX
            {
                get => _SkewX;
                set
                {
                    // Changes within 1e-12 are ignored. A nonzero skew is refused with a warning
                    // when the current shape contains a vector union object, while setting the
                    // skew back to zero is always accepted. The check reads _Shape, so the result
                    // depends on whether Shape was assigned first.
                    if (Math.Abs(value - _SkewX) <= 1e-12) return;
                    if (Math.Abs(value) > 1e-12 &&
                        VectorUnionTransformGuard.ContainsVectorUnionObject(_Shape))
                    {
                        VectorUnionTransformGuard.Warn();
                        return;
                    }
                    _SkewX = value;
                }
            }
            [SerializeMember]
            public double SkewY
            {
                get => _SkewY;
                set
                {
                    if (Math.Abs(value - _SkewY) <= 1e-12) return;
                    if (Math.Abs(value) > 1e-12 &&
                        VectorUnionTransformGuard.ContainsVectorUnionObject(_Shape))
                    {
                        VectorUnionTransformGuard.Warn();
                        return;
                    }
                    _SkewY = value;
                }
            }
            [SerializeMember]
            public bool MirrorX
            {
                get; set;
            }
            [SerializeMember]
            public bool MirrorY
            {
                get; set;
            }
            /// <summary>
            /// Backing field, so the skew setters can inspect the current shape. Assigning Shape
            /// does no validation or registration; the owning group's next synchronization picks up
            /// the change.
            /// </summary>
            private Shape2D _Shape;
            [SerializeMember]
            public Shape2D Shape
            {
                get => _Shape;
                set => _Shape = value;
            }
        }

        /// <summary>
        /// After the base restores the fields, children are rebound to this body, because restored
        /// entries can hold shapes carrying another Body. Width and Height are then rebuilt from
        /// the restored base size and absolute scale and announced.
        /// </summary>
        public override void OnAfterUndo()
        {
            base.OnAfterUndo();
            if (Body != null)
                UpdateChildBodies(Body);
            _Width = _BaseWidth * Math.Abs(_ScaleX);
            _Height = _BaseHeight * Math.Abs(_ScaleY);
            RaisePropertyChanged(nameof(Width));
            RaisePropertyChanged(nameof(Height));
        }

        /// <summary>
        /// Chooses the budget before writing. A GroupBudget in the context that is not reading
        /// captures this group. Otherwise, outside undo-edit scope, the graph is validated with no
        /// entry limit and the stored budget is lifted to int.MaxValue. Undo-edit serialization
        /// validates against MaxGroupEntries. Depth and cycle checks run on both validating paths.
        /// </summary>
        public override void OnBeginSerializing(SerializationContext context)
        {
            var capture = context?.GetInstance<ExistingGeometryClone.GroupBudget>();
            if (capture is { Reading: false })
                capture.Capture(this);
            else if (context is not { Scope: SerializationScope.UndoEdit })
            {
                ValidateObjectGraph(int.MaxValue);
                _GeometryEntryBudget = int.MaxValue;
            }
            else
                ValidateObjectGraph(MaxGroupEntries);
            base.OnBeginSerializing(context);
        }

        /// <summary>
        /// After reading, the budget comes from a reading GroupBudget, or is lifted to int.MaxValue
        /// outside undo-edit scope, or is kept for undo edits. The graph is then validated against
        /// it. Children are bound to this body, with nested groups handled recursively,
        /// dependencies are registered, and Width and Height are rebuilt without notifications.
        /// </summary>
        public override void OnDeserialized(SerializationContext context)
        {
            base.OnDeserialized(context);
            var capture = context?.GetInstance<ExistingGeometryClone.GroupBudget>();
            if (capture is { Reading: true })
                _GeometryEntryBudget = capture.Entries;
            else if (context is not { Scope: SerializationScope.UndoEdit })
            {
                ValidateObjectGraph(int.MaxValue);
                _GeometryEntryBudget = int.MaxValue;
            }
            ValidateObjectGraph();

            if (Body != null)
            {
                foreach (var entry in _Children)
                {
                    if (entry.Shape is { } child)
                    {
                        child.Body = Body;
                        if (child is Group2D nestedGroup)
                            nestedGroup.UpdateChildBodies(Body);
                    }
                }
            }
            SynchronizeChildDependencies();
            _Width = _BaseWidth * Math.Abs(_ScaleX);
            _Height = _BaseHeight * Math.Abs(_ScaleY);
        }

        /// <summary>
        /// Iterative depth-first walk over nested groups that returns the total entry count. It
        /// throws InvalidDataException in three cases: depth exceeds MaxGroupDepth, a group is
        /// reached again while still open (state 1, a cycle), or the running count exceeds the
        /// budget. The budget is the argument, else _GeometryEntryBudget. Finished groups (state 2)
        /// are skipped, so a shared nested group is counted once. Example: a root with 3 entries,
        /// one of them a group with 2 entries, returns 5.
        /// </summary>
        internal int ValidateObjectGraph(int? entryBudget = null)
        {
            var state = new Dictionary<Group2D, byte>();
            var stack = new Stack<(Group2D Group, bool Exit, int Depth)>();
            int entries = 0;
            stack.Push((this, false, 1));
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                if (current.Exit)
                {
                    state[current.Group] = 2;
                    continue;
                }

                if (current.Depth > MaxGroupDepth)
                    throw new InvalidDataException(
                        $"Group nesting exceeds the limit of {MaxGroupDepth}.");
                if (state.TryGetValue(current.Group, out byte groupState))
                {
                    if (groupState == 1)
                        throw new InvalidDataException(
                            "A cyclic Group2D object graph is not allowed.");
                    continue;
                }
                state[current.Group] = 1;
                // The exit marker is pushed beneath the children so it pops only after all of
                // them, marking the group finished.
                stack.Push((current.Group, true, current.Depth));

                var children = current.Group._Children ?? [];
                // checked turns an int overflow of the running total into OverflowException
                // instead of wrapping to a small number that would pass the budget.
                entries = checked(entries + children.Count);
                if (entries > (entryBudget ?? _GeometryEntryBudget))
                    throw new InvalidDataException(
                        $"Group entries exceed the limit of {entryBudget ?? _GeometryEntryBudget}.");
                for (int i = children.Count - 1; i >= 0; i--)
                    if (children[i]?.Shape is Group2D child)
                        stack.Push((child, false, current.Depth + 1));
            }
            return entries;
        }

        public override ShapeType ShapeType => ShapeType.Sketch;

        /// <summary>
        /// Builds the group BRep, and an empty child list fails. With its own fill and a
        /// chart-mapped custom backing, the fill comes from a planar clone. With its own fill and
        /// no child needing native postprocessing, all leaf contours are merged and hatched as one
        /// shape. In every remaining case, including own fill with such a child, each child's BRep
        /// is placed into one compound. Each successful path ends in FinishSurfaceGroup.
        /// </summary>
        protected override bool MakeInternal(MakeFlags flags)
        {
            // Normalize dependency bookkeeping before choosing fill or compound paths.
            SynchronizeChildDependencies();

            if (_Children.Count == 0)
                return false;

            if (_HasOwnFill())
            {
                // Only chart-mapped custom backings need the planar fill source.
                if (Engraving is { Enable3D: true, Model3D: CustomBackingModel
                          { HasChartMapping: true } })
                {
                    var sourceClone = CreatePlanarSurfaceFillSource();
                    using var rawSource = sourceClone.GetBRep();
                    if (rawSource == null || rawSource.IsNull() || sourceClone.HasErrors)
                        throw new SurfaceMappingException("无法生成群组的原始填充。");
                    BRep = rawSource.Moved(new TopLoc_Location(Trsf.Identity));
                    return FinishSurfaceGroup(flags);
                }

                if (HasNativeChildPostprocessing())
                {
                    // Children with their own postprocessing keep the per-child compound below.
                }
                else
                {
                // Validation runs before the combined build because CreatePlacedContours recurses
                // through nested groups with no cycle or depth check of its own.
                ValidateObjectGraph();
                using TopoDS_Shape contourCompound = CreateCombinedFillContours(this);
                if (contourCompound == null || contourCompound.IsNull())
                    return false;

                // With UseSourceCurvesAsHatch the raw merged contours are hatched directly.
                // Otherwise their even-odd union is passed as the hatch source override, while the
                // merged contours are still given as the shape.
                TopoDS_Shape contourDisplayForHatch =
                    Engraving.UseSourceCurvesAsHatch
                        ? null : CreateEvenOddFillContours(contourCompound);
                using (contourDisplayForHatch)
                {
                    var hatchResult = HatchBuilder.CreateHatchedShapeStructured(
                        contourCompound, Engraving, preserveDepth: true,
                        hatchSourceOverride: contourDisplayForHatch);
                    BRep = hatchResult.Item1;
                    // A null or empty hatch result fails the make without running
                    // FinishSurfaceGroup.
                    return BRep != null && !BRep.IsNull() && FinishSurfaceGroup(flags);
                }
                }
            }

            var builder = new BRep_Builder();
            TopoDS_Compound compound = new TopoDS_Compound();
            builder.MakeCompound(compound);

            bool anyAdded = false;
            // Children without a shape, without a BRep, or whose placement returns null because of
            // non-finite values are skipped. The make fails only when none is added.
            foreach (var entry in _Children)
            {
                if (entry.Shape == null) continue;
                TopoDS_Shape childBRep = entry.Shape.GetBRep();
                if (childBRep == null) continue;

                using TopoDS_Shape transformedChild = PlaceChildContour(entry, childBRep);
                if (transformedChild == null)
                    continue;
                builder.Add(compound, transformedChild);
                anyAdded = true;
            }

            if (!anyAdded) return false;
            BRep = compound;
            return FinishSurfaceGroup(flags);
        }

        /// <summary>
        /// Searches every shape reachable from the children through nested groups, array sources
        /// and predecessors, and returns true at the first match. A shape matches if it has 3D
        /// engraving with a model, or is a group that is skipped, reversed, dashed or bound to a
        /// plane. It also matches if its predecessor is not a body link and it is driven otherwise:
        /// for a modifier, none of its operands is a BodyShapeOperand; for any other shape, it has
        /// a predecessor at all. A seen set limits each shape to one check.
        /// </summary>
        internal bool HasNativeChildPostprocessing()
        {
            var pending = new Stack<Shape>();
            var seen = new HashSet<Shape>(ReferenceEqualityComparer.Instance);
            foreach (var entry in _Children)
                if (entry?.Shape != null)
                    pending.Push(entry.Shape);

            while (pending.Count > 0)
            {
                var shape = pending.Pop();
                if (!seen.Add(shape))
                    continue;
                if (shape is IEngravable engravable &&
                    engravable.Engraving is { Enable3D: true, Model3D: not null } child3D)
                    return true;
                if (shape is Group2D childGroup)
                {
                    if (childGroup.IsSkipped || childGroup.IsReversed ||
                        childGroup.DashedMode || childGroup.BoundToPlane.HasValue)
                        return true;
                    foreach (var grandchild in childGroup.Children)
                        if (grandchild?.Shape != null)
                            pending.Push(grandchild.Shape);
                }
                // Shapes driven by anything other than a body link need their own processing.
                if (shape.Predecessor is not BodyShapeOperand &&
                    (shape is ModifierBase2D modifier
                        ? modifier.Operands?.Any(operand => operand is BodyShapeOperand) != true
                        : shape.Predecessor != null))
                    return true;
                if (shape is MatrixArrayShape matrix && matrix.SourceShape != null)
                    pending.Push(matrix.SourceShape);
                if (shape is RingArrayShape ring && ring.SourceShape != null)
                    pending.Push(ring.SourceShape);
                if (shape.Predecessor is Shape child)
                    pending.Push(child);
            }
            return false;
        }

        // Unions the closed wires of the contours into even-odd boundary wires.
        private static TopoDS_Shape CreateEvenOddFillContours(TopoDS_Shape contours)
        {
            // Only closed wires are collected. Open wires enclose no area and would distort the
            // union.
            using var builder = new BRep_Builder();
            using var closed = new TopoDS_Compound();
            builder.MakeCompound(closed);
            using (var explorer = new TopExp_Explorer(contours, TopAbs_ShapeEnum.TopAbs_WIRE))
            {
                while (explorer.More())
                {
                    using var wire = TopoDS.Wire(explorer.Current());
                    if (wire.Closed())
                        builder.Add(closed, wire);
                    explorer.Next();
                }
            }
            // Wires are discretized to integer paths, which are unioned with the even-odd rule so
            // overlapping regions alternate inside and outside. Points come back below divided by
            // the same 10000 passed in as the first factor.
            var paths = Clipper.Union(
                ClipperHatchAlgorithm.DiscretizeShapeAsPaths64Cached(
                    closed, 10000.0, 0.005, 0.1),
                FillRule.EvenOdd);
            var renderedBoundary = new TopoDS_Compound();
            builder.MakeCompound(renderedBoundary);
            try
            {
                foreach (var path in paths)
                {
                    // Paths with fewer than three points cannot enclose area and are dropped.
                    if (path.Count < 3)
                        continue;
                    using var polygon = new BRepBuilderAPI_MakePolygon();
                    foreach (var point in path)
                        polygon.Add(new Pnt(point.X /
                            10000.0, point.Y /
                            10000.0, 0));
                    polygon.Close();
                    if (!polygon.IsDone())
                        throw new InvalidOperationException(
                            "Cannot build combined fill boundary.");
                    using var wire = polygon.Wire();
                    builder.Add(renderedBoundary, wire);
                }
                return renderedBoundary;
            }
            catch
            {
                // On failure the partly built compound is disposed before rethrowing. On success
                // the caller owns it.
                renderedBoundary.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Recursively builds a compound of child contours in this group's frame. Nested groups
        /// expand with the same builder and filter. Leaves are built by buildLeaf when includeLeaf
        /// accepts them or when no filter is given, and each result is placed with
        /// PlaceChildContour. Unlike MakeInternal, a contour that cannot be built or placed throws
        /// instead of being skipped, so a combined fill never silently loses a child. The caller
        /// owns the returned compound.
        /// </summary>
        internal TopoDS_Shape CreatePlacedContours(
            Func<Shape2D, TopoDS_Shape> buildLeaf,
            Predicate<Shape2D> includeLeaf = null)
        {
            using var builder = new BRep_Builder();
            var rendered = new TopoDS_Compound();
            builder.MakeCompound(rendered);
            try
            {
                foreach (var entry in Children)
                {
                    var child = entry?.Shape;
                    if (child == null || !(child is Group2D || includeLeaf == null || includeLeaf(child)))
                        continue;
                    var source = child is Group2D nested
                        ? nested.CreatePlacedContours(buildLeaf, includeLeaf)
                        : buildLeaf(child);
                    using (source)
                    {
                        if (source == null || source.IsNull())
                            throw new InvalidOperationException(
                                "A group child contour could not be built.");
                        using var placed = PlaceChildContour(entry, source);
                        if (placed == null)
                            throw new InvalidOperationException(
                                "A group child contour could not be transformed.");
                        builder.Add(rendered, placed);
                    }
                }
                return rendered;
            }
            catch
            {
                rendered.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Groups expand through CreatePlacedContours with this method as the leaf builder. A leaf
        /// is deep-copied by serializing and deserializing it in undo-edit scope. In the copy,
        /// every reachable shape has dashing turned off and its fill cleared with outline enabled,
        /// so the copy's BRep is the bare boundary. That BRep is returned re-located by its own
        /// location.
        /// </summary>
        internal static TopoDS_Shape CreateCombinedFillContours(Shape2D source)
        {
            if (source is Group2D group)
                return group.CreatePlacedContours(CreateCombinedFillContours);

            // Leaves are copied so their fill can be cleared without touching the original.
            var clipSource = new SerializationContext(SerializationScope.UndoEdit);
            string data = Serializer.Serialize(source, new SerializationContext(SerializationScope.UndoEdit));
            var reader = new Reader(ref data, ReadOptions.UndoEdit, int.MaxValue, int.MaxValue);
            if (Serializer.Deserialize<Shape2D>(reader, clipSource) is not Shape2D clone)
                throw new InvalidOperationException("A group fill source could not be copied.");
            TELVIBEX.Core.Laser.AutoTextGeometryHistory.MapDetached(source, reader);

            // The walk covers the copy's graph, never the source's. The seen set stops shared
            // members from being processed twice and stops cycles through predecessors.
            var stack = new Stack<Shape>();
            var seen = new HashSet<Shape>(ReferenceEqualityComparer.Instance);
            stack.Push(clone);
            while (stack.Count > 0)
            {
                var member = stack.Pop();
                if (!seen.Add(member))
                    continue;
                if (member is Shape2D shape)
                    // A fill boundary is a contour, never a dashed stroke.
                    shape.DashedMode = false;
                if (member is IEngravable engravable && engravable.Engraving is { } clonedConfig)
                {
                    clonedConfig.ClearFill();
                    clonedConfig.IsOutlineEnabled = true;
                }
                if (member is Group2D nested)
                    foreach (var entry in nested.Children)
                        if (entry?.Shape != null)
                            stack.Push(entry.Shape);
                if (member.Predecessor is Shape predecessor)
                    stack.Push(predecessor);
            }

            using var closed = clone.GetBRep();
            using var transformed = clone.GetTransformedBRep();
            if (closed == null || closed.IsNull())
                throw new InvalidOperationException(
                    "A complete group fill source is unavailable.");
            using var location = closed.Location();
            return closed.Located(location);
        }

        // Display-only preview built from children that show a path preview.
        public TopoDS_Shape CreateDisplayPreviewBRep(bool includeBodyTransform = true)
        {
            // Returns null unless some child at any depth is a PathCurve with an active display
            // preview, so callers can fall back to the regular BRep.
            if (_Children.Count == 0 || !_ContainsDisplayPreviewPathCurve())
                return null;

            var builder = new BRep_Builder();
            TopoDS_Compound compound = new TopoDS_Compound();
            builder.MakeCompound(compound);

            bool anyAdded = false;
            foreach (var entry in _Children)
            {
                TopoDS_Shape childBRep = _GetChildDisplayBRep(entry.Shape);
                if (childBRep == null || childBRep.IsNull())
                    continue;
                using TopoDS_Shape transformedChild = PlaceChildContour(entry, childBRep);
                if (transformedChild == null)
                    continue;
                builder.Add(compound, transformedChild);
                anyAdded = true;
            }

            if (!anyAdded)
                return null;

            // The body transform is applied in front of the compound's existing location. Nested
            // calls pass false, so the outer group applies it once.
            if (includeBodyTransform)
                compound.Location(new TopLoc_Location(Body?.GetTransformation() ?? Trsf.Identity)
                    .Multiplied(compound.Location()));
            return compound;
        }

        /// <summary>
        /// Picks display geometry for one child in this order: an active PathCurve preview, a
        /// filled rectangle from the curve's baked bounds, a nested group's preview, and finally
        /// the shape's real BRep. A null shape yields null.
        /// </summary>
        private static TopoDS_Shape _GetChildDisplayBRep(Shape2D shape)
        {
            // Nested previews are built without the body transform so it is not applied twice.
            if (shape is PathCurve curveShape)
            {
                if (curveShape.IsDisplayPreviewActive)
                {
                    var previewShape = curveShape.CreateDisplayPreviewBRep(includeBodyTransform: false);
                    if (previewShape != null && !previewShape.IsNull())
                        return previewShape;
                }
                if (curveShape.TryGetBakedTransformedBounds(
                        out double minX, out double minY, out double maxX, out double maxY))
                    return _CreateBoundsPreviewBRep(minX, minY, maxX, maxY);
            }

            if (shape is Group2D nestedGroup)
            {
                var nestedPreviewShape =
                    nestedGroup.CreateDisplayPreviewBRep(includeBodyTransform: false);
                if (nestedPreviewShape != null && !nestedPreviewShape.IsNull())
                    return nestedPreviewShape;
            }

            return shape?.GetBRep();
        }

        /// <summary>
        /// Builds a closed rectangle a→b→c→d→a, counter-clockwise, and lets Boolean2DTool rebuild
        /// it as filled wires. Zero-width, zero-height or inverted bounds return null.
        /// </summary>
        private static TopoDS_Shape _CreateBoundsPreviewBRep(double minX, double minY, double maxX, double maxY)
        {
            if (minX >= maxX || minY >= maxY)
                return null;

            var paths = new List<Boolean2DTool.CurvePath>();
            var rectangle = new Boolean2DTool.CurvePath { IsClosed = true };
            var a = new Pnt2d(minX, minY);
            var b = new Pnt2d(maxX, minY);
            var c = new Pnt2d(maxX, maxY);
            var d = new Pnt2d(minX, maxY);
            rectangle.Segments.Add(new Boolean2DTool.LineSegment(a, b));
            rectangle.Segments.Add(new Boolean2DTool.LineSegment(b, c));
            rectangle.Segments.Add(new Boolean2DTool.LineSegment(c, d));
            rectangle.Segments.Add(new Boolean2DTool.LineSegment(d, a));
            paths.Add(rectangle);
            return Boolean2DTool.RebuildAsWires(paths, fill: true);
        }

        /// <summary>
        /// Depth-first over nested groups; a match at any level ends the search with true.
        /// </summary>
        private bool _ContainsDisplayPreviewPathCurve()
        {
            foreach (var entry in _Children)
            {
                if (entry.Shape is PathCurve { IsDisplayPreviewActive: true })
                    return true;
                if (entry.Shape is Group2D nestedGroup && nestedGroup._ContainsDisplayPreviewPathCurve())
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Places a child BRep in the group frame, and non-finite inputs return null. The fast path
        /// applies when both group scales are exactly 1, there is no skew and the mirror flags are
        /// equal. It uses a rigid rotation and translation as a location, without transforming
        /// geometry, because two mirrors together equal a half turn. Any other combination builds
        /// the full affine matrix and transforms the geometry.
        /// </summary>
        internal TopoDS_Shape PlaceChildContour(ChildEntry entry, TopoDS_Shape child)
        {
            if (_ScaleX == 1.0 && _ScaleY == 1.0 &&
                entry.SkewX == 0.0 && entry.SkewY == 0.0 && entry.MirrorX == entry.MirrorY)
            {
                // Unscaled, unskewed placement: a rigid rotation plus translation suffices.
                if (!double.IsFinite(entry.Rotation) || !double.IsFinite(entry.OffsetX) ||
                    !double.IsFinite(entry.OffsetY))
                    return null;
                var rotation = Trsf.Identity;
                // Example: Rotation 0.5 with both mirrors set rotates by 0.5 + π, and with neither
                // set by 0.5. translation.Multiplied(rotation) rotates about the local origin
                // first and then moves by the offset.
                rotation.SetRotation(gp.OZ, entry.Rotation +
                    (entry.MirrorX ? Math.PI : 0.0));
                var translation = Trsf.Identity;
                translation.SetTranslation(new Vec(entry.OffsetX, entry.OffsetY, 0));
                using var location = new TopLoc_Location(translation.Multiplied(rotation));
                return child.Moved(location);
            }
            else
            {
                // General affine placement; non-finite matrix values are rejected.
                using var gtrsf = _CreateChildTransform(entry);
                // Every coefficient of the 3 × 4 matrix is checked. A non-finite value returns
                // null, so MakeInternal skips the child and CreatePlacedContours throws.
                for (int row = 1; row <= 3; row++)
                    for (int column = 1; column <= 4; column++)
                        if (!double.IsFinite(gtrsf.Value(row, column)))
                            return null;
                return ArrayAffineMath.TryTransformNative(child, gtrsf);
            }
        }

        /// <summary>
        /// Builds the linear part M = diag(ScaleX, ScaleY) · R(Rotation) · [[1, tanX], [tanY, 1]] ·
        /// diag(mx, my), with the translation equal to the offset times the group scale. Z stays
        /// unchanged. Example: Rotation 0, no skew or mirror, scale 2 × 3 and offset (1, 1) map
        /// local (1, 0) to (2 + 2, 0 + 3) = (4, 3).
        /// </summary>
        private gp_GTrsf _CreateChildTransform(ChildEntry entry)
        {
            double cos = Math.Cos(entry.Rotation);
            double sin = Math.Sin(entry.Rotation);
            double tanX = Math.Tan(entry.SkewX);
            double tanY = Math.Tan(entry.SkewY);
            double mx = entry.MirrorX ? -1.0 : 1.0;
            double my = entry.MirrorY ? -1.0 : 1.0;

            double m00 = _ScaleX * mx * (cos - sin * tanY);
            double m01 = _ScaleX * my * (cos * tanX - sin);
            double m10 = _ScaleY * mx * (sin + cos * tanY);
            double m11 = _ScaleY * my * (sin * tanX + cos);

            gp_GTrsf gtrsf = new gp_GTrsf();
            gtrsf.SetValue(1, 1, m00);
            gtrsf.SetValue(1, 2, m01);
            gtrsf.SetValue(2, 1, m10);
            gtrsf.SetValue(2, 2, m11);
            gtrsf.SetValue(1, 4, entry.OffsetX * _ScaleX);
            gtrsf.SetValue(2, 4, entry.OffsetY * _ScaleY);
            return gtrsf;
        }
        // Direct marking uses the same affine child transform as the BRep placement.
        internal gp_GTrsf CreateChildTransformForDirectMarking(ChildEntry entry) =>
            entry == null ? null : _CreateChildTransform(entry);

        /// <summary>
        /// Reports the scaled size from the current child bounds when they can be computed, else
        /// from the stored Width and Height. Both use the absolute scale and a 0.001 floor, so a
        /// mirrored group still reports a positive size.
        /// </summary>
        public void GetDimensions(out double width, out double height)
        {
            if (TryGetBaseDimensions(out double baseWidth, out double baseHeight))
            {
                width = Math.Max(baseWidth * Math.Abs(_ScaleX), 0.001);
                height = Math.Max(baseHeight * Math.Abs(_ScaleY), 0.001);
                return;
            }
            width = Math.Max(_Width, 0.001);
            height = Math.Max(_Height, 0.001);
        }

        /// <summary>
        /// Resizes by changing the group scale, not the children. It refreshes the base bounds
        /// first. Requests within 1e-10 of the current size, a degenerate base, and groups
        /// containing a vector union object (with a warning) are ignored. Otherwise it sets scale =
        /// target / base. Requested signs are dropped and the 0.001 minimum applies. Example: base
        /// 20 × 10 with a request of 40 × 5 gives scale 2 × 0.5.
        /// </summary>
        public void SetDimensions(double newWidth, double newHeight)
        {
            double target = Math.Max(Math.Abs(newWidth), 0.001);
            double targetH = Math.Max(Math.Abs(newHeight), 0.001);
            RecalculateBounds();
            if (Math.Abs(target - _Width) < 1e-10 && Math.Abs(targetH - _Height) < 1e-10)
                return;
            if (_BaseWidth < 1e-10 || _BaseHeight < 1e-10)
                return;
            if (VectorUnionTransformGuard.ContainsVectorUnionObject(this))
            {
                VectorUnionTransformGuard.Warn();
                return;
            }
            SetScaleCommitted(target / _BaseWidth, targetH / _BaseHeight);
        }

        /// <summary>
        /// Folds a planar drawing transform into the group. The local linear columns times the
        /// current scale give the new images of the group's X and Y axes. If those stay
        /// axis-aligned, their diagonal becomes the new scale and the pose is set. Otherwise the
        /// axes are split into the major and minor axes of an ellipse with a phase. A nonzero phase
        /// is absorbed into the children, the scale becomes the major length by the signed minor
        /// length, and the body pose turns by the major axis angle.
        /// </summary>
        internal void ApplyDrawingTransform(PlanarDrawingTransform change)
        {
            Affine2D local = change.Local;
            var xAxis = new Vec2d(local.M11 * _ScaleX, local.M21 * _ScaleX);
            var yAxis = new Vec2d(local.M12 * _ScaleY, local.M22 * _ScaleY);
            if (xAxis.Y == 0.0 && yAxis.X == 0.0)
            {
                SetScaleCommitted(xAxis.X, yAxis.Y);
                change.SetPose(Body);
                return;
            }

            // Negative minor sign when the axes are reversed means the scale on Y carries the
            // mirror.
            var axes = PlanarEllipseAxes.From(xAxis, yAxis);
            double turn = Math.Atan2(axes.Major.Y, axes.Major.X);
            double phase = axes.Phase;
            if (phase != 0.0)
            {
                SaveChildrenUndo();
                double cos = Math.Cos(phase);
                double sin = Math.Sin(phase);
                foreach (var entry in Children)
                {
                    double x = entry.OffsetX;
                    double y = entry.OffsetY;
                    // Rotates each offset by −phase: (x, y) → (x cos φ + y sin φ, −x sin φ + y cos
                    // φ), and subtracts φ from the rotation. Example: φ = π/2 sends offset (1, 0)
                    // to (0, −1).
                    entry.OffsetX = cos * x + sin * y;
                    entry.OffsetY = -sin * x + cos * y;
                    entry.Rotation -= phase;
                }
                RecalculateBounds();
                Invalidate();
                RaisePropertyChanged(nameof(Children));
            }
            SetScaleCommitted(axes.Major.Magnitude(), (axes.Reversed ? -1 : 1) * axes.Minor.Magnitude());
            change.TurnLocalFrame(turn).SetPose(Body);
        }

        /// <summary>
        /// Commits a new group scale with undo, and signs are kept, so a negative scale mirrors.
        /// Non-finite input and changes within 1e-10 are ignored. Groups containing a vector union
        /// object are refused with a warning. Only the axes that changed record undo and raise
        /// their notification. Width and Height follow as base size times absolute scale and are
        /// always announced.
        /// </summary>
        public void SetScaleCommitted(double scaleX, double scaleY)
        {
            if (!double.IsFinite(scaleX) || !double.IsFinite(scaleY))
                return;
            bool changedX = Math.Abs(scaleX - _ScaleX) > 1e-10;
            bool changedY = Math.Abs(scaleY - _ScaleY) > 1e-10;
            if (!changedX && !changedY)
                return;
            if (VectorUnionTransformGuard.ContainsVectorUnionObject(this))
            {
                VectorUnionTransformGuard.Warn();
                return;
            }
            if (changedX)
                SaveUndo(nameof(ScaleX));
            if (changedY)
                SaveUndo(nameof(ScaleY));
            _ScaleX = scaleX;
            _ScaleY = scaleY;
            _Width = _BaseWidth * Math.Abs(scaleX);
            _Height = _BaseHeight * Math.Abs(scaleY);
            Invalidate();
            if (changedX)
                RaisePropertyChanged(nameof(ScaleX));
            if (changedY)
                RaisePropertyChanged(nameof(ScaleY));
            RaisePropertyChanged(nameof(Width));
            RaisePropertyChanged(nameof(Height));
        }

        /// <summary>
        /// Groups never ask callers to lock proportions; X and Y scale independently.
        /// </summary>
        public bool KeepAspectRatio => false;
        /// <summary>
        /// Reports (0, 0) for every group, independent of where the children actually lie.
        /// </summary>
        public void GetBoundingBoxMin(out double minX, out double minY)
        {
            minX = 0.0;
            minY = 0.0;
        }

        /// <summary>
        /// Like SetDimensions, but the sign of each requested size becomes the sign of that axis's
        /// scale, so a negative width mirrors the group on X. There is no early return for an
        /// unchanged size, though SetScaleCommitted still ignores an unchanged scale. Example: base
        /// 10 × 10 with a request of −20 × 10 gives scale −2 × 1.
        /// </summary>
        public void SetDimensionsSigned(double newWidth, double newHeight)
        {
            double target = Math.Max(Math.Abs(newWidth), 0.001);
            double targetH = Math.Max(Math.Abs(newHeight), 0.001);
            RecalculateBounds();
            if (_BaseWidth < 1e-10 ||
                _BaseHeight < 1e-10) return;
            if (VectorUnionTransformGuard.ContainsVectorUnionObject(this))
            {
                VectorUnionTransformGuard.Warn();
                return;
            }
            double signX = newWidth >= 0.0 ? 1.0 : -1.0;
            double signY = newHeight >= 0.0 ? 1.0 : -1.0;
            SetScaleCommitted(signX * target / _BaseWidth,
                              signY * targetH / _BaseHeight);
        }

        /// <summary>Bakes a negative group scale into child local geometry without changing the group's logical position.</summary>
        public void BakeNegativeScale()
        {
            // The flipped axes move from the group scale into the entries. Each flipped axis
            // negates the child offsets on that axis and toggles the matching mirror flag. A flip
            // on exactly one axis also negates rotation and skew, because one reflection reverses
            // angular sense. A flip on both axes leaves them, since the two toggled mirrors
            // already express the half turn.
            bool scaleXFlipped = _ScaleX < 0.0;
            bool scaleYFlipped = _ScaleY < 0.0;
            if (!scaleXFlipped && !scaleYFlipped)
                return;

            SaveChildrenUndo();
            foreach (var entry in _Children)
            {
                if (scaleXFlipped)
                    entry.OffsetX = -entry.OffsetX;
                if (scaleYFlipped)
                    entry.OffsetY = -entry.OffsetY;

                // A single-axis flip reverses the sense of rotation and skew.
                if (scaleXFlipped ^ scaleYFlipped)
                {
                    entry.Rotation = -entry.Rotation;
                    entry.SkewX = -entry.SkewX;
                    entry.SkewY = -entry.SkewY;
                }

                if (scaleXFlipped)
                    entry.MirrorX = !entry.MirrorX;
                if (scaleYFlipped)
                    entry.MirrorY = !entry.MirrorY;
            }

            // The scale fields are negated directly, without the setters' undo record or
            // invalidation; Invalidate runs once at the end.
            if (scaleXFlipped)
            {
                _ScaleX = -_ScaleX;
                RaisePropertyChanged(nameof(ScaleX));
            }
            if (scaleYFlipped)
            {
                _ScaleY = -_ScaleY;
                RaisePropertyChanged(nameof(ScaleY));
            }

            // Move the children back to a non-negative local origin and shift the body to compensate.
            double minTransformedX = double.MaxValue;
            double minTransformedY = double.MaxValue;
            // The minimum is taken over each child's placed sample vertices (mirror, skew,
            // rotation and offset, no group scale), the same placement used for bounds elsewhere.
            foreach (var entry in _Children)
            {
                _GetBRepVertices(entry,
                    out double[] xs,
                    out double[] ys);

                double cos = Math.Cos(entry.Rotation);
                double sin = Math.Sin(entry.Rotation);
                double tanX = Math.Tan(entry.SkewX);
                double tanY = Math.Tan(entry.SkewY);
                double mx = entry.MirrorX ? -1.0 : 1.0;
                double my = entry.MirrorY ? -1.0 : 1.0;

                double childMinX = double.MaxValue;
                double childMinY = double.MaxValue;
                for (int i = 0; i < xs.Length; i++)
                {
                    double sx = mx * xs[i] + tanX * my * ys[i];
                    double sy = tanY * mx * xs[i] + my * ys[i];
                    double tx = sx * cos - sy * sin;
                    double ty = sx * sin + sy * cos;
                    if (tx < childMinX) childMinX = tx;
                    if (ty < childMinY) childMinY = ty;
                }

                double childWorldMinX = entry.OffsetX + childMinX;
                double childWorldMinY = entry.OffsetY + childMinY;
                if (childWorldMinX < minTransformedX)
                    minTransformedX = childWorldMinX;
                if (childWorldMinY < minTransformedY)
                    minTransformedY = childWorldMinY;
            }

            double deltaWorldX = 0.0;
            double deltaWorldY = 0.0;
            // Only flipped axes are re-anchored. Subtracting the minimum puts the lowest child
            // edge at local 0, and the body moves by minimum times the now-positive scale to keep
            // the drawing in place. Example: a minimum X of −30 with scale 2 shifts every offset
            // by +30 and moves the body by −60 along its rotated X axis.
            if (scaleXFlipped &&
                Math.Abs(minTransformedX) > 1e-10)
            {
                foreach (var entry in _Children)
                    entry.OffsetX -= minTransformedX;
                deltaWorldX = minTransformedX * _ScaleX;
            }
            if (scaleYFlipped &&
                Math.Abs(minTransformedY) > 1e-10)
            {
                foreach (var entry in _Children)
                    entry.OffsetY -= minTransformedY;
                deltaWorldY = minTransformedY * _ScaleY;
            }

            // A nested group shares its parent's body, so moving that body would shift the whole
            // parent. Only a top-level group compensates.
            if (!IsNested && Body != null &&
                (Math.Abs(deltaWorldX) > 1e-10 ||
                 Math.Abs(deltaWorldY) > 1e-10))
            {
                // The local delta is rotated by the body's Z rotation only, taken from its
                // quaternion; other rotation components are not considered here.
                double zInRadian = ExtractZRotation(Body.Rotation);
                double cos = Math.Cos(zInRadian);
                double sin = Math.Sin(zInRadian);
                double delta2DX = cos * deltaWorldX - sin * deltaWorldY;
                double delta2DY = sin * deltaWorldX + cos * deltaWorldY;
                Body.Position = new Pnt(Body.Position.X + delta2DX,
                                        Body.Position.Y + delta2DY,
                                        Body.Position.Z);
            }

            Invalidate();
        }

        /// <summary>Bakes a positive group scale into the children and resets the group scale to 1.</summary>
        public void BakeScale()
        {
            // Moves a positive scale into the children and resets the group scale to 1. It does
            // nothing when the scale is already 1 within 1e-10, and nothing when either axis is
            // zero or negative; those cases need BakeNegativeScale first.
            if (Math.Abs(_ScaleX - 1.0) < 1e-10 &&
                Math.Abs(_ScaleY - 1.0) < 1e-10)
                return;
            if (_ScaleX <= 0.0 || _ScaleY <= 0.0) return;
            double sx = _ScaleX, sy = _ScaleY;
            // A non-uniform scale cannot be baked into rotated or skewed children.
            if (!(Math.Abs(sx - sy) < 1e-10))
            {
                foreach (var item in _Children)
                    if (Math.Abs(item.Rotation) > 1e-10 ||
                        Math.Abs(item.SkewX) > 1e-10 ||
                        Math.Abs(item.SkewY) > 1e-10)
                        return;
            }
            SaveUndo(nameof(BakeScale));
            SaveChildrenUndo();
            foreach (var entry in _Children)
            {
                if (entry.Shape is Group2D nestedGroup)
                {
                    // Nested groups absorb the scale recursively.
                    entry.OffsetX *= sx;
                    entry.OffsetY *= sy;
                    // Passing the scale into the nested group's own scale and baking it there
                    // pushes the scale down level by level to the leaves. GetBRep then rebuilds
                    // the nested geometry.
                    nestedGroup.ScaleX *= sx;
                    nestedGroup.ScaleY *= sy;
                    nestedGroup.BakeScale();
                    nestedGroup.GetBRep();
                }
                else if (entry.Shape is IResizableShape child)
                {
                    // Resize the child, then correct its offset for the moved bounding-box origin.
                    child.GetDimensions(out double childWidth, out double childHeight);
                    // A resizable child may grow away from its bounding-box minimum. The gap
                    // between the scaled old minimum and the new minimum is run through the
                    // entry's mirror, skew and rotation and added to the scaled offset, so the
                    // child lands where the scaled group drew it. Example: old minimum (1, 0),
                    // scale 2 and new minimum (1, 0) give a local correction of (1, 0).
                    child.GetBoundingBoxMin(out double oldMinX, out double oldMinY);
                    double oldOffsetX = entry.OffsetX;
                    double oldOffsetY = entry.OffsetY;
                    child.SetDimensions(childWidth * sx, childHeight * sy);
                    child.GetBoundingBoxMin(out double newMinX, out double newMinY);
                    _TransformChildLinearVector(entry, sx * oldMinX - newMinX, sy * oldMinY - newMinY,
                        out double correctionX, out double correctionY);
                    entry.OffsetX = sx * oldOffsetX + correctionX;
                    entry.OffsetY = sy * oldOffsetY + correctionY;
                }
                else
                {
                    // Other children only have their origin scaled.
                    entry.OffsetX *= sx;
                    entry.OffsetY *= sy;
                }
            }
            // The base sizes take the scale while the scale drops to 1, so Width and Height, and
            // the drawn size, stay as before.
            BaseWidth *= sx;
            BaseHeight *= sy;
            ScaleX = 1.0;
            ScaleY = 1.0;
            Width = _BaseWidth;
            Height = _BaseHeight;
            Invalidate();
        }

        /// <summary>
        /// Applies only the linear part of an entry placement (mirror, skew, rotation) to a vector,
        /// with no offset and no group scale. It uses the same formulas as the bounds helpers.
        /// </summary>
        private static void _TransformChildLinearVector(
            ChildEntry entry,
            double x,
            double y,
            out double transformedX,
            out double transformedY)
        {
            double cos = Math.Cos(entry.Rotation);
            double sin = Math.Sin(entry.Rotation);
            double tanX = Math.Tan(entry.SkewX);
            double tanY = Math.Tan(entry.SkewY);
            double mx = entry.MirrorX ? -1.0 : 1.0;
            double my = entry.MirrorY ? -1.0 : 1.0;

            double sx = mx * x + tanX * my * y;
            double sy = tanY * mx * x + my * y;
            transformedX = sx * cos - sy * sin;
            transformedY = sx * sin + sy * cos;
        }

        /// <summary>
        /// Refreshes BaseWidth and BaseHeight from the current children, recording undo when they
        /// change, then derives the scaled size. With no children, all values stay as they are.
        /// </summary>
        public void RecalculateBounds()
        {
            if (!TryGetBaseDimensions(out double maxX, out double maxY))
                return;

            BaseWidth = maxX;
            BaseHeight = maxY;
            Width = _BaseWidth * Math.Abs(_ScaleX);
            Height = _BaseHeight * Math.Abs(_ScaleY);
        }

        /// <summary>
        /// Computes the unscaled extent of all children in group-local coordinates by placing each
        /// child's sample vertices through mirror, skew, rotation and offset. It returns false with
        /// no children. Width and height are floored at 0.001. Example: two unrotated 4 × 2
        /// children with their minima at offsets (0, 0) and (10, 5) give 14 × 7.
        /// </summary>
        private bool TryGetBaseDimensions(out double width, out double height)
        {
            width = 0.0;
            height = 0.0;
            if (_Children.Count == 0)
                return false;

            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;

            foreach (var entry in _Children)
            {
                _GetBRepVertices(entry,
                    out double[] xs,
                    out double[] ys);

                double cos = Math.Cos(entry.Rotation), sin = Math.Sin(entry.Rotation);
                double tanX = Math.Tan(entry.SkewX), tanY = Math.Tan(entry.SkewY);
                double mx = entry.MirrorX ? -1.0 : 1.0;
                double my = entry.MirrorY ? -1.0 : 1.0;

                for (int i = 0; i < xs.Length; i++)
                {
                    double sx = mx * xs[i] + tanX * my * ys[i];
                    double sy = tanY * mx * xs[i] + my * ys[i];
                    double tx = sx * cos - sy * sin;
                    double ty = sx * sin + sy * cos;
                    double cx = entry.OffsetX + tx;
                    double cy = entry.OffsetY + ty;

                    if (cx < minX) minX = cx; if (cx > maxX) maxX = cx;
                    if (cy < minY) minY = cy; if (cy > maxY) maxY = cy;
                }
            }

            if (minX > maxX || minY > maxY)
                return false;

            width = Math.Max(maxX - minX, 0.001);
            height = Math.Max(maxY - minY, 0.001);
            return true;
        }

        /// <summary>
        /// Supplies sample points for a child's local extent. It tries, in order: lightweight
        /// bounds, the corners of the BRep's axis-aligned box, a resizable shape's reported box,
        /// and finally the single origin point. Boxes are returned as four corners, so a later
        /// rotation turns the box and not the exact outline. The arrays are never null.
        /// </summary>
        private static void _GetBRepVertices(
            ChildEntry entry,
            out double[] xs,
            out double[] ys)
        {
            if (_TryGetLightweightVertices(entry.Shape, out xs, out ys))
                return;

            var brep = entry.Shape?.GetBRep();
            if (brep != null && !brep.IsNull())
            {
                using Bnd_Box box = new Bnd_Box();
                BRepBndLib.Add(brep, box);
                if (!box.IsVoid())
                {
                    Pnt pMin = box.CornerMin();
                    Pnt pMax = box.CornerMax();
                    xs = new double[] { pMin.X, pMax.X, pMax.X, pMin.X };
                    ys = new double[] { pMin.Y, pMin.Y, pMax.Y, pMax.Y };
                    return;
                }
            }

            if (entry.Shape is IResizableShape resizable)
            {
                resizable.GetDimensions(out double childWidth, out double childHeight);
                resizable.GetBoundingBoxMin(out double minX, out double minY);
                xs = new double[] { minX, minX + childWidth, minX + childWidth,
                                    minX };
                ys = new double[] { minY, minY, minY + childHeight,
                                    minY + childHeight };
                return;
            }

            xs = new double[] { 0.0 };
            ys = new double[] { 0.0 };
        }

        /// <summary>
        /// Computes the group's bounds without building BRep geometry, and every child must supply
        /// lightweight vertices or the query fails. The placed vertices are combined and then the
        /// group scale is applied, swapping min and max on any axis with a negative scale. An empty
        /// list fails. Example: local X 2..6 with ScaleX −1 becomes −6..−2.
        /// </summary>
        public bool TryGetLightweightLocalBounds(out double minX, out double minY, out double maxX, out double maxY)
        {
            minX = double.MaxValue;
            minY = double.MaxValue;
            maxX = double.MinValue;
            maxY = double.MinValue;

            bool hasBounds = false;
            foreach (var entry in _Children)
            {
                if (!_TryGetLightweightVertices(entry.Shape, out var xs, out var ys))
                    return false;

                _AddChildEntryBounds(entry, xs, ys,
                    ref minX, ref minY, ref maxX, ref maxY, ref hasBounds);
            }

            if (!hasBounds)
                return false;

            ApplyGroupScaleToBounds(ref minX, ref minY, ref maxX, ref maxY);
            return minX <= maxX && minY <= maxY;
        }

        private void ApplyGroupScaleToBounds(
            ref double minX,
            ref double minY,
            ref double maxX,
            ref double maxY)
        {
            double x1 = minX * _ScaleX;
            double x2 = maxX * _ScaleX;
            double y1 = minY * _ScaleY;
            double y2 = maxY * _ScaleY;
            minX = Math.Min(x1, x2);
            maxX = Math.Max(x1, x2);
            minY = Math.Min(y1, y2);
            maxY = Math.Max(y1, y2);
        }

        /// <summary>
        /// Returns four box corners from the first source available, in this order: a PathCurve's
        /// baked bounds, a nested group's lightweight bounds, valid display bounds, or a resizable
        /// shape's size and minimum corner. A shape offering none of these returns false with null
        /// arrays, which makes lightweight group bounds unavailable.
        /// </summary>
        private static bool _TryGetLightweightVertices(Shape2D shape, out double[] xs, out double[] ys)
        {
            // Cached bounds avoid rebuilding BRep geometry for large shapes.
            if (shape is PathCurve curveShape &&
                curveShape.TryGetBakedTransformedBounds(
                    out double minX, out double minY, out double maxX, out double maxY))
            {
                xs = new double[] { minX, maxX, maxX, minX };
                ys = new double[] { minY, minY, maxY, maxY };
                return true;
            }

            if (shape is Group2D groupShape &&
                groupShape.TryGetLightweightLocalBounds(
                    out minX, out minY, out maxX, out maxY))
            {
                xs = new double[] { minX, maxX, maxX, minX };
                ys = new double[] { minY, minY, maxY, maxY };
                return true;
            }

            if (shape is IDisplay2DProvider display)
            {
                var bounds = display.GetDisplayBounds();
                if (bounds.IsValid)
                {
                    xs = new double[] { bounds.XMin, bounds.XMax, bounds.XMax, bounds.XMin };
                    ys = new double[] { bounds.YMin, bounds.YMin, bounds.YMax, bounds.YMax };
                    return true;
                }
            }

            if (shape is IResizableShape resizable)
            {
                resizable.GetDimensions(out double childWidth, out double childHeight);
                resizable.GetBoundingBoxMin(out double boxMinX, out double boxMinY);
                xs = new double[] { boxMinX, boxMinX + childWidth, boxMinX + childWidth, boxMinX };
                ys = new double[] { boxMinY, boxMinY, boxMinY + childHeight, boxMinY + childHeight };
                return true;
            }

            xs = null;
            ys = null;
            return false;
        }

        /// <summary>
        /// Widens the running bounds by each placed vertex. Arrays of different length use the
        /// shorter count. hasBounds becomes true only once at least one vertex has been added.
        /// </summary>
        private static void _AddChildEntryBounds(
            ChildEntry entry,
            double[] vxs,
            double[] vys,
            ref double minX,
            ref double minY,
            ref double maxX,
            ref double maxY,
            ref bool hasBounds)
        {
            double cos = Math.Cos(entry.Rotation), sin = Math.Sin(entry.Rotation);
            double tanX = Math.Tan(entry.SkewX), tanY = Math.Tan(entry.SkewY);
            double mx = entry.MirrorX ? -1.0 : 1.0;
            double my = entry.MirrorY ? -1.0 : 1.0;

            int count = Math.Min(vxs?.Length ?? 0, vys?.Length ?? 0);
            for (int i = 0; i < count; i++)
            {
                double vx = mx * vxs[i] + tanX * my * vys[i];
                double vy = tanY * mx * vxs[i] + my * vys[i];
                double tx = vx * cos - vy * sin;
                double ty = vx * sin + vy * cos;
                double cx = entry.OffsetX + tx;
                double cy = entry.OffsetY + ty;

                if (cx < minX) minX = cx;
                if (cx > maxX) maxX = cx;
                if (cy < minY) minY = cy;
                if (cy > maxY) maxY = cy;
                hasBounds = true;
            }
        }

        /// <summary>
        /// Mirrors the children horizontally within their combined extent. Each offset is reflected
        /// about the extent's centre, and each entry's rotation and skew are negated and MirrorX
        /// toggled, which reflects the child about its own origin. Together these keep the overall
        /// extent in place. Example: with an extent of 0..10, an offset of 2 becomes 8.
        /// </summary>
        public void FlipX()
        {
            if (_Children.Count == 0) return;
            SaveChildrenUndo();

            // Horizontal extent of all children in group-local coordinates.
            double overallWorldMinX = double.MaxValue;
            double overallWorldMaxX = double.MinValue;
            foreach (var entry in _Children)
            {
                _GetChildLocalBoundsX(entry, out double leftX, out double rightX);
                if (leftX < overallWorldMinX)
                    overallWorldMinX = leftX;
                if (rightX > overallWorldMaxX)
                    overallWorldMaxX = rightX;
            }

            // This is min + max, twice the centre, so anchor − x reflects x about the centre.
            double anchorWorldX = overallWorldMinX + overallWorldMaxX;

            // Mirror each child about the extent's centre.
            for (int i = 0; i < _Children.Count; i++)
            {
                var entry = _Children[i];
                entry.OffsetX = anchorWorldX - entry.OffsetX;
                entry.Rotation = -entry.Rotation;
                entry.SkewX = -entry.SkewX;
                entry.SkewY = -entry.SkewY;
                entry.MirrorX = !entry.MirrorX;
            }
            Invalidate();
        }

        /// <summary>
        /// Vertical counterpart of FlipX: offsets are reflected about the vertical extent's centre
        /// and MirrorY is toggled. Rotation and skew are negated for the same reason, because a
        /// single reflection reverses angles.
        /// </summary>
        public void FlipY()
        {
            if (_Children.Count == 0) return;
            SaveChildrenUndo();

            // Vertical extent of all children in group-local coordinates.
            double overallWorldMinY = double.MaxValue;
            double overallWorldMaxY = double.MinValue;

            foreach (var entry in _Children)
            {
                _GetChildLocalBoundsY(entry,
                    out double bottomY,
                    out double topY);
                if (bottomY < overallWorldMinY)
                    overallWorldMinY = bottomY;
                if (topY > overallWorldMaxY)
                    overallWorldMaxY = topY;
            }

            double anchorWorldY = overallWorldMinY + overallWorldMaxY;

            // Mirror each child about the extent's centre.
            for (int i = 0; i < _Children.Count; i++)
            {
                var entry = _Children[i];
                entry.OffsetY = anchorWorldY - entry.OffsetY;
                entry.Rotation = -entry.Rotation;
                entry.SkewX = -entry.SkewX;
                entry.SkewY = -entry.SkewY;
                entry.MirrorY = !entry.MirrorY;
            }
            Invalidate();
        }

        /// <summary>
        /// Horizontal extent of one placed child, computed from its sample vertices using only the
        /// X row of the placement.
        /// </summary>
        private static void _GetChildLocalBoundsX(
            ChildEntry entry,
            out double left,
            out double right)
        {
            _GetBRepVertices(entry,
                out double[] xs,
                out double[] ys);

            double cos = Math.Cos(entry.Rotation), sin = Math.Sin(entry.Rotation);
            double tanX = Math.Tan(entry.SkewX), tanY = Math.Tan(entry.SkewY);
            double mx = entry.MirrorX ? -1.0 : 1.0;
            double my = entry.MirrorY ? -1.0 : 1.0;

            left = double.MaxValue;
            right = double.MinValue;

            for (int i = 0; i < xs.Length; i++)
            {
                double sx = mx * xs[i] + tanX * my * ys[i];
                double sy = tanY * mx * xs[i] + my * ys[i];
                double rx = sx * cos - sy * sin;
                double wx = entry.OffsetX + rx;

                if (wx < left) left = wx;
                if (wx > right) right = wx;
            }
        }

        /// <summary>
        /// Vertical extent of one placed child, computed from its sample vertices using only the Y
        /// row of the placement.
        /// </summary>
        private static void _GetChildLocalBoundsY(
            ChildEntry entry,
            out double bottom,
            out double top)
        {
            _GetBRepVertices(entry,
                out double[] xs,
                out double[] ys);

            double cos = Math.Cos(entry.Rotation), sin = Math.Sin(entry.Rotation);
            double tanX = Math.Tan(entry.SkewX), tanY = Math.Tan(entry.SkewY);
            double mx = entry.MirrorX ? -1.0 : 1.0;
            double my = entry.MirrorY ? -1.0 : 1.0;

            bottom = double.MaxValue;
            top = double.MinValue;

            for (int i = 0; i < xs.Length; i++)
            {
                double sx = mx * xs[i] + tanX * my * ys[i];
                double sy = tanY * mx * xs[i] + my * ys[i];
                double ry = sx * sin + sy * cos; // local y = x * sin + y * cos
                double wy = entry.OffsetY + ry;

                if (wy < bottom) bottom = wy;
                if (wy > top) top = wy;
            }
        }

        /// <summary>Builds a group from the given child bodies; the group body is moved to the
        /// minimum corner of the children's world bounds and each child keeps its world pose.</summary>
        public static Group2D Create(List<Body> childBodies, Body groupBody)
        {
            // The group size is the union of each child's world bounds. Each child uses its
            // lightweight corners under the child body transform, else its world BRep box, else
            // just its body position. With no usable bounds at all, such as an empty list, the
            // group body's position is used and the size falls to the 0.001 minimum.
            var g = new Group2D();
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;

            foreach (var c in childBodies)
            {
                bool lightweightBounds = TryAddLightweightWorldBounds(c, ref minX, ref minY, ref maxX, ref maxY);
                if (!lightweightBounds)
                {
                    var shapeBRep = c.Shape?.GetBRep();
                    Trsf childTransform = c.GetTransformation();
                    if (shapeBRep != null && !shapeBRep.IsNull())
                    {
                        TopoDS_Shape transformedChild = shapeBRep.Moved(new TopLoc_Location(childTransform));
                        Bnd_Box localBox = new Bnd_Box();
                        BRepBndLib.Add(transformedChild, localBox);
                        if (!localBox.IsVoid())
                        {
                            Pnt pMin = localBox.CornerMin();
                            Pnt pMax = localBox.CornerMax();
                            if (pMin.X < minX) minX = pMin.X;
                            if (pMin.Y < minY) minY = pMin.Y;
                            if (pMax.X > maxX) maxX = pMax.X;
                            if (pMax.Y > maxY) maxY = pMax.Y;
                            lightweightBounds = true;
                        }
                    }
                }

                if (!lightweightBounds)
                {
                    double px = c.Position.X, py = c.Position.Y;
                    if (px < minX) minX = px; if (py < minY) minY = py;
                    if (px > maxX) maxX = px; if (py > maxY) maxY = py;
                }
            }
            // The extremes still hold their sentinels only when no child added a point.
            if (minX == double.MaxValue || minY == double.MaxValue ||
                maxX == double.MinValue || maxY == double.MinValue)
            {
                // No usable bounds: fall back to the group body position.
                minX = groupBody.Position.X;
                minY = groupBody.Position.Y;
                maxX = minX;
                maxY = minY;
            }
            g._BaseWidth = Math.Max(maxX - minX, 0.001);
            g._BaseHeight = Math.Max(maxY - minY, 0.001);
            g._Width = g._BaseWidth;
            g._Height = g._BaseHeight;
            g._ScaleX = g._ScaleY = 1.0;

            Pnt originalWorldOrigin =
                new Pnt(minX, minY, groupBody.Position.Z);
            // The group body keeps its Z but moves to the minimum XY corner, and child offsets
            // below are measured from that point.
            groupBody.Position = originalWorldOrigin;

            foreach (var c in childBodies)
            {
                if (c.Shape is Shape2D childShape)
                {
                    // Only the child body's Z rotation is kept, and skew starts at zero. The
                    // child's world origin minus the group origin becomes its offset. Example: a
                    // child whose origin lies at (15, 8) with the group origin at (10, 5) gets
                    // offset (5, 3). Bodies whose shape is not a Shape2D are left out of the group
                    // even though they widened the bounds.
                    double angleRad = ExtractZRotation(c.Rotation);
                    // The child's origin in world coordinates, relative to the new group origin.
                    Trsf childTransform = c.GetTransformation();
                    Pnt childWorldOrigin = new Pnt(0.0, 0.0, 0.0)
                        .Transformed(childTransform);
                    double relX = childWorldOrigin.X - originalWorldOrigin.X;
                    double relY = childWorldOrigin.Y - originalWorldOrigin.Y;

                    // The child shape, and every shape inside it when it is a group, is rebound to
                    // the group body.
                    childShape.Body = groupBody;
                    if (childShape is Group2D nestedGroup)
                        nestedGroup.UpdateChildBodies(groupBody);

                    g._Children.Add(new ChildEntry
                    {
                        Name = c.Name,
                        PenNumber = c.PenNumber,
                        OffsetX = relX,
                        OffsetY = relY,
                        Z = c.Position.Z,
                        Rotation = angleRad,
                        SkewX = 0.0,
                        SkewY = 0.0,
                        Shape = childShape
                    });
                }
            }
            return g;
        }

        /// <summary>
        /// Transforms a child's lightweight corners by its full body transform and widens the world
        /// bounds. It returns false when there is no body, no 2D shape, or no lightweight vertices.
        /// </summary>
        private static bool TryAddLightweightWorldBounds(
            Body childBody, ref double minX, ref double minY, ref double maxX, ref double maxY)
        {
            if (childBody?.Shape is not Shape2D shape ||
                !_TryGetLightweightVertices(shape, out double[] xs, out double[] ys))
                return false;

            var transform = childBody.GetTransformation();
            int count = Math.Min(xs?.Length ?? 0, ys?.Length ?? 0);
            for (int i = 0; i < count; i++)
                AddWorldBoundsCorner(
                    new Pnt(xs[i], ys[i], 0.0).Transformed(transform),
                    ref minX, ref minY, ref maxX, ref maxY);
            return true;
        }

        private static void AddWorldBoundsCorner(
            Pnt p, ref double minX, ref double minY, ref double maxX, ref double maxY)
        {
            if (p.X < minX) minX = p.X;
            if (p.Y < minY) minY = p.Y;
            if (p.X > maxX) maxX = p.X;
            if (p.Y > maxY) maxY = p.Y;
        }

        /// <summary>Returns the rotation about Z of a quaternion, in radians.</summary>
        public static double ExtractZRotation(Quaternion q)
        {
            // For a pure rotation about Z, q = (0, 0, sin(θ/2), cos(θ/2)), so twice atan2(z, w)
            // recovers θ; the X and Y components are ignored. Example: (0, 0, sin 0.25, cos 0.25)
            // gives 0.5.
            return 2.0 * Math.Atan2(q.Z, q.W);
        }

        // Update the cached Body reference of all child shapes, recursively into nested groups.
        public void UpdateChildBodies(Body body)
        {
            _UpdateChildBodies(body, []);
        }

        private void _UpdateChildBodies(Body body, HashSet<Group2D> visited)
        {
            // Dependencies are resynchronized before rebinding. visited is never cleared during a
            // call, so each group is updated once even when shared or cyclic.
            if (!visited.Add(this)) return;
            SynchronizeChildDependencies();
            foreach (var entry in _Children)
            {
                if (entry?.Shape != null)
                {
                    entry.Shape.Body = body;
                    if (entry.Shape is Group2D nestedGroup)
                        nestedGroup._UpdateChildBodies(body, visited);
                }
            }
        }

        /// <summary>
        /// Every child's full display polylines, mapped by the child display transform into the
        /// group frame, with no pens and no dashing.
        /// </summary>
        public IReadOnlyList<Pnt2d[]> GetDisplayPolylines() => _CollectDisplayPolylines(false);

        /// <summary>
        /// Flattens all contour sets into one list and loses the set boundaries.
        /// </summary>
        public IReadOnlyList<Pnt2d[]> GetBooleanPolylines(double localTolerance) =>
            GetBooleanContourSets(localTolerance).SelectMany(set => set).ToArray();

        public IReadOnlyList<IReadOnlyList<Pnt2d[]>> GetBooleanContourSets(double localTolerance) =>
            GetBooleanContourSets(localTolerance, 1e-7);

        /// <summary>
        /// Collects each child's Boolean contour sets in group coordinates, one output set per
        /// child set. Both tolerances are converted into each child's local terms through its
        /// matrix before the child is asked. The result is empty if any child is not a display
        /// provider, or returns no sets, an empty set or an empty contour, or has a non-positive
        /// closure tolerance, or if the total exceeds 2,000,000 points. A partial result is never
        /// returned.
        /// </summary>
        public IReadOnlyList<IReadOnlyList<Pnt2d[]>> GetBooleanContourSets(double localTolerance, double localClosureTolerance)
        {
            if (_Children == null || _Children.Count == 0)
                return Array.Empty<IReadOnlyList<Pnt2d[]>>();

            var result = new List<IReadOnlyList<Pnt2d[]>>();
            long totalPoints = 0;
            foreach (var entry in _Children)
            {
                if (entry?.Shape is not IDisplay2DProvider display)
                    return Array.Empty<IReadOnlyList<Pnt2d[]>>();

                GetChildDisplayTransform(entry, out double m11, out double m12, out double m21,
                    out double m22, out double t1, out double t2);
                double childTolerance = ManagedCurveTessellator.GetLocalTolerance(m11, m12, m21, m22, localTolerance);
                double childClosureTolerance = ManagedCurveTessellator.GetStrictLocalTolerance(m11, m12, m21, m22, localClosureTolerance);
                if (!(childClosureTolerance > 0.0))
                    return Array.Empty<IReadOnlyList<Pnt2d[]>>();

                var childSets = display.GetBooleanContourSets(childTolerance, childClosureTolerance);
                if (childSets == null || childSets.Count == 0)
                    return Array.Empty<IReadOnlyList<Pnt2d[]>>();

                foreach (var childSet in childSets)
                {
                    if (childSet == null || childSet.Count == 0)
                        return Array.Empty<IReadOnlyList<Pnt2d[]>>();
                    var transformedSet = new List<Pnt2d[]>(childSet.Count);
                    foreach (var contour in childSet)
                    {
                        if (contour == null || contour.Length == 0)
                            return Array.Empty<IReadOnlyList<Pnt2d[]>>();
                        totalPoints = checked(totalPoints + contour.Length);
                        if (totalPoints > 2000000L)
                            return Array.Empty<IReadOnlyList<Pnt2d[]>>();
                        transformedSet.Add(_TransformDisplayPolyline(contour, m11, m12, m21, m22, t1, t2));
                    }
                    result.Add(transformedSet);
                }
            }
            return result;
        }

        /// <summary>
        /// With its own fill, the group shows its children's full polylines as outlines only when
        /// outlining is enabled, and nothing otherwise. Without its own fill, each child's visible
        /// outlines are shown. This group's dashing is applied last.
        /// </summary>
        public IReadOnlyList<Pnt2d[]> GetDisplayOutlines()
        {
            IReadOnlyList<Pnt2d[]> outlines = _HasOwnFill()
                ? (Engraving.IsOutlineEnabled ? GetDisplayPolylines() : Array.Empty<Pnt2d[]>())
                : _CollectDisplayPolylines(true);
            return DashedPolyline2DHelper.Apply(this, outlines);
        }

        /// <summary>
        /// Same choice as GetDisplayOutlines, but tagged with pens. Own-fill outlines carry no
        /// per-polyline pen list, while child outlines carry one pen per polyline.
        /// </summary>
        public PenIndexedPolylines GetDisplayOutlinesByPen()
        {
            PenIndexedPolylines outlines = _HasOwnFill()
                ? _UseTopLevelPen(Engraving.IsOutlineEnabled ? GetDisplayPolylines() : Array.Empty<Pnt2d[]>())
                : _CollectDisplayPolylinesByPen(true, false);
            return DashedPolyline2DHelper.Apply(this, outlines);
        }

        /// <summary>
        /// With its own fill, the group hatches itself as one shape and returns no per-polyline
        /// pens. Otherwise child hatches are collected with each child's resolved fill pen.
        /// </summary>
        public PenIndexedPolylines GetDisplayHatchesByPen()
        {
            if (_HasOwnFill())
                return _UseTopLevelPen(GetDisplayHatches());
            return _CollectDisplayPolylinesByPen(false, true);
        }

        /// <summary>
        /// Empty input becomes two empty arrays; anything else is returned with a null pen list.
        /// </summary>
        private static PenIndexedPolylines _UseTopLevelPen(IReadOnlyList<Pnt2d[]> polylines)
        {
            if (polylines == null || polylines.Count == 0)
                return new PenIndexedPolylines(Array.Empty<Pnt2d[]>(), Array.Empty<int>());
            return new PenIndexedPolylines(polylines, null);
        }

        /// <summary>
        /// Gathers child outlines or hatches with one pen per polyline, so the pen list always
        /// matches the polyline list. Hatches first try the flat segment fast path. A pen-indexed
        /// child's own pens are used only when their count matches its polylines. A missing or
        /// negative pen falls back to the entry's pen for outlines, or to the resolved fill pen for
        /// hatches. Null or empty polylines are skipped.
        /// </summary>
        private PenIndexedPolylines _CollectDisplayPolylinesByPen(bool visibleOutlinesOnly, bool collectHatches)
        {
            if (_Children == null || _Children.Count == 0)
                return new PenIndexedPolylines(Array.Empty<Pnt2d[]>(), Array.Empty<int>());
            if (collectHatches && _TryCollectFlatDisplayHatchesByPen(out var flat))
                return flat;

            var polylines = new List<Pnt2d[]>();
            var pens = new List<int>();
            foreach (var entry in _Children)
            {
                if (entry?.Shape is not IDisplay2DProvider display)
                    continue;

                IReadOnlyList<Pnt2d[]> childPolylines;
                IReadOnlyList<int> childPens = null;
                if (entry.Shape is IPenIndexedDisplay2DProvider penIndexed)
                {
                    var byPen = collectHatches ? penIndexed.GetDisplayHatchesByPen() : penIndexed.GetDisplayOutlinesByPen();
                    childPolylines = byPen.Polylines;
                    if (byPen.PenNumbers?.Count == childPolylines?.Count)
                        childPens = byPen.PenNumbers;
                }
                else
                    childPolylines = collectHatches ? display.GetDisplayHatches()
                        : visibleOutlinesOnly ? display.GetDisplayOutlines() : display.GetDisplayPolylines();

                if (childPolylines == null || childPolylines.Count == 0)
                    continue;

                GetChildDisplayTransform(entry, out double m11, out double m12, out double m21,
                    out double m22, out double t1, out double t2);
                int pen = collectHatches ? _ResolveChildHatchDisplayPen(entry.Shape, entry.PenNumber) : entry.PenNumber;
                for (int i = 0; i < childPolylines.Count; i++)
                {
                    var polyline = childPolylines[i];
                    if (polyline == null || polyline.Length == 0)
                        continue;
                    polylines.Add(_TransformDisplayPolyline(polyline, m11, m12, m21, m22, t1, t2));
                    int childPen = childPens != null ? childPens[i] : -1;
                    pens.Add(childPen >= 0 ? childPen : pen);
                }
            }
            return new PenIndexedPolylines(polylines, pens);
        }

        /// <summary>
        /// Resolves a child's hatch pen in this order: a display fill preview pen, the chosen
        /// display fill slot 0–2, slot 3, slot 2, and then the main hatch when enabled with a
        /// non-default style. A negative result falls back to the inherited entry pen. Example: no
        /// preview, DisplayFillSlot −1, slot 3 disabled, slot 2 enabled with a style and pen 4
        /// gives 4.
        /// </summary>
        private static int _ResolveChildHatchDisplayPen(Shape shape, int inheritedPen)
        {
            int? previewPen = DisplayFillPenPreview.GetPen(shape);
            if (previewPen.HasValue)
                return previewPen.Value;

            var config = (shape as IEngravable)?.Engraving;
            int pen;
            if (config == null)
                pen = -1;
            else if (config.DisplayFillSlot >= 0 && config.DisplayFillSlot <= 2)
                pen = config.GetFillSlotPenNumber(config.DisplayFillSlot);
            else if (config.Slot3Enabled && config.Slot3Style != default)
                pen = config.Slot3PenNumber;
            else if (config.Slot2Enabled && config.Slot2Style != default)
                pen = config.Slot2PenNumber;
            else if (config.IsFillEnabled && config.Style != default)
                pen = config.HatchPenNumber;
            else
                pen = -1;
            return pen < 0 ? inheritedPen : pen;
        }

        /// <summary>
        /// Fast path for hatches stored as flat segment arrays of four doubles each (x1, y1, x2,
        /// y2). If any non-empty child hatch list is not FlatHatchSegments, it returns false and
        /// the caller uses the per-polyline path. Otherwise every segment is transformed into one
        /// new flat array with one pen per segment. Each pen is the child's own pen when given and
        /// non-negative, else the child's resolved fill pen.
        /// </summary>
        private bool _TryCollectFlatDisplayHatchesByPen(out PenIndexedPolylines result)
        {
            var batches = new List<_FlatHatchBatch>(_Children.Count);
            long segmentCount = 0;
            foreach (var entry in _Children)
            {
                if (entry?.Shape is not IDisplay2DProvider display)
                    continue;

                IReadOnlyList<Pnt2d[]> hatches;
                IReadOnlyList<int> hatchPens = null;
                if (entry.Shape is IPenIndexedDisplay2DProvider penIndexed)
                {
                    var byPen = penIndexed.GetDisplayHatchesByPen();
                    hatches = byPen.Polylines;
                    if (byPen.PenNumbers?.Count == hatches?.Count)
                        hatchPens = byPen.PenNumbers;
                }
                else
                    hatches = display.GetDisplayHatches();

                if (hatches == null || hatches.Count == 0)
                    continue;
                if (hatches is not FlatHatchSegments segments)
                {
                    result = default;
                    return false;
                }
                GetChildDisplayTransform(entry, out double m11, out double m12, out double m21,
                    out double m22, out double t1, out double t2);
                segmentCount = checked(segmentCount + segments.Count);
                batches.Add(new _FlatHatchBatch(segments.Flat, hatchPens,
                    _ResolveChildHatchDisplayPen(entry.Shape, entry.PenNumber), m11, m12, m21, m22, t1, t2));
            }

            if (segmentCount == 0)
            {
                result = new PenIndexedPolylines(Array.Empty<Pnt2d[]>(), Array.Empty<int>());
                return true;
            }

            // checked throws rather than wraps when the combined segment count or its four-value
            // point array exceeds int range.
            int total = checked((int)segmentCount);
            var points = new double[checked(total * 4)];
            var pens = new int[total];
            int pointIndex = 0;
            int penIndex = 0;
            foreach (var batch in batches)
            {
                var source = batch.Points;
                for (int i = 0; i < source.Length; i += 4)
                {
                    double x1 = source[i];
                    double y1 = source[i + 1];
                    points[pointIndex++] = batch.M11 * x1 + batch.M12 * y1 + batch.T1;
                    points[pointIndex++] = batch.M21 * x1 + batch.M22 * y1 + batch.T2;
                    double x2 = source[i + 2];
                    double y2 = source[i + 3];
                    points[pointIndex++] = batch.M11 * x2 + batch.M12 * y2 + batch.T1;
                    points[pointIndex++] = batch.M21 * x2 + batch.M22 * y2 + batch.T2;
                    // The segment index is the flat offset divided by 4, which matches the child's
                    // per-segment pen list.
                    int segment = i / 4;
                    int pen = batch.PenNumbers != null && segment < batch.PenNumbers.Count ? batch.PenNumbers[segment] : -1;
                    pens[penIndex++] = pen >= 0 ? pen : batch.DefaultPen;
                }
            }
            result = new PenIndexedPolylines(new FlatHatchSegments(points), pens);
            return true;
        }

        /// <summary>
        /// Version without pens: each child's visible outlines or full polylines are mapped into
        /// the group frame. Non-provider children and empty polylines are skipped.
        /// </summary>
        private IReadOnlyList<Pnt2d[]> _CollectDisplayPolylines(bool visibleOutlinesOnly)
        {
            if (_Children == null || _Children.Count == 0)
                return Array.Empty<Pnt2d[]>();

            var result = new List<Pnt2d[]>();
            foreach (var entry in _Children)
            {
                if (entry?.Shape is not IDisplay2DProvider display)
                    continue;
                var polylines = visibleOutlinesOnly ? display.GetDisplayOutlines() : display.GetDisplayPolylines();
                if (polylines == null || polylines.Count == 0)
                    continue;
                GetChildDisplayTransform(entry, out double m11, out double m12, out double m21,
                    out double m22, out double t1, out double t2);
                foreach (var polyline in polylines)
                    if (polyline != null && polyline.Length != 0)
                        result.Add(_TransformDisplayPolyline(polyline, m11, m12, m21, m22, t1, t2));
            }
            return result;
        }

        /// <summary>
        /// With its own fill, the group is hatched directly through DirectHatchHelper with its own
        /// config. Otherwise the pen-tagged child hatches are returned without their pens.
        /// </summary>
        public IReadOnlyList<Pnt2d[]> GetDisplayHatches()
        {
            if (_Children == null || _Children.Count == 0)
                return Array.Empty<Pnt2d[]>();
            if (_HasOwnFill())
                return DirectHatchHelper.Hatches(this, Engraving);
            return GetDisplayHatchesByPen().Polylines;
        }

        /// <summary>
        /// Same matrix and translation as _CreateChildTransform, returned as six numbers for
        /// managed 2D work: x′ = m11·x + m12·y + t1 and y′ = m21·x + m22·y + t2.
        /// </summary>
        internal void GetChildDisplayTransform(ChildEntry entry, out double m11, out double m12,
            out double m21, out double m22, out double t1, out double t2)
        {
            double cos = Math.Cos(entry.Rotation);
            double sin = Math.Sin(entry.Rotation);
            double tanX = Math.Tan(entry.SkewX);
            double tanY = Math.Tan(entry.SkewY);
            double mx = entry.MirrorX ? -1.0 : 1.0;
            double my = entry.MirrorY ? -1.0 : 1.0;

            m11 = _ScaleX * mx * (cos - sin * tanY);
            m12 = _ScaleX * my * (cos * tanX - sin);
            m21 = _ScaleY * mx * (sin + cos * tanY);
            m22 = _ScaleY * my * (sin * tanX + cos);
            t1 = entry.OffsetX * _ScaleX;
            t2 = entry.OffsetY * _ScaleY;
        }

        private static Pnt2d[] _TransformDisplayPolyline(Pnt2d[] poly, double m11, double m12,
            double m21, double m22, double t1, double t2)
        {
            var result = new Pnt2d[poly.Length];
            for (int i = 0; i < poly.Length; i++)
            {
                var point = poly[i];
                result[i] = new Pnt2d(m11 * point.X + m12 * point.Y + t1, m21 * point.X + m22 * point.Y + t2);
            }
            return result;
        }

        /// <summary>
        /// With its own fill, the group's own config decides. Otherwise the result is true as soon
        /// as any child display provider supports direct hatching.
        /// </summary>
        public bool SupportsDirectHatch
        {
            get
            {
                if (_HasOwnFill())
                    return DirectHatchHelper.SupportsLinearFill(Engraving);
                if (_Children == null)
                    return false;
                foreach (var entry in _Children)
                    if (entry?.Shape is IDisplay2DProvider display && display.SupportsDirectHatch)
                        return true;
                return false;
            }
        }

        /// <summary>
        /// A null config counts as no fill.
        /// </summary>
        private bool _HasOwnFill() => Engraving?.HasEnabledFill ?? false;

        /// <summary>
        /// Follows the selection from the body's root group downward and records a frame at each
        /// level: group, entry, index, shape, group scale and placement values. It succeeds at the
        /// first entry holding the given child. It throws if the body holds no group, the path ends
        /// at an invalid index or a non-group before the child, or a group repeats. The capture
        /// then requires the selection path to stay unchanged.
        /// </summary>
        internal static ChildPlacementCapture CaptureSelectedChildPlacement(Body body, Shape2D child)
        {
            if (body?.Shape is not Group2D root || child == null)
                throw new InvalidOperationException("A selected group child is required.");

            var frames = new List<ChildPlacementCapture.Frame>();
            var visited = new HashSet<Group2D>();
            for (var group = root; visited.Add(group); )
            {
                int index = group.SelectedChildIndex;
                if (index < 0 || index >= group.Children.Count || group.Children[index]?.Shape == null)
                    break;
                var entry = group.Children[index];
                frames.Add(new ChildPlacementCapture.Frame(group, entry, index, entry.Shape,
                    group.ScaleX, group.ScaleY, ChildPlacementValues.Read(entry)));
                if (entry.Shape == child)
                    return new ChildPlacementCapture(body, child, frames.ToArray(), true);
                if (entry.Shape is not Group2D next)
                    break;
                group = next;
            }
            throw new InvalidOperationException("The selected group child address changed.");
        }

        /// <summary>
        /// Rebuilds a capture from saved identifiers instead of the selection. Each group on the
        /// path must have its saved Guid, and the next group, or the child at the end, must appear
        /// in exactly one entry of the group above. The result does not require the selection to
        /// match.
        /// </summary>
        private static ChildPlacementCapture RestoreChildPlacementCapture(Model owner, Guid bodyId, Guid[] groupIds, Guid childId)
        {
            if (owner.FindInstance(bodyId) is not Body body || body.Shape is not Group2D root || root.Guid != groupIds[0])
                throw new InvalidOperationException("The group child history owner is missing.");

            var frames = new List<ChildPlacementCapture.Frame>();
            var group = root;
            for (int i = 0; i < groupIds.Length; i++)
            {
                if (group.Guid != groupIds[i])
                    throw new InvalidOperationException("The group history path changed.");
                Guid next = i + 1 < groupIds.Length ? groupIds[i + 1] : childId;
                var matches = group.Children
                    .Select((entry, index) => (Entry: entry, Index: index))
                    .Where(item => item.Entry?.Shape != null && item.Entry.Shape.Guid == next)
                    .ToArray();
                if (matches.Length != 1)
                    throw new InvalidOperationException("The group history child is missing or ambiguous.");
                var (match, matchIndex) = matches[0];
                frames.Add(new ChildPlacementCapture.Frame(group, match, matchIndex, match.Shape,
                    group.ScaleX, group.ScaleY, ChildPlacementValues.Read(match)));
                if (i + 1 < groupIds.Length)
                    group = match.Shape as Group2D ?? throw new InvalidOperationException("The group history parent is missing.");
            }
            return new ChildPlacementCapture(body, frames[frames.Count - 1].Shape, frames.ToArray(), false);
        }

        /// <summary>
        /// Maps all four corners through the map and returns their axis-aligned box, so rotated
        /// bounds grow to the enclosing box. Bit 0 of the corner index picks the X extreme and bit
        /// 1 the Y extreme. Invalid input or any non-finite corner gives empty bounds.
        /// </summary>
        private static DisplayBounds2D MapBounds(DisplayBounds2D bounds, Affine2D map)
        {
            if (!bounds.IsValid)
                return DisplayBounds2D.Empty;
            var mapped = DisplayBounds2D.Empty;
            for (int corner = 0; corner < 4; corner++)
            {
                var (x, y) = map.TransformPoint(
                    (corner & 1) == 0 ? bounds.XMin : bounds.XMax,
                    (corner & 2) == 0 ? bounds.YMin : bounds.YMax);
                if (!double.IsFinite(x) || !double.IsFinite(y))
                    return DisplayBounds2D.Empty;
                mapped = mapped.Union(new DisplayBounds2D(x, y, x, y));
            }
            return mapped;
        }

        /// <summary>
        /// The captured placement values are used unless the caller supplies new ones.
        /// </summary>
        internal static PreparedTopologyEditPart PrepareChildTextReplacement(Model owner, ChildPlacementCapture capture,
            Text replacement, ChildPlacementValues? placement = null) =>
            new PreparedChildTextReplacement(owner, capture, replacement, placement ?? capture.Values);

        /// <summary>
        /// Replaces one member shape, held by one or more slots in groups of a body, with a
        /// PathCurve result, or removes it when the result is null. Install records history so the
        /// change can be undone. The constructor gives the result the member's Guid, prepared array
        /// flags and engraving config, so Guid-based lookups and modifiers can find it in the
        /// member's place.
        /// </summary>
        internal sealed class CleanupMemberEdit
        {
            private readonly Slot[] _Slots;
            private readonly Shape2D _Original;
            private readonly PathCurve _Result;
            private readonly Guid[] _AncestorIds;
            private readonly Guid[] _BoundIds;

            internal CleanupMemberEdit(Slot[] slots, PathCurve result, IEnumerable<Group2D> ancestors, IEnumerable<Shape2D> bound)
            {
                _Slots = slots;
                _Original = slots[0].Entry.Shape;
                _Result = result;
                // Ancestor Guids are reversed and deduplicated; each of these groups is
                // invalidated and notified after every apply.
                _AncestorIds = ancestors.Reverse().Select(group => group.Guid).Distinct().ToArray();
                _BoundIds = bound.Select(shape => shape.Guid).ToArray();
                if (result == null)
                    return;
                result.Guid = _Original.Guid;
                result.CopyPreparedArrayFlags(_Original);
                if (_Original is IEngravable engravable)
                    result.Engraving = engravable.Engraving;
            }

            /// <summary>
            /// Applies the edit forward on the live model and records a History that runs it
            /// backward when restored.
            /// </summary>
            internal void Install()
            {
                var root = _Slots[0].Group;
                Apply(root, true);
                root.Body.Model.UndoHandler.AddGroupCleanupChange(new History(this, root, false));
            }

            /// <summary>
            /// Reverses Install without recording history.
            /// </summary>
            internal void Rollback()
            {
                Apply(_Slots[0].Group, false);
            }

            /// <summary>
            /// Performs one slot change while keeping the group's selection on the same entry. With
            /// no replacement, the entry is removed and its index and selection state are
            /// remembered in the slot. With a replacement, the entry's shape is swapped, and when
            /// insert is set the entry goes back at the remembered index, clamped to the end,
            /// regaining the selection if nothing else is selected. The selection index is
            /// recomputed, −1 if the selected entry is gone, and written without notification.
            /// </summary>
            private static void ExchangeSlot(Slot slot, Group2D group, ChildEntry entry, Shape2D after, bool insert)
            {
                var children = group.Children;
                var selected = group.SelectedChildIndex >= 0 && group.SelectedChildIndex < children.Count
                    ? children[group.SelectedChildIndex] : null;
                if (after == null)
                {
                    slot.RemovedIndex = children.IndexOf(entry);
                    slot.WasSelected = selected == entry;
                    children.RemoveAt(slot.RemovedIndex);
                }
                else
                {
                    entry.Shape = after;
                    if (insert)
                    {
                        children.Insert(Math.Min(slot.RemovedIndex, children.Count), entry);
                        if (selected == null && slot.WasSelected)
                            selected = entry;
                    }
                }
                group._SelectedChildIndex = selected == null ? -1 : children.IndexOf(selected);
            }

            /// <summary>
            /// Applies the cleanup, without history, to groups not yet in a document. Every slot
            /// must still hold _Original in its detached group. Modifiers using _Original as an
            /// operand and shapes bound to it are redirected to the result. Removal with a null
            /// result is refused while any exist.
            /// </summary>
            internal void InstallDetached(IEnumerable<Shape2D> bound)
            {
                if (_Original.OwnerDocument != null || _Slots.Any(slot => slot.Group.OwnerDocument != null ||
                        slot.Entry.Shape != _Original || !slot.Group.Children.Contains(slot.Entry)))
                    throw new InvalidOperationException("A detached cleanup requires detached group members.");

                var modifiers = _Original.GetDependents().OfType<ModifierBase2D>()
                    .Where(modifier => modifier.Operands.Any(input => ReferenceEquals(input, _Original)))
                    .Distinct<ModifierBase2D>(ReferenceEqualityComparer.Instance)
                    .ToArray();
                var boundShapes = bound.Where(shape => shape.BoundTo == _Original).ToArray();
                if (_Result == null && (modifiers.Length != 0 || boundShapes.Length != 0))
                    throw new InvalidOperationException("A linked curve must keep its private address.");

                foreach (var slot in _Slots)
                    ExchangeSlot(slot, slot.Group, slot.Entry, _Result, false);
                foreach (var modifier in modifiers)
                    for (int i = 0; i < modifier.Operands.Count; i++)
                        if (ReferenceEquals(modifier.Operands[i], _Original))
                            modifier.ReplaceOperand(i, _Result);
                foreach (var shape in boundShapes)
                    shape.BoundTo = _Result;
            }

            /// <summary>
            /// Runs the edit in one direction on the live model. before is the shape expected in
            /// the model and after the one to install, and the current instance, found by Guid,
            /// must have before's type. Removal is refused while modifiers, bound shapes or
            /// body-link modifiers still address the member. Slots are resolved, in reverse when
            /// going backward so re-insertions restore the removal positions, and then exchanged.
            /// The registry and ownership are updated, modifiers are rewired, and notifications are
            /// queued.
            /// </summary>
            private void Apply(Group2D root, bool forward)
            {
                var body = root.Body;
                var owner = body.Model;
                Shape2D before = forward ? _Original : _Result;
                Shape2D after = forward ? _Result : _Original;
                var current = before == null ? null : owner.FindInstance(before.Guid) as Shape2D;
                if (before != null && current?.GetType() != before.GetType())
                    throw new InvalidOperationException("The group member to clean has changed.");

                var modifiers = current?.GetDependents().OfType<ModifierBase2D>()
                    .Where(modifier => modifier.Operands.Any(input => ReferenceEquals(input, current)))
                    .Distinct<ModifierBase2D>(ReferenceEqualityComparer.Instance)
                    .ToArray() ?? Array.Empty<ModifierBase2D>();
                var boundShapes = _BoundIds.Select(id => owner.FindInstance(id) as Shape2D)
                    .Where(shape => shape != null && shape.BoundTo == current)
                    .ToArray();
                var bodyModifiers = body.GetDependents().OfType<ModifierBase2D>()
                    .Where(modifier => modifier.Operands.OfType<BodyShapeOperand>()
                        .Any(link => link.Body == body && link.ShapeId == _Original.Guid))
                    .ToArray();
                if (after == null && (modifiers.Length != 0 || boundShapes.Length != 0 || bodyModifiers.Length != 0))
                    throw new InvalidOperationException("A linked curve must keep its source address.");

                var addresses = new List<(Slot Slot, Group2D Group, ChildEntry Entry)>();
                foreach (var slot in forward ? _Slots.AsEnumerable() : Enumerable.Reverse(_Slots))
                {
                    if (owner.FindInstance(slot.Group.Guid) is not Group2D group || group.Body != body)
                        throw new InvalidOperationException("The group owning the edited member is missing.");
                    var entry = slot.Entry;
                    // If the recorded entry no longer holds the current shape, another entry
                    // holding it that is not yet claimed is used, so several slots in one group
                    // map to distinct entries.
                    if (current != null && (!group.Children.Contains(entry) || entry.Shape != current))
                        entry = group.Children.FirstOrDefault(candidate => candidate.Shape == current &&
                            !addresses.Any(address => address.Entry == candidate));
                    if (entry == null)
                        throw new InvalidOperationException("The group member to clean is missing.");
                    addresses.Add((slot, group, entry));
                }
                foreach (var (slot, group, entry) in addresses)
                    ExchangeSlot(slot, group, entry, after, current == null);

                if (current != null)
                {
                    // The outgoing shape leaves the registry and loses array ownership before the
                    // incoming one is registered under the same Guid.
                    owner.Instances.Remove(current.Guid);
                    current.InstallPreparedArrayOwnership(null, null);
                }
                if (after != null)
                {
                    // A PathCurve being installed takes the engraving config of the shape it
                    // replaces, and the config is then pointed at this body.
                    if (after is PathCurve curve && current is IEngravable source)
                        curve.Engraving = source.Engraving;
                    after.InstallPreparedArrayOwnership(body, owner);
                    owner.RegisterInstance(after);
                    if (after is IEngravable engravable && engravable.Engraving is { } config && config.Body != body)
                        config.Body = body;
                }
                else if (current is IEngravable removed && removed.Engraving is { } removedConfig)
                    removedConfig.Body = null;

                foreach (var modifier in modifiers)
                {
                    for (int i = 0; i < modifier.Operands.Count; i++)
                        if (ReferenceEquals(modifier.Operands[i], current))
                            modifier.Operands[i] = after;
                    // Both shapes are non-null here: modifiers is empty when current is null, and
                    // removal with modifiers was refused above.
                    current.RemoveDependent(modifier);
                    after.AddDependent(modifier);
                    ObjectEditTransaction.Notify(() => modifier.Invalidate());
                }
                foreach (var shape in boundShapes)
                    ObjectEditTransaction.Notify(() => shape.BoundTo = after);
                foreach (var modifier in bodyModifiers)
                    ObjectEditTransaction.Notify(() => modifier.Invalidate());
                foreach (var id in _AncestorIds)
                {
                    if (owner.FindInstance(id) is Group2D group)
                    {
                        ObjectEditTransaction.Notify(() => group.Invalidate());
                        ObjectEditTransaction.Notify(() => group.RaisePropertyChanged(nameof(Children)));
                        ObjectEditTransaction.Notify(() => group.RaisePropertyChanged(nameof(SelectedChildIndex)));
                    }
                }
                ObjectEditTransaction.Notify(body.RaiseVisualChanged);
            }

            /// <summary>
            /// One place the member occupies. RemovedIndex and WasSelected are written on removal
            /// and read back on re-insertion.
            /// </summary>
            internal sealed class Slot
            {
                internal readonly Group2D Group;
                internal readonly ChildEntry Entry;
                internal int RemovedIndex;
                internal bool WasSelected;

                internal Slot(Group2D group, ChildEntry entry)
                {
                    Group = group;
                    Entry = entry;
                }
            }

            /// <summary>
            /// Undo action that applies the edit in its stored direction and then records a History
            /// for the opposite direction, so repeated restores alternate between the two states.
            /// </summary>
            private sealed class History : UndoAction
            {
                private readonly CleanupMemberEdit _Edit;
                private readonly bool _Forward;

                internal History(CleanupMemberEdit edit, Group2D group, bool forward)
                {
                    _Edit = edit;
                    _Forward = forward;
                    InstanceGuid = group.Guid;
                }

                public override void Restore(Entity instance, UndoHandler undo)
                {
                    var group = (Group2D)instance;
                    _Edit.Apply(group, _Forward);
                    undo.AddGroupCleanupChange(new History(_Edit, group, !_Forward));
                }
            }
        }

        /// <summary>
        /// One child's flat hatch segments with their pens, fallback pen and display transform,
        /// held until the combined array size is known.
        /// </summary>
        private readonly record struct _FlatHatchBatch(
            double[] Points,
            IReadOnlyList<int> PenNumbers,
            int DefaultPen,
            double M11,
            double M12,
            double M21,
            double M22,
            double T1,
            double T2);

        /// <summary>
        /// Value copy of an entry's placement. Record equality compares all eight fields, which
        /// IsCurrent, IsNoOp and HasSameResult rely on.
        /// </summary>
        internal readonly record struct ChildPlacementValues(
            double X, double Y, double Z, double Rotation, double SkewX, double SkewY, bool MirrorX, bool MirrorY)
        {
            internal static ChildPlacementValues Read(ChildEntry entry) =>
                new ChildPlacementValues(entry.OffsetX, entry.OffsetY, entry.Z, entry.Rotation,
                    entry.SkewX, entry.SkewY, entry.MirrorX, entry.MirrorY);

            /// <summary>
            /// Translation times the rotation, skew and mirror part, so the offset is applied last,
            /// with no group scale.
            /// </summary>
            internal Affine2D Matrix =>
                Affine2D.Translate(X, Y).Multiply(Affine2D.RotSkewMirror(Rotation, SkewX, SkewY, MirrorX, MirrorY));

            /// <summary>
            /// Writes every field back to the entry; the skew setters still apply their vector
            /// union guard.
            /// </summary>
            internal void Install(ChildEntry entry)
            {
                entry.OffsetX = X;
                entry.OffsetY = Y;
                entry.Z = Z;
                entry.Rotation = Rotation;
                entry.SkewX = SkewX;
                entry.SkewY = SkewY;
                entry.MirrorX = MirrorX;
                entry.MirrorY = MirrorY;
            }
        }

        /// <summary>
        /// Snapshot of a group's four size fields. Install writes them back without undo or
        /// notifications, for raw installs and rollbacks.
        /// </summary>
        private readonly record struct ChildGroupDimensions(double BaseWidth, double BaseHeight, double Width, double Height)
        {
            internal static ChildGroupDimensions Read(Group2D group) =>
                new ChildGroupDimensions(group._BaseWidth, group._BaseHeight, group._Width, group._Height);

            internal void Install(Group2D group)
            {
                group._BaseWidth = BaseWidth;
                group._BaseHeight = BaseHeight;
                group._Width = Width;
                group._Height = Height;
            }
        }

        /// <summary>
        /// Snapshot of the path from a body's root group to one child, used to prepare and validate
        /// placement edits. ParentToBody maps the innermost group's unscaled coordinates to body
        /// coordinates. Each level contributes its group scale and, above the last level, the entry
        /// matrix placing the next group. BodyToWorldXY is the XY part of the body transform, read
        /// from the images of the origin and the unit axes. ParentYaw adds the body's Z rotation to
        /// the rotations along the path.
        /// </summary>
        internal sealed class ChildPlacementCapture
        {
            internal readonly Body Body;
            internal readonly Shape2D Child;
            internal readonly Frame[] Frames;
            internal readonly ChildPlacementValues Values;
            internal readonly Affine2D ParentToBody;
            internal readonly Affine2D BodyToWorldXY;
            internal readonly double ParentYaw;
            private readonly Pnt _Position;
            private readonly Quaternion _Rotation;
            private readonly bool _RequireSelection;

            internal Model Owner => Body.Model;

            internal ChildPlacementCapture(Body body, Shape2D child, Frame[] frames, bool selected)
            {
                Body = body;
                Child = child;
                Frames = frames;
                _RequireSelection = selected;
                _Position = body.Position;
                _Rotation = body.Rotation;
                Values = frames[frames.Length - 1].Values;

                var parentToBody = Affine2D.Identity;
                double yaw = ExtractZRotation(_Rotation);
                for (int i = 0; i < frames.Length; i++)
                {
                    var frame = frames[i];
                    parentToBody = parentToBody.Multiply(Affine2D.Scale(frame.ScaleX, frame.ScaleY));
                    if (i < frames.Length - 1)
                    {
                        parentToBody = parentToBody.Multiply(frame.Values.Matrix);
                        yaw += frame.Values.Rotation;
                    }
                }
                ParentToBody = parentToBody;
                ParentYaw = yaw;

                var transform = body.GetTransformation();
                var origin = Pnt.Origin.Transformed(transform);
                var xAxis = new Pnt(1.0, 0.0, 0.0).Transformed(transform);
                var yAxis = new Pnt(0.0, 1.0, 0.0).Transformed(transform);
                BodyToWorldXY = new Affine2D
                {
                    M11 = xAxis.X - origin.X,
                    M12 = yAxis.X - origin.X,
                    M21 = xAxis.Y - origin.Y,
                    M22 = yAxis.Y - origin.Y,
                    Tx = origin.X,
                    Ty = origin.Y
                };
            }

            /// <summary>
            /// True only while the body, its exact position and rotation, the registry entries for
            /// body, child and groups, and every frame are unchanged. Comparison is exact, so any
            /// body move, however small, makes a prepared edit stale.
            /// </summary>
            internal bool IsCurrent =>
                Owner != null && Enumerable.Contains<InteractiveEntity>(Owner, Body) &&
                Body.OwnerDocument == Owner && Owner.FindInstance(Body.Guid) == Body &&
                Body.Shape == Frames[0].Group && Child.Body == Body &&
                Owner.FindInstance(Child.Guid) == Child &&
                _Position.X.Equals(Body.Position.X) && _Position.Y.Equals(Body.Position.Y) &&
                _Position.Z.Equals(Body.Position.Z) &&
                _Rotation.X.Equals(Body.Rotation.X) && _Rotation.Y.Equals(Body.Rotation.Y) &&
                _Rotation.Z.Equals(Body.Rotation.Z) && _Rotation.W.Equals(Body.Rotation.W) &&
                Frames.All(frame => frame.Group.Body == Body &&
                                    Owner.FindInstance(frame.Group.Guid) == frame.Group &&
                                    frame.IsCurrent(_RequireSelection));

            /// <summary>
            /// Child-local to world XY for given placement values: body map, then path map, then
            /// entry matrix.
            /// </summary>
            internal Affine2D WorldMap(ChildPlacementValues value) =>
                BodyToWorldXY.Multiply(ParentToBody).Multiply(value.Matrix);

            /// <summary>
            /// Maps the child's local bounds to world and picks one of nine anchors. anchor % 3
            /// picks left, centre or right, and anchor / 3 picks top (YMax), middle or bottom
            /// (YMin). Example: anchor 4 is the centre and anchor 6 is bottom-left.
            /// </summary>
            internal (double X, double Y) Anchor(DisplayBounds2D bounds, ChildPlacementValues value, int anchor)
            {
                var mapped = MapBounds(bounds, WorldMap(value));
                if (!mapped.IsValid)
                    throw new ArgumentException("The group child anchor is not finite.");
                double x = (anchor % 3) switch
                {
                    0 => mapped.XMin,
                    1 => (mapped.XMin + mapped.XMax) * 0.5,
                    _ => mapped.XMax
                };
                double y = (anchor / 3) switch
                {
                    0 => mapped.YMax,
                    1 => (mapped.YMin + mapped.YMax) * 0.5,
                    _ => mapped.YMin
                };
                return (x, y);
            }

            /// <summary>
            /// Effective child scale from the path and the placement, without the body. X is the
            /// linear part's ScaleX, and Y is |determinant| / X, so the area factor is preserved.
            /// Example: if ScaleX reports 2 and the determinant is 6, the result is (2, 3). Tiny or
            /// non-finite values throw.
            /// </summary>
            internal (double Width, double Height) OrientedScale(ChildPlacementValues value)
            {
                var linear = ParentToBody.Multiply(value.Matrix).LinearPart;
                double scaleX = linear.ScaleX;
                double scaleY = scaleX > 1e-12 ? Math.Abs(linear.Determinant) / scaleX : 0.0;
                if (!double.IsFinite(scaleX) || !double.IsFinite(scaleY) || scaleX <= 1e-12 || scaleY <= 1e-12)
                    throw new ArgumentException("The group child dimensions cannot be resolved.");
                return (scaleX, scaleY);
            }

            /// <summary>
            /// Converts a world XY shift into a change of the entry offset by inverting the linear
            /// part of the body and path maps. The entry matrix is left out because the offset sits
            /// outside it. Near-singular maps throw. Example: a path scaled by 2 turns a world
            /// shift of (4, 0) into an offset change of (2, 0).
            /// </summary>
            internal ChildPlacementValues ShiftWorld(ChildPlacementValues value, double dx, double dy)
            {
                if (dx == 0.0 && dy == 0.0)
                    return value;
                var linear = BodyToWorldXY.Multiply(ParentToBody).LinearPart;
                if (!double.IsFinite(linear.Determinant) || Math.Abs(linear.Determinant) < 1e-20)
                    throw new ArgumentException("The group child position cannot be resolved.");
                var (localX, localY) = linear.Inverted().TransformVector(dx, dy);
                return value with { X = value.X + localX, Y = value.Y + localY };
            }

            internal PreparedObjectEditPart Prepare(Model owner, ChildPlacementValues value) =>
                new PreparedChildPlacement(owner, this, value);

            /// <summary>
            /// One level of a captured path. It also snapshots the group's full entry list and, for
            /// every other entry, its shape, placement and display signature. IsCurrent can then
            /// detect reordering, replacement or edits of siblings as well as of the chosen entry.
            /// </summary>
            internal sealed record Frame(Group2D Group, ChildEntry Entry, int Index, Shape2D Shape,
                double ScaleX, double ScaleY, ChildPlacementValues Values)
            {
                private readonly ChildEntry[] _Entries = Group.Children.ToArray();
                private readonly (ChildEntry Entry, Shape2D Shape, ChildPlacementValues Values, long Signature)[] _Neighbors =
                    Group.Children
                        .Where(item => item != null && item != Entry)
                        .Select(item => (item, item.Shape, ChildPlacementValues.Read(item), item.Shape?.DisplaySignature ?? 0L))
                        .ToArray();

                internal bool IsCurrent(bool selected) =>
                    Group.Children.SequenceEqual(_Entries) &&
                    _Neighbors.All(item => item.Entry.Shape == item.Shape &&
                                           ChildPlacementValues.Read(item.Entry) == item.Values &&
                                           (item.Shape?.DisplaySignature ?? 0L) == item.Signature) &&
                    Index >= 0 && Index < Group.Children.Count &&
                    Group.Children[Index] == Entry && Entry.Shape == Shape &&
                    (!selected || Group.SelectedChildIndex == Index) &&
                    Group.ScaleX.Equals(ScaleX) && Group.ScaleY.Equals(ScaleY) &&
                    ChildPlacementValues.Read(Entry) == Values;
            }
        }

        /// <summary>
        /// Prepared edit that changes one nested child's placement and the stored size fields of
        /// every group on its path. Fresh edits compute the new sizes in PrepareComposition, while
        /// history replays bring them along. Install and rollback write raw fields, and Publish
        /// announces Width and Height from the innermost group outward.
        /// </summary>
        private sealed class PreparedChildPlacement : PreparedObjectEditPart
        {
            private readonly ChildPlacementCapture _Capture;
            private readonly ChildPlacementValues _Before;
            private readonly ChildPlacementValues _After;
            private readonly ChildGroupDimensions[] _BeforeDimensions;
            private ChildGroupDimensions[] _AfterDimensions;
            private readonly bool _History;
            private bool _RefreshGeometry;

            internal override Model Owner { get; }

            internal override string TargetKey => _Capture.Child.Guid.ToString() + "/group-child-placement";

            internal override bool IsNoOp =>
                _Before == _After && !_RefreshGeometry && _BeforeDimensions.SequenceEqual(_AfterDimensions);

            internal override IEnumerable<Shape> AffectedShapes =>
                _Capture.Frames.Select(frame => (Shape)frame.Group).Append(_Capture.Child);

            /// <summary>
            /// Empty for history replays, and also when X, Y and rotation are unchanged and no
            /// other part touches the leaf. A change to Z or skew alone does not count.
            /// </summary>
            internal override IEnumerable<Shape> ChangedGeometryShapes =>
                _History || (!_RefreshGeometry && !XYChanged) ? Array.Empty<Shape>() : AffectedShapes;

            private bool XYChanged =>
                _Before.X != _After.X || _Before.Y != _After.Y || _Before.Rotation != _After.Rotation;

            internal PreparedChildPlacement(Model owner, ChildPlacementCapture capture, ChildPlacementValues after,
                ChildGroupDimensions[] historyDimensions = null)
            {
                Owner = owner;
                _Capture = capture;
                _Before = capture.Values;
                _After = after;
                _BeforeDimensions = capture.Frames.Select(frame => ChildGroupDimensions.Read(frame.Group)).ToArray();
                _AfterDimensions = historyDimensions?.ToArray() ?? _BeforeDimensions.ToArray();
                _History = historyDimensions != null;
                ValidateBeforeInstall();
            }

            /// <summary>
            /// Throws when the owner differs, the capture is stale, or group sizes changed since
            /// preparation. Fresh edits also reject a non-finite value in any changed X, Y, Z or
            /// rotation; unchanged fields are not checked.
            /// </summary>
            internal override void ValidateBeforeInstall()
            {
                if (Owner != _Capture.Owner || !_Capture.IsCurrent ||
                    !_BeforeDimensions.SequenceEqual(_Capture.Frames.Select(frame => ChildGroupDimensions.Read(frame.Group))))
                    throw new InvalidOperationException("The prepared group child address or placement changed.");
                if (!_History &&
                    ((_Before.X != _After.X && !double.IsFinite(_After.X)) ||
                     (_Before.Y != _After.Y && !double.IsFinite(_After.Y)) ||
                     (_Before.Z != _After.Z && !double.IsFinite(_After.Z)) ||
                     (_Before.Rotation != _After.Rotation && !double.IsFinite(_After.Rotation))))
                    throw new ArgumentException("The group child placement must be finite.");
            }

            /// <summary>
            /// Recomputes every group size on the path, innermost first. The leaf's bounds come
            /// from another part's prepared array bounds when one supplies them (the last such part
            /// wins), else from its sample vertices. At each level the entries are mapped by their
            /// placement, with the edited entry using the new values at the innermost level, and
            /// the union gives the base size. That box, scaled by the group scale, becomes the
            /// bounds one level up. Example: a 2 × 2 child moved to offset (10, 0) beside a 2 × 2
            /// sibling at (0, 0) gives base width 12.
            /// </summary>
            internal override void PrepareComposition(IReadOnlyList<PreparedObjectEditPart> parts)
            {
                var leaf = _Capture.Child;
                _RefreshGeometry = parts.Any(part => part != this && !part.IsNoOp &&
                                                     part.AffectedShapes.Any(shape => shape == leaf));
                if (_History || (!XYChanged && !_RefreshGeometry))
                    return;

                var childBounds = DisplayBounds2D.Empty;
                foreach (var part in parts)
                    if (part != this && part.TryGetPreparedArrayBounds(leaf, Affine2D.Identity, out var prepared))
                        childBounds = prepared;
                if (!childBounds.IsValid)
                {
                    _GetBRepVertices(_Capture.Frames[_Capture.Frames.Length - 1].Entry, out var xs, out var ys);
                    for (int i = 0; i < Math.Min(xs.Length, ys.Length); i++)
                        childBounds = childBounds.Union(new DisplayBounds2D(xs[i], ys[i], xs[i], ys[i]));
                }

                for (int level = _Capture.Frames.Length - 1; level >= 0; level--)
                {
                    var frame = _Capture.Frames[level];
                    var groupBounds = DisplayBounds2D.Empty;
                    foreach (var entry in frame.Group.Children)
                    {
                        if (entry?.Shape == null)
                            continue;
                        var entryBounds = childBounds;
                        if (entry != frame.Entry)
                        {
                            entryBounds = DisplayBounds2D.Empty;
                            _GetBRepVertices(entry, out var xs, out var ys);
                            for (int i = 0; i < Math.Min(xs.Length, ys.Length); i++)
                                entryBounds = entryBounds.Union(new DisplayBounds2D(xs[i], ys[i], xs[i], ys[i]));
                        }
                        var values = level == _Capture.Frames.Length - 1 && entry == frame.Entry
                            ? _After : ChildPlacementValues.Read(entry);
                        groupBounds = groupBounds.Union(MapBounds(entryBounds, values.Matrix));
                    }
                    if (!groupBounds.IsValid)
                        throw new ArgumentException("The final group child bounds are unavailable.");
                    // Floored at 0.001 like the other size computations; the scaled size uses the
                    // absolute group scale.
                    double baseWidth = Math.Max(groupBounds.Width, 0.001);
                    double baseHeight = Math.Max(groupBounds.Height, 0.001);
                    _AfterDimensions[level] = new ChildGroupDimensions(baseWidth, baseHeight,
                        baseWidth * Math.Abs(frame.ScaleX), baseHeight * Math.Abs(frame.ScaleY));
                    childBounds = MapBounds(groupBounds, Affine2D.Scale(frame.ScaleX, frame.ScaleY));
                }
            }

            internal override ObjectEditState CaptureUndoState() =>
                new ChildPlacementState(_Capture.Body.Guid,
                    _Capture.Frames.Select(frame => frame.Group.Guid).ToArray(),
                    _Capture.Child.Guid, _Before, _BeforeDimensions);

            /// <summary>
            /// Applies the after state to a cloned model. Each resolved group gets its new sizes,
            /// and in the innermost group the entry holding the resolved child gets the new
            /// placement. Groups the resolver cannot find are skipped.
            /// </summary>
            internal override void ProjectToClone(Func<Guid, Entity> resolve)
            {
                for (int i = 0; i < _Capture.Frames.Length; i++)
                {
                    if (resolve(_Capture.Frames[i].Group.Guid) is not Group2D group)
                        continue;
                    _AfterDimensions[i].Install(group);
                    if (i == _Capture.Frames.Length - 1)
                    {
                        var child = resolve(_Capture.Child.Guid) as Shape;
                        var entry = group.Children.SingleOrDefault(candidate => candidate.Shape == child);
                        if (entry != null)
                            _After.Install(entry);
                    }
                }
            }

            /// <summary>
            /// Writes the placement and sizes without undo or notifications. RollbackRaw restores
            /// the captured before values the same way.
            /// </summary>
            internal override void InstallRaw()
            {
                _After.Install(_Capture.Frames[_Capture.Frames.Length - 1].Entry);
                for (int i = 0; i < _AfterDimensions.Length; i++)
                    _AfterDimensions[i].Install(_Capture.Frames[i].Group);
            }

            internal override void RollbackRaw()
            {
                _Before.Install(_Capture.Frames[_Capture.Frames.Length - 1].Entry);
                for (int i = 0; i < _BeforeDimensions.Length; i++)
                    _BeforeDimensions[i].Install(_Capture.Frames[i].Group);
            }

            internal override void Publish()
            {
                foreach (var frame in Enumerable.Reverse(_Capture.Frames))
                {
                    ObjectEditTransaction.Notify(() => frame.Group.RaisePropertyChanged(nameof(Group2D.Width)));
                    ObjectEditTransaction.Notify(() => frame.Group.RaisePropertyChanged(nameof(Group2D.Height)));
                }
            }

            /// <summary>
            /// Two prepared placements match when they target the same child with equal final
            /// values; sizes are not compared.
            /// </summary>
            internal override bool HasSameResult(PreparedObjectEditPart other) =>
                other is PreparedChildPlacement placement &&
                placement._Capture.Child == _Capture.Child && placement._After == _After;
        }

        /// <summary>
        /// Undo state holding identifiers plus the before values and sizes. Prepare rebuilds the
        /// capture along the Guid path and creates a history placement whose after sizes are the
        /// saved ones, so undo restores both placement and sizes.
        /// </summary>
        private sealed class ChildPlacementState : ObjectEditState
        {
            private readonly Guid _Body;
            private readonly Guid _Child;
            private readonly Guid[] _Groups;
            private readonly ChildPlacementValues _Values;
            private readonly ChildGroupDimensions[] _Dimensions;

            internal ChildPlacementState(Guid body, Guid[] groups, Guid child, ChildPlacementValues values,
                ChildGroupDimensions[] dimensions)
            {
                _Body = body;
                _Groups = groups;
                _Child = child;
                _Values = values;
                _Dimensions = dimensions.ToArray();
            }

            internal override PreparedObjectEditPart Prepare(Model owner) =>
                new PreparedChildPlacement(owner, RestoreChildPlacementCapture(owner, _Body, _Groups, _Child),
                    _Values, _Dimensions);
        }

        /// <summary>
        /// Prepared topology edit that swaps a selected Text child for a detached Text result in
        /// its group, together with a placement part. A fresh result takes the selected text's
        /// Guid, array flags and config. The constructor records both display signatures, the
        /// registry reference and the operand lists of modifiers that use the selected text. It
        /// also snapshots the dependents of every involved entity so rollback can put them back.
        /// </summary>
        private sealed class PreparedChildTextReplacement : PreparedTopologyEditPart
        {
            private readonly ChildPlacementCapture _Capture;
            private readonly Text _Before;
            private readonly Text _After;
            private readonly PreparedObjectEditPart _Placement;
            private readonly EngravingConfig _Config;
            private readonly long _Revision;
            private readonly long _ResultRevision;
            private readonly WeakReference<Entity> _BeforeRegistry;
            private readonly WeakReference<Entity> _AfterRegistry;
            private readonly Rewire[] _Rewires;
            private readonly (Entity Entity, WeakReference<IShapeDependent>[] Dependents)[] _Dependencies;
            private readonly bool _History;
            private bool _Started;

            internal override Model Owner { get; }
            internal override Body Body => _Capture.Body;
            internal override Shape BeforeShape => _Before;
            internal override Shape ResultShape => _After;
            internal override EngravingConfig Configuration => _Config;
            internal override bool IsHistory => _History;
            internal override bool ReplacesSource => true;
            internal override bool IsPresentationSelected =>
                _Capture.Frames.All(frame => frame.Group.SelectedChildIndex == frame.Index);
            internal override bool HasTopologyChange => true;
            internal override bool IsNoOp => false;
            internal override string TargetKey => _Before.Guid.ToString() + "/group-child-conversion";
            internal override bool IsBeforeCurrent => _Capture.IsCurrent;

            internal override bool IsResultCurrent =>
                Body.Model == Owner && Enumerable.Contains<InteractiveEntity>(Owner, Body) &&
                Owner.FindInstance(Body.Guid) == Body &&
                _Capture.Frames[_Capture.Frames.Length - 1].Entry.Shape == _After &&
                _After.Body == Body && _After.OwnerDocument == Owner &&
                Owner.FindInstance(_After.Guid) == _After;

            internal override IEnumerable<Shape> AffectedShapes =>
                _Placement.AffectedShapes.Append(_After)
                    .Concat(_Rewires.Select(item => (Shape)item.Modifier))
                    .Distinct<Shape>(ReferenceEqualityComparer.Instance);

            internal override IEnumerable<Shape> ChangedGeometryShapes =>
                _History
                    ? Array.Empty<Shape>()
                    : _Capture.Frames.Select(frame => (Shape)frame.Group).Append(_Before);

            internal PreparedChildTextReplacement(Model owner, ChildPlacementCapture capture, Text replacement,
                ChildPlacementValues placement, ObjectEditState historyPlacement = null)
            {
                Owner = owner;
                _Capture = capture ?? throw new ArgumentNullException(nameof(capture));
                _Before = capture.Child as Text ?? throw new ArgumentException("The selected child is not text or code.");
                _After = replacement ?? throw new ArgumentNullException(nameof(replacement));
                // Rejects a result that is the same object as the selected text or is already
                // attached to a body or document.
                if (_Before == _After || _After.Body != null || _After.OwnerDocument != null)
                    throw new InvalidOperationException("A conversion result must be a detached replacement.");
                _Config = _Before.Engraving ?? throw new InvalidOperationException("The text configuration is missing.");
                _History = historyPlacement != null;
                if (!_History)
                {
                    _After.Guid = _Before.Guid;
                    _After.CopyPreparedArrayFlags(_Before);
                    _After.Engraving = _Config;
                }
                _After.RefreshPreparedTextOwnership();
                // History replays rebuild the placement from its saved state; fresh edits prepare
                // it from the capture.
                _Placement = historyPlacement?.Prepare(owner) ?? capture.Prepare(owner, placement);
                _Revision = _Before.DisplaySignature;
                _ResultRevision = _After.DisplaySignature;
                Owner.Instances.TryGetValue(_Before.Guid, out _BeforeRegistry);
                _AfterRegistry = new WeakReference<Entity>(_After);
                _Rewires = _Before.GetDependents().OfType<ModifierBase2D>()
                    .Where(modifier => modifier.Operands.Any(input => ReferenceEquals(input, _Before)))
                    .Distinct<ModifierBase2D>(ReferenceEqualityComparer.Instance)
                    .Select(modifier => new Rewire(modifier, modifier.Operands.ToArray(),
                        modifier.Operands.Select(input => ReferenceEquals(input, _Before) ? _After : input).ToArray()))
                    .ToArray();
                _Dependencies = _Rewires
                    .SelectMany(item => item.Before.Concat(item.After))
                    .Select(input => input switch
                    {
                        Shape shape => (Entity)shape,
                        BodyShapeOperand link => link.Body,
                        _ => null
                    })
                    .Concat(new Entity[] { _Before, _After })
                    .Where(entity => entity != null)
                    .Distinct<Entity>(ReferenceEqualityComparer.Instance)
                    .Select(entity => (entity, entity is Shape shape
                        ? shape.ReadPreparedArrayDependents()
                        : ((Body)entity).ReadPreparedArrayDependents()))
                    .ToArray();
                ValidateBeforeInstall();
            }

            /// <summary>
            /// Checks the placement part first, then everything the swap relies on: the capture
            /// path, config ownership and registration, both display signatures, the result still
            /// detached and sharing the selected text's Guid, the registry entry for that Guid, and
            /// each rewired modifier's operand list compared by reference.
            /// </summary>
            internal override void ValidateBeforeInstall()
            {
                _Placement.ValidateBeforeInstall();
                if (_Capture.Owner != Owner || !_Capture.IsCurrent ||
                    _Before.Engraving != _Config || _After.Engraving != _Config ||
                    _Config.OwnerDocument != Owner || Owner.FindInstance(_Config.Guid) != _Config ||
                    _Before.DisplaySignature != _Revision || _After.DisplaySignature != _ResultRevision ||
                    _After.Body != null || _After.OwnerDocument != null || _After.Guid != _Before.Guid ||
                    !Owner.Instances.TryGetValue(_Before.Guid, out var registered) || registered != _BeforeRegistry)
                    throw new InvalidOperationException("The selected text, conversion result or registry changed.");
                foreach (var rewire in _Rewires)
                {
                    if (rewire.Modifier.OwnerDocument != Owner ||
                        Owner.FindInstance(rewire.Modifier.Guid) != rewire.Modifier ||
                        !Enumerable.SequenceEqual<object>(rewire.Modifier.Operands, rewire.Before, ReferenceEqualityComparer.Instance))
                        throw new InvalidOperationException("A converted text dependent changed.");
                }
            }

            /// <summary>
            /// Refuses composition with a non-no-op part that targets the selected text's code
            /// data, then lets the placement part size the groups. That sizing asks
            /// TryGetPreparedArrayBounds below for the replacement's bounds.
            /// </summary>
            internal override void PrepareComposition(IReadOnlyList<PreparedObjectEditPart> parts)
            {
                if (parts.Any(part => part != this && !part.IsNoOp &&
                                      part.TargetKey == _Before.Guid.ToString() + "/code-data"))
                    throw new InvalidOperationException("Code data must be composed into the conversion result.");
                _Placement.PrepareComposition(parts);
            }

            /// <summary>
            /// Answers only for the selected text, reporting the replacement's display bounds
            /// through the map. Non-finite bounds throw.
            /// </summary>
            internal override bool TryGetPreparedArrayBounds(Shape source, Affine2D map, out DisplayBounds2D bounds)
            {
                bounds = DisplayBounds2D.Empty;
                if (source != _Before)
                    return false;
                bounds = MapBounds(_After.GetDisplayBounds(), map);
                if (!bounds.IsValid)
                    throw new ArgumentException("The converted text has no finite planar bounds.");
                return true;
            }

            internal override ObjectEditState CaptureUndoState() =>
                new ChildTextReplacementState(Body.Guid,
                    _Capture.Frames.Select(frame => frame.Group.Guid).ToArray(),
                    _Before.Guid, _Before, _Placement.CaptureUndoState());

            /// <summary>
            /// Order: placement, entry swap, ownership transfer, registry entry for the shared Guid
            /// pointed at the result, then modifier rewiring. _Started lets RollbackRaw skip work
            /// when installing never began.
            /// </summary>
            internal override void InstallRaw()
            {
                _Started = true;
                _Placement.InstallRaw();
                _Capture.Frames[_Capture.Frames.Length - 1].Entry.Shape = _After;
                _Before.InstallPreparedArrayOwnership(null, null);
                _After.InstallPreparedArrayOwnership(Body, Owner);
                Owner.Instances[_Before.Guid] = _AfterRegistry;
                foreach (var rewire in _Rewires)
                    InstallConversionOperands(rewire.Modifier, rewire.After);
            }

            /// <summary>
            /// Undoes InstallRaw in reverse order, then restores each dependent list snapshotted in
            /// the constructor. This reverts registrations that rewiring added or removed.
            /// </summary>
            internal override void RollbackRaw()
            {
                if (!_Started)
                    return;
                foreach (var rewire in _Rewires)
                    InstallConversionOperands(rewire.Modifier, rewire.Before);
                Owner.Instances[_Before.Guid] = _BeforeRegistry;
                _After.InstallPreparedArrayOwnership(null, null);
                _Before.InstallPreparedArrayOwnership(Body, Owner);
                _Capture.Frames[_Capture.Frames.Length - 1].Entry.Shape = _Before;
                _Placement.RollbackRaw();
                foreach (var (entity, dependents) in _Dependencies)
                {
                    if (entity is Shape shape)
                        shape.RestorePreparedArrayDependents(dependents);
                    else
                        ((Body)entity).RestorePreparedArrayDependents(dependents);
                }
                _Started = false;
            }

            /// <summary>
            /// Unregisters the modifier from all current operands, replaces the operand list, and
            /// registers with the new operands. Null operands are skipped on both sides.
            /// </summary>
            private static void InstallConversionOperands(ModifierBase2D modifier, IShapeOperand[] operands)
            {
                foreach (var operand in modifier.Operands)
                    operand?.RemoveDependent(modifier);
                modifier.Operands.Clear();
                modifier.Operands.AddRange(operands);
                foreach (var operand in operands)
                    operand?.AddDependent(modifier);
            }

            /// <summary>
            /// Queues ownership refreshes for both texts, the placement notifications, and a
            /// Children notification for each group from innermost outward, then body-level change
            /// and visual notifications.
            /// </summary>
            internal override void Publish()
            {
                ObjectEditTransaction.Notify(_Before.RefreshPreparedTextOwnership);
                ObjectEditTransaction.Notify(_After.RefreshPreparedTextOwnership);
                _Placement.Publish();
                foreach (var frame in Enumerable.Reverse(_Capture.Frames))
                    ObjectEditTransaction.Notify(() => frame.Group.RaisePropertyChanged(nameof(Group2D.Children)));
                ObjectEditTransaction.Notify(() => Owner.InstanceChanged(Body));
                ObjectEditTransaction.Notify(Body.RaiseVisualChanged);
            }

            internal override bool HasSameResult(PreparedObjectEditPart other) =>
                other is PreparedChildTextReplacement replacement &&
                replacement._Before == _Before && replacement._After == _After &&
                _Placement.HasSameResult(replacement._Placement);

            /// <summary>
            /// Repeats the swap in a cloned model. The placement is projected, and a fresh copy of
            /// the result takes the selected text's Guid and the clone's config and is owned by the
            /// cloned body. The copy is placed into the cloned entry at the captured index, and
            /// cloned modifiers that referenced the cloned text are pointed at it. A cloned body
            /// attached to a document, or unresolvable addresses, throw.
            /// </summary>
            internal override void ProjectToClone(Func<Guid, Entity> resolve)
            {
                if (resolve(Body.Guid) is not Body body)
                    return;
                if (body.OwnerDocument != null ||
                    resolve(_Before.Guid) is not Text before ||
                    resolve(_Capture.Frames[_Capture.Frames.Length - 1].Group.Guid) is not Group2D group ||
                    resolve(_Config.Guid) is not EngravingConfig config)
                    throw new CylinderProjectionValidationException("The converted child preview address is unavailable.", null, null, null);

                _Placement.ProjectToClone(resolve);
                var clone = (Text)ExistingGeometryClone.Create(_After, out _);
                clone.RefreshPreparedTextOwnership();
                clone.Guid = before.Guid;
                clone.Engraving = config;
                clone.InstallPreparedArrayOwnership(body, null);
                var entry = group.Children[_Capture.Frames[_Capture.Frames.Length - 1].Index];
                if (entry.Shape != before)
                    throw new CylinderProjectionValidationException("The converted child preview address changed.", null, null, null);
                entry.Shape = clone;
                group.SynchronizeChildDependencies();
                foreach (var rewire in _Rewires)
                {
                    if (resolve(rewire.Modifier.Guid) is not ModifierBase2D modifier)
                        continue;
                    for (int i = 0; i < modifier.Operands.Count; i++)
                        if (ReferenceEquals(modifier.Operands[i], before))
                            modifier.Operands[i] = clone;
                }
            }

            internal override Shape ReplacedClone(Func<Guid, Entity> resolve) =>
                resolve(_Before.Guid) as Shape;

            /// <summary>
            /// Reads the shape at the captured index of the innermost cloned group; null when that
            /// group cannot be resolved.
            /// </summary>
            internal override Shape ResolveCloneResult(Func<Guid, Entity> resolve)
            {
                var frame = _Capture.Frames[_Capture.Frames.Length - 1];
                if (resolve(frame.Group.Guid) is not Group2D group)
                    return null;
                return group.Children[frame.Index].Shape;
            }

            /// <summary>
            /// Only the selected text is redirected to its result; every other source keeps its
            /// copy.
            /// </summary>
            internal override Shape ResolveCloneProjectionRoot(Shape originalSource, Shape copiedSource, Func<Guid, Entity> resolve)
            {
                if (originalSource != _Before)
                    return copiedSource;
                return ResolveCloneResult(resolve) ?? copiedSource;
            }

            private sealed record Rewire(ModifierBase2D Modifier, IShapeOperand[] Before, IShapeOperand[] After);
        }

        /// <summary>
        /// Undo state that keeps the selected Text object as the desired result, together with the
        /// placement's undo state. Prepare rebuilds the capture by Guid and prepares a history
        /// replacement, which does not copy Guid or config again.
        /// </summary>
        private sealed class ChildTextReplacementState : ObjectEditState
        {
            private readonly Guid _Body;
            private readonly Guid _Child;
            private readonly Guid[] _Groups;
            private readonly Text _Desired;
            private readonly ObjectEditState _Placement;

            internal ChildTextReplacementState(Guid body, Guid[] groups, Guid child, Text desired, ObjectEditState placement)
            {
                _Body = body;
                _Groups = groups;
                _Child = child;
                _Desired = desired;
                _Placement = placement;
            }

            internal override PreparedObjectEditPart Prepare(Model owner)
            {
                var capture = RestoreChildPlacementCapture(owner, _Body, _Groups, _Child);
                return new PreparedChildTextReplacement(owner, capture, _Desired, capture.Values, _Placement);
            }
        }
    }
}
