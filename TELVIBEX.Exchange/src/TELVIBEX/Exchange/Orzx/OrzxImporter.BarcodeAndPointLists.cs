/*
 * Builds barcode bodies from name records whose offsets are flagged as barcodes, and lists
 * point-list records found in byte ranges of the data. Each barcode's range runs from its name
 * record to the next name record. The point-list paths in that range set the barcode's bounds.
 * Nearby records supply its text, format, name and pen. The body is placed so the generated
 * barcode's bounding box starts at the bounds' minimum. The three point-list helpers build on one
 * another, each flattening the one below it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core.Shapes;
using static TELVIBEX.Core.Shapes.Boolean2DTool;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Exchange.Orzx;

internal sealed partial class OrzxImporter
{
    private IEnumerable<Body> ExtractBarcodeBodies(List<OrzxRecord> records, List<OrzxRecord> nameRecords, HashSet<int> barcodeNameOffsets)
    {
        var barcodeNameRecords = from x in nameRecords
            where barcodeNameOffsets.Contains(x.Offset)
            select x;

        foreach (var nameRecord in barcodeNameRecords)
        {
            // The range ends at the first name record, in list order, whose offset is past this
            // one, or at the end of _data when none follows.
            var nextNameRecord = nameRecords.FirstOrDefault(x => x.Offset > nameRecord.Offset);
            var end = nextNameRecord?.Offset ?? _data.Length;
            var groupRecords = records
                .Where(x => x.Offset > nameRecord.Offset && x.Offset < end)
                .ToList();

            var pointGroups = ExtractPointListsInRange(nameRecord.Offset, end).ToList();
            // A barcode name whose range holds no point-list geometry yields no body.
            if (pointGroups.Count == 0)
                continue;

            var geometryPoints = pointGroups
                .SelectMany(x => x.Segments)
                .SelectMany(x => new[] { x.StartPoint, x.EndPoint })
                .ToList();
            if (geometryPoints.Count == 0)
                continue;

            var codeBounds = GetBarcodeCodeBounds(pointGroups);
            var minX = codeBounds.Left;
            var maxX = codeBounds.Right;
            var minY = codeBounds.Bottom;
            var maxY = codeBounds.Top;
            // Clamping to 0.001 keeps the size positive for a flat outline; for example, if every
            // point has X 5, the width becomes 0.001.
            var width = Math.Max(0.001, maxX - minX);
            var height = Math.Max(0.001, maxY - minY);
            // When no code text is found, a fixed default string is encoded instead.
            var codeText = FindCodeTextContent(records, nameRecords, nameRecord.Offset) ?? "1314520";
            var barcode = BarCode.Create(codeText, width, height);
            barcode.ShowText = false;
            barcode.Format = ResolveBarcodeFormat(groupRecords);

            double rawMinX = 0;
            double rawMinY = 0;
            barcode.GetBoundingBoxMin(out rawMinX, out rawMinY);
            var body = _BodyDefaults.CreateBody(barcode);
            body.Name = ResolveCodeBodyName(records, nameRecords, nameRecord);
            // The pen number is read from at most the last 64 records of the range, taken newest
            // first.
            body.PenNumber = GetPenNumber(records.Where(x => x.Offset > nameRecord.Offset && x.Offset < end).Reverse().Take(64));
            // This shift puts the barcode's own minimum corner on the code bounds: minX 10 with
            // rawMinX -2 gives X 12.
            body.Position = new TELVIBEX.Occt.Pnt(minX - rawMinX, minY - rawMinY, 0);

            yield return body;
        }
    }

    private IEnumerable<List<CurvePath>> ExtractPointListGroupsInRange(int start, int end)
    {
        foreach (var (_, points) in ExtractPointListRecordsInRange(start, end))
            yield return points;
    }

    private IEnumerable<(int Offset, List<CurvePath> Paths)> ExtractPointListRecordsInRange(int start, int end)
    {
        foreach (var record in EnumerateRecordHeaders(start, end))
        {
            if (record.Type != OrzxValueType.PointList)
                continue;
            // Point lists whose payload cannot be read are skipped without raising an error.
            if (!TryReadStructuredPointPayload(record.PayloadOffset, out var paths, out _))
                continue;
            yield return (record.Offset, paths);
        }
    }

    private IEnumerable<CurvePath> ExtractPointListsInRange(int start, int end)
    {
        foreach (var pointGroup in ExtractPointListGroupsInRange(start, end))
            foreach (var path in pointGroup)
                yield return path;
    }
}
