using System;
using System.IO;
using System.Text.Json;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt.Helper;
using Xunit;

namespace TELVIBEX.Tests.Occt;

public class StepWorkerHandOverTests
{
    /// <summary>
    /// The isolated import worker, given exact data (the cached path), leaves what the parent
    /// reads: model.brep with the same bytes, marked complete by exact-ready.txt, the global display
    /// and the display carrier, and a successful result.json.
    /// </summary>
    [Fact]
    public void WorkerLeavesTheFilesTheParentReads()
    {
        var body = new Body();
        Assert.True(body.AddShape(new Rectangle()));
        byte[] exact = BRepExchange.WriteBinary(body.GetBRep());
        string directory = Path.Combine(Path.GetTempPath(), "step-worker-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            string source = Path.Combine(directory, "cached-model.brep");
            File.WriteAllBytes(source, exact);
            File.WriteAllText(Path.Combine(directory, "source.txt"), source);

            Assert.Equal(0, StepReader.RunIsolatedImportWorker(directory));

            Assert.True(File.Exists(Path.Combine(directory, "exact-ready.txt")));
            Assert.Equal(exact, File.ReadAllBytes(Path.Combine(directory, "model.brep")));
            Assert.NotNull(BRepExchange.ReadBinary(File.ReadAllBytes(Path.Combine(directory, "display.global.brep"))));
            Assert.NotNull(BRepExchange.ReadBinary(File.ReadAllBytes(Path.Combine(directory, "display.brep"))));
            using var reply = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "result.json")));
            Assert.True(reply.RootElement.GetProperty("Success").GetBoolean());
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }
}
