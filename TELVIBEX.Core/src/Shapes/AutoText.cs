/*
 * Walks a shape tree made of texts, groups and matrix or ring arrays to find Auto Text
 * configurations, then moves serial-number values forward for array copies. GetAdvanceCounts works
 * out how many increments one pass over a subtree uses for each configuration, multiplying through
 * arrays that do not protect serial text. CreateArraySerialState keeps only the serial-number
 * counts and passes them to AutoTextArraySerialState. That class records each configuration's
 * value and repeat, steps them forward by whole copies in Apply, and puts them back in Restore.
 */
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Core.Shapes;

internal static class AutoTextShapeTraversal
{
    /// <summary>
    /// Recursion limit shared by both walks; anything deeper than 64 levels is skipped silently
    /// instead of overflowing the stack.
    /// </summary>
    private const int MaxDepth = 64;

    internal static IReadOnlyList<Text> GetEnabledTexts(Shape root)
    {
        List<Text> result = new();
        // The cycle guard only tracks the current path, so a Text reachable through two branches
        // is visited twice; this reference set keeps it in the result once.
        HashSet<Text> seenTexts = new(ReferenceEqualityComparer.Instance);
        VisitTexts(
            root,
            0,
            new HashSet<Shape>(ReferenceEqualityComparer.Instance),
            (Text text) =>
            {
                if (text.AutoTextEnabled && seenTexts.Add(text))
                {
                    result.Add(text);
                }
            });
        return result;
    }

    internal static Dictionary<AutoTextConfig, int> GetAdvanceCounts(Shape root)
    {
        return GetAdvanceCounts(root, null);
    }

    /// <summary>
    /// When includedTexts is given, only those Text instances add counts; null means every enabled
    /// Text counts.
    /// </summary>
    internal static Dictionary<AutoTextConfig, int> GetAdvanceCounts(Shape root, ISet<Text>? includedTexts)
    {
        // Keys are compared by reference, so two configs with equal contents stay separate
        // entries.
        Dictionary<AutoTextConfig, int> result = new(ReferenceEqualityComparer.Instance);
        CollectAdvanceCounts(
            root,
            1,
            includedTexts,
            result,
            0,
            new HashSet<Shape>(ReferenceEqualityComparer.Instance));
        return result;
    }

    /// <summary>
    /// Captures each enabled serial source below a protected clone boundary.
    /// The resulting state is reusable both during geometry regeneration and
    /// while building individual array-copy shapes; it restores the source
    /// values on <see cref="AutoTextArraySerialState.Restore"/> so preview/UI
    /// evaluation does not leak state.
    /// </summary>
    internal static AutoTextArraySerialState? CreateArraySerialState(
        Shape? sourceShape,
        bool protectSerialText)
    {
        if (protectSerialText || sourceShape == null)
        {
            return null;
        }

        Dictionary<AutoTextConfig, int> counts = GetAdvanceCounts(sourceShape);
        Dictionary<AutoTextConfig, int> advances = new(ReferenceEqualityComparer.Instance);
        foreach (KeyValuePair<AutoTextConfig, int> pair in counts)
        {
            if (pair.Key.Kind == AutoTextKind.SerialNumber && pair.Value > 0)
            {
                advances[pair.Key] = pair.Value;
            }
        }

        return advances.Count == 0 ? null : new AutoTextArraySerialState(sourceShape, advances);
    }

    /// <summary>
    /// The active set holds only the shapes on the current recursion path and is removed from in
    /// finally. A shape that contains itself is cut off, while a shared, non-cyclic child is still
    /// walked from every parent.
    /// </summary>
    private static void VisitTexts(Shape? shape, int depth, ISet<Shape> active, System.Action<Text> visitor)
    {
        if (shape == null || visitor == null || depth > MaxDepth || !active.Add(shape))
        {
            return;
        }

        try
        {
            if (shape is Text text)
            {
                visitor(text);
                return;
            }

            if (shape is Group2D group)
            {
                if (group.Children == null)
                {
                    return;
                }

                foreach (Group2D.ChildEntry child in group.Children)
                {
                    VisitTexts(child?.Shape, depth + 1, active, visitor);
                }

                return;
            }

            if (shape is MatrixArrayShape matrix)
            {
                VisitTexts(matrix.SourceShape, depth + 1, active, visitor);
                return;
            }

            if (shape is RingArrayShape ring)
            {
                VisitTexts(ring.SourceShape, depth + 1, active, visitor);
            }
        }
        finally
        {
            active.Remove(shape);
        }
    }

