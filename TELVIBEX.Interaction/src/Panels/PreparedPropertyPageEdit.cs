/*
 * Collects one prepared edit per property page, checks that all of them belong to the same
 * document and are still current, and then installs their parts in one transaction. TryPrepare
 * builds the batch. ApplyAsync passes it to a page-supplied domain operation when one is set, and
 * otherwise runs Apply. Apply takes each page's guard, revalidates, composes and installs the
 * parts, then queues page acceptance and guard release through ObjectEditTransaction.Notify,
 * routed via a topology handoff when one exists. Enter sets a per-page applying flag and returns a
 * guard whose disposal clears it.
 */
namespace TELVIBEX.Interaction.Panels;

/// <summary>A fully prepared edit for one distinct property page.</summary>
internal sealed class PreparedPropertyPageEdit {
    /// <summary>
    /// Evaluated on every IsCurrent read, so staleness is re-checked each time Apply asks instead
    /// of being captured once.
    /// </summary>
    private readonly Func<bool> _IsCurrent;
    /// <summary>
    /// Called once per page inside Apply, in page order, and each returned guard is released in
    /// reverse order afterwards.
    /// </summary>
    private readonly Func<IDisposable> _Begin;
    /// <summary>
    /// Queued through ObjectEditTransaction.Notify after the transaction, and wrapped by the
    /// topology handoff when one is active.
    /// </summary>
    private readonly Action _Accept;

    /// <summary>Initializes a prepared page unit.</summary>
    internal PreparedPropertyPageEdit(
        PropertyPanel page,
        TELVIBEX.Core.Topology.Model owner,
        IEnumerable<TELVIBEX.Core.PreparedObjectEditPart> parts,
        Func<bool> isCurrent,
        Func<IDisposable> begin,
        Action accept) {
        Page = page;
        Owner = owner;
        // Copied into an array now, so later changes to the source sequence do not alter what
        // Apply installs.
        Parts = parts.ToArray();
        _IsCurrent = isCurrent;
        _Begin = begin;
        _Accept = accept;
    }

    internal PropertyPanel Page { get; }

    internal TELVIBEX.Core.Topology.Model Owner { get; }

    internal IReadOnlyList<TELVIBEX.Core.PreparedObjectEditPart> Parts { get; }

    /// <summary>Cross-page transaction marker; absent for independent direct/async edits.</summary>
    internal object? CompositionTag { get; set; }

    /// <summary>Domain-specific prepare-all operation for large settings such as 3-D surfaces.</summary>
    internal Func<IReadOnlyList<PreparedPropertyPageEdit>, Func<bool>, System.Threading.Tasks.Task<bool>>? PrepareAndApplyAsync { get; set; }

    /// <summary>Explicitly chosen in-page participants guarded with the requested model.</summary>
    internal IReadOnlyList<PropertyPanel>? TopologyParticipantPages { get; set; }

    /// <summary>Optional exact participant composition for related semantic settings.</summary>
    internal Func<IReadOnlyList<PreparedPropertyPageEdit>, IReadOnlyList<TELVIBEX.Core.PreparedObjectEditPart>>? ComposeParts { get; set; }

    internal bool IsCurrent => _IsCurrent();

    /// <summary>Prepares every distinct page before any page mutates; returns false for an empty batch.</summary>
    internal static bool TryPrepare(IReadOnlyList<PropertyPanel> pages, out IReadOnlyList<PreparedPropertyPageEdit> edits) {
        ArgumentNullException.ThrowIfNull(pages);

        edits = Array.Empty<PreparedPropertyPageEdit>();
        // Pages are compared by reference, so [A, B, A] has 2 distinct of 3 and fails, as do an
        // empty list and null entries.
        if (pages.Count == 0 || pages.Any(page => page == null) ||
            pages.Distinct(ReferenceEqualityComparer.Instance).Count() != pages.Count) {
            return false;
        }

        var prepared = new List<PreparedPropertyPageEdit>(pages.Count);
        foreach (var page in pages) {
            // Each page must return an edit that points back to that same page; the first failure
            // aborts the batch and leaves edits empty.
            if (!page.TryPrepareObjectEdit(out var edit) || edit == null || !ReferenceEquals(edit.Page, page)) {
                return false;
            }
            prepared.Add(edit);
        }

        // Every edit must share the first edit's owner document and still be current at this
        // moment.
        var owner = prepared[0].Owner;
        if (owner == null || prepared.Any(edit => !ReferenceEquals(edit.Owner, owner) || !edit.IsCurrent)) {
            return false;
        }

        edits = prepared.ToArray();
        return true;
    }

    /// <summary>
    /// Applies prepared pages from their common document as one logical command.
    /// Every page first acquires its command/transaction guard and revalidates
    /// its exact selected object; then its parts are installed atomically, and
    /// one UI notification request is queued per observer in page order.
    /// </summary>
    internal static System.Threading.Tasks.Task<bool> ApplyAsync(
        IReadOnlyList<PreparedPropertyPageEdit> pages,
        Func<bool>? isHostCurrent = null) {
        // SingleOrDefault throws if two pages carry a domain operation, so at most one page may
        // set it; without one, the synchronous Apply result is wrapped in a completed task.
        var domainApply = pages.Select(page => page.PrepareAndApplyAsync)
            .SingleOrDefault(operation => operation != null);
        return domainApply?.Invoke(pages, isHostCurrent) ?? System.Threading.Tasks.Task.FromResult(Apply(pages, isHostCurrent));
    }

