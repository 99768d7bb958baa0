using TELVIBEX.Core.Relief;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.Relief;

/// <summary>
/// Layer-specific dynamic focus parameters for CC3D. In optical refraction
/// nominal dynamic-focus depths are converted to actual air work distance
/// before applying the existing Z-stage travel correction.
/// </summary>
/// <param name="LayerOpticalZMm">Nominal dynamic-focus depth for this layer.</param>
/// <param name="AnchorOpticalZMm">Nominal depth at the bottom/reference layer.</param>
/// <param name="ConfirmedStageTravelMm">Mechanical Z relative to the top-surface focus record.</param>
/// <param name="RefractionIndex">Crystal refractive index (1.0 = air).</param>
public readonly record struct ReliefDynamicFocusLayerPlan(
    double LayerOpticalZMm,
    double AnchorOpticalZMm,
    double ConfirmedStageTravelMm,
    double RefractionIndex,
    double? AbsoluteAnchorHeightMm = null,
    ReliefFocusDrive FocusDrive = ReliefFocusDrive.Legacy,
    double? ModelWorldPlaneZMm = null)
{
    /// <summary>The focus offset from the reference height for one point's optical depth.</summary>
    public double ResolveFocusOffsetFromReferenceMm(double pointOpticalZMm) =>
        ReliefMarkController.OpticalDepthToMechanicalZ(
            LayerOpticalZMm + pointOpticalZMm - AnchorOpticalZMm,
            RefractionIndex) -
        ConfirmedStageTravelMm;

    /// <summary>
    /// Without a model-world plane, the result is anchor + offset. For example, layer 10, point 2
    /// and anchor 4 give an optical depth of 8, which is converted and then reduced by the stage
    /// travel.
    /// </summary>
    public double ResolveAbsoluteFocusHeightMm(double referenceZMm,
        double pointOpticalZMm)
    {
        // A model-world plane bypasses refraction. The result is just plane + point depth, for
        // example 30 + (-2.5) = 27.5.
        if (ModelWorldPlaneZMm is { } plane)
        {
            // Only valid for optical drive with exactly zero stage travel. The sum is tested
            // separately because two finite values can add up to infinity.
            if (FocusDrive != ReliefFocusDrive.Optical ||
                !double.IsFinite(plane) || !double.IsFinite(pointOpticalZMm) ||
                ConfirmedStageTravelMm != 0d || !double.IsFinite(plane + pointOpticalZMm))
            {
                throw new InvalidOperationException(
                    "The model-world optical plane is invalid.");
            }
            return plane + pointOpticalZMm;
        }
        // An index below 1 (less than air) is refused.
        if (!double.IsFinite(RefractionIndex) || RefractionIndex < 1 ||
            !double.IsFinite(LayerOpticalZMm) ||
            !double.IsFinite(AnchorOpticalZMm) ||
            !double.IsFinite(pointOpticalZMm) ||
            !double.IsFinite(ConfirmedStageTravelMm))
        {
            throw new InvalidOperationException(
                "The relief focus plan contains invalid heights or refraction.");
        }
        // Any stage travel beyond 1e-9 mm is refused in an optical plan.
        if (FocusDrive == ReliefFocusDrive.Optical &&
            Math.Abs(ConfirmedStageTravelMm) > 0.000000001d)
        {
            throw new InvalidOperationException(
                "An optical focus plan cannot contain mechanical stage travel.");
        }
        // Optical drive must have a confirmed anchor. Only other drives fall back to the caller's
        // reference height.
        if (FocusDrive == ReliefFocusDrive.Optical &&
            AbsoluteAnchorHeightMm is null)
        {
            throw new InvalidOperationException(
                "The optical first-layer height has not been confirmed.");
        }
        var anchor = AbsoluteAnchorHeightMm ?? referenceZMm;
        var absolute = anchor +
            ResolveFocusOffsetFromReferenceMm(pointOpticalZMm);
        // The reference height supplied by the caller is not validated earlier, so a non-finite
        // anchor is caught here.
        if (!double.IsFinite(anchor) || !double.IsFinite(absolute))
        {
            throw new InvalidOperationException(
                "The absolute relief focus height is not finite.");
        }
        return absolute;
    }
}

