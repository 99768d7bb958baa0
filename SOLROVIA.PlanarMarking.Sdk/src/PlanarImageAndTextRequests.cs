using System;

namespace SOLROVIA.PlanarMarking.Sdk;

/// <summary>
/// Requests import of a caller-owned memory document into the planar
/// workspace.
/// </summary>
public sealed class ImportDocumentRequest
{
    /// <summary>
    /// Initializes the request with a caller-owned candidate memory document.
    /// </summary>
    ///
    /// <param name="document">The document to import.</param>
    /// <exception cref="ArgumentNullException"><paramref name="document" /> is
    /// null.</exception>
    public ImportDocumentRequest(MemoryDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        Document = document;
    }

    /// <summary>
    /// Gets the candidate document to import.
    /// </summary>
    public MemoryDocument Document { get; }
}

/// <summary>
/// Describes the host-owned visible-area mapping for preview rendering.
/// </summary>
public sealed class PreviewRenderRequest
{
    /// <summary>
    /// Initializes a preview frame and its exact visible workspace rectangle.
    /// </summary>
    ///
    /// <param name="width">The frame width, from one through 4096.</param>
    /// <param name="height">The frame height, from one through 4096.</param>
    /// <param name="workspaceBounds">The visible Layout-file mm rectangle that
    /// maps exactly onto the full frame.</param>
    /// <exception cref="ArgumentException">The frame exceeds its pixel
    /// quota.</exception>
    /// <exception cref="ArgumentOutOfRangeException">A dimension is outside its
    /// range.</exception>
    public PreviewRenderRequest(
        int width,
        int height,
        EntityBounds workspaceBounds)
    {
        // 4096 by 4096 is exactly 16,777,216, the quota, so any in-range pair passes it and only
        // the side limits decide. A full frame at the limits is about 16.8 million pixels.
        SafeDataRules.RequireDimensions(
            width,
            height,
            4096,
            4096,
            16777216);
        // Assigned only after the dimension checks pass, so a stored frame always lies within 1
        // through 4096 on each side.
        Width = width;
        Height = height;
        WorkspaceBounds = workspaceBounds;
    }

    /// <summary>
    /// Gets the frame width, from one through 4096.
    /// </summary>
    public int Width { get; }

    /// <summary>
    /// Gets the frame height, from one through 4096.
    /// </summary>
    public int Height { get; }

    /// <summary>
    /// Gets the visible Layout-file mm rectangle that maps exactly onto the
    /// frame.
    /// </summary>
    public EntityBounds WorkspaceBounds { get; }
}

/// <summary>
/// Describes the colors and mapping for an effective-workspace preview.
/// </summary>
public sealed class PalettePreviewRequest
{
    /// <summary>
    /// Initializes an effective visible-workspace preview request.
    /// </summary>
    ///
    /// <param name="frame">The output dimensions and visible workspace
    /// rectangle mapped exactly onto that frame.</param>
    /// <param name="foreground">The displayed foreground color.</param>
    /// <param name="background">The displayed background color.</param>
    /// <exception cref="ArgumentNullException"><paramref name="frame" /> is
    /// null.</exception>
    /// <exception cref="ArgumentException">The colors are equal.</exception>
    public PalettePreviewRequest(
        PreviewRenderRequest frame,
        RgbaColor foreground,
        RgbaColor background)
    {
        // The frame carries its own dimension checks from construction, so only null remains to be
        // tested here.
        ArgumentNullException.ThrowIfNull(frame);
        // Identical colors are refused so foreground pixels stay distinguishable from the
        // background in the rendered frame.
        if (foreground.Equals(background))
        {
            throw new ArgumentException(
                "Foreground and background colors must differ.");
        }

        Frame = frame;
        Foreground = foreground;
        Background = background;
    }

    /// <summary>
    /// Gets the output dimensions and visible effective-workspace mapping.
    /// </summary>
    public PreviewRenderRequest Frame { get; }

    /// <summary>
    /// Gets the displayed foreground color.
    /// </summary>
    public RgbaColor Foreground { get; }

