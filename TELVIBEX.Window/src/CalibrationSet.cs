/*
 * Holds one laser scene's calibration state: the working area size, the active correction file,
 * live area-correction values, per-field 3D lens and grid file bindings, and an active lens preset
 * or optical binding. Lookups by field size try the active optical binding first, then the
 * ThreeDLensBindings list, then the fixed 300/600/1200 mm properties, which the Mirror methods
 * keep in step on every write or removal. Area-correction values are stored per lens/grid digest
 * pair, captured from the live properties and applied back to them. ProcessingFieldSizeMm and
 * ValidateLensPresetSource throw InvalidDataException when the stored preset no longer matches the
 * current field, correction path or file digests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Window;

[SerializeType]
public sealed class CalibrationSet
{
    /// <summary>
    /// Inclusive bounds used only by IsValidThreeDFieldSize for the int overloads; the double
    /// overloads rely on Mm3dFieldSize.IsValid instead.
    /// </summary>
    public const int MinimumThreeDFieldSizeMm = 1;
    public const int MaximumThreeDFieldSizeMm = 10000;

    /// <summary>
    /// Copies the sixteen live correction properties into a new parameter object.
    /// ApplyAreaCorrection copies the same sixteen back, so a new correction property must be added
    /// to both methods or it will not survive a save and restore.
    /// </summary>
    public Cc3dAreaCorrectionParameters CaptureAreaCorrection()
    {
        return new Cc3dAreaCorrectionParameters
        {
            OffsetXMm = OffsetXMm,
            OffsetYMm = OffsetYMm,
            AngleDeg = AngleDeg,
            ReverseX = ReverseX,
            ReverseY = ReverseY,
            SwapXY = SwapXY,
            XScalePercent = XScalePercent,
            YScalePercent = YScalePercent,
            XBarrelCoef = XBarrelCoef,
            YBarrelCoef = YBarrelCoef,
            XPincushionCoef = XPincushionCoef,
            YPincushionCoef = YPincushionCoef,
            XTrapezoidCoef = XTrapezoidCoef,
            YTrapezoidCoef = YTrapezoidCoef,
            XBarrelR4Coef = XBarrelR4Coef,
            YBarrelR4Coef = YBarrelR4Coef
        };
    }

    /// <summary>
    /// p is dereferenced directly, so it must not be null; callers pass either Parameters?.Clone()
    /// or a freshly built fallback object.
    /// </summary>
    private void ApplyAreaCorrection(Cc3dAreaCorrectionParameters p)
    {
        OffsetXMm = p.OffsetXMm;
        OffsetYMm = p.OffsetYMm;
        AngleDeg = p.AngleDeg;
        ReverseX = p.ReverseX;
        ReverseY = p.ReverseY;
        SwapXY = p.SwapXY;
        XScalePercent = p.XScalePercent;
        YScalePercent = p.YScalePercent;
        XBarrelCoef = p.XBarrelCoef;
        YBarrelCoef = p.YBarrelCoef;
        XPincushionCoef = p.XPincushionCoef;
        YPincushionCoef = p.YPincushionCoef;
        XTrapezoidCoef = p.XTrapezoidCoef;
        YTrapezoidCoef = p.YTrapezoidCoef;
        XBarrelR4Coef = p.XBarrelR4Coef;
        YBarrelR4Coef = p.YBarrelR4Coef;
    }

    private ThreeDLensAreaSettings FindAreaSettings(
        string lensSha256,
        string gridSha256)
    {
        // A null digest or one of any length other than 64 finds nothing, so a field without
        // recorded digests yields null and callers fall back to defaults.
        if (lensSha256?.Length != 64 || gridSha256?.Length != 64)
            return null;
        // The ??= rebuilds the list if it was set to null, null entries are skipped, and the first
        // match wins if the same digest pair appears twice. Comparison ignores case, so upper- and
        // lower-case hex digests match.
        return (ThreeDAreaSettings ??= new()).FirstOrDefault(x =>
            x != null && string.Equals(x.LensSha256, lensSha256,
                StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.GridSha256, gridSha256,
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Resolves the field's digests through the same chain as the public getters, so an active
    /// optical binding for this field takes priority over the stored bindings.
    /// </summary>
    private ThreeDLensAreaSettings FindAreaSettings(double fieldMm)
    {
        return FindAreaSettings(
            GetThreeDLensFileSha256(fieldMm),
            GetThreeDCorrectionFileSha256(fieldMm));
    }

    internal Cc3dAreaCorrectionParameters ReadAreaCorrectionForBinding(
        string lensSha256,
        string gridSha256)
    {
        // Returns null when no entry exists for the pair or the entry has no stored parameters.
        return FindAreaSettings(lensSha256, gridSha256)?.Parameters?.Clone();
    }

    internal void RememberAreaCorrectionForBinding(
        string lensSha256,
        string gridSha256,
        Cc3dAreaCorrectionParameters parameters)
    {
        // Invalid input is ignored without an error, so a field whose digests are not yet recorded
        // simply stores nothing.
        if (lensSha256?.Length != 64 ||
            gridSha256?.Length != 64 || parameters == null)
        {
            return;
        }

        // Reusing a found entry keeps this method from adding a second entry for the same pair.
        // FindAreaSettings has already run its ??= here, because both digests passed the length
        // check, so the Add below never hits a null list.
        var entry = FindAreaSettings(lensSha256, gridSha256);
        if (entry == null)
        {
            entry = new ThreeDLensAreaSettings
            {
                LensSha256 = lensSha256,
                GridSha256 = gridSha256
            };
            ThreeDAreaSettings.Add(entry);
        }
        entry.Parameters = parameters.Clone();
    }

    public void RememberCurrentAreaCorrection()
    {
        // Stores under the digests bound to AreaSizeMm; if that field has no 64-character digests,
        // RememberAreaCorrectionForBinding discards the values.
        var field = AreaSizeMm;
        if (!Mm3dFieldSize.IsValid(field))
            return;
        RememberAreaCorrectionForBinding(
            GetThreeDLensFileSha256(field),
            GetThreeDCorrectionFileSha256(field),
            CaptureAreaCorrection());
    }

    /// <summary>
    /// The fallback for a lens with no stored settings keeps only ReverseX from the current state;
    /// every other value takes the parameter type's initial value.
    /// </summary>
    private Cc3dAreaCorrectionParameters CreateUnrecordedLensAreaCorrection()
    {
        return new Cc3dAreaCorrectionParameters { ReverseX = ReverseX };
    }

    public void RestoreSelectedLensAreaCorrection(int fieldMm)
    {
        RestoreSelectedLensAreaCorrection((double)fieldMm);
    }

    public void RestoreSelectedLensAreaCorrection(double fieldMm)
    {
        // With a stored entry for the field's digests its values are applied; otherwise the
        // fallback applies. For example, switching to field 600 with nothing stored replaces
        // offsets and coefficients but leaves ReverseX unchanged.
        ApplyAreaCorrection(
            FindAreaSettings(fieldMm)?.Parameters?.Clone() ??
            CreateUnrecordedLensAreaCorrection());
    }

    public Cc3dAreaCorrection CreateRuntimeAreaCorrection(int fieldMm)
    {
        return CreateRuntimeAreaCorrection((double)fieldMm);
    }

    public Cc3dAreaCorrection CreateRuntimeAreaCorrection(double fieldMm)
    {
        // For the current AreaSizeMm the live, possibly unsaved properties are used instead of the
        // stored entry. The check is exact double equality, so 300.0 matches an AreaSizeMm of 300
        // but 300.0001 goes to the stored-or-fallback path.
        var parameters = AreaSizeMm == fieldMm
            ? CaptureAreaCorrection()
            : FindAreaSettings(fieldMm)?.Parameters?.Clone() ??
              CreateUnrecordedLensAreaCorrection();
        return new Cc3dAreaCorrection(parameters, fieldMm);
    }

    /// <summary>
    /// When set, this binding overrides the preset fields and the per-field lookups for its
    /// PhysicalFieldMm.
    /// </summary>
    [SerializeMember]
    public OpticalLensBindingSnapshot ActiveOpticalBinding { get; set; }

    /// <summary>
    /// Product-defined 3D processing field selected from a complete lens
    /// preset. Zero means the product uses its ordinary physical field.
    /// </summary>
    [SerializeMember]
    public int ActiveLensPresetFieldMm { get; set; }

    /// <summary>
    /// Complete source calibration field represented by the package. With a
    /// nominal-field setting (nonzero preset), ActiveLensPresetFieldMm may be smaller.
    /// </summary>
    [SerializeMember]
    public int ActiveLensPresetCalibrationFieldMm { get; set; }

    [SerializeMember]
    public string ActiveLensPresetId { get; set; } = "";

    [SerializeMember]
    public string ActiveLensPresetSerialNumber { get; set; } = "";

    [SerializeMember]
    public string ActiveLensPresetSourceSha256 { get; set; } = "";

    [SerializeMember]
    public string ActiveLensPresetSourceGridSha256 { get; set; } = "";

    [SerializeMember]
    public string ActiveLensPresetGridSha256 { get; set; } = "";

    [SerializeMember]
    public double ActiveLensPresetWorkingDistanceMm { get; set; }

    /// <summary>
    /// The STF and CFG digests may both be empty; if either is set, ProcessingFieldSizeMm requires
    /// both to be 64 hex characters.
    /// </summary>
    [SerializeMember]
    public string ActiveLensPresetStfSha256 { get; set; } = "";

    [SerializeMember]
    public string ActiveLensPresetCfgSha256 { get; set; } = "";

    /// <summary>
    /// After this, ProcessingFieldSizeMm returns AreaSizeMm, and ValidateLensPresetSource accepts
    /// any package, because both the optical binding and the preset field are cleared.
    /// </summary>
    internal void ClearLensPreset()
    {
        ActiveOpticalBinding = null;
        ActiveLensPresetFieldMm = ActiveLensPresetCalibrationFieldMm = 0;
        ActiveLensPresetId =
        ActiveLensPresetSourceSha256 = "";
        ActiveLensPresetSerialNumber = "";
        ActiveLensPresetSourceGridSha256 = ActiveLensPresetGridSha256 = "";
        ActiveLensPresetStfSha256 = ActiveLensPresetCfgSha256 = "";
        ActiveLensPresetWorkingDistanceMm = 0d;
    }

    /// <summary>
    /// A getter that can throw, so any reader, including ResolvePresetCalibrationField and
    /// ValidateLensPresetSource, may raise InvalidDataException for a stale preset.
    /// </summary>
    internal double ProcessingFieldSizeMm
    {
        get
        {
            var optical = ActiveOpticalBinding;
            if (optical is not null)
            {
                optical.ValidateMetadata();
                // The optical binding stays valid only while the correction file is enabled,
                // AreaSizeMm equals its physical field, and CorrectionFilePath equals its grid
                // path, ignoring case.
                if (!UseCorrectionFile || AreaSizeMm != optical.PhysicalFieldMm ||
                    !string.Equals(CorrectionFilePath, optical.GridPath,
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(
                        "The selected exact optical binding no longer matches the active field or correction path.");
                }
                return optical.ProcessingFieldMm;
            }
            // Zero means no preset is active, so the physical field is processed as is.
            if (ActiveLensPresetFieldMm == 0)
                return AreaSizeMm;
            // The preset must lie in 1..its calibration field, the calibration field must equal
            // AreaSizeMm, the three required digests must be hex, STF/CFG must be both empty or
            // both valid, and the source digest must equal the lens digest now bound to the
            // calibration field. Example: calibration 300, preset 250, AreaSizeMm 300 returns 250;
            // changing AreaSizeMm to 600 makes this throw.
            if (!UseCorrectionFile || ActiveLensPresetFieldMm < 1 ||
                ActiveLensPresetCalibrationFieldMm != AreaSizeMm ||
                ActiveLensPresetFieldMm > ActiveLensPresetCalibrationFieldMm ||
                !IsPresetHash(ActiveLensPresetSourceSha256) ||
                !IsPresetHash(ActiveLensPresetSourceGridSha256) ||
                !IsPresetHash(ActiveLensPresetGridSha256) ||
                ((!string.IsNullOrEmpty(ActiveLensPresetStfSha256) ||
                  !string.IsNullOrEmpty(ActiveLensPresetCfgSha256)) &&
                 (!IsPresetHash(ActiveLensPresetStfSha256) ||
                  !IsPresetHash(ActiveLensPresetCfgSha256))) ||
                !string.Equals(ActiveLensPresetSourceSha256,
                    GetThreeDLensFileSha256(ActiveLensPresetCalibrationFieldMm),
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "The selected lens preset no longer matches its source calibration. " +
                    "Select a lens preset again.");
            }
            return ActiveLensPresetFieldMm;
        }
    }

    /// <summary>
    /// Converts the result back for int callers through Mm3dFieldSize.RequireLegacyInteger.
    /// </summary>
    internal int ResolvePresetCalibrationField(int processingFieldMm)
    {
        return Mm3dFieldSize.RequireLegacyInteger(
            ResolvePresetCalibrationField((double)processingFieldMm));
    }

    /// <summary>
    /// Maps a processing field back to the physical field it was calibrated on. With preset 250
    /// over calibration 300, input 250 gives 300 and input 400 is returned unchanged. With no
    /// optical binding and a zero preset, the &amp;&amp; short-circuits and ProcessingFieldSizeMm
    /// is never read.
    /// </summary>
    internal double ResolvePresetCalibrationField(double processingFieldMm)
    {
        if (ActiveOpticalBinding != null && ProcessingFieldSizeMm == processingFieldMm)
            return ActiveOpticalBinding.PhysicalFieldMm;
        return ActiveLensPresetFieldMm != 0 &&
               ProcessingFieldSizeMm == processingFieldMm
            ? ActiveLensPresetCalibrationFieldMm
            : processingFieldMm;
    }

    /// <summary>
    /// Accepts upper- or lower-case hex; null or any other length is rejected.
    /// </summary>
    private static bool IsPresetHash(string hash)
    {
        return hash?.Length == 64 && hash.All(Uri.IsHexDigit);
    }

    internal void ValidateLensPresetSource(Mm3dLensPackage package)
    {
        bool Same(string expected, string actual)
        {
            // Null and empty count as equal, so an unset STF or CFG digest matches a package whose
            // Stf or FocusConfig is null.
            return string.Equals(expected ?? "", actual ?? "",
                StringComparison.OrdinalIgnoreCase);
        }
        if (ActiveOpticalBinding != null)
        {
            // The discarded read runs ProcessingFieldSizeMm's consistency checks, so a stale
            // binding throws before the package is compared.
            _ = ProcessingFieldSizeMm;
            ActiveOpticalBinding.ValidatePackage(package, true);
            return;
        }
        if (ActiveLensPresetFieldMm == 0)
            return;
        _ = ProcessingFieldSizeMm;
        // A null package throws, while Lens, SourceGrid and Grid are dereferenced directly. The
        // STF and CFG digests are checked against both the package-level digest and the loaded
        // item's digest, so both must agree with the stored value.
        if (package == null ||
            package.FieldSizeMm != ActiveLensPresetCalibrationFieldMm ||
            !Same(ActiveLensPresetSourceSha256, package.Lens.SourceSha256) ||
            !Same(ActiveLensPresetSourceGridSha256,
                package.SourceGrid.SourceSha256) ||
            !Same(ActiveLensPresetGridSha256, package.Grid.SourceSha256) ||
            !Same(ActiveLensPresetStfSha256,
                package.StfFileSha256) ||
            !Same(ActiveLensPresetCfgSha256,
                package.FocusConfigFileSha256) ||
            !Same(ActiveLensPresetStfSha256, package.Stf?.SourceSha256) ||
            !Same(ActiveLensPresetCfgSha256, package.FocusConfig?.SourceSha256))
        {
            throw new InvalidDataException(
                "The selected lens preset's calibration files changed after activation. " +
                "Import and select the lens preset again.");
        }
    }

    /// <summary>
    /// Without an optical binding, the four preset digests are joined with "|", lowercased, UTF-8
    /// encoded and hashed with SHA-256. Lowercasing before hashing makes the identity independent
    /// of the digests' letter case.
    /// </summary>
    internal string LensPresetOutputIdentity
    {
        get
        {
            return ActiveOpticalBinding?.SourceIdentity ?? System.Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(string.Join("|", [
                        ActiveLensPresetSourceSha256, ActiveLensPresetGridSha256,
                        ActiveLensPresetStfSha256, ActiveLensPresetCfgSha256
                    ]).ToLowerInvariant()))).ToLowerInvariant();
        }
    }

    [SerializeMember]
    public double OffsetXMm { get; set; }

    [SerializeMember]
    public double OffsetYMm { get; set; }

    [SerializeMember]
    public double AngleDeg { get; set; }

    /// <summary>
    /// Must be true for an active preset or optical binding to pass ProcessingFieldSizeMm.
    /// </summary>
    [SerializeMember]
    public bool UseCorrectionFile { get; set; }

    [SerializeMember]
    public bool SwapXY { get; set; }

    [SerializeMember]
    public bool ReverseX { get; set; }

    [SerializeMember]
    public bool ReverseY { get; set; }

    /// <summary>
    /// Scale values start at 100, the barrel, pincushion and trapezoid coefficients at 1, and the
    /// R4 coefficients, having no initializer, at 0.
    /// </summary>
    [SerializeMember]
    public double XScalePercent { get; set; } = 100;

    [SerializeMember]
    public double XBarrelCoef { get; set; } = 1;

    [SerializeMember]
    public double XPincushionCoef { get; set; } = 1;

    [SerializeMember]
    public double XTrapezoidCoef { get; set; } = 1;

    [SerializeMember]
    public double XBarrelR4Coef { get; set; }

    [SerializeMember]
    public double YScalePercent { get; set; } = 100;

    [SerializeMember]
    public double YBarrelCoef { get; set; } = 1;

    [SerializeMember]
    public double YPincushionCoef { get; set; } = 1;

    [SerializeMember]
    public double YTrapezoidCoef { get; set; } = 1;

    [SerializeMember]
    public double YBarrelR4Coef { get; set; }

    public string GetThreeDCorrectionFilePath(int fieldSizeMm)
    {
        return GetThreeDCorrectionFilePath((double)fieldSizeMm);
    }

    /// <summary>
    /// Returns the optical binding's grid path for its own physical field, else the matching list
    /// entry's path, else the fixed property for 300, 600 or 1200. Any other value reaches the
    /// switch's default and yields an empty string. A list entry with a null path also falls
    /// through to the fixed property.
    /// </summary>
    public string GetThreeDCorrectionFilePath(double fieldSizeMm)
    {
        var activeOptical = ActiveOpticalBinding;
        return activeOptical?.PhysicalFieldMm == fieldSizeMm
            ? activeOptical.GridPath
            : FindThreeDLensBinding(fieldSizeMm)?.CorrectionFilePath ??
              LegacyCorrectionPath(
                  Mm3dFieldSize.LegacyIntegerOrZero(fieldSizeMm));
    }

    public string GetThreeDCorrectionFileSha256(int fieldSizeMm)
    {
        return GetThreeDCorrectionFileSha256((double)fieldSizeMm);
    }

    public string GetThreeDCorrectionFileSha256(double fieldSizeMm)
    {
        var activeOptical = ActiveOpticalBinding;
        return activeOptical?.PhysicalFieldMm == fieldSizeMm
            ? activeOptical.GridSha256
            : FindThreeDLensBinding(fieldSizeMm)?.CorrectionFileSha256 ??
              LegacyCorrectionSha256(
                  Mm3dFieldSize.LegacyIntegerOrZero(fieldSizeMm));
    }

    public string GetThreeDLensFileSha256(int fieldSizeMm)
    {
        return GetThreeDLensFileSha256((double)fieldSizeMm);
    }

    public string GetThreeDLensFileSha256(double fieldSizeMm)
    {
        var activeOptical = ActiveOpticalBinding;
        return activeOptical?.PhysicalFieldMm == fieldSizeMm
            ? activeOptical.LensSha256
            : FindThreeDLensBinding(fieldSizeMm)?.LensFileSha256 ??
              LegacyLensSha256(
                  Mm3dFieldSize.LegacyIntegerOrZero(fieldSizeMm));
    }

    public string GetThreeDLensFilePath(int fieldSizeMm)
    {
        return GetThreeDLensFilePath((double)fieldSizeMm);
    }

    public string GetThreeDLensFilePath(double fieldSizeMm)
    {
        var activeOptical = ActiveOpticalBinding;
        return activeOptical?.PhysicalFieldMm == fieldSizeMm
            ? activeOptical.LensPath
            : FindThreeDLensBinding(fieldSizeMm)?.LensFilePath ??
              LegacyLensPath(
                  Mm3dFieldSize.LegacyIntegerOrZero(fieldSizeMm));
    }

    /// <summary>
    /// Keeps only the sizes Mm3dFieldSize.TryGetLegacyInteger accepts and casts them with checked
    /// conversion; fractional fields are dropped.
    /// </summary>
    public IReadOnlyList<int> GetThreeDLensFieldSizes()
    {
        return GetThreeDLensFieldSizesExact()
            .Where(value => Mm3dFieldSize.TryGetLegacyInteger(value, out _))
            .Select(value => checked((int)value)).ToArray();
    }

    public IReadOnlyList<double> GetThreeDLensFieldSizesExact()
    {
        // Includes list entries with a valid field and at least one non-blank path. The HashSet
        // removes duplicates across the three sources.
        var sizes = new HashSet<double>((ThreeDLensBindings ?? new List<ThreeDLensBinding>())
            .Where(binding =>
                binding != null &&
                Mm3dFieldSize.IsValid(binding.EffectiveFieldSizeMm) &&
                (!string.IsNullOrWhiteSpace(binding.CorrectionFilePath) ||
                 !string.IsNullOrWhiteSpace(binding.LensFilePath)))
            .Select(binding => binding.EffectiveFieldSizeMm));
        if (ActiveOpticalBinding != null &&
            Mm3dFieldSize.IsValid(ActiveOpticalBinding.PhysicalFieldMm))
        {
            sizes.Add(ActiveOpticalBinding.PhysicalFieldMm);
        }
        foreach (var legacy in new[] { 300, 600, 1200 })
        {
            if (!string.IsNullOrWhiteSpace(LegacyCorrectionPath(legacy)) ||
                !string.IsNullOrWhiteSpace(LegacyLensPath(legacy)))
                sizes.Add(legacy);
        }
        // Sorted ascending; bindings at 300 and 450.5 plus a fixed 300 mm path give [300, 450.5].
        return sizes.OrderBy(field => field).ToArray();
    }

    public void RememberThreeDCorrectionFilePath(double fieldSizeMm, string path)
    {
        // A null path is stored as empty; an invalid field returns before anything is created.
        var normalizedPath = path ?? string.Empty;
        if (!Mm3dFieldSize.IsValid(fieldSizeMm))
            return;
        var binding = GetOrCreateThreeDLensBinding(fieldSizeMm);
        // A different path makes the old digests and lens path stale, so they are cleared. A path
        // equal after trimming and ignoring case keeps them.
        if (!PathsEqual(binding.CorrectionFilePath, normalizedPath))
        {
            binding.CorrectionFileSha256 = string.Empty;
            binding.LensFileSha256 = string.Empty;
            binding.LensFilePath = string.Empty;
        }
        binding.CorrectionFilePath = normalizedPath;
        // Only the fixed correction path is mirrored, leaving the fixed digest and lens properties
        // as they were.
        if (Mm3dFieldSize.TryGetLegacyInteger(fieldSizeMm, out var legacy))
            MirrorLegacyPath(legacy, normalizedPath);
    }

    public void RememberThreeDCorrectionFileBinding(
        int fieldSizeMm,
        string path,
        string sha256,
        string lensSha256,
        string lensPath = null)
    {
        // Accepts 1..10000 inclusive, then forwards to the double overload.
        if (!IsValidThreeDFieldSize(fieldSizeMm))
        {
            throw new ArgumentOutOfRangeException(nameof(fieldSizeMm),
                $"SOLROVIA lens fields must be integer millimetres in {MinimumThreeDFieldSizeMm}..{MaximumThreeDFieldSizeMm}.");
        }
        RememberThreeDCorrectionFileBinding((double)fieldSizeMm, path,
            sha256, lensSha256, lensPath);
    }

    public void RememberThreeDCorrectionFileBinding(
        double fieldSizeMm,
        string path,
        string sha256,
        string lensSha256,
        string lensPath = null)
    {
        if (!Mm3dFieldSize.IsValid(fieldSizeMm))
            throw new ArgumentOutOfRangeException(nameof(fieldSizeMm));
        // Both digests are normalized before any state changes, so a malformed digest throws
        // without touching the bindings.
        var normalizedSha = NormalizeSha256(sha256, nameof(sha256),
            "SCX/COR grid");
        var normalizedLensSha = NormalizeSha256(lensSha256,
            nameof(lensSha256), ".lens manifest");
        // Without an explicit lens path, the grid path's extension is replaced, so "grids/a.cor"
        // becomes "grids/a.lens".
        var normalizedLensPath = string.IsNullOrWhiteSpace(lensPath)
            ? Path.ChangeExtension(path, ".lens")
            : lensPath;
        // This call may clear the digests when the path changes; setting them afterwards ensures
        // the new digests end up on the binding.
        RememberThreeDCorrectionFilePath(fieldSizeMm, path);
        var binding = GetOrCreateThreeDLensBinding(fieldSizeMm);
        binding.CorrectionFileSha256 = normalizedSha;
        binding.LensFileSha256 = normalizedLensSha;
        binding.LensFilePath = normalizedLensPath;
        if (Mm3dFieldSize.TryGetLegacyInteger(fieldSizeMm, out var legacy))
        {
            MirrorLegacyBinding(legacy, path, normalizedSha,
                normalizedLensPath, normalizedLensSha);
        }
    }

    internal void ForgetThreeDLensBinding(int fieldSizeMm)
    {
        ForgetThreeDLensBinding((double)fieldSizeMm);
    }

    internal void ForgetThreeDLensBinding(double fieldSizeMm)
    {
        // The path is resolved before the entry is removed, so it names the file being forgotten.
        var canonicalPath = GetThreeDCorrectionFilePath(fieldSizeMm);
        // The active correction file is switched off when the forgotten field is the current area
        // or the current path points at its file.
        if (AreaSizeMm == fieldSizeMm)
        {
            UseCorrectionFile = false;
            CorrectionFilePath = string.Empty;
        }
        else if (!string.IsNullOrWhiteSpace(canonicalPath) &&
                 PathsEqual(CorrectionFilePath, canonicalPath))
        {
            UseCorrectionFile = false;
            CorrectionFilePath = string.Empty;
        }
        // The preset is cleared only when the optical binding belongs to this field.
        if (ActiveOpticalBinding?.PhysicalFieldMm == fieldSizeMm)
            ClearLensPreset();
        (ThreeDLensBindings ??= new()).RemoveAll(x =>
            x != null && x.EffectiveFieldSizeMm == fieldSizeMm);
        // The fixed properties are blanked so the lookup chain cannot fall back to the forgotten
        // files. Stored area-correction settings in ThreeDAreaSettings are kept.
        if (Mm3dFieldSize.TryGetLegacyInteger(fieldSizeMm, out var legacy))
            MirrorLegacyBinding(legacy, string.Empty, string.Empty, string.Empty, string.Empty);
    }

    [SerializeMember]
    public List<ThreeDLensBinding> ThreeDLensBindings { get; set; } = new();

    [SerializeMember]
    public List<ThreeDLensAreaSettings> ThreeDAreaSettings { get; set; } = new();

    /// <summary>
    /// Fixed-field properties, read as the last fallback and rewritten by MirrorLegacyPath and
    /// MirrorLegacyBinding.
    /// </summary>
    [SerializeMember]
    public string ThreeDCorrectionFilePath300Mm { get; set; } = string.Empty;

    [SerializeMember]
    public string ThreeDCorrectionFilePath600Mm { get; set; } = string.Empty;

    [SerializeMember]
    public string ThreeDCorrectionFilePath1200Mm { get; set; } = string.Empty;

    [SerializeMember]
    public string ThreeDCorrectionFileSha256300Mm { get; set; } = string.Empty;

    [SerializeMember]
    public string ThreeDCorrectionFileSha256600Mm { get; set; } = string.Empty;

    [SerializeMember]
    public string ThreeDCorrectionFileSha2561200Mm { get; set; } = string.Empty;

    [SerializeMember]
    public string ThreeDLensFileSha256300Mm { get; set; } = string.Empty;

    [SerializeMember]
    public string ThreeDLensFileSha256600Mm { get; set; } = string.Empty;

    [SerializeMember]
    public string ThreeDLensFileSha2561200Mm { get; set; } = string.Empty;

    [SerializeMember]
    public string ThreeDLensFilePath300Mm { get; set; } = string.Empty;

    [SerializeMember]
    public string ThreeDLensFilePath600Mm { get; set; } = string.Empty;

    [SerializeMember]
    public string ThreeDLensFilePath1200Mm { get; set; } = string.Empty;

    private ThreeDLensBinding FindThreeDLensBinding(double fieldSizeMm)
    {
        // Exact double equality on EffectiveFieldSizeMm; the first match wins if duplicates exist.
        return (ThreeDLensBindings ??= new()).FirstOrDefault(binding =>
            binding != null && binding.EffectiveFieldSizeMm == fieldSizeMm);
    }

    private ThreeDLensBinding GetOrCreateThreeDLensBinding(double fieldSizeMm)
    {
        var binding = FindThreeDLensBinding(fieldSizeMm);
        if (binding != null)
            return binding;
        // Stores the integer form from LegacyIntegerOrZero next to the exact value.
        binding = new ThreeDLensBinding
        {
            FieldSizeMm = Mm3dFieldSize.LegacyIntegerOrZero(fieldSizeMm),
            ExactFieldSizeMm = fieldSizeMm
        };
        // FindThreeDLensBinding has already replaced a null list, so Add cannot fail on null.
        ThreeDLensBindings.Add(binding);
        return binding;
    }

    private static bool TryNormalizeThreeDFieldSize(
        double fieldSizeMm,
        out int normalized)
    {
        return Mm3dFieldSize.TryGetLegacyInteger(fieldSizeMm, out normalized);
    }

    /// <summary>
    /// Bounds are inclusive: 1 and 10000 pass, while 0 and 10001 fail.
    /// </summary>
    public static bool IsValidThreeDFieldSize(int fieldSizeMm)
    {
        return fieldSizeMm >= MinimumThreeDFieldSizeMm &&
               fieldSizeMm <= MaximumThreeDFieldSizeMm;
    }

    private string LegacyCorrectionPath(int fieldSizeMm)
    {
        // Null properties read as empty; any field other than 300, 600 or 1200 gives an empty
        // string.
        return fieldSizeMm switch
        {
            300 => ThreeDCorrectionFilePath300Mm ?? string.Empty,
            600 => ThreeDCorrectionFilePath600Mm ?? string.Empty,
            1200 => ThreeDCorrectionFilePath1200Mm ?? string.Empty,
            _ => string.Empty
        };
    }

    private string LegacyCorrectionSha256(int fieldSizeMm)
    {
        return fieldSizeMm switch
        {
            300 => ThreeDCorrectionFileSha256300Mm ?? string.Empty,
            600 => ThreeDCorrectionFileSha256600Mm ?? string.Empty,
            1200 => ThreeDCorrectionFileSha2561200Mm ?? string.Empty,
            _ => string.Empty
        };
    }

    private string LegacyLensPath(int fieldSizeMm)
    {
        return fieldSizeMm switch
        {
            300 => ThreeDLensFilePath300Mm ?? string.Empty,
            600 => ThreeDLensFilePath600Mm ?? string.Empty,
            1200 => ThreeDLensFilePath1200Mm ?? string.Empty,
            _ => string.Empty
        };
    }

    private string LegacyLensSha256(int fieldSizeMm)
    {
        return fieldSizeMm switch
        {
            300 => ThreeDLensFileSha256300Mm ?? string.Empty,
            600 => ThreeDLensFileSha256600Mm ?? string.Empty,
            1200 => ThreeDLensFileSha2561200Mm ?? string.Empty,
            _ => string.Empty
        };
    }

    private void MirrorLegacyPath(int fieldSizeMm, string path)
    {
        // Other field sizes are ignored, and only the correction path changes.
        switch (fieldSizeMm)
        {
            case 300:
                ThreeDCorrectionFilePath300Mm = path;
                break;
            case 600:
                ThreeDCorrectionFilePath600Mm = path;
                break;
            case 1200:
                ThreeDCorrectionFilePath1200Mm = path;
                break;
        }
    }

    private void MirrorLegacyBinding(
        int fieldSizeMm,
        string path,
        string sha256,
        string lensPath,
        string lensSha256)
    {
        // Writes all four fixed properties together so path, digest and lens data stay consistent;
        // ForgetThreeDLensBinding passes empty strings to blank them.
        switch (fieldSizeMm)
        {
            case 300:
                ThreeDCorrectionFilePath300Mm = path;
                ThreeDCorrectionFileSha256300Mm = sha256;
                ThreeDLensFilePath300Mm = lensPath;
                ThreeDLensFileSha256300Mm = lensSha256;
                break;
            case 600:
                ThreeDCorrectionFilePath600Mm = path;
                ThreeDCorrectionFileSha256600Mm = sha256;
                ThreeDLensFilePath600Mm = lensPath;
                ThreeDLensFileSha256600Mm = lensSha256;
                break;
            case 1200:
                ThreeDCorrectionFilePath1200Mm = path;
                ThreeDCorrectionFileSha2561200Mm = sha256;
                ThreeDLensFilePath1200Mm = lensPath;
                ThreeDLensFileSha2561200Mm = lensSha256;
                break;
        }
    }

    private static string NormalizeSha256(
        string sha256,
        string parameterName,
        string artifact)
    {
        // Trimming and lowercasing first means a digest in upper case or with surrounding spaces
        // is accepted and stored in lower case.
        var normalized = (sha256 ?? string.Empty).Trim().ToLowerInvariant();
        if (normalized.Length != 64 ||
            !System.Text.RegularExpressions.Regex.IsMatch(
                normalized, "\\A[0-9a-f]{64}\\z",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant))
        {
            // Thrown for null, empty or any input that is not exactly 64 hex characters after
            // normalization.
            throw new ArgumentException(
                $"The MM3D {artifact} binding requires a valid SHA-256 digest.",
                parameterName);
        }
        return normalized;
    }

    private static bool PathsEqual(string first, string second)
    {
        // Null is treated as empty, with trimming and ignoring case, so " A.cor" equals "a.cor".
        return string.Equals((first ?? string.Empty).Trim(),
            (second ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public static CalibrationSet CreateDefault(LaserDeviceType scene)
    {
        // UV gets 140, every other scene 150, overriding AreaSizeMm's initializer of 120.
        return new CalibrationSet
        {
            Scene = scene,
            AreaSizeMm = scene == LaserDeviceType.UV ? 140 : 150
        };
    }

    [SerializeMember]
    public LaserDeviceType Scene { get; set; } = LaserDeviceType.Fiber;

    /// <summary>
    /// Compared with exact equality against optical and preset fields and used as the key for
    /// capturing the current area correction.
    /// </summary>
    [SerializeMember]
    public double AreaSizeMm { get; set; } = 120;

    /// <summary>
    /// While an optical binding is active, this must equal its GridPath, ignoring case.
    /// </summary>
    [SerializeMember]
    public string CorrectionFilePath { get; set; } = string.Empty;
}
