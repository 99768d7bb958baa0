/*
 * Builds a sorted and cached list of font display names from a few search directories, and maps a
 * display name or a file base name to a font file path. The first call to either public method
 * scans all directories once and fills both caches; GetFontPath can also probe the directories
 * directly and falls back to fixed system font files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    /// <summary>
    /// 项目内字体包提供者：只扫描有限白名单目录中的字体文件。
    /// 白名单为项目资源中的中文字体目录和系统字体目录。
    /// </summary>
    public static class ProjectFontProvider
    {
        /// <summary>
        /// Relative entries are resolved by walking up from the application base directory; the
        /// rooted entry is used directly.
        /// </summary>
        private static readonly string[] _SearchPaths = new[]
        {
            @"Source\TELVIBEX.Resources\Cn",
            @"Resources\Cn",
            @"C:\Windows\Fonts"
        };

        private static readonly string[] _Patterns = new[] { "*.ttf", "*.ttc", "*.otf" };

        /// <summary>
        /// Null until the first scan; its non-null value is what marks the scan as done.
        /// </summary>
        private static List<string> _Names;
        private static Dictionary<string, string> _DisplayToPath;

        /// <summary>
        /// 获取项目字体包列表。
        /// 首次调用时扫描白名单目录，之后返回缓存结果。
        /// </summary>
        public static IReadOnlyList<string> GetFontNames()
        {
            _EnsureScanned();
            return _Names;
        }

        /// <summary>扫描一次白名单目录并缓存结果。</summary>
        private static void _EnsureScanned()
        {
            if (_Names != null)
            {
                return;
            }

            _DisplayToPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var items = new List<(string display, string path)>();

            foreach (var relPath in _SearchPaths)
            {
                string dir = Path.IsPathRooted(relPath) ? relPath : _FindDirectoryUpwards(AppDomain.CurrentDomain.BaseDirectory, relPath);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                {
                    continue;
                }

                foreach (var pattern in _Patterns)
                {
                    string[] files;
                    try
                    {
                        files = Directory.GetFiles(dir, pattern);
                    }
                    catch
                    {
                        continue;
                    }

                    foreach (var file in files)
                    {
                        string baseName = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
                        // Duplicates are matched by base name without regard to case, and the
                        // first file found wins, so a font in an earlier search path hides a
                        // same-named one later in the list or with another extension.
                        if (!seen.Add(baseName))
                        {
                            continue;
                        }

                        items.Add((TELVIBEX.Interaction.Utilities.FontPackNaming.ResolveDisplayName(file), file));
                    }
                }
            }

            var names = new List<string>();
            // Names that FontPackNaming reports as Chinese come first, then all names are sorted
            // alphabetically by the current culture, ignoring case; when two files resolve to the
            // same display name, only the first in this order is kept.
            foreach (var item in items.OrderBy(i => TELVIBEX.Interaction.Utilities.FontPackNaming.HasChineseName(i.display) ? 0 : 1).ThenBy(i => i.display, StringComparer.CurrentCultureIgnoreCase))
            {
                if (!_DisplayToPath.ContainsKey(item.display))
                {
                    _DisplayToPath[item.display] = item.path;
                    names.Add(item.display);
                }
            }

            _Names = names;
        }

        /// <summary>
        /// 显示名 → 完整路径。
        /// 找不到时回退到系统的 Arial 或微软雅黑字体文件。
        /// </summary>
        /// <param name="name">字体显示名或文件基本名（不含扩展名）。</param>
        /// <returns>找到的文件完整路径；无可用字体时返回 null。</returns>
        public static string GetFontPath(string name)
        {
            if (!string.IsNullOrWhiteSpace(name))
            {
                _EnsureScanned();
                // The file is checked again because it may have been removed since the scan.
                if (_DisplayToPath.TryGetValue(name, out var path) && File.Exists(path))
                {
                    return path;
                }

                foreach (var relPath in _SearchPaths)
                {
                    string dir = Path.IsPathRooted(relPath) ? relPath : _FindDirectoryUpwards(AppDomain.CurrentDomain.BaseDirectory, relPath);
                    if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                    {
                        continue;
                    }

                    foreach (var ext in new[] { ".ttf", ".ttc", ".otf" })
                    {
                        // Next the name is tried as a file base name in every search directory,
                        // for example "simhei" matches simhei.ttf, .ttc or .otf, in that order.
                        string candidate = Path.Combine(dir, name + ext);
                        if (File.Exists(candidate))
                        {
                            return candidate;
                        }
                    }
                }
            }

            // A null, empty or whitespace name skips straight to these fixed fallback files; null
            // is returned only when neither exists.
            foreach (var fallback in new[] { @"C:\Windows\Fonts\arial.ttf", @"C:\Windows\Fonts\msyh.ttc" })
            {
                if (File.Exists(fallback))
                {
                    return fallback;
                }
            }

            return null;
        }

        private static string _FindDirectoryUpwards(string startPath, string targetRelativePath)
        {
            // Tries the target under each ancestor in turn, for example X\bin\Debug, then X\bin,
            // then X, and returns the first that exists, or null after the root.
            for (var current = new DirectoryInfo(startPath); current != null; current = current.Parent)
            {
                string candidate = Path.Combine(current.FullName, targetRelativePath);
                if (Directory.Exists(candidate))
                {
                    return candidate;
                }
            }
            return null;
        }
    }
}
