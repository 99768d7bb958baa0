/*
 * Code-behind for the rotary control panel. Each button that closes the host window first saves
 * the view model's state. The XY and Z buttons then run a toolbox command to open that stage's
 * panel. Unloading saves once more and disposes the view model.
 */
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction.Panels.Rotary;

public partial class RotaryPanel : UserControl
{
    public RotaryPanel()
    {
        this.InitializeComponent();
        this.Unloaded += this._OnUnloaded;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Saving is skipped when the DataContext is not a RotaryPanelViewModel.
        if (this.DataContext is RotaryPanelViewModel vm)
            vm.SaveState();
        Window.GetWindow(this)?.Close();
    }

    private void ShowXYStage_Click(object sender, RoutedEventArgs e)
    {
        if (this.DataContext is RotaryPanelViewModel vm)
            vm.SaveState();
        Window.GetWindow(this)?.Close();
        // The command runs only after this window has been asked to close.
        ToolboxCommands.ShowXYStageControlPanel.Execute(null);
    }

    private void ShowZAxis_Click(object sender, RoutedEventArgs e)
    {
        if (this.DataContext is RotaryPanelViewModel vm)
            vm.SaveState();
        Window.GetWindow(this)?.Close();
        ToolboxCommands.ShowZAxisControlPanel.Execute(null);
    }

    /// <summary>Opens the rotary function library (scale, ring text, split) over this panel.</summary>
    private void ShowFunctions_Click(object sender, RoutedEventArgs e)
    {
        new RotaryFunctionLibraryDialog { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void _OnUnloaded(object sender, RoutedEventArgs e)
    {
        // This is the only place the view model is disposed, and it is saved again just before.
        if (this.DataContext is RotaryPanelViewModel vm)
        {
            vm.SaveState();
            vm.Dispose();
        }
    }
}