    /// <summary>
    /// Gets the displayed background color.
    /// </summary>
    public RgbaColor Background { get; }
}

/// <summary>
/// Requests the complete mask preview for one entity.
/// </summary>
public sealed class EntityPreviewRequest
{
    /// <summary>
    /// Initializes a mask preview for an existing entity identifier.
    /// </summary>
    ///
    /// <param name="id">The entity identifier to preview.</param>
    /// <param name="frame">The preview dimensions and workspace bounds mapped
    /// exactly onto that frame.</param>
    /// <exception cref="ArgumentException">The identifier is invalid.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="frame" /> is
    /// null.</exception>
    public EntityPreviewRequest(EntityId id, PreviewRenderRequest frame)
    {
        // The identifier is checked before the frame. An invalid id with a null frame therefore
        // throws ArgumentException first.
        RequestRules.RequireId(id);
        ArgumentNullException.ThrowIfNull(frame);
        Id = id;
        Frame = frame;
    }

    /// <summary>
    /// Gets the entity identifier to preview.
    /// </summary>
    public EntityId Id { get; }

    /// <summary>
    /// Gets the output dimensions and workspace mapping.
    /// </summary>
    public PreviewRenderRequest Frame { get; }
}

/// <summary>
/// Requests validated replacement of image-processing settings.
/// </summary>
public sealed class SetImageProcessingRequest
{
    /// <summary>
    /// Initializes a request to replace one entity's processing settings.
    /// </summary>
    ///
    /// <param name="id">The image entity identifier.</param>
    /// <param name="settings">The validated replacement processing
    /// settings.</param>
    /// <exception cref="ArgumentException">The identifier is invalid.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="settings" /> is
    /// null.</exception>
    public SetImageProcessingRequest(
        EntityId id,
        ImageProcessingSettings settings)
    {
        // The settings object has already passed its own validation when built, so only null needs
        // checking. The id check comes first, as in every entity request.
        RequestRules.RequireId(id);
        ArgumentNullException.ThrowIfNull(settings);
        Id = id;
        Settings = settings;
    }

    /// <summary>
    /// Gets the image entity identifier.
    /// </summary>
    public EntityId Id { get; }

    /// <summary>
    /// Gets the validated replacement processing settings.
    /// </summary>
    public ImageProcessingSettings Settings { get; }
}

/// <summary>
/// Requests a validated image placement replacement.
/// </summary>
public sealed class SetImagePlacementRequest
{
    /// <summary>
    /// Initializes a request to replace one entity's image placement.
    /// </summary>
    ///
    /// <param name="id">The image entity identifier.</param>
    /// <param name="placement">The validated replacement placement.</param>
    /// <exception cref="ArgumentException">The identifier is invalid.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="placement" /> is
    /// null.</exception>
    public SetImagePlacementRequest(
        EntityId id,
        ImagePlacement placement)
    {
        // The placement passed its range and frame checks when it was constructed, so null is the
        // only case left.
        RequestRules.RequireId(id);
        ArgumentNullException.ThrowIfNull(placement);
        Id = id;
        Placement = placement;
    }

    /// <summary>
    /// Gets the image entity identifier.
    /// </summary>
    public EntityId Id { get; }

    /// <summary>
    /// Gets the validated replacement image placement.
    /// </summary>
    public ImagePlacement Placement { get; }
}

/// <summary>
/// Requests replacement of the default style copied to created text.
/// </summary>
public sealed class SetDefaultTextStyleRequest
{
    /// <summary>
    /// Initializes a request to replace the default text style for created
    /// entities.
    /// </summary>
    ///
    /// <param name="style">The validated replacement style.</param>
    /// <exception cref="ArgumentNullException"><paramref name="style" /> is
    /// null.</exception>
    public SetDefaultTextStyleRequest(TextStyle style)
    {
        // TextStyle checks its ranges in its own constructor, so this request adds only the null
        // test.
        ArgumentNullException.ThrowIfNull(style);
        Style = style;
    }

    /// <summary>
    /// Gets the validated replacement style.
    /// </summary>
    public TextStyle Style { get; }
}

