using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes;

public partial class Text
{
    /// <summary>
    /// Adds one dot of a dot-matrix glyph to the compound: a cross of two strokes through the
    /// center, halfArm long each way along the glyph's advance (u) and up (v) directions, or a
    /// single vertex when the arm is zero.
    /// </summary>
    private static void DotAt(TopoDS_Compound compound, Pnt center, Vec u, Vec v, double halfArm)
    {
        var builder = new BRep_Builder();
        if (!(halfArm > 0))
        {
            var vertex = new TopoDS_Vertex();
            builder.MakeVertex(vertex, center, 0.01);
            builder.Add(compound, vertex);
            return;
        }
        foreach (var direction in new[] { u, v })
        {
            double length = direction.Magnitude();
            if (length <= 0)
                continue;
            double scale = halfArm / length;
            var from = new Pnt(center.X - direction.X * scale, center.Y - direction.Y * scale, center.Z - direction.Z * scale);
            var to = new Pnt(center.X + direction.X * scale, center.Y + direction.Y * scale, center.Z + direction.Z * scale);
            builder.Add(compound, new BRepBuilderAPI_MakeEdge(from, to).Edge());
        }
    }

    /// <summary>
    /// The font tried for characters the chosen TrueType font lacks: the system's Microsoft YaHei,
    /// when it is installed; null otherwise.
    /// </summary>
    private static string GetFallbackFontPath()
    {
        string fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        if (string.IsNullOrEmpty(fonts))
            return null;
        foreach (var name in new[] { "msyh.ttc", "msyh.ttf" })
        {
            string path = Path.Combine(fonts, name);
            if (File.Exists(path))
                return path;
        }
        return null;
    }
}
