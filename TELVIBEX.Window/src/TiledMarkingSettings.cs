using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TELVIBEX.Core.Tiling;
using TELVIBEX.Laser.Protocol.CC3D;

namespace TELVIBEX.Window;

/// <summary>
/// The tiled (XY stage) marking setup: how the artwork is split into tiles (Split), the two stage
/// axes and their reference runs, positioning and motion checks. It is kept as JSON in
/// <see cref="DefaultPath"/>. The runtime fields (captured datum, board ids, speed override,
/// exact field size, revision key) belong to one run and are neither saved nor cloned.
/// </summary>
internal sealed class TiledMarkingSettings
{
    internal const int CurrentVersion = 1;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public int Version { get; set; } = CurrentVersion;
    public TiledMarkingConfig Split { get; set; } = new();
    public double WorkpieceWidthMm { get; set; }
    public double WorkpieceHeightMm { get; set; }
    public bool UseArtworkBounds { get; set; } = true;

    /// <summary>
    /// True when the stage moves the head, false when it moves the workpiece; null until the
    /// layout was chosen.
    /// </summary>
    public bool? GantryMovesHead { get; set; }
    public string? DeviceSetupSignature { get; set; }
    public bool GuidedSetupRequired { get; set; }
    public string? MachinePresetName { get; set; }
    public bool ManualTileSize { get; set; }
    public bool UseLensFieldByDefault { get; set; } = true;
    public CC3DXYAxisSettings XAxis { get; set; } = new();
    public CC3DXYAxisSettings YAxis { get; set; } = new();
    public bool JogReverseX { get; set; }
    public bool JogReverseY { get; set; }
    public int MaximumMoveTimeoutMilliseconds { get; set; } = 30_000;
    public MechanicalXYPositioningSettings Positioning { get; set; } = new();
    public MechanicalXYReferenceParameters XReference { get; set; } = new();
    public MechanicalXYReferenceParameters YReference { get; set; } = new();
    public int SettleMilliseconds { get; set; } = 100;
    public bool RequireExternalInPosition { get; set; }
    public bool RequireEncoderFeedback { get; set; }

    [JsonIgnore] public CC3DXYPosition? CapturedDatumPosition { get; set; }
    [JsonIgnore] public string? CapturedDatumDeviceId { get; set; }
    [JsonIgnore] public string? LastReadDeviceId { get; set; }
    [JsonIgnore] public double RuntimeSpeedPercent { get; set; } = 100.0;
    [JsonIgnore] public double RuntimeFieldSizeExact { get; set; }
    [JsonIgnore] public string? RevisionKey { get; set; }

    /// <summary>
    /// A calibration move starts from the captured datum on the board it was captured on.
    /// </summary>
    [JsonIgnore] public bool IsCalibrationMove { get; set; }

    [JsonIgnore] public bool? MovesHead => GantryMovesHead;

    /// <summary>
    /// The table directions for the chosen layout: while X and Y share one direction it follows
    /// the layout (1 for a moving head, -1 for a moving workpiece); directions set to differ are
    /// kept, as they are while no layout is chosen.
    /// </summary>
    internal (int DirectionX, int DirectionY) ResolveTileDirections(bool? movesHead)
    {
        if (movesHead is { } head && Split.TableDirectionX == Split.TableDirectionY)
            return head ? (1, 1) : (-1, -1);
        return (Split.TableDirectionX, Split.TableDirectionY);
    }

    [JsonIgnore]
    internal (int TableX, int TableY) TileDirections => ResolveTileDirections(MovesHead);

    internal static string StorageDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SOLROVIA", "Tiling");

    internal static string DefaultPath => Path.Combine(StorageDirectory, "tiled-marking.json");

    /// <summary>
    /// The saved configuration as a new object; the runtime fields start empty.
    /// </summary>
    public TiledMarkingSettings Clone() =>
        JsonSerializer.Deserialize<TiledMarkingSettings>(JsonSerializer.Serialize(this, JsonOptions), JsonOptions)!;

    /// <summary>
    /// A missing file gives the defaults; an unreadable or newer one throws.
    /// </summary>
    internal static TiledMarkingSettings Load(string path)
    {
        if (!File.Exists(path))
            return new TiledMarkingSettings();
        var settings = JsonSerializer.Deserialize<TiledMarkingSettings>(File.ReadAllText(path), JsonOptions)
            ?? throw new InvalidDataException($"The tiled marking settings are empty: {path}");
        if (settings.Version > CurrentVersion)
            throw new InvalidDataException(
                $"The tiled marking settings were saved by a newer version (file version {settings.Version}).");
        settings.Split ??= new TiledMarkingConfig();
        settings.XAxis ??= new CC3DXYAxisSettings();
        settings.YAxis ??= new CC3DXYAxisSettings();
        settings.Positioning ??= new MechanicalXYPositioningSettings();
        settings.XReference ??= new MechanicalXYReferenceParameters();
        settings.YReference ??= new MechanicalXYReferenceParameters();
        return settings;
    }

    /// <summary>
    /// Written to a temporary file first, so a failed write leaves the previous file whole.
    /// </summary>
    internal void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(this, JsonOptions), new UTF8Encoding(false));
        File.Move(temporary, path, true);
    }

    /// <summary>
    /// Identifies the settings a run was prepared with: the saved configuration, the captured
    /// datum and board, the speed override and the exact field size.
    /// </summary>
    internal static string CreateRevisionKey(TiledMarkingSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var text = new StringBuilder(JsonSerializer.Serialize(settings, JsonOptions))
            .Append('|').Append(settings.CapturedDatumPosition?.ToString())
            .Append('|').Append(settings.CapturedDatumDeviceId)
            .Append('|').Append(settings.RuntimeSpeedPercent.ToString("R", System.Globalization.CultureInfo.InvariantCulture))
            .Append('|').Append(settings.RuntimeFieldSizeExact.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }
}
