using System;
using System.Linq;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core
{
    /// <summary>
    /// Transaction-local edit description. Raw mutation is deliberately strictly
    /// separated from observable publication.
    /// </summary>
    internal abstract class PreparedObjectEditPart
    {
        /// <summary>
        /// Must be the document passed to Apply; Validate rejects any part owned by another model.
        /// </summary>
        internal abstract Model Owner { get; }

        /// <summary>
        /// Grouped edits from several pages share the same target key.
        /// </summary>
        internal abstract string TargetKey { get; }

        /// <summary>True when the transaction has nothing to change or report.</summary>
        internal abstract bool IsNoOp { get; }

        /// <summary>
        /// Shapes whose revision and geometry caches must be invalidated when
        /// this part commits.
        /// </summary>
        internal abstract System.Collections.Generic.IEnumerable<TELVIBEX.Core.Shapes.Shape> AffectedShapes { get; }

        /// <summary>
        /// Checks constraints for the combined transaction without changing
        /// the document.
        /// </summary>
        internal abstract void ValidateBeforeInstall();

        /// <summary>
        /// Captures the state needed to reverse this part; taken before Install.
        /// </summary>
        internal abstract ObjectEditState CaptureUndoState();

        /// <summary>
        /// No view notification. A failure before publication is reversed
        /// through RollbackRaw.
        /// </summary>
        internal abstract void InstallRaw();

        /// <summary>
        /// Reverses InstallRaw. Parts are rolled back in reverse order, including the part whose
        /// InstallRaw threw.
        /// </summary>
        internal abstract void RollbackRaw();

        /// <summary>
        /// Runs only after every part is installed. Throws are logged through Notify and do not
        /// undo the commit.
        /// </summary>
        internal abstract void Publish();

        /// <summary>
        /// Consulted when two parts share a TargetKey and TryMerge declines. Equal results are
        /// accepted and the first part is kept.
        /// </summary>
        internal abstract bool HasSameResult(PreparedObjectEditPart other);

        /// <summary>
        /// Rebinds every changed geometry predecessor to an isolated same-Guid
        /// clone before restore preflight/installation. Parts that cannot express
        /// downstream dimensional consequences must reject the transaction.
        /// </summary>
        internal virtual void ProjectToClone(Func<Guid, Entity> resolve)
        {
            // The default rejects the transaction as soon as any affected shape resolves to a
            // clone. Parts with nothing resolvable pass unchanged.
            if (AffectedShapes.Any(shape => shape != null && resolve(shape.Guid) != null))
            {
                // This is not an internal operation failure but a property of
                // the user's transaction; making it catchable lets Undo/Redo
                // restore the surrounding history instead of failing closed.
                throw new CylinderProjectionValidationException(
                    "This property draft cannot yet be projected into isolated geometry.");
            }
        }

        /// <summary>
        /// Complete restored shape tree, including an internal path/profile
        /// chain if the edited shape is the tail. Arrays must validate their
        /// dependencies rather than only projecting the array Shape itself.
        /// </summary>
        internal virtual System.Collections.Generic.IEnumerable<Shape> ChangedGeometryShapes =>
            Array.Empty<Shape>();

        /// <summary>
        /// Runs after duplicate merging, once the complete canonical part list
        /// and edited-shape selector are known. It must still be side-effect-free:
        /// failure at this point serves as undo/redo preflight.
        /// </summary>
        internal virtual void PrepareComposition(System.Collections.Generic.IReadOnlyList<PreparedObjectEditPart> parts)
        {
        }

        /// <summary>
        /// Optional metadata reconstruction for one side-effect-free
        /// dependency record. The default reports no bounds.
        /// </summary>
        internal virtual bool TryGetPreparedArrayBounds(Shape source, Affine2D map, out DisplayBounds2D bounds)
        {
            bounds = DisplayBounds2D.Empty;
            return false;
        }

        /// <summary>
        /// Optional exact reducer for same-target edits. A reducer may return
        /// false when two semantic values conflict; that remains transaction-fatal.
        /// </summary>
        internal virtual bool TryMerge(PreparedObjectEditPart other, out PreparedObjectEditPart merged)
        {
            merged = null;
            return false;
        }
    }

    /// <summary>
    /// Captured undo snapshot. Prepare rebuilds an edit part against the owner, so a restore runs
    /// through the same Validate and Install path as a live edit.
    /// </summary>
    internal abstract class ObjectEditState
    {
        internal abstract PreparedObjectEditPart Prepare(Model owner);
    }

    /// <summary>
    /// Model-owned read-only handoff from a committed editing transaction to
    /// page synchronization. Pages never receive the preparation graph or its
    /// retained geometry resources through this boundary.
    /// </summary>
    internal sealed class ObjectEditPublication
    {
        internal Model Owner { get; }
        internal System.Collections.Generic.IReadOnlyList<PreparedObjectEditPart> Parts { get; }
        internal bool IsHistory { get; }

        internal event Action Finished;

        internal ObjectEditPublication(
            Model owner,
            PreparedObjectEditPart[] parts,
            bool history)
        {
            Owner = owner;
            // Subscribers get a read-only view and cannot change the committed part list.
            Parts = Array.AsReadOnly(parts);
            IsHistory = history;
        }

        internal void Finish()
        {
            // Each callback runs through Notify separately, so one failing callback neither stops
            // the rest nor propagates.
            var finished = Finished;
            if (finished != null)
            {
                foreach (var callback in finished.GetInvocationList())
                    ObjectEditTransaction.Notify((Action)callback);
            }
        }
    }

    internal static class ObjectEditTransaction
    {
        /// <summary>
        /// Raised only after a complete transaction has rebound state,
        /// validated caches, and successfully exited its batch. The retained
        /// pages use this to refresh ordinary ModelView data without a child
        /// reaching into its parent and without a surrounding batch/redraw.
        /// </summary>
        internal static event Action<ObjectEditPublication> Publishing;

        /// <summary>
        /// Returns false when nothing changes, including an empty or all no-op list. Returns true
        /// only after install and publication. Throws on null arguments, foreign parts or
        /// conflicting drafts.
        /// </summary>
        internal static bool Apply(Model owner, params System.Collections.Generic.IReadOnlyList<PreparedObjectEditPart> parts)
        {
            ArgumentNullException.ThrowIfNull(owner);
            ArgumentNullException.ThrowIfNull(parts);

            // Tracing starts when it is already active, or when any part touches a 3D-enabled
            // engraving backed by a chart-mapped custom model.
            using var trace = SurfaceMemoryTrace.IsActive ||
                parts.Where(p => p != null).SelectMany(p => p.AffectedShapes)
                    .Any(s => s is IEngravable { Engraving: { Enable3D: true, Model3D: CustomBackingModel mapped } } &&
                              mapped.HasChartMapping)
                ? SurfaceMemoryTrace.Begin("ObjectEditTransaction", $"parts={parts.Count}")
                : null;
            using var coatWorkspace = EngravingConfig.RequiresCoatWorkspace(parts)
                ? SurfaceCoatWorkspace.Begin()
                : null;
            try
            {
                return ApplyTraced(owner, parts);
            }
            catch (Exception ex)
            {
                // The failure is recorded in the trace, then the original exception is rethrown
                // unchanged.
                SurfaceMemoryTrace.Failure("edit.failed", ex);
                throw;
            }
        }

        private static bool ApplyTraced(Model owner, System.Collections.Generic.IReadOnlyList<PreparedObjectEditPart> parts)
        {
            if (parts.Count == 0)
                return false;

            // Fast exit when every part belongs to this owner and is a no-op, and validation
            // leaves nothing. No prepared-edit scope has been opened yet.
            if (parts.All(part => part != null && part.Owner == owner && part.IsNoOp) &&
                Validate(owner, parts).Length == 0)
                return false;

            var publishedChange = false;
            // This scope is opened without history. It is always disposed in finally, before the
            // history-changed notification.
            var preparedEdit = owner.UndoHandler.BeginPreparedObjectEdit(history: false);
            try
            {
                // Validation runs again inside the scope, so Validate and everything it calls must
                // have no side effects.
                var edits = Validate(owner, parts);
                if (edits.Length == 0)
                    return false;

                // Editing on the drawing plane makes the XOY draft affect the
                // active curvature transform. Outside that session the same
                // retained grid remains base geometry and is rigidly placed by
                // the commit-time reference transform.
                var activeDrawingPlane =
                    CoreContext.Current?.IsEditingOnDrawingPlane(owner) ?? false;
                using (var surfacePreparation =
                    EngravingConfig.PrepareCustomSurfaceObjectEdits(edits, activeDrawingPlane))
                {
                    SurfaceMemoryTrace.Step("edit.snapshots.ready");
                    surfacePreparation?.Run();
                    SurfaceMemoryTrace.Step("edit.geometry.ready");
                    SurfaceCoatWorkspace.EnsureTemporary(0);

                    // Re-asserts post-generation constraints against the CURRENT
                    // document, covering any state that changed after the caller's
                    // initial validation (e.g. an earlier queued composite apply).
                    foreach (var part in edits)
                        part.ValidateBeforeInstall();

                    // Undo states are captured before any InstallRaw, so the history entry returns
                    // to the pre-edit document.
                    var states = edits.Select(part => part.CaptureUndoState()).ToArray();
                    // The cache state is taken before install so that Install can restore it on
                    // failure.
                    var cache = Shape.PrepareObjectEditCaches(edits.SelectMany(part => part.AffectedShapes));
                    // finish is not run here. Install calls it only after every part and the
                    // geometry step have succeeded.
                    var finish = owner.UndoHandler.PrepareIndependentObjectChange(
                        new CompoundEditUndo(owner, states), suppressPersistentCaptions: true);

                    ProjectionWorkProgress.Report(ProjectionWorkProgress.Phase.Applying);
                    Install(edits, cache, finish, () => {
                        surfacePreparation?.Install(0);
                        // Ordinary shape/topology edits may have released cached
                        // gamut and wall buffers. Materialize the exact final
                        // workspace before the transaction is finally published.
                        SurfaceCoatWorkspace.EnsureTemporary(0);
                    });
                    // Cooked carriers and previews are second-phase artifacts,
                    // computed after the exact method/state transaction has
                    // succeeded. Failure here leaves the edited state installed
                    // without retaining an incompatible stale overlay.
                    surfacePreparation?.Commit();
                    // Set only once Commit has returned. After this point the finally block raises
                    // the history-changed notification even if publication throws.
                    publishedChange = true;
                    surfacePreparation?.PublishPreparedPreviews();
                    Publish(owner, edits, cache);
                    SurfaceMemoryTrace.Step("edit.published");

                    return true;
                }
            }
            finally
            {
                preparedEdit.Dispose();

                // History listeners hear only about a commit that got past Commit. Their errors
                // are logged, not thrown.
                if (publishedChange)
                {
                    Notify(() => owner.UndoHandler.NotifyObjectHistoryChanged());
                }
            }
        }

        private static PreparedObjectEditPart[] Validate(Model owner, System.Collections.Generic.IReadOnlyList<PreparedObjectEditPart> parts)
        {
            // Ordinal comparison: target keys that differ only in case stay separate parts.
            var canonical = new System.Collections.Generic.Dictionary<string, PreparedObjectEditPart>(StringComparer.Ordinal);
            foreach (var part in parts)
            {
                if (part == null || part.Owner != owner)
                    throw new InvalidOperationException("All property changes must belong to the captured document.");

                part.ValidateBeforeInstall();
                if (canonical.TryGetValue(part.TargetKey, out var existing))
                {
                    // On a key collision, merging is tried first. Otherwise both parts must yield
                    // the same result, and the later duplicate is dropped.
                    if (existing.TryMerge(part, out var merged))
                        canonical[part.TargetKey] = merged;
                    else if (!existing.HasSameResult(part))
                        throw new InvalidOperationException("Two pages prepared conflicting values for one property group.");
                }
                else
                {
                    canonical.Add(part.TargetKey, part);
                }
            }

            // A reducer may drop a transiently equal draft, but geometry with
            // two live selectors still cannot commit without one owning all
            // changed predecessors. Compose only against the complete set.
            var selected = canonical.Values.ToArray();
            // Composition sees every merged part, no-ops included, before they are filtered out.
            foreach (var part in selected)
                part.PrepareComposition(selected);
            EngravingConfig.ValidateObjectEditComposition(owner, selected);
            EngravingConfig.ValidateCylinderObjectEdits(selected);
            // No-ops are dropped only after composition validation, so they still count there.
            return selected.Where(part => !part.IsNoOp).ToArray();
        }

        private static void Install(
            PreparedObjectEditPart[] edits,
            Shape.ObjectEditCacheState cache,
            Action finish,
            Action installGeometry = null)
        {
            // -1 means no part was reached. Rollback starts at the last index attempted, including
            // the one that threw.
            var installed = -1;
            try
            {
                for (var index = 0; index < edits.Length; index++)
                {
                    installed = index;
                    edits[index].InstallRaw();
                }

                // Caches are cleared only after all raw installs succeed. An earlier failure still
                // restores the captured cache state.
                cache.Clear();
                installGeometry?.Invoke();
                // finish runs last, so it is skipped when any part or the geometry step fails. A
                // throw from finish itself also triggers the rollback.
                finish();
            }
            catch (Exception first)
            {
                var rollback = new System.Collections.Generic.List<Exception>();
                // Rollback continues past individual failures, so every attempted part gets its
                // chance to revert.
                for (var i = installed; i >= 0; i--)
                {
                    try { edits[i].RollbackRaw(); }
                    catch (Exception e) { rollback.Add(e); }
                }
                try { cache.Restore(); }
                catch (Exception e) { rollback.Add(e); }

                // Without rollback errors, the original exception is rethrown with its stack.
                // Otherwise all failures are reported together, the original first.
                if (rollback.Count > 0)
                    throw new AggregateException("The property edit failed and could not be completely restored.",
                        new[] { first }.Concat(rollback));
                throw;
            }
        }

        private static void Publish(
            Model owner,
            PreparedObjectEditPart[] edits,
            Shape.ObjectEditCacheState cache,
            bool history = false)
        {
            ProjectionWorkProgress.Report(ProjectionWorkProgress.Phase.UpdatingView);
            var publication = new ObjectEditPublication(owner, edits, history);
            // Subscribers, the unsaved mark, parts and the cache publish all go through Notify and
            // cannot abort. Guards are restored and the publication finished even when one fails.
            try
            {
                // The document survives, but every Body drawable, display
                // cache, snap index, selection, and origin must be rebound to
                // its committed state rather than only being remarked.
                // Otherwise picking and snapping could address a transient
                // preview drawable even though the geometry revision is correct.
                var publishing = Publishing;
                if (publishing != null)
                {
                    foreach (var handlerDelegate in publishing.GetInvocationList())
                    {
                        var handler = (Action<ObjectEditPublication>)handlerDelegate;
                        Notify(() => handler(publication));
                    }
                }
                // The document is marked unsaved for history replays as well as live edits.
                Notify(() => owner.MarkAsUnsaved());
                foreach (var part in edits)
                    Notify(part.Publish);
                // Retained I-CAD graphs may present geometry changes to their
                // view/render caches as part of publication. Verify that the
                // cheap Shape identity check still accepts their fresh results.
                Notify(cache.Publish);
            }
            finally
            {
                // Re-verify the success path first so deliberate coat edits
                // do not require rebuilding unrelated path/profile graphs.
                // Every destructive restore separately expires local guards.
                try { cache.RestoreInvalidationGuards(); }
                finally { publication.Finish(); }
            }
        }

        /// <summary>
        /// Use only after commit: exceptions are reported through Messages.Error and swallowed.
        /// </summary>
        internal static void Notify(Action notification)
        {
            try { notification(); }
            catch (Exception error)
            {
                // The document has already committed. A failed optional
                // 2D/cache notification cannot become a reason to discard it.
                Messages.Error("Committed object property refresh: " + error.Message, null);
            }
        }

        /// <summary>
        /// History entry for one compound edit. Restoring it replays the captured states and
        /// registers the opposite states as its inverse.
        /// </summary>
        private sealed class CompoundEditUndo : UndoAction
        {
            private readonly Model _Owner;
            private readonly ObjectEditState[] _States;

            internal CompoundEditUndo(Model owner, ObjectEditState[] states)
            {
                _Owner = owner;
                _States = states;
                InstanceGuid = owner.Guid;
            }

            public override void Restore(Entity instance, UndoHandler undoHandler)
            {
                // Replaying against another document or undo handler is refused before anything
                // changes.
                if (!ReferenceEquals(instance, _Owner) || !ReferenceEquals(undoHandler, _Owner.UndoHandler))
                    throw new InvalidOperationException("The property history belongs to another document.");

                // Captured states are restored as one transaction.
                using var __ = undoHandler.BeginPreparedObjectEdit(history: true);
                // Restored states pass through the same merge and composition validation as a live
                // edit.
                var edits = Validate(_Owner, _States.Select(state => state.Prepare(_Owner)).ToArray());
                // The opposite state is captured before install, so the inverse returns to what
                // this restore replaces.
                var states = edits.Select(part => part.CaptureUndoState()).ToArray();
                var cache = Shape.PrepareObjectEditCaches(edits.SelectMany(part => part.AffectedShapes));
                var inverse = new CompoundEditUndo(_Owner, states);
                // The inverse is added to history only after all parts have installed. If any part
                // fails, it is never added.
                Install(edits, cache,
                    () => undoHandler.AddObjectChangeInverse(inverse));
                // Published with history set, so subscribers can tell replays from live edits.
                Publish(_Owner, edits, cache, history: true);
            }
        }
    }
}
