// Replacement for the Fluent ribbon library (not served by any registry): a ribbon tab, shown as a plain tab.
using System.Windows.Controls;

namespace Fluent
{
    public class RibbonTabItem : TabItem
    {
    }
}
