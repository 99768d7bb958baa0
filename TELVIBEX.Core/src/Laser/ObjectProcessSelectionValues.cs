/*
 * Walks a shape tree and turns the shapes it reaches into process-parameter scopes; groups descend
 * into their children, and matrix and ring arrays descend into their source shape. Each walk
 * layers ObjectProcessSnapshot overrides from the outermost container inward with
 * ObjectProcessSnapshot.Overlay. It carries the pen number down, and a child's non-negative pen
 * replaces the inherited one. It also builds a path address such as root/g1/a. ReadScopesCore is
 * the shared engine behind the scope readers, while ReadRootScopes, ReadStageScopes and
 * ReadStageSeedCountScopes walk from a target's body root down to the target to collect the
 * context it inherits. Every walk stops cycles with a reference-identity set of the shapes
 * currently being visited.
 */
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Core.Laser;

public static class ObjectProcessSelectionValues {
    /// <summary>
    /// Lists each shape reachable from root once, in depth-first pre-order, lazily as the caller
    /// iterates. Group children are pushed in index order, so the last child is popped and yielded
    /// before the first. A shape reached by two paths, such as one source shared by two arrays, is
    /// yielded only at its first visit. Null children are pushed and then skipped when popped.
    /// </summary>
    public static IEnumerable<Shape> Shapes(Shape root) {
        Stack<Shape> pending = new();
        // Reference identity keeps two distinct instances that compare equal as separate entries,
        // and stops a shape that contains itself from looping.
        HashSet<Shape> seen = new(ReferenceEqualityComparer.Instance);
        pending.Push(root);
        while (pending.Count > 0) {
            Shape? shape = pending.Pop();
            if (shape is null || !seen.Add(shape))
                continue;

            yield return shape;
            if (shape is Group2D group) {
                foreach (Group2D.ChildEntry? child in group.Children)
                    pending.Push(child?.Shape!);
            } else if (shape is MatrixArrayShape matrix) {
                pending.Push(matrix.SourceShape);
            } else if (shape is RingArrayShape ring) {
                pending.Push(ring.SourceShape);
            }
        }
    }

    /// <summary>
    /// Collects the context the target inherits from every path that leads to it from its body
    /// root, returning one whole-shape scope per path. A target placed twice in the tree, for
    /// example under a group and under an array, yields two scopes with different addresses.
    /// </summary>
    public static IEnumerable<Scope> ReadRootScopes(
        Shape target,
        Model owner,
        LaserPhysicalType laserType,
        ObjectEngravingValues? preparedRoot = null) {
        // Starts at the body's shape when the target has one; otherwise the walk starts at the
        // target itself.
        Shape resolvedTarget = target?.Body?.Shape ?? target;
        HashSet<Shape> active = new(ReferenceEqualityComparer.Instance);
        List<Scope> results = [];

        void Visit(
            Shape shape,
            int pen,
            ObjectProcessSnapshot? outer,
            string address) {
            // The shape is removed from active in the finally block, so the guard only blocks
            // re-entry along the current path. A shape reachable through two different branches is
            // still visited once per branch.
            if (shape is null || !active.Add(shape))
                return;

            try {
                // For the target only, preparedRoot replaces what would otherwise be captured from
                // the shape's live state.
                ObjectProcessSnapshot current = shape == target && preparedRoot is { } root
                    ? ObjectProcessSnapshot.Capture(shape.Guid, root)
                    : ObjectProcessSnapshot.Capture(shape);
                ObjectProcessSnapshot combined = ObjectProcessSnapshot.Overlay(outer, current);
                if (shape == target) {
                    ObjectProcessParameters actual =
                        ObjectProcessParameterResolver.Resolve(
                            shape,
                            owner?.Pens?.GetPen(pen),
                            laserType,
                            false);
                    // Snapshot overrides gathered from the outer containers and the target are
                    // applied on top of the values resolved from the shape and its pen.
                    ObjectProcessParameters resolved = combined?.Apply(actual) ?? actual;
                    // FillSlot -1 marks a scope that covers the whole shape rather than one fill
                    // slot; the walk stops at the target, so its own children are never visited.
                    results.Add(new Scope(resolved, combined?.Fields ?? ObjectProcessField.None, true) { 
                        SourceGuid = shape.Guid, FillSlot = -1, PenNumber = pen, Address = address });
                    return;
                }

                if (shape is Group2D group) {
                    for (int index = 0; index < group.Children.Count; index++) {
                        Group2D.ChildEntry? child = group.Children[index];
                        if (child?.Shape is not null) {
                            // With pen 2 inherited, a child with PenNumber -1 is visited with pen
                            // 2, and one with PenNumber 5 with pen 5. Child index 3 under root
                            // gets address root/g3.
                            Visit(child.Shape,
                                child.PenNumber >= 0 ? child.PenNumber : pen,
                                combined,
                                address + "/g" + index.ToString());
                        }
                    }
                    return;
                }

                if (shape is MatrixArrayShape matrix) {
                    // Arrays add "/a" with no index because they have a single source, and they
                    // pass the pen through unchanged.
                    Visit(matrix.SourceShape, pen, combined, address + "/a");
                    return;
                }

                if (shape is RingArrayShape ring) {
                    Visit(ring.SourceShape, pen, combined, address + "/a");
                }
            } finally {
                active.Remove(shape);
            }
        }

        // The starting pen comes from the target's body, or is 0 when there is none. The list is
        // filled eagerly before it is returned.
        Visit(resolvedTarget, target?.Body?.PenNumber ?? 0, null, "root");
        return results;
    }

