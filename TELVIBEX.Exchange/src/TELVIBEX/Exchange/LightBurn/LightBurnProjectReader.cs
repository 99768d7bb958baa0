/*
 * Parses the project XML in two passes: cut settings first fill the result's pen table, then the
 * top-level shapes become bodies, with groups read recursively under the accumulated transform.
 * Geometry is built in final coordinates by sending every local point through the combined
 * transform, so bodies get no separate placement. Numbers are parsed with the invariant culture,
 * and a value that fails to parse falls back to a default or leaves the pen field unchanged
 * instead of failing the read. Malformed vertex and primitive entries are skipped one at a time,
 * and a shape left with no segments yields no body.
 */
using System.Globalization;
using System.Xml.Linq;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using static TELVIBEX.Core.Shapes.Boolean2DTool;

namespace TELVIBEX.Exchange.LightBurn;

/// <summary>
/// Reads a LightBurn project (XML): the cut settings become pens, the Rect, Ellipse and Path
/// shapes become path bodies on the pen of their cut index, groups become group bodies. Each
/// shape's XForm (a b c d e f: x' = a x + c y + e, y' = b x + d y + f) places it. Other shape
/// types are left out with a warning.
/// The layout follows the format's public description: no file of this project shows it.
/// </summary>
internal static class LightBurnProjectReader
{
    /// <summary>
    /// The distance of a cubic Bezier's control points from the ends for a quarter circle of
    /// radius 1.
    /// </summary>
    private const double Kappa = 0.5522847498307936;

    /// <summary>
    /// XDocument.Load throws on malformed XML; a missing root or a root of another name throws
    /// InvalidDataException.
    /// </summary>
    public static LightBurnImportResult Read(Stream stream)
    {
        var document = XDocument.Load(stream);
        var root = document.Root ?? throw new InvalidDataException("The LightBurn project is empty.");
        if (root.Name.LocalName != "LightBurnProject")
            throw new InvalidDataException("The file is not a LightBurn project.");

        var result = new LightBurnImportResult();
        // Settings are read before any shape, so pens named here exist before shapes refer to
        // them.
        foreach (var setting in root.Elements().Where(e => e.Name.LocalName is "CutSetting" or "CutSetting_Img"))
            _ReadCutSetting(setting, result);
        // Only direct children of the root are read here; nested shapes are reached through the
        // Group branch of _ReadShape.
        foreach (var shape in root.Elements("Shape"))
        {
            // With Identity as the parent, a top-level shape's transform is its own XForm.
            var body = _ReadShape(shape, Identity, result);
            if (body != null)
                result.Bodies.Add(body);
        }
        return result;
    }

    /// <summary>
    /// a=1, b=0, c=0, d=1, e=0, f=0; also returned by _XForm for a missing or bad XForm, and no
    /// shown code writes into it.
    /// </summary>
    private static readonly double[] Identity = [1, 0, 0, 1, 0, 0];

    /// <summary>
    /// A setting without index is skipped; the index is rounded, so "2.6" gives pen 3. Several
    /// settings with one index merge into one pen, and each overwrites only the fields it gives.
    /// </summary>
    private static void _ReadCutSetting(XElement setting, LightBurnImportResult result)
    {
        var index = _Int(setting, "index");
        if (!index.HasValue)
            return;
        var pen = result.GetOrCreatePen(index.Value);
        pen.Name = _Value(setting, "name") ?? pen.Name;
        pen.SpeedMmPerSecond = _Double(setting, "speed") ?? pen.SpeedMmPerSecond;
        pen.MinPowerPercent = _Double(setting, "minPower") ?? pen.MinPowerPercent;
        pen.MaxPowerPercent = _Double(setting, "maxPower") ?? pen.MaxPowerPercent;
        pen.Passes = _Int(setting, "numPasses") ?? pen.Passes;
        // The project keeps the frequency in Hz.
        if (_Double(setting, "frequency") is { } frequency)
            pen.FrequencyKhz = frequency / 1000.0;
        // Scan (and offset fill) settings fill, Cut settings trace the outline; Scan+Cut does both.
        var type = setting.Attribute("type")?.Value;
        // Without a type attribute both flags keep the pen's current values.
        if (type != null)
        {
            // "Scan+Cut" enables both fill and outline, "Cut" gives outline without fill, and a
            // CutSetting_Img element fills whenever it has a type.
            pen.FillEnabled = type.Contains("Scan", StringComparison.OrdinalIgnoreCase) || type.Contains("Fill", StringComparison.OrdinalIgnoreCase)
                || setting.Name.LocalName == "CutSetting_Img";
            pen.OutlineEnabled = type.Contains("Cut", StringComparison.OrdinalIgnoreCase);
        }
        pen.HatchSpacingMm = _Double(setting, "interval") ?? pen.HatchSpacingMm;
        pen.HatchAngleDegrees = _Double(setting, "angle") ?? pen.HatchAngleDegrees;
        // Any nonzero value turns cross hatching on, and 0 turns it off.
        if (_Int(setting, "crossHatch") is { } crossHatch)
            pen.CrossHatch = crossHatch != 0;
    }

