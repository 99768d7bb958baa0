namespace TELVIBEX.Core.Shapes.Primitives;

/// <summary>
/// FixedFrame is zero, so an unset size mode keeps the outer frame fixed.
/// </summary>
public enum QrSizeMode
{
    FixedFrame = 0,   // 固定外框模式
    FixedCell = 1     // 固定模块尺寸模式（磨砂二维码）
}

public enum DataMatrixDrawMode
{
    Point,      // 点阵模式
    Circle,     // 圆形模式
    Rectangle,  // 矩形模式
    Contour,    // 轮廓模式
    Normal = Contour // the default drawing, as the code dialog names it
}

/// <summary>
/// Numbers run from 0 to 49 without gaps; 23 to 46 hold the text settings, and the size-mode fields
/// follow at 47 to 49.
/// </summary>
internal enum CodeDataField
{
    Content = 0,
    UserDefineMatrixContent = 1,
    Invert = 2,
    Format = 3,
    CodeWidth = 4,
    CodeHeight = 5,
    GenerateFaces = 6, // 生成面数据
    DataMatrixErrorCorrectionLevel = 7,
    DataMatrixDrawMode = 8,
    DataMatrixDotMultiplier = 9,
    DataMatrixRectangleModuleRatio = 10,
    DataMatrixBlackWhiteInvert = 11,
    DataMatrixSymbolSize = 12,
    DataMatrixDeleteCenter = 13,
    DataMatrixDeleteCenterCount = 14,
    QuietZoneTopRatio = 15,
    QuietZoneLeftRatio = 16,
    QuietZoneRightRatio = 17,
    QuietZoneBottomRatio = 18,
    DataMatrixEncoding = 19,
    UserDefineRows = 20,
    UserDefineColumns = 21,
    UserDefineDataMode = 22,

    // 文本配置
    TextHeight = 23,          // 字体大小(px)
    /// <summary>
    /// Units differ within this block: some fields are pixels and others millimetres, as marked on
    /// each line.
    /// </summary>
    TextSingleHeight = 24,    // 字体高度(mm)
    TextSpacing = 25,         // 字间距（Text.Spacing）
    CharSpacing = 26,         // 文字间距（用户字符间距）
    SpacingMode = 27,         // 间距模式
    ScaleX = 28,              // 文字缩放 X
    ScaleY = 29,              // 文字缩放 Y
    SkewAngle = 30,           // 字符 X 倾斜角
    SkewAngleY = 31,          // 字符 Y 倾斜角
    IsMirrored = 32,          // 镜像
    IsFlippedY = 33,          // 垂直翻转
    ShowText = 34,            // 是否显示文本
    FontSize = 35,            // 文本大小(px)
    TextMargin = 36,          // 商品条码文本离上边条形码的距离（px）
    TextScaleX = 37,          // 商品条码文本缩放比例(%)
    TextOffsetX = 38,         // 文本相对条码中心偏移 X（mm）
    TextOffsetY = 39,         // 文本相对条码中心偏移 Y（mm）
    TextCharSpacing = 40,     // 文本字符间距
    TextFixedSizeEnabled = 41,
    TextFixedWidth = 42,
    TextFixedHeight = 43,
    CustomDisplayEnabled = 44,
    CustomDisplayTemplate = 45,
    TextPenIndex = 46,

    SizeMode = 47,
    CellWidth = 48,
    CellHeight = 49
}

/// <summary>
/// The code page of DataMatrixEncoding 0 to 7, in the order of the settings dialog's list.
/// </summary>
public enum EncodeType
{
    Utf8 = 0,               // UNICODE (UTF-8)
    Cp1252 = 1,             // ASCII (7 bit, 1252)
    Latin1 = 2,             // ISO 8859-1
    ShiftJis = 3,           // 932
    Hangul = 4,             // 949
    Gb2312 = 5,             // 936
    Big5 = 6,               // 950
    Gb18030 = 7
}