    /// <summary>
    /// Lazy projection of ReadScopes that keeps only the resolved values and drops the slot, pen,
    /// address and stage identity.
    /// </summary>
    public static IEnumerable<ObjectProcessParameters> Read(
        Shape root,
        Model owner,
        LaserPhysicalType laserType,
        bool inheritRoot = false,
        ObjectEngravingValues? preparedRoot = null) {
        foreach (Scope scope in ReadScopes(
                     root,
                     owner,
                     laserType,
                     inheritRoot,
                     preparedRoot)) {
            yield return scope.Values;
        }
    }

    /// <summary>
    /// Plain read with live engraving configurations and no stage expansion.
    /// </summary>
    public static IEnumerable<Scope> ReadScopes(
        Shape root,
        Model owner,
        LaserPhysicalType laserType,
        bool inheritRoot = false,
        ObjectEngravingValues? preparedRoot = null) {
        return ReadScopesCore(
            root,
            owner,
            laserType,
            inheritRoot,
            preparedRoot,
            configurations: null);
    }

    /// <summary>
    /// Reads with configurations: any live EngravingConfig found as a key is replaced by its mapped
    /// value when resolving parameters, while BeforeValues still use the live one.
    /// </summary>
    internal static IEnumerable<Scope> ReadPreparedScopes(
        Shape root,
        Model owner,
        LaserPhysicalType laserType,
        IReadOnlyDictionary<EngravingConfig, EngravingConfig>? configurations) {
        return ReadScopesCore(
            root,
            owner,
            laserType,
            inheritRoot: false,
            preparedRoot: null,
            configurations);
    }

    /// <summary>
    /// Same as the prepared read, but non-legacy ordered programs are expanded into one pass per
    /// active stage.
    /// </summary>
    internal static IEnumerable<Scope> ReadExecutionScopes(
        Shape root,
        Model owner,
        LaserPhysicalType laserType,
        IReadOnlyDictionary<EngravingConfig, EngravingConfig>? configurations = null) {
        return ReadScopesCore(
            root,
            owner,
            laserType,
            false,
            null,
            configurations,
            resolvePrograms: true);
    }

