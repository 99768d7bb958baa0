/*
 * Keeps track of the 2.5D calibration sample file used by trials. It also offers sparse-fit
 * shortcuts for the XY and plane stages and a UV energy-mode checkbox. The sample path lives in
 * _state.HeightSamplePath. It is filled from a remembered selection, backed by a default file when
 * needed, changed through a file picker or an external editor, and every new selection invalidates
 * the trial. Each sparse shortcut throws instead of discarding measurements already entered.
 * Sample dialog controls are built in code, and their buttons call the same selection and editing
 * methods that callers can use directly.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Window.SystemParameters;

public partial class Mm3dCalibrationWizard
{
    /// <summary>
    /// Holds the checkbox built by AddUvEnergyMode. It is reset to null on each build and stays
    /// null for lasers other than UV.
    /// </summary>
    private CheckBox _uvEnergyMode;

    /// <summary>
    /// An existing non-blank path is kept as is. Otherwise the remembered selection is resolved
    /// from the local app data directory, which is passed as null when no current context exists.
    /// </summary>
    private void InitializeHeightSample()
    {
        if (!string.IsNullOrWhiteSpace(_state.HeightSamplePath))
        {
            return;
        }
        _state.HeightSamplePath = Mm3dCalibrationSampleDocument.ResolveSelection(
            AppContext.Current?.LocalAppDataDirectory);
    }

    /// <summary>
    /// An earlier failure to read the selection record is rethrown here, wrapped, before anything
    /// else runs. The path is persisted only when the file actually exists after the default has
    /// been ensured.
    /// </summary>
    private void EnsureHeightSample()
    {
        if (_heightSampleSelectionError is not null)
        {
            throw new InvalidDataException(
                "校正样档选择记录无法读取，请重新选择样档。",
                _heightSampleSelectionError);
        }

        InitializeHeightSample();
        Mm3dCalibrationSampleDocument.EnsureDefault(
            _state.HeightSamplePath, AppContext.Current?.LocalAppDataDirectory);
        if (!string.IsNullOrWhiteSpace(_state.HeightSamplePath) &&
            File.Exists(_state.HeightSamplePath))
        {
            Mm3dCalibrationSampleDocument.SaveSelection(
                AppContext.Current?.LocalAppDataDirectory, _state.HeightSamplePath);
        }
    }

    /// <summary>
    /// Best effort: it returns quietly when no path resolves, and failures are logged instead of
    /// thrown.
    /// </summary>
    private void PrepareHeightSample()
    {
        try
        {
            InitializeHeightSample();
            if (string.IsNullOrWhiteSpace(_state.HeightSamplePath))
            {
                return;
            }

            Mm3dCalibrationSampleDocument.EnsureDefault(
                _state.HeightSamplePath, AppContext.Current?.LocalAppDataDirectory);
            Mm3dCalibrationSampleDocument.InspectAndPrepareForTrial(
                _state.HeightSamplePath);
        }
        catch (Exception exception)
        {
            // A damaged or temporarily unreadable draft must not block System
            // Parameters. The wizard still reports and refuses the next Trial.
            HardwareRuntimeLog.Write("Calibration.SamplePreparationDeferred", exception: exception);
            return;
        }
    }

    /// <summary>
    /// Inspection runs before the path is normalized and stored, so a file that fails inspection
    /// throws and leaves _state unchanged. With remember set to false, the selection is not
    /// persisted. A successful selection also clears any stored selection error.
    /// </summary>
    internal void SelectHeightSample(string path, bool remember = true)
    {
        if (_busy)
        {
            throw new InvalidOperationException("请先停止当前试打。");
        }
        Mm3dCalibrationSampleDocument.InspectAndPrepareForTrial(path);
        path = Path.GetFullPath(path);
        if (remember)
        {
            Mm3dCalibrationSampleDocument.SaveSelection(
                AppContext.Current?.LocalAppDataDirectory, path);
        }
        _state.HeightSamplePath = path;
        _heightSampleSelectionError = null;
        // Comparing or restoring geometry must never reuse a memory image
        // translated for the previously displayed sample.
        InvalidateTrial();
        StatusText.Text = "试打样档：" + Path.GetFileName(path);
    }

    /// <summary>
    /// The enabled state is read from _busy once, when the button is created.
    /// </summary>
    private Button CreateHeightSampleButton()
    {
        var button = new Button
        {
            Content = "校正样档...",
            MinWidth = 100,
            Height = 34,
            Padding = new Thickness(5, 1, 5, 1),
            Margin = new Thickness(0, 0, 8, 0),
            IsEnabled = !_busy
        };
        AutomationProperties.SetAutomationId(button, "NativeHeightSample");
        button.Click += (_, _) => Run(() =>
        {
            var dialog = CreateHeightSampleDialog();
            dialog.Owner = this;
            dialog.ShowDialog();
        }, false);
        return button;
    }

    /// <summary>
    /// The actions panel is docked at the bottom and added before the content. The content, as the
    /// last child, fills the remaining space.
    /// </summary>
    internal System.Windows.Window CreateHeightSampleDialog()
    {
        var dialog = new System.Windows.Window
        {
            Title = "2.5D 校正样档",
            Width = 540,
            Height = 245,
            MinWidth = 460,
            MinHeight = 220,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        AutomationProperties.SetAutomationId(dialog, "CalibrationSampleDialog");
        ConfigureCalibrationTypography(dialog);
        var root = new DockPanel { Margin = new Thickness(18) };
        dialog.Content = root;
        var actions = new WrapPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);

        var content = new StackPanel();
        root.Children.Add(content);
        content.Children.Add(new TextBlock
        {
            Text = "当前试打样档",
            Margin = new Thickness(0, 0, 0, 8)
        });
        var path = new TextBox
        {
            Text = _state.HeightSamplePath,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 42
        };
        content.Children.Add(path);
        content.Children.Add(new TextBlock
        {
            Text = "编辑后保存并返回；下一次试打使用已保存的图形。",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0)
        });
        var errorText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
            Foreground = Brushes.Firebrick
        };
        content.Children.Add(errorText);

        var choose = new Button
        {
            Content = "选择样档...",
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 0, 10, 0)
        };
        AutomationProperties.SetAutomationId(choose, "ChooseCalibrationSample");
        // The picker opens at the current path, and cancelling does nothing. On failure the error
        // is shown and also written inline, and the path box keeps its old text.
        choose.Click += (_, _) =>
        {
            var selector = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "XD 图档 (*.xd)|*.xd",
                CheckFileExists = true,
                FileName = _state.HeightSamplePath
            };
            if (selector.ShowDialog(dialog) != true)
            {
                return;
            }
            try
            {
                SelectHeightSample(selector.FileName);
                path.Text = _state.HeightSamplePath;
                errorText.Text = "";
            }
            catch (Exception exception)
            {
                ShowError(exception);
                errorText.Text = Mm3dCalibrationErrorText.Format(exception);
            }
        };
        actions.Children.Add(choose);

        var edit = new Button
        {
            Content = "打开编辑",
            Padding = new Thickness(16, 6, 16, 6)
        };
        AutomationProperties.SetAutomationId(edit, "EditCalibrationSample");
        // While the editor runs, the action buttons are disabled and the Closing handler cancels
        // any close. The handler is detached in finally whether editing succeeded or failed.
        edit.Click += async (_, _) =>
        {
            bool editing = false;
            bool applied = false;
            // Block closing this dialog while the editor is running.
            CancelEventHandler keepDraft = (_, e) => e.Cancel = editing;
            try
            {
                editing = true;
                dialog.Closing += keepDraft;
                actions.IsEnabled = false;
                errorText.Text = "";
                await EditSelectedHeightSampleAsync();
                path.Text = _state.HeightSamplePath;
                applied = true;
            }
            catch (Exception exception)
            {
                ShowError(exception);
                errorText.Text = Mm3dCalibrationErrorText.Format(exception);
            }
            finally
            {
                editing = false;
                dialog.Closing -= keepDraft;
                actions.IsEnabled = true;
            }
            // Close is called after finally because editing is false by then and the handler is
            // gone. Called inside try, the close would be cancelled.
            if (applied)
            {
                dialog.Close();
            }
        };
        actions.Children.Add(edit);
        return dialog;
    }

    /// <summary>
    /// A blank result from the editor leaves the selection unchanged. A non-blank result is
    /// selected and remembered, which invalidates the trial.
    /// </summary>
    internal async Task EditSelectedHeightSampleAsync()
    {
        if (_busy)
        {
            throw new InvalidOperationException("请先停止当前试打。");
        }
        EnsureHeightSample();
        string edited = await EditHeightSample(_state.HeightSamplePath);
        if (!string.IsNullOrWhiteSpace(edited))
        {
            SelectHeightSample(edited);
        }
    }

    /// <summary>
    /// Shown only without native factory geometry. Once sparse fit is active, the button shows the
    /// active label and stays disabled.
    /// </summary>
    private void AddSparseXyEntry()
    {
        if (_state.NativeFactoryGeometry) return;
        var use = new Button
        {
            Content = T(_state.SparseXyFit
                ? "SparseXyActive"
                : "SparseXyStart"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left
        };
        AutomationProperties.SetAutomationId(use, "CalibrationSparseXyFit");
        use.IsEnabled = !_state.SparseXyFit;
        use.Click += (_, _) => Run(UseSparseXyFit, false);

        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Children.Add(use);
        row.Children.Add(new Mm3dCalibrationHelpTip
        {
            Text = T("SparseXyHelp"),
            Margin = new Thickness(6, 0, 0, 0)
        });
        XyPatternFields.Children.Add(row);
    }

    private void SparseXyMenu_OnClick(object sender, RoutedEventArgs e) => Run(UseSparseXyFit, false);

    /// <summary>
    /// Works only on stage 2. It throws if any proportional input, grid X/Y measurement, pending
    /// trial round or completed XY stage exists. It then switches to a 3x3 manual grid with a cross
    /// pattern and point numbers.
    /// </summary>
    internal void UseSparseXyFit()
    {
        if (_busy || _stage != 2)
        {
            return;
        }
        CommitBindings();
        if (HasXyInput || _state.GridRows.Any(r => r.MeasuredX.HasValue || r.MeasuredY.HasValue)
            || _xyTrialRoundPending || _state.CompletedStages.Contains(Mm3dWizardStage.Xy))
        {
            throw new InvalidOperationException(T("SparseKeepMeasurements"));
        }

        bool previous = _loading;
        _loading = true;
        try
        {
            // This is read before Method is overwritten. Only a switch from another method
            // invalidates from Baseline and commits the Baseline and Range stages again; an
            // existing Grid skips that step.
            bool resetGeometry = _state.Method != Mm3dWizardMethod.Grid;
            _state.Method = Mm3dWizardMethod.Grid;
            _state.GridSize = 3;
            _state.SparseXyFit = true;
            _state.UsePhotoGridInverse = false;
            _state.XyInputKind = Mm3dWizardXyInputKind.Manual;
            if (resetGeometry)
            {
                _backend.InvalidateFrom(Mm3dWizardStage.Baseline, _state);
                _backend.CommitStage(Mm3dWizardStage.Baseline, _state);
                _backend.CommitStage(Mm3dWizardStage.Range, _state);
            }
            _backend.GenerateRows(Mm3dWizardStage.Xy, _state);
            _state.Trial.Pattern = Mm3dWizardPattern.Cross;
            _state.Trial.ShowPointNumbers = true;
            BuildFields();
            BuildTables();
            UpdateView();
            StatusText.Text = T("SparseXyReady");
        }
        finally { _loading = previous; }
    }

    /// <summary>
    /// Works only on stage 3. It throws if any plane row is confirmed or has a focus value whose
    /// source is not "InitialFocus".
    /// </summary>
    internal void UseSparsePlaneFit()
    {
        if (_busy || _stage != 3)
        {
            return;
        }
        CommitBindings();
        if (_state.PlaneRows.Any(r => r.PositionConfirmed
            || (r.FocusS.HasValue && r.Source != "InitialFocus")))
        {
            throw new InvalidOperationException(T("SparseKeepMeasurements"));
        }
        _state.SparsePlaneFit = true;
        // A tolerance below 1 becomes 5; for example, 0.5 turns into 5, while 1 is kept.
        if (_state.FocusFitToleranceS < 1)
        {
            _state.FocusFitToleranceS = 5;
        }
        RebuildPlaneRows();
        BuildFields();
        _focusNeedsWholeTrial.Clear();
        RefreshFocusTuning(true);
        StatusText.Text = T("SparsePlaneReady");
    }

    private void SparsePlaneFit_OnClick(object sender, RoutedEventArgs e) =>
        Run(UseSparsePlaneFit, false);

    /// <summary>
    /// Builds nothing unless the trial laser is UV. In continuous-wave mode, UvPowerDuty is forced
    /// to false before binding, so the box starts unchecked. Checking and unchecking both report
    /// the change through InputChanged.
    /// </summary>
    private void AddUvEnergyMode(Panel panel)
    {
        _uvEnergyMode = null;
        if (TrialLaserType != LaserPhysicalType.Uv)
        {
            return;
        }
        if (_state.Trial.ContinuousWave)
        {
            // Exactly one UV output timing may be authoritative.
            _state.Trial.UvPowerDuty = false;
        }
        var check = new CheckBox
        {
            Content = "按能量调节",
            MinHeight = 28,
            ToolTip = "按能量调节与连续出光分别选择。未选CW时，调整能量会自动启用此模式；脉宽自动计算，100%为连续输出。取消后使用独立脉宽。"
        };
        AutomationProperties.SetAutomationId(
            check, "CalibrationInput_Trial_UvPowerDuty");
        check.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
            InputBinding("Trial.UvPowerDuty", null));
        check.Checked += (_, _) => InputChanged(
            null, "Trial.UvPowerDuty");
        check.Unchecked += (_, _) => InputChanged(
            null, "Trial.UvPowerDuty");
        panel.Children.Add(check);
        _uvEnergyMode = check;
    }
}
