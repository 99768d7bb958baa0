/*
 * Imports a single font file or a ZIP of fonts into a user font directory for one font type, then
 * rebuilds the panel's font catalog and selects what was imported. The import runs from
 * _ImportFontPackage through either _ImportFontArchive or a single-file copy, then
 * _InvalidateImportedFont for each written file, a catalog rebuild, _SelectImportedFont and
 * finally _BeginLoadFontCatalog. The rest keeps the panel's spacing, height and content text boxes
 * and the auto-text configuration list in step with the edited Text target, with
 * Target_PropertyChanged routing each model change to its refresh. Flags such as
 * _UpdatingTextBoxes, _UpdatingContentTextBox, _SynchronizingAutoTextConfigs and
 * _WritingAutoTextConfigs stop those refreshes from re-entering or writing back to the target.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using TELVIBEX.Core;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Interaction.Utilities;
using TELVIBEX.Resources.Localization;

// ReSharper disable CheckNamespace
// ReSharper disable PossibleNullReferenceException

namespace TELVIBEX.Interaction.Editors.Shapes;

/// <summary>
/// 文本属性面板——支持单行文本和二维码/条码等编码图元
/// </summary>
public partial class TextContentPropertyPanel : PropertyPanel, IPropertyTopologyDraftPage
{
    /// <summary>
    /// 启动字体包导入流程。
    /// <para>弹出文件选择对话框，可选择字体文件或 ZIP 字体包，</para>
    /// <para>并导入到与指定字体类型匹配的目录中。</para>
    /// </summary>
    private void _ImportFontPackage(TextFontType fontType)
    {
        // This runs before the font type check, so the selected font preview is restored even when
        // the requested type cannot be imported.
        _RestoreSelectedFontPreview();
        // Only the three file-based font types can be imported; any other type returns without
        // showing a dialog.
        if (fontType is not (TextFontType.True_Type or TextFontType.Single_Line or TextFontType.Dot_Matrix))
            return;

        if (FontCombo != null)
            FontCombo.SelectedItem = _SelectedFont;

        var dialog = new Microsoft.Win32.OpenFileDialog {
            Title = Tr.T("Text_ImportFontTitle"),
            Filter = _GetFontImportFilter(fontType),
            CheckFileExists = true,
            Multiselect = false
        };
        // The dialog and every message box below use the panel's window as owner, falling back to
        // the main window, and are shown unowned when neither exists.
        var owner = Window.GetWindow(this) ?? Application.Current?.MainWindow;
        bool? selected = owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
        // Both false and null count as cancel: nothing is copied, and SelectedFont is re-raised so
        // bindings re-read the current font.
        if (selected != true) {
            RaisePropertyChanged(nameof(SelectedFont));
            return;
        }

        try {
            string targetDirectory = _GetUserFontDirectory(fontType);
            // CreateDirectory does nothing if the folder already exists, so repeated imports into
            // the same type directory are fine.
            Directory.CreateDirectory(targetDirectory);
            List<string> importedPaths;
            // The extension test ignores case, so a file named "FONTS.ZIP" takes the archive path.
            // The archive import throws when nothing matches, so an empty result here only means
            // the user declined to overwrite, and then nothing was written.
            if (string.Equals(Path.GetExtension(dialog.FileName), ".zip", StringComparison.OrdinalIgnoreCase)) {
                importedPaths = _ImportFontArchive(dialog.FileName, targetDirectory, fontType, owner);
                if (importedPaths.Count == 0) {
                    RaisePropertyChanged(nameof(SelectedFont));
                    return;
                }
            } else {
                // Only the file name is kept, so the font lands directly in the type directory
                // whatever folder it was picked from.
                string destination = Path.Combine(targetDirectory, Path.GetFileName(dialog.FileName));
                // The prompt appears only when the source is not already the destination; picking
                // a file that already sits in the target directory skips both prompt and copy, yet
                // still invalidates its caches and refreshes the catalog.
                if (!string.Equals(dialog.FileName, destination, StringComparison.OrdinalIgnoreCase)
                    && File.Exists(destination)) {
                    string message = string.Format(
                        Tr.T("Text_ImportFontOverwrite"),
                        Path.GetFileName(destination));
                    var result = owner != null
                        ? MessageBox.Show(owner, message, Tr.T("Common_Font"), MessageBoxButton.YesNo, MessageBoxImage.Question)
                        : MessageBox.Show(message, Tr.T("Common_Font"), MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result != MessageBoxResult.Yes) {
                        RaisePropertyChanged(nameof(SelectedFont));
                        return;
                    }
                }
                if (!string.Equals(dialog.FileName, destination, StringComparison.OrdinalIgnoreCase))
                    File.Copy(dialog.FileName, destination, overwrite: true);
                // Clears caches keyed by this path, so a replaced file is read again instead of
                // being served stale.
                _InvalidateImportedFont(destination, fontType);
                importedPaths = [destination];
            }
            // The shared catalog is invalidated before the panel catalog is rebuilt, and each
            // imported path is then passed to _AddFontIfMissing, so the new fonts can be selected
            // even if the rebuilt catalog lacks them.
            ApplicationFontCatalog.Invalidate();
            _AllFontsByType = _CreatePanelCatalog(null, Target);
            foreach (string importedPath in importedPaths) {
                _AddFontIfMissing(_AllFontsByType, new FontEntry {
                    DisplayName = Path.GetFileNameWithoutExtension(importedPath),
                    FullPath = importedPath,
                    FontType = fontType
                });
            }
            FontEntry imported = _SelectImportedFont(importedPaths);
            // When no imported entry could be selected, loading falls back to the current font's
            // path, which may itself be null.
            string fontToStage = imported?.FullPath ?? _SelectedFont?.FullPath;
            _BeginLoadFontCatalog(fontToStage);
        } catch (Exception ex) {
            // Catches failures from directory creation, copying and archive reading, including the
            // InvalidDataException for an archive with no matching or duplicate names. Files an
            // archive import had already written before the failure stay in the directory.
            string message = string.Format(
                Tr.T("Text_ImportFontFailed"),
                ex.Message);
            if (owner != null)
                MessageBox.Show(owner, message, Tr.T("Common_Font"), MessageBoxButton.OK, MessageBoxImage.Error);
            else
                MessageBox.Show(message, Tr.T("Common_Font"), MessageBoxButton.OK, MessageBoxImage.Error);
            RaisePropertyChanged(nameof(SelectedFont));
        }
    }

    /// <summary>
    /// Looks across every font type's entries for the imported paths, ignoring case and skipping
    /// import option entries. It prefers an entry whose type matches the selected font type option
    /// and otherwise takes the first match, then returns it or null.
    /// </summary>
    private FontEntry _SelectImportedFont(IReadOnlyCollection<string> importedPaths)
    {
        List<FontEntry> imported = _AllFontsByType.Values
            .SelectMany(entries => entries)
            .Where(entry => !entry.IsImportOption
                && importedPaths.Contains(entry.FullPath, StringComparer.OrdinalIgnoreCase))
            .ToList();
        FontEntry selected = imported.FirstOrDefault(entry => _SelectedFontType != null && entry.FontType == _SelectedFontType.Type)
            ?? imported.FirstOrDefault();
        if (selected != null)
        {
            // Barcode options are excluded, and the font type change is raised only when the
            // option instance really differs, so re-selecting the same type raises nothing.
            FontTypeOption targetType = FontTypes.FirstOrDefault(option =>
                !option.IsBarcodeFont && option.Type == selected.FontType);
            if (targetType != null && !ReferenceEquals(_SelectedFontType, targetType))
            {
                _SelectedFontType = targetType;
                _RaiseFontTypeChanged();
            }
        }

        // The list is refreshed after any type switch, so the font assigned next belongs to the
        // list shown for the new type.
        _RefreshFontList();
        if (selected != null)
            SelectedFont = selected;
        else
            RaisePropertyChanged(nameof(SelectedFont));

        return selected;
    }

    /// <summary>
    /// FontPackNaming is invalidated for every type. Dot-matrix fonts drop only this path from
    /// JczDmfFontCache, single-line fonts clear JsfFontCache as a whole, and TrueType fonts have no
    /// further cache here.
    /// </summary>
    private static void _InvalidateImportedFont(string path, TextFontType fontType)
    {
        FontPackNaming.Invalidate(path);
        if (fontType == TextFontType.Dot_Matrix)
            JczDmfFontCache.Invalidate(path);
        else if (fontType == TextFontType.Single_Line)
            JsfFontCache.Clear();
    }

    /// <summary>
    /// Entries are kept by the extension of their name, and directory entries, whose Name is empty,
    /// are skipped. Forward slashes become backslashes before Path.GetFileName, so "fonts/a/b.dmf"
    /// is written as "b.dmf" and nested folders collapse into the target directory.
    /// </summary>
    private static List<string> _ImportFontArchive(
        string archivePath,
        string targetDirectory,
        TextFontType fontType,
        Window owner)
    {
        string[] extensions = _GetImportExtensions(fontType);
        using var stream = File.OpenRead(archivePath);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        var entries = archive.Entries
            .Where(entry => !string.IsNullOrEmpty(entry.Name)
                && extensions.Any(extension => entry.Name.EndsWith(extension, StringComparison.OrdinalIgnoreCase)))
            .Select(entry => new { Entry = entry, FileName = Path.GetFileName(entry.FullName.Replace('/', '\\')) })
            .Where(item => !string.IsNullOrWhiteSpace(item.FileName))
            .ToList();
        if (entries.Count == 0)
            throw new InvalidDataException("字体包中没有与当前字体类型匹配的字体文件。");

        // Because folders are flattened, two entries such as "x/Arial.ttf" and "y/arial.TTF" would
        // write the same file; names are compared ignoring case, and the whole import is refused
        // before any file is written.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in entries) {
            if (!names.Add(item.FileName))
                throw new InvalidDataException("字体包中存在重名字体文件。");
        }

        // Every existing file is found before writing, so one prompt covers all of them; with
        // several conflicts the message names the first and gives the count. Declining returns an
        // empty list, which the caller treats as cancel.
        var conflicts = entries
            .Where(file => File.Exists(Path.Combine(targetDirectory, file.FileName)))
            .Select(file => file.FileName)
            .ToList();
        if (conflicts.Count > 0) {
            string conflictName = conflicts.Count == 1
                ? conflicts[0]
                : $"{conflicts[0]} 等 {conflicts.Count} 个字体文件";
            string message = string.Format(
                Tr.T("Text_ImportFontOverwrite"),
                conflictName);
            var result = owner != null
                ? MessageBox.Show(owner, message, Tr.T("Common_Font"), MessageBoxButton.YesNo, MessageBoxImage.Question)
                : MessageBox.Show(message, Tr.T("Common_Font"), MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes)
                return [];
        }

        var importedPaths = new List<string>(entries.Count);
        // File.Create overwrites existing files, and each file's caches are invalidated right
        // after it is written. An exception partway through leaves the earlier files written and
        // propagates to the caller's handler.
        foreach (var item in entries) {
            string destination = Path.Combine(targetDirectory, item.FileName);
            using (var source = item.Entry.Open())
            using (var target = File.Create(destination))
                source.CopyTo(target);
            _InvalidateImportedFont(destination, fontType);
            importedPaths.Add(destination);
        }
        return importedPaths;
    }

    /// <summary>
    /// Single_Line and every other type take the default arm; these lists must agree with the
    /// patterns in _GetFontImportFilter, since the archive filter and the dialog filter are kept
    /// separately.
    /// </summary>
    private static string[] _GetImportExtensions(TextFontType fontType)
        => fontType switch {
            TextFontType.True_Type => [".ttf", ".ttc", ".otf"],
            TextFontType.Dot_Matrix => [".dmf"],
            _ => [".shx", ".jsf"],
        };

    private string _GetFontImportFilter(TextFontType fontType)
    {
        // Each filter is a description and pattern pair separated by "|". The type-specific group
        // comes first, so it is the dialog's default, and a ZIP-only group is appended; for
        // single-line fonts the first string already holds three groups.
        string primary = fontType switch {
            TextFontType.True_Type => "TrueType/OpenType or ZIP (*.ttf;*.ttc;*.otf;*.zip)|*.ttf;*.ttc;*.otf;*.zip",
            TextFontType.Dot_Matrix => "Dot-matrix font or ZIP (*.dmf;*.zip)|*.dmf;*.zip",
            _ => "Single-line fonts or ZIP (*.shx;*.jsf;*.zip)|*.shx;*.jsf;*.zip|SHX font (*.shx)|*.shx|JSF font (*.jsf)|*.jsf",
        };
        return primary + "|Font package (*.zip)|*.zip";
    }

    private void _SpacingMode_Checked(object sender, RoutedEventArgs e)
    {
        if (!_CanEditTarget())
            return;

        if (Target == null)
            return;

        // The radio buttons are tested in order, and Arc is the result whenever none of Auto,
        // Center or Edge is checked.
        var mode = RbSpacingAuto.IsChecked == true ? TextSpacingMode.Auto
                 : RbSpacingCenter.IsChecked == true ? TextSpacingMode.Center
                 : RbSpacingEdge.IsChecked == true ? TextSpacingMode.Edge
                 : TextSpacingMode.Arc;

        // When StagePreparedCodeSpacing returns true it handles the mode itself, and neither the
        // target nor the spacing box is touched here.
        if (StagePreparedCodeSpacing(mode))
            return;
        
        // CommitChange runs only on a real change, so re-checking the selected button creates no
        // commit. Spacing can be typed only outside Auto mode.
        if (Target.SpacingMode != mode)
        {
            Target.SpacingMode = mode;
            CommitChange();
        }
        
        TbSpacing.IsEnabled = mode != TextSpacingMode.Auto;
    }

    private double _GetActiveSpacing()
    {
        if (Target == null)
            return 0;
        // Single-line fonts keep spacing in TextSpacing and every other font type in CharSpacing;
        // _SetActiveSpacing writes the same split.
        return Target.FontType == TextFontType.Single_Line ? Target.TextSpacing : Target.CharSpacing;
    }

    internal static double GetEffectiveHeight(Text target)
    {
        if (target == null)
            return 0;

        // A rectangle text with a fitted font height reports that height directly. Otherwise the
        // height is Height times the absolute Y scale, so Height 10 with ScaleY -1.5 gives 15.
        if (target is RectangleText rectangle && rectangle.TryGetFittedFontHeight(out double fittedHeight))
            return fittedHeight;

        return target.Height * _TextScaleY(target);
    }

    /// <summary>
    /// Reads ScaleY through RectangleText, ArcText or PathText when the target is one of them, else
    /// from Text. The absolute value keeps mirrored text at a positive height.
    /// </summary>
    private static double _TextScaleY(Text target)
        => Math.Abs((target as RectangleText)?.ScaleY
            ?? (target as ArcText)?.ScaleY
            ?? (target as PathText)?.ScaleY
            ?? target.ScaleY);

    internal static double GetBaseHeight(Text target, double effectiveHeight)
    {
        if (target == null)
            return effectiveHeight;

        // Inverts GetEffectiveHeight: an effective height of 15 with a scale of 1.5 gives a base
        // of 10. A scale at or below 1e-12 returns the effective height unchanged, avoiding
        // division by zero.
        double scale = target is RectangleText rectangle
            ? rectangle.FontHeightUnitScale
            : _TextScaleY(target);
        return scale > 1e-12 ? effectiveHeight / scale : effectiveHeight;
    }

    private void _SetActiveSpacing(double value)
    {
        if (!_CanEditTarget())
            return;

        if (Target == null)
            return;
        
        // Writes only when the value differs by more than 1e-6, so echoing back a formatted box
        // value raises no change. Unlike the spacing mode handler, this commits nothing itself.
        if (Target.FontType != TextFontType.Single_Line)
        {
            if (Math.Abs(Target.CharSpacing - value) > 1e-6)
                Target.CharSpacing = value;
        }
        else
        {
            if (Math.Abs(Target.TextSpacing - value) > 1e-6)
                Target.TextSpacing = value;
        }
        
    }

    private void _RefreshSizeTextBoxes()
    {
        // The _UpdatingTextBoxes guard makes a call that arrives while the boxes are being written
        // return at once.
        if (Target == null || TbSpacing == null || TbHeight == null || _UpdatingTextBoxes)
            return;

        // Rectangle text and a prepared code draft each refresh their own boxes, and these paths
        // return early when they do.
        if (Target is RectangleText)
        {
            RefreshRectangleSizeTextBoxes();
            return;
        }

        if (RefreshPreparedCodeSizes())
            return;

        _UpdatingTextBoxes = true;
        try {
            // "0.###" with the invariant culture drops trailing zeros and rounds to three places:
            // 2.5 shows as "2.5" and 1.23456 as "1.235".
            TbSpacing.Text = _GetActiveSpacing().ToString("0.###", CultureInfo.InvariantCulture);
            TbHeight.Text = GetEffectiveHeight(Target).ToString("0.###", CultureInfo.InvariantCulture);
        } finally {
            _UpdatingTextBoxes = false;
        }
    }

    private void _RefreshContentTextBox()
    {
        if (Target == null || TbContent == null || _UpdatingContentTextBox)
            return;

        // While a draft is active and auto text is off, a box holding text that differs from the
        // last committed value keeps the user's pending edit instead of being overwritten.
        if ((RequireActiveTargetDocument || _PreparedCodeDraft) && !Target.AutoTextEnabled
            && (TbContent.Text ?? "") != _lastCommittedText)
            return;

        string display = Target.AutoTextEnabled
            ? GetAutoTextContentForTextBox()
            : GetStaticTextContent();

        // If the box already shows the value, only the committed marker is updated, and no text
        // change is raised.
        if ((TbContent.Text ?? "") == display)
        {
            _lastCommittedText = display;
            return;
        }

        _UpdatingContentTextBox = true;
        try {
            TbContent.Text = display;
            _lastCommittedText = display;
        } finally {
            _UpdatingContentTextBox = false;
        }
    }

    // ====== 通用事件处理 ======

    private void Target_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Rectangle text queues a size refresh for every property change, not just the size
        // properties.
        if (Target is RectangleText)
            QueueRectangleSizeRefresh();

        if (e.PropertyName == nameof(Text.SpacingMode))
            RefreshPreparedCodeSpacingMode();

        if (e.PropertyName is nameof(Text.JumpEnabled) or nameof(Text.JumpSize))
            SyncTextJumpDraft();

        if (e.PropertyName is nameof(Text.IsBold) or nameof(Text.IsItalic)
            or nameof(Text.OtherIsBold) or nameof(Text.OtherIsItalic)
            or nameof(Text.FontPath) or nameof(Text.OtherTtfFontPath))
            SyncTextStyleDraft();

        // The other-font selection is re-read from the target only outside pending-change and
        // code-draft application. The user's own other-font draft is kept, except during an undo
        // restore, when the model wins.
        if ((RequireActiveTargetDocument || _PreparedCodeDraft)
            && !_ApplyingPendingChanges && !_ApplyingCodeDraft
            && e.PropertyName is nameof(Text.OtherTtfFontPath)
            && (!_OtherFontDraftChanged || (CoreContext.Current?.UndoHandler?.IsRestoring ?? false)))
            _SyncOtherFontSelection();

        if ((RequireActiveTargetDocument || _PreparedCodeDraft)
            && !_ApplyingPendingChanges
            && !_ApplyingCodeDraft
            && (!_FontDraftChanged || (CoreContext.Current?.UndoHandler?.IsRestoring ?? false)))
        {
            // As above for the main font: during an undo restore the model wins, the font draft
            // flag is cleared and the selection re-read from the target.
            if (e.PropertyName is nameof(Text.FontType) or nameof(Text.FontPath) or nameof(Text.EnFontPath) or nameof(Text.CnFontPath))
            {
                _FontDraftChanged = false;
                _SyncFontSelectionFromTarget();
            }
        }

        // 字体类型 / 高度 / 间距变化时刷新文本框
        if (e.PropertyName == nameof(Text.Height)
            || e.PropertyName == nameof(Text.SingleHeight)
            || e.PropertyName == nameof(Text.ScaleY)
            || e.PropertyName == nameof(Text.CharSpacing)
            || e.PropertyName == nameof(Text.TextSpacing)
            || e.PropertyName == nameof(Text.FontType))
        {
            // Rectangle text is excluded because its boxes are refreshed through the queued
            // refresh above.
            if (Target is not RectangleText)
                _RefreshSizeTextBoxes();

            if (e.PropertyName == nameof(Text.FontType))
            {
                // A font type change also switches which spacing is shown and can change the
                // auto-text list, the content text and the preview.
                EnsureAutoTextConfigListLoaded();
                _RefreshContentTextBox();
                RaisePropertyChanged(nameof(FontPreviewText));
            }
        }

        // 文字内容变化：同步回文本框 + 刷新字体预览
        if (e.PropertyName == nameof(Text.TextContent) || e.PropertyName == nameof(CodeBase.Content))
        {
            _RefreshContentTextBox();
            RaisePropertyChanged(nameof(FontPreviewText));
        }

        // 自动文字变化时：变量模板切换
        if (e.PropertyName == nameof(Text.AutoText) || e.PropertyName == nameof(Text.AutoTextList) || e.PropertyName == nameof(Text.AutoTextEnabled))
        {
            EnsureAutoTextConfigListLoaded();
            SyncContentTextBoxEnabled();
            // 刷新文本框显示
            _RefreshContentTextBox();

            RaisePropertyChanged(nameof(IsAutoTextEnabled));
            RaisePropertyChanged(nameof(SelectedAutoTextConfig));
            RaisePropertyChanged(nameof(AutoTextConfigs));
            RaisePropertyChanged(nameof(FontPreviewText));
        }

        if (e.PropertyName == nameof(BarCode.AddChecksum))
            RaisePropertyChanged(nameof(BarcodeAddChecksum));
        if (e.PropertyName == nameof(CodeBase.Format))
        {
            RaisePropertyChanged(nameof(SelectedFormat));
            RaisePropertyChanged(nameof(IsChecksumOptionVisible));
            RaisePropertyChanged(nameof(BarcodeAddChecksum));
        }
    }

    // ====== 自动文字绑定 ======

    public bool IsAutoTextEnabled
    {
        get => Target?.AutoTextEnabled ?? false;
        set
        {
            // Editing is blocked only when an active target document is required and the target
            // cannot be edited.
            if (RequireActiveTargetDocument && !_CanEditTarget())
                return;
            if (Target != null && Target.AutoTextEnabled != value)
            {
                // Either direction keeps the visible text: enabling keeps the current text, and
                // disabling keeps the evaluated auto text.
                if (value)
                    EnableAutoTextPreservingCurrentText();
                else
                    DisableAutoTextPreservingEvaluatedText();

                CommitChange();
                RaisePropertyChanged(nameof(IsAutoTextEnabled));
                RaisePropertyChanged(nameof(AutoTextConfigs));
                RaisePropertyChanged(nameof(SelectedAutoTextConfig));
            }
        }
    }

    // ====== 条码增删校验位 ======
    public bool IsChecksumOptionVisible => Target is BarCode && _ChecksumSupported(SelectedFormat);
    public bool BarcodeAddChecksum
    {
        get => (Target as BarCode)?.AddChecksum ?? false;
        set
        {
            // Writes straight to the barcode and raises the change only when the value really
            // differs.
            if (Target is BarCode barcode && barcode.AddChecksum != value)
            {
                barcode.AddChecksum = value;
                RaisePropertyChanged(nameof(BarcodeAddChecksum));
            }
        }
    }
    private static bool _ChecksumSupported(BarcodeFormat f) => f is
        BarcodeFormat.DataMatrix or BarcodeFormat.OneCode or BarcodeFormat.QRCode or
        BarcodeFormat.MicroQR or BarcodeFormat.RMQRCode or BarcodeFormat.HanXin or
        BarcodeFormat.AztecRune or BarcodeFormat.AztecCode or BarcodeFormat.AztecCompact or
        BarcodeFormat.PDF417 or BarcodeFormat.PDF417Truncated or BarcodeFormat.MicroPDF417 or
        BarcodeFormat.MaxiCode or BarcodeFormat.GridMatrix or BarcodeFormat.DotCode or
        BarcodeFormat.UltraCode or BarcodeFormat.UpnQR;

    // ====== 自动文字列表绑定 ======
    public IList AutoTextConfigs => _autoTextConfigs;

    public AutoTextConfig SelectedAutoTextConfig
    {
        get => Target?.AutoText;
        set
        {
            // While the list is being rebuilt or written back, incoming assignments are not
            // applied to the target.
            if (_SynchronizingAutoTextConfigs || _WritingAutoTextConfigs)
                return;
            if (RequireActiveTargetDocument && !_CanEditTarget())
                return;
            if (Target != null && !ReferenceEquals(Target.AutoText, value))
            {
                // A config taken from the panel's list goes through ApplyAutoTextConfigsToTarget;
                // any other value, null included, is assigned to AutoText directly.
                if (value != null && _autoTextConfigs.Contains(value))
                    ApplyAutoTextConfigsToTarget(value);
                else
                    Target.AutoText = value;

                CommitChange();
                RaisePropertyChanged(nameof(SelectedAutoTextConfig));
                _RefreshContentTextBox();
            }
        }
    }

    /// <summary>
    /// 规范化固定文字配置的显示名称
    /// </summary>
    private static void NormalizeFixedAutoTextConfigNames(IEnumerable<AutoTextConfig> configs)
    {
        if (configs == null)
            return;
        foreach (var c in configs)
            NormalizeFixedAutoTextConfigName(c);
    }

    private static void NormalizeFixedAutoTextConfigName(AutoTextConfig config)
    {
        // Only Fixed configs are renamed. A prefix of CRLF or LF gets the new-line name, any other
        // non-empty prefix becomes the name, and an empty prefix strips every leading "Text:"
        // ignoring case, so "Text:text:Abc" becomes "Abc".
        if (config == null || config.Kind != AutoTextKind.Fixed)
            return;

        string prefix = config.Prefix ?? "";
        if (prefix is "\r\n" or "\n")
        {
            config.Name = Tr.T("AutoText_NewLineName");
            return;
        }

        if (!string.IsNullOrEmpty(prefix))
        {
            config.Name = prefix;
            return;
        }

        while (!string.IsNullOrEmpty(config.Name) && config.Name.StartsWith("Text:", StringComparison.OrdinalIgnoreCase))
            config.Name = config.Name[5..];
    }
    private string GetStaticTextContent()
    {
        // Code targets keep their text in Content and other targets in TextContent; null is
        // returned as "".
        if (Target is CodeBase codeBase)
            return codeBase.Content ?? "";
        return Target?.TextContent ?? "";
    }

    private void SetStaticTextContent(string text)
    {
        if (!_CanEditTarget())
            return;

        if (Target == null)
            return;

        // Null becomes "", and the comparison also treats stored null as "", so clearing an
        // already empty text writes nothing.
        string normalizedText = text ?? "";

        if (Target is CodeBase codeBase)
        {
            if ((codeBase.Content ?? "") != normalizedText)
                codeBase.Content = normalizedText;
            return;
        }

        if ((Target.TextContent ?? "") != normalizedText)
            Target.TextContent = normalizedText;
    }

    private void EnsureAutoTextConfigListLoaded()
    {
        if (_WritingAutoTextConfigs)
            return;
        if (Target == null)
            return;

        /* While an active target document is required, the target's
         * configurations are authoritative and the list mirrors them exactly. */
        if (RequireActiveTargetDocument)
        {
            if (_WritingAutoTextConfigs)
                return;
            // The mirror is AutoTextList when it has items, else the single AutoText when auto
            // text is enabled with a config, else empty.
            IReadOnlyList<AutoTextConfig> authoritative = Target.AutoTextList is { Count: > 0 }
                ? Target.AutoTextList.ToArray()
                : Target.AutoTextEnabled && Target.AutoText != null
                    ? [Target.AutoText]
                    : Array.Empty<AutoTextConfig>();

            // SequenceEqual skips the rebuild when the list already matches, so bound controls are
            // not reset on every property change.
            if (_autoTextConfigs.SequenceEqual(authoritative))
                return;

            // _SynchronizingAutoTextConfigs makes the SelectedAutoTextConfig setter ignore
            // assignments made during the rebuild; null configs are dropped.
            _SynchronizingAutoTextConfigs = true;
            try {
                _autoTextConfigs.Clear();
                foreach (var config in authoritative)
                {
                    if (config != null)
                        _autoTextConfigs.Add(config);
                }
            } finally {
                _SynchronizingAutoTextConfigs = false;
            }
            return;
        }

        // Reached only when no active document is required. Here the list is filled only while
        // empty and is never trimmed, so entries added earlier survive later target changes.
        if (_autoTextConfigs.Count == 0 && Target.AutoTextList is { Count: > 0 })
        {
            foreach (var config in Target.AutoTextList)
            {
                if (config != null && !_autoTextConfigs.Contains(config))
                    _autoTextConfigs.Add(config);
            }
        }

        if (_autoTextConfigs.Count == 0 && Target.AutoTextEnabled && Target.AutoText != null)
            _autoTextConfigs.Add(Target.AutoText);

        if (!RequireActiveTargetDocument)
            NormalizeFixedAutoTextConfigNames(_autoTextConfigs);
    }
}
