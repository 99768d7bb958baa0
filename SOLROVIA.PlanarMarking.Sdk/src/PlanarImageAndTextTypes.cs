using System;
using System.Text.Json;

namespace SOLROVIA.PlanarMarking.Sdk;

/// <summary>
/// Represents a validated target-space placement for an imported image.
/// </summary>
/// <remarks>
/// Stores an origin and rotated axes as two-dimensional vectors along the
/// horizontal and vertical edges of the image, in Layout-file mm. The SDK derives the
/// independent physical width and height for the UI. Axes remain part of the
/// generic planar placement contract for imports and transforms.
/// </remarks>
public sealed class ImagePlacement
{
    /// <summary>
    /// Initializes an axis-aligned image placement.
    /// </summary>
    ///
    /// <param name="origin">The lower-left corner in Layout-file mm. X is the horizontal
    /// coordinate and Y is the vertical coordinate.</param>
    /// <param name="physicalWidth">The horizontal image extent in Layout-file mm, at least
    /// 1E-6 and at most 1E6.</param>
    /// <param name="physicalHeight">The vertical image extent in Layout-file mm, at least 1E-6 and
    /// at most 1E6.</param>
    /// <param name="rotationDegrees">Counterclockwise rotation about the origin, in degrees.
    /// The value must be between negative 360 and positive 360, inclusive.</param>
    /// <exception cref="ArgumentException">One of the arguments is outside its limits.</exception>
    public ImagePlacement(
        Point2 origin,
        double physicalWidth,
        double physicalHeight,
        double rotationDegrees = 0.0)
    {
        // These are the same limits Initialize applies to the axis lengths. Checking here reports
        // the caller's own parameter names.
        NumericRules.RequireRange(physicalWidth, 1e-6, 1e6, nameof(physicalWidth));
        NumericRules.RequireRange(physicalHeight, 1e-6, 1e6, nameof(physicalHeight));
        NumericRules.RequireRange(
            rotationDegrees,
            -360.0,
            360.0,
            nameof(rotationDegrees));

        // RotationDegrees reads back through Atan2, which returns -180 to 180, so 270 reads as -90
        // and 360 as 0. Width and height are likewise recomputed from the axes and may differ from
        // the inputs by rounding.
        var radians = rotationDegrees * Math.PI / 180.0;
        var horizontalAxis = new Point2(
            Math.Cos(radians) * physicalWidth,
            Math.Sin(radians) * physicalWidth);
        // Turning the vertical axis 90 degrees from the horizontal makes the determinant equal
        // width times height; 10 by 5 gives 50.
        var verticalAxis = new Point2(
            -Math.Sin(radians) * physicalHeight,
            Math.Cos(radians) * physicalHeight);
        Initialize(origin, horizontalAxis, verticalAxis);
    }

    /// <summary>
    /// Takes arbitrary axes. The public constructor only ever builds orthogonal ones.
    /// </summary>
    internal ImagePlacement(
        Point2 origin,
        Point2 horizontalAxis,
        Point2 verticalAxis)
    {
        Initialize(origin, horizontalAxis, verticalAxis);
    }

    /// <summary>
    /// Gets the lower-left placement corner.
    /// </summary>
    public Point2 Origin { get; private set; }

    /// <summary>
    /// Gets the positive-x image axis, in Layout-file mm per image edge.
    /// </summary>
    public Point2 HorizontalAxis { get; private set; }

    /// <summary>
    /// Gets the positive-y image axis, in Layout-file mm per image edge.
    /// </summary>
    public Point2 VerticalAxis { get; private set; }

    /// <summary>Gets the horizontal image extent in Layout-file mm.</summary>
    public double PhysicalWidth => SafeDataRules.VectorLength(HorizontalAxis);

    /// <summary>Gets the vertical image extent in Layout-file mm.</summary>
    public double PhysicalHeight => SafeDataRules.VectorLength(VerticalAxis);

    /// <summary>
    /// Gets the counterclockwise rotation derived from the horizontal axis.
    /// </summary>
    public double RotationDegrees =>
        Math.Atan2(HorizontalAxis.Y, HorizontalAxis.X) * 180.0 / Math.PI;

    internal EntityBounds Bounds()
    {
        var across = Add(Origin, HorizontalAxis);
        var up = Add(Origin, VerticalAxis);
        // These are the four corners of the parallelogram. Once the frame is rotated or mirrored,
        // the origin need not be the minimum.
        var diagonal = Add(across, VerticalAxis);
        // Worked example: origin (0, 0), width 10 and height 5 at 90 degrees give corners (0, 10),
        // (-5, 0) and (-5, 10). The box therefore runs from (-5, 0) to (0, 10).
        var minimum = new Point2(
            Math.Min(Math.Min(Origin.X, across.X), Math.Min(up.X, diagonal.X)),
            Math.Min(Math.Min(Origin.Y, across.Y), Math.Min(up.Y, diagonal.Y)));
        var maximum = new Point2(
            Math.Max(Math.Max(Origin.X, across.X), Math.Max(up.X, diagonal.X)),
            Math.Max(Math.Max(Origin.Y, across.Y), Math.Max(up.Y, diagonal.Y)));
        return new EntityBounds(minimum, maximum);
    }

