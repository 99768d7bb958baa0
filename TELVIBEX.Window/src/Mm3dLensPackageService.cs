/*
 * Loads an MM3D .lens manifest together with its sibling source grid, its final device grid and an
 * optional STF/CFG focus pair. It cross-checks these files and records their hashes in an
 * Mm3dLensPackage. Inspect builds that package. PrepareApply may copy a full-calibration package
 * into a content-addressed store, then re-inspect the copy. It next stages the scene binding on
 * the settings and gathers the profile file bytes, keyed by path, for SettingsFileBatch.Commit;
 * Apply runs both steps. When the package is retained, the hashes taken at inspection are checked
 * again, so a file changed in between is rejected.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ProfileManager = TELVIBEX.Interaction.Tools.Laser.ProfileManager;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Interaction.Tools.Laser;

namespace TELVIBEX.Window;

internal static class Mm3dLensPackageService
{

    /// <summary>
    /// The checks run in order: path, extension, existence, field, source grid, device grid,
    /// XY-only/blank content, planar focus, and last the focus pair. The first failure throws, and
    /// no package is returned.
    /// </summary>
    internal static Mm3dLensPackage Inspect(string lensPath,
        bool allowMissingFinalCorForEditing = false)
    {
        if (string.IsNullOrWhiteSpace(lensPath))
        {
            throw new ArgumentException("An MM3D .lens path is required.", nameof(lensPath));
        }

        var fullLensPath = Path.GetFullPath(lensPath);
        if (!string.Equals(Path.GetExtension(fullLensPath), ".lens", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The lens manager accepts an MM3D .lens manifest.");
        }

        if (!File.Exists(fullLensPath))
        {
            throw new FileNotFoundException("The MM3D .lens manifest does not exist.", fullLensPath);
        }

        var lens = Mm3dLensConfigParser.Load(fullLensPath);
        var fieldMm = lens.FieldMm;
        if (!Mm3dFieldSize.IsValid(fieldMm) || !lens.MatchesWorkingField(fieldMm))
        {
            throw new InvalidDataException(
                "The physical lens field must be finite, positive and consistent with its source manifest.");
        }

        var directory = Path.GetDirectoryName(fullLensPath);
        if (directory is null)
        {
            throw new InvalidDataException("The MM3D lens directory is unavailable.");
        }

        var gridPath = Path.Combine(
            directory, lens.CorrectionBaseName + lens.RequiredGridExtension);
        if (!File.Exists(gridPath))
        {
            throw new FileNotFoundException(
                $"LensCorMethod requires sibling source grid '{Path.GetFileName(gridPath)}'.",
                gridPath);
        }

        lens.ValidateGridSelection(gridPath, fieldMm);

        var sourceGrid = Mm3dCorGrid.Load(gridPath);

        var deviceGridPath = Path.Combine(
            directory, lens.CorrectionBaseName + lens.RequiredDeviceGridExtension);
        // A grid is generated only when the device grid is absent, the caller allows editing and
        // the correction method is Transformation or Original. Every other missing device grid
        // throws below.
        var needsGeneratedGrid = !File.Exists(deviceGridPath) && allowMissingFinalCorForEditing &&
            lens.CorrectionMethod is Mm3dLensCorrectionMethod.Transformation or Mm3dLensCorrectionMethod.Original;
        if (!File.Exists(deviceGridPath) && !needsGeneratedGrid)
        {
            throw new FileNotFoundException(
                "MM3D controller execution requires the generated final grid " +
                $"'{Path.GetFileName(deviceGridPath)}'. SCX source bytes cannot be " +
                "downloaded as the final controller table without the ELCalib lens transform.",
                deviceGridPath);
        }

        lens.ValidateDeviceGridSelection(deviceGridPath, fieldMm);

        // Generated bytes stay in memory and are not written out, so the package's GridPath still
        // names the absent device grid file.
        var gridBytes = needsGeneratedGrid
            ? Mm3dCorrectionTableBuilder.Build(File.ReadAllBytes(gridPath),
                Mm3dLensGeometry.FromLens(lens))
            : File.ReadAllBytes(deviceGridPath);

        var grid = Mm3dCorGrid.Parse(gridBytes);
        if (lens.IsXyOnly)
        {
            // Reads the little-endian int32 at byte 8 and then every 12 bytes (8, 20, 32, …),
            // treating these as the raw Z values. Any non-zero value rejects an XY-only lens.
            for (var offset = 8; offset < gridBytes.Length; offset += 12)
            {
                if (BinaryPrimitives.ReadInt32LittleEndian(
                        gridBytes.AsSpan(offset, sizeof(int))) != 0)
                {
                    throw new InvalidDataException(
                        "An XYOnly correction must have an exactly zero raw Z channel; " +
                        "focus correction data is not permitted.");
                }
            }

            // For XY-only lenses, the final grid's SourceSha256 must equal the source grid's.
            if (sourceGrid.SourceSha256 != grid.SourceSha256)
            {
                throw new InvalidDataException(
                    "The XYOnly correction changed during inspection.");
            }
        }

        // A blank lens needs all-zero grid bytes, matching source and final grid hashes, and an
        // identity affine transform built from the lens geometry.
        if (lens.IsBlank && (gridBytes.Any(value => value != 0) ||
                sourceGrid.SourceSha256 != grid.SourceSha256 ||
                !new Mm3dLensAffineTransform(Mm3dLensGeometry.FromLens(lens)).IsIdentity))
        {
            throw new InvalidDataException(
                "An empty lens must contain exactly zero XYZ correction and an identity XY transform.");
        }

        // The && short-circuits, so ValidateVerifiedZeroPlaneFocus is called only when the
        // manifest claims verified planar focus.
        var verifiedPlanar = lens.PlanarFocusVerified &&
            lens.ValidateVerifiedZeroPlaneFocus(fullLensPath, deviceGridPath);


        // Both out values are empty strings when no complete pair exists. They are set together,
        // so a non-empty stfPath always comes with a non-empty cfgPath.
        ResolveFocusPair(fullLensPath, lens.CorrectionBaseName,
            out var stfPath, out var cfgPath);
        if (lens.IsXyOnly && (!string.IsNullOrEmpty(stfPath) || !string.IsNullOrEmpty(cfgPath)))
        {
            throw new InvalidDataException(
                "An XYOnly lens must not contain an STF/CFG height mapping. Select a separately calibrated focus bundle for non-zero design heights.");
        }
        if (lens.IsBlank && (!string.IsNullOrEmpty(stfPath) || !string.IsNullOrEmpty(cfgPath)))
        {
            throw new InvalidDataException(
                "An empty lens uses its own fixed focus S and must not inherit an STF/CFG mapping.");
        }

        Mm3dStfV3Table? stf = null;
        Mm3dFocusConfig? focusConfig = null;
        if (!string.IsNullOrEmpty(stfPath))
        {
            stf = Mm3dStfV3Parser.Load(stfPath);
            focusConfig = Mm3dFocusConfigParser.Load(cfgPath);
            focusConfig.ValidateStfTable(stf);
            // The row count is checked only after the CFG has validated the STF table.
            if (stf.Rows.Count < 3)
            {
                throw new InvalidDataException(
                    "An MM3D focus bundle requires at least three STF rows.");
            }
        }

        // File hashes are lowercase hex and are empty when no STF/CFG was found.
        // RetainFullCalibrationPackage later compares them against the files it copies.
        return new Mm3dLensPackage
        {
            PhysicalFieldSizeMm = fieldMm,
            LensPath = fullLensPath,
            SourceGridPath = Path.GetFullPath(gridPath),
            SourceGrid = sourceGrid,
            GridPath = Path.GetFullPath(deviceGridPath),
            Lens = lens,
            Grid = grid,
            StfPath = stfPath,
            FocusConfigPath = cfgPath,
            Stf = stf,
            FocusConfig = focusConfig,
            StfFileSha256 = File.Exists(stfPath) ? Convert.ToHexString(
                SHA256.HashData(File.ReadAllBytes(stfPath))).ToLowerInvariant() : string.Empty,
            FocusConfigFileSha256 = File.Exists(cfgPath) ? Convert.ToHexString(
                SHA256.HashData(File.ReadAllBytes(cfgPath))).ToLowerInvariant() : string.Empty,
            HasVerifiedZeroPlaneFocus = verifiedPlanar,
        };
    }

    /// <summary>
    /// Commits the files that PrepareApply returns. The settings object itself is changed directly
    /// by StageBinding inside PrepareApply.
    /// </summary>
    internal static void Apply(ConfigParametersSettings settings, LaserDeviceType scene,
        Mm3dLensPackage package, string? profileFolder = null, bool makeActive = true)
    {
        SettingsFileBatch.Commit(PrepareApply(settings, scene, package, profileFolder, makeActive));
    }

    /// <summary>
    /// Only profile files are returned in the dictionary, with keys compared case-insensitively;
    /// Add throws if the same path is staged twice. Settings changes are made in place on the
    /// settings object.
    /// </summary>
    internal static Dictionary<string, byte[]> PrepareApply(ConfigParametersSettings settings,
        LaserDeviceType scene, Mm3dLensPackage package, string? profileFolder = null,
        bool makeActive = true)
    {
        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(package);
        if (makeActive)
        {
            package.RequireProductionUse();
        }

        // Full/1 schemas and lenses without the native 3D flag are first copied into the
        // LensPackages store. The package is then replaced by the re-inspected copy, so all later
        // bindings point at the retained paths.
        if (package.Lens.CalibrationSchema == "Full/1" || !package.Lens.NativeThreeDFlag)
        {
            var three = ProfileManager.GetThreeDProfileDirectory(profileFolder);
            package = RetainFullCalibrationPackage(package, Path.Combine(three, "LensPackages"));
        }

        StageBinding(settings, scene, package, makeActive);
        // A wizard profile is written only when there is a focus mapping, the schema is not Full/1
        // and the physical field converts to a legacy integer.
        if (package.HasFocusMapping &&
            package.Lens.CalibrationSchema != "Full/1" &&
            Mm3dFieldSize.TryGetLegacyInteger(package.PhysicalFieldSizeMm, out var fieldMm))
        {
            // An existing profile for the field is reused if one is found. Its name, field size,
            // lens field and focus parameters are then overwritten from the package.
            var profile = ProfileManager.LoadWizardProfileForField(fieldMm, profileFolder) ??
                ProfileManager.CreateEmptyFieldProfile(fieldMm);
            profile.ProfileName = package.LensName;
            profile.FieldSizeMm = fieldMm;
            profile.LensParams ??= new TELVIBEX.Interaction.Editors.Toolkits.Laser.LensCorrectionParams();
            profile.LensParams.FieldSize = package.PhysicalFieldSizeMm;
            profile.FocusParams = BuildFocusParams(package);
            var prepared = ProfileManager.PrepareDraftForField(fieldMm, profile, profileFolder);
            files.Add(prepared.Path, prepared.Data);
        }

        // CurrentField.txt is staged only for the active scene. It prefers the bound optical field
        // over AreaSizeMm and writes the integer as invariant UTF-8 text, for example 110 becomes
        // "110".
        if (makeActive && settings.ActiveOpticalScene == scene)
        {
            var set = settings.GetCalibrationScene(scene);
            set.ActiveOpticalBinding?.ValidateMetadata();
            var selectedField = set.ActiveOpticalBinding?.PhysicalFieldMm ?? set.AreaSizeMm;
            if (Mm3dFieldSize.TryGetLegacyInteger(selectedField, out var activeField))
            {
                var directory = ProfileManager.GetThreeDProfileDirectory(profileFolder);
                files.Add(Path.Combine(directory, "CurrentField.txt"),
                    Encoding.UTF8.GetBytes(activeField.ToString(
                        CultureInfo.InvariantCulture)));
            }
        }

        return files;
    }

    /// <summary>
    /// Writes the current field at once through ProfileManager rather than through a batch. A field
    /// that is not a legacy integer writes nothing.
    /// </summary>
    internal static void SaveCurrentOpticalSelection(CalibrationSet scene, string? profileFolder = null)
    {
        ArgumentNullException.ThrowIfNull(scene);
        scene.ActiveOpticalBinding?.ValidateMetadata();
        var field = scene.ActiveOpticalBinding?.PhysicalFieldMm ?? scene.AreaSizeMm;
        if (Mm3dFieldSize.TryGetLegacyInteger(field, out var fieldMm))
        {
            ProfileManager.SaveCurrentFieldSize(fieldMm, profileFolder);
        }
    }

    /// <summary>
    /// A package gives a content identity from its uppercased lens and grid hashes. Otherwise the
    /// path is trimmed, made full when possible, converted to backslashes and uppercased. For
    /// example, "c:/lenses/a.lens" becomes "path:C:\LENSES\A.LENS", and a null path becomes
    /// "path:".
    /// </summary>
    internal static string LibraryIdentity(Mm3dLensPackage? package, string path)
    {
        if (package is not null)
        {
            return "content:" + package.Lens.SourceSha256.ToUpperInvariant() +
                ":" + package.Grid.SourceSha256.ToUpperInvariant();
        }

        var normalized = path?.Trim() ?? string.Empty;
        try
        {
            // An invalid path keeps its trimmed text, because the listed exceptions are swallowed.
            if (normalized.Length > 0) normalized = Path.GetFullPath(normalized);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
        }

        return "path:" + normalized.Replace('/', '\\').ToUpperInvariant();
    }

    internal static void StageBinding(ConfigParametersSettings settings,
        LaserDeviceType scene, Mm3dLensPackage package, bool makeActive = true)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(package);
        settings.EnsureCalibrationScenes();
        // Both identity forms are computed so that a removal record stored under either one is
        // cleared.
        var identity = LibraryIdentity(package, package.LensPath);
        var pathIdentity = LibraryIdentity(null, package.LensPath);
        (settings.RemovedThreeDLensEntries ??= []).RemoveAll(value =>
            string.Equals(value, identity, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, pathIdentity, StringComparison.OrdinalIgnoreCase));

        var set = settings.GetCalibrationScene(scene);
        // The current area correction is remembered before AreaSizeMm and the correction file are
        // overwritten.
        if (makeActive)
        {
            set.RememberCurrentAreaCorrection();
            set.ClearLensPreset();
            set.AreaSizeMm = package.PhysicalFieldSizeMm;
            set.UseCorrectionFile = true;
            set.CorrectionFilePath = package.GridPath;
        }

        // The 3D binding is recorded even when makeActive is false.
        set.RememberThreeDCorrectionFileBinding(package.PhysicalFieldSizeMm, package.GridPath,
            package.Grid.SourceSha256, package.Lens.SourceSha256, package.LensPath);
        if (makeActive)
        {
            // A binding snapshot is created only for fields that do not convert to a legacy
            // integer.
            if (!Mm3dFieldSize.TryGetLegacyInteger(package.PhysicalFieldSizeMm, out _))
            {
                set.ActiveOpticalBinding = OpticalLensBindingSnapshot.Create(package);
            }
            set.RestoreSelectedLensAreaCorrection(package.PhysicalFieldSizeMm);
        }

        // The flat settings are loaded last, so they reflect every change made to the scene above.
        if (makeActive && settings.ActiveOpticalScene == scene)
        {
            settings.LoadCalibrationSceneIntoFlat(scene);
        }
    }

    /// <summary>
    /// Gathers the lens, grids and known siblings, checks each against its inspection hash and
    /// stores them in a directory named by their combined content hash. It returns a package
    /// inspected from that stored copy.
    /// </summary>
    internal static Mm3dLensPackage RetainFullCalibrationPackage(Mm3dLensPackage package,
        string storageDirectory)
    {
        ArgumentNullException.ThrowIfNull(package);
        var directory = Path.GetDirectoryName(package.LensPath)!;
        // The set ignores case, so a grid and device grid that share a file name are read only
        // once.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Path.GetFileName(package.LensPath),
            Path.GetFileName(package.SourceGridPath),
            Path.GetFileName(package.GridPath),
        };
        foreach (var optional in new[] { "calibration-session.json", "calibration-validation.json" })
        {
            if (File.Exists(Path.Combine(directory, optional))) names.Add(optional);
        }
        // Finds "[Setting] key=value" metadata lines. It returns null when none exist and throws
        // when there is more than one.
        string? ParentSetting(string key)
        {
            var prefix = "[Setting] " + key + "=";
            var values = package.Lens.MetadataLines
                .Where(line => line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(line => line[prefix.Length..].Trim()).ToArray();
            if (values.Length > 1)
                throw new InvalidDataException("Duplicate parent calibration source reference.");
            return values.SingleOrDefault();
        }

        var basisPath = ParentSetting("SOLROVIAParentBasisFile");
        var basisHash = ParentSetting("SOLROVIAParentBasisSha256");
        // If either parent reference is present, both must be: the file name must be exactly
        // solrovia-parent-basis.json and the hash must be 64 hex characters.
        if (basisPath != null || basisHash != null)
        {
            if (basisPath != "solrovia-parent-basis.json" || basisHash is not { Length: 64 } ||
                !basisHash.All(Uri.IsHexDigit))
                throw new InvalidDataException("Invalid parent calibration source reference.");
            names.Add(basisPath);
        }
        var scx = package.Lens.CorrectionBaseName + ".scx";
        if (File.Exists(Path.Combine(directory, scx))) names.Add(scx);
        if (File.Exists(package.StfPath)) names.Add(Path.GetFileName(package.StfPath));
        if (File.Exists(package.FocusConfigPath))
            names.Add(Path.GetFileName(package.FocusConfigPath));
        if (package.Lens.PlanarFocusVerified) names.Add(package.Lens.PlanarFocusEvidenceFile);

        var content = new SortedDictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in names)
        {
            // Each name must be a bare file name, with no directory part, not "." or "..", and no
            // invalid characters. Otherwise Path.Combine could reach outside the lens folder.
            if (string.IsNullOrWhiteSpace(name) || name is "." or ".." ||
                Path.GetFileName(name) != name || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new InvalidDataException(
                    "A full-calibration package contains an unsafe sibling filename.");
            var path = Path.Combine(directory, name);
            var info = new FileInfo(path);
            // 64 MiB is 67,108,864 bytes. Missing files, larger files and reparse points all
            // reject the package.
            if (!info.Exists || info.Length > 64L * 1024 * 1024 ||
                (info.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException(
                    "A required full-calibration package file is missing, too large or redirected: " + name);
            content.Add(name, File.ReadAllBytes(path));
        }
        // Convert.ToHexString returns uppercase, so the comparison ignores case to match the
        // lowercase STF/CFG hashes. Every hashed name was added to content above.
        void RequireHash(string name, string? expected)
        {
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(content[name])),
                    expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "The full-calibration package changed since inspection: " + name);
        }
        RequireHash(Path.GetFileName(package.LensPath), package.Lens.SourceSha256);
        RequireHash(Path.GetFileName(package.SourceGridPath), package.SourceGrid.SourceSha256);
        RequireHash(Path.GetFileName(package.GridPath), package.Grid.SourceSha256);
        if (basisPath != null) RequireHash(basisPath, basisHash!);
        // The STF/CFG hashes are checked only when Inspect recorded them, meaning the files
        // existed then.
        if (!string.IsNullOrEmpty(package.StfFileSha256))
            RequireHash(Path.GetFileName(package.StfPath), package.StfFileSha256);
        if (!string.IsNullOrEmpty(package.FocusConfigFileSha256))
            RequireHash(Path.GetFileName(package.FocusConfigPath), package.FocusConfigFileSha256);

        // SortedDictionary order makes the digest deterministic. Each entry adds its UTF-8 name
        // plus NUL and then the 32-byte SHA-256 of its data. The result names the directory as 64
        // lowercase hex characters, so an identical file set maps to the same directory.
        using var contentHasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var file in content)
        {
            contentHasher.AppendData(Encoding.UTF8.GetBytes(file.Key + "\0"));
            contentHasher.AppendData(SHA256.HashData(file.Value));
        }
        var storage = Path.GetFullPath(storageDirectory);
        Directory.CreateDirectory(storage);
        var packageDir = Path.Combine(storage,
            Convert.ToHexString(contentHasher.GetHashAndReset()).ToLowerInvariant());
        var retainedLens = Path.Combine(packageDir, Path.GetFileName(package.LensPath));
        // An existing directory is reused only if every expected file matches byte for byte and is
        // not a reparse point. Files in it that are not in content are not examined.
        if (Directory.Exists(packageDir))
        {
            if ((File.GetAttributes(packageDir) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("The retained calibration directory is redirected.");
            foreach (var file in content)
            {
                var retained = Path.Combine(packageDir, file.Key);
                if (!File.Exists(retained) ||
                    (File.GetAttributes(retained) & FileAttributes.ReparsePoint) != 0 ||
                    !File.ReadAllBytes(retained).AsSpan().SequenceEqual(file.Value))
                    throw new InvalidDataException(
                        "The retained calibration package was changed; it will not be overwritten.");
            }
            return Inspect(retainedLens);
        }
        // Files are written to a uniquely named pending folder and inspected there. Only then is
        // the folder moved to its final name, so packageDir appears only after a successful check.
        // On any failure the pending folder is deleted and the exception is rethrown.
        var pending = Path.Combine(storage, ".pending-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(pending);
        try
        {
            foreach (var file in content)
                File.WriteAllBytes(Path.Combine(pending, file.Key), file.Value);
            Inspect(Path.Combine(pending, Path.GetFileName(package.LensPath)));
            Directory.Move(pending, packageDir);
            return Inspect(retainedLens);
        }
        catch
        {
            if (Directory.Exists(pending)) Directory.Delete(pending, true);
            throw;
        }
    }

    /// <summary>
    /// Rows are sorted by Z. The reference point is the row with the smallest |Z|, and ties go to
    /// the earlier sorted row. For example, Z = -2, 1, 3 makes Z=1 the reference, while Z = -1, 1
    /// picks -1.
    /// </summary>
    internal static FocusCalibrationParams BuildFocusParams(Mm3dLensPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        if (!package.HasFocusMapping)
        {
            throw new InvalidDataException("This lens bundle has no bound STF/CFG focus mapping.");
        }

        var rows = package.Stf!.Rows.OrderBy(row => row.Z).ToArray();
        var reference = Enumerable.Range(0, rows.Length)
            .OrderBy(index => Math.Abs(rows[index].Z)).ThenBy(index => index)
            .First();
        var parameters = new FocusCalibrationParams
        {
            IsCalibrated = true,
            XZFactor = package.FocusConfig!.XZFactor,
            YZFactor = package.FocusConfig.YZFactor,
            StfSourceSha256 = package.Stf!.SourceSha256,
            StfSourcePath = package.StfPath,
            FocusConfigSourceSha256 = package.FocusConfig.SourceSha256,
            FocusConfigSourcePath = package.FocusConfigPath,
        };
        for (var index = 0; index < rows.Length; index++)
        {
            var row = rows[index];
            parameters.Points.Add(new FocusPoint
            {
                Z = row.Z,
                E = row.FocusS,
                IsReference = index == reference,
                ScaleXPositive = row.ScaleXPositive,
                ScaleXNegative = row.ScaleXNegative,
                ScaleYPositive = row.ScaleYPositive,
                ScaleYNegative = row.ScaleYNegative,
                OffsetX = row.OffsetX,
                OffsetY = row.OffsetY,
            });
        }

        // The focus fit is a straight line through the lowest and highest Z rows, with CoeffA set
        // to 0. For example, (Z -5, S 10) and (Z 5, S 30) give B = 20/10 = 2 and C = 10 - 2·(-5) =
        // 20.
        var heightRange = rows[^1].Z - rows[0].Z;
        parameters.CoeffA = 0;
        parameters.CoeffB = (rows[^1].FocusS - rows[0].FocusS) / heightRange;
        parameters.CoeffC = rows[0].FocusS - parameters.CoeffB * rows[0].Z;
        return parameters;
    }

    /// <summary>
    /// The candidate base names are the lens file name and the correction base name, deduplicated
    /// ignoring case. A pair counts only when both .stf and .cfg exist. If the lens is A.lens with
    /// base B, A.stf+A.cfg plus a lone B.stf selects A's pair, because an incomplete pair throws
    /// only when no complete pair exists.
    /// </summary>
    private static void ResolveFocusPair(string lensPath, string correctionBaseName,
        out string stfPath, out string cfgPath)
    {
        var directory = Path.GetDirectoryName(lensPath)!;
        var lensName = Path.GetFileNameWithoutExtension(lensPath);
        string[] candidateNames = [lensName, correctionBaseName];
        var candidates = new List<(string Stf, string Cfg)>();
        var incomplete = new List<string>();
        foreach (var name in candidateNames.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var stf = Path.Combine(directory, name + ".stf");
            var cfg = Path.Combine(directory, name + ".cfg");
            var hasStf = File.Exists(stf);
            var hasCfg = File.Exists(cfg);
            if (hasStf && hasCfg) candidates.Add((stf, cfg));
            else if (hasStf || hasCfg) incomplete.Add(name);
        }

        // Two complete pairs are ambiguous and are rejected rather than one being chosen.
        if (candidates.Count > 1)
        {
            throw new InvalidDataException(
                "The lens folder contains more than one possible STF/CFG focus pair.");
        }
        if (candidates.Count == 0 && incomplete.Count > 0)
        {
            throw new InvalidDataException(
                $"The lens folder contains an incomplete STF/CFG pair for '{incomplete[0]}'.");
        }
        stfPath = candidates.Count == 1 ? Path.GetFullPath(candidates[0].Stf) : string.Empty;
        cfgPath = candidates.Count == 1 ? Path.GetFullPath(candidates[0].Cfg) : string.Empty;
    }
}