/// <summary>
/// Requests replacement of the default layout copied to created text.
/// </summary>
public sealed class SetDefaultTextLayoutRequest
{
    /// <summary>
    /// Initializes a request to replace the default text placement for created
    /// entities.
    /// </summary>
    ///
    /// <param name="layout">The validated replacement layout.</param>
    /// <exception cref="ArgumentNullException"><paramref name="layout" /> is
    /// null.</exception>
    public SetDefaultTextLayoutRequest(TextLayout layout)
    {
        // As with the default style, TextLayout has already rejected undefined enum values and
        // out-of-range spacing.
        ArgumentNullException.ThrowIfNull(layout);
        Layout = layout;
    }

    /// <summary>
    /// Gets the validated replacement layout.
    /// </summary>
    public TextLayout Layout { get; }
}

/// <summary>
/// Requests replacement of one text entity's style.
/// </summary>
public sealed class SetEntityTextStyleRequest
{
    /// <summary>
    /// Initializes a request to replace one entity's text style.
    /// </summary>
    ///
    /// <param name="id">The text entity identifier.</param>
    /// <param name="style">The validated replacement style.</param>
    /// <exception cref="ArgumentException">The identifier is invalid.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="style" /> is
    /// null.</exception>
    public SetEntityTextStyleRequest(EntityId id, TextStyle style)
    {
        // The id check runs first, then the null check, so an invalid id with a null style reports
        // ArgumentException.
        RequestRules.RequireId(id);
        ArgumentNullException.ThrowIfNull(style);
        Id = id;
        Style = style;
    }

    /// <summary>
    /// Gets the text entity identifier.
    /// </summary>
    public EntityId Id { get; }

    /// <summary>
    /// Gets the validated replacement style.
    /// </summary>
    public TextStyle Style { get; }
}

/// <summary>
/// Requests replacement of one text entity's layout settings.
/// </summary>
public sealed class SetEntityTextLayoutRequest
{
    /// <summary>
    /// Initializes a request to replace one entity's text placement.
    /// </summary>
    ///
    /// <param name="id">The text entity identifier.</param>
    /// <param name="layout">The validated replacement layout.</param>
    /// <exception cref="ArgumentException">The identifier is invalid.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="layout" /> is
    /// null.</exception>
    public SetEntityTextLayoutRequest(
        EntityId id,
        TextLayout layout)
    {
        RequestRules.RequireId(id);
        ArgumentNullException.ThrowIfNull(layout);
        Id = id;
        Layout = layout;
    }

    /// <summary>
    /// Gets the text entity identifier.
    /// </summary>
    public EntityId Id { get; }

    /// <summary>
    /// Gets the validated replacement layout.
    /// </summary>
    public TextLayout Layout { get; }
}

/// <summary>
/// Requests replacement of one arc-text entity's ellipse path geometry.
/// </summary>
public sealed class SetArcTextLayoutRequest
{
    /// <summary>
    /// Initializes a request to replace one arc-text entity's path.
    /// </summary>
    ///
    /// <param name="id">The text entity identifier.</param>
    /// <param name="layout">The validated replacement ellipse path
    /// geometry.</param>
    /// <exception cref="ArgumentException">The identifier is invalid.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="layout" /> is
    /// null.</exception>
    public SetArcTextLayoutRequest(
        EntityId id,
        ArcTextLayout layout)
    {
        // The layout arrives checked only against the minimum text height; the entity's real
        // height is not known in this request.
        RequestRules.RequireId(id);
        ArgumentNullException.ThrowIfNull(layout);
        Id = id;
        Layout = layout;
    }

    /// <summary>
    /// Gets the text entity identifier.
    /// </summary>
    public EntityId Id { get; }

    /// <summary>
    /// Gets the validated replacement ellipse path geometry.
    /// </summary>
    public ArcTextLayout Layout { get; }
}

