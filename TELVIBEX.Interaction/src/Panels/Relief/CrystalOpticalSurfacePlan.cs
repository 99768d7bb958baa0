/*
 * Turns a confirmed crystal surface record and the crystal's geometry into calibrated focus
 * heights for each layer, and keeps that result in a session guarded by a lock. RecordSurface
 * checks an operator confirmation, stores it as the record and drops any earlier plan. BuildPlan
 * compares the current identity with the record, then hands the resulting issues to Compute.
 * Compute checks the input and maps each layer's world Z to a calibrated Z: it divides the layer's
 * distance from the crystal top by the refraction index and adds the surface's calibrated height.
 * ValidatePlan accepts only the exact plan object built last, with the same geometry revision. Any
 * identity mismatch clears both the record and the plan.
 */
namespace TELVIBEX.Interaction.Panels.Relief;

public sealed record CrystalOpticalSurfacePlanInput
{
    /// <summary>
    /// The NaN defaults make an input that never sets these bounds fail the finite checks in
    /// Compute.
    /// </summary>
    public double CrystalBottomWorldZMm { get; init; } = double.NaN;

    public double CrystalTopWorldZMm { get; init; } = double.NaN;

    public IReadOnlyList<CrystalOpticalLayerPlane> ActualLayers { get; init; }
        = Array.Empty<CrystalOpticalLayerPlane>();

    public double RefractionIndex { get; init; } = double.NaN;

    /// <summary>
    /// The default of -1 is rejected as InvalidGeometryRevision by Compute, and ValidatePlan
    /// compares this value with the caller's revision.
    /// </summary>
    public long GeometryRevision { get; init; } = -1L;
}

/// <summary>
/// DepthBelowSurfaceMm is the world distance below the crystal top, and CalibratedZMm is the mapped
/// height. OffsetFromReferenceMm is CalibratedZMm minus the record's ReferenceZMm, and
/// RelativeToFirstMm is the world distance from the first supplied layer divided by the refraction
/// index.
/// </summary>
public readonly record struct CrystalOpticalLayerFocus(
    int Index,
    double WorldZMm,
    double DepthBelowSurfaceMm,
    double CalibratedZMm,
    double OffsetFromReferenceMm,
    double RelativeToFirstMm);

public sealed class CrystalOpticalSurfacePlan
{
    /// <summary>
    /// Input may be null when Compute receives none, and the geometry properties then fall back to
    /// NaN and -1. Layers are kept only if the status built from the issues is valid, so an invalid
    /// status also discards the layers that passed every check.
    /// </summary>
    internal CrystalOpticalSurfacePlan(
        CrystalOpticalSurfaceRecord record,
        CrystalOpticalSurfacePlanInput input,
        List<CrystalOpticalLayerFocus> layers,
        List<CrystalOpticalFocusIssue> issues,
        CrystalOpticalLayerFailure? firstLayerFailure = null)
    {
        Record = record;
        FirstLayerFailure = firstLayerFailure;
        CrystalBottomWorldZMm = input?.CrystalBottomWorldZMm ?? double.NaN;
        CrystalTopWorldZMm = input?.CrystalTopWorldZMm ?? double.NaN;
        RefractionIndex = input?.RefractionIndex ?? double.NaN;
        GeometryRevision = input?.GeometryRevision ?? -1L;
        Status = new CrystalOpticalFocusStatus(issues);
        Layers = Array.AsReadOnly(Status.IsValid
            ? layers.ToArray()
            : Array.Empty<CrystalOpticalLayerFocus>());
    }

    public CrystalOpticalSurfaceRecord Record { get; }

    public double CrystalBottomWorldZMm { get; }

    public double CrystalTopWorldZMm { get; }

    public double RefractionIndex { get; }

    public long GeometryRevision { get; }

    public CrystalOpticalFocusStatus Status { get; }

    public CrystalOpticalLayerFailure? FirstLayerFailure { get; }

