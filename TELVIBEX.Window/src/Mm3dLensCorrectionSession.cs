/*
 * Edits an SCX-based lens bundle in memory and exports the result as a new bundle next to the
 * source. The constructor captures each source file's bytes once and checks them against the
 * inspection hashes. Every preview, apply and export step rereads those files and compares bytes,
 * so any outside change stops the edit. Edits change two pieces of shared state, the source grid
 * and the geometry, and each apply method test-builds a table from its candidate before committing
 * it. A history list records manual and visual steps and already applied measurement IDs, and it
 * is written into the exported receipt.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Window;

internal sealed class Mm3dLensCorrectionSession
{
    /// <summary>
    /// Inspection result of the opened lens; it supplies the paths, the hashes, the original lens
    /// parameters and any focus data.
    /// </summary>
    private readonly Mm3dLensPackage _baseline;
    /// <summary>
    /// Captured bytes keyed by path, with keys compared case-insensitively; VerifySourcesUnchanged
    /// rereads each entry and compares it.
    /// </summary>
    private readonly Dictionary<string, byte[]> _sourceFiles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds anonymous objects for steps taken in this session and cloned JSON elements loaded from
    /// a receipt; both serialize into the exported receipt.
    /// </summary>
    private readonly List<object> _manualHistory = [];
    /// <summary>
    /// Measurement IDs already applied, including any loaded from a matching receipt, so a repeated
    /// measurement is rejected.
    /// </summary>
    private readonly HashSet<string> _appliedManualMeasurements = new(StringComparer.Ordinal);
    /// <summary>
    /// The COR the bundle started with: the file on disk if present, otherwise one built from the
    /// SCX and lens parameters. Preview diffs and the Z column of visual inverse grids come from
    /// it.
    /// </summary>
    private readonly byte[] _baselineFinalGrid;
    private readonly byte[] _baselineLens;
    /// <summary>
    /// Grid the preview is built from; it starts as the captured SCX and is replaced by manual-grid
    /// and visual-inverse results.
    /// </summary>
    private byte[] _sourceGrid;
    private object? _visualEvidence;
    /// <summary>
    /// Set while the source grid holds a manual or visual XY result instead of the captured SCX;
    /// photo parameters then restart from the captured SCX and the inspected lens geometry.
    /// </summary>
    private bool _visualReplacedXy;
    private readonly bool _baselineCorExisted;
    /// <summary>
    /// Null until ApplyManualFocus runs; after that it overrides the captured STF for the focus
    /// table, the fingerprint and the export.
    /// </summary>
    private byte[]? _manualFocusBytes;

    internal bool HasFocusMapping => _baseline.HasFocusMapping;
    internal Mm3dFocusConfig? FocusConfig => _baseline.FocusConfig;
    /// <summary>
    /// Reparses the manual bytes on each access; otherwise returns the inspected table, which is
    /// expected only when a focus mapping exists.
    /// </summary>
    internal Mm3dStfV3Table FocusTable => _manualFocusBytes is not null ? Mm3dStfV3Parser.Parse(_manualFocusBytes) : _baseline.Stf!;
    /// <summary>
    /// Any change to a serialized geometry value gives a different fingerprint, which is how manual
    /// snapshots detect geometry edits.
    /// </summary>
    internal string GeometryFingerprint => Hash(JsonSerializer.SerializeToUtf8Bytes(Geometry));
    /// <summary>
    /// Empty string when there is no focus mapping; after a manual focus edit it hashes the manual
    /// STF, so later callers must pass that new value.
    /// </summary>
    internal string FocusFingerprint => HasFocusMapping
        ? Hash(_manualFocusBytes ?? _sourceFiles[_baseline.StfPath!])
        : string.Empty;
    internal Mm3dLensGeometry Geometry { get; private set; }
    internal string LensPath => _baseline.LensPath;
    internal string SourceGridPath => _baseline.SourceGridPath;
    internal double FieldSizeMm => _baseline.PhysicalFieldSizeMm;
    internal string LensName => _baseline.LensName;
    internal string ManualSummary { get; private set; } = string.Empty;
    internal string VisualSummary { get; private set; } = string.Empty;

    internal Mm3dLensCorrectionSession(string lensPath)
    {
        // Inspection supplies the hashes that Capture checks the reread bytes against, so a file
        // changed between inspection and capture is refused.
        _baseline = Mm3dLensPackageService.Inspect(lensPath);
        if (_baseline.Lens.CorrectionMethod != Mm3dLensCorrectionMethod.Scx)
        {
            throw new InvalidDataException("Editing requires an SCX source bundle; a final COR alone cannot recover its original lens parameters.");
        }

        _baselineLens = Capture(_baseline.LensPath, _baseline.Lens.SourceSha256);
        _sourceGrid = Capture(_baseline.SourceGridPath, _baseline.SourceGrid.SourceSha256);
        Geometry = Mm3dLensGeometry.FromLens(_baseline.Lens);
        // When no final COR exists, the baseline is built from the SCX and lens geometry instead,
        // and VerifySourcesUnchanged later refuses a COR that appears.
        _baselineCorExisted = File.Exists(_baseline.GridPath);
        if (_baselineCorExisted)
        {
            _baselineFinalGrid = Capture(_baseline.GridPath, _baseline.Grid.SourceSha256);
        }
        else
        {
            _baselineFinalGrid = Mm3dCorrectionTableBuilder.Build(_sourceGrid, Geometry);
        }
        if (_baseline.HasFocusMapping)
        {
            // Focus files are captured so they are rechecked on every step and copied into the
            // export from the captured bytes.
            Capture(_baseline.StfPath!, _baseline.Stf!.SourceSha256);
            Capture(_baseline.FocusConfigPath!, _baseline.FocusConfig!.SourceSha256);
        }
        // Rebuilding from the SCX and lens parameters must reproduce the baseline COR byte for
        // byte; when no COR existed, both sides are built from the same inputs.
        if(!Mm3dCorrectionTableBuilder.Build(_sourceGrid, Geometry).AsSpan().SequenceEqual(_baselineFinalGrid))
        {
            throw new InvalidDataException("The existing COR contains changes not reproduced by its SCX and lens parameters. Select the original baseline lens before importing a visual correction result, so existing corrections are not silently lost.");
        }
        // History loads last because it compares the receipt against the hashes of the captured
        // lens and the baseline COR.
        LoadManualHistory();
    }

    // Capture once: the receipt's identity claim must match the bytes written later.
    private byte[] Capture(string path, string expectedSha256)
    {
        // Hash emits lowercase hex, and the expected value is compared case-insensitively.
        var bytes = File.ReadAllBytes(path);
        if (!string.Equals(Hash(bytes), expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("A lens file changed during inspection: " + path);
        }
        // Dictionary.Add throws if the same path, compared case-insensitively, is captured twice.
        _sourceFiles.Add(path, bytes);
        return bytes;
    }

    /// <summary>
    /// Checks the sources and the field size, then builds the COR from the current source grid and
    /// geometry; the apply and export steps go through it.
    /// </summary>
    internal byte[] BuildPreview()
    {
        VerifySourcesUnchanged();
        // Exact double comparison against the field of the inspected lens.
        if (Geometry.FieldMm != _baseline.Lens.FieldMm) throw new InvalidDataException("A correction edit cannot change the physical lens field.");
        return Mm3dCorrectionTableBuilder.Build(_sourceGrid, Geometry);
    }

    internal string DescribePreview()
    {
        var e = BuildPreview();
        var changed = 0;
        var min = new[] { int.MaxValue, int.MaxValue, int.MaxValue };
        var max = new[] { int.MinValue, int.MinValue, int.MinValue };
        // Each of the 65 × 65 nodes is 12 bytes: X, Y and Z as little-endian Int32 at offsets 0, 4
        // and 8. For example, node 2 starts at byte 24 and its Z occupies bytes 32 to 35.
        for (var i = 0; i < 65 * 65; i++)
        {
            var at = i * 12;
            // A node counts as changed when any of its 12 bytes differs from the baseline COR.
            if (!e.AsSpan(at, 12).SequenceEqual(_baselineFinalGrid.AsSpan(at, 12))) changed++;
            for (var axis = 0; axis < 3; axis++)
            {
                // Ranges are reported after integer division by 10, which truncates toward zero:
                // 12345 shows as 1234 and -12345 as -1234.
                var v = BinaryPrimitives.ReadInt32LittleEndian(e.AsSpan(at + axis * 4, 4)) / 10;
                min[axis] = Math.Min(min[axis], v);
                max[axis] = Math.Max(max[axis], v);
            }
        }
        return $"{LensName} · {FieldSizeMm} × {FieldSizeMm} mm\n" + $"COR 65 × 65 · {e.Length:N0} bytes\n" + $"Δ nodes: {changed}/{65 * 65}\n" + $"X: {min[0]}..{max[0]}  Y: {min[1]}..{max[1]}  Z: {min[2]}..{max[2]}\n" + $"SHA-256: {Hash(e)}\n" + VisualSummary + "\n" + ManualSummary;
    }

    /// <summary>
    /// The snapshot and reference checks run first, then the duplicate check, and state changes
    /// only after the candidate geometry builds without throwing.
    /// </summary>
    internal void ApplyManualBasic(Mm3dManualBasicMeasurements measurements, string expectedCorSha256, string expectedGeometryFingerprint, string expectedFocusFingerprint, string summary)
    {
        VerifyManualSnapshot(expectedCorSha256, expectedGeometryFingerprint, expectedFocusFingerprint);
        ValidateManualGridReference();
        // The ID is the lowercase SHA-256 of the JSON of the method tag and the measurements, so
        // identical measurements always give the same ID.
        var measurementId = ManualMeasurementId("BASIC", measurements, expectedCorSha256, expectedGeometryFingerprint);
        if (_appliedManualMeasurements.Contains(measurementId))
        {
            throw new InvalidDataException("This measurement has already been applied. Re-measure before another correction.");
        }

        var candidate = Mm3dManualCorrectionBuilder.SolveBasic(Geometry, measurements);
        // The built table is discarded; the call only lets any exception stop the edit before
        // Geometry changes.
        Mm3dCorrectionTableBuilder.Build(_sourceGrid, candidate);
        Geometry = candidate;
        _appliedManualMeasurements.Add(measurementId);
        _manualHistory.Add(new
        {
            method = "MANUAL_RULER_ORIGIN_ANGLE_INITIAL_ADJUSTMENT",
            baseline_cor_sha256 = expectedCorSha256,
            baseline_geometry_sha256 = expectedGeometryFingerprint,
            baseline_focus_sha256 = expectedFocusFingerprint,
            measurements,
            measurement_id = measurementId,
            requires_remeasurement = true
        });
        ManualSummary = summary;
    }

    /// <summary>
    /// Applies only with a focus mapping, and it reads FocusTable, so after a manual focus edit the
    /// manual rows are checked. Exactly one row with Z = 0 must exist, with all four scales at 1
    /// and both offsets at 0; zero or two such rows fail.
    /// </summary>
    internal void ValidateManualGridReference()
    {
        VerifySourcesUnchanged();
        if (!HasFocusMapping) return;
        var z0 = FocusTable.Rows.Where(row => row.Z == 0).ToArray();
        if (z0.Length != 1) throw new InvalidDataException("Manual XY grids require a Z=0 reference row in the focus table.");
        var reference = z0[0];
        if (reference.ScaleXPositive != 1 || reference.ScaleXNegative != 1 || reference.ScaleYPositive != 1 || reference.ScaleYNegative != 1 || reference.OffsetX != 0 || reference.OffsetY != 0)
        {
            throw new InvalidDataException("Manual XY grids require neutral STF XY scale/offset at Z=0. Establish the correct reference plane before measuring.");
        }
    }

    internal void ApplyManualGrid(Mm3dManualGridDefinition definition, IReadOnlyList<Mm3dManualMeasurement> measurements, double edgeBlendFraction, string expectedCorSha256, string expectedGeometryFingerprint, string expectedFocusFingerprint, string summary)
    {
        VerifyManualSnapshot(expectedCorSha256, expectedGeometryFingerprint, expectedFocusFingerprint);
        ValidateManualGridReference();
        // Sorting by Index makes the ID independent of the order in which the measurements arrive.
        var completeMeasurements = measurements.OrderBy(row => row.Index).ToArray();

        var measurementInput = new
        {
            definition.GridSize,
            definition.SpanMm,
            measurements = completeMeasurements
        };
        var measurementId = ManualMeasurementId("GRID", measurementInput, expectedCorSha256, expectedGeometryFingerprint);
        if (_appliedManualMeasurements.Contains(measurementId))
        {
            throw new InvalidDataException("This measurement grid has already been applied. Re-measure before another correction.");
        }
        // The builder receives the current preview COR and a geometry clone, so it works on the
        // table as it is currently corrected.
        var result = Mm3dManualCorrectionBuilder.Build(
            BuildPreview(),
            Geometry.Clone(),
            definition,
            completeMeasurements,
            edgeBlendFraction);
        // The solved table becomes the source grid. The geometry built on it has distortion,
        // trapezoid and ortho set to zero and advance turned off, while scale, offset and rotation
        // are kept.
        var neutralGeometry = Geometry.Clone();
        neutralGeometry.DistortionX = neutralGeometry.DistortionXN = neutralGeometry.DistortionY = neutralGeometry.DistortionYN = 0;
        neutralGeometry.TrapezoidX = neutralGeometry.TrapezoidY = neutralGeometry.OrthoX = neutralGeometry.OrthoY = 0;
        neutralGeometry.UseDistortionAdvance = false;
        // Test build only; any exception leaves the source grid, geometry and history unchanged.
        Mm3dCorrectionTableBuilder.Build(result.CorBytes, neutralGeometry);
        _sourceGrid = result.CorBytes;
        Geometry = neutralGeometry;
        // Marks the XY as replaced, so a later photo-parameter step restarts from the captured
        // SCX.
        _visualReplacedXy = true;
        _appliedManualMeasurements.Add(measurementId);
        _manualHistory.Add(new
        {
            method = "MANUAL_BILINEAR_INVERSE_COMPOSED_WITH_BASELINE",
            baseline_cor_sha256 = expectedCorSha256,
            baseline_geometry_sha256 = expectedGeometryFingerprint,
            reference_z_mm = 0,
            focus_sha256 = FocusFingerprint,
            input = measurementInput,
            result.OutsidePolicy,
            result.EdgeBlendFraction,
            result.FullStrengthNodeCount,
            result.BlendedNodeCount,
            result.UnchangedNodeCount,
            result.PreservedBaselineNonPositiveCellCount,
            result.RmsBeforeMm,
            result.MaxBeforeMm,
            result.HasPhysicalValidation,
            measurement_id = measurementId
        });
        ManualSummary = summary;
    }

    internal void ApplyManualFocus(IReadOnlyList<Mm3dStfV3Row> rows, string expectedFocusFingerprint, string summary)
    {
        VerifySourcesUnchanged();
        // Only the STF bytes change here; the geometry and the source grid are untouched.
        if (!HasFocusMapping || !string.Equals(FocusFingerprint, expectedFocusFingerprint, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The focus baseline changed. Reopen the manual focus table.");
        var focusBytes = Mm3dManualFocusTable.Build(rows, FocusConfig);
        _manualFocusBytes = focusBytes;
        _manualHistory.Add(new
        {
            method = "MANUAL_FOCUS_STF_ROWS",
            baseline_stf_sha256 = expectedFocusFingerprint,
            output_stf_sha256 = Hash(focusBytes),
            rows = rows.ToArray(),
            cfg_sha256 = _baseline.FocusConfig!.SourceSha256,
            requires_remeasurement = true
        });
        ManualSummary = summary;
    }

    /// <summary>
    /// All three values must match what the caller measured against: the preview COR hash, the
    /// geometry fingerprint and the focus fingerprint. The COR check rebuilds the preview, so it
    /// also rechecks the sources.
    /// </summary>
    private void VerifyManualSnapshot(string corSha256, string geometryFingerprint, string focusFingerprint)
    {
        if (!string.Equals(Hash(BuildPreview()), corSha256, StringComparison.OrdinalIgnoreCase) || !string.Equals(GeometryFingerprint, geometryFingerprint, StringComparison.OrdinalIgnoreCase) || !string.Equals(FocusFingerprint, focusFingerprint, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The lens parameters or COR changed after the measurement snapshot. Reopen the manual workflow.");
    }

    private static string ManualMeasurementId(string method, object measurements, string cor, string geometry) => Hash(JsonSerializer.SerializeToUtf8Bytes(new { method, measurements }));

    /// <summary>
    /// Reads a receipt next to the lens and adopts its history only if the schema matches and its
    /// output lens and final COR hashes equal the captured lens and the baseline COR. A missing or
    /// non-matching receipt is ignored, while an oversized or malformed one throws.
    /// </summary>
    private void LoadManualHistory()
    {
        var receiptPath = Path.Combine(Path.GetDirectoryName(_baseline.LensPath)!, "correction-receipt.json");
        if (!File.Exists(receiptPath)) return;
        try
        {
            // 8 × 1024 × 1024 = 8,388,608 bytes; the size is checked before the file is read.
            const int maximumReceiptBytes = 8 * 1024 * 1024;
            if (new FileInfo(receiptPath).Length > maximumReceiptBytes)
            {
                throw new InvalidDataException("The correction history exceeds the supported size.");
            }
            using var document = JsonDocument.Parse(File.ReadAllBytes(receiptPath));
            var root = document.RootElement;
            if (!root.TryGetProperty("schema", out var schema) || schema.GetString() != "solrovia-mm3d-correction-edit-v1" || !root.TryGetProperty("output_lens_sha256", out var lensHash) || !string.Equals(lensHash.GetString(), Hash(_baselineLens), StringComparison.OrdinalIgnoreCase) || !root.TryGetProperty("final_cor_sha256", out var finalCor) || !string.Equals(finalCor.GetString(), Hash(_baselineFinalGrid), StringComparison.OrdinalIgnoreCase) || !root.TryGetProperty("manual_history", out var history))
            {
                return;
            }
            foreach (var item in history.EnumerateArray())
            {
                // Clone detaches each element from the document, which is disposed when this
                // method returns.
                _manualHistory.Add(item.Clone());
                // Entries without a string measurement_id stay in the history but block no future
                // measurement.
                if (item.TryGetProperty("measurement_id", out var measurementId) && measurementId.ValueKind == JsonValueKind.String)
                {
                    _appliedManualMeasurements.Add(measurementId.GetString()!);
                }
            }
        }
        catch (JsonException error)
        {
            // Only JSON parse errors are wrapped here; a manual_history value that is not an array
            // throws InvalidOperationException from EnumerateArray.
            throw new InvalidDataException("The correction history is not valid JSON.", error);
        }
    }

    internal void ApplyPhotoParameters(Mm3dVisualCorrectionCandidate candidate, string summary)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        VerifySourcesUnchanged();// All source bytes must still be the exact selected baseline package.
        // The SCX hash is checked against the originally captured SCX, not against the current
        // source grid.
        if (candidate.FieldSizeMm != FieldSizeMm || !string.Equals(candidate.BaselineLensSha256, Hash(_baselineLens), StringComparison.OrdinalIgnoreCase) || !string.Equals(candidate.SourceScxSha256, Hash(_sourceFiles[_baseline.SourceGridPath]), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The photo candidate does not belong to this exact lens and source SCX.");
        }
        var replacedManualXy = _visualReplacedXy;
        // After a manual grid or a visual inverse grid, the grid goes back to the captured SCX and
        // the geometry back to the inspected lens, so the photo values do not stack on a replaced
        // XY table. Otherwise they are applied on top of the current geometry.
        var grid = _visualReplacedXy ? _sourceFiles[_baseline.SourceGridPath] : _sourceGrid;
        var candidateGeometry = _visualReplacedXy ? Mm3dLensGeometry.FromLens(_baseline.Lens) : Geometry.Clone();
        // Only X distortion and X trapezoid come from the candidate; the Y terms keep the values
        // of the starting geometry.
        candidateGeometry.DistortionX = candidate.DistortionX;
        candidateGeometry.DistortionXN = candidate.DistortionXN;
        candidateGeometry.TrapezoidX = candidate.TrapezoidX;
        candidateGeometry.UseDistortionAdvance = true;
        // Test build; an exception leaves every field as it was.
        Mm3dCorrectionTableBuilder.Build(grid, candidateGeometry);
        _sourceGrid = grid;
        Geometry = candidateGeometry;
        _visualReplacedXy = false;
        // Replaces any earlier visual evidence, so the receipt records only the latest visual
        // step.
        _visualEvidence = candidate;
        VisualSummary = summary;
        NoteVisualReplacement("PHOTO_PARAMETERS", replacedManualXy);
    }

    // Replaces XY with the candidate's inverse table; the baseline Z column is kept.
    internal void ApplyVisualInverseGrid(Mm3dVisualGridCandidate candidate, string summary)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        VerifySourcesUnchanged();
        // Residual-delta candidates are refused, as is any field-size mismatch.
        if (candidate.FieldSizeMm != FieldSizeMm || candidate.IsResidualDelta)
            throw new InvalidDataException("The visual inverse table does not belong to this field.");
        var grid = candidate.CorBytes;
        // 65 × 65 × 12 = 50,700 bytes exactly.
        if (grid is null || grid.Length != 65 * 65 * 12) throw new InvalidDataException("The visual inverse COR must contain exactly 65 × 65 XYZ records.");
        // Works on a copy so the candidate's own bytes stay unchanged.
        var replaced = (byte[])grid.Clone();
        for (var i = 0; i < 65 * 65; i++)
        {
            var at = i * 12;
            var x = BinaryPrimitives.ReadInt32LittleEndian(replaced.AsSpan(at, 4));
            var y = BinaryPrimitives.ReadInt32LittleEndian(replaced.AsSpan(at + 4, 4));
            var z = BinaryPrimitives.ReadInt32LittleEndian(replaced.AsSpan(at + 8, 4));
            // Bounds apply after integer division by 10, so X = -81929 passes as -8192, while
            // -81930 gives -8193 and fails. Z must be exactly zero before it is overwritten.
            if (x / 10 < -8192 || x / 10 > 8191 || y / 10 < -8192 || y / 10 > 8191 || z != 0) throw new InvalidDataException("The visual result must be a bounded XY-only inverse correction.");
            // Z comes from the COR the bundle started with, not from the current preview.
            _baselineFinalGrid.AsSpan(at + 8, 4).CopyTo(replaced.AsSpan(at + 8, 4));
        }
        // Geometry is reset to identity: no distortion, trapezoid or ortho, scale 1, zero offset,
        // rotation and rotation centre, and advance turned off.
        var candidateGeometry = Geometry.Clone();
        candidateGeometry.DistortionX = candidateGeometry.DistortionXN = candidateGeometry.DistortionY = candidateGeometry.DistortionYN = 0;
        candidateGeometry.TrapezoidX = candidateGeometry.TrapezoidY = candidateGeometry.OrthoX = candidateGeometry.OrthoY = 0;
        candidateGeometry.ScaleX = candidateGeometry.ScaleY = 1;
        candidateGeometry.OffsetX = candidateGeometry.OffsetY = candidateGeometry.RotateAngle = 0;
        candidateGeometry.RotateCenterX = candidateGeometry.RotateCenterY = 0;
        candidateGeometry.UseDistortionAdvance = false;
        Mm3dCorrectionTableBuilder.Build(replaced, candidateGeometry);
        _sourceGrid = replaced;
        Geometry = candidateGeometry;
        _visualReplacedXy = true;
        _visualEvidence = new { candidate.ManifestPath, candidate.ManifestSha256, candidate.CorSha256, candidate.FieldSizeMm, candidate.SourceDescription, candidate.CoordinateMeaning, candidate.HasBaselineBinding, candidate.HasPhysicalValidation };
        VisualSummary = summary;
        NoteVisualReplacement("VISUAL_INVERSE_GRID", true);
    }

    /// <summary>
    /// Adds an entry only when the history already has one, so a session without manual steps
    /// records a visual step only as visual evidence.
    /// </summary>
    private void NoteVisualReplacement(string method, bool replacedManualXy)
    {
        if (_manualHistory.Count > 0) _manualHistory.Add(new { method, manual_xy_candidate_superseded = replacedManualXy, manual_focus_retained = _manualFocusBytes is not null });
        // A visual XY replacement supersedes exact XY values, not the exact manual Z column.
        if (replacedManualXy) ManualSummary = string.Empty;
    }

    // Never touches the source set. Final package has SCX, COR, LENS, receipt and
    // optional STF/cfg.
    internal Mm3dLensPackage ExportNewPackage(string parentDirectory)
    {
        // Building the preview first also checks the sources and the field size before anything is
        // created on disk.
        var grid = BuildPreview();
        var parent = Path.GetFullPath(parentDirectory);
        Directory.CreateDirectory(parent);
        // The name joins the lens name, a local timestamp and the first 8 hex digits of a new
        // GUID.
        var id = LensName + "-SOLROVIA-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N")[..8];
        // Files go into a hidden staging folder and are renamed into place only after every check
        // passes; any exception deletes the staging folder and rethrows.
        var staging = Path.Combine(parent, "." + id + ".pending");
        var target = Path.Combine(parent, id);
        if (Directory.Exists(staging) || Directory.Exists(target)) throw new IOException("The destination lens bundle already exists.");
        Directory.CreateDirectory(staging);
        try
        {
            var prefix = Path.Combine(staging, LensName);
            // The SCX written is the current source grid, which may be a manual or visual
            // replacement, and the COR is built from it.
            File.WriteAllBytes(prefix + ".scx", _sourceGrid);
            File.WriteAllBytes(prefix + ".cor", grid);
            var exportedLens = BuildLensBytes();
            File.WriteAllBytes(prefix + ".lens", exportedLens);
            if (HasFocusMapping)
            {
                // The STF is the manual table if one was set, otherwise the captured bytes; the
                // cfg is always the captured file.
                File.WriteAllBytes(prefix + ".stf", _manualFocusBytes ?? _sourceFiles[_baseline.StfPath!]);
                File.WriteAllBytes(prefix + ".cfg", _sourceFiles[_baseline.FocusConfigPath!]);
            }

            // When this export is reopened, its receipt matches through output_lens_sha256 and
            // final_cor_sha256. That is how LoadManualHistory carries the history and the applied
            // measurement IDs into the next session.
            var receipt = new
            {
                schema = "solrovia-mm3d-correction-edit-v1",
                field_mm = FieldSizeMm,
                baseline_lens_sha256 = Hash(_baselineLens),
                baseline_cor_sha256 = Hash(_baselineFinalGrid),
                baseline_cor_existed = _baselineCorExisted,
                baseline_scx_sha256 = Hash(_sourceFiles[_baseline.SourceGridPath]),
                source_files = _sourceFiles.Select(pair => new { name = Path.GetFileName(pair.Key), sha256 = Hash(pair.Value) }).ToArray(),
                source_scx_sha256 = Hash(_sourceGrid),
                final_cor_sha256 = Hash(grid),
                output_lens_sha256 = Hash(exportedLens),
                algorithm = "MM3D_ELCalib_formula_raw_scx_plus_negative_forward_error",
                geometry = Geometry,
                visual_evidence = _visualEvidence,
                manual_history = _manualHistory.ToArray(),
                output_stf_sha256 = FocusFingerprint,
                hardware_tested = false,
                requires_independent_remeasurement = true
            };
            // UTF8Encoding(false) writes the receipt without a byte order mark.
            File.WriteAllText(Path.Combine(staging, "correction-receipt.json"), JsonSerializer.Serialize(receipt, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
            // Inspecting the staged lens before the move makes an unreadable package fail while it
            // is still in staging.
            Mm3dLensPackageService.Inspect(prefix + ".lens", allowMissingFinalCorForEditing: true);
            // Sources are checked once more, so a change made during the export still aborts
            // before the rename.
            VerifySourcesUnchanged();
            // Directory.Move throws if the target has appeared since the existence check, and the
            // catch then removes the staging folder.
            Directory.Move(staging, target);
            return Mm3dLensPackageService.Inspect(Path.Combine(target, LensName + ".lens"), allowMissingFinalCorForEditing: true);
        }
        catch { if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true); throw; }
    }

    /// <summary>
    /// Rewrites the captured lens sheet with the current geometry values and returns it as UTF-16
    /// little-endian text with its byte order mark. Keys match case-insensitively and are replaced
    /// at their first occurrence in [config]; unmatched keys are appended when that section ends.
    /// </summary>
    private byte[] BuildLensBytes()
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["CorName"] = LensName,
            ["DistortionX"] = F(Geometry.DistortionX),
            ["DistortionXN"] = F(Geometry.DistortionXN),
            ["DistortionY"] = F(Geometry.DistortionY),
            ["DistortionYN"] = F(Geometry.DistortionYN),
            ["TrapezoidX"] = F(Geometry.TrapezoidX),
            ["TrapezoidY"] = F(Geometry.TrapezoidY),
            ["OrthoX"] = F(Geometry.OrthoX),
            ["OrthoY"] = F(Geometry.OrthoY),
            ["UseDistortionAdvance"] = Geometry.UseDistortionAdvance ? "1" : "0",
            ["ScaleX"] = F(Geometry.ScaleX),
            ["ScaleY"] = F(Geometry.ScaleY),
            ["OffsetX"] = F(Geometry.OffsetX),
            ["OffsetY"] = F(Geometry.OffsetY),
            ["RotateAngle"] = F(Geometry.RotateAngle),
            ["Rotate CenterX"] = F(Geometry.RotateCenterX),
            ["Rotate CenterY"] = F(Geometry.RotateCenterY)
        };
        var writer = new StringBuilder();

        // Clearing after appending means a later [config] section receives no appended keys.
        void AppendRemaining()
        {
            foreach (var pair in values)
            {
                writer.Append(pair.Key).Append('=').Append(pair.Value).Append("\r\n");
            }
            values.Clear();
        }

        // The reader honours a byte order mark in the captured bytes and otherwise decodes them as
        // UTF-8.
        using var reader = new StreamReader(new MemoryStream(_baselineLens), Encoding.UTF8, true);
        var inConfig = false;
        string? line;
        // Only edit assignments in [config]. The rest of the sheet,
        // including malformed or extra records, is copied text-neutrally with
        // only its existing line separators normalized to CRLF.
        while ((line = reader.ReadLine()) is not null)
        {
            var trimmed = line.Trim();
            // A header closes the current [config] section before the header line itself is
            // written, so missing keys land inside that section.
            if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
            {
                if (inConfig) AppendRemaining();
                inConfig = trimmed.Equals("[config]", StringComparison.OrdinalIgnoreCase);
            }

            var equals = trimmed.IndexOf('=');
            // For example, '  scalex = 1.0' inside [config] becomes 'scalex=' plus the formatted
            // ScaleX. The key keeps the sheet's casing and loses its surrounding spaces, and a
            // second scalex line stays as it is because the key was removed on the first match.
            if (inConfig && equals > 0 && values.Remove(trimmed[..equals].Trim(), out var replacement))
            {
                line = trimmed[..equals].Trim() + "=" + replacement;
            }
            writer.Append(line).Append("\r\n");
        }
        // If the sheet has no [config] section, inConfig stays false and no values are written.
        if (inConfig)
        {
            AppendRemaining();
        }
        var encoded = Encoding.Unicode.GetBytes(writer.ToString());
        // Encoding.Unicode is UTF-16 little-endian, and its preamble is the two-byte mark FF FE.
        return Encoding.Unicode.GetPreamble().Concat(encoded).ToArray();
    }

    /// <summary>
    /// Rereads every captured file in full and compares its bytes; a missing file counts as
    /// changed.
    /// </summary>
    private void VerifySourcesUnchanged()
    {
        if (!_baselineCorExisted && File.Exists(_baseline.GridPath))
        {
            throw new InvalidDataException("A final COR was added to the source bundle during editing. Reopen the lens to inspect it.");
        }
        foreach (var pair in _sourceFiles)
        {
            if (!File.Exists(pair.Key) || !File.ReadAllBytes(pair.Key).AsSpan().SequenceEqual(pair.Value))
            {
                throw new InvalidDataException("A source lens file changed during editing. Reopen the lens: " + pair.Key);
            }
        }
    }

    /// <summary>
    /// The "R" format with the invariant culture round-trips the double and uses a dot separator,
    /// so 0.1 is written as 0.1 in any locale.
    /// </summary>
    private static string F(double value) => value.ToString("R", CultureInfo.InvariantCulture);
    /// <summary>
    /// Lowercase hex SHA-256 of 64 characters; callers compare it case-insensitively.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
