/*
 * Stores start and close command lines in local settings and launches them through the shell at
 * startup and shutdown. Each run reloads the settings, skips a blank command, expands environment
 * variables and splits the text into an executable and its arguments. The working directory
 * becomes the executable's folder when that file exists. Any failure while building or starting
 * the process is swallowed.
 */
using System;
using System.Diagnostics;
using System.IO;
using TELVIBEX.Core;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// Both command lines default to empty, which turns the matching hook off.
/// </summary>
[Common.Serialization.SerializeType]
public sealed class SystemProgramLaunchSettings
{
    public const string SettingsKey = "SystemProgramLaunchSettings";

    [Common.Serialization.SerializeMember]
    public string StartProgramPath { get; set; } = string.Empty;

    [Common.Serialization.SerializeMember]
    public string CloseProgramPath { get; set; } = string.Empty;
}

public static class SystemProgramLauncher
{
    /// <summary>
    /// Without a current context or a saved entry, defaults are returned and both hooks do nothing.
    /// </summary>
    public static SystemProgramLaunchSettings LoadSettings()
    {
        return AppContext.Current?.LoadLocalSettings<SystemProgramLaunchSettings>(SystemProgramLaunchSettings.SettingsKey)
               ?? new SystemProgramLaunchSettings();
    }

    public static void SaveSettings(SystemProgramLaunchSettings settings)
    {
        ((CoreContext)AppContext.Current)?.SaveLocalSettings(SystemProgramLaunchSettings.SettingsKey, settings);
    }

    /// <summary>
    /// Settings are reloaded on every call, so the most recently saved command is used.
    /// </summary>
    public static void RunStartupProgram()
    {
        RunConfiguredProgram(LoadSettings().StartProgramPath, "startup");
    }

    public static void RunShutdownProgram()
    {
        RunConfiguredProgram(LoadSettings().CloseProgramPath, "shutdown");
    }

    private static void RunConfiguredProgram(string commandLine, string phase)
    {
        if (string.IsNullOrWhiteSpace(commandLine))
        {
            return;
        }

        try
        {
            var startInfo = CreateStartInfo(commandLine);
            // The started process is neither kept nor waited for.
            Process.Start(startInfo);
        }
        catch (Exception)
        {
            // A misconfigured hook must not block power-on or controlled shutdown.
        }
    }

    private static ProcessStartInfo CreateStartInfo(string commandLine)
    {
        var (fileName, arguments) = SplitCommandLine(Environment.ExpandEnvironmentVariables(commandLine.Trim()));
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            UseShellExecute = true
        };

        // The working directory is set only when the executable resolves to an existing file.
        if (File.Exists(fileName))
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(fileName));
            if (!string.IsNullOrWhiteSpace(directory))
            {
                startInfo.WorkingDirectory = directory;
            }
        }

        return startInfo;
    }

    private static (string FileName, string Arguments) SplitCommandLine(string commandLine)
    {
        if (commandLine.StartsWith("\"", StringComparison.Ordinal))
        {
            var closingQuote = commandLine.IndexOf('"', 1);
            // Requiring the closing quote past index 1 rejects an empty quoted name; unterminated
            // or empty quotes fall through to the rules below with the quote left in place.
            if (closingQuote > 1)
            {
                return (commandLine.Substring(1, closingQuote - 1), commandLine.Substring(closingQuote + 1).TrimStart());
            }
        }

        // Accept an unquoted absolute executable path containing spaces, but
        // keep normal whitespace-separated arguments for all other cases.
        if (File.Exists(commandLine))
        {
            return (commandLine, string.Empty);
        }

        // Prefixes ending at each whitespace are tried shortest first: for C:\Program
        // Files\Tool\run.exe -x, the prefix C:\Program does not exist, then C:\Program
        // Files\Tool\run.exe does, leaving -x as the arguments.
        foreach (var index in FindSpaceIndexes(commandLine))
        {
            var candidate = commandLine.Substring(0, index);
            if (File.Exists(candidate))
            {
                return (candidate, commandLine.Substring(index + 1).TrimStart());
            }
        }

        // The fallback splits at the first space only, so notepad a.txt gives notepad and a.txt;
        // with no space the whole text is the file name.
        var firstSpace = commandLine.IndexOf(' ');
        return firstSpace <= 0
            ? (commandLine, string.Empty)
            : (commandLine.Substring(0, firstSpace), commandLine.Substring(firstSpace + 1).TrimStart());
    }

    /// <summary>
    /// Collects the position of every whitespace character, including tabs, not only spaces.
    /// </summary>
    private static int[] FindSpaceIndexes(string value)
    {
        var indexes = new System.Collections.Generic.List<int>();
        for (var i = 0; i < value.Length; i++)
        {
            if (char.IsWhiteSpace(value[i]))
            {
                indexes.Add(i);
            }
        }

        return indexes.ToArray();
    }
}
