/*
 * Builds and caches sorted lists of TrueType/OpenType font files and two groups of SHX font files
 * found in configured directories, each paired with a display name. Every GetAsync call probes the
 * directories again, recording each resolved path with its last-write time. It compares that,
 * together with the current culture name, to the previous request, and on any difference replaces
 * the cache with one built from the new request. Invalidate drops the cache and raises
 * Invalidated, and the static constructor makes ApplicationFontCatalog.Invalidated also clear the
 * shared instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace TELVIBEX.Interaction.Utilities;

internal sealed record LegacyTextFontEntry(string Name, string FullPath);

internal sealed record LegacyTextFontCatalogSnapshot(
    IReadOnlyList<LegacyTextFontEntry> TrueType,
    IReadOnlyList<LegacyTextFontEntry> ChineseShx,
    IReadOnlyList<LegacyTextFontEntry> EnglishShx);

/// <summary>
/// 旧版文字样式字体目录缓存。以当前区域设置和依赖目录的修改时间为刷新条件。
/// </summary>
internal sealed class LegacyTextFontCatalog
{
    /// <summary>
    /// Path is null with ticks 0 when the directory was not found, and ticks are -1 when its
    /// timestamp could not be read, so each state compares differently from a real stamp.
    /// </summary>
    private readonly record struct DirectoryStamp(string? Path, long LastWriteTicks);

    private sealed record Request(
        string Culture,
        DirectoryStamp[] TrueType,
        DirectoryStamp[] ChineseShx,
        DirectoryStamp[] EnglishShx)
    {
        /// <summary>
        /// Arrays are compared element by element, because record equality alone would compare
        /// array references and never match a fresh probe.
        /// </summary>
        internal bool Matches(Request other)
            => Culture == other.Culture
                && TrueType.SequenceEqual(other.TrueType)
                && ChineseShx.SequenceEqual(other.ChineseShx)
                && EnglishShx.SequenceEqual(other.EnglishShx);
    }

    /// <summary>
    /// Relative entries are searched upward from the application base directory, so both a
    /// source-tree layout and a deployed Resources layout can be found; the rooted Windows fonts
    /// path is used as given.
    /// </summary>
    internal static readonly LegacyTextFontCatalog Shared = new(
        AppDomain.CurrentDomain.BaseDirectory,
        ["Source\\TELVIBEX.Resources\\Cn", "Resources\\Cn", @"C:\Windows\Fonts"],
        ["Source\\TELVIBEX.Resources\\CnFonts", "Resources\\CnFonts"],
        ["Source\\TELVIBEX.Resources\\EnFonts", "Resources\\EnFonts"]);

    static LegacyTextFontCatalog()
        => ApplicationFontCatalog.Invalidated += (_, _) => Shared.Invalidate();

    internal event EventHandler? Invalidated;

    private readonly object _Sync = new();
    private readonly string _BaseDirectory;
    private readonly string[] _TrueTypePaths;
    private readonly string[] _ChineseShxPaths;
    private readonly string[] _EnglishShxPaths;
    private readonly Func<string, string> _ResolveName;
    private Request? _Request;
    private DeferredValueCache<LegacyTextFontCatalogSnapshot>? _Cache;

    internal LegacyTextFontCatalog(
        string baseDirectory,
        string[] trueTypePaths,
        string[] chineseShxPaths,
        string[] englishShxPaths,
        Func<string, string>? resolveName = null)
    {
        _BaseDirectory = baseDirectory;
        // Copies the arrays so later changes by the caller do not alter what is probed.
        _TrueTypePaths = trueTypePaths.ToArray();
        _ChineseShxPaths = chineseShxPaths.ToArray();
        _EnglishShxPaths = englishShxPaths.ToArray();
        _ResolveName = resolveName ?? FontPackNaming.ResolveDisplayName;
    }

    internal Task<LegacyTextFontCatalogSnapshot> GetAsync()
    {
        // Probing touches the file system outside the lock, so concurrent callers may each probe;
        // only the comparison and the swap are serialized.
        var request = new Request(
            CultureInfo.CurrentCulture.Name,
            _Probe(_TrueTypePaths), _Probe(_ChineseShxPaths), _Probe(_EnglishShxPaths));
        lock (_Sync)
        {
            if (_Request == null || !_Request.Matches(request))
            {
                _Request = request;
                // The factory captures the local request rather than reading _Request, so a build
                // scans exactly the directories that were stamped, even if another call has since
                // replaced _Request.
                _Cache = new DeferredValueCache<LegacyTextFontCatalogSnapshot>(() => _Build(request));
            }
            return _Cache!.GetAsync();
        }
    }

    internal bool TryGetCached(out LegacyTextFontCatalogSnapshot snapshot)
    {
        lock (_Sync)
        {
            // Checks only the culture and not the directory stamps, so it answers without touching
            // the disk; a changed directory is picked up on the next GetAsync.
            if (_Request != null
                && _Request.Culture == CultureInfo.CurrentCulture.Name
                && _Cache != null)
                return _Cache.TryGetValue(out snapshot);
        }

        snapshot = null!;
        return false;
    }

    internal void Invalidate()
    {
        lock (_Sync)
        {
            _Request = null;
            _Cache = null;
        }

        // Raised after the lock is released, so handlers run without holding it.
        Invalidated?.Invoke(this, EventArgs.Empty);
    }

    private DirectoryStamp[] _Probe(IEnumerable<string> paths) => paths.Select(_Resolve).ToArray();

    private LegacyTextFontCatalogSnapshot _Build(Request request)
    {
        var culture = CultureInfo.GetCultureInfo(request.Culture);
        return new LegacyTextFontCatalogSnapshot(
            _Scan(request.TrueType, ["*.ttf", "*.ttc", "*.otf"], culture),
            _Scan(request.ChineseShx, ["*.shx"], culture),
            _Scan(request.EnglishShx, ["*.shx"], culture));
    }

    private IReadOnlyList<LegacyTextFontEntry> _Scan(
        IEnumerable<DirectoryStamp> directories,
        IEnumerable<string> patterns,
        CultureInfo culture)
    {
        var items = new List<LegacyTextFontEntry>();
        // Lowercased paths let a file reached through two listed directories appear only once,
        // keeping the entry from the first directory.
        var seen = new HashSet<string>();
        foreach (var directory in directories)
        {
            if (string.IsNullOrEmpty(directory.Path))
                continue;
            foreach (var pattern in patterns)
            {
                string[] files;
                try { files = Directory.GetFiles(directory.Path, pattern); }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                foreach (var fullPath in files)
                {
                    if (!seen.Add(fullPath.ToLower(culture)))
                        continue;
                    string name;
                    // Only these exception types are absorbed; any other exception from a custom
                    // resolver escapes and fails the whole build.
                    try { name = _ResolveName(fullPath); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or NotSupportedException)
                    {
                        // 展示名解析是辅助信息；无法解析时保留文件名，避免整个捆绑目录从字体列表中消失。
                        name = Path.GetFileNameWithoutExtension(fullPath);
                    }
                    items.Add(new LegacyTextFontEntry(name, fullPath));
                }
            }
        }
        // Chinese-named entries come first, then the rest in culture order ignoring case; for
        // example 黑体, simplex and Arial sort as 黑体, Arial, simplex.
        return Array.AsReadOnly(items.OrderBy(item => FontPackNaming.HasChineseName(item.Name) ? 0 : 1)
            .ThenBy(item => item.Name, StringComparer.Create(culture, true)).ToArray());
    }

    internal static string? FindDirectoryUpwards(string startPath, string targetRelativePath)
    {
        // Walks from startPath up to the root and returns the first ancestor path under which the
        // relative path exists, such as from bin\Debug up to a folder holding
        // Source\TELVIBEX.Resources\Cn; returns null if none has it.
        for (DirectoryInfo? item = new(startPath); item != null; item = item.Parent)
        {
            var path = Path.Combine(item.FullName, targetRelativePath);
            if (Directory.Exists(path))
                return path;
        }
        return null;
    }

    private DirectoryStamp _Resolve(string path)
    {
        var resolved = Path.IsPathRooted(path) ? path : FindDirectoryUpwards(_BaseDirectory, path);
        // A missing directory still yields a stamp, so when it later appears the request changes
        // and the catalog is rebuilt.
        if (string.IsNullOrEmpty(resolved) || !Directory.Exists(resolved))
            return new DirectoryStamp(null, 0);
        try { return new DirectoryStamp(resolved, Directory.GetLastWriteTimeUtc(resolved).Ticks); }
        catch (IOException) { return new DirectoryStamp(resolved, -1); }
        catch (UnauthorizedAccessException) { return new DirectoryStamp(resolved, -1); }
    }
}
