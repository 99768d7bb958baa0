namespace TELVIBEX.Laser.Protocol.V3;

/// <summary>Configuration for the streaming starvation guard.</summary>
internal sealed class V3StreamingDeliveryGuardSettings
{
    /// <summary>Default target lead after a refill.</summary>
    public const double DefaultTargetLeadMilliseconds = 40.0;

    /// <summary>Default per-action refill ceiling.</summary>
    public const double DefaultMaxRefillMilliseconds = 60.0;

    /// <summary>Default maximum number of refill actions.</summary>
    public const int DefaultMaxRefillCount = 8;

    /// <summary>
    /// Production refill trigger: a refill is planned once the lead drops
    /// below this value.
    /// </summary>
    public const double ProductionRefillTriggerLeadMilliseconds = 60.0;
    /// <summary>
    /// Production target lead after a refill action.
    /// </summary>
    public const double ProductionTargetLeadMilliseconds = 85.0;
    /// <summary>
    /// Production per-action ceiling.
    /// </summary>
    public const double ProductionMaxRefillMilliseconds = 90.0;
    /// <summary>
    /// No refill-count ceiling. Adaptive duration and the
    /// original-output-duration credit remain the hard guard against endless
    /// refill.
    /// </summary>
    public const int ProductionAdaptiveMaxRefillCount = int.MaxValue;
    /// <summary>
    /// Non-adaptive cap for injected-schedule tests and conservative callers.
    /// Live flight uses the adaptive 500 ms + 20% original FPGA-cycle limit
    /// below.
    /// </summary>
    public const double ProductionMaxTotalRefillMilliseconds = 500.0;
    /// <summary>
    /// Share of the original rendered FPGA-cycle duration added to the
    /// 500 ms base budget.
    /// </summary>
    public const double ProductionOriginalDurationCreditRatio = 0.2;

    /// <summary>
    /// Legacy non-adaptive total hijack budget. Production flight uses
    /// adaptive scaling to published FPGA execution cycles.
    /// </summary>
    public const double DefaultMaxTotalRefillMilliseconds = 500.0;

    public bool Enabled { get; }
    public double TargetLeadMilliseconds { get; }
    public double RefillTriggerLeadMilliseconds { get; }
    public double MaxRefillMilliseconds { get; }
    public int MaxRefillCount { get; }
    public double MaxTotalRefillMilliseconds { get; }
    /// <summary>
    /// Lead required at a transition, where points resume after the board went idle (a
    /// certified idle restart or queued I/O); NaN at construction makes it equal the trigger.
    /// </summary>
    public double TransitionGuardLeadMilliseconds { get; }

    public V3StreamingDeliveryGuardSettings(
        bool enabled = true,
        double targetLeadMilliseconds = DefaultTargetLeadMilliseconds,
        double refillTriggerLeadMilliseconds = double.NaN,
        double maxRefillMilliseconds = DefaultMaxRefillMilliseconds,
        int maxRefillCount = DefaultMaxRefillCount,
        double maxTotalRefillMilliseconds = DefaultMaxTotalRefillMilliseconds,
        double transitionGuardLeadMilliseconds = double.NaN)
    {
        ValidateFinitePositive(targetLeadMilliseconds, nameof(targetLeadMilliseconds));
        // NaN makes the trigger equal the target, so a refill is planned as soon as lead drops
        // below target.
        double trigger = double.IsNaN(refillTriggerLeadMilliseconds)
            ? targetLeadMilliseconds
            : refillTriggerLeadMilliseconds;
        ValidateFinitePositive(trigger, nameof(refillTriggerLeadMilliseconds));
        // With trigger at or below target, any lead under the trigger leaves a positive deficit,
        // so a triggered refill always requests at least one frame.
        if (trigger > targetLeadMilliseconds)
        {
            throw new ArgumentOutOfRangeException(nameof(refillTriggerLeadMilliseconds));
        }
        ValidateFinitePositive(maxRefillMilliseconds, nameof(maxRefillMilliseconds));
        ValidateFinitePositive(maxTotalRefillMilliseconds, nameof(maxTotalRefillMilliseconds));
        if (maxRefillCount <= 0) throw new ArgumentOutOfRangeException(nameof(maxRefillCount));
        Enabled = enabled;
        TargetLeadMilliseconds = targetLeadMilliseconds;
        RefillTriggerLeadMilliseconds = trigger;
        MaxRefillMilliseconds = maxRefillMilliseconds;
        MaxRefillCount = maxRefillCount;
        MaxTotalRefillMilliseconds = maxTotalRefillMilliseconds;
        double transition = double.IsNaN(transitionGuardLeadMilliseconds)
            ? trigger
            : transitionGuardLeadMilliseconds;
        ValidateFinitePositive(transition, nameof(transitionGuardLeadMilliseconds));
        TransitionGuardLeadMilliseconds = transition;
    }

