using System.IO;
namespace TELVIBEX.Window;

/// <summary>
/// The complete MM3D calibration package selected by the user.
/// All fields are part of one evidence graph and are either imported
/// successfully together or rejected together.
/// </summary>
internal sealed class Mm3dLensPackage
{
    private int _legacyFieldSizeMm;
    private double? _physicalFieldSizeMm;

    /// <summary>
    /// Exact MM3D lens size. Older bundles expose this as an integer.
    /// Mixing systems that expose a rounded integer with TrueField would silently
    /// move the calibration workspace; callers must fail closed instead.
    /// </summary>
    internal double PhysicalFieldSizeMm
    {
        // The exact size set at init wins, then the bound lens's FieldMm, and only then the legacy
        // integer. With none of these set the result is 0.
        get => _physicalFieldSizeMm ?? Lens?.FieldMm ?? _legacyFieldSizeMm;
        init => _physicalFieldSizeMm = value;
    }

    internal int FieldSizeMm
    {
        // Reads through PhysicalFieldSizeMm, so a value given at init only comes back when no
        // exact size and no Lens are bound.
        get => TELVIBEX.Core.Laser.Calibration.Mm3dFieldSize.RequireLegacyInteger(PhysicalFieldSizeMm);
        init => _legacyFieldSizeMm = value;
    }
    internal string LensPath { get; init; } = string.Empty;
    internal string SourceGridPath { get; init; } = string.Empty;
    internal string GridPath { get; init; } = string.Empty;
    internal string StfPath { get; init; } = string.Empty;
    internal string FocusConfigPath { get; init; } = string.Empty;

    /// <summary>Exact source corrected-grid artifact, bound before derivation.</summary>
    internal TELVIBEX.Core.Laser.Calibration.Mm3dCorGrid SourceGrid { get; init; } = null!;

    /// <summary>Exact selected .lens artifact, bound before any component use.</summary>
    internal TELVIBEX.Core.Laser.Calibration.Mm3dLensConfig Lens { get; init; } = null!;

    /// <summary>Exact generated controller grid artifact, not merely the selected source file.</summary>
    internal TELVIBEX.Core.Laser.Calibration.Mm3dCorGrid Grid { get; init; } = null!;
    internal TELVIBEX.Core.Laser.Calibration.Mm3dStfV3Table Stf { get; init; } = null!;
    internal TELVIBEX.Core.Laser.Calibration.Mm3dFocusConfig FocusConfig { get; init; } = null!;
    internal bool HasVerifiedZeroPlaneFocus { get; init; }
    /// <summary>
    /// Stf and FocusConfig may stay null despite null!, so BuildDetails touches them only when both
    /// are bound.
    /// </summary>
    internal bool HasFocusMapping => Stf is not null && FocusConfig is not null;
    internal string LensName => Path.GetFileNameWithoutExtension(LensPath);
    internal string StfFileSha256 { get; init; } = string.Empty;
    internal string FocusConfigFileSha256 { get; init; } = string.Empty;
    /// <summary>
    /// Needs Lens to be bound, like every member that delegates to it.
    /// </summary>
    internal bool IsDiagnosticOnly => Lens.IsDiagnosticOnly;
    internal string DiagnosticProductionRestriction
        => Lens.DiagnosticProductionRestriction;
    internal void RequireProductionUse() => Lens.RequireProductionUse();

    internal string BuildDetails()
    {
        // The R format prints the full double, so Field and TrueField never appear equal just
        // because of rounding.
        var lines = new List<string>
        {
            $"Lens: {LensPath}",
            $"Field / TrueField: {Lens.FieldMm:R} / {Lens.TrueFieldMm:R} mm",
            $"Source grid ({Lens.CorrectionMethod.ToString().ToUpperInvariant()}): {SourceGridPath}",
            $"Source grid SHA-256: {SourceGrid.SourceSha256}",
            $"Controller grid (COR): {GridPath}",
            $"Controller grid XYZ Z={(Grid.HasZ ? "non-zero" : "zero")}",
            $"Controller grid SHA-256: {Grid.SourceSha256}",
            $"Lens SHA-256: {Lens.SourceSha256}"
        };
        if (Lens.IsXyOnly)
        {
            lines.Add(
                "Scope: XY only at design Z = 0; plane focus and height focus are not calibrated.");
        }
        if (IsDiagnosticOnly)
        {
            lines.Add(DiagnosticProductionRestriction);
        }
        // Native3D is vendor firmware metadata, never an unsigned/3D focus
        // enable. Focus must still use the bound STF+CFG evidence below.
        lines.Add(
            $"Native 3D flag: {(Lens.NativeThreeDFlag != false ? 1 : 0)} (vendor metadata; focus uses the bound STF/CFG).");
        if (HasVerifiedZeroPlaneFocus)
        {
            lines.Add(
                $"Plane focus: measured zero; bound source evidence " +
                $"{Lens.PlanarFocusEvidenceFile} verified.");
        }
        if (HasFocusMapping)
        {
            lines.Add($"STF: {StfPath} ({Stf.Rows.Count} rows, SHA-256 {Stf.SourceSha256})");
            // 0.### drops trailing zeros: 160 shows "160 mm" and 160.2504 shows "160.25 mm".
            string workingDistance = FocusConfig.HasWorkingDistance
                ? $"{FocusConfig.WorkingDistance:0.###} mm"
                : "not specified in source";
            lines.Add(
                $"CFG: {FocusConfigPath} " +
                $"(working distance {workingDistance}, SHA-256 {FocusConfig.SourceSha256})");
            // Needs at least one STF row, because Min and Max throw on an empty sequence.
            lines.Add(
                $"Focus Z: {Stf.Rows.Min(row => row.Z):0.###} .. " +
                $"{Stf.Rows.Max(row => row.Z):0.###} mm");
        }
        else
        {
            // Without a focus mapping, the message depends on whether the lens scope is XY only.
            lines.Add(
                Lens.IsXyOnly
                    ? "STF/CFG: not present; focus S remains zero and no old field focus is inherited."
                    : "STF/CFG: not present; only the SCX/COR plane-focus grid will be imported.");
        }
        // A blank line separates this summary from the lens metadata lines.
        lines.Add(string.Empty);
        lines.AddRange(Lens.MetadataLines);
        return string.Join(Environment.NewLine, lines);
    }
}
