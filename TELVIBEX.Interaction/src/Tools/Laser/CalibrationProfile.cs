using System;
using System.Text.Json.Serialization;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Interaction.Editors.Toolkits.Laser;

namespace TELVIBEX.Interaction.Tools.Laser;

/// <summary>
/// 标刻参数数据包：可持久化
/// </summary>
public class CalibrationProfile
{
    /// <summary>The schema that new and current profiles are written with.</summary>
    public const int CurrentSchemaVersion = 3;

    /// <summary>
    /// New profiles start at 3, and a file without this field also reads as 3, because the
    /// initializer runs before JSON values are applied.
    /// </summary>
    public int SchemaVersion { get; set; } = 3;

    /// <summary>
    /// Legacy integer view of <see cref="ExactFieldSizeMm"/> for backward-compatible
    /// UI bindings and whole-mm serialization. Fractional targets (e.g. 16.25 mm)
    /// are preserved exclusively in <see cref="ExactFieldSizeMm"/>.
    /// </summary>
    public int FieldSizeMm { get; set; }

    /// <summary>
    /// Exact hardware field size for a 3-D calibration profile. <c>null</c> for
    /// legacy XY-only profiles, and whenever <see cref="FieldSizeMm"/> already
    /// carries the full representation.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? ExactFieldSizeMm { get; set; }

    /// <summary>
    /// The exact physical field size, falling back to the integer view when no exact
    /// value is present (legacy XY-only profiles).
    /// </summary>
    [JsonIgnore]
    public double EffectiveFieldSizeMm => ExactFieldSizeMm ?? FieldSizeMm;

    public string ProfileName { get; set; } = "Default";

    /// <summary>F2 XY 网格/方形精校是否已确认；不影响已完成的 rotary 畸变。</summary>
    public bool IsXYCalibrated { get; set; }

    /// <summary>F1 独立半精周边框尺寸补偿是否已确认（可跳过）。</summary>
    public bool IsXYFrameCalibrated { get; set; }

    /// <summary>F3 首件边缘双向确认是否已完成。</summary>
    public bool IsEdgeVerified { get; set; }

    public DateTimeOffset? CompletedAtUtc { get; set; }

    /// <summary>
    /// 镜头参数（放在Laser命名空间，方便包含格子校准结果）
    /// </summary>
    public LensCorrectionParams LensParams { get; set; } = new();

    /// <summary>标刻参数</summary>
    public MarkingParams MarkParams { get; set; } = new();

    /// <summary>
    /// 焦距校准参数（平面补偿 + 工件高度 + 动态接触参数）；旧文件缺省时为空补偿。
    /// </summary>
    public FocusCalibrationParams FocusParams { get; set; } = new();

    /// <summary>
    /// Used by deserialization; any property missing from a file keeps its initializer default.
    /// </summary>
    public CalibrationProfile()
    { }

    public CalibrationProfile(
        string name,
        LensCorrectionParams lens,
        MarkingParams mark)
    {
        ProfileName = name;
        LensParams = lens;
        MarkParams = mark;
        // A null lens gives a field size of 0 instead of throwing, but LensParams is then stored
        // as null.
        var fieldSize = lens?.FieldSize ?? 0;
        FieldSizeMm = Mm3dFieldSize.LegacyIntegerOrZero(fieldSize);
        // The exact size is set only when the integer view came out as 0; otherwise it stays null
        // and is left out of JSON.
        ExactFieldSizeMm = FieldSizeMm == 0 ? fieldSize : null;
    }
}
