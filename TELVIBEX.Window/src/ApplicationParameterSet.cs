/*
 * Holds three storable application preferences: the theme, the toolbar icon theme and the UI scale
 * percent. Each one lives in a Parameter field that the constructor hands to the base
 * ParameterSet. The public properties only read and write that field's Value, so every change goes
 * through the registered parameter object. A new set starts with the Light theme, Graphite icons
 * and 100 percent scale.
 */
using TELVIBEX.Common;
using Localization = TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

/// <summary>
/// Application-level user preferences.
/// </summary>
[ParameterSet]
[Localization.LocalizedDisplayName("Attr_Application")]
public sealed class ApplicationParameterSet : ParameterSet
{
    /// <summary>
    /// 100 means unscaled.
    /// </summary>
    internal const uint DefaultUiScalePercent = 100;

    /// <summary>
    /// All three parameters are registered here in this order.
    /// </summary>
    public ApplicationParameterSet()
    {
        // Field initializers run before the constructor body, so the three parameter objects
        // already exist when they are added here.
        AddParameter(_Theme);
        AddParameter(_IconTheme);
        AddParameter(_UiScalePercent);
    }

    public ApplicationTheme Theme
    {
        get => _Theme.Value;
        set => _Theme.Value = value;
    }

    public Presentation.ToolbarIconTheme IconTheme
    {
        get => _IconTheme.Value;
        set => _IconTheme.Value = value;
    }

    public uint UiScalePercent
    {
        get => _UiScalePercent.Value;
        set => _UiScalePercent.Value = value;
    }

    /// <summary>
    /// Display name and description are translated when each instance is created, not on every
    /// read.
    /// </summary>
    private readonly Parameter<ApplicationTheme> _Theme = new()
    {
        Name = nameof(Theme),
        DisplayName = Localization.Tr.T("App_Theme_DisplayName"),
        DefaultValue = ApplicationTheme.Light,
        Description = Localization.Tr.T("App_Theme_Description"),
        Flags = Parameter.ParameterFlags.Storable
    };

    private readonly Parameter<Presentation.ToolbarIconTheme> _IconTheme = new()
    {
        Name = nameof(IconTheme),
        DisplayName = Localization.Tr.T("MW_MenuIconTheme"),
        DefaultValue = Presentation.ToolbarIconTheme.Graphite,
        Description = Localization.Tr.T("MW_IconThemeDescription"),
        Flags = Parameter.ParameterFlags.Storable
    };

    /// <summary>
    /// The hints only bound the editor: 75 to 200 in steps of 5, which gives 26 choices. The
    /// UiScalePercent setter accepts any uint.
    /// </summary>
    private readonly Parameter<uint> _UiScalePercent = new()
    {
        Name = nameof(UiScalePercent),
        DisplayName = Localization.Tr.T("App_UiScalePercent_DisplayName"),
        DefaultValue = DefaultUiScalePercent,
        Description = Localization.Tr.T("App_UiScalePercent_Description"),
        EditorHints = new Dictionary<string, object>
        {
            ["Units"] = "Percent",
            ["MinValue"] = 75u,
            ["MaxValue"] = 200u,
            ["IncDecStep"] = 5
        },
        Flags = Parameter.ParameterFlags.Storable
    };
}
