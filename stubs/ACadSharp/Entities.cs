// Stand-in for ACadSharp (not served by any registry): the DXF entities TELVIBEX.Exchange asks
// for. Each entity keeps the group pairs it was read from, so the DXF writer puts it back as read.
using CSMath;

namespace ACadSharp.Entities
{
    public abstract class Entity
    {
        /// <summary>DXF entity name (group 0).</summary>
        public abstract string ObjectName { get; }

        public ulong Handle { get; internal set; }

        /// <summary>
        /// In ACadSharp the layer is a Layer table entry; in this stub it is only the raw text of
        /// group 8, left as "0" when the group is absent.
        /// </summary>
        public string Layer { get; internal set; } = "0";

        /// <summary>The entity's groups after group 0 (sub-entities such as VERTEX included).</summary>
        internal List<(int Code, string Value)> Groups { get; } = [];

        /// <summary>Takes the groups into the typed members once they are all read.</summary>
        internal virtual void Load() { }

        private protected IEnumerable<string> Values(int code) => Groups.Where(g => g.Code == code).Select(g => g.Value);

        private protected string? Value(int code) => Groups.FirstOrDefault(g => g.Code == code).Value;

        private protected double Double(int code, double fallback = 0) =>
            Value(code) is { } v ? CadValue.ToDouble(v) : fallback;

        private protected int Int(int code, int fallback = 0) =>
            Value(code) is { } v ? CadValue.ToInt(v) : fallback;

        private protected XYZ Point(int code, List<(int Code, string Value)>? groups = null)
        {
            groups ??= Groups;
            double Get(int c) => groups.FirstOrDefault(g => g.Code == c).Value is { } v ? CadValue.ToDouble(v) : 0;
            return new XYZ(Get(code), Get(code + 10), Get(code + 20));
        }
    }

    internal static class CadValue
    {
        public static double ToDouble(string value) =>
            double.Parse(value.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);

