using System;
using TELVIBEX.Core;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction.Dialogs;

/// <summary>
/// Dialog for configuring auto-connect tolerance for vector linking.
/// </summary>
public partial class AutoConnectDialog : Dialog
{
    private double _ToleranceMm;

    /// <summary>
    /// Tolerance in millimeters. Internal storage uses MM.
    /// </summary>
    public double ToleranceMm
    {
        get { return _ToleranceMm; }
        set
        {
            if (_ToleranceMm == value) return;
            _ToleranceMm = value;
            RaisePropertyChanged(nameof(ToleranceMm));
            // ToleranceDisplay is derived from the stored millimetres, so bindings to it must
            // refresh too.
            RaisePropertyChanged(nameof(ToleranceDisplay));
        }
    }

    /// <summary>
    /// Display value converted to current workspace units.
    /// </summary>
    public double ToleranceDisplay
    {
        get { return _ToDisplayUnits(_ToleranceMm); }
        set
        {
            double mm = _FromDisplayUnits(value);
            // The floor is applied after conversion, so it is 0.001 mm whether the user types
            // millimetres or inches.
            if (mm < 0.001) mm = 0.001; // Minimum tolerance
            ToleranceMm = mm;
        }
    }

    /// <summary>
    /// Simple storage for workspace being edited.
    /// </summary>
    private Workspace? _TargetWorkspace;

    /// <summary>
    /// Label for current unit system.
    /// </summary>
    public string LengthUnitLabel
    {
        get
        {
            // With no workspace, the label falls back to millimetres, matching the conversion
            // helpers.
            return (_TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inches)
                ? TELVIBEX.Resources.Localization.Tr.T("Common_Inch")
                : TELVIBEX.Resources.Localization.Tr.T("Common_Millimeter");
        }
    }

    /// <summary>
    /// Command to confirm and close dialog.
    /// </summary>
    public RelayCommand DoItCommand { get; }

    /// <summary>
    /// Creates instance of AutoConnectDialog.
    /// </summary>
    /// <param name="initialToleranceMm">Initial tolerance value in MM.</param>
    public AutoConnectDialog(double initialToleranceMm = 0.01) : base(null)
    {
        _ToleranceMm = initialToleranceMm;
        DoItCommand = new RelayCommand(() => DialogResult = true);

        // Subscribe to changes
        InteractiveContext? context = InteractiveContext.Current;
        if (context != null)
        {
            context.PropertyChanged += _Context_PropertyChanged;
        }
        _UpdateWorkspaceSubscription();

        // Cleanup on close
        Closed += _OnClosed;

        // Runs last, so bindings first read the display value with the workspace already set.
        InitializeComponent();
    }

    /// <summary>
    /// Detach every handler so the context and workspace stop referencing this dialog after it
    /// closes.
    /// </summary>
    private void _OnClosed(object? sender, EventArgs e)
    {
        InteractiveContext? context = InteractiveContext.Current;
        if (context != null) context.PropertyChanged -= _Context_PropertyChanged;
        if (_TargetWorkspace != null) _TargetWorkspace.PropertyChanged -= _Workspace_PropertyChanged;
        _TargetWorkspace = null;
        Closed -= _OnClosed;
    }

    private void _Context_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "Workspace")
        {
            // Switch the subscription before raising, so the label and display read the new
            // workspace's ruler unit.
            _UpdateWorkspaceSubscription();
            RaisePropertyChanged(nameof(LengthUnitLabel));
            RaisePropertyChanged(nameof(ToleranceDisplay));
        }
    }

    private void _Workspace_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "RulerUnit")
        {
            RaisePropertyChanged(nameof(LengthUnitLabel));
            RaisePropertyChanged(nameof(ToleranceDisplay));
        }
    }

    // Accepts an explicit workspace, or null to use the context's workspace.
    private void _UpdateWorkspaceSubscription(Workspace? newWorkspace = null)
    {
        // Unhook the previous workspace first so this dialog stops following a workspace that is
        // no longer current.
        if (_TargetWorkspace != null) _TargetWorkspace.PropertyChanged -= _Workspace_PropertyChanged;
        _TargetWorkspace = newWorkspace ?? InteractiveContext.Current?.Workspace;
        if (_TargetWorkspace != null) _TargetWorkspace.PropertyChanged += _Workspace_PropertyChanged;
    }

    private double _ToDisplayUnits(double mm)
    {
        if (_TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inches)
        {
            // 25.4 mm shows as 1 inch; the default 0.01 mm shows as about 0.000394 inch.
            return mm / 25.4;
        }
        return mm;
    }

    private double _FromDisplayUnits(double v)
    {
        if (_TargetWorkspace?.RulerUnit == Workspace.RulerUnits.Inches)
        {
            return v * 25.4;
        }
        return v;
    }
}
