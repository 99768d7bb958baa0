using System;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>One finite diagnostic step-recovery confirmation within an already
/// observed non-final packet.</summary>
public readonly record struct ReliefPassDiagnosticCheckpoint(
    int LayerIndex,
    int ConfirmedOperations,
    int TotalOperations,
    bool CompletionConfirmed)
{
    /// <summary>
    /// Counts meet only when Observe added the completion signal, since it caps the counted
    /// operations below the total. Values from the positional constructor or default skip these
    /// checks; default has both counts at 0 and so reports complete.
    /// </summary>
    public bool IsLayerComplete => ConfirmedOperations == TotalOperations;

    /// <summary>
    /// Confirms the terminal completion signal for an otherwise completed
    /// non-final packet without relying on execution time to infer hardware
    /// delivery.
    /// </summary>
    public static ReliefPassDiagnosticCheckpoint Observe(
        int layerIndex,
        int confirmedOperations,
        int totalOperations,
        bool completionConfirmed)
    {
        // Layer indices are zero-based; negative values are refused.
        if (layerIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(layerIndex));
        // A layer with no operations is refused, since no count below zero would be valid for it.
        if (totalOperations <= 0)
            throw new ArgumentOutOfRangeException(nameof(totalOperations));
        // The count must stay below the total, so counts alone never complete a layer and only the
        // completion flag can. With a total of 4, a count of 3 is the highest accepted and 4 is
        // rejected.
        if (confirmedOperations < 0 || confirmedOperations >= totalOperations)
            throw new ArgumentOutOfRangeException(nameof(confirmedOperations));
        // Adding one cannot overflow, because the count is at most total − 1. With a total of 4: a
        // count of 3 plus the flag gives 4, which is complete; 3 without the flag stays 3; 2 plus
        // the flag gives 3, so the flag alone does not complete a layer that still has unconfirmed
        // operations.
        return new(layerIndex,
            confirmedOperations + (completionConfirmed ? 1 : 0),
            totalOperations, completionConfirmed);
    }
}

/// <summary>Parameters for carving a relief water-stripe texture. Laser firing
/// geometry comes from <see cref="ReliefPassPlanner"/>.</summary>
public sealed class ReliefMarkOptions
{
    /// <summary>
    /// Mechanical output-Z policy bound to this immutable packet. Planning,
    /// live measurement, execution, and recovery all resolve the same policy
    /// instead of inferring it from the number of layers in the drive list.
    /// </summary>
    public TELVIBEX.Core.Relief.ReliefMechanicalZStepMode MechanicalZStepMode;

    /// <summary>
    /// Total validated net one-way Z stroke. <see cref="CrystalLayerPlan"/>
    /// requires this to be positive before it creates a traversal.
    /// </summary>
    public double MechanicalZStepMm;

    /// <summary>
    /// Validated current-session scan-field diagonal. Operation 3 planning is
    /// disabled by the caller rather than guessing when this is unavailable.
    /// </summary>
    public double? FieldSizeMm;

    /// <summary>
    /// Validated product height for the object being marked. The planner still
    /// rejects any start/end distance outside the exact [0, height] interval.
    /// </summary>
    public double WorkpieceHeightMm;

    /// <summary>
    /// Moves the active scanhead to layer 0's output-Z without creating move
    /// geometry. When false, replay remains in place at the session datum and no
    /// relative Z pulse is sent.
    /// </summary>
    public bool PrePositionZ;

    /// <summary>
    /// Deliberately repeats packet history at its retained final Z before any
    /// traversal. It refuses every completed/faulted or step-mode-incompatible
    /// history and does not mutate logical history, progress, or alignment.
    /// </summary>
    public bool MarkAtCurrentZ;

    /// <summary>
    /// Per-pass override of the cleaning power (%). Null → pen's <c>CleaningPercent</c>.
    /// Session cleaning-strength is applied by
    /// <see cref="TELVIBEX.Core.Projects.ReliefFallSession.ApplyToCleaningPen"/> before planning.
    /// </summary>
    public double? CleaningPowerPercent;

    /// <summary>Per-pass cleaning speed (mm/s). Null → pen's travelling speed.</summary>
    public double? CleaningSpeedMmPerS;

    /// <summary>Per-pass cleaning frequency (kHz). Null → pen's frequency.</summary>
    public double? CleaningFreqKHz;

    /// <summary>The exact exchange body used to freeze and revalidate the topology
    /// relationships and select the relief executor.</summary>
    public TELVIBEX.Core.Topology.Body SourceBody = null!;

    /// <summary>
    /// Immutable UI/session parameter snapshot produced together with
    /// <see cref="EngravePen"/> before this execution options object is
    /// built. It retains the old pen object only while walking that exact connected
    /// body component; execution configures the ordinary runtime table from these
    /// values and never reads live UI controls.
    /// </summary>
    internal ReliefFrozenProcessParameters? FrozenProcessParameters;

    /// <summary>
    /// Literal relief lamp write table captured with
    /// <see cref="FrozenProcessParameters"/>. Kept separately from
    /// <see cref="EngravePen"/>, whose nullable legacy marking fields are only a
    /// selected exchange component and cannot reconstruct power/speed/frequency.
    /// </summary>
    public TELVIBEX.Core.PenConfig? EngravePen;

