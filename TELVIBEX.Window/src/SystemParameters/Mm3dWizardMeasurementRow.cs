/*
 * Holds one calibration measurement point as bindable properties, and every setter goes through
 * Set. Set stores a value and raises PropertyChanged only when the value differs from the old one.
 * Two display strings are computed from other properties, so Set also announces them when Id or
 * Label, or TargetX or TargetY, change. Source and both display strings are excluded from
 * System.Text.Json serialization. A null in a nullable double means no value has been entered or
 * measured yet.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// One measurement point of the calibration wizard: its target on the field, what was measured
/// there (position, the four proportional values A-D, segment lengths, focus), where the value
/// came from (Source, which the snapshot keeps apart) and the stage revision it was taken
/// against. The wizard's grids edit it in place and follow its changes.
/// </summary>
public sealed class Mm3dWizardMeasurementRow : INotifyPropertyChanged
{
    /// <summary>
    /// Raised by Set with the changed property's name, followed by any display label that depends
    /// on that property.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    private int _id;
    public int Id { get => _id; set => Set(ref _id, value); }
    private string _label = "";
    public string Label { get => _label; set => Set(ref _label, value); }
    private string _source = "";
    /// <summary>
    /// Because Source is not serialized, a row read back from JSON keeps the field initializer's
    /// empty string.
    /// </summary>
    [JsonIgnore]
    public string Source { get => _source; set => Set(ref _source, value); }
    private int _directionRingIndex;
    public int DirectionRingIndex { get => _directionRingIndex; set => Set(ref _directionRingIndex, value); }
    private double? _directionAngleDegrees;
    public double? DirectionAngleDegrees { get => _directionAngleDegrees; set => Set(ref _directionAngleDegrees, value); }
    private double _targetX;
    public double TargetX { get => _targetX; set => Set(ref _targetX, value); }
    private double _targetY;
    public double TargetY { get => _targetY; set => Set(ref _targetY, value); }
    private double _targetZ;
    public double TargetZ { get => _targetZ; set => Set(ref _targetZ, value); }
    private bool _selected;
    public bool Selected { get => _selected; set => Set(ref _selected, value); }
    private double? _measuredX;
    public double? MeasuredX { get => _measuredX; set => Set(ref _measuredX, value); }
    private double? _measuredY;
    public double? MeasuredY { get => _measuredY; set => Set(ref _measuredY, value); }
    private double? _measuredZ;
    public double? MeasuredZ { get => _measuredZ; set => Set(ref _measuredZ, value); }
    private double? _valueA;
    public double? ValueA { get => _valueA; set => Set(ref _valueA, value); }
    private double? _valueB;
    public double? ValueB { get => _valueB; set => Set(ref _valueB, value); }
    private double? _valueC;
    public double? ValueC { get => _valueC; set => Set(ref _valueC, value); }
    private double? _valueD;
    public double? ValueD { get => _valueD; set => Set(ref _valueD, value); }
    private double? _segmentA;
    public double? SegmentA { get => _segmentA; set => Set(ref _segmentA, value); }
    private double? _segmentB;
    public double? SegmentB { get => _segmentB; set => Set(ref _segmentB, value); }
    private double? _segmentC;
    public double? SegmentC { get => _segmentC; set => Set(ref _segmentC, value); }
    private double? _segmentD;
    public double? SegmentD { get => _segmentD; set => Set(ref _segmentD, value); }
    private string? _referenceRevision;
    public string? ReferenceRevision { get => _referenceRevision; set => Set(ref _referenceRevision, value); }
    private bool _positionConfirmed;
    public bool PositionConfirmed { get => _positionConfirmed; set => Set(ref _positionConfirmed, value); }
    private double? _focusS;
    public double? FocusS { get => _focusS; set => Set(ref _focusS, value); }
    private double? _focusCompensationS;
    public double? FocusCompensationS { get => _focusCompensationS; set => Set(ref _focusCompensationS, value); }
    private double? _mechanicalPositionMm;
    public double? MechanicalPositionMm { get => _mechanicalPositionMm; set => Set(ref _mechanicalPositionMm, value); }
    private double? _offsetXmm;
    public double? OffsetXmm { get => _offsetXmm; set => Set(ref _offsetXmm, value); }
    private double? _offsetYmm;
    public double? OffsetYmm { get => _offsetYmm; set => Set(ref _offsetYmm, value); }

    /// <summary>
    /// The label shown in the wizard's lists, the point number when the row has no label.
    /// </summary>
    [JsonIgnore]
    public string PositionLabel => string.IsNullOrWhiteSpace(Label) ? "#" + Id : Label;

    /// <summary>
    /// The target as the native focus grid shows it.
    /// </summary>
    [JsonIgnore]
    public string NativeFocusPositionLabel =>
        System.FormattableString.Invariant($"({TargetX:0.###}, {TargetY:0.###})");

    /// <summary>
    /// CallerMemberName supplies the name of the property whose setter made the call. For example,
    /// setting TargetX from 1 to 2 raises TargetX and then NativeFocusPositionLabel, and setting it
    /// to 2 again raises nothing.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // The default comparer treats two nulls as equal, and also two NaN doubles, so reassigning
        // either raises no event.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        // The field is stored before the event fires, so a handler that reads the property sees
        // the new value.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        // PositionLabel is computed from Label and Id, so without this notice lists bound to it
        // would keep showing the old text.
        if (name is nameof(Label) or nameof(Id))
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PositionLabel)));
        // The same applies to NativeFocusPositionLabel, which is formatted from TargetX and
        // TargetY; TargetZ does not appear in it.
        if (name is nameof(TargetX) or nameof(TargetY))
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NativeFocusPositionLabel)));
    }
}