    /// <summary>
    /// serialMultiplier is how many times the current subtree repeats under the arrays above it. It
    /// starts at 1 and is multiplied at each array that does not protect serial text.
    /// </summary>
    private static void CollectAdvanceCounts(
        Shape? shape,
        int serialMultiplier,
        ISet<Text>? includedTexts,
        IDictionary<AutoTextConfig, int> result,
        int depth,
        ISet<Shape> active)
    {
        if (shape == null || depth > MaxDepth || !active.Add(shape))
        {
            return;
        }

        try
        {
            if (shape is Text text)
            {
                // Disabled texts, and texts outside a given includedTexts set, add nothing.
                if (!text.AutoTextEnabled || (includedTexts != null && !includedTexts.Contains(text)))
                {
                    return;
                }

                // Use effective configs: a Text can enable Auto Text without
                // owning a config when a backing or operator references it.
                foreach (AutoTextConfig config in text.GetEffectiveAutoTextConfigs())
                {
                    if (config == null)
                    {
                        continue;
                    }

                    // Only serial numbers scale with repetition; every other kind counts one
                    // advance.
                    int count = config.Kind == AutoTextKind.SerialNumber
                        ? Math.Max(1, serialMultiplier)
                        : 1;
                    // When a config is reached more than once, the largest count wins and counts
                    // are not summed. For example, a serial config used directly (1) and inside a
                    // 3-copy matrix (3) ends at 3.
                    if (!result.TryGetValue(config, out int existing) || count > existing)
                    {
                        result[config] = count;
                    }
                }

                return;
            }

            if (shape is Group2D group)
            {
                if (group.Children == null)
                {
                    return;
                }

                foreach (Group2D.ChildEntry child in group.Children)
                {
                    CollectAdvanceCounts(
                        child?.Shape,
                        serialMultiplier,
                        includedTexts,
                        result,
                        depth + 1,
                        active);
                }

                return;
            }

            if (shape is MatrixArrayShape matrix)
            {
                // A protected matrix passes its multiplier through unchanged, so its copies share
                // one serial value. For example, an unprotected matrix of 3 copies around a ring
                // of 4 gives a nested text 1 × 3 × 4 = 12.
                int childMultiplier = matrix.ProtectSerialText
                    ? serialMultiplier
                    : SafeMultiply(serialMultiplier, matrix.CopyCount);
                CollectAdvanceCounts(
                    matrix.SourceShape,
                    childMultiplier,
                    includedTexts,
                    result,
                    depth + 1,
                    active);
                return;
            }

            if (shape is RingArrayShape ring)
            {
                // TotalCount is raised to at least 1, so an empty ring does not zero the
                // multiplier.
                int childMultiplier = ring.ProtectSerialText
                    ? serialMultiplier
                    : SafeMultiply(serialMultiplier, Math.Max(1, ring.TotalCount));
                CollectAdvanceCounts(
                    ring.SourceShape,
                    childMultiplier,
                    includedTexts,
                    result,
                    depth + 1,
                    active);
            }
        }
        finally
        {
            active.Remove(shape);
        }
    }

    private static int SafeMultiply(int left, int right)
    {
        // Both factors are raised to at least 1 and multiplied as long, so the product cannot
        // overflow before the clamp.
        long product = (long)Math.Max(1, left) * Math.Max(1, right);
        // Saturates at int.MaxValue instead of wrapping to a negative count.
        return product >= int.MaxValue ? int.MaxValue : (int)product;
    }
}

internal sealed class AutoTextArraySerialState
{
    private readonly IReadOnlyList<Text> _Texts;
    private readonly List<Entry> _Entries;
    private readonly Shape? _SourceShape;
    /// <summary>
    /// The copy index whose values the configs currently hold; 0 means the recorded starting
    /// values.
    /// </summary>
    private int _AppliedCopyIndex;

    internal AutoTextArraySerialState(
        Shape? sourceShape,
        IReadOnlyDictionary<AutoTextConfig, int> advancesPerCopy)
    {
        _SourceShape = sourceShape;
        _Texts = AutoTextShapeTraversal.GetEnabledTexts(sourceShape);
        // Records each config's CurrentValue and CurrentRepeat at construction; Restore and every
        // jump back return to these values.
        _Entries = advancesPerCopy.Select(pair => new Entry(
            pair.Key,
            pair.Value,
            pair.Key.CurrentValue,
            pair.Key.CurrentRepeat)).ToList();
    }

    internal void Apply(int copyIndex)
    {
        // Negative indices are treated as copy 0.
        copyIndex = Math.Max(0, copyIndex);
        // The same index needs no value change, only fresh text rendering.
        if (copyIndex == _AppliedCopyIndex)
        {
            InvalidateTexts();
            return;
        }

        // Moving on to the next copy costs one step instead of a full replay.
        if (copyIndex == _AppliedCopyIndex + 1)
        {
            AdvanceOneCopy();
            _AppliedCopyIndex = copyIndex;
            InvalidateTexts();
            return;
        }

        // Any other jump, backward or forward by more than one, resets to the recorded values and
        // replays copyIndex steps. For example, going from copy 2 to copy 5 restores and then
        // advances five times.
        RestoreInitialValues();
        for (int i = 0; i < copyIndex; i++)
        {
            AdvanceOneCopy();
        }

        _AppliedCopyIndex = copyIndex;
        InvalidateTexts();
    }

    /// <summary>
    /// One copy uses AdvancesPerCopy increments of each config, which is the count GetAdvanceCounts
    /// found for one pass over the source.
    /// </summary>
    private void AdvanceOneCopy()
    {
        foreach (Entry entry in _Entries)
        {
            for (int i = 0; i < entry.AdvancesPerCopy; i++)
            {
                AutoTextEngine.Increment(entry.Config);
            }
        }
    }

    internal void Restore()
    {
        RestoreInitialValues();
        _AppliedCopyIndex = 0;
        InvalidateTexts();
    }

    private void RestoreInitialValues()
    {
        foreach (Entry entry in _Entries)
        {
            entry.Config.CurrentValue = entry.CurrentValue;
            entry.Config.CurrentRepeat = entry.CurrentRepeat;
        }
    }

    /// <summary>
    /// Clears cached rendering on the texts collected at construction and on the source shape, so
    /// displayed text picks up the changed config values.
    /// </summary>
    private void InvalidateTexts()
    {
        foreach (Text text in _Texts)
        {
            text.InvalidateAutoTextRuntimeState();
        }

        _SourceShape?.InvalidateAutoTextRuntimeState();
    }

    /// <summary>
    /// Pairs a config with its per-copy advance and the value and repeat recorded for it.
    /// </summary>
    private readonly record struct Entry(
        AutoTextConfig Config,
        int AdvancesPerCopy,
        long CurrentValue,
        int CurrentRepeat);
}