    private static void ValidateFinitePositive(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value <= 0.0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }

    /// <summary>
    /// The trigger equals the target: refill below 40 ms of lead, up to 60 ms per action, 8 actions
    /// and 500 ms in total.
    /// </summary>
    public static V3StreamingDeliveryGuardSettings Default { get; } = new(
        enabled: true,
        targetLeadMilliseconds: DefaultTargetLeadMilliseconds,
        refillTriggerLeadMilliseconds: double.NaN,
        maxRefillMilliseconds: DefaultMaxRefillMilliseconds,
        maxRefillCount: DefaultMaxRefillCount,
        maxTotalRefillMilliseconds: DefaultMaxTotalRefillMilliseconds);
}

/// <summary>
/// Terminal-point completion ledger for exact ACK cursors. Every generated
/// point contributes its effective HOLD cycles.
/// </summary>
internal sealed class V3OutstandingCycleLedger
{
    private const int DefaultInitialCapacity = 256;
    /// <summary>
    /// Ring buffer of per-point effective cycles, with the oldest outstanding point at _head.
    /// CompletedPointCount + OutstandingPointCount always equals SubmittedPointCount.
    /// </summary>
    private long[] _cycles;
    private int _head;
    private int _count;
    private long _completedPointCount;
    private long _submittedPointCount;
    private long _outstandingCycles;

    public V3OutstandingCycleLedger(int initialCapacity = DefaultInitialCapacity)
    {
        if (initialCapacity < 0) throw new ArgumentOutOfRangeException(nameof(initialCapacity));
        _cycles = initialCapacity == 0 ? Array.Empty<long>() : new long[initialCapacity];
    }

    public long CompletedPointCount => _completedPointCount;
    public long SubmittedPointCount => _submittedPointCount;
    public int OutstandingPointCount => _count;
    public long OutstandingCycles => _outstandingCycles;
    internal int Capacity => _cycles.Length;

    public void Append(long startIndex, ReadOnlySpan<long> physicalCycles)
    {
        if (startIndex < 0) throw new ArgumentOutOfRangeException(nameof(startIndex));
        // Points must arrive in submission order with no gap or overlap, so the start must equal
        // the count already submitted.
        if (startIndex != _submittedPointCount)
        {
            throw new InvalidOperationException(
                $"Outstanding-cycle append is not contiguous: expected " +
                $"start {_submittedPointCount}, received {startIndex}.");
        }

        // Every value is validated and every sum is computed with checked arithmetic before any
        // field changes, so a throw leaves the ledger untouched.
        long appended = 0;
        for (int i = 0; i < physicalCycles.Length; i++)
        {
            long cycles = physicalCycles[i];
            if (cycles <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(physicalCycles),
                    $"Effective FPGA cycles must be positive; point offset {i} has {cycles}.");
            }
            appended = checked(appended + cycles);
        }

