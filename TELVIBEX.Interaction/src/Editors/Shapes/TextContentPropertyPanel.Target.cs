using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Interaction.Utilities;

namespace TELVIBEX.Interaction.Editors.Shapes;

public partial class TextContentPropertyPanel
{
    /// <summary>
    /// The text this page edits; Cleanup clears it.
    /// </summary>
    public Text Target { get; private set; }

    /// <summary>
    /// Binds the page to the text (BaseObject override); Cleanup undoes what is subscribed here.
    /// </summary>
    public override void Initialize(BaseObject instance)
    {
        Target = instance as Text;
        _TargetDocument = Target?.Body?.Model;
        DataContext = this;
        InitializeComponent();
        if (Target == null) return;

        _Initializing = true;
        try
        {
            Target.PropertyChanged += Target_PropertyChanged;
            FontCombo.DropDownClosed += FontCombo_DropDownClosed;
            Unloaded += FontPreview_Unloaded;

            EnsureAutoTextConfigListLoaded();
            _RefreshContentTextBox();
            _RefreshSizeTextBoxes();
            SyncContentTextBoxEnabled();
            _SyncFontSelectionFromTarget();
            SyncTextStyleDraft();
            SyncTextJumpDraft();
            _BeginLoadFontCatalog();
        }
        finally
        {
            _Initializing = false;
        }

        if (EmbeddedBody != null)
        {
            if (Target.Body != null) EmbeddedBody.Initialize(Target.Body);
            EmbeddedBody.ApplyRequested += EmbeddedBody_ApplyRequested;
        }
        EnablePlainTextBody();

        // A text just placed by the text tool opens with its content box focused.
        if (_InitialContentFocusTarget != null && _InitialContentFocusTarget.TryGetTarget(out var placed) &&
            ReferenceEquals(placed, Target))
        {
            _InitialContentFocusTarget = null;
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                TbContent.Focus();
                TbContent.SelectAll();
            }));
        }
    }

    /// <summary>
    /// Set by the path-text pages: edits are taken only while the target's document is still the
    /// active one.
    /// </summary>
    public bool RequireActiveTargetDocument { get; set; }

    private readonly ObservableCollection<AutoTextConfig> _autoTextConfigs = new();
    private string _lastCommittedText;

    // A font catalog that arrives while the other-language list is closed waits here until it opens.
    private readonly DeferredPublicationGate<Action> _FontCatalogPublication = new();

    public ObservableCollection<FontEntry> AvailableFonts { get; } = new();

    /// <summary>
    /// The font kinds the page offers: the three kinds of the font catalog, then the code kind
    /// (the target becomes a barcode, whose text takes a TrueType font). The dot-matrix and code
    /// kinds have no label resource, so they carry the catalog's and the code dialog's names.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<FontTypeOption> FontTypes =>
        AllowBarcodeConversion ? _FontTypes : _FontTypes.Where(option => !option.IsBarcodeFont).ToList();

    /// <summary>
    /// False where the host keeps its targets texts (the rotary text dialog): the code kind is not offered.
    /// </summary>
    public bool AllowBarcodeConversion { get; init; } = true;

    private readonly System.Collections.Generic.IReadOnlyList<FontTypeOption> _FontTypes =
    [
        new() { DisplayName = TELVIBEX.Resources.Localization.Tr.T("Text_TtfDoubleLine"), Type = TextFontType.TrueType },
        new() { DisplayName = TELVIBEX.Resources.Localization.Tr.T("Text_ShxSingleLine"), Type = TextFontType.Shx },
        new() { DisplayName = "DotMatrix", Type = TextFontType.DotMatrix },
        new() { DisplayName = "Barcode", Type = TextFontType.TrueType, IsBarcodeFont = true },
    ];

    public ObservableCollection<FontEntry> OtherLanguageFonts { get; private set; }

    public FontEntry PreviewFont => _PreviewFont;

    /// <summary>
    /// The preview shows what the content box holds.
    /// </summary>
    public string FontPreviewText => TbContent?.Text ?? "";

    /// <summary>
    /// The font chosen in the list. The import entry opens the import once the list's own
    /// selection change is over; any other entry becomes the font draft.
    /// </summary>
    public FontEntry SelectedFont
    {
        get => _SelectedFont;
        set
        {
            if (value == null || ReferenceEquals(value, _SelectedFont)) return;
            if (value.IsImportOption)
            {
                if (_FontImportPending || _SelectedFontType == null)
                {
                    RaisePropertyChanged(nameof(SelectedFont));
                    return;
                }
                _FontImportPending = true;
                var fontType = _SelectedFontType.Type;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _FontImportPending = false;
                    _ImportFontPackage(fontType);
                }));
                return;
            }
            _CancelPendingFontPreview();
            _SelectedFont = value;
            _PreviewFont = value;
            _FontDraftChanged = true;
            RaisePropertyChanged(nameof(SelectedFont));
            RaisePropertyChanged(nameof(PreviewFont));
        }
    }

    /// <summary>
    /// Staged format first, then the code's own format, then Code128 when the target is no code.
    /// </summary>
    public BarcodeFormat SelectedFormat
    {
        get => _PendingFormat ?? (Target as BarCode)?.Format ?? BarcodeFormat.Code128;
        set
        {
            if (SelectedFormat == value) return;
            _PendingFormat = value;
            _CodeFormatDraftVersion++;
            RaisePropertyChanged(nameof(SelectedFormat));
            RaisePropertyChanged(nameof(IsChecksumOptionVisible));
        }
    }

    /// <summary>
    /// The chosen font kind turns a plain text into a code, or a code back into a plain text.
    /// </summary>
    internal bool HasPendingShapeConversion =>
        Target != null && _SelectedFontType != null && _SelectedFontType.IsBarcodeFont != Target is CodeBase;

    /// <summary>
    /// The font kind chosen in the kind list: the font list shows that kind's fonts, and its
    /// first real font becomes the font draft. The change applies with the page (a code kind on
    /// a text, or a text kind on a code, converts the target).
    /// </summary>
    public FontTypeOption SelectedFontType
    {
        get => _SelectedFontType;
        set
        {
            if (value == null || ReferenceEquals(value, _SelectedFontType)) return;
            _SelectedFontType = value;
            _RaiseFontTypeChanged();
            _RefreshFontList();
            var font = AvailableFonts.FirstOrDefault(entry => !entry.IsImportOption && !string.IsNullOrEmpty(entry.FullPath));
            if (font != null) SelectedFont = font;
        }
    }

    private void _RaiseFontTypeChanged()
    {
        RaisePropertyChanged(nameof(IsTtfFontSelected));
        RaisePropertyChanged(nameof(IsBarcodeFontSelected));
        RaisePropertyChanged(nameof(IsTextJumpAvailable));
        RaisePropertyChanged(nameof(IsChecksumOptionVisible));
        RaisePropertyChanged(nameof(SelectedFontType));
    }

    private void _CancelPendingFontPreview()
    {
        _FontPreviewTimer?.Stop();
        _PendingPreviewFont = null;
    }

    /// <summary>
    /// The preview goes back to the selected font (list closed, page unloaded, import started).
    /// </summary>
    private void _RestoreSelectedFontPreview()
    {
        _CancelPendingFontPreview();
        if (ReferenceEquals(_PreviewFont, _SelectedFont)) return;
        _PreviewFont = _SelectedFont;
        RaisePropertyChanged(nameof(PreviewFont));
    }

    private void _FontPreviewTimer_Tick(object sender, EventArgs e)
    {
        _FontPreviewTimer?.Stop();
        if (_PendingPreviewFont == null) return;
        _PreviewFont = _PendingPreviewFont;
        _PendingPreviewFont = null;
        RaisePropertyChanged(nameof(PreviewFont));
    }

    private void FontCombo_DropDownClosed(object sender, EventArgs e) => _RestoreSelectedFontPreview();

    private void FontPreview_Unloaded(object sender, RoutedEventArgs e) => _RestoreSelectedFontPreview();

    private void EmbeddedBody_ApplyRequested(object sender, EventArgs e) => ApplyPendingChanges();

    public bool IsBarcodeFontSelected => _SelectedFontType?.IsBarcodeFont == true;

    /// <summary>
    /// False once the page has lost its target, or moved to another one than
    /// <paramref name="expectedTarget"/>, or (when the page requires it) the target's document is
    /// no longer the active one.
    /// </summary>
    private bool _CanEditTarget(Text expectedTarget = null)
    {
        var target = Target;
        if (target == null || (expectedTarget != null && !ReferenceEquals(target, expectedTarget)))
            return false;
        return !RequireActiveTargetDocument ||
               ReferenceEquals(_TargetDocument, InteractiveContext.Current?.Document);
    }
}
