/*
 * Turns a font file path into a display name for font lists. It reads the font's Win32 family and
 * face names through WPF's GlyphTypeface, joins a Chinese family name with a non-regular face
 * name, and maps the result to Simplified Chinese through LCMapStringEx. Results are stored per
 * path in a process-wide, case-insensitive concurrent dictionary until Invalidate removes that
 * entry. ResolveFamilyDisplayName applies the same Chinese-name preference to a FontFamily, and
 * HasChineseName lets callers sort Chinese-named fonts ahead of the rest.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Markup;
using System.Windows.Media;

namespace TELVIBEX.Interaction.Utilities;

/// <summary>
/// 将字体文件名解析为"字族名 + 字面名"展示名（形如 "汉仪旗黑 W7"）。
/// 规则：
///   - 非 .ttf/.ttc/.otf 后缀直接返回文件名去扩展名。
///   - 字族名取 GlyphTypeface.Win32FamilyNames 中 zh-Hans/zh-CN/zh 条目；
///     字面名取 Win32FaceNames 中 zh-Hans/zh-CN/zh，其次 en-US/en；非常规字面且字族名不以其结尾时拼接。
///   - 解析失败或无中文字族 → 返回文件名去扩展名。
///   - 拼接后的展示名经 LCMapStringEx 转为简体。
/// 结果按字体文件路径（不区分大小写）在进程生命周期内缓存。
/// </summary>
public static class FontPackNaming
{
    /// <summary>转换：将一个字符串的繁体字映射为相应的简体字。与从 kernel32.dll 导入的 LCMapStringEx 配合使用。</summary>
    private const uint LCMAP_SIMPLIFIED_CHINESE = 0x02000000;

    /// <summary>
    /// kernel32!LCMapStringEx 平台调用。
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int LCMapStringEx(string lpLocaleName, uint dwMapFlags, string lpSrcStr, int cchSrc,
        StringBuilder lpDestStr, int cchDest, nint lpVersionInformation, nint lpReserved, nint sortHandle);

    /// <summary>
    /// Keyed by the path exactly as passed in, compared ignoring case. It also holds fallback file
    /// names, so a font that failed to load is not read again until Invalidate removes its entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> _Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly string[] _TtfExtensions = [".ttf", ".ttc", ".otf"];

    /// <summary>查字体展示名（拼接名）。</summary>
    public static string ResolveDisplayName(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
            return filePath ?? string.Empty;

        var rawName = Path.GetFileNameWithoutExtension(filePath);
        var extension = Path.GetExtension(filePath);
        // A path with no extension gives an empty extension, which is not in the list, so the bare
        // file name is returned; names that return here are never cached.
        if (Array.IndexOf(_TtfExtensions, extension.ToLowerInvariant()) < 0)
            return rawName;

        if (_Cache.TryGetValue(filePath, out var cached))
            return cached;

        var displayName = rawName;
        try
        {
            // The Uri is built as absolute, so a relative path throws here and lands in the catch,
            // which keeps the file name.
            var glyphTypeface = new GlyphTypeface(new Uri(filePath, UriKind.Absolute));
            var family = _Pick(glyphTypeface.Win32FamilyNames, "zh-Hans", "zh-CN", "zh");
            if (!string.IsNullOrWhiteSpace(family))
            {
                family = family.Trim();
                // Chinese face names are preferred, then English. For example, family 汉仪旗黑 with
                // face W7 becomes 汉仪旗黑 W7, while a face of Regular, or a face the family already
                // ends with (Bold after Foo Bold), leaves the family unchanged.
                var fontFace = _Pick(glyphTypeface.Win32FaceNames, "zh-Hans", "zh-CN", "zh")
                    ?? _Pick(glyphTypeface.Win32FaceNames, "en-US", "en");
                if (!string.IsNullOrWhiteSpace(fontFace)
                    && !_IsRegularFace(fontFace.Trim())
                    && !family.EndsWith(fontFace.Trim(), StringComparison.OrdinalIgnoreCase))
                    family = $"{family} {fontFace.Trim()}";
                // Only reached when a Chinese family name exists; a font with only English names
                // keeps its file name.
                displayName = _ToSimplifiedChinese(family);
            }
        }
        catch
        {
            // 字体读取失败时保留原始文件名作为显示名。
        }

        _Cache[filePath] = displayName;
        return displayName;
    }

    /// <summary>使缓存条目失效（字体文件重命名 / 删除 / 替换后强制重新读取）。</summary>
    public static void Invalidate(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return;

        _Cache.TryRemove(filePath, out _);
    }

    /// <summary>判定展示名是否为中文（至少一个 U+4E00–U+9FFF）。</summary>
    public static bool HasChineseName(string? displayName)
    {
        if (string.IsNullOrEmpty(displayName))
            return false;

        // Only the basic CJK Unified Ideographs block counts; characters outside it, such as
        // extension-block ideographs, do not.
        foreach (var c in displayName)
            if (c >= '\u4E00' && c <= '\u9FFF')
                return true;

        return false;
    }

    /// <summary>解析 FontFamily 的字族展示名。优先 zh-Hans/zh-CN/zh；无中文名时返回 FontFamily.Source。</summary>
    public static string ResolveFamilyDisplayName(System.Windows.Media.FontFamily family)
    {
        if (family == null)
            return string.Empty;

        // FamilyNames 是 XML 语言（IETF 标签），不是 Win32 区域语言。
        var chineseName = _PickXml(family.FamilyNames, "zh-Hans", "zh-CN", "zh");
        if (!string.IsNullOrWhiteSpace(chineseName))
            return _ToSimplifiedChinese(chineseName.Trim());

        return family.Source;
    }

    /// <summary>从 LanguageSpecificStringDictionary（XML 语言标签）按前缀取值（zh-Hans → zh-CN → zh）。</summary>
    private static string? _PickXml(LanguageSpecificStringDictionary names, params string[] prefixes)
    {
        if (names == null || names.Count == 0) return null;
        foreach (var p in prefixes)
        {
            foreach (var kv in names)
            {
                // Same prefix-priority search as _Pick, but over XML language tags instead of
                // CultureInfo names.
                if (kv.Key?.IetfLanguageTag != null && kv.Key.IetfLanguageTag.StartsWith(p, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(kv.Value))
                    return kv.Value;
            }
        }
        return null;
    }

    private static string _ToSimplifiedChinese(string s)
    {
        if (string.IsNullOrEmpty(s))
            return s;

        try
        {
            // A cchSrc of -1 treats the source as null-terminated, so the returned count includes
            // the terminator; the buffer of twice the length plus two (12 for a 5-character name)
            // leaves room for that. A zero result means the call failed, and the input is returned
            // unchanged.
            var builder = new StringBuilder(s.Length * 2 + 2);
            var result = LCMapStringEx("zh-CN", LCMAP_SIMPLIFIED_CHINESE, s, -1, builder, builder.Capacity, nint.Zero, nint.Zero, nint.Zero);
            if (result > 0)
                return builder.ToString();
        }
        catch
        {
            // 转换失败（平台调用异常 / 字体特殊字符集）时返回原始字符串，不影响主流程。
        }
        return s;
    }

    private static string? _Pick(IDictionary<CultureInfo, string> names, params string[] prefixes)
    {
        if (names == null || names.Count == 0)
            return null;

        // The outer loop over prefixes makes the argument order the priority rather than the
        // dictionary's order. The zh prefix also matches names such as zh-TW, whose Traditional
        // text the caller then maps to Simplified.
        foreach (var prefix in prefixes)
        {
            foreach (var item in names)
            {
                if (item.Key != null
                    && item.Key.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(item.Value))
                    return item.Value;
            }
        }
        return null;
    }

    /// <summary>
    /// Faces listed here count as the default face and are never appended; the English names ignore
    /// case, while the Chinese spellings must match exactly.
    /// </summary>
    private static bool _IsRegularFace(string face)
        => face.Equals("Regular", StringComparison.OrdinalIgnoreCase)
            || face.Equals("Normal", StringComparison.OrdinalIgnoreCase)
            || face.Equals("Book", StringComparison.OrdinalIgnoreCase)
            || face is "常规" or "標準" or "标准" or "正常" or "規則";
}
