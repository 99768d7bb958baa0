using System.IO;

namespace TELVIBEX.Common;

/// <summary>
/// Replaces a file in one step: the new content is written to a temporary file next to the target
/// and then moved over it, so a reader sees either the old file or the whole new one.
/// </summary>
public static class AtomicFileCommit
{
    /// <summary>
    /// A path that does not exist yet, in the target's directory (so that the final move stays on
    /// one volume).
    /// </summary>
    public static string CreateTemporaryPath(string target)
    {
        ArgumentException.ThrowIfNullOrEmpty(target);
        string directory = Path.GetDirectoryName(Path.GetFullPath(target))!;
        return Path.Combine(directory, "." + Path.GetFileName(target) + "." + Guid.NewGuid().ToString("N") + ".tmp");
    }

    /// <summary>
    /// Moves the temporary file over the target, replacing it when it exists.
    /// </summary>
    public static void Commit(string temporary, string target)
    {
        if (File.Exists(target))
            File.Replace(temporary, target, null);
        else
            File.Move(temporary, target);
    }
}