    internal static bool Apply(
        IReadOnlyList<PreparedPropertyPageEdit> pages,
        Func<bool>? isHostCurrent = null,
        TELVIBEX.Core.PreparedObjectEditPart? append = null) {
        ArgumentNullException.ThrowIfNull(pages);
        if (pages.Count == 0) {
            return false;
        }

        // The host check runs before any guard is taken and is repeated once the guards are held.
        if (isHostCurrent != null && !isHostCurrent()) {
            throw new InvalidOperationException("The inspector selection changed before application.");
        }

        var owner = pages[0]?.Owner;
        if (owner == null || pages.Any(page => page == null || !ReferenceEquals(page.Owner, owner))) {
            throw new InvalidOperationException("The prepared property pages belong to different documents.");
        }
        if (pages.Select(page => page.Page).Distinct(ReferenceEqualityComparer.Instance).Count() != pages.Count) {
            throw new InvalidOperationException("A property page must be prepared once per operation.");
        }
        if (pages.Any(page => !page.IsCurrent)) {
            throw new InvalidOperationException("The property selection or draft changed before application.");
        }
        // A page with a domain operation is accepted here only when an append part is supplied;
        // plain ApplyAsync sends such batches to that operation instead.
        if (append == null && pages.Any(page => page.PrepareAndApplyAsync != null)) {
            throw new InvalidOperationException("The prepared edit requires its generated relief stack.");
        }

        // Progress is shown only when a runner exists, some 3-D parameters page drafts enabled 3-D
        // with a chart-mapped custom backing model, and at least one part is not a no-op;
        // otherwise it is null and the using does nothing.
        var progress = TELVIBEX.Core.Auxiliary.SurfaceMappingPreparation.Runner != null &&
            pages.Any(page => page.Page is Editors.Shapes.ObjectThreeDParametersPropertyPanel {
                DraftConfig: { Enable3D: true, Model3D: TELVIBEX.Core.Shapes.CustomBackingModel {
                    HasChartMapping: true
                } }
            }) &&
            pages.Any(page => page.Page is Editors.Shapes.ObjectThreeDParametersPropertyPanel) &&
            pages.SelectMany(page => page.Parts).Any(part => !part.IsNoOp)
                ? ThreeDOperationProgress.Begin(pages[0].Page)
                : null;
        using (progress) {
        // The handoff starts before any guard and is disposed last, in the outer finally.
        var topology = PropertyTopologyHandoff.Begin(pages);
        try {
        var guards = new List<IDisposable>(pages.Count);
        try {
            foreach (var page in pages) {
                // If a Begin throws, the finally still releases the guards already acquired.
                guards.Add(page._Begin());
            }

            // Re-checked once locks are held, because the selection or draft can change between
            // preparation and locking.
            if ((isHostCurrent != null && !isHostCurrent()) || pages.Any(page => !page.IsCurrent)) {
                throw new InvalidOperationException("The property selection or draft changed before application.");
            }
            // Parts of composing pages are validated up front, because ComposeParts may replace
            // them with a set built from the whole batch.
            if (pages.Any(page => page.ComposeParts != null)) {
                foreach (var part in pages.Where(page => page.ComposeParts != null).SelectMany(page => page.Parts)) {
                    part.ValidateBeforeInstall();
                }
            }

            // A page's ComposeParts result replaces its own Parts, and parts are concatenated in
            // page order.
            var parts = pages.SelectMany(page => page.ComposeParts?.Invoke(pages) ?? page.Parts).ToArray();
            // Checked again because composition runs arbitrary callbacks that may change the
            // selection or draft.
            if ((isHostCurrent != null && !isHostCurrent()) || pages.Any(page => !page.IsCurrent)) {
                throw new InvalidOperationException("The property selection or draft changed before application.");
            }
            if (append != null) {
                parts = parts.Append(append).ToArray();
            }

            // One transaction installs every part on the shared owner; its result is returned and
            // also reported to the topology handoff.
            var changed = TELVIBEX.Core.ObjectEditTransaction.Apply(owner, parts);
            foreach (var page in pages) {
                // Accept callbacks are queued rather than run directly, one per page in page
                // order.
                TELVIBEX.Core.ObjectEditTransaction.Notify(() => {
                    if (topology == null) {
                        page._Accept();
                    } else {
                        topology.Acknowledge(page._Accept);
                    }
                });
            }
            topology?.Committed(changed);
            return changed;
        }
        finally {
            // Guards are released in reverse acquisition order, also through Notify, even when
            // install throws.
            for (var i = guards.Count - 1; i >= 0; i--) {
                var guard = guards[i];
                TELVIBEX.Core.ObjectEditTransaction.Notify(() => {
                    if (topology == null) {
                        guard.Dispose();
                    } else {
                        topology.Acknowledge(guard.Dispose);
                    }
                });
            }
        }
        }
        finally {
            topology?.Dispose();
        }
        }
    }

    /// <summary>Rejects nested or concurrent property application on one page.</summary>
    internal static IDisposable Enter(Func<bool> isApplying, Action<bool> setApplying) {
        // Throws rather than nesting, so a second Enter while the flag is set never resets the
        // first holder's flag.
        if (isApplying()) {
            throw new InvalidOperationException("The property page is already applying its draft.");
        }
        var guard = new ApplyGuard(setApplying);
        setApplying(true);
        return guard;
    }

    /// <summary>Held while a property page isolates and writes its committed document.</summary>
    private sealed class ApplyGuard : IDisposable {
        private Action<bool>? _Set;
        internal ApplyGuard(Action<bool> set) => _Set = set;
        /// <summary>
        /// The callback is cleared before it is invoked, so repeated Dispose calls reset the flag
        /// only once.
        /// </summary>
        public void Dispose() {
            var set = _Set;
            _Set = null;
            set?.Invoke(false);
        }
    }
}
