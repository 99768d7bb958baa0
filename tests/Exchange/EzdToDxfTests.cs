/*
 * Builds an EZD 2001 file byte by byte with one rectangle entity, runs it through
 * PureEzdEngine.Convert, and then through DxfWriter.WriteTyped or McfWriter.BuildDocument to check
 * the emitted text or interchange entity. DxfWriter.Write is also given raw point lists, and files
 * cut short must fail with a message and no curves. The Ezd, Block and Doubles helpers fix the
 * byte layout every test reads, so changing a field's order or width there changes all of them.
 */
using System.IO;
using System.Text;
using Ezd2DxfGui;
using Xunit;

namespace TELVIBEX.Tests.Exchange;

public class EzdToDxfTests
{
    // An EZD 2001 file laid out as PureEzdFile reads it: the header slots, one entity block whose
    // Huffman table maps every byte to itself in 8 bits, and the entity stream behind it.
    private static byte[] Ezd(params byte[][] entities)
    {
        var body = new MemoryStream();
        var w = new BinaryWriter(body);
        foreach (byte[] e in entities) w.Write(e);
        w.Write(0); // end of the top-level list
        byte[] data = body.ToArray();

        var file = new MemoryStream();
        var f = new BinaryWriter(file);
        f.Write(Encoding.Unicode.GetBytes("EZCADUNI"));
        f.Write(new byte[4]);
        f.Write(2001);
        // The 16-byte signature, 4 zero bytes and the version make 24 bytes, so this padding
        // brings the writer to offset 364.
        f.Write(new byte[364 - 24]);
        f.Write(372); // entity block pointer (guide and pen pointers stay 0)
        // This second int ends at 372, where the pointed-to block starts.
        f.Write(0);
        // Five ints follow; 372 + 20 is the offset just past them, where the symbol table begins.
        f.Write(data.Length); f.Write(0); f.Write(data.Length); f.Write(372 + 20); f.Write(0);
        f.Write((ushort)256);
        // Each entry is the byte, its code as a uint and a bit length of 8.
        for (int s = 0; s < 256; s++) { f.Write((byte)s); f.Write((uint)s); f.Write((ushort)8); }
        f.Write(data);
        return file.ToArray();
    }

    private static void Block(BinaryWriter w, params byte[][] fields)
    {
        // A block is its field count followed by each field as a length-prefixed byte run.
        w.Write(fields.Length);
        foreach (byte[] field in fields) { w.Write(field.Length); w.Write(field); }
    }

    private static byte[] Doubles(params double[] values)
    {
        var s = new MemoryStream();
        var w = new BinaryWriter(s);
        foreach (double v in values) w.Write(v);
        return s.ToArray();
    }

    // A rectangle entity (type 3) from (0,0) to (10,5), moved by (100,50) through its matrix.
    private static byte[] Rectangle()
    {
        var s = new MemoryStream();
        var w = new BinaryWriter(s);
        w.Write(3);
        Block(w, BitConverter.GetBytes(0), BitConverter.GetBytes((ushort)3));
        // Corners (0,0) and (10,5), five empty fields, then a 3 × 3 matrix whose last row carries
        // the translation (100,50).
        Block(w, Doubles(0, 0), Doubles(10, 5), [], [], [], [], [],
            Doubles(1, 0, 0, 0, 1, 0, 100, 50, 1));
        return s.ToArray();
    }

