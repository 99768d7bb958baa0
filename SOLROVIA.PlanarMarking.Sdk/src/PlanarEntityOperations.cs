/*
 * Adds, removes, edits and queries drawing entities held in one shared PlanarWorkspaceState. Each
 * public operation takes the state's SyncRoot lock, checks TryReady, validates its input, and then
 * updates four things together: the Entities map from id to entity, the top-level Order list, the
 * Names set and the running node, point and data-byte totals. Each successful change ends with
 * AdvanceRevision, so the result reports the new revision. Expected failures come back as result
 * objects carrying an error code, while null arguments and RequireId checks run before the lock
 * and throw instead. The private helpers AddEntity and RenameCore take no lock, so callers must
 * already hold it.
 */
using System;
using System.Collections.Generic;

namespace SOLROVIA.PlanarMarking.Sdk;

public sealed class PlanarEntityOperations
{
    /// <summary>
    /// Every read and write of this state happens inside lock(_state.SyncRoot), including in the
    /// private helpers, whose callers hold that lock.
    /// </summary>
    private readonly PlanarWorkspaceState _state;

    /// <summary>
    /// Only the assembly can construct this. The object holds no data of its own, so any instances
    /// built over the same state see and change the same workspace.
    /// </summary>
    internal PlanarEntityOperations(PlanarWorkspaceState state)
    {
        _state = state;
    }

    /// <summary>
    /// Empties the workspace in one step. Totals are cut by their own current values rather than by
    /// adding up the entities one at a time.
    /// </summary>
    public WorkspaceMutationResult Clear()
    {
        lock (_state.SyncRoot)
        {
            // The guard used by every operation: when the workspace is not ready, the error comes
            // back with the revision and count unchanged.
            if (!_state.TryReady(out var readyError)) return MutationFailure(readyError);
            _state.Entities.Clear();
            _state.Order.Clear();
            _state.Names.Clear();
            // Passing TotalNodes, TotalPoints and TotalSafeDataBytes to RemoveTotals cuts each
            // counter by its whole current amount, which matches the map, list and name set that
            // were just emptied.
            _state.RemoveTotals(_state.TotalNodes, _state.TotalPoints, _state.TotalSafeDataBytes);
            _state.AdvanceRevision();
            return MutationSuccess();
        }
    }