    /// <summary>
    /// The shape's own XForm is applied first, then the parent's. A missing CutIndex gives pen 0,
    /// and the cast truncates, so 2.7 gives 2.
    /// </summary>
    private static Body? _ReadShape(XElement shape, double[] parent, LightBurnImportResult result)
    {
        var transform = _Multiply(parent, _XForm(shape));
        var type = shape.Attribute("Type")?.Value ?? "";
        int pen = (int)(_Attribute(shape, "CutIndex") ?? 0);
        // Null both for groups and for unknown types; groups are handled before the null check.
        List<CurvePath>? paths = type switch
        {
            "Rect" => [_Rect(_Attribute(shape, "W") ?? 0, _Attribute(shape, "H") ?? 0, _Attribute(shape, "Cr") ?? 0, transform)],
            "Ellipse" => [_Ellipse(_Attribute(shape, "Rx") ?? 0, _Attribute(shape, "Ry") ?? 0, transform)],
            "Path" => _Path(shape, transform),
            _ => null,
        };
        // Children are read under this group's transform. A group left with no children yields no
        // body rather than an empty group.
        if (type == "Group")
        {
            var children = (shape.Element("Children")?.Elements("Shape") ?? [])
                .Select(child => _ReadShape(child, transform, result))
                .Where(child => child != null)
                .Cast<Body>()
                .ToList();
            if (children.Count == 0)
                return null;
            var placeholder = Body.CreateForImport(new Group2D());
            var group = Group2D.Create(children, placeholder);
            var groupBody = Body.CreateForImport(group, "Group");
            // Children are shifted by the placeholder position that Group2D.Create assigned.
            foreach (var child in group.Children)
            {
                child.OffsetX += placeholder.Position.X;
                child.OffsetY += placeholder.Position.Y;
            }
            group.UpdateChildBodies(groupBody);
            // The group takes the pen of its first kept child in document order.
            groupBody.PenNumber = children[0].PenNumber;
            return groupBody;
        }
        // Reached only by types other than Rect, Ellipse, Path and Group, including a missing
        // Type, which is reported as ''.
        if (paths == null)
        {
            result.AddWarning($"Shape type '{type}' is not supported and was skipped.");
            return null;
        }
        // If no path with segments remains, the shape yields no body and creates no pen.
        paths = paths.Where(path => path.Segments.Count > 0).ToList();
        if (paths.Count == 0)
            return null;
        // Creates a pen for any used index even without a cut setting, using the unclamped index;
        // CutIndex 300 makes pen 300 while the body gets 255.
        result.GetOrCreatePen(pen);
        var body = Body.CreateForImport(new PathCurve { BakedCurvePaths = SerializePaths(paths) }, type);
        body.PenNumber = Math.Clamp(pen, 0, 255);
        return body;
    }