    public IReadOnlyList<CrystalOpticalFocusIssue> Issues => Status.Issues;

    public bool IsValid => Status.IsValid;

    public IReadOnlyList<CrystalOpticalLayerFocus> Layers { get; }

    /// <summary>
    /// This is the first accepted layer in the order supplied, which is not necessarily the layer
    /// whose Index is 0.
    /// </summary>
    public CrystalOpticalLayerFocus? FirstLayer => IsValid && Layers.Count > 0
        ? Layers[0]
        : null;

    public double FirstLayerCalibratedZMm => FirstLayer?.CalibratedZMm ?? double.NaN;

    /// <summary>
    /// The mapping is the same one Compute uses. With SurfaceCalibratedZMm 10, top 5, world Z 3 and
    /// index 1.5, the result is 10 + (3 - 5) / 1.5 = 8.667. It returns false with NaN for an
    /// invalid plan, a point outside the crystal, or a result outside the record's range.
    /// </summary>
    public bool TryResolveCalibratedHeight(double worldZMm, out double calibratedZMm)
    {
        calibratedZMm = double.NaN;
        if (!IsValid || !InsideCrystal(worldZMm, CrystalBottomWorldZMm, CrystalTopWorldZMm))
            return false;

        double value = Record.SurfaceCalibratedZMm
                       + (worldZMm - CrystalTopWorldZMm) / RefractionIndex;
        if (!double.IsFinite(value)
            || value < Record.MinimumCalibratedZMm
            || value > Record.MaximumCalibratedZMm)
            return false;

        calibratedZMm = value;
        return true;
    }

    /// <summary>
    /// The bounds are strict, so a height exactly at the top or bottom counts as outside, and a NaN
    /// or infinite z is rejected.
    /// </summary>
    internal static bool InsideCrystal(double z, double bottom, double top)
        => double.IsFinite(z) && z > bottom && z < top;