        long nextSubmitted = checked(startIndex + physicalCycles.Length);
        int nextCount = checked(_count + physicalCycles.Length);
        long nextOutstanding = checked(_outstandingCycles + appended);
        // An empty span is still checked for contiguity but changes nothing.
        if (physicalCycles.Length == 0) return;
        EnsureCapacity(nextCount);
        // Writes wrap at the array end. Example: capacity 8, head 6 and count 1 give destination
        // 7, and appending 3 values puts 1 at slot 7 and 2 at slots 0 and 1.
        int destination = (int)(((long)_head + _count) % _cycles.Length);
        int firstSegment = Math.Min(physicalCycles.Length, _cycles.Length - destination);
        physicalCycles[..firstSegment].CopyTo(_cycles.AsSpan(destination, firstSegment));
        if (firstSegment < physicalCycles.Length)
        {
            physicalCycles[firstSegment..].CopyTo(_cycles.AsSpan(0, physicalCycles.Length - firstSegment));
        }
        _count = nextCount;
        _submittedPointCount = nextSubmitted;
        _outstandingCycles = nextOutstanding;
    }

    public bool TryAdvanceTo(long completedPointCount, out long outstandingCycles)
    {
        outstandingCycles = _outstandingCycles;
        // A cursor that moves backwards or past what was submitted is rejected with no state
        // change. The out value is still the current outstanding total.
        if (completedPointCount < _completedPointCount || completedPointCount > _submittedPointCount)
        {
            return false;
        }
        long advanced = completedPointCount - _completedPointCount;
        if (advanced == 0) return true;
        if (advanced > _count)
        {
            throw new InvalidOperationException(
                "Outstanding-cycle ledger state is inconsistent with its point counters.");
        }

        int removed = checked((int)advanced);
        long removedCycles = 0;
        for (int i = 0; i < removed; i++)
        {
            removedCycles = checked(removedCycles + _cycles[(_head + i) % _cycles.Length]);
        }
        long remaining = checked(_outstandingCycles - removedCycles);
        int firstSegment = Math.Min(removed, _cycles.Length - _head);
        // Consumed slots are zeroed, wrapping the same way as the write path.
        Array.Clear(_cycles, _head, firstSegment);
        if (firstSegment < removed) Array.Clear(_cycles, 0, removed - firstSegment);
        _count -= removed;
        _completedPointCount = completedPointCount;
        _outstandingCycles = remaining;
        // An empty ring restarts at slot 0, so the next append fills from the start.
        _head = _count == 0 ? 0 : (int)(((long)_head + removed) % _cycles.Length);
        outstandingCycles = remaining;
        return true;
    }

    private void EnsureCapacity(int requiredCapacity)
    {
        if (requiredCapacity <= _cycles.Length) return;
        // Grows by doubling, starting at 256 for a zero-capacity ledger. For example, 256 needing
        // 300 becomes 512. Near int.MaxValue it stops at int.MaxValue.
        int nextCapacity = _cycles.Length == 0 ? DefaultInitialCapacity : _cycles.Length;
        while (nextCapacity < requiredCapacity)
        {
            if (nextCapacity > int.MaxValue / 2)
            {
                nextCapacity = int.MaxValue;
                break;
            }
            nextCapacity *= 2;
        }
        if (nextCapacity < requiredCapacity)
        {
            throw new OverflowException("Outstanding-cycle ledger capacity overflowed.");
        }

        var expanded = new long[nextCapacity];
        if (_count > 0)
        {
            // Copies the wrapped contents oldest-first, so the new array starts at head 0.
            int firstSegment = Math.Min(_count, _cycles.Length - _head);
            _cycles.AsSpan(_head, firstSegment).CopyTo(expanded);
            if (firstSegment < _count) _cycles.AsSpan(0, _count - firstSegment).CopyTo(expanded.AsSpan(firstSegment));
        }
        _cycles = expanded;
        _head = 0;
    }
}

/// <summary>Immutable frame-aligned refill plan produced by the delivery guard.</summary>
internal sealed class V3StreamingDeliveryGuardPlan
{
    private static readonly ushort[] NoHolds = Array.Empty<ushort>();
    private readonly ushort[] _productionHoldCycles;
    private readonly ushort[] _shamHoldCycles;

    internal V3StreamingDeliveryGuardPlan(
        double leadBeforeMilliseconds,
        long requestedPhysicalCycles,
        long plannedPhysicalCycles,
        ushort[] productionHoldCycles,
        ushort[] shamHoldCycles)
    {
        LeadBeforeMilliseconds = leadBeforeMilliseconds;
        RequestedPhysicalCycles = requestedPhysicalCycles;
        PlannedPhysicalCycles = plannedPhysicalCycles;
        _productionHoldCycles = productionHoldCycles ?? NoHolds;
        _shamHoldCycles = shamHoldCycles ?? NoHolds;
    }

