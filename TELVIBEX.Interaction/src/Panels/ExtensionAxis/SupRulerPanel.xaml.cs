/*
 * Hosts the ruler-style extension-axis panel and routes keyboard shortcuts to its view model's
 * commands. On load it subscribes to the host window's PreviewKeyDown, so Escape, F1, F2 and F5
 * work even when focus sits elsewhere in the window. On unload it removes that subscription,
 * commits pending edits and detaches the view model. Left/Right moves are handled only in the
 * panel's own OnKeyDown. Every close path goes through one shared helper.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    public partial class SupRulerPanel : UserControl
    {
        /// <summary>
        /// The window found at load is kept so the handler is removed from that same window on
        /// unload.
        /// </summary>
        private Window? _hostWindow;

        public SupRulerPanel()
        {
            InitializeComponent();
            Loaded += OnPanelLoaded;
            Unloaded += OnPanelUnloaded;
        }

        private void OnPanelLoaded(object sender, RoutedEventArgs e)
        {
            _hostWindow = Window.GetWindow(this);
            if (_hostWindow != null)
            {
                // Removing before adding keeps a single subscription when Loaded fires more than
                // once, so each key press runs the handler once.
                _hostWindow.PreviewKeyDown -= OnHostPreviewKeyDown;
                _hostWindow.PreviewKeyDown += OnHostPreviewKeyDown;
            }
        }

        private void OnPanelUnloaded(object sender, RoutedEventArgs e)
        {
            if (_hostWindow != null)
            {
                _hostWindow.PreviewKeyDown -= OnHostPreviewKeyDown;
                _hostWindow = null;
            }

            // Edits are committed before Detach, so values still in an editor reach the view model
            // while it is attached.
            ExtensionAxisPanelEditCommit.CommitEdits(this);
            ViewModel?.Detach();
        }

        /// <summary>
        /// Null when DataContext is another type; the key handlers then run no command but still
        /// mark the key handled.
        /// </summary>
        private SupRulerPanelViewModel? ViewModel => DataContext as SupRulerPanelViewModel;

        /// <summary>
        /// Window-level hardware shortcuts (ExtAxis panel needs them even when
        /// OutputBar / other panels own the main window).
        /// </summary>
        private void OnHostPreviewKeyDown(object sender, KeyEventArgs e)
        {
            var vm = ViewModel;
            switch (e.Key)
            {
                // Escape runs all three stop commands in this order without checking CanExecute,
                // whichever operation is active.
                case Key.Escape:
                    vm?.StopMoveCommand?.Execute(null);
                    vm?.StopRedLightCommand?.Execute(null);
                    vm?.StopMarkCommand?.Execute(null);
                    e.Handled = true;
                    break;
                case Key.F1:
                    // Committing first lets a value still being typed take effect before
                    // CanExecute is checked and the operation starts.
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

        protected override void OnKeyDown(KeyEventArgs e)
        {
            var vm = ViewModel;
            switch (e.Key)
            {
                // These moves fire only when the key reaches the panel itself, unlike the
                // window-level shortcuts.
                case Key.Left:
                    if (vm?.MoveLeftCommand?.CanExecute(null) == true)
                    {
                        vm.MoveLeftCommand.Execute(null);
                    }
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
                    if (vm?.StartRedLightCommand?.CanExecute(null) == true)
                    {
                        vm.StartRedLightCommand.Execute(null);
                    }
                    e.Handled = true;
                    break;
                case Key.F2:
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
            base.OnKeyDown(e);
        }

        private void OnClose_Click(object sender, RoutedEventArgs e)
        {
            CloseWindow();
        }

        /// <summary>
        /// F5 in either handler and the close button all end here.
        /// </summary>
        private void CloseWindow()
        {
            ExtensionAxisDialogCloseHelper.StopOperationsAndClose(this);
        }
    }
}
