/*
 * Holds the geometry inputs for a measurement and derives the calibration domain from them.
 */
using System.Text.Json.Serialization;
using SkiaSharp;
using TELVIBEX.Core.Laser.Calibration;

namespace SOLROVIA.CalibrationBench;

/// <summary>独立测量工具的几何输入。</summary>
internal sealed record BenchGeometry(
    [property:JsonPropertyName("Field")] double Field,
    [property:JsonPropertyName("Span")] double Span,
    [property:JsonPropertyName("K")] double K,
    [property:JsonPropertyName("GridSize")] int GridSize,
    [property:JsonPropertyName("MeasurementLength")]
    double MeasurementLength = 100)
{
    /// <summary>
    /// Built anew on each read; K is passed before Span, unlike the record's parameter order.
    /// </summary>
    public Mm3dCalibrationDomain Domain => new(
        Field, K, Span, 65536);
}
