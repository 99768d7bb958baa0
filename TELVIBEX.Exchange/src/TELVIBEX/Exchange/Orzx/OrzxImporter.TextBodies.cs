/*
 * Builds text bodies from parsed Orzx records. Each name record with structure id 8 starts a text
 * object whose records run up to the next name record's offset; the object's first string, point
 * and double give the text, its anchor and its height. Font, pen number and, for some font types,
 * nearby glyph bounds then refine each body. Bodies are yielded lazily, so nothing is built until
 * the sequence is enumerated.
 */
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Exchange.Orzx;

internal sealed partial class OrzxImporter
{
    private enum CompositeObjectKind
    {
        Group,
        Combine,
    }

    private IEnumerable<Body> ExtractTextBodies(List<OrzxRecord> records, List<OrzxRecord> nameRecords, HashSet<int> skippedNameOffsets)
    {
        foreach (var nameRecord in nameRecords.Where(record => record.StructureId == 8))
        {
            // Name records listed in skippedNameOffsets are left out of text extraction.
            if (skippedNameOffsets.Contains(nameRecord.Offset))
            {
                continue;
            }
            // The object ends at the first later name record found in list order, or at the end of
            // the data.
            var nextNameOffset = nameRecords.FirstOrDefault(record => record.Offset > nameRecord.Offset)?.Offset ?? _data.Length;
            var objectRecords = records
                .Where(record => record.Offset >= nameRecord.Offset && record.Offset < nextNameOffset)
                .ToList();
            var contentName = objectRecords.FirstOrDefault(record => record.Type == OrzxRecordType.StaticString)?.StringValue;
            // Objects without a string value yield no body.
            if (string.IsNullOrEmpty(contentName))
            {
                continue;
            }
            var content = objectRecords.FirstOrDefault(record => record.Type == OrzxRecordType.Point2D)?.PointValue
                          ?? Pnt2d.Origin;
            // Height defaults to 5 when missing or not above 0.001, e.g. a stored 0 becomes 5.
            var contentHeight = objectRecords.FirstOrDefault(record => record.Type == OrzxRecordType.Double)?.DoubleValue ?? 5d;
            if (contentHeight <= 0.001)
            {
                contentHeight = 5d;
            }
            var text = Text.Create(
                contentName,
                ResolveDefaultFontPath(),
                fontSize: contentHeight);
            ApplyFont(records, objectRecords, nameRecord.Offset, text);
            var body = _BodyDefaults.CreateBody(text);
            body.Name = nameRecord.StringValue;
            // The pen number comes from up to 64 records before the name record, nearest first.
            body.PenNumber = GetPenNumber(records
                .Where(record => record.Offset < nameRecord.Offset)
                .Reverse()
                .Take(64));
            // For these font types, nearby glyph bounds set the text size and placement instead of
            // the stored anchor; SHX text uses the content height as its width.
            if (text.FontType is TextFontType.Lfof or TextFontType.SingleLine_SHX or TextFontType.Otf
                && TryGetNearbyGlyphBounds(nameRecord.Offset, out var glyphBounds))
            {
                var glyphHeight = glyphBounds.Item3 - glyphBounds.Item1;
                var glyphWidth = text.FontType == TextFontType.SingleLine_SHX
                    ? contentHeight
                    : glyphBounds.Item4 - glyphBounds.Item2;
                if (text.FontType == TextFontType.Otf)
                {
                    text.SpacingMode = TextSpacingMode.UniformHeightProportionalWidth;
                }
                text.SetDimensions(glyphHeight, glyphWidth);
                double currentMinX = 0, currentMinY = 0;
                text.GetBoundingBoxMin(out currentMinX, out currentMinY);
                // Shifts the body so its bounding-box minimum lands on the first two bound values.
                body.Position = new Pnt(
                    glyphBounds.Item1 - currentMinX,
                    glyphBounds.Item2 - currentMinY,
                    0);
            }
            else
            {
                // Otherwise the stored point is the position, or the origin when the object had
                // none.
                body.Position = new Pnt(content.X, content.Y, 0);
            }
            yield return body;
        }
    }
}
