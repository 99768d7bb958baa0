/*
 * Wraps a frozen tiled marking plan as an ordered list of execution steps, one per execution tile.
 * Each step is stamped with the plan's identity, a phase and its position. Callers iterate Steps
 * and hand each step back to GetStepGroups. GetStepGroups first checks that the step came from
 * this very plan, then fetches that tile's pen groups from the frozen geometry.
 */
using TELVIBEX.Core.Laser;

namespace TELVIBEX.Core.Tiling;
public readonly record struct TiledExecutionStepId(Guid PlanIdentity, TiledExecutionPhase Phase, int Ordinal);
public sealed class TiledExecutionStep
{
    public TiledExecutionStepId Id { get; }
    public TiledExecutionPhase Phase => Id.Phase;
    public (int Column, int Row)? AssociatedGridCell { get; }
    public double NominalCenterX { get; } public double NominalCenterY { get; } public double MarkCenterX { get; } public double MarkCenterY { get; } public double TableX { get; } public double TableY { get; } public double RotationDegrees { get; } public TiledMarkingBounds FieldBounds { get; }
    internal TiledExecutionStep(TiledExecutionStepId id, (int,int)? associatedGridCell, double nominalCenterX,
        double nominalCenterY, double markCenterX, double markCenterY, double tableX, double tableY,
        double rotationDegrees, TiledMarkingBounds fieldBounds)
    { Id = id; AssociatedGridCell = associatedGridCell; NominalCenterX = nominalCenterX; NominalCenterY = nominalCenterY; MarkCenterX = markCenterX; MarkCenterY = markCenterY; TableX = tableX; TableY = tableY; RotationDegrees = rotationDegrees; FieldBounds = fieldBounds; }
}
public sealed class TiledExecutionPlan
{
    private readonly TiledMarkingPlan _frozenGeometry;
    private readonly TiledMarkingTile[] _legacyTiles;
    /// <summary>
    /// Assigned before the constructor body runs, so every step built there carries this plan's
    /// identity.
    /// </summary>
    public Guid Identity { get; } = Guid.NewGuid();
    public IReadOnlyList<TiledExecutionStep> Steps { get; }
    public TiledGridDefinition GridDefinition => _frozenGeometry.GridDefinition;
    public long SourcePointCount => _frozenGeometry.SourcePointCount;
    internal TiledExecutionPlan(TiledMarkingPlan frozenGeometry)
    {
        _frozenGeometry = frozenGeometry;
        // The tiles are copied once into an array that step ordinals index into, so this order
        // fixes the step order.
        _legacyTiles = frozenGeometry.ExecutionTiles.ToArray();
        var steps = new List<TiledExecutionStep>(_legacyTiles.Length);
        for (int i = 0; i < _legacyTiles.Length; i++)
        {
            var t = _legacyTiles[i];
            // Every step gets the SplitFragments phase, and its array index as its ordinal.
            steps.Add(new TiledExecutionStep(new TiledExecutionStepId(Identity, TiledExecutionPhase.SplitFragments, i),
                (t.Column, t.Row), t.CenterX, t.CenterY, t.MarkCenterX, t.MarkCenterY, t.TableX, t.TableY,
                t.RotationDegrees, t.FieldBounds));
        }
        Steps = steps.AsReadOnly();
    }
    public List<TELVIBEXPenGroup> GetStepGroups(TiledExecutionStep step, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(step);
        // Identity, phase, ordinal range and reference identity must all match. A step with equal
        // fields but created elsewhere fails the ReferenceEquals test and is rejected.
        if (step.Id.PlanIdentity != Identity || step.Phase != TiledExecutionPhase.SplitFragments
            || step.Id.Ordinal < 0 || step.Id.Ordinal >= Steps.Count || !ReferenceEquals(Steps[step.Id.Ordinal], step))
                throw new ArgumentException("Execution step does not belong to this frozen plan.", nameof(step));
        // The ordinal selects the tile, and the cancellation token is passed through to the
        // geometry lookup.
        return _frozenGeometry.GetTileGroups(_legacyTiles[step.Id.Ordinal], cancellationToken);
    }
}
