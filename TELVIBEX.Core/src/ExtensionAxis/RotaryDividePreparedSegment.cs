using TELVIBEX.Occt;

namespace TELVIBEX.Core.ExtensionAxis;

/// <summary>
/// 已按旋转分包轴完成几何平移的分段图形。
/// </summary>
public sealed class RotaryDividePreparedSegment
{
    /// <summary>
    /// 获取以当前分段自身坐标系定义的图形形状。
    /// </summary>
    public TopoDS_Shape Shape { get; set; } = null!;

    /// <summary>
    /// 获取从原始图形坐标系映射到当前分段坐标系的变换。
    /// </summary>
    public Trsf SourceToSegment { get; set; } = Trsf.Identity;

    /// <summary>
    /// 获取一个值，指示分段图形创建前是否已清空源文档账本 Z 坐标。
    /// </summary>
    public bool FlattenStrokeZ { get; set; }

    /// <summary>
    /// 获取一个值，指示当前一次附加范围中是否存在实际图元碰撞。
    /// </summary>
    public bool HasExposure { get; set; } = true;

    /// <summary>
    /// 获取执行当前分包后需要回切的角度。
    /// </summary>
    public double MoveAfterDegrees { get; set; }

    /// <summary>
    /// 获取当前分段图形包围盒在 X 轴方向上的宽度，单位为毫米。
    /// </summary>
    public double WidthMm { get; set; }

    /// <summary>
    /// 获取当前分段图形包围盒 X 方向中点，单位为毫米。
    /// </summary>
    public double CenterXMm { get; set; }

    /// <summary>
    /// 获取当前分段图形在 X 轴方向上的最小值，单位为毫米。
    /// </summary>
    public double XMin { get; set; }

    /// <summary>
    /// 获取当前分段图形在 X 轴方向上的最大值，单位为毫米。
    /// </summary>
    public double XMax { get; set; }

    /// <summary>
    /// 获取当前分段煅雕有效区间的最小 X 值，单位为毫米。
    /// </summary>
    public double WindowMin { get; set; }

    /// <summary>
    /// 获取当前分段煅雕有效区间的最大 X 值，单位为毫米。
    /// </summary>
    public double WindowMax { get; set; }

    /// <summary>
    /// 获取激光实际发光裁剪区间在当前分段坐标系中的最小 X 值，单位为毫米。
    /// </summary>
    public double ClipMin { get; set; }

    /// <summary>
    /// 获取激光实际发光裁剪区间在当前分段坐标系中的最大 X 值，单位为毫米。
    /// </summary>
    public double ClipMax { get; set; }

    /// <summary>
    /// 获取当前分段未来导致下一次物理复位的周向整数圈定制节距，单位为毫米。
    /// </summary>
    public double PitchMm { get; set; }

    /// <summary>
    /// 获取对应的精确绝对脉冲节距。
    /// </summary>
    public long PitchPulses { get; set; }

    /// <summary>
    /// 获取当前边界由已抵达分段预先烧蚀产生、应在导出时清理的重叠长度，单位为毫米。
    /// </summary>
    public double BoundaryOverlapMm { get; set; }

    /// <summary>
    /// 获取当前分段在原始分包集合中的零基序号。
    /// </summary>
    public int Index { get; set; }

    /// <summary>
    /// 获取用于诊断和任务日志的人类可读的标签。
    /// </summary>
    public string Label { get; set; } = null!;
}
