/*
 * Defines immutable data for optical focus on a crystal surface: an identity tying a focus to
 * calibration, board session and revision counters, a confirmation carrying calibrated Z heights,
 * a status holding focus issues, and per-layer planes and failures. A surface record wraps a
 * confirmation and forwards its values, and the import adjustment pairs a focus box before and
 * after with a scale and flags.
 */
using System;
using System.Collections.Generic;

namespace TELVIBEX.Interaction.Panels.Relief;

internal sealed record CrystalOpticalImportAdjustment(
    CrystalSurfaceFocusBox Before,
    CrystalSurfaceFocusBox After,
    double Scale,
    bool HasOverlap,
    bool FitsHeightRange,
    bool Changed);

internal sealed record CrystalOpticalImportContext(
    CrystalOpticalImportFit Fit,
    string UnavailableMessage);

public sealed record CrystalOpticalFocusIdentity(
    string CalibrationFingerprint,
    string BoardSessionId,
    long MaterialRevision,
    long PlacementRevision,
    long ExternalAxisRevision)
{
    /// <summary>
    /// Valid only when both strings hold non-whitespace text and every revision is zero or more; a
    /// revision of 0 passes, while -1 fails.
    /// </summary>
    public bool IsValid =>
        !string.IsNullOrWhiteSpace(CalibrationFingerprint) &&
        !string.IsNullOrWhiteSpace(BoardSessionId) &&
        MaterialRevision >= 0 &&
        PlacementRevision >= 0 &&
        ExternalAxisRevision >= 0;
}

public sealed record CrystalOpticalSurfaceConfirmation
{
    public CrystalOpticalFocusIdentity Identity { get; init; } = null!;
    /// <summary>
    /// NaN defaults make an unset height compare unequal to any number, itself included, so range
    /// comparisons against it are false.
    /// </summary>
    public double SurfaceCalibratedZMm { get; init; } = double.NaN;
    public double ReferenceZMm { get; init; } = double.NaN;
    public double MinimumCalibratedZMm { get; init; } = double.NaN;
    public double MaximumCalibratedZMm { get; init; } = double.NaN;
    /// <summary>
    /// Defaults to -1, below the zero floor that identity revisions must meet.
    /// </summary>
    public long ConfirmedCommandRevision { get; init; } = -1;
    public bool CommandCompleted { get; init; }
    public bool OperatorConfirmed { get; init; }
}

public sealed class CrystalOpticalFocusStatus
{
    internal CrystalOpticalFocusStatus(List<CrystalOpticalFocusIssue> issues)
    {
        // ToArray copies the list, so later changes to the caller's list don't reach Issues.
        Issues = Array.AsReadOnly(issues.ToArray());
    }

    public IReadOnlyList<CrystalOpticalFocusIssue> Issues { get; }
    /// <summary>
    /// An empty issue list counts as valid.
    /// </summary>
    public bool IsValid => Issues.Count == 0;
}

public sealed class CrystalOpticalSurfaceRecord
{
    /// <summary>
    /// The record keeps the confirmation itself, and its height and revision properties read
    /// through to it rather than holding their own copies.
    /// </summary>
    internal CrystalOpticalSurfaceRecord(CrystalOpticalSurfaceConfirmation confirmation)
    {
        Confirmation = confirmation;
    }

    public CrystalOpticalSurfaceConfirmation Confirmation { get; }
    public CrystalOpticalFocusIdentity Identity => Confirmation.Identity;
    public double SurfaceCalibratedZMm => Confirmation.SurfaceCalibratedZMm;
    public double ReferenceZMm => Confirmation.ReferenceZMm;
    public double MinimumCalibratedZMm => Confirmation.MinimumCalibratedZMm;
    public double MaximumCalibratedZMm => Confirmation.MaximumCalibratedZMm;
    public long ConfirmedCommandRevision => Confirmation.ConfirmedCommandRevision;
}

public readonly record struct CrystalOpticalLayerPlane(
    int Index,
    double WorldZMm);

public readonly record struct CrystalOpticalLayerFailure(
    CrystalOpticalFocusIssue Issue,
    int LayerIndex,
    double WorldZMm,
    double? CalibratedZMm = null);
