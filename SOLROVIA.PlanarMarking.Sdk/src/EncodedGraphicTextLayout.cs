/*
 * Builds the optional caption for an encoded graphic. It resolves the display text, measures it,
 * and can stretch it to a fixed box. It then centres the text over the span of dark modules and
 * sets it a margin before the first dark row. Placement is worked out in the graphic's own
 * millimetre grid, then mapped through the graphic's placement axes so the label follows any
 * rotation or skew. A null result means no label, and missing geometry throws.
 */
namespace SOLROVIA.PlanarMarking.Sdk;

internal static class EncodedGraphicTextLayout
{
    internal static TextEntity? Create(EntityState source, PlanarWorkspaceJobOptions jobOptions)
    {
        var encoded = source.EncodedGraphic
            ?? throw new InvalidOperationException("The encoded graphic is missing.");
        var options = encoded.TextOptions;
        if (options == null || !options.ShowText) return null;

        var text = EncodedGraphicTextFormatter.Resolve(encoded, options);
        if (string.IsNullOrWhiteSpace(text)) return null;

        // The id is derived from the source id, so the same graphic always gets the same label id.
        // Spacing is divided by WidthScale so that it comes out at CharacterSpacingMm once the
        // width scale stretches the text.
        var label = new TextEntity
        {
            Id = $"{source.Id.Value:N}-label",
            Text = text,
            FontFamily = options.FontFamily.Length == 0
                ? jobOptions.FontFamily
                : options.FontFamily,
            HeightMm = options.FontSizeMm,
            CharacterSpacingMm = options.CharacterSpacingMm / options.WidthScale,
            Transform = new Transform2D(options.WidthScale, 0, 0, 1, 0, 0)
        };
        var measured = PlanarWorkspaceTextBounds.MeasureText(label, false);
        if (measured == null) return null;
        var textBounds = measured.Value;
        var textWidth = textBounds.Maximum.X - textBounds.Minimum.X;
        var textHeight = textBounds.Maximum.Y - textBounds.Minimum.Y;
        if (textWidth <= 0 || textHeight <= 0)
        {
            throw new InvalidOperationException(
                "The encoded label has no measurable glyph outline.");
        }
        // With fixed size on, each axis is scaled separately to fill the box: text measured 8 mm
        // wide with FixedWidthMm 10 gives a factor of 1.25.
        var horizontalScale = options.FixedSizeEnabled
            ? options.FixedWidthMm / textWidth
            : 1;
        var verticalScale = options.FixedSizeEnabled
            ? options.FixedHeightMm / textHeight
            : 1;
        var moduleSize = encoded.Options.ModuleSize;
        // These are sentinels: the minimums start past the last index and the maximum starts at
        // -1, so a matrix with no dark module leaves maxDarkX below minDarkX.
        var minDarkX = encoded.Matrix.Width;
        var maxDarkX = -1;
        var minDarkY = encoded.Matrix.Height;
        for (var y = 0; y < encoded.Matrix.Height; ++y)
        for (var x = 0; x < encoded.Matrix.Width; ++x)
        {
            if (!encoded.Matrix.IsDark(x, y)) continue;
            minDarkX = Math.Min(minDarkX, x);
            maxDarkX = Math.Max(maxDarkX, x);
            minDarkY = Math.Min(minDarkY, y);
        }
        if (maxDarkX < minDarkX)
            throw new InvalidOperationException("The encoded graphic has no dark modules.");

        // The +1 covers the far edge of the last dark column: columns 2 to 5 with 0.5 mm modules
        // give (2+5+1)*0.5/2 = 2.0, the middle of 1.0 to 3.0.
        var localCenterX = (minDarkX + maxDarkX + 1d) * moduleSize / 2d;
        var localBaselineY = minDarkY * moduleSize - options.MarginMm;
        var localTextCenterX =
            (textBounds.Minimum.X + textBounds.Maximum.X) * horizontalScale / 2d;
        var localTextTopY = textBounds.Maximum.Y * verticalScale;
        var textLocalX = localCenterX - localTextCenterX + options.OffsetXmm;
        var textLocalY = localBaselineY - localTextTopY + options.OffsetYmm;
        var placement = encoded.Placement;
        var localWidth = encoded.Matrix.Width * moduleSize;
        var localHeight = encoded.Matrix.Height * moduleSize;
        // The placement axes span the whole matrix, so dividing by its size in millimetres gives
        // per-millimetre direction vectors. The final transform uses them as its first two pairs
        // and maps the local text point from the placement origin to get the offset.
        var horizontalX = placement.HorizontalAxis.X / localWidth;
        var horizontalY = placement.HorizontalAxis.Y / localWidth;
        var verticalX = placement.VerticalAxis.X / localHeight;
        var verticalY = placement.VerticalAxis.Y / localHeight;
        label.Transform = new Transform2D(
            horizontalX * options.WidthScale * horizontalScale,
            horizontalY * options.WidthScale * horizontalScale,
            verticalX * verticalScale,
            verticalY * verticalScale,
            placement.Origin.X + horizontalX * textLocalX + verticalX * textLocalY,
            placement.Origin.Y + horizontalY * textLocalX + verticalY * textLocalY);
        return label;
    }
}