    /// <summary>
    /// The issues list may already hold identity issues from the session. Any issue present before
    /// the layer loop stops all layer computation.
    /// </summary>
    internal static CrystalOpticalSurfacePlan Compute(
        CrystalOpticalSurfaceRecord record,
        CrystalOpticalSurfacePlanInput? input,
        List<CrystalOpticalFocusIssue> issues)
    {
        var layers = new List<CrystalOpticalLayerFocus>();
        // With no input there is nothing to check, so both issues are recorded and the plan
        // carries NaN geometry.
        if (input is null)
        {
            Add(issues, CrystalOpticalFocusIssue.InvalidCrystal);
            Add(issues, CrystalOpticalFocusIssue.NoActualLayers);
            return new CrystalOpticalSurfacePlan(record, input!, layers, issues);
        }

        bool validCrystal = double.IsFinite(input.CrystalBottomWorldZMm)
                            && double.IsFinite(input.CrystalTopWorldZMm)
                            && input.CrystalBottomWorldZMm < input.CrystalTopWorldZMm;
        if (!validCrystal)
            Add(issues, CrystalOpticalFocusIssue.InvalidCrystal);
        if (!double.IsFinite(input.RefractionIndex) || input.RefractionIndex < 1.0)
            Add(issues, CrystalOpticalFocusIssue.InvalidRefractionIndex);
        if (input.GeometryRevision < 0L)
            Add(issues, CrystalOpticalFocusIssue.InvalidGeometryRevision);
        if (input.ActualLayers is null || input.ActualLayers.Count == 0)
            Add(issues, CrystalOpticalFocusIssue.NoActualLayers);
        // This count includes the issues passed in by the caller, not only the ones added above.
        if (issues.Count > 0)
            return new CrystalOpticalSurfacePlan(record, input, layers, issues);

        // The layers are copied in the order given, without sorting, so element 0 is simply the
        // first layer supplied.
        var ordered = new CrystalOpticalLayerPlane[input.ActualLayers.Count];
        for (int i = 0; i < ordered.Length; i++)
            ordered[i] = input.ActualLayers[i];

        // This is taken from the first supplied layer even if that layer later fails a check, and
        // every RelativeToFirstMm is measured from it.
        double absoluteBottom = ordered[0].WorldZMm;
        CrystalOpticalLayerFailure? firstFailure = null;
        // A failing layer does not stop the loop. Each kind of issue is recorded once, and
        // firstFailure keeps only the earliest failing layer.
        for (int i = 0; i < ordered.Length; i++)
        {
            var actual = ordered[i];
            if (actual.Index < 0 || !double.IsFinite(actual.WorldZMm))
            {
                Add(issues, CrystalOpticalFocusIssue.InvalidActualLayer);
                firstFailure ??= new CrystalOpticalLayerFailure(
                    CrystalOpticalFocusIssue.InvalidActualLayer,
                    actual.Index,
                    actual.WorldZMm);
                continue;
            }
            if (!InsideCrystal(actual.WorldZMm, input.CrystalBottomWorldZMm, input.CrystalTopWorldZMm))
            {
                // The first supplied layer gets its own issue, so a caller can tell that the base
                // layer itself lies outside the crystal.
                var issue = i == 0
                    ? CrystalOpticalFocusIssue.FirstLayerOutsideCrystal
                    : CrystalOpticalFocusIssue.LayerOutsideCrystal;
                Add(issues, issue);
                firstFailure ??= new CrystalOpticalLayerFailure(
                    issue,
                    actual.Index,
                    actual.WorldZMm);
                continue;
            }

            // This is positive below the top. Top 5 and layer 3 give a depth of 2.
            double depthBelow = input.CrystalTopWorldZMm - actual.WorldZMm;
            double calibratedZ = record.SurfaceCalibratedZMm
                               + (actual.WorldZMm - input.CrystalTopWorldZMm)
                               / input.RefractionIndex;
            double offset = calibratedZ - record.ReferenceZMm;
            // First layer 1, this layer 3 and index 1.5 give (3 - 1) / 1.5 = 1.333.
            double relativeToFirst = (actual.WorldZMm - absoluteBottom) / input.RefractionIndex;
            // Huge but finite inputs can still overflow to infinity here, so each derived value is
            // checked.
            if (!double.IsFinite(depthBelow) || !double.IsFinite(calibratedZ)
                || !double.IsFinite(offset) || !double.IsFinite(relativeToFirst))
            {
                Add(issues, CrystalOpticalFocusIssue.NonFiniteResult);
                firstFailure ??= new CrystalOpticalLayerFailure(
                    CrystalOpticalFocusIssue.NonFiniteResult,
                    actual.Index,
                    actual.WorldZMm,
                    calibratedZ);
                continue;
            }
            // Both range bounds are inclusive: a value equal to the minimum or maximum is
            // accepted.
            if (calibratedZ < record.MinimumCalibratedZMm
                || calibratedZ > record.MaximumCalibratedZMm)
            {
                Add(issues, CrystalOpticalFocusIssue.HeightOutsideCalibratedRange);
                firstFailure ??= new CrystalOpticalLayerFailure(
                    CrystalOpticalFocusIssue.HeightOutsideCalibratedRange,
                    actual.Index,
                    actual.WorldZMm,
                    calibratedZ);
                continue;
            }
            layers.Add(new CrystalOpticalLayerFocus(
                actual.Index,
                actual.WorldZMm,
                depthBelow,
                calibratedZ,
                offset,
                relativeToFirst));
        }

        // Any issue recorded in the loop makes the status invalid, so the constructor discards
        // even the layers that were added.
        return new CrystalOpticalSurfacePlan(record, input, layers, issues, firstFailure);
    }

    /// <summary>
    /// The check keeps each issue once and preserves the order in which issues first appeared.
    /// </summary>
    internal static void Add(
        List<CrystalOpticalFocusIssue> issues,
        CrystalOpticalFocusIssue issue)
    {
        if (!issues.Contains(issue))
            issues.Add(issue);
    }
}