    /// <summary>
    /// Only the origin goes through Apply; the axes go through ApplyVector. A transform that
    /// collapses the axes or scales them out of range throws from Initialize rather than yielding a
    /// degenerate placement.
    /// </summary>
    internal ImagePlacement Transform(AffineTransform2 transform)
    {
        var horizontal = transform.ApplyVector(
            HorizontalAxis.X,
            HorizontalAxis.Y);
        var vertical = transform.ApplyVector(
            VerticalAxis.X,
            VerticalAxis.Y);
        return new ImagePlacement(
            transform.Apply(Origin),
            new Point2(horizontal.Item1, horizontal.Item2),
            new Point2(vertical.Item1, vertical.Item2));
    }

    internal ImagePlacement Clone()
    {
        // Goes back through Initialize, so the copy is revalidated. The axes are taken as they
        // are, not rebuilt from width, height and rotation, so any shear or mirroring survives.
        return new ImagePlacement(Origin, HorizontalAxis, VerticalAxis);
    }

    private void Initialize(
        Point2 origin,
        Point2 horizontalAxis,
        Point2 verticalAxis)
    {
        var width = SafeDataRules.VectorLength(horizontalAxis);
        var height = SafeDataRules.VectorLength(verticalAxis);
        NumericRules.RequireRange(width, 1e-6, 1e6, nameof(horizontalAxis));
        NumericRules.RequireRange(height, 1e-6, 1e6, nameof(verticalAxis));
        // Axis lengths in range can still be parallel; the determinant catches that case and
        // non-finite products. Only its magnitude is tested, so mirrored frames are accepted.
        var determinant = horizontalAxis.X * verticalAxis.Y -
            horizontalAxis.Y * verticalAxis.X;
        if (!double.IsFinite(determinant) || Math.Abs(determinant) < 1e-12)
        {
            throw new ArgumentException(
                "The placement axes must define a non-degenerate frame.");
        }

        // Properties are assigned only after every check, so the private setters never hold an
        // unchecked frame.
        Origin = origin;
        HorizontalAxis = horizontalAxis;
        VerticalAxis = verticalAxis;
        // The bounds are discarded. The call matters only for any exception it raises, so a
        // placement that cannot yield bounds fails at construction rather than at first use.
        Bounds();
    }

    private static Point2 Add(Point2 first, Point2 second)
    {
        return new Point2(first.X + second.X, first.Y + second.Y);
    }
}

/// <summary>
/// Describes one vector typeface available for text and graphic entities.
/// </summary>
public sealed class TypefaceRecord
{
    /// <summary>
    /// Initializes immutable metrics for one font slot in the fixed catalog.
    /// </summary>
    ///
    /// <param name="index">Zero-based catalog position.</param>
    /// <param name="name">Normalized display name.</param>
    /// <param name="ascent">Ascent in em units from zero through two.</param>
    /// <param name="descent">Descent in em units from zero through two.</param>
    /// <param name="averageAdvance">Default horizontal advance per character in
    /// em units from 0.01 through four.</param>
    /// <exception cref="ArgumentOutOfRangeException">
    /// The catalog index is invalid.
    /// </exception>
    /// <exception cref="ArgumentException">Any argument is invalid.</exception>
    public TypefaceRecord(
        int index,
        string name,
        double ascent,
        double descent,
        double averageAdvance)
    {
        // The 32-slot limit matches the typeface index range TextStyle accepts, so change both
        // together.
        if (index < 0 || index >= 32)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        // Name stores the normalized form, not the raw argument. The name is checked before the
        // metrics, so a bad name is reported first.
        Name = UnicodeRules.Normalize(
            name,
            128,
            false,
            nameof(name));
        // Ascent and descent may be zero, but the advance starts at 0.01, so the default character
        // advance is never zero.
        NumericRules.RequireRange(ascent, 0.0, 2.0, nameof(ascent));
        NumericRules.RequireRange(descent, 0.0, 2.0, nameof(descent));
        NumericRules.RequireRange(
            averageAdvance,
            0.01,
            4.0,
            nameof(averageAdvance));
        Index = index;
        Ascent = ascent;
        Descent = descent;
        AverageAdvance = averageAdvance;
    }

    /// <summary>Gets the zero-based index in the fixed catalog.</summary>
    public int Index { get; }