    /// <summary>
    /// Produces the scopes one stage of an ordered program would emit for the target, once per path
    /// from the body root to the target. Scopes on a path that passes through an ancestor running
    /// its own, different non-legacy program are kept but marked inactive.
    /// </summary>
    public static IEnumerable<Scope> ReadStageScopes(
        Shape target,
        Model owner,
        LaserPhysicalType laserType,
        ObjectEngravingStage stage) {
        ArgumentNullException.ThrowIfNull(stage);
        // Each entry records the pen, the overlaid snapshot of the ancestors (the target's own
        // snapshot excluded), the address and whether an ancestor program replaced the target's.
        List<(
            int Pen,
            ObjectProcessSnapshot? Outer,
            string Address,
            bool Replaced)> paths = [];
        HashSet<Shape> active = new(ReferenceEqualityComparer.Instance);

        void Visit(
            Shape shape,
            int pen,
            ObjectProcessSnapshot? outer,
            string address,
            bool replaced) {
            if (shape is null || !active.Add(shape))
                return;

            try {
                if (shape == target) {
                    paths.Add((pen, outer, address, replaced));
                    return;
                }

                // Once set by an ancestor, replaced stays true for the whole subtree below it. An
                // ancestor whose engraving is the same object as the target's never sets it.
                bool childReplaced = replaced ||
                    shape is IEngravable { Engraving.OrderedProgram.IsLegacy: false } &&
                    !ReferenceEquals(
                        ((IEngravable)shape).Engraving,
                        ((target as IEngravable))?.Engraving);
                ObjectProcessSnapshot currentSnapshot = ObjectProcessSnapshot.Capture(shape);
                // An ancestor sharing the target's non-legacy program takes part only through its
                // Passes override. CarvingsPasses is reset to 1, and the mask clears every other
                // override bit. The values are a struct copy, so the engraving itself is not
                // changed.
                if (shape is IEngravable localEngravable &&
                    localEngravable.Engraving?.OrderedProgram is { IsLegacy: false } &&
                    ReferenceEquals(
                        localEngravable.Engraving,
                        (target as IEngravable)?.Engraving)) {
                    ObjectEngravingValues localValues =
                        ObjectEngravingValues.Read(localEngravable.Engraving);
                    localValues.CarvingsPasses = 1;
                    localValues.Overrides &= ObjectProcessField.Passes;
                    currentSnapshot = ObjectProcessSnapshot.Capture(shape.Guid, localValues);
                }
                ObjectProcessSnapshot combined =
                    ObjectProcessSnapshot.Overlay(outer, currentSnapshot);
                if (shape is Group2D group) {
                    for (int index = 0; index < group.Children.Count; index++) {
                        Group2D.ChildEntry? child = group.Children[index];
                        if (child?.Shape is not null) {
                            Visit(child.Shape,
                                child.PenNumber >= 0 ? child.PenNumber : pen,
                                combined,
                                address + "/g" + index.ToString(),
                                childReplaced);
                        }
                    }
                    return;
                }
                if (shape is MatrixArrayShape matrix) {
                    Visit(matrix.SourceShape, pen, combined,
                        address + "/a", childReplaced);
                    return;
                }
                if (shape is RingArrayShape ring) {
                    Visit(ring.SourceShape, pen, combined,
                        address + "/a", childReplaced);
                }
            } finally {
                active.Remove(shape);
            }
        }

        Shape selectedRoot = target?.Body?.Shape ?? target;
        // The walk only fills paths; scopes are built afterwards, one stage conversion per path.
        Visit(selectedRoot, target?.Body?.PenNumber ?? 0, null, "root", false);
        List<Scope> result = [];
        foreach ((
                     int pen,
                     ObjectProcessSnapshot? outer,
                     string address,
                     bool replaced) in paths) {
            Guid occurrenceId = Guid.NewGuid();
            // The occurrence's count is the repeat override inherited from the ancestors when
            // present, otherwise the stage's own RepeatCount.
            var document = new ObjectEngravingStageOccurrence(
                occurrenceId,
                target.Guid,
                stage.StageId,
                0,
                outer?.CarvingCountOverride ?? stage.RepeatCount);
            using ObjectEngravingStageConversion conversion =
                new(target, stage, document,
                    new Dictionary<(TELVIBEX.Core.Shapes.Text, string), PreparedAutoTextValue>());
            Guid repeatOwner = Guid.NewGuid();
            // ObjectEngravingValues is a value type, so setting passes and overrides here changes
            // only this local copy of the stage parameters.
            ObjectEngravingValues repeatValues = stage.Parameters;
            repeatValues.CarvingsPasses = stage.RepeatCount;
            repeatValues.Overrides = ObjectProcessField.CarvingsPasses;
            ObjectProcessSnapshot repeat = ObjectProcessSnapshot.Capture(
                repeatOwner,
                repeatValues);
            // The stage's repeat count becomes a CarvingsPasses override layered over the
            // ancestors. Because of the Overlay order, the stage's own snapshot sits innermost
            // over the inherited context.
            ObjectProcessSnapshot seed =
                ObjectProcessSnapshot.Overlay(outer, repeat);
            // ReadScopesCore is lazy, so it is enumerated fully inside the loop body while the
            // conversion is still undisposed. The scopes then carry this stage's identity.
            foreach (Scope scope in ReadScopesCore(
                         target,
                         owner,
                         laserType,
                         false,
                         null,
                         null,
                         seed,
                         pen,
                         address)) {
                result.Add(replaced ? scope with { Active = false } : scope);
            }
        }
        return result;
    }

