namespace TELVIBEX.Core.Shapes;

/// <summary>
/// How a fill slot hatches a closed area. None (NoFill) fills nothing.
/// </summary>
public enum HatchStyle
{
    None,
    NoFill = None,
    /// <summary>Parallel lines, each run the same way.</summary>
    Unidirectional,
    /// <summary>Parallel lines, run back and forth.</summary>
    Bidirectional,
    /// <summary>Parallel lines, jumps between them.</summary>
    ParallelNoConnect,
    /// <summary>Zigzag: every second line reversed, jumps between them.</summary>
    ZNoConnect,
    /// <summary>Lines joined at their ends (bow).</summary>
    Bow,
    /// <summary>Bow with the joins ordered for the shortest travel.</summary>
    BowOptimized,
    /// <summary>Offsets of the outline towards the inside.</summary>
    Concentric,
    /// <summary>Concentric circles.</summary>
    Circle,
    /// <summary>Two line sets crossing at right angles.</summary>
    CrossHatch,
    /// <summary>Lines following the outline path.</summary>
    PathOutline,
    Parallel,
    WaveBiDi,
    WaveUniDiOut,
    WaveUniDiIn,
    /// <summary>Module fill with the lines of a row joined.</summary>
    Connected,
    /// <summary>Module fill with separate lines.</summary>
    Spaced,
    /// <summary>Two line sets crossing obliquely, leaving diamonds.</summary>
    Diamond,
    // The short names the fill dialog uses.
    Horz = ParallelNoConnect,
    Arc = Bow,
    OptimizedArc = BowOptimized,
    ZigZag = ZNoConnect,
    Reve = Concentric,
    Circ = Circle,
    Cros = CrossHatch,
}

/// <summary>
/// The process parameters an object (or a stage of its program) sets itself instead of taking
/// them from its pen. One bit per field.
/// </summary>
[System.Flags]
public enum ObjectProcessField
{
    None = 0,
    Speed = 1 << 0,
    Power = 1 << 1,
    Frequency = 1 << 2,
    PulseWidth = 1 << 3,
    Passes = 1 << 4,
    CarvingsPasses = 1 << 5,
    CarvingCount = CarvingsPasses,
    PointTime = 1 << 6,
    StartDelay = 1 << 7,
    EndDelay = 1 << 8,
    HatchDelay = 1 << 9,
    JumpSpeed = 1 << 10,
    JumpDelay = 1 << 11,
    PolyDelay = 1 << 12,
    LightKey = 1 << 13,
    LightKeyE = 1 << 14,
    Repeat = 1 << 15,
    /// <summary>First-pulse kill, which only pulsed Fiber and Mopa sources have.</summary>
    FirstPulseKill = 1 << 16,
    /// <summary>The delay group an object sets on its delay page.</summary>
    Delays = StartDelay | EndDelay | HatchDelay | JumpSpeed | JumpDelay | PolyDelay,
    /// <summary>The times an object sets itself: the point time and the delays.</summary>
    AllOwnTimes = PointTime | Delays,
    /// <summary>What a stage of an object's program sets.</summary>
    AllStage = Speed | Power | Frequency | PulseWidth | Passes | CarvingsPasses | PointTime,
    All = AllStage | Delays | LightKey | LightKeyE | Repeat | FirstPulseKill,
}

public enum MachiningMode
{
}

public enum FillStrategy
{
}

/// <summary>
/// The order the copies of a matrix array are laid out in.
/// </summary>
public enum MatrixCopyOrder
{
    RowsAsFirst,
    ColumnsAsFirst,
}

/// <summary>
/// How the offsets of an offset shape are placed: out, in, or both ways, at fixed or growing
/// distances.
/// </summary>
public enum OffsetStrategy
{
    OutwardFixed,
    OutwardVariable,
    InwardVariable,
    OutwardInwardVariable,
    InwardOutwardVariable,
}

/// <summary>
/// How the modules of a code are filled with lines: one cell at a time, or merged cells.
/// </summary>
public enum LineFillStyle
{
    Cell,
    MergedCell,
}

/// <summary>
/// Where the engraving lies relative to the 3D model's surface.
/// </summary>
public enum EngravingZAlign
{
    Center,
    Above,
    Below,
}

public enum DitheringMode
{
    None,
    FloydSteinberg,
    Atkinson,
    Burkes,
    Sierra,
    Stucki,
    JarvisJudiceNinke,
    OrderedBayer8x8,
}

/// <summary>
/// How an image is turned into laser paths.
/// </summary>
public enum ImageFillMode
{
    None,
    Grayscale,
    BlackAndWhite,
    Points,
    HorizontalLines,
    VerticalLines,
    CrossLines,
}

public enum ImageEffectType
{
    None,
    Art_OilPaint,
    Art_Texture,
    Art_Sharpen,
    Art_Noise,
    Art_Mosaic,
    Art_Median,
    Art_Mean,
    Art_Fence,
    Art_EdgeEnhance,
    Filter_Thinning,
    Filter_Sobel,
    Filter_ShiftContrast,
    Filter_Prewitt,
    Filter_Harmonize,
    Filter_Gradient,
}

public enum ImageVectorTraceMode
{
    Auto,
    Outline,
    Centerline,
    TwoColors,
}

public enum ImageVectorTracePreset
{
    CleanOutline,
}

public enum ArcTextSpacingMode
{
    DistributionAngle,
}

/// <summary>
/// Which line of the text runs along the path: of the glyph outlines or of the font.
/// </summary>
public enum PathTextBaseline
{
    Bottom,
    Midline,
    Top,
    OutlineBottom,
    OutlineMidline,
    OutlineTop,
    FontMidline,
    FontTop,
    // The choices the arc text page lists (ArcTextPropertyPanel). The baseline shift resolves none
    // of them, so each keeps the text on the font baseline.
    Left,
    Center,
    Right,
    Ascent,
    Descent,
    Baseline,
}


public enum PathTextOpenPosition
{
    Original,
    Left,
    Center,
    Right,
}

public enum PathTextClosedPosition
{
    Original,
    Start,
}

public enum PathTextDirection
{
    Perpendicular,
}

public enum MatrixArrayMode
{
    None,
    Simple,
    Matrix,
    Custom,
}

public enum ObjectArrayKind
{
    None,
    Matrix,
    Ring,
    Custom,
}

public enum ExtensionAxisUnit
{
}

/// <summary>
/// Where an auto text takes its value from.
/// </summary>
public enum AutoTextKind
{
    FixedText,
    Static = FixedText,
    Fixed = FixedText,
    SerialNumber,
    Serial = SerialNumber,
    Date,
    Time,
    File,
    Keyboard,
    SerialCommunication,
    NetworkCommunication,
    Network = NetworkCommunication,
    SQLDatabase,
    SQL = SQLDatabase,
}

public enum KeyboardInputMode
{
    None,
    FixedCount,
    /// <summary>Only the slice from KeyboardStartIndex of KeyboardLength characters is used.</summary>
    ValidText,
}

public enum DateOffsetUnit
{
    Day,
    Month,
    Year,
    Week,
}

/// <summary>
/// Why a polygon could not be resized to a visible size.
/// </summary>
public enum PolygonVisibleSizeFailure
{
    None,
    InvalidTarget,
    InvalidGeometry,
    ContourUnavailable,
    NotConverged,
    StaleSnapshot,
}
