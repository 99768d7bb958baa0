/*
 * Finds the bold, italic or regular companion file of a font file, and reports which style a font
 * file has. The two-argument GetVariantPath first tries same-directory file-name guesses through
 * _FindSiblingVariant, then falls back to the matching WPF system font family. The three-argument
 * overload memoizes FindStyle in StyleCache, which is cleared when FreeTypeFontCache raises
 * FaceInvalidated or once it holds more than 512 entries. FindStyle and GetFaceStyle both check
 * the StyleFamilies table first, where bit 0 of the index means bold and bit 1 means italic, and
 * read the GlyphTypeface only for fonts not in that table. GetSupportedFaceStyle uses the cached
 * lookup to step down to the nearest style that actually exists.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;

namespace TELVIBEX.Core.Shapes;

/// <summary>
/// 由字体文件路径推断其粗体 / 斜体变体文件及其字形样式。
/// </summary>
public static class FontFileResolver
{
    /// <summary>
    /// 取与 currentFilePath 所在字体家族匹配的粗体或常规变体文件路径。
    /// 宋体原始文件名没有 'b'/'Bold' 段，文件名替换会漏掉它，因此再借系统字体家族查找。
    /// </summary>
    public static string GetVariantPath(string currentFilePath, bool wantBold)
    {
        // File.Exists is false for a null or empty path, so such input returns null.
        if (!File.Exists(currentFilePath))
            return null;

        // 1) 先按「文件名变体」直接找（最快，避免枚举字体）：
        //    Regular+wantBold → +"b"/+"Bold"；Bold+wantBold=false → 去掉 bold 变体回到 Regular。
        var sibling = _FindSiblingVariant(currentFilePath, wantBold);
        // A hit from the file-name rules returns at once, before the cost of enumerating system
        // fonts.
        if (sibling != null)
            return sibling;

        // 2) 文件名规则不适用时 —— 借系统字体家族兜底。
        try
        {
            // A relative path makes the absolute Uri throw; that exception and any font-read
            // failure end in the catch below and give null.
            var gt = new GlyphTypeface(new Uri(currentFilePath, UriKind.Absolute));
            // Takes the first Win32 family name in any culture; if there are none, familyName is
            // null and no family will match.
            var familyName = gt.Win32FamilyNames.FirstOrDefault().Value;
            var family = Fonts.SystemFontFamilies.FirstOrDefault(f =>
                f.FamilyNames.Values.Contains(familyName));
            if (family == null)
                return null;

            var targetWeight = wantBold ? FontWeights.Bold : FontWeights.Normal;
            FontStyle targetStyle = FontStyles.Normal;

            // Only upright faces are considered, so italic faces are never returned by this
            // overload.
            var typeface = family.GetTypefaces().FirstOrDefault(tf => tf.Weight == targetWeight && tf.Style == targetStyle);
            // For a family with Medium (500) and Black (900) but no Bold, the descending order
            // picks Black.
            if (typeface == null && wantBold)
            {
                // 家族无精确 Bold：择粗的（不为 Normal）作为加粗替代
                typeface = family.GetTypefaces()
                    .Where(tf => tf.Weight > FontWeights.Normal && tf.Style == targetStyle)
                    .OrderByDescending(tf => tf.Weight)
                    .FirstOrDefault();
            }
            // wantBold=false 且无 Normal 时不回退：source 本身就是加粗变体，再切等于不切。

            if (typeface != null && typeface.TryGetGlyphTypeface(out var targetGt))
            {
                // If the chosen face resolves to the source file itself, the method falls through
                // to null instead of returning the input path.
                var p = targetGt.FontUri.LocalPath;
                if (!string.Equals(p, currentFilePath, StringComparison.OrdinalIgnoreCase))
                    return p;
            }
        }
        catch (Exception)
        {
            // 找不到清晰的粗体替代，返回 null（维持原字体加粗）
        }

        return null;
    }

    /// <summary>
    /// 常见字体的「Regular↔Bold」文件对。
    /// 第一层是显式映射：把具体文件对写死。
    /// （例：arial.ttf↔arialbd.ttf。SimSun 没有粗体文件，不在表中。）
    ///
    /// 第二层是文件名规则：覆盖本映射表未收录的字体族。
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> _RegularToBoldFileNames =
        new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["arial.ttf"]     = "arialbd.ttf",
            ["msyh.ttc"]      = "msyhbd.ttc",
            ["msyh.ttf"]      = "msyhbd.ttf",
            ["times.ttf"]     = "timesbd.ttf",
            ["tahoma.ttf"]    = "tahomabd.ttf",
            ["verdana.ttf"]   = "verdanab.ttf",
            ["segoeui.ttf"]   = "segoeuib.ttf",
            ["calibri.ttf"]   = "calibrib.ttf",
            ["cambria.ttc"]   = "cambriab.ttf",
            ["georgia.ttf"]   = "georgiab.ttf",
            ["consola.ttf"]   = "consolab.ttf",
            ["trebuc.ttf"]    = "trebucbd.ttf",
            ["arialn.ttf"]    = "arialnb.ttf",
            ["cour.ttf"]      = "courbd.ttf",
        };

    /// <summary>
    /// 每个已知粗细/样式家族按 Regular、Bold、Italic、Bold Italic 顺序展示。
    /// 数组索引的位布局相同：bit0 = Bold，bit1 = Italic；null 表示该样式不存在。
    /// </summary>
    private static readonly string[][] StyleFamilies =
    [
        ["arial.ttf", "arialbd.ttf", "ariali.ttf", "arialbi.ttf"],
        ["arialn.ttf", "arialnb.ttf", "arialni.ttf", "arialnbi.ttf"],
        ["calibri.ttf", "calibrib.ttf", "calibrii.ttf", "calibriz.ttf"],
        ["cambria.ttc", "cambriab.ttf", "cambriai.ttf", "cambriaz.ttf"],
        ["consola.ttf", "consolab.ttf", "consolai.ttf", "consolaz.ttf"],
        ["cour.ttf", "courbd.ttf", "couri.ttf", "courbi.ttf"],
        ["georgia.ttf", "georgiab.ttf", "georgiai.ttf", "georgiaz.ttf"],
        ["msyh.ttc", "msyhbd.ttc", null, null],
        ["msyh.ttf", "msyhbd.ttf", null, null],
        ["simsun.ttc", null, null, null],
        ["simhei.ttf", null, null, null],
        ["micross.ttf", null, null, null],
        ["segoeui.ttf", "segoeuib.ttf", "segoeuii.ttf", "segoeuiz.ttf"],
        ["tahoma.ttf", "tahomabd.ttf", null, null],
        ["times.ttf", "timesbd.ttf", "timesi.ttf", "timesbi.ttf"],
        ["trebuc.ttf", "trebucbd.ttf", "trebucit.ttf", "trebucbi.ttf"],
        ["verdana.ttf", "verdanab.ttf", "verdanai.ttf", "verdanaz.ttf"],
    ];

    /// <summary>
    /// The key uses the path as given, so two spellings of the same file that differ only in case
    /// get separate entries. Lazy values make FindStyle run at most once per key, even when
    /// GetOrAdd races.
    /// </summary>
    private static readonly ConcurrentDictionary<(string Path, bool Bold, bool Italic), Lazy<string>> StyleCache =
        new();

    static FontFileResolver()
    {
        // Runs once before the first use of the class; any invalidated face clears the whole
        // cache, not just that file's entries.
        FreeTypeFontCache.FaceInvalidated += _ => StyleCache.Clear();
    }

    public static string GetVariantPath(string currentFilePath, bool wantBold, bool wantItalic)
    {
        if (string.IsNullOrWhiteSpace(currentFilePath) || !File.Exists(currentFilePath))
            return null;

        // The size bound drops every entry at once instead of evicting only some.
        if (StyleCache.Count > 512)
            StyleCache.Clear();

        var key = (currentFilePath, wantBold, wantItalic);
        // Null results are cached too, so a style that is missing stays missing until the cache is
        // cleared.
        var entry = StyleCache.GetOrAdd(key, static k => new Lazy<string>(() =>
            FindStyle(k.Path, k.Bold, k.Italic), LazyThreadSafetyMode.ExecutionAndPublication));

        return entry.Value;
    }

    /// <summary>
    /// 计算当前字体文件的字形样式（粗体、斜体）。
    /// 优先使用已知「Regular/Bold/Italic/BoldItalic」族；其它字体直接读取其 GlyphTypeface。
    /// </summary>
    public static (bool Bold, bool Italic) GetFaceStyle(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return (false, false);

        string fileName = Path.GetFileName(path);
        foreach (var family in StyleFamilies)
        {
            for (int i = 0; i < family.Length; i++)
            {
                if (string.Equals(family[i], fileName, StringComparison.OrdinalIgnoreCase))
                {
                    // The index encodes the style: ariali.ttf at index 2 gives (false, true), and
                    // courbi.ttf at index 3 gives (true, true).
                    return ((i & 1) != 0, (i & 2) != 0);
                }
            }
        }

        try
        {
            var gt = new GlyphTypeface(new Uri(path, UriKind.Absolute));
            // SemiBold (600) and heavier count as bold; oblique counts as italic, the same rule
            // FindStyle uses.
            bool bold = gt.Weight >= FontWeights.SemiBold;
            bool italic = gt.Style == FontStyles.Italic || gt.Style == FontStyles.Oblique;
            return (bold, italic);
        }
        catch (Exception)
        {
            return (false, false);
        }
    }

    /// <summary>
    /// 从实际可用的家族成员中选择最接近的受支持样式。
    /// </summary>
    public static (bool Bold, bool Italic) GetSupportedFaceStyle(string path, bool bold, bool italic)
    {
        // Tries the exact request first, then bold alone, then italic alone, then falls back to
        // regular. For simsun.ttc asked for bold italic, all three table slots are null, so the
        // result is (false, false).
        if (GetVariantPath(path, bold, italic) != null)
            return (bold, italic);

        if (bold && GetVariantPath(path, true, false) != null)
            return (true, false);

        if (italic && GetVariantPath(path, false, true) != null)
            return (false, true);

        // Regular is returned without a lookup; for a table font its index-0 entry usually
        // resolves to an existing file.
        return (false, false);
    }

    private static string FindStyle(string path, bool bold, bool italic)
    {
        string fileName = Path.GetFileName(path);
        var family = StyleFamilies.FirstOrDefault(family =>
            family.Any(file => string.Equals(file, fileName, StringComparison.OrdinalIgnoreCase)));
        if (family != null)
        {
            // The slot is bold + 2 × italic, so bold italic reads index 3 and regular reads index
            // 0.
            string candidate = family[(bold ? 1 : 0) + (italic ? 2 : 0)];
            if (candidate == null)
                return null; // 该家族没有此字形样式；绝不回退到当前错误样式。

            string directory = Path.GetDirectoryName(path);
            string variant = Path.Combine(directory, candidate);
            // The variant is looked up only in the source file's directory; asking arial.ttf for
            // regular returns arial.ttf itself when it exists.
            return File.Exists(variant) ? variant : null;
        }

        // 未知字体也按真实字形搜索；不要假设其命名规则。
        try
        {
            var gt = new GlyphTypeface(new Uri(path, UriKind.Absolute));
            bool currentBold = gt.Weight >= FontWeights.SemiBold;
            bool currentItalic = gt.Style == FontStyles.Italic || gt.Style == FontStyles.Oblique;
            // An unknown font that already has the requested style resolves to its own path.
            if (currentBold == bold && currentItalic == italic) return path;

            // Any of the font's Win32 family names can match a system family name, compared
            // case-insensitively.
            string[] names = gt.Win32FamilyNames.Values.ToArray();
            var wpfFamily = Fonts.SystemFontFamilies.FirstOrDefault(f =>
                f.FamilyNames.Values.Any(name => names.Contains(name, StringComparer.OrdinalIgnoreCase)));
            if (wpfFamily == null)
            {
                // The trailing separator makes the Uri name the folder, so fonts installed only
                // beside the source file can still be found.
                string root = Path.GetDirectoryName(path).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                wpfFamily = Fonts.GetFontFamilies(new Uri(root)).FirstOrDefault(f =>
                    f.FamilyNames.Values.Any(name => names.Contains(name, StringComparer.OrdinalIgnoreCase)));
            }
            if (wpfFamily == null)
                return null;

            // Keeps faces whose bold and italic classification match the request, then picks the
            // weight closest to 700 for bold or 400 for regular; with SemiBold (600) and Black
            // (900), bold picks SemiBold.
            var typeface = wpfFamily.GetTypefaces()
                .Where(face => (face.Weight >= FontWeights.SemiBold) == bold
                    && (face.Style == FontStyles.Italic || face.Style == FontStyles.Oblique) == italic)
                .OrderBy(face => Math.Abs(face.Weight.ToOpenTypeWeight() - (bold ? 700 : 400)))
                .FirstOrDefault();
            // The face must map to a file that exists on disk; otherwise the lookup yields null.
            return typeface != null && typeface.TryGetGlyphTypeface(out var glyph) && File.Exists(glyph.FontUri.LocalPath)
                ? glyph.FontUri.LocalPath
                : null;
        }
        catch (Exception)
        {
            // Any failure yields null, and GetVariantPath caches that null.
            return null;
        }
    }

    /// <summary>
    /// 用文件名规则推断 Regular↔Bold 的配对文件（同目录）。
    ///
    ///   * Normal → Bold：先查显式映射表，再依次尝试在扩展名前追加
    ///                       "bd"、"b"、"-Bold"，以及把结尾的 "Regular" 换成 "Bold"。
    ///   * Bold  → Normal：先反查显式映射表，再尝试去掉结尾的 "-Bold"，
    ///                       以及把结尾的 "Bold" 换成 "Regular"。
    /// 找不到时返回 null，由 GetVariantPath 的家族查找兜底。
    /// </summary>
    private static string _FindSiblingVariant(string currentFilePath, bool wantBold)
    {
        var directory = Path.GetDirectoryName(currentFilePath);
        var fileName = Path.GetFileName(currentFilePath);
        // GetDirectoryName returns null for a root path, so a root or bare path returns null here.
        if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(fileName))
            return null;

        var candidates = new System.Collections.Generic.List<string>();
        if (wantBold)
        {
            // 先查显式映射（识别最准）
            if (_RegularToBoldFileNames.TryGetValue(fileName, out var mapped))
                candidates.Add(mapped);

            // 回退：规则法（覆盖映射表未登记的字体）
            var baseName = Path.GetFileNameWithoutExtension(fileName);
            var ext      = Path.GetExtension(fileName);
            // For calibri.ttf the candidates are calibrib.ttf from the table, then calibribd.ttf,
            // calibrib.ttf again and calibri-Bold.ttf; Distinct below removes the repeat.
            candidates.Add(baseName + "bd" + ext);             // SimSun→SimSunbd, MicroSS→MicroSSbd
            candidates.Add(baseName + "b" + ext);              // XxxB（少数字体用单 b）
            candidates.Add(baseName + "-Bold" + ext);          // 连字符 Bold 命名变体
            // "Regular" 去掉后缀再加 "Bold"：SimhLi→SimhLiBold, SimhInk→SimhInkBold
            // 避免 SimhLiRegular → SimhLiRegularBold 的笨拙拼法
            if (baseName.EndsWith("Regular", StringComparison.OrdinalIgnoreCase))
                candidates.Add(baseName[..^"Regular".Length] + "Bold" + ext);
        }
        else
        {
            // 先查显式映射
            foreach (var kv in _RegularToBoldFileNames)
            {
                // Reverse lookup over the table; every Bold file name in it is distinct, so
                // stopping at the first match loses nothing.
                if (string.Equals(kv.Value, fileName, StringComparison.OrdinalIgnoreCase))
                {
                    candidates.Add(kv.Key);
                    break;   // 一个 Bold 只对应一个 Regular
                }
            }

            // 回退：规则法
            var baseName = Path.GetFileNameWithoutExtension(fileName);
            var ext      = Path.GetExtension(fileName);
            // Both rules can apply: Foo-Bold.ttf yields Foo.ttf first and then Foo-Regular.ttf,
            // because "-Bold" also ends with "Bold".
            if (baseName.EndsWith("-Bold", StringComparison.OrdinalIgnoreCase))
                candidates.Add(baseName[..^"-Bold".Length] + ext);
            if (baseName.EndsWith("Bold", StringComparison.OrdinalIgnoreCase))
                candidates.Add(baseName[..^"Bold".Length] + "Regular" + ext); // MSuiViX001Bold→MSuiViX001Regular
        }

        // Distinct + ordinal-ignore-case：避免重复 File.Exists。
        foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // The first candidate that exists in the same directory and is not the input file
            // wins, so the order in which candidates were added sets the priority.
            var full = Path.Combine(directory, candidate);
            // 绝不返回自身。
            if (!string.Equals(full, currentFilePath, StringComparison.OrdinalIgnoreCase)
                && File.Exists(full))
                return full;
        }
        // A null result sends GetVariantPath on to its font-family lookup.
        return null;
    }
}