    /// <summary>
    /// Literal operation-3 lamp write table. It intentionally does not depend on
    /// <see cref="OverrideLaserParams"/>, which controls the old Interaction
    /// marking executor rather than this relief cleaning executor.
    /// </summary>
    public TELVIBEX.Core.PenConfig? CleaningPen;

    /// <summary>
    /// Pulse-width override (μs).
    /// </summary>
    public double? PulseWidthUsOverride;

    /// <summary>
    /// Jump-segment speed applied between marking-aperture crossings.
    /// Null leaves the speed unchanged.
    /// </summary>
    public double? DotJumpSpeedMmPerS;

    /// <summary>
    /// Replacement subpoint arrival/settle delay for every end-to-start jump.
    /// It is merged into the ordinary jump-speed table and signed delay words,
    /// never appended as an unclassified command.
    /// </summary>
    public double? DotJumpDelayUs;


    /// <summary>
    /// Optional jump-speed increase per millimeter above the fastest adjacent
    /// marking speed. It is merged into the same signed 1 us delay words used
    /// by <see cref="DotJumpDelayUs"/> when the caller enables the new model.
    /// </summary>
    public double? DotJumpDistanceDelayUsPerMm;

    /// <summary>Geometry and per-pass firing parameters for each completed relief
    /// layer update. There is no independent frame/preview track in this pass.</summary>
    public TELVIBEX.Core.Relief.ReliefDotCloudComponent? DotCloud;

    /// <summary>
    /// Exact mechanical Z, in millimeters, expected at the first diagnostic
    /// checkpoint and at every packet-confirmed recovery remainder. Windows 1–5
    /// derive this from <see cref="MechanicalZStepMm"/> and the checkpoint's
    /// confirmed operations; CLI callers without a validated stroke leave it null
    /// and retain only the bounded status/terminal guards.
    /// </summary>
    public double? ExpectedMechanicalStartMm;


    /// <summary>
    /// Selects the physical mechanism represented by each completed layer's
    /// zero-based one-way index. Binding preserves this immutable source; every
    /// one-way layer and every ordinary return traversal is then materialized
    /// explicitly. These fields are not a compatibility/default path.
    /// </summary>
    public ReliefFocusDrive FocusDrive;

    /// <summary>
    /// Selects the exact crystal-to-optical-head map used by every layer,
    /// clean transition, ordinary return, and repeat-from-pass move. The
    /// immutable anchor is exact optics output-Z for crystal Z=0 when
    /// <see cref="OpticalHeightMode.AnchorCrystalTopAtZero"/> is used; low-level
    /// raw-tip-retarget mode retains its explicit optical anchor.
    /// </summary>
    public ReliefOpticalHeightMode OpticalHeightMode;

    /// <summary>
    /// Required when <see cref="OpticalHeightMode"/> is
    /// <see cref="OpticalHeightMode.AnchorCrystalTopAtZero"/>. Values are
    /// exact-bit key points in the forward optics output-Z domain after the
    /// full scan table, not mechanical speeds.
    /// </summary>
    public double? OpticalAnchorHeightMm;

    /// <summary>
    /// Complete one-way continuity record captured at the evaluated anchor.
    /// The immutable binder re-measures it immediately before operation-1
    /// motion; stale or unknown evidence is rejected.
    /// </summary>
    public CrystalOpticalFocusIdentity? ExpectedOpticalIdentity;

    /// <summary>Delay (ms) between completed layers (after each layer).</summary>
    public int InterLayerDelayMs;

    /// <summary>
    /// Additional delay after the last layer of each decreasing-Z return pass.
    /// Lets the crystal cool before the next clean.
    /// </summary>
    public int InterLayerDelayTopMs;

    /// <summary>
    /// When true, the head moves to <c>StepZ</c>=0 (laser Z home) between layers. Used with negative per-layer Z increments to lift the optics back up.
    /// </summary>
    public bool ParkBetweenLayers;

    /// <summary>
    /// Settle delay (ms) after a relative Z-step before XY marking.
    /// </summary>
    public int ZSettleMs;

    /// <summary>One jump-burn-mark track uses the ordinary list's aggregate
    /// duration. A separate jump/marking-pair batch never uses it as a sample
    /// delay.</summary>
    internal bool UseTrackDotDuration { get; set; }

    /// <summary>Number of layers between Z moves.</summary>
    public int MoveEveryNLayers = 1;

    /// <summary>Number of passes per layer.</summary>
    public int PassesPerLayer = 1;

    /// <summary>Return Z to the starting carve-top layer after reaching the last layer, so jobs can chain without manual reset.</summary>
    public bool ReturnToStart = true;

    /// <summary>Physical cleaning passes at each cleaning track.</summary>
    public int CleaningPasses = 1;

    /// <summary>Whether the pen's laser parameters are overridden for marking.</summary>
    public bool OverrideLaserParams = true;

    /// <summary>Refraction index applied to Z distances.</summary>
    public double ZRefractionIndex = 1d;
}
