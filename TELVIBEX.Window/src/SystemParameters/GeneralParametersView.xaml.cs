/*
 * Backs a settings page that edits a workspace's paste offsets, the start and close program paths,
 * and the input and output IO masks, keeping each change as a pending draft until a caller
 * collects it. The constructor loads the current values and records the program paths as first
 * shown. Lost-focus, Enter, browse and dialog handlers copy control contents into the pending
 * fields. CapturePendingEdits, CaptureProgramDraft, HasIoDraft and ApplyIoDraft hand the drafts
 * out, while DiscardPendingEdits clears them and sets a flag that blocks every later capture.
 */
using Microsoft.Win32;
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using TELVIBEX.Core;
using static TELVIBEX.Core.Workspace;
using TELVIBEX.Interaction;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window.SystemParameters;

public partial class GeneralParametersView
{
    private readonly WorkspaceOptionsSession _session;
    private readonly ApplicationOptionsSession _application;
    private readonly OptionsNumberInput _offsetX;
    private readonly OptionsNumberInput _offsetY;
    private readonly RulerUnits _initialUnit;
    private bool _discard;
    private SystemProgramLaunchSettings? _ProgramLaunchSettings;
    private SystemProgramLaunchSettings? _PendingProgramLaunchSettings;
    private ushort? _PendingInputIoMask;
    private ushort? _PendingOutputIoMask;
    private string? _initialStart;
    private string? _initialClose;
    private string? _programReadError;

    public GeneralParametersView() : this(new WorkspaceOptionsSession(InteractiveContext.Current?.WorkspaceController)) { }

    internal GeneralParametersView(WorkspaceOptionsSession session, ApplicationOptionsSession? application = null)
    {
        _session = session;
        _application = application ?? new ApplicationOptionsSession();
        InitializeComponent();
        ApplicationPreferences.ParameterSet = CoreContext.Current?.Parameters.Get<ApplicationParameterSet>();
        Workspace? w = session.Workspace;
        _initialUnit = w?.RulerUnit ?? RulerUnits.Millimeters;
        // Inches use a factor of 25.4 and millimetres use 1. The unit is fixed here for the view's
        // lifetime, and RefreshUnitLabels reads the factor back to choose the "mm" or "in" label.
        double factor = _initialUnit == RulerUnits.Inches ? 25.4 : 1;
        _offsetX = new OptionsNumberInput(HorizontalOffsetTextBox, w?.PasteOffsetX ?? 0, "F4", null, factor);
        _offsetY = new OptionsNumberInput(VerticalOffsetTextBox, w?.PasteOffsetY ?? 0, "F4", null, factor);
        // With no workspace the offset boxes stay disabled, and CapturePendingEdits returns before
        // reading them.
        HorizontalOffsetTextBox.IsEnabled = VerticalOffsetTextBox.IsEnabled = w != null;
        LoadProgramLaunchSettings();
        // Recorded after LoadProgramLaunchSettings fills the boxes; CaptureProgramDraft compares
        // the pending paths against these texts to decide whether anything changed.
        _initialStart = StartProgramTextBox.Text;
        _initialClose = CloseProgramTextBox.Text;
        RefreshUnitLabels();
    }

    internal bool CapturePendingEdits()
    {
        // Program paths are captured before the offsets, and both Capture calls run without
        // short-circuiting. Each output is therefore assigned even when the other value fails, and
        // the result is true only if both succeed.
        if (_discard || _session.Closed) return false;
        CaptureProgramLaunchSettings();
        if (_session.Workspace == null) return true;
        bool one = _offsetX.Capture(out double? x);
        bool two = _offsetY.Capture(out double? y);
        _session.Edit.PasteOffsetX = x;
        _session.Edit.PasteOffsetY = y;
        return one && two;
    }

    internal SystemProgramLaunchSettings? CaptureProgramDraft()
    {
        // Returns null when nothing was captured or both paths still equal the texts first shown.
        if (_PendingProgramLaunchSettings is null || _PendingProgramLaunchSettings.StartProgramPath == _initialStart && _PendingProgramLaunchSettings.CloseProgramPath == _initialClose) return null;
        // The read error only matters once the paths differ. A change made after the stored
        // settings failed to load is raised as an IOException instead of being returned as a
        // draft.
        if (_programReadError != null) throw new IOException(_programReadError);
        // Returns a copy, so changes the caller makes do not reach the pending draft.
        return new SystemProgramLaunchSettings { StartProgramPath = _PendingProgramLaunchSettings.StartProgramPath, CloseProgramPath = _PendingProgramLaunchSettings.CloseProgramPath };
    }

    internal bool HasIoDraft => _PendingInputIoMask.HasValue || _PendingOutputIoMask.HasValue;

    internal void ApplyIoDraft(ConfigParametersSettings settings)
    {
        // Only masks chosen through a dialog overwrite the settings; any other mask keeps its
        // loaded value.
        if (_PendingInputIoMask.HasValue) settings.InputIoMask = _PendingInputIoMask.Value;
        if (_PendingOutputIoMask.HasValue) settings.OutputIoMask = _PendingOutputIoMask.Value;
    }

