using System.Windows.Controls;

namespace TELVIBEX.Interaction.Panels
{
    /// <summary>
    /// The base of the context menus the viewport opens; a derived menu binds its entries (e.g. a
    /// ContextMenuItems list) in its own markup.
    /// </summary>
    public class ToolbarContextMenu : ContextMenu
    {
    }
}
