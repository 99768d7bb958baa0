using System.IO;

namespace TELVIBEX.Common;

public static class PathUtils
{
    /// <summary>
    /// The extension without its leading dot ("a/b.xd" gives "xd"), an empty string when the name
    /// has none, and null for a null path.
    /// </summary>
    public static string? GetExtensionWithoutPoint(string? path)
    {
        if (path == null)
            return null;
        string extension = Path.GetExtension(path);
        return extension.Length > 0 && extension[0] == '.' ? extension.Substring(1) : extension;
    }
}
