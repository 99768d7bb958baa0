/*
 * Describes which layers of a sliced relief get processed, and with which per-layer overrides, as
 * an immutable program. Every edit method builds a new instance through the private constructor,
 * which validates ranges, advanced entries, identities and creation orders before anything is
 * stored. GetRuns turns enabled ranges into zero-based runs clipped to the physical layer count.
 * TryResolve layers the matching advanced entry with the highest creation order onto a baseline
 * decision for one zero-based layer. Programs round-trip through versioned JSON, and loading
 * re-runs the same validation.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Core.Relief;

/// <summary>
/// A zero-based, inclusive layer run from First to Last that steps by Interval; GetRuns only builds
/// runs where Last is at least First.
/// </summary>
public readonly record struct ReliefProcessingRun(int First, int Last, int Interval)
{
    /// <summary>
    /// Example: First 2, Last 9, Interval 3 gives (7 / 3) + 1 = 3 indices, namely 2, 5 and 8.
    /// </summary>
    public int Count => (Last - First) / Interval + 1;
    /// <summary>
    /// With the run above, 8 is contained, while 7 (off the step) and 11 (past Last) are not.
    /// </summary>
    public bool Contains(int index) => index >= First && index <= Last && (index - First) % Interval == 0;
    /// <summary>
    /// Only meaningful for an index that Contains accepts; in the run above, 8 maps to slot 2.
    /// </summary>
    public int SlotOf(int index) => (index - First) / Interval;
    /// <summary>
    /// Inverse of SlotOf, so slot 2 gives back index 8.
    /// </summary>
    internal int IndexAt(int slot) => First + slot * Interval;
}

[SerializeType]
public sealed class ReliefProcessingProgram : IEquatable<ReliefProcessingProgram>
{
    /// <summary>
    /// Stored as read-only wrappers over private clones, so callers cannot mutate a program after
    /// construction.
    /// </summary>
    private readonly ReadOnlyCollection<ReliefProcessingRange> _Ranges;
    private readonly ReadOnlyCollection<ReliefAdvancedParameters> _Advanced;
    /// <summary>
    /// Creation order given to the next added advanced entry; the constructor requires every
    /// existing entry's order to be below it, and removals never lower it, so orders are not
    /// reused.
    /// </summary>
    private readonly long _NextCreationOrder;

    public bool IsLegacy { get; }
    public IReadOnlyList<ReliefProcessingRange> Ranges => _Ranges;
    public IReadOnlyList<ReliefAdvancedParameters> Advanced => _Advanced;

    private ReliefProcessingProgram(bool legacy, ReliefProcessingRange[] ranges, ReliefAdvancedParameters[] advanced, long next)
    {
        IsLegacy = legacy;
        // The arrays are cloned before wrapping, so later changes to the caller's arrays cannot
        // reach this instance.
        _Ranges = Array.AsReadOnly((ReliefProcessingRange[])ranges.Clone());
        _Advanced = Array.AsReadOnly((ReliefAdvancedParameters[])advanced.Clone());
        _NextCreationOrder = next;
        if (legacy)
        {
            // The legacy program is defined by having no entries at all, so any authored entry
            // contradicts it.
            if (ranges.Length!=0 || advanced.Length != 0)
            {
                throw new ArgumentException("A legacy relief program has no authored entries.");
            }
        }
        foreach (ReliefProcessingRange range in ranges)
        {
            // The null test comes first so that reading Id cannot throw a NullReferenceException.
            if (range == null || range.Id == Guid.Empty)
            {
                throw new ArgumentException("A relief range requires an identity.");
            }
            ValidateRange(range.StartLayer, range.EndLayer, range.Interval);
        }
        foreach (ReliefAdvancedParameters entry in advanced)
        {
            // Each order must lie in 1 to next - 1; zero is reserved for "unassigned" in Create.
            if (entry == null || entry.Id == Guid.Empty || entry.CreationOrder <= 0 || entry.CreationOrder >= next)
            {
                throw new ArgumentException("An advanced relief entry requires a persistent creation order.");
            }
            ValidateRange(entry.StartLayer, entry.EndLayer, entry.Interval);
            // Fill settings are checked only when the entry overrides fill; hatch spacing must be
            // positive, while an auto-connect distance of 0 is allowed.
            if (entry.OverrideFill && (!Enum.IsDefined(typeof(ReliefFillPattern), entry.FillPattern) ||
                !double.IsFinite(entry.HatchMm) || entry.HatchMm <= 0 ||
                !double.IsFinite(entry.AutoConnectMm) || entry.AutoConnectMm < 0))
            {
                throw new ArgumentException("The advanced relief fill settings are invalid.");
            }
            // Angles are checked only when progressive fill uses them.
            if (entry.ProgressiveFill && (!double.IsFinite(entry.StartAngleDeg) || !double.IsFinite(entry.AngleIncrementDeg)))
            {
                throw new ArgumentException("The advanced relief fill angles are invalid.");
            }
            ValidateProcess(entry.Parameters);
        }
        // Identities must be unique across ranges and advanced entries combined, and no two
        // advanced entries may share a creation order.
        if (next < 1 || advanced.Select(a => a.CreationOrder).Distinct().Count() != advanced.Length ||
            ranges.Select(r => r.Id).Concat(advanced.Select(a => a.Id)).Distinct().Count() != ranges.Length + advanced.Length)
        {
            throw new ArgumentException("Relief entries require distinct identities and creation orders.");
        }
    }

    /// <summary>
    /// Layers here are one-based; an end of -1 means open-ended. For example, (5, -1, 2) passes,
    /// while (5, 4, 1) and (0, 3, 1) throw.
    /// </summary>
    private static void ValidateRange(int start, int end, int interval)
    {
        if (start < 1 || (end != -1 && end < start) || interval < 1)
        {
            throw new ArgumentException("Use a positive first layer and interval; the last layer is -1 or at least the first layer.");
        }
    }

    /// <summary>
    /// Only fields flagged in Overrides are checked, so unflagged values may hold anything,
    /// including NaN.
    /// </summary>
    private static void ValidateProcess(ObjectEngravingValues value)
    {
        bool Has(ObjectProcessField field) => (value.Overrides & field) != 0;
        void Finite(ObjectProcessField field, double number)
        {
            if (Has(field) && !double.IsFinite(number))
            {
                throw new ArgumentException("An active relief process value is not finite.");
            }
        }
        Finite(ObjectProcessField.Speed, value.Speed);
        Finite(ObjectProcessField.Power, value.Power);
        Finite(ObjectProcessField.Frequency, value.Frequency);
        Finite(ObjectProcessField.PointTime, value.PointTime);
        Finite(ObjectProcessField.StartDelay, value.StartDelay);
        Finite(ObjectProcessField.EndDelay, value.EndDelay);
        Finite(ObjectProcessField.HatchDelay, value.HatchDelay);
        Finite(ObjectProcessField.JumpSpeed, value.JumpSpeed);
        Finite(ObjectProcessField.JumpDelay, value.JumpDelay);
        Finite(ObjectProcessField.PolyDelay, value.PolyDelay);
        // Speed and frequency must be positive, passes at least 1, and the remaining counts or
        // times non-negative.
        if ((Has(ObjectProcessField.Speed) && value.Speed <= 0) ||
            (Has(ObjectProcessField.Frequency) && value.Frequency <= 0) ||
            (Has(ObjectProcessField.Passes) && value.Passes < 1) ||
            (Has(ObjectProcessField.CarvingsPasses) && value.CarvingsPasses < 0) ||
            (Has(ObjectProcessField.PulseWidth) && value.PulseWidth < 0) ||
            (Has(ObjectProcessField.PointTime) && value.PointTime < 0))
        {
            throw new ArgumentException("An active relief process value is invalid.");
        }
    }

    /// <summary>
    /// Fills in missing identities and creation orders before validation. Null entries are passed
    /// through so that the constructor rejects them, and explicit orders are kept as given.
    /// </summary>
    public static ReliefProcessingProgram Create(
        IEnumerable<ReliefProcessingRange> ranges,
        IEnumerable<ReliefAdvancedParameters>? advanced = null)
    {
        ArgumentNullException.ThrowIfNull(ranges);
        var normalizedRanges = ranges.Select(r => r == null ? null : r.Id == Guid.Empty ? r with { Id = Guid.NewGuid() } : r).ToArray()!;
        var normalized = (advanced ?? Array.Empty<ReliefAdvancedParameters>()).ToArray();
        // Assigned orders start above the largest explicit one. For example, orders {0, 3, 0} give
        // next 4; the first entry becomes 4, the third becomes 5, and the program's counter ends
        // at 6.
        long next = checked(normalized.Where(a => a != null).Select(a => a.CreationOrder).DefaultIfEmpty(0).Max() + 1);
        for (int i = 0; i < normalized.Length; i++)
        {
            if (normalized[i] != null)
            {
                normalized[i] = normalized[i] with
                {
                    Id = normalized[i].Id == Guid.Empty ? Guid.NewGuid() : normalized[i].Id,
                    CreationOrder = normalized[i].CreationOrder == 0 ? next++ : normalized[i].CreationOrder
                };
            }
        }
        return new ReliefProcessingProgram(false, normalizedRanges, normalized, next);
    }

    /// <summary>
    /// Clears Outline only on entries that override fill, since entries that don't override it
    /// leave the contour to the baseline; the same instance is returned when nothing changes.
    /// </summary>
    internal ReliefProcessingProgram WithoutContours()
    {
        if (!_Advanced.Any(entry => entry.OverrideFill && entry.Parameters.Outline)) { return this; }
        var advanced = _Advanced.Select(entry => entry.OverrideFill && entry.Parameters.Outline
            ? entry with { Parameters = entry.Parameters with { Outline = false } }
            : entry).ToArray();
        return new ReliefProcessingProgram(false, _Ranges.ToArray(), advanced, _NextCreationOrder);
    }

    /// <summary>
    /// Unlike AddRange, this keeps the given identities as they are, so a range with an empty Id
    /// makes the constructor throw.
    /// </summary>
    public ReliefProcessingProgram WithRanges(IEnumerable<ReliefProcessingRange> ranges)
    {
        ArgumentNullException.ThrowIfNull(ranges);
        return new ReliefProcessingProgram(false, ranges.ToArray(), _Advanced.ToArray(), _NextCreationOrder);
    }

    /// <summary>
    /// The range at the index keeps its existing Id, so references to that row survive the edit; an
    /// invalid index throws from the array indexer.
    /// </summary>
    public ReliefProcessingProgram WithRange(int index, ReliefProcessingRange range)
    {
        ArgumentNullException.ThrowIfNull(range);
        var ranges = _Ranges.ToArray();
        ranges[index] = range with { Id = ranges[index].Id };
        return new ReliefProcessingProgram(false, ranges, _Advanced.ToArray(), _NextCreationOrder);
    }

    /// <summary>
    /// Every edit passes legacy false, so adding a range to Legacy yields an authored program with
    /// a counter of 1.
    /// </summary>
    public ReliefProcessingProgram AddRange(ReliefProcessingRange range)
    {
        ArgumentNullException.ThrowIfNull(range);
        if (range.Id == Guid.Empty) { range = range with { Id = Guid.NewGuid() }; }
        return new ReliefProcessingProgram(false, _Ranges.Append(range).ToArray(), _Advanced.ToArray(), _NextCreationOrder);
    }

    public ReliefProcessingProgram RemoveRange(int index)
    {
        // The unsigned cast rejects negative indices and indices past the end in one comparison.
        if ((uint)index >= (uint)_Ranges.Count) { throw new ArgumentOutOfRangeException(nameof(index)); }
        return new ReliefProcessingProgram(false, _Ranges.Where((_, n) => n != index).ToArray(), _Advanced.ToArray(), _NextCreationOrder);
    }

    /// <summary>
    /// Keeping the Id and the CreationOrder leaves the entry's precedence in TryResolve unchanged.
    /// </summary>
    public ReliefProcessingProgram WithAdvanced(int index, ReliefAdvancedParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        var entries = _Advanced.ToArray();
        entries[index] = parameters with { Id = entries[index].Id, CreationOrder = entries[index].CreationOrder };
        return new ReliefProcessingProgram(false, _Ranges.ToArray(), entries, _NextCreationOrder);
    }

    public ReliefProcessingProgram AddAdvanced(ReliefAdvancedParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        // The new entry takes the current counter, so it outranks every earlier entry whose layers
        // overlap it.
        parameters = parameters with { Id = parameters.Id == Guid.Empty ? Guid.NewGuid() : parameters.Id, CreationOrder = _NextCreationOrder };
        return new ReliefProcessingProgram(false, _Ranges.ToArray(), _Advanced.Append(parameters).ToArray(), checked(_NextCreationOrder + 1));
    }

    public ReliefProcessingProgram RemoveAdvanced(int index)
    {
        if ((uint)index >= (uint)_Advanced.Count) { throw new ArgumentOutOfRangeException(nameof(index)); }
        return new ReliefProcessingProgram(false, _Ranges.ToArray(), _Advanced.Where((_, n) => n != index).ToArray(), _NextCreationOrder);
    }

    /// <summary>
    /// Converts one-based inclusive ranges to zero-based runs. For example, with 10 layers, a range
    /// starting at 3 with end -1 and interval 2 becomes run (2, 9, 2); ranges starting past the
    /// last layer are skipped.
    /// </summary>
    public IEnumerable<ReliefProcessingRun> GetRuns(int physicalLayerCount)
    {
        if (physicalLayerCount <= 0) { yield break; }
        if (IsLegacy) { yield return new ReliefProcessingRun(0, physicalLayerCount - 1, 1); yield break; }
        foreach (ReliefProcessingRange row in _Ranges)
        {
            if (row.Enabled && row.StartLayer <= physicalLayerCount)
            {
                int last = row.EndLayer < 0 ? physicalLayerCount : Math.Min(row.EndLayer, physicalLayerCount);
                yield return new ReliefProcessingRun(row.StartLayer - 1, last - 1, row.Interval);
            }
        }
    }

    private static bool Matches(int index, int start, int end, int interval)
    {
        // Works on the one-based layer number. For example, index 4 gives number 5, which matches
        // start 3 with interval 2 because (5 - 3) % 2 == 0.
        long number = index + 1;
        return index >= 0 && number >= start && (end == -1 || number <= end) && (number - start) % interval == 0;
    }

    // A legacy program follows the single baseline. In an authored program,
    // complete per-layer omission is represented by no matching enabled range.
    public bool TryResolve(int sourceIndex0, ReliefSliceOptions baseline,
        out ReliefLayerDecision decision)
        => TryResolveCore(sourceIndex0, baseline, false, out decision);

    /// <summary>
    /// Skips the enabled-range gate, so a layer that no range processes can still be shown with its
    /// advanced overrides.
    /// </summary>
    internal bool TryResolveForInspection(int sourceIndex0, ReliefSliceOptions baseline,
        out ReliefLayerDecision decision)
        => TryResolveCore(sourceIndex0, baseline, true, out decision);

    private bool TryResolveCore(int sourceIndex0, ReliefSliceOptions baseline,
        bool inspect, out ReliefLayerDecision decision)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        // Starts from the baseline with ProcessSlot 0, meaning no advanced entry applies. The
        // angle advances per zero-based layer; for example, Angle0 10 and increment 5 give 25 at
        // index 3.
        decision = new ReliefLayerDecision(0, true, baseline.ContourEnabled, true, baseline.FillPattern,
            baseline.HatchMm,
            baseline.Angle0Deg + sourceIndex0 * baseline.AngleIncDeg, baseline.AutoConnectMm, baseline.MarkSpeed);
        if (sourceIndex0 < 0) { return false; }
        if (IsLegacy) { return true; }
        if (!inspect && !_Ranges.Any(row => row.Enabled && Matches(sourceIndex0, row.StartLayer, row.EndLayer, row.Interval)))
        {
            return false;
        }

        // The winner is the highest creation order, not the latest list position.
        int best = -1;
        for (int i = 0; i < _Advanced.Count; i++)
        {
            var entry = _Advanced[i];
            if (!Matches(sourceIndex0, entry.StartLayer, entry.EndLayer, entry.Interval)) { continue; }
            if (best < 0 || entry.CreationOrder > _Advanced[best].CreationOrder) { best = i; }
        }
        if (best < 0) { return true; }

        var selected = _Advanced[best];
        // The slot is the entry's one-based list position, with 0 left for the baseline.
        decision = decision with { ProcessSlot = best + 1 };
        if (selected.OverrideFill)
        {
            decision = decision with
            {
                FillEnabled = selected.Parameters.Fill,
                ContourEnabled = selected.Parameters.Outline,
                FillFirst = selected.Parameters.FillFirst,
                FillPattern = selected.FillPattern, HatchMm = selected.HatchMm,
                AutoConnectMm = selected.AutoConnectMm
            };
        }
        if (selected.ProgressiveFill)
        {
            // Because the entry matched, the subtraction is a non-negative multiple of Interval.
            // For example, StartLayer 3 and Interval 2 at index 6 give (7 - 3) / 2 = 2 steps from
            // StartAngleDeg.
            decision = decision with
            {
                AngleDeg = selected.StartAngleDeg +
                    ((sourceIndex0 + 1 - selected.StartLayer) / selected.Interval) * selected.AngleIncrementDeg
            };
        }
        if ((selected.Parameters.Overrides & ObjectProcessField.Speed) != 0)
        {
            decision = decision with { MarkSpeed = selected.Parameters.Speed };
        }
        // A layer whose fill and contour are both disabled reports false, although decision still
        // carries the resolved values.
        return decision.FillEnabled || decision.ContourEnabled;
    }

    /// <summary>
    /// The counter is compared too, so two programs with the same entries but different next orders
    /// are unequal; entries are compared through their own Equals.
    /// </summary>
    public bool Equals(ReliefProcessingProgram? other) => ReferenceEquals(this, other) ||
        (other != null && IsLegacy == other.IsLegacy && _NextCreationOrder == other._NextCreationOrder &&
        _Ranges.SequenceEqual(other._Ranges) && _Advanced.SequenceEqual(other._Advanced));
    public override bool Equals(object? other) => Equals(other as ReliefProcessingProgram);
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(IsLegacy); hash.Add(_NextCreationOrder);
        foreach (var range in _Ranges) { hash.Add(range); }
        foreach (var entry in _Advanced) { hash.Add(entry); }
        return hash.ToHashCode();
    }

    /// <summary>
    /// Writes version 1, the only version FromStorageString accepts.
    /// </summary>
    internal string ToStorageString() => JsonSerializer.Serialize(new Storage
    {
        Version = 1,
        Legacy = IsLegacy,
        NextCreationOrder = _NextCreationOrder,
        Ranges = _Ranges.ToArray(),
        Advanced = _Advanced.ToArray()
    }, StorageOptions);

    /// <summary>
    /// Malformed JSON throws from JsonSerializer; structural and validation failures are reported
    /// as InvalidDataException.
    /// </summary>
    internal static ReliefProcessingProgram FromStorageString(string text)
    {
        var storage = JsonSerializer.Deserialize<Storage>(text, StorageOptions);
        if (storage == null || storage.Version != 1 || storage.Ranges == null || storage.Advanced == null)
        {
            throw new InvalidDataException("Unsupported or missing relief processing program.");
        }
        try
        {
            return new ReliefProcessingProgram(storage.Legacy, storage.Ranges, storage.Advanced,
                storage.NextCreationOrder);
        }
        catch (ArgumentException ex)
        {
            // The constructor's ArgumentException is wrapped so that loaders deal with a single
            // data error type.
            throw new InvalidDataException("The relief processing program is invalid.", ex);
        }
    }

    private sealed class Storage
    {
        public int Version { get; set; }
        public bool Legacy { get; set; }
        public long NextCreationOrder { get; set; }
        public ReliefProcessingRange[]? Ranges { get; set; }
        public ReliefAdvancedParameters[]? Advanced { get; set; }
    }
    /// <summary>
    /// Named literals let unflagged NaN or infinite process values, which validation permits,
    /// round-trip through storage.
    /// </summary>
    private static readonly JsonSerializerOptions StorageOptions = new()
    {
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };
    /// <summary>
    /// Shared legacy instance with no entries and a counter of 1; GetRuns and TryResolve treat it
    /// as processing every layer with the baseline.
    /// </summary>
    public static ReliefProcessingProgram Legacy { get; } =
        new(true, Array.Empty<ReliefProcessingRange>(), Array.Empty<ReliefAdvancedParameters>(), 1);
}
