/*
 * Runs IModelImporter implementations on inputs written by Files.With and checks the resulting
 * bodies, metadata pens and diagnostics. The inputs are an .lbrn2 project, an .rd command stream
 * scrambled by Rd, and an EZM3D file holding one embedded mesh. Unreadable inputs must come back
 * as a single diagnostic with a code and message, not as an exception.
 */
using System.IO;
using System.Text;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Exchange.Ezm3D;
using TELVIBEX.Exchange.LightBurn;
using TELVIBEX.Occt;
using Xunit;
using static TELVIBEX.Core.Shapes.Boolean2DTool;

namespace TELVIBEX.Tests.Exchange;

public class ModelImportTests
{
    private static ModelImportResult Import(IModelImporter importer, string extension, object content) =>
        Files.With(extension, content, path => importer.Import(new ModelImportRequest(path)));

    /// <summary>
    /// The cast assumes the body's shape is a PathCurve.
    /// </summary>
    private static List<CurvePath> Paths(TELVIBEX.Core.Topology.Body body) => ((PathCurve)body.Shape).GetCurvePaths();

    [Fact]
    public void LightBurnShapesLandOnTheirCutSettingPens()
    {
        var result = Import(new LightBurnExchanger(), ".lbrn2", """
            <LightBurnProject>
              <CutSetting type="Scan"><index Value="1"/><speed Value="100"/><maxPower Value="150"/>
                <numPasses Value="0"/><frequency Value="20000"/><interval Value="0.1"/><crossHatch Value="1"/></CutSetting>
              <Shape Type="Rect" CutIndex="1" W="20" H="10" Cr="0"><XForm>1 0 0 1 50 60</XForm></Shape>
              <Shape Type="Path" CutIndex="2"><VertList>V0 0V10 0c0x12c0y5V10 10</VertList><PrimList>L0 1B1 2</PrimList></Shape>
              <Shape Type="Text" CutIndex="1"/>
            </LightBurnProject>
            """);
        Assert.True(result.Success);
        // The Text shape yields no body, leaving one body for each of the other two shapes, on
        // pens 1 and 2.
        Assert.Equal([1, 2], result.Bodies.Select(b => b.PenNumber));
        // A 20 × 10 rectangle centred on the XForm's translation (50,60) spans x 40 to 60 and y 55
        // to 65.
        Assert.Equal([new Pnt2d(40, 55), new Pnt2d(60, 55), new Pnt2d(60, 65), new Pnt2d(40, 65)],
            Assert.Single(Paths(result.Bodies[0])).Segments.Select(s => s.StartPoint));
        var path = Assert.Single(Paths(result.Bodies[1]));
        // PrimList's B1 2 becomes a Bezier from vertex 1 (10,0) to vertex 2 (10,10), and the path
        // stays open.
        var bezier = Assert.IsType<Bezier3Segment>(path.Segments[1]);
        Assert.Equal((false, new Pnt2d(10, 0), new Pnt2d(10, 10)), (path.IsClosed, bezier.StartPoint, bezier.EndPoint));

        var pen = result.Metadata.Pens.Single(p => p.Index == 1);
        // As read here, maxPower 150 gives power 100, numPasses 0 gives one pass, frequency 20000
        // gives 20, and the current pen is 1.
        Assert.Equal((100.0, 100.0, 1, 20.0, 1), (pen.Speed, pen.Power, pen.Passes, pen.Frequency, result.Metadata.CurrentPen));
        var engraving = ((PathCurve)result.Bodies[0].Shape).Engraving;
        // The interval 0.1 becomes the hatch spacing, and crossHatch 1 turns on fill with the
        // cross-hatch style.
        Assert.Equal((100.0, 0.1, true, HatchStyle.CrossHatch), (engraving.Speed, engraving.HatchSpacing, engraving.IsFillEnabled, engraving.Style));
        Assert.Contains(result.Diagnostics, d => d.Code == "LIGHTBURN_COMPATIBILITY" && d.Message.Contains("'Text'"));
    }

    // Plain Ruida bytes, scrambled the way the file stores them.
    private static byte[] Rd(int[] plain) => plain.Select(p =>
        (byte)((((p & 0x7E) | ((p & 0x80) >> 7) | ((p & 0x01) << 7)) ^ 0x88) + 1)).ToArray();

    /// <summary>
    /// Splits value into count 7-bit groups, most significant first: N(1000, 5) is 0, 0, 0, 7, 104.
    /// </summary>
    private static int[] N(long value, int count) =>
        Enumerable.Range(0, count).Select(i => (int)((value >> (7 * (count - 1 - i))) & 0x7F)).ToArray();

