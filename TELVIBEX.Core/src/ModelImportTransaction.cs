/*
 * Imports a batch of bodies into a model as one all-or-nothing step with a single undo entry; it
 * can also remove bodies, reorder the list and apply pen settings, current pen, workspace guides
 * and default names. Prepare validates the batch, captures the current values (Values.Capture) and
 * derives the imported values (WithImport) into a DesiredState, then builds a Prepared that holds
 * both sides of every change. Prepared installs ownership, entity list, registry, pens, guides and
 * names in a fixed order, and restores the captured values if any step throws. It then publishes
 * notifications separately, collecting their errors in the receipt without undoing the committed
 * data. Undo uses an ImportUndo holding the reversed DesiredState, which builds a fresh Prepared
 * against the live document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core
{
    public static class ModelImportTransaction
    {
        /// <summary>
        /// Change with no removals and no explicit order, so the incoming bodies go after the
        /// retained ones in their given order.
        /// </summary>
        public static ModelImportTransactionReceipt Append(Model owner, Workspace workspace, IReadOnlyList<Body> bodies, ModelImportMetadata metadata = null, ModelImportBodyDefaults defaults = null, Action<ModelImportPublicationPhase, bool> publishView = null) =>
            Change(owner, workspace, bodies, Array.Empty<Body>(), null, metadata, defaults, publishView);

        public static ModelImportTransactionReceipt Change(Model owner, Workspace workspace, IReadOnlyList<Body> added, IReadOnlyList<Body> removed, IReadOnlyList<InteractiveEntity> finalOrder, ModelImportMetadata metadata = null, ModelImportBodyDefaults defaults = null, Action<ModelImportPublicationPhase, bool> publishView = null)
        {
            // A null metadata becomes Empty here, and the prepared change is committed at once
            // with history recording.
            Prepared prepared = Prepare(owner, workspace, added, removed, finalOrder, metadata ?? ModelImportMetadata.Empty, defaults, publishView);
            return prepared.CommitInitial();
        }

        /// <summary>
        /// Prepares an append with no workspace, metadata, defaults or view callback, wrapped as an
        /// object-edit part whose install does not record its own history entry.
        /// </summary>
        internal static PreparedObjectEditPart PrepareObjectEditAppend(Model owner, Body body)
        {
            Prepared prepared = Prepare(owner, null, new[] { body });
            return new AppendEdit(owner, body.Guid, prepared);
        }

        /// <summary>
        /// Test hook: InstallCore throws at the stage equal to Fault. Rollback also wraps the
        /// rethrown failure in an AggregateException. None matches no call to Fail, so nothing is
        /// injected.
        /// </summary>
        internal enum FaultStage { None, Ownership, Topology, Pens, Guides, Names, BeforeHistory, Rollback }

        /// <summary>
        /// Adapts a Prepared import to the object-edit pipeline, keyed by the appended body's Guid.
        /// </summary>
        private sealed class AppendEdit : PreparedObjectEditPart
        {
            private readonly Guid _Body; private readonly Prepared _Topology;
            internal override Model? Owner { get; }
            internal override string TargetKey => _Body + "/append-body";
            internal override bool IsNoOp => false;
            internal override IEnumerable<Shape> AffectedShapes => Array.Empty<Shape>();
            internal AppendEdit(Model owner, Guid body, Prepared topology) { Owner = owner; _Body = body; _Topology = topology; }
            internal override void ValidateBeforeInstall() => _Topology.Validate();
            /// <summary>
            /// The cast holds because the inverse is always an ImportUndo, which derives from
            /// AtomicDocumentUndoAction.
            /// </summary>
            internal override ObjectEditState CaptureUndoState() => new AppendState(_Body, (AtomicDocumentUndoAction)_Topology.Inverse);
            /// <summary>
            /// Passing null means no history commit and no MarkAsUnsaved; the surrounding object
            /// edit owns both.
            /// </summary>
            internal override void InstallRaw() => _Topology.InstallCore(null);
            internal override void RollbackRaw() => _Topology.RollbackInstall();
            /// <summary>
            /// History is not notified here; the enclosing object edit does that.
            /// </summary>
            internal override void Publish() => _Topology.PublishResult(notifyHistory: false);
            /// <summary>
            /// Two parts count as the same result only when they are the same instance.
            /// </summary>
            internal override bool HasSameResult(PreparedObjectEditPart other) => ReferenceEquals(this, other);
        }

        private sealed class AppendState : ObjectEditState
        {
            private readonly Guid _Body; private readonly AtomicDocumentUndoAction _Inverse;
            internal AppendState(Guid body, AtomicDocumentUndoAction inverse) { _Body = body; _Inverse = inverse; }
            /// <summary>
            /// Rebuilds the edit from the stored inverse. PrepareRestore checks that the undo
            /// handler is this document's and re-validates against the live document.
            /// </summary>
            internal override PreparedObjectEditPart Prepare(Model owner) => new AppendEdit(owner, _Body, (Prepared)_Inverse.PrepareRestore(owner.UndoHandler));
        }

        /// <summary>
        /// Document values the import touches, captured for one side of the transaction: name
        /// counters, pen settings, body names, metadata ownership, current pen and guides.
        /// </summary>
        internal sealed class Values
        {
            /// <summary>
            /// Always assigned by the Capture or WithImport initializer.
            /// </summary>
            internal Dictionary<string, int> Counters = null!;
            internal readonly Dictionary<PenConfig, ModelImportPenSettings> Pens = new();
            internal readonly Dictionary<Body, (string Name, int Version)> Names = new();
            /// <summary>
            /// Per entity: its owner document and registry entry. A null entry means the entity was
            /// not registered.
            /// </summary>
            internal readonly Dictionary<Entity, (IDocument? Owner, WeakReference<Entity>?)> MetadataOwners = new();
            /// <summary>
            /// Null means the import leaves the current pen alone.
            /// </summary>
            internal int? CurrentPen;
            /// <summary>
            /// Null means this guide axis is not touched; the same holds for Vertical.
            /// </summary>
            internal double[]? Horizontal;
            internal double[]? Vertical;

            internal static Values Capture(Model owner, Workspace workspace, ModelImportMetadata metadata, ModelImportBodyDefaults defaults)
            {
                var values = new Values
                {
                    Counters = owner.CaptureImportNameSuffices(),
                    CurrentPen = metadata.CurrentPen is null ? null : owner.Pens.CurrentIndex
                };
                foreach (ModelImportPenSettings setting in metadata.Pens)
                {
                    // Each imported pen index must still resolve to a pen, or the whole import is
                    // rejected before anything is installed.
                    PenConfig pen = owner.Pens.GetPen(setting.Index) ?? throw new InvalidOperationException("The imported pen no longer exists.");
                    // Repeated settings for one pen are merged in order, with later non-null
                    // fields winning. The stored before value is whatever the pen captures for the
                    // merged field set.
                    ModelImportPenSettings merged = values.Pens.TryGetValue(pen, out ModelImportPenSettings existing) ? Merge(existing, setting) : setting;
                    values.Pens[pen] = pen.CapturePreparedImport(merged);
                }
                // Each touched pen, plus the pen table whenever any pen or current-pen metadata
                // exists, gets its owner document and registration recorded so both can be
                // restored on undo.
                foreach (Entity entity in ((IEnumerable<Entity>)values.Pens.Keys).Concat(metadata.Pens.Count > 0 || metadata.CurrentPen is not null ? new Entity[] { owner.Pens } : Array.Empty<Entity>()))
                {
                    // TryGetValue leaves reference null when the entity is not registered, and
                    // that null is kept as "not registered".
                    owner.Instances.TryGetValue(entity.Guid, out WeakReference<Entity>? reference);
                    values.MetadataOwners[entity] = (entity.OwnerDocument, reference);
                }
                if (workspace is not null)
                {
                    // Guides are captured per axis only when the metadata adds guides on that
                    // axis; these are the workspace's current arrays.
                    if (metadata.HorizontalGuides.Count > 0) values.Horizontal = workspace.HorizontalGuides;
                    if (metadata.VerticalGuides.Count > 0) values.Vertical = workspace.VerticalGuides;
                }
                if (defaults is not null)
                {
                    // Records each prepared-name body's current name and version. TryAdd keeps the
                    // first entry if a body repeats.
                    foreach (var (body, preparedName, _) in defaults.PreparedNames)
                        values.Names.TryAdd(body, (body.Name, body.NameAssignmentVersion));
                }
                return values;
            }

            /// <summary>
            /// Derives the after side from this before side. Counters and dictionaries are copied
            /// so the before snapshot stays unchanged.
            /// </summary>
            internal Values WithImport(Model owner, ModelImportMetadata metadata, ModelImportBodyDefaults defaults)
            {
                var after = new Values
                {
                    Counters = new Dictionary<string, int>(Counters),
                    CurrentPen = metadata.CurrentPen,
                    Horizontal = Horizontal is null ? null : ModelImportMetadata.MergeGuides(Horizontal, metadata.HorizontalGuides),
                    Vertical = Vertical is null ? null : ModelImportMetadata.MergeGuides(Vertical, metadata.VerticalGuides)
                };
                foreach (KeyValuePair<PenConfig, ModelImportPenSettings> entry in Pens)
                    after.Pens.Add(entry.Key, entry.Value);
                // After the import, every metadata entity is owned by this model and registered,
                // either under its existing registry entry or under a new weak reference.
                foreach (KeyValuePair<Entity, (IDocument? Owner, WeakReference<Entity>? Registration)> entry in MetadataOwners)
                    after.MetadataOwners.Add(entry.Key, ((IDocument?)owner, entry.Value.Registration ?? new WeakReference<Entity>(entry.Key)));
                foreach (ModelImportPenSettings update in metadata.Pens)
                {
                    // Single throws unless exactly one captured pen has this index; Capture added
                    // one entry for each index that resolved.
                    PenConfig pen = after.Pens.Keys.Single(item => item.Index == update.Index);
                    // Applies every imported update in order onto the captured values, so repeated
                    // indices accumulate as in Merge.
                    after.Pens[pen] = Merge(after.Pens[pen], update);
                }
                foreach (KeyValuePair<Body, (string Name, int Version)> entry in Names)
                    after.Names.Add(entry.Key, entry.Value);
                if (defaults is not null)
                {
                    foreach (var (body, prefix, planned) in defaults.PreparedNames)
                    {
                        // Each prepared name advances its prefix counter even when the name is not
                        // used. For example, with counter 2 for prefix "Rect", the counter becomes
                        // 3 and a body still at its planned version is renamed "Rect_3" with
                        // version+1.
                        int counter = (after.Counters.TryGetValue(prefix, out int current) ? current : 0) + 1;
                        after.Counters[prefix] = counter;
                        (string Name, int Version) name = after.Names[body];
                        // Accept only a default name that would still be applied later
                        // and no explicit imported rename.
                        if (name.Version == planned)
                            after.Names[body] = (prefix + "_" + counter, name.Version + 1);
                    }
                }
                return after;
            }

            /// <summary>
            /// Overlays b on a field by field: any non-null field of b wins and nulls fall back to
            /// a. The name comes from b when b prepared one or has a non-blank name. For example,
            /// a.Speed 100 and b.Speed null gives 100. Index always comes from a.
            /// </summary>
            internal static ModelImportPenSettings Merge(ModelImportPenSettings a, ModelImportPenSettings b)
            {
                return new ModelImportPenSettings
                {
                    Index = a.Index,
                    HasPreparedName = b.HasPreparedName || !string.IsNullOrWhiteSpace(b.Name) || a.HasPreparedName,
                    Name = b.HasPreparedName || !string.IsNullOrWhiteSpace(b.Name) ? b.Name : a.Name,
                    ColorArgb = b.ColorArgb ?? a.ColorArgb,
                    IsEnabled = b.IsEnabled ?? a.IsEnabled,
                    UseDefault = b.UseDefault ?? a.UseDefault,
                    Passes = b.Passes ?? a.Passes,
                    Speed = b.Speed ?? a.Speed,
                    Power = b.Power ?? a.Power,
                    Frequency = b.Frequency ?? a.Frequency,
                    PulseWidth = b.PulseWidth ?? a.PulseWidth,
                    StartDelay = b.StartDelay ?? a.StartDelay,
                    EndDelay = b.EndDelay ?? a.EndDelay,
                    HatchDelay = b.HatchDelay ?? a.HatchDelay,
                    PolyDelay = b.PolyDelay ?? a.PolyDelay,
                    JumpSpeed = b.JumpSpeed ?? a.JumpSpeed,
                    JumpDelay = b.JumpDelay ?? a.JumpDelay,
                    JumpDistanceDelay = b.JumpDistanceDelay ?? a.JumpDistanceDelay
                };
            }
        }

        /// <summary>
        /// Everything needed to apply the change in one direction. Applied is true for the forward
        /// import and false for its undo, and is passed to the view publisher.
        /// </summary>
        internal sealed record DesiredState(
            InteractiveEntity[] BeforeOrder,
            InteractiveEntity[] AfterOrder,
            Body[] Removed,
            Body[] Added,
            Values Before,
            Values After,
            Workspace? Workspace,
            Action<ModelImportPublicationPhase, bool>? PublishView,
            bool Applied)
        {
            /// <summary>
            /// Swaps every before/after pair and flips Applied, so undo applies the mirror image of
            /// the import.
            /// </summary>
            internal DesiredState Reverse() => new(AfterOrder, BeforeOrder, Added, Removed, After, Before, Workspace, PublishView, !Applied);
        }

        internal static Prepared Prepare(Model owner, Workspace workspace, IReadOnlyList<Body> added, IReadOnlyList<Body> removed = null,
            IReadOnlyList<InteractiveEntity> finalOrder = null, ModelImportMetadata metadata = null,
            ModelImportBodyDefaults defaults = null, Action<ModelImportPublicationPhase, bool> publishView = null)
        {
            ArgumentNullException.ThrowIfNull(owner);
            ArgumentNullException.ThrowIfNull(added);
            metadata ??= ModelImportMetadata.Empty;
            removed ??= Array.Empty<Body>();
            // A batch that neither adds nor removes anything is rejected.
            if (added.Count == 0 && removed.Count == 0) throw new ArgumentException("No topology change was supplied.");
            // The workspace must still belong to this model and be open.
            if (workspace is not null && (!ReferenceEquals(workspace.Model, owner) || !owner.Workspaces.Contains(workspace))) throw new InvalidOperationException("The import workspace no longer belongs to the original document.");
            defaults?.ValidateOwner(owner);

            InteractiveEntity[] before = owner.ToArray();
            Body[] incoming = added.ToArray(), outgoing = removed.ToArray();
            // Incoming bodies must be non-null, unowned, absent from the list and distinct.
            // Outgoing bodies must be in this model's list and distinct. No body may be in both.
            if (incoming.Any(body => body is null || body.OwnerDocument is not null || owner.IndexOf(body) >= 0) || incoming.Distinct().Count() != incoming.Length ||
                outgoing.Any(body => body is null || body.Model != owner || owner.IndexOf(body) < 0) || outgoing.Distinct().Count() != outgoing.Length ||
                incoming.Intersect(outgoing).Any())
                throw new ArgumentException("The topology batch contains duplicates, stale or already-owned objects.");

            // Retained keeps the current order with the removed bodies taken out.
            InteractiveEntity[] retained = before.Except(outgoing).ToArray();
            var after = finalOrder?.ToArray() ?? retained.Concat(incoming).ToArray();
            // An explicit order must be a permutation of retained plus incoming. For example, with
            // retained [A,B] and incoming [C], [C,A,B] passes, while [A,C] fails on length and
            // [A,A,C] fails on duplicates.
            if (after.Length != retained.Length + incoming.Length ||
                after.Distinct().Count() != after.Length ||
                !after.ToHashSet().SetEquals(retained.Concat(incoming)))
                throw new ArgumentException("The supplied order must contain exactly the retained and incoming objects.");
            Values beforeValues = Values.Capture(owner, workspace, metadata, defaults);
            Values afterValues = beforeValues.WithImport(owner, metadata, defaults);
            // Applied is true: this is the forward direction.
            var desired = new DesiredState(before, after, outgoing, incoming, beforeValues, afterValues, workspace, publishView, true);
            return new Prepared(owner, desired, defaults);
        }

        // A prepared history edit owns the same desired before/after state until
        // installation. Replaying other ordinary edits changes the current service, not that desired state.
        internal static List<InteractiveEntity> RebaseOrder(IReadOnlyList<InteractiveEntity> currentOrder, DesiredState desired)
        {
            // Reference equality, so entities are matched by identity whatever their Equals does.
            var set = new HashSet<InteractiveEntity>(currentOrder, ReferenceEqualityComparer.Instance);
            var incoming = new HashSet<InteractiveEntity>(desired.Added, ReferenceEqualityComparer.Instance);
            // Every removed body must still be in the current list.
            foreach (Body removed in desired.Removed)
                if (!set.Contains(removed)) throw new InvalidOperationException("An object required by history was removed or replaced.");
            // No incoming body may have appeared in the list since preparation.
            foreach (Body body in desired.Added)
                if (set.Contains(body)) throw new InvalidOperationException("An incoming history object is already present.");
            // Every retained object in the target order must still be present.
            foreach (InteractiveEntity item in desired.AfterOrder)
                if (!incoming.Contains(item) && !set.Contains(item))
                    throw new InvalidOperationException("A retained object required by history was removed or replaced.");
            // Fast path: the list is unchanged since capture, so the desired order applies as it
            // is.
            if (currentOrder.SequenceEqual(desired.BeforeOrder)) return new List<InteractiveEntity>(desired.AfterOrder);

            // Involved objects are those in the desired before or after order. Only their slots
            // are rewritten; other objects keep their positions.
            var involved = new HashSet<InteractiveEntity>(desired.BeforeOrder, ReferenceEqualityComparer.Instance);
            involved.UnionWith(desired.AfterOrder);
            int lastInvolved = -1;
            // lastInvolved is the index of the last involved slot in the current list, or -1 if
            // there is none.
            for (int i = 0; i < currentOrder.Count; i++) if (involved.Contains(currentOrder[i])) lastInvolved = i;

            var order = new List<InteractiveEntity>(currentOrder.Count - desired.Removed.Length + desired.Added.Length);
            int next = 0;
            for (int i = 0; i < currentOrder.Count; i++)
            {
                // Each involved slot takes the next desired item. For example, with current
                // [X,A,Y,B], before [A,B] and after [B,A,C]: X is kept, A's slot takes B, Y is
                // kept, B's slot takes A, and C is appended at the end, giving [X,B,Y,A,C].
                if (involved.Contains(currentOrder[i]))
                {
                    // When the desired order is shorter than the involved slots, as after
                    // removals, the extra slots are dropped.
                    if (next < desired.AfterOrder.Length) order.Add(desired.AfterOrder[next++]);
                    continue;
                }
                // Past the last involved slot, the remaining desired items are placed before the
                // first unrelated object, so additions stay next to the involved block. For
                // example, current [A,Z] with after [A,C] gives [A,C,Z].
                if (lastInvolved >= 0 && i > lastInvolved)
                    while (next < desired.AfterOrder.Length) order.Add(desired.AfterOrder[next++]);
                order.Add(currentOrder[i]);
            }
            while (next < desired.AfterOrder.Length) order.Add(desired.AfterOrder[next++]);
            return order;
        }

        /// <summary>
        /// Collects each body, its components and every shape reachable from its root through
        /// predecessors, group children and engravings. It throws if any of them is shared across
        /// bodies or owned elsewhere.
        /// </summary>
        private static HashSet<Entity> Graph(IEnumerable<Body> bodies)
        {
            var graph = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
            foreach (Body body in bodies)
            {
                // Rejects a body that appears twice in the batch.
                if (!graph.Add(body)) throw new InvalidOperationException("A body occurs twice in the topology batch.");
                foreach (Components.Component component in body.GetComponents(false))
                    if (!ReferenceEquals(component.Owner, body) || !graph.Add(component))
                        throw new InvalidOperationException("An imported component has conflicting ownership.");
                var seen = new HashSet<Shape>(ReferenceEqualityComparer.Instance);
                var pending = new Queue<Shape>();
                if (body.RootShape is null) throw new InvalidOperationException("An imported body has no shape.");
                pending.Enqueue(body.RootShape);
                while (pending.Count > 0)
                {
                    Shape shape = pending.Dequeue();
                    // A shape reached twice within one body is visited once. A later graph.Add
                    // failure then means another body in the batch already claimed it.
                    if (!seen.Add(shape)) continue;
                    if (!ReferenceEquals(shape.Body, body) || !graph.Add(shape))
                        throw new InvalidOperationException("An imported shape is shared with another body.");
                    // The predecessor chain, group children and engraving shapes all belong to the
                    // body, so each of them is walked.
                    if (shape.Predecessor is Shape predecessor) pending.Enqueue(predecessor);
                    if (shape is Group2D group)
                        foreach (Group2D.ChildEntry child in group.Children)
                            if (child?.Shape is not null) pending.Enqueue((Shape)child.Shape);
                    if (shape is IEngravable engravable && engravable.Engraving is not null) pending.Enqueue((Shape)engravable.Engraving);
                }
            }
            return graph;
        }

        private static void ValidateDependencies(Body[] removed, HashSet<Entity> removedGraph, HashSet<Entity> addedGraph)
        {
            // A dependent is live unless it is an entity inside the removed graph. Dependents that
            // are not entities always count as live.
            bool IsLive(IShapeDependent dependent) => dependent is not Entity entity || !removedGraph.Contains(entity);
            // Removed bodies and every removed shape may only be depended on from within the
            // removed graph.
            foreach (Body body in removed)
                if (body.GetDependents().Any(IsLive))
                    throw new InvalidOperationException("A removed object still has a live dependency; prepare its dependency change first.");
            foreach (Shape shape in removedGraph.OfType<Shape>())
                if (shape.GetDependents().Any(IsLive))
                    throw new InvalidOperationException("A removed shape still has a live dependency.");
            // An added shape built on a body operand must reference a body that is added in this
            // same batch.
            foreach (Shape shape in addedGraph.OfType<Shape>())
                if (shape.Predecessor is BodyShapeOperand operand && (operand.Body is null || !addedGraph.Contains(operand.Body)))
                    throw new InvalidOperationException("An imported shape references a body outside this batch.");
        }

        /// <summary>
        /// History entry for an import. It keeps the reversed DesiredState and, when restored,
        /// builds a new Prepared against the document as it is then.
        /// </summary>
        private sealed class ImportUndo : AtomicDocumentUndoAction
        {
            private readonly Model _Owner; private readonly DesiredState _State;
            internal FaultStage Fault;
            /// <summary>
            /// The entry is tied to the owning model through its Guid.
            /// </summary>
            internal ImportUndo(Model owner, DesiredState state) { _Owner = owner; _State = state; InstanceGuid = owner.Guid; }
            internal override PreparedAtomicDocumentRestore PrepareRestore(UndoHandler owner)
            {
                if (!ReferenceEquals(owner, _Owner.UndoHandler)) throw new InvalidOperationException("Import history belongs to another document.");
                // No defaults are passed, so undo and redo never touch the prepared-names-applied
                // flag. The fault hook is carried over for tests.
                return new Prepared(_Owner, _State) { Fault = Fault };
            }
            /// <summary>
            /// Only the atomic PrepareRestore path is supported; the per-entity restore always
            /// throws.
            /// </summary>
            public override void Restore(Entity instance, UndoHandler undoHandler) => throw new InvalidOperationException("Import history requires the atomic document restore entry.");
        }

        internal sealed class Prepared : PreparedAtomicDocumentRestore
        {
            /// <summary>
            /// _BeforeList is the model's live list object. Install swaps in _AfterList, and
            /// restore reinstalls this same object.
            /// </summary>
            private readonly Model _Owner; private readonly DesiredState _Desired; private readonly List<InteractiveEntity> _BeforeList, _AfterList;
            private readonly ModelImportBodyDefaults? _Defaults; private readonly bool _BeforeApplied;
            private readonly InteractiveEntity[] _CapturedOrder;
            /// <summary>
            /// The after registry is a copy of the live one, edited for removed, added and metadata
            /// entities.
            /// </summary>
            private readonly Dictionary<Guid, WeakReference<Entity>> _BeforeRegistry, _AfterRegistry;
            private readonly Dictionary<string, int> _BeforeCounters, _AfterCounters;
            /// <summary>
            /// Every entity whose owner document changes, with its old and new owner. Entries go in
            /// this order: the removed graph, then the added graph, then metadata entities.
            /// </summary>
            private readonly List<(Entity Entity, IDocument? Old, IDocument? New)> _Ownership = new();
            private readonly List<(PenConfig Pen, ModelImportPenSettings Before, ModelImportPenSettings After)> _Pens = new();
            private readonly List<(Body Body, (string Name, int Version) Before, (string Name, int Version) After)> _Names = new();
            /// <summary>
            /// Both stay default when no workspace is involved; install and restore then skip
            /// guides through the null workspace.
            /// </summary>
            private readonly (List<double> Horizontal, List<double> Vertical) _BeforeGuides, _AfterGuides;
            private readonly int _BeforeCurrentPen;
            private readonly UndoAction _Inverse;
            private readonly Entity[] _RemovedGraph;
            private readonly ModelImportTransactionReceipt _Receipt;
            /// <summary>
            /// Shared with the receipt, so publication errors recorded later are visible through
            /// it.
            /// </summary>
            private readonly List<Exception> _PublicationErrors = new(8);
            private bool _Installed;
            internal FaultStage Fault;
            /// <summary>
            /// -1 disables the injected failure; otherwise it throws right after the ownership
            /// entry at that index is installed.
            /// </summary>
            internal int FaultOwnershipIndex = -1;

            internal Prepared(Model owner, DesiredState desired, ModelImportBodyDefaults? defaults = null)
            {
                _Owner = owner; _Desired = desired; _Defaults = defaults;
                _Receipt = new ModelImportTransactionReceipt(_PublicationErrors);
                // Remembered so a rollback can reset the flag that install sets to true.
                _BeforeApplied = defaults?.PreparedNamesApplied ?? false;
                // The list, registry and counters are captured by reference; Validate compares
                // references to detect any install since preparation.
                _BeforeList = owner.PreparedEntityList;
                _CapturedOrder = owner.ToArray();
                _BeforeRegistry = owner.Instances;
                _BeforeCounters = owner.PreparedNameSuffices;
                // The target list is rebased onto the live order, which may differ from the
                // desired before order.
                _AfterList = RebaseOrder(_CapturedOrder, desired);
                _AfterRegistry = new Dictionary<Guid, WeakReference<Entity>>(_BeforeRegistry);
                _AfterCounters = new Dictionary<string, int>(_BeforeCounters);
                // A counter changes only when its desired before and after differ and the live
                // value still equals the desired before value. For example, with desired 2→3 and
                // live 2, it becomes 3; if live is already 5, 5 is kept.
                foreach (string prefix in desired.Before.Counters.Keys.Union(desired.After.Counters.Keys))
                {
                    bool hadBefore = desired.Before.Counters.TryGetValue(prefix, out int before);
                    bool hadAfter = desired.After.Counters.TryGetValue(prefix, out int after);
                    if (hadBefore != hadAfter || before != after)
                    {
                        if (_BeforeCounters.TryGetValue(prefix, out int current) == hadBefore && current == before)
                        {
                            if (hadAfter) _AfterCounters[prefix] = after;
                            else _AfterCounters.Remove(prefix);
                        }
                    }
                }
                HashSet<Entity> removedGraph = Graph(desired.Removed);
                _RemovedGraph = removedGraph.ToArray();
                HashSet<Entity> addedGraph = Graph(desired.Added);
                foreach (Entity entity in removedGraph)
                {
                    // A component of a removed body that is already detached from any document is
                    // accepted without ownership.
                    bool detachingComponent = entity is Components.Component owned && owned.Owner is Body ownerBody &&
                        desired.Removed.Contains(ownerBody) && entity.OwnerDocument is null;
                    // Every other removed entity must still be owned by this model and registered
                    // under its Guid as this same object.
                    if ((entity.OwnerDocument != owner && !detachingComponent) || owner.FindInstance(entity.Guid) != entity) throw new InvalidOperationException("A removed object's graph is no longer owned by this document.");
                    _AfterRegistry.Remove(entity.Guid);
                    _Ownership.Add((entity, entity.OwnerDocument, null));
                }
                foreach (Entity entity in addedGraph)
                {
                    // An incoming entity must be unowned, and its identity must not already be
                    // registered.
                    if (entity.OwnerDocument is not null || entity.Guid == Guid.Empty || _AfterRegistry.ContainsKey(entity.Guid))
                        throw new InvalidOperationException("An incoming object has a conflicting owner or registered identity.");
                    _AfterRegistry.Add(entity.Guid, new WeakReference<Entity>(entity));
                    _Ownership.Add((entity, null, owner));
                }
                // Runs after both graphs are built, since the check needs the full removed and
                // added sets.
                ValidateDependencies(desired.Removed, removedGraph, addedGraph);
                foreach (KeyValuePair<PenConfig, ModelImportPenSettings> entry in desired.After.Pens)
                {
                    // The pen at the captured index must be the same object, or the pen table has
                    // been replaced since capture.
                    if (!ReferenceEquals(owner.Pens.GetPen(entry.Key.Index), entry.Key))
                        throw new InvalidOperationException("The captured pen table was replaced.");
                    // The before value is re-captured from the live pen now, so undo restores the
                    // pen's actual state.
                    _Pens.Add((entry.Key, entry.Key.CapturePreparedImport(entry.Value), entry.Value));
                }
                foreach (KeyValuePair<Entity, (IDocument? Owner, WeakReference<Entity>? Registration)> entry in desired.After.MetadataOwners)
                    AddMetadataOwner(entry.Key, entry.Value);
                // Captured unconditionally; RestoreBefore always reinstalls it.
                _BeforeCurrentPen = owner.Pens.CurrentIndex;
                if (desired.Workspace is not null)
                {
                    // The workspace is checked again because it may have been closed since
                    // Prepare.
                    if (!ReferenceEquals(desired.Workspace.Model, owner) || !owner.Workspaces.Contains(desired.Workspace)) throw new InvalidOperationException("The import workspace was closed.");
                    _BeforeGuides = desired.Workspace.PreparedGuides;
                    // An axis without imported guides keeps its current list on the after side.
                    _AfterGuides = (desired.After.Horizontal is null ? _BeforeGuides.Horizontal : new List<double>(desired.After.Horizontal),
                        desired.After.Vertical is null ? _BeforeGuides.Vertical : new List<double>(desired.After.Vertical));
                }
                foreach (KeyValuePair<Body, (string Name, int Version)> entry in desired.After.Names)
                    _Names.Add((entry.Key, (entry.Key.Name, entry.Key.NameAssignmentVersion), entry.Value));
                // The inverse uses the real rebased and captured orders instead of the desired
                // ones, so undo returns the list to exactly what it was before install.
                _Inverse = new ImportUndo(owner, desired.Reverse() with { BeforeOrder = _AfterList.ToArray(), AfterOrder = _CapturedOrder });
            }

            private void AddMetadataOwner(Entity entity, (IDocument? Owner, WeakReference<Entity>? Registration) desired)
            {
                // Metadata entities must be unowned or already owned by this model.
                if (entity.OwnerDocument is not null && !ReferenceEquals(entity.OwnerDocument, _Owner)) throw new InvalidOperationException("Import metadata belongs to a different document.");
                Entity registered = _Owner.FindInstance(entity.Guid);
                if (registered is not null && !ReferenceEquals(registered, entity)) throw new InvalidOperationException("Import metadata identity collides with an existing object.");
                // An ownership change is recorded only when the owner actually differs.
                if (!ReferenceEquals(entity.OwnerDocument, desired.Owner)) _Ownership.Add((entity, entity.OwnerDocument, desired.Owner));
                // A null registration removes the entry; otherwise the given weak reference is
                // installed.
                if (desired.Registration is null) _AfterRegistry.Remove(entity.Guid);
                else _AfterRegistry[entity.Guid] = desired.Registration;
            }

            internal void Validate()
            {
                // Any install replaces these objects, so a reference mismatch or a changed order
                // means another change happened after preparation.
                if (!ReferenceEquals(_Owner.PreparedEntityList, _BeforeList) || !_CapturedOrder.SequenceEqual(_Owner) || !ReferenceEquals(_Owner.Instances, _BeforeRegistry) || !ReferenceEquals(_Owner.PreparedNameSuffices, _BeforeCounters))
                    throw new InvalidOperationException("The document changed while preparing the topology transaction.");
                _Defaults?.ValidateOwner(_Owner);
            }

            internal override UndoAction Inverse => _Inverse;

            /// <summary>
            /// Sets the fault on the history entry, so the Prepared built from it on undo or redo
            /// inherits it.
            /// </summary>
            internal void SetHistoryFault(FaultStage fault) => ((ImportUndo)_Inverse).Fault = fault;

            internal ModelImportTransactionReceipt CommitInitial()
            {
                // Installs inside a prepared-edit scope without history notification. Publication
                // happens after the scope closes.
                using (_Owner.UndoHandler.BeginPreparedObjectEdit(notifyHistory: false))
                {
                    Validate();
                    // Obtains the action that records _Inverse in history; InstallCore calls it
                    // only after all state is installed.
                    Action install = _Owner.UndoHandler.PrepareIndependentObjectChange(_Inverse, record: true);
                    Install(install);
                }
                return PublishResult();
            }

            private void Fail(FaultStage stage) { if (Fault == stage) throw new InvalidOperationException("Injected import stage: " + stage); }

            internal override void Install(Action? commitHistory) => InstallCore(commitHistory);

            internal void InstallCore(Action? commitHistory)
            {
                // Validates again at install time, and refuses a second install of the same
                // preparation.
                Validate(); if (_Installed) throw new InvalidOperationException("The prepared import was already installed.");
                try
                {
                    // Ownership goes first so entities belong to the model before the list and
                    // registry reference them.
                    for (int i = 0; i < _Ownership.Count; i++)
                    {
                        (Entity entity, _, IDocument? after) = _Ownership[i]; entity.InstallPreparedDocument(after);
                        if (i == FaultOwnershipIndex) throw new InvalidOperationException("Injected partial ownership install.");
                    }
                    Fail(FaultStage.Ownership);
                    _Owner.InstallPreparedEntityList(_AfterList);
                    // The registry is installed with the old counters first; the new counters
                    // follow at 435 together with the names.
                    _Owner.InstallPreparedImportState(_AfterRegistry, _BeforeCounters);
                    Fail(FaultStage.Topology);
                    foreach (var item in _Pens) item.Pen.InstallPreparedImport(item.After);
                    // The current pen changes only when the metadata set one.
                    if (_Desired.After.CurrentPen is int current) _Owner.Pens.InstallPreparedCurrentIndex(current);
                    Fail(FaultStage.Pens);
                    _Desired.Workspace?.InstallPreparedGuides(_AfterGuides.Horizontal, _AfterGuides.Vertical);
                    Fail(FaultStage.Guides);
                    foreach (var item in _Names) item.Body.InstallPreparedName(item.After.Name, item.After.Version);
                    _Owner.InstallPreparedImportState(_AfterRegistry, _AfterCounters);
                    if (_Defaults is not null) _Defaults.PreparedNamesApplied = true;
                    Fail(FaultStage.Names);
                    if (Fault == FaultStage.Rollback) throw new InvalidOperationException("Injected import failure before rollback.");
                    Fail(FaultStage.BeforeHistory);
                    // History is committed last, so any earlier failure rolls back with no history
                    // entry. A failing commit is rolled back the same way.
                    commitHistory?.Invoke();
                    _Installed = true;
                    // Only the history-recording path marks the document unsaved; the object-edit
                    // path leaves that to its caller.
                    if (commitHistory is not null) _Owner.MarkAsUnsaved();
                }
                catch (Exception installationFailure)
                {
                    // Writes back every captured before value, then rethrows the original failure.
                    RestoreBefore();
                    if (Fault == FaultStage.Rollback) throw new AggregateException("Import installation and rollback reported errors.", installationFailure, new InvalidOperationException("Injected rollback diagnostic."));
                    throw;
                }
            }
            /// <summary>
            /// Restores only after a successful install, and allows a later reinstall.
            /// </summary>
            internal void RollbackInstall() { if (_Installed) { RestoreBefore(); _Installed = false; } }

            /// <summary>
            /// Writes every before value whether or not the matching install step ran, so it also
            /// undoes a partial install. It works in reverse install order, restoring ownership
            /// last.
            /// </summary>
            private void RestoreBefore()
            {
                foreach (var item in _Names) item.Body.InstallPreparedName(item.Before.Name, item.Before.Version);
                if (_Defaults is not null) _Defaults.PreparedNamesApplied = _BeforeApplied;
                _Desired.Workspace?.InstallPreparedGuides(_BeforeGuides.Horizontal, _BeforeGuides.Vertical);
                foreach (var item in _Pens) item.Pen.InstallPreparedImport(item.Before);
                _Owner.Pens.InstallPreparedCurrentIndex(_BeforeCurrentPen);
                _Owner.InstallPreparedEntityList(_BeforeList);
                _Owner.InstallPreparedImportState(_BeforeRegistry, _BeforeCounters);
                foreach (var item in _Ownership) item.Entity.InstallPreparedDocument(item.Old);
            }

            internal override void Publish() => PublishResult();

            internal ModelImportTransactionReceipt PublishResult(bool notifyHistory = true)
            {
                // If even adding to the list fails, the first such error is kept on the receipt.
                void Record(Exception error)
                {
                    try { _PublicationErrors.Add(error); }
                    catch { _Receipt.UnrecordedPublicationError ??= error; }
                }
                // Each notification step is isolated, so one failure does not stop the rest.
                void Run(Action action)
                {
                    try { action(); }
                    catch (Exception error) { Record(error); }
                }
                try
                {
                    // All notifications run inside an atomic publication scope. Errors from
                    // opening or closing it are caught by the outer catch.
                    using (_Owner.UndoHandler.BeginAtomicDocumentPublication())
                    {
                        try
                        {
                            // The view is told before and, in the finally block, after the
                            // notifications, with the direction flag.
                            Run(() => _Desired.PublishView?.Invoke(ModelImportPublicationPhase.BeforeNotifications, _Desired.Applied));
                            // Removed bodies receive Run, so each of their own callbacks is
                            // isolated too.
                            foreach (Body body in _Desired.Removed) body.PublishPreparedRemoval(Run);
                            // Clears messages for every entity in the removed graph, not only the
                            // bodies.
                            foreach (Entity entity in _RemovedGraph) Run(() => CoreContext.Current?.MessageHandler?.ClearEntityMessages(entity));
                            _Owner.PublishPreparedCollectionReset(Run);
                            foreach (var item in _Pens) item.Pen.PublishPreparedImport(item.After, Run);
                            if (_Desired.After.CurrentPen is not null) Run(_Owner.Pens.PublishPreparedCurrentIndex);
                            // Guides are published only when an axis was changed and a workspace
                            // exists.
                            if (_Desired.After.Horizontal is not null || _Desired.After.Vertical is not null) _Desired.Workspace?.PublishPreparedGuides(Run);
                            foreach (var item in _Names) Run(item.Body.PublishPreparedName);
                            foreach (Body body in _Desired.Added) Run(body.RaiseVisualChanged);
                        }
                        finally { Run(() => _Desired.PublishView?.Invoke(ModelImportPublicationPhase.AfterNotifications, _Desired.Applied)); }
                    }
                    // History listeners are notified after the publication scope closes;
                    // AppendEdit skips this.
                    if (notifyHistory) Run(_Owner.UndoHandler.NotifyObjectHistoryChanged);
                }
                catch (Exception error) { Record(error); }
                // Publication errors produce one combined error message; a failure while showing
                // it is ignored because the data is already committed.
                if (_PublicationErrors.Count > 0)
                {
                    try
                    {
                        // Keep the already committed document independent of
                        // that auxiliary publication/reporting step.
                        Messages.Error("Import data/history committed; display refresh failed: " +
                            string.Join("; ", _PublicationErrors.Select(error => error.Message)));
                    }
                    catch { }
                }
                // Returns the same receipt on every call; it reflects all publication errors
                // recorded so far.
                return _Receipt;
            }
        }
    }
}
