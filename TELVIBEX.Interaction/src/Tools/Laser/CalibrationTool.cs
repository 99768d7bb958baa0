/*
 * A tool that, when started, builds the calibration wizard for the normalized field size, shows it
 * in a non-modal window owned by the main window, and adds a property panel bound to the wizard's
 * step 2 model. The tool stops when the wizard asks to close or when the user closes the window.
 * OnStop removes the panel and closes the window.
 */
using System;
using System.Windows;
using TELVIBEX.Interaction.Editors.Toolkits;
using TELVIBEX.Interaction.Editors.Toolkits.Laser;
using TELVIBEX.Interaction.Panels;

namespace TELVIBEX.Interaction.Tools.Laser;

public class CalibrationTool : Tool
{
    private CalibrationWizardViewModel? _wizardVM;
    private WizardWindow? _window;
    private CalibrationPropertyPanel? _panel;
    private readonly int _FieldSizeMm;

    public CalibrationTool() : this(ProfileManager.LoadCurrentFieldSize())
    {
    }

    public CalibrationTool(int fieldSizeMm)
    {
        _FieldSizeMm = ProfileManager.NormalizeFieldSize(fieldSizeMm);
    }

    protected override bool OnStart()
    {
        _wizardVM = new CalibrationWizardViewModel(_FieldSizeMm);

        // Invoking on the dispatcher lets the wizard request a close from any thread. Stop still
        // runs on the UI thread.
        _wizardVM.RequestClose = () => Application.Current.Dispatcher.Invoke(() =>
        {
            this.Stop();
        });

        _window = new WizardWindow
        {
            DataContext = _wizardVM,
            Owner = Application.Current.MainWindow
        };

        // 處理視窗被使用者按右上角 X 手動關閉的情況
        _window.Closed += Window_Closed;
        _window.Show();
        // The XY calibration of the wizard is also edited in the properties pane.
        _panel = new CalibrationPropertyPanel(_wizardVM.Step2VM);
        InteractiveContext.Current?.PropertyPanelManager?.AddPanel(_panel, PropertyPanelSortingKey.Tools);
        return true; // 成功啟動
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        this.Stop();
    }

    protected override void OnStop()
    {
        _wizardVM = null;
        if (_panel != null)
        {
            InteractiveContext.Current?.PropertyPanelManager?.RemovePanel(_panel);
            _panel = null;
        }
        if (_window != null)
        {
            // The handler is detached before Close, so closing the window from inside OnStop does
            // not call Stop again.
            _window.Closed -= Window_Closed;
            if (_window.IsVisible) _window.Close(); // 確保視窗真正關閉
            _window = null;
        }

        base.OnStop(); // 清除外層工具狀態
    }
}