    /// <summary>
    /// Walks from the body root to the target and, for each path, reports the target's resolved
    /// pass count alongside the repeat override inherited from above its program owner.
    /// </summary>
    internal static IReadOnlyList<StageSeedCountScope>
    ReadStageSeedCountScopes(
        Shape target,
        Model owner,
        LaserPhysicalType laserType) {
        EngravingConfig? configuration = target is IEngravable engravable
            ? engravable.Engraving
            : null;
        List<StageSeedCountScope> result = [];
        HashSet<Shape> active = new(ReferenceEqualityComparer.Instance);

        void Visit(Shape shape,
            int pen,
            ObjectProcessSnapshot? outer,
            string address,
            bool programStarted,
            int? inheritedRepeat,
            bool replaced) {
            if (shape is null || !active.Add(shape))
                return;
            try {
                // The program owner is the target itself or any ancestor sharing the target's
                // engraving object; a null configuration makes only the target count.
                bool isOwner = shape == target ||
                    configuration is not null &&
                    ReferenceEquals(
                        (shape as IEngravable)?.Engraving,
                        configuration);
                // Before the first owner is reached, another shape's non-legacy program marks the
                // path replaced. After an owner starts the program, later programs no longer
                // change the flag. The repeat override is read from the context above the first
                // owner.
                if (!programStarted) {
                    if (isOwner) {
                        inheritedRepeat = outer?.CarvingCountOverride;
                        programStarted = true;
                    } else if (
                        shape is IEngravable childEngravable &&
                        childEngravable.Engraving?.OrderedProgram is { IsLegacy: false })
                        replaced = true;
                }
                ObjectProcessSnapshot combined = ObjectProcessSnapshot.Overlay(
                    outer,
                    ObjectProcessSnapshot.Capture(shape));
                if (shape == target) {
                    ObjectProcessParameters actual =
                        ObjectProcessParameterResolver.Resolve(
                            shape,
                            owner?.Pens?.GetPen(pen),
                            laserType,
                            false);
                    ObjectProcessParameters resolved = combined?.Apply(actual) ?? actual;
                    // This is the pass count after all snapshots, including the target's own, have
                    // been applied.
                    int beforeRepeat = resolved.CarvingsPasses;
                    result.Add(new StageSeedCountScope(
                        beforeRepeat,
                        inheritedRepeat,
                        !replaced,
                        shape.Guid,
                        pen,
                        address));
                    return;
                }
                if (shape is Group2D group) {
                    for (int index = 0; index < group.Children.Count; index++) {
                        Group2D.ChildEntry? child = group.Children[index];
                        if (child?.Shape is not null)
                            Visit(child.Shape,
                                child.PenNumber >= 0 ? child.PenNumber : pen,
                                combined,
                                address + "/g" + index.ToString(),
                                programStarted,
                                inheritedRepeat,
                                replaced);
                    }
                } else if (shape is MatrixArrayShape matrix) {
                    Visit(matrix.SourceShape, pen, combined, address + "/a",
                        programStarted, inheritedRepeat, replaced);
                } else if (shape is RingArrayShape ring) {
                    Visit(ring.SourceShape, pen, combined, address + "/a",
                        programStarted, inheritedRepeat, replaced);
                }
            } finally {
                active.Remove(shape);
            }
        }
        Shape root = target?.Body?.Shape ?? target;
        Visit(root, target?.Body?.PenNumber ?? 0, null, "root", false, null, false);
        return result;
    }

