/*
 * Builds the font lists that the text property panel offers, and moves font choices between the
 * panel and the selected text or code shape. _BuildFontCatalog scans directories for each font
 * type through _Scan and _Dedup. _RefreshFontList then fills AvailableFonts for the selected type.
 * _MatchCurrentFont, _ApplyFontSelection and _IsFontSelectionCurrent compare entries with the
 * target's type-specific path fields. Preview helpers derive a WPF family, weight, style and
 * stretch from a font file, reading the file's own metadata for TrueType and falling back to name
 * heuristics. The click handlers capture the target before opening a modal dialog and check it
 * again afterwards, and the conversion helpers rebuild the target as a barcode or as text.
 */
using TELVIBEX.Interaction.Editors.Shapes.Primitives;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Interaction.Utilities;
using TELVIBEX.Resources.Localization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    public partial class TextContentPropertyPanel : PropertyPanel, IPropertyTopologyDraftPage
    {
        /// <summary>
        /// Runs one scan per font type and puts the deduplicated lists in a dictionary keyed by
        /// type. The user font directory comes first in each path list because _Scan keeps only the
        /// first file it meets for a given stem. So a user copy of a font hides a same-named file
        /// in a later folder.
        /// </summary>
        private static Dictionary<TELVIBEX.Core.Shapes.TextFontType, List<FontEntry>> _BuildFontCatalog()
        {
            var ttfFonts = _Scan(
                searchPaths: new[] { _GetUserFontDirectory(TELVIBEX.Core.Shapes.TextFontType.TrueType), "Source\\TELVIBEX.Resources\\Cn", "Resources\\Cn", @"C:\Windows\Fonts" },
                patterns: new[] { "*.ttf", "*.ttc", "*.otf" },
                type: TELVIBEX.Core.Shapes.TextFontType.TrueType).ToList();

            // Both .shx and .jsf files are filed under the Shx type.
            var shxFonts = _Scan(
                searchPaths: new[] { _GetUserFontDirectory(TELVIBEX.Core.Shapes.TextFontType.Shx), "Source\\TELVIBEX.Resources\\CnFonts", "Resources\\CnFonts", "Source\\TELVIBEX.Resources\\EnFonts", "Resources\\EnFonts", "Source\\TELVIBEX.Resources\\FONT", "FONT" },
                patterns: new[] { "*.shx", "*.jsf" },
                type: TELVIBEX.Core.Shapes.TextFontType.Shx).ToList();

            var dmfFonts = _Scan(
                searchPaths: new[] { _GetUserFontDirectory(TELVIBEX.Core.Shapes.TextFontType.Dots), "Source\\TELVIBEX.Resources\\FONT", "FONT" },
                patterns: new[] { "*.dmf" },
                type: TELVIBEX.Core.Shapes.TextFontType.Dots).ToList();

            return new Dictionary<TELVIBEX.Core.Shapes.TextFontType, List<FontEntry>>
            {
                [TELVIBEX.Core.Shapes.TextFontType.TrueType] = _Dedup(ttfFonts),
                [TELVIBEX.Core.Shapes.TextFontType.Shx] = _Dedup(shxFonts),
                [TELVIBEX.Core.Shapes.TextFontType.Dots] = _Dedup(dmfFonts)
            };
        }

        private static string _GetUserFontDirectory(TELVIBEX.Core.Shapes.TextFontType fontType)
            => TELVIBEX.Interaction.Utilities.ApplicationFontCatalog.GetUserFontDirectory(fontType);

        /// <summary>
        /// Keeps the first entry for each lowercase file stem, in source order. Entries for which
        /// FontPackNaming.HasChineseName is true sort before all others. Each of the two groups is
        /// then ordered by display name, ignoring case and using the current culture.
        /// </summary>
        private static List<FontEntry> _Dedup(IEnumerable<FontEntry> source)
        {
            return source
                .GroupBy(f => Path.GetFileNameWithoutExtension(f.FullPath).ToLowerInvariant())
                .Select(g => g.First())
                .OrderBy(f => FontPackNaming.HasChineseName(f.DisplayName) ? 0 : 1)
                .ThenBy(f => f.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// This is a lazy iterator, so no disk access happens until the caller enumerates it.
        /// Rooted paths are used as they stand, and relative ones are searched for upward from the
        /// application base directory. One name set spans all folders and patterns, so the first
        /// file with a given stem wins. For example, a.ttf found under "*.ttf" hides a.ttc in the
        /// same folder, and a user copy hides the one in C:\Windows\Fonts.
        /// </summary>
        private static IEnumerable<FontEntry> _Scan(string[] searchPaths, string[] patterns, TELVIBEX.Core.Shapes.TextFontType type)
        {
            var seenFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var relative in searchPaths)
            {
                var dir = Path.IsPathRooted(relative)
                    ? relative
                    : _FindDirectoryUpwards(AppDomain.CurrentDomain.BaseDirectory, relative);

                // Folders that are missing or unresolved are skipped, so absent resource folders
                // just give fewer fonts.
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                    continue;

                foreach (var pattern in patterns)
                {
                    string[] files;
                    // If listing one pattern fails, only that pattern is skipped and the other
                    // patterns and folders still run.
                    try { files = Directory.GetFiles(dir, pattern); }
                    catch { continue; }

                    foreach (var file in files)
                    {
                        var fileStem = Path.GetFileNameWithoutExtension(file);
                        if (!seenFileNames.Add(fileStem))
                            continue;

                        var displayName = FontPackNaming.ResolveDisplayName(file);
                        yield return new FontEntry { DisplayName = displayName, FullPath = file, FontType = type };
                    }
                }
            }
        }

        /// <summary>
        /// The out parameters get defaults first because every out parameter must be assigned, and
        /// each one is then overwritten. The GlyphTypeface is loaded once and shared by the
        /// helpers. It is read only for TrueType entries, so the other types always get heuristic
        /// or default values.
        /// </summary>
        private static void _LoadPreviewMetadata(FontEntry entry, out FontFamily family, out FontWeight weight, out FontStyle style, out FontStretch stretch)
        {
            family = new FontFamily("Segoe UI");
            weight = FontWeights.Normal;
            style = FontStyles.Normal;
            stretch = FontStretches.Normal;

            GlyphTypeface glyph = null;
            if (entry.FontType == TELVIBEX.Core.Shapes.TextFontType.TrueType)
                _TryGetGlyphTypeface(entry.FullPath, out glyph);

            family = _CreatePreviewFontFamily(entry.DisplayName, entry.FullPath, entry.FontType, glyph);
            weight = _GetPreviewFontWeight(entry.DisplayName, entry.FullPath, entry.FontType, glyph);
            style = _GetPreviewFontStyle(entry.DisplayName, entry.FullPath, entry.FontType, glyph);
            stretch = entry.FontType == TELVIBEX.Core.Shapes.TextFontType.TrueType && glyph != null
                ? glyph.Stretch
                : FontStretches.Normal;
        }

        /// <summary>
        /// Non-TrueType entries and blank names preview in Segoe UI. The family name is taken from
        /// the glyph's Win32 names when available, otherwise from the display name with a face
        /// suffix removed. The method first tries a family bound to the file itself, then a family
        /// looked up by name only, and finally falls back to Segoe UI if construction throws.
        /// </summary>
        private static FontFamily _CreatePreviewFontFamily(string displayName, string filePath, TELVIBEX.Core.Shapes.TextFontType type, GlyphTypeface glyph)
        {
            if (type != TELVIBEX.Core.Shapes.TextFontType.TrueType || string.IsNullOrWhiteSpace(displayName))
                return new FontFamily("Segoe UI");

            var familyName = _GetPreviewFamilyName(glyph) ?? _StripPreviewFaceSuffix(displayName.Trim());
            var family = _CreateFileBackedFontFamily(filePath, familyName);
            if (family != null)
                return family;

            try { return new FontFamily(familyName); }
            catch { return new FontFamily("Segoe UI"); }
        }

        /// <summary>
        /// Returns null on any bad input or exception, so the caller can fall back to a family
        /// looked up by name.
        /// </summary>
        private static FontFamily _CreateFileBackedFontFamily(string filePath, string familyName)
        {
            if (string.IsNullOrWhiteSpace(filePath) || string.IsNullOrWhiteSpace(familyName) || !File.Exists(filePath))
                return null;

            try
            {
                var directory = Path.GetDirectoryName(filePath);
                var fileName = Path.GetFileName(filePath);
                if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(fileName))
                    return null;

                // The trailing separator is required for the base Uri. Without it, resolving
                // "./file" would replace the last folder segment. For C:\Fonts\a.ttf with family
                // A, the result is base C:\Fonts\ and "./a.ttf#A".
                if (!directory.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                    directory += Path.DirectorySeparatorChar;

                var baseUri = new Uri(directory, UriKind.Absolute);
                return new FontFamily(baseUri, "./" + fileName + "#" + familyName);
            }
            catch { return null; }
        }

        /// <summary>
        /// Picks one localized Win32 family name, preferring Chinese, then Japanese, then English
        /// tags. Any exception while reading the names yields null, so the display-name path is
        /// used instead.
        /// </summary>
        private static string _GetPreviewFamilyName(GlyphTypeface glyph)
        {
            if (glyph == null)
                return null;

            try
            {
                return _Pick(
                    glyph.Win32FamilyNames,
                    "zh-Hans",
                    "zh-CN",
                    "zh",
                    "ja-JP",
                    "ja",
                    "en-US",
                    "en")?.Trim();
            }
            catch { return null; }
        }

        /// <summary>
        /// Removes at most one suffix: the first one in list order that matches at the end,
        /// ignoring case. For example, "Arial Bold Italic" matches " Italic" and becomes "Arial
        /// Bold". The leading space keeps " Bold" from matching inside "ExtraBold".
        /// </summary>
        private static string _StripPreviewFaceSuffix(string displayName)
        {
            var suffixes = new[]
            {
                " Bold", " Light", " Regular", " Italic", " Oblique", " Medium", " Semibold",
                " DemiBold", " Black", " Heavy", " Thin", " ExtraLight", " UltraLight",
                " ExtraBold", " UltraBold",
                " 粗体", " 粗體", " 细体", " 細體", " 常规", " 常規", " 标准", " 標準", " 斜体", " 斜體"
            };

            foreach (var suffix in suffixes)
            {
                if (displayName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    return displayName.Substring(0, displayName.Length - suffix.Length);
            }

            return displayName;
        }

        /// <summary>
        /// For TrueType with a loaded glyph, the file's own weight is returned. Otherwise the
        /// lowercase display name and stem are searched for keywords, after the compact stem check.
        /// "semibold" and "demibold" are tested before "bold" because they contain it. For example,
        /// "Foo SemiBold" gives SemiBold, not Bold.
        /// </summary>
        private static FontWeight _GetPreviewFontWeight(string displayName, string filePath, TELVIBEX.Core.Shapes.TextFontType type, GlyphTypeface glyph)
        {
            if (type == TELVIBEX.Core.Shapes.TextFontType.TrueType && glyph != null)
                return glyph.Weight;

            var file = (displayName + " " + Path.GetFileNameWithoutExtension(filePath)).ToLowerInvariant();
            // The compact check looks only at the file stem, in its original case, since the
            // final-letter rule below depends on case.
            if (_TryGetCompactPreviewFontWeight(Path.GetFileNameWithoutExtension(filePath) ?? "", out var compactWeight))
                return compactWeight;
            if (file.Contains("semibold") || file.Contains("demibold"))
                return FontWeights.SemiBold;
            if (file.Contains("medium"))
                return FontWeights.Medium;
            if (file.Contains("bold") || file.Contains("heavy") || file.Contains("black") || file.Contains("粗"))
                return FontWeights.Bold;
            if (file.Contains("light") || file.Contains("thin") || file.Contains("细") || file.Contains("細"))
                return FontWeights.Light;
            return FontWeights.Normal;
        }

        /// <summary>
        /// Style uses the same order of sources as weight: glyph style first, then keywords in the
        /// combined lowercase name, with anything else treated as Normal.
        /// </summary>
        private static FontStyle _GetPreviewFontStyle(string displayName, string filePath, TELVIBEX.Core.Shapes.TextFontType type, GlyphTypeface glyph)
        {
            if (type == TELVIBEX.Core.Shapes.TextFontType.TrueType && glyph != null)
                return glyph.Style;

            var file = (displayName + " " + Path.GetFileNameWithoutExtension(filePath)).ToLowerInvariant();
            return file.Contains("italic") || file.Contains("oblique") || file.Contains("斜")
                ? FontStyles.Italic
                : FontStyles.Normal;
        }

        /// <summary>
        /// Reads a weight from short file stems. The two stems listed are matched exactly, ignoring
        /// case. Stems starting with YuGoth take their last letter in either case. Any other stem
        /// longer than one character uses an uppercase last letter only. For example, "YuGothm"
        /// gives Medium, "ArialB" gives Bold, and "arialb" returns false.
        /// </summary>
        private static bool _TryGetCompactPreviewFontWeight(string fileStem, out FontWeight weight)
        {
            weight = FontWeights.Normal;
            if (string.IsNullOrWhiteSpace(fileStem))
                return false;

            var normalized = fileStem.ToLowerInvariant();
            switch (normalized)
            {
                case "msyhbd":
                    weight = FontWeights.Bold;
                    return true;
                case "msyhl":
                    weight = FontWeights.Light;
                    return true;
            }

            // The length test ensures the last letter is beyond the "YuGoth" prefix. A bare
            // "YuGoth" falls through and ends with false because 'h' is not uppercase.
            if (fileStem.StartsWith("YuGoth", StringComparison.OrdinalIgnoreCase) && fileStem.Length > "YuGoth".Length)
            {
                switch (char.ToUpperInvariant(fileStem[fileStem.Length - 1]))
                {
                    case 'B':
                        weight = FontWeights.Bold;
                        return true;
                    case 'L':
                        weight = FontWeights.Light;
                        return true;
                    case 'M':
                        weight = FontWeights.Medium;
                        return true;
                    case 'R':
                        weight = FontWeights.Normal;
                        return true;
                }
            }

            // Here only an uppercase last letter counts, so lowercase stems ending in b, l, m or r
            // are not read as weights.
            if (fileStem.Length > 1 && char.IsUpper(fileStem[fileStem.Length - 1]))
            {
                switch (fileStem[fileStem.Length - 1])
                {
                    case 'B':
                        weight = FontWeights.Bold;
                        return true;
                    case 'L':
                        weight = FontWeights.Light;
                        return true;
                    case 'M':
                        weight = FontWeights.Medium;
                        return true;
                    case 'R':
                        weight = FontWeights.Normal;
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Load failures are swallowed: the method returns false and glyph stays null, which sends
        /// the preview helpers to their name heuristics.
        /// </summary>
        private static bool _TryGetGlyphTypeface(string filePath, out GlyphTypeface glyph)
        {
            glyph = null;
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return false;

            try
            {
                glyph = new GlyphTypeface(new Uri(filePath, UriKind.Absolute));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The outer loop runs over prefixes, so an earlier prefix wins regardless of dictionary
        /// order. Matching uses StartsWith on the culture name, so "zh" also accepts zh-TW and "en"
        /// accepts en-GB. If nothing matches, the first non-blank value is returned, and null is
        /// returned for an empty or null dictionary.
        /// </summary>
        private static string _Pick(IDictionary<System.Globalization.CultureInfo, string> names, params string[] prefixes)
        {
            if (names == null || names.Count == 0)
                return null;

            foreach (var prefix in prefixes)
            {
                foreach (var pair in names)
                {
                    if (pair.Key != null && pair.Key.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(pair.Value))
                        return pair.Value;
                }
            }

            return names.Values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
        }

        /// <summary>
        /// Walks from the start folder up to the drive root and returns the first ancestor where
        /// the relative path exists. This lets relative resource paths resolve from a nested output
        /// folder. Returns null when no ancestor has it.
        /// </summary>
        private static string _FindDirectoryUpwards(string startPath, string targetRelativePath)
        {
            var dir = new DirectoryInfo(startPath);
            while (dir != null)
            {
                var candidate = Path.Combine(dir.FullName, targetRelativePath);
                if (Directory.Exists(candidate)) return candidate;
                dir = dir.Parent;
            }
            return null;
        }

        /// <summary>
        /// When there is no catalog or no type selection, the list is left empty.
        /// </summary>
        private void _RefreshFontList()
        {
            AvailableFonts.Clear();
            if (_AllFontsByType == null || _SelectedFontType == null) return;

            // The import entry goes at the top only for non-barcode TrueType, Shx or Dots
            // selections. It carries no FullPath.
            if (!_SelectedFontType.IsBarcodeFont &&
                _SelectedFontType.Type is TELVIBEX.Core.Shapes.TextFontType.TrueType
                    or TELVIBEX.Core.Shapes.TextFontType.Shx
                    or TELVIBEX.Core.Shapes.TextFontType.Dots)
            {
                AvailableFonts.Add(new FontEntry
                {
                    DisplayName = Tr.T("Text_ImportFontPackage"),
                    FontType = _SelectedFontType.Type,
                    IsImportOption = true
                });
            }

            if (_AllFontsByType.TryGetValue(_SelectedFontType.Type, out var fonts))
            {
                foreach (var f in fonts)
                    AvailableFonts.Add(f);
            }

            // If no real font with a path was added, a placeholder with an empty FullPath is
            // appended. _ApplyFontSelection rejects that empty path, so the placeholder can be
            // shown but never applied.
            if (!AvailableFonts.Any(entry => !entry.IsImportOption && !string.IsNullOrEmpty(entry.FullPath)))
            {
                AvailableFonts.Add(new FontEntry
                {
                    DisplayName = Tr.T("Text_NoFontAvailable"),
                    FullPath = "",
                    FontType = _SelectedFontType.Type
                });
            }
        }

        /// <summary>
        /// With no target, returns the first list entry, or null when the list is empty. The
        /// comparison path depends on the target's font type, and Shx prefers the English path. If
        /// there is no case-insensitive path match, the first real font is returned, then the first
        /// non-import entry such as the placeholder. The result can be null when only the import
        /// entry exists.
        /// </summary>
        private FontEntry _MatchCurrentFont()
        {
            if (Target == null || AvailableFonts.Count == 0)
                return AvailableFonts.FirstOrDefault();

            var current = Target.FontType switch
            {
                Core.Shapes.TextFontType.Dots  => Target.DotMatrixFontPath,
                Core.Shapes.TextFontType.Shx => Target.EnFontPath ?? Target.CnFontPath,
                _              => Target.FontPath
            };

            if (!string.IsNullOrEmpty(current))
            {
                var match = AvailableFonts.FirstOrDefault(f =>
                    string.Equals(f.FullPath, current, StringComparison.OrdinalIgnoreCase));
                if (match != null) return match;
            }

            return AvailableFonts.FirstOrDefault(entry => !entry.IsImportOption && !string.IsNullOrEmpty(entry.FullPath))
                   ?? AvailableFonts.FirstOrDefault(entry => !entry.IsImportOption);
        }

        /// <summary>
        /// Entries without a path, such as the import option and the placeholder, return false and
        /// leave the target unchanged. Shx writes one file to both the English and the Chinese path
        /// fields. Any type other than Dots and Shx is stored as TrueType.
        /// </summary>
        private bool _ApplyFontSelection(Core.Shapes.Text target, FontEntry entry)
        {
            if (target == null || entry == null || string.IsNullOrEmpty(entry.FullPath))
                return false;

            switch (entry.FontType)
            {
                case Core.Shapes.TextFontType.Dots:
                    target.FontType = Core.Shapes.TextFontType.Dots;
                    target.DotMatrixFontPath = entry.FullPath;
                    break;
                case Core.Shapes.TextFontType.Shx:
                    target.FontType = Core.Shapes.TextFontType.Shx;
                    target.EnFontPath = entry.FullPath;
                    target.CnFontPath = entry.FullPath;
                    break;
                default:
                    target.FontType = Core.Shapes.TextFontType.TrueType;
                    target.FontPath = entry.FullPath;
                    break;
            }

            // Code shapes change their own font without changing the default remembered for new
            // text.
            if (target is not Core.Shapes.Primitives.CodeBase)
                CreateTextTool.RememberDefaultFontSelection(entry.FontType, entry.FullPath);

            return true;
        }

        /// <summary>
        /// Returns false when the types differ, before any path comparison. It reads the same path
        /// field per type as _MatchCurrentFont and compares ignoring case.
        /// </summary>
        private static bool _IsFontSelectionCurrent(Core.Shapes.Text target, FontEntry entry)
        {
            if (target == null || entry == null || string.IsNullOrEmpty(entry.FullPath) || target.FontType != entry.FontType)
                return false;

            var currentPath = entry.FontType switch
            {
                Core.Shapes.TextFontType.Shx => target.EnFontPath ?? target.CnFontPath,
                Core.Shapes.TextFontType.Dots => target.DotMatrixFontPath,
                _ => target.FontPath
            };

            return string.Equals(currentPath, entry.FullPath, StringComparison.OrdinalIgnoreCase);
        }

        private void FillButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_CanEditTarget())
                return;
            // The target is captured before the modal dialog so it can be checked again
            // afterwards. The selection may change while the dialog is open, and then the result
            // must not be applied.
            var expectedTarget = Target;
            if (Target == null) return;
            var engraving = Target.Engraving;
            if (engraving == null)
            {
                MessageBox.Show(Tr.T("Text_FillNotSupported"), Tr.T("Common_Fill"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var dialog = new FillDialog(engraving, Target.Body)
            {
                Owner = Window.GetWindow(this)
            };
            if (dialog.ShowDialog() != true)
                return;
            if (!_CanEditTarget(expectedTarget))
                return;
            // Both the shape and the workspace are invalidated before commit, so the new fill is
            // redrawn.
            Target.Invalidate();
            InteractiveContext.Current?.WorkspaceController?.Invalidate();

            CommitChange();
        }

        /// <summary>
        /// Returns null when the target can't be edited, which FontButton_Click absorbs with ?. .
        /// The current selections, style draft and pending flags are copied before the dialog
        /// exists, so the callback can tell whether they changed while the dialog was open. Primary
        /// font changes count as pending only while a TTF font is selected.
        /// </summary>
        internal FontSettingsDialog CreateFontSettingsDialog()
        {
            if (!_CanEditTarget() || Target == null)
                return null;

            var expectedTarget = Target;
            var primaryEntry = _SelectedFont;
            var otherEntry = _SelectedOtherFont;
            var typeOption = _SelectedFontType;
            var styleDraft = CaptureTextStyleDraft();
            var primaryPending = _FontDraftChanged && IsTtfFontSelected;
            var otherPending = _OtherFontDraftChanged;

            var dialog = new FontSettingsDialog(Target)
            {
                CanApplyToTarget = () => _CanEditTarget(expectedTarget),
                Owner = Window.GetWindow(this),
                FontStylesApplied = () =>
                {
                    // The callback does nothing once the panel shows a different target.
                    if (Target != expectedTarget)
                        return;

                    // Pending flags are cleared only when the selection is still the same object
                    // as at capture. A font picked after the dialog opened therefore stays
                    // pending.
                    if (primaryPending && ReferenceEquals(_SelectedFont, primaryEntry) && ReferenceEquals(_SelectedFontType, typeOption))
                        _FontDraftChanged = false;
                    if (otherPending && ReferenceEquals(_SelectedOtherFont, otherEntry))
                        _OtherFontDraftChanged = false;
                    AcceptTextStyleDraft(styleDraft);

                    // While a primary draft is still pending, only the secondary font is synced,
                    // so the unsaved primary choice is not overwritten from the target.
                    if (!_FontDraftChanged)
                        _SyncFontSelectionFromTarget();
                    else
                        _SyncOtherFontSelection();
                }
            };
            // Pending font styles are seeded only when the target is TrueType.
            if (Target.FontType == TELVIBEX.Core.Shapes.TextFontType.TrueType)
            {
                dialog.SeedPendingFontStyles(
                    primaryPending,
                    primaryEntry?.FullPath,
                    otherPending,
                    otherEntry?.FullPath,
                    styleDraft.Bold,
                    styleDraft.Italic,
                    styleDraft.OtherBold,
                    styleDraft.OtherItalic);
            }
            return dialog;
        }

        private void FontButton_Click(object sender, RoutedEventArgs e)
        {
            CreateFontSettingsDialog()?.ShowDialog();
        }

        private void BarCodeSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_CanEditTarget())
                return;
            var expectedTarget = Target;
            if (Target is not Core.Shapes.Primitives.CodeBase barCode) return;

            // If the panel is not inside a window, the application's main window is used as owner.
            var dialog = new BarCodeSettingsDialog(barCode)
            {
                Owner = Window.GetWindow(this) ?? Application.Current?.MainWindow
            };
            // Changes are committed only when the dialog is accepted, reports changes, and the
            // original target can still be edited. The content box is refreshed first because the
            // dialog may have changed the code's content.
            if (dialog.ShowDialog() == true && dialog.HasChanges && _CanEditTarget(expectedTarget))
            {
                TbContent.Text = barCode.Content ?? "";
                CommitChange();
            }
        }

        private void PathTextSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_CanEditTarget())
                return;
            var expectedTarget = Target;
            if (Target is not TELVIBEX.Core.Shapes.PathText pathText)
                return;

            // The dialog checks the captured target through CanApplyToTarget, and this handler
            // commits nothing after it closes.
            var dialog = new PathTextSettingsDialog(pathText)
            {
                CanApplyToTarget = () => _CanEditTarget(expectedTarget),
                Owner = Window.GetWindow(this) ?? Application.Current?.MainWindow
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Returns the target itself when it is already a BarCode, and null when there is no target
        /// or body. Content comes from evaluated auto text when enabled, otherwise from
        /// TextContent, or a fixed default string when that is null. Height is copied only above
        /// 0.001, and FontPath only when non-empty. The secondary TTF path comes from the panel
        /// draft if it changed, otherwise from the target.
        /// </summary>
        private TELVIBEX.Core.Shapes.Primitives.BarCode _ConvertTargetToBarCode(bool collapse = true)
        {
            if (Target == null) return null;
            if (Target is TELVIBEX.Core.Shapes.Primitives.BarCode existing) return existing;

            TELVIBEX.Core.Topology.Body targetBody = Target.Body;
            if (targetBody == null) return null;

            var bc = new TELVIBEX.Core.Shapes.Primitives.BarCode
            {
                Content = Target.AutoTextEnabled ? EvaluateCurrentAutoText() : (Target.TextContent ?? "1314520")
            };

            Target.CopyFontStylesTo(bc);

            if (Target.Height > 0.001) bc.CodeHeight = Target.Height;
            if (!string.IsNullOrEmpty(Target.FontPath)) bc.FontPath = Target.FontPath;
            bc.OtherTtfFontPath = _OtherFontDraftChanged
                ? _SelectedOtherFont?.FullPath
                : Target.OtherTtfFontPath;
            bc.HollowText = Target.HollowText;
            bc.LineSpacing = Target.LineSpacing;
            bc.LineGapMm = Target.LineGapMm;
            bc.JumpEnabled = Target.JumpEnabled;
            bc.JumpSize = Target.JumpSize;
            CopyTextJumpDraft(bc);
            CopyAutoTextState(Target, bc);

            // A prepared group conversion installs the code through the group instead.
            if (collapse) targetBody.CollapseShapeStack(bc);
            return bc;
        }

        /// <summary>
        /// Works only from code shapes and returns null for anything else or when there is no body.
        /// Null content becomes an empty string. The font path comes from GetInitialFontPath for
        /// the new type and goes into that type's field, with Shx getting it in both the English
        /// and Chinese paths.
        /// </summary>
        private TELVIBEX.Core.Shapes.Text _ConvertTargetToText(TELVIBEX.Core.Shapes.TextFontType newFontType, bool collapse = true)
        {
            if (Target is not TELVIBEX.Core.Shapes.Primitives.CodeBase cb) return null;

            TELVIBEX.Core.Topology.Body targetBody = cb.Body;
            if (targetBody == null) return null;

            var txt = new TELVIBEX.Core.Shapes.Text
            {
                TextContent = cb.AutoTextEnabled ? EvaluateCurrentAutoText() : (cb.Content ?? ""),
                FontType    = newFontType
            };

            cb.CopyFontStylesTo(txt);
            if (cb.Height > 0.001) txt.Height = cb.Height;

            var fp = GetInitialFontPath(newFontType, cb.FontPath);
            switch (newFontType)
            {
                case TELVIBEX.Core.Shapes.TextFontType.Shx:
                    txt.EnFontPath = fp; txt.CnFontPath = fp; break;
                case TELVIBEX.Core.Shapes.TextFontType.Dots:
                    txt.DotMatrixFontPath = fp; break;
                default:
                    txt.FontPath = fp; break;
            }

            txt.OtherTtfFontPath = _OtherFontDraftChanged
                ? _SelectedOtherFont?.FullPath
                : cb.OtherTtfFontPath;
            txt.HollowText  = cb.HollowText;
            txt.LineSpacing = cb.LineSpacing;
            txt.LineGapMm = cb.LineGapMm;
            txt.JumpEnabled = cb.JumpEnabled;
            txt.JumpSize = cb.JumpSize;
            CopyTextJumpDraft(txt);
            CopyAutoTextState(cb, txt);
            // When collapse is false the new text is only returned, not installed in the body.
            if (collapse) targetBody.CollapseShapeStack(txt);
            return txt;

        }
    }
}
