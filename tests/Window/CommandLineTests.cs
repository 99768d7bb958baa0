/*
 * Checks CommandLine.Parse on the argument lists used for restarts and for the sample editor, on
 * each switch, and on malformed input. It also checks SingleInstanceCoordinator.ShouldBypass,
 * which lets the editor run as a second instance.
 */
using TELVIBEX.Window;
using Xunit;

namespace TELVIBEX.Tests.Window;

public class CommandLineTests
{
    [Fact]
    public void RestartArgumentsReopenTheDocumentWithoutWelcome()
    {
        // AppCommands' restart passes the document's path and -nowelcome.
        var cmd = CommandLine.Parse(["C:\\jobs\\plate.xd", "-nowelcome"]);
        Assert.True(cmd.HasPathToOpen);
        Assert.Equal("C:\\jobs\\plate.xd", cmd.PathToOpen);
        Assert.True(cmd.NoWelcome);
        Assert.False(cmd.CalibrationSampleEditor);
    }

    [Fact]
    public void RestartOfAnUnsavedDocumentOpensNoPath()
    {
        // An empty path argument counts as no document, while -nowelcome is still read.
        var cmd = CommandLine.Parse(["", "-nowelcome"]);
        Assert.False(cmd.HasPathToOpen);
        Assert.True(cmd.NoWelcome);
    }

    [Fact]
    public void SampleEditorArgumentsStartTheEditorOnTheSample()
    {
        // Mm3dCalibrationSampleEditor.CreateStartInfo's arguments.
        string[] args = ["-calibrationsampleeditor", "-nowelcome", "C:\\samples\\sample.xd"];
        var cmd = CommandLine.Parse(args);
        Assert.True(cmd.CalibrationSampleEditor);
        Assert.True(cmd.NoWelcome);
        Assert.Equal("C:\\samples\\sample.xd", cmd.PathToOpen);
        // The editor runs beside the primary instance that waits for it.
        Assert.True(SingleInstanceCoordinator.ShouldBypass(args));
    }

    [Fact]
    public void EachSwitchAndValueIsRead()
    {
        // -Sandbox is matched despite its capital letter, and the trailing bare argument becomes
        // the path to open.
        var cmd = CommandLine.Parse([
            "-Sandbox", "-nohardware", "-runscript", "s.js", "-reliefdemo", "demo.json",
            "-imagevectorverification", "verify.json", "-uipipelinetest", "-backgrounduitest", "a.dxf"]);
        Assert.True(cmd.EnableSandbox);
        Assert.True(cmd.DisableHardware);
        Assert.True(cmd.HasScriptToRun);
        Assert.Equal("s.js", cmd.ScriptToRun);
        Assert.True(cmd.HasReliefDemoSpec);
        Assert.Equal("demo.json", cmd.ReliefDemoSpec);
        Assert.True(cmd.HasImageVectorVerificationSpec);
        Assert.Equal("verify.json", cmd.ImageVectorVerificationSpec);
        Assert.True(cmd.EnableUiPipelineTest);
        Assert.True(cmd.EnableBackgroundUiTest);
        Assert.Equal("a.dxf", cmd.PathToOpen);
        Assert.False(cmd.NoWelcome);
        Assert.False(cmd.CalibrationSampleEditor);
    }

    [Fact]
    public void MalformedArgumentsAreSkippedWithoutTakingTheNextSwitchOrPath()
    {
        // A value switch followed by another switch has no value; an unknown switch is no path;
        // a value switch at the end has no value.
        var cmd = CommandLine.Parse(["-runscript", "-nowelcome", "-bogus", "first.xd", "second.xd", "-reliefdemo"]);
        // -runscript does not take -nowelcome as its script, and -nowelcome still counts. -bogus
        // is skipped rather than opened, first.xd wins over second.xd, and the trailing
        // -reliefdemo has no value and sets nothing.
        Assert.False(cmd.HasScriptToRun);
        Assert.True(cmd.NoWelcome);
        Assert.Equal("first.xd", cmd.PathToOpen);
        Assert.False(cmd.HasReliefDemoSpec);
        // A plain document path does not bypass the single-instance check.
        Assert.False(SingleInstanceCoordinator.ShouldBypass(["first.xd"]));
    }
}
