using TELVIBEX.Core;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Dialogs;

/// <summary>
/// Asks for the length that removing curve crossings works with. The value is kept in
/// millimetres and shown in the workspace's ruler unit, as the auto-connect dialog does.
/// </summary>
public partial class RemoveCrossingsDialog : Dialog
{
    private double _LengthMm;
    private readonly bool _Inches;

    /// <summary>
    /// Length in millimeters.
    /// </summary>
    public double LengthMm
    {
        get { return _LengthMm; }
        set
        {
            if (_LengthMm == value) return;
            _LengthMm = value;
            RaisePropertyChanged(nameof(LengthMm));
            RaisePropertyChanged(nameof(LengthDisplay));
        }
    }

    /// <summary>
    /// Display value in the workspace's ruler unit; 0.001 mm is the least length.
    /// </summary>
    public double LengthDisplay
    {
        get { return _Inches ? _LengthMm / 25.4 : _LengthMm; }
        set
        {
            double mm = _Inches ? value * 25.4 : value;
            if (mm < 0.001) mm = 0.001;
            LengthMm = mm;
        }
    }

    public string LengthUnitLabel => _Inches ? Tr.T("Common_Inch") : Tr.T("Common_Millimeter");

    /// <summary>
    /// Command to confirm and close dialog.
    /// </summary>
    public RelayCommand DoItCommand { get; }

    public RemoveCrossingsDialog(double initialLengthMm = 0.02) : base(null)
    {
        _LengthMm = initialLengthMm;
        _Inches = InteractiveContext.Current?.Workspace?.RulerUnit == Workspace.RulerUnits.Inches;
        Title = TELVIBEX.Resources.Localization.Strings.Cmd_M_RemoveCrossings_Header;
        DoItCommand = new RelayCommand(() => DialogResult = true);
        InitializeComponent();
    }
}