    [Fact]
    public void RuidaCutsBetweenMovesBecomePathsOnTheLayerPen()
    {
        // Five-group coordinates are in thousandths of a millimetre, so N(1000,5) and N(2000,5)
        // give (1,2). As the expected segments show, the two-group steps are signed 14-bit values:
        // 0x4000 − 2000 stands for −2000 and takes Y from 2 to 0. The second pair of five-group
        // coordinates starts the second body.
        var result = Import(new LightBurnExchanger(), ".rd", Rd([
            0xCA, 0x02, 3, 0xC9, 0x04, 3, .. N(50_000, 5), 0xCA, 0x06, 3, .. N(0x0000FF, 5), 0xC6, 0x32, 3, .. N(0x3FFF, 2),
            0x88, .. N(1000, 5), .. N(2000, 5), 0xA9, .. N(3000, 2), .. N(0, 2), 0xAB, .. N(0x4000 - 2000, 2),
            0x88, .. N(0, 5), .. N(0, 5), 0xA8, .. N(1000, 5), .. N(0, 5), 0xD7]));
        Assert.True(result.Success);
        Assert.Equal([3, 3], result.Bodies.Select(b => b.PenNumber));
        Assert.Equal([(new Pnt2d(1, 2), new Pnt2d(4, 2)), (new Pnt2d(4, 2), new Pnt2d(4, 0))],
            Assert.Single(Paths(result.Bodies[0])).Segments.Select(s => (s.StartPoint, s.EndPoint)));
        var pen = Assert.Single(result.Metadata.Pens);
        Assert.Equal((3, 50.0, 100.0, 0xFFFF0000u), (pen.Index, pen.Speed, pen.Power, pen.ColorArgb));
    }

    // EZM3D up to its embedded models: one mesh model (kind 0) of triangles (a normal and three
    // corners each), then the marker 2 that opens the drawing section.
    private static byte[] Ezm3D(params double[][] triangles)
    {
        var s = new MemoryStream();
        var w = new BinaryWriter(s);
        w.Write(Encoding.ASCII.GetBytes("EZDraw By Eastern Logic-FILE02"));
        w.Write((ushort)8); w.Write((ushort)10); w.Write(0); w.Write((ushort)9);
        w.Write((ushort)65278); w.Write((ushort)65244);
        w.Write(12.0);
        w.Write(1u); // models
        w.Write(0u); w.Write(3u); w.Write(1u); w.Write((byte)0); w.Write(triangles.Length);
        // Each triangle is preceded by a uint 1 and written as 12 doubles.
        foreach (double[] triangle in triangles) { w.Write(1u); foreach (double v in triangle) w.Write(v); }
        w.Write(new byte[16 * 8]); // local transform
        w.Write((ushort)65278); w.Write((ushort)65244); w.Write(1u);
        w.Write(2u);
        return s.ToArray();
    }

    [Fact]
    public void Ezm3DEmbeddedMeshBecomesAMeshBodyOfItsCorners()
    {
        var result = Import(Ezm3DExchanger.EmbeddedModelImporter, ".ezm3d", Ezm3D([0, 0, 1, 0, 0, 0, 10, 0, 0, 0, 5, 2]));
        var body = Assert.Single(result.Bodies);
        Assert.Equal("MM3D 模型", body.Name);
        // The normal (0,0,1) from the first three doubles is not part of the triangle; only the
        // three corners are.
        Assert.Equal((new Pnt(0, 0, 0), new Pnt(10, 0, 0), new Pnt(0, 5, 2)), Assert.Single(Assert.IsType<MeshShape>(body.Shape).Triangles));
    }

    [Theory]
    [InlineData("lbrn", "LIGHTBURN_IMPORT_FAILED", "The file is not a LightBurn project.")]
    [InlineData("rd", "LIGHTBURN_IMPORT_FAILED", "The Ruida file ends inside a command.")]
    [InlineData("ezm3d", "EZM3D_READ_FAILED", "EZM3D 模型的三角网格为空。")] // a mesh without triangles
    public void UnreadableFileIsAFailedImport(string kind, string code, string message)
    {
        // The .lbrn root is not a project, the .rd input stops two bytes into a command, and
        // Ezm3D() with no arguments writes a mesh of zero triangles.
        var result = kind switch
        {
            "lbrn" => Import(new LightBurnExchanger(), ".lbrn", "<Project/>"),
            "rd" => Import(new LightBurnExchanger(), ".rd", Rd([0xCA, 0x02])),
            _ => Import(Ezm3DExchanger.EmbeddedModelImporter, ".ezm3d", Ezm3D()),
        };
        // Each failure produces exactly one diagnostic.
        var failure = Assert.Single(result.Diagnostics);
        Assert.Equal((code, message), (failure.Code, failure.Message));
    }
}