/// <summary>A concrete CC3D output capability without depending on the 2D backend.</summary>
public interface IReliefDynamicFocusOutput
{
    /// <summary>Whether the session has verified rotation-compensated Z travel.</summary>
    bool MechanicalStageEnabled => false;
    /// <summary>Open one engraving session under the supplied operation lease.</summary>
    Task<IReliefDynamicFocusSession> OpenSessionAsync(IDisposable operationLease,
        CancellationToken cancellationToken);

    /// <summary>
    /// Declares the field bounds this session owns. A null value is an
    /// explicit refusal for unverified devices and production mode.
    /// </summary>
    ReliefOutputWorkArea? WorkArea => null;

    /// <summary>Whether low-power red-light preview is safe with this active job.</summary>
    bool SupportsWorkspacePreview => WorkArea.HasValue;

    /// <summary>Whether a generated red-light preview is still running.</summary>
    bool IsWorkspacePreviewActive => false;

    /// <summary>Completes when a generated preview has stopped its laser light.</summary>
    Task WorkspacePreviewCompletion => Task.CompletedTask;

    /// <summary>Starts one visiting per-layer red-light contour preview.</summary>
    bool TryStartWorkspacePreview(IReadOnlyList<Pnt> worldOutline,
        out string error)
    {
        // By default, both red-light previews are refused.
        error = "The active output host does not provide a tiled red-light preview.";
        return false;
    }

    /// <summary>Projects every model plane without replaying or merging gaps.</summary>
    bool TryStartModelWorkspacePreview(
        IReadOnlyList<ReliefRedLightOutline> outlines, out string error)
    {
        // The default handles only a single plane with a single path, passing it to the contour
        // preview. Several planes, or outlines with holes, are refused.
        if (outlines.Count == 1 && outlines[0].Paths.Count == 1)
        {
            return TryStartWorkspacePreview(outlines[0].Paths[0], out error);
        }
        error = Tr.T("ReliefVm_Error_RedLightUnavailable");
        return false;
    }

    /// <summary>Stops an active preview; ordinary output no-ops.</summary>
    void StopWorkspacePreview() { }

    /// <summary>Stops a preview and optionally returns to the galvo center.</summary>
    void StopWorkspacePreview(bool returnGalvoCenter) => StopWorkspacePreview();

    /// <summary>Open an audited auxiliary motion session using the operator-confirmed height for the selected optical focus drive.</summary>
    Task<IReliefAuxiliarySession> OpenAuxiliarySessionAsync(
        IDisposable operationLease, ReliefFocusDrive focusDrive,
        double? opticalHeightMm, CrystalOpticalFocusIdentity expectedIdentity,
        CancellationToken cancellationToken)
    {
        // The default ignores drive, height and identity, and ends at the two-argument overload.
        _ = focusDrive; _ = opticalHeightMm; _ = expectedIdentity;
        return OpenAuxiliarySessionAsync(operationLease, cancellationToken);
    }

    /// <summary>Open an auxiliary session without a pinned optical identity.</summary>
    Task<IReliefAuxiliarySession> OpenAuxiliarySessionAsync(
        IDisposable operationLease, CancellationToken cancellationToken) =>
        throw new NotSupportedException(AxisSettingsText.T("AuxiliaryOutputUnavailable"));

    /// <summary>Open one optical engraving session with the output's startup identity pin.</summary>
    Task<IReliefDynamicFocusSession> OpenSessionAsync(
        IDisposable operationLease, ReliefFocusDrive focusDrive,
        CrystalOpticalFocusIdentity expectedIdentity,
        CancellationToken cancellationToken)
    {
        // Drive and identity are ignored by default, so the session opens without any identity
        // pin.
        _ = focusDrive; _ = expectedIdentity;
        return OpenSessionAsync(operationLease, cancellationToken);
    }

    /// <summary>Open one engraving session with an optional per-layer OpticalHeightMm.</summary>
    Task<IReliefDynamicFocusSession> OpenSessionAsync(
        IDisposable operationLease, ReliefFocusDrive focusDrive,
        CrystalOpticalFocusIdentity expectedIdentity,
        ReliefOpticalHeightMode heightMode,
        CancellationToken cancellationToken)
    {
        // The height mode is ignored, and the call goes on through the four-argument overload to
        // the plain session opener.
        _ = heightMode;
        return OpenSessionAsync(
            operationLease, focusDrive, expectedIdentity, cancellationToken);
    }
}