    private static string TempFile(string extension, byte[] content = null)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        // Without content no file is created; the path is only for output.
        if (content != null) File.WriteAllBytes(path, content);
        return path;
    }

    [Fact]
    public void RectangleConvertsToAClosedPolylineInTheDxf()
    {
        string ezd = TempFile(".ezd", Ezd(Rectangle()));
        string dxf = TempFile(".dxf");
        try
        {
            ConvertResult result = new PureEzdEngine().Convert(ezd);
            Assert.True(result.Success, result.Message);
            TypedCurve curve = Assert.Single(result.TypedCurves);
            Assert.Equal(CurveType.Rectangle, curve.Type);
            Assert.Equal("Rect_0", curve.Layer);
            // The far corner (10,5) moved by (100,50).
            Assert.Equal(new Point2D(110, 55), curve.Points[2]);

            DxfWriter.WriteTyped(dxf, result.TypedCurves, result.Entities);
            string text = File.ReadAllText(dxf).Replace("\r\n", "\n");
            // A closed POLYLINE (group 70 value 1) on layer Rect_0 with colour 5, with group 66
            // announcing the vertices that follow.
            Assert.Contains("  0\nPOLYLINE\n  8\nRect_0\n 62\n5\n 66\n1\n 70\n1\n", text);
            Assert.Contains("  0\nVERTEX\n  8\nRect_0\n 10\n110.000000\n 20\n55.000000\n", text);
            Assert.EndsWith("  0\nSEQEND\n  8\nRect_0\n  0\nENDSEC\n  0\nEOF\n", text);
        }
        finally { File.Delete(ezd); File.Delete(dxf); }
    }

    [Fact]
    public void RectangleBecomesARectangleEntityOfTheInterchangeDocument()
    {
        string ezd = TempFile(".ezd", Ezd(Rectangle()));
        try
        {
            ConvertResult result = new PureEzdEngine().Convert(ezd);
            McfDocument document = McfWriter.BuildDocument(
                result.Entities, result.TypedCurves, result.HorizontalGuides, result.VerticalGuides);
            McfEntity entity = Assert.Single(document.Entities);
            Assert.Equal(("Rectangle", (ushort)3, "Rect_0"), (entity.ShapeType, entity.EzdTypeId, entity.Layer));
            Assert.Equal((100.0, 50.0, 110.0, 55.0), (entity.MinX, entity.MinY, entity.MaxX, entity.MaxY));
            Assert.Equal((1, 5), (entity.CurveCount, entity.TotalPoints));
            Assert.True(entity.Curves[0].IsClosed);
            Assert.True(entity.UnifiedCornerRadius);
        }
        finally { File.Delete(ezd); }
    }

    [Fact]
    public void SampledCircleAndTwoPointCurveAreWrittenAsCircleAndLine()
    {
        var circle = new List<Point2D>();
        for (int i = 0; i <= 32; i++)
            circle.Add(new Point2D(5 + 10 * Math.Cos(i * Math.PI / 16), -3 + 10 * Math.Sin(i * Math.PI / 16)));
        string dxf = TempFile(".dxf");
        try
        {
            // Each curve gets its own layer Curve_n: the closed ring is written as a CIRCLE with
            // its centre and radius, and the two-point curve as a LINE.
            DxfWriter.Write(dxf, [circle, [new Point2D(0, 0), new Point2D(4, 2)]]);
            string text = File.ReadAllText(dxf).Replace("\r\n", "\n");
            Assert.Contains("  0\nCIRCLE\n  8\nCurve_0\n 62\n3\n 10\n5.000000\n 20\n-3.000000\n 30\n0.000000\n 40\n10.000000\n", text);
            Assert.Contains("  0\nLINE\n  8\nCurve_1\n 62\n1\n 10\n0.000000\n 20\n0.000000\n 30\n0.000000\n 11\n4.000000\n 21\n2.000000\n", text);
        }
        finally { File.Delete(dxf); }
    }

    [Theory]
    [InlineData(-10, "Huffman")] // entity data cut short
    [InlineData(200, "EZD 文件")] // header cut short
    public void TruncatedFileIsRejected(int keep, string inMessage)
    {
        byte[] full = Ezd(Rectangle());
        // A negative keep cuts that many bytes off the end, inside the entity data; a positive one
        // keeps a prefix, 200 bytes ending before offset 364.
        string ezd = TempFile(".ezd", full[..(keep < 0 ? full.Length + keep : keep)]);
        try
        {
            ConvertResult result = new PureEzdEngine().Convert(ezd);
            Assert.False(result.Success);
            Assert.Empty(result.TypedCurves);
            Assert.Contains(inMessage, result.Message);
        }
        finally { File.Delete(ezd); }
    }
}
