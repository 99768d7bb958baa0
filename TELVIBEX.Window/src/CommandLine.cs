using System.Collections.Generic;

namespace TELVIBEX.Window;

/// <summary>
/// The program's parsed arguments. A switch starts with '-' and is matched without regard to
/// case; the first other argument is the path to open. The restart passes
/// <c>path -nowelcome</c> (an empty path when the document has no file), and the calibration
/// sample editor passes <c>-calibrationsampleeditor -nowelcome path</c>.
/// </summary>
public sealed class CommandLine
{
    internal const string NoWelcomeSwitch = "-nowelcome";
    internal const string CalibrationSampleEditorSwitch = "-calibrationsampleeditor";
    internal const string SandboxSwitch = "-sandbox";
    internal const string NoHardwareSwitch = "-nohardware";
    internal const string RunScriptSwitch = "-runscript";
    internal const string ReliefDemoSwitch = "-reliefdemo";
    internal const string ImageVectorVerificationSwitch = "-imagevectorverification";
    internal const string UiPipelineTestSwitch = "-uipipelinetest";
    internal const string BackgroundUiTestSwitch = "-backgrounduitest";

    public string? PathToOpen { get; private set; }
    public bool HasPathToOpen => !string.IsNullOrWhiteSpace(PathToOpen);
    public bool NoWelcome { get; private set; }
    public bool CalibrationSampleEditor { get; private set; }
    public bool EnableSandbox { get; private set; }
    public bool DisableHardware { get; private set; }
    public string? ScriptToRun { get; private set; }
    public bool HasScriptToRun => !string.IsNullOrWhiteSpace(ScriptToRun);
    public string? ReliefDemoSpec { get; private set; }
    public bool HasReliefDemoSpec => !string.IsNullOrWhiteSpace(ReliefDemoSpec);
    public string? ImageVectorVerificationSpec { get; private set; }
    public bool HasImageVectorVerificationSpec => !string.IsNullOrWhiteSpace(ImageVectorVerificationSpec);
    public bool EnableUiPipelineTest { get; private set; }
    public bool EnableBackgroundUiTest { get; private set; }

    /// <summary>
    /// Arguments that cannot be used (an unknown switch, a value switch with no value after it, a
    /// second path) are skipped, so a malformed argument never stops the start.
    /// </summary>
    public static CommandLine Parse(IReadOnlyList<string> args)
    {
        var cmd = new CommandLine();
        for (int i = 0; i < args.Count; i++)
        {
            string arg = args[i] ?? string.Empty;
            if (!arg.StartsWith('-'))
            {
                // The restart passes an empty path when the document has no file.
                if (arg.Length == 0)
                    continue;
                cmd.PathToOpen ??= arg;
                continue;
            }
            switch (arg.ToLowerInvariant())
            {
                case NoWelcomeSwitch: cmd.NoWelcome = true; break;
                case CalibrationSampleEditorSwitch: cmd.CalibrationSampleEditor = true; break;
                case SandboxSwitch: cmd.EnableSandbox = true; break;
                case NoHardwareSwitch: cmd.DisableHardware = true; break;
                case UiPipelineTestSwitch: cmd.EnableUiPipelineTest = true; break;
                case BackgroundUiTestSwitch: cmd.EnableBackgroundUiTest = true; break;
                case RunScriptSwitch: cmd.ScriptToRun = TakeValue(args, ref i) ?? cmd.ScriptToRun; break;
                case ReliefDemoSwitch: cmd.ReliefDemoSpec = TakeValue(args, ref i) ?? cmd.ReliefDemoSpec; break;
                case ImageVectorVerificationSwitch:
                    cmd.ImageVectorVerificationSpec = TakeValue(args, ref i) ?? cmd.ImageVectorVerificationSpec;
                    break;
            }
        }
        return cmd;
    }

    /// <summary>
    /// The value of a value switch is the next argument, unless that is missing, empty or another
    /// switch: then the switch is ignored and the next argument is read on its own.
    /// </summary>
    private static string? TakeValue(IReadOnlyList<string> args, ref int index)
    {
        if (index + 1 < args.Count && !string.IsNullOrWhiteSpace(args[index + 1]) &&
            !args[index + 1].StartsWith('-'))
            return args[++index];
        return null;
    }
}
