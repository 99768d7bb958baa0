/*
 * Writes an empty STL solid and a JSON spec into a temporary folder and checks
 * ReliefDemoSpec.TryLoad. A preview spec resolves the STL path relative to the spec file, and its
 * action and preset are normalized. A mark spec without laserOutputEnabled is refused, with an
 * error that names that field.
 */
using TELVIBEX.Window;
using Xunit;

namespace TELVIBEX.Tests.Window;

public class ReliefDemoSpecTests
{
    [Fact]
    public void ASpecResolvesItsModelAndPresetAndMarkingNeedsItsOwnAuthorisation()
    {
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            File.WriteAllText(Path.Combine(root, "part.stl"), "solid part\nendsolid part\n");
            string spec = Path.Combine(root, "demo.json");
            File.WriteAllText(spec, """{ "stl": "part.stl", "action": "Preview", "deepExecutionMode": "point", "qualityPreset": "fine", "scaleBy": "height", "targetSizeMm": 20 }""");
            Assert.True(ReliefDemoSpec.TryLoad(spec, out var loaded, out _));
            Assert.Equal(Path.Combine(root, "part.stl"), loaded.ResolvedStlPath);
            Assert.Equal("preview", loaded.NormalizedAction);
            Assert.Equal("dotfine", loaded.PresetCommandParameter);
            // With deepExecutionMode set to point, the loaded spec is expected to report no
            // continuous scan.
            Assert.False(loaded.UsesContinuousScan);

            File.WriteAllText(spec, """{ "stl": "part.stl", "action": "mark" }""");
            Assert.False(ReliefDemoSpec.TryLoad(spec, out _, out var error));
            Assert.Contains("laserOutputEnabled", error);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
