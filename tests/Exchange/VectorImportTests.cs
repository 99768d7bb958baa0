/*
 * Checks that the SVG, PLT and Illustrator importers turn drawing files into bodies or sketch
 * points and segments, and that inputs which draw nothing are refused. SVG cases go through the
 * Svg helper, which puts element markup inside a 100-unit viewBox, so a size of 100mm maps one
 * unit to one millimetre. The expected SVG points show the y axis flipped to point up. Sketch
 * cases compare the imported points and the point-index pairs of the segments.
 */
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Exchange;
using TELVIBEX.Occt;
using Xunit;
using static TELVIBEX.Core.Shapes.Boolean2DTool;

namespace TELVIBEX.Tests.Exchange;

public class VectorImportTests
{
    /// <summary>
    /// Wraps the markup in an svg root of the given width and height. It imports through the
    /// IBodyImporter interface, asserts that the import succeeded and returns the bodies as a list.
    /// </summary>
    private static List<Body> Svg(string body, string size = "100mm") => Files.With(".svg",
        $"<svg xmlns='http://www.w3.org/2000/svg' width='{size}' height='{size}' viewBox='0 0 100 100'>" + body + "</svg>",
        path => { Assert.True(((IBodyImporter)new SvgExchanger()).DoImport(path, out var bodies)); return bodies.ToList(); });

    [Fact]
    public void SvgElementsBecomeBodiesWithYUp()
    {
        // The third element is a rect that gives only rx, so ry has to come from rx.
        var bodies = Svg("<polygon points='0,0 4,0 4,3'/><rect x='10' y='20' width='30' height='40'/>" +
            "<rect width='10' height='6' rx='8'/><path d='M0 0 L10 0 L10 10 Z M20 0 L30 0'/>");
        // Body names follow the element kind, so the rounded rect is still a Rectangle.
        Assert.Equal(["Polygon", "Rectangle", "Rectangle", "PathCurve"], bodies.Select(b => b.Name));
        // The polygon comes back closed by repeating its first point, with each y negated: (4,3)
        // becomes (4,-3).
        Assert.Equal([new Pnt2d(0, 0), new Pnt2d(4, 0), new Pnt2d(4, -3), new Pnt2d(0, 0)], ((PolyLine)bodies[0].Shape).Points);
        // The rect runs from (x,y)=(10,20) across the width 30 and down the height 40, then
        // returns to its start, all with y negated.
        Assert.Equal([new Pnt2d(10, -20), new Pnt2d(40, -20), new Pnt2d(40, -60), new Pnt2d(10, -60), new Pnt2d(10, -20)],
            ((PolyLine)bodies[1].Shape).Points);
        // rx 8 on the 10 wide side gives 5, ry (taken from rx) 3 on the 6 high side: the straight
        // edges shrink to nothing and four joined quarter curves are left.
        var corners = Assert.Single(((PathCurve)bodies[2].Shape).GetCurvePaths()).Segments;
        Assert.All(corners, s => Assert.IsType<Bezier3Segment>(s));
        // Each quarter curve starts at the middle of a side: top (5,0), right (10,-3), bottom
        // (5,-6), left (0,-3).
        Assert.Equal([new Pnt2d(5, 0), new Pnt2d(10, -3), new Pnt2d(5, -6), new Pnt2d(0, -3)], corners.Select(s => s.StartPoint));
        var paths = ((PathCurve)bodies[3].Shape).GetCurvePaths();
        // Z closes the first subpath with a third line, and the second M starts a separate open
        // path holding one line.
        Assert.Equal((true, 3, false, 1), (paths[0].IsClosed, paths[0].Segments.Count, paths[1].IsClosed, paths[1].Segments.Count));
        // The closing segment runs from the last point back to the first moveto.
        Assert.Equal((new Pnt2d(10, -10), new Pnt2d(0, 0)), (paths[0].Segments[2].StartPoint, paths[0].Segments[2].EndPoint));
    }

    [Fact]
    public void SvgPathStartsAndClosesAtItsFirstMoveto()
    {
        // 50 mm over a viewBox of 100 halves every coordinate; M60 70 is away from the origin.
        var path = Assert.Single(((PathCurve)Assert.Single(Svg("<path d='M60 70 L90 70 L90 90 Z'/>", "50mm")).Shape).GetCurvePaths());
        Assert.True(path.IsClosed);
        // Traced at half scale: M60 70 gives (30,-35), L90 70 gives (45,-35), L90 90 gives
        // (45,-45), and Z returns to (30,-35).
        Assert.Equal([(new Pnt2d(30, -35), new Pnt2d(45, -35)), (new Pnt2d(45, -35), new Pnt2d(45, -45)), (new Pnt2d(45, -45), new Pnt2d(30, -35))],
            path.Segments.Select(s => (s.StartPoint, s.EndPoint)));
    }

