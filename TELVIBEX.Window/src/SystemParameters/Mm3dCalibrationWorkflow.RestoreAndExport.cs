/*
 * Restores a saved calibration wizard session and publishes a finished lens package.
 * RestoreSession checks the session file's size, schema and integrity digest, and re-checks every
 * stored table and snapshot before copying it into the workflow's fields. It then keeps only the
 * accepted-stage stamps that still match the restored state. ExportPackage requires a current
 * validation stamp. It builds the lens manifest through RetainSourceAffine, ExportSetupMetadata
 * and HasFullWorkingFieldZeroPlaneEvidence, writes every file into a ".pending" folder, inspects
 * it, and only then renames it to the final folder.
 */
using System.IO;
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using TELVIBEX.Core.Laser.Calibration;
namespace TELVIBEX.Window.SystemParameters;

internal sealed partial class Mm3dCalibrationWorkflow : IMm3dCalibrationWizardBackend
{
    /// <summary>
    /// Every restored value is checked before it replaces the workflow's fields. Stages whose
    /// stored stamp no longer matches the recomputed stamp are dropped rather than trusted.
    /// </summary>
    public Mm3dCalibrationWizardState RestoreSession(string path)
    {
        if (_busy) throw new InvalidOperationException("Stop the current trial first.");
        // 33,554,432 bytes is 32 MiB; the size is checked before the whole file is read into
        // memory.
        if (new FileInfo(path).Length > 33_554_432) throw new InvalidDataException("Calibration session too large.");
        var raw = File.ReadAllText(path);
        Mm3dDirectionalFocusPersistence.ValidateJsonBudget(raw);
        var saved = global::System.Text.Json.JsonSerializer.Deserialize<SavedSession>(raw)
            ?? throw new InvalidDataException("Empty calibration session.");
        // Integrity is cleared before hashing so the digest never covers itself.
        var integrity = saved.Integrity; saved.Integrity = null!;
        // A second digest is taken over the raw JSON tree with Integrity nulled, so a session
        // still matches if typed re-serialization would change its text.
        var immutable = System.Text.Json.Nodes.JsonNode.Parse(raw)
            ?? throw new InvalidDataException("Empty calibration data.");
        immutable["Integrity"] = null;
        // Because && binds tighter than ||, the schema must always match, while the digest may
        // match either form.
        if (saved.Schema != "SOLROVIA.FullCalibration/1"
            || integrity != Digest(saved) && integrity != Digest(immutable))
            throw new InvalidDataException("Calibration session contents changed or have an unsupported schema.");
        // The base file is re-read from its recorded path and imported again as a check. Its bytes
        // are cached under the full path; a missing file makes ReadAllBytes throw.
        if (!string.IsNullOrWhiteSpace(saved.State.BaseFilePath))
        {
            var baseBytes = File.ReadAllBytes(saved.State.BaseFilePath);
            Mm3dCorrectionBaseImport.Import(Path.GetExtension(saved.State.BaseFilePath),
                baseBytes, saved.State.GcdZOffset);
            _sources[Path.GetFullPath(saved.State.BaseFilePath)] = baseBytes;
        }
        Check(saved.State, false);
        // Native-factory or directional-plane sessions store grid-format tables; other sessions
        // hold raw correction tables with their own validator.
        foreach (var cor in new[] { saved.BaseCor, saved.XyBase, saved.XyCor, saved.PlaneCor }.Where(x => x != null))
        {
            if (saved.State.NativeFactoryGeometry || IsDirectionalPlane(saved.State))
                Mm3dCorGrid.Parse(cor!);
            else
                Mm3dFullFieldCalibration.ValidateRawCor(cor!);
        }
        saved.BowGeometry?.Validate();
        _bowGeometry = saved.BowGeometry?.Clone();
        _baseCor = saved.BaseCor; _resetXyBasis = saved.ResetXyBasis;
        _xyBase = saved.XyBase; _xyCor = saved.XyCor; _planeCor = saved.PlaneCor;
        // Each non-null XY snapshot is checked against the restored state before any of them is
        // assigned.
        foreach (var snapshot in new[] { saved.AcceptedXy, saved.BasisXy, saved.FocusXy, saved.ResetXyBasis }.Where(value => value != null).Cast<FocusXySnapshot>())
            ValidateFocusXy(snapshot, saved.State);
        _acceptedXy = saved.AcceptedXy; _basisXy = saved.BasisXy;
        _focusXy = saved.FocusXy; _xyDomainRecoveryError = saved.XyDomainRecoveryError;
        // Both sides compare null-ness, so this throws exactly when one of the two focus files is
        // present without the other.
        if (saved.OutputKStf == null != (saved.OutputKCfg == null))
            throw new InvalidDataException("The retained K-only focus pair is incomplete.");
        // The configuration is parsed first so the STF table can be validated against it.
        if (saved.OutputKStf != null)
            Mm3dFocusConfigParser.Parse(saved.OutputKCfg)
                .ValidateStfTable(Mm3dStfV3Parser.Parse(saved.OutputKStf));
        _outputKStf = saved.OutputKStf; _outputKCfg = saved.OutputKCfg;
        _outputKOnly = saved.OutputKOnly;
        _stf = saved.Stf; _cfg = saved.Cfg; _xyStamp = saved.XyStamp;
        _height = saved.Height == null ? null : Mm3dHeightCalibrationSession.FromJson(saved.Height);
        // A restored height session never counts as live, so the position has to be established
        // again.
        _heightPositionLive = false;
        _planeReferenceFocusS = saved.PlaneReferenceFocusS;
        _heightBaseBytes = saved.HeightBaseline;
        _heightBase = _heightBaseBytes == null ? null : Mm3dStfV3Parser.Parse(_heightBaseBytes);
        _heightConfiguration = saved.HeightConfiguration;
        // Stamps are recomputed from the restored state. For example, an entry whose stored stamp
        // differs from Stamp(key, state) is silently skipped, and its stage is no longer
        // completed.
        _accepted.Clear();
        ValidateVisualSource(saved.State);
        foreach (var item in saved.Accepted)
            if (item.Value == Stamp(item.Key, saved.State)) _accepted.Add(item.Key, item.Value);
        _validationPassed = _accepted.ContainsKey(Mm3dWizardStage.Validation);
        saved.State.CompletedStages = _accepted.Keys.OrderBy(x => x).ToList();
        // A manual-input grid or proportional result computed by a different algorithm revision
        // cannot be reused. Everything from the XY stage onward is invalidated, including height
        // data.
        var storedGridChanged = saved.State.Method == Mm3dWizardMethod.Grid
            && saved.ManualGridAlgorithmRevision != GridAlgorithmRevision(saved.State);
        var storedProportionalForwardingChanged = saved.State.Method == Mm3dWizardMethod.Proportional
            && saved.ManualProportionalAlgorithmRevision != ProportionalAlgorithmRevision(saved.State);
        if (saved.State.XyInputKind == Mm3dWizardXyInputKind.Manual
            && (storedGridChanged || storedProportionalForwardingChanged))
        {
            InvalidateFrom(Mm3dWizardStage.Xy, saved.State);
            _xyCor = _planeCor = null; _xyStamp = null;
            _acceptedXy = _focusXy = null;
            _height = null; _heightConfiguration = null;
        }
        RecoverLegacyXyDomain(saved);
        // The stored output directory is discarded in favour of the default one, and the height
        // reference confirmation has to be given again.
        saved.State.OutputDirectory = CreateDefaultState().OutputDirectory;
        saved.State.HeightReferencePositionConfirmed = false;
        _issuedPlan = null;
        return saved.State;
    }
    /// <summary>
    /// Writes an ASCII header line followed by one newline-separated line per row. Each line holds
    /// eight round-trip-formatted values, and no newline follows the last row.
    /// </summary>
    private static byte[] StfBytes(Mm3dStfV3Table table) => Encoding.ASCII.GetBytes("EasternLogic STF FileFormat V3.0\n" + string.Join("\n", table.Rows.Select(r => FormattableString.Invariant($"{r.FocusS:R} {r.Z:R} {r.ScaleXPositive:R} {r.ScaleYPositive:R} {r.ScaleXNegative:R} {r.ScaleYNegative:R} {r.OffsetX:R} {r.OffsetY:R}"))));
    /// <summary>
    /// The manifest's literal identity affine block is swapped for the original lens geometry, or a
    /// default geometry when there is no original. The match is ordinal and includes CRLFs, so any
    /// other layout is left unchanged. The replacement also adds two rotate-center lines.
    /// </summary>
    private string RetainSourceAffine(string manifest, byte[] correction)
    {
        var geometry = _original == null
            ? new Mm3dLensGeometry()
            : Mm3dLensGeometry.FromLens(_original.Lens);
        manifest = manifest.Replace("ScaleX=1\r\nScaleY=1\r\nOffsetX=0\r\nOffsetY=0\r\nRotateAngle=0\r\n",
            FormattableString.Invariant($"ScaleX={geometry.ScaleX:R}\r\nScaleY={geometry.ScaleY:R}\r\nOffsetX={geometry.OffsetX:R}\r\nOffsetY={geometry.OffsetY:R}\r\nRotateAngle={geometry.RotateAngle:R}\r\nRotate CenterX={geometry.RotateCenterX:R}\r\nRotate CenterY={geometry.RotateCenterY:R}\r\n"), StringComparison.Ordinal);
        // Bow geometry is written when one is loaded, or when the original lens already carried a
        // bow hash line. It is tied to this correction table through the table's hash.
        if (_bowGeometry != null || _original?.Lens.MetadataLines.Any(line =>
            line.StartsWith("[Setting] SOLROVIABowGeometryCorSha256=", StringComparison.OrdinalIgnoreCase)) == true)
            manifest = WriteBowGeometry(manifest, _bowGeometry ?? geometry, Hash(correction));
        return manifest;
    }
    /// <summary>
    /// Returns K and the setup metadata lines that ExportPackage appends to the manifest.
    /// </summary>
    private (double K, string Metadata) ExportSetupMetadata(Mm3dCalibrationWizardState state)
    {
        var exportState = FocusExportState(state);
        // When existing XY is kept for focus but no focus snapshot exists, the defaults and the
        // saved lens preferences are used instead. Listed load failures are ignored, leaving plain
        // defaults.
        if (state.ExistingXyForFocus && _focusXy == null)
        {
            exportState = CreateDefaultState();
            try { Mm3dCalibrationSetupPreferences.Restore(LensPath, exportState, null); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or InvalidOperationException) { }
        }
        Domain(exportState);
        // A ring count that fails validation for this K is written as 1.
        var ring = Mm3dCalibrationSetupPreferences.IsPlaneRingCountValid(exportState.RingCount, exportState.K, false) ? exportState.RingCount : 1;
        var planeRing = Mm3dCalibrationSetupPreferences.IsPlaneRingCountValid(exportState.PlaneRingCount, exportState.K, false) ? exportState.PlaneRingCount : 1;
        // A native factory geometry without its own focus snapshot widens the span to the larger
        // of field and calibration span.
        var span = exportState.NativeFactoryGeometry && !exportState.BarrelGridXyOnly && _focusXy == null
            ? Math.Max(exportState.FieldMm, exportState.CalibrationSpanMm)
            : exportState.CalibrationSpanMm;
        return (exportState.K, FormattableString.Invariant($"RingCountDefault={ring}\r\nZCorRingCount={planeRing}\r\nSOLROVIACalibrationSpanMm={span:R}\r\nSOLROVIAXyMethod={exportState.Method}\r\nSOLROVIAGridSize={exportState.GridSize}\r\nSOLROVIAGridAlgorithm={exportState.Interpolation}\r\n") +
            (state.PlaneFocusMethod == Mm3dPlaneFocusMethod.Directional || state.DirectionalFocus != null
                ? $"SOLROVIAPlaneFocusMethod={state.PlaneFocusMethod}\r\n" +
                  $"SOLROVIADirectionalFocus={JsonSerializer.Serialize(state.DirectionalFocus ?? new Mm3dDirectionalFocusSettings())}\r\n" : ""));
    }
    /// <summary>
    /// Every plane row must be confirmed with FocusS exactly 0; a null FocusS also fails.
    /// Directional, sparse or disabled plane focus, or an empty row list, never counts.
    /// </summary>
    private bool HasFullWorkingFieldZeroPlaneEvidence(Mm3dCalibrationWizardState state)
    {
        if (IsDirectionalPlane(state) || state.SparsePlaneFit
            || !state.EnablePlaneFocus || state.PlaneRows.Count == 0
            || state.PlaneRows.Any(row => !row.PositionConfirmed || row.FocusS != 0)) return false;
        var exportedPlane = CreatePlane(state).Samples;
        // The last exported sample must reach half the working-field diagonal. For example, a
        // working field of 100 mm needs a radius of at least 70.71 mm, less a 1e-8 tolerance.
        return exportedPlane[^1].RadiusMm + 1e-8
            >= Math.Sqrt(2) * GetFocusDomain(state).WorkingFieldMm / 2;
    }
    public Mm3dLensPackage ExportPackage(string outputDirectory, Mm3dCalibrationWizardState state)
    {
        Check(state, true);
        RequirePrevious(Mm3dWizardStage.Validation, state);
        // The validation token must still equal the stamp of the current state, so any change
        // after validation blocks publishing.
        if (!CanExport || !_accepted.TryGetValue(Mm3dWizardStage.Validation, out var token)
            || token != Stamp(Mm3dWizardStage.Validation, state))
            throw new InvalidOperationException("Complete independent validation of the final candidate before publishing it. Drafts can be saved as sessions.");
        var exportDomain = ExportDomain(state);
        var exportState = FocusExportState(state);
        var setup = ExportSetupMetadata(state);
        var lensName = LensName;
        if (lensName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new InvalidDataException("Invalid lens name.");
        var root = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(root);
        // Ten hex characters of a new GUID keep repeated exports of the same lens in separate
        // folders.
        var final = Path.Combine(root, lensName + "-Calibration-" + Guid.NewGuid().ToString("N")[..10]);
        var stage = final + ".pending";
        Directory.CreateDirectory(stage);
        try
        {
            // The plane correction wins over the XY correction, and the same bytes are written
            // under both extensions.
            var finalCor = _planeCor ?? FocusXyCor;
            File.WriteAllBytes(Path.Combine(stage, lensName + ".cor"), finalCor);
            File.WriteAllBytes(Path.Combine(stage, lensName + ".scx"), finalCor);
            // The identity affine fields here are the exact text RetainSourceAffine searches for.
            var manifest = FormattableString.Invariant($"[config]\r\nField={exportState.FieldMm:R}\r\nTrueField={exportState.FieldMm:R}\r\nK={setup.K:R}\r\n3D=1\r\nUseCor=1\r\nCorName={lensName}\r\nScaleX=1\r\nScaleY=1\r\nOffsetX=0\r\nOffsetY=0\r\nRotateAngle=0\r\nDistortionX=0\r\nDistortionXN=0\r\nDistortionY=0\r\nDistortionYN=0\r\nTrapezoidX=0\r\nTrapezoidY=0\r\nOrthoX=0\r\nOrthoY=0\r\n[Setting]\r\nLensCorMethod=SCX\r\nSOLROVIACoordinateSpanMm={exportDomain.AddressSpanMm:R}\r\n");
            manifest = RetainSourceAffine(manifest, finalCor);
            manifest += setup.Metadata;
            manifest = RetainSourceCopyIdentity(manifest);
            manifest = manifest.Replace("LensCorMethod=SCX", "LensCorMethod=COR", StringComparison.Ordinal);
            manifest += "SOLROVIACalibrationSchema=Full/1\r\n";
            manifest += ExportDirectionalFocusMetadata(state, finalCor);
            var storedPlane = _stf != null && _cfg != null;
            // The table is read as 65×65 = 4225 records of 12 bytes, and the int32 at offset 8 of
            // every record must be zero. For example, record 1 reads bytes 20–23. A table shorter
            // than 50,700 bytes throws here, and the staging folder is removed.
            var plainSingleField = System.Linq.Enumerable.Range(0, 65 * 65)
                .All(index => BinaryPrimitives.ReadInt32LittleEndian(finalCor.AsSpan(index * 12 + 8, 4)) == 0);
            var machineMappable = plainSingleField && HasFullWorkingFieldZeroPlaneEvidence(state);
            if (plainSingleField && !machineMappable)
                manifest += storedPlane
                    ? "SOLROVIACalibrationScope=StoredPlane\r\n"
                    : "SOLROVIACalibrationScope=XYOnly\r\nSOLROVIAFixedFocusS=0\r\n";
            // Only mappable tables get a planar-focus evidence file. The manifest records SHA-256
            // hashes of that file and of the correction table.
            if (machineMappable)
            {
                var planarFocus = CreatePlane(state);
                foreach (var row in state.PlaneRows)
                {
                    // HasFullWorkingFieldZeroPlaneEvidence has already required every FocusS to be
                    // 0, so the value is present here.
                    planarFocus.SetFocusS(row.Id, row.FocusS!.Value);
                    planarFocus.ConfirmSample(row.Id);
                }
                var evidence = new UTF8Encoding(false).GetBytes(planarFocus.ToJson());
                var evidenceFileName = lensName + ".planar-focus.json";
                File.WriteAllBytes(Path.Combine(stage, evidenceFileName), evidence);
                manifest += "SOLROVIAPlanarFocusVerified=true\r\n" +
                            $"SOLROVIAPlanarFocusEvidenceFile={evidenceFileName}\r\n" +
                            $"SOLROVIAPlanarFocusEvidenceSha256={Hash(evidence)}\r\n" +
                            $"SOLROVIAPlanarFocusCorSha256={Hash(finalCor)}\r\n";
            }
            // Encoding.Unicode writes UTF-16 little-endian with a byte-order mark.
            File.WriteAllText(Path.Combine(stage, lensName + ".lens"), manifest, Encoding.Unicode);
            if (_stf != null && _cfg != null)
            {
                File.WriteAllBytes(Path.Combine(stage, lensName + ".stf"), _stf);
                File.WriteAllBytes(Path.Combine(stage, lensName + ".cfg"), _cfg);
            }
            SaveSession(Path.Combine(stage, "calibration-session.json"), state);
            File.WriteAllText(Path.Combine(stage, "calibration-validation.json"),
                global::System.Text.Json.JsonSerializer.Serialize(new
                {
                    schema = "SOLROVIA.CalibrationValidation/1",
                    method = state.Method.ToString(),
                    xy_source = state.ExistingXyForFocus
                        ? "retained_lens_table"
                        : "measurement",
                    domain = exportDomain,
                    final_cor_sha256 = Hash(finalCor),
                    source_revision = state.BaselineRevision,
                    measured_validation = true,
                    automatic_precision_certification = false,
                    state.ValidationToleranceMm,
                    rows = state.ValidationRows.Select(RowData).ToArray()
                }, JsonOptions), new UTF8Encoding(false));
            // The staged package is inspected before the rename, so a package that fails
            // inspection never gets the final name. It is inspected again afterwards at its final
            // path to produce the result.
            Mm3dLensPackageService.Inspect(Path.Combine(stage, lensName + ".lens"), false);
            Directory.Move(stage, final);
            var output = Mm3dLensPackageService.Inspect(Path.Combine(final, lensName + ".lens"), false);
            RegisterBarrelGridCandidate(state, output);
            return output;
        }
        catch
        {
            // On any failure before the rename, the partial staging folder is deleted and the
            // exception is rethrown unchanged.
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            throw;
        }
    }
}
