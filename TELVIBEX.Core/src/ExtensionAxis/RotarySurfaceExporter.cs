/*
 * Defines the JSON form of the rotary surface export settings, with fixed property names, and a
 * millimetre cross-section point. Clone gives a caller a copy whose profile can be edited freely.
 * Validate then rejects non-finite or non-positive values, and it checks the profile only when the
 * source is a closed profile.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TELVIBEX.Core.ExtensionAxis;

/// <summary>
/// 横截面上的一个点（毫米）。
/// </summary>
public sealed class RotaryProfilePoint
{
    [JsonPropertyName("rightMm")] public double RightMm { get; set; }
    [JsonPropertyName("frontMm")] public double FrontMm { get; set; }

    /// <summary>
    /// System.Text.Json builds instances through this constructor, because the type also has a
    /// parameterized one.
    /// </summary>
    public RotaryProfilePoint()
    {
    }

    public RotaryProfilePoint(double rightMm, double frontMm)
    {
        RightMm = rightMm;
        FrontMm = frontMm;
    }
}

/// <summary>
/// 旋转曲面导出选项。
/// </summary>
public sealed class RotarySurfaceFocusOptions
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("source")] public RotarySurfaceSource Source { get; set; }
    [JsonPropertyName("axis")] public RotarySurfaceAxis Axis { get; set; }
    [JsonPropertyName("axisOriginX")] public double AxisOriginX { get; set; }
    [JsonPropertyName("axisOriginY")] public double AxisOriginY { get; set; }
    [JsonPropertyName("opticalZOffsetMm")] public double OpticalZOffsetMm { get; set; }
    [JsonPropertyName("layoutOriginU")] public double LayoutOriginU { get; set; }
    [JsonPropertyName("layoutOriginV")] public double LayoutOriginV { get; set; }
    /// <summary>
    /// These initializers give the values used when the JSON leaves the properties out.
    /// </summary>
    [JsonPropertyName("axisOriginZ")] public double AxisOriginZ { get; set; } = -50d;
    [JsonPropertyName("surfaceToleranceMm")] public double SurfaceToleranceMm { get; set; } = 0.010d;
    [JsonPropertyName("sourceLabel")] public string SourceLabel { get; set; } = "";
    [JsonPropertyName("profile")] public List<RotaryProfilePoint> Profile { get; set; } = [];

    public RotarySurfaceFocusOptions Clone()
    {
        // MemberwiseClone would share the Profile list, so the list and each point are rebuilt. A
        // null entry stays null and a null list becomes empty.
        var copy = (RotarySurfaceFocusOptions)MemberwiseClone();
        copy.Profile = Profile?.Select(p => p == null ? null : new RotaryProfilePoint(p.RightMm, p.FrontMm)).ToList() ?? [];
        return copy;
    }

    public void Validate()
    {
        // Rejects numeric enum values that name no member, which deserialization can still
        // produce.
        if (!Enum.IsDefined(Source) || !Enum.IsDefined(Axis))
            throw new ArgumentException("旋转曲面来源或轴向无效。");
        foreach (double value in new[] { AxisOriginX, AxisOriginY, AxisOriginZ, OpticalZOffsetMm, LayoutOriginU, LayoutOriginV })
            if (!double.IsFinite(value))
                throw new ArgumentException("曲面坐标须为有限毫米值。");
        if (!double.IsFinite(SurfaceToleranceMm) || SurfaceToleranceMm <= 0d)
            throw new ArgumentException("曲面采样误差须为有限正数。");
        // For any other source, Profile is not examined at all, so even a null one passes.
        if (Source != RotarySurfaceSource.ClosedProfile)
            return;
        // The point count must lie between 3 and 100000 inclusive.
        if (Profile == null || Profile.Count < 3 || Profile.Count > 100000)
            throw new ArgumentException("横截面须包含 3 至 100000 个按边界顺序排列的点。");
        foreach (var point in Profile)
            if (point == null || !double.IsFinite(point.RightMm) || !double.IsFinite(point.FrontMm))
                throw new ArgumentException("横截面包含无效坐标。");
    }
}
