/*
 * Writes a minimal EZM3D header to a temporary file and reads it with
 * Ezm3DSceneReader.ReadEmbeddedModels under default EzmLimits. A model count of 0 gives an empty
 * result. Database version 11 or a header field given twice makes the reader throw
 * EzmReadException with a message ending in the expected text.
 */
using System.IO;
using System.Text;
using System.Threading;
using TELVIBEX.Exchange.Ezm3D;
using Xunit;

namespace TELVIBEX.Tests.Exchange;

public class EzmHeaderTests
{
    // Signature, header fields (10 = 4 bytes) ended by 9, an empty pen tag map, the database
    // version, no models, then the marker 2 that opens the next section.
    private static string File(double version, params ushort[] headerFields)
    {
        var s = new MemoryStream();
        var w = new BinaryWriter(s);
        w.Write(Encoding.ASCII.GetBytes("EZDraw By Eastern Logic-FILE02"));
        w.Write((ushort)8);
        // Each field id given is followed by a zero int, so passing 10 twice writes the same field
        // twice.
        foreach (ushort field in headerFields) { w.Write(field); w.Write(0); }
        w.Write((ushort)9);
        w.Write((ushort)65278); w.Write((ushort)65244);
        w.Write(version);
        w.Write(0u);
        w.Write(2u);
        // GetTempFileName creates an empty file, which these bytes then replace.
        string path = Path.GetTempFileName();
        System.IO.File.WriteAllBytes(path, s.ToArray());
        return path;
    }

    [Fact]
    public void HeaderWithNoModelsIsRead()
    {
        string path = File(12, 10);
        try { Assert.Empty(Ezm3DSceneReader.ReadEmbeddedModels(path, new EzmLimits(), CancellationToken.None)); }
        finally { System.IO.File.Delete(path); }
    }

    [Theory]
    [InlineData(11.0, new ushort[] { 10 }, "unsupported database version 11")]
    [InlineData(12.0, new ushort[] { 10, 10 }, "duplicate header field")]
    public void MalformedHeaderIsRejected(double version, ushort[] fields, string message)
    {
        string path = File(version, fields);
        try
        {
            var failure = Assert.Throws<EzmReadException>(() =>
                Ezm3DSceneReader.ReadEmbeddedModels(path, new EzmLimits(), CancellationToken.None));
            Assert.EndsWith(message, failure.Message);
        }
        finally { System.IO.File.Delete(path); }
    }
}
