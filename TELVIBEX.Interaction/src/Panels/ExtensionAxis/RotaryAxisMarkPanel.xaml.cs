/*
 * Code-behind for the rotary-axis mark panel: it takes its view model from DataContext, routes
 * preview clicks to adding or removing divide lines, and polls an encoder read-out every 200 ms
 * while the panel is loaded. Loaded hooks the host window's PreviewKeyDown, opens the view model's
 * preview and starts polling. Unloaded undoes those steps, commits pending edits and cleans up the
 * view model. Keyboard shortcuts stop or start move, red-light and mark commands or close the
 * dialog. Pending text edits are committed before any action that reads panel parameters.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;


namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    /// <summary>
    /// 转盘轴参数刻印面板（.Rot 后置命名，语义同扩展轴参数刻印面板）。
    /// </summary>
    public partial class RotaryAxisMarkPanel : UserControl
    {
        /// <summary>
        /// Kept from Loaded so Unloaded can detach the same handler from the same window, even once
        /// the panel has left its visual tree.
        /// </summary>
        private Window? _hostWindow;

        /// <summary>
        /// The encoder read-out of the rotary output host (the main window), read every 200 ms
        /// while the panel is shown.
        /// </summary>
        private readonly RotaryEncoderReadoutViewModel _encoder = new();
        /// <summary>
        /// A DispatcherTimer ticks on the UI thread; it runs only between Loaded and Unloaded.
        /// </summary>
        private readonly DispatcherTimer _encoderTimer = new() { Interval = TimeSpan.FromMilliseconds(200) };

        public RotaryAxisMarkPanel()
        {
            InitializeComponent();
            EncoderReadout.DataContext = _encoder;
            // The tick handler does not wait for RefreshAsync to finish, so the next tick can fire
            // while a refresh is still running.
            _encoderTimer.Tick += async (_, _) => await _encoder.RefreshAsync();

            // ViewModel is read at every call, so these callbacks follow DataContext changes and
            // do nothing while DataContext is not a RotaryAxisMarkPanelViewModel.
            Preview.AddDivideLineAt = pos => ViewModel?.AddDivideLine(pos);
            Preview.RemoveDivideLineAt = pos => ViewModel?.RemoveDivideLineNear(pos);

            Loaded += OnPanelLoaded;
            Unloaded += OnPanelUnloaded;
        }

        /// <summary>
        /// Yields null for any other DataContext type, which is why every use below is
        /// null-conditional.
        /// </summary>
        private RotaryAxisMarkPanelViewModel? ViewModel => DataContext as RotaryAxisMarkPanelViewModel;

        private void OnPanelLoaded(object sender, RoutedEventArgs e)
        {
            _hostWindow = Window.GetWindow(this);
            if (_hostWindow != null)
            {
                // Removing before adding keeps one subscription if Loaded fires again, for example
                // after the panel is re-parented.
                _hostWindow.PreviewKeyDown -= OnHostPreviewKeyDown;
                _hostWindow.PreviewKeyDown += OnHostPreviewKeyDown;
            }

            ViewModel?.OnShown(openPreview: true);
            _encoder.Activate();
            _encoderTimer.Start();
        }

        private void OnPanelUnloaded(object sender, RoutedEventArgs e)
        {
            if (_hostWindow != null)
            {
                _hostWindow.PreviewKeyDown -= OnHostPreviewKeyDown;
                _hostWindow = null;
            }

            // Edits are committed before Cleanup so values still in an edit box reach the view
            // model.
            ExtensionAxisPanelEditCommit.CommitEdits(this);
            ViewModel?.Cleanup();
            _encoderTimer.Stop();
            _encoder.Deactivate();
        }

        private async void OnSurfaceSimulate_Click(object sender, RoutedEventArgs e)
        {
            // Committing first makes the simulation use values that are still being typed.
            ExtensionAxisPanelEditCommit.CommitEdits(this);
            if (ViewModel is { } vm)
                await vm.RunSurfaceSimulationAsync();
        }

        /// <summary>Saves the last complete surface simulation report as JSON where the user picks.</summary>
        private void OnSurfaceExport_Click(object sender, RoutedEventArgs e)
        {
            // Returns early when there is no view model or nothing complete to export.
            if (ViewModel is not { CanExportSurfaceSimulation: true } vm)
                return;
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "JSON|*.json", DefaultExt = "json" };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
                return;
            try
            {
                File.WriteAllText(dialog.FileName, vm.ExportSurfaceSimulationJson());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                MessageBox.Show(Window.GetWindow(this), ex.Message);
            }
        }

        /// <summary>
        /// Handles shortcuts at window level, before the focused control sees them, so they work
        /// anywhere in the host window. Escape runs every stop command without checking CanExecute,
        /// while F1 and F2 commit edits and then start only if the command allows it.
        /// </summary>
        private void OnHostPreviewKeyDown(object sender, KeyEventArgs e)
        {
            var vm = ViewModel;
            switch (e.Key)
            {
                case Key.Escape:
                    vm?.StopMoveCommand?.Execute(null);
                    vm?.StopRedLightCommand?.Execute(null);
                    vm?.StopMarkCommand?.Execute(null);
                    vm?.StopOfflinePreview();
                    e.Handled = true;
                    break;
                case Key.F1:
                    ExtensionAxisPanelEditCommit.CommitEdits(this);
                    if (vm?.StartRedLightCommand?.CanExecute(null) == true) vm.StartRedLightCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.F2:
                    ExtensionAxisPanelEditCommit.CommitEdits(this);
                    if (vm?.StartMarkCommand?.CanExecute(null) == true) vm.StartMarkCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.F5:
                    CloseWindow();
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Panel-level key handling; the arrow keys that jog the axis are handled only here.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            var vm = ViewModel;
            switch (e.Key)
            {
                case Key.Left:
                    if (vm?.MoveLeftCommand?.CanExecute(null) == true) vm.MoveLeftCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.Right:
                    if (vm?.MoveRightCommand?.CanExecute(null) == true) vm.MoveRightCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.Escape:
                    vm?.StopMoveCommand?.Execute(null);
                    vm?.StopRedLightCommand?.Execute(null);
                    vm?.StopMarkCommand?.Execute(null);
                    vm?.StopOfflinePreview();
                    e.Handled = true;
                    break;
                case Key.F1:
                    if (vm?.StartRedLightCommand?.CanExecute(null) == true) vm.StartRedLightCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.F2:
                    if (vm?.StartMarkCommand?.CanExecute(null) == true) vm.StartMarkCommand.Execute(null);
                    e.Handled = true;
                    break;
                case Key.F5:
                    CloseWindow();
                    e.Handled = true;
                    break;
            }
            // The base handler is still called after a key has been marked handled.
            base.OnKeyDown(e);
        }

        private void OnClose_Click(object sender, RoutedEventArgs e) => CloseWindow();

        /// <summary>
        /// Every close path, including F5 and the close button, goes through the shared helper that
        /// stops operations before closing.
        /// </summary>
        private void CloseWindow()
        {
            ExtensionAxisDialogCloseHelper.StopOperationsAndClose(this);
        }
    }
}
