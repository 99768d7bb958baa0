/*
 * Parses plain text holding one X/Y pair per line into a point array and writes it back in a
 * canonical form. Text after '#' or '//' is dropped, blank lines are skipped, and an optional "X
 * Y" header is allowed before the first point. Any malformed line throws a FormatException
 * carrying its 1-based line number. More than 10000 points, or no points at all, also throws.
 * ReadFile parses a file into the canonical text, and ResolvePath resolves relative file paths
 * against the document's folder.
 */
using System.Globalization;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.Shapes;

internal static class CustomArrayCoordinates
{
    internal static (double X, double Y)[] Parse(string? text)
    {
        // Null is read as empty text, so it ends in the CoordinatesEmpty error.
        using var reader = new StringReader(text ?? "");
        return Parse(reader);
    }

    private static (double X, double Y)[] Parse(TextReader reader)
    {
        var points = new List<(double X, double Y)>();
        string? raw;
        var line = 0;
        while ((raw = reader.ReadLine()) != null)
        {
            line++;
            var c = raw.IndexOf('#');
            var slash = raw.IndexOf("//", StringComparison.Ordinal);
            // Whichever marker comes first starts the comment. For "1 2 // a # b" the cut is at
            // "//".
            if (slash >= 0 && (c < 0 || slash < c)) c = slash;
            if (c >= 0) raw = raw[..c];
            // The byte order mark is removed after the whitespace trim, so a BOM left at the start
            // of the text is also dropped.
            raw = raw.Trim().TrimStart('\uFEFF');
            if (raw.Length == 0) continue;
            // Example: "1.5, 2" splits into ["1.5", "2"]. Because ',' is a separator, decimals
            // must use '.'.
            var p = raw.Split([' ', '\t', ',', ';'], StringSplitOptions.RemoveEmptyEntries);
            // The header is skipped only before the first point. Later on, the same line fails to
            // parse.
            if (points.Count == 0 && p.Length == 2 && p[0].Equals("X", StringComparison.OrdinalIgnoreCase) &&
                p[1].Equals("Y", StringComparison.OrdinalIgnoreCase)) continue;
            // Invariant culture is used and NaN and infinities are rejected. Lines with one value
            // or more than two values fail.
            if (p.Length != 2 || !double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ||
                !double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) ||
                !double.IsFinite(x) || !double.IsFinite(y))
                throw new FormatException(string.Format(ObjectArrayText.T("CoordinateLineError"), line));
            // The check runs before the add, so exactly 10000 points are accepted and the 10001st
            // throws.
            if (points.Count == 10000) throw new FormatException(ObjectArrayText.T("TooMany"));
            points.Add((x, y));
        }
        if (points.Count == 0) throw new FormatException(ObjectArrayText.T("CoordinatesEmpty"));
        return [.. points];
    }

    internal static string Canonical(IEnumerable<(double X, double Y)> points)
        => string.Join("\n", points.Select(p =>
            p.X.ToString("R", CultureInfo.InvariantCulture) + " " + p.Y.ToString("R", CultureInfo.InvariantCulture)));

    internal static string ReadFile(string path)
    {
        using var reader = new StreamReader(path, detectEncodingFromByteOrderMarks: true);
        return Canonical(Parse(reader));
    }

    internal static string ResolvePath(string? path, string? documentPath)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new IOException(ObjectArrayText.T("ChooseCoordinateFile"));
        if (Path.IsPathRooted(path)) return Path.GetFullPath(path);
        if (string.IsNullOrWhiteSpace(documentPath)) throw new IOException(ObjectArrayText.T("CoordinateAbsolutePath"));
        // A relative path is combined with the folder of the document's full path. A document with
        // no path throws instead.
        return Path.GetFullPath(path, Path.GetDirectoryName(Path.GetFullPath(documentPath))!);
    }
}
