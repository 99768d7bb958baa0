using System;
using System.Collections.ObjectModel;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Utilities;

namespace TELVIBEX.Interaction.Editors.Shapes;

public partial class TextContentPropertyPanel
{
    /// <summary>
    /// The text this page edits; Cleanup clears it.
    /// </summary>
    public Text Target { get; private set; }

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
    public ObservableCollection<FontEntry> OtherLanguageFonts { get; private set; }

    public FontEntry PreviewFont => _PreviewFont;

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
