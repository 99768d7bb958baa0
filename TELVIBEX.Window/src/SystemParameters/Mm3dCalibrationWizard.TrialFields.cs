/*
 * Builds the trial-mark editors for the calibration wizard's current stage, filling a main panel
 * (TrialFields) and an advanced panel (TrialAdvancedFields) from scratch on each call.
 * BuildTrialFields first normalizes _state.Trial.Pattern and SelectedOnly for the stage, laser
 * type and native-geometry mode. It then adds editors through AddText, AddValueChoice and
 * AddCheck, each bound to a property path on the wizard state, with changes reported through
 * InputChanged. Native trial drafts are captured before the panels are cleared and restored after
 * they are rebuilt, so that call order must be kept. Automation IDs come from the bound path with
 * dots turned into underscores.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;

namespace TELVIBEX.Window.SystemParameters;

public partial class Mm3dCalibrationWizard : System.Windows.Window
{
    private void BuildTrialFields()
    {
        // Drafts must be captured before the panels are cleared, because clearing discards the
        // editors that hold them.
        CaptureNativeTrialDrafts();
        TrialFields.Children.Clear();
        TrialAdvancedFields.Children.Clear();

        Mm3dWizardPattern[]? nativeZPatterns = null;
        // On stage 4 a pattern choice is offered before the height reference is measured, or
        // during the Focus substep. ZSteps is only added to the list once the reference is
        // measured, and a pattern outside the list falls back to Mm3dSample.
        if (_stage == 4 &&
            (!_state.HeightReferenceMeasured || _state.HeightSubstep == Mm3dWizardHeightSubstep.Focus))
        {
            nativeZPatterns = _state.HeightReferenceMeasured
                ? [Mm3dWizardPattern.Mm3dSample, Mm3dWizardPattern.Frame,
                    Mm3dWizardPattern.Circle, Mm3dWizardPattern.Line,
                    Mm3dWizardPattern.ZSteps]
                : [Mm3dWizardPattern.Mm3dSample, Mm3dWizardPattern.Frame,
                    Mm3dWizardPattern.Circle, Mm3dWizardPattern.Line];
            if (!nativeZPatterns.Contains(_state.Trial.Pattern))
                _state.Trial.Pattern = Mm3dWizardPattern.Mm3dSample;
        }
        else if (_stage == 4
            && _state.Trial.Pattern != Mm3dWizardPattern.Mm3dSample)
            _state.Trial.Pattern = Mm3dWizardPattern.Line;
        // Native factory geometry overrides the stage 4 choice above: the pattern is pinned to
        // Mm3dSample and no pattern selector is built later.
        if (_stage == 4 && _state.NativeFactoryGeometry)
        {
            _state.Trial.Pattern = Mm3dWizardPattern.Mm3dSample;
            nativeZPatterns = null;
        }

        var laserType = TrialLaserType;
        TrialSourceText.Text =
            laserType + " · " + (_state.Trial.CopiedPenNumber is null
                ? T("TrialNoPen")
                : string.Format(CultureInfo.CurrentCulture, T("TrialCopiedPen"), _state.Trial.CopiedPenNumber));
        ReloadTrialPenButton.Visibility = _captureTrialPen is null
            ? Visibility.Collapsed
            : Visibility.Visible;
        // CO2 and JpfbUv lasers get an unsupported warning and MOPA fiber gets a trigger-only
        // note. Every other type yields an empty string, which collapses the text block.
        TrialCapabilityText.Text = laserType is LaserPhysicalType.Co2 or LaserPhysicalType.JpfbUv
            ? T("TrialUnsupportedLaser")
            : laserType == LaserPhysicalType.FiberMopa ? T("TrialMopaTriggerOnly") : string.Empty;
        TrialCapabilityText.Visibility = string.IsNullOrEmpty(TrialCapabilityText.Text)
            ? Visibility.Collapsed : Visibility.Visible;

        if (_stage == 3)
        {
            // A default is set only when no scope is stored yet: AllUniform under native factory
            // geometry, otherwise Current.
            _state.Trial.PlaneScope ??= _state.NativeFactoryGeometry
                ? Mm3dPlaneTrialScope.AllUniform
                : Mm3dPlaneTrialScope.Current;
            // Native planes offer two scopes and non-native planes offer three. The Current label
            // switches wording when a sparse plane fit is in use.
            var scopes = NativePlane
                ? new[]
                {
                    new KeyValuePair<string, object>(
                        T("NativeAllPattern"), Mm3dPlaneTrialScope.AllUniform),
                    new KeyValuePair<string, object>(
                        T("NativeSelectedPattern"), Mm3dPlaneTrialScope.Current)
                }
                : new[]
                {
                    new KeyValuePair<string, object>(
                        T(_state.SparsePlaneFit ? "SparseCurrentPosition" : "PlaneTrialCurrent"),
                        Mm3dPlaneTrialScope.Current),
                    new KeyValuePair<string, object>(
                        T("PlaneTrialAllUniform"), Mm3dPlaneTrialScope.AllUniform),
                    new KeyValuePair<string, object>(
                        T("PlaneTrialAllRows"), Mm3dPlaneTrialScope.AllRows)
                };
            TrialFields.Children.Add(new TextBlock { Text = T("PlaneTrialScope"), Margin = new Thickness(0, 0, 0, 4) });
            var scope = new ComboBox { ItemsSource = scopes, DisplayMemberPath = nameof(KeyValuePair<string, object>.Key), SelectedValuePath = nameof(KeyValuePair<string, object>.Value), Margin = new Thickness(0, 0, 0, 9) };
            AutomationProperties.SetAutomationId(scope, "CalibrationInput_Trial_PlaneScope");
            // The combo shows each pair's Key and writes its Value (a Mm3dPlaneTrialScope) to
            // Trial.PlaneScope.
            scope.SetBinding(Selector.SelectedValueProperty, InputBinding("Trial.PlaneScope"));
            scope.SelectionChanged += (_, _) => InputChanged(null, "Trial.PlaneScope");
            TrialFields.Children.Add(scope);
            // The uniform S editor and its help tip appear only for non-native planes in the
            // AllUniform scope.
            if (!NativePlane && PlaneTrialScope == Mm3dPlaneTrialScope.AllUniform)
            {
                AddText(TrialFields, "PlaneUniformS", "Trial.PlaneUniformS", null, true);
                TrialFields.Children.Add(new Mm3dCalibrationHelpTip
                {
                    Text = T("PlaneUniformDoesNotMeasure"),
                    Margin = new Thickness(0, 0, 0, 8)
                });
            }
        }
        if (_stage == 1)
            TrialSourceText.Text += "\n\n" + T("NativeRangePattern");
        // Shows the ring count and calibration span in the proportional-pattern note, but only for
        // grid-method stage 2.
        if (_stage == 2 && _state.Method == Mm3dWizardMethod.Grid)
        {
            TrialSourceText.Text += "\n\n" +
                string.Format(CultureInfo.CurrentCulture, T("NativeProportionalPattern"),
                    _state.RingCount, _state.CalibrationSpanMm);
        }

        AddText(TrialFields, "Power", "Trial.PowerPercent", null, true);
        AddValueChoice(TrialFields, "TrialSpeedMode", "Trial.SpeedMode",
            [new KeyValuePair<string, object>(T("TrialNormalMode"), Mm3dWizardSpeedMode.Normal),
             new KeyValuePair<string, object>(T("TrialSprayMode"), Mm3dWizardSpeedMode.Spray)], null);
        // Spray mode replaces the mark-speed field with spray step and delay fields. The two are
        // never shown together.
        if (_state.Trial.SpeedMode == Mm3dWizardSpeedMode.Spray)
        {
            AddText(TrialFields, "TrialSprayStep", "Trial.SprayStepMm", null, true);
            AddText(TrialFields, "TrialSprayDelay", "Trial.SprayDelayMilliseconds", null, true);
        }
        else
        {
            AddText(TrialFields, "Speed", "Trial.MarkSpeedMmPerSecond", null, true);
        }
        AddText(TrialFields, "Frequency", "Trial.FrequencyKhz", null, true);
        // The continuous-wave option exists only for CO2 and UV lasers.
        if (laserType is LaserPhysicalType.Co2 or LaserPhysicalType.Uv)
            AddCheck(TrialFields, "TrialCw", "Trial.ContinuousWave", null, true);

        AddUvEnergyMode(TrialFields);
        // Keep pulse-width editing available so "copy" never refuses, but disable it
        // unless the trial settings select explicit width mode.
        var pulseWidth = new TextBox();
        AutomationProperties.SetAutomationId(
            pulseWidth, "CalibrationInput_Trial_PulseWidthUs");
        // The state stores nanoseconds (Trial.PulseWidthNs) while the box shows microseconds, so
        // MicrosecondsConverter sits between the two.
        var pulseWidthBinding = InputBinding("Trial.PulseWidthNs");
        pulseWidthBinding.Converter = new MicrosecondsConverter();
        // Fiber and MOPA lasers get the PRR microseconds rule. All other lasers are validated as
        // whole microseconds.
        pulseWidthBinding.ValidationRules.Add(
            laserType is LaserPhysicalType.Fiber or LaserPhysicalType.FiberMopa
                ? new FiberPrrMicrosecondsRule()
                : new WholeMicrosecondsRule());
        pulseWidth.SetBinding(TextBox.TextProperty, pulseWidthBinding);
        // The editor is kept in _uvPulseEditor so it can be reached after this method returns.
        _uvPulseEditor = pulseWidth;
        pulseWidth.TextChanged += (_, _) => InvalidateTrial();
        pulseWidth.IsEnabled = _state.Trial.UsesPulseWidth(laserType);
        // Only plain Fiber lasers put the editor in the advanced panel. Fiber and MOPA label it as
        // PRR width, and other lasers label it as pulse width.
        AddField(laserType == LaserPhysicalType.Fiber ? TrialAdvancedFields : TrialFields,
            T(laserType is LaserPhysicalType.Fiber or LaserPhysicalType.FiberMopa
                ? "TrialPrrWidth" : "PulseWidthUs"),
            pulseWidth, true);

        // Selected-only printing is allowed for grid-method stage 2 and for stage 5.
        var showsStandardPattern = _stage == 2 && _state.Method == Mm3dWizardMethod.Grid;
        var allowsSelectedOnly = showsStandardPattern || _stage == 5;
        // On stage 3, SelectedOnly is derived from the scope rather than edited: true exactly when
        // the scope is Current. Stages that do not allow it are forced to false.
        if (_stage == 3) _state.Trial.SelectedOnly =
            PlaneTrialScope == Mm3dPlaneTrialScope.Current;
        else if (!allowsSelectedOnly) _state.Trial.SelectedOnly = false;
        // Names the focus sample only when a measurement row is actually selected in the plane
        // grid.
        if (_stage == 3 && PlaneTrialScope == Mm3dPlaneTrialScope.Current &&
            PlaneGrid.SelectedItem is Mm3dWizardMeasurementRow row)
            TrialFields.Children.Add(new TextBlock
            {
                Text = string.Format(CultureInfo.CurrentCulture, T("CurrentFocusSample"),
                    row.Id, row.TargetX), TextWrapping = TextWrapping.Wrap
            });
        if (showsStandardPattern && _state.NativeFactoryGeometry)
        {
            // The native XY pattern has no circle, point or numbered variant.  Do not
            // expose advanced XY geometry (feature/fill/number/point controls).
            if (_state.Trial.Pattern is not
                (Mm3dWizardPattern.Frame or Mm3dWizardPattern.Line or Mm3dWizardPattern.Cross
                    or Mm3dWizardPattern.ZSteps))
                _state.Trial.Pattern = Mm3dWizardPattern.Line;
            // Native grids expose their geometry through a separate options dialog rather than
            // inline fields.
            var native = new Button
            {
                Content = T("NativeGridOptions"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, 8, 0, 8)
            };
            AutomationProperties.SetAutomationId(native, "NativeGridOptions");
            native.Click += (_, _) => OpenNativeGridOptions();
            TrialFields.Children.Add(native);
        }
        else if (showsStandardPattern)
        {
            // A stale saved mode is normalized to the cross pattern.
            var gridPatterns = new[]
            {
                Mm3dWizardPattern.Frame, Mm3dWizardPattern.Line, Mm3dWizardPattern.Point,
                Mm3dWizardPattern.Cross, Mm3dWizardPattern.Numbered, Mm3dWizardPattern.ZSteps
            };
            // An empty or stage-4 pattern such as Mm3dSample is not in the list, so it falls back
            // to Cross here.
            if (!gridPatterns.Contains(_state.Trial.Pattern))
                _state.Trial.Pattern = Mm3dWizardPattern.Cross;
            AddValueChoice(TrialFields, "Pattern", "Trial.Pattern", gridPatterns
                .Select(p => new KeyValuePair<string, object>(T(p.ToString()), p)).ToArray(), null);
            AddCheck(TrialAdvancedFields, "ShowPointNumbers", "Trial.ShowPointNumbers", null, true);
            AddText(TrialAdvancedFields, "FeatureSize", "Trial.FeatureSizeMm", null, true);
            if (_state.Trial.Pattern == Mm3dWizardPattern.Point)
                AddText(TrialAdvancedFields, "FillSpacing", "Trial.FillSpacingMm", null, true);
            if (_state.Trial.Pattern == Mm3dWizardPattern.ZSteps)
            {
                // FocusSearchStepMm has no Trial. prefix, so AddText does not give it the
                // commit-on-focus-loss handling that the other trial fields get.
                AddText(TrialFields, "FocusStep", "FocusSearchStepMm", null, true);
                AddText(TrialFields, "FocusHalfCount", "Trial.FocusHalfCount", null, true);
                // Grid Z line spacing and height are native-only additions to the ZSteps pattern.
                if (_state.NativeFactoryGeometry)
                {
                    AddText(TrialFields, "NativeGridLineSpacing", "Trial.GridZLineSpacingMm", null, true);
                    AddText(TrialFields, "NativeGridLineHeight", "Trial.GridZLineHeightMm", null, true);
                }
                TrialAdvancedFields.Children.Add(new Mm3dCalibrationHelpTip
                {
                    Text = T("GridFocusStepsHint")
                });
            }
        }
        else if (_stage >= 3)
        {
            // For stage 3 and later outside the grid pattern, feature size is shown except for the
            // stage 4 Mm3dSample pattern.
            if (_stage != 4 || _state.Trial.Pattern != Mm3dWizardPattern.Mm3dSample)
                AddText(TrialAdvancedFields, "FeatureSize", "Trial.FeatureSizeMm", null, true);
        }
        if (showsStandardPattern && _state.NativeFactoryGeometry)
        {
            // Ordinary Line is continuous, so "selected only" cannot affect it;
            // the choice stays disabled for that pattern.
            if (_state.Trial.Pattern == Mm3dWizardPattern.Line)
                _state.Trial.SelectedOnly = false;
            // Native grids edit SelectedOnly as an all/selected choice. AddValueChoice disables
            // this combo when the pattern is Line, matching the false value forced just above.
            AddValueChoice(TrialFields, "PlaneTrialScope", "Trial.SelectedOnly",
                [new KeyValuePair<string, object>(T("NativeAllPattern"), false),
                 new KeyValuePair<string, object>(T("NativeSelectedPattern"), true)], null);
            // Runs after the choice is built so the grid selection reflects the SelectedOnly value
            // normalized above.
            SyncNativeGridSelection();
        }
        else if (allowsSelectedOnly) AddCheck(TrialFields, "SelectedOnly", "Trial.SelectedOnly", null, true);
        // Not null only for the stage 4 pattern-choice case decided at the top. Native factory
        // geometry has already cleared it.
        if (nativeZPatterns is not null)
        {
            AddValueChoice(TrialFields, "Pattern", "Trial.Pattern",
                nativeZPatterns.Select(p => new KeyValuePair<string, object>(T(p.ToString()), p)).ToArray(), null);
            if (_state.Trial.Pattern == Mm3dWizardPattern.ZSteps)
            {
                AddText(TrialAdvancedFields, "FocusStep", "FocusSearchStepMm", null, true);
                AddText(TrialAdvancedFields, "FocusHalfRange", "FocusSearchHalfRangeMm", null, true);
            }
        }
        AddText(TrialAdvancedFields, "JumpSpeed", "Trial.JumpSpeedMmPerSecond", null, true);
        if (_state.NativeFactoryGeometry)
        {
            AddText(TrialAdvancedFields, "TrialHomeX", "Trial.NativeHomeXmm", null, true);
            AddText(TrialAdvancedFields, "TrialHomeY", "Trial.NativeHomeYmm", null, true);
            AddText(TrialAdvancedFields, "TrialHomeZ", "Trial.NativeHomeZmm", null, true);
            AddCheck(TrialAdvancedFields, "TrialZeroJumpBypass", "Trial.NativeZeroJumpBypass", null, true);
        }
        // The same RepeatCount value is labelled as a curve repeat in spray mode.
        AddText(TrialAdvancedFields,
            _state.Trial.SpeedMode == Mm3dWizardSpeedMode.Spray ? "TrialCurveRepeat" : "Repeat",
            "Trial.RepeatCount", null, true);
        if (_state.Trial.SpeedMode == Mm3dWizardSpeedMode.Spray)
        {
            AddText(TrialAdvancedFields, "TrialSprayPulseCount", "Trial.SprayPulseCount", null, true);
            AddText(TrialAdvancedFields, "TrialSprayInterval", "Trial.SprayIntervalMilliseconds", null, true);
        }
        // Laser timing delays are editable only when the trial was copied from a pen.
        if (_state.Trial.CopiedPenNumber.HasValue)
        {
            AddText(TrialAdvancedFields, "TrialOnDelay", "Trial.LaserOnDelayUs", null, true);
            AddText(TrialAdvancedFields, "TrialOffDelay", "Trial.LaserOffDelayUs", null, true);
            AddText(TrialAdvancedFields, "TrialJumpDelay", "Trial.JumpDelayUs", null, true);
            AddText(TrialAdvancedFields, "TrialPolygonDelay", "Trial.PolygonDelayUs", null, true);
            AddText(TrialAdvancedFields, "TrialEndWait", "Trial.EndWaitUs", null, true);
        }
        if (_stage == 5) AddText(TrialAdvancedFields, "TestZ", "Trial.TestZMm", null, true);

        if (_state.Trial.SpeedMode == Mm3dWizardSpeedMode.Spray)
        {
            // The corner dialog edits a copy of several trial values, including the native home
            // position and zero-jump bypass, which also have their own fields above.
            var corners = new Button
            {
                Content = "喷点拐角...", Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(0, 10, 0, 0)
            };
            AutomationProperties.SetAutomationId(corners, "NativeSprayCorners");
            corners.Click += (_, _) =>
            {
                // Falls back to the wizard itself as owner when the button is not yet hosted in a
                // window.
                var owner = System.Windows.Window.GetWindow(corners) ?? this;
                var dialog = new Mm3dSprayCornerDialog(_state.Trial, null) { Owner = owner };
                // Cancelling the dialog leaves all trial values untouched.
                if (dialog.ShowDialog() != true) return;
                _state.Trial.SprayCornerTable = dialog.Result.SprayCornerTable;
                _state.Trial.SprayForceCornerReset = dialog.Result.SprayForceCornerReset;
                _state.Trial.SpraySuppressCornerReset = dialog.Result.SpraySuppressCornerReset;
                _state.Trial.SprayPulseCount = dialog.Result.SprayPulseCount;
                _state.Trial.SprayIntervalMilliseconds = dialog.Result.SprayIntervalMilliseconds;
                _state.Trial.NativeHomeXmm = dialog.Result.NativeHomeXmm;
                _state.Trial.NativeHomeYmm = dialog.Result.NativeHomeYmm;
                _state.Trial.NativeHomeZmm = dialog.Result.NativeHomeZmm;
                _state.Trial.NativeZeroJumpBypass = dialog.Result.NativeZeroJumpBypass;
                // One change notification covers the whole batch of values copied from the dialog
                // result.
                InputChanged(null, "Trial.SprayCornerTable");
            };
            TrialAdvancedFields.Children.Add(corners);
        }
        // Restoring happens after all editors exist so the drafts land in the new controls, and
        // the UV energy mode is refreshed last against the final editors.
        RestoreNativeTrialDrafts();
        RefreshUvEnergyMode();
    }

    /// <summary>
    /// Builds a combo over label/value pairs. The combo displays each Key and binds each Value to
    /// the state path, and it is always added non-compact.
    /// </summary>
    private void AddValueChoice(Panel panel, string label, string path,
        KeyValuePair<string, object>[] values, Mm3dWizardStage? stage)
    {
        var combo = new ComboBox { ItemsSource = values, DisplayMemberPath = nameof(KeyValuePair<string, object>.Key), SelectedValuePath = nameof(KeyValuePair<string, object>.Value) };
        // Line is continuous under native XY, so the selected-only choice cannot affect it and is
        // greyed out.
        if (path == "Trial.SelectedOnly" && NativeXy && _state.Trial.Pattern == Mm3dWizardPattern.Line)
            combo.IsEnabled = false;
        // For example, "Trial.Pattern" becomes the automation ID "CalibrationInput_Trial_Pattern".
        AutomationProperties.SetAutomationId(
            combo, "CalibrationInput_" + path.Replace('.', '_'));
        combo.SetBinding(Selector.SelectedValueProperty, InputBinding(path));
        combo.SelectionChanged += (_, _) => InputChanged(stage, path);
        // Only the K, RingCount and GridSize choices get the shared K help text.
        AddField(panel, T(label), combo, false,
            label is "K" or "RingCount" or "GridSize" ? T("KHelp") : null);
    }

    private void AddText(Panel panel, string label, string path, Mm3dWizardStage? stage = null, bool compact = false, object? source = null, bool readOnly = false)
    {
        var box = new TextBox { IsReadOnly = readOnly };
        // Under native geometry with a locked range, the measured short side is shown but cannot
        // be edited.
        if (path == nameof(Mm3dCalibrationWizardState.CenterLineMeasuredShortMm) &&
            _state.NativeFactoryGeometry && _state.NativeRangeLocked)
            box.IsEnabled = false;
        AutomationProperties.SetAutomationId(
            box, "CalibrationInput_" + path.Replace('.', '_'));
        var binding = InputBinding(path, source);
        // The binding is made Explicit and never updated, so it only displays. The span appears
        // while the measured value is null, and the TextChanged handler below writes the state
        // itself.
        if (path == nameof(Mm3dCalibrationWizardState.CenterLineMeasuredShortMm) &&
            _state.NativeFactoryGeometry)
        {
            // Keep the measured value unset until a physical reading exists.
            // The actual short side remains visible as continuity context.
            binding.TargetNullValue = _state.CalibrationSpanMm.ToString("G", CultureInfo.CurrentCulture);
            binding.UpdateSourceTrigger = UpdateSourceTrigger.Explicit;
        }
        // Every Trial.-prefixed path defers writing to the source until focus is lost, so partly
        // typed numbers are not committed on each keystroke.
        if (path.StartsWith("Trial.", StringComparison.Ordinal))
        {
            // Trial edits reach the source only when the field loses focus.
            binding.UpdateSourceTrigger = UpdateSourceTrigger.Explicit;
            box.LostKeyboardFocus += (_, _) =>
            {
                box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                // PlaneUniformS also reports a change on focus loss. Its TextChanged notification
                // fires before the explicit update has written the new value.
                if (path == "Trial.PlaneUniformS") InputChanged(null, path);
            };
            // MM3D editors select their content when focused. A user can then
            // type a replacement directly instead of appending to the default.
            box.GotKeyboardFocus += (_, _) => box.SelectAll();
            // A first click on an unfocused box is swallowed so that placing the caret does not
            // undo the select-all. Later clicks behave normally.
            box.PreviewMouseLeftButtonDown += (_, e) =>
            {
                if (box.IsKeyboardFocusWithin) return;
                e.Handled = true;
                box.Focus();
                box.SelectAll();
            };
        }
        box.SetBinding(TextBox.TextProperty, binding);
        if (path == nameof(Mm3dCalibrationWizardState.CenterLineMeasuredShortMm) &&
            _state.NativeFactoryGeometry)
        {
            // Parsing uses the binding's converter culture and accepts thousands separators. Blank
            // text clears the value to null, while unparsable or non-finite text keeps the
            // previous value but still reports a change.
            box.TextChanged += (_, _) =>
            {
                // Skipped while _loading is set, so programmatic loads do not write back into the
                // state.
                if (_loading) return;
                if (string.IsNullOrWhiteSpace(box.Text))
                    _state.CenterLineMeasuredShortMm = null;
                else if (double.TryParse(box.Text, NumberStyles.Float | NumberStyles.AllowThousands,
                             binding.ConverterCulture, out var value) &&
                         double.IsFinite(value))
                    _state.CenterLineMeasuredShortMm = value;
                InputChanged(stage, path);
            };
        }
        else if (source is not Mm3dWizardMeasurementRow)
            box.TextChanged += (_, _) => InputChanged(stage, path);
        AddField(panel, T(label), box, compact);
    }

    /// <summary>
    /// Unlike the other helpers, this binds the combo's selected index to the state path directly
    /// through EnumIndexConverter. It binds two-way, with updates on every selection change, and
    /// the items are translated keys in enum order.
    /// </summary>
    private void AddChoice(Panel panel, string label, string path, string[] keys, Mm3dWizardStage? stage, bool compact = false)
    {
        var combo = new ComboBox { ItemsSource = keys.Select(T).ToArray() };
        AutomationProperties.SetAutomationId(
            combo, "CalibrationInput_" + path.Replace('.', '_'));
        combo.SetBinding(Selector.SelectedIndexProperty, new Binding(path)
        {
            Source = _state,
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
            Converter = new EnumIndexConverter()
        });
        combo.SelectionChanged += (_, _) => InputChanged(stage, path);
        AddField(panel, T(label), combo, compact);
    }
}
