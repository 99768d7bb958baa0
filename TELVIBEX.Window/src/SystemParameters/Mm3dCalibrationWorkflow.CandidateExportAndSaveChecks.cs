/*
 * Exports finished calibration results in two ways: as a complete candidate lens package or as a
 * single correction table written to a .cor path. Both exports follow the same order. First a
 * pending output-K edit is adopted, then Check runs, then an export XY and CanSaveCorrectionTable
 * are required, then a pending native plane draft is committed, and finally PendingSaveError must
 * report nothing. The table exported is the accepted plane table when its stamp still matches the
 * current inputs, and the focus XY table otherwise. The candidate package is built in a ".pending"
 * folder, inspected, and published with one directory rename. The remaining helpers carry identity
 * lines forward, digest trial snapshots and resolve the reference focus S.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window.SystemParameters;

internal sealed partial class Mm3dCalibrationWorkflow : IMm3dCalibrationWizardBackend
{
    /// <summary>
    /// Returns the package as inspected from its published folder, after it has been registered as
    /// a barrel-grid candidate. If any step fails while the pending folder still exists, that
    /// folder is deleted and the exception is rethrown. The base output directory is left in place.
    /// </summary>
    public Mm3dLensPackage ExportCandidatePackage(Mm3dCalibrationWizardState state
        , string outputDirectory)
    {
        // A pending editor choice is still unsaved state. Adopt it
        // before evaluating stage/export predicates.
        PrepareNativeOutputKForSave(state);
        // Visual validation runs only while no focus XY basis is set.
        Check(state, _focusXy is null);
        RequireExportXy(state);
        // False while busy, or when there is neither a focus XY nor an accepted XY that has both a
        // table and a stamp.
        if (!CanSaveCorrectionTable)
        {
            throw new InvalidOperationException("Calculate the current measured correction before saving and using it.");
        }

        // Commit a pending plane draft before checking for unsaved inputs.
        PrepareNativePlaneForSave(state);
        RequireNoPendingSaveInputs(state);
        // An accepted plane counts only while its stamp still equals the current plane stamp.
        // Editing plane inputs after acceptance makes the export fall back to the XY table.
        bool plane = _planeCor is not null
            && _accepted.TryGetValue(Mm3dWizardStage.PlaneFocus, out var acceptedPlaneStamp)
            && acceptedPlaneStamp == Stamp(Mm3dWizardStage.PlaneFocus, state);
        // Height depends on plane, so a live height calibration is never exported without a
        // matching accepted plane.
        bool height = plane && state.EnableHeight
            && _accepted.TryGetValue(Mm3dWizardStage.Height, out var acceptedHeightStamp)
            && acceptedHeightStamp == Stamp(Mm3dWizardStage.Height, state);
        // The clone is what gets validated, hashed and written, so the workflow's own tables stay
        // out of the export.
        var correctionTable = ((byte[])(plane ? _planeCor! : FocusXyCor).Clone());
        if (state.NativeFactoryGeometry || IsDirectionalPlane(state))
        {
            // Native and directional layouts are checked against the focus domain once a focus XY
            // exists, and against the session domain before that.
            Mm3dFullFieldCalibration.ValidateNativeStoredCor(correctionTable, _focusXy is not null ? FocusDomain(state) : Domain(state));
        }
        else
        { Mm3dFullFieldCalibration.ValidateRawCor(correctionTable); }
        byte[]? height0 = null;
        byte[]? cfgBytes = null;
        // Height tables are chosen in this order: the accepted height session, restored native
        // tables, output-K edits, and then the original focus mapping. If none applies, both stay
        // null.
        if (height)
        {
            // The session must be complete and built for the current height configuration.
            // Otherwise this throws and does not fall back to another source.
            if (_height is null || _height.Stage != Mm3dHeightCalibrationStage.Complete || _heightConfiguration != HeightConfiguration(state))
            {
                throw new InvalidOperationException("The accepted height calibration is no longer available.");
            }
            // Save uses current UI text even if the exact Apply control
            // action was missed; a malformed draft cannot slip through.
            ValidateConfirmedHeightRows(state);
            height0 = _height.BuildStf(_heightBase!);
            // The config base is the loaded cfg in the native height sequence, otherwise the
            // original focus config when mapped, otherwise an empty array.
            cfgBytes = _height.BuildCfg(state.NativeHeightSequence && _cfg is not null ? _cfg : _original?.HasFocusMapping == true
                ? _sources[_original.FocusConfigPath] : Array.Empty<byte>());
        }
        else if (state.NativeHeightWorkingAccepted && _stf is not null && _cfg is not null)
        {
            // Natively restored height tables are reused as they are.
            height0 = (byte[])_stf.Clone();
            cfgBytes = (byte[])_cfg.Clone();
        }
        else if (state.NativeOutputKEdited && _outputKStf is not null && _outputKCfg is not null)
        {
            height0 = (byte[])_outputKStf.Clone();
            cfgBytes = (byte[])_outputKCfg.Clone();
        }
        else if (_original?.HasFocusMapping == true)
        {
            height0 = (byte[])_sources[_original.StfPath].Clone();
            // A clone is passed so the snapshot in _sources stays byte-equal, which Check compares
            // on every call.
            cfgBytes = AcceptedNativeFocusConfig(state, (byte[])_sources[_original.FocusConfigPath].Clone());
        }
        // Stays 0 when no height table was chosen.
        var referenceFocus = 0d;
        if (height0 is not null)
        {
            // Out0 is the S==0 row; its truncated Focus S is the height baseline.
            var offset = Mm3dStfV3Parser.Parse(height0); var s0 = Mm3dHeightCalibrationSession.InterpolateOriginal(offset, 0);
            // Truncation goes toward zero, so 123.7 gives 123 and -123.7 gives -123.
            referenceFocus = Math.Truncate(s0.FocusS);
        }
        // For example, a plane accepted at reference 120 combined with a height baseline of 123
        // throws here.
        if (plane && _planeReferenceFocusS != referenceFocus)
        {
             throw new InvalidOperationException("The accepted plane and selected height baseline do not share the same reference " + "Focus S. Remeasure the plane before using this combination.");
        }
        bool hasEffectiveCoordinate = true;
        // Reads the Int32 at offset 8 of each 12-byte record (offsets 8, 20, 32 and so on). The
        // flag stays true only when every one of them is zero.
        for (int r = 8
            ; r < correctionTable.Length; r += 12)
        {
            if (BinaryPrimitives.ReadInt32LittleEndian(correctionTable.AsSpan(r, 4)) !=  0)
            {
                hasEffectiveCoordinate = false;
                break;
            }
        }
        var field = ExportDomain(state);
        var exportState = FocusExportState(state);
        var setup = ExportSetupMetadata(state);
        byte[]? planarFocus = null;
        // Zero-plane evidence is either rebuilt from the live plane rows, reused from the original
        // package, or left absent.
        if (hasEffectiveCoordinate && plane && HasFullWorkingFieldZeroPlaneEvidence(state))
        {
            // Rows are replayed in Id order, and each plane row must carry a FocusS value here.
            var adaptiveZeroPlaneSession = CreatePlane(state);
            foreach (var zeroSample in state.PlaneRows.OrderBy(row => row.Id))
            {
                adaptiveZeroPlaneSession.SetFocusS(zeroSample.Id, zeroSample.FocusS!.Value);
                adaptiveZeroPlaneSession.ConfirmSample(zeroSample.Id);
            }
            planarFocus = Encoding.UTF8.GetBytes(adaptiveZeroPlaneSession.ToJson());
        }
        else if (hasEffectiveCoordinate
            && _original?.HasVerifiedZeroPlaneFocus == true
            && !state.ResetBase
            && string.IsNullOrWhiteSpace(state.BaseFilePath)
            && _original.PhysicalFieldSizeMm == exportState.FieldMm
            && _original.Lens.CoordinateSpanMm == field.AddressSpanMm)
        {
            // Reuse the original's verified zero-plane evidence when the
            // field and coordinate span are unchanged.
            _original.Lens.ValidateVerifiedZeroPlaneFocus(_original.LensPath,
                _original.GridPath);
            // The evidence file is read from the original lens folder after validation, and its
            // hash is compared again, so a change between the two steps is caught.
            planarFocus = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(
                _original.LensPath)!, _original.Lens.PlanarFocusEvidenceFile));
            if (!string.Equals(Hash(planarFocus),
                _original.Lens.PlanarFocusEvidenceSha256,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The original zero-plane evidence changed during export.");
            }
        }
        // Needs an all-zero table with no evidence, a native, directional or accepted plane, and
        // both height tables.
        var storedPlane = hasEffectiveCoordinate && planarFocus is null
            && (state.NativeFactoryGeometry || IsDirectionalPlane(state) || plane)
            && height0 is not null && cfgBytes is not null;
        // For example, an all-zero table with no plane, a non-native layout and no height tables
        // is XY-only. If any record is nonzero, neither scope applies and the chosen height tables
        // are kept.
        var xyOnly = hasEffectiveCoordinate && planarFocus is null
            && !storedPlane;
        if (xyOnly) { height0 = null; cfgBytes = null; }

        // The name becomes both a file name and a folder prefix, so empty names, "." and ".." and
        // invalid file-name characters are rejected.
        var name = LensName; if (string.IsNullOrWhiteSpace(name) || name == "." || name == ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) { throw new InvalidDataException("Invalid lens name."); }
        // The GUID keeps every candidate folder distinct, and the sibling ".pending" folder is
        // filled before it is renamed.
        var basePath = Path.GetFullPath(outputDirectory); var final = Path.Combine(basePath, name + "-Candidate-" + Guid.NewGuid().ToString("N")); var temp = final + ".pending";
        Directory.CreateDirectory(basePath); Directory.CreateDirectory(temp);
        try
        {
            File.WriteAllBytes(Path.Combine(temp, name + ".cor"), correctionTable);
             // Field and TrueField both take the export field, and K comes from the setup
             // metadata. The invariant culture with "R" keeps a '.' decimal point. The distortion,
             // trapezoid and ortho terms are written as zero here.
             var lens = string.Create(CultureInfo.InvariantCulture, $"[config]\r\nField={exportState.FieldMm:R}\r\nTrueField={exportState.FieldMm:R}\r\nK={setup.Item1:R}\r\n3D=1\r\nUseCor=1\r\nCorName={name}\r\nScaleX=1\r\nScaleY=1\r\nOffsetX=0\r\nOffsetY=0\r\nRotateAngle=0\r\nDistortionX=0\r\nDistortionXN=0\r\nDistortionY=0\r\nDistortionYN=0\r\nTrapezoidX=0\r\nTrapezoidY=0\r\nOrthoX=0\r\nOrthoY=0\r\n[Setting]\r\nLensCorMethod=COR\r\nSOLROVIACoordinateSpanMm={field.AddressSpanMm:R}\r\nSOLROVIACalibrationSchema=Full/1\r\n");
             // Do not synthesize an XY transform: the source COR's first-row
             // Scale/Rotation/Offset are authoritative for correction.
             lens = RetainSourceAffine(lens, correctionTable);
             lens += setup.Item2;
             // Carry the source's copy and editor identities forward.
             lens = RetainSourceCopyIdentity(lens);
             if (storedPlane)
             {
                 lens += "SOLROVIACalibrationScope=StoredPlane\r\n";
             }
             if (plane)
             {
                 // A live plane exports directional metadata for this table. Otherwise any
                 // retained directional data is rewritten against the export domain.
                 lens += ExportDirectionalFocusMetadata(state, correctionTable);
             }
             else
             {
                 lens += ExportRetainedDirectionalFocusMetadata(
                     state, correctionTable, field);
             }
             if (xyOnly)
             {
                 // The value is already truncated, so "0" formatting does not round. Values such
                 // as 40000 are rejected.
                 if (!double.IsFinite(referenceFocus) || referenceFocus < short.MinValue || referenceFocus > short.MaxValue)
                 {
                     throw new InvalidDataException("The reference focus exceeds the signed-16 output range.");
                 }
                 lens += string.Create(CultureInfo.InvariantCulture, $"SOLROVIACalibrationScope=XYOnly\r\nSOLROVIAFixedFocusS={referenceFocus:0}\r\n");
             }
             if (planarFocus is not null)
             {
                 var relative = name + ".planar-focus.json";
                 File.WriteAllBytes(Path.Combine(temp, relative), planarFocus);
                 // The evidence path is relative to the package folder. Both hashes let a later
                 // reader detect edits to the evidence or to the table.
                 lens += $"SOLROVIAPlanarFocusVerified=true\r\nSOLROVIAPlanarFocusEvidenceFile={relative}\r\n" + $"SOLROVIAPlanarFocusEvidenceSha256={Hash(planarFocus)}\r\n" + $"SOLROVIAPlanarFocusCorSha256={Hash(correctionTable)}\r\n";
             }
             // Persist atomically with the grid: a process crash must never
             // expose a current lens whose height evidence is absent later.
             File.WriteAllText(Path.Combine(temp, name + ".lens"), lens, Encoding.Unicode);
            // The two height files are written only as a pair.
            if (height0 is not null && cfgBytes is not null)
            {
                File.WriteAllBytes(Path.Combine(temp, name + ".stf"), height0); File.WriteAllBytes(Path.Combine(temp, name + ".cfg"), cfgBytes);
            }
            // A JSON round trip deep-copies the state, so later edits to the live state do not
            // alter the saved session.
            var session = Capture(state); session.State = JsonSerializer.Deserialize<Mm3dCalibrationWizardState>(JsonSerializer.Serialize(state))!;
            // Only stages whose accepted stamp still matches the current inputs are saved.
            session.Accepted = _accepted.Where(pair => pair.Value == Stamp(pair.Key, state)).ToDictionary(pair => pair.Key, pair => pair.Value);
            session.Stf = height0; session.Cfg = cfgBytes;
            // Without a plane, the saved session carries no plane table or reference.
            if (!plane)
            {
                // A reference-only package is never a plane correction:
                // neither its COR nor its reference tuple is exported.
                session.PlaneCor = null;
                session.PlaneReferenceFocusS = default;
            }
            // Height is dropped whenever it was not exported this time, for example when height
            // was accepted but the plane was not.
            if (!height)
            {
                 session.Accepted.Remove(Mm3dWizardStage.Height);
            }
             // Rebuilding the completed stages from the accepted keys keeps the saved state
             // consistent with the accepted map.
             session.State.CompletedStages = session.Accepted.Keys
                 .OrderBy(stage => stage).ToList();
            // Computed after every other session field is final, so nothing set later is covered
            // by it.
            session.Integrity = Digest(session);
            File.WriteAllText(Path.Combine(temp, "calibration-session.json"), JsonSerializer.Serialize(session, JsonOptions), new UTF8Encoding(false));
            // No measured rows are recorded, and measured_validation is false.
            File.WriteAllText(Path.Combine(temp, "calibration-validation.json"), JsonSerializer.Serialize(new
              {
                  schema = "SOLROVIA.CalibrationValidation/1",
                 measured_validation = false,
                 automatic_precision_certification = false,
                 method = state.Method.ToString(),
                 xy_source = state.ExistingXyForFocus ? "retained_lens_table" : "measurement",
                 domain = field,
                 final_cor_sha256 = Hash(correctionTable),
                 source_revision = state.BaselineRevision,
                 rows = Array.Empty<object>()
             }, JsonOptions), new UTF8Encoding(false));
            // Validate the complete bundle before publishing it.
            Mm3dLensPackageService.Inspect(Path.Combine(temp, name + ".lens")
                 , false);
            // One rename publishes a complete bundle; there is no partially populated
            // destination name visible to the catalog during persistence.
            Directory.Move(temp, final);
            // The returned package is inspected again at its final path.
            var package = Mm3dLensPackageService.Inspect(Path.Combine(final, name + ".lens")
                 , false);
            RegisterBarrelGridCandidate(state, package); return package;
        }
        catch
        {
            // After the rename the pending folder no longer exists, so this cleanup touches only
            // an unpublished bundle.
            if (Directory.Exists(temp)) { Directory.Delete(temp, true); } throw;
        }
    }
    /// <summary>
    /// Takes the last matching metadata line for each key and strips the "[Setting] " prefixed key,
    /// then appends plain key lines. With no source lens, the text comes back unchanged.
    /// </summary>
    private string RetainSourceCopyIdentity(string lens)
    {
        string? sourceIdentity = _original?.Lens.MetadataLines.LastOrDefault(
            line => line.StartsWith("[Setting] SOLROVIACopyIdentity=",
            StringComparison.OrdinalIgnoreCase));
        if (sourceIdentity is not null)
        {
            lens += "SOLROVIACopyIdentity="
                + sourceIdentity["[Setting] SOLROVIACopyIdentity=".Length..] + "\r\n";
        }
        string? sourceEditorIdentity = _original?.Lens.MetadataLines.LastOrDefault(
            line => line.StartsWith("[Setting] SOLROVIACorrectionEditorIdentity=",
            StringComparison.OrdinalIgnoreCase));
        return sourceEditorIdentity is null ? lens
            : lens + "SOLROVIACorrectionEditorIdentity="
                + sourceEditorIdentity["[Setting] SOLROVIACorrectionEditorIdentity=".Length..] + "\r\n";
    }
    /// <summary>
    /// Writes only the table, using the same checks and the same plane selection as the candidate
    /// export. The live array is written directly.
    /// </summary>
    public void ExportCorrectionTable(string path, Mm3dCalibrationWizardState state)
    {
        // Same pending-input adoption as the candidate bundle helper.
        PrepareNativeOutputKForSave(state);
        Check(state, _focusXy is null);
        RequireExportXy(state);
        if (!CanSaveCorrectionTable)
        {
            throw new InvalidOperationException("Calculate the current measured correction before saving it.");
        }
        // The full path is what is compared with the snapshot keys, case-insensitively.
        // Overwriting a snapshotted source would make every later Check fail.
        var full = Path.GetFullPath(path);
        if (!Path.GetExtension(full).Equals(".cor", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Save the correction table as a .cor file.");
        }
        if (_sources.ContainsKey(full))
        {
            throw new InvalidDataException("Save to a new correction file; the active measurement baseline must remain unchanged.");
        }
        PrepareNativePlaneForSave(state);
        RequireNoPendingSaveInputs(state);
        var correctionTable = FocusXyCor;
        if (_planeCor is not null && _accepted.TryGetValue(Mm3dWizardStage.PlaneFocus, out var s)
            && s == Stamp(Mm3dWizardStage.PlaneFocus, state))
        {
            correctionTable = _planeCor;
        }
        if (state.NativeFactoryGeometry || IsDirectionalPlane(state))
        {
            Mm3dFullFieldCalibration.ValidateNativeStoredCor(
                correctionTable, _focusXy is not null ? FocusDomain(state) : Domain(state));
        }
        else
        { Mm3dFullFieldCalibration.ValidateRawCor(correctionTable); }
        File.WriteAllBytes(full, correctionTable);
    }
    /// <summary>
    /// Commits the plane stage for native or directional, non-sparse, enabled plane focus that has
    /// rows but no acceptance at the current stamp.
    /// </summary>
    private void PrepareNativePlaneForSave(Mm3dCalibrationWizardState state)
    {
        if (state.NativeOutputKEdited && _outputKOnly)
        {
            // Output-K only records saved recipe editor values. It has no
            // pending plane row to commit.
            return;
        }
        if ((state.NativeFactoryGeometry || IsDirectionalPlane(state))
            && !state.SparsePlaneFit && state.EnablePlaneFocus
            && state.PlaneRows.Count > 0
            && (!_accepted.TryGetValue(Mm3dWizardStage.PlaneFocus,
                out var acceptedPlane)
                || acceptedPlane != Stamp(Mm3dWizardStage.PlaneFocus, state)))
        {
                CommitStage(Mm3dWizardStage.PlaneFocus, state);
        }
    }
    /// <summary>
    /// Returns a localization key, not a message. Native non-sparse plane layouts return null early
    /// because the preparation step has already committed them.
    /// </summary>
    public string? PendingSaveError(Mm3dCalibrationWizardState state)
    {
        if ((state.NativeFactoryGeometry || IsDirectionalPlane(state))
            && !state.SparsePlaneFit)
        {
            return null;
        }
        // Only check a stage draft if at least one row was given a focus
        // value or a confirmed position.
        if (state.EnablePlaneFocus
            && state.PlaneRows.Any(r => r.FocusS.HasValue || r.PositionConfirmed) &&
            (!_accepted.TryGetValue(Mm3dWizardStage.PlaneFocus, out var accepted)
            || accepted != Stamp(Mm3dWizardStage.PlaneFocus, state)))
        {
            // Rows with neither a focus value nor a confirmed position do not count as a draft.
            return "FocusDraftIncomplete";
        }
        // Height is exempt when the native height sequence was accepted and both native tables are
        // loaded.
        if (state.EnableHeight &&
            (!state.NativeHeightSequence || !state.NativeHeightWorkingAccepted
                || _stf is null || _cfg is null)
            && (!_accepted.TryGetValue(Mm3dWizardStage.Height, out accepted) ||
            accepted != Stamp(Mm3dWizardStage.Height, state)))
        {
            return "HeightDraftIncomplete";
        }
        return null;
    }
    private void RequireNoPendingSaveInputs(
         Mm3dCalibrationWizardState state)
    {
        var error = PendingSaveError(state);
        if (error is not null)
        {
            // The key is translated only when an error is thrown.
            throw new InvalidOperationException(CalibrationText.T(error));
        }
    }
    /// <summary>
    /// Serializes with the source-generated snapshot context, so the digest covers exactly the
    /// properties that context writes.
    /// </summary>
    private static string TrialSnapshotDigest(
        Mm3dCalibrationWizardState state, Mm3dWizardStage stage)
        => TrialSnapshotDigest(state, stage,
        JsonSerializer.SerializeToUtf8Bytes(state,
            Mm3dTrialSnapshotJsonContext.Default.Mm3dCalibrationWizardState));

    private static string TrialSnapshotDigest(Mm3dCalibrationWizardState state,
        Mm3dWizardStage stage, byte[] capturedInputs)
    {
        // The digest tracks the exact captured inputs.
        var inputDigest = Hash(capturedInputs);
        // Only height-stage sample-pattern trials with a sample path mix in the sample file's
        // fingerprint. An edited sample document then changes the digest even when the state is
        // unchanged.
        if (stage != Mm3dWizardStage.Height ||
            state.Trial.Pattern != Mm3dWizardPattern.Mm3dSample ||
            string.IsNullOrWhiteSpace(state.HeightSamplePath))
        {
            return inputDigest;
        }
        return Hash(Encoding.UTF8.GetBytes(
            inputDigest + ":" + Mm3dCalibrationSampleDocument.Fingerprint(
                state.HeightSamplePath)));
    }
    /// <summary>
    /// Maximum uses SMax and Minimum uses SMin. Nature maps large-field to -32768, non-large-field
    /// to 0, and custom to CustomNaturePosition.
    /// </summary>
    private static double ReferenceFocusSignal(Mm3dCalibrationWizardState s)
    {
        var signal = s.HeightReferenceProbe switch
        {
            Mm3dWizardHeightReferenceProbe.Minimum => s.SMin,
            Mm3dWizardHeightReferenceProbe.Maximum => s.SMax,
            Mm3dWizardHeightReferenceProbe.Nature => s.HeightMode switch
            {
                Mm3dWizardHeightMode.LargeField => short.MinValue,
                Mm3dWizardHeightMode.NonLargeField => 0,
                Mm3dWizardHeightMode.CustomNatural => s.CustomNaturePosition,
                _ => throw new InvalidDataException("Choose a valid optical focus mode."),
            },
            _ => throw new InvalidDataException("Choose a valid reference focus position."),
        };
        // Rejects fractional or out-of-range values. For example, 12.5 or 40000 throw, while
        // -32768 passes.
        if (!double.IsFinite(signal) || signal != Math.Truncate(signal)
            || signal is < short.MinValue or > short.MaxValue)
        {
            throw new InvalidDataException("Reference focus probes require signed-16 integer S.");
        }
        return signal;
    }
}
