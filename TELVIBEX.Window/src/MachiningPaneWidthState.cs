/*
 * Temporarily widens an AvalonDock anchorable pane while a settings view is shown, then puts back
 * its earlier width and minimum. Show records the pane's size and applies the remembered settings
 * width (420 at first) with a 370 minimum. Restore saves the user's adjusted width for the next
 * Show before reverting. Showing a different pane restores the previous one first.
 */
using AvalonDock.Layout;
using System.Linq;
using System.Windows;

namespace TELVIBEX.Window
{
    internal sealed class MachiningPaneWidthState
    {
        private LayoutAnchorablePane? _pane;
        private GridLength _baseWidth;
        private double _baseMinimum;
        private GridLength _settingsWidth = new(420);
        private bool _expanded;

        internal void Show(LayoutAnchorablePane pane)
        {
            if (pane == null) { return; }
            if (!ReferenceEquals(_pane, pane))
            {
                Restore();
                _pane = pane;
            }
            // A repeated Show on the same pane keeps the base size it first recorded.
            if (_expanded) { return; }
            RepairLegacyPenWidth(pane);
            _baseWidth = pane.DockWidth;
            _baseMinimum = pane.DockMinWidth;
            pane.DockMinWidth = 370;
            pane.DockWidth = _settingsWidth;
            _expanded = true;
        }

        internal void Restore()
        {
            if (!_expanded || _pane == null) { return; }
            _settingsWidth = _pane.DockWidth;
            _pane.DockMinWidth = _baseMinimum;
            _pane.DockWidth = _baseWidth;
            _expanded = false;
        }

        internal static void RepairLegacyPenWidth(LayoutAnchorablePane pane)
        {
            if (pane == null) { return; }
            // A pane containing "Engraving" whose minimum is 370 is reset to 260/300, so that 370
            // is never recorded as the base to restore.
            if (pane.Children.Any(a => a.ContentId == "Engraving") &&
                System.Math.Abs(pane.DockMinWidth - 370) < 0.01)
            {
                pane.DockMinWidth = 260;
                pane.DockWidth = new GridLength(300);
            }
        }
    }
}
