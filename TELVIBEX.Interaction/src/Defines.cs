namespace TELVIBEX.Interaction;

internal enum DrawingSnapKind
{
    None,
    CircleCenter,
    Center,
    Corner,
    Midpoint,
    Endpoint,
    Nearest,
    Guide,
    GuideIntersection,
    // Snaps onto picked 3D geometry (line creation): a vertex, or a point on a curve.
    ObjectVertex,
    Curve
}

internal enum GridSnapFailure
{
    None,
    InvalidInput,
    IntervalNotRepresentable,
    ResolutionInsufficient,
    ResultNotRepresentable
}

public enum ModelDisplayMode
{
    ByLayer,     // 按当前打印文档层的"显示"列
    Hidden,      // 全部不显示
    All,         // 全部显示（忽略层设置）
    DeepEngraving // 只显示 deep：gray==100 → 白色（255）
}

public enum ModelReplaceSize
{
    ImportFile,      // 原始导入文件尺寸
    OriginalObject,  // 原始对象尺寸
    OriginalRatio    // 原始比例
}

public enum NormalThreeDMarkingRangeStatus
{
    HeightRangeUnavailable,
    PlaneOnly,
    CalibratedHeight,
}

/// <summary>
/// Members carry explicit numbers 0 to 8, so their integer values do not depend on declaration
/// order.
/// </summary>
public enum PathReverseRule
{
    All = 0,
    XGreaterYGreater = 1,
    XGreaterYLess = 2,
    XLessYGreater = 3,
    XLessYLess = 4,
    YGreaterXGreater = 5,
    YGreaterXLess = 6,
    YLessXGreater = 7,
    YLessXLess = 8
}

public enum PathSortMode
{
    None = 0,
    SelectionOrder = 1,
    HorizontalFirst = 2,
    VerticalFirst = 3
}

/// <summary>
/// Each mode is a separate bit, so modes combine; Vertex | Edge is 6, and None (0) has no bit set.
/// </summary>
[Flags]
public enum SnapModes
{
    None = 0,
    Grid = 1,
    Vertex = 2,
    Edge = 4,
    Face = 8
}