    /// <summary>Gets the normalized display name.</summary>
    public string Name { get; }

    /// <summary>Gets the ascent in em units, from zero through two.</summary>
    public double Ascent { get; }

    /// <summary>Gets the descent in em units, from zero through two.</summary>
    public double Descent { get; }

    /// <summary>
    /// Gets the default horizontal advance per character in em units, from 0.01
    /// through four.
    /// </summary>
    public double AverageAdvance { get; }
}

/// <summary>
/// Describes the per-entity font and glyph-placement controls.
/// </summary>
public sealed class TextStyle
{
    /// <summary>
    /// Initializes validated typeface, width, slant, and spacing settings.
    /// </summary>
    ///
    /// <param name="typefaceIndex">Zero-based fixed-catalog entry, from zero
    /// through thirty-one.</param>
    /// <param name="widthScale">Non-uniform glyph advance multiplier from 0.1
    /// through ten.</param>
    /// <param name="slantDegrees">Shear angle from negative 75 through positive
    /// 75 degrees. Positive values lean to the right.</param>
    /// <param name="characterSpacing">Additional advance per character in
    /// Layout-file mm from negative 10 through 100.</param>
    /// <exception cref="ArgumentOutOfRangeException">
    /// The catalog index is invalid.
    /// </exception>
    /// <exception cref="ArgumentException">Another parameter is outside its
    /// documented range.</exception>
    public TextStyle(
        int typefaceIndex,
        double widthScale,
        double slantDegrees,
        double characterSpacing)
    {
        // Only the range is checked; the index is not looked up in any catalog here.
        if (typefaceIndex < 0 || typefaceIndex >= 32)
        {
            throw new ArgumentOutOfRangeException(nameof(typefaceIndex));
        }

        NumericRules.RequireRange(widthScale, 0.1, 10.0, nameof(widthScale));
        // Character spacing may go as low as -10 mm, which tightens glyphs instead of spreading
        // them.
        NumericRules.RequireRange(slantDegrees, -75.0, 75.0, nameof(slantDegrees));
        NumericRules.RequireRange(
            characterSpacing,
            -10.0,
            100.0,
            nameof(characterSpacing));
        TypefaceIndex = typefaceIndex;
        WidthScale = widthScale;
        SlantDegrees = slantDegrees;
        CharacterSpacing = characterSpacing;
    }

    /// <summary>Gets the zero-based fixed-catalog entry, from zero through
    /// thirty-one.</summary>
    public int TypefaceIndex { get; }

    /// <summary>Gets the non-uniform glyph advance multiplier, from 0.1 through
    /// ten.</summary>
    public double WidthScale { get; }

    /// <summary>Gets the shear angle from negative 75 through positive 75
    /// degrees. Positive values lean to the right.</summary>
    public double SlantDegrees { get; }

    /// <summary>Gets the additional advance per character in Layout-file mm,
    /// from negative 10 through 100.</summary>
    public double CharacterSpacing { get; }
}

/// <summary>
/// Describes the per-entity text flow and block placement.
/// </summary>
public sealed class TextLayout
{
    /// <summary>
    /// Initializes validated alignment, flow direction, and line spacing.
    /// </summary>
    ///
    /// <param name="horizontalAlignment">Block horizontal alignment.</param>
    /// <param name="verticalAlignment">Block vertical anchoring.</param>
    /// <param name="flowDirection">Reading order of the text.</param>
    /// <param name="lineSpacing">Distance between successive baselines as a
    /// multiple of the em height, from 0.5 through 10.</param>
    /// <exception cref="ArgumentOutOfRangeException">
    /// An enumeration is undefined.
    /// </exception>
    /// <exception cref="ArgumentException">The line spacing is outside its
    /// range.</exception>
    public TextLayout(
        TextHorizontalAlignment horizontalAlignment,
        TextVerticalAlignment verticalAlignment,
        TextFlowDirection flowDirection,
        double lineSpacing)
    {
        // IsDefined also rejects integers cast to the enum outside its declared members, such as
        // (TextFlowDirection)99.
        if (!Enum.IsDefined(horizontalAlignment))
        {
            throw new ArgumentOutOfRangeException(nameof(horizontalAlignment));
        }

        if (!Enum.IsDefined(verticalAlignment))
        {
            throw new ArgumentOutOfRangeException(nameof(verticalAlignment));
        }

        if (!Enum.IsDefined(flowDirection))
        {
            throw new ArgumentOutOfRangeException(nameof(flowDirection));
        }

        // A spacing of 1.0 puts successive baselines one em apart, and 0.5 halves that distance.
        NumericRules.RequireRange(lineSpacing, 0.5, 10.0, nameof(lineSpacing));
        HorizontalAlignment = horizontalAlignment;
        VerticalAlignment = verticalAlignment;
        FlowDirection = flowDirection;
        LineSpacing = lineSpacing;
    }

