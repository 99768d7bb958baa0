namespace TELVIBEX.Presentation;

/// <summary>
/// The icon set of menus and toolbars.
/// </summary>
public enum ToolbarIconTheme
{
    Graphite,
}
