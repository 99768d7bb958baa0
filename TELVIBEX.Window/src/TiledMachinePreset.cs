/*
 * Loads, saves and applies named machine presets that carry the hardware part of tiled marking
 * settings. LoadAll reads the built-in directory beside the executable first and then the user
 * directory, each in case-insensitive file order, and skips files that cannot be read.
 * CopyHardware defines which fields count as hardware: Capture copies them into fresh settings,
 * ApplyTo writes them onto a clone of existing settings, and HardwareEquals compares two settings
 * after projecting both through it.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

/// <summary>
/// A named load-and-confirm bundle of machine definitions and layout-relevant
/// reference positions. Built-in templates are read-only factory data; a user
/// preset is an explicit copy saved in the user storage directory.
/// </summary>
internal sealed class TiledMachinePreset
{
    public const int CurrentVersion = 1;
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    public int Version { get; set; } = CurrentVersion;
    public string Name { get; set; }
    public string Description { get; set; }
    public string Source { get; set; }
    public bool Verified { get; set; }
    public TiledMarkingSettings Machine { get; set; } = new();
    /// <summary>
    /// Path and IsBuiltIn are not serialized; Read, Save and Load set them according to where the
    /// preset came from.
    /// </summary>
    [JsonIgnore] public string Path { get; private set; }
    [JsonIgnore] public bool IsBuiltIn { get; private set; }

    internal static string BuiltInDirectory => System.IO.Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory, "Presets", "Tiling");
    internal static string UserDirectory => System.IO.Path.Combine(
        TiledMarkingSettings.StorageDirectory, "Presets");
    internal static IReadOnlyList<TiledMachinePreset> LoadAll() =>
        [.. Load(BuiltInDirectory, true), .. Load(UserDirectory, false)];
    internal static IEnumerable<TiledMachinePreset> Load(string directory, bool builtIn)
    {
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) yield break;
        foreach (string file in Directory.EnumerateFiles(directory, "*.json")
                     .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            TiledMachinePreset preset;
            // Only JSON, invalid-data and I/O errors cause a file to be skipped; any other
            // exception type propagates to whoever is enumerating.
            try { preset = Read(file); }
            catch (Exception ex) when (ex is JsonException or InvalidDataException or IOException)
            { continue; }
            // A preset with this exact name is left out of the result in either directory.
            if (preset.Name == "MM3D 参考截图（另一块板）")
                continue;
            preset.IsBuiltIn = builtIn;
            yield return preset;
        }
    }
    internal static TiledMachinePreset Read(string path)
    {
        TiledMachinePreset? preset = JsonSerializer.Deserialize<TiledMachinePreset>(File.ReadAllText(path));
        // Files with another version, a blank name or no machine block are rejected before any
        // defaults are filled in.
        if (preset is null || preset.Version != CurrentVersion || string.IsNullOrWhiteSpace(preset.Name)
            || preset.Machine is null)
            throw new InvalidDataException($"Invalid SOLROVIA machine preset: {path}");
        // Sub-objects absent from the JSON are replaced by defaults so that later code can
        // dereference them; only the two axis objects are then validated.
        preset.Machine.XAxis ??= new CC3DXYAxisSettings();
        preset.Machine.YAxis ??= new CC3DXYAxisSettings();
        preset.Machine.Positioning ??= new MechanicalXYPositioningSettings();
        preset.Machine.Split ??= new TiledMarkingConfig();
        preset.Machine.XReference ??= new MechanicalXYReferenceParameters();
        preset.Machine.YReference ??= new MechanicalXYReferenceParameters();
        preset.Machine.XAxis.Validate();
        preset.Machine.YAxis.Validate();
        preset.Path = path;
        return preset;
    }
    internal void Save(string path)
    {
        if (string.IsNullOrWhiteSpace(Name))
            throw new ArgumentException("Preset name is required.");
        // GetFullPath resolves a relative path first, so a directory exists to create even when
        // path has no directory part.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // The target is replaced only by a completely written temporary file. After a
            // successful move the temporary file no longer exists, so the delete in finally acts
            // only when the write or the move failed.
            File.WriteAllText(temporary, JsonSerializer.Serialize(this, Json));
            File.Move(temporary, path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        Path = path;
    }
    internal static string FileNameFor(string name)
    {
        char[] invalid = System.IO.Path.GetInvalidFileNameChars();
        // Invalid file-name characters become underscores after trimming, so " A/B " gives
        // "A_B.json", and a blank name gives "preset.json".
        string stem = new string(name.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        return (stem.Length == 0 ? "preset" : stem) + ".json";
    }
    internal static TiledMachinePreset Capture(
        TiledMarkingSettings settings, string name, string source, bool verified)
    {
        // Only hardware fields are copied; every other field of the captured settings keeps its
        // default.
        TiledMarkingSettings hardware = new(); CopyHardware(settings, hardware);
        return new TiledMachinePreset
        {
            Name = name,
            Source = source,
            Verified = verified,
            Machine = hardware,
        };
    }
    internal TiledMarkingSettings ApplyTo(TiledMarkingSettings existing)
    {
        // The hardware is written into the clone, and the preset's name is recorded on the result.
        TiledMarkingSettings result = existing.Clone();
        CopyHardware(Machine, result);
        result.MachinePresetName = Name;
        return result;
    }

    internal static bool HardwareEquals(TiledMarkingSettings a, TiledMarkingSettings b)
    {
        TiledMarkingSettings hardwareA = new(); CopyHardware(a, hardwareA);
        TiledMarkingSettings hardwareB = new(); CopyHardware(b, hardwareB);
        // Both sides are first projected onto fresh settings, so their non-hardware fields are
        // defaults on both and do not affect the comparison.
        return Normalized(hardwareA) == Normalized(hardwareB);
    }

    private static string Normalized(TiledMarkingSettings settings)
    {
        JsonObject node = JsonSerializer.SerializeToNode(settings)!.AsObject();
        foreach (string axisName in new[] { "XAxis", "YAxis" })
        {
            JsonObject axis = node[axisName]!.AsObject();
            // An absent initial or home speed is filled with the axis speed, so an axis with speed
            // 50 and no home speed compares equal to the same axis with home speed 50; a missing
            // speed counts as 0.
            double speed = axis["SpeedMmPerSecond"]?.GetValue<double>() ?? 0;
            foreach (string speedName in new[] { "InitialSpeedMmPerSecond", "HomeSpeedMmPerSecond" })
                axis[speedName] ??= speed;
        }
        return node.ToJsonString();
    }

    private static void CopyHardware(TiledMarkingSettings from, TiledMarkingSettings to)
    {
        // Axes are copied by a JSON round trip, which gives the target its own axis objects. From
        // the positioning, split and reference groups, only the members named below are copied.
        to.XAxis = JsonSerializer.Deserialize<CC3DXYAxisSettings>(JsonSerializer.Serialize(from.XAxis))!;
        to.YAxis = JsonSerializer.Deserialize<CC3DXYAxisSettings>(JsonSerializer.Serialize(from.YAxis))!;
        to.Positioning.SwapAxes = from.Positioning.SwapAxes;
        to.GantryMovesHead = from.GantryMovesHead;
        to.JogReverseX = from.JogReverseX;
        to.JogReverseY = from.JogReverseY;
        to.Split.TableDirectionX = from.Split.TableDirectionX;
        to.Split.TableDirectionY = from.Split.TableDirectionY;
        to.XReference.TravelMm = from.XReference.TravelMm;
        to.YReference.TravelMm = from.YReference.TravelMm;
        to.SettleMilliseconds = from.SettleMilliseconds;
        to.MaximumMoveTimeoutMilliseconds = from.MaximumMoveTimeoutMilliseconds;
        to.RequireExternalInPosition = from.RequireExternalInPosition;
        to.RequireEncoderFeedback = from.RequireEncoderFeedback;
    }
}