    /// <summary>
    /// Gets the block alignment.
    /// </summary>
    public TextHorizontalAlignment HorizontalAlignment { get; }

    /// <summary>
    /// Gets the block vertical placement mode.
    /// </summary>
    public TextVerticalAlignment VerticalAlignment { get; }

    /// <summary>
    /// Gets the reading order of the text.
    /// </summary>
    public TextFlowDirection FlowDirection { get; }

    /// <summary>
    /// Gets the distance between successive baselines as a multiple of the em
    /// height, from 0.5 through 10.
    /// </summary>
    public double LineSpacing { get; }
}

/// <summary>
/// Describes a text or graphic entity at its current workspace geometry.
/// </summary>
/// <remarks>
/// Carries the content, style, layout, entity kind, and file-coordinate
/// bounds of the entity.
/// </remarks>
public sealed class TextLayoutDetails
{
    /// <summary>
    /// Runs no checks of its own; the parts are stored as given.
    /// </summary>
    internal TextLayoutDetails(
        EntityId id,
        EntityKind kind,
        TextContent content,
        TextStyle style,
        TextLayout layout,
        EntityBounds bounds)
    {
        Id = id;
        Kind = kind;
        Content = content;
        Style = style;
        Layout = layout;
        Bounds = bounds;
    }

    /// <summary>Gets the workspace identifier.</summary>
    public EntityId Id { get; }

    /// <summary>
    /// Gets the immutable entity kind that supplies the content and contract.
    /// </summary>
    public EntityKind Kind { get; }

    /// <summary>Gets the content last applied to the entity.</summary>
    public TextContent Content { get; }

    /// <summary>Gets the per-entity font and glyph-placement style.</summary>
    public TextStyle Style { get; }

    /// <summary>
    /// Gets the per-entity text flow and block placement settings.
    /// </summary>
    public TextLayout Layout { get; }

    /// <summary>
    /// Gets the current axis-aligned bounds in Layout-file mm.
    /// </summary>
    public EntityBounds Bounds { get; }
}

/// <summary>
/// Describes an ellipse path that drives arc-following text placement.
/// </summary>
/// <remarks>
/// Stores the center, the two semi-axes as rotated basis vectors, the start
/// and sweep angles, the running direction, and the baseline offset.
/// </remarks>
public sealed class ArcTextLayout
{
    /// <summary>
    /// Initializes an ellipse path whose major and minor radii follow a shared
    /// counterclockwise rotation.
    /// </summary>
    ///
    /// <param name="center">Ellipse center in Layout-file mm.</param>
    /// <param name="radiusX">Horizontal semi-axis in Layout-file mm, at least
    /// 1E-6 and at most 1E6.</param>
    /// <param name="radiusY">Vertical semi-axis in Layout-file mm, at least
    /// 1E-6 and at most 1E6.</param>
    /// <param name="rotationDegrees">Counterclockwise ellipse rotation, from
    /// negative 360 through positive 360.</param>
    /// <param name="startAngleDegrees">Local angle at which glyph 0's center
    /// sits, in degrees from negative 360 through positive 360.</param>
    /// <param name="sweepAngleDegrees">
    /// Local angle traversed from the first glyph center to the last, in
    /// degrees. Positive values sweep counterclockwise; negative
    /// values sweep clockwise. The value must be finite and nonzero, between
    /// negative 360 and positive 360, inclusive.
    /// </param>
    /// <param name="direction">Running direction along the sweep.</param>
    /// <param name="baselineOffset">
    /// Signed offset along the ellipse's normal from the ideal path, in
    /// Layout-file mm, from negative 1E6 through 1E6. The aggregate bounds
    /// additionally inflate by the magnitude of this offset.
    /// </param>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="direction" /> is not defined.
    /// </exception>
    /// <exception cref="ArgumentException">Another argument is outside its
    /// documented range.</exception>
    public ArcTextLayout(
        Point2 center,
        double radiusX,
        double radiusY,
        double rotationDegrees,
        double startAngleDegrees,
        double sweepAngleDegrees,
        ArcTextDirection direction,
        double baselineOffset)
    {
        NumericRules.RequireRange(radiusX, 1e-6, 1e6, nameof(radiusX));
        NumericRules.RequireRange(radiusY, 1e-6, 1e6, nameof(radiusY));
        NumericRules.RequireRange(
            rotationDegrees,
            -360.0,
            360.0,
            nameof(rotationDegrees));

        // With radii 20 and 10 at 90 degrees, the horizontal axis is (0, 20) and the vertical axis
        // is (-10, 0). The vertical axis is always the horizontal one turned a further 90 degrees.
        var radians = rotationDegrees * Math.PI / 180.0;
        var horizontalAxis = new Point2(
            Math.Cos(radians) * radiusX,
            Math.Sin(radians) * radiusX);
        var verticalAxis = new Point2(
            -Math.Sin(radians) * radiusY,
            Math.Cos(radians) * radiusY);
        Initialize(
            center,
            horizontalAxis,
            verticalAxis,
            startAngleDegrees,
            sweepAngleDegrees,
            direction,
            baselineOffset);
    }