    public double LeadBeforeMilliseconds { get; }
    /// <summary>
    /// For example, a lead of 20 ms with 3_120_000 planned cycles gives 20 + 65 = 85 ms.
    /// </summary>
    public double LeadAfterMilliseconds =>
        LeadBeforeMilliseconds + V3StreamingDeliveryGuard.CyclesToMilliseconds(
            PlannedPhysicalCycles);
    public long RequestedPhysicalCycles { get; }
    public long PlannedPhysicalCycles { get; }
    /// <summary>
    /// Each sham point is one 500-cycle frame. For example, 48 sham points take 24_000 cycles, or
    /// 0.5 ms.
    /// </summary>
    public long ShamPhysicalCycles => checked((long)_shamHoldCycles.Length * 500L);
    public bool HasRefill => _productionHoldCycles.Length != 0;
    /// <summary>
    /// Also true when nothing was planned because the remaining budget was under one frame.
    /// </summary>
    public bool WasLimited => PlannedPhysicalCycles < RequestedPhysicalCycles;
    public int PointCount => _productionHoldCycles.Length;

    public IReadOnlyList<ushort> ProductionHoldCycles => _productionHoldCycles;
    public IReadOnlyList<ushort> ShamHoldCycles => _shamHoldCycles;

    public IReadOnlyList<ushort> GetHoldCycles(bool sham) =>
        sham ? ShamHoldCycles : ProductionHoldCycles;
}

/// <summary>
/// Pure decision logic for the streaming transport's last-resort safety guard.
/// The caller passes actual physical HOLD submissions and real monotonic time;
/// fixed wall-clock pacing is not inferred here.
/// </summary>
internal sealed class V3StreamingDeliveryGuard
{
    /// <summary>
    /// At 48_000 cycles per ms, one 500-cycle frame lasts 0.5 ms.
    /// </summary>
    public const int FpgaClockCyclesPerMillisecond = 48_000;
    public const int FpgaFrameCycles = 500;
    /// <summary>
    /// A whole number of frames (131) that fits in a ushort, so splitting a frame-aligned total by
    /// it leaves a frame-aligned remainder.
    /// </summary>
    public const ushort PreferredRefillHoldCycles = 65_500;

    private readonly V3StreamingDeliveryGuardSettings _settings;
    private int _refillCount;
    private long _totalRefillPhysicalCycles;

    public V3StreamingDeliveryGuard(V3StreamingDeliveryGuardSettings? settings = null)
    {
        _settings = settings ?? V3StreamingDeliveryGuardSettings.Default;
    }

    public int RefillCount => _refillCount;
    public long TotalRefillPhysicalCycles => _totalRefillPhysicalCycles;
    public double TotalRefillMilliseconds => CyclesToMilliseconds(_totalRefillPhysicalCycles);
    public bool BudgetExhausted => IsBudgetExhausted(_settings.MaxTotalRefillMilliseconds);

    /// <summary>
    /// Returns whether the refill-count or hijack-time budget threshold has
    /// been crossed, i.e. less than one frame of budget remains.
    /// </summary>
    /// <param name="maximumTotalRefillMilliseconds">
    /// Adaptive hard limit in milliseconds, capped by the configured total
    /// limit and floored to a whole 0.5 ms frame multiple. NaN uses the
    /// configured limit; other non-finite or non-positive values throw.
    /// </param>
    public bool IsBudgetExhausted(double maximumTotalRefillMilliseconds)
    {
        double effectiveLimitMilliseconds =
            EffectiveTotalLimitMilliseconds(maximumTotalRefillMilliseconds);
        // Under one frame of remaining budget counts as exhausted, because no refill action can be
        // shorter than one frame.
        long guardCeilingCycles = MillisecondsToFloorFrameCycles(effectiveLimitMilliseconds);
        return _refillCount >= _settings.MaxRefillCount ||
               guardCeilingCycles - _totalRefillPhysicalCycles < FpgaFrameCycles;
    }

    /// <summary>
    /// Computes the clock lead as physical-cycle time minus real elapsed time.
    /// Positive values indicate the physical schedule is ahead; negative values
    /// indicate it has fallen behind the host's monotonic clock.
    /// </summary>
    public static double ComputeLeadMilliseconds(
        long submittedPhysicalCycles,
        double elapsedMilliseconds)
    {
        if (submittedPhysicalCycles < 0) throw new ArgumentOutOfRangeException(nameof(submittedPhysicalCycles));
        if (!double.IsFinite(elapsedMilliseconds) || elapsedMilliseconds < 0)
            throw new ArgumentOutOfRangeException(nameof(elapsedMilliseconds));
        // For example, 4_800_000 cycles are 100 ms, so after 70 ms have elapsed the lead is 30 ms.
        return CyclesToMilliseconds(submittedPhysicalCycles) - elapsedMilliseconds;
    }