/// <summary>
/// Requests replacement of one encoded graphic's generation options.
/// </summary>
public sealed class SetEncodedGraphicOptionsRequest
{
    /// <summary>
    /// Initializes a request to replace one encoded graphic's options.
    /// </summary>
    ///
    /// <param name="id">The encoded graphic identifier.</param>
    /// <param name="options">The validated replacement options.</param>
    /// <exception cref="ArgumentException">The identifier is invalid.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="options" /> is
    /// null.</exception>
    public SetEncodedGraphicOptionsRequest(
        EntityId id,
        EncodedGraphicOptions options)
    {
        // The options object already carries checked module size, quiet zone and enums, so only
        // null remains to test.
        RequestRules.RequireId(id);
        ArgumentNullException.ThrowIfNull(options);
        Id = id;
        Options = options;
    }

    /// <summary>
    /// Gets the encoded graphic identifier.
    /// </summary>
    public EntityId Id { get; }

    /// <summary>
    /// Gets the validated replacement options.
    /// </summary>
    public EncodedGraphicOptions Options { get; }
}

/// <summary>
/// Requests creation of one embedded-image entity.
/// </summary>
public sealed class AddEmbeddedImageRequest
{
    /// <summary>
    /// Initializes a complete embedded-image creation request.
    /// </summary>
    ///
    /// <param name="name">The caller-facing workspace entry name.</param>
    /// <param name="source">The candidate original source payload.</param>
    /// <param name="placement">The target-space frame.</param>
    /// <param name="processing">The initial processing settings.</param>
    /// <param name="pen">The optional targeting-pen index.</param>
    /// <exception cref="ArgumentException">The name is invalid.</exception>
    /// <exception cref="ArgumentNullException">A required payload object is
    /// null.</exception>
    public AddEmbeddedImageRequest(
        EntityName name,
        EmbeddedImageData source,
        ImagePlacement placement,
        ImageProcessingSettings processing,
        PenProfileIndex pen)
    {
        // The name is checked first, then each required object in turn, so the first null reported
        // is the earliest in this order.
        RequestRules.RequireName(name);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(placement);
        ArgumentNullException.ThrowIfNull(processing);
        Name = name;
        Source = source;
        Placement = placement;
        Processing = processing;
        Pen = pen;
    }

    /// <summary>
    /// Gets the caller-facing workspace entry name.
    /// </summary>
    public EntityName Name { get; }

    /// <summary>
    /// Gets the candidate original source payload.
    /// </summary>
    public EmbeddedImageData Source { get; }

    /// <summary>
    /// Gets the target-space placement frame.
    /// </summary>
    public ImagePlacement Placement { get; }

    /// <summary>
    /// Gets the initial image-processing settings.
    /// </summary>
    public ImageProcessingSettings Processing { get; }

    /// <summary>
    /// Gets the optional targeting-pen index.
    /// </summary>
    public PenProfileIndex Pen { get; }
}

/// <summary>
/// Requests creation of one scannable graphic.
/// </summary>
public sealed class AddEncodedGraphicRequest
{
    /// <summary>
    /// Initializes a complete encoded-graphic creation request.
    /// </summary>
    ///
    /// <param name="name">The caller-facing workspace entry name.</param>
    /// <param name="content">The text or data to encode.</param>
    /// <param name="origin">The lower-left matrix corner in Layout-file mm.</param>
    /// <param name="options">The matrix generation options.</param>
    /// <param name="pen">The optional targeting-pen index.</param>
    /// <exception cref="ArgumentException">The name or content is
    /// invalid.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="options" /> is
    /// null.</exception>
    public AddEncodedGraphicRequest(
        EntityName name,
        TextContent content,
        Point2 origin,
        EncodedGraphicOptions options,
        PenProfileIndex pen)
    {
        // Name, then content, then options: an invalid name or content with null options reports
        // ArgumentException.
        RequestRules.RequireName(name);
        RequestRules.RequireText(content);
        ArgumentNullException.ThrowIfNull(options);
        Name = name;
        Content = content;
        // The origin is stored as given; only the name, the content and the options object are
        // checked.
        Origin = origin;
        Options = options;
        Pen = pen;
    }

    /// <summary>
    /// Gets the caller-facing workspace entry name.
    /// </summary>
    public EntityName Name { get; }

    /// <summary>
    /// Gets the text or data to encode.
    /// </summary>
    public TextContent Content { get; }

