using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;

namespace TELVIBEX.Window;

/// <summary>
/// The lens package file (.xdlens/.xd3dlens): a zip holding one folder per preset with that
/// preset's full calibration files, and a manifest naming each preset's serial, processing field
/// and working distance, plus the exported configuration. Import also takes a single .lens
/// calibration result and an MM3D native archive (.zip, one lens folder each, no manifest); their
/// presets carry no serial. Every imported package is retained under the package folder by
/// content, as the lens manager retains its packages.
/// </summary>
internal static class MultiLensPackageService
{
    private const string ManifestName = "manifest.json";
    private const int MaximumPresets = 512;
    private const long MaximumFileBytes = 64L * 1024 * 1024;

    private sealed class Manifest
    {
        public string Name { get; set; } = string.Empty;
        public string? Configuration { get; set; }
        public List<ManifestPreset> Presets { get; set; } = [];
    }

    private sealed class ManifestPreset
    {
        public string Folder { get; set; } = string.Empty;
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public double ProcessingFieldMm { get; set; }
        public double? WorkingDistanceMm { get; set; }
        public string Lens { get; set; } = string.Empty;
    }

    internal static LensPresetSet Import(string path, string packageParent)
    {
        string fullPath = Path.GetFullPath(path);
        if (string.Equals(Path.GetExtension(fullPath), ".lens", StringComparison.OrdinalIgnoreCase))
        {
            var retained = Mm3dLensPackageService.RetainFullCalibrationPackage(
                Mm3dLensPackageService.Inspect(fullPath), packageParent);
            return new LensPresetSet
            {
                Name = retained.LensName,
                Presets = [Preset(retained, null)],
                ManifestPath = fullPath
            };
        }

        string staging = Path.Combine(Path.GetFullPath(packageParent), ".import-" + Guid.NewGuid().ToString("N"));
        try
        {
            using ZipArchive archive = ZipFile.OpenRead(fullPath);
            ZipArchiveEntry? manifestEntry = archive.GetEntry(ManifestName);
            Manifest? manifest = null;
            if (manifestEntry is not null)
            {
                using Stream stream = manifestEntry.Open();
                manifest = JsonSerializer.Deserialize<Manifest>(stream)
                    ?? throw new InvalidDataException("The lens package manifest is empty.");
            }
            // Without a manifest (native archive) every folder holding a .lens file is a preset.
            var folders = manifest?.Presets.Select(p => (p.Folder, p.Lens, Entry: (ManifestPreset?)p)).ToList()
                ?? archive.Entries
                    .Where(e => e.FullName.EndsWith(".lens", StringComparison.OrdinalIgnoreCase))
                    .Select(e => (Folder: FolderOf(e.FullName), Lens: Path.GetFileName(e.FullName), Entry: (ManifestPreset?)null))
                    .ToList();
            if (folders.Count == 0 || folders.Count > MaximumPresets)
                throw new InvalidDataException("The lens package holds no presets or too many.");

            var presets = new List<LensPreset>();
            foreach (var (folder, lens, entry) in folders)
            {
                string target = Path.Combine(staging, presets.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
                Directory.CreateDirectory(target);
                foreach (ZipArchiveEntry file in archive.Entries.Where(e => e.Name.Length > 0
                             && string.Equals(FolderOf(e.FullName), folder, StringComparison.Ordinal)))
                {
                    // Only bare file names inside the preset folder are extracted, each under the
                    // same size cap the retained packages use.
                    if (Path.GetFileName(file.Name) != file.Name || file.Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                        || file.Length > MaximumFileBytes)
                        throw new InvalidDataException("The lens package holds an unsafe or oversized file: " + file.FullName);
                    file.ExtractToFile(Path.Combine(target, file.Name));
                }
                var retained = Mm3dLensPackageService.RetainFullCalibrationPackage(
                    Mm3dLensPackageService.Inspect(Path.Combine(target, lens)), packageParent);
                presets.Add(Preset(retained, entry));
            }
            return new LensPresetSet
            {
                Name = manifest?.Name is { Length: > 0 } name ? name : Path.GetFileNameWithoutExtension(fullPath),
                Presets = presets,
                ManifestPath = fullPath,
                Configuration = manifest?.Configuration
            };
        }
        finally
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }

    internal static void Export(string path, string name, IReadOnlyList<LensPreset> presets,
        string? configuration = null)
    {
        ArgumentNullException.ThrowIfNull(presets);
        if (presets.Count == 0 || presets.Count > MaximumPresets)
            throw new InvalidDataException("A lens package holds between one and 512 presets.");
        var manifest = new Manifest { Name = name ?? string.Empty, Configuration = configuration };
        WriteArchive(path, presets, (preset, folder) => manifest.Presets.Add(new ManifestPreset
        {
            Folder = folder,
            Id = preset.Id,
            Name = preset.Name,
            SerialNumber = preset.SerialNumber,
            ProcessingFieldMm = preset.ProcessingFieldMm,
            WorkingDistanceMm = preset.WorkingDistanceMm,
            Lens = Path.GetFileName(preset.Package.LensPath)
        }), archive =>
        {
            using Stream stream = archive.CreateEntry(ManifestName).Open();
            JsonSerializer.Serialize(stream, manifest);
        });
    }

    /// <summary>
    /// Writes each preset's full calibration files into its own folder of a new zip at path (an
    /// existing file is replaced only once the new one is complete).
    /// </summary>
    internal static void WriteArchive(string path, IReadOnlyList<LensPreset> presets,
        Action<LensPreset, string> added, Action<ZipArchive>? finish = null)
    {
        string fullPath = Path.GetFullPath(path);
        string directory = Path.GetDirectoryName(fullPath)!;
        string pending = Path.Combine(directory, ".export-" + Guid.NewGuid().ToString("N"));
        string staging = pending + ".files";
        try
        {
            using (ZipArchive archive = ZipFile.Open(pending, ZipArchiveMode.Create))
            {
                for (int index = 0; index < presets.Count; index++)
                {
                    LensPreset preset = presets[index];
                    // Retaining into a scratch folder gathers exactly the files the package needs,
                    // checked against the hashes taken when it was inspected.
                    var gathered = Mm3dLensPackageService.RetainFullCalibrationPackage(preset.Package, staging);
                    string folder = index.ToString(System.Globalization.CultureInfo.InvariantCulture) + "-" + gathered.LensName;
                    foreach (string file in Directory.GetFiles(Path.GetDirectoryName(gathered.LensPath)!))
                        archive.CreateEntryFromFile(file, folder + "/" + Path.GetFileName(file));
                    added(preset, folder);
                }
                finish?.Invoke(archive);
            }
            File.Move(pending, fullPath, true);
        }
        finally
        {
            if (File.Exists(pending)) File.Delete(pending);
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }

    private static string FolderOf(string entryName)
    {
        int slash = entryName.Replace('\\', '/').LastIndexOf('/');
        return slash < 0 ? string.Empty : entryName[..slash];
    }

    private static LensPreset Preset(Mm3dLensPackage package, ManifestPreset? entry) => new()
    {
        Id = entry?.Id is { Length: > 0 } id ? id : Mm3dLensPackageService.LibraryIdentity(package, package.LensPath),
        Name = entry?.Name is { Length: > 0 } name ? name : package.LensName,
        SerialNumber = entry?.SerialNumber ?? string.Empty,
        ProcessingFieldMm = entry is { ProcessingFieldMm: > 0 } ? entry.ProcessingFieldMm : package.PhysicalFieldSizeMm,
        WorkingDistanceMm = entry?.WorkingDistanceMm,
        Package = package
    };
}

/// <summary>
/// The MM3D native file set: each preset's calibration files in one folder of a zip, with no
/// manifest and no configuration, as the native tools read them.
/// </summary>
internal static class Mm3dNativeLensArchive
{
    internal static void Export(string path, IReadOnlyList<LensPreset> presets)
    {
        ArgumentNullException.ThrowIfNull(presets);
        if (presets.Count == 0)
            throw new InvalidDataException("No presets to export.");
        MultiLensPackageService.WriteArchive(path, presets, (_, _) => { });
    }
}
