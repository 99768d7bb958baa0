/*
 * Copies a text shape's justification, direction, font face, bold and italic flags, spacing, size
 * and arc settings into dialog controls, then writes back on Apply or OK. Writes happen only for
 * fields whose control differs from a draft captured after the controls were filled. The
 * constructor syncs controls from the target and hides the width and height rows for independently
 * shaped text. It then fills the two font combo boxes and captures the draft. The boxes are filled
 * first from the current paths or a cached catalog, and later from an asynchronous catalog scan. A
 * commit compares the target's DisplaySignature before and after writing, recaptures the draft,
 * and commits undo history only when the signature moved. The _SyncingFontChoices flag stops the
 * selection and checkbox handlers from treating the code's own control updates as user edits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Interaction.Utilities;
using TELVIBEX.Interaction.Editors.Shapes.Primitives;
using TELVIBEX.Presentation;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Interaction.Editors.Shapes.Primitives;

public partial class FontSettingsDialog : Window
{
    // Target 和 CommitAppliedChanges 同源捕获，
    // 保证可撤销投影提交到同一个模型，而不是提交到 command/snapshot 阶段解析出的临时目标。
    private bool _SyncingFontChoices;
    /// <summary>
    /// Set on the UI thread before the catalog scan and cleared through the dispatcher afterwards,
    /// so overlapping Loaded and DropDownOpened triggers start at most one scan at a time.
    /// </summary>
    private bool _FontChoicesLoading;
    /// <summary>
    /// Set by the Closed handler; a scan that finishes later then discards its result instead of
    /// touching the closed window.
    /// </summary>
    private bool _FontDialogClosed;
    /// <summary>
    /// A null value means the user has not touched this checkbox since the last draft capture, so
    /// its state comes from the chosen face. A value is either the user's own choice or a narrowed
    /// style written back by the selection handler.
    /// </summary>
    private bool? _PrimaryBoldAuthored;
    private bool? _PrimaryItalicAuthored;
    private bool? _OtherBoldAuthored;
    private bool? _OtherItalicAuthored;
    /// <summary>
    /// Font paths and style checkbox states at the last draft capture; _ApplyDialogFontStyles
    /// writes a font field only when the control differs from this snapshot.
    /// </summary>
    private (string Primary, string Other, bool Bold, bool Italic,
    bool OtherBold, bool OtherItalic) _FontDraftStart;
    /// <summary>
    /// Null when the parameterless constructor is used; the dialog then skips syncing and font
    /// setup, and every commit returns false.
    /// </summary>
    private readonly TELVIBEX.Core.Shapes.Text _Target;
    /// <summary>
    /// Stays null unless the target's model is the current document, so commits on other targets
    /// never touch undo history.
    /// </summary>
    private readonly System.Action _CommitAppliedChanges;

    /// <summary>
    /// 对话框打开时捕获文字属性草稿；Apply/OK 仅提交用户实际改变的字段，未加载目标不会被当前 UI 默认值覆盖。
    /// </summary>
    private (bool? Side1Left, bool? Side1Right, bool? Center, bool? BottomUp, bool? Bold,
    bool? Hollow, string Angle, string CharSpacing, string LineSpacing,
    string CharWidth, string CharHeight, string ArcDiameter, string BaseAngle, string AngleLimit) _SpecialDraft;

    /// <summary>
    /// The language font panel is only shown for DoubleLine_TTF text, and _LoadFontChoices ignores
    /// other font types.
    /// </summary>
    private void _InitializeFontChoices()
    {
        LanguageFontOptions.Visibility = _Target.FontType == TextFontType.DoubleLine_TTF
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Publishing without a catalog gives each combo just the current path (plus the inherit
        // entry for the other box), so a selection exists before any scan runs.
        _PublishFontChoices(null, _Target.FontPath, _Target.OtherTtfFontPath);
        if (ApplicationFontCatalog.TryGetCached(out var catalog))
            _PublishFontChoices(catalog, _Target.FontPath, _Target.OtherTtfFontPath);
        // Handlers are attached after the first publish, so the initial selection does not run
        // face-style resolution and overwrite the values synced from the target.
        PrimaryFontChoice.SelectionChanged += _DialogFontSelectionChanged;
        OtherFontChoice.SelectionChanged += _DialogFontSelectionChanged;
        foreach (var item in new[] { CkBold, CkItalic, CkOtherBold, CkOtherItalic })
        {
            item.Checked += _DialogFontStyleChanged;
            item.Unchecked += _DialogFontStyleChanged;
        }

        // The full catalog is fetched lazily, when the window loads or either list opens; repeated
        // triggers are filtered inside _LoadFontChoices.
        Loaded += (_, _) => _LoadFontChoices();
        PrimaryFontChoice.DropDownOpened += (_, _) => _LoadFontChoices();
        OtherFontChoice.DropDownOpened += (_, _) => _LoadFontChoices();
        Closed += (_, _) => _FontDialogClosed = true;
        _UpdateDialogFontStyles();
    }

    /// <summary>
    /// Rebuilds both combos from the DoubleLine_TTF entries of the catalog, or from an empty list
    /// when the catalog is null or lacks that type. It selects the entry matching the given path.
    /// </summary>
    private void _PublishFontChoices(IReadOnlyDictionary<TextFontType, IReadOnlyList<ApplicationFontCatalogEntry>> catalog, string primary, string other)
    {
        _SyncingFontChoices = true;
        try
        {
            var installed = (catalog != null
                && catalog.TryGetValue(TextFontType.DoubleLine_TTF, out var entries))
                ? entries
                : Array.Empty<ApplicationFontCatalogEntry>();
            foreach (var combo in new[] { PrimaryFontChoice, OtherFontChoice })
            {
                bool isOther = combo == OtherFontChoice;
                string path = isOther ? other : primary;
                var items = new System.Collections.ObjectModel.ObservableCollection<ApplicationFontCatalogEntry>(installed);
                // The inherit entry has a null FullPath, so a null other path selects it through
                // the comparison below.
                if (isOther)
                    items.Insert(0, new ApplicationFontCatalogEntry(Tr.T("Text_FontInheritLatin"), null, TextFontType.DoubleLine_TTF));
                var selected = items.FirstOrDefault(item => string.Equals(item.FullPath, path, StringComparison.OrdinalIgnoreCase));
                // A path missing from the list gets its own entry named after the file, e.g. a
                // path ending in Foo.ttf shows as Foo, so the current font is not dropped from the
                // selection.
                if (selected == null)
                {
                    selected = new ApplicationFontCatalogEntry(Path.GetFileNameWithoutExtension(path ?? ""), path, TextFontType.DoubleLine_TTF);
                    items.Add(selected);
                }
                combo.ItemsSource = items;
                combo.SelectedItem = selected;
            }
        }
        finally { _SyncingFontChoices = false; }
    }

    /// <summary>
    /// async void, so its own exceptions must not escape; the inner catch swallows scan failures
    /// and leaves the current lists in place.
    /// </summary>
    private async void _LoadFontChoices()
    {
        long version;
        if (_FontChoicesLoading || _FontDialogClosed || _Target == null
            || _Target.FontType != TextFontType.DoubleLine_TTF)
            return;
        _FontChoicesLoading = true;
        // The catalog version is read before awaiting; if it changes while scanning, the fetched
        // result is treated as stale and not published.
        version = ApplicationFontCatalog.Version;
        try
        {
            try
            {
                // ConfigureAwait(false) lets the continuation run off the UI thread, which is why
                // every control access afterwards goes through Dispatcher.InvokeAsync.
                var catalog = await ApplicationFontCatalog.GetAsync().ConfigureAwait(false);
                await Dispatcher.InvokeAsync(() =>
                {
                    if (!_FontDialogClosed && version == ApplicationFontCatalog.Version)
                    {
                        // The current combo selections, not the target's paths, are republished,
                        // so a choice the user made before the scan finished survives the rebuild.
                        _PublishFontChoices(catalog, FontChoicePath(PrimaryFontChoice), FontChoicePath(OtherFontChoice));
                    }
                });
            }
            catch (Exception)
            {
                // A failed font scan keeps the choices already shown.
            }
        }
        finally
        {
            // The reset is marshalled to the UI thread because this finally may run on a pool
            // thread; it also runs after a stale or failed scan, so the next list opening retries.
            await Dispatcher.InvokeAsync(() => _FontChoicesLoading = false);
        }
    }

    /// <summary>
    /// Returns null both for no selection and for the inherit entry of the other combo.
    /// </summary>
    private static string FontChoicePath(ComboBox combo)
        => (combo.SelectedItem as ApplicationFontCatalogEntry)?.FullPath;

    /// <summary>
    /// When the user picks a face, an authored flag wins over the face's own style.
    /// GetSupportedFaceStyle then adjusts the pair to what that font path supports.
    /// </summary>
    private void _DialogFontSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_SyncingFontChoices)
            return;
        // The inherit entry has no path, so the other combo's face style falls back to the primary
        // font.
        var resolved = FontFileResolver.GetFaceStyle(FontChoicePath(sender as ComboBox) ?? FontChoicePath(PrimaryFontChoice));
        // Raised so the checkbox assignments below do not fire _DialogFontStyleChanged and record
        // them as user choices.
        _SyncingFontChoices = true;
        try
        {
            if (sender == PrimaryFontChoice)
            {
                var style = (_PrimaryBoldAuthored ?? resolved.Bold,
                    _PrimaryItalicAuthored ?? resolved.Italic);
                var supported = FontFileResolver.GetSupportedFaceStyle(
                    FontChoicePath(PrimaryFontChoice), style.Item1, style.Item2);
                // When the supported pair differs from the requested one, the authored flags are
                // replaced so a later Apply writes what the checkboxes show.
                if (supported != style)
                {
                    _PrimaryBoldAuthored = supported.Bold;
                    _PrimaryItalicAuthored = supported.Italic;
                }
                CkBold.IsChecked = supported.Bold;
                CkItalic.IsChecked = supported.Italic;
            }
            else
            {
                var style = (_OtherBoldAuthored ?? resolved.Bold,
                    _OtherItalicAuthored ?? resolved.Italic);
                var supported = FontFileResolver.GetSupportedFaceStyle(
                    FontChoicePath(OtherFontChoice) ?? FontChoicePath(PrimaryFontChoice), style.Item1, style.Item2);
                if (supported != style)
                {
                    _OtherBoldAuthored = supported.Bold;
                    _OtherItalicAuthored = supported.Italic;
                }
                CkOtherBold.IsChecked = supported.Bold;
                CkOtherItalic.IsChecked = supported.Italic;
            }
        }
        finally { _SyncingFontChoices = false; }
        // Called after the flag is cleared; enabled states depend on the checkbox values just set.
        _UpdateDialogFontStyles();
    }

    /// <summary>
    /// Records a user toggle as the authored value for that checkbox, so a later face change keeps
    /// it instead of using the face's default.
    /// </summary>
    private void _DialogFontStyleChanged(object sender, RoutedEventArgs e)
    {
        if (_SyncingFontChoices)
            return;
        if (sender == CkBold)
            _PrimaryBoldAuthored = CkBold.IsChecked;
        else if (sender == CkItalic)
            _PrimaryItalicAuthored = CkItalic.IsChecked;
        else if (sender == CkOtherBold)
            _OtherBoldAuthored = CkOtherBold.IsChecked;
        else if (sender == CkOtherItalic)
            _OtherItalicAuthored = CkOtherItalic.IsChecked;
        _UpdateDialogFontStyles();
    }

    /// <summary>
    /// A style checkbox is enabled only for DoubleLine_TTF targets, and only when it is already
    /// checked (so it can be cleared) or a variant file exists for the combination it would
    /// produce. For example, CkBold needs GetVariantPath(primary, true, current italic) to be
    /// non-null.
    /// </summary>
    private void _UpdateDialogFontStyles()
    {
        string primary = FontChoicePath(PrimaryFontChoice);
        string other = FontChoicePath(OtherFontChoice);
        // An inheriting other font checks variants against the primary path.
        if (string.IsNullOrWhiteSpace(other))
            other = primary;
        bool language = _Target?.FontType == TextFontType.DoubleLine_TTF;
        CkBold.IsEnabled = language && (CkBold.IsChecked == true
            || FontFileResolver.GetVariantPath(primary, true, CkItalic.IsChecked == true) != null);
        CkItalic.IsEnabled = language && (CkItalic.IsChecked == true
            || FontFileResolver.GetVariantPath(primary, CkBold.IsChecked == true, true) != null);
        CkOtherBold.IsEnabled = language && (CkOtherBold.IsChecked == true
            || FontFileResolver.GetVariantPath(other, true, CkOtherItalic.IsChecked == true) != null);
        CkOtherItalic.IsEnabled = language && (CkOtherItalic.IsChecked == true
            || FontFileResolver.GetVariantPath(other, CkOtherBold.IsChecked == true, true) != null);
    }

    /// <summary>
    /// Clearing the authored flags after each capture means later face changes derive style from
    /// the face again until the user toggles a box.
    /// </summary>
    private void _CaptureFontStyleDraft()
    {
        _FontDraftStart = (
            FontChoicePath(PrimaryFontChoice),
            FontChoicePath(OtherFontChoice),
            CkBold.IsChecked == true,
            CkItalic.IsChecked == true,
            CkOtherBold.IsChecked == true,
            CkOtherItalic.IsChecked == true);
        _PrimaryBoldAuthored = null;
        _PrimaryItalicAuthored = null;
        _OtherBoldAuthored = null;
        _OtherItalicAuthored = null;
    }

    /// <summary>
    /// Lets a caller preload pending choices: a path is applied only when its changed flag is set,
    /// and a null style leaves that checkbox alone. It casts ItemsSource to the collection built by
    /// _PublishFontChoices, so it needs a dialog built with a target.
    /// </summary>
    internal void SeedPendingFontStyles(
        bool primaryChanged, string primary, bool otherChanged, string other,
        bool? bold, bool? italic, bool? otherBold, bool? otherItalic)
    {
        void Choose(ComboBox combo, string path)
        {
            var items = (System.Collections.ObjectModel.ObservableCollection<ApplicationFontCatalogEntry>)combo.ItemsSource;
            // Unlike publishing, this match is case-sensitive; an unmatched path gets a new entry
            // named after the file.
            var match = items.FirstOrDefault(item => item.FullPath == path);
            if (match == null)
            {
                match = new ApplicationFontCatalogEntry(Path.GetFileNameWithoutExtension(path ?? ""), path, TextFontType.DoubleLine_TTF);
                items.Add(match);
            }
            combo.SelectedItem = match;
        }
        // Paths go first because their selection handler recomputes the checkboxes; the explicit
        // style values below then override that, and their Checked events record them as authored.
        if (primaryChanged)
            Choose(PrimaryFontChoice, primary);
        if (otherChanged)
            Choose(OtherFontChoice, other);
        if (bold.HasValue) CkBold.IsChecked = bold;
        if (italic.HasValue) CkItalic.IsChecked = italic;
        if (otherBold.HasValue) CkOtherBold.IsChecked = otherBold;
        if (otherItalic.HasValue) CkOtherItalic.IsChecked = otherItalic;
    }

    /// <summary>
    /// Only DoubleLine_TTF targets get font paths and styles written. Primary style is written only
    /// when the path or either primary checkbox changed. A changed other path forces both other
    /// flags to be written.
    /// </summary>
    private void _ApplyDialogFontStyles()
    {
        if (_Target.FontType != TextFontType.DoubleLine_TTF)
            return;
        string primary = FontChoicePath(PrimaryFontChoice);
        string other = FontChoicePath(OtherFontChoice);
        bool primaryChanged = primary != _FontDraftStart.Primary;
        bool otherChanged = other != _FontDraftStart.Other;
        if (primaryChanged)
            _Target.FontPath = primary;
        if (!primaryChanged && CkBold.IsChecked == _FontDraftStart.Bold
            && CkItalic.IsChecked == _FontDraftStart.Italic)
        {
            // A registry family can change without its matching text style having
            // been touched.  Replace the path, but do not manufacture b=1/i=1.
        }
        else
            _Target.SetPrimaryFontStyle(CkBold.IsChecked == true, CkItalic.IsChecked == true);
        if (otherChanged)
            _Target.OtherTtfFontPath = other;
        if (otherChanged || CkOtherBold.IsChecked != _FontDraftStart.OtherBold)
            _Target.OtherIsBold = CkOtherBold.IsChecked == true;
        if (otherChanged || CkOtherItalic.IsChecked != _FontDraftStart.OtherItalic)
            _Target.OtherIsItalic = CkOtherItalic.IsChecked == true;
    }

    /// <summary>
    /// 可选：外部可设置此委托来判断当前是否允许应用更改（例如选区中是否有文本对象）。
    /// 如果返回 false，对话框的 Apply 和 OK 将不会修改目标对象。
    /// </summary>
    internal Func<bool> CanApplyToTarget { get; set; }
    /// <summary>
    /// Invoked after every commit that gets past validation, including ones that changed nothing.
    /// </summary>
    internal Action FontStylesApplied { get; set; }

    /// <summary>
    /// Checks only boxes that are active and whose text differs from the draft. valid is passed by
    /// ref instead of returned early, so every bad field is marked in one pass.
    /// </summary>
    private bool _ValidateNumericDrafts()
    {
        bool valid = true;
        var active = !_UsesIndependentGeometry;
        TrackNumericInput(TbCharWidth, _SpecialDraft.CharWidth, active, ref valid);
        // Character height must also exceed 0.001; TrackNumericInput rejects 0 or negative input
        // here.
        TrackNumericInput(TbCharHeight, _SpecialDraft.CharHeight, active, ref valid, true);
        TrackNumericInput(TbAngle, _SpecialDraft.Angle, true, ref valid);
        TrackNumericInput(TbCharSpacing, _SpecialDraft.CharSpacing, true, ref valid);
        TrackNumericInput(TbLineSpacing, _SpecialDraft.LineSpacing, true, ref valid);
        // Arc fields only count for non-independent text with arc enabled; the angle limit also
        // needs its own checkbox.
        var arc = !_UsesIndependentGeometry && CkArc.IsChecked == true;
        TrackNumericInput(TbArcDiameter, _SpecialDraft.ArcDiameter, arc, ref valid);
        TrackNumericInput(TbBaseAngle, _SpecialDraft.BaseAngle, arc, ref valid);
        TrackNumericInput(TbAngleLimit, _SpecialDraft.AngleLimit, arc && CkAngleLimit.IsChecked == true, ref valid);
        return valid;
    }

    /// <summary>
    /// These shape types skip the width, height and arc fields: their rows are hidden and commits
    /// leave those model values untouched.
    /// </summary>
    private bool _UsesIndependentGeometry => _Target is RectangleText or PathText or ArcText;

    /// <summary>
    /// Snapshot taken after the controls are filled and again after each commit; each write in
    /// _CommitToTarget compares its control with these values.
    /// </summary>
    private void _CaptureSpecialDraft()
    {
        _SpecialDraft = (
            AlignLeft.IsChecked,
            AlignRight.IsChecked,
            AlignCenter.IsChecked,
            DirV.IsChecked,
            CkBold.IsChecked,
            CkHollow.IsChecked,
            TbAngle.Text,
            TbCharSpacing.Text,
            TbLineSpacing.Text,
            TbCharWidth.Text,
            TbCharHeight.Text,
            TbArcDiameter.Text,
            TbBaseAngle.Text,
            TbAngleLimit.Text);
        _CaptureFontStyleDraft();
    }

    /// <summary>
    /// With a null target the dialog only shows control defaults and cannot commit.
    /// </summary>
    public FontSettingsDialog() : this(null) { }

    public FontSettingsDialog(TELVIBEX.Core.Shapes.Text target)
    {
        InitializeComponent();
        _Target = target;
        // The undo history is captured now, and the closure below rechecks the model when invoked,
        // so it commits nothing if the shape has moved to another model since.
        var ctx = InteractiveContext.Current;
        var owner = target?.Body?.Model;
        if (owner != null && ctx?.Document == owner)
        {
            var history = ctx.UndoHandler;
            _CommitAppliedChanges = () =>
            {
                if (_Target.Body?.Model == owner)
                {
                    history.Commit();
                }
            };
        }
        if (_Target != null)
        {
            _SyncFromTarget();
            // For each width and height box, every element in its grid row is collapsed and the
            // row height set to zero, so no blank gap is left.
            if (_UsesIndependentGeometry)
            {
                ArcTextOptions.Visibility = Visibility.Collapsed;
                foreach (var box in new[] { TbCharWidth, TbCharHeight })
                {
                    if (box.Parent is Grid grid)
                    {
                        int row = Grid.GetRow(box);
                        foreach (UIElement element in grid.Children)
                            if (Grid.GetRow(element) == row)
                                element.Visibility = Visibility.Collapsed;
                        grid.RowDefinitions[row].Height = new GridLength(0);
                    }
                }
            }
            // Runs after _SyncFromTarget so its enabled-state update sees the synced checkboxes.
            _InitializeFontChoices();
            // Capture after the controls have been populated, so model writes
            // are gated solely by changed drafts.
            _CaptureSpecialDraft();
        }
    }

    private void _SyncFromTarget()
    {
        // Any justification other than Left or Right is shown as centered.
        switch (_Target.Justification)
        {
            case TextJustification.Left: AlignLeft.IsChecked = true; break;
            case TextJustification.Right: AlignRight.IsChecked = true; break;
            default: AlignCenter.IsChecked = true; break;
        }

        if (_Target.Alignment == TELVIBEX.Core.Shapes.TextAlignment.Vertical) DirV.IsChecked = true; else DirH.IsChecked = true;

        CkHollow.IsChecked = _Target.HollowText;
        CkHollow.IsEnabled = _Target.FontType == TextFontType.DoubleLine_TTF;

        var resolved = FontFileResolver.GetFaceStyle(_Target.FontPath);
        // The box is checked when either the target flag or the face file itself is bold; because
        // the draft is captured afterwards, this alone never counts as a change.
        CkBold.IsChecked = _Target.IsBold || resolved.Bold;
        CkItalic.IsChecked = _Target.IsItalic || resolved.Italic;
        CkOtherBold.IsChecked = _Target.EffectiveOtherIsBold;
        CkOtherItalic.IsChecked = _Target.EffectiveOtherIsItalic;

        // Height keeps up to nine decimals, while width, angle and spacing use two; invariant
        // culture matches the parsing done on commit.
        TbCharHeight.Text = TextContentPropertyPanel.GetEffectiveHeight(_Target).ToString("0.#########", CultureInfo.InvariantCulture);
        TbCharWidth.Text = (_Target.ScaleX * 100.0).ToString("0.##", CultureInfo.InvariantCulture);
        TbAngle.Text = _Target.ItalicAngle.ToString("0.##", CultureInfo.InvariantCulture);
        // TrueType text stores its glyph gap in TextSpacing and other fonts in CharSpacing;
        // _CommitToTarget uses the same split.
        double glyphGap = _Target.FontType == TextFontType.TrueType
            ? _Target.TextSpacing : _Target.CharSpacing;
        TbCharSpacing.Text = glyphGap.ToString("0.##", CultureInfo.InvariantCulture);
        TbLineSpacing.Text = _Target.EffectiveLineGapMm.ToString("0.#########", CultureInfo.InvariantCulture);

        CkArc.IsChecked = _Target.ArcEnabled;
        CkArc.IsEnabled = true;
        TbArcDiameter.Text = _Target.ArcDiameter.ToString("0.##", CultureInfo.InvariantCulture);
        TbBaseAngle.Text = _Target.ArcBaseAngle.ToString("0.##", CultureInfo.InvariantCulture);
        CkAngleLimit.IsEnabled = true;
        CkAngleLimit.ToolTip = null;
        CkAngleLimit.IsChecked = _Target.ArcAngleLimitEnabled;
        TbAngleLimit.Text = _Target.ArcAngleLimit.ToString("0.##", CultureInfo.InvariantCulture);
        // Reverse direction is held in a field toggled by the preview button, not in a checkbox,
        // and is written back on commit.
        _ArcReverseIcon = _Target.ArcReverse;
        _UpdateArcIcon();
        CkArcInside.IsChecked = _Target.ArcTextInside;
        CkArcUpsideDown.IsChecked = _Target.ArcTextUpsideDown;
    }

    /// <summary>
    /// Returns false when the target may not be changed, is null, or has invalid input; otherwise
    /// writes changed fields and returns true even when nothing changed. DisplaySignature is read
    /// before any write so the undo commit can be skipped for a no-op Apply.
    /// </summary>
    private bool _CommitToTarget()
    {
        if (CanApplyToTarget?.Invoke() == false) return false;
        if (_Target == null) return false;
        if (!_ValidateNumericDrafts()) return false;
        long preChangeSignature = _Target.DisplaySignature;

        bool lineSpacingChanged = TbLineSpacing.Text != _SpecialDraft.LineSpacing;
        // Seeded with the model value; the TryParse out argument overwrites it whenever the text
        // changed.
        var parsedLineSpacing = _Target.EffectiveLineGapMm;
        if (lineSpacingChanged
            && (!double.TryParse(TbLineSpacing.Text,
                NumberStyles.Float, CultureInfo.InvariantCulture, out parsedLineSpacing)
                || !double.IsFinite(parsedLineSpacing)))
        {
            // Invalid numeric input should not produce a render-only transaction
            // that appears to "eat" the user's click.  Keep the edit value visible
            // and mark the field; Apply/OK resumes from the unchanged model.
            TbLineSpacing.BorderBrush = Brushes.Red;
            TbLineSpacing.ToolTip = Tr.T("Other_InvalidNumber");
            return false;
        }

        // The line spacing box passed validation here, so any earlier error mark is removed.
        TbLineSpacing.ClearValue(Control.BorderBrushProperty);
        TbLineSpacing.ClearValue(FrameworkElement.ToolTipProperty);

        // Any difference among the three radio buttons counts, but the model is written only if
        // the resulting justification differs. ArcText has EnableReferenceLayout called before its
        // justification changes.
        if (AlignLeft.IsChecked != _SpecialDraft.Side1Left
            || AlignRight.IsChecked != _SpecialDraft.Side1Right
            || AlignCenter.IsChecked != _SpecialDraft.Center)
        {
            var j = AlignLeft.IsChecked == true ? TextJustification.Left
                : (AlignRight.IsChecked == true ? TextJustification.Right : TextJustification.Center);
            if (_Target.Justification != j)
            {
                if (_Target is ArcText arcJustify)
                {
                    arcJustify.EnableReferenceLayout();
                }
                _Target.Justification = j;
            }
        }
        // The draft's BottomUp slot holds DirV's state at capture time.
        if (DirV.IsChecked != _SpecialDraft.BottomUp)
        {
            var v = DirV.IsChecked == true ? TELVIBEX.Core.Shapes.TextAlignment.Vertical : TELVIBEX.Core.Shapes.TextAlignment.Horizontal;
            if (_Target.Alignment != v)
                _Target.Alignment = v;
        }

        // Hollow is only editable for DoubleLine_TTF text, so disabled boxes never write.
        if (CkHollow.IsEnabled && CkHollow.IsChecked != _SpecialDraft.Hollow && _Target.HollowText != (CkHollow.IsChecked == true))
            _Target.HollowText = CkHollow.IsChecked == true;
        _ApplyDialogFontStyles();

        // The angle is clamped to [-89, 89]; an entry of 120 is written as 89.
        double a = Math.Clamp(_ParseDouble(TbAngle.Text, _Target.ItalicAngle), -89.0, 89.0);
        if (TbAngle.Text != _SpecialDraft.Angle
            && Math.Abs(_Target.ItalicAngle - a) > 1e-6)
            _Target.ItalicAngle = a;

        if (!_UsesIndependentGeometry
            && TbCharWidth.Text != _SpecialDraft.CharWidth)
        {
            // Width is entered in percent: 150 becomes ScaleX 1.5, and 0.5 is clamped up to 1,
            // giving 0.01.
            double w = Math.Clamp(_ParseDouble(TbCharWidth.Text, _Target.ScaleX * 100.0), 1.0, 1000.0) / 100.0;
            if (Math.Abs(_Target.ScaleX - w) > 1e-6) _Target.ScaleX = w;
        }
        if (!_UsesIndependentGeometry
            && TbCharHeight.Text != _SpecialDraft.CharHeight)
        {
            // The 0.0 fallback is not reached for changed text, since validation already required
            // a parse above 0.001. GetBaseHeight turns the displayed effective height into the
            // value stored in both Height and SingleHeight.
            double requestedHeight = _ParseDouble(TbCharHeight.Text, 0.0);
            double height = TextContentPropertyPanel.GetBaseHeight(_Target, requestedHeight);
            _Target.Height = height;
            _Target.SingleHeight = height;
        }
        if (TbCharSpacing.Text != _SpecialDraft.CharSpacing)
        {
            double currentGap = _Target.FontType == TextFontType.TrueType
                ? _Target.TextSpacing : _Target.CharSpacing;
            double requested = _ParseDouble(TbCharSpacing.Text, currentGap);
            // Glyph spacing is switched on before either spacing property is written.
            _Target.EnableGlyphSpacing();
            if (_Target.FontType == TextFontType.TrueType)
                _Target.TextSpacing = requested;
            else
                _Target.CharSpacing = requested;
        }

        if (lineSpacingChanged)
            _Target.LineGapMm = parsedLineSpacing;

        // For independent geometry, ArcEnabled is left as is and no arc field is written.
        bool arc = !_UsesIndependentGeometry && CkArc.IsChecked == true;
        if (!_UsesIndependentGeometry && _Target.ArcEnabled != arc) _Target.ArcEnabled = arc;
        if (arc)
        {
            // Diameter is clamped to [0.2, 100000], the angle limit to [1, 360], and the base
            // angle is not clamped.
            double diameter = Math.Clamp(_ParseDouble(TbArcDiameter.Text, _Target.ArcDiameter), 0.2, 100000.0);
            if (TbArcDiameter.Text != _SpecialDraft.ArcDiameter
                && Math.Abs(_Target.ArcDiameter - diameter) > 1e-6) _Target.ArcDiameter = diameter;

            double baseAngle = _ParseDouble(TbBaseAngle.Text, _Target.ArcBaseAngle);
            if (TbBaseAngle.Text != _SpecialDraft.BaseAngle
                && Math.Abs(_Target.ArcBaseAngle - baseAngle) > 1e-6) _Target.ArcBaseAngle = baseAngle;

            bool limit = CkAngleLimit.IsChecked == true;
            if (_Target.ArcAngleLimitEnabled != limit) _Target.ArcAngleLimitEnabled = limit;
            if (limit)
            {
                double value = Math.Clamp(_ParseDouble(TbAngleLimit.Text, _Target.ArcAngleLimit), 1.0, 360.0);
                if (TbAngleLimit.Text != _SpecialDraft.AngleLimit
                    && Math.Abs(_Target.ArcAngleLimit - value) > 1e-6) _Target.ArcAngleLimit = value;
            }
            // Reverse, inside and upside-down are compared with the model rather than the draft,
            // so they are written whenever they differ.
            if (_Target.ArcReverse != _ArcReverseIcon) _Target.ArcReverse = _ArcReverseIcon;
            bool inside = CkArcInside.IsChecked == true;
            if (_Target.ArcTextInside != inside) _Target.ArcTextInside = inside;
            bool upsideDown = CkArcUpsideDown.IsChecked == true;
            if (_Target.ArcTextUpsideDown != upsideDown) _Target.ArcTextUpsideDown = upsideDown;
        }
        // Evaluated before the draft is recaptured, and undo is committed only for visible
        // changes.
        bool changed = _Target.DisplaySignature != preChangeSignature;
        _CaptureSpecialDraft();
        if (changed)
            _CommitAppliedChanges?.Invoke();
        FontStylesApplied?.Invoke();

        // Redraw happens on every successful commit, changed or not.
        _Target.Invalidate();
        InteractiveContext.Current?.WorkspaceController?.Invalidate(false, false);
        return true;
    }

    private static double _ParseDouble(string text, double fallback)
    {
        // Float style with invariant culture accepts 1.5 or 1e3, but 1,5 fails and returns the
        // fallback.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;
    }

    private void ApplyBtn_Click(object sender, RoutedEventArgs e)
    {
        // 将对话控件值写回 _target
        _CommitToTarget();
    }

    private void OkBtn_Click(object sender, RoutedEventArgs e)
    {
        // 若不允许修改目标（例如选区无文本对象），直接返回
        if (CanApplyToTarget?.Invoke() == false) return;
        // A failed commit keeps the dialog open with the invalid fields marked.
        if (!_CommitToTarget()) return;
        DialogResult = true;
        Close();
    }

    private bool _ArcReverseIcon;

    private void ArcPreviewBtn_Click(object sender, RoutedEventArgs e)
    {
        // Only the icon changes here; the target is updated on the next commit with arc enabled.
        _ArcReverseIcon = !_ArcReverseIcon;
        _UpdateArcIcon();
    }

    private void _UpdateArcIcon()
    {
        // The automation name follows the state, so UI automation can tell the two directions
        // apart.
        AutomationProperties.SetName(ArcPreviewBtn, _ArcReverseIcon ? "ArcReverse" : "ArcForward");
        var role = _ArcReverseIcon ? "Prop-ArcText-Reverse" : "Prop-ArcText";
        ArcIconImage.Source = TELVIBEX.Presentation.IconThemeManager.Current.CreateImageSource(role);
    }

    /// <summary>
    /// Skips inactive or unchanged boxes. Otherwise it accepts only finite invariant-culture
    /// numbers, and with positiveHeight only values above 0.001. A valid box has its red border and
    /// tooltip cleared; an invalid one is marked. valid is only ever set to false, so earlier
    /// failures stick.
    /// </summary>
    private static void TrackNumericInput(
        TextBox box, string original, bool active, ref bool valid,
        bool positiveHeight = false)
    {
        if (!active || box.Text == original)
            return;
        bool finite = double.TryParse(box.Text, NumberStyles.Float,
            CultureInfo.InvariantCulture, out double value) && double.IsFinite(value);
        if (finite && (!positiveHeight || value > 0.001))
        {
            box.ClearValue(Control.BorderBrushProperty);
            box.ClearValue(FrameworkElement.ToolTipProperty);
            return;
        }
        box.BorderBrush = Brushes.Red;
        box.ToolTip = Tr.T("Other_InvalidNumber");
        valid = false;
    }
}
