/*
 * Reads and writes tiling compensation profiles as JSON. Load rejects files over 2,000,000 bytes
 * and checks the root's Format marker and Version 1 in a parsed document. Only then does it
 * deserialize the same text and validate the result. Save validates first and writes through a
 * temporary file.
 */
using System;
using System.IO;
using System.Text.Json;
using TELVIBEX.Core.Tiling;

namespace TELVIBEX.Window;

internal static class TiledCompensationFile
{
    internal static TiledCompensationProfile Load(string path)
    {
        if (new FileInfo(path).Length > 2_000_000) throw new InvalidDataException("Compensation file is too large.");
        string text = File.ReadAllText(path);
        // The depth limit of 16 is also used for the later deserialization, so both passes accept
        // the same nesting.
        using var document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 16 });
        if (document.RootElement.ValueKind != JsonValueKind.Object || !document.RootElement.TryGetProperty("Format", out var format) ||
            format.ValueKind != JsonValueKind.String || format.GetString() != "SOLROVIA.TilingCompensation" ||
            !document.RootElement.TryGetProperty("Version", out var version) || version.ValueKind != JsonValueKind.Number ||
            !version.TryGetInt32(out int v) || v != 1)
            throw new InvalidDataException("Not a supported SOLROVIA block compensation file.");
        var value = JsonSerializer.Deserialize<TiledCompensationProfile>(text, new JsonSerializerOptions { MaxDepth = 16 }) ?? throw new InvalidDataException("Empty compensation file.");
        value.Validate();
        return value;
    }

    internal static void Save(string path, TiledCompensationProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        profile.Validate();
        string target = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The random suffix keeps concurrent saves apart, and the temporary file sits beside the
        // target, so the move stays within one directory.
        string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // If the write or the move fails, the finally block removes the leftover temporary file;
        // after a successful move the file is already gone.
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(profile, new JsonSerializerOptions { WriteIndented = true }));
            // The target is replaced only after the full text is on disk, so a failed write leaves
            // the previous file untouched.
            File.Move(temp, target, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
