// Replacement for the IxMilia.Shx library, which no package registry serves. It reads compiled
// AutoCAD shape fonts (.shx: "shapes", "unifont" and "bigfont" files) and turns each shape's
// vector and arc codes into lines and arcs, the way the shape codes are documented.
using System.Text;

namespace IxMilia.Shx;

/// <summary>
/// Load reads the whole input into a byte array, takes the ASCII text before the first 0x1A byte as
/// the signature, and uses it to pick one of three index layouts. Each stored definition is split
/// at its first zero byte into a name and shape bytes. Shape 0 supplies Name and the two height
/// bytes. Every other code then runs through a fresh ShapeInterpreter, which tracks the pen, the
/// scale and a position stack, emits lines and counter-clockwise arcs, and follows subshapes nine
/// levels deep. A definition that runs past its end keeps the paths drawn so far, and the pen's
/// final X becomes the glyph's Width.
/// </summary>
public sealed class ShxFont
{
    private enum FileKind { Shapes, Unifont, Bigfont }

    private readonly Dictionary<ushort, byte[]> _Definitions = new();
    private readonly Dictionary<ushort, string> _Names = new();
    private readonly FileKind _Kind;
    private readonly Dictionary<ushort, ShxGlyph> _Glyphs = new();

    private ShxFont(FileKind kind)
    {
        _Kind = kind;
    }

    /// <summary>The font's description (the name of shape 0).</summary>
    public string Name { get; private set; } = "";

    /// <summary>Font units above the baseline, from the font's info shape.</summary>
    public double UpperCaseBaseHeight { get; private set; }

    /// <summary>Font units below the baseline, from the font's info shape.</summary>
    public double LowerCaseBaseHeight { get; private set; }

    /// <summary>The glyphs by character code (bigfonts: the two-byte code, high byte first).</summary>
    public IReadOnlyDictionary<ushort, ShxGlyph> Glyphs => _Glyphs;

    public static ShxFont Load(string path) => Load(File.ReadAllBytes(path));

    public static ShxFont Load(Stream stream)
    {
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return Load(memory.ToArray());
    }

    public static ShxFont Load(byte[] data)
    {
        int end = Array.IndexOf(data, (byte)0x1A);
        if (end < 0)
            throw new InvalidDataException("Not an SHX font: the signature is missing.");
        string signature = Encoding.ASCII.GetString(data, 0, end);
        FileKind kind = signature.StartsWith("AutoCAD-86 shapes", StringComparison.OrdinalIgnoreCase) ? FileKind.Shapes
            : signature.StartsWith("AutoCAD-86 unifont", StringComparison.OrdinalIgnoreCase) ? FileKind.Unifont
            : signature.StartsWith("AutoCAD-86 bigfont", StringComparison.OrdinalIgnoreCase) ? FileKind.Bigfont
            : throw new InvalidDataException("Not an SHX font: unknown signature '" + signature.Trim() + "'.");
        var font = new ShxFont(kind);
        var reader = new ByteReader(data, end + 1);
        switch (kind)
        {
            case FileKind.Shapes: font.ReadShapes(reader); break;
            case FileKind.Unifont: font.ReadUnifont(reader); break;
            default: font.ReadBigfont(reader); break;
        }
        font.ReadInfo();
        font.BuildGlyphs();
        return font;
    }

    private void ReadShapes(ByteReader reader)
    {
        reader.ReadUInt16(); // first shape number
        reader.ReadUInt16(); // last shape number
        int count = reader.ReadUInt16();
        var index = new (ushort Code, int Length)[count];
        for (int i = 0; i < count; i++)
            index[i] = (reader.ReadUInt16(), reader.ReadUInt16());
        foreach (var (code, length) in index)
            AddDefinition(code, reader.ReadBytes(length));
    }

    private void ReadUnifont(ByteReader reader)
    {
        uint count = reader.ReadUInt32();
        int infoLength = reader.ReadUInt16();
        AddDefinition(0, reader.ReadBytes(infoLength));
        for (uint i = 1; i < count && reader.Remaining >= 4; i++)
        {
            ushort code = reader.ReadUInt16();
            int length = reader.ReadUInt16();
            AddDefinition(code, reader.ReadBytes(length));
        }
    }

    private void ReadBigfont(ByteReader reader)
    {
        int first = reader.ReadUInt16();
        int second = reader.ReadUInt16();
        int ranges = reader.ReadUInt16();
        reader.Skip(ranges * 4);
        int start = reader.Position;
        // The index holds 8 bytes per entry; take the count whose index fits the file.
        int count = start + second * 8 <= reader.Length ? second : first;
        var data = reader.Data;
        for (int i = 0; i < count && reader.Remaining >= 8; i++)
        {
            ushort code = reader.ReadUInt16();
            int length = reader.ReadUInt16();
            int offset = (int)reader.ReadUInt32();
            if (length == 0 || offset <= 0 || offset + length > data.Length)
                continue;
            AddDefinition(code, data.AsSpan(offset, length).ToArray());
        }
    }

