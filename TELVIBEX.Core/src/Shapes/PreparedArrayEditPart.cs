/*
 * Changes the array modifier of one body in an undoable way. The change either adds an array,
 * switches it between matrix and ring, updates its values, or restores a recorded state. The
 * constructor snapshots the body's live topology into a before state. It then derives an after
 * state from new values or from a history record, and lists the dependent modifiers whose operands
 * must move to the new tip. PrepareComposition may then replace the after values with spacing
 * measured from the source bounds. InstallRaw swaps the tip, operands, dependents, registry
 * entries and body topology. RollbackRaw reverses those steps only after InstallRaw has set
 * _TopologyStarted. ProjectToClone replays the same result onto a detached clone, resolving
 * entities by Guid.
 */
using System.Runtime.CompilerServices;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes;

/// <summary>Prepared state for replacing a body's direct shape with an object-array modifier.</summary>
sealed internal class PreparedArrayEditPart : PreparedTopologyEditPart
{
    private readonly Body _Body;
    private readonly EngravingConfig _Config;
    /// <summary>
    /// Snapshot taken at construction. ValidateBeforeInstall compares the live body against it,
    /// RollbackRaw restores it, and undo re-prepares it.
    /// </summary>
    private readonly State _Before;
    /// <summary>
    /// Not readonly because PrepareComposition replaces its Values with the computed matrix
    /// spacing.
    /// </summary>
    private State _After;
    /// <summary>
    /// True only when built from a HistoryState; such parts keep their recorded spacing and skip
    /// the measurement in PrepareComposition.
    /// </summary>
    private readonly bool _History;
    /// <summary>
    /// Modifiers that had the old tip as an operand, each with its full operand list before and
    /// after the tip is swapped.
    /// </summary>
    private readonly Rewire[] _Rewires;
    /// <summary>
    /// Dependent lists of every operand node, read before install so RollbackRaw can put them back
    /// exactly.
    /// </summary>
    private readonly (Entity Node, WeakReference<IShapeDependent>[] Dependents)[] _Dependencies;
    /// <summary>
    /// The shape the array repeats; when neither state has an operand this is the plain body shape.
    /// </summary>
    private readonly Shape _Source;
    private readonly Body _SourceBody;
    private readonly Guid _SourceId;
    /// <summary>
    /// Per array Guid: the registry entry seen before install and the entry to install, where a
    /// null New removes the Guid.
    /// </summary>
    private readonly List<(Guid Id, WeakReference<Entity>? Old, WeakReference<Entity>? New)> _Registry = [];
    /// <summary>
    /// Null when the body shape is not a ModifierBase2D; otherwise the exact operand list that must
    /// still be present at install.
    /// </summary>
    private readonly IShapeOperand[]? _BeforeOperands;
    /// <summary>
    /// Set by InstallRaw before it changes anything, so RollbackRaw undoes a partly finished
    /// install and ignores one that never ran.
    /// </summary>
    private bool _TopologyStarted;

