/*
 * Adds keyboard shortcuts and lifecycle hooks for the panel's view model. While the panel is
 * loaded, it listens to the host window's PreviewKeyDown, so Escape, F1, F2 and F5 work anywhere
 * in that window. Escape stops the red light, motion, marking and the offline preview. F1 starts
 * the red light, F2 starts marking, and F5 closes. On unload, the window handler is removed,
 * pending edits are committed and the view model is detached.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TELVIBEX.Interaction.Panels.ExtensionAxis;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    public partial class RotAngleMark2Panel : UserControl
    {
        private Window? _hostWindow;

        public RotAngleMark2Panel()
        {
            InitializeComponent();
            Loaded += OnPanelLoaded;
            Unloaded += OnPanelUnloaded;
        }

        private RotAngleMark2PanelViewModel? ViewModel => DataContext as RotAngleMark2PanelViewModel;

        private void OnPanelLoaded(object sender, RoutedEventArgs e)
        {
            _hostWindow = Window.GetWindow(this);
            if (_hostWindow is not null)
            {
                // Removing before adding keeps one subscription when Loaded fires more than once.
                _hostWindow.PreviewKeyDown -= OnHostPreviewKeyDown;
                _hostWindow.PreviewKeyDown += OnHostPreviewKeyDown;
            }
            ViewModel?.OnShown(true);
        }

        private void OnPanelUnloaded(object sender, RoutedEventArgs e)
        {
            if (_hostWindow is not null)
            {
                _hostWindow.PreviewKeyDown -= OnHostPreviewKeyDown;
                _hostWindow = null;
            }
            // Edits are committed before Detach, so the view model still receives the typed
            // values.
            ExtensionAxisPanelEditCommit.CommitEdits(this);
            ViewModel?.Detach();
        }

        private void OnHostPreviewKeyDown(object sender, KeyEventArgs e)
        {
            RotAngleMark2PanelViewModel? vm = ViewModel;
            switch (e.Key)
            {
                case Key.Escape:
                    // Each stop runs in its own try, so one failing stop does not skip the others.
                    try { vm?.StopRedLightCommand?.Execute(null); } catch { }
                    try { vm?.StopMoveCommand?.Execute(null); } catch { }
                    try { vm?.StopMarkCommand?.Execute(null); } catch { }
                    try { vm?.StopOfflinePreview(); } catch { }
                    e.Handled = true;
                    break;
                case Key.F1:
                    // Committing first makes CanExecute and the command see values still being
                    // typed.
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
        /// The window handler marks these keys handled first, so this path matters mostly when no
        /// host window was found. It does not commit edits.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            RotAngleMark2PanelViewModel? vm = ViewModel;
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
            base.OnKeyDown(e);
        }

        private void OnClose_Click(object sender, RoutedEventArgs e) => CloseWindow();

        private void CloseWindow()
        {
            ExtensionAxisDialogCloseHelper.StopOperationsAndClose(this);
        }
    }
}
