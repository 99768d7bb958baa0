/*
 * Builds the calibration context that the normal 3D (CC3D) output compiler needs for one field
 * size, and compiles pen groups offline into a protocol trace document. Settings are resolved
 * first: an override, else the locally stored ConfigParametersSettings, else defaults. If an exact
 * optical binding is active, the context comes from that binding; otherwise the field must map to
 * a legacy integer size and the legacy path is used. The legacy path loads the stored profile and
 * focus data, then, if a device correction grid loads, rebuilds the profile from the bound lens
 * package and cross-checks its hashes before filling the context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Interaction.Tools.Laser;
using CC3D = TELVIBEX.Laser.Protocol.CC3D;

namespace TELVIBEX.Window;

public partial class MainWindow
{
    /// <summary>
    /// Exact optical bindings take priority and return early; any field size that is not a legacy
    /// integer has no fallback and throws InvalidDataException.
    /// </summary>
    private NormalThreeDCompilationContext _CreateNormalThreeDCalibrationContext(
        double fieldSizeMm, ConfigParametersSettings? settingsOverride = null)
    {
        // A caller-supplied override wins; if none, settings load from local storage when
        // AppContext.Current exists, otherwise defaults are used, and all three go through
        // ResolveRuntimeSettings.
        var published = (settingsOverride
                         ?? AppContext.Current?.LoadLocalSettings<ConfigParametersSettings>(
                             "ConfigParametersSettings")
                         ?? new ConfigParametersSettings())
            .ResolveRuntimeSettings();
        var optical = published.GetOpticalCalibration();
        if (optical.ActiveOpticalBinding is { } exactBinding)
            return CreateExactOpticalContext(
                optical, exactBinding, fieldSizeMm,
                published.GetCc3dFirstPulseSuppressionUs(),
                published.Cc3dFiberPrrContinuous,
                published.FiberPrrHighWidthUs,
                new CC3D.CC3DFiberSignalSettings(
                    published.MoOpenDelayMs,
                    published.Cc3dFiberPowerLatchUs));
        if (!Mm3dFieldSize.TryGetLegacyInteger(fieldSizeMm, out int legacyField))
            throw new InvalidDataException(
                "Select an exact lens snapshot for this field; no rounded profile fallback is available.");
        return CreateLegacyNormalThreeDCalibrationContext(legacyField, published);
    }

    /// <summary>
    /// Rejects unsupported field sizes up front, then gathers profile, focus, correction grid, lens
    /// and area-correction data into one context, logging each binding decision.
    /// </summary>
    private NormalThreeDCompilationContext CreateLegacyNormalThreeDCalibrationContext(
        int fieldSizeMm, ConfigParametersSettings? settingsOverride = null)
    {
        if (!ProfileManager.IsValidFieldSize(fieldSizeMm))
            throw new InvalidOperationException(
                $"SOLROVIA CC3D field {fieldSizeMm} mm is unsupported; import a valid integer-field .lens bundle.");

        var activeCalibration = ProfileManager.LoadForField(fieldSizeMm, null);
        var calibrationReady = ProfileManager.IsComplete(activeCalibration, fieldSizeMm);

        var focusProfile = ProfileManager.LoadRuntimeFocusProfileForField(
            fieldSizeMm, null);
        // Height focus counts as ready when the full calibration is complete, or failing that when
        // the imported focus profile is usable for this field.
        var heightFocusReady = calibrationReady
            || ProfileManager.IsImportedMm3dFocusUsable(focusProfile, fieldSizeMm);
        var focusPath = ProfileManager.GetRuntimeFocusProfilePath(fieldSizeMm, null);
        // The hash is the lowercase hex SHA-256 of the focus profile file bytes, or empty when the
        // file does not exist.
        var profileHash = File.Exists(focusPath)
            ? Convert.ToHexString(
                    System.Security.Cryptography.SHA256.HashData(
                        File.ReadAllBytes(focusPath)))
                .ToLowerInvariant()
            : string.Empty;
        var published = (settingsOverride
                         ?? AppContext.Current?.LoadLocalSettings<ConfigParametersSettings>(
                             "ConfigParametersSettings")
                         ?? new ConfigParametersSettings())
            .ResolveRuntimeSettings();
        // Whether this grid loads decides which of the two branches below runs; corGrid is read
        // later through null-conditional access, so the code allows it to be null.
        var corGridLoaded = published.TryLoadThreeDFieldMm3dCorGrid(
                fieldSizeMm, out var corGrid, out var corPath, out var corErrors);
        var optical = published.GetOpticalCalibration();
        // Logs the resolved binding, including paths, bound hashes and any grid load errors,
        // before either branch runs.
        TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write(
            "UI.CC3D.CalibrationBinding", null, new Dictionary<string, object?>
            {
                ["fieldSizeMm"] = fieldSizeMm,
                ["laserScene"] = published.LaserType.ToString(),
                ["opticalScene"] = published.ActiveOpticalScene.ToString(),
                ["externalConfigEnabled"] = published.UseConfigFile,
                ["externalConfigPath"] = published.UseConfigFile
                    ? published.ConfigFilePath : string.Empty,
                ["correctionEnabled"] = optical.UseCorrectionFile,
                ["verified"] = corGridLoaded,
                ["corPath"] = corPath,
                ["boundCorSha256"] = optical.GetThreeDCorrectionFileSha256(fieldSizeMm),
                ["lensPath"] = optical.GetThreeDLensFilePath(fieldSizeMm),
                ["boundLensSha256"] = optical.GetThreeDLensFileSha256(fieldSizeMm),
                ["errors"] = corErrors,
            }, null);
        // Without a loaded grid, the lens binding is validated with the errors, then the profile
        // is replaced by an unmeasured one and all readiness flags and the hash are cleared, so
        // focus data loaded above is not passed on.
        if (!corGridLoaded)
        {
            var staleOptical = published.GetOpticalCalibration();
            ValidateAssignedThreeDLensBinding(
                false,
                staleOptical.GetThreeDLensFilePath(fieldSizeMm),
                staleOptical.GetThreeDLensFileSha256(fieldSizeMm),
                corErrors,
                fieldSizeMm);
            activeCalibration = CreateUnmeasuredExactProfile(fieldSizeMm);
            calibrationReady = false;
            heightFocusReady = false;
            profileHash = string.Empty;
        }
        Mm3dLensAffineTransform? lensAffine = null;
        // Defaults to the field size and is replaced by the lens span only when a grid loads.
        double coordinateSpanMm = fieldSizeMm;
        var hasPlaneFocus = false;
        var storedPlaneFocus = false;
        var xyOnlyLens = false;
        short? fixedFocusS = null;
        if (corGridLoaded)
        {
            var corOptical = published.GetOpticalCalibration();
            var lensPath = corOptical.GetThreeDLensFilePath(fieldSizeMm);
            // When no lens path is bound for this field, the lens beside the correction file is
            // used instead.
            if (string.IsNullOrWhiteSpace(lensPath))
                lensPath = Mm3dLensConfigParser.GetSiblingLensPath(corPath);
            var lens = Mm3dLensConfigParser.Load(lensPath);
            lens.RequireProductionUse();
            coordinateSpanMm = lens.CoordinateSpanMm;
            lens.ValidateDeviceGridSelection(corPath, fieldSizeMm);
            // Plane focus is checked against both files only when the lens reports it verified;
            // otherwise hasPlaneFocus stays false.
            if (lens.PlanarFocusVerified)
                hasPlaneFocus = lens.ValidateVerifiedZeroPlaneFocus(
                    lensPath, corPath);
            lensAffine = Mm3dLensAffineTransform.FromBoundLens(
                lens, corOptical.GetThreeDLensFileSha256(fieldSizeMm),fieldSizeMm);
            // The package is inspected again and its grid and lens hashes must match, ignoring
            // case, the grid and lens already loaded, so the context is never built from files
            // that changed between reads.
            var validatedPackage = Mm3dLensPackageService.Inspect(lensPath);
            if (!string.Equals(
                    validatedPackage.Grid.SourceSha256,
                    corGrid.SourceSha256,
                    StringComparison.OrdinalIgnoreCase)
                || !string.Equals(
                    validatedPackage.Lens.SourceSha256,
                    lens.SourceSha256,
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "The bound full-calibration lens changed while constructing the output snapshot.");
            xyOnlyLens = validatedPackage.Lens.IsXyOnly;
            storedPlaneFocus = validatedPackage.Lens.HasStoredPlane;
            fixedFocusS = validatedPackage.Lens.FixedFocusS;
            // A fresh empty profile replaces the stored one, so only the package supplies the name
            // and, when it has a focus mapping, the focus parameters.
            activeCalibration = ProfileManager.CreateEmptyFieldProfile(fieldSizeMm);
            activeCalibration.ProfileName = validatedPackage.LensName;
            if (validatedPackage.HasFocusMapping)
                activeCalibration.FocusParams =
                    Mm3dLensPackageService.BuildFocusParams(validatedPackage);
            heightFocusReady = validatedPackage.HasFocusMapping;
            // In this branch the full calibration flag is always false; readiness comes from the
            // package focus mapping instead.
            calibrationReady = false;
            // Concatenating a null string gives an empty one, so when Stf and FocusConfig are
            // absent the hashed text is "lensHash|gridHash||", which still yields a stable
            // 64-character lowercase hex hash.
            profileHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                    Encoding.UTF8.GetBytes(
                        validatedPackage.Lens.SourceSha256 + "|"
                        + validatedPackage.Grid.SourceSha256 + "|"
                        + validatedPackage.Stf?.SourceSha256 + "|"
                        + validatedPackage.FocusConfig?.SourceSha256)))
                .ToLowerInvariant();
        }
        string? correctionWarning = null;
        // Logged only when no grid loaded and selection errors were reported.
        if (!corGridLoaded && corErrors.Count > 0)
        {
            TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write(
                "UI.CC3D.UncorrectedOutput",
                "No optional lens correction is selected; normal output uses an identity table.",
                new Dictionary<string, object?>
                {
                    ["fieldSizeMm"] = fieldSizeMm,
                    ["selectionDetails"] = string.Join("; ", corErrors),
                }, null);
        }
        // Built from the optical calibration read before either branch; the log records its
        // parameters, hash and the fixed transform order.
        var areaCorrection = optical
            .CreateRuntimeAreaCorrection(fieldSizeMm);
        TELVIBEX.Core.Diagnostics.HardwareRuntimeLog.Write(
            "UI.CC3D.AreaCorrection", null, new Dictionary<string, object?>
            {
                ["fieldSizeMm"] = fieldSizeMm,
                ["parametersJson"] = System.Text.Json.JsonSerializer.Serialize(
                    areaCorrection.ParametersSnapshot),
                ["sha256"] = areaCorrection.Sha256,
                ["identity"] = areaCorrection.IsIdentity,
                ["nonlinear"] = areaCorrection.IsNonlinear,
                ["order"] = "AREA_MM__STF__LENS_AFFINE__SIGNED_DAC__DEVICE_COR",
                ["deviceGridSha256"] = corGrid?.SourceSha256,
            }, null);
        // Plane focus counts as ready if any one source supplies it: a grid with Z, verified plane
        // focus, a stored plane or a fixed focus value.
        return new NormalThreeDCompilationContext
        {
            FirstPulseSuppressionUs =
                published.GetCc3dFirstPulseSuppressionUs(),
            FiberPrrContinuous = published.Cc3dFiberPrrContinuous,
            FiberPrrPulseWidthUs = published.FiberPrrHighWidthUs,
            FiberSignal = new CC3D.CC3DFiberSignalSettings(
                published.MoOpenDelayMs,
                published.Cc3dFiberPowerLatchUs),
            FieldSizeMm = fieldSizeMm,
            CalibrationFieldSizeMm = fieldSizeMm,
            Profile = activeCalibration,
            CalibrationReady = calibrationReady,
            HeightFocusReady = heightFocusReady,
            PlaneFocusReady = (corGrid?.HasZ ?? false)
                               || hasPlaneFocus
                               || storedPlaneFocus
                               || fixedFocusS.HasValue,
            FixedFocusS = fixedFocusS,
            IsXyOnly = xyOnlyLens,
            ProfileHash = profileHash,
            CorGrid = corGrid,
            LensAffine = lensAffine,
            AreaCorrection = areaCorrection,
            CoordinateSpanMm = coordinateSpanMm,
            CorSelectionWarning = correctionWarning,
        };
    }

    /// <summary>Compile the exact bytes produced by the normal MARK stream.</summary>
    internal CC3D.CC3DProtocolTraceDocument CompileNormalThreeDOffline(
        int fieldSizeMm, IReadOnlyList<TELVIBEXPenGroup> groups, LaserPhysicalType laserType)
    {
        // Casts the integer field to double and delegates to the other overload.
        return CompileNormalThreeDOffline((double)fieldSizeMm, groups, laserType);
    }

    internal CC3D.CC3DProtocolTraceDocument CompileNormalThreeDOffline(
        double fieldSizeMm, IReadOnlyList<TELVIBEXPenGroup> groups, LaserPhysicalType laserType)
    {
        // Null or empty pen groups throw, so the compiler is never run on an empty job.
        if (groups == null || groups.Count == 0)
            throw new ArgumentException("An offline compilation requires explicit pen groups.",
                nameof(groups));
        // The context comes from _CreateNormalThreeDCompilationContext for this field with no
        // settings override.
        var context = _CreateNormalThreeDCompilationContext(fieldSizeMm, null);
        // A false result throws, so a trace document is returned only when compilation succeeded.
        if (!_TryCompileNormalThreeDProtocol(
                out var document, out _, false, groups,
                context, null, false, true, laserType))
            throw new InvalidOperationException("The normal F2 compiler did not produce a trace.");
        return document!;
    }
}
