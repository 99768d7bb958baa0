/*
 * Stores the user's deep-engraving presets as one JSON array string inside a serialized settings
 * object under SettingsKey. Load returns an empty array when nothing is stored. It throws
 * JsonException for malformed JSON or for any entry that is null, unnamed or has an undefined
 * laser type. TrySave serializes the array and reports failure through error.
 */
using System;
using System.Linq;
using System.Text.Json;
using TELVIBEX.Common;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Core;

/// <summary>
/// User deep-engraving presets.
/// </summary>
[SerializeType]
public sealed class ReliefEngravingPresets : BaseObject
{
    internal const string SettingsKey = "SOLROVIA.ReliefEngravingPresets";

    [SerializeMember]
    public string EntriesJson { get; set; } = "[]";

    internal static ReliefEngravingPresets.Entry[] Load(CoreContext context)
    {
        var stored = context.LoadLocalSettings<ReliefEngravingPresets>(SettingsKey);
        if (stored == null) return Array.Empty<ReliefEngravingPresets.Entry>();
        // A null or empty EntriesJson reaches the deserializer as an empty string, which throws
        // JsonException instead of yielding no presets.
        var entries = JsonSerializer.Deserialize<ReliefEngravingPresets.Entry[]>(stored.EntriesJson ?? "");
        if (entries == null || entries.Any(entry => entry == null ||
            string.IsNullOrWhiteSpace(entry.Name) || !Enum.IsDefined(entry.Laser)))
            throw new JsonException("Invalid deep-engraving preset library.");
        return entries;
    }

    internal static bool TrySave(CoreContext context, ReliefEngravingPresets.Entry[] entries, out string? error)
    {
        return context.TrySaveLocalSettings(SettingsKey, new ReliefEngravingPresets { EntriesJson = JsonSerializer.Serialize(entries) }, out error);
    }

    internal sealed record Entry(string Name, LaserPhysicalType Laser, ObjectEngravingValues Values);
}
