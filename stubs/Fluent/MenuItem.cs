// Replacement for the Fluent ribbon library (not served by any registry): a ribbon menu item, shown as a plain
// menu item.
namespace Fluent
{
    public class MenuItem : System.Windows.Controls.MenuItem
    {
    }
}