    /// <summary>
    /// Computes the schedule time actually occupied by one HOLD value after the
    /// transport's frame-aligned policy: 0..500 submit as 500 cycles and
    /// 501..1000 submit as 1000.
    /// </summary>
    public static long ComputeEffectivePhysicalCycles(ushort holdCycles)
    {
        // A zero HOLD still occupies one frame, and values round up to whole frames: 500 gives
        // 500, 501 gives 1000, and 65_535 gives 66_000.
        long frames = Math.Max(1L, (holdCycles + FpgaFrameCycles - 1) / FpgaFrameCycles);
        return checked(frames * FpgaFrameCycles);
    }

    public static long ComputeEffectivePhysicalCycles(IReadOnlyList<ushort> holdCycles)
    {
        if (holdCycles == null) throw new ArgumentNullException(nameof(holdCycles));
        long total = 0;
        for (int i = 0; i < holdCycles.Count; i++)
        {
            total = checked(total + ComputeEffectivePhysicalCycles(holdCycles[i]));
        }
        return total;
    }

    public static double CyclesToMilliseconds(long physicalCycles)
    {
        return physicalCycles / (double)FpgaClockCyclesPerMillisecond;
    }

    /// <summary>
    /// Computes the adaptive total-refill hard limit in the same millisecond
    /// unit as current stream lead. The 500 ms base cap is added to 20% of the
    /// original (non-refill) FPGA-cycle duration.
    /// </summary>
    public static double ComputeProductionAdaptiveTotalLimitMilliseconds(
        long submittedPhysicalCycles,
        long refillPhysicalCycles)
    {
        if (submittedPhysicalCycles < 0) throw new ArgumentOutOfRangeException(nameof(submittedPhysicalCycles));
        if (refillPhysicalCycles < 0) throw new ArgumentOutOfRangeException(nameof(refillPhysicalCycles));
        // Only non-refill cycles earn credit, and the credit is zero if refill exceeds the
        // submitted count. Example: 48_000_000 submitted (1000 ms) with 4_800_000 refill (100 ms)
        // leaves 900 ms original, for a 180 ms credit and a 680 ms limit. The guard then uses the
        // lower of this and the configured total.
        long originalPhysicalCycles = submittedPhysicalCycles > refillPhysicalCycles
            ? submittedPhysicalCycles - refillPhysicalCycles
            : 0;
        double originalExtensionMilliseconds =
            CyclesToMilliseconds(originalPhysicalCycles) *
            V3StreamingDeliveryGuardSettings.ProductionOriginalDurationCreditRatio;
        return V3StreamingDeliveryGuardSettings.ProductionMaxTotalRefillMilliseconds +
            originalExtensionMilliseconds;
    }