    /// <summary>
    /// Removes one top-level entity. RequireId throws before the lock is taken, so an invalid id
    /// never reaches the lookup.
    /// </summary>
    public WorkspaceMutationResult Delete(EntityId id)
    {
        RequestRules.RequireId(id);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var readyError)) return MutationFailure(readyError);
            if (!_state.Entities.TryGetValue(id, out var entity)) return MutationFailure(_state.Error(PlanarWorkspaceErrorCode.EntityNotFound));
            // The metrics are read before the entity is removed, so the totals drop by exactly
            // what this entity contributed.
            var metrics = entity.Measure();
            _state.Entities.Remove(id);
            _state.Order.Remove(id);
            // The name is removed by the entity's current name, which stays correct after a rename
            // because RenameCore keeps Names in step.
            _state.Names.Remove(entity.Name.Value);
            _state.RemoveTotals(metrics.Nodes, metrics.Points, metrics.DataBytes);
            _state.AdvanceRevision();
            return MutationSuccess();
        }
    }

    /// <summary>
    /// Creates a text entity whose four points form a box: the origin, the end of the baseline, the
    /// top right and the top left. The box width comes from the TextWidth estimate using the
    /// workspace default style.
    /// </summary>
    public EntityMutationResult AddText(AddTextRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var readyError)) return EntityFailure(readyError);
            if (_state.Names.Contains(request.Name.Value)) return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.NameConflict));
            // Charges one node, four points and no data bytes, which matches the four corner
            // points built below.
            if (!_state.CanAdd(1, 4, 0)) return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.QuotaExceeded));
            try
            {
                // With no default style the factors are 1 and 0, so "AB" at height 10 gives 2 × 10
                // × 0.6 = 12, and origin (0,0) yields (0,0), (12,0), (12,10), (0,10).
                var width = TextWidth(request.Text, request.Height, _state.DefaultTextStyle);
                var origin = request.Origin;
                List<Point2> points = [origin, new(origin.X + width, origin.Y), new(origin.X + width, origin.Y + request.Height), new(origin.X, origin.Y + request.Height)];
                var entity = new EntityState(EntityId.New(), request.Name, EntityKind.Text, request.Pen, points, request.Text, request.Height, null, null, 0, _state.DefaultTextStyle, _state.DefaultTextLayout, null, null, null);
                // A non-default flow direction changes the layout. The geometry is rebuilt by the
                // typography helper with SafeDataDefaults.TextLayout, and then the whole shape is
                // shifted back onto the requested origin.
                if (_state.DefaultTextLayout.FlowDirection != TextFlowDirection.Default)
                {
                    if (!PlanarTypographyOperations.TryRebuildPlainTextGeometry(entity, SafeDataDefaults.TextLayout)) return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
                    // The offset moves the rebuilt first point onto the origin. If the rebuild
                    // puts Points[0] at (2,-3) and the origin is (10,10), every point moves by
                    // (8,13).
                    var deltaX = origin.X - entity.Points[0].X;
                    var deltaY = origin.Y - entity.Points[0].Y;
                    for (var i = 0; i < entity.Points.Count; i++) entity.Points[i] = new(entity.Points[i].X + deltaX, entity.Points[i].Y + deltaY);
                }
                // No metrics are passed, so AddEntity measures the finished entity, including any
                // rebuilt geometry.
                return AddEntity(entity);
            }
            catch (Exception error) when (error is ArgumentException or InvalidOperationException or OverflowException)
            {
                // Argument, invalid-operation and overflow errors raised while building the entity
                // all become InvalidState, and nothing has been added by that point.
                return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
            }
        }
    }

    /// <summary>
    /// Stores the circle's center and radius and also four points on its edge, in the order left,
    /// top (Y minus radius), right and bottom.
    /// </summary>
    public EntityMutationResult AddCircle(AddCircleRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var readyError)) return EntityFailure(readyError);
            if (_state.Names.Contains(request.Name.Value)) return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.NameConflict));
            if (!_state.CanAdd(1, 4, 0)) return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.QuotaExceeded));
            var center = request.Center;
            var radius = request.Radius;
            // For center (5,5) and radius 2 the points are (3,5), (5,3), (7,5) and (5,7).
            List<Point2> points = [new(center.X - radius, center.Y), new(center.X, center.Y - radius), new(center.X + radius, center.Y), new(center.X, center.Y + radius)];
            return AddEntity(new(EntityId.New(), request.Name, EntityKind.Circle, request.Pen, points, default, 0d, null, new(center, radius), 0, null, null, null, null, null));
        }
    }

    /// <summary>
    /// The quota check charges exactly as many points as the request supplies.
    /// </summary>
    public EntityMutationResult AddCurve(AddCurveRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var readyError)) return EntityFailure(readyError);
            if (_state.Names.Contains(request.Name.Value)) return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.NameConflict));
            if (!_state.CanAdd(1, request.Points.Count, 0)) return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.QuotaExceeded));
            // The spread copies the request's points into a new collection, so changing the
            // request list afterwards does not touch the stored entity.
            return AddEntity(new(EntityId.New(), request.Name, EntityKind.Curve, request.Pen, [.. request.Points], default, 0d, null, null, 0, null, null, null, null, null));
        }
    }

    /// <summary>
    /// Replaces a text entity's string and resizes its box. The stored object is swapped for a
    /// prepared clone under the same id, and Names, Order and totals are left as they are.
    /// </summary>
    public WorkspaceMutationResult UpdateText(UpdateTextRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var readyError)) return MutationFailure(readyError);
            if (!_state.Entities.TryGetValue(request.Id, out var entity)) return MutationFailure(_state.Error(PlanarWorkspaceErrorCode.EntityNotFound));
            if (entity.Kind != EntityKind.Text) return MutationFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
            // Fails unless the entity has exactly four points and the resized clone still produces
            // bounds.
            if (!TryPrepareTextUpdate(entity, request.Text, out var replacement)) return MutationFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
            // The old object is replaced only after preparation has succeeded, so a failed update
            // leaves the entity exactly as it was.
            _state.Entities[request.Id] = replacement;
            _state.AdvanceRevision();
            return MutationSuccess();
        }
    }

    /// <summary>
    /// Reads a text entity's string. A failure returns the default TextContent together with the
    /// current revision.
    /// </summary>
    public TextQueryResult GetText(EntityId id)
    {
        RequestRules.RequireId(id);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var readyError)) return new(false, readyError, _state.Revision, default);
            if (!_state.Entities.TryGetValue(id, out var entity)) return new(false, _state.Error(PlanarWorkspaceErrorCode.EntityNotFound), _state.Revision, default);
            if (entity.Kind != EntityKind.Text) return new(false, _state.Error(PlanarWorkspaceErrorCode.InvalidState), _state.Revision, default);
            return new(true, PlanarWorkspaceError.None, _state.Revision, entity.Text);
        }
    }

    /// <summary>
    /// Counts top-level entries in Order only. Entities nested inside groups are not included.
    /// </summary>
    public CountQueryResult GetCount()
    {
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var readyError)) return new(false, readyError, _state.Revision, 0);
            return new(true, PlanarWorkspaceError.None, _state.Revision, _state.Order.Count);
        }
    }

    /// <summary>
    /// Returns the entity's current name. The lookup uses the Entities map, so only top-level
    /// entities can be found.
    /// </summary>
    public NameQueryResult GetName(EntityId id)
    {
        RequestRules.RequireId(id);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var readyError)) return new(false, readyError, _state.Revision, default);
            if (!_state.Entities.TryGetValue(id, out var entity)) return new(false, _state.Error(PlanarWorkspaceErrorCode.EntityNotFound), _state.Revision, default);
            return new(true, PlanarWorkspaceError.None, _state.Revision, entity.Name);
        }
    }

    /// <summary>
    /// Renames the entity found at a position in the top-level Order. The name rules are the same
    /// as in Rename.
    /// </summary>
    public WorkspaceMutationResult RenameByIndex(RenameByIndexRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var readyError)) return MutationFailure(readyError);
            // An index equal to or past Order.Count is rejected before Order is read.
            if (request.Index >= _state.Order.Count) return MutationFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidIndex));
            return RenameCore(_state.Order[request.Index], request.Name);
        }
    }

    /// <summary>
    /// Duplicates an entity under a new name. The source is measured once, and those same metrics
    /// are used for the quota check and then for the totals added.
    /// </summary>
    public EntityMutationResult Copy(CopyEntityRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var readyError)) return EntityFailure(readyError);
            if (!_state.Entities.TryGetValue(request.Id, out var source)) return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.EntityNotFound));
            if (_state.Names.Contains(request.Name.Value)) return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.NameConflict));
            var metrics = source.Measure();
            if (!_state.CanAdd(metrics.Nodes, metrics.Points, metrics.DataBytes)) return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.QuotaExceeded));
            // The copy takes the requested name. The flag passed to Clone here is true, while
            // Transform and the text updates pass false.
            var copy = source.Clone(true, request.Name);
            // Passing the measured metrics means the totals grow by exactly the amount the quota
            // check approved.
            return AddEntity(copy, metrics);
        }
    }

    /// <summary>
    /// Moves an entity using the identity matrix with a zero first point and the delta as the
    /// second point. Rotate, Scale and Mirror instead put the same pivot in both slots.
    /// </summary>
    public WorkspaceMutationResult Move(MoveEntityRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Transform(request.Id, new(1, 0, 0, 1, new(0, 0), new(request.DeltaX, request.DeltaY)));
    }

    public WorkspaceMutationResult Rotate(RotateEntityRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Converts degrees to radians. For 90° this is π/2, so cos is 0, sin is 1 and the matrix
        // becomes (0, -1, 1, 0).
        var radians = request.Degrees * Math.PI / 180d;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        return Transform(request.Id, new(cos, -sin, sin, cos, request.Center, request.Center));
    }

    public WorkspaceMutationResult Scale(ScaleEntityRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A diagonal matrix around Center. The scale factors are not checked here, so any failure
        // shows up when Transform or Bounds runs.
        return Transform(request.Id, new(request.ScaleX, 0, 0, request.ScaleY, request.Center, request.Center));
    }

    public WorkspaceMutationResult Mirror(MirrorEntityRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Horizontal puts -1 on the X entry with the pivot's X set to Coordinate. Any other
        // direction puts -1 on the Y entry with the pivot's Y set to Coordinate.
        var transform = request.Direction == MirrorDirection.Horizontal
            ? new AffineTransform2(-1, 0, 0, 1, new(request.Coordinate, 0), new(request.Coordinate, 0))
            : new AffineTransform2(1, 0, 0, -1, new(0, request.Coordinate), new(0, request.Coordinate));
        return Transform(request.Id, transform);
    }

    public BoundsQueryResult GetBounds(EntityId id)
    {
        // Uses freshly constructed default job options.
        return GetBoundsForJob(id, new());
    }

    public BoundsQueryResult GetBoundsForJob(EntityId id, PlanarWorkspaceJobOptions options)
    {
        RequestRules.RequireId(id);
        ArgumentNullException.ThrowIfNull(options);
        // Options are validated before the lock is taken, so invalid options throw instead of
        // producing a failed result.
        PlanarWorkspace.ValidateJobOptions(options);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var readyError)) return new BoundsQueryResult(false, readyError, _state.Revision, default);
            if (!_state.Entities.TryGetValue(id, out var entity)) return new BoundsQueryResult(false, _state.Error(PlanarWorkspaceErrorCode.EntityNotFound), _state.Revision, default);
            // The entity's geometry targets are collected under the workspace limits. If
            // collection fails, the result is InvalidState and nothing is measured.
            if (!EntityTreeRules.TryCollectGeometryTargets(entity, _state.Options, out var targets)) return new BoundsQueryResult(false, _state.Error(PlanarWorkspaceErrorCode.InvalidState), _state.Revision, default);
            try
            {
                return new BoundsQueryResult(true, PlanarWorkspaceError.None, _state.Revision, PlanarWorkspaceTextBounds.Measure(entity, targets, options));
            }
            catch (PlanarWorkspaceTextBounds.TextBoundsException error)
            {
                // Errors from the text-bounds and SDK exceptions keep their own messages. An
                // InvalidOperationException gets the workspace's standard InvalidState error
                // instead.
                return new BoundsQueryResult(false, new(PlanarWorkspaceErrorCode.InvalidState, error.Message), _state.Revision, default);
            }
            catch (PlanarSdkException error)
            {
                return new BoundsQueryResult(false, new(PlanarWorkspaceErrorCode.InvalidState, error.Message), _state.Revision, default);
            }
            catch (InvalidOperationException)
            {
                return new BoundsQueryResult(false, _state.Error(PlanarWorkspaceErrorCode.InvalidState), _state.Revision, default);
            }
        }
    }

    /// <summary>Reverses the entire top-level entity order.</summary>
    public WorkspaceMutationResult ReverseOrder()
    {
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var readyError)) return MutationFailure(readyError);
            // Only top-level ids are reversed. The children inside a group keep their own order.
            _state.Order.Reverse();
            _state.AdvanceRevision();
            return MutationSuccess();
        }
    }

    public WorkspaceMutationResult MoveAfter(ReorderEntityRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Both directions share Reorder and differ only in whether the id is placed after the
        // anchor or before it.
        return Reorder(request.Id, request.Anchor, true);
    }

    public WorkspaceMutationResult MoveBefore(ReorderEntityRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Reorder(request.Id, request.Anchor, false);
    }

    public WorkspaceMutationResult Rename(RenameEntityRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var readyError)) return MutationFailure(readyError);
            // Uses the same rename rules as RenameByIndex, but finds the entity by id.
            return RenameCore(request.Id, request.Name);
        }
    }

    public EntityMutationResult GroupPair(GroupPairRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The two ids are wrapped in a list. If they are equal, GroupCore rejects them as a
        // duplicate.
        return GroupCore([request.First, request.Second], request.Name);
    }

    public EntityMutationResult Group(GroupRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return GroupCore(request.Members, request.Name);
    }

    /// <summary>
    /// Replaces a top-level group with its direct children, placing them where the group was and
    /// keeping their order. Only one level is removed; nested groups stay intact.
    /// </summary>
    public UngroupResult Ungroup(EntityId id)
    {
        RequestRules.RequireId(id);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var readyError)) return UngroupFailure(readyError);
            if (!_state.Entities.TryGetValue(id, out var group)) return UngroupFailure(_state.Error(PlanarWorkspaceErrorCode.EntityNotFound));
            if (group.Kind != EntityKind.Group) return UngroupFailure(_state.Error(PlanarWorkspaceErrorCode.NotAGroup));
            // The resulting count is Order.Count − 1 + Children.Count, rearranged here. With 10
            // top-level entries, 4 children and MaxEntities 12, the check is 9 > 8, so the 13
            // entries are rejected.
            if (_state.Order.Count - 1 > _state.Options.MaxEntities - group.Children.Count) return UngroupFailure(_state.Error(PlanarWorkspaceErrorCode.QuotaExceeded));
            // Children must not share a name with each other or with any entity other than the
            // group being dissolved. Both comparisons ignore case.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var child in group.Children)
            {
                if (!names.Add(child.Name.Value)) return UngroupFailure(_state.Error(PlanarWorkspaceErrorCode.NameConflict));
                foreach (var existing in _state.Entities.Values)
                {
                    if (!existing.Id.Equals(id) && string.Equals(existing.Name.Value, child.Name.Value, StringComparison.OrdinalIgnoreCase)) return UngroupFailure(_state.Error(PlanarWorkspaceErrorCode.NameConflict));
                }
                // A child whose id is already a top-level key would collide when it is added to
                // the map, so this is rejected before anything changes.
                if (_state.Entities.ContainsKey(child.Id)) return UngroupFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
            }
            // Every check above is done before this point, so the removal and insertions below run
            // without any failure path.
            var index = _state.Order.IndexOf(id);
            _state.Order.RemoveAt(index);
            _state.Entities.Remove(id);
            _state.Names.Remove(group.Name.Value);
            for (var i = 0; i < group.Children.Count; i++)
            {
                var child = group.Children[i];
                _state.Entities.Add(child.Id, child);
                // Children go in at index, index + 1, and so on, which keeps their order at the
                // group's old position.
                _state.Order.Insert(index + i, child.Id);
                _state.Names.Add(child.Name.Value);
            }
            // The children were already counted in the totals, so only the group's own node is
            // subtracted and the point and byte totals stay the same.
            _state.RemoveTotals(1, 0, 0);
            _state.AdvanceRevision();
            return new UngroupResult(true, PlanarWorkspaceError.None, _state.Revision, _state.Order.Count, group.Children.Count);
        }
    }

    /// <summary>
    /// Replaces a group with all of its non-group descendants, in depth-first order, at the group's
    /// position. Every group node in the tree is removed along the way.
    /// </summary>
    public FlattenGroupResult FlattenGroupTree(EntityId id)
    {
        RequestRules.RequireId(id);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var readyError)) return FlattenFailure(readyError);
            if (!_state.Entities.TryGetValue(id, out var group)) return FlattenFailure(_state.Error(PlanarWorkspaceErrorCode.EntityNotFound));
            if (group.Kind != EntityKind.Group) return FlattenFailure(_state.Error(PlanarWorkspaceErrorCode.NotAGroup));

            List<EntityState> descendants = [];
            // Nodes are compared by reference, so an object reached twice, whether shared or part
            // of a cycle, is caught even when ids are equal.
            var discovered = new HashSet<EntityState>(ReferenceEqualityComparer.Instance);
            var ids = new HashSet<EntityId>();
            var requestedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Holds the names of every other top-level entity. A promoted leaf must not take any
            // of these names.
            var unchangedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var candidate in _state.Entities)
            {
                if (!candidate.Key.Equals(id)) unchangedNames.Add(candidate.Value.Name.Value);
            }
            var stack = new Stack<(EntityState Entity, int Depth)>();
            // The root starts at depth 1. The limit of 64 applies to the path from this group down
            // to each node.
            stack.Push((group, 1));
            var groupNodes = 0;
            var descendantPoints = 0;
            while (stack.Count != 0)
            {
                var (node, depth) = stack.Pop();
                // The tree is rejected on any of these: depth over 64, a node seen twice, more
                // nodes than 100000 or MaxEntities, an invalid id or name, or a repeated id.
                if (depth > 64 || !discovered.Add(node) || discovered.Count > 100000 || discovered.Count > _state.Options.MaxEntities || !node.Id.IsValid || !node.Name.IsValid || !ids.Add(node.Id)) return FlattenFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
                // The root must still carry the requested id. Any other node whose id is already a
                // top-level key would collide when it is promoted.
                if (ReferenceEquals(node, group))
                {
                    if (!node.Id.Equals(id)) return FlattenFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
                }
                else if (_state.Entities.ContainsKey(node.Id)) return FlattenFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
                if (node.Kind == EntityKind.Group)
                {
                    // An empty group anywhere in the tree is treated as invalid state rather than
                    // skipped.
                    if (node.Children.Count == 0) return FlattenFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
                    groupNodes = checked(groupNodes + 1);
                    // Children are pushed in reverse so they pop in their original order. For
                    // children [A, B], B is pushed first and A pops first.
                    for (var i = node.Children.Count - 1; i >= 0; i--) stack.Push((node.Children[i], checked(depth + 1)));
                    continue;
                }
                // Only groups may have children. A leaf that has children means the tree is
                // inconsistent.
                if (node.Children.Count != 0) return FlattenFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
                // Only leaf names are checked, because every group name disappears. Leaves must be
                // unique among themselves and must not match any other top-level name.
                if (!requestedNames.Add(node.Name.Value) || unchangedNames.Contains(node.Name.Value)) return FlattenFailure(_state.Error(PlanarWorkspaceErrorCode.NameConflict));
                descendantPoints = checked(descendantPoints + node.Points.Count);
                descendants.Add(node);
            }
            // For 5 top-level entries and a group holding 3 leaves, the result is 5 − 1 + 3 = 7
            // entries.
            var finalEntityCount = checked(_state.Order.Count - 1 + descendants.Count);
            // Each removed group node lowers the node total. The result must still be at least the
            // number of top-level entries and within MaxEntities.
            var finalNodeCount = checked(_state.TotalNodes - groupNodes);
            // An empty result or one over quota is rejected here, before any state changes.
            if (descendants.Count == 0 || groupNodes == 0 || finalEntityCount > _state.Options.MaxEntities || finalNodeCount < finalEntityCount || finalNodeCount > _state.Options.MaxEntities || descendantPoints > _state.Options.MaxPoints || _state.TotalPoints > _state.Options.MaxPoints)
                return FlattenFailure(_state.Error(PlanarWorkspaceErrorCode.QuotaExceeded));

            var position = _state.Order.IndexOf(id);
            if (position < 0) return FlattenFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
            _state.Order.RemoveAt(position);
            _state.Entities.Remove(id);
            _state.Names.Remove(group.Name.Value);
            var insertedIds = new List<EntityId>(descendants.Count);
            for (var i = 0; i < descendants.Count; i++)
            {
                var child = descendants[i];
                _state.Entities.Add(child.Id, child);
                _state.Names.Add(child.Name.Value);
                insertedIds.Add(child.Id);
            }
            // All leaves are inserted at the group's old position in the depth-first order
            // collected above.
            _state.Order.InsertRange(position, insertedIds);
            // Leaf points are already part of the totals, so only the group nodes are subtracted.
            _state.RemoveTotals(groupNodes, 0, 0);
            _state.AdvanceRevision();
            return new FlattenGroupResult(true, PlanarWorkspaceError.None, _state.Revision, _state.Order.Count, descendants.Count, groupNodes);
        }
    }

    /// <summary>Configures a decimal sequence and writes exactly the supplied start value.</summary>
    public TextSequenceResult ConfigureDecimalTextSequence(EntityId id, DecimalTextSequenceDefinition definition)
    {
        RequestRules.RequireId(id);
        ArgumentNullException.ThrowIfNull(definition);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var readyError)) return TextSequenceFailure(readyError, id);
            if (!_state.Entities.TryGetValue(id, out var entity)) return TextSequenceFailure(_state.Error(PlanarWorkspaceErrorCode.EntityNotFound), id);
            if (entity.Kind != EntityKind.Text) return TextSequenceFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState), id);
            // If Format throws an ArgumentException for the start value, the result is
            // QuotaExceeded.
            if (!TryFormatSequence(definition, definition.StartValue, out var text)) return TextSequenceFailure(_state.Error(PlanarWorkspaceErrorCode.QuotaExceeded), id);
            if (!TryPrepareTextUpdate(entity, text, out var replacement)) return TextSequenceFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState), id);
            // The sequence is attached to the prepared replacement. The map is updated only after
            // formatting and resizing have both succeeded.
            replacement.TextSequence = new(definition, definition.StartValue);
            _state.Entities[id] = replacement;
            _state.AdvanceRevision();
            return new TextSequenceResult(true, PlanarWorkspaceError.None, _state.Revision, id, definition.StartValue, text);
        }
    }

    /// <summary>
    /// Moves the sequence forward by one Step and writes the formatted value. For CurrentValue 9
    /// and Step 1, the text becomes the formatting of 10.
    /// </summary>
    public TextSequenceResult AdvanceTextSequence(EntityId id)
    {
        RequestRules.RequireId(id);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var readyError)) return TextSequenceFailure(readyError, id);
            if (!_state.Entities.TryGetValue(id, out var entity)) return TextSequenceFailure(_state.Error(PlanarWorkspaceErrorCode.EntityNotFound), id);
            if (entity.Kind != EntityKind.Text) return TextSequenceFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState), id);
            if (entity.TextSequence is null) return TextSequenceFailure(_state.Error(PlanarWorkspaceErrorCode.TextSequenceNotConfigured), id);
            long next;
            // Addition is checked, so passing the long range returns NumericOverflow instead of
            // wrapping around.
            try { next = checked(entity.TextSequence.CurrentValue + entity.TextSequence.Definition.Step); }
            catch (OverflowException) { return TextSequenceFailure(_state.Error(PlanarWorkspaceErrorCode.NumericOverflow), id); }
            if (!TryFormatSequence(entity.TextSequence.Definition, next, out var text)) return TextSequenceFailure(_state.Error(PlanarWorkspaceErrorCode.QuotaExceeded), id);
            if (!TryPrepareTextUpdate(entity, text, out var replacement)) return TextSequenceFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState), id);
            // CurrentValue is set only after every failure path has been passed, so a rejected
            // step leaves the stored value as it was.
            replacement.TextSequence!.CurrentValue = next;
            _state.Entities[id] = replacement;
            _state.AdvanceRevision();
            return new TextSequenceResult(true, PlanarWorkspaceError.None, _state.Revision, id, next, text);
        }
    }

    /// <summary>
    /// Sets the sequence back to its definition's StartValue and rewrites the text, keeping the
    /// definition.
    /// </summary>
    public TextSequenceResult ResetTextSequence(EntityId id)
    {
        RequestRules.RequireId(id);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var readyError)) return TextSequenceFailure(readyError, id);
            if (!_state.Entities.TryGetValue(id, out var entity)) return TextSequenceFailure(_state.Error(PlanarWorkspaceErrorCode.EntityNotFound), id);
            if (entity.Kind != EntityKind.Text) return TextSequenceFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState), id);
            if (entity.TextSequence is null) return TextSequenceFailure(_state.Error(PlanarWorkspaceErrorCode.TextSequenceNotConfigured), id);
            var next = entity.TextSequence.Definition.StartValue;
            if (!TryFormatSequence(entity.TextSequence.Definition, next, out var text)) return TextSequenceFailure(_state.Error(PlanarWorkspaceErrorCode.QuotaExceeded), id);
            if (!TryPrepareTextUpdate(entity, text, out var replacement)) return TextSequenceFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState), id);
            replacement.TextSequence!.CurrentValue = next;
            _state.Entities[id] = replacement;
            _state.AdvanceRevision();
            return new TextSequenceResult(true, PlanarWorkspaceError.None, _state.Revision, id, next, text);
        }
    }

    /// <summary>
    /// Built the same way as a curve, with a different kind. The request's points are copied, and
    /// exactly that many points are charged to the quota.
    /// </summary>
    public EntityMutationResult AddPointSet(AddPointSetRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var readyError)) return EntityFailure(readyError);
            if (_state.Names.Contains(request.Name.Value)) return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.NameConflict));
            if (!_state.CanAdd(1, request.Points.Count, 0)) return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.QuotaExceeded));
            return AddEntity(new(EntityId.New(), request.Name, EntityKind.PointSet, request.Pen, [.. request.Points], default, 0d, null, null, 0, null, null, null, null, null));
        }
    }

    /// <summary>
    /// A pause has no points and uses pen index 0. Its duration is stored in milliseconds and it
    /// counts as one node.
    /// </summary>
    public EntityMutationResult AddTimedPause(AddTimedPauseRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var readyError)) return EntityFailure(readyError);
            if (_state.Names.Contains(request.Name.Value)) return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.NameConflict));
            if (!_state.CanAdd(1, 0, 0)) return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.QuotaExceeded));
            return AddEntity(new(EntityId.New(), request.Name, EntityKind.TimedPause, new PenProfileIndex(0), [], default, 0d, null, null, request.DurationMilliseconds, null, null, null, null, null));
        }
    }

    /// <summary>
    /// Lists every timed pause in drawing order with its start and end offsets. A consistency check
    /// and a first traversal must both pass before the second traversal builds the entries.
    /// </summary>
    public TimingPlanResult CreateTimingPlan()
    {
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var readyError)) return TimingPlanFailure(readyError);
            try
            {
                // Order must list exactly as many ids as the map holds, and both totals must be
                // non-negative and within the configured limits.
                if (_state.Order.Count != _state.Entities.Count || _state.TotalNodes < 0 || _state.TotalPoints < 0 || _state.TotalNodes > _state.Options.MaxEntities || _state.TotalPoints > _state.Options.MaxPoints)
                    return TimingPlanFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
                var requestedNames = new HashSet<string>(_state.Order.Count, StringComparer.OrdinalIgnoreCase);
                foreach (var orderedId in _state.Order)
                {
                    // Each ordered id must be valid, resolve to an entity with the same id and a
                    // valid name, and have a name that is unique ignoring case.
                    if (!orderedId.IsValid || !_state.Entities.TryGetValue(orderedId, out var orderedEntity) || orderedEntity is null || !orderedEntity.Id.Equals(orderedId) || !orderedEntity.Name.IsValid || !requestedNames.Add(orderedEntity.Name.Value))
                        return TimingPlanFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
                }
                // Names must contain exactly the names of the top-level entities, with nothing
                // missing and nothing extra.
                if (requestedNames.Count != _state.Names.Count || !_state.Names.SetEquals(requestedNames)) return TimingPlanFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
                // TotalNodes is only a capacity hint for these sets. The actual node count is
                // compared against it after the walk.
                var visited = new HashSet<EntityState>(_state.TotalNodes, ReferenceEqualityComparer.Instance);
                var ids = new HashSet<EntityId>(_state.TotalNodes);
                var stack = new Stack<(EntityState Entity, int Depth)>();
                int nodes = 0, pauseCount = 0, points = 0;
                long total = 0;
                foreach (var id in _state.Order)
                {
                    stack.Push((_state.Entities[id], 1));
                    while (stack.Count != 0)
                    {
                        var (entity, depth) = stack.Pop();
                        // Each node is checked on the first pass: null, depth over 64, a repeated
                        // object or id, too many nodes, or a shape or child count that breaks the
                        // limits in EntityTreeRules.
                        if (entity is null || depth > 64 || !visited.Add(entity) || !ids.Add(entity.Id) || visited.Count > 100000 || visited.Count > _state.Options.MaxEntities || !EntityTreeRules.HasValidShapeAndChildQuota(entity, _state.Options))
                        {
                            return TimingPlanFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
                        }
                        nodes = checked(nodes + 1);
                        points = checked(points + entity.Points.Count);
                        if (entity.Kind == EntityKind.Group)
                        {
                            // Children are pushed in reverse so the pop order matches their listed
                            // order. The second pass relies on the same order.
                            for (var i = entity.Children.Count - 1; i >= 0; i--) stack.Push((entity.Children[i], checked(depth + 1)));
                        }
                        else if (entity.Kind == EntityKind.TimedPause)
                        {
                            pauseCount = checked(pauseCount + 1);
                            total = checked(total + entity.TimedPauseMilliseconds);
                        }
                    }
                }
                // The walk must account for exactly the node and point totals the workspace has
                // recorded.
                if (nodes != _state.TotalNodes || points != _state.TotalPoints) return TimingPlanFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
                // The array is sized to the pause count from the first pass, which visits the same
                // trees in the same order as the second.
                var entries = new TimingPlanEntry[pauseCount];
                var pauseIndex = 0;
                long accumulated = 0;
                foreach (var id in _state.Order)
                {
                    stack.Push((_state.Entities[id], 1));
                    while (stack.Count != 0)
                    {
                        var (entity, depth) = stack.Pop();
                        if (entity.Kind == EntityKind.Group)
                        {
                            // Depth goes unchecked here because the first pass already limited
                            // these same trees to 64 levels.
                            for (var i = entity.Children.Count - 1; i >= 0; i--) stack.Push((entity.Children[i], depth + 1));
                        }
                        else if (entity.Kind == EntityKind.TimedPause)
                        {
                            // For pauses of 100 and 250 milliseconds, the entries are (0, 0→100)
                            // and (1, 100→350), and the plan total is 350.
                            var before = accumulated;
                            accumulated = checked(accumulated + entity.TimedPauseMilliseconds);
                            entries[pauseIndex] = new(pauseIndex, entity.Id, entity.Name, entity.TimedPauseMilliseconds, before, accumulated);
                            pauseIndex++;
                        }
                    }
                }
                return new(true, PlanarWorkspaceError.None, _state.Revision, entries, accumulated);
            }
            catch (Exception error) when (error is OverflowException or InvalidOperationException)
            {
                return TimingPlanFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
            }
        }
    }

    public FillProfileResult SetDefaultFillProfile(FillProfile settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var readyError)) return new(false, readyError, _state.Revision, null);
            // Entities with no Fill of their own fall back to this default when their profile is
            // read or a snapshot is taken.
            _state.DefaultFill = settings;
            _state.AdvanceRevision();
            return new(true, PlanarWorkspaceError.None, _state.Revision, settings);
        }
    }

    public FillProfileResult SetEntityFillProfile(SetEntityFillProfileRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var readyError)) return new(false, readyError, _state.Revision, null);
            if (!_state.Entities.TryGetValue(request.Id, out var entity)) return new(false, _state.Error(PlanarWorkspaceErrorCode.EntityNotFound), _state.Revision, null);
            if (!EntityTreeRules.TryCollectGeometryTargets(entity, _state.Options, out _)) return new(false, _state.Error(PlanarWorkspaceErrorCode.InvalidState), _state.Revision, null);
            // The entity object is changed in place; it is not replaced by a clone. The earlier
            // geometry check only validates the tree, and its collected targets are discarded.
            entity.Fill = request.Settings;
            _state.AdvanceRevision();
            return new(true, PlanarWorkspaceError.None, _state.Revision, request.Settings);
        }
    }

    public FillProfileResult GetEntityFillProfile(EntityId id)
    {
        RequestRules.RequireId(id);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var readyError)) return new(false, readyError, _state.Revision, null);
            if (!_state.Entities.TryGetValue(id, out var entity)) return new(false, _state.Error(PlanarWorkspaceErrorCode.EntityNotFound), _state.Revision, null);
            if (!EntityTreeRules.TryCollectGeometryTargets(entity, _state.Options, out _)) return new(false, _state.Error(PlanarWorkspaceErrorCode.InvalidState), _state.Revision, null);
            // Returns the entity's own profile, or the workspace default when it has none.
            return new(true, PlanarWorkspaceError.None, _state.Revision, entity.Fill ?? _state.DefaultFill);
        }
    }

    public FillSnapshotResult CreateFillSnapshot(EntityId id)
    {
        RequestRules.RequireId(id);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var readyError)) return new(false, readyError, _state.Revision, null, false);
            if (!_state.Entities.TryGetValue(id, out var entity)) return new(false, _state.Error(PlanarWorkspaceErrorCode.EntityNotFound), _state.Revision, null, false);
            if (!EntityTreeRules.TryCollectGeometryTargets(entity, _state.Options, out _)) return new(false, _state.Error(PlanarWorkspaceErrorCode.InvalidState), _state.Revision, null, false);
            // Stores whichever profile is in effect now. A later SetDefaultFillProfile replaces
            // the default reference but leaves this snapshot on the earlier one.
            entity.FillSnapshot = entity.Fill ?? _state.DefaultFill;
            _state.AdvanceRevision();
            return new(true, PlanarWorkspaceError.None, _state.Revision, entity.FillSnapshot, true);
        }
    }

    public WorkspaceMutationResult RemoveFillSnapshot(EntityId id)
    {
        RequestRules.RequireId(id);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var readyError)) return MutationFailure(readyError);
            if (!_state.Entities.TryGetValue(id, out var entity)) return MutationFailure(_state.Error(PlanarWorkspaceErrorCode.EntityNotFound));
            if (!EntityTreeRules.TryCollectGeometryTargets(entity, _state.Options, out _)) return MutationFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
            // Removing a snapshot that does not exist is reported as FillSnapshotMissing, not
            // ignored.
            if (entity.FillSnapshot is null) return MutationFailure(_state.Error(PlanarWorkspaceErrorCode.FillSnapshotMissing));
            entity.FillSnapshot = null;
            _state.AdvanceRevision();
            return MutationSuccess();
        }
    }

    /// <summary>
    /// Common final step for all additions. The caller must hold the lock and must already have
    /// checked the name and the quota. The entity is appended to the end of Order.
    /// </summary>
    private EntityMutationResult AddEntity(EntityState entity, EntityMetrics? knownMetrics = null)
    {
        // Metrics supplied by the caller are used as given. Otherwise the entity is measured here.
        var metrics = knownMetrics ?? entity.Measure();
        _state.Entities.Add(entity.Id, entity);
        _state.Order.Add(entity.Id);
        _state.Names.Add(entity.Name.Value);
        _state.AddTotals(metrics.Nodes, metrics.Points, metrics.DataBytes);
        _state.AdvanceRevision();
        // Reports success with the new revision, the new top-level count and the entity's new id.
        return new(true, PlanarWorkspaceError.None, _state.Revision, _state.Order.Count, entity.Id);
    }

    /// <summary>
    /// Applies an affine transform to a clone, so if Transform or Bounds throws, the stored entity
    /// is untouched.
    /// </summary>
    private WorkspaceMutationResult Transform(EntityId id, AffineTransform2 transform)
    {
        RequestRules.RequireId(id);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var readyError)) return MutationFailure(readyError);
            if (!_state.Entities.TryGetValue(id, out var original)) return MutationFailure(_state.Error(PlanarWorkspaceErrorCode.EntityNotFound));
            if (!EntityTreeRules.TryCollectGeometryTargets(original, _state.Options, out _)) return MutationFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
            var copy = original.Clone(false, null);
            try
            {
                copy.Transform(transform);
                // Bounds is called only to confirm that the transformed geometry still yields
                // valid bounds. Its value is not kept.
                copy.Bounds();
            }
            catch (Exception error) when (error is ArgumentOutOfRangeException or InvalidOperationException)
            {
                return MutationFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
            }
            // The clone replaces the original under the same id, and the totals stay the same.
            _state.Entities[id] = copy;
            _state.AdvanceRevision();
            return MutationSuccess();
        }
    }

    private WorkspaceMutationResult Reorder(EntityId id, EntityId anchor, bool after)
    {
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var readyError)) return MutationFailure(readyError);
            // Both ids must be top-level entries. Entities inside groups cannot be reordered with
            // this.
            var index = _state.Order.IndexOf(id);
            var anchorIndex = _state.Order.IndexOf(anchor);
            if (index < 0 || anchorIndex < 0) return MutationFailure(_state.Error(PlanarWorkspaceErrorCode.EntityNotFound));
            _state.Order.RemoveAt(index);
            // The anchor's position is read again after the removal, because removing an earlier
            // item moves it down by one. For [A,B,C,D], moving A after C puts C at 1 and inserts
            // at 2, giving [B,C,A,D].
            anchorIndex = _state.Order.IndexOf(anchor);
            _state.Order.Insert(after ? anchorIndex + 1 : anchorIndex, id);
            _state.AdvanceRevision();
            return MutationSuccess();
        }
    }

    /// <summary>
    /// The caller must hold the lock. The name set is updated together with the entity's name.
    /// </summary>
    private WorkspaceMutationResult RenameCore(EntityId id, EntityName name)
    {
        if (!_state.Entities.TryGetValue(id, out var entity)) return MutationFailure(_state.Error(PlanarWorkspaceErrorCode.EntityNotFound));
        // A new name equal to the current one ignoring case is allowed. Renaming "part" to "Part"
        // passes even though Names already contains "part".
        if (!string.Equals(entity.Name.Value, name.Value, StringComparison.OrdinalIgnoreCase) && _state.Names.Contains(name.Value)) return MutationFailure(_state.Error(PlanarWorkspaceErrorCode.NameConflict));
        // The old name is removed before the new one is added, so a change that only alters letter
        // case still leaves exactly one entry.
        _state.Names.Remove(entity.Name.Value);
        entity.Name = name;
        _state.Names.Add(name.Value);
        _state.AdvanceRevision();
        return MutationSuccess();
    }

    /// <summary>
    /// Moves the listed top-level entities into a new group that is placed at the position of the
    /// earliest member.
    /// </summary>
    private EntityMutationResult GroupCore(IReadOnlyList<EntityId> members, EntityName name)
    {
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var readyError)) return EntityFailure(readyError);
            if (members.Count > _state.Options.MaxGroupMembers) return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.QuotaExceeded));
            var wanted = new HashSet<EntityId>(members);
            // A repeated id shrinks the set below the list count and is reported as InvalidState.
            if (wanted.Count != members.Count) return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
            List<EntityState> children = new(members.Count);
            var insertionIndex = _state.Order.Count;
            // Children are collected in Order sequence, not in request order. For Order [A,B,C,D]
            // and members [D,B], the children are [B,D].
            foreach (var entityId in _state.Order)
            {
                if (wanted.Contains(entityId))
                {
                    children.Add(_state.Entities[entityId]);
                    // The group goes at the smallest member position. Every removed member sits at
                    // or after it, so the index is still valid after removal: [A,B,C,D] grouping B
                    // and D becomes [A,G,C].
                    insertionIndex = Math.Min(insertionIndex, _state.Order.IndexOf(entityId));
                }
            }
            // Ids that are missing or nested inside a group are not in Order, so the count falls
            // short and the result is EntityNotFound.
            if (children.Count != members.Count) return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.EntityNotFound));
            foreach (var entity in _state.Entities.Values)
            {
                // Members are left out of the name check because they are leaving the top level,
                // so the group can take a member's name.
                if (!wanted.Contains(entity.Id) && string.Equals(entity.Name.Value, name.Value, StringComparison.OrdinalIgnoreCase)) return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.NameConflict));
            }
            if (!_state.CanAdd(1, 0, 0)) return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.QuotaExceeded));
            var depth = 1;
            // The group's depth is one more than its deepest child. It is capped at 64, the limit
            // that the flatten and timing-plan walks enforce.
            foreach (var child in children) depth = Math.Max(depth, checked(child.MaximumDepth + 1));
            if (depth > 64) return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.QuotaExceeded));
            var id = EntityId.New();
            var group = new EntityState(id, name, EntityKind.Group, new PenProfileIndex(0), [], default, 0d, children, null, 0, null, null, null, null, null);
            foreach (var child in children)
            {
                _state.Entities.Remove(child.Id);
                _state.Order.Remove(child.Id);
                _state.Names.Remove(child.Name.Value);
            }
            _state.Entities.Add(id, group);
            _state.Order.Insert(insertionIndex, id);
            _state.Names.Add(name.Value);
            // Members keep their place in the totals, so only the new group node is added.
            _state.AddTotals(1, 0, 0);
            _state.AdvanceRevision();
            return new(true, PlanarWorkspaceError.None, _state.Revision, _state.Order.Count, id);
        }
    }

    private WorkspaceMutationResult MutationSuccess()
    {
        // Called after AdvanceRevision, so it reports the new revision and the current top-level
        // count.
        return new(true, PlanarWorkspaceError.None, _state.Revision, _state.Order.Count);
    }

    private WorkspaceMutationResult MutationFailure(PlanarWorkspaceError error)
    {
        return new(false, error, _state.Revision, _state.Order.Count);
    }

    private EntityMutationResult EntityFailure(PlanarWorkspaceError error)
    {
        // Failed additions report the default entity id.
        return new(false, error, _state.Revision, _state.Order.Count, default);
    }

    private UngroupResult UngroupFailure(PlanarWorkspaceError error)
    {
        return new(false, error, _state.Revision, _state.Order.Count, 0);
    }

    private FlattenGroupResult FlattenFailure(PlanarWorkspaceError error)
    {
        return new(false, error, _state.Revision, _state.Order.Count, 0, 0);
    }

    private TimingPlanResult TimingPlanFailure(PlanarWorkspaceError error)
    {
        // A failed plan has no entries and a total of 0.
        return new(false, error, _state.Revision, [], 0);
    }

    private TextSequenceResult TextSequenceFailure(PlanarWorkspaceError error, EntityId id)
    {
        return new(false, error, _state.Revision, id, 0, default);
    }

    /// <summary>
    /// Turns an ArgumentException from Format into a false result. Other exceptions still
    /// propagate.
    /// </summary>
    private static bool TryFormatSequence(DecimalTextSequenceDefinition definition, long value, out TextContent text)
    {
        try
        {
            text = definition.Format(value);
            return true;
        }
        catch (ArgumentException)
        {
            text = default;
            return false;
        }
    }

    /// <summary>
    /// Resizes a text box for new text by scaling the baseline vector from point 0 to point 1.
    /// Points 1 and 2 move; points 0 and 3 stay. Because the vector is scaled rather than just X,
    /// rotated text keeps its angle.
    /// </summary>
    private static bool TryPrepareTextUpdate(EntityState entity, TextContent text, out EntityState updated)
    {
        updated = null!;
        try
        {
            if (entity.Points.Count != 4) return false;
            var replacement = entity.Clone(false, null);
            var currentWidth = TextWidth(entity.Text, entity.TextHeight, entity.TextStyle);
            var newWidth = TextWidth(text, entity.TextHeight, entity.TextStyle);
            // For "AB" changing to "ABCD" at height 10 with no style, the widths are 12 and 24, so
            // the factor is 2 and point 1 moves from (12,0) to (24,0).
            var factor = newWidth / currentWidth;
            var origin = entity.Points[0];
            var right = entity.Points[1];
            var bottomLeft = entity.Points[3];
            var deltaX = (right.X - origin.X) * factor;
            var deltaY = (right.Y - origin.Y) * factor;
            replacement.Points[1] = new(origin.X + deltaX, origin.Y + deltaY);
            // The top-right corner moves from the top-left corner by the same scaled vector, so
            // the box stays a parallelogram.
            replacement.Points[2] = new(bottomLeft.X + deltaX, bottomLeft.Y + deltaY);
            replacement.Text = text;
            // The clone is accepted only if its new geometry produces bounds without throwing.
            replacement.Bounds();
            updated = replacement;
            return true;
        }
        catch (Exception error) when (error is ArgumentOutOfRangeException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Estimates a text width without font data, at 0.6 × height per character times the width
    /// scale, plus spacing between characters.
    /// </summary>
    private static double TextWidth(TextContent text, double height, TextStyle? style = null)
    {
        var characters = 0;
        // Unicode scalar values are counted, so a character stored as a surrogate pair counts
        // once.
        foreach (var rune in text.Value.EnumerateRunes()) characters += 1;
        var widthScale = style?.WidthScale ?? 1d;
        var spacing = style?.CharacterSpacing ?? 0d;
        var measured = characters * height * 0.6 * widthScale + Math.Max(0, characters - 1) * spacing;
        // The width is never below 0.2 × height, so empty text at height 10 gives 2. For "ABC" at
        // height 10 with spacing 1, the width is 18 + 2 = 20.
        return Math.Max(height * 0.2, measured);
    }

    /// <summary>Creates an embedded image entity.</summary>
    /// <returns>Mutation result containing the workspace-issued entity ID on success.</returns>
    public EntityMutationResult AddEmbeddedImage(AddEmbeddedImageRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var readyError)) return EntityFailure(readyError);
            if (_state.Names.Contains(request.Name.Value)) return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.NameConflict));
            // The quota check charges the source's byte count, and that count is passed again in
            // the explicit metrics given to AddEntity.
            if (!_state.CanAdd(1, 0, request.Source.ByteCount)) return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.QuotaExceeded));
            var entity = new EntityState(
                EntityId.New(), request.Name, EntityKind.EmbeddedImage, request.Pen,
                [], default, 0d, null, null, 0, null, null, new(request.Source, request.Processing, request.Placement), null, null);
            // The entity is checked against the shape and child-count rules before it is stored.
            if (!EntityTreeRules.HasValidShapeAndChildQuota(entity, _state.Options)) return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
            return AddEntity(entity, new(1, 0, 1, request.Source.ByteCount));
        }
    }

    /// <summary>Embeds a generated encoded graphic as an image entity.</summary>
    /// <returns>Mutation result containing the workspace-issued entity ID on success.</returns>
    public EntityMutationResult AddEncodedGraphic(AddEncodedGraphicRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var readyError)) return EntityFailure(readyError);
            if (_state.Names.Contains(request.Name.Value)) return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.NameConflict));
            // When the encoded graphic cannot be generated, the generator's own error code is
            // returned as-is.
            if (!NeutralEncodedGraphicGenerator.TryCreate(request.Content, request.Options, out var matrix, out var errorCode)) return EntityFailure(_state.Error(errorCode));
            if (!_state.CanAdd(1, 0, matrix.PackedByteCount)) return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.QuotaExceeded));
            try
            {
                // The placed size is the module count times ModuleSize, so a 21 × 21 matrix with a
                // module size of 0.5 gives a 10.5 × 10.5 square at the origin.
                var placement = new ImagePlacement(request.Origin, matrix.Width * request.Options.ModuleSize, matrix.Height * request.Options.ModuleSize, 0d);
                var entity = new EntityState(
                    EntityId.New(), request.Name, EntityKind.EncodedGraphic, request.Pen, [], default, 0d, null, null, 0, null, null, null,
                    new EncodedGraphicState(request.Content, request.Options, matrix, placement, null), null);
                // Bounds is called before the entity is stored, so geometry that cannot be
                // measured falls into the catch below.
                entity.Bounds();
                if (!EntityTreeRules.HasValidShapeAndChildQuota(entity, _state.Options)) return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
                return AddEntity(entity, new(1, 0, 1, matrix.PackedByteCount));
            }
            catch (Exception error) when (error is ArgumentException or InvalidOperationException or OverflowException)
            {
                return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
            }
        }
    }

    /// <summary>Creates bounded, validated arc text with an explicit layout and typeface.</summary>
    /// <returns>Mutation result containing the workspace-issued entity ID on success.</returns>
    public EntityMutationResult AddArcText(AddArcTextRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var readyError)) return EntityFailure(readyError);
            if (_state.Names.Contains(request.Name.Value)) return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.NameConflict));
            // TypefaceIndex must name an entry in SafeDataDefaults.Typefaces. Anything outside
            // that range is InvalidIndex.
            if (request.Style.TypefaceIndex < 0 || request.Style.TypefaceIndex >= SafeDataDefaults.Typefaces.Count) return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidIndex));
            if (!_state.CanAdd(1, 0, 0)) return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.QuotaExceeded));
            try
            {
                var entity = new EntityState(
                    EntityId.New(), request.Name, EntityKind.ArcText, request.Pen, [], request.Content,
                    request.TextHeight, null, null, 0, request.Style, request.TextLayout, null, null, new(request.ArcLayout));
                // Computing bounds here means arc text that cannot be laid out is rejected before
                // it reaches the workspace.
                entity.Bounds();
                if (!EntityTreeRules.HasValidShapeAndChildQuota(entity, _state.Options)) return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
                return AddEntity(entity, new(1, 0, 1, 0));
            }
            catch (Exception error) when (error is ArgumentException or InvalidOperationException or OverflowException)
            {
                return EntityFailure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
            }
        }
    }
}
