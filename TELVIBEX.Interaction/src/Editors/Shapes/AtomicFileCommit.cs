using System;
using System.IO;

namespace TELVIBEX.Interaction.Editors.Shapes;

/// <summary>
/// Writes a file whole or not at all: the content goes to a temporary file beside the target,
/// which then takes the target's place in one step.
/// </summary>
internal static class AtomicFileCommit
{
    /// <summary>
    /// A new hidden name in the target's directory, so the final move stays on one volume.
    /// </summary>
    internal static string CreateTemporaryPath(string file)
    {
        var target = Path.GetFullPath(file);
        return Path.Combine(Path.GetDirectoryName(target)!, "." + Path.GetFileName(target) + "." + Guid.NewGuid().ToString("N") + ".tmp");
    }

    /// <summary>
    /// Puts the written temporary file in the target's place, replacing an existing target.
    /// </summary>
    internal static void Commit(string temp, string file)
    {
        if (File.Exists(file)) File.Replace(temp, file, null);
        else File.Move(temp, file);
    }
}
