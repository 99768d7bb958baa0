/*
 * Gives a panel keyboard control of the host window while loaded: Escape stops red light, mark,
 * move and offline preview; Left and Right move; F1 and F2 commit edits and then start red light
 * or marking; F5 closes. Loading attaches the key handler and tells the view model it is shown.
 * Unloading removes the handler, commits edits and detaches the view model. The view model is read
 * from DataContext on each use and may be absent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

public partial class RotTextMarkPanel : UserControl
{
    /// <summary>
    /// Kept so unload removes the handler from the same window it was attached to.
    /// </summary>
    private Window? _hostWindow;

    public RotTextMarkPanel()
    {
        InitializeComponent();
        Loaded += OnPanelLoaded;
        Unloaded += OnPanelUnloaded;
    }

    private RotTextMarkPanelViewModel? ViewModel => DataContext as RotTextMarkPanelViewModel;

    private void OnPanelLoaded(object sender, RoutedEventArgs e)
    {
        _hostWindow = Window.GetWindow(this);
        if (_hostWindow != null)
        {
            // Removing before adding keeps one subscription even if Loaded is raised more than
            // once.
            _hostWindow.PreviewKeyDown -= OnHostPreviewKeyDown;
            _hostWindow.PreviewKeyDown += OnHostPreviewKeyDown;
        }

        ViewModel?.OnShown(true);
    }

    private void OnPanelUnloaded(object sender, RoutedEventArgs e)
    {
        if (_hostWindow != null)
        {
            _hostWindow.PreviewKeyDown -= OnHostPreviewKeyDown;
            _hostWindow = null;
        }

        // Edits are committed before the view model is detached.
        ExtensionAxisPanelEditCommit.CommitEdits(this);
        ViewModel?.Detach();
    }

    private void OnHostPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Null when DataContext is not this view model type; the calls below then do nothing, yet
        // the keys are still marked handled.
        var vm = ViewModel;

        switch (e.Key)
        {
            case Key.Escape:
                // Escape stops every operation without CanExecute checks.
                vm?.StopRedLightCommand?.Execute(null);
                vm?.StopMarkCommand?.Execute(null);
                vm?.StopMoveCommand?.Execute(null);
                vm?.StopOfflinePreview();
                e.Handled = true;
                break;
            case Key.Left:
                // Comparing with true treats a missing view model or command as not executable.
                if (vm?.MoveLeftCommand?.CanExecute(null) == true)
                {
                    vm.MoveLeftCommand.Execute(null);
                }
                // Marked handled even when nothing ran, so the arrow keys never reach controls
                // inside the window.
                e.Handled = true;
                break;
            case Key.Right:
                if (vm?.MoveRightCommand?.CanExecute(null) == true)
                {
                    vm.MoveRightCommand.Execute(null);
                }
                e.Handled = true;
                break;
            case Key.F1:
                // Values still being edited are committed first so the operation starts with them.
                ExtensionAxisPanelEditCommit.CommitEdits(this);
                if (vm?.StartRedLightCommand?.CanExecute(null) == true)
                {
                    vm.StartRedLightCommand.Execute(null);
                }
                e.Handled = true;
                break;
            case Key.F2:
                ExtensionAxisPanelEditCommit.CommitEdits(this);
                if (vm?.StartMarkCommand?.CanExecute(null) == true)
                {
                    vm.StartMarkCommand.Execute(null);
                }
                e.Handled = true;
                break;
            case Key.F5:
                CloseWindow();
                e.Handled = true;
                break;
        }
    }

    private void OnClose_Click(object sender, RoutedEventArgs e)
    {
        CloseWindow();
    }

    private void CloseWindow()
    {
        // Stopping running operations and closing are both delegated to the helper.
        ExtensionAxisDialogCloseHelper.StopOperationsAndClose(this);
    }
}