    /// <summary>
    /// A rectangle of W × H centred on the origin, its corners rounded by radius Cr.
    /// </summary>
    private static CurvePath _Rect(double width, double height, double cornerRadius, double[] t)
    {
        // Half extents. The radius is clamped to the smaller half: W=10, H=4, Cr=5 gives r=2, and
        // the vertical sides shrink to zero length.
        double x = width / 2, y = height / 2;
        double r = Math.Clamp(cornerRadius, 0, Math.Min(x, y));
        var path = new CurvePath { IsClosed = true };
        // A negative or missing Cr clamps to 0 and gives a plain four-line rectangle.
        if (r <= 1e-9)
        {
            // Bottom-left, bottom-right, top-right, top-left: counter-clockwise in local
            // coordinates, and reversed by a mirroring transform.
            Pnt2d[] corners = [TransformPoint(t, -x, -y), TransformPoint(t, x, -y), TransformPoint(t, x, y), TransformPoint(t, -x, y)];
            for (int i = 0; i < 4; i++)
                path.Segments.Add(new LineSegment(corners[i], corners[(i + 1) % 4]));
            return path;
        }
        double k = r * Kappa;
        // Counter-clockwise from the bottom edge; each corner is a quarter circle as a Bezier.
        path.Segments.Add(new LineSegment(TransformPoint(t, -x + r, -y), TransformPoint(t, x - r, -y)));
        // Leaves (x-r, -y) along +x and reaches (x, -y+r) along +y, so the corner joins both
        // straight edges tangentially.
        path.Segments.Add(new Bezier3Segment(TransformPoint(t, x - r, -y), TransformPoint(t, x - r + k, -y), TransformPoint(t, x, -y + r - k), TransformPoint(t, x, -y + r)));
        path.Segments.Add(new LineSegment(TransformPoint(t, x, -y + r), TransformPoint(t, x, y - r)));
        path.Segments.Add(new Bezier3Segment(TransformPoint(t, x, y - r), TransformPoint(t, x, y - r + k), TransformPoint(t, x - r + k, y), TransformPoint(t, x - r, y)));
        path.Segments.Add(new LineSegment(TransformPoint(t, x - r, y), TransformPoint(t, -x + r, y)));
        path.Segments.Add(new Bezier3Segment(TransformPoint(t, -x + r, y), TransformPoint(t, -x + r - k, y), TransformPoint(t, -x, y - r + k), TransformPoint(t, -x, y - r)));
        path.Segments.Add(new LineSegment(TransformPoint(t, -x, y - r), TransformPoint(t, -x, -y + r)));
        path.Segments.Add(new Bezier3Segment(TransformPoint(t, -x, -y + r), TransformPoint(t, -x, -y + r - k), TransformPoint(t, -x + r - k, -y), TransformPoint(t, -x + r, -y)));
        return path;
    }

    /// <summary>
    /// The ellipse of radii Rx, Ry about the origin as four Bezier quarters.
    /// </summary>
    private static CurvePath _Ellipse(double rx, double ry, double[] t)
    {
        // A missing Rx or Ry becomes 0, so the ellipse collapses into a line or a point but still
        // has four segments and gives a body.
        var path = new CurvePath { IsClosed = true };
        double kx = rx * Kappa, ky = ry * Kappa;
        // Quarters run counter-clockwise, starting and ending at (rx, 0).
        path.Segments.Add(new Bezier3Segment(TransformPoint(t, rx, 0), TransformPoint(t, rx, ky), TransformPoint(t, kx, ry), TransformPoint(t, 0, ry)));
        path.Segments.Add(new Bezier3Segment(TransformPoint(t, 0, ry), TransformPoint(t, -kx, ry), TransformPoint(t, -rx, ky), TransformPoint(t, -rx, 0)));
        path.Segments.Add(new Bezier3Segment(TransformPoint(t, -rx, 0), TransformPoint(t, -rx, -ky), TransformPoint(t, -kx, -ry), TransformPoint(t, 0, -ry)));
        path.Segments.Add(new Bezier3Segment(TransformPoint(t, 0, -ry), TransformPoint(t, kx, -ry), TransformPoint(t, rx, -ky), TransformPoint(t, rx, 0)));
        return path;
    }