    /// <summary>
    /// Gets the lower-left matrix corner in Layout-file mm.
    /// </summary>
    public Point2 Origin { get; }

    /// <summary>
    /// Gets the matrix-generation options.
    /// </summary>
    public EncodedGraphicOptions Options { get; }

    /// <summary>
    /// Gets the optional targeting-pen index.
    /// </summary>
    public PenProfileIndex Pen { get; }
}

/// <summary>
/// Requests creation of one text entity that places its supplied content
/// along an ellipse path.
/// </summary>
public sealed class AddArcTextRequest
{
    /// <summary>
    /// Initializes a complete arc-text creation request using an explicit
    /// ellipse path.
    /// </summary>
    ///
    /// <param name="name">The caller-facing workspace entry name.</param>
    /// <param name="content">The text to place onto the arc path.</param>
    /// <param name="textHeight">The height of one em square, in mm, from
    /// 1E-6 through 1E6.</param>
    /// <param name="style">The initial font and glyph-placement style.</param>
    /// <param name="textLayout">The block layout: horizontal and vertical
    /// alignment, flow direction, and line spacing.</param>
    /// <param name="arcLayout">The ellipse path geometry text follows.</param>
    /// <param name="pen">The optional targeting-pen index.</param>
    /// <exception cref="ArgumentException">An argument is invalid.</exception>
    /// <exception cref="ArgumentNullException">A required object is null.</exception>
    public AddArcTextRequest(
        EntityName name,
        TextContent content,
        double textHeight,
        TextStyle style,
        TextLayout textLayout,
        ArcTextLayout arcLayout,
        PenProfileIndex pen)
    {
        RequestRules.RequireName(name);
        RequestRules.RequireText(content);
        // Name and content are checked before the null checks. An invalid name with a null style
        // therefore reports ArgumentException, not ArgumentNullException.
        NumericRules.RequireRange(
            textHeight,
            1e-6,
            1e6,
            nameof(textHeight));
        ArgumentNullException.ThrowIfNull(style);
        ArgumentNullException.ThrowIfNull(textLayout);
        ArgumentNullException.ThrowIfNull(arcLayout);
        // The result is discarded. The call checks the arc together with the real text height,
        // which Initialize only tried at 1E-6. The height itself passes its range check just
        // above, so any failure here comes from the arc and the height combined.
        arcLayout.Bounds(textHeight);
        Name = name;
        Content = content;
        TextHeight = textHeight;
        Style = style;
        TextLayout = textLayout;
        ArcLayout = arcLayout;
        Pen = pen;
    }

    /// <summary>
    /// Gets the caller-facing workspace entry name.
    /// </summary>
    public EntityName Name { get; }

    /// <summary>
    /// Gets the text to place onto the arc path.
    /// </summary>
    public TextContent Content { get; }

    /// <summary>
    /// Gets the height of one em square, in mm.
    /// </summary>
    public double TextHeight { get; }

    /// <summary>
    /// Gets the initial font and glyph-placement style.
    /// </summary>
    public TextStyle Style { get; }

    /// <summary>
    /// Gets the block layout: horizontal and vertical alignment, flow
    /// direction, and line spacing.
    /// </summary>
    public TextLayout TextLayout { get; }

    /// <summary>
    /// Gets the ellipse path geometry the text follows.
    /// </summary>
    public ArcTextLayout ArcLayout { get; }

    /// <summary>
    /// Gets the optional targeting-pen index.
    /// </summary>
    public PenProfileIndex Pen { get; }
}

/// <summary>
/// Represents the result of a document import or construction request.
/// </summary>
public sealed class DocumentResult : PlanarWorkspaceResult
{
    /// <summary>
    /// Result constructors store what the workspace passes without any checks. Because they are
    /// internal, hosts cannot build their own results.
    /// </summary>
    internal DocumentResult(
        bool succeeded,
        PlanarWorkspaceError error,
        long revision,
        MemoryDocument document,
        int entityCount)
        : base(succeeded, error, revision)
    {
        Document = document;
        EntityCount = entityCount;
    }