    [Theory]
    [InlineData("0 1", 0, -10)] // small arc, clockwise on screen: a quarter turn about (0,10) in SVG terms
    [InlineData("1 1", 10, 0)] // large arc the same way round: three quarters about (10,0)
    public void SvgArcTakesTheCentreItsFlagsSelect(string flags, double x, double y)
    {
        // A radius-10 arc from (0,0) to (10,10) has two possible centres, (0,10) and (10,0), and
        // the flags pick between them.
        var arc = Assert.IsType<ArcSegment>(((PathCurve)Assert.Single(Svg($"<path d='M0 0 A10 10 0 {flags} 10 10'/>")).Shape)
            .GetCurvePaths()[0].Segments[0]);
        // Both cases expect the arc not to be counterclockwise; only the centre differs.
        Assert.Equal((x, y, false), (arc.Center.X, arc.Center.Y, arc.IsCounterClockwise));
    }

    [Fact]
    public void PltPenMovesAndCircleBecomeSketchLinesInMillimetres()
    {
        // At 40 plotter units per millimetre, PD400,0,400,400 draws two lines from the origin.
        // PA800,800 moves to (20,20), and CI40 is a circle of radius 1 mm there.
        var (points, segments) = Files.Sketch(new PltExchanger(), ".plt", "IN;SP1;PU0,0;PD400,0,400,400;PU;PA800,800;CI40;");
        Assert.Equal([new Pnt2d(0, 0), new Pnt2d(10, 0), new Pnt2d(10, 10)], points.Take(3));
        // Segments are pairs of indices into the points list.
        Assert.Equal([[0, 1], [1, 2]], segments.Take(2).Select(s => s.Points));
        Assert.All(points.Skip(3), p => Assert.Equal(1, p.Distance(new Pnt2d(20, 20)), 9));
    }

    [Fact]
    public void IllustratorPdfPathsAreReadInMillimetresThroughTheirMatrix()
    {
        // The cm matrix doubles coordinates and shifts x by 72 points. The 36 by 18 rectangle
        // therefore spans x from 72 to 144 pt and y from 0 to 36 pt, which is 25.4 to 50.8 mm and
        // 0 to 12.7 mm.
        const string content = "2 0 0 2 72 0 cm 0 0 36 18 re f\n";
        // The Length entry is taken from the content string so that it matches the stream.
        var pdf = Files.Sketch(new AiExchanger(), ".ai", "%PDF-1.5\n1 0 obj\n<< /Type /Page /Contents 2 0 R >>\nendobj\n" +
            $"2 0 obj\n<< /Length {content.Length} >>\nstream\n{content}endstream\nendobj\n%%EOF\n");
        // Rounding to nine places absorbs floating error from the point-to-millimetre conversion.
        Assert.Equal([new Pnt2d(25.4, 0), new Pnt2d(50.8, 0), new Pnt2d(50.8, 12.7), new Pnt2d(25.4, 12.7)],
            pdf.Points.Select(p => new Pnt2d(Math.Round(p.X, 9), Math.Round(p.Y, 9))));
    }

    [Fact]
    public void IllustratorBracesAndStrayDelimitersAreSkipped()
    {
        // A procedure brace, a stray ")" and a lone ">" start no token of their own.
        var eps = Files.Sketch(new AiExchanger(), ".ai", "%!PS-Adobe-3.0\n%%EndProlog\n{ } ) > 0 0 m 72 0 l S\n");
        // 72 points is 25.4 mm; S strokes the moveto and lineto path.
        Assert.Equal([new Pnt2d(0, 0), new Pnt2d(25.4, 0)], eps.Points.Select(p => new Pnt2d(Math.Round(p.X, 9), Math.Round(p.Y, 9))));
    }

    [Theory]
    [InlineData(".dxf", "0\r\nSECTION\r\n2\r\nENTITIES\r\n0\r\nLINE\r\n10\r\nx\r\n")] // a coordinate that is no number
    [InlineData(".dxf", "0\r\nSECTION\r\n2\r\nENTITIES\r\n0\r\nHATCH\r\n0\r\nENDSEC\r\n0\r\nEOF\r\n")] // nothing usable
    [InlineData(".plt", "hello")] // no drawing command
    [InlineData(".ai", "plain text")] // neither PDF nor PostScript
    [InlineData(".ai", "%!PS-Adobe-3.0\n%%EndProlog\n0 0 m 72 0 l n\n")] // a path never painted
    [InlineData(".svg", "<svg xmlns='http://www.w3.org/2000/svg'><line x1='0'")] // cut short
    [InlineData(".svg", "<svg xmlns='http://www.w3.org/2000/svg'><image width='5' height='5'/></svg>")] // nothing usable
    public void DataThatDrawsNothingIsRejected(string extension, string text)
    {
        // Neither a success nor anything handed out.
        Assert.False(Files.With(extension, text, path => extension switch
        {
            ".svg" => new SvgExchanger().DoImport(path, out var bodies) | bodies != null,
            ".dxf" => Sketch(new DxfExchanger(), path),
            ".plt" => Sketch(new PltExchanger(), path),
            _ => Sketch(new AiExchanger(), path),
        }));
        // The non-short-circuit | evaluates every part. The result is false only when the import
        // failed and both points and segments came back null, which is the same rule as the SVG
        // arm.
        static bool Sketch(ISketchImporter importer, string path) => importer.DoImport(path, out var p, out var s, out _) | p != null | s != null;
    }
}
