/*
 * Holds the mutable content of one in-memory workspace: entities keyed by id, the root order, root
 * names, 256 pen profiles, fill and text defaults, and node, point and data totals measured
 * against PlanarWorkspaceOptions. TryReady gates operations on lifecycle flags, CanAdd tests a
 * planned growth, and AddTotals and RemoveTotals move the totals, throwing on a plan that breaks
 * the quotas. ReplaceContentFromValidatedSnapshot builds a whole document in local collections and
 * overwrites the live ones only after every check passes, so a failing snapshot leaves current
 * content untouched. SyncRoot is exposed for callers; nothing here locks it.
 */
namespace SOLROVIA.PlanarMarking.Sdk;

internal sealed class PlanarWorkspaceState
{
    internal object SyncRoot { get; } = new();
    internal Dictionary<EntityId, EntityState> Entities { get; } = [];
    internal List<EntityId> Order { get; } = [];
    /// <summary>
    /// Case-insensitive ordinal comparison makes names that differ only in letter case conflict.
    /// </summary>
    internal HashSet<string> Names { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The empty array is replaced by the constructor's ResetProfiles call with 256 records.
    /// </summary>
    internal PenState[] Pens { get; private set; } = Array.Empty<PenState>();
    internal FillProfile DefaultFill { get; set; } = new(1, 0, false);
    internal TextStyle DefaultTextStyle { get; set; } = SafeDataDefaults.TextStyle;
    internal TextLayout DefaultTextLayout { get; set; } = SafeDataDefaults.TextLayout;

    internal PlanarWorkspaceState(PlanarWorkspaceOptions options)
    {
        Options = options;
        ResetProfiles();
    }

    internal PlanarWorkspaceOptions Options { get; }
    internal bool Initialized { get; set; }
    internal bool Disposed { get; set; }
    internal long Revision { get; private set; }
    internal int TotalNodes { get; private set; }
    internal int TotalPoints { get; private set; }
    internal int TotalSafeDataBytes { get; private set; }

    /// <summary>
    /// Disposed is tested before Initialized, so a disposed workspace reports Disposed even if it
    /// was never initialized.
    /// </summary>
    internal bool TryReady(out PlanarWorkspaceError error)
    {
        if (Disposed) { error = Error(PlanarWorkspaceErrorCode.Disposed); return false; }
        if (!Initialized) { error = Error(PlanarWorkspaceErrorCode.NotInitialized); return false; }
        error = PlanarWorkspaceError.None; return true;
    }

    /// <summary>
    /// Codes without a case, None included, get the generic message.
    /// </summary>
    internal PlanarWorkspaceError Error(PlanarWorkspaceErrorCode code) => code switch
    {
        PlanarWorkspaceErrorCode.NotInitialized => new(code, "The workspace has not been initialized."),
        PlanarWorkspaceErrorCode.Disposed => new(code, "The workspace has been disposed."),
        PlanarWorkspaceErrorCode.EntityNotFound => new(code, "The entity does not exist."),
        PlanarWorkspaceErrorCode.NameConflict => new(code, "The name is already in use."),
        PlanarWorkspaceErrorCode.QuotaExceeded => new(code, "A workspace quota would be exceeded."),
        PlanarWorkspaceErrorCode.InvalidIndex => new(code, "The index is outside the current collection."),
        PlanarWorkspaceErrorCode.NotAGroup => new(code, "The entity is not a group."),
        PlanarWorkspaceErrorCode.FillSnapshotMissing => new(code, "The entity has no fill snapshot."),
        PlanarWorkspaceErrorCode.ProfileNameNotFound => new(code, "No pen profile has the requested name."),
        PlanarWorkspaceErrorCode.TextSequenceNotConfigured => new(code, "The text entity has no decimal sequence."),
        PlanarWorkspaceErrorCode.NumericOverflow => new(code, "The decimal sequence value would overflow."),
        PlanarWorkspaceErrorCode.InvalidDocument => new(code, "The in-memory document is invalid."),
        PlanarWorkspaceErrorCode.UnsupportedFormat => new(code, "The requested in-memory format is not supported."),
        _ => new(code, "The workspace state does not allow this request.")
    };

    /// <summary>
    /// The revision saturates at long.MaxValue rather than wrapping to a negative value.
    /// </summary>
    internal void AdvanceRevision() { if (Revision != long.MaxValue) Revision++; }

    internal bool CanAdd(int entities, int points, int safeDataBytes = 0)
    {
        // Negative amounts throw instead of returning false.
        if (entities < 0) throw new ArgumentOutOfRangeException(nameof(entities));
        if (points < 0) throw new ArgumentOutOfRangeException(nameof(points));
        if (safeDataBytes < 0) throw new ArgumentOutOfRangeException(nameof(safeDataBytes));
        // Each limit subtracts the request from the maximum instead of adding it to the total, so
        // no int sum can overflow; the first three terms keep those differences non-negative.
        // Example: MaxEntities 1024, TotalNodes 1000, entities 30 gives 1000 <= 994, false, so the
        // growth is refused.
        return entities <= Options.MaxEntities && points <= Options.MaxPoints && safeDataBytes <= Options.MaxSafeDataBytes &&
            TotalNodes <= Options.MaxEntities - entities && TotalPoints <= Options.MaxPoints - points && TotalSafeDataBytes <= Options.MaxSafeDataBytes - safeDataBytes;
    }

    internal void AddTotals(int nodes, int points, int safeDataBytes = 0)
    {
        // A plan that CanAdd refuses is a caller error here, not a recoverable failure.
        if (!CanAdd(nodes, points, safeDataBytes)) throw new InvalidOperationException("The workspace quota plan is invalid.");
        TotalNodes += nodes; TotalPoints += points; TotalSafeDataBytes += safeDataBytes;
    }

    internal void RemoveTotals(int nodes, int points, int safeDataBytes = 0)
    {
        // Removing more than is recorded would drive a total below zero, so it throws.
        if (nodes < 0 || nodes > TotalNodes) throw new InvalidOperationException("The node accounting plan is invalid.");
        if (points < 0 || points > TotalPoints) throw new InvalidOperationException("The point accounting plan is invalid.");
        if (safeDataBytes < 0 || safeDataBytes > TotalSafeDataBytes) throw new InvalidOperationException("The safe-data byte accounting plan is invalid.");
        TotalNodes -= nodes; TotalPoints -= points; TotalSafeDataBytes -= safeDataBytes;
    }

    /// <summary>
    /// Revision, Initialized and Disposed are left as they are; only content, totals, defaults and
    /// pens are reset.
    /// </summary>
    internal void ResetContent()
    {
        Entities.Clear(); Order.Clear(); Names.Clear();
        TotalNodes = TotalPoints = TotalSafeDataBytes = 0; DefaultFill = new(1, 0, false);
        DefaultTextStyle = SafeDataDefaults.TextStyle; DefaultTextLayout = SafeDataDefaults.TextLayout;
        ResetProfiles();
    }

    internal void ReplaceContentFromValidatedSnapshot(IReadOnlyList<EntityState> roots,
        FillProfile defaultFill, TextStyle defaultTextStyle, TextLayout defaultTextLayout,
        IReadOnlyList<PenState> pens)
    {
        ArgumentNullException.ThrowIfNull(roots);
        ArgumentNullException.ThrowIfNull(defaultFill);
        ArgumentNullException.ThrowIfNull(defaultTextStyle);
        ArgumentNullException.ThrowIfNull(defaultTextLayout);
        ArgumentNullException.ThrowIfNull(pens);
        // Pens are indexed by PenProfileIndex, which spans 0 through 255, so the snapshot must
        // supply exactly 256.
        if (pens.Count != 256) throw new InvalidOperationException("A document snapshot must contain exactly 256 pen records.");

        // Everything is built in these locals first; any throw before the commit below leaves the
        // live state as it was.
        var entities = new Dictionary<EntityId, EntityState>();
        var order = new List<EntityId>(roots.Count);
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // This set and entityIds span all roots, so a node name repeated anywhere in the document,
        // ignoring case, or an id repeated anywhere, rejects the whole snapshot.
        var nodeLocalNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var entityIds = new HashSet<EntityId>();
        var totalNodes = 0; var totalPoints = 0; var totalData = 0;

        foreach (var source in roots)
        {
            if (source is null) throw new InvalidOperationException("A document root must not be null.");
            // The clone, not the caller's root, is walked, measured and stored.
            var root = source.Clone();
            var stack = new Stack<(EntityState Entity, int Depth)>();
            // Reference comparison catches one instance reached twice within a root, which would
            // otherwise loop or double-count.
            var visited = new HashSet<EntityState>(ReferenceEqualityComparer.Instance);
            // Roots start at depth 1, so a tree deeper than 64 levels is rejected.
            stack.Push((root, 1));
            while (stack.Count != 0)
            {
                var (entity, depth) = stack.Pop();
                if (depth > 64 || !visited.Add(entity) || !entityIds.Add(entity.Id) || !nodeLocalNames.Add(entity.Name.Value) ||
                    !EntityTreeRules.HasValidShapeAndChildQuota(entity, Options))
                    throw new InvalidOperationException("A document entity tree is invalid.");
                // Children are pushed in reverse so they pop in their listed order, giving a
                // depth-first pre-order walk.
                for (var index = entity.Children.Count - 1; index >= 0; index--)
                    stack.Push((entity.Children[index], checked(depth + 1)));
            }
            // Checked sums throw OverflowException rather than wrapping before the quota test.
            var metrics = root.Measure();
            totalNodes = checked(totalNodes + metrics.Nodes);
            totalPoints = checked(totalPoints + metrics.Points);
            totalData = checked(totalData + metrics.DataBytes);
            if (!entities.TryAdd(root.Id, root) || !names.Add(root.Name.Value)) throw new InvalidOperationException("A document root identity is duplicated.");
            // Order keeps roots in the sequence they were supplied.
            order.Add(root.Id);
        }
        // Quotas are tested once on the whole document, after all roots are summed.
        if (totalNodes > Options.MaxEntities || totalPoints > Options.MaxPoints || totalData > Options.MaxSafeDataBytes)
            throw new InvalidOperationException("A document snapshot exceeds workspace quotas.");

        // Each pen record is cloned, and a null record fails before any live state changes.
        var clonedPens = new PenState[256];
        for (var index = 0; index < clonedPens.Length; index++)
            clonedPens[index] = pens[index]?.Clone() ?? throw new InvalidOperationException("A document pen record must not be null.");

        // Commit phase: all validation is done, so the live collections and totals are overwritten
        // in place; Revision is not advanced here.
        Entities.Clear();
        foreach (var entry in entities) Entities.Add(entry.Key, entry.Value);
        Order.Clear(); Order.AddRange(order);
        Names.Clear(); foreach (var name in names) Names.Add(name);
        TotalNodes = totalNodes; TotalPoints = totalPoints; TotalSafeDataBytes = totalData;
        DefaultFill = defaultFill;
        DefaultTextStyle = defaultTextStyle;
        DefaultTextLayout = defaultTextLayout;
        Pens = clonedPens;
    }

    /// <summary>
    /// Installs a new array of 256 default pen records rather than editing the existing one.
    /// </summary>
    private void ResetProfiles()
    {
        var profiles = new PenState[256];
        for (var index = 0; index < profiles.Length; index++) profiles[index] = new();
        Pens = profiles;
    }
}