    /// <summary>
    /// Gets the resulting memory document.
    /// </summary>
    public MemoryDocument Document { get; }

    /// <summary>
    /// Gets the number of entities in the resulting document.
    /// </summary>
    public int EntityCount { get; }
}

/// <summary>
/// Represents the result of a preview render request.
/// </summary>
public sealed class PreviewResult : PlanarWorkspaceResult
{
    /// <summary>
    /// Only this result declares its payload nullable, so readers must handle a null Preview.
    /// </summary>
    internal PreviewResult(
        bool succeeded,
        PlanarWorkspaceError error,
        long revision,
        PreviewBuffer? preview,
        int foregroundPixelCount)
        : base(succeeded, error, revision)
    {
        Preview = preview;
        // The count is stored as given and is not recomputed from the buffer here.
        ForegroundPixelCount = foregroundPixelCount;
    }

    /// <summary>
    /// Gets the rendered frame.
    /// </summary>
    public PreviewBuffer? Preview { get; }

    /// <summary>
    /// Gets the number of foreground pixels in the frame.
    /// </summary>
    public int ForegroundPixelCount { get; }
}

/// <summary>
/// Represents the result of an image-processing request.
/// </summary>
public sealed class ImageProcessingResult : PlanarWorkspaceResult
{
    internal ImageProcessingResult(
        bool succeeded,
        PlanarWorkspaceError error,
        long revision,
        ImageProcessingSettings settings)
        : base(succeeded, error, revision)
    {
        Settings = settings;
    }

    /// <summary>
    /// Gets the effective image-processing settings after the request.
    /// </summary>
    public ImageProcessingSettings Settings { get; }
}

/// <summary>
/// Represents the result of a source-image information request.
/// </summary>
public sealed class ImageSourceInfoResult : PlanarWorkspaceResult
{
    internal ImageSourceInfoResult(
        bool succeeded,
        PlanarWorkspaceError error,
        long revision,
        ImageSourceInfo source)
        : base(succeeded, error, revision)
    {
        Source = source;
    }

    /// <summary>
    /// Gets the image source information.
    /// </summary>
    public ImageSourceInfo Source { get; }
}

/// <summary>
/// Represents the result of an image-placement request.
/// </summary>
public sealed class ImagePlacementResult : PlanarWorkspaceResult
{
    internal ImagePlacementResult(
        bool succeeded,
        PlanarWorkspaceError error,
        long revision,
        ImagePlacement placement,
        EntityBounds bounds)
        : base(succeeded, error, revision)
    {
        Placement = placement;
        Bounds = bounds;
    }

    /// <summary>
    /// Gets the effective image placement.
    /// </summary>
    public ImagePlacement Placement { get; }

    /// <summary>
    /// Gets the axis-aligned entity bounds in Layout-file mm.
    /// </summary>
    public EntityBounds Bounds { get; }
}

/// <summary>
/// Represents one queried typeface record.
/// </summary>
public sealed class TypefaceRecordResult : PlanarWorkspaceResult
{
    internal TypefaceRecordResult(
        bool succeeded,
        PlanarWorkspaceError error,
        long revision,
        TypefaceRecord record)
        : base(succeeded, error, revision)
    {
        Record = record;
    }

    /// <summary>
    /// Gets the typeface record.
    /// </summary>
    public TypefaceRecord Record { get; }
}

/// <summary>
/// Represents the complete fixed typeface catalog.
/// </summary>
public sealed class TypefaceCatalogResult : PlanarWorkspaceResult
{
    private readonly System.Collections.ObjectModel.ReadOnlyCollection<TypefaceRecord> _records;

    internal TypefaceCatalogResult(
        bool succeeded,
        PlanarWorkspaceError error,
        long revision,
        System.Collections.Generic.IReadOnlyList<TypefaceRecord> records)
        : base(succeeded, error, revision)
    {
        // The catalog is the only result shown here that copies and checks its payload.
        ArgumentNullException.ThrowIfNull(records);
        // Copying into a new array means later changes to the caller's list do not show through.
        // The records themselves are shared, and their members are get-only.
        var copied = new TypefaceRecord[records.Count];
        for (var index = 0; index < copied.Length; index++)
        {
            // A null entry fails the whole result. An empty list is accepted and yields an empty
            // catalog.
            copied[index] = records[index] ?? throw new ArgumentException(
                "A typeface record must not be null.",
                nameof(records));
        }

        // The read-only wrapper stops callers from writing back through Records, even by casting
        // it to a list.
        _records = Array.AsReadOnly(copied);
    }

