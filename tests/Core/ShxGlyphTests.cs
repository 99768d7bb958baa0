using System;
using System.IO;
using System.Linq;
using System.Text;
using IxMilia.Shx;
using TELVIBEX.Core.Shapes;
using Xunit;

namespace TELVIBEX.Tests.Core;

public class ShxGlyphTests
{
    /// <summary>
    /// A shapes 1.0 font with the info shape and 'A': a line up to (4,4), a line down to (8,0),
    /// pen up, a move to (10,0), pen down, a half circle of radius 2 from octant 0 counter-clockwise.
    /// </summary>
    private static string WriteFont()
    {
        byte[] info = [.. Encoding.ASCII.GetBytes("TEST\0"), 10, 2, 0, 0];
        byte[] glyph = [.. Encoding.ASCII.GetBytes("A\0"), 0x42, 0x4E, 0x02, 0x20, 0x01, 0x0A, 2, 0x04, 0x00];
        var data = new MemoryStream();
        data.Write(Encoding.ASCII.GetBytes("AutoCAD-86 shapes 1.0\r\n\x1A"));
        foreach (ushort value in new ushort[] { 0, 65, 2, 0, (ushort)info.Length, 65, (ushort)glyph.Length })
            data.Write(BitConverter.GetBytes(value));
        data.Write(info);
        data.Write(glyph);
        var path = Path.Combine(Path.GetTempPath(), $"shx-{Guid.NewGuid():N}.shx");
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    [Fact]
    public void GlyphCodesBecomeLinesArcsAndAdvance()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var path = WriteFont();
        try
        {
            var font = ShxFont.Load(path);
            var segments = font.GetGlyphGeometries('A').SelectMany(s => s).ToList();

            Assert.Equal(3, segments.Count);
            var up = Assert.IsType<ShxGeoLine>(segments[0]);
            var down = Assert.IsType<ShxGeoLine>(segments[1]);
            Assert.Equal((0f, 0f, 4f, 4f), (up.P1.X, up.P1.Y, up.P2.X, up.P2.Y));
            Assert.Equal((4f, 4f, 8f, 0f), (down.P1.X, down.P1.Y, down.P2.X, down.P2.Y));
            var arc = Assert.IsType<ShxGeoArc>(segments[2]);
            Assert.Equal((8f, 0f, 2f), (arc.Center.X, arc.Center.Y, arc.Radius));
            Assert.Equal(Math.PI, arc.EndAngle - arc.StartAngle, 5);
            // The pen ends on the far side of the half circle: (6,0) is left of where it started.
            Assert.Equal(6f, font.GetCharacterWidth('A'), 4);
            Assert.Empty(font.GetGlyphGeometries('B'));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
