/*
 * Finds marker-delimited records in the raw byte buffer `_data`, decodes each one into a typed
 * value, and uses them to group geometry by object. `EnumerateRecordHeaders` walks the buffer and
 * skips each payload by a length that depends on its type. `ReadRecords` then decodes the payloads
 * and drops any record that throws. Name string records mark object boundaries: an object's
 * records run from its name record up to the next name record or to the end of the data, and
 * `GetObjectGuid` and `IsCachedRectanglePreview` both rely on that range.
 * `TryReadStructuredPointPayload` reads counted lists of float points, and `AddPath` turns each
 * list into line-segment paths.
 */
using System.Text;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using static TELVIBEX.Core.Shapes.Boolean2DTool;
using TELVIBEX.Occt;

namespace TELVIBEX.Exchange.Orzx;

/// <summary>
/// Imports geometry from the binary .orzx model layout.
/// </summary>
internal sealed partial class OrzxImporter
{
    /// <summary>
    /// Decides whether `paths` only redraw the rectangle whose four corner points are stored under
    /// the object named by `nextName`. It compares the four values from `GetBounds`, in order,
    /// against min X, min Y, max X and max Y of the corners.
    /// </summary>
    private bool IsCachedRectanglePreview(List<CurvePath> paths, OrzxImporter.OrzxRecord nextName, List<OrzxImporter.OrzxRecord> records, List<OrzxImporter.OrzxRecord> nameRecords)
    {
        if (!IsRectangleObjectName(nextName.StringValue))
        {
            return false;
        }

        // The object's range ends at the first name record in list order whose offset lies after
        // `nextName`, or at the end of the data if there is none.
        int end = nameRecords.FirstOrDefault(r => r.Offset > nextName.Offset)?.Offset ?? this._data.Length;
        List<OrzxImporter.OrzxRecord> ownRecords = records.Where(r => r.Offset >= nextName.Offset && r.Offset < end).ToList();
        Pnt2d?[] corners =
        {
            ownRecords.FirstOrDefault(r => r.Key == RectanglePoint0Key && r.Type == OrzxValueType.Point)?.PointValue,
            ownRecords.FirstOrDefault(r => r.Key == RectanglePoint1Key && r.Type == OrzxValueType.Point)?.PointValue,
            ownRecords.FirstOrDefault(r => r.Key == RectanglePoint2Key && r.Type == OrzxValueType.Point)?.PointValue,
            ownRecords.FirstOrDefault(r => r.Key == RectanglePoint3Key && r.Type == OrzxValueType.Point)?.PointValue
        };

        // A rectangle with any corner record missing cannot be matched, so it is not treated as a
        // preview.
        if (corners.Any(point => !point.HasValue))
        {
            return false;
        }

        var bounds = GetBounds(paths);
        double minX = corners.Min(point => point!.Value.X);
        double minY = corners.Min(point => point!.Value.Y);
        double maxX = corners.Max(point => point!.Value.X);
        double maxY = corners.Max(point => point!.Value.Y);
        // Each bound may differ by at most 0.02; for example, a path min X of 10.01 against a
        // corner min X of 10.0 passes, while 10.03 fails.
        return Math.Abs(bounds.Item1 - minX) <= 0.02
            && Math.Abs(bounds.Item2 - minY) <= 0.02
            && Math.Abs(bounds.Item3 - maxX) <= 0.02
            && Math.Abs(bounds.Item4 - maxY) <= 0.02;
    }

    /// <summary>
    /// Returns the last name record in list order that starts before `offset`, or null when none
    /// does.
    /// </summary>
    private string? FindOwnerName(List<OrzxImporter.OrzxRecord> nameRecords, int offset) => nameRecords.Where(r => r.Offset < offset).LastOrDefault()?.StringValue;
    /// <summary>
    /// Same lookup as `FindOwnerName`, but returns that record's offset, or -1 when no name
    /// precedes `offset`.
    /// </summary>
    private int FindOwnerNameOffset(List<OrzxImporter.OrzxRecord> nameRecords, int offset) => nameRecords.Where(r => r.Offset < offset).LastOrDefault()?.Offset ?? -1;
    private int FindNameOffset(List<OrzxImporter.OrzxRecord> nameRecords, string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return -1;
        }

