/*
 * Binds Escape, F1, F2 and F5 to stop, start and close actions of the panel's view model. On load
 * it subscribes to the host window's PreviewKeyDown, so the keys work wherever focus is in that
 * window, and then calls OnShown(true). On unload it removes that subscription, commits pending
 * edits and detaches the view model. F5 and the close button stop running operations and close
 * through a shared helper.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

public partial class RotAngleMarkPanel : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Kept so Unloaded can remove the handler from the same window it was added to.
    /// </summary>
    private Window? _hostWindow;
    public RotAngleMarkPanel()
    {
        InitializeComponent();
        Loaded += OnPanelLoaded;
        Unloaded += OnPanelUnloaded;
    }

    /// <summary>
    /// Null when DataContext is another type, which is why every use is null-conditional.
    /// </summary>
    private RotAngleMarkPanelViewModel? ViewModel => DataContext as RotAngleMarkPanelViewModel;

    private void OnPanelLoaded(object sender, RoutedEventArgs e)
    {
        _hostWindow = Window.GetWindow(this);
        if (_hostWindow != null)
        {
            // Removing first keeps a single subscription if Loaded fires more than once.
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

        ExtensionAxisPanelEditCommit.CommitEdits(this);
        ViewModel?.Detach();
    }

    private void OnHostPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var vm = ViewModel;
        switch (e.Key)
        {
            case Key.Escape:
                // Each stop runs in its own try, so one that throws doesn't skip the rest;
                // exceptions are discarded.
                try { vm?.StopRedLightCommand?.Execute(null); } catch (Exception) { }
                try { vm?.StopMoveCommand?.Execute(null); } catch (Exception) { }
                try { vm?.StopMarkCommand?.Execute(null); } catch (Exception) { }
                try { vm?.StopOfflinePreview(); } catch (Exception) { }
                e.Handled = true;
                break;
            case Key.F1:
                // Committing first lets the start command see values still being typed in a field.
                ExtensionAxisPanelEditCommit.CommitEdits(this);
                if (vm?.StartRedLightCommand?.CanExecute(null) == true)
                    vm.StartRedLightCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.F2:
                ExtensionAxisPanelEditCommit.CommitEdits(this);
                if (vm?.StartMarkCommand?.CanExecute(null) == true)
                    vm.StartMarkCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.F5:
                CloseWindow();
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Handles keys reaching the panel itself; unlike the window handler, it has no Escape case and
    /// doesn't commit edits first.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        var vm = ViewModel;
        switch (e.Key)
        {
            case Key.F1:
                if (vm?.StartRedLightCommand?.CanExecute(null) == true)
                    vm.StartRedLightCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.F2:
                if (vm?.StartMarkCommand?.CanExecute(null) == true)
                    vm.StartMarkCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.F5:
                CloseWindow();
                e.Handled = true;
                break;
        }
        // Called after the switch, even for keys marked handled.
        base.OnKeyDown(e);
    }

    private void OnClose_Click(object sender, RoutedEventArgs e) => CloseWindow();

    private void CloseWindow()
    {
        ExtensionAxisDialogCloseHelper.StopOperationsAndClose(this);
    }
}