    /// <summary>
    /// VertList holds the vertices ("V x y", then optional control points "c0x", "c0y", "c1x",
    /// "c1y"); PrimList the primitives between them ("L a b" line, "B a b" Bezier from a's c0 to
    /// b's c1), or "LineClosed" for lines through all vertices closed at the end. Primitives
    /// that continue from the previous one's end stay in one path.
    /// </summary>
    private static List<CurvePath> _Path(XElement shape, double[] t)
    {
        var vertices = _Vertices(shape.Element("VertList")?.Value ?? "");
        var primitives = (shape.Element("PrimList")?.Value ?? "").Trim();
        var paths = new List<CurvePath>();
        // With fewer than two parsed vertices the list stays empty, and _ReadShape then drops the
        // shape.
        if (vertices.Count < 2)
            return paths;
        // Lines follow vertex order and wrap to the first vertex; two vertices give a segment
        // there and back.
        if (primitives.Length == 0 || primitives.StartsWith("LineClosed", StringComparison.Ordinal))
        {
            var closed = new CurvePath { IsClosed = true };
            for (int i = 0; i < vertices.Count; i++)
                closed.Segments.Add(new LineSegment(TransformPoint(t, vertices[i].Point), TransformPoint(t, vertices[(i + 1) % vertices.Count].Point)));
            paths.Add(closed);
            return paths;
        }

        // first is the start vertex of the current path; last is the end vertex of the previous
        // kept primitive.
        CurvePath? current = null;
        int last = -1, first = -1;
        foreach (var (kind, a, b) in _Primitives(primitives))
        {
            // A skipped primitive leaves last unchanged, so a following primitive that starts at
            // last still continues the same path.
            if (a < 0 || b < 0 || a >= vertices.Count || b >= vertices.Count)
                continue;
            // "L0 1L1 2L2 0" makes one path that ends where it began; "L0 1L2 3" makes two open
            // paths.
            if (current == null || a != last)
            {
                _Close(current, first, last);
                current = new CurvePath();
                paths.Add(current);
                first = a;
            }
            var va = vertices[a];
            var vb = vertices[b];
            // A missing control point falls back to the vertex itself, which pulls the curve
            // toward its chord.
            if (kind == 'B')
                current.Segments.Add(new Bezier3Segment(TransformPoint(t, va.Point), TransformPoint(t, va.C0 ?? va.Point), TransformPoint(t, vb.C1 ?? vb.Point), TransformPoint(t, vb.Point)));
            else
                current.Segments.Add(new LineSegment(TransformPoint(t, va.Point), TransformPoint(t, vb.Point)));
            last = b;
        }
        _Close(current, first, last);
        return paths;

        // A path is closed only when its chain ends at the vertex it started from.
        static void _Close(CurvePath? path, int first, int last)
        {
            if (path != null && first >= 0 && first == last)
                path.IsClosed = true;
        }
    }

    /// <summary>
    /// "V1 2c0x3c0y4V5 6" gives (1,2) with C0 (3,4), then (5,6) with no control points.
    /// </summary>
    private static List<(Pnt2d Point, Pnt2d? C0, Pnt2d? C1)> _Vertices(string text)
    {
        var vertices = new List<(Pnt2d Point, Pnt2d? C0, Pnt2d? C1)>();
        foreach (var item in text.Split('V', StringSplitOptions.RemoveEmptyEntries))
        {
            // "x y" then tagged control coordinates such as "c0x1.5c0y2c1x3c1y4".
            int tag = item.IndexOf('c');
            var head = (tag < 0 ? item : item[..tag]).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (head.Length < 2 || !_TryParse(head[0], out double x) || !_TryParse(head[1], out double y))
                continue;
            double? c0x = null, c0y = null, c1x = null, c1y = null;
            if (tag >= 0)
            {
                foreach (var part in item[tag..].Split('c', StringSplitOptions.RemoveEmptyEntries))
                {
                    // Each part is a two-character tag such as "0x" followed by its number; short
                    // parts, unparsable numbers and unknown tags are ignored.
                    if (part.Length < 3 || !_TryParse(part[2..], out double value))
                        continue;
                    switch (part[..2])
                    {
                        case "0x": c0x = value; break;
                        case "0y": c0y = value; break;
                        case "1x": c1x = value; break;
                        case "1y": c1y = value; break;
                    }
                }
            }
            // A control point is kept only when both its x and y were read.
            vertices.Add((new Pnt2d(x, y),
                c0x.HasValue && c0y.HasValue ? new Pnt2d(c0x.Value, c0y.Value) : null,
                c1x.HasValue && c1y.HasValue ? new Pnt2d(c1x.Value, c1y.Value) : null));
        }
        return vertices;
    }