    public void DiscardPendingEdits()
    {
        // Nothing in this class resets the flag, so capturing and mask edits stay disabled from
        // here on.
        _discard = true;
        _PendingProgramLaunchSettings = null;
        _PendingInputIoMask = _PendingOutputIoMask = null;
    }

    private void RefreshUnitLabels()
    {
        HorizontalOffsetUnitText.Text = _offsetX.Factor == 1 ? "mm" : "in";
        VerticalOffsetUnitText.Text = _offsetY.Factor == 1 ? "mm" : "in";
    }

    private void OffsetTextBox_OnLostFocus(object sender, System.Windows.RoutedEventArgs e) => CapturePendingEdits();

    private void OffsetTextBox_OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        CapturePendingEdits();
        e.Handled = true;
    }

    private ConfigParametersSettings _LoadCfgForMaskEdit()
    {
        return _application.LoadConfigForEdit();
    }

    private void InputIoMaskButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
    {
        ConfigParametersSettings cfg = _LoadCfgForMaskEdit();
        // The dialog starts from the pending mask if one exists, otherwise from configuration
        // loaded anew on each click.
        IoMaskDialog d = new(Tr.T("Gen_InputIoMask"), _PendingInputIoMask ?? cfg.InputIoMask) { Owner = System.Windows.Window.GetWindow(this) };
        // The result is kept only on OK, and only if the page was not discarded or closed while
        // the modal dialog was open.
        if (d.ShowDialog() == true && !_discard && !_session.Closed) _PendingInputIoMask = d.ResultMask;
    }

    private void OutputIoMaskButton_OnClick(object sender, System.Windows.RoutedEventArgs e)
    {
        ConfigParametersSettings cfg = _LoadCfgForMaskEdit();
        IoMaskDialog d = new(Tr.T("Gen_OutputIoMask"), _PendingOutputIoMask ?? cfg.OutputIoMask) { Owner = System.Windows.Window.GetWindow(this) };
        if (d.ShowDialog() == true && !_discard && !_session.Closed) _PendingOutputIoMask = d.ResultMask;
    }

    private void LoadProgramLaunchSettings()
    {
        // A pending draft takes precedence over stored settings.
        var launch = _PendingProgramLaunchSettings;
        if (launch is null)
        {
            try
            {
                launch = _application.LoadLocal<SystemProgramLaunchSettings>("SystemProgramLaunchSettings");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or FormatException)
            {
                // Only the listed exception types are caught. They are recorded and shown through
                // the visible error marker, with the message as its tooltip; any other exception
                // propagates out of the constructor.
                _programReadError = ex.Message;
                ProgramReadError.Visibility = System.Windows.Visibility.Visible;
                ProgramReadError.ToolTip = ex.Message;
            }
        }
        // Falls back to empty paths when loading failed or returned null.
        launch ??= new SystemProgramLaunchSettings();
        _ProgramLaunchSettings = new SystemProgramLaunchSettings { StartProgramPath = launch.StartProgramPath, CloseProgramPath = launch.CloseProgramPath };
        StartProgramTextBox.Text = _ProgramLaunchSettings.StartProgramPath ?? string.Empty;
        CloseProgramTextBox.Text = _ProgramLaunchSettings.CloseProgramPath ?? string.Empty;
    }

    private void CaptureProgramLaunchSettings()
    {
        if (_discard || _session.Closed) return;
        _ProgramLaunchSettings ??= new SystemProgramLaunchSettings();
        // Paths are trimmed, and a null Text becomes an empty string.
        _ProgramLaunchSettings.StartProgramPath = StartProgramTextBox.Text?.Trim() ?? string.Empty;
        _ProgramLaunchSettings.CloseProgramPath = CloseProgramTextBox.Text?.Trim() ?? string.Empty;
        // The pending draft is a separate copy, so later edits to _ProgramLaunchSettings do not
        // change it.
        _PendingProgramLaunchSettings = new SystemProgramLaunchSettings { StartProgramPath = _ProgramLaunchSettings.StartProgramPath, CloseProgramPath = _ProgramLaunchSettings.CloseProgramPath };
    }

    private void ProgramPathTextBox_OnLostFocus(object sender, System.Windows.RoutedEventArgs e) => CaptureProgramLaunchSettings();

    private void StartProgramBrowseButton_OnClick(object sender, System.Windows.RoutedEventArgs e) => BrowseProgram(StartProgramTextBox, Tr.T("General_StartProgram"));

    private void CloseProgramBrowseButton_OnClick(object sender, System.Windows.RoutedEventArgs e) => BrowseProgram(CloseProgramTextBox, Tr.T("General_CloseProgram"));

    private void BrowseProgram(TextBox target, string title)
    {
        OpenFileDialog d = new() { Title = title, Filter = "Programs (*.exe;*.bat;*.cmd;*.lnk)|*.exe;*.bat;*.cmd;*.lnk|All files (*.*)|*.*", CheckFileExists = true };
        if (d.ShowDialog(System.Windows.Window.GetWindow(this)) == true)
        {
            // Setting Text in code does not raise the box's lost-focus event, so the path is
            // captured immediately.
            target.Text = d.FileName;
            CaptureProgramLaunchSettings();
        }
    }
}