    /// <summary>
    /// Splits a definition into its name and its shape bytes.
    /// </summary>
    private void AddDefinition(ushort code, byte[] definition)
    {
        int zero = Array.IndexOf(definition, (byte)0);
        if (zero < 0)
            zero = definition.Length;
        _Names[code] = Encoding.Latin1.GetString(definition, 0, zero);
        _Definitions[code] = zero + 1 <= definition.Length ? definition[(zero + 1)..] : [];
    }

    private void ReadInfo()
    {
        if (!_Definitions.TryGetValue(0, out var info))
            return;
        Name = _Names[0];
        if (info.Length > 0) UpperCaseBaseHeight = info[0];
        if (info.Length > 1) LowerCaseBaseHeight = info[1];
    }

    private void BuildGlyphs()
    {
        foreach (var (code, _) in _Definitions)
        {
            if (code == 0)
                continue;
            var interpreter = new ShapeInterpreter(this);
            try
            {
                interpreter.Run(code, 0);
            }
            catch (IndexOutOfRangeException)
            {
                // A truncated definition keeps what it drew so far.
            }
            _Glyphs[code] = new ShxGlyph(code, _Names[code], interpreter.Paths, interpreter.X);
        }
    }

    private sealed class ByteReader
    {
        public ByteReader(byte[] data, int position)
        {
            Data = data;
            Position = position;
        }

        public byte[] Data { get; }

        public int Position { get; private set; }

        public int Length => Data.Length;

        public int Remaining => Data.Length - Position;

        public ushort ReadUInt16()
        {
            ushort value = (ushort)(Data[Position] | Data[Position + 1] << 8);
            Position += 2;
            return value;
        }

        public uint ReadUInt32()
        {
            uint value = (uint)(Data[Position] | Data[Position + 1] << 8 | Data[Position + 2] << 16 | Data[Position + 3] << 24);
            Position += 4;
            return value;
        }

        public byte[] ReadBytes(int count)
        {
            count = Math.Min(count, Remaining);
            var bytes = Data.AsSpan(Position, count).ToArray();
            Position += count;
            return bytes;
        }

        public void Skip(int count) => Position += count;
    }

    /// <summary>
    /// Runs the shape codes: vectors (length and direction in one byte) and the special codes
    /// 0-14 (end, pen down/up, scale, push/pop, subshape, displacements, octant, fractional and
    /// bulge arcs, vertical-only commands).
    /// </summary>
    private sealed class ShapeInterpreter
    {
        private static readonly (double X, double Y)[] Directions =
        [
            (1, 0), (1, 0.5), (1, 1), (0.5, 1), (0, 1), (-0.5, 1), (-1, 1), (-1, 0.5),
            (-1, 0), (-1, -0.5), (-1, -1), (-0.5, -1), (0, -1), (0.5, -1), (1, -1), (1, -0.5),
        ];

        private readonly ShxFont _Font;
        private readonly Stack<(double X, double Y)> _Stack = new();
        private bool _PenDown = true;
        private double _Scale = 1;

        public ShapeInterpreter(ShxFont font)
        {
            _Font = font;
        }

        public List<ShxGlyphPath> Paths { get; } = new();

        public double X { get; private set; }

        public double Y { get; private set; }

        public void Run(ushort code, int depth)
        {
            if (depth > 8 || !_Font._Definitions.TryGetValue(code, out var bytes))
                return;
            int i = 0;
            bool skip = false;
            while (i < bytes.Length)
            {
                byte command = bytes[i++];
                bool apply = !skip;
                skip = false;
                if (command >> 4 != 0)
                {
                    if (apply)
                    {
                        var (dx, dy) = Directions[command & 0x0F];
                        double length = (command >> 4) * _Scale;
                        MoveBy(dx * length, dy * length);
                    }
                    continue;
                }
                switch (command)
                {
                    case 0:
                        return;
                    case 1:
                        if (apply) _PenDown = true;
                        break;
                    case 2:
                        if (apply) _PenDown = false;
                        break;
                    case 3:
                        if (apply && bytes[i] != 0) _Scale /= bytes[i];
                        i++;
                        break;
                    case 4:
                        if (apply) _Scale *= bytes[i];
                        i++;
                        break;
                    case 5:
                        if (apply) _Stack.Push((X, Y));
                        break;
                    case 6:
                        if (apply && _Stack.Count > 0) (X, Y) = _Stack.Pop();
                        break;
                    case 7:
                        i = Subshape(bytes, i, apply, depth);
                        break;
                    case 8:
                        if (apply) MoveBy((sbyte)bytes[i] * _Scale, (sbyte)bytes[i + 1] * _Scale);
                        i += 2;
                        break;
                    case 9:
                        while (bytes[i] != 0 || bytes[i + 1] != 0)
                        {
                            if (apply) MoveBy((sbyte)bytes[i] * _Scale, (sbyte)bytes[i + 1] * _Scale);
                            i += 2;
                        }
                        i += 2;
                        break;
                    case 10:
                        if (apply) OctantArc(bytes[i], (sbyte)bytes[i + 1]);
                        i += 2;
                        break;
                    case 11:
                        if (apply) FractionalArc(bytes[i], bytes[i + 1], bytes[i + 2] << 8 | bytes[i + 3], (sbyte)bytes[i + 4]);
                        i += 5;
                        break;
                    case 12:
                        if (apply) BulgeArc((sbyte)bytes[i], (sbyte)bytes[i + 1], (sbyte)bytes[i + 2]);
                        i += 3;
                        break;
                    case 13:
                        while (bytes[i] != 0 || bytes[i + 1] != 0)
                        {
                            if (apply) BulgeArc((sbyte)bytes[i], (sbyte)bytes[i + 1], (sbyte)bytes[i + 2]);
                            i += 3;
                        }
                        i += 2;
                        break;
                    case 14:
                        // The next command applies to vertical text only; these glyphs are horizontal.
                        skip = true;
                        break;
                }
            }
        }