    /// <summary>
    /// Accepts arbitrary axes, as produced by Transform and Clone. Initialize applies the same
    /// length and frame checks as the public path.
    /// </summary>
    internal ArcTextLayout(
        Point2 center,
        Point2 horizontalAxis,
        Point2 verticalAxis,
        double startAngleDegrees,
        double sweepAngleDegrees,
        ArcTextDirection direction,
        double baselineOffset)
    {
        Initialize(
            center,
            horizontalAxis,
            verticalAxis,
            startAngleDegrees,
            sweepAngleDegrees,
            direction,
            baselineOffset);
    }

    /// <summary>Gets the ellipse center in Layout-file mm.</summary>
    public Point2 Center { get; private set; }

    /// <summary>
    /// Gets the horizontal ellipse basis vector in Layout-file mm.
    /// </summary>
    public Point2 HorizontalAxis { get; private set; }

    /// <summary>Gets the vertical ellipse basis vector in Layout-file mm.</summary>
    public Point2 VerticalAxis { get; private set; }

    /// <summary>Gets the horizontal ellipse semi-axis in Layout-file mm.</summary>
    public double RadiusX => SafeDataRules.VectorLength(HorizontalAxis);

    /// <summary>Gets the vertical ellipse semi-axis in Layout-file mm.</summary>
    public double RadiusY => SafeDataRules.VectorLength(VerticalAxis);

    /// <summary>Gets the counterclockwise ellipse rotation.</summary>
    public double RotationDegrees =>
        Math.Atan2(HorizontalAxis.Y, HorizontalAxis.X) * 180.0 / Math.PI;

    /// <summary>
    /// Gets the local angle at which glyph 0's center sits, in degrees.
    /// </summary>
    public double StartAngleDegrees { get; private set; }

    /// <summary>
    /// Gets the local angle traversed from the first glyph center to the last,
    /// in degrees.
    /// </summary>
    public double SweepAngleDegrees { get; private set; }

    /// <summary>Gets the running direction along the ellipse.</summary>
    public ArcTextDirection Direction { get; private set; }

    /// <summary>
    /// Gets the signed offset along the ellipse's normal from the ideal
    /// path, in Layout-file mm.
    /// </summary>
    public double BaselineOffset { get; private set; }

    /// <summary>
    /// Only the center and the axes are mapped. Start, sweep, direction and offset are local to the
    /// ellipse frame, so they ride along unchanged.
    /// </summary>
    internal ArcTextLayout Transform(AffineTransform2 transform)
    {
        var horizontalAxis = transform.ApplyVector(
            HorizontalAxis.X,
            HorizontalAxis.Y);
        var verticalAxis = transform.ApplyVector(
            VerticalAxis.X,
            VerticalAxis.Y);
        return new ArcTextLayout(
            transform.Apply(Center),
            new Point2(horizontalAxis.Item1, horizontalAxis.Item2),
            new Point2(verticalAxis.Item1, verticalAxis.Item2),
            StartAngleDegrees,
            SweepAngleDegrees,
            Direction,
            BaselineOffset);
    }

    internal ArcTextLayout Clone()
    {
        return new ArcTextLayout(
            Center,
            HorizontalAxis,
            VerticalAxis,
            StartAngleDegrees,
            SweepAngleDegrees,
            Direction,
            BaselineOffset);
    }

    internal EntityBounds Bounds(double textHeight)
    {
        NumericRules.RequireRange(
            textHeight,
            1e-6,
            1e6,
            nameof(textHeight));
        // For an ellipse traced as center plus a·cos t plus b·sin t, the half-width along x is
        // sqrt(ax² + bx²) and along y is sqrt(ay² + by²). This also holds for the sheared axes
        // Transform can produce. With axes (0, 20) and (-10, 0), horizontal is 10 and vertical is
        // 20.
        var horizontal = Math.Sqrt(
            HorizontalAxis.X * HorizontalAxis.X +
            VerticalAxis.X * VerticalAxis.X);
        var vertical = Math.Sqrt(
            HorizontalAxis.Y * HorizontalAxis.Y +
            VerticalAxis.Y * VerticalAxis.Y);
        // The same overhang pads every side, and the box covers the whole ellipse whatever the
        // start and sweep, so it can be larger than a partial arc needs. Offset -2 and height 3
        // give an overhang of 5, so the example above spans (-15, -25) to (15, 25) around the
        // origin.
        var overhang = Math.Abs(BaselineOffset) + textHeight;
        return new EntityBounds(
            new Point2(
                Center.X - horizontal - overhang,
                Center.Y - vertical - overhang),
            new Point2(
                Center.X + horizontal + overhang,
                Center.Y + vertical + overhang));
    }