        public static int ToInt(string value) =>
            int.Parse(value.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>An entity the callers only recognise by type.</summary>
    public abstract class PlanarEntity : Entity { }

    /// <summary>
    /// ACadSharp's Line, Arc, Circle, Ellipse, polylines, splines and texts expose their geometry
    /// and text as typed members; these stub types have none, so their data stays only in Groups
    /// for writing back.
    /// </summary>
    public sealed class Line : PlanarEntity { public override string ObjectName => "LINE"; }
    public sealed class Arc : PlanarEntity { public override string ObjectName => "ARC"; }
    public sealed class Circle : PlanarEntity { public override string ObjectName => "CIRCLE"; }
    public sealed class Ellipse : PlanarEntity { public override string ObjectName => "ELLIPSE"; }
    public sealed class LwPolyline : PlanarEntity { public override string ObjectName => "LWPOLYLINE"; }
    public sealed class Polyline2D : PlanarEntity { public override string ObjectName => "POLYLINE"; }
    public sealed class Spline : PlanarEntity { public override string ObjectName => "SPLINE"; }
    public sealed class TextEntity : PlanarEntity { public override string ObjectName => "TEXT"; }
    public sealed class MText : PlanarEntity { public override string ObjectName => "MTEXT"; }

    /// <summary>An entity type the stand-in keeps only to write it back.</summary>
    public sealed class UnknownEntity : Entity
    {
        internal UnknownEntity(string name) => ObjectName = name;
        public override string ObjectName { get; }
    }

    public sealed class Face3D : Entity
    {
        public override string ObjectName => "3DFACE";
        public XYZ FirstCorner { get; private set; }
        public XYZ SecondCorner { get; private set; }
        public XYZ ThirdCorner { get; private set; }
        public XYZ FourthCorner { get; private set; }

        internal override void Load()
        {
            FirstCorner = Point(10);
            SecondCorner = Point(11);
            ThirdCorner = Point(12);
            // A missing fourth corner repeats the third (a triangle).
            FourthCorner = Groups.Any(g => g.Code == 13) ? Point(13) : ThirdCorner;
        }
    }

    public sealed class Vertex3D
    {
        public XYZ Location { get; internal set; }
    }

    public sealed class VertexFaceRecord
    {
        public short Index1 { get; internal set; }
        public short Index2 { get; internal set; }
        public short Index3 { get; internal set; }
        public short Index4 { get; internal set; }
    }

    [Flags]
    public enum PolylineFlags : short
    {
        Default = 0,
        ClosedPolylineOrClosedPolygonMeshInM = 1,
        CurveFit = 2,
        SplineFit = 4,
        Polyline3D = 8,
        PolygonMesh = 16,
        ClosedPolygonMeshInN = 32,
        PolyfaceMesh = 64,
        ContinuousLinetypePattern = 128,
    }

    /// <summary>POLYLINE with its VERTEX sub-entities split out of the groups.</summary>
    public abstract class PolylineEntity : Entity
    {
        public override string ObjectName => "POLYLINE";

        public PolylineFlags Flags { get; private set; }

        /// <summary>Groups of each VERTEX, in order.</summary>
        private protected List<List<(int Code, string Value)>> VertexGroups { get; } = [];

        internal override void Load()
        {
            List<(int, string)>? vertex = null;
            foreach (var group in Groups)
            {
                if (group.Code == 0)
                {
                    vertex = group.Value.Trim() == "VERTEX" ? [] : null;
                    if (vertex != null) VertexGroups.Add(vertex);
                    continue;
                }
                if (vertex != null) vertex.Add(group);
                else if (group.Code == 70) Flags = (PolylineFlags)CadValue.ToInt(group.Value);
            }
        }

        private protected static int VertexFlags(List<(int Code, string Value)> groups) =>
            groups.FirstOrDefault(g => g.Code == 70).Value is { } v ? CadValue.ToInt(v) : 0;
    }

    public sealed class PolygonMesh : PolylineEntity
    {
        public short MVertexCount { get; private set; }
        public short NVertexCount { get; private set; }
        public List<Vertex3D> Vertices { get; } = [];

        internal override void Load()
        {
            base.Load();
            MVertexCount = (short)Int(71);
            NVertexCount = (short)Int(72);
            foreach (var vertex in VertexGroups)
                Vertices.Add(new Vertex3D { Location = Point(10, vertex) });
        }
    }

    public sealed class PolyfaceMesh : PolylineEntity
    {
        public List<Vertex3D> Vertices { get; } = [];
        public List<VertexFaceRecord> Faces { get; } = [];

        internal override void Load()
        {
            base.Load();
            foreach (var vertex in VertexGroups)
            {
                // Flag 64 marks a position vertex; a vertex with only flag 128 is a face record.
                int flags = VertexFlags(vertex);
                if ((flags & 64) != 0)
                {
                    Vertices.Add(new Vertex3D { Location = Point(10, vertex) });
                    continue;
                }
                short Index(int code) => vertex.FirstOrDefault(g => g.Code == code).Value is { } v ? (short)CadValue.ToInt(v) : (short)0;
                Faces.Add(new VertexFaceRecord { Index1 = Index(71), Index2 = Index(72), Index3 = Index(73), Index4 = Index(74) });
            }
        }
    }

    /// <summary>MESH (subdivision mesh): vertices, faces as vertex index lists, creased edges.</summary>
    public sealed class Mesh : Entity
    {
        public sealed class Edge
        {
            public int Start { get; internal set; }
            public int End { get; internal set; }
            public double? Crease { get; internal set; }
        }

        public override string ObjectName => "MESH";
        public int SubdivisionLevel { get; private set; }
        public List<XYZ> Vertices { get; } = [];
        public List<int[]> Faces { get; } = [];
        public List<Edge> Edges { get; } = [];

        internal override void Load()
        {
            // The groups come in blocks: 91 level, 92 vertex count + 10/20/30 each, 93 face list
            // size + 90 values (count, indices...), 94 edge count + 90 pairs, 95 crease count + 140 each.
            int i = 0;
            while (i < Groups.Count)
            {
                var (code, value) = Groups[i];
                switch (code)
                {
                    case 91: SubdivisionLevel = CadValue.ToInt(value); i++; break;
                    case 92:
                        {
                            int count = CadValue.ToInt(value);
                            i++;
                            for (int n = 0; n < count && i + 2 < Groups.Count + 1; n++)
                            {
                                Vertices.Add(new XYZ(Next(10), Next(20), Next(30)));
                            }
                            break;
                        }
                    case 93:
                        {
                            int size = CadValue.ToInt(value);
                            i++;
                            int read = 0;
                            while (read < size)
                            {
                                int corners = (int)NextInt(90);
                                read++;
                                var face = new int[corners];
                                for (int c = 0; c < corners; c++, read++) face[c] = (int)NextInt(90);
                                Faces.Add(face);
                            }
                            break;
                        }
                    case 94:
                        {
                            int count = CadValue.ToInt(value);
                            i++;
                            for (int n = 0; n < count; n++)
                                Edges.Add(new Edge { Start = (int)NextInt(90), End = (int)NextInt(90) });
                            break;
                        }
                    case 95:
                        {
                            int count = CadValue.ToInt(value);
                            i++;
                            for (int n = 0; n < count && n < Edges.Count; n++) Edges[n].Crease = Next(140);
                            break;
                        }
                    default: i++; break;
                }
            }

            double Next(int expected)
            {
                if (i >= Groups.Count || Groups[i].Code != expected)
                    throw new InvalidDataException($"MESH group {expected} expected.");
                return CadValue.ToDouble(Groups[i++].Value);
            }
            long NextInt(int expected) => (long)Next(expected);
        }
    }

    /// <summary>An entity carrying ACIS modeler data (3DSOLID, BODY, surfaces).</summary>
    public class ModelerGeometry : Entity
    {
        private readonly string _Name;

        internal ModelerGeometry(string name) => _Name = name;

        public override string ObjectName => _Name;

        /// <summary>The SAT text of groups 1 and 3, decoded where the file stores it enciphered.</summary>
        public byte[]? AcisData { get; private set; }

        internal override void Load()
        {
            var lines = new List<string>();
            var current = new System.Text.StringBuilder();
            foreach (var (code, value) in Groups)
            {
                // Group 3 continues the line that the next group 1 ends.
                if (code == 3) current.Append(value);
                else if (code == 1) { current.Append(value); lines.Add(current.ToString()); current.Clear(); }
            }
            if (lines.Count == 0) return;
            var text = string.Join("\n", lines) + "\n";
            // Plain SAT starts with its version number; otherwise the characters are enciphered
            // (each c stored as 159 - c).
            if (!char.IsDigit(text.TrimStart()[0]))
                text = new string(text.Select(c => c > ' ' && c < 127 ? (char)(159 - c) : c).ToArray());
            AcisData = System.Text.Encoding.Latin1.GetBytes(text);
        }
    }

    public sealed class Solid3D : ModelerGeometry
    {
        public Solid3D() : base("3DSOLID") { }
    }

    public sealed class Surface : ModelerGeometry
    {
        public Surface(string name) : base(name) { }
    }

    /// <summary>
    /// ACadSharp's Insert also carries its attribute entities; this stub has no attribute members.
    /// </summary>
    public sealed class Insert : Entity
    {
        public override string ObjectName => "INSERT";
        public string BlockName { get; private set; } = "";
        public Tables.BlockRecord? Block { get; internal set; }
        public XYZ InsertPoint { get; private set; }
        public XYZ Normal { get; private set; } = XYZ.AxisZ;
        /// <summary>Radians.</summary>
        public double Rotation { get; private set; }
        public double XScale { get; private set; } = 1;
        public double YScale { get; private set; } = 1;
        public double ZScale { get; private set; } = 1;
        public ushort ColumnCount { get; private set; } = 1;
        public ushort RowCount { get; private set; } = 1;
        public double ColumnSpacing { get; private set; }
        public double RowSpacing { get; private set; }

        internal override void Load()
        {
            BlockName = Value(2) ?? "";
            InsertPoint = Point(10);
            if (Groups.Any(g => g.Code == 210)) Normal = Point(210);
            Rotation = Double(50) * Math.PI / 180.0;
            XScale = Double(41, 1);
            YScale = Double(42, 1);
            ZScale = Double(43, 1);
            ColumnCount = (ushort)Int(70, 1);
            RowCount = (ushort)Int(71, 1);
            ColumnSpacing = Double(44);
            RowSpacing = Double(45);
        }
    }

    /// <summary>The BLOCK entity that opens a block definition.</summary>
    public sealed class Block : Entity
    {
        public override string ObjectName => "BLOCK";
        public XYZ BasePoint { get; private set; }
        internal override void Load() => BasePoint = Point(10);
    }

    internal static class EntityFactory
    {
        public static Entity Create(string name) => name switch
        {
            "3DFACE" => new Face3D(),
            "MESH" => new Mesh(),
            "INSERT" => new Insert(),
            "3DSOLID" => new Solid3D(),
            "BODY" => new ModelerGeometry("BODY"),
            "REGION" => new ModelerGeometry("REGION"),
            "SURFACE" or "PLANESURFACE" or "SWEPTSURFACE" or "NURBSSURFACE" or "EXTRUDEDSURFACE"
                or "REVOLVEDSURFACE" or "LOFTEDSURFACE" => new Surface(name),
            "LINE" => new Line(),
            "ARC" => new Arc(),
            "CIRCLE" => new Circle(),
            "ELLIPSE" => new Ellipse(),
            "LWPOLYLINE" => new LwPolyline(),
            "SPLINE" => new Spline(),
            "TEXT" => new TextEntity(),
            "MTEXT" => new MText(),
            _ => new UnknownEntity(name),
        };

        /// <summary>POLYLINE's kind is known only from its flags.</summary>
        public static Entity CreatePolyline(int flags) =>
            (flags & (int)PolylineFlags.PolyfaceMesh) != 0 ? new PolyfaceMesh()
            : (flags & (int)PolylineFlags.PolygonMesh) != 0 ? new PolygonMesh() : new Polyline2D();
    }
}