        private int Subshape(byte[] bytes, int i, bool apply, int depth)
        {
            ushort code;
            if (_Font._Kind == FileKind.Unifont)
            {
                code = (ushort)(bytes[i] << 8 | bytes[i + 1]);
                i += 2;
            }
            else if (_Font._Kind == FileKind.Bigfont && bytes[i] == 0)
            {
                // Extended form: a two-byte code, then origin and size bytes.
                code = (ushort)(bytes[i + 1] << 8 | bytes[i + 2]);
                i += 7;
            }
            else
            {
                code = bytes[i++];
            }
            if (apply)
                Run(code, depth + 1);
            return i;
        }

        private void MoveBy(double dx, double dy)
        {
            double x = X + dx, y = Y + dy;
            if (_PenDown && (dx != 0 || dy != 0))
                Paths.Add(new ShxLine(new ShxPoint(X, Y), new ShxPoint(x, y)));
            X = x;
            Y = y;
        }

        private void AddArc(double cx, double cy, double radius, double from, double to, bool clockwise)
        {
            double endX = cx + radius * Math.Cos(to), endY = cy + radius * Math.Sin(to);
            if (_PenDown && radius > 0)
            {
                // Stored counter-clockwise with the end angle above the start angle.
                double start = clockwise ? to : from, end = clockwise ? from : to;
                while (end <= start) end += 2 * Math.PI;
                Paths.Add(new ShxArc(new ShxPoint(cx, cy), radius, start, end));
            }
            X = endX;
            Y = endY;
        }

        private static (bool Clockwise, int Start, int Count) Octants(sbyte value)
        {
            int magnitude = Math.Abs((int)value);
            int count = magnitude & 0x07;
            return (value < 0, (magnitude >> 4) & 0x07, count == 0 ? 8 : count);
        }

        private void OctantArc(byte radiusByte, sbyte octants)
        {
            double radius = radiusByte * _Scale;
            var (clockwise, start, count) = Octants(octants);
            double from = start * Math.PI / 4;
            double to = from + (clockwise ? -count : count) * Math.PI / 4;
            double cx = X - radius * Math.Cos(from), cy = Y - radius * Math.Sin(from);
            AddArc(cx, cy, radius, from, to, clockwise);
        }

        private void FractionalArc(byte startOffset, byte endOffset, int radiusUnits, sbyte octants)
        {
            double radius = radiusUnits * _Scale;
            var (clockwise, start, count) = Octants(octants);
            double octant = Math.PI / 4, sign = clockwise ? -1 : 1;
            double from = start * octant + sign * startOffset * octant / 256;
            double last = start + sign * (endOffset == 0 ? count : count - 1);
            double to = last * octant + sign * endOffset * octant / 256;
            double cx = X - radius * Math.Cos(from), cy = Y - radius * Math.Sin(from);
            AddArc(cx, cy, radius, from, to, clockwise);
        }

        private void BulgeArc(sbyte dxByte, sbyte dyByte, sbyte bulge)
        {
            double dx = dxByte * _Scale, dy = dyByte * _Scale;
            double chord = Math.Sqrt(dx * dx + dy * dy);
            if (bulge == 0 || chord == 0)
            {
                MoveBy(dx, dy);
                return;
            }
            bool clockwise = bulge < 0;
            // The bulge is the tangent of a quarter of the swept angle, times 127.
            double sweep = 4 * Math.Atan(Math.Abs(bulge) / 127.0);
            double radius = chord / 2 / Math.Sin(sweep / 2);
            double toCenter = chord / 2 / Math.Tan(sweep / 2);
            double ux = dx / chord, uy = dy / chord;
            // The center lies left of the chord for a counter-clockwise arc, right for a clockwise one.
            double side = clockwise ? -1 : 1;
            double cx = X + dx / 2 - uy * toCenter * side, cy = Y + dy / 2 + ux * toCenter * side;
            double from = Math.Atan2(Y - cy, X - cx);
            double to = from + (clockwise ? -sweep : sweep);
            AddArc(cx, cy, radius, from, to, clockwise);
        }
    }
}