    /// <summary>
    /// One unit of processing: the resolved values, the override fields that produced them and
    /// whether it runs.
    /// </summary>
    public readonly record struct Scope(
        ObjectProcessParameters Values,
        ObjectProcessField Fields,
        bool Active) {
        internal Guid SourceGuid { get; init; }
        internal int FillSlot { get; init; }
        internal int PenNumber { get; init; }
        /// <summary>
        /// Guid.Empty when the scope was created outside a stage conversion.
        /// </summary>
        internal Guid EngravingStageId { get; init; }
        internal string Address { get; init; }
        /// <summary>
        /// Values resolved from the live, unprepared configuration and from snapshots captured
        /// straight from the shapes, for comparison with Values.
        /// </summary>
        internal ObjectProcessParameters BeforeValues { get; init; }
        internal ObjectProcessField BeforeFields { get; init; }

        /// <summary>
        /// Compares identity only: the same source shape, fill slot, pen, tree address and stage.
        /// Two scopes with different resolved values can still be the same operation.
        /// </summary>
        internal bool SameOperation(Scope other) {
            return SourceGuid == other.SourceGuid &&
                FillSlot == other.FillSlot &&
                PenNumber == other.PenNumber &&
                Address == other.Address &&
                EngravingStageId == other.EngravingStageId;
        }
    }

    internal readonly record struct StageSeedCountScope(
        int BeforeRepeat,
        int? InheritedRepeat,
        bool Active,
        Guid SourceGuid,
        int PenNumber,
        string Address);

