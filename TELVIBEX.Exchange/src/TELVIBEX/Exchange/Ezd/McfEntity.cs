/*
 * Describe one drawable item of an McfDocument as a single flat JSON object. It carries text,
 * barcode, serial-number, arc, rectangle, polygon, bitmap and curve fields side by side. Most of
 * these fields are nullable, so a serializer can leave them out and a reader sees null.
 * Non-nullable members such as Index, the bounds, CurveCount and TotalPoints read as 0 when their
 * key is missing. Entities nest through ChildEntities and Children, and pen and fill settings come
 * from McfMarkingParameters and McfHatchParameters.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace TELVIBEX.Exchange.Ezd;
public class McfEntity
{
    [JsonPropertyName("Index")]
    public int Index { get; set; }

    [JsonPropertyName("Name")]
    public string? Name { get; set; }

    /// <summary>
    /// Held as ushort, so System.Text.Json rejects a JSON number outside 0 to 65535, or one with a
    /// fraction, instead of truncating it.
    /// </summary>
    [JsonPropertyName("EzdTypeId")]
    public ushort EzdTypeId { get; set; }

    [JsonPropertyName("GroupName")]
    public string? GroupName { get; set; }

    [JsonPropertyName("PenIndex")]
    public int? PenIndex { get; set; }

    [JsonPropertyName("MarkingParameters")]
    public McfMarkingParameters? MarkingParameters { get; set; }

    [JsonPropertyName("HatchParameters")]
    public McfHatchParameters? HatchParameters { get; set; }

    /// <summary>
    /// The bounding-box values are stored independently, and nothing here derives the centre, width
    /// or height from MinX through MaxY. For example, MinX 2 and MaxX 10 do not by themselves make
    /// Width 8.
    /// </summary>
    [JsonPropertyName("MinX")]
    public double MinX { get; set; }

    [JsonPropertyName("MinY")]
    public double MinY { get; set; }

    [JsonPropertyName("MaxX")]
    public double MaxX { get; set; }

    [JsonPropertyName("MaxY")]
    public double MaxY { get; set; }

    [JsonPropertyName("CenterX")]
    public double CenterX { get; set; }

    [JsonPropertyName("CenterY")]
    public double CenterY { get; set; }

    [JsonPropertyName("Width")]
    public double Width { get; set; }

    [JsonPropertyName("Height")]
    public double Height { get; set; }

    [JsonPropertyName("Content")]
    public string? Content { get; set; }

    [JsonPropertyName("FontName")]
    public string? FontName { get; set; }

    [JsonPropertyName("FontType")]
    public string? FontType { get; set; }

    [JsonPropertyName("FontFileName")]
    public string? FontFileName { get; set; }

    [JsonPropertyName("FontHeight")]
    public double? FontHeight { get; set; }

    [JsonPropertyName("FontWidth")]
    public double? FontWidth { get; set; }

    [JsonPropertyName("BarcodeFormat")]
    public string? BarcodeFormat { get; set; }

    [JsonPropertyName("BarcodeFormatRaw")]
    public string? BarcodeFormatRaw { get; set; }

    [JsonPropertyName("CodeWidth")]
    public double? CodeWidth { get; set; }

    [JsonPropertyName("CodeHeight")]
    public double? CodeHeight { get; set; }

    [JsonPropertyName("VariableType")]
    public string? VariableType { get; set; }

    /// <summary>
    /// The serial start, current and maximum values are strings, while the increment, marks per
    /// number, current marks and base are integers. The serial values themselves therefore pass
    /// through as text, exactly as read.
    /// </summary>
    [JsonPropertyName("SerialStart")]
    public string? SerialStart { get; set; }

    [JsonPropertyName("SerialCurrent")]
    public string? SerialCurrent { get; set; }

    [JsonPropertyName("SerialMax")]
    public string? SerialMax { get; set; }

    [JsonPropertyName("SerialIncrement")]
    public int? SerialIncrement { get; set; }

    [JsonPropertyName("MarksPerNumber")]
    public int? MarksPerNumber { get; set; }

    [JsonPropertyName("CurrentMarks")]
    public int? CurrentMarks { get; set; }

    [JsonPropertyName("SerialBase")]
    public int? SerialBase { get; set; }

    /// <summary>
    /// RadiusX and RadiusY stay separate values even when EqualRadius is true, because the class
    /// never copies one into the other.
    /// </summary>
    [JsonPropertyName("RadiusX")]
    public double? RadiusX { get; set; }

    [JsonPropertyName("RadiusY")]
    public double? RadiusY { get; set; }

    [JsonPropertyName("EqualRadius")]
    public bool? EqualRadius { get; set; }

    [JsonPropertyName("StartAngleDeg")]
    public double? StartAngleDeg { get; set; }

    [JsonPropertyName("EndAngleDeg")]
    public double? EndAngleDeg { get; set; }

    /// <summary>
    /// The four corner radii are stored apart from UnifiedCornerRadius. Setting that flag leaves
    /// the individual values as they are.
    /// </summary>
    [JsonPropertyName("CornerRadius0")]
    public double? CornerRadius0 { get; set; }

    [JsonPropertyName("CornerRadius1")]
    public double? CornerRadius1 { get; set; }

    [JsonPropertyName("CornerRadius2")]
    public double? CornerRadius2 { get; set; }

    [JsonPropertyName("CornerRadius3")]
    public double? CornerRadius3 { get; set; }

    [JsonPropertyName("UnifiedCornerRadius")]
    public bool? UnifiedCornerRadius { get; set; }

    [JsonPropertyName("IsClosed")]
    public bool? IsClosed { get; set; }

    [JsonPropertyName("Sides")]
    public int? Sides { get; set; }

    /// <summary>
    /// Each frame point is a double array, and the type does not fix its length.
    /// </summary>
    [JsonPropertyName("PolygonFramePoints")]
    public List<double[]>? PolygonFramePoints { get; set; }

    [JsonPropertyName("PolygonRotationAngle")]
    public double? PolygonRotationAngle { get; set; }

    [JsonPropertyName("PolygonOuterRadiusRatio")]
    public double? PolygonOuterRadiusRatio { get; set; }

    [JsonPropertyName("PolygonInnerRotationOffset")]
    public double? PolygonInnerRotationOffset { get; set; }

    [JsonPropertyName("PolygonInnerRadiusRatio")]
    public double? PolygonInnerRadiusRatio { get; set; }

    [JsonPropertyName("BitmapFileName")]
    public string? BitmapFileName { get; set; }

    /// <summary>
    /// System.Text.Json writes byte arrays as Base64 strings and reads them back the same way, so
    /// the bitmap bytes travel inline in the JSON. The same applies to BitmapGrayscalePowerMap.
    /// </summary>
    [JsonPropertyName("BitmapData")]
    public byte[]? BitmapData { get; set; }

    [JsonPropertyName("BitmapOriginX")]
    public double? BitmapOriginX { get; set; }

    [JsonPropertyName("BitmapOriginY")]
    public double? BitmapOriginY { get; set; }

    [JsonPropertyName("BitmapRotationAngle")]
    public double? BitmapRotationAngle { get; set; }

    [JsonPropertyName("BitmapPhysicalWidth")]
    public double? BitmapPhysicalWidth { get; set; }

    [JsonPropertyName("BitmapPhysicalHeight")]
    public double? BitmapPhysicalHeight { get; set; }

    [JsonPropertyName("BitmapDynamicReadFile")]
    public bool? BitmapDynamicReadFile { get; set; }

    [JsonPropertyName("BitmapFixedDpi")]
    public bool? BitmapFixedDpi { get; set; }

    [JsonPropertyName("BitmapScaleXPercent")]
    public double? BitmapScaleXPercent { get; set; }

    [JsonPropertyName("BitmapScaleYPercent")]
    public double? BitmapScaleYPercent { get; set; }

    [JsonPropertyName("BitmapDpi")]
    public int? BitmapDpi { get; set; }

    [JsonPropertyName("BitmapProcessingFlags")]
    public int? BitmapProcessingFlags { get; set; }

    [JsonPropertyName("BitmapDotDuration")]
    public double? BitmapDotDuration { get; set; }

    [JsonPropertyName("BitmapBiDirectionalScan")]
    public bool? BitmapBiDirectionalScan { get; set; }

    [JsonPropertyName("BitmapDotMode")]
    public bool? BitmapDotMode { get; set; }

    [JsonPropertyName("BitmapAdjustPower")]
    public bool? BitmapAdjustPower { get; set; }

    [JsonPropertyName("BitmapGrayscalePowerMap")]
    public byte[]? BitmapGrayscalePowerMap { get; set; }

    [JsonPropertyName("StartPoint")]
    public double[]? StartPoint { get; set; }

    /// <summary>
    /// NodeCount is a separate value, and the class does not compare it with the length of Nodes.
    /// </summary>
    [JsonPropertyName("NodeCount")]
    public int? NodeCount { get; set; }

    [JsonPropertyName("Nodes")]
    public List<double[]>? Nodes { get; set; }

    [JsonPropertyName("BezierSegments")]
    public List<McfBezierSegment>? BezierSegments { get; set; }

    [JsonPropertyName("Curves")]
    public List<McfCurve>? Curves { get; set; }

    /// <summary>
    /// There are two nested-entity lists under their own keys. Each is null when its key is absent,
    /// so code walking the tree has to handle null on both.
    /// </summary>
    [JsonPropertyName("ChildEntities")]
    public List<McfEntity>? ChildEntities { get; set; }

    [JsonPropertyName("Children")]
    public List<McfEntity>? Children { get; set; }

    /// <summary>
    /// CurveCount and TotalPoints are plain integers kept beside Curves, not computed from it.
    /// </summary>
    [JsonPropertyName("CurveCount")]
    public int CurveCount { get; set; }

    [JsonPropertyName("TotalPoints")]
    public int TotalPoints { get; set; }

    /// <summary>
    /// Defaults to an empty string when the key is missing. The type still allows null, so an
    /// explicit JSON null yields null.
    /// </summary>
    [JsonPropertyName("Layer")]
    public string? Layer { get; set; } = "";

    /// <summary>
    /// Has the same empty-string default and nullable type as Layer.
    /// </summary>
    [JsonPropertyName("ShapeType")]
    public string? ShapeType { get; set; } = "";
}
