/*
 * Wraps the selected Relief Z driver behind a small interface, so that a move can be refused when
 * the mechanical Z state changed after it was last observed. Reading MotionRevision on the adapter
 * records a snapshot of the host runtime and both revision counters.
 * MoveFromConfirmedPositionAsync then commands the step through that same runtime only while the
 * snapshot still matches. The record, applied and key types carry the registered surface reference
 * and the job settings for callers to compare.
 */
using TELVIBEX.Core.ExtensionAxis;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>Test seam around the existing selected Relief Z driver/runtime.</summary>
internal interface IReliefSurfaceFocusZAxis
{
    object Identity { get; }
    bool CanConvert { get; }
    double PositionMm { get; }
    long MotionRevision { get; }
    double? MinPositionMm { get; }
    double? MaxPositionMm { get; }
    Task MoveByMmAsync(double deltaMm, CancellationToken ct);

    /// <summary>
    /// By default, refreshing does nothing and completes at once.
    /// </summary>
    Task RefreshPositionAsync(CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// The default ignores expectedPositionMm and falls back to a plain relative move, so
    /// implementers that only supply MoveByMmAsync get no confirmed-position check.
    /// </summary>
    Task MoveFromConfirmedPositionAsync(
        double expectedPositionMm,
        double deltaMm,
        CancellationToken ct)
        => MoveByMmAsync(deltaMm, ct);
}

internal sealed class ReliefZAxisSurfaceFocusAdapter : IReliefSurfaceFocusZAxis
{
    private readonly ReliefZAxisDriver _driver;

    // Recorded when MotionRevision is read. The later movement call verifies
    // this exact runtime instance and both revisions before commanding its
    // next step.
    private IReliefMechanicalStageRuntime? _observedRuntime;
    private long _observedRuntimeRevision;
    private long _observedDriverRevision;

    public ReliefZAxisSurfaceFocusAdapter(ReliefZAxisDriver driver)
    {
        _driver = driver ?? throw new ArgumentNullException(nameof(driver));
    }

    public object Identity => _driver;

    /// <summary>
    /// All six conditions must hold: CC3D in use, connected, convertible, mechanical Z and limits
    /// enabled in the config, and a finite current position.
    /// </summary>
    public bool CanConvert =>
        _driver.UsesCc3d &&
        _driver.IsConnected &&
        _driver.CanConvert &&
        _driver.Config.Cc3dMechanicalZEnabled &&
        _driver.Config.LimitEnabled &&
        double.IsFinite(_driver.PositionMm);

    public double PositionMm => _driver.PositionMm;

    /// <summary>
    /// This getter has side effects and must be read before MoveFromConfirmedPositionAsync. Without
    /// a prior read, _observedRuntime stays null and the move throws.
    /// </summary>
    public long MotionRevision
    {
        get
        {
            _observedRuntime = ReliefMechanicalStageHost.Current;
            // With no host runtime, the runtime revision is recorded as 0.
            _observedRuntimeRevision = _observedRuntime?.MotionRevision ?? 0;
            _observedDriverRevision = _driver.MotionRevision;
            return _observedDriverRevision;
        }
    }

    public double? MinPositionMm => Limits().Minimum;
    public double? MaxPositionMm => Limits().Maximum;

    /// <summary>
    /// Both limits are returned or neither. A null config, a non-finite bound or min not strictly
    /// below max gives (null, null); for example, 5 and 5 yields no limits.
    /// </summary>
    private (double? Minimum, double? Maximum) Limits()
    {
        ExtensionAxisConfig? config = _driver.Config;
        if (config is null)
        {
            return (null, null);
        }

        double minimum = config.MinCoord;
        double maximum = config.MaxCoord;
        if (!double.IsFinite(minimum) ||
            !double.IsFinite(maximum) ||
            !(minimum < maximum))
        {
            return (null, null);
        }

        return (minimum, maximum);
    }

    public Task MoveByMmAsync(double deltaMm, CancellationToken ct)
    {
        return _driver.MoveByMmAsync(deltaMm, ct);
    }

    public async Task RefreshPositionAsync(CancellationToken ct)
    {
        await _driver.RefreshPositionAsync(ct);
    }

    public Task MoveFromConfirmedPositionAsync(
        double expectedPositionMm,
        double deltaMm,
        CancellationToken ct)
    {
        IReliefMechanicalStageRuntime? current = ReliefMechanicalStageHost.Current;
        // The runtime must be the same instance, not just an equal one, and neither counter may
        // have advanced since the snapshot.
        if (current is null ||
            !ReferenceEquals(current, _observedRuntime) ||
            current.MotionRevision != _observedRuntimeRevision ||
            _driver.MotionRevision != _observedDriverRevision)
        {
            throw new InvalidOperationException(
                "The recorded CC3D mechanical Z state changed.");
        }

        // The recorded runtime revision is passed on as well, so the runtime can check it once
        // more.
        return current.MoveFromConfirmedPositionMmAsync(
            _driver.Config,
            expectedPositionMm,
            deltaMm,
            _observedRuntimeRevision,
            ct);
    }
}

internal sealed class CrystalSurfaceFocusRecord
{
    internal CrystalSurfaceFocusRecord(
        object axisIdentity,
        double surfaceZMm,
        long revision,
        double crystalSizeXMm,
        double crystalSizeYMm,
        double crystalSizeZMm)
    {
        AxisIdentity = axisIdentity;
        SurfaceZMm = surfaceZMm;
        // The expected position starts at the surface Z itself, and CommandedOffsetMm starts at 0.
        ExpectedZMm = surfaceZMm;
        ExpectedRevision = revision;
        CrystalSizeXMm = crystalSizeXMm;
        CrystalSizeYMm = crystalSizeYMm;
        CrystalSizeZMm = crystalSizeZMm;
    }

    public object AxisIdentity { get; }
    public double SurfaceZMm { get; }
    public double CrystalSizeXMm { get; }
    public double CrystalSizeYMm { get; }
    public double CrystalSizeZMm { get; }
    public double CommandedOffsetMm { get; internal set; }
    public double ExpectedZMm { get; internal set; }
    public long ExpectedRevision { get; internal set; }
}

internal sealed class CrystalSurfaceFocusApplied
{
    internal CrystalSurfaceFocusApplied(
        CrystalSurfaceFocusPlan plan,
        CrystalSurfaceFocusJobKey key)
    {
        Plan = plan ?? throw new ArgumentNullException(nameof(plan));
        Key = key;
    }

    public CrystalSurfaceFocusPlan Plan { get; }
    public CrystalSurfaceFocusJobKey Key { get; }
}

/// <summary>
/// Value equality compares all six fields, with the doubles compared exactly.
/// </summary>
internal readonly record struct CrystalSurfaceFocusJobKey(
    double RefractionIndex,
    bool BottomUp,
    bool MarkAtCurrentZ,
    int MoveEveryNLayers,
    int AnchorLayerIndex,
    double AnchorLayerZMm);