    /// <summary>
    /// Depth-first walk with an explicit stack. Groups and arrays are expanded, and each other
    /// shape, or any group with an active fill or 3D model, yields scopes: one
    /// outline-or-placeholder scope with slot -1, then one scope per active fill slot 0 to 2. Two
    /// snapshot chains run side by side: combined, which can use prepared or injected values, and
    /// combinedBefore, which always captures live shape state.
    /// </summary>
    private static IEnumerable<Scope> ReadScopesCore(
    Shape root,
    Model owner,
    LaserPhysicalType laserType,
    bool inheritRoot,
    ObjectEngravingValues? preparedRoot,
    IReadOnlyDictionary<EngravingConfig, EngravingConfig>? configurations,
    ObjectProcessSnapshot? initialOuter = null,
    int? initialPen = null,
    string initialAddress = "root",
    bool resolvePrograms = false) {
        // The root's engraving object decides which shapes count as part of the root's own
        // configuration further down.
        EngravingConfig? rootConfiguration =
            (root as IEngravable)?.Engraving;
        HashSet<Shape> visiting = new(ReferenceEqualityComparer.Instance);
        // An Exit frame stands in for returning from recursion. It is pushed beneath a shape's
        // children and popped only after all of them, which then clears the shape from visiting.
        Stack<(Shape Shape, int Pen,
            ObjectProcessSnapshot? Outer, ObjectProcessSnapshot? BeforeOuter,
            bool Exit, string Address)> stack = new();
        // initialPen and initialAddress let a nested stage read continue with the pen and address
        // of the path it was entered from.
        stack.Push((root, initialPen ?? root?.Body?.PenNumber ?? 0,
            initialOuter, initialOuter, false, initialAddress));
        while (stack.Count > 0) {
            (Shape shape, int pen,
                ObjectProcessSnapshot? outer, ObjectProcessSnapshot? beforeOuter,
                bool exit, string address) = stack.Pop();
            if (shape is null)
                continue;
            if (exit) {
                visiting.Remove(shape);
                continue;
            }
            if (!visiting.Add(shape))
                continue;
            // The exit frame is pushed before the program, group, array and leaf branches, so
            // every branch, including ones that continue early, later clears the shape.
            stack.Push((shape, pen, null, null, true, address));
            EngravingConfig? liveConfiguration =
                (shape as IEngravable)?.Engraving;
            // A configuration counts as prepared only when the dictionary has the shape's live
            // engraving object as a key.
            bool prepared = configurations is not null &&
                liveConfiguration is not null &&
                configurations.ContainsKey(liveConfiguration);
            EngravingConfig? configuration = prepared
                ? configurations![liveConfiguration!]
                : liveConfiguration;
            // Expansion happens only outside an open stage conversion, so a read already running
            // for one stage does not expand programs again.
            if (resolvePrograms &&
                ObjectEngravingStageConversion.Current is null &&
                configuration?.OrderedProgram is { IsLegacy: false } program) {
                List<Scope> execution = [];
                // Stages execute in their declared sequence as a local process layer.
                for (int ordinal = 0;
                     ordinal < program.ActiveStageCount;
                     ordinal++) {
                    // Only the first ActiveStageCount stages are read; any further entries in
                    // Stages are skipped.
                    ObjectEngravingStage stage = program.Stages[ordinal];
                    Guid occurrenceId = Guid.NewGuid();
                    var document = new ObjectEngravingStageOccurrence(
                        occurrenceId,
                        shape.Guid,
                        stage.StageId,
                        ordinal,
                        outer?.CarvingCountOverride ?? stage.RepeatCount);
                    using ObjectEngravingStageConversion conversion =
                        new(shape, stage, document,
                            new Dictionary<(TELVIBEX.Core.Shapes.Text, string), PreparedAutoTextValue>());
                    Guid repeatOwner = Guid.NewGuid();
                    ObjectEngravingValues repeatValues = stage.Parameters;
                    repeatValues.CarvingsPasses = stage.RepeatCount;
                    repeatValues.Overrides =
                        ObjectProcessField.CarvingsPasses;
                    ObjectProcessSnapshot repeat =
                        ObjectProcessSnapshot.Capture(
                            repeatOwner,
                            repeatValues);
                    ObjectProcessSnapshot stageSeed =
                        ObjectProcessSnapshot.Overlay(outer, repeat);
                    // The nested call reads this same shape with the stage seed as its outer
                    // context. It omits resolvePrograms, which defaults to false. AddRange drains
                    // it while this stage's conversion is still open.
                    execution.AddRange(ReadScopesCore(
                        shape,
                        owner,
                        laserType,
                        false,
                        null,
                        configurations,
                        stageSeed,
                        pen,
                        address));
                }
                foreach (Scope scope in execution) {
                    yield return scope;
                }
                // After stage expansion the shape's children are not pushed here; the nested stage
                // reads handle them.
                continue;
            }
            // ReferenceEquals is also true when both are null, so a non-engravable shape under a
            // non-engravable root is treated as the owner.
            bool ownerConfiguration =
                ReferenceEquals(liveConfiguration, rootConfiguration);
            bool rootSnapshot = ownerConfiguration && preparedRoot.HasValue;
            bool fillSlot1 = rootSnapshot
                ? preparedRoot!.Value.Fill
                : ObjectEngravingStageConversion.Fill(
                    liveConfiguration,
                    configuration?.IsFillEnabled ?? false, 0);
            // True when any of the three slots is enabled and has a hatch style other than None. A
            // group with such a fill is treated as a leaf instead of being expanded.
            bool fillSlots = fillSlot1 && configuration?.Style != HatchStyle.None ||
                configuration is not null && configuration.Slot2Style != HatchStyle.None &&
                ObjectEngravingStageConversion.Fill(
                    liveConfiguration,
                    configuration.Slot2Enabled, 1) ||
                configuration is not null && configuration.Slot3Style != HatchStyle.None &&
                ObjectEngravingStageConversion.Fill(
                    liveConfiguration,
                    configuration.Slot3Enabled, 2);
            // Owner shapes use preparedRoot when given. Owner shapes under inheritRoot add nothing
            // of their own, and only the outer context applies. Prepared configurations go through
            // the stage conversion capture, and all other shapes use their live snapshot.
            ObjectProcessSnapshot? inheritedRoot = rootSnapshot
                ? ObjectProcessSnapshot.Capture(shape.Guid,
                    preparedRoot!.Value)
                : ownerConfiguration && inheritRoot
                    ? null
                    : prepared
                        ? ObjectEngravingStageConversion.Capture(shape,
                            ObjectEngravingValues.Read(configuration))
                    : ObjectProcessSnapshot.Capture(shape);
            ObjectProcessSnapshot? combined =
                ObjectProcessSnapshot.Overlay(outer, inheritedRoot);
            // The before chain ignores preparedRoot, inheritRoot and prepared configurations,
            // always layering each shape's live snapshot.
            ObjectProcessSnapshot? combinedBefore =
                ObjectProcessSnapshot.Overlay(beforeOuter,
                    ObjectProcessSnapshot.Capture(shape));
            // A configuration with 3D enabled and a model attached stops expansion, so such a
            // group or array yields its own scopes.
            bool nestedCardNativeEntity =
                configuration is { Enable3D: true, Model3D: not null };
            if (!nestedCardNativeEntity &&
                shape is Group2D group &&
                !fillSlots && group.Children.Count > 0) {
                // Children are pushed from last to first so that child 0 is popped and read first,
                // keeping document order.
                for (int index = group.Children.Count - 1; index >= 0; index--) {
                    Group2D.ChildEntry? child = group.Children[index];
                    if (child?.Shape is not null) {
                        stack.Push((child.Shape,
                            child.PenNumber < 0 ? pen : child.PenNumber,
                            combined, combinedBefore, false,
                            address + "/g" + index.ToString()));
                    }
                }
                continue;
            }
            if (!nestedCardNativeEntity) {
                MatrixArrayShape? matrix = shape as MatrixArrayShape;
                // A matrix array takes precedence; the shape is only tested as a ring array when
                // it is not a matrix.
                RingArrayShape? ring = matrix is null
                    ? shape as RingArrayShape
                    : null;
                Shape? array = matrix?.SourceShape ?? ring?.SourceShape;
                if (array is not null) {
                    stack.Push((array, pen, combined, combinedBefore, false,
                        address + "/a"));
                    continue;
                }
            }
            bool outline = rootSnapshot
                ? preparedRoot!.Value.Outline
                : ObjectEngravingStageConversion.Outline(
                    liveConfiguration,
                    configuration?.IsOutlineEnabled ?? true);
            // A leaf always yields at least one scope. With outline off and no active fill, it
            // yields a single slot -1 scope marked inactive.
            if (outline || !fillSlots)
                yield return CreateScope(-1, pen, outline);
            // Without a configuration there are no fill slots, so only the slot -1 scope above is
            // produced.
            if (configuration is null)
                continue;
            for (int index = 0; index < 3; index++) {
                bool active = index switch {
                    0 => fillSlot1 && configuration.Style != HatchStyle.None,
                    1 => ObjectEngravingStageConversion.Fill(
                             liveConfiguration,
                             configuration.Slot2Enabled, 1) &&
                         configuration.Slot2Style != HatchStyle.None,
                    _ => ObjectEngravingStageConversion.Fill(
                             liveConfiguration,
                             configuration.Slot3Enabled, 2) &&
                         configuration.Slot3Style != HatchStyle.None
                };
                if (!active)
                    continue;
                // A negative slot pen falls back to the shape's pen; with shape pen 1 and slot
                // pens -1, 4 and -1, the active slots use pens 1, 4 and 1.
                int slotPen = configuration.GetFillSlotPenNumber(index);
                int resolvedPen = slotPen < 0 ? pen : slotPen;
                yield return CreateScope(index, resolvedPen, true);
            }

            // Resolves the shape with the given pen and applies the matching snapshot chain. With
            // before set, it uses the live configuration and combinedBefore; otherwise it uses the
            // possibly prepared configuration and combined.
            ObjectProcessParameters Resolve(
                    int penIndex, bool before = false) {
                ObjectProcessParameters actual =
                    ObjectProcessParameterResolver.ResolveWithConfiguration(
                        shape,
                        before ? liveConfiguration : configuration,
                        owner?.Pens?.GetPen(penIndex),
                        laserType,
                        false);
                ObjectProcessSnapshot? snapshot = before
                    ? combinedBefore
                    : combined;
                return snapshot?.Apply(actual) ?? actual;
            }

            // Each scope resolves its parameters twice, once for Values and once for BeforeValues.
            // It takes its stage identity from whichever stage conversion is current at the moment
            // it is created.
            Scope CreateScope(int slot, int scopePen, bool scopeActive) {
                return new Scope(
                    Resolve(scopePen),
                    combined?.Fields ?? ObjectProcessField.None,
                    scopeActive) {
                    SourceGuid = shape.Guid, FillSlot = slot,
                    PenNumber = scopePen, Address = address,
                    EngravingStageId = ObjectEngravingStageConversion.Current?.Stage.StageId
                        ?? Guid.Empty,
                    BeforeValues = Resolve(scopePen, before: true),
                    BeforeFields = combinedBefore?.Fields ?? ObjectProcessField.None
                };
            }
        }
    }
}
