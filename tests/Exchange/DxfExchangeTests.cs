/*
 * Checks DxfExchanger in both directions. DXF text built by Files.Dxf is imported as a sketch of
 * shared points and index-based segments. A Drawing whose ProbeDrawing element issues renderer
 * calls is exported, searched for expected group codes and imported again. Files writes each input
 * to a uniquely named temporary file and deletes it after the callback, also when the callback
 * throws.
 */
using System.IO;
using TELVIBEX.Core;
using TELVIBEX.Core.Drawing;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Exchange;
using TELVIBEX.Exchange.Dxf;
using TELVIBEX.Occt;
using Xunit;

namespace TELVIBEX.Tests.Exchange;

internal static class Files
{
    // The content in a new temporary file, deleted after use.
    public static T With<T>(string extension, object content, Func<string, T> use)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        if (content is string text) File.WriteAllText(path, text);
        else if (content is byte[] bytes) File.WriteAllBytes(path, bytes);
        // Only string or byte[] content is written; any other value, such as null, leaves the path
        // free for an exporter to create.
        try { return use(path); }
        finally { File.Delete(path); }
    }

    public static (List<Pnt2d> Points, List<SketchSegment> Segments) Sketch(ISketchImporter importer, string extension, string text) =>
        With(extension, text, path =>
        {
            Assert.True(importer.DoImport(path, out var points, out var segments, out _));
            return (points.Values.ToList(), segments.Values.ToList());
        });

    /// <summary>
    /// Group codes and values alternate line by line, so every entity string must end in a newline;
    /// all newlines then become CRLF.
    /// </summary>
    public static string Dxf(string entities) => ("0\nSECTION\n2\nENTITIES\n" + entities + "0\nENDSEC\n0\nEOF\n").Replace("\n", "\r\n");
}

// Draws what the test gives it through the renderer calls an exporter receives.
public sealed class ProbeDrawing(Action<IDrawingRenderer> draw) : DrawingElement
{
    protected override void CalculateExtents() { }
    public override bool Render(IDrawingRenderer renderer) { draw(renderer); return true; }
}

public class DxfExchangeTests
{
    [Fact]
    public void SketchSharesMeetingEndsAndScalesByTheImportUnit()
    {
        var exchanger = new DxfExchanger();
        // Inches multiply coordinates and heights by 25.4: (1,2) becomes (25.4,50.8) and the text
        // height 0.25 becomes 6.35.
        exchanger.Settings.ImportScaling = DxfImportScaling.Inches;
        var (points, segments) = Files.Sketch(exchanger, ".dxf", Files.Dxf(
            "0\nLINE\n10\n0\n20\n0\n11\n1\n21\n0\n0\nLINE\n10\n1\n20\n0\n11\n1\n21\n2\n0\nTEXT\n10\n0.5\n20\n1\n40\n0.25\n1\nHi\n"));
        // The second LINE starts at (1,0), where the first ends, so both share point 1; the text's
        // insertion point (0.5,1) becomes point 3.
        Assert.Equal([new Pnt2d(0, 0), new Pnt2d(25.4, 0), new Pnt2d(25.4, 50.8), new Pnt2d(12.7, 25.4)], points);
        Assert.Equal([[0, 1], [1, 2]], segments.Take(2).Select(s => s.Points));
        var text = Assert.IsType<SketchSegmentText>(segments[2]);
        Assert.Equal(("Hi", 6.35, 3), (text.Text, text.Height, text.PositionPoint));
    }

