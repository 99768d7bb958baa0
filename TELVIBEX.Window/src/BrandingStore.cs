using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace TELVIBEX.Window;

/// <summary>
/// Keeps the branding settings (customer logo and startup artwork) in one JSON file. A missing or
/// unreadable file gives the defaults: the built-in logo and intro.
/// </summary>
internal sealed class BrandingStore
{
    internal const string FileName = "Branding.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// A checked and encoded save: the settings as they will be stored and the file to write.
    /// </summary>
    internal sealed record PreparedBrandingSave(BrandingSettings Settings, IReadOnlyDictionary<string, byte[]> Files);

    internal BrandingStore(string filePath)
    {
        FilePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
    }

    internal string FilePath { get; }

    internal static BrandingStore ForCurrentUser() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        CalibrationSettingsStorage.ProductFolder, FileName));

    internal BrandingSettings Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new BrandingSettings();
            return JsonSerializer.Deserialize<BrandingSettings>(File.ReadAllText(FilePath), JsonOptions)
                   ?? new BrandingSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Trace.TraceError($"Branding settings {FilePath}: {ex.Message}");
            return new BrandingSettings();
        }
    }

    /// <summary>
    /// The duration runs from 1 to 10 s; the file names are stored as given (empty for the
    /// built-in artwork).
    /// </summary>
    internal PreparedBrandingSave PrepareSave(BrandingSettings draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        var settings = draft.Copy();
        if (settings.StartupSeconds is < 1 or > 10)
            throw new ArgumentOutOfRangeException(nameof(draft), settings.StartupSeconds,
                "The startup duration runs from 1 to 10 seconds.");
        settings.LogoFile ??= "";
        settings.LogoName ??= "";
        settings.StartupFile ??= "";
        settings.StartupName ??= "";
        return new PreparedBrandingSave(settings,
            new Dictionary<string, byte[]> { [FilePath] = JsonSerializer.SerializeToUtf8Bytes(settings, JsonOptions) });
    }

    /// <summary>
    /// Writes through a temporary file, so a failed write leaves the previous settings in place.
    /// </summary>
    internal void Save(BrandingSettings settings)
    {
        var prepared = PrepareSave(settings);
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var temporary = FilePath + ".tmp";
        File.WriteAllBytes(temporary, prepared.Files[FilePath]);
        File.Move(temporary, FilePath, overwrite: true);
    }
}