        // Uses an exact ordinal match, so with duplicate names the first record in the list wins;
        // returns -1 when nothing matches.
        return nameRecords.FirstOrDefault(r => string.Equals(r.StringValue, name, StringComparison.Ordinal))?.Offset ?? -1;
    }
    private Guid? GetObjectGuid(List<OrzxImporter.OrzxRecord> records, int nameOffset)
    {
        if (nameOffset < 0)
        {
            return new Guid?();
        }

        // `FirstOrDefault` on offsets yields 0 when no later name record exists; a real match is
        // always greater than `nameOffset` (which is at least 0), so 0 can only mean "none".
        int end = records
            .Where(r => r.Key == NameKey && r.Type == OrzxValueType.String && r.Offset > nameOffset)
            .Select(r => r.Offset)
            .FirstOrDefault();
        if (end <= 0)
        {
            end = this._data.Length;
        }

        // Returns null when the object's range holds no GUID record.
        return records.FirstOrDefault(r => r.Offset >= nameOffset && r.Offset < end && r.Key == ObjectGuidKey && r.Type == OrzxValueType.Guid)?.GuidValue;
    }
    private void AddPath(List<CurvePath> result, List<Pnt2d> points)
    {
        // One point cannot form a segment, so such input adds nothing.
        if (points.Count < 2)
        {
            return;
        }

        // Deduplicate consecutive duplicate points.
        List<Pnt2d> deduped = new List<Pnt2d>();
        foreach (Pnt2d pt in points)
        {
            // Each point is compared with the last kept point, not with its raw predecessor; for
            // example, (0,0), (0,0.0005), (1,0) keeps only (0,0) and (1,0).
            if (deduped.Count == 0 || deduped[deduped.Count - 1].Distance(pt) > 0.001)
            {
                deduped.Add(pt);
            }
        }

        if (deduped.Count < 2)
        {
            return;
        }

        // When the ends already coincide within 0.01, the last segment returns to the start, so no
        // extra closing segment is needed.
        bool isClosed = deduped[0].Distance(deduped[deduped.Count - 1]) < 0.01;

        CurvePath path = new CurvePath
        {
            IsClosed = isClosed
        };

        for (int i = 0; i < deduped.Count - 1; i++)
        {
            path.Segments.Add(new LineSegment(deduped[i], deduped[i + 1]));
        }

        // If not closed but start and end are close, add a closing segment.
        if (!isClosed && deduped.Count > 2)
        {
            if (deduped[0].Distance(deduped[deduped.Count - 1]) < 0.5)
            {
                path.Segments.Add(new LineSegment(deduped[deduped.Count - 1], deduped[0]));
                path.IsClosed = true;
            }
        }

        if (path.Segments.Count > 0)
        {
            result.Add(path);
        }
    }
    /// <summary>
    /// Expects an int32 path count (1 to 512), then for each path an int32 point count (1 to 20000)
    /// followed by that many pairs of 32-bit floats. Any bound or non-finite point fails the whole
    /// payload, possibly leaving `paths` partly filled; `endOffset` moves only on success. For
    /// example, one path of 3 points spans 4 + 4 + 24 = 32 bytes.
    /// </summary>
    private bool TryReadStructuredPointPayload(int payloadStart, out List<CurvePath> paths, out int endOffset)
    {
        paths = new List<CurvePath>();
        endOffset = payloadStart;
        if (payloadStart + 4 > this._data.Length)
        {
            return false;
        }

        int pathCount = BitConverter.ToInt32(this._data, payloadStart);
        if (pathCount <= 0 || pathCount > 512)
        {
            return false;
        }

        int offset = payloadStart + 4;
        for (int i = 0; i < pathCount; i++)
        {
            if (offset + 4 > this._data.Length)
            {
                return false;
            }

            int pointCount = BitConverter.ToInt32(this._data, offset);
            offset += 4;
            // Because of the 20000 cap, `pointCount * 8` is at most 160000, so this end check
            // cannot overflow.
            if (pointCount <= 0 || pointCount > 20000 || offset + pointCount * 8 > this._data.Length)
            {
                return false;
            }

            List<Pnt2d> points = new List<Pnt2d>(pointCount);
            for (int j = 0; j < pointCount; j++)
            {
                Pnt2d point = new Pnt2d((double)BitConverter.ToSingle(this._data, offset), (double)BitConverter.ToSingle(this._data, offset + 4));
                if (!this.IsFinitePoint(point))
                {
                    return false;
                }

                points.Add(point);
                offset += 8;
            }

            // `AddPath` silently drops lists with fewer than two distinct points, so `paths` can
            // end up shorter than `pathCount`.
            this.AddPath(paths, points);
        }

        endOffset = offset;
        return true;
    }
    private bool IsZeroSized(List<CurvePath> paths)
    {
        // Collects the start and end point of every segment so the extent covers all drawn
        // geometry.
        List<Pnt2d> points = paths.SelectMany<CurvePath, CurveSegment>((Func<CurvePath, IEnumerable<CurveSegment>>)(path => path.Segments)).SelectMany<CurveSegment, Pnt2d>((Func<CurveSegment, IEnumerable<Pnt2d>>)
       (segment => new Pnt2d[2] { segment.StartPoint, segment.EndPoint })
       ).ToList<Pnt2d>();

        // No segments at all counts as zero-sized.
        if (points.Count == 0)
        {
            return true;
        }

        double minX = points.Min<Pnt2d>((Func<Pnt2d, double>)(p => p.X));
        double minY = points.Min<Pnt2d>((Func<Pnt2d, double>)(p => p.Y));
        double maxX = points.Max<Pnt2d>((Func<Pnt2d, double>)(p => p.X));
        double maxY = points.Max<Pnt2d>((Func<Pnt2d, double>)(p => p.Y));
        return Math.Abs(maxX - minX) < 0.001 && Math.Abs(maxY - minY) < 0.001;
    }
    /// <summary>
    /// Rejects NaN, infinities and any coordinate whose magnitude is 100000 or more.
    /// </summary>
    private bool IsFinitePoint(Pnt2d point)
    {
        return !double.IsNaN(point.X) && !double.IsNaN(point.Y) && !double.IsInfinity(point.X) && !double.IsInfinity(point.Y)
            && Math.Abs(point.X) < 100000.0 && Math.Abs(point.Y) < 100000.0;
    }
    /// <summary>
    /// Each header is a marker byte, a uint32 key at +1 and a uint32 type at +5, with the payload
    /// at +9; non-marker bytes are skipped one at a time. The iterator is lazy and yields a header
    /// before skipping its payload, including headers of unknown types.
    /// </summary>
    private IEnumerable<OrzxImporter.OrzxRecordHeader> EnumerateRecordHeaders(int start, int end)
    {
        int offset = start;
        // A header needs 9 bytes, so scanning stops when fewer remain before `end`.
        while (offset + 9 <= end)
        {
            if (this._data[offset] != RecordMarker)
            {
                offset++;
            }
            else
            {
                OrzxValueType type = (OrzxValueType)BitConverter.ToUInt32(this._data, offset + 5);
                yield return new OrzxImporter.OrzxRecordHeader(offset, BitConverter.ToUInt32(this._data, offset + 1), type, offset + 9);
                int payloadLength;
                switch (type)
                {
                    // `payloadLength` counts from the marker, so 13 is the 9 header bytes plus 4
                    // payload bytes; likewise 17 adds 8 bytes and 25 adds 16.
                    case OrzxValueType.Int32: payloadLength = 13; break;
                    case OrzxValueType.Int32B: payloadLength = 13; break;
                    case OrzxValueType.Single: payloadLength = 13; break;
                    case OrzxValueType.Double: payloadLength = 17; break;
                    case OrzxValueType.Point: payloadLength = 17; break;
                    case OrzxValueType.Guid: payloadLength = 25; break;
                    // A string takes 9 header bytes, a 4-byte character count and 2 bytes per
                    // character, so 5 characters take 23 bytes. The length is capped at `end`.
                    // When fewer than 13 bytes remain in the buffer, this case does not match and
                    // the default case applies.
                    case OrzxValueType.String when offset + 13 <= this._data.Length:
                        payloadLength = (int)Math.Min(13L + BitConverter.ToUInt32(this._data, offset + 9) * 2L, (long)(end - offset));
                        break;
                    default:
                        // For an unknown type, skips to the next plausible record, advancing at
                        // least one byte so the loop always moves forward.
                        payloadLength = Math.Max(1, this.FindNextRecord(offset + 9, end) - offset);
                        break;
                }

                offset += payloadLength;
            }
        }
    }
    /// <summary>
    /// Types without a case below still produce a record carrying only offset, key and type. Any
    /// decode exception drops just that record.
    /// </summary>
    private List<OrzxImporter.OrzxRecord> ReadRecords()
    {
        var result = new List<OrzxRecord>();

        foreach (var h in EnumerateRecordHeaders(0, _data.Length))
        {
            try
            {
                var rec = new OrzxRecord(h.Offset, h.Key, h.Type);

                switch (h.Type)
                {
                    case OrzxValueType.Int32:
                    case OrzxValueType.Int32B:
                        rec.IntValue = BitConverter.ToInt32(_data, h.PayloadOffset);
                        break;

                    case OrzxValueType.Single:
                        rec.SingleValue = BitConverter.ToSingle(_data, h.PayloadOffset);
                        break;

                    case OrzxValueType.Double:
                        rec.DoubleValue = BitConverter.ToDouble(_data, h.PayloadOffset);
                        break;

                    case OrzxValueType.Point:
                        // A point is stored as two 32-bit floats and widened to double.
                        rec.PointValue = new Pnt2d(
                            BitConverter.ToSingle(_data, h.PayloadOffset),
                            BitConverter.ToSingle(_data, h.PayloadOffset + 4));
                        break;

                    case OrzxValueType.Guid:
                        rec.GuidValue = new Guid(_data.AsSpan(h.PayloadOffset, 16));
                        break;

                    case OrzxValueType.String:
                        // The count is in UTF-16 code units. The checked cast throws for counts
                        // above `int.MaxValue`, and `GetString` throws when the range runs past
                        // the buffer; either exception drops this record.
                        int chars = checked((int)BitConverter.ToUInt32(_data, h.PayloadOffset));
                        rec.StringValue = Encoding.Unicode.GetString(
                            _data,
                            h.PayloadOffset + 4,
                            chars * 2);
                        break;
                }

                result.Add(rec);
            }
            catch
            {
                // Skip malformed values rather than failing the whole import.
            }
        }

        return result;
    }

    /// <summary>
    /// Accepts a marker only if its type field is a defined `OrzxValueType`, which cuts down false
    /// hits on stray marker bytes inside payloads. Returns `end` when no such marker is found.
    /// </summary>
    private int FindNextRecord(int start, int end)
    {
        for (int i = start; i + 9 <= end; i++)
        {
            if (_data[i] != RecordMarker) // ','
            {
                continue;
            }

            var type = (OrzxValueType)BitConverter.ToUInt32(_data, i + 5);
            if (Enum.IsDefined(typeof(OrzxValueType), type))
            {
                return i;
            }
        }

        return end;
    }
    private static readonly uint[] InputStateKeys =
    {
        2746928028, 2826672954, 3017771219, 3089029237, 3311252932, 3920724479,
        4061499926, 4191470256, 14973064, 738741427, 934043482, 1013780476, 1711474384,
        1841452662, 1986413983, 2108101945
    };

    /// <summary>
    /// Holds one decoded record; only the value property that matches `Type` is set, and the others
    /// keep their defaults.
    /// </summary>
    private sealed class OrzxRecord
    {
        public OrzxRecord(int offset, uint key, OrzxValueType type)
        {
            Offset = offset;
            Key = key;
            Type = type;
        }

        public int Offset { get; }

        public uint Key { get; }

        public OrzxValueType Type { get; }

        public int IntValue { get; set; }

        public float SingleValue { get; set; }

        public double DoubleValue { get; set; }

        public Pnt2d PointValue { get; set; }

        public Guid GuidValue { get; set; }

        public string? StringValue { get; set; }
    }

    /// <summary>
    /// `Offset` is the position of the marker byte; `EnumerateRecordHeaders` sets `PayloadOffset`
    /// to `Offset + 9`.
    /// </summary>
    private readonly record struct OrzxRecordHeader(int Offset, uint Key, OrzxValueType Type, int PayloadOffset);

    private readonly record struct OrzxGeometry(int Offset, int EndOffset, string Name, List<CurvePath> Paths);

    private readonly partial record struct OrzxBezierSegment;
}
