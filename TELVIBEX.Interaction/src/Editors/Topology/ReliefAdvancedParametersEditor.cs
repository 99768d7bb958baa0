/*
 * Builds a tabbed WPF editor for one advanced parameter set and turns its inputs back into
 * records. The constructor fills the range tab (unless parametersOnly) and the process-field tab,
 * where Field records one FieldRow per field in _fields. It also fills the fill tab, then calls
 * UpdateInheritedValues so that unticked fields show the basis. TryCapturePreset and
 * TryMergePreset rebuild ObjectEngravingValues from those rows. TryAccept validates every tab,
 * builds a new record from the original and passes it to the optional stage callback before it
 * sets Result. _basis is the shared state that Refresh reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Interaction.Editors.Topology;

/// <summary>
/// Edits one advanced parameter set: its layer range, the process fields it overrides (a field
/// left unticked shows the inherited value) and its fill. With parametersOnly the range and fill
/// tabs are left out, so only the process fields are edited.
/// </summary>
sealed class ReliefAdvancedParametersEditor : UserControl
{
    /// <summary>
    /// One process-field line: the flag it stands for, its override tick, its text box, and whether
    /// its value must be a whole number (checked in TryCapturePreset).
    /// </summary>
    private sealed record FieldRow(ObjectProcessField Field, CheckBox Override, TextBox Value, bool Integer);

    private readonly ReliefAdvancedParameters _original;
    /// <summary>
    /// Called by TryAccept with the built entry. A false return leaves Result unset and shows the
    /// target-gone message; when this is null, that step is skipped.
    /// </summary>
    private readonly Func<ReliefAdvancedParameters, bool>? _stage;
    private readonly bool _parametersOnly;
    /// <summary>
    /// Filled by Field in constructor order; ReadParameterInputs, SetModelLaserFields and
    /// UpdateInheritedValues walk it in that same order.
    /// </summary>
    private readonly List<FieldRow> _fields = [];
    private readonly TextBox _start = new(), _end = new(), _interval = new();
    private readonly CheckBox _outline = new(), _fill = new(), _fillFirst = new(), _overrideFill = new(), _progressive = new();
    private readonly ComboBox _pattern = new() { ItemsSource = Enum.GetValues<ReliefFillPattern>() };
    private readonly TextBox _hatch = new(), _autoConnect = new(), _startAngle = new(), _angleIncrement = new();
    private readonly TextBlock _error = new()
    { TextWrapping = TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.Firebrick, Margin = new(0, 6, 0, 0) };
    /// <summary>
    /// The values that unticked fields display; it is replaced by UpdateInheritedValues and read by
    /// TryReadParameters and TryAccept.
    /// </summary>
    private ObjectEngravingValues _basis;

    internal TabControl Tabs { get; } = new() { Padding = new(8) };
    /// <summary>
    /// Assigned only by a successful TryAccept; until then it reads null despite its non-nullable
    /// type.
    /// </summary>
    internal ReliefAdvancedParameters Result { get; private set; } = null!;
    internal string? ParameterError { get; private set; }

    internal ReliefAdvancedParametersEditor(ReliefAdvancedParameters original, ObjectEngravingValues basis,
        Func<ReliefAdvancedParameters, bool>? stage, bool parametersOnly)
    {
        _original = original; _basis = basis; _stage = stage; _parametersOnly = parametersOnly;
        // Both the override ticks and the first texts of the fields come from the original's
        // parameters; the constructor's final UpdateInheritedValues replaces the texts of unticked
        // fields with basis values.
        var values = original.Parameters;
        var root = new DockPanel();
        // The error line is added and docked first, so the tab control, as the last child, fills
        // the rest of the panel.
        DockPanel.SetDock(_error, Dock.Bottom); root.Children.Add(_error);
        root.Children.Add(Tabs);

        if (!parametersOnly)
        {
            _start.Text = original.StartLayer.ToString(CultureInfo.CurrentCulture);
            _end.Text = original.EndLayer.ToString(CultureInfo.CurrentCulture);
            _interval.Text = original.Interval.ToString(CultureInfo.CurrentCulture);
            var range = Form();
            Row(range, "Start", _start); Row(range, "End", _end); Row(range, "Interval", _interval);
            Tabs.Items.Add(new TabItem { Header = ReliefProcessingPlanWindow.T("Ranges"), Content = range });
        }

        var parameters = Form();
        // The integer flag is true only for PulseWidth, Passes and CarvingsPasses:
        // TryCapturePreset rejects fractions for them, and Set casts them to int.
        Field(parameters, ObjectProcessField.Speed, "Speed", values.Speed, false);
        Field(parameters, ObjectProcessField.Power, "Power", values.Power, false);
        Field(parameters, ObjectProcessField.Frequency, "Frequency", values.Frequency, false);
        Field(parameters, ObjectProcessField.PulseWidth, "PulseWidth", values.PulseWidth, true);
        Field(parameters, ObjectProcessField.Passes, "Passes", values.Passes, true);
        Field(parameters, ObjectProcessField.CarvingsPasses, "CarvingsPasses", values.CarvingsPasses, true);
        Field(parameters, ObjectProcessField.PointTime, "PointTime", values.PointTime, false);
        _outline.IsChecked = values.Outline; _fill.IsChecked = values.Fill; _fillFirst.IsChecked = values.FillFirst;
        Row(parameters, "Outline", _outline); Row(parameters, "Fill", _fill); Row(parameters, "FillFirst", _fillFirst);
        Tabs.Items.Add(new TabItem { Header = ReliefProcessingPlanWindow.T("Parameters"), Content = parameters });

        if (!parametersOnly)
        {
            _overrideFill.IsChecked = original.OverrideFill; _pattern.SelectedItem = original.FillPattern;
            _hatch.Text = Text(original.HatchMm); _autoConnect.Text = Text(original.AutoConnectMm);
            _progressive.IsChecked = original.ProgressiveFill;
            _startAngle.Text = Text(original.StartAngleDeg); _angleIncrement.Text = Text(original.AngleIncrementDeg);
            var fill = Form();
            Row(fill, "OverrideFill", _overrideFill); Row(fill, "FillPattern", _pattern); Row(fill, "Hatch", _hatch);
            Row(fill, "AutoConnect", _autoConnect); Row(fill, "ProgressiveFill", _progressive);
            Row(fill, "StartAngle", _startAngle); Row(fill, "AngleIncrement", _angleIncrement);
            Tabs.Items.Add(new TabItem { Header = ReliefProcessingPlanWindow.T("Fill"), Content = fill });
        }
        Content = root;
        // Must run after every Field call, so that unticked rows show inherited numbers rather
        // than the original's own.
        UpdateInheritedValues(basis);
    }

    /// <summary>
    /// Every input, in order: each process field with its override tick and text, then the outline,
    /// fill and fill-first ticks. Equal sequences mean nothing was typed.
    /// </summary>
    internal (ObjectProcessField Field, bool? Enabled, string Value)[] ReadParameterInputs() =>
        _fields.Select(row => (row.Field, row.Override.IsChecked, row.Value.Text))
            .Concat(new[] { (_outline, "Outline"), (_fill, "Fill"), (_fillFirst, "FillFirst") }
                .Select(box => (ObjectProcessField.None, box.Item1.IsChecked, box.Item2)))
            .ToArray();

    /// <summary>The process fields the current laser can set (see SetModelLaserFields).</summary>
    internal ObjectProcessField EditableFields { get; private set; } = ObjectProcessField.AllStage;

    /// <summary>
    /// Only the given fields can be set for the current laser; the others are hidden. Q-pulse
    /// (pulse width) is editable only when the device allows it.
    /// </summary>
    internal void SetModelLaserFields(ObjectProcessField fields, bool qPulseEditable)
    {
        EditableFields = fields;
        foreach (var row in _fields)
        {
            // Flag test: with fields = Speed|Power, only the Speed and Power lines stay visible.
            bool shown = (fields & row.Field) != 0;
            // The override box's parent is the DockPanel line built in Field, so the tick, label
            // and text box are hidden together.
            var visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            ((FrameworkElement)row.Override.Parent).Visibility = visibility;
            // The PulseWidth line stays visible, but its tick is disabled unless qPulseEditable.
            // Refresh then disables the text box too, because it also requires the tick to be
            // enabled.
            row.Override.IsEnabled = shown && (row.Field != ObjectProcessField.PulseWidth || qPulseEditable);
            Refresh(row);
        }
    }

    /// <summary>A field that is not overridden shows the value it inherits from this basis.</summary>
    internal void UpdateInheritedValues(ObjectEngravingValues basis)
    {
        _basis = basis;
        foreach (var row in _fields) Refresh(row);
    }

    /// <summary>Reads the process fields over the basis; false, with ParameterError set, on bad input.</summary>
    internal bool TryCapturePreset(ObjectEngravingValues basis, out ObjectEngravingValues values)
    {
        // Starts from the basis with the three ticks and no override flags. Each ticked row then
        // sets its value and adds its flag, so Overrides ends up holding exactly the ticked
        // fields.
        values = basis with
        {
            Outline = _outline.IsChecked == true, Fill = _fill.IsChecked == true, FillFirst = _fillFirst.IsChecked == true,
            Overrides = ObjectProcessField.None,
        };
        foreach (var row in _fields)
        {
            if (row.Override.IsChecked != true) continue;
            // A ticked row must parse in the current culture as a finite, non-negative number, and
            // integer rows must have no fraction: "2.5" for Passes fails, "3" passes. The first
            // bad row ends the method with the message shown.
            if (!double.TryParse(row.Value.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var number)
                || !double.IsFinite(number) || number < 0 || row.Integer && number != Math.Floor(number))
            {
                ParameterError = TELVIBEX.Resources.Localization.Tr.T("ObjEng_Invalid");
                _error.Text = ParameterError;
                return false;
            }
            // The flag is added after Set, on top of the overrides collected from earlier rows.
            values = Set(values, row.Field, number) with { Overrides = values.Overrides | row.Field };
        }
        ParameterError = null; _error.Text = "";
        return true;
    }

    /// <summary>Reads the process fields over the current basis.</summary>
    internal bool TryReadParameters(out ObjectEngravingValues values) => TryCapturePreset(_basis, out values);

    /// <summary>
    /// A preset's values for the fields the current laser can set, over the edited entry's stored
    /// values for the others; false, with ParameterError set, when a taken value is not valid.
    /// </summary>
    internal bool TryMergePreset(ObjectEngravingValues preset, out ObjectEngravingValues values)
    {
        // Starts from the edited entry's stored values, not from the basis, so fields the laser
        // cannot set keep what the entry had.
        values = _original.Parameters with
        {
            Outline = preset.Outline, Fill = preset.Fill, FillFirst = preset.FillFirst,
            Overrides = _original.Parameters.Overrides & ~EditableFields | preset.Overrides & EditableFields,
        };
        foreach (var row in _fields)
        {
            // Every editable field takes the preset's number, whether or not the preset overrides
            // it.
            if ((EditableFields & row.Field) == 0) continue;
            var number = Get(preset, row.Field);
            // Unlike TryCapturePreset, there is no whole-number check here; Set truncates integer
            // fields.
            if (!double.IsFinite(number) || number < 0)
            {
                ParameterError = _error.Text = TELVIBEX.Resources.Localization.Tr.T("ObjEng_Invalid");
                return false;
            }
            values = Set(values, row.Field, number);
        }
        ParameterError = null; _error.Text = "";
        return true;
    }

    /// <summary>
    /// Validates the process fields, then the range, then the fill, then the stage; the first
    /// failure sets ParameterError and the error text and returns false, leaving Result as it was.
    /// </summary>
    internal bool TryAccept()
    {
        if (!TryCapturePreset(_basis, out var values)) return false;
        // Every other member of the original entry is kept; only Parameters, and with the extra
        // tabs the range and fill members, are replaced.
        var result = _original with { Parameters = values };
        if (!_parametersOnly)
        {
            try
            {
                // ReadRange reports a bad range by throwing ArgumentException, which the catch
                // below turns into the range message.
                var (start, end, interval) = ReliefProcessingPlanWindow.ReadRange(_start.Text, _end.Text, _interval.Text);
                result = result with { StartLayer = start, EndLayer = end, Interval = interval };
            }
            catch (ArgumentException)
            {
                ParameterError = _error.Text = ReliefProcessingPlanWindow.T("InvalidRange");
                return false;
            }
            // Hatch must be positive and auto-connect non-negative; the two angles only need to be
            // finite. Because of short-circuit evaluation, the boxes after a failing one are not
            // read.
            if (!TryRead(_hatch, out var hatch) || hatch <= 0 || !TryRead(_autoConnect, out var connect) || connect < 0
                || !TryRead(_startAngle, out var startAngle) || !TryRead(_angleIncrement, out var increment))
            {
                ParameterError = _error.Text = TELVIBEX.Resources.Localization.Tr.T("ObjEng_Invalid");
                return false;
            }
            // A pattern combo with no selection keeps the original pattern.
            result = result with
            {
                OverrideFill = _overrideFill.IsChecked == true,
                FillPattern = _pattern.SelectedItem is ReliefFillPattern pattern ? pattern : _original.FillPattern,
                HatchMm = hatch, AutoConnectMm = connect, ProgressiveFill = _progressive.IsChecked == true,
                StartAngleDeg = startAngle, AngleIncrementDeg = increment,
            };
        }
        // A stage that refuses (its target is gone) keeps the editor open with Result unset.
        if (_stage?.Invoke(result) == false)
        {
            ParameterError = _error.Text = TELVIBEX.Resources.Localization.Tr.T("ObjEng_TargetGone");
            return false;
        }
        // Result changes only here, after the stage has accepted the entry.
        Result = result;
        return true;
    }

    private void Field(StackPanel form, ObjectProcessField field, string key, double value, bool integer)
    {
        // The tick starts from whether the original entry overrides this field, not from the
        // basis.
        var box = new CheckBox { VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 6, 0),
            IsChecked = (_original.Parameters.Overrides & field) != 0 };
        var text = new TextBox { Text = Text(value), MinWidth = 90 };
        var row = new FieldRow(field, box, text, integer);
        // Ticking or unticking refreshes the row at once; unticking replaces any typed text with
        // the inherited value.
        box.Checked += (_, _) => Refresh(row); box.Unchecked += (_, _) => Refresh(row);
        var line = new DockPanel { Margin = new(0, 3, 0, 3) };
        line.Children.Add(box);
        var label = new TextBlock { Text = ReliefProcessingPlanWindow.T(key), Width = 140, VerticalAlignment = VerticalAlignment.Center };
        line.Children.Add(label); line.Children.Add(text);
        form.Children.Add(line); _fields.Add(row);
    }

    private void Refresh(FieldRow row)
    {
        // A ticked row keeps its own text and is editable only while its tick is enabled; an
        // unticked row is read-only and shows the basis value.
        bool own = row.Override.IsChecked == true;
        row.Value.IsEnabled = own && row.Override.IsEnabled;
        if (!own) row.Value.Text = Text(Get(_basis, row.Field));
    }

    /// <summary>
    /// Any other flag, including None or a combination of flags, falls through to PointTime.
    /// </summary>
    private static double Get(ObjectEngravingValues values, ObjectProcessField field) => field switch
    {
        ObjectProcessField.Speed => values.Speed,
        ObjectProcessField.Power => values.Power,
        ObjectProcessField.Frequency => values.Frequency,
        ObjectProcessField.PulseWidth => values.PulseWidth,
        ObjectProcessField.Passes => values.Passes,
        ObjectProcessField.CarvingsPasses => values.CarvingsPasses,
        _ => values.PointTime,
    };

    /// <summary>
    /// The integer fields are truncated by the cast: 3.9 becomes 3.
    /// </summary>
    private static ObjectEngravingValues Set(ObjectEngravingValues values, ObjectProcessField field, double number) => field switch
    {
        ObjectProcessField.Speed => values with { Speed = number },
        ObjectProcessField.Power => values with { Power = number },
        ObjectProcessField.Frequency => values with { Frequency = number },
        ObjectProcessField.PulseWidth => values with { PulseWidth = (int)number },
        ObjectProcessField.Passes => values with { Passes = (int)number },
        ObjectProcessField.CarvingsPasses => values with { CarvingsPasses = (int)number },
        _ => values with { PointTime = number },
    };

    private static StackPanel Form() => new() { Margin = new(4) };

    private static void Row(StackPanel form, string key, Control input)
    {
        var line = new DockPanel { Margin = new(0, 3, 0, 3) };
        line.Children.Add(new TextBlock { Text = ReliefProcessingPlanWindow.T(key), Width = 160, VerticalAlignment = VerticalAlignment.Center });
        line.Children.Add(input); form.Children.Add(line);
    }

    /// <summary>
    /// Uses the current culture, the same one TryRead and the parsing in this class use, so texts
    /// written here parse back.
    /// </summary>
    internal static string Text(double value) => value.ToString(CultureInfo.CurrentCulture);

    /// <summary>
    /// Accepts only finite numbers; range checks are left to the callers.
    /// </summary>
    internal static bool TryRead(TextBox box, out double value) =>
        double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) && double.IsFinite(value);
}
