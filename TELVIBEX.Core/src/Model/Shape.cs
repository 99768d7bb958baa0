using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
    /// <summary>
    /// Base of every shape of a body's shape stack. A shape builds its geometry (BRep) lazily:
    /// GetBRep calls Make, which calls MakeInternal, and the result stays cached until Invalidate.
    /// Invalidate also tells every dependent (the modifiers and groups reading this shape), so a
    /// change of a parameter or operand rebuilds everything above it on next use. DisplaySignature
    /// changes with every invalidation, so views can tell that their copy is stale.
    /// </summary>
    [SerializeType]
    public abstract class Shape : Entity, IShapeOperand, IShapeDependent
    {
        [Flags]
        public enum MakeFlags
        {
            None = 0
        }

        public delegate void ShapeChangedEventHandler(Shape shape);

        /// <summary>
        /// Raised after any shape changed a property.
        /// </summary>
        public static event ShapeChangedEventHandler ShapeChanged;

        [ThreadStatic]
        private static int _RuntimeNotificationDepth;

        /// <summary>
        /// True while runtime (not persistent, not undoable) change notifications are raised.
        /// </summary>
        public static bool IsRuntimeChangeNotification => _RuntimeNotificationDepth > 0;

        private static long _SignatureCounter;

        private Body _Body;
        private TopoDS_Shape _BRep;
        private TopoDS_Shape _TransformedBRep;
        private bool _IsValid;
        private bool _IsMaking;
        private bool _Invalidating;
        private bool _IsSkipped;
        private bool _IsReversed;
        private long _DisplaySignature = Interlocked.Increment(ref _SignatureCounter);
        private readonly List<WeakReference<IShapeDependent>> _Dependents = new();

        /// <summary>
        /// Raised when the displayed geometry of the shape became stale.
        /// </summary>
        public event Action DisplayInvalidated;

        public virtual ShapeType ShapeType => ShapeType.Unknown;

        /// <summary>
        /// The type name unless a name was given; bodies localise it for display.
        /// </summary>
        public override string Name
        {
            get => base.Name ?? GetType().Name;
            set => base.Name = value;
        }

        /// <summary>
        /// The body whose stack holds the shape. Setting it (again) gives the shape, and its
        /// engraving configuration, the body's document.
        /// </summary>
        public Body Body
        {
            get => _Body;
            set
            {
                bool moved = !ReferenceEquals(_Body, value);
                _Body = value;
                Document = value?.Document;
                if ((this as IEngravable)?.Engraving is Shape engraving && !ReferenceEquals(engraving, this))
                    engraving.Body = value;
                if (moved)
                    InvalidateTransformation();
            }
        }

        /// <summary>
        /// The geometry made by the last Make; set by MakeInternal.
        /// </summary>
        public TopoDS_Shape BRep
        {
            get => _BRep;
            protected set
            {
                _BRep = value;
                _TransformedBRep = null;
            }
        }

        public long DisplaySignature => Interlocked.Read(ref _DisplaySignature);

        /// <summary>
        /// The document a topology transfer is installing this shape into, while the transfer
        /// runs; the transfer records the undo and notifications, so the shape's own setters do
        /// neither.
        /// </summary>
        internal Model TopologyTransferOwner { get; set; }

        public bool IsValid => _IsValid && !HasErrors;

        public bool IsMakingGeometry => _IsMaking;

        /// <summary>
        /// True while the geometry is stale: the next GetBRep rebuilds it.
        /// </summary>
        public bool NeedsMake => !_IsValid;

        /// <summary>
        /// True while the shape tells its dependents that it changed.
        /// </summary>
        public bool IsInvalidatingGeometry => _Invalidating;

        /// <summary>
        /// A skipped shape stays in the stack but produces no output.
        /// </summary>
        [SerializeMember]
        public bool IsSkipped
        {
            get => _IsSkipped;
            set
            {
                if (_IsSkipped != value)
                {
                    SaveUndo();
                    _IsSkipped = value;
                    Invalidate();
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Runs the shape's path the other way round.
        /// </summary>
        [SerializeMember]
        public bool IsReversed
        {
            get => _IsReversed;
            set
            {
                if (_IsReversed != value)
                {
                    SaveUndo();
                    _IsReversed = value;
                    Invalidate();
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// The input of a modifier; shapes that modify nothing have none.
        /// </summary>
        public virtual IShapeOperand Predecessor
        {
            get => null;
            set => throw new InvalidOperationException(GetType().Name + " takes no input shape.");
        }

        #region Geometry

        /// <summary>
        /// The geometry in the body's coordinate system, made first when it is stale.
        /// </summary>
        public TopoDS_Shape GetBRep()
        {
            if (!_IsValid && !_IsMaking)
                Make(MakeFlags.None);
            return _BRep;
        }

        /// <summary>
        /// The geometry expressed in another coordinate system, as a modifier of another body
        /// reads it.
        /// </summary>
        public TopoDS_Shape GetBRep(Ax3 targetCoordinateSystem)
        {
            var brep = GetBRep();
            if (brep == null || _Body == null)
                return brep;
            var own = _Body.GetCoordinateSystem();
            if (own == targetCoordinateSystem)
                return brep;
            var map = new Trsf(own, targetCoordinateSystem);
            return brep.Located(new TopLoc_Location(map).Multiplied(brep.Location()));
        }

        /// <summary>
        /// Rebuilds the geometry. A failure leaves no geometry and sets HasErrors.
        /// </summary>
        public bool Make(MakeFlags flags = MakeFlags.None)
        {
            if (_IsMaking)
                return false;
            _IsMaking = true;
            bool result;
            try
            {
                _TransformedBRep = null;
                result = MakeInternal(flags);
            }
            catch (Exception exception)
            {
                _BRep = null;
                result = false;
                Messages.Error(Name + ": " + exception.Message, null, this);
            }
            finally
            {
                _IsMaking = false;
            }
            _IsValid = true;
            // The error state is a result of building, not an edit: it leaves the document saved.
            _RuntimeNotificationDepth++;
            try { HasErrors = !result; }
            finally { _RuntimeNotificationDepth--; }
            _Body?.UpdateErrorState();
            return result;
        }

        /// <summary>
        /// Builds the geometry into BRep. The base reports whether there is geometry.
        /// </summary>
        protected virtual bool MakeInternal(MakeFlags flags)
        {
            return _BRep != null;
        }

        /// <summary>
        /// The geometry the laser engraves; by default the shape's own.
        /// </summary>
        public virtual TopoDS_Shape GetEngravingBRep() => GetBRep();

        /// <summary>
        /// The body's placement, or identity for a shape outside any body.
        /// </summary>
        public Trsf GetTransformation() => _Body?.GetTransformation() ?? Trsf.Identity;

        /// <summary>
        /// The geometry placed in the world by the body's transformation.
        /// </summary>
        public TopoDS_Shape GetTransformedBRep()
        {
            var brep = GetBRep();
            if (brep == null)
                return null;
            return _TransformedBRep ??= brep.Located(
                new TopLoc_Location(GetTransformation()).Multiplied(brep.Location()));
        }

        /// <summary>
        /// Drops the geometry, so the next GetBRep rebuilds it, and tells every dependent.
        /// </summary>
        public virtual void Invalidate()
        {
            if (_Invalidating)
                return;
            _Invalidating = true;
            try
            {
                _IsValid = false;
                _BRep = null;
                _TransformedBRep = null;
                _SubshapeLists.Clear();
                Interlocked.Exchange(ref _DisplaySignature, Interlocked.Increment(ref _SignatureCounter));
                DisplayInvalidated?.Invoke();
                if (IsDeserializing)
                    return;
                foreach (var dependent in GetDependents().ToArray())
                    dependent.OnShapeInvalidated(this);
                // Shapes of other bodies read this body's current shape.
                if (_Body != null && ReferenceEquals(_Body.Shape, this))
                    _Body.InvalidateDependents();
            }
            finally
            {
                _Invalidating = false;
            }
        }

        /// <summary>
        /// Invalidates as a runtime change: listeners see IsRuntimeChangeNotification.
        /// </summary>
        public void InvalidateRuntime()
        {
            _RuntimeNotificationDepth++;
            try { Invalidate(); }
            finally { _RuntimeNotificationDepth--; }
        }

        /// <summary>
        /// Marks only the display stale; the geometry stays.
        /// </summary>
        public virtual void InvalidateDisplay()
        {
            Interlocked.Exchange(ref _DisplaySignature, Interlocked.Increment(ref _SignatureCounter));
            DisplayInvalidated?.Invoke();
        }

        /// <summary>
        /// Called when the body moved: the placed geometry is stale.
        /// </summary>
        public virtual void InvalidateTransformation()
        {
            _TransformedBRep = null;
            InvalidateDisplay();
        }

        internal void InvalidateObjectEditGeometryRuntime() => InvalidateRuntime();

        /// <summary>
        /// True when running the stage marks this shape: a path from its body's root reaches it
        /// in an active scope (one not superseded by an ancestor's own program).
        /// </summary>
        internal bool IsObjectEngravingStageTarget(Model owner, ObjectEngravingStage stage) =>
            TELVIBEX.Core.Laser.ObjectProcessSelectionValues.ReadStageScopes(
                this, owner, TELVIBEX.Core.Laser.LaserDeviceState.CurrentType, stage)
                .Any(scope => scope.Active);

        /// <summary>
        /// True when this shape's own configuration program holds an active stage with this
        /// stage id.
        /// </summary>
        internal bool MatchesObjectEngravingReference(Guid stageId) =>
            this is IEngravable { Engraving.OrderedProgram: { } program } &&
            program.Stages.Take(program.ActiveStageCount).Any(stage => stage.StageId == stageId);

        /// <summary>
        /// Auto text advanced (serial numbers, dates): the shape rebuilds so its texts show the new
        /// values.
        /// </summary>
        public virtual void InvalidateAutoTextRuntimeState() => InvalidateRuntime();

        /// <summary>
        /// The body the shape's engraving is mapped onto changed: the mapped geometry is rebuilt.
        /// </summary>
        public void InvalidateSurfaceMappingTarget(Body target) => Invalidate();

        internal void InvalidateObjectEditTransformationRuntime()
        {
            _RuntimeNotificationDepth++;
            try { InvalidateTransformation(); }
            finally { _RuntimeNotificationDepth--; }
        }

        #endregion

        #region Dependents

        public void AddDependent(IShapeDependent dependent)
        {
            _Dependents.Add(new WeakReference<IShapeDependent>(dependent));
        }

        public void RemoveDependent(IShapeDependent dependent)
        {
            int index = _Dependents.FindIndex(reference => reference.TryGetTarget(out var d) && ReferenceEquals(d, dependent));
            if (index >= 0)
                _Dependents.RemoveAt(index);
        }

        public IEnumerable<IShapeDependent> GetDependents()
        {
            foreach (var reference in _Dependents.ToArray())
            {
                if (reference.TryGetTarget(out var dependent))
                    yield return dependent;
            }
        }

        internal WeakReference<IShapeDependent>[] ReadPreparedArrayDependents() => _Dependents.ToArray();

        internal void RestorePreparedArrayDependents(WeakReference<IShapeDependent>[] snapshot)
        {
            _Dependents.Clear();
            _Dependents.AddRange(snapshot);
        }

        /// <summary>
        /// An operand of this shape changed: the shape is rebuilt on next use.
        /// </summary>
        public void OnShapeInvalidated(IShapeOperand operand) => OnOperandShapeInvalidated(operand);

        protected virtual void OnOperandShapeInvalidated(IShapeOperand operand) => Invalidate();

        /// <summary>
        /// A body this shape reads moved, so the geometry read from it moved too.
        /// </summary>
        public virtual void OnTransformInvalidated(Body body) => Invalidate();

        public virtual void GetLinkedBodies(List<Body> bodies)
        {
            (Predecessor)?.GetLinkedBodies(bodies);
        }

        public virtual void GetReferencedBodies(List<Body> bodies)
        {
            (Predecessor)?.GetReferencedBodies(bodies);
        }

        #endregion

        #region Prepared edits

        /// <summary>
        /// Sets body and document without notification; prepared edits install the registry
        /// themselves.
        /// </summary>
        internal void InstallPreparedArrayOwnership(Body body, Model owner)
        {
            _Body = body;
            InstallPreparedDocument(owner);
            _TransformedBRep = null;
        }

        internal void CopyPreparedArrayFlags(Shape source)
        {
            _IsSkipped = source._IsSkipped;
            _IsReversed = source._IsReversed;
        }

        /// <summary>
        /// What a shape caches beside its geometry: Apply drops it when an edit installs, Rollback
        /// puts the captured state back when the edit is rolled back.
        /// </summary>
        internal virtual (Action Apply, Action Rollback) PrepareObjectEditDerivedCaches() => (null, null);

        /// <summary>
        /// Captures the caches of the shapes an edit affects, so the edit can drop them after
        /// installing and put them back when it fails.
        /// </summary>
        public static ObjectEditCacheState PrepareObjectEditCaches(IEnumerable<Shape> shapes)
        {
            return new ObjectEditCacheState(shapes.Where(shape => shape != null).Distinct().ToArray());
        }

        public sealed class ObjectEditCacheState
        {
            private readonly (Shape Shape, TopoDS_Shape BRep, TopoDS_Shape Transformed, bool Valid, bool Errors, long Signature, Action Apply, Action Rollback)[] _Entries;

            internal ObjectEditCacheState(Shape[] shapes)
            {
                _Entries = shapes.Select(shape =>
                {
                    var derived = shape.PrepareObjectEditDerivedCaches();
                    return (shape, shape._BRep, shape._TransformedBRep, shape._IsValid, shape.HasErrors,
                        shape.DisplaySignature, derived.Apply, derived.Rollback);
                }).ToArray();
            }

            /// <summary>
            /// Drops the caches after the edit installed, without notification.
            /// </summary>
            public void Clear()
            {
                foreach (var entry in _Entries)
                {
                    entry.Shape._IsValid = false;
                    entry.Shape._BRep = null;
                    entry.Shape._TransformedBRep = null;
                    entry.Apply?.Invoke();
                }
            }

            /// <summary>
            /// Puts back the captured caches after a failed edit.
            /// </summary>
            public void Restore()
            {
                foreach (var entry in _Entries)
                {
                    entry.Shape._BRep = entry.BRep;
                    entry.Shape._TransformedBRep = entry.Transformed;
                    entry.Shape._IsValid = entry.Valid;
                    entry.Shape.HasErrors = entry.Errors;
                    Interlocked.Exchange(ref entry.Shape._DisplaySignature, entry.Signature);
                    entry.Rollback?.Invoke();
                }
            }

            /// <summary>
            /// Tells the listeners of every affected shape after the edit committed.
            /// </summary>
            public void Publish()
            {
                foreach (var entry in _Entries)
                {
                    entry.Shape.InvalidateRuntime();
                    ShapeChanged?.Invoke(entry.Shape);
                }
            }

            /// <summary>
            /// Ends the edit's protection of the captured shapes.
            /// </summary>
            public void RestoreInvalidationGuards()
            {
                foreach (var entry in _Entries)
                    entry.Shape._Invalidating = false;
            }
        }

        #endregion

        #region Notification and undo

        /// <summary>
        /// Reports a change the user made: listeners hear it, and the document is marked unsaved.
        /// </summary>
        protected override void RaisePropertyChanged([CallerMemberName] string propertyName = "") =>
            _RaiseShapePropertyChanged(propertyName);

        // The helpers below raise through here, not through the virtual: shapes override
        // RaisePropertyChanged to call them.
        private void _RaiseShapePropertyChanged(string propertyName)
        {
            base.RaisePropertyChanged(propertyName);
            if (IsDeserializing)
                return;
            if (!IsRuntimeChangeNotification && OwnerDocument is Model model)
                model.MarkAsUnsaved();
            ShapeChanged?.Invoke(this);
        }

        /// <summary>
        /// Reports a change of the geometry: as RaisePropertyChanged, and the body's visuals are
        /// rebuilt.
        /// </summary>
        public void RaiseGeometryPropertyChanged([CallerMemberName] string propertyName = "")
        {
            _RaiseShapePropertyChanged(propertyName);
            if (!IsDeserializing)
                _Body?.RaiseVisualChanged();
        }

        /// <summary>
        /// Reports a change that is neither saved nor undone (previews, cached state).
        /// </summary>
        public void RaiseRuntimePropertyChanged([CallerMemberName] string propertyName = "")
        {
            _RuntimeNotificationDepth++;
            try { _RaiseShapePropertyChanged(propertyName); }
            finally { _RuntimeNotificationDepth--; }
        }

        /// <summary>
        /// Records the geometry of the whole stack for undo, once per step.
        /// </summary>
        protected void SaveGeometryUndo([CallerMemberName] string propertyName = "")
        {
            if (IsDeserializing || _Body?.Model is not { } model || model.UndoHandler.IsRestoring)
                return;
            _Body.SaveTopologyUndo();
        }

        public virtual void OnBeforeUndo()
        {
        }

        public virtual void OnAfterUndo()
        {
        }

        #endregion

        #region Serialization

        public override void OnDeserialized(SerializationContext context)
        {
            base.OnDeserialized(context);
            // A shape read on its own (an undo blob, a paste) joins the body being read.
            if (_Body == null && context.TryGetInstance<Body>(out var body) && body != null)
                Body = body;
            _IsValid = false;
        }

        public virtual void SaveShapeCache(FileSystem fileSystem)
        {
        }

        public virtual void LoadShapeCache(FileSystem fileSystem)
        {
        }

        #endregion

        #region Subshapes

        private readonly Dictionary<SubshapeType, List<TopoDS_Shape>> _SubshapeLists = new();

        /// <summary>
        /// The faces or edges of the geometry, in explorer order, built once per geometry.
        /// </summary>
        private List<TopoDS_Shape> GetSubshapes(SubshapeType type)
        {
            if (_SubshapeLists.TryGetValue(type, out var list) && list != null)
                return list;
            list = new List<TopoDS_Shape>();
            var brep = GetBRep();
            if (brep != null)
            {
                for (var explorer = new TopExp_Explorer(brep, type.ToTopAbs()); explorer.More(); explorer.Next())
                {
                    var current = explorer.Current();
                    if (!list.Any(known => known.IsSame(current)))
                        list.Add(current);
                }
            }
            _SubshapeLists[type] = list;
            return list;
        }

        /// <summary>
        /// Drops the subshape lists; the next lookup enumerates the new geometry.
        /// </summary>
        protected void ClearSubshapeLists() => _SubshapeLists.Clear();

        /// <summary>
        /// The subshapes the reference names: one for a valid index, none when the geometry has
        /// fewer subshapes of that type.
        /// </summary>
        public List<TopoDS_Shape> FindSubshape(SubshapeReference reference)
        {
            if (reference == null)
                return new List<TopoDS_Shape>();
            var list = GetSubshapes(reference.Type);
            return reference.Index >= 0 && reference.Index < list.Count
                ? new List<TopoDS_Shape> { list[reference.Index] }
                : new List<TopoDS_Shape>();
        }

        public SubshapeReference GetSubshapeReference(SubshapeType type, int index) => new(type, Guid, index);

        /// <summary>
        /// The reference of a subshape picked in the (placed) geometry; null when it is not a face
        /// or edge of this shape.
        /// </summary>
        public SubshapeReference GetSubshapeReference(TopoDS_Shape placedBRep, TopoDS_Shape subshape)
        {
            if (placedBRep == null || subshape == null)
                return null;
            foreach (var type in new[] { SubshapeType.Face, SubshapeType.Edge })
            {
                if (subshape.ShapeType() != type.ToTopAbs())
                    continue;
                int index = 0;
                var seen = new List<TopoDS_Shape>();
                for (var explorer = new TopExp_Explorer(placedBRep, type.ToTopAbs()); explorer.More(); explorer.Next())
                {
                    var current = explorer.Current();
                    if (seen.Any(known => known.IsSame(current)))
                        continue;
                    if (current.IsSame(subshape))
                        return new SubshapeReference(type, Guid, index);
                    seen.Add(current);
                    index++;
                }
            }
            return null;
        }

        #endregion

        /// <summary>
        /// Removes the shape and everything below it in the stack.
        /// </summary>
        public override void Remove()
        {
            _Body = null;
            base.Remove();
        }
    }
}
