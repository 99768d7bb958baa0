/*
 * Keeps one parsed dot-matrix font per full path for the life of the process. Paths are compared
 * without regard to case. Loading happens inside the lock, so two threads cannot parse the same
 * file at once, and a load that throws leaves nothing cached.
 */
using System.IO;

namespace TELVIBEX.Core.Auxiliary;

/// <summary>
/// 点阵字体缓存。整个应用生命周期内同一路径的字体只解析一次。
/// </summary>
public static class JczDmfFontCache
{
    private static readonly Dictionary<string, JczDmfFont> _Cache = new Dictionary<string, JczDmfFont>(StringComparer.OrdinalIgnoreCase);
    private static readonly object _Lock = new();

    public static JczDmfFont GetOrLoad(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        var key = Path.GetFullPath(path);
        lock (_Lock)
        {
            if (_Cache.TryGetValue(key, out var cached)) return cached;
            var loaded = JczDmfFont.Load(key);
            _Cache[key] = loaded;
            return loaded;
        }
    }
    public static void Clear()
    {
        lock (_Lock) _Cache.Clear();
    }

    public static void Invalidate(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        var key = Path.GetFullPath(path);
        lock (_Lock) _Cache.Remove(key);
    }
}
