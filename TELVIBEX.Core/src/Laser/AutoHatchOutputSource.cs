using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Core.Laser;

/// <summary>
/// One normalized auto-hatch output identity. Individual configurations keep
/// their planning snapshot. Aggregate fills produce one node per exactly emitted
/// hatch but do not own a planning snapshot.
/// </summary>
public sealed class AutoHatchOutputSource
{
    internal EngravingConfig Owner { get; }

    /// <summary>
    /// A deterministic parallel copy of mutable slot amplitude/line settings.
    /// Individual-configuration nodes carry one; aggregate nodes have no owner
    /// because parameters may vary per polygon.
    /// </summary>
    internal EngravingConfig? SlotSnapshot { get; }

    /// <summary>
    /// Whether emitting this output observes and writes the color slot's cycle
    /// cursor.
    /// </summary>
    internal bool Advances { get; }

    internal bool IsAggregate { get; }

    internal AutoHatchOutputSource(EngravingConfig owner, EngravingConfig slotSnapshot)
    {
        Owner = owner;
        SlotSnapshot = slotSnapshot;
        // A null snapshot, or one without auto-rotate enabled, never advances the cycle cursor.
        Advances = slotSnapshot?.HasEnabledAutoRotateHatchAngle == true;
    }

    private AutoHatchOutputSource(EngravingConfig owner)
    {
        Owner = owner;
        // Aggregate nodes take Advances from the owner, since they carry no snapshot.
        Advances = owner?.HasEnabledAutoRotateHatchAngle == true;
        IsAggregate = true;
    }

    /// <summary>
    /// IsAggregate is set only here, which keeps aggregates from comparing equal to individual
    /// sources.
    /// </summary>
    internal static AutoHatchOutputSource ForAggregate(EngravingConfig owner)
        => new(owner);
}
