/*
 * Adapts one measurement row and one axis letter into a bindable Value and Label. The constructor
 * arguments pick the mode: native mode reads cumulative values and falls back to TargetDistance;
 * when a rows list is given, values are read as segments and written through the editSegment
 * callback; otherwise cumulative values are read and written directly. Changes on the row are
 * forwarded as a "Value" change only in native mode or when rows are given.
 */
using System.ComponentModel;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window.SystemParameters;

internal sealed class Mm3dProportionalInput : INotifyPropertyChanged
{
    private readonly IReadOnlyList<Mm3dWizardMeasurementRow>? _rows;
    private readonly Action<Mm3dWizardMeasurementRow, string, double?>? _editSegment;
    private readonly bool _native;

    public Mm3dWizardMeasurementRow Row { get; }
    public string Axis { get; }
    public Mm3dProportionalInput(Mm3dWizardMeasurementRow row, string axis,
        IReadOnlyList<Mm3dWizardMeasurementRow>? rows = null,
        Action<Mm3dWizardMeasurementRow, string, double?>? editSegment = null, bool native = false)
    {
        Row = row;
        Axis = axis;
        _rows = rows;
        _editSegment = editSegment;
        _native = native;

        if (rows != null || native)
        {
            // The weak event manager keeps the row from holding this adapter alive, and the empty
            // name subscribes to every property of the row.
            PropertyChangedEventManager.AddHandler(row, RowChanged, "");
        }
    }

    private void RowChanged(
        object? sender,
        PropertyChangedEventArgs e
    )
    {
        // An empty property name means every property changed, so it is forwarded too. Otherwise
        // only this axis's Value or Segment property triggers a refresh.
        if (string.IsNullOrEmpty(e.PropertyName) ||
            e.PropertyName == "Value" + Axis || e.PropertyName == "Segment" + Axis)
        {
            PropertyChanged?.Invoke(this,
                new PropertyChangedEventArgs("Value"));
        }
    }

    public string Label => _native
        ? $"{Axis}{Row.Id} (mm)"
        : $"{Axis}{Row.Id} · {CalibrationText.T("MeasureTowards" + Axis)}";

    // Distance from the previous row's radius; B and D use the Y target when it is set.
    public double TargetDistance =>
        Radius(Row) - (_rows
                       ?.Where(r => r.Id < Row.Id)
                       .MaxBy(r => r.Id) is { } prev
            ? Radius(prev)
            : 0);

    private double Radius(Mm3dWizardMeasurementRow r) =>
        (Axis is "B" or "D") && r.TargetY > 0 ? r.TargetY : r.TargetX;

    public double? Value
    {
        // Native mode shows TargetDistance until a cumulative value exists for this axis.
        get => !_native
            ? _rows != null ? Segment(Row, Axis) : Cumulative(Row, Axis)
            : Cumulative(Row, Axis) ?? TargetDistance;
        set
        {
            if (_rows != null)
            {
                // Callers that pass rows must also pass editSegment. The callback decides how a
                // segment edit updates the row.
                _editSegment!(Row, Axis, value);
            }
            else
            {
                SetCumulative(Row, Axis, value);
            }
        }
    }

    /// <summary>
    /// Any axis string other than A, B or C maps to the D property, here and in the other three
    /// helpers.
    /// </summary>
    internal static double? Cumulative(
        Mm3dWizardMeasurementRow r,
        string axis
    ) => axis switch
    {
        "A" => r.ValueA,
        "B" => r.ValueB,
        "C" => r.ValueC,
        _ => r.ValueD
    };

    internal static double? Segment(
        Mm3dWizardMeasurementRow r,
        string axis
    ) => axis switch
    {
        "A" => r.SegmentA,
        "B" => r.SegmentB,
        "C" => r.SegmentC,
        _ => r.SegmentD
    };

    internal static void SetCumulative(
        Mm3dWizardMeasurementRow r,
        string axis,
        double? value
    )
    {
        switch (axis)
        {
            case "A": r.ValueA = value; break;
            case "B": r.ValueB = value; break;
            case "C": r.ValueC = value; break;
            default: r.ValueD = value; break;
        }
    }

    internal static void SetSegment(
        Mm3dWizardMeasurementRow r,
        string axis,
        double? value
    )
    {
        switch (axis)
        {
            case "A": r.SegmentA = value; break;
            case "B": r.SegmentB = value; break;
            case "C": r.SegmentC = value; break;
            default: r.SegmentD = value; break;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
