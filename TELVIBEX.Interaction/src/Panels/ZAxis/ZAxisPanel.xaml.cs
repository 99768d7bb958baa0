/*
 * Code-behind for the Z axis panel. Each button handler first asks the view model in DataContext
 * to mark its state for saving, then closes the host window. The two panel-switch buttons then run
 * a toolbox command to open another panel. On unload the view model is marked and disposed, which
 * flushes pending saves and stops its timers.
 */
using System.Windows;
using System.Windows.Controls;

using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction.Panels.ZAxis
{
    /// <summary>
    /// Z axis control panel.
    /// </summary>
    public partial class ZAxisPanel : UserControl
    {
        public ZAxisPanel()
        {
            InitializeComponent();
            Unloaded += _OnUnloaded;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ZAxisPanelViewModel vm)
                vm.SaveState();
            // GetWindow returns null when the control is not hosted in a window; the
            // null-conditional then skips the close.
            Window.GetWindow(this)?.Close();
        }

        private void ShowXYStage_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ZAxisPanelViewModel vm)
                vm.SaveState();
            Window.GetWindow(this)?.Close();
            ToolboxCommands.ShowXYStageControlPanel.Execute(null);
        }

        private void ShowRotary_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ZAxisPanelViewModel vm)
                vm.SaveState();
            Window.GetWindow(this)?.Close();
            ToolboxCommands.ShowRotaryControlPanel.Execute(null);
        }

        private void _OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is ZAxisPanelViewModel vm)
            {
                vm.SaveState();
                vm.Dispose();
            }
        }
    }
}
