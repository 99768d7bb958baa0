using TELVIBEX.Common;

namespace TELVIBEX.Core.Shapes;

// ========== 向量图、文字共用 ==========
/// <summary>
/// 图形类型
/// </summary>
public enum ShapeType
{
    /// <summary>未知类型</summary>
    Unknown,
    /// <summary>草图/线框</summary>
    Sketch,
    /// <summary>实体（OCC引擎使用）</summary>
    Solid,
    /// <summary>网格（OCC引擎使用）</summary>
    Mesh,
    // A 2D fallback name some callers use.
    Line = Sketch,
    // Names the 3D callers use for solid bodies: a model, and the box and cylinder primitives
    // (which are solids).
    Model = Solid,
    Box = Solid,
    Cylinder = Solid,
    // The 3D workflow's names: a mesh model, and 2D artwork (a sketch shape) to engrave onto it.
    MeshShape = Mesh,
    Artwork = Sketch,
    Path = Sketch,
    // A mesh model's shape is a compound of its triangle faces.
    Compound = Mesh,
    // The extrusion's names for its input: a planar area, and 2D artwork awaiting machining.
    Area = Sketch,
    Machining = Sketch,
    // The surface-mapping target's names: a combined solid and a boolean combination of solids.
    Combo = Solid,
    BooleanCombo = Solid,
}


/// <summary>
/// 文字对齐方式
/// </summary>
public enum TextAlignment
{
    /// <summary>水平布局：文字沿水平方向排列</summary>
    Horizontal,
    /// <summary>垂直布局：文字沿垂直方向排列</summary>
    Vertical,
    // The default layout under the name some callers use.
    Left = Horizontal,
}

// ========== 文本对象 ==========
/// <summary>
/// 文本对象的字体类型枚举。
/// 分为TTF、SHX矢量字体和点阵字体三种渲染方式，决定文本如何被光栅化和打标。
/// </summary>
public enum TextFontType
{
    /// <summary>双线TTF：TrueType矢量字体渲染为笔画填充</summary>
    DoubleLine_TTF = 0,
    /// <summary>单线SHX：预定义的单线条矢量字体</summary>
    SingleLine_SHX = 1,
    /// <summary>点阵字体：基于像素点阵的简单字体</summary>
    DotMatrix = 2,
    // Other names the callers use for the TrueType (outline) font kind.
    TTF = DoubleLine_TTF,
    TTFFont = DoubleLine_TTF,
    TrueTypeFont = DoubleLine_TTF,
    TTF_Semi = DoubleLine_TTF,
    SingleLine_TTF = DoubleLine_TTF,
    TrueType = DoubleLine_TTF,
    Truetype = DoubleLine_TTF,
    // The name the text tools and pages use for the single-line (SHX) font kind.
    Shx = SingleLine_SHX,
    // The short names the font catalog uses for the two vector kinds.
    Double = DoubleLine_TTF,
    Single = SingleLine_SHX,
    // The names the text content page uses for the three kinds.
    Ttf = DoubleLine_TTF,
    True_Type = DoubleLine_TTF,
    Single_Line = SingleLine_SHX,
    VectorFont = SingleLine_SHX,
    Dots = DotMatrix,
    Dot_Matrix = DotMatrix,
}

/// <summary>
/// Auto is the zero member, so an unset spacing mode means Auto.
/// </summary>
public enum TextSpacingMode
{
    Auto,
    // No spacing mode set: the same as Auto, the zero member.
    None = Auto,
    Center,     // 中心对齐
    Edge,        // 边缘对齐
    Link,
    // The names the text content page uses: edge to edge, and the fourth (linked) button.
    EdgeToEdge = Edge,
    CharCenter = Link,
    Arc = Link,
}

/// <summary>
/// Left is the zero member and therefore the default justification.
/// </summary>
public enum TextJustification
{
    Left,
    Center,
    Right,
    Distribute
}

/// <summary>
/// The explicit numbers keep each integer value when members are reordered; None at zero is the
/// default.
/// </summary>
public enum SerialNumberResetMode
{
    None = 0,
    Hourly = 1,
    SpecificHour = 2,
    Daily = 3,
    Shift = 4
}

/// <summary>
/// Field numbers run without gaps from 0 to 33; give a new field the next number so existing values
/// keep their meaning.
/// </summary>
internal enum TextDataField
{
    TextContent = 0,
    FontType = 1,
    FontPath = 2,
    OtherTtfFontPath = 3,
    EnFontPath = 4,
    CnFontPath = 5,
    DotMatrixFontPath = 6,
    Height = 7,
    SingleHeight = 8,
    CharSpacing = 9,
    TextSpacing = 10,
    SpacingMode = 11,
    ScaleX = 12,
    ScaleY = 13,
    SkewAngle = 14,
    SkewAngleY = 15,
    IsMirrored = 16,
    IsFlippedY = 17,
    JumpEnabled = 18,
    JumpSize = 19,
    LineGapMm = 20,
    IsBold = 21,
    IsItalic = 22,
    OtherIsBold = 23,
    OtherIsItalic = 24,
    OriginalRegularFontPath = 25,
    GlyphSpacingVersion = 26,
    BoxWidth = 27,
    BoxHeight = 28,
    MarginLeft = 29,
    MarginRight = 30,
    MarginTop = 31,
    MarginBottom = 32,
    ShowRect = 33
}

public enum ThresholdMethod
{
    Fixed,      // 固定阈值
    Otsu,       // OTSU 自动阈值（推荐）
    Adaptive    // 自适应阈值（杂波多时）
}

public enum QREngravingStyle
{
    /// <summary>
    /// 【点云雕刻】
    /// 在二维码区域内生成点状填充，采用菱形 45 度旋转网格排布。
    /// 密度越大点阵越密，适合展示纯粹的数字化粉尘效果。
    /// </summary>
    PointCloud,     // 雾点

    /// <summary>
    /// 【直线填充】
    /// 在二维码区域内生成定向的直线网格。
    /// 形成典型的直线折叠线感受，适合需要明显阵列感的设计。
    /// </summary>
    LineFill,       // 直线网格

    /// <summary>
    /// 【自定义形状】
    /// 允许在二维码区域内部填充自定义矢量圆形或其他复杂图形。
    /// 可精细控制图形内部的填充密度、线数与描边效果。
    /// </summary>
    CustomShape,    // 自定义形状密集

    /// <summary>
    /// 【矩形渐开线】
    /// 生成类似渐开线的矩形蛇形路径。
    /// 具有良好的激光头连续移动特性，能有效减少空跳。
    /// </summary>
    RectangleSpiral, // 渐开线矩形

    /// <summary>
    /// 【阿基米德渐开螺线】
    /// 生成圆形阿基米德螺线路径。
    /// 能使激光能量更均匀分布，适合高动态的激光雕刻工艺。
    /// </summary>
    Spiral          // 阿基米德螺线
}

/// <summary>
/// 描边扩展模式
/// </summary>
public enum StrokeExpansionMode
{
    /// <summary>
    /// BothSides is the zero member and therefore the default expansion.
    /// </summary>
    BothSides, // 双向扩展 (Both sides)
    Outward,   // 向外扩展 (Outward)
    Inward     // 向内扩展 (Inside)
}