    private void Initialize(
        Point2 center,
        Point2 horizontalAxis,
        Point2 verticalAxis,
        double startAngleDegrees,
        double sweepAngleDegrees,
        ArcTextDirection direction,
        double baselineOffset)
    {
        var radiusX = SafeDataRules.VectorLength(horizontalAxis);
        var radiusY = SafeDataRules.VectorLength(verticalAxis);
        NumericRules.RequireRange(
            radiusX,
            1e-6,
            1e6,
            nameof(horizontalAxis));
        NumericRules.RequireRange(
            radiusY,
            1e-6,
            1e6,
            nameof(verticalAxis));
        NumericRules.RequireRange(
            startAngleDegrees,
            -360.0,
            360.0,
            nameof(startAngleDegrees));
        NumericRules.RequireRange(
            sweepAngleDegrees,
            -360.0,
            360.0,
            nameof(sweepAngleDegrees));
        // Only an exact zero is refused here; any nonzero sweep within range is kept, however
        // small.
        if (sweepAngleDegrees == 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(sweepAngleDegrees));
        }

        if (!Enum.IsDefined(direction))
        {
            throw new ArgumentOutOfRangeException(nameof(direction));
        }

        NumericRules.RequireRange(
            baselineOffset,
            -1e6,
            1e6,
            nameof(baselineOffset));
        // Axis lengths in range can still be parallel, such as (1, 0) and (2, 0). The determinant
        // rejects those, along with NaN or infinite products. Its sign is ignored, so mirrored
        // frames pass.
        var determinant = horizontalAxis.X * verticalAxis.Y -
            horizontalAxis.Y * verticalAxis.X;
        if (!double.IsFinite(determinant) || Math.Abs(determinant) < 1e-12)
        {
            throw new ArgumentException(
                "The arc axes must define a non-degenerate frame.");
        }

        Center = center;
        HorizontalAxis = horizontalAxis;
        VerticalAxis = verticalAxis;
        StartAngleDegrees = startAngleDegrees;
        SweepAngleDegrees = sweepAngleDegrees;
        Direction = direction;
        BaselineOffset = baselineOffset;
        // Checks, with the smallest allowed text height, that a box can be formed from these axes
        // and this offset. The result is discarded; callers that know the real height call Bounds
        // again.
        Bounds(1e-6);
    }
}

/// <summary>
/// Describes a scannable graphic entity rendered from its current matrix.
/// </summary>
public sealed class EncodedGraphicOptions
{
    /// <summary>
    /// Initializes validated matrix-rendering options.
    /// </summary>
    ///
    /// <param name="format">Supported one-dimensional or two-dimensional
    /// technology.</param>
    /// <param name="moduleSize">Target-space linear size of each matrix cell.
    /// Its SDK range is 1E-6 through 10,000.</param>
    /// <param name="quietZoneModules">Symmetric non-document margin from zero
    /// through sixty-four modules.</param>
    /// <param name="invert">Whether black cells and document-light background
    /// exchange ON and OFF states before rendering.</param>
    /// <param name="checksumMode">Validation-data strategy.</param>
    /// <exception cref="ArgumentOutOfRangeException">The format or checksum mode is
    /// undefined.</exception>
    /// <exception cref="ArgumentException">The module size or quiet zone is outside
    /// its range.</exception>
    public EncodedGraphicOptions(
        EncodedGraphicFormat format,
        double moduleSize,
        int quietZoneModules,
        bool invert,
        EncodedChecksumMode checksumMode)
    {
        if (!Enum.IsDefined(format))
        {
            throw new ArgumentOutOfRangeException(nameof(format));
        }

        // The upper bound here is 10,000, not the 1E6 used for lengths elsewhere.
        NumericRules.RequireRange(
            moduleSize,
            1e-6,
            10000.0,
            nameof(moduleSize));
        // The margin is counted in modules, so it scales with module size: 4 modules at 0.5 mm
        // gives 2 mm on each side.
        if (quietZoneModules < 0 ||
            quietZoneModules > 64)
        {
            throw new ArgumentOutOfRangeException(nameof(quietZoneModules));
        }

        if (!Enum.IsDefined(checksumMode))
        {
            throw new ArgumentOutOfRangeException(nameof(checksumMode));
        }

        Format = format;
        ModuleSize = moduleSize;
        QuietZoneModules = quietZoneModules;
        Invert = invert;
        ChecksumMode = checksumMode;
    }