    internal override Model Owner { get; }
    internal override string TargetKey => _Body.Guid.ToString() + "/array";
    internal override Body Body => _Body;
    internal override Shape BeforeShape => _Before.Tip;
    internal override Shape ResultShape => _After.Tip;
    /// <summary>
    /// True only when the tip object itself is replaced; a values-only edit keeps the same tip
    /// instance.
    /// </summary>
    internal override bool HasTopologyChange => !ReferenceEquals(BeforeShape, ResultShape);
    /// <summary>
    /// The result counts as current only if the body is still in Owner and registered under its
    /// Guid. Its shape must be the result tip, and that tip must point back at the body and be
    /// registered itself.
    /// </summary>
    internal override bool IsResultCurrent => ReferenceEquals(_Body.Model, Owner) &&
        Owner.Contains(_Body) &&
        ReferenceEquals(Owner.FindInstance(_Body.Guid), _Body) &&
        ReferenceEquals(_Body.Shape, ResultShape) &&
        ReferenceEquals(ResultShape.Body, _Body) &&
        ReferenceEquals(Owner.FindInstance(ResultShape.Guid), ResultShape);
    /// <summary>
    /// Values and unit are compared with their equality operators, not by reference, so identical
    /// re-entered values count as no change.
    /// </summary>
    internal override bool IsNoOp => ReferenceEquals(_Before.Tip, _After.Tip) &&
        _Before.Values == _After.Values && _Before.Unit == _After.Unit;
    internal override IEnumerable<Shape> AffectedShapes => new[] { _Before.Tip, _After.Tip, _Source }
        .Concat(_Rewires.Select(r => r.Modifier)).Distinct<Shape>(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Values must be non-null on this path, because a null history makes the constructor call
    /// PrepareResult(values!).
    /// </summary>
    internal PreparedArrayEditPart(Model owner, Body body, ObjectArrayValues? values) : this(owner, body, values, null) { }

    private PreparedArrayEditPart(Model owner, Body body, ObjectArrayValues? values, State? history)
    {
        Owner = owner;
        _Body = body ?? throw new ArgumentNullException(nameof(body));
        _History = history is not null;
        // Runs before the casts below, so a body without an engravable 2D shape fails with this
        // message instead of a cast error.
        ValidateBody(owner, body);
        _Config = ((IEngravable)body.Shape!).Engraving!;
        // Must precede PrepareResult and ResolveHistory, which both read _Before.
        _Before = Capture(body);
        _BeforeOperands = (body.Shape as ModifierBase2D)?.Operands.ToArray();
        _After = history is null ? PrepareResult(values!) : ResolveHistory(history);
        // Prefers the after operand so that adding an array uses its new operand. A
        // BodyShapeOperand contributes its referenced Shape.
        _Source = (_After.Operand ?? _Before.Operand) switch
        {
            Shape input => input,
            BodyShapeOperand reference => reference.Shape,
            _ => _Before.Tip
        };
        _SourceBody = _Source.Body!;
        _SourceId = _Source.Guid;
        _Rewires = PrepareRewires();
        // Shapes stand for themselves and body references for their Body. The list is deduplicated
        // by reference so each node's dependents are snapshotted once.
        _Dependencies = _Before.Operands.Concat(_After.Operands)
            .Concat(_Rewires.SelectMany(r => r.Before.Concat(r.After)))
            .Select(input => input switch
            {
                Shape shape => (Entity?)shape,
                BodyShapeOperand reference => reference.Body,
                _ => null
            })
            .Where(target => target is not null)
            .Distinct<Entity>(ReferenceEqualityComparer.Instance)
            .Select(target => (target!, target is Shape shape
                ? shape.ReadPreparedArrayDependents()
                : ((Body)target!).ReadPreparedArrayDependents()))
            .ToArray();
        // One registry entry per distinct array Guid among the two tips. For example, swapping a
        // matrix for a ring under the same Guid gives one entry with the matrix as Old and the
        // ring as New. Removing the array gives New null.
        if (!ReferenceEquals(_Before.Tip, _After.Tip))
            foreach (Guid id in new[] { _Before.Tip, _After.Tip }.Where(ObjectArrayEditing.IsArray).Select(s => s.Guid).Distinct())
            {
                owner.Instances.TryGetValue(id, out var old);
                _Registry.Add((id, old, ObjectArrayEditing.IsArray(_After.Tip) && _After.Tip.Guid == id ? new WeakReference<Entity>(_After.Tip) : null));
            }
        // Grows the registry ahead of time so the insertion done later in InstallRaw does not have
        // to resize it.
        if (!ReferenceEquals(_Before.Tip, _After.Tip)) Owner.Instances.EnsureCapacity(Owner.Instances.Count + 1);
        // Validates straight away so a stale target fails at preparation rather than at install.
        ValidateBeforeInstall();
    }

    /// <summary>
    /// Root and current come from the body. Values, predecessor and operands are filled only when
    /// the tip is an array; otherwise they are null or empty.
    /// </summary>
    private static State Capture(Body body)
    {
        var (root, current) = body.ReadPreparedArrayTopology();
        Shape tip = body.Shape!;
        return new(tip, root, current, ObjectArrayEditing.IsArray(tip) ? ObjectArrayEditing.ReadValues(tip) : null,
            PreparedArrayUnit.Read(tip as IUnitArrayShape),
            ObjectArrayEditing.IsArray(tip) ? tip.Predecessor : null,
            ObjectArrayEditing.IsArray(tip) ? ((ModifierBase2D)tip).Operands.ToArray() : []);
    }

    private State PrepareResult(ObjectArrayValues values)
    {
        ObjectArrayEditing.ValidateValues(values);
        var active = ObjectArrayEditing.ActiveValues(values);
        bool exists = ObjectArrayEditing.IsArray(_Before.Tip);
        // When no array exists yet, the body's current shape becomes the array's single operand.
        IShapeOperand retained = exists ? _Before.Operand! : _Before.Tip;
        Shape tip;
        // Keeps the existing tip when the array kind stays the same, or when the tip is a matrix
        // and the new kind is not ring. Anything else builds a new shape. For example, a ring
        // changed to matrix gets a new MatrixArrayShape that reuses the ring's Guid and flags.
        if (!exists || !(_Before.Tip is MatrixArrayShape && active.Kind != ObjectArrayKind.Ring || _Before.Values!.Kind == active.Kind))
        {
            tip = active.Kind == ObjectArrayKind.Ring ? new RingArrayShape() : new MatrixArrayShape();
            if (exists)
            {
                tip.Guid = _Before.Tip.Guid;
                tip.CopyPreparedArrayFlags(_Before.Tip);
            }
            if (tip is MatrixArrayShape configuredMatrix) configuredMatrix.Engraving = _Config;
            else ((RingArrayShape)tip).Engraving = _Config;
        }
        else tip = _Before.Tip;
        // If the tip was the body's root, the new tip becomes root with no separate current.
        // Otherwise the old root is kept and the tip becomes current.
        Shape root = ReferenceEquals(_Before.Root, _Before.Tip) ? tip : _Before.Root;
        Shape? current = ReferenceEquals(root, tip) ? null : tip;
        return new(tip, root, current,
            ObjectArrayEditing.IsArray(tip) ? active : null,
            _Before.Unit,
            ObjectArrayEditing.IsArray(tip) ? retained : null,
            ObjectArrayEditing.IsArray(tip) ? (exists ? _Before.Operands : [retained]) : []);
    }

    /// <summary>
    /// Maps a recorded state onto the live instances by Guid, because the recorded objects may have
    /// been replaced since the snapshot.
    /// </summary>
    private State ResolveHistory(State desired)
    {
        Shape? Resolve(Shape? shape) => shape is null ? null
            : Owner.FindInstance(shape.Guid) as Shape ?? throw new InvalidOperationException("Array history source is missing.");

        // A body reference is rebuilt against the live Body when the registered one is a different
        // object; any other operand kind is rejected.
        IShapeOperand? ResolveOperand(IShapeOperand? input) => input switch
        {
            Shape shape => Resolve(shape),
            BodyShapeOperand reference when Owner.FindInstance(reference.Body.Guid) is Body body =>
                ReferenceEquals(body, reference.Body) ? reference : new BodyShapeOperand(body, reference.ShapeId),
            null => null,
            _ => throw new InvalidOperationException("The array history operand is unavailable.")
        };

        Shape tip = desired.Tip;
        // Null values mean the recorded tip was not an array, so it must still be registered. An
        // array tip reuses a registered instance of the same type, or else the recorded instance
        // if it belongs to no body or document.
        if (desired.Values is null) tip = Resolve(tip)!;
        else if (Owner.FindInstance(tip.Guid) is Shape retained && retained.GetType() == tip.GetType()) tip = retained;
        else if (tip.Body is not null || tip.OwnerDocument is not null)
            throw new InvalidOperationException("The retained array history instance belongs to another graph.");
        IShapeOperand? operand = ResolveOperand(desired.Operand);
        var operands = desired.Operands.Select(ResolveOperand).ToArray();
        Shape root = ReferenceEquals(desired.Root, desired.Tip) ? tip : Resolve(desired.Root)!;
        Shape? current = ReferenceEquals(desired.Current, desired.Tip) ? tip : Resolve(desired.Current);
        // A tip that is still in a document must keep the current configuration; only a detached
        // tip receives _Config below.
        if (tip.OwnerDocument is not null && ((IEngravable)tip).Engraving != _Config)
            throw new InvalidOperationException("Array history cannot reassign a live process configuration.");
        if (tip.OwnerDocument is null)
        {
            if (tip is MatrixArrayShape matrix) matrix.Engraving = _Config;
            if (tip is RingArrayShape ring) ring.Engraving = _Config;
        }
        return desired with { Tip = tip, Root = root, Current = current!, Operand = operand, Operands = operands! };
    }

    /// <summary>
    /// Returns nothing when the tip is unchanged. It also returns nothing when an array is added to
    /// a body whose shape is its own root, since no modifier sits above it.
    /// </summary>
    private Rewire[] PrepareRewires()
    {
        if (ReferenceEquals(_Before.Tip, _After.Tip)) return [];
        bool adding = !ObjectArrayEditing.IsArray(_Before.Tip);
        if (adding && ReferenceEquals(_Before.Root, _Before.Tip)) return [];
        // When adding, only modifiers in this body are moved onto the new array. When replacing,
        // every dependent modifier that used the old tip is moved.
        return _Before.Tip.GetDependents().OfType<ModifierBase2D>()
            .Where(m => !ReferenceEquals(m, _After.Tip) && (!adding || ReferenceEquals(m.Body, _Body)))
            .Where(m => m.Operands.Any(o => ReferenceEquals(o, _Before.Tip)))
            .Distinct<ModifierBase2D>(ReferenceEqualityComparer.Instance)
            .Select(m => new Rewire(m, m.Operands.ToArray(),
                m.Operands.Select(o => ReferenceEquals(o, _Before.Tip) ? (IShapeOperand)_After.Tip : o).ToArray()))
            .ToArray();
    }

    /// <summary>
    /// Requires the body, its shape and its engraving configuration to be registered in this exact
    /// model under their Guids.
    /// </summary>
    private static void ValidateBody(Model owner, Body body)
    {
        if (owner is null || !ReferenceEquals(body.Model, owner) || !owner.Contains(body) ||
            !ReferenceEquals(owner.FindInstance(body.Guid), body) || body.Shape is not Shape2D ||
            body.Shape is not IEngravable engraving || engraving.Engraving is null || !ReferenceEquals(body.Shape.Body, body) ||
            !ReferenceEquals(owner.FindInstance(body.Shape.Guid), body.Shape) ||
            !ReferenceEquals(engraving.Engraving.OwnerDocument, owner) ||
            !ReferenceEquals(owner.FindInstance(engraving.Engraving.Guid), engraving.Engraving))
            throw new InvalidOperationException("The array property target is not the captured registered Body.");
    }

    /// <summary>
    /// Re-captures the live body and compares by reference. Values and unit are compared by
    /// equality. Any change made after preparation aborts the edit.
    /// </summary>
    internal override void ValidateBeforeInstall()
    {
        ValidateBody(Owner, _Body);
        var live = Capture(_Body);
        if (!ReferenceEquals(live.Tip, _Before.Tip) || !ReferenceEquals(live.Root, _Before.Root) ||
            !ReferenceEquals(live.Current, _Before.Current) || live.Values != _Before.Values ||
            live.Unit != _Before.Unit || !ReferenceEquals(live.Operand, _Before.Operand) ||
            !ReferenceEquals(((IEngravable)live.Tip).Engraving, _Config) ||
            (_BeforeOperands != null && !((ModifierBase2D)live.Tip).Operands.SequenceEqual(_BeforeOperands, ReferenceEqualityComparer.Instance)))
            throw new InvalidOperationException("The array topology or values changed after preparation.");
        if (_Source is not Shape2D || _SourceBody is null || !Owner.Contains(_SourceBody) ||
            !ReferenceEquals(_SourceBody.Model, Owner) || !ReferenceEquals(Owner.FindInstance(_SourceBody.Guid), _SourceBody) ||
            !ReferenceEquals(Owner.FindInstance(_SourceId), _Source))
            throw new InvalidOperationException("The array's exact source identity is no longer registered.");
        // A body reference with a non-empty ShapeId must still resolve to the same source shape.
        if (_Before.Operand is BodyShapeOperand referenced && referenced.ShapeId != Guid.Empty &&
            !ReferenceEquals(Owner.FindInstance(referenced.ShapeId), _Source))
            throw new InvalidOperationException("The legacy array's explicit source shape is missing.");
        foreach (var rewire in _Rewires)
        {
            if (!ReferenceEquals(rewire.Modifier.OwnerDocument, Owner) ||
                !ReferenceEquals(Owner.FindInstance(rewire.Modifier.Guid), rewire.Modifier) ||
                !rewire.Modifier.Operands.SequenceEqual(rewire.Before, ReferenceEqualityComparer.Instance))
                throw new InvalidOperationException("An array dependent changed before application.");
        }
        foreach (var entry in _Registry)
        {
            // Registry entries are compared by reference to the object captured at construction,
            // so even an equal replacement counts as a change.
            Owner.Instances.TryGetValue(entry.Id, out var current);
            if (!ReferenceEquals(current, entry.Old)) throw new InvalidOperationException("The array registry changed before application.");
        }
    }

    /// <summary>
    /// Only a fresh matrix that uses shape spacing needs the source size. Each spacing is the
    /// source extent plus the entered gap. For example, a width of 20 plus an input of 5 gives a
    /// column spacing of 25.
    /// </summary>
    internal override void PrepareComposition(IReadOnlyList<PreparedObjectEditPart> parts)
    {
        if (!_History && _After.Values is { Kind: ObjectArrayKind.Matrix, MatrixUseShapeSpacing: true })
        {
            ModifierBase2D carrier = CreateMeasurementCarrier();
            Affine2D linear = _After.Unit.Linear;
            Affine2D transform = linear;
            // When the source lives in another body, the unit transform is composed with that
            // body's frame relative to this one.
            if (carrier.Predecessor is BodyShapeOperand reference)
            {
                if (ArrayPlacement2D.TryGetSourceFrame(carrier, out Affine2D frame))
                {
                    transform = linear.Multiply(frame);
                }
                else
                {
                    // Maps the other body's coordinate system into this body's. The images of the
                    // origin and the unit axes give the affine columns and translation. For
                    // example, a pure shift by (10,0,0) yields M11 = 1, M22 = 1, Tx = 10.
                    var map = new Trsf(reference.Body.GetCoordinateSystem(), _Body.GetCoordinateSystem());
                    Pnt origin = Pnt.Origin.Transformed(map);
                    Pnt xAxis = new Pnt(1d, 0d, 0d).Transformed(map);
                    Pnt yAxis = new Pnt(0d, 1d, 0d).Transformed(map);
                    transform = linear.Multiply(new Affine2D
                    {
                        M11 = xAxis.X - origin.X,
                        M12 = yAxis.X - origin.X,
                        M21 = xAxis.Y - origin.Y,
                        M22 = yAxis.Y - origin.Y,
                        Tx = origin.X,
                        Ty = origin.Y
                    });
                }
            }
            DisplayBounds2D bounds = default;
            bool provided = false;
            // Bounds from a concurrent geometry edit of the source take priority, and at most one
            // edit may supply them.
            foreach (var part in parts)
                if (part.TryGetPreparedArrayBounds(_Source, transform, out var candidate))
                {
                    if (provided) throw new InvalidOperationException("Two geometry edits supplied array unit bounds.");
                    bounds = candidate;
                    provided = true;
                }
            if (!provided)
            {
                // Without such an edit, Bezier and path sources prepare their own geometry edit to
                // measure. Anything else falls back to the carrier below.
                var geometry = _Source switch
                {
                    BezierCurve curve => curve.PrepareGeometryEdit(Owner).Part,
                    PathCurve curve => curve.PrepareGeometryEdit(Owner).Part,
                    _ => null
                };
                provided = geometry is not null && geometry.TryGetPreparedArrayBounds(_Source, transform, out bounds);
            }
            if (!provided && !ArrayPlacement2D.TryGetUnitBoundsBeforeResidual(carrier, _Source, out bounds))
                throw new InvalidOperationException("The array source dimensions are unavailable.");
            if (!bounds.IsValid) throw new InvalidOperationException("The array source dimensions are unavailable.");
            var values = _After.Values with
            {
                MatrixColumnSpacing = bounds.Width + _After.Values.MatrixColumnSpacingInput,
                MatrixRowSpacing = bounds.Height + _After.Values.MatrixRowSpacingInput
            };
            ObjectArrayEditing.ValidateValues(values);
            if (!double.IsFinite(values.MatrixColumnSpacing) || !double.IsFinite(values.MatrixRowSpacing))
                throw new ArgumentOutOfRangeException(nameof(values), "The effective array spacing is not finite.");
            _After = _After with { Values = values };
        }
    }

    /// <summary>
    /// Builds a throwaway array with the after values and operands, owned by the body but not by
    /// any document. It is used only for measuring.
    /// </summary>
    private ModifierBase2D CreateMeasurementCarrier()
    {
        ModifierBase2D carrier = _After.Values!.Kind == ObjectArrayKind.Ring ? new RingArrayShape() : new MatrixArrayShape();
        ObjectArrayEditing.InstallValues(carrier, _After.Values, _After.Unit);
        carrier.Operands.Clear();
        carrier.Operands.AddRange(_After.Operands);
        carrier.InstallPreparedArrayOwnership(_Body, null);
        return carrier;
    }

    /// <summary>
    /// Records the before state, so undo goes back through HistoryState and ResolveHistory.
    /// </summary>
    internal override ObjectEditState CaptureUndoState() => new HistoryState(_Body.Guid, _Before);
    /// <summary>
    /// Two parts match only for the same body, equal values and unit, and the same tip type.
    /// </summary>
    internal override bool HasSameResult(PreparedObjectEditPart other) => other is PreparedArrayEditPart a && ReferenceEquals(a._Body, _Body)
        && a._After.Values == _After.Values && a._After.Unit == _After.Unit && a._After.Tip.GetType() == _After.Tip.GetType();

    internal override void InstallRaw()
    {
        // Set first so that a failure partway through is still rolled back.
        _TopologyStarted = true;
        if (!ReferenceEquals(_Before.Tip, _After.Tip))
        {
            // Detaches the old array from its operands and ownership before the new tip is wired
            // in.
            if (ObjectArrayEditing.IsArray(_Before.Tip))
            {
                foreach (var operand in _Before.Operands) operand?.RemoveDependent(_Before.Tip);
                _Before.Tip.InstallPreparedArrayOwnership(null, null);
            }
            if (ObjectArrayEditing.IsArray(_After.Tip))
            {
                var modifier = (ModifierBase2D)_After.Tip;
                modifier.Operands.Clear();
                modifier.Operands.AddRange(_After.Operands);
                foreach (var operand in _After.Operands) operand?.AddDependent(modifier);
                modifier.InstallPreparedArrayOwnership(_Body, Owner);
            }
            // Dependents are re-pointed only after the new tip has its operands, so the graph
            // never references an unwired tip.
            foreach (var rewire in _Rewires) InstallOperands(rewire.Modifier, rewire.After);
            foreach (var (id, _, added) in _Registry)
            {
                if (added is null) Owner.Instances.Remove(id);
                else Owner.Instances[id] = added;
            }
            _Body.InstallPreparedArrayTopology(_After.Root, _After.Current);
        }
        // Runs even when the tip is unchanged, which is how a values-only edit takes effect.
        if (_After.Values != null) ObjectArrayEditing.InstallValues(_After.Tip, _After.Values, _After.Unit);
    }

    /// <summary>
    /// Undoes InstallRaw step by step in reverse, then restores the saved dependent lists over
    /// whatever the Add and Remove calls left behind.
    /// </summary>
    internal override void RollbackRaw()
    {
        if (!_TopologyStarted) return;
        if (!ReferenceEquals(_Before.Tip, _After.Tip))
        {
            foreach (var rewire in _Rewires) InstallOperands(rewire.Modifier, rewire.Before);
            if (ObjectArrayEditing.IsArray(_After.Tip))
            {
                foreach (var operand in _After.Operands) operand?.RemoveDependent(_After.Tip);
                _After.Tip.InstallPreparedArrayOwnership(null, null);
            }
            if (ObjectArrayEditing.IsArray(_Before.Tip))
            {
                foreach (var operand in _Before.Operands) operand?.AddDependent(_Before.Tip);
                _Before.Tip.InstallPreparedArrayOwnership(_Body, Owner);
            }
            foreach (var (id, old, _) in _Registry)
            {
                if (old is null) Owner.Instances.Remove(id);
                else Owner.Instances[id] = old;
            }
            _Body.InstallPreparedArrayTopology(_Before.Root, _Before.Current);
        }
        // Reinstalls the before values on the before tip, covering the case where only values were
        // changed.
        if (_Before.Values != null) ObjectArrayEditing.InstallValues(_Before.Tip, _Before.Values, _Before.Unit);
        foreach (var (node, dependents) in _Dependencies)
        {
            if (node is Shape shape) shape.RestorePreparedArrayDependents(dependents);
            else ((Body)node).RestorePreparedArrayDependents(dependents);
        }
        _TopologyStarted = false;
    }

    /// <summary>
    /// Unhooks the modifier from its current operands before hooking it to the new ones, so no
    /// operand keeps a stale dependent.
    /// </summary>
    private static void InstallOperands(ModifierBase2D modifier, IShapeOperand[] operands)
    {
        foreach (var operand in modifier.Operands) operand?.RemoveDependent(modifier);
        modifier.Operands.Clear();
        modifier.Operands.AddRange(operands);
        foreach (var operand in operands) operand?.AddDependent(modifier);
    }

    internal override void Publish()
    {
        // Array tips publish their values; a plain shape only has its auto-text runtime state
        // invalidated.
        if (_After.Tip is MatrixArrayShape matrix) matrix.PublishPreparedArrayValues();
        else if (_After.Tip is RingArrayShape ring) ring.PublishPreparedArrayValues();
        else ObjectEditTransaction.Notify(_After.Tip.InvalidateAutoTextRuntimeState);
        if (!ReferenceEquals(_Before.Tip, _After.Tip)) _Body.PublishPreparedArrayTopology(Owner);
    }

    internal override bool IsHistory => _History;
    internal override EngravingConfig Configuration => _Config;
    /// <summary>
    /// Replays the edit onto a cloned graph. A missing clone body means nothing to project, but the
    /// clone body must be detached.
    /// </summary>
    internal override void ProjectToClone(Func<Guid, Entity?> resolve)
    {
        if (resolve(_Body.Guid) is not Body body) return;
        if (resolve(_Before.Tip.Guid) is not Shape original || body.OwnerDocument is not null)
            throw new CylinderProjectionValidationException("Array preview could not resolve its detached body.");

        Shape result;
        if (_After.Values is null) result = (resolve(_After.Tip.Guid) as Shape)!;
        else
        {
            // Reuses the cloned before tip when its type matches the result. The Guid is carried
            // over only if the before tip was an array, as in PrepareResult.
            result = ReferenceEquals(original.GetType(), _After.Tip.GetType())
                ? original
                : _After.Values.Kind == ObjectArrayKind.Ring ? new RingArrayShape() : new MatrixArrayShape();
            if (!ReferenceEquals(result, original) && ObjectArrayEditing.IsArray(_Before.Tip)) result.Guid = original.Guid;
            if (!ReferenceEquals(result, original)) result.CopyPreparedArrayFlags(_After.Tip);
        }
        if (result is null) throw new CylinderProjectionValidationException("Array preview source is unavailable.");
        if (result is ModifierBase2D modifier && _After.Values is not null)
        {
            // The clone's copy of the configuration must exist and be detached before it is
            // assigned.
            if (resolve(_Config.Guid) is not EngravingConfig config || config.OwnerDocument is not null)
                throw new CylinderProjectionValidationException("Array preview configuration is unavailable.");
            if (modifier is MatrixArrayShape matrixModifier) matrixModifier.Engraving = config;
            else ((RingArrayShape)modifier).Engraving = config;
            modifier.Operands.Clear();
            modifier.Operands.AddRange(_After.Operands.Select(o => MapOperand(o)!));
            ObjectArrayEditing.InstallValues(modifier, _After.Values, _After.Unit);
            modifier.InstallPreparedArrayOwnership(body, null);
        }
        foreach (var rewire in _Rewires)
            if (resolve(rewire.Modifier.Guid) is ModifierBase2D dependent)
            {
                dependent.Operands.Clear();
                dependent.Operands.AddRange(rewire.After.Select(o => MapOperand(o)!));
            }
        // The live after tip maps to the clone result; every other shape must resolve by Guid or
        // projection fails.
        Shape? MapShape(Shape? source)
        {
            if (source is null) return null;
            return ReferenceEquals(source, _After.Tip) ? result
                : resolve(source.Guid) as Shape ?? throw new CylinderProjectionValidationException("Array preview shape is unavailable.");
        }
        // A body reference is rebuilt against the cloned Body, and its ShapeId is checked to
        // resolve in the clone.
        IShapeOperand? MapOperand(IShapeOperand? operand) => operand switch
        {
            Shape shape => MapShape(shape),
            BodyShapeOperand reference when resolve(reference.Body.Guid) is Body target =>
                new BodyShapeOperand(target, reference.ShapeId != Guid.Empty
                    ? (resolve(reference.ShapeId) as Shape ?? throw new CylinderProjectionValidationException("Array preview reference is unavailable.")).Guid
                    : Guid.Empty),
            null => null,
            _ => throw new CylinderProjectionValidationException("Array preview operand is unavailable.")
        };

        body.InstallPreparedArrayTopology(MapShape(_After.Root)!, MapShape(_After.Current));
    }

    /// <summary>
    /// Returns the cloned old array only when this edit replaces an existing array with a different
    /// tip.
    /// </summary>
    internal override Shape? ReplacedClone(Func<Guid, Entity?> resolve) =>
        HasTopologyChange && ObjectArrayEditing.IsArray(_Before.Tip) ? resolve(_Before.Tip.Guid) as Shape : null;

    internal override Shape? ResolveCloneResult(Func<Guid, Entity?> resolve) =>
        resolve(_Body.Guid) is Body clonedBody ? clonedBody.Shape : null;

    /// <summary>
    /// Only the body's own before tip is redirected to the clone's new body shape; other sources
    /// keep their copy.
    /// </summary>
    internal override Shape? ResolveCloneProjectionRoot(Shape originalSource, Shape? copiedSource, Func<Guid, Entity?> resolve) =>
        !ReferenceEquals(originalSource, _Before.Tip) ? copiedSource : ResolveCloneResult(resolve) ?? copiedSource;

    /// <summary>
    /// Tip is the body's visible shape and Root and Current its stored topology. Operand and
    /// Operands apply only when Tip is an array.
    /// </summary>
    private sealed record State(Shape Tip, Shape Root, Shape? Current, ObjectArrayValues? Values,
        PreparedArrayUnit Unit, IShapeOperand? Operand, IShapeOperand?[] Operands);

    private sealed record Rewire(ModifierBase2D Modifier, IShapeOperand[] Before, IShapeOperand[] After);

    /// <summary>
    /// Undo record holding the body Guid and desired state, resolved against whichever model is
    /// current when re-prepared.
    /// </summary>
    private sealed class HistoryState : ObjectEditState
    {
        private readonly Guid _BodyId;
        private readonly State _Desired;
        internal HistoryState(Guid body, State desired) { _BodyId = body; _Desired = desired; }
        internal override PreparedObjectEditPart Prepare(Model owner)
        {
            if (owner.FindInstance(_BodyId) is not Body body) throw new InvalidOperationException("Array history Body is missing.");
            return new PreparedArrayEditPart(owner, body, null, _Desired);
        }
    }
}
