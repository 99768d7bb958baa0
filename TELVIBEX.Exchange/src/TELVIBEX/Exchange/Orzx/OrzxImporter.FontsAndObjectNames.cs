/*
 * Reads font, barcode, pen and object-kind details out of ORZX records, which are keyed values at
 * byte offsets inside `_data`. A named object's body runs from its name record's offset to the
 * next name record's offset, or to the end of `_data` for the last one. Most lookups here slice
 * records by that rule and then take the first record with a given key and value type. Font and
 * pen lookups that find nothing inside the object fall back to fixed-size windows of records just
 * before it. The name predicates sort objects by substrings of their names, and the two extractors
 * yield hexagon outlines and structured point-list geometry per named object.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using TELVIBEX.Core.Shapes;
using static TELVIBEX.Core.Shapes.Boolean2DTool;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Occt;

namespace TELVIBEX.Exchange.Orzx;

internal sealed partial class OrzxImporter
{
    private string? FindFollowingTextContent(List<OrzxRecord> records, List<OrzxRecord> nameRecords, int offset)
    {
        // A null result means no text-named record follows `offset`, so there is no content to
        // look for.
        OrzxRecord? followingTextName = FindFollowingTextName(nameRecords, offset);
        if (followingTextName == null)
        {
            return null;
        }

        // The slice ends at the first name record in list order past the text name (the next one
        // when `nameRecords` is in offset order), so content from a later object is not picked up.
        int end = nameRecords.FirstOrDefault(r => r.Offset > followingTextName.Offset)?.Offset ?? _data.Length;
        return records.Where(r => r.Offset >= followingTextName.Offset && r.Offset < end)
            .FirstOrDefault(r => r.Key == TextContentKey && r.Type == OrzxValueType.String)
            ?.StringValue;
    }

    private string ResolveCodeBodyName(List<OrzxRecord> records, List<OrzxRecord> nameRecords, OrzxRecord owner)
    {
        // An owner that is itself text-named and has non-blank content of its own keeps its name;
        // otherwise the name of the next text object is used, falling back to the owner's name
        // when there is none.
        if (IsTextObjectName(owner.StringValue) && !string.IsNullOrWhiteSpace(FindOwnTextContent(records, nameRecords, owner.Offset)))
        {
            return owner.StringValue;
        }

        return FindFollowingTextName(nameRecords, owner.Offset)?.StringValue ?? owner.StringValue;
    }

    /// <summary>
    /// Sets font fields on `shape` from the font-name record and changes nothing when no font name
    /// is found or the name matches neither branch below.
    /// </summary>
    private void ApplyFont(List<OrzxRecord> allRecords, List<OrzxRecord> objectRecords, int objectOffset, Text shape)
    {
        var chineseFontName = objectRecords
            .FirstOrDefault(r => r.Key == FontNameKey && r.Type == OrzxValueType.String)?.StringValue;
        if (chineseFontName is null)
        {
            // Fallback for objects with no font name of their own: only records strictly between
            // 2500 below `objectOffset` and `objectOffset` count, and `LastOrDefault` takes the
            // latest of them in list order. For example, with `objectOffset` = 10000, a font
            // record at 7600 qualifies but one at 7500 does not.
            chineseFontName = allRecords
                .Where(r => r.Offset < objectOffset && r.Offset > objectOffset - 2500)
                .LastOrDefault(r => r.Key == FontNameKey && r.Type == OrzxValueType.String)?.StringValue;
        }

        var chineseNameCandidate = chineseFontName;

        if (!string.IsNullOrWhiteSpace(chineseNameCandidate))
        {
            // The Arial test runs first, so a name containing both "Arial" and "CADSLDXJ" takes
            // this branch.
            if (chineseNameCandidate.Contains("Arial", StringComparison.OrdinalIgnoreCase))
            {
                shape.FontPath = ResolveDefaultFontPath();
                // The dot-matrix type needs an Int32 record with this key and value 1 inside the
                // object's own records; any other value, or no record, gives the double-line TTF
                // type.
                shape.FontType = objectRecords.Any(r => r.Key == 0x6541C8D3 && r.Type == OrzxValueType.Int32 && r.IntValue == 1) ? TextFontType.DotMatrix : TextFontType.DoubleLine_TTF;
                if (shape.FontType == TextFontType.DotMatrix)
                {
                    shape.DotMatrixFontPath = ResolveDotMatrixFontPath();
                }
            }
            else if (chineseNameCandidate.Contains("CADSLDXJ", StringComparison.OrdinalIgnoreCase))
            {
                // CADSLDXJ.SHX = 汉字和字母都是 SHX 字体
                shape.FontType = TextFontType.OneFont;
                // The two SHX paths may each come back empty if no candidate file exists, while
                // the font type is still set to OneFont.
                shape.CnFontPath = ResolveShxFontPath(Path.Combine("CnFonts", "CADSLDXJ.SHX"));
                shape.EnFontPath = ResolveShxFontPath(Path.Combine("EnFonts", "ISO3098B.SHX"));
            }
        }
    }

    private static string ResolveShxFontPath(string relativePath)
    {
        var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        // Candidates are probed in this order, two relative to the application base directory and
        // two relative to the current working directory, so an earlier match wins even when a
        // later one also exists.
        var candidates = new[]
        {
            Path.GetFullPath(Path.Combine(baseDirectory, "..", "..", "Source", "TELVIBEX.Resources", relativePath)),
            Path.Combine(baseDirectory, "Resources", relativePath),
            Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "cad3D", "Source", "TELVIBEX.Resources", relativePath)),
            Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "Source", "TELVIBEX.Resources", relativePath))
        };

        // An empty string, not null, means no candidate file exists, and callers receive it as the
        // font path.
        return candidates.FirstOrDefault(File.Exists) ?? string.Empty;
    }

    private static string ResolveDotMatrixFontPath()
    {
        var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        // The same file name is probed under five roots in order; the first existing path is
        // returned, else an empty string.
        var candidates = new[]
        {
            Path.Combine(baseDirectory, "FONT", "Xd5X7.dmf"),
            Path.Combine(baseDirectory, "Resources", "FONT", "Xd5X7.dmf"),
            Path.GetFullPath(Path.Combine(baseDirectory, "..", "..", "Source", "TELVIBEX.Resources", "FONT", "Xd5X7.dmf")),
            Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "cad3D", "Source", "TELVIBEX.Resources", "FONT", "Xd5X7.dmf")),
            Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "Source", "TELVIBEX.Resources", "FONT", "Xd5X7.dmf"))
        };

        return candidates.FirstOrDefault(File.Exists) ?? string.Empty;
    }

    private BarcodeFormat ResolveBarcodeFormat(List<OrzxRecord> records)
    {
        // Only the first font-name record in `records` is checked, so a caller passing a wider
        // range than one object's body may get another object's font.
        var fontName = records.FirstOrDefault(r => r.Key == FontNameKey && r.Type == OrzxValueType.String)?.StringValue;
        if (fontName?.Contains("Code 93", StringComparison.OrdinalIgnoreCase) == true)
        {
            return BarcodeFormat.CODE_93;
        }

        if (fontName?.Contains("Code 39", StringComparison.OrdinalIgnoreCase) == true)
        {
            return BarcodeFormat.CODE_39;
        }

        if (fontName?.Contains("Code 128", StringComparison.OrdinalIgnoreCase) == true)
        {
            return BarcodeFormat.CODE_128;
        }

        // Both a null font name and a name matching none of the three formats fall back to Code
        // 128.
        return BarcodeFormat.CODE_128;
    }

    /// <summary>
    /// 判断英文字体名是否属于条形码格式字体。
    /// </summary>
    private static bool IsBarcodeFontName(string? fontName)
    {
        // Uses the same three substrings as `ResolveBarcodeFormat`, so a name accepted here always
        // maps to a named format there rather than to the fallback.
        return fontName?.Contains("Code 93", StringComparison.OrdinalIgnoreCase) == true ||
               fontName?.Contains("Code 39", StringComparison.OrdinalIgnoreCase) == true ||
               fontName?.Contains("Code 128", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// 判断对象名称是否可作为条形码对象。
    /// </summary>
    private static bool IsBarcodeObjectName(string? name)
    {
        return name?.Contains("条形码", StringComparison.OrdinalIgnoreCase) == true ||
               name?.Contains("Barcode", StringComparison.OrdinalIgnoreCase) == true;
    }

    private static string ResolveDefaultFontPath()
    {
        // Returns the first of these fixed Windows font paths that exists, or an empty string when
        // neither does.
        var candidates = new[]
        {
            @"C:\Windows\Fonts\arial.ttf",
            @"C:\Windows\Fonts\msyh.ttc"
        };

        return candidates.FirstOrDefault(File.Exists) ?? string.Empty;
    }

    private static bool IsRectangleObjectName(string? name)
    {
        return name?.Contains("矩形", StringComparison.OrdinalIgnoreCase) == true;
    }

    private static bool IsCircleObjectName(string? name)
    {
        return name?.Contains("圆", StringComparison.OrdinalIgnoreCase) == true ||
               name?.Contains("弧", StringComparison.OrdinalIgnoreCase) == true;
    }

    private static bool IsPolygonObjectName(string? name)
    {
        return name?.Contains("多边形", StringComparison.OrdinalIgnoreCase) == true;
    }

    private static bool IsCurveObjectName(string? name)
    {
        return name?.Contains("曲线", StringComparison.OrdinalIgnoreCase) == true;
    }

    private static bool IsSpiralObjectName(string? name)
    {
        return name?.Contains("螺旋", StringComparison.OrdinalIgnoreCase) == true;
    }

    private static bool IsTextObjectName(string? name)
    {
        return name?.StartsWith("文本", StringComparison.OrdinalIgnoreCase) == true;
    }

    private static bool IsImageObjectName(string? name)
    {
        // Known observed ORZX object-name extensions for bitmap assets. Do not infer arbitrary images from binary bytes.
        var extension = Path.GetExtension(name ?? "");
        return extension.Equals(".png", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".bmp", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".gif", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".tif", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".tiff", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsDelayTimerObjectName(string? name)
    {
        return name?.Contains("延时器", StringComparison.OrdinalIgnoreCase) == true;
    }

    private static bool IsInputPortObjectName(string? name)
    {
        return name?.Contains("输入端口", StringComparison.OrdinalIgnoreCase) == true;
    }

    private static bool IsOutputPortObjectName(string? name)
    {
        return name?.Contains("输出端口", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Returns true for a fill-named object whose body carries a font-name string record and that
    /// either has a text-named object starting within 20000 bytes after it, or holds at least two
    /// point lists. Offsets already claimed as barcode or QR code names are rejected first.
    /// </summary>
    private bool IsTextHelperFillObject(List<OrzxRecord> records, List<OrzxRecord> nameRecords, int nameOffset, HashSet<int> barcodeNameOffsets, HashSet<int> qrCodeNameOffsets)
    {
        if (nameOffset < 0 || barcodeNameOffsets.Contains(nameOffset) || qrCodeNameOffsets.Contains(nameOffset))
        {
            return false;
        }

        var nameRecord = nameRecords.FirstOrDefault(r => r.Offset == nameOffset);
        if (nameRecord is null || !IsFillObjectName(nameRecord.StringValue))
        {
            return false;
        }

        // The body ends at the next name record's offset, the same slicing rule used throughout
        // this file.
        int end = nameRecords.FirstOrDefault(r => r.Offset > nameOffset)?.Offset ?? _data.Length;
        var body = records.Where(r => r.Offset >= nameOffset && r.Offset < end).ToList();
        if (!body.Any(r => r.Key == FontNameKey && r.Type == OrzxValueType.String))
        {
            return false;
        }

        var nextNonFill = nameRecords.FirstOrDefault(r => r.Offset > nameOffset && IsTextObjectName(r.StringValue));
        // Only the first text-named record after `nameOffset` in list order is measured. With
        // `nameOffset` = 5000 and that record at 24000, the gap is 19000, below 20000, so the
        // method returns true.
        if (nextNonFill is not null && nextNonFill.Offset - nameOffset < 20000)
        {
            return true;
        }

        int pointLists = body.Count(r => r.Type == OrzxValueType.PointList);
        return pointLists >= 2;
    }

    private static bool IsFillObjectName(string? name)
    {
        return name?.StartsWith("填充", StringComparison.OrdinalIgnoreCase) == true;
    }

    private static CompositeObjectKind? GetCompositeObjectKind(string? name)
    {
        // Group names are tested before combine names, so a name matching both yields `Group`; a
        // null or unmatched name yields null.
        if (IsGroupContainerName(name))
        {
            return CompositeObjectKind.Group;
        }

        if (IsCombineContainerName(name))
        {
            return CompositeObjectKind.Combine;
        }

        return null;
    }

    private static bool IsGroupContainerName(string? name)
    {
        return name?.Contains("群组", StringComparison.OrdinalIgnoreCase) == true ||
               name?.Contains("Group", StringComparison.OrdinalIgnoreCase) == true;
    }

    private static bool IsCombineContainerName(string? name)
    {
        return name?.Contains("组合", StringComparison.OrdinalIgnoreCase) == true ||
               name?.Contains("Combine", StringComparison.OrdinalIgnoreCase) == true;
    }

    private static bool IsTrueTypeGlyphName(string? name)
    {
        // Accepts exactly one UTF-16 character that is neither a control nor a whitespace
        // character.
        return !string.IsNullOrEmpty(name) && name.Length == 1 && !char.IsControl(name[0]) && !char.IsWhiteSpace(name[0]);
    }
    private IEnumerable<OrzxGeometry> ExtractParametricPolygons(List<OrzxRecord> records, List<OrzxRecord> nameRecords)
    {
        // Every name record whose name contains the substring is taken, whatever else the name
        // holds.
        var polygonNames = nameRecords.Where(r => r.StringValue?.Contains("多边形", StringComparison.OrdinalIgnoreCase) == true).ToList();

        foreach (var nameRecord in polygonNames)
        {
            int end = nameRecords.FirstOrDefault(r => r.Offset > nameRecord.Offset)?.Offset ?? _data.Length;
            var block = records.Where(r => r.Offset >= nameRecord.Offset && r.Offset < end).ToList();
            var center = block.FirstOrDefault(r => r.Key == PolygonCenterKey && r.Type == OrzxValueType.Point);
            double radiusX = block.FirstOrDefault(r => r.Key == PolygonRadiusXKey && r.Type == OrzxValueType.Double)?.DoubleValue ?? 0;
            double radiusY = block.FirstOrDefault(r => r.Key == PolygonRadiusYKey && r.Type == OrzxValueType.Double)?.DoubleValue ?? 0;
            // Objects with no center point, or with a missing or non-positive radius on either
            // axis, are skipped and yield nothing.
            if (center is null || radiusX <= 0 || radiusY <= 0) continue;

            var c = center.PointValue;
            var pts = new List<Pnt2d>();
            for (int i = 0; i < 6; i++)
            {
                // Vertices start at π/6 (30°) and step by 60°. With center (10, 0), `radiusX` 2
                // and `radiusY` 2, the first vertex is (10 + 2·cos30°, 2·sin30°) ≈ (11.732, 1).
                double angle = Math.PI / 6 + i * Math.PI * 2 / 6;
                pts.Add(new Pnt2d(c.X + radiusX * Math.Cos(angle), c.Y + radiusY * Math.Sin(angle)));
            }
            // Repeating the first vertex closes the outline, so the list holds seven points.
            pts.Add(pts[0]);

            var paths = new List<CurvePath>();
            AddPath(paths, pts);
            // `AddPath` may leave `paths` empty, in which case the object yields nothing.
            if (paths.Count > 0) yield return new OrzxGeometry(nameRecord.Offset, end, nameRecord.StringValue, paths);
        }
    }
    private int GetPenNumber(IEnumerable<OrzxRecord> records)
    {
        var pen = records.FirstOrDefault(r => r.Key == PenKey && r.Type == OrzxValueType.Int32);
        // A negative pen value is clamped to 0, and 0 is also returned when no pen record exists.
        return pen is null ? 0 : Math.Max(0, pen.IntValue);
    }

    /// <summary>
    /// Looks for the spiral pen in three stages and returns the first hit, with negatives clamped
    /// to 0.
    /// </summary>
    private int GetSpiralPenNumber(List<OrzxRecord> allRecords, List<OrzxRecord> objectRecords, int geometryOffset, int nameOffset)
    {
        // Stage one: the spiral-pen record with the highest offset below `geometryOffset`,
        // searching at most 4096 bytes back.
        var penBeforeGeometry = allRecords
            .Where(r => r.Offset < geometryOffset && geometryOffset - r.Offset <= 4096)
            .Where(r => r.Key == SpiralPenKey && r.Type == OrzxValueType.Int32)
            .OrderByDescending(r => r.Offset)
            .FirstOrDefault();
        if (penBeforeGeometry is not null)
        {
            return Math.Max(0, penBeforeGeometry.IntValue);
        }

        // Stage two: among the object's own spiral-pen records, the one nearest `geometryOffset`
        // in either direction.
        var samePatternInObject = objectRecords
            .Where(r => r.Key == SpiralPenKey && r.Type == OrzxValueType.Int32)
            .OrderBy(r => Math.Abs(r.Offset - geometryOffset))
            .FirstOrDefault();
        if (samePatternInObject is not null)
        {
            return Math.Max(0, samePatternInObject.IntValue);
        }

        // Stage three uses the general pen key, not the spiral one, on up to 64 records below
        // `nameOffset`, taken from the end of the filtered list.
        return GetPenNumber(allRecords.Where(r => r.Offset < nameOffset).Reverse().Take(64));
    }

    private IEnumerable<OrzxGeometry> ExtractStructuredPointLists(List<OrzxRecord> records, List<OrzxRecord> nameRecords)
    {
        foreach (var nameRecord in nameRecords)
        {
            var nextName = nameRecords.FirstOrDefault(r => r.Offset > nameRecord.Offset);
            int end = nextName?.Offset ?? _data.Length;
            // Point-list records with no paths, or whose paths are zero-sized, are dropped before
            // any other check.
            var rawParts = ExtractPointListRecordsInRange(nameRecord.Offset, end)
                .Where(r => r.Paths.Count > 0 && !IsZeroSized(r.Paths))
                .ToList();
            if (rawParts.Count == 0)
            {
                continue;
            }

            // When more than one part remains and the last one matches `IsCachedRectanglePreview`
            // for the next named object, that trailing part is dropped. A lone part is kept even
            // if it would match.
            if (rawParts.Count > 1 && nextName is not null && IsCachedRectanglePreview(rawParts[^1].Paths, nextName, records, nameRecords))
            {
                rawParts.RemoveAt(rawParts.Count - 1);
            }

            if (rawParts.Count == 0)
            {
                continue;
            }

            var paths = rawParts.SelectMany(r => r.Paths).ToList();

            // The geometry starts at the first kept point list rather than at the name record, and
            // ends where the next name begins.
            yield return new OrzxGeometry(
                rawParts[0].Offset,
                end,
                nameRecord.StringValue,
                paths);
        }
    }
}
