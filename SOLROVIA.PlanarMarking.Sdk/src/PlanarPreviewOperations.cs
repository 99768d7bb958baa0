/*
 * Renders a workspace, or a single entity and its subtree, into a one-byte-per-pixel coverage
 * mask, then returns it either as a copy of that mask or as RGBA pixels blended between a
 * foreground and a background colour. Each public entry point takes the workspace lock, checks
 * readiness, and walks the entity trees depth-first on an explicit stack, validating every node
 * before a nested RasterCanvas draws it. Every drawn or visited pixel is charged against an
 * operation quota sized from the canvas. Quota overruns, text-bounds errors and argument, state or
 * overflow exceptions become failed PreviewResult values that carry the workspace revision, not
 * thrown exceptions.
 */
namespace SOLROVIA.PlanarMarking.Sdk;

public sealed class PlanarPreviewOperations
{
    private static readonly RgbaColor DefaultForeground = new(0, 0, 0, 255);
    private static readonly RgbaColor DefaultBackground = new(255, 255, 255, 255);
    /// <summary>
    /// Ordered-dither tables used by DitherOffset, indexed by the low bits of the pixel
    /// coordinates.
    /// </summary>
    private static readonly byte[] Dither2x2 = { 0, 2, 3, 1 };
    private static readonly byte[] Dither4x4 =
    {
        0, 8, 2, 10,
        12, 4, 14, 6,
        3, 11, 1, 9,
        15, 7, 13, 5,
    };

    /// <summary>
    /// Shared workspace state, read only while its SyncRoot is held, so entities, totals and
    /// Revision stay consistent for the whole render.
    /// </summary>
    private readonly PlanarWorkspaceState _state;
    internal PlanarPreviewOperations(PlanarWorkspaceState state) => _state = state;
    internal PlanarWorkspaceState State => _state;

    /// <summary>
    /// Renders every root entity, in workspace order, as RGBA using the default black-on-white
    /// colours.
    /// </summary>
    public PreviewResult RenderWorkspacePreview(PreviewRenderRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return RenderWorkspace(request, PreviewPixelFormat.Rgba32, DefaultForeground, DefaultBackground);
    }

    /// <summary>
    /// Renders every root entity as an 8-bit coverage mask; the default colours are passed but
    /// Success ignores them for Mask8.
    /// </summary>
    public PreviewResult RenderWorkspaceMask(PreviewRenderRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return RenderWorkspace(request, PreviewPixelFormat.Mask8, DefaultForeground, DefaultBackground);
    }

    /// <summary>
    /// Same as RenderWorkspacePreview, but blends with the request's own foreground and background
    /// colours.
    /// </summary>
    public PreviewResult RenderWorkspacePreviewWithPalette(PalettePreviewRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return RenderWorkspace(
            request.Frame,
            PreviewPixelFormat.Rgba32,
            request.Foreground,
            request.Background);
    }

