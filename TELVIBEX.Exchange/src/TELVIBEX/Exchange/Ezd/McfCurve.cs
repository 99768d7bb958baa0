/*
 * Hold curve geometry as JSON objects. An McfCurve is a point list with a closed flag. An
 * McfBezierSegment keeps its start point, end point, point count and point list as separate
 * values.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace TELVIBEX.Exchange.Ezd;

public class McfBezierSegment
{
    [JsonPropertyName("StartPoint")]
    public double[]? StartPoint { get; set; }

    [JsonPropertyName("EndPoint")]
    public double[]? EndPoint { get; set; }

    [JsonPropertyName("PointCount")]
    public int PointCount { get; set; }

    [JsonPropertyName("Points")]
    public List<double[]>? Points { get; set; }
}

public class McfCurve
{
    [JsonPropertyName("IsClosed")]
    public bool IsClosed { get; set; }

    /// <summary>
    /// Starts empty, so JSON with no Points key still gives an empty list rather than null.
    /// </summary>
    [JsonPropertyName("Points")]
    public List<double[]> Points { get; set; } = new List<double[]>();
}