    [Fact]
    public void BulgesArcsAndRationalSplinesFollowTheirCurves()
    {
        // Bulge 1 from (0,0) to (10,0): a half circle about (5,0) below the chord. The arc from
        // 350° to 10° passes through 0°. Weights 1, √½, 1 make the spline a quarter of the unit
        // circle about (0,50).
        double w = Math.Sqrt(0.5);
        var (points, _) = Files.Sketch(new DxfExchanger(), ".dxf", Files.Dxf(
            "0\nLWPOLYLINE\n90\n2\n70\n0\n10\n0\n20\n0\n42\n1\n10\n10\n20\n0\n" +
            "0\nARC\n10\n100\n20\n0\n40\n1\n50\n350\n51\n10\n" +
            $"0\nSPLINE\n71\n2\n40\n0\n40\n0\n40\n0\n40\n1\n40\n1\n40\n1\n41\n1\n41\n{w:R}\n41\n1\n10\n1\n20\n50\n10\n1\n20\n51\n10\n0\n20\n51\n"));
        // x < 50 and y < 40 leave out the arc about (100,0) and the spline near (0,50), keeping
        // only the polyline's samples.
        var bulge = points.Where(p => p.X < 50 && p.Y < 40).ToList();
        Assert.All(bulge, p => Assert.Equal(5, p.Distance(new Pnt2d(5, 0)), 9));
        Assert.All(bulge, p => Assert.True(p.Y <= 1e-9));
        // Taken through 0°, the radius-1 arc stays at x ≥ 100 + cos 10° ≈ 100.985; the long way
        // round from 10° to 350° would reach x = 99.
        Assert.All(points.Where(p => p.X >= 50), p => Assert.True(p.X > 100.98));
        Assert.All(points.Where(p => p.Y >= 40), p => Assert.Equal(1, p.Distance(new Pnt2d(0, 50)), 9));
    }

    [Theory]
    [InlineData(DxfVersion.AC1015, false, "ELLIPSE")]
    [InlineData(DxfVersion.AC1015, true, "LWPOLYLINE")]
    [InlineData(DxfVersion.AC1009, false, "POLYLINE")] // a version without ellipses or subclass markers
    public void ExportedDrawingReadsBackAsTheSameSketch(DxfVersion version, bool ellipseAsPolygon, string ellipseEntity)
    {
        var drawing = new Drawing();
        drawing.Elements.Add(new ProbeDrawing(r =>
        {
            r.Line(new Pnt2d(0, 0), new Pnt2d(4, 3));
            r.Circle(new Pnt2d(10, 0), 2, 0, Math.PI / 2);
            r.SetStyle(null, null, new FontStyle("Arial", 5));
            r.Text("A", new Pnt2d(1, 1), 0);
            r.BezierCurve([new Pnt2d(20, 0), new Pnt2d(25, 10), new Pnt2d(30, 0)]);
            r.Ellipse(new Pnt2d(0, 50), 4, 2, Math.PI / 2, 0, Math.Tau); // major axis along Y
        }));
        var exchanger = new DxfExchanger();
        exchanger.Settings.ExportEllipseAsPolygon = ellipseAsPolygon;
        exchanger.Settings.ExportVersion = version;
        string text = Files.With(".dxf", null, path =>
        {
            Assert.True(((IDrawingExporter)exchanger).DoExport(path, drawing));
            return File.ReadAllText(path);
        });
        // The radius-2 arc from 0° to 90°: versions with subclass markers put AcDbArc between the
        // radius and the angles, AC1009 does not.
        Assert.Contains(version == DxfVersion.AC1009 ? " 40\r\n2\r\n 50\r\n0\r\n 51\r\n90\r\n" : " 40\r\n2\r\n100\r\nAcDbArc\r\n 50\r\n0\r\n 51\r\n90\r\n", text);
        Assert.Contains("  0\r\n" + ellipseEntity + "\r\n", text);
        var (points, segments) = Files.Sketch(exchanger, ".dxf", text);
        // Line ends (0,0) and (4,3), then the arc's start: centre (10,0) plus radius 2 at 0° gives
        // (12,0).
        Assert.Equal([new Pnt2d(0, 0), new Pnt2d(4, 3), new Pnt2d(12, 0)], points.Take(3));
        var label = segments.OfType<SketchSegmentText>().Single();
        Assert.Equal(("A", 5.0, new Pnt2d(1, 1)), (label.Text, label.Height, points[label.PositionPoint]));
        // The Bezier through (20,0), (25,10), (30,0) is quadratic with x = 20 + 10t and y = 20t(1
        // − t), so with u = x − 20, y = 2u − 0.2u²; at u = 5, y = 5.
        Assert.All(points.Where(p => p.X >= 20), p => Assert.Equal(2 * (p.X - 20) - 0.2 * (p.X - 20) * (p.X - 20), p.Y, 9));
        // After the π/2 rotation the semi-axis 4 runs along Y and 2 along X, so every point meets
        // x²/4 + (y − 50)²/16 = 1.
        Assert.All(points.Where(p => p.Y >= 45), p => Assert.Equal(1, p.X * p.X / 4 + (p.Y - 50) * (p.Y - 50) / 16, 6));
    }
}