    /// <summary>
    /// Renders one entity and its subtree onto the request's frame, always as RGBA with the default
    /// colours.
    /// </summary>
    public PreviewResult RenderEntityPreview(EntityPreviewRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var error))
                return Failure(error);
            // An unknown id is reported as EntityNotFound, not thrown.
            if (!_state.Entities.TryGetValue(request.Id, out var root))
                return Failure(_state.Error(PlanarWorkspaceErrorCode.EntityNotFound));

            try
            {
                var canvas = new RasterCanvas(request.Frame);
                // Totals are not checked here because the workspace totals count every root, not
                // just this subtree.
                RenderRoots(canvas, new[] { root }, verifyTotals: false);
                return Success(
                    canvas,
                    PreviewPixelFormat.Rgba32,
                    DefaultForeground,
                    DefaultBackground);
            }
            catch (PreviewQuotaException)
            {
                return Failure(_state.Error(PlanarWorkspaceErrorCode.QuotaExceeded));
            }
            catch (PlanarWorkspaceTextBounds.TextBoundsException exception)
            {
                return Failure(new PlanarWorkspaceError(
                    PlanarWorkspaceErrorCode.InvalidState,
                    exception.Message));
            }
            catch (Exception exception) when (
                exception is ArgumentException or InvalidOperationException or OverflowException)
            {
                return Failure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
            }
        }
    }

    private PreviewResult RenderWorkspace(
        PreviewRenderRequest request,
        PreviewPixelFormat pixelFormat,
        RgbaColor foreground,
        RgbaColor background)
    {
        // The lock covers the consistency checks, the drawing and the Revision read in Success, so
        // the returned revision matches the rendered state.
        lock (_state.SyncRoot)
        {
            if (!_state.TryReady(out var error))
                return Failure(error);
            try
            {
                // Order, Entities and Names must all have the same count before any root is
                // trusted.
                if (_state.Order.Count != _state.Entities.Count ||
                    _state.Names.Count != _state.Order.Count)
                {
                    throw new InvalidOperationException(
                        "Workspace accounting is inconsistent.");
                }
                var roots = new List<EntityState>(_state.Order.Count);
                // Case-insensitive, so two roots whose names differ only in case count as a
                // duplicate.
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var id in _state.Order)
                {
                    // Each ordered id must resolve to an entity carrying that same id, whose name
                    // is registered in Names and not already used by an earlier root.
                    if (!_state.Entities.TryGetValue(id, out var root) ||
                        !root.Id.Equals(id) ||
                        !_state.Names.Contains(root.Name.Value) ||
                        !names.Add(root.Name.Value))
                    {
                        throw new InvalidOperationException(
                            "Workspace order is inconsistent.");
                    }
                    roots.Add(root);
                }
                // Throws OverflowException if Width times Height overflows; the filter below turns
                // that into InvalidState.
                var canvas = new RasterCanvas(request);
                RenderRoots(canvas, roots, verifyTotals: true);
                return Success(canvas, pixelFormat, foreground, background);
            }
            catch (PreviewQuotaException)
            {
                return Failure(_state.Error(PlanarWorkspaceErrorCode.QuotaExceeded));
            }
            catch (PlanarWorkspaceTextBounds.TextBoundsException exception)
            {
                return Failure(new PlanarWorkspaceError(
                    PlanarWorkspaceErrorCode.InvalidState,
                    exception.Message));
            }
            catch (Exception exception) when (
                exception is ArgumentException or InvalidOperationException or OverflowException)
            {
                return Failure(_state.Error(PlanarWorkspaceErrorCode.InvalidState));
            }
        }
    }

    /// <summary>
    /// Walks each root tree in pre-order, validating and drawing every node, and when verifyTotals
    /// is set, compares the node, point and byte sums with the workspace totals. Any violation
    /// throws InvalidOperationException, which the callers map to InvalidState.
    /// </summary>
    private void RenderRoots(
        RasterCanvas canvas,
        IReadOnlyList<EntityState> roots,
        bool verifyTotals)
    {
        // Tracks object identity separately from ids and names, so the same instance reached
        // twice, as in a shared child or a cycle, is rejected even if its id were unique.
        var seen = new HashSet<EntityState>(ReferenceEqualityComparer.Instance);
        var identifiers = new HashSet<EntityId>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var nodes = 0;
        var points = 0;
        var bytes = 0;
        var stack = new Stack<(EntityState Entity, int Depth)>();
        // Roots are pushed in reverse so they pop in list order; children are handled the same
        // way, giving a pre-order walk without recursion.
        for (var index = roots.Count - 1; index >= 0; index--)
            stack.Push((roots[index], 1));

        while (stack.Count > 0)
        {
            var (entity, depth) = stack.Pop();
            // Charged before validation, so even a rejected or cyclic tree consumes quota.
            canvas.VisitNode();
            // Depth starts at 1 for roots, so a chain of 65 nested entities fails. Ids and names
            // must be unique across every tree in this walk, not just among siblings.
            if (depth > 64 ||
                !seen.Add(entity) ||
                !identifiers.Add(entity.Id) ||
                !names.Add(entity.Name.Value) ||
                !EntityTreeRules.HasValidShapeAndChildQuota(
                    entity,
                    _state.Options))
            {
                throw new InvalidOperationException(
                    "An entity tree is invalid.");
            }
            // checked arithmetic turns a sum overflow into OverflowException and so into
            // InvalidState, not a wrapped total.
            nodes = checked(nodes + 1);
            points = checked(points + entity.Points.Count);
            // Image and encoded-graphic byte costs both add to one total, compared with
            // TotalSafeDataBytes.
            bytes = checked(bytes + (entity.Image?.ByteCost ?? 0));
            bytes = checked(bytes + (entity.EncodedGraphic?.ByteCost ?? 0));
            RenderEntity(canvas, entity);
            for (var index = entity.Children.Count - 1; index >= 0; index--)
                stack.Push((entity.Children[index], checked(depth + 1)));
        }

        if (verifyTotals &&
            (nodes != _state.TotalNodes ||
             points != _state.TotalPoints ||
             bytes != _state.TotalSafeDataBytes))
        {
            throw new InvalidOperationException("Workspace totals are inconsistent.");
        }
    }

    /// <summary>
    /// Draws only the entity itself; children are drawn by RenderRoots. Group and TimedPause
    /// contribute no pixels, and an unlisted kind throws.
    /// </summary>
    private static void RenderEntity(RasterCanvas canvas, EntityState entity)
    {
        switch (entity.Kind)
        {
            case EntityKind.Group:
            case EntityKind.TimedPause:
                break;
            case EntityKind.EmbeddedImage:
                // The null-forgiving operators rely on the kind matching the populated payload,
                // which HasValidShapeAndChildQuota was asked to check just before.
                canvas.DrawImage(entity.Image!);
                break;
            case EntityKind.EncodedGraphic:
                canvas.DrawEncoded(entity.EncodedGraphic!);
                // The label is laid out with default-constructed job options, not with
                // _state.Options; a null result means no label glyphs are drawn.
                var label = EncodedGraphicTextLayout.Create(
                    entity,
                    new PlanarWorkspaceJobOptions());
                if (label is not null)
                {
                    // Each glyph is drawn filled or as an outline, according to the graphic's
                    // FillText setting.
                    PlanarWorkspaceTextBounds.VisitPreviewGlyphs(
                        label,
                        glyph => canvas.DrawGlyph(
                            glyph,
                            label.Transform,
                            entity.EncodedGraphic!.TextOptions.FillText));
                }
                break;
            case EntityKind.ArcText:
                canvas.DrawArc(entity.ArcText!.Layout);
                break;
            case EntityKind.Circle:
                canvas.DrawCircle(entity.Circle!);
                break;
            case EntityKind.PointSet:
                // Points are drawn at full coverage; points outside the workspace bounds are
                // skipped by DrawPoint.
                foreach (var point in entity.Points)
                    canvas.DrawPoint(point, 255);
                break;
            case EntityKind.Text:
                // Text entities are drawn as the closed outline through their points, while Curve
                // entities below are left open.
                canvas.DrawClosedPolyline(entity.Points);
                break;
            case EntityKind.Curve:
                canvas.DrawPolyline(entity.Points);
                break;
            default:
                throw new InvalidOperationException(
                    "The entity kind is not renderable.");
        }
    }

    private PreviewResult Success(
        RasterCanvas canvas,
        PreviewPixelFormat format,
        RgbaColor foreground,
        RgbaColor background)
    {
        // Mask8 returns a copy of the coverage bytes and ignores both colours; any other format
        // gets four blended bytes per pixel.
        var pixels = format == PreviewPixelFormat.Mask8
            ? canvas.CopyMask()
            : canvas.CreateRgba(foreground, background);
        var buffer = new PreviewBuffer(canvas.Width, canvas.Height, format, pixels);
        return new PreviewResult(
            true,
            PlanarWorkspaceError.None,
            _state.Revision,
            buffer,
            canvas.ForegroundPixelCount);
    }

    private PreviewResult Failure(PlanarWorkspaceError error) =>
        new(false, error, _state.Revision, null, 0);

    /// <summary>
    /// Rasterises workspace-space geometry into a Width by Height coverage mask, in which row 0
    /// corresponds to the maximum Y bound. Coverage per pixel only ever increases, and every visit
    /// or write is charged against _operationLimit.
    /// </summary>
    private sealed class RasterCanvas
    {
        /// <summary>
        /// Row-major coverage, one byte per pixel; zero means untouched.
        /// </summary>
        private readonly byte[] _mask;
        private readonly long _operationLimit;
        private long _operations;
        private readonly double _minimumX;
        private readonly double _minimumY;
        private readonly double _maximumX;
        private readonly double _maximumY;

        internal RasterCanvas(PreviewRenderRequest request)
        {
            Width = request.Width;
            Height = request.Height;
            _mask = new byte[checked(Width * Height)];
            // Eight operations per pixel, clamped between 1,000,000 and 64,000,000; for example,
            // 100 by 100 pixels gives 80,000, which rises to 1,000,000, and 4000 by 4000 gives
            // 128,000,000, which drops to 64,000,000.
            _operationLimit = Math.Min(64_000_000, Math.Max(1_000_000, checked(_mask.Length * 8L)));
            _minimumX = request.WorkspaceBounds.Minimum.X;
            _minimumY = request.WorkspaceBounds.Minimum.Y;
            _maximumX = request.WorkspaceBounds.Maximum.X;
            _maximumY = request.WorkspaceBounds.Maximum.Y;
            // A zero-width or zero-height bound is widened by half a unit on each side so Map
            // never divides by zero.
            if (_minimumX == _maximumX)
            {
                _minimumX -= 0.5;
                _maximumX += 0.5;
            }
            if (_minimumY == _maximumY)
            {
                _minimumY -= 0.5;
                _maximumY += 0.5;
            }
        }

        internal int Width { get; }
        internal int Height { get; }
        /// <summary>
        /// Counts pixels that went from zero to nonzero coverage, so repeated overdraw of one pixel
        /// counts it once.
        /// </summary>
        internal int ForegroundPixelCount { get; private set; }

        internal void VisitNode() => Charge(1);

        internal byte[] CopyMask() => (byte[])_mask.Clone();

        internal byte[] CreateRgba(RgbaColor foreground, RgbaColor background)
        {
            // Output bytes are in red, green, blue, alpha order; checked guards the times-four
            // size.
            var output = new byte[checked(_mask.Length * 4)];
            for (var index = 0; index < _mask.Length; index++)
            {
                var coverage = _mask[index];
                var inverse = 255 - coverage;
                var offset = index * 4;
                output[offset] = Blend(background.Red, foreground.Red, coverage, inverse);
                output[offset + 1] = Blend(background.Green, foreground.Green, coverage, inverse);
                output[offset + 2] = Blend(background.Blue, foreground.Blue, coverage, inverse);
                output[offset + 3] = Blend(background.Alpha, foreground.Alpha, coverage, inverse);
            }
            return output;
        }

        /// <summary>
        /// Skipped rather than clamped, because Map would otherwise pile out-of-bounds points onto
        /// the edge pixels.
        /// </summary>
        internal void DrawPoint(Point2 point, byte coverage)
        {
            if (!Contains(point.X, point.Y))
                return;
            var (x, y) = Map(point.X, point.Y);
            SetPixel(x, y, coverage);
        }

        internal void DrawPolyline(IReadOnlyList<Point2> points)
        {
            for (var index = 1; index < points.Count; index++)
                DrawLine(points[index - 1], points[index], 255);
        }

        internal void DrawClosedPolyline(IReadOnlyList<Point2> points)
        {
            DrawPolyline(points);
            // Only closes the loop for three or more points; two points would just redraw the same
            // segment.
            if (points.Count > 2)
                DrawLine(points[^1], points[0], 255);
        }

        /// <summary>
        /// Traces center + U·cos + V·sin with 128 line segments; the last angle is 2π, so the final
        /// segment returns to the start point and closes the ellipse.
        /// </summary>
        internal void DrawCircle(CircleState circle)
        {
            var previous = CirclePoint(circle, 0);
            const int segments = 128;
            for (var index = 1; index <= segments; index++)
            {
                var point = CirclePoint(circle, 2 * Math.PI * index / segments);
                DrawLine(previous, point, 255);
                previous = point;
            }
        }

        internal void DrawArc(ArcTextLayout layout)
        {
            // About one segment per 3 degrees of sweep, with at least 8; for example, a 90° sweep
            // gives 30 segments and a 10° sweep gives ceil(3.33) = 4, raised to 8.
            var segments = Math.Max(8, (int)Math.Ceiling(Math.Abs(layout.SweepAngleDegrees) / 3));
            // CounterClockwise advances the angle by +sweep; any other direction subtracts it.
            var direction = layout.Direction == ArcTextDirection.CounterClockwise
                ? 1
                : -1;
            var previous = ArcPoint(layout, layout.StartAngleDegrees);
            for (var index = 1; index <= segments; index++)
            {
                var angle = layout.StartAngleDegrees +
                    direction * layout.SweepAngleDegrees * index / segments;
                var point = ArcPoint(layout, angle);
                DrawLine(previous, point, 255);
                previous = point;
            }
        }

        /// <summary>
        /// Inverse-maps each canvas pixel in the image's clipped bounding box back into the
        /// placement frame and samples the source pixel nearest to it. This way the image has no
        /// holes however it is rotated or scaled.
        /// </summary>
        internal void DrawImage(ImageEntityState image)
        {
            var placement = image.Placement;
            // Nothing is drawn when the placement bounds miss the canvas.
            if (!TryGetPixelRectangle(
                    placement.Bounds(),
                    out var left,
                    out var top,
                    out var right,
                    out var bottom))
            {
                return;
            }
            var horizontal = placement.HorizontalAxis;
            var vertical = placement.VerticalAxis;
            // A near-zero determinant means the two axes are parallel or vanishing, and the frame
            // cannot be inverted.
            var determinant = horizontal.X * vertical.Y - horizontal.Y * vertical.X;
            if (!double.IsFinite(determinant) || Math.Abs(determinant) < 1e-12)
                throw new InvalidOperationException("The image frame is invalid.");

            var source = image.Source;
            var pixelSpan = source.PixelSpan;
            var bpp = SafeDataRules.BytesPerPixel(source.PixelFormat);
            for (var y = top; y <= bottom; y++)
            {
                for (var x = left; x <= right; x++)
                {
                    Charge(1);
                    // Unmap gives the workspace position of the pixel centre; s and t below solve
                    // origin + s·horizontal + t·vertical = point by Cramer's rule.
                    var (mapX, mapY) = Unmap(x, y);
                    var u = mapX - placement.Origin.X;
                    var v = mapY - placement.Origin.Y;
                    var s = (u * vertical.Y - v * vertical.X) / determinant;
                    var t = (horizontal.X * v - horizontal.Y * u) / determinant;
                    // Pixels of the bounding box that fall outside the parallelogram are left
                    // untouched.
                    if (s < 0 || s > 1 || t < 0 || t > 1)
                        continue;
                    // Min keeps s or t exactly 1 on the last column or row instead of one past it.
                    var sourceX = Math.Min(source.Width - 1, (int)(s * source.Width));
                    var sourceY = Math.Min(source.Height - 1, (int)(t * source.Height));
                    var offset = checked(sourceY * source.Stride + sourceX * bpp);
                    // Only Rgba32 carries alpha, read from the fourth byte; other formats are
                    // fully opaque.
                    var alpha = source.PixelFormat == ImagePixelFormat.Rgba32
                        ? pixelSpan[offset + 3]
                        : (byte)255;
                    if (alpha == 0)
                        continue;
                    // Gray8 uses its single byte; colour formats use the Rec. 709 luma weights on
                    // the first three bytes.
                    var luminance = source.PixelFormat == ImagePixelFormat.Gray8
                        ? pixelSpan[offset]
                        : 0.2126 * pixelSpan[offset] +
                          0.7152 * pixelSpan[offset + 1] +
                          0.0722 * pixelSpan[offset + 2];
                    // Dither coordinates are source pixel coordinates, so the pattern scales with
                    // the image rather than with the canvas.
                    var coverage = ProcessPixel(luminance, alpha, sourceX, sourceY, image.Processing);
                    if (coverage != 0)
                        SetPixel(x, y, coverage);
                }
            }
        }

        /// <summary>
        /// Uses the same inverse mapping as DrawImage, but each covered pixel samples the nearest
        /// matrix cell and is drawn at full coverage when that cell is dark.
        /// </summary>
        internal void DrawEncoded(EncodedGraphicState encoded)
        {
            var placement = encoded.Placement;
            if (!TryGetPixelRectangle(
                    placement.Bounds(),
                    out var left,
                    out var top,
                    out var right,
                    out var bottom))
            {
                return;
            }
            var horizontal = placement.HorizontalAxis;
            var vertical = placement.VerticalAxis;
            var determinant = horizontal.X * vertical.Y - horizontal.Y * vertical.X;
            if (!double.IsFinite(determinant) || Math.Abs(determinant) < 1e-12)
                throw new InvalidOperationException("The encoded frame is invalid.");
            for (var y = top; y <= bottom; y++)
            {
                for (var x = left; x <= right; x++)
                {
                    Charge(1);
                    var (mapX, mapY) = Unmap(x, y);
                    var u = mapX - placement.Origin.X;
                    var v = mapY - placement.Origin.Y;
                    var s = (u * vertical.Y - v * vertical.X) / determinant;
                    var t = (horizontal.X * v - horizontal.Y * u) / determinant;
                    if (s < 0 || s > 1 || t < 0 || t > 1)
                        continue;
                    var matrixX = Math.Min(
                        encoded.Matrix.Width - 1,
                        (int)(s * encoded.Matrix.Width));
                    var matrixY = Math.Min(
                        encoded.Matrix.Height - 1,
                        (int)(t * encoded.Matrix.Height));
                    if (encoded.Matrix.IsDark(matrixX, matrixY))
                        SetPixel(x, y, 255);
                }
            }
        }

        /// <summary>
        /// Draws one glyph bitmap through an affine transform: it bounds the four transformed
        /// corners, then inverts the 2×2 part of the transform for each canvas pixel to find the
        /// glyph texel.
        /// </summary>
        internal void DrawGlyph(
            PlanarWorkspaceTextBounds.PreviewGlyph glyph,
            Transform2D transform,
            bool filled)
        {
            var corners = new[]
            {
                transform.Apply(new Point2D(glyph.Left, glyph.Bottom)),
                transform.Apply(new Point2D(glyph.Left, glyph.Top)),
                transform.Apply(new Point2D(glyph.Right, glyph.Bottom)),
                transform.Apply(new Point2D(glyph.Right, glyph.Top)),
            };
            var glyphBounds = new EntityBounds(
                new Point2(corners.Min(point => point.X), corners.Min(point => point.Y)),
                new Point2(corners.Max(point => point.X), corners.Max(point => point.Y)));
            if (!TryGetPixelRectangle(
                    glyphBounds,
                    out var left,
                    out var top,
                    out var right,
                    out var bottom))
            {
                return;
            }
            var determinant = transform.M11 * transform.M22 - transform.M12 * transform.M21;
            if (!double.IsFinite(determinant) || Math.Abs(determinant) < 1e-12)
                throw new InvalidOperationException("The encoded label transform is singular.");
            for (var y = top; y <= bottom; y++)
            {
                for (var x = left; x <= right; x++)
                {
                    Charge(1);
                    var (mapX, mapY) = Unmap(x, y);
                    var translatedX = mapX - transform.OffsetX;
                    var translatedY = mapY - transform.OffsetY;
                    // The inverse of the linear part, applied after removing the offset, gives
                    // glyph-space coordinates.
                    var glyphX = (translatedX * transform.M22 -
                        translatedY * transform.M21) / determinant;
                    var glyphY = (translatedY * transform.M11 -
                        translatedX * transform.M12) / determinant;
                    var sourceX = (glyphX - glyph.Left) / (glyph.Right - glyph.Left);
                    // Measured downward from Top, so glyph row 0 is the top edge; unlike in
                    // DrawImage, the right and bottom edges are excluded.
                    var sourceY = (glyph.Top - glyphY) / (glyph.Top - glyph.Bottom);
                    if (sourceX < 0 || sourceX >= 1 || sourceY < 0 || sourceY >= 1)
                        continue;
                    var pixelX = Math.Min(glyph.Width - 1, (int)(sourceX * glyph.Width));
                    var pixelY = Math.Min(glyph.Height - 1, (int)(sourceY * glyph.Height));
                    // Glyph values are treated as a 0 to 64 scale, with anything above 64 capped.
                    var value = Math.Min(64, (int)glyph.Pixels[pixelY * glyph.Stride + pixelX]);
                    // In outline mode, an interior texel whose four neighbours are all at least 32
                    // is cleared, so only the edge of each stroke remains; border texels are
                    // always kept.
                    if (!filled && value > 0 &&
                        pixelX > 0 && pixelX + 1 < glyph.Width &&
                        pixelY > 0 && pixelY + 1 < glyph.Height &&
                        glyph.Pixels[pixelY * glyph.Stride + pixelX - 1] >= 32 &&
                        glyph.Pixels[pixelY * glyph.Stride + pixelX + 1] >= 32 &&
                        glyph.Pixels[(pixelY - 1) * glyph.Stride + pixelX] >= 32 &&
                        glyph.Pixels[(pixelY + 1) * glyph.Stride + pixelX] >= 32)
                    {
                        value = 0;
                    }
                    if (value != 0)
                        SetPixel(x, y, (byte)((value * 255 + 32) / 64));
                }
            }
        }

        /// <summary>
        /// Clips the segment to the workspace bounds in world space, then steps between the mapped
        /// endpoints with the integer Bresenham error term, so every pixel of the segment,
        /// endpoints included, is written.
        /// </summary>
        private void DrawLine(Point2 first, Point2 second, byte coverage)
        {
            var x0 = first.X;
            var y0 = first.Y;
            var x1 = second.X;
            var y1 = second.Y;
            if (!ClipLine(ref x0, ref y0, ref x1, ref y1))
                return;
            var (sx, sy) = Map(x0, y0);
            var (ex, ey) = Map(x1, y1);
            var dx = Math.Abs(ex - sx);
            var stepX = sx < ex ? 1 : -1;
            var dy = -Math.Abs(ey - sy);
            var stepY = sy < ey ? 1 : -1;
            var error = dx + dy;
            while (true)
            {
                SetPixel(sx, sy, coverage);
                // Termination depends on reaching the exact end pixel; each step moves sx, sy or
                // both toward it.
                if (sx == ex && sy == ey)
                    break;
                var doubled = 2 * error;
                if (doubled >= dy)
                {
                    error += dy;
                    sx += stepX;
                }
                if (doubled <= dx)
                {
                    error += dx;
                    sy += stepY;
                }
            }
        }

        /// <summary>
        /// Intersects the bounds with the canvas bounds and maps both corners to pixels. Min and
        /// max are taken afterwards because Map flips Y, so the minimum world Y becomes the bottom
        /// pixel row.
        /// </summary>
        private bool TryGetPixelRectangle(
            EntityBounds bounds,
            out int left,
            out int top,
            out int right,
            out int bottom)
        {
            left = top = right = bottom = 0;
            var minimumX = Math.Max(_minimumX, bounds.Minimum.X);
            var minimumY = Math.Max(_minimumY, bounds.Minimum.Y);
            var maximumX = Math.Min(_maximumX, bounds.Maximum.X);
            var maximumY = Math.Min(_maximumY, bounds.Maximum.Y);
            if (minimumX > maximumX || minimumY > maximumY)
                return false;
            var (left0, top0) = Map(minimumX, minimumY);
            var (right0, bottom0) = Map(maximumX, maximumY);
            left = Math.Min(left0, right0);
            right = Math.Max(left0, right0);
            top = Math.Min(top0, bottom0);
            bottom = Math.Max(top0, bottom0);
            return true;
        }

        /// <summary>
        /// Parametric clipping: enter and leave bound the fraction of the segment inside all four
        /// bound edges, and both endpoints are then rebuilt from the unmodified start point.
        /// </summary>
        private bool ClipLine(ref double x0, ref double y0, ref double x1, ref double y1)
        {
            var deltaX = x1 - x0;
            var deltaY = y1 - y0;
            var enter = 0.0;
            var leave = 1.0;
            // Each call tests one edge; p is the direction component toward that edge, and q is
            // the distance from the start point to it.
            if (!Clip(-deltaX, x0 - _minimumX, ref enter, ref leave) ||
                !Clip(deltaX, _maximumX - x0, ref enter, ref leave) ||
                !Clip(-deltaY, y0 - _minimumY, ref enter, ref leave) ||
                !Clip(deltaY, _maximumY - y0, ref enter, ref leave))
            {
                return false;
            }
            var originalX0 = x0;
            var originalY0 = y0;
            x0 = originalX0 + enter * deltaX;
            y0 = originalY0 + enter * deltaY;
            x1 = originalX0 + leave * deltaX;
            y1 = originalY0 + leave * deltaY;
            return true;
        }

        /// <summary>
        /// When p is 0, the segment runs parallel to that edge and is kept only if q ≥ 0.
        /// Otherwise, a negative p raises the entry fraction and a positive p lowers the exit
        /// fraction, and the segment is rejected as soon as entry would pass exit.
        /// </summary>
        private static bool Clip(double p, double q, ref double enter, ref double leave)
        {
            if (p == 0)
                return q >= 0;
            var ratio = q / p;
            if (p < 0)
            {
                if (ratio > leave)
                    return false;
                if (ratio > enter)
                    enter = ratio;
            }
            else
            {
                if (ratio < enter)
                    return false;
                if (ratio < leave)
                    leave = ratio;
            }
            return true;
        }

        private bool Contains(double x, double y) =>
            x >= _minimumX && x <= _maximumX && y >= _minimumY && y <= _maximumY;

        /// <summary>
        /// Maps bounds linearly onto pixel indices 0 to Width−1 and 0 to Height−1, with Y flipped;
        /// for example, with X bounds 0 to 10 and Width 11, x = 5 maps to round(0.5·10) = 5.
        /// Results are clamped into the canvas.
        /// </summary>
        private (int X, int Y) Map(double x, double y)
        {
            var normalizedX = (x - _minimumX) / (_maximumX - _minimumX);
            var normalizedY = (y - _minimumY) / (_maximumY - _minimumY);
            var pixelX = (int)Math.Round(
                normalizedX * (Width - 1),
                MidpointRounding.AwayFromZero);
            var pixelY = (int)Math.Round(
                (1 - normalizedY) * (Height - 1),
                MidpointRounding.AwayFromZero);
            return (Math.Clamp(pixelX, 0, Width - 1), Math.Clamp(pixelY, 0, Height - 1));
        }

        /// <summary>
        /// Returns the world position of a pixel's centre, dividing by Width and Height rather than
        /// by Width−1 and Height−1 as Map does.
        /// </summary>
        private (double X, double Y) Unmap(int x, int y)
        {
            var normalizedX = (x + 0.5) / Width;
            var normalizedY = 1 - (y + 0.5) / Height;
            return (
                _minimumX + normalizedX * (_maximumX - _minimumX),
                _minimumY + normalizedY * (_maximumY - _minimumY));
        }

        /// <summary>
        /// Keeps the maximum coverage ever written, so overlapping shapes never lighten a pixel,
        /// and counts a pixel as foreground only on its first nonzero write. The write is charged
        /// even when it changes nothing.
        /// </summary>
        private void SetPixel(int x, int y, byte coverage)
        {
            Charge(1);
            var offset = checked(y * Width + x);
            var existing = _mask[offset];
            if (coverage <= existing)
                return;
            if (existing == 0)
                ForegroundPixelCount++;
            _mask[offset] = coverage;
        }

        private void Charge(int count)
        {
            // Exceeding the limit throws PreviewQuotaException, which the callers report as
            // QuotaExceeded.
            _operations = checked(_operations + count);
            if (_operations > _operationLimit)
                throw new PreviewQuotaException();
        }

        private static Point2 CirclePoint(CircleState circle, double radians) =>
            new(
                circle.Center.X + circle.Ux * Math.Cos(radians) + circle.Vx * Math.Sin(radians),
                circle.Center.Y + circle.Uy * Math.Cos(radians) + circle.Vy * Math.Sin(radians));

        private static Point2 ArcPoint(ArcTextLayout layout, double degrees)
        {
            var angle = degrees * (Math.PI / 180.0);
            // Radii are floored at 0.000001 so the baseline-offset division below stays finite.
            var rx = Math.Max(0.000_001, layout.RadiusX);
            var ry = Math.Max(0.000_001, layout.RadiusY);
            // A baseline offset scales each axis proportionally; for example, an offset of 2 on
            // radius 10 gives a factor of 1.2.
            var offsetScaleX = 1 + layout.BaselineOffset / rx;
            var offsetScaleY = 1 + layout.BaselineOffset / ry;
            return new Point2(
                layout.Center.X +
                    layout.HorizontalAxis.X * Math.Cos(angle) * offsetScaleX +
                    layout.VerticalAxis.X * Math.Sin(angle) * offsetScaleY,
                layout.Center.Y +
                    layout.HorizontalAxis.Y * Math.Cos(angle) * offsetScaleX +
                    layout.VerticalAxis.Y * Math.Sin(angle) * offsetScaleY);
        }

        /// <summary>
        /// Applies contrast around mid-grey and adds brightness in 0 to 1 units, then rescales to 0
        /// to 255 and marks the pixel dark when it is at or below the dithered threshold. For
        /// example, luminance 127.5 with contrast 1, brightness 0, threshold 128 and no dither
        /// gives 127.5, which is dark. A dark pixel returns its alpha as coverage.
        /// </summary>
        private static byte ProcessPixel(
            double luminance,
            byte alpha,
            int x,
            int y,
            ImageProcessingSettings settings)
        {
            var contrasted = (luminance / 255.0 - 0.5) * settings.Contrast + 0.5 +
                settings.Brightness;
            contrasted = Math.Clamp(contrasted, 0, 1) * 255.0;
            var threshold = settings.Threshold + DitherOffset(settings.DitherMode, x, y);
            // The dithered threshold is clamped to 0 to 255 before the comparison.
            var dark = contrasted <= Math.Clamp(threshold, 0, 255);
            if (settings.Invert)
                dark = !dark;
            return dark ? alpha : (byte)0;
        }

        /// <summary>
        /// Adds a position-dependent offset to the threshold: for 2×2, the table entry minus 1.5,
        /// times 32; for 4×4, the entry minus 7.5, times 8. An unknown mode throws.
        /// </summary>
        private static double DitherOffset(ImageDitherMode mode, int x, int y) =>
            mode switch
            {
                ImageDitherMode.None => 0,
                ImageDitherMode.Ordered2x2 => (Dither2x2[(y & 1) * 2 + (x & 1)] - 1.5) * 32,
                ImageDitherMode.Ordered4x4 => (Dither4x4[(y & 3) * 4 + (x & 3)] - 7.5) * 8,
                _ => throw new InvalidOperationException("The dither mode is invalid.")
            };

        /// <summary>
        /// Integer blend with rounding; for example, background 255 and foreground 0 at coverage
        /// 128 give (255·127 + 127) / 255 = 127.
        /// </summary>
        private static byte Blend(
            byte background,
            byte foreground,
            int coverage,
            int inverse) =>
            (byte)((background * inverse + foreground * coverage + 127) / 255);
    }

    /// <summary>
    /// Private signal thrown only by Charge and caught by both render paths.
    /// </summary>
    private sealed class PreviewQuotaException : Exception;
}