public sealed class CrystalOpticalSurfaceFocusSession
{
    /// <summary>
    /// Any failed identity check sets this record to null, so RecordSurface must run again before
    /// BuildPlan can succeed.
    /// </summary>
    private CrystalOpticalSurfaceRecord? _record;
    private CrystalOpticalSurfacePlan? _plan;

    public CrystalOpticalSurfaceRecord? Record
    {
        get
        {
            lock (_gate)
                return _record;
        }
    }

    public CrystalOpticalSurfacePlan? Plan
    {
        get
        {
            lock (_gate)
                return _plan;
        }
    }

    public bool HasRecord
    {
        get
        {
            lock (_gate)
                return _record is not null;
        }
    }

    public bool IsPlanValid
    {
        get
        {
            lock (_gate)
                return _plan?.IsValid == true;
        }
    }

    /// <summary>
    /// Every check runs, so the caller sees all problems at once. Any issue leaves no record, and
    /// the plan is always cleared.
    /// </summary>
    public CrystalOpticalFocusStatus RecordSurface(
        CrystalOpticalSurfaceConfirmation confirmation)
    {
        var issues = new List<CrystalOpticalFocusIssue>();
        if (confirmation is null)
        {
            issues.Add(CrystalOpticalFocusIssue.MissingSurfaceConfirmation);
        }
        else
        {
            if (!confirmation.OperatorConfirmed)
                issues.Add(CrystalOpticalFocusIssue.OperatorConfirmationRequired);
            if (!confirmation.CommandCompleted)
                issues.Add(CrystalOpticalFocusIssue.CommandNotCompleted);
            if (confirmation.Identity?.IsValid != true)
                issues.Add(CrystalOpticalFocusIssue.InvalidIdentity);
            if (confirmation.ConfirmedCommandRevision < 0L)
                issues.Add(CrystalOpticalFocusIssue.InvalidCommandRevision);
            if (!double.IsFinite(confirmation.SurfaceCalibratedZMm))
                issues.Add(CrystalOpticalFocusIssue.InvalidSurfaceHeight);
            if (!double.IsFinite(confirmation.ReferenceZMm))
                issues.Add(CrystalOpticalFocusIssue.InvalidReferenceHeight);
            bool validRange = double.IsFinite(confirmation.MinimumCalibratedZMm)
                              && double.IsFinite(confirmation.MaximumCalibratedZMm)
                              && confirmation.MinimumCalibratedZMm < confirmation.MaximumCalibratedZMm;
            if (!validRange)
                issues.Add(CrystalOpticalFocusIssue.InvalidCalibratedRange);
            // The range is compared only when the range is valid and the height is finite, so one
            // bad number does not also raise an out-of-range issue.
            if (validRange
                && double.IsFinite(confirmation.SurfaceCalibratedZMm)
                && (confirmation.SurfaceCalibratedZMm < confirmation.MinimumCalibratedZMm
                    || confirmation.SurfaceCalibratedZMm > confirmation.MaximumCalibratedZMm))
                issues.Add(CrystalOpticalFocusIssue.SurfaceOutsideCalibratedRange);
            if (validRange
                && double.IsFinite(confirmation.ReferenceZMm)
                && (confirmation.ReferenceZMm < confirmation.MinimumCalibratedZMm
                    || confirmation.ReferenceZMm > confirmation.MaximumCalibratedZMm))
                issues.Add(CrystalOpticalFocusIssue.ReferenceOutsideCalibratedRange);
        }

        // The old plan is cleared even on success, because it was computed against the previous
        // record.
        lock (_gate)
        {
            _plan = null;
            _record = issues.Count == 0
                ? new CrystalOpticalSurfaceRecord(confirmation!)
                : null;
        }
        return new CrystalOpticalFocusStatus(issues);
    }