    /// <summary>
    /// Gets the fixed typeface catalog entries.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<TypefaceRecord> Records => _records;
}

/// <summary>
/// Represents the result of a text-style request.
/// </summary>
public sealed class TextStyleResult : PlanarWorkspaceResult
{
    internal TextStyleResult(
        bool succeeded,
        PlanarWorkspaceError error,
        long revision,
        TextStyle style)
        : base(succeeded, error, revision)
    {
        Style = style;
    }

    /// <summary>
    /// Gets the effective text style.
    /// </summary>
    public TextStyle Style { get; }
}

/// <summary>
/// Represents the result of a text-layout request.
/// </summary>
public sealed class TextLayoutResult : PlanarWorkspaceResult
{
    internal TextLayoutResult(
        bool succeeded,
        PlanarWorkspaceError error,
        long revision,
        TextLayout layout)
        : base(succeeded, error, revision)
    {
        Layout = layout;
    }

    /// <summary>
    /// Gets the effective text layout and placement configuration.
    /// </summary>
    public TextLayout Layout { get; }
}

/// <summary>
/// Represents the result of a text-entity layout request.
/// </summary>
public sealed class TextLayoutDetailsResult : PlanarWorkspaceResult
{
    internal TextLayoutDetailsResult(
        bool succeeded,
        PlanarWorkspaceError error,
        long revision,
        TextLayoutDetails details)
        : base(succeeded, error, revision)
    {
        Details = details;
    }

    /// <summary>
    /// Gets the entity-directed layout details.
    /// </summary>
    public TextLayoutDetails Details { get; }
}

/// <summary>
/// Represents the result of an arc-text layout request.
/// </summary>
public sealed class ArcTextLayoutResult : PlanarWorkspaceResult
{
    internal ArcTextLayoutResult(
        bool succeeded,
        PlanarWorkspaceError error,
        long revision,
        ArcTextLayout layout,
        EntityBounds bounds)
        : base(succeeded, error, revision)
    {
        Layout = layout;
        Bounds = bounds;
    }

    /// <summary>
    /// Gets the effective ellipse path geometry text follows.
    /// </summary>
    public ArcTextLayout Layout { get; }

    /// <summary>
    /// Gets the axis-aligned entity bounds in Layout-file mm.
    /// </summary>
    public EntityBounds Bounds { get; }
}

/// <summary>
/// Represents the result of an encoded-graphic options request.
/// </summary>
public sealed class EncodedGraphicOptionsResult : PlanarWorkspaceResult
{
    internal EncodedGraphicOptionsResult(
        bool succeeded,
        PlanarWorkspaceError error,
        long revision,
        EncodedGraphicOptions options)
        : base(succeeded, error, revision)
    {
        Options = options;
    }

    /// <summary>
    /// Gets the effective encoded-graphic options.
    /// </summary>
    public EncodedGraphicOptions Options { get; }
}

/// <summary>
/// Represents the result of an encoded-graphic matrix request.
/// </summary>
public sealed class EncodedGraphicMatrixResult : PlanarWorkspaceResult
{
    internal EncodedGraphicMatrixResult(
        bool succeeded,
        PlanarWorkspaceError error,
        long revision,
        EncodedGraphicMatrix matrix,
        EntityBounds bounds)
        : base(succeeded, error, revision)
    {
        Matrix = matrix;
        Bounds = bounds;
    }

    /// <summary>
    /// Gets the generated encoded graphic matrix.
    /// </summary>
    public EncodedGraphicMatrix Matrix { get; }

    /// <summary>
    /// Gets the axis-aligned entity bounds in Layout-file mm.
    /// </summary>
    public EntityBounds Bounds { get; }
}
