using System.Text;
using System.Text.Json;
using TELVIBEX.Core.Laser;

namespace TELVIBEX.Laser.Protocol.V3;

/// <summary>
/// Packs the layers of a job, as pen groups would be sent to the board, into one compact JSON
/// object for the offline preview player: the case name, the field size, and per layer its index,
/// height and groups, each group with its process values and its tracks as flat x,y lists.
/// Coordinates are rounded to 1 µm to keep the page small.
/// </summary>
public static class V3PacketDump
{
    /// <summary>One layer: its index, its height and the pen groups marked on it.</summary>
    public sealed class Layer
    {
        public int Index { get; set; }
        public double ZMm { get; set; }
        public List<TELVIBEXPenGroup> Groups { get; set; } = new();
    }

    public static string ToCompactJson(IReadOnlyList<Layer> layers, double fieldMm,
        string? caseName = null, string? note = null, string? variantLabel = null)
    {
        ArgumentNullException.ThrowIfNull(layers);
        using var stream = new MemoryStream();
        using (var json = new Utf8JsonWriter(stream))
        {
            json.WriteStartObject();
            json.WriteString("case", caseName ?? "");
            if (note != null) json.WriteString("note", note);
            if (variantLabel != null) json.WriteString("variant", variantLabel);
            json.WriteNumber("fieldMm", fieldMm);
            json.WriteStartArray("layers");
            foreach (var layer in layers)
            {
                json.WriteStartObject();
                json.WriteNumber("index", layer.Index);
                json.WriteNumber("z", Math.Round(layer.ZMm, 4));
                json.WriteStartArray("groups");
                foreach (var group in layer.Groups)
                {
                    json.WriteStartObject();
                    json.WriteString("label", group.Label ?? "");
                    json.WriteNumber("power", group.PowerPercent);
                    json.WriteNumber("speed", group.SpeedMmPerS);
                    json.WriteNumber("freqHz", group.FrequencyHz);
                    json.WriteStartArray("tracks");
                    foreach (var track in group.Tracks ?? new List<LaserTrack>())
                    {
                        if (track?.Points == null || track.Points.Count == 0) continue;
                        json.WriteStartObject();
                        if (track.IsClosed) json.WriteBoolean("closed", true);
                        if (track.IsDotMode || track.IsPointCloud) json.WriteBoolean("dots", true);
                        json.WriteStartArray("p");
                        foreach (var point in track.Points)
                        {
                            json.WriteNumberValue(Math.Round(point.X, 3));
                            json.WriteNumberValue(Math.Round(point.Y, 3));
                        }
                        json.WriteEndArray();
                        json.WriteEndObject();
                    }
                    json.WriteEndArray();
                    json.WriteEndObject();
                }
                json.WriteEndArray();
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }
}