    /// <summary>
    /// "L0 1B1 2" yields ('L',0,1) and ('B',1,2). Other letters are stepped over one character at a
    /// time, numbers beyond the first two are ignored, and negative indices pass through to the
    /// range check in _Path.
    /// </summary>
    private static IEnumerable<(char Kind, int A, int B)> _Primitives(string text)
    {
        int i = 0;
        while (i < text.Length)
        {
            char kind = text[i];
            if (kind is not ('L' or 'B'))
            {
                i++;
                continue;
            }
            int end = i + 1;
            while (end < text.Length && !char.IsLetter(text[end]))
                end++;
            var numbers = text[(i + 1)..end].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (numbers.Length >= 2 && int.TryParse(numbers[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int a)
                && int.TryParse(numbers[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int b))
                yield return (kind, a, b);
            i = end;
        }
    }

    /// <summary>
    /// Any count other than six, or any unparsable value, gives Identity rather than a partly read
    /// transform.
    /// </summary>
    private static double[] _XForm(XElement shape)
    {
        var values = (shape.Element("XForm")?.Value ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var result = new double[6];
        if (values.Length != 6)
            return Identity;
        for (int i = 0; i < 6; i++)
        {
            if (!_TryParse(values[i], out result[i]))
                return Identity;
        }
        return result;
    }

    /// <summary>
    /// The transform that applies child first, then parent.
    /// </summary>
    private static double[] _Multiply(double[] parent, double[] child) =>
    [
        parent[0] * child[0] + parent[2] * child[1],
        parent[1] * child[0] + parent[3] * child[1],
        parent[0] * child[2] + parent[2] * child[3],
        parent[1] * child[2] + parent[3] * child[3],
        parent[0] * child[4] + parent[2] * child[5] + parent[4],
        parent[1] * child[4] + parent[3] * child[5] + parent[5],
    ];

    /// <summary>
    /// x' = a x + c y + e and y' = b x + d y + f; with t = [2,0,0,2,10,0], (1,1) maps to (12,2).
    /// </summary>
    private static Pnt2d TransformPoint(double[] t, double x, double y) => new(t[0] * x + t[2] * y + t[4], t[1] * x + t[3] * y + t[5]);

    private static Pnt2d TransformPoint(double[] t, Pnt2d p) => TransformPoint(t, p.X, p.Y);

    /// <summary>
    /// Reads an attribute of the element itself; _Value instead reads the Value attribute of a
    /// child element.
    /// </summary>
    private static double? _Attribute(XElement element, string name) =>
        element.Attribute(name) is { } attribute && _TryParse(attribute.Value, out double value) ? value : null;

    /// <summary>
    /// The Value attribute of the child element of that name.
    /// </summary>
    private static string? _Value(XElement element, string name) => element.Element(name)?.Attribute("Value")?.Value;

    private static double? _Double(XElement element, string name) =>
        _Value(element, name) is { } text && _TryParse(text, out double value) ? value : null;

    /// <summary>
    /// Math.Round rounds midpoints to even: 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    private static int? _Int(XElement element, string name) =>
        _Double(element, name) is { } value ? (int)Math.Round(value) : null;

    /// <summary>
    /// NumberStyles.Float allows a sign, a decimal point, an exponent and surrounding spaces, but
    /// no thousands separators; the invariant culture requires '.' as the decimal point.
    /// </summary>
    private static bool _TryParse(string text, out double value) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}
