/*
 * Carry one pen's marking settings as JSON: enable flag, colour, pass count, speeds, power,
 * frequency, pulse width and the timing delays. Units follow each property name, with speeds in
 * millimetres per second, power in percent and delays in microseconds. No value is range-checked
 * here.
 */
using System.Text.Json.Serialization;
namespace TELVIBEX.Exchange.Ezd;
public class McfMarkingParameters
{
    [JsonPropertyName("PenIndex")]
    public int PenIndex { get; set; }

    /// <summary>
    /// Stored as a uint, so the colour is written as a plain unsigned JSON number, and a negative
    /// number fails to deserialize.
    /// </summary>
    [JsonPropertyName("ColorArgb")]
    public uint ColorArgb { get; set; }

    [JsonPropertyName("IsEnabled")]
    public bool IsEnabled { get; set; }

    [JsonPropertyName("Passes")]
    public int Passes { get; set; }

    [JsonPropertyName("SpeedMmPerSecond")]
    public double SpeedMmPerSecond { get; set; }

    [JsonPropertyName("PowerPercent")]
    public double PowerPercent { get; set; }

    [JsonPropertyName("FrequencyHz")]
    public int FrequencyHz { get; set; }

    [JsonPropertyName("QPulseWidth")]
    public int QPulseWidth { get; set; }

    [JsonPropertyName("StartDelayMicroseconds")]
    public int StartDelayMicroseconds { get; set; }

    [JsonPropertyName("LaserOffDelayMicroseconds")]
    public int LaserOffDelayMicroseconds { get; set; }

    [JsonPropertyName("EndDelayMicroseconds")]
    public int EndDelayMicroseconds { get; set; }

    [JsonPropertyName("PolygonDelayMicroseconds")]
    public int PolygonDelayMicroseconds { get; set; }

    [JsonPropertyName("JumpSpeedMmPerSecond")]
    public double JumpSpeedMmPerSecond { get; set; }

    [JsonPropertyName("JumpPositionDelayMicroseconds")]
    public int JumpPositionDelayMicroseconds { get; set; }

    [JsonPropertyName("JumpDistanceDelayMicroseconds")]
    public int JumpDistanceDelayMicroseconds { get; set; }

    /// <summary>
    /// Defaults to an empty string when the PenName key is missing.
    /// </summary>
    [JsonPropertyName("PenName")]
    public string PenName { get; set; } = "";
}