    /// <summary>
    /// Determines and accounts for at most one frame-aligned refill action.
    /// The deficit to the target lead is rounded up to whole frames and capped
    /// by the per-action ceiling and the remaining total budget. A lead at or
    /// above the trigger, an exhausted refill count, or a plan shorter than one
    /// frame consumes neither a refill count nor hijack-time budget.
    /// Sham hold cycles are ordinary 500-cycle points.
    /// </summary>
    public V3StreamingDeliveryGuardPlan PlanRefill(
        long submittedPhysicalCycles,
        double elapsedMilliseconds,
        double maximumTotalRefillMilliseconds = double.NaN)
    {
        double leadBefore = ComputeLeadMilliseconds(submittedPhysicalCycles, elapsedMilliseconds);
        // Only the count is checked here. An exhausted time budget shows up below as a plan with
        // zero planned cycles.
        if (!_settings.Enabled || leadBefore >= _settings.RefillTriggerLeadMilliseconds ||
            _refillCount >= _settings.MaxRefillCount)
        {
            return EmptyPlan(leadBefore);
        }

        // A negative lead, with the schedule behind, enlarges the deficit, and the per-action
        // ceiling then caps it. With production settings (trigger 60, target 85, ceiling 90, total
        // 500), a lead of 20 ms asks for 65 ms: 6_240 frames, or 3_120_000 cycles. The ceiling of
        // 4_320_000 and the budget of 24_000_000 leave it unchanged.
        long requested = MillisecondsToCeilingFrameCycles(
            _settings.TargetLeadMilliseconds - leadBefore);
        long actionCeiling = MillisecondsToFloorFrameCycles(_settings.MaxRefillMilliseconds);
        long guardCeiling = MillisecondsToFloorFrameCycles(
            EffectiveTotalLimitMilliseconds(maximumTotalRefillMilliseconds));
        // The limit is supplied per call and may be lower than on earlier calls, so the total
        // already used can exceed the ceiling. The remaining budget is therefore clamped at zero.
        long remainingBudget = Math.Max(0, guardCeiling - _totalRefillPhysicalCycles);
        long planned = Math.Min(requested, Math.Min(actionCeiling, remainingBudget));
        // This plan keeps the requested value, so WasLimited reports it, but it uses no refill
        // count or budget.
        if (planned < FpgaFrameCycles)
        {
            return new V3StreamingDeliveryGuardPlan(
                leadBefore,
                requested,
                plannedPhysicalCycles: 0,
                Array.Empty<ushort>(),
                Array.Empty<ushort>());
        }

        // For example, 3_120_000 cycles split into 47 holds of 65_500 plus a final 41_500, giving
        // 48 points.
        ushort[] production = SplitFrameAlignedCycles(planned);
        // One sham point per production point, each one frame, so both variants have the same
        // point count.
        ushort[] sham = new ushort[production.Length];
        Array.Fill(sham, (ushort)FpgaFrameCycles);
        _refillCount++;
        _totalRefillPhysicalCycles = checked(_totalRefillPhysicalCycles + planned);
        return new V3StreamingDeliveryGuardPlan(
            leadBefore,
            requested,
            planned,
            production,
            sham);
    }

    private double EffectiveTotalLimitMilliseconds(double requestedLimit)
    {
        // NaN selects the configured total. A finite value can only lower it, never raise it.
        if (double.IsNaN(requestedLimit))
        {
            return _settings.MaxTotalRefillMilliseconds;
        }
        if (!double.IsFinite(requestedLimit) || requestedLimit <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(requestedLimit));
        }
        return Math.Min(requestedLimit, _settings.MaxTotalRefillMilliseconds);
    }

    private static long MillisecondsToCeilingFrameCycles(double milliseconds)
    {
        double frames = Math.Ceiling(
            milliseconds * FpgaClockCyclesPerMillisecond / FpgaFrameCycles);
        // Saturates at the largest multiple of 500 that fits in a long (18_446_744_073_709_551
        // frames), so very large or infinite inputs do not overflow the checked multiply.
        if (frames >= 18_446_744_073_709_551.0) return 9_223_372_036_854_775_500L;
        return checked((long)frames * FpgaFrameCycles);
    }

    private static long MillisecondsToFloorFrameCycles(double milliseconds)
    {
        double frames = Math.Floor(
            milliseconds * FpgaClockCyclesPerMillisecond / FpgaFrameCycles);
        if (frames >= 18_446_744_073_709_551.0) return 9_223_372_036_854_775_500L;
        return checked((long)frames * FpgaFrameCycles);
    }

    private static V3StreamingDeliveryGuardPlan EmptyPlan(double leadBefore) =>
        new(leadBefore, 0, 0, Array.Empty<ushort>(), Array.Empty<ushort>());

    private static ushort[] SplitFrameAlignedCycles(long physicalCycles)
    {
        // Totals from the frame-rounding helpers are always multiples of 500.
        if (physicalCycles <= 0 || physicalCycles % FpgaFrameCycles != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(physicalCycles));
        }

        long full = physicalCycles / PreferredRefillHoldCycles;
        long remainder = physicalCycles % PreferredRefillHoldCycles;
        long count = full + (remainder != 0 ? 1 : 0);
        if (count > int.MaxValue) throw new ArgumentOutOfRangeException(nameof(physicalCycles));
        var values = new ushort[(int)count];
        for (int i = 0; i < full; i++) values[i] = PreferredRefillHoldCycles;
        if (remainder != 0)
        {
            values[values.Length - 1] = checked((ushort)remainder);
        }
        return values;
    }
}