    /// <summary>
    /// Besides reporting issues, this call clears the record and plan when any identity issue is
    /// found.
    /// </summary>
    public CrystalOpticalFocusStatus ValidateIdentity(
        CrystalOpticalFocusIdentity? current)
    {
        lock (_gate)
            return new CrystalOpticalFocusStatus(ValidateIdentityCore(current));
    }

    /// <summary>
    /// _plan is replaced even when the new plan is invalid.
    /// </summary>
    public CrystalOpticalSurfacePlan BuildPlan(
        CrystalOpticalSurfacePlanInput? input,
        CrystalOpticalFocusIdentity? current)
    {
        lock (_gate)
        {
            var issues = ValidateIdentityCore(current);
            // When no record is stored, ValidateIdentityCore has already added an issue, so
            // Compute returns before it reads the record's heights.
            _plan = CrystalOpticalSurfacePlan.Compute(_record!, input, issues);
            return _plan;
        }
    }

    /// <summary>
    /// Reference equality means a plan that is equal in value but came from a different build still
    /// fails. A failure here clears the plan, and it clears the record only if the identity checks
    /// also failed.
    /// </summary>
    public CrystalOpticalFocusStatus ValidatePlan(
        CrystalOpticalSurfacePlan? expected,
        CrystalOpticalFocusIdentity? current,
        long geometryRevision)
    {
        lock (_gate)
        {
            var issues = ValidateIdentityCore(current);
            if (_plan is null || expected is null || !ReferenceEquals(_plan, expected)
                || !_plan.IsValid || geometryRevision < 0L
                || _plan.GeometryRevision != geometryRevision)
            {
                CrystalOpticalSurfacePlan.Add(issues, CrystalOpticalFocusIssue.PlanInputsChanged);
                _plan = null;
            }
            return new CrystalOpticalFocusStatus(issues);
        }
    }

    /// <summary>
    /// This must be called while holding _gate, because it reads and may clear both fields.
    /// </summary>
    private List<CrystalOpticalFocusIssue> ValidateIdentityCore(
        CrystalOpticalFocusIdentity? current)
    {
        var issues = new List<CrystalOpticalFocusIssue>();
        if (_record is null)
            issues.Add(CrystalOpticalFocusIssue.MissingSurfaceConfirmation);
        if (current?.IsValid != true)
            issues.Add(CrystalOpticalFocusIssue.InvalidIdentity);
        if (_record is not null && current?.IsValid == true)
        {
            var confirmed = _record.Identity;
            // Ordinal comparison treats any difference in case or characters in these strings as a
            // change.
            if (!string.Equals(confirmed.CalibrationFingerprint, current.CalibrationFingerprint, StringComparison.Ordinal)
                || !string.Equals(confirmed.BoardSessionId, current.BoardSessionId, StringComparison.Ordinal))
                issues.Add(CrystalOpticalFocusIssue.CalibrationOrBoardChanged);
            if (confirmed.MaterialRevision != current.MaterialRevision)
                issues.Add(CrystalOpticalFocusIssue.MaterialChanged);
            if (confirmed.PlacementRevision != current.PlacementRevision)
                issues.Add(CrystalOpticalFocusIssue.PlacementChanged);
            if (confirmed.ExternalAxisRevision != current.ExternalAxisRevision)
                issues.Add(CrystalOpticalFocusIssue.ExternalAxisChanged);
        }
        // Any issue, including a missing record, drops both the record and the plan.
        if (issues.Count > 0)
        {
            _record = null;
            _plan = null;
        }
        return issues;
    }

    /// <summary>
    /// The record is kept, so BuildPlan can be called again with new input.
    /// </summary>
    public void InvalidatePlan()
    {
        lock (_gate)
            _plan = null;
    }

    public void Clear()
    {
        lock (_gate)
        {
            _record = null;
            _plan = null;
        }
    }

    /// <summary>
    /// This single lock guards _record and _plan, and every public member takes it.
    /// </summary>
    private readonly object _gate = new();
}