    /// <summary>Gets the supported one-dimensional or two-dimensional
    /// technology.</summary>
    public EncodedGraphicFormat Format { get; }

    /// <summary>Gets the target-space linear size of each matrix cell, from
    /// 1E-6 through 10,000 mm.</summary>
    public double ModuleSize { get; }

    /// <summary>Gets the symmetric non-document margin, from zero through
    /// sixty-four modules.</summary>
    public int QuietZoneModules { get; }

    /// <summary>Gets whether black cells and document-light background exchange
    /// ON and OFF states before rendering.</summary>
    public bool Invert { get; }

    /// <summary>Gets the validation-data strategy.</summary>
    public EncodedChecksumMode ChecksumMode { get; }
}

/// <summary>
/// Represents a packed eligible-ON-cell matrix for a scannable graphic.
/// </summary>
public sealed class EncodedGraphicMatrix
{
    private readonly byte[] _packedBits;

    /// <summary>
    /// Constructs a matrix after validating dimensions and every padding bit.
    /// </summary>
    ///
    /// <param name="width">Cell count from 1 through 512.</param>
    /// <param name="height">Cell count from 1 through 512.</param>
    /// <param name="packedBits">Exactly (width * height + 7) / 8 bytes, least
    /// significant bit first within each byte.</param>
    /// <exception cref="ArgumentException">Data is empty, quota-exceeding, or has
    /// nonzero padding.</exception>
    public EncodedGraphicMatrix(int width, int height, byte[] packedBits)
    {
        // The pixel quota equals 512 times 512, so with these side limits the width and height
        // checks decide. Raising a side limit means revisiting the quota too.
        SafeDataRules.RequireDimensions(
            width,
            height,
            512,
            512,
            262144);
        // Worked example: a 21 by 21 grid has 441 cells, so (441 + 7) / 8 is 56 bytes. Those hold
        // 448 bits, of which 7 are padding.
        var expectedBytes = checked(width * height + 7) / 8;
        // Minimum and maximum are both the expected count, so the array must match exactly.
        // Because this is a copy, later writes to the caller's array change neither the cells nor
        // the hash.
        _packedBits = SafeDataRules.CopyBytes(
            packedBits,
            expectedBytes,
            expectedBytes,
            nameof(packedBits));
        var unusedBits = (expectedBytes * 8) - checked(width * height);
        // Zero padding keeps CountBits to real cells only and makes equal grids hash equal. When
        // width times height is a multiple of eight there is no padding to check.
        if (unusedBits != 0)
        {
            var validBits = 8 - unusedBits;
            // Cells are packed least significant bit first, so any padding sits in the high bits
            // of the last byte. With 7 unused bits, validBits is 1 and the mask is 0xFE, so that
            // byte may only be 0 or 1.
            var expectedMask = ~((1 << validBits) - 1) & 0xff;
            if ((_packedBits[^1] & expectedMask) != 0)
            {
                throw new ArgumentException(
                    "Unused matrix bits must be zero.",
                    nameof(packedBits));
            }
        }

        Width = width;
        Height = height;
        // Count and digest are computed once from the private copy. Nothing in this class writes
        // to it afterwards, so both stay in step with the cells.
        BlackModuleCount = CountBits(_packedBits);
        ContentSha256 = SafeDataRules.Sha256(_packedBits);
    }

    /// <summary>Gets the fixed cell count from 1 through 512.</summary>
    public int Width { get; }

    /// <summary>Gets the fixed cell count from 1 through 512.</summary>
    public int Height { get; }

    /// <summary>Gets the number of cells represented in the matrix.</summary>
    public int ModuleCount => checked(Width * Height);

    /// <summary>Gets the number of eligible ON cells.</summary>
    public int BlackModuleCount { get; }

    /// <summary>Gets the SHA-256 digest of the packed bits as uppercase
    /// hexadecimal.</summary>
    public string ContentSha256 { get; }

    /// <summary>
    /// Gets a defensive copy of the packed bits.
    /// </summary>
    public byte[] PackedBits => (byte[])_packedBits.Clone();

    /// <summary>Returns whether eligible ON cell (<paramref name="x"/>, <paramref name="y"/>) is black.</summary>
    ///
    /// <param name="x">Zero-based column.</param>
    /// <param name="y">Zero-based row.</param>
    /// <exception cref="ArgumentOutOfRangeException">x or y lies outside the grid.</exception>
    public bool IsDark(int x, int y)
    {
        if (x < 0 || x >= Width)
        {
            throw new ArgumentOutOfRangeException(nameof(x));
        }

        if (y < 0 || y >= Height)
        {
            throw new ArgumentOutOfRangeException(nameof(y));
        }

        // Cells are row-major. For width 21, cell (3, 1) has index 24, which is byte 3, bit 0.
        var index = checked(y * Width + x);
        return (_packedBits[index >> 3] & (1 << (index & 7))) != 0;
    }

