/*
 * Holds one opened lens package and writes adjusted copies of it as new packages under a private
 * output directory. The constructor captures the bytes of each source file it reads, and
 * VerifySources rechecks them before every build and export, so a change on disk stops the work.
 * BuildFinalCor rebases the correction basis (_basisCor, made for _basisGeometry) onto the edited
 * Geometry. Export writes the COR, any SCX/STF/CFG, a rewritten .lens and a JSON basis record into
 * a .pending directory, then renames it. Child and editor packages come from shallow clones that
 * export without publishing. AdoptChildResult and ImportCorrectionFile replace the basis, and
 * RestoreBasisIfPresent reloads it from an earlier export's record.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Window;

internal sealed class Mm3dLensAdjustmentSession
{
    /// <summary>
    /// Setting key that holds the base64 JSON editor identity; AddCorrectionEditorExportMetadata
    /// writes it and ReadCorrectionEditorIdentity reads it back.
    /// </summary>
    internal const string CorrectionEditorIdentityKey = "SOLROVIACorrectionEditorIdentity";
    /// <summary>
    /// Describes the table a correction editor package was built from: its kind, the SHA-256 of
    /// that table, the parent formula, the table's own geometry, and the true field, coordinate
    /// span and K of its domain. ValidateEditorBasis requires the schema string, a 64-character
    /// hash, both geometries and positive finite domain numbers.
    /// </summary>
    internal sealed class CorrectionEditorBasis
    {
        public string Schema { get; set; } = "SOLROVIA.CorrectionEditor/1";
        public string? Kind { get; set; }
        public string? SourceCorSha256 { get; set; }
        public string? SourceEvidence { get; set; }
        public Mm3dLensGeometry? ParentFormula { get; set; }
        public Mm3dLensGeometry? TableGeometry { get; set; }
        public double TrueFieldMm { get; set; }
        public double CoordinateSpanMm { get; set; }
        public double NativeK { get; set; }
    }
    /// <summary>
    /// Editor identity of the current basis table, restored from a basis record or taken from an
    /// adopted child; null otherwise. Export stores a deep copy of it in the basis record.
    /// </summary>
    private CorrectionEditorBasis? _correctionEditorBasis;
    /// <summary>
    /// Assigned only on the clone made by CreateCorrectionEditorPackage. When it is set, it
    /// overrides OutputDomain, adds K to [config] and writes the identity setting.
    /// </summary>
    private CorrectionEditorBasis? _exportEditorIdentity;
    private const string BasisFileName = "solrovia-parent-basis.json", BasisSchema = "solrovia-mm3d-parent-basis/1";
    /// <summary>
    /// Each file read through Capture, keyed by full path without regard to case. The stored bytes
    /// are the first read, and VerifySources compares the disk against them.
    /// </summary>
    private readonly Dictionary<string, byte[]> _observed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Snapshot of the source files, keyed by bare file name and carried into every basis record.
    /// RestoreBasisIfPresent replaces it with the record's snapshot, so it keeps describing the
    /// first source rather than later exports.
    /// </summary>
    private Dictionary<string, byte[]> _originalFiles = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _outputDirectory;
    /// <summary>
    /// Final-form 65×65 table of 50700 bytes that every build starts from. It is always paired with
    /// _basisGeometry, the geometry it was made for.
    /// </summary>
    private byte[] _basisCor;
    private byte[] _manifest;
    private byte[]? _stf;
    private byte[]? _cfg;
    private Mm3dLensGeometry _basisGeometry;
    private Mm3dLensConfig _rangeLens;
    private Mm3dLensCorrectionMethod _sourceMethod;
    /// <summary>
    /// Flags of the source lens that Export uses to choose the COR method, the calibration schema
    /// and the SCX content.
    /// </summary>
    private bool _originalBlank, _originalXyOnly;
    private short? _fixedFocusS;
    private double _nativeTrueFieldMm, _coordinateSpanMm;
    /// <summary>
    /// Either NativeCorField or PreservedTrueFieldRatio. OutputDomain uses it to derive the
    /// exported coordinate span.
    /// </summary>
    private string _rangePolicy;
    private string _remarks = string.Empty;
    internal Mm3dLensGeometry Geometry { get; private set; }
    internal bool UseCorrectionFile { get; set; }
    internal string LensName { get; }
    internal string DisplayName { get; set; }
    internal string LensPath { get; }
    internal string Remarks { get => _remarks; set => _remarks = value ?? string.Empty; }
    internal Mm3dLensPackage CurrentPackage { get; private set; }
    /// <summary>
    /// Set by RestoreAcceptedEditorDomain when it resets the domain from the editor identity;
    /// cleared by a publishing export.
    /// </summary>
    internal bool NeedsRecoveredDomainSave { get; private set; }
    /// <summary>
    /// Never below the current field, so widening Geometry.FieldMm past the stored true field
    /// raises this value as well.
    /// </summary>
    internal double NativeTrueFieldMm => Math.Max(_nativeTrueFieldMm, Geometry.FieldMm);
    internal double NativeK => ReadNativeK(_rangeLens);
    internal string OriginalCorrectionMethod => _sourceMethod.ToString().ToUpperInvariant();

    /// <summary>
    /// Captures the manifest, lens settings, source grid, any .scx beside the lens, the final COR,
    /// the focus files and the planar-focus evidence first. _originalFiles is then snapshotted from
    /// them, and RestoreBasisIfPresent runs last, so the basis record it captures never enters the
    /// snapshot.
    /// </summary>
    internal Mm3dLensAdjustmentSession(string lensPath, string outputDirectory)
    {
        // The directory is made absolute here so that Export's cleanup can compare parent
        // directories exactly.
        if (string.IsNullOrWhiteSpace(outputDirectory)) throw new ArgumentException("A private output directory is required.", nameof(outputDirectory));
        _outputDirectory = Path.GetFullPath(outputDirectory); CurrentPackage = Mm3dLensPackageService.Inspect(lensPath); LensPath = CurrentPackage.LensPath; LensName = CurrentPackage.LensName; DisplayName = LensName;
        // A COR lens without an explicit SOLROVIACoordinateSpanMm setting gets NativeCorField. Every
        // other lens keeps its span-to-true-field ratio.
        _manifest = Capture(LensPath); _rangeLens = CurrentPackage.Lens; Remarks = _rangeLens.Remarks; _nativeTrueFieldMm = Math.Max(_rangeLens.FieldMm, _rangeLens.TrueFieldMm); _coordinateSpanMm = _rangeLens.CoordinateSpanMm; _rangePolicy = _rangeLens.CorrectionMethod != Mm3dLensCorrectionMethod.Cor || _rangeLens.MetadataLines.Any(line => line.StartsWith("[Setting] SOLROVIACoordinateSpanMm=", StringComparison.OrdinalIgnoreCase)) ? "PreservedTrueFieldRatio" : "NativeCorField"; _sourceMethod = _rangeLens.CorrectionMethod; Geometry = Mm3dLensGeometry.FromLens(_rangeLens); _basisGeometry = Geometry.Clone(); UseCorrectionFile = _rangeLens.UseCorrectionFile; _originalBlank = _rangeLens.IsBlank; _originalXyOnly = _rangeLens.IsXyOnly; _fixedFocusS = _rangeLens.FixedFocusS;
        // The source grid is always captured. An .scx beside the lens is captured only so that it
        // is guarded and included in the snapshot.
        var sourceGrid = Capture(CurrentPackage.SourceGridPath); var scx = Path.ChangeExtension(LensPath, ".scx"); if (File.Exists(scx)) Capture(scx);
        // Without a COR file the basis is built from the source grid with the lens's own geometry,
        // so _basisCor and _basisGeometry agree from the start.
        _basisCor = File.Exists(CurrentPackage.GridPath) ? Capture(CurrentPackage.GridPath) : Mm3dCorrectionTableBuilder.BuildNativeStored(sourceGrid, Geometry);
        // STF and CFG are captured as a pair; Export writes both or neither, depending on _stf.
        if (CurrentPackage.HasFocusMapping) { _stf = Capture(CurrentPackage.StfPath); _cfg = Capture(CurrentPackage.FocusConfigPath); }
        if (CurrentPackage.Lens.PlanarFocusVerified) Capture(Path.Combine(Path.GetDirectoryName(LensPath)!,CurrentPackage.Lens.PlanarFocusEvidenceFile));
        // Keys become bare file names and the bytes are cloned, so the snapshot is independent of
        // _observed. Two captured files with the same name would make ToDictionary throw.
        _originalFiles = _observed.ToDictionary(static p => Path.GetFileName(p.Key), static p => (byte[])p.Value.Clone(), StringComparer.OrdinalIgnoreCase);
        // Runs after everything above because it replaces the basis, snapshot and domain fields,
        // and it checks the record against the COR just captured.
        RestoreBasisIfPresent();
    }

    /// <summary>
    /// Builds a trial package for an outer-bow geometry without changing this session.
    /// MemberwiseClone gives a shallow copy: the copy gets its own Geometry and UseCorrectionFile,
    /// while the byte arrays and dictionaries stay shared. A non-publishing export alters neither
    /// of them.
    /// </summary>
    internal Mm3dLensPackage CreateOuterBowWorkingPackage(Mm3dLensGeometry geometry, bool useCorrection)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        // The argument is validated before it is cloned, so an invalid geometry throws before any
        // directory is created.
        geometry.Validate();
        VerifySources();
        var copy = (Mm3dLensAdjustmentSession)MemberwiseClone();
        copy.Geometry = geometry.Clone();
        copy.UseCorrectionFile = useCorrection;
        return copy.Export("outer-bow-trial", publish: false);
    }

    /// <summary>
    /// Reads each full path once. Later calls return the cached first read even if the file has
    /// changed, which is what lets VerifySources detect the change.
    /// </summary>
    private byte[] Capture(string path)
    {
        path = Path.GetFullPath(path);
        if (_observed.TryGetValue(path, out var bytes)) return bytes;
        bytes = File.ReadAllBytes(path);
        _observed.Add(path, bytes);
        return bytes;
    }

    private void VerifySources()
    {
        // Compares every captured file byte for byte. A missing or altered file throws with its
        // name, so no build or export proceeds from changed inputs.
        foreach (var file in _observed) if (!File.Exists(file.Key) || !File.ReadAllBytes(file.Key).AsSpan().SequenceEqual(file.Value)) throw new InvalidDataException("父页的源校正档已改变，请重新打开该镜头。 / Parent lens source changed: " + Path.GetFileName(file.Key));
    }

    /// <summary>
    /// Without a correction file, the result is an all-zero 50700-byte table with only Geometry
    /// applied. With one, the basis table is rebased from _basisGeometry to Geometry.
    /// </summary>
    internal byte[] BuildFinalCor()
    {
        VerifySources(); Geometry.Validate();
        if (!UseCorrectionFile) return Mm3dCorrectionTableBuilder.BuildNativeStored(new byte[50700], Geometry);
        return Mm3dCorrectionTableBuilder.RebaseNativeStored(_basisCor, _basisGeometry, Geometry);
    }
    /// <summary>
    /// Working and adjusted exports keep the session's lens name. Of these, only ExportNewPackage
    /// publishes, which moves CurrentPackage and the stored domain to the new package.
    /// </summary>
    internal Mm3dLensPackage CreateChildWorkingPackage() => Export("working", publish: false);
    internal Mm3dLensPackage ExportNewPackage() => Export("adjusted", publish: true);
    /// <summary>
    /// A null or blank name reaches SafeBaseName and throws there. Null remarks become empty here,
    /// and Export keeps that empty text rather than falling back to Remarks.
    /// </summary>
    internal Mm3dLensPackage ExportNamedPackage(string? newName, string? remarks) => Export("copy", publish: false, SafeBaseName(newName?.Trim()), remarks ?? string.Empty);
    /// <summary>
    /// Uses exact double equality on the field, the exported coordinate span and K, so height
    /// parameters match only a package saved in the same domain. A null package gives false.
    /// </summary>
    internal bool MatchesHeightParameterDomain(Mm3dLensPackage package) => package is not null && package.Lens.FieldMm == Geometry.FieldMm && package.Lens.CoordinateSpanMm == OutputDomain().CoordinateSpanMm && ReadNativeK(package.Lens) == NativeK;
    /// <summary>
    /// Attaches the STF/CFG of a separately built height package to this lens while requiring the
    /// COR to stay byte-identical.
    /// </summary>
    internal Mm3dLensPackage ExportWithHeightParameters(Mm3dLensPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        VerifySources();
        // Re-inspects the package from disk rather than relying on the object passed in.
        var heightPackage = Mm3dLensPackageService.Inspect(package.LensPath);
        if (!heightPackage.HasFocusMapping) throw new InvalidDataException("高度参数尚未形成完整的 STF/CFG；原镜头保留。 / The height parameters do not contain a complete STF/CFG pair.");
        if (!MatchesHeightParameterDomain(heightPackage)) throw new InvalidDataException("高度已记住，需保存当前幅面校正后启用。 / Height parameters were retained; save the current field calibration before activating them.");
        // Capturing adds these files to _observed, so later exports from this session also fail if
        // they change.
        var stf = Capture(heightPackage.StfPath); var cfg = Capture(heightPackage.FocusConfigPath);
        Mm3dFocusConfigParser.Parse(cfg).ValidateStfTable(Mm3dStfV3Parser.Parse(stf));
        // Reference COR for the check below: the parent's COR file when it exists, otherwise the
        // table BuildFinalCor produces now.
        var parentCor = File.Exists(CurrentPackage.GridPath) ? File.ReadAllBytes(CurrentPackage.GridPath) : BuildFinalCor();
        var parentStf = _stf; var parentCfg = _cfg; Mm3dLensPackage result;
        // _stf and _cfg are swapped in only for this export and restored in finally, so a failure
        // or a COR mismatch leaves the session's focus data as it was. A mismatch throws instead
        // of returning the package.
        try { _stf = (byte[])stf.Clone(); _cfg = (byte[])cfg.Clone(); var verified = Export("height-parameters", publish: false); if (!File.ReadAllBytes(verified.GridPath).AsSpan().SequenceEqual(parentCor)) throw new InvalidDataException("保存高度参数改变了原 COR；镜头库未更新。 / Height-only export changed the baseline COR."); result = verified; }
        finally { _stf = parentStf; _cfg = parentCfg; }
        return result;
    }

    /// <summary>
    /// Replaces the correction basis with an external SCX source table or COR final table, tied to
    /// the current geometry.
    /// </summary>
    internal void ImportCorrectionFile(string path)
    {
        VerifySources(); Geometry.Validate();
        var full = Path.GetFullPath(path); var extension = Path.GetExtension(full).ToLowerInvariant();
        // The extension was lowercased above, so these checks ignore case.
        if (extension == ".gdx") throw new NotSupportedException("尚未确认独立 GDX 文件格式。请导入该 GDX 镜头的 .lens 与配套 .scx/.cor，不能把未知 GDX 文件当作原始 COR。 ");
        if (extension != ".scx" && extension != ".cor") throw new InvalidDataException("请选择 SCX 源表或 COR 最终表。");
        // 50700 bytes is 65×65 nodes of 12 bytes each. The parse result is not kept; the call
        // stands only for what it rejects.
        var bytes = File.ReadAllBytes(full); if (bytes.Length != 50700) throw new InvalidDataException("SCX/COR 必须是 65×65 个原始 XYZ 节点。"); Mm3dCorGrid.Parse(bytes);
        // An SCX source is turned into final form with the current geometry, while a COR is taken
        // as already final.
        var final = extension == ".scx" ? Mm3dCorrectionTableBuilder.BuildNativeStored(bytes, Geometry) : (byte[])bytes.Clone();
        // Any editor identity is dropped. The file is recorded in _observed under its full path
        // and in the snapshot under "import-" plus the first 16 hex digits of its hash, so
        // different imports get distinct keys.
        _basisCor = final; _basisGeometry = Geometry.Clone(); _correctionEditorBasis = null; _sourceMethod = extension == ".scx" ? Mm3dLensCorrectionMethod.Proportional : Mm3dLensCorrectionMethod.Cor; _observed[full] = (byte[])bytes.Clone(); _originalFiles["import-" + Hash(bytes)[..16] + extension] = (byte[])bytes.Clone();
        // The table counts as XY-only only when there is no STF and every Z value is zero. A table
        // with Z clears the fixed focus, and correction is switched on so the import takes effect
        // in the next build.
        _originalBlank = false; _originalXyOnly = _stf is null && !RawHasZ(final); if (RawHasZ(final)) _fixedFocusS = null; UseCorrectionFile = true; }

    /// <summary>
    /// Takes a child package's result as the new basis. A child whose field differs from the
    /// expected one throws unless allowWorkingFieldChange is true.
    /// </summary>
    internal void AdoptChildResult(Mm3dLensPackage package, bool allowWorkingFieldChange = false)
    {
        ArgumentNullException.ThrowIfNull(package);
        VerifySources();
        var inspected = Mm3dLensPackageService.Inspect(package.LensPath);
        var childEditorIdentity = ReadCorrectionEditorIdentity(inspected);
        // With an editor identity, the expected field is the identity's table field; otherwise it
        // is the current Geometry field. Example: Geometry at 100 mm, child at 110 mm and no
        // identity gives fieldChanged true.
        var fieldChanged = inspected.Lens.FieldMm != (childEditorIdentity?.TableGeometry.FieldMm ?? Geometry.FieldMm);
        // Only set with an identity. It is true when the child's true field, span or K no longer
        // equals what the identity recorded.
        var editorDomainChanged = childEditorIdentity is not null && (inspected.Lens.TrueFieldMm != childEditorIdentity.TrueFieldMm || inspected.Lens.CoordinateSpanMm != childEditorIdentity.CoordinateSpanMm || ReadNativeK(inspected.Lens) != childEditorIdentity.NativeK);
        if (fieldChanged && !allowWorkingFieldChange) throw new InvalidDataException("子页结果的雕刻范围与当前父页不同。 / Child lens field differs from its parent.");
        var editedCor = File.ReadAllBytes(inspected.GridPath);
        var editedStf = inspected.HasFocusMapping ? File.ReadAllBytes(inspected.StfPath) : null;
        var editedCfg = inspected.HasFocusMapping ? File.ReadAllBytes(inspected.FocusConfigPath) : null;
        var lensBytes = File.ReadAllBytes(inspected.LensPath);
        // The parent's formula is kept. Its field comes from the child when there is no identity
        // or when the field changed.
        var geometry = Geometry.Clone();
        if (childEditorIdentity is null || fieldChanged)
            geometry.FieldMm = inspected.Lens.FieldMm;
        var geometryLine = inspected.Lens.MetadataLines.Where(line => line.StartsWith("[Setting] SOLROVIABowGeometryCorSha256=", StringComparison.OrdinalIgnoreCase)).ToArray();
        // The child may carry at most one bow-geometry hash, and it must be the SHA-256 of the
        // returned COR. Any other case throws before any session state changes.
        if (geometryLine.Length != 0 && (geometryLine.Length != 1 || !string.Equals(geometryLine[0]["[Setting] SOLROVIABowGeometryCorSha256=".Length..], Hash(editedCor), StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("七线系数与返回的校正表不一致，原镜头参数保留。");
        // Without an identity, the child's distortion, orthogonality and trapezoid coefficients
        // are copied. Scale, offset and rotation stay the parent's.
        if (childEditorIdentity is null && geometryLine.Length != 0)
        {
            var bow = Mm3dLensGeometry.FromLens(inspected.Lens); geometry.DistortionX = bow.DistortionX; geometry.DistortionXN = bow.DistortionXN; geometry.DistortionY = bow.DistortionY; geometry.DistortionYN = bow.DistortionYN; geometry.UseDistortionAdvance = bow.UseDistortionAdvance;
            geometry.OrthoX = bow.OrthoX; geometry.OrthoY = bow.OrthoY; geometry.TrapezoidX = bow.TrapezoidX; geometry.TrapezoidY = bow.TrapezoidY;
        }
        // For an editor child, the identity's ParentFormula becomes the basis geometry that
        // BuildFinalCor rebases from; otherwise the merged geometry is used.
        _basisCor = (byte[])editedCor.Clone(); Geometry = geometry; _basisGeometry = childEditorIdentity?.ParentFormula.Clone() ?? geometry.Clone();
        _correctionEditorBasis = childEditorIdentity;
        // The identity is brought up to date with the table actually returned: its hash, geometry
        // and domain come from the child, with affine terms cleared as in
        // CreateCorrectionEditorPackage. This lets RestoreCorrectionEditorBasis match it later.
        if (_correctionEditorBasis is not null)
        {
            _correctionEditorBasis.SourceCorSha256 = Hash(editedCor);
            _correctionEditorBasis.TableGeometry = Mm3dLensGeometry.FromLens(inspected.Lens);
            _correctionEditorBasis.TrueFieldMm = inspected.Lens.TrueFieldMm;
            _correctionEditorBasis.CoordinateSpanMm = inspected.Lens.CoordinateSpanMm;
            _correctionEditorBasis.NativeK = ReadNativeK(inspected.Lens);
            ClearEditorAffine(_correctionEditorBasis.TableGeometry);
        }
        // From here on, the child's manifest and focus files are what BuildManifest and Export
        // start from.
        _manifest = lensBytes; _stf = editedStf; _cfg = editedCfg; _rangeLens = inspected.Lens;
        // The child's span is adopted. The true field is reset from the child after a field change
        // and can only grow otherwise. Example: stored 110, child true field 105 and field 100
        // with no change keeps 110.
        if (childEditorIdentity is null || fieldChanged)
        {
            _nativeTrueFieldMm = fieldChanged ? Math.Max(inspected.Lens.TrueFieldMm, Geometry.FieldMm) : Math.Max(_nativeTrueFieldMm, Math.Max(inspected.Lens.TrueFieldMm, Geometry.FieldMm));
            _coordinateSpanMm = inspected.Lens.CoordinateSpanMm; _rangePolicy = "PreservedTrueFieldRatio";
        }
        else if (editorDomainChanged)
        {
            // An editor child whose domain moved supplies its true field and span directly.
            _nativeTrueFieldMm = Math.Max(inspected.Lens.TrueFieldMm, inspected.Lens.FieldMm);
            _coordinateSpanMm = inspected.Lens.CoordinateSpanMm;
            _rangePolicy = "PreservedTrueFieldRatio";
        }
        _originalBlank = inspected.Lens.IsBlank; _originalXyOnly = inspected.Lens.IsXyOnly; _fixedFocusS = inspected.Lens.FixedFocusS;
        var childLine = inspected.Lens.MetadataLines.FirstOrDefault(line => line.StartsWith("[Setting] SOLROVIAXyMethod=", StringComparison.OrdinalIgnoreCase));
        // A Grid child sets Grid, and a Proportional child only downgrades a Grid source; any
        // other source method, such as Cor, is left as it is.
        if (childLine?.EndsWith("=Grid", StringComparison.OrdinalIgnoreCase) == true) _sourceMethod = Mm3dLensCorrectionMethod.Grid;
        else if (childLine?.EndsWith("=Proportional", StringComparison.OrdinalIgnoreCase) == true && _sourceMethod == Mm3dLensCorrectionMethod.Grid) _sourceMethod = Mm3dLensCorrectionMethod.Proportional;
        // The child's files are captured so later VerifySources calls guard them too; empty or
        // missing paths are skipped.
        CurrentPackage = inspected;
        foreach (var sidecar in new[]{inspected.LensPath,inspected.GridPath,inspected.SourceGridPath,inspected.StfPath,inspected.FocusConfigPath}) if (!string.IsNullOrWhiteSpace(sidecar) && File.Exists(sidecar)) Capture(sidecar);
        UseCorrectionFile = true;
    }

    /// <summary>
    /// Writes one complete package into a new uniquely named directory and returns it, inspected
    /// from disk.
    /// </summary>
    private Mm3dLensPackage Export(string purpose, bool publish, string? newName = null, string? remarks = null)
    {
        // basis is the current field, used below to test whether the published domain is just the
        // plain field.
        var final = BuildFinalCor(); var basis = Geometry.FieldMm;
        // targetCor is the basis table rebased onto a geometry that has only the basis field set.
        // It is the SCX content when the correction file is in use.
        var targetGeometry = new Mm3dLensGeometry { FieldMm = _basisGeometry.FieldMm };
        var targetCor = Mm3dCorrectionTableBuilder.RebaseNativeStored(_basisCor, _basisGeometry, targetGeometry);
        var domain = OutputDomain(); var trueField = domain.TrueFieldMm; var coordinateSpan = domain.CoordinateSpanMm;
        // bowPreserved needs no focus data, a blank source, a geometry without affine, bow, ortho
        // or trapezoid terms, and a domain equal to the field. Example: field, true field and span
        // all 100 gives true; a span of 105 gives false.
        var bowPreserved = _stf is null && _originalBlank && IsIdentityGeometry(Geometry) && trueField == basis && coordinateSpan == basis;
        // unchangedBlankScope needs no focus data and either an XY-only source or a blank source
        // that failed the bowPreserved test.
        var unchangedBlankScope = _stf is null && (_originalXyOnly || _originalBlank && !bowPreserved);
        var method = unchangedBlankScope ? Mm3dLensCorrectionMethod.Cor : _sourceMethod;
        // The SCX holds the final table for COR, the formula-free table when correction is used,
        // and zeros otherwise.
        var scx = method == Mm3dLensCorrectionMethod.Cor ? final : UseCorrectionFile ? targetCor : new byte[50700];
        var baseName = SafeBaseName(newName ?? LensName);
        // Remarks are encoded as strict UTF-8 without a BOM. A null argument falls back to the
        // session's Remarks.
        var remarksBase64 = Convert.ToBase64String(new UTF8Encoding(false, true).GetBytes(remarks ?? Remarks));
        // A fresh GUID keeps exports apart. Files go into the .pending sibling first, so the final
        // name appears only after the rename below.
        var finalDirectory = Path.Combine(_outputDirectory, "parent-" + purpose + "-" + Guid.NewGuid().ToString("N"));
        var workDirectory = finalDirectory + ".pending"; Directory.CreateDirectory(_outputDirectory); Directory.CreateDirectory(workDirectory);
        // On any failure, the catch deletes the pending directory only if it sits directly under
        // the output directory with the parent- prefix and the .pending suffix, then rethrows.
        try
        {
            // The record holds all that RestoreBasisIfPresent checks and reloads: the basis table
            // and its hash, the cloned snapshot with hashes, the source flags and domain, and the
            // published COR hash, geometry and domain.
            var record = new BasisRecord { Schema = BasisSchema, BasisFinalCor = (byte[])_basisCor.Clone(), BasisGeometry = _basisGeometry.Clone(), CorrectionEditorBasis = CopyEditorBasis(_correctionEditorBasis), BasisCorSha256 = Hash(_basisCor), OriginalFiles = _originalFiles.ToDictionary(p => p.Key, p => (byte[])p.Value.Clone(), StringComparer.OrdinalIgnoreCase), OriginalFileSha256 = _originalFiles.ToDictionary(static p => p.Key, static p => Hash(p.Value), StringComparer.OrdinalIgnoreCase), OriginalCorrectionMethod = _sourceMethod.ToString(), OriginalBlank = _originalBlank, OriginalXyOnly = _originalXyOnly, OriginalFixedFocusS = _fixedFocusS, OriginalFieldMm = _rangeLens.FieldMm, OriginalTrueFieldMm = _rangeLens.TrueFieldMm, OriginalCoordinateSpanMm = _rangeLens.CoordinateSpanMm, OriginalNativeK = NativeK, PublishedFinalCorSha256 = Hash(final), PublishedGeometry = Geometry.Clone(), UseCorrectionFile = UseCorrectionFile, PublishedTrueFieldMm = trueField, PublishedCoordinateSpanMm = coordinateSpan, RangePolicy = _rangePolicy };
            var recordBytes = JsonSerializer.SerializeToUtf8Bytes(record, new JsonSerializerOptions { WriteIndented = true });
            // The record is serialized once, and these exact bytes are hashed into
            // SOLROVIAParentBasisSha256. Re-serializing it would change the hash.
            File.WriteAllBytes(Path.Combine(workDirectory, BasisFileName), recordBytes);
            // The COR is always written. The SCX is written only when the method chosen so far is
            // not COR.
            File.WriteAllBytes(Path.Combine(workDirectory, baseName + ".cor"), final); if (method != Mm3dLensCorrectionMethod.Cor) File.WriteAllBytes(Path.Combine(workDirectory, baseName + ".scx"), scx);
            // _cfg is set together with _stf everywhere in this class, so both files are written
            // or neither is.
            if (_stf is not null) { File.WriteAllBytes(Path.Combine(workDirectory, baseName + ".stf"), _stf); File.WriteAllBytes(Path.Combine(workDirectory, baseName + ".cfg"), _cfg!); }
            // keepBlank switches to the COR method unless the bow is preserved. It also applies
            // when the source lens already had a Full/1 or Blank/1 schema.
            var keepBlank = !bowPreserved && (unchangedBlankScope || _rangeLens.CalibrationSchema is "Full/1" or "Blank/1"); if (keepBlank) method = Mm3dLensCorrectionMethod.Cor;
            // These entries override or add [Setting] keys in BuildManifest. An empty value
            // removes the key instead.
            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["LensCorMethod"] = method.ToString().ToUpperInvariant(),
                ["SOLROVIACoordinateSpanMm"] = F(coordinateSpan),
                ["SOLROVIAParentBasisFile"] = BasisFileName,
                ["SOLROVIAParentBasisSha256"] = Hash(recordBytes),
                ["SOLROVIAXyMethod"] = _sourceMethod == Mm3dLensCorrectionMethod.Grid ? "Grid" : "Proportional",
                ["SOLROVIARemarksBase64"] = remarksBase64
            };
            // Planar-focus evidence settings are always dropped; Export does not write the
            // evidence file.
            var removeSettings = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "SOLROVIAPlanarFocusVerified","SOLROVIAPlanarFocusEvidenceFile","SOLROVIAPlanarFocusEvidenceSha256","SOLROVIAPlanarFocusCorSha256" };
            // bowPreserved writes Blank/1 and removes the scope. An unchanged blank scope writes
            // Full/1 with XYOnly. Any other keepBlank case writes Full/1, with an empty scope when
            // the COR has Z values and StoredPlane otherwise, and drops the fixed focus. A missing
            // fixed focus is written as 0.
            if (bowPreserved) { settings["SOLROVIACalibrationSchema"]="Blank/1"; settings["SOLROVIACalibrationScope"]=""; settings["SOLROVIAFixedFocusS"]=_fixedFocusS.GetValueOrDefault().ToString(CultureInfo.InvariantCulture); }
            else if (unchangedBlankScope) { settings["SOLROVIACalibrationSchema"]="Full/1"; settings["SOLROVIACalibrationScope"]="XYOnly"; settings["SOLROVIAFixedFocusS"]=_fixedFocusS.GetValueOrDefault().ToString(CultureInfo.InvariantCulture); }
            else if (keepBlank) { settings["SOLROVIACalibrationSchema"]="Full/1"; settings["SOLROVIACalibrationScope"]=RawHasZ(final)?"":"StoredPlane"; removeSettings.Add("SOLROVIAFixedFocusS"); }
            // A source that had a bow hash gets the hash of the new COR, which AdoptChildResult
            // later checks against the returned table.
            if (_rangeLens.MetadataLines.Any(line => line.StartsWith("[Setting] SOLROVIABowGeometryCorSha256=", StringComparison.OrdinalIgnoreCase))) settings["SOLROVIABowGeometryCorSha256"] = Hash(final);
            // A session that holds an editor basis but is not exporting an editor package drops
            // the bow hash entirely.
            if (_correctionEditorBasis is not null && _exportEditorIdentity is null) { settings.Remove("SOLROVIABowGeometryCorSha256"); removeSettings.Add("SOLROVIABowGeometryCorSha256"); }
            AddCorrectionEditorExportMetadata(settings, removeSettings);
            // keepBlank is passed first and sets 3D=1; failing that, bowPreserved sets 3D=0.
            var manifest = BuildManifest(baseName, method, trueField, settings, removeSettings, keepBlank, bowPreserved); var manifestPath = Path.Combine(workDirectory, baseName + ".lens"); File.WriteAllBytes(manifestPath, manifest);
            // The manifest is inspected inside the pending directory, so a failure there aborts
            // before the rename.
            Mm3dLensPackageService.Inspect(manifestPath);
            // Sources are checked once more just before the rename, and the result is inspected
            // again at its final path.
            VerifySources(); Directory.Move(workDirectory, finalDirectory); var result = Mm3dLensPackageService.Inspect(Path.Combine(finalDirectory, baseName + ".lens"));
            // Only a publishing export moves the session onto the new package and its domain.
            if (publish) { _nativeTrueFieldMm = trueField; _coordinateSpanMm = coordinateSpan; CurrentPackage = result; NeedsRecoveredDomainSave = false; }
            return result;
        }
        catch { var directory = Path.GetFullPath(workDirectory); if (Path.GetDirectoryName(directory) == Path.GetFullPath(_outputDirectory).TrimEnd(Path.DirectorySeparatorChar) && Path.GetFileName(directory).StartsWith("parent-", StringComparison.Ordinal) && directory.EndsWith(".pending", StringComparison.Ordinal) && Directory.Exists(directory)) Directory.Delete(directory, recursive: true); throw; }
    }
    /// <summary>
    /// Example: native true field 110, span 100 and field 120 give true field 120 and span
    /// 100×120/110 ≈ 109.09. A field of 100 keeps 110 and span 100. NativeCorField always uses the
    /// field as the span.
    /// </summary>
    private (double TrueFieldMm, double CoordinateSpanMm) OutputDomain()
    {
        // An editor package exports exactly the domain recorded in its identity.
        if (_exportEditorIdentity is not null)
            return (_exportEditorIdentity.TrueFieldMm, _exportEditorIdentity.CoordinateSpanMm);
        var trueField = Math.Max(_nativeTrueFieldMm, Geometry.FieldMm);
        var span = _rangePolicy == "NativeCorField" ? Geometry.FieldMm : trueField == _nativeTrueFieldMm ? _coordinateSpanMm : _coordinateSpanMm * trueField / _nativeTrueFieldMm;
        return (trueField, span);
    }

    /// <summary>
    /// Rewrites the original .lens text. Matching keys in [config] and [Setting] are replaced in
    /// place, new ones are appended at the end of their section, and the others are copied
    /// unchanged.
    /// </summary>
    private byte[] BuildManifest(string name, Mm3dLensCorrectionMethod method, double trueField, Dictionary<string,string> settings, HashSet<string> removeSettings, bool full, bool keepBlank)
    {
        // Numbers are written with F; UseCor and UseDistortionAdvance are written as 1 or 0.
        var config = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){["Field"]=F(Geometry.FieldMm),["TrueField"]=F(trueField),["CorName"]=name,["UseCor"]=UseCorrectionFile?"1":"0",["ScaleX"]=F(Geometry.ScaleX),["ScaleY"]=F(Geometry.ScaleY),["OffsetX"]=F(Geometry.OffsetX),["OffsetY"]=F(Geometry.OffsetY),["RotateAngle"]=F(Geometry.RotateAngle),["Rotate CenterX"]=F(Geometry.RotateCenterX),["Rotate CenterY"]=F(Geometry.RotateCenterY),["DistortionX"]=F(Geometry.DistortionX),["DistortionXN"]=F(Geometry.DistortionXN),["DistortionY"]=F(Geometry.DistortionY),["DistortionYN"]=F(Geometry.DistortionYN),["TrapezoidX"]=F(Geometry.TrapezoidX),["TrapezoidY"]=F(Geometry.TrapezoidY),["OrthoX"]=F(Geometry.OrthoX),["OrthoY"]=F(Geometry.OrthoY),["UseDistortionAdvance"]=Geometry.UseDistortionAdvance?"1":"0"};
        // K is written only for editor packages; other exports keep the K line of the original
        // manifest.
        if (_exportEditorIdentity is not null) config["K"] = F(_exportEditorIdentity.NativeK);
        if (full) config["3D"]="1"; else if (keepBlank) config["3D"]="0";
        var section = ""; bool hasConfig = false, hasSetting = false; var result = new StringBuilder();
        // Appends the overrides still unused for the section being left, skipping empty values,
        // then clears them so each is written once.
        void Flush() { var target=section.Equals("config",StringComparison.OrdinalIgnoreCase)?config:section.Equals("Setting",StringComparison.OrdinalIgnoreCase)?settings:null; if(target is null) return; foreach(var pair in target) if(pair.Value.Length>0) result.Append(pair.Key).Append('=').Append(pair.Value).Append("\r\n"); target.Clear(); }
        // The original bytes are decoded with BOM detection, defaulting to UTF-8.
        using var reader = new StreamReader(new MemoryStream(_manifest), Encoding.UTF8, true);
        for (string? raw; (raw = reader.ReadLine()) is not null;)
        {
            var trimmed = raw.Trim();
            // Leaving a section flushes its pending overrides before the new header line is copied
            // below.
            if (trimmed.StartsWith('[') && trimmed.EndsWith(']')) { Flush(); section = trimmed[1..^1].Trim(); hasConfig |= section.Equals("config", StringComparison.OrdinalIgnoreCase); hasSetting |= section.Equals("Setting", StringComparison.OrdinalIgnoreCase); }
            // The key is the text before the first '='; it is empty for headers and lines without
            // a key.
            var equals = trimmed.IndexOf('='); var keepsBlank=section.Equals("config",StringComparison.OrdinalIgnoreCase); var key = equals > 0 ? trimmed[..equals].Trim() : "";
            // Remark lines and the old base64 remarks are always dropped. Remarks travel only as
            // the new SOLROVIARemarksBase64 setting.
            if (section.Equals("Setting",StringComparison.OrdinalIgnoreCase) && key.Equals("SOLROVIARemarksBase64",StringComparison.OrdinalIgnoreCase) || (keepsBlank || section.Equals("Setting",StringComparison.OrdinalIgnoreCase)) && (key.Equals("Remark",StringComparison.OrdinalIgnoreCase) || key.Equals("Remarks",StringComparison.OrdinalIgnoreCase)) || section.Equals("Setting",StringComparison.OrdinalIgnoreCase) && removeSettings.Contains(key)) continue;
            var target=section.Equals("config",StringComparison.OrdinalIgnoreCase)?config:section.Equals("Setting",StringComparison.OrdinalIgnoreCase)?settings:null;
            // A key found among the overrides is replaced in place, or dropped when its override
            // is empty. Any other line, including headers and comments, is copied raw.
            if(target is not null&&target.Remove(key,out var replacement)) { if(replacement.Length>0) result.Append(key).Append('=').Append(replacement).Append("\r\n"); } else result.Append(raw).Append("\r\n");
        }
        // Sections missing from the original are appended together with all their overrides.
        Flush(); if(!hasConfig){section="config";result.Append("[config]\r\n");Flush();} if(!hasSetting){section="Setting";result.Append("[Setting]\r\n");Flush();}
        // The output is UTF-16 little-endian with its BOM and CRLF line endings.
        return Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(result.ToString())).ToArray();
    }
    /// <summary>
    /// Reloads the basis state from the record a previous Export left beside the lens, after
    /// checking its name, size, hash and contents.
    /// </summary>
    private void RestoreBasisIfPresent()
    {
        string? Setting(string key)
        {
            // Returns the value after "[Setting] key=", or null if absent; more than one such line
            // throws.
            var values=CurrentPackage.Lens.MetadataLines.Where(line=>line.StartsWith("[Setting] "+key+"=",StringComparison.OrdinalIgnoreCase)).Select(line=>line[("[Setting] ".Length+key.Length+1)..]).ToArray();
            if(values.Length>1) throw new InvalidDataException("Duplicate parent source metadata."); return values.SingleOrDefault();
        }
        // A lens with neither setting has no record. A lens with only one of them fails the next
        // check.
        var file = Setting("SOLROVIAParentBasisFile"); var hash = Setting("SOLROVIAParentBasisSha256"); if(file is null&&hash is null) return;
        // The hash must be 64 characters long, the length of Hash's lowercase hex output.
        if(file!=BasisFileName||hash?.Length!=64) throw new InvalidDataException("Invalid parent source reference.");
        // The record's size is capped at 8 MiB before it is read.
        var path=Path.Combine(Path.GetDirectoryName(LensPath)!,file); if(new FileInfo(path).Length>8*1024*1024) throw new InvalidDataException("Parent source record is too large.");
        // Captured so that a later change to the record is caught by VerifySources.
        var bytes=Capture(path); if(!Hash(bytes).Equals(hash,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Parent source record changed.");
        var record=JsonSerializer.Deserialize<BasisRecord>(bytes)??throw new InvalidDataException("Empty parent source record.");
        // The published hash must equal the hash of the COR just loaded, which binds the record to
        // this package's table and not to another export.
        if(record.Schema!=BasisSchema||record.BasisFinalCor?.Length!=50700||record.BasisGeometry is null||Hash(record.BasisFinalCor)!=record.BasisCorSha256||record.PublishedFinalCorSha256!=Hash(_basisCor)||record.OriginalFiles is null||record.OriginalFileSha256 is null) throw new InvalidDataException("Parent source identity does not match the selected final COR.");
        // Each snapshot entry must be a bare file name whose bytes match its stored hash.
        foreach(var pair in record.OriginalFiles) if(Path.GetFileName(pair.Key)!=pair.Key||pair.Value is null||!record.OriginalFileSha256.TryGetValue(pair.Key,out var expected)||Hash(pair.Value)!=expected) throw new InvalidDataException("Parent source snapshot changed.");
        // _basisCor is set before RestoreCorrectionEditorBasis, because that method checks the
        // editor hash against it.
        record.BasisGeometry.Validate(); _basisCor=record.BasisFinalCor; _basisGeometry=record.BasisGeometry; RestoreCorrectionEditorBasis(record); _originalFiles=record.OriginalFiles; _sourceMethod=Enum.Parse<Mm3dLensCorrectionMethod>(record.OriginalCorrectionMethod);
        _originalBlank=record.OriginalBlank; _originalXyOnly=record.OriginalXyOnly; _fixedFocusS=record.OriginalFixedFocusS;
        // Zero means the record lacks the value. The restored true field is never below the
        // current field.
        if(record.PublishedTrueFieldMm>0) _nativeTrueFieldMm=Math.Max(record.PublishedTrueFieldMm,Geometry.FieldMm); if(record.PublishedCoordinateSpanMm>0) _coordinateSpanMm=record.PublishedCoordinateSpanMm;
        // An unknown policy keeps the value set by the constructor.
        if(record.RangePolicy is "NativeCorField" or "PreservedTrueFieldRatio") _rangePolicy=record.RangePolicy;
        RestoreAcceptedEditorDomain(record);
    }

    /// <summary>
    /// JSON form of the basis file. System.Text.Json writes the byte arrays as base64 strings.
    /// </summary>
    internal sealed class BasisRecord
    {
        public string? Schema {get;set;}
        public byte[]? BasisFinalCor {get;set;}
        public Mm3dLensGeometry? BasisGeometry {get;set;}
        public CorrectionEditorBasis? CorrectionEditorBasis {get;set;}
        public string? BasisCorSha256 {get;set;}
        public Dictionary<string,byte[]>? OriginalFiles {get;set;}
        public Dictionary<string,string>? OriginalFileSha256 {get;set;}
        public string? OriginalCorrectionMethod {get;set;}
        public bool OriginalBlank {get;set;}
        public bool OriginalXyOnly {get;set;}
        public short? OriginalFixedFocusS {get;set;}
        public double OriginalFieldMm {get;set;}
        public double OriginalTrueFieldMm {get;set;}
        public double OriginalCoordinateSpanMm {get;set;}
        public double OriginalNativeK {get;set;}
        public string? PublishedFinalCorSha256 {get;set;}
        public Mm3dLensGeometry? PublishedGeometry {get;set;}
        public bool UseCorrectionFile {get;set;}
        public double PublishedTrueFieldMm {get;set;}
        public double PublishedCoordinateSpanMm {get;set;}
        public string? RangePolicy {get;set;}
    }

    /// <summary>
    /// Acts only for a restored Residual identity, published with the preserved-ratio policy and an
    /// identical geometry, where the record's original domain and K equal the editor's. The current
    /// lens must carry the published domain, and the snapshot must hold a blank source lens whose
    /// field equals the editor's table field.
    /// </summary>
    private void RestoreAcceptedEditorDomain(BasisRecord record)
    {
        var editor = _correctionEditorBasis;
        if (editor is null || editor.Kind != "Residual"
            || record.RangePolicy != "PreservedTrueFieldRatio"
            || record.PublishedGeometry is null
            || JsonSerializer.Serialize(record.PublishedGeometry) != JsonSerializer.Serialize(Geometry)
            || record.OriginalFieldMm != editor.TableGeometry.FieldMm
            || record.OriginalTrueFieldMm != editor.TrueFieldMm
            || record.OriginalCoordinateSpanMm != editor.CoordinateSpanMm
            || record.OriginalNativeK != editor.NativeK
            || ReadNativeK(CurrentPackage.Lens) != editor.NativeK
            || record.PublishedTrueFieldMm != CurrentPackage.Lens.TrueFieldMm
            || record.PublishedCoordinateSpanMm != CurrentPackage.Lens.CoordinateSpanMm
            || !TryReadOriginalBlankField(record, out var originalField)
            || originalField != editor.TableGeometry.FieldMm
            || record.PublishedTrueFieldMm != Math.Max(originalField, Geometry.FieldMm)
            || record.PublishedCoordinateSpanMm != originalField * record.PublishedTrueFieldMm / originalField) return;
        // Example: editor true field 110, table field 100, span 105 and published true field 120
        // give true field 110 and span 105×120/110 ≈ 114.55.
        var trueField = Math.Max(editor.TrueFieldMm, editor.TableGeometry.FieldMm);
        var span = editor.CoordinateSpanMm * record.PublishedTrueFieldMm / trueField;
        // A span equal to the published one needs nothing. Otherwise the editor's domain is
        // restored, and the flag asks for it to be saved.
        if (!double.IsFinite(span) || span <= 0 || span == record.PublishedCoordinateSpanMm) return;
        _nativeTrueFieldMm = trueField;
        _coordinateSpanMm = editor.CoordinateSpanMm;
        NeedsRecoveredDomainSave = true;
    }

    /// <summary>
    /// Reads the single .lens in the snapshot and yields its field only if it describes a blank
    /// lens: Blank/1 schema, equal field, true field and span, an all-zero 50700-byte COR under its
    /// CorName, and K of 1 if K is present.
    /// </summary>
    private static bool TryReadOriginalBlankField(BasisRecord record, out double field)
    {
        field = 0;
        // No .lens, or more than one, gives false.
        var lens = record.OriginalFiles!.Where(pair => pair.Key.EndsWith(".lens", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (lens.Length != 1) return false;
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var stream = new MemoryStream(lens[0].Value, writable: false);
        using var reader = new StreamReader(stream, Encoding.UTF8, true);
        var section = "";
        for (string? line; (line = reader.ReadLine()) is not null;)
        {
            // Blank lines and lines starting with ';' or '#' are ignored; keys are stored as
            // section.key without regard to case.
            var trimmed = line.Trim(); if (trimmed.Length == 0 || trimmed.StartsWith(';') || trimmed.StartsWith('#')) continue;
            if (trimmed.StartsWith('[') && trimmed.EndsWith(']')) { section = trimmed[1..^1].Trim(); continue; }
            var equals = trimmed.IndexOf('='); if (equals < 1) continue;
            // A repeated key makes the lens ambiguous, so it yields false.
            if (!values.TryAdd(section + "." + trimmed[..equals].Trim(), trimmed[(equals + 1)..].Trim())) return false;
        }
        if (!values.TryGetValue("Setting.SOLROVIACalibrationSchema", out var schema) || schema != "Blank/1"
            || !DecimalCalibrationNumber("config.Field", out var configuredField)
            || !DecimalCalibrationNumber("config.TrueField", out var trueField) || trueField != configuredField
            || !DecimalCalibrationNumber("Setting.SOLROVIACoordinateSpanMm", out var span) || span != configuredField
            || !values.TryGetValue("config.CorName", out var corName) || Path.GetFileName(corName) != corName
            || !record.OriginalFiles!.TryGetValue(corName + ".cor", out var cor) || cor.Length != 50700 || cor.Any(value => value != 0))
            return false;
        // An absent K counts as 1; a present one must parse to exactly 1.
        foreach (var key in new[] { "config.K", "Setting.K" })
            if (values.ContainsKey(key) && (!DecimalCalibrationNumber(key, out var scale) || scale != 1)) return false;
        field = configuredField; return true;

        // Accepts only invariant-culture, finite, positive numbers.
        bool DecimalCalibrationNumber(string key, out double number)
        {
            number = 0;
            return values.TryGetValue(key, out var text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) && double.IsFinite(number) && number > 0;
        }
    }


    /// <summary>
    /// Restores a deep copy of the record's identity. It is validated, and its table hash must
    /// equal the restored basis COR.
    /// </summary>
    private void RestoreCorrectionEditorBasis(BasisRecord record)
    {
        _correctionEditorBasis = CopyEditorBasis(record.CorrectionEditorBasis);
        if (_correctionEditorBasis is null) return;
        ValidateEditorBasis(_correctionEditorBasis);
        if (_correctionEditorBasis.SourceCorSha256 != Hash(_basisCor)) throw new InvalidDataException("The correction editor table identity changed.");
    }

    private void AddCorrectionEditorExportMetadata(Dictionary<string,string> settings,HashSet<string> remove)
    {
        // Without an editor identity, the identity setting is removed from the manifest.
        if (_exportEditorIdentity is null) { remove.Add(CorrectionEditorIdentityKey); return; }
        settings[CorrectionEditorIdentityKey] = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(_exportEditorIdentity));
    }

    /// <summary>
    /// Builds a package whose COR is the editor's table: the existing editor basis, a proven
    /// residual, or the stored final COR as LegacyFinal.
    /// </summary>
    internal Mm3dLensPackage CreateCorrectionEditorPackage()
    {
        VerifySources();
        byte[] basis; CorrectionEditorBasis editor;
        if (_correctionEditorBasis is not null)
        {
            editor = CopyEditorBasis(_correctionEditorBasis)!;
            basis = (byte[])_basisCor.Clone();
        }
        else
        {
            // A residual is used only when an exact forward rebuild proves it. Otherwise the
            // stored COR is kept, with the parent formula set to the full basis geometry.
            var residual = FindProvenResidual(out var evidence);
            var hasResidual = residual is not null; residual ??= (byte[])_basisCor.Clone();
            // A residual's parent formula is an identity geometry with only the field set, since
            // no formula term is proven.
            editor = new CorrectionEditorBasis
            {
                Kind = hasResidual ? "Residual" : "LegacyFinal",
                SourceEvidence = evidence ?? "Opaque stored COR; original formula contribution is unproven.",
                ParentFormula = hasResidual ? new Mm3dLensGeometry { FieldMm=CurrentPackage.Lens.FieldMm } : _basisGeometry.Clone(),
                TableGeometry = new Mm3dLensGeometry { FieldMm=CurrentPackage.Lens.FieldMm },
                TrueFieldMm = CurrentPackage.Lens.TrueFieldMm,
                CoordinateSpanMm = CurrentPackage.Lens.CoordinateSpanMm,
                NativeK = ReadNativeK(CurrentPackage.Lens)
            };
            basis = residual;
        }
        // The hash describes the table actually exported, and the affine terms of the table
        // geometry are cleared as AdoptChildResult does.
        editor.SourceCorSha256 = Hash(basis);
        ClearEditorAffine(editor.TableGeometry);
        // The clone exports the table with its own geometry as basis and as edit.
        // _exportEditorIdentity gives it the editor domain, K and identity setting, and this
        // session stays unchanged.
        var copy = (Mm3dLensAdjustmentSession)MemberwiseClone();
        copy._basisCor = basis;
        copy._basisGeometry = editor.TableGeometry.Clone();
        copy.Geometry = editor.TableGeometry.Clone();
        copy._correctionEditorBasis = null;
        copy._exportEditorIdentity = editor;
        copy._nativeTrueFieldMm = editor.TrueFieldMm;
        copy._coordinateSpanMm = editor.CoordinateSpanMm;
        copy._rangePolicy = "PreservedTrueFieldRatio";
        copy.UseCorrectionFile = true;
        return copy.Export("correction-editor", publish: false);
    }

    /// <summary>
    /// Searches the snapshot for a 50700-byte SCX that rebuilds under _basisGeometry into exactly
    /// the basis COR, then tries an all-zero table for a blank source.
    /// </summary>
    private byte[]? FindProvenResidual(out string? evidence)
    {
        foreach (var file in _originalFiles.Where(static pair => pair.Key.EndsWith(".scx", StringComparison.OrdinalIgnoreCase)))
        {
            if (file.Value.Length != 50700) continue;
            var stored = Mm3dCorrectionTableBuilder.BuildNativeStored(file.Value, _basisGeometry);
            if (stored.AsSpan().SequenceEqual(_basisCor))
            {
                evidence = "Forward SCX match: " + file.Key + " sha256=" + Hash(file.Value);
                return (byte[])file.Value.Clone();
            }
        }
        if (_originalBlank)
        {
            var zeros = new byte[50700];
            var stored = Mm3dCorrectionTableBuilder.BuildNativeStored(zeros, _basisGeometry);
            if (stored.AsSpan().SequenceEqual(_basisCor))
            {
                evidence = "Known blank source with exact forward formula match.";
                return zeros;
            }
        }
        evidence = null; return null;
    }

    private static void ClearEditorAffine(Mm3dLensGeometry geometry)
    {
        geometry.ScaleX = geometry.ScaleY = 1;
        geometry.OffsetX = geometry.OffsetY = geometry.RotateAngle = 0;
        geometry.RotateCenterX = geometry.RotateCenterY = 0;
    }

    /// <summary>
    /// Deep copy through a JSON round trip, so changing the copy never touches the original.
    /// </summary>
    private static CorrectionEditorBasis? CopyEditorBasis(CorrectionEditorBasis? basis)
        => basis is null ? null : JsonSerializer.Deserialize<CorrectionEditorBasis>(JsonSerializer.Serialize(basis));

    private static void ValidateEditorBasis(CorrectionEditorBasis basis)
    {
        if (basis.Schema != "SOLROVIA.CorrectionEditor/1" || basis.Kind is not ("Residual" or "LegacyFinal")
            || basis.SourceCorSha256?.Length != 64 || basis.ParentFormula is null || basis.TableGeometry is null)
            throw new InvalidDataException("The correction editor source identity is invalid.");
        basis.ParentFormula.Validate(); basis.TableGeometry.Validate();
        if (!double.IsFinite(basis.TrueFieldMm) || basis.TrueFieldMm <= 0
            || !double.IsFinite(basis.CoordinateSpanMm) || basis.CoordinateSpanMm <= 0
            || !double.IsFinite(basis.NativeK) || basis.NativeK <= 0)
            throw new InvalidDataException("The correction editor domain is invalid.");
    }

    /// <summary>
    /// No identity setting gives null; more than one throws; otherwise the base64 JSON is decoded
    /// and validated.
    /// </summary>
    private static CorrectionEditorBasis? ReadCorrectionEditorIdentity(Mm3dLensPackage package)
    {
        const string prefix = "[Setting] " + CorrectionEditorIdentityKey + "=";
        var values = package.Lens.MetadataLines.Where(line => line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (values.Length == 0) return null;
        if (values.Length != 1) throw new InvalidDataException("Duplicate correction editor source identity.");
        var encoded = values[0][prefix.Length..];
        var identity = JsonSerializer.Deserialize<CorrectionEditorBasis>(Convert.FromBase64String(encoded)) ?? throw new InvalidDataException("Empty correction editor source identity.");
        ValidateEditorBasis(identity);
        return identity;
    }

    /// <summary>
    /// Each 12-byte node holds three little-endian 32-bit values, and offset 8 reads the Z of each.
    /// Any non-zero Z gives true, and an all-zero table gives false.
    /// </summary>
    private static bool RawHasZ(byte[] bytes)
    {
        for (var offset = 8; offset < bytes.Length; offset += 12)
            if (BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset, 4)) != 0) return true;
        return false;
    }

    private static string SafeBaseName(string? name)
    {
        // Rejects empty names, paths, "." and "..", a trailing dot, invalid characters and names
        // ending in a package extension, so every written file stays inside the export directory.
        if (string.IsNullOrWhiteSpace(name) || Path.GetFileName(name) != name || name is "." or ".." || name.EndsWith('.') || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || new[]{".lens",".scx",".cor",".gdx",".stf",".cfg"}.Any(extension => name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Invalid lens basename.");
        return name;
    }
    /// <summary>
    /// Round-trip format in the invariant culture, so values read back unchanged.
    /// </summary>
    private static string F(double value) => value.ToString("R", CultureInfo.InvariantCulture);
    /// <summary>
    /// True only for an identity affine transform with every distortion, trapezoid and ortho term
    /// exactly zero.
    /// </summary>
    private static bool IsIdentityGeometry(Mm3dLensGeometry geometry) => new Mm3dLensAffineTransform(geometry).IsIdentity && geometry.DistortionX==0&&geometry.DistortionY==0&&geometry.DistortionXN==0&&geometry.DistortionYN==0&&geometry.TrapezoidX==0&&geometry.TrapezoidY==0&&geometry.OrthoX==0&&geometry.OrthoY==0;
    /// <summary>
    /// Lowercase hex SHA-256, always 64 characters.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    /// <summary>
    /// Falls back to 1 when the [config] K line is missing, unparsable, non-finite or not positive.
    /// </summary>
    private static double ReadNativeK(Mm3dLensConfig lens) => lens.MetadataLines.FirstOrDefault(line=>line.StartsWith("[config] K=",StringComparison.OrdinalIgnoreCase)) is { } line && double.TryParse(line["[config] K=".Length..], NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)&&value>0?value:1;
}
