/*
 * Hold hatch fill settings for an entity: two contour flags plus an ordered list of slots. Each
 * slot carries its own enable flag, pen index, optional marking parameters, and spacing, offset,
 * angle and loop values.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace TELVIBEX.Exchange.Ezd;
public class McfHatchParameters
{
    [JsonPropertyName("ContourEnabled")]
    public bool ContourEnabled { get; set; }

    [JsonPropertyName("ContourFirst")]
    public bool ContourFirst { get; set; }

    /// <summary>
    /// Starts empty, so a missing Slots key gives zero slots rather than null.
    /// </summary>
    [JsonPropertyName("Slots")]
    public List<McfHatchSlotParameters> Slots { get; set; } = new List<McfHatchSlotParameters>();
}

public class McfHatchSlotParameters
{
    [JsonPropertyName("Enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("PenIndex")]
    public int PenIndex { get; set; }

    /// <summary>
    /// Nullable, unlike the slot's PenIndex, which reads as 0 when its key is missing.
    /// </summary>
    [JsonPropertyName("MarkingParameters")]
    public McfMarkingParameters? MarkingParameters { get; set; }

    [JsonPropertyName("Attribute")]
    public int Attribute { get; set; }

    [JsonPropertyName("EdgeDistance")]
    public double EdgeDistance { get; set; }

    [JsonPropertyName("LineDistance")]
    public double LineDistance { get; set; }

    [JsonPropertyName("StartOffset")]
    public double StartOffset { get; set; }

    [JsonPropertyName("EndOffset")]
    public double EndOffset { get; set; }

    [JsonPropertyName("AngleDegrees")]
    public double AngleDegrees { get; set; }

    [JsonPropertyName("RotateAngleDegrees")]
    public double RotateAngleDegrees { get; set; }

    [JsonPropertyName("LineReduction")]
    public double LineReduction { get; set; }

    [JsonPropertyName("LoopDistance")]
    public double LoopDistance { get; set; }

    [JsonPropertyName("CalculationAccuracy")]
    public double CalculationAccuracy { get; set; }

    [JsonPropertyName("LoopCount")]
    public int LoopCount { get; set; }
}