    internal ReadOnlySpan<byte> PackedSpan => _packedBits;

    internal int PackedByteCount => _packedBits.Length;

    private static int CountBits(ReadOnlySpan<byte> bytes)
    {
        var count = 0;
        foreach (var value in bytes)
        {
            var remaining = value;
            while (remaining != 0)
            {
                // Each step clears the lowest set bit, so the loop runs once per ON cell; 0b1011
                // takes three passes. The cast is needed because byte arithmetic yields int.
                remaining &= (byte)(remaining - 1);
                count++;
            }
        }

        return count;
    }
}

internal static class SafeDataDefaults
{
    internal static System.Collections.Generic.IReadOnlyList<TypefaceRecord>
        Typefaces => TypefacesValue;

    /// <summary>
    /// These properties are expression-bodied, so each read builds a new instance. Typefaces
    /// instead returns one shared read-only collection.
    /// </summary>
    internal static TextStyle TextStyle => new TextStyle(0, 1.0, 0.0, 0.0);

    internal static TextLayout TextLayout => new TextLayout(
        TextHorizontalAlignment.Start,
        TextVerticalAlignment.Baseline,
        TextFlowDirection.LeftToRight,
        1.0);

    internal static ImageProcessingSettings ImageProcessing =>
        new ImageProcessingSettings(0.0, 1.0, 127, false, ImageDitherMode.None);

    /// <summary>
    /// Each record's position equals its Index, and in all three entries ascent plus descent is 1.0
    /// em.
    /// </summary>
    private static readonly System.Collections.ObjectModel.ReadOnlyCollection<TypefaceRecord>
        TypefacesValue = Array.AsReadOnly(new[]
        {
            new TypefaceRecord(0, "Vector Sans", 0.80, 0.20, 0.60),
            new TypefaceRecord(1, "Vector Serif", 0.82, 0.18, 0.62),
            new TypefaceRecord(2, "Mono Stroke", 0.78, 0.22, 0.60)
        });
}

internal static class SafeDataRules
{
    internal static byte[] CopyBytes(
        byte[] value,
        int minimum,
        int maximum,
        string name)
    {
        ArgumentNullException.ThrowIfNull(value, name);
        // Both limits are inclusive. Passing the same value for each demands an exact length.
        if (value.Length < minimum || value.Length > maximum)
        {
            throw new ArgumentException(
                "The byte collection length is outside its quota.",
                name);
        }

        // The returned array is a fresh clone, so later changes to the caller's array have no
        // effect on it.
        return (byte[])value.Clone();
    }

    internal static string Sha256(System.ReadOnlySpan<byte> value)
    {
        var hash = System.Security.Cryptography.SHA256.HashData(value);
        // Convert.ToHexString yields uppercase, so a SHA-256 digest is always 64 characters.
        return Convert.ToHexString(hash);
    }

    internal static int BytesPerPixel(ImagePixelFormat pixelFormat)
    {
        // Any value not listed, including an undefined cast, throws instead of falling back to a
        // default.
        return pixelFormat switch
        {
            ImagePixelFormat.Gray8 => 1,
            ImagePixelFormat.Rgb24 => 3,
            ImagePixelFormat.Rgba32 => 4,
            _ => throw new ArgumentOutOfRangeException(nameof(pixelFormat))
        };
    }

    internal static void RequireDimensions(
        int width,
        int height,
        int maximumWidth,
        int maximumHeight,
        int maximumPixels)
    {
        if (width < 1 || width > maximumWidth)
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }

        if (height < 1 || height > maximumHeight)
        {
            throw new ArgumentOutOfRangeException(nameof(height));
        }

        // The product is taken in long so it cannot wrap before the comparison; the maximums are
        // supplied by the caller.
        if ((long)width * height > maximumPixels)
        {
            throw new ArgumentException(
                "The dimensions exceed their pixel quota.");
        }
    }

    internal static double VectorLength(Point2 vector)
    {
        var maximum = Math.Max(Math.Abs(vector.X), Math.Abs(vector.Y));
        // An all-zero vector returns 0 here, which avoids 0 / 0 below. Callers then reject it
        // through their lower length limit.
        if (maximum == 0.0)
        {
            return 0.0;
        }

        // Scaling by the larger component before squaring keeps the square from overflowing or
        // underflowing. For example, (1e200, 1e200) would square to infinity, while this form
        // gives about 1.414e200.
        var minimum = Math.Min(Math.Abs(vector.X), Math.Abs(vector.Y)) / maximum;
        var result = maximum * Math.Sqrt(1.0 + minimum * minimum);
        NumericRules.RequireFinite(result, "vector");
        return result;
    }
}
