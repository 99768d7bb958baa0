/*
 * Code-behind for a panel that, on unload, commits pending edits and then detaches its view model;
 * the close button stops operations and closes.
 */
using System.Windows;
using System.Windows.Controls;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

public partial class RotRingMarkPanel : UserControl
{
    public RotRingMarkPanel()
    {
        InitializeComponent();
        Unloaded += OnPanelUnloaded;
    }

    /// <summary>
    /// Null unless DataContext is this view model type, and then Detach is skipped.
    /// </summary>
    private RotRingMarkPanelViewModel? ViewModel => DataContext as RotRingMarkPanelViewModel;

    private void OnPanelUnloaded(object sender, RoutedEventArgs e)
    {
        ExtensionAxisPanelEditCommit.CommitEdits(this);
        ViewModel?.Detach();
    }

    private void OnClose_Click(object sender, RoutedEventArgs e)
    {
        ExtensionAxisDialogCloseHelper.StopOperationsAndClose(this);
    }
}
