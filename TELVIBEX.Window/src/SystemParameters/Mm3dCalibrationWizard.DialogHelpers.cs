using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Automation;
using System.Globalization;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using TELVIBEX.Core;
using TELVIBEX.Common;
using TELVIBEX.Core.Laser.Calibration;
using TELVIBEX.Core.ExtensionAxis;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Laser.Protocol;

namespace TELVIBEX.Window.SystemParameters;

public partial class Mm3dCalibrationWizard : System.Windows.Window
{
#if false // repeat of the focus settings apply in CreateNativeFocusAdvanced (Mm3dCalibrationWizard.NativeFocusAdvanced.cs)
    private sealed partial class NativeFocusAdvancedDialog
    {
        internal void ApplyFocusSettings(bool height)
        {
            var values = new Mm3dFocusConfigValues(
                InputInt("SMin"),
                InputInt("SMax"),
                InputDouble("ZMin"),
                InputDouble("ZMax"),
                InputDouble("XZFactor"),
                InputDouble("YZFactor"),
                InputInt("NaturePosition"),
                InputDouble("WorkingDistance"))
            {
                FocusJumpSpeedMmPerSecond = OptionalInputDouble(
                    "FocusJumpSpeedMmPerSecond"),
                FocusJumpDelayMilliseconds = OptionalInputDouble(
                    "FocusJumpDelayMilliseconds")
            };
            owner._backend.ApplyNativeFocusSettings(values, owner._state);
            // This is set before BuildFields and UpdateView so the rebuilt view already sees it.
            openHeight = height;
            owner.BuildFields();
            owner.UpdateView();
            // DialogResult can only be set while the window is shown; setting it also closes the
            // window. Otherwise the window is closed directly.
            if (dialog.IsVisible) dialog.DialogResult = true;
            else dialog.Close();
        }
    }
#endif

    private sealed class FactorCalculation
    {
        public double? result;
        public List<TextBox> inputs;
        public TextBox output;
        public Button x;
        public Button y;
        public TextBlock error;
        public Action<double> setX;
        public Action<double> setY;

        public FactorCalculation()
        {
        }

        internal void Calculate(object sender, RoutedEventArgs args)
        {
            try
            {
                result = Mm3dCalibrationWizard.CalculateNativeFactor(
                    Mm3dCalibrationWizard.NativeNumber(inputs[0].Text),
                    Mm3dCalibrationWizard.NativeNumber(inputs[1].Text),
                    Mm3dCalibrationWizard.NativeNumber(inputs[2].Text));
                // F6 affects only the displayed text; result keeps full precision. For example,
                // 1.23456789 shows as 1.234568.
                output.Text = result.Value.ToString(
                    "F6", CultureInfo.CurrentCulture);
                x.IsEnabled = y.IsEnabled = true;
                error.Text = "";
                error.Visibility = Visibility.Collapsed;
            }
            catch (Exception e)
            {
                // On any parse or calculation failure the previous result is dropped and both
                // apply buttons are disabled, so a stale factor can't be applied.
                result = null;
                output.Clear();
                x.IsEnabled = y.IsEnabled = false;
                error.Text = Mm3dCalibrationErrorText.Format(e);
                error.Visibility = Visibility.Visible;
            }
        }

        internal void ApplyX(object sender, RoutedEventArgs args)
        {
            // A result is applied once: afterwards both buttons stay disabled until Calculate runs
            // again, so one value can't go to both axes by accident.
            if (result is { } value) setX(value);
            result = null;
            x.IsEnabled = y.IsEnabled = false;
        }

        internal void ApplyY(object sender, RoutedEventArgs args)
        {
            if (result is { } value) setY(value);
            result = null;
            x.IsEnabled = y.IsEnabled = false;
        }
    }

    private sealed class TrialSettings
    {
        public StackPanel panel;
        public Dictionary<TextBox, FrameworkElement> inputRows;
        public TextBox diameter;
        public ComboBox pattern;
        public TextBox fill;
        public TextBox half;
        public TextBox step;
        public TextBox spacing;
        public TextBox height;
        public System.Windows.Window dialog;
        public Mm3dWizardPattern[] kinds;
        public Mm3dCalibrationWizard owner;
        public ComboBox density;
        public int[] sizes;
        public RadioButton polynomial;
        public RadioButton linear;
        public RadioButton spline;
        public CheckBox text;
        public TextBlock error;

        public TrialSettings()
        {
        }

        internal GroupBox AddGroup(
            string caption,
            string id,
            UIElement content)
        {
            var box = new GroupBox
            {
                Header = caption,
                Content = content,
                Padding = new Thickness(10, 5, 10, 8),
                Margin = new Thickness(0, 0, 0, 8),
                BorderBrush = Brushes.Gray,
                Style = new Style(typeof(GroupBox))
            };
            AutomationProperties.SetAutomationId(box, id);
            panel.Children.Add(box);
            return box;
        }

        internal TextBox AddNumberRow(
            Panel host,
            string caption,
            string unit,
            string id,
            double value)
        {
            var grid = new Grid
            {
                Height = 34,
                Margin = new Thickness(0, 2, 0, 2)
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
            grid.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(90) });
            grid.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(36) });
            grid.Children.Add(new TextBlock
            {
                Text = caption,
                VerticalAlignment = VerticalAlignment.Center
            });
            var input = Mm3dCalibrationWizard.NativeFocusTextBox(
                value.ToString(
                    "G",
                    CultureInfo.CurrentCulture));
            input.Height = 32;
            Grid.SetColumn(input, 1);
            AutomationProperties.SetAutomationId(input, id);
            AutomationProperties.SetName(
                input,
                caption + " " + unit);
            var suffix = new TextBlock
            {
                Text = unit,
                Margin = new Thickness(5, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetAutomationId(
                suffix,
                id + "Unit");
            Grid.SetColumn(suffix, 2);
            grid.Children.Add(input);
            grid.Children.Add(suffix);
            host.Children.Add(grid);
            // The whole row is registered so UpdateEnabledRows can enable or disable caption, box
            // and unit together. A text box added twice throws here.
            inputRows.Add(input, grid);
            return input;
        }

        /// <summary>
        /// Index 1 or 2 enables the diameter row, only 1 enables fill, and only 3 enables the four
        /// grid rows. This mapping has to follow the item order of the pattern combo.
        /// </summary>
        internal void UpdateEnabledRows()
        {
            var row = inputRows[diameter];
            var i = pattern.SelectedIndex;
            row.IsEnabled = i == 1 || i == 2;
            inputRows[fill].IsEnabled = pattern.SelectedIndex == 1;
            foreach (var box in
                     new[] { half, step, spacing, height })
                inputRows[box].IsEnabled = pattern.SelectedIndex == 3;
        }

        internal void PatternChanged(
            object sender,
            SelectionChangedEventArgs args)
        {
            UpdateEnabledRows();
        }

        internal void Cancel(object sender, RoutedEventArgs args) => dialog.Close();

        internal void Apply(object sender, RoutedEventArgs args)
        {
            try
            {
                // The combo items must line up one-to-one with kinds, because the selected index
                // picks the pattern directly. With no selection the index is -1, the lookup
                // throws, and the catch below reports it before any state is touched.
                var kind = kinds[pattern.SelectedIndex];
                // A disabled row keeps the stored value, so a pattern that doesn't use a field
                // never overwrites it with stale text.
                var size = diameter.IsEnabled
                    ? Mm3dCalibrationWizard.NativeNumber(diameter.Text)
                    : owner._state.Trial.FeatureSizeMm;
                var fillSpacing = fill.IsEnabled
                    ? Mm3dCalibrationWizard.NativeNumber(fill.Text)
                    : owner._state.Trial.FillSpacingMm;
                var halfCount = half.IsEnabled
                    ? ParseHalfCount()
                    : owner._state.Trial.FocusHalfCount;
                // A grid line spacing or height never set before falls back to 0.1 mm and 5 mm
                // here.
                var lineSpacing = spacing.IsEnabled
                    ? Mm3dCalibrationWizard.NativeNumber(spacing.Text)
                    : owner._state.Trial.GridZLineSpacingMm ?? 0.1;
                var step = this.step.IsEnabled
                    ? Mm3dCalibrationWizard.NativeNumber(this.step.Text)
                    : owner._state.FocusSearchStepMm;
                var legHeight = height.IsEnabled
                    ? Mm3dCalibrationWizard.NativeNumber(height.Text)
                    : owner._state.Trial.GridZLineHeightMm ?? 5;
                if (density.SelectedIndex < 0)
                    throw new InvalidOperationException(
                        T("ValidationError"));
                var size2 = sizes[density.SelectedIndex];
                // This is compared before GridSize is overwritten at the assignment below.
                // interpolationChanged is likewise taken before Interpolation is replaced.
                var sizeChanged = size2 != owner._state.GridSize;
                // If none of the three buttons is checked, this throws instead of falling back to
                // an interpolation.
                var interpolation = polynomial.IsChecked == true
                    ? Mm3dWizardInterpolation.Polynomial
                    : linear.IsChecked == true
                        ? Mm3dWizardInterpolation.BiLinear
                        : spline.IsChecked == true
                            ? Mm3dWizardInterpolation.BiSpline
                            : throw new InvalidOperationException(
                                T("ValidationError"));
                // Every value is parsed and checked above this line, before the first write. A bad
                // entry therefore leaves the stored trial settings and grid size unchanged.
                owner._state.Trial.Pattern = kind;
                owner._state.Trial.ShowPointNumbers =
                    text.IsChecked == true;
                owner._state.Trial.FeatureSizeMm = size;
                owner._state.Trial.FillSpacingMm = fillSpacing;
                owner._state.Trial.FocusHalfCount = halfCount;
                owner._state.Trial.GridZLineSpacingMm = lineSpacing;
                owner._state.Trial.GridZLineHeightMm = legHeight;
                owner._state.FocusSearchStepMm = step;
                var interpolationChanged =
                    owner._state.Interpolation != interpolation;
                owner._state.Interpolation = interpolation;
                owner._state.GridSize = size2;
                // Stages are invalidated from Xy before rows are regenerated. Rows are only
                // rebuilt when the grid size changed; an interpolation change alone only
                // invalidates.
                if (sizeChanged || interpolationChanged)
                    owner._backend.InvalidateFrom(
                        Mm3dWizardStage.Xy,
                        owner._state);
                if (sizeChanged)
                    owner._backend.GenerateRows(
                        Mm3dWizardStage.Xy,
                        owner._state);
                owner.InvalidateTrial();
                owner.RefreshAllSessionFields();
                dialog.Close();
            }
            catch (Exception e)
            {
                error.Text = Mm3dCalibrationErrorText.Format(e);
                error.Visibility = Visibility.Visible;
            }
        }

        internal int ParseHalfCount()
        {
            // Accepts only finite whole numbers from 0 to int.MaxValue, so the cast below can't
            // overflow. For example, "3.0" gives 3, while "2.5" or "-1" throw.
            if (!double.TryParse(
                    half.Text,
                    NumberStyles.Float,
                    CultureInfo.CurrentCulture,
                    out var d) ||
                !double.IsFinite(d) || d < 0 ||
                d > int.MaxValue || d != Math.Truncate(d))
                throw new InvalidOperationException(
                    T("ValidationError"));
            return (int)d;
        }
    }

    private sealed class AutoMarkSettings
    {
        public TextBox delay;
        public CheckBox limited;
        public CheckBox enabled;
        public TextBox count;
        public Mm3dAutoMarkOptions original;
        public Mm3dCalibrationWizard owner;
        public System.Windows.Window dialog;
        public TextBlock error;

        public AutoMarkSettings()
        {
        }

        internal void UpdateEnabled()
        {
            // The count also needs limiting checked, so it stays disabled whenever either box is
            // unchecked.
            limited.IsEnabled = delay.IsEnabled = enabled.IsChecked == true;
            count.IsEnabled =
                enabled.IsChecked == true && limited.IsChecked == true;
        }

        internal void EnabledChecked(object sender, RoutedEventArgs args) => UpdateEnabled();
        internal void EnabledUnchecked(object sender, RoutedEventArgs args) => UpdateEnabled();
        internal void LimitedChecked(object sender, RoutedEventArgs args) => UpdateEnabled();
        internal void LimitedUnchecked(object sender, RoutedEventArgs args) => UpdateEnabled();

        internal void Apply(object sender, RoutedEventArgs args)
        {
            try
            {
                var newEnabled = enabled.IsChecked == true;
                var newLimited = limited.IsChecked == true;
                // When auto marking is off, the delay text is ignored and the original delay is
                // kept.
                var newDelay = newEnabled
                    ? Mm3dCalibrationWizard.NativeNumber(delay.Text)
                    : original.DelaySeconds;
                var newCount = original.Count;
                // The count is only parsed when marking is both enabled and limited; zero is
                // accepted. TryParse overwrites newCount even when it fails, but the throw means
                // that value is never used.
                if (newEnabled && newLimited &&
                    (!int.TryParse(
                        count.Text,
                        NumberStyles.Integer,
                        CultureInfo.CurrentCulture,
                        out newCount) || newCount < 0))
                    throw new InvalidOperationException(
                        "雕刻次数须为非负整数。");
                owner.ApplyNativeAutoMarkOptions(
                    new Mm3dAutoMarkOptions(
                        newEnabled,
                        newDelay,
                        newLimited,
                        newCount),
                    true);
                if (dialog.IsVisible) dialog.DialogResult = true;
                else dialog.Close();
            }
            catch (Exception e)
            {
                error.Text = Mm3dCalibrationErrorText.Format(e);
            }
        }

        internal void Cancel(object sender, RoutedEventArgs args) => dialog.Close();
    }

    private sealed class HeightStartOptions
    {
        public Mm3dCalibrationWizard owner;
        public CheckBox automatic;
        public ComboBox combo;
        public bool large;
        public TextBox start;
        public int customIndex;
        public Action applyChoice;

        public HeightStartOptions()
        {
        }

        internal void AutomaticChanged(object sender, RoutedEventArgs args)
            => owner.Run(ApplyAutomatic, false);

        internal void ApplyAutomatic()
        {
            owner._state.NativeAutomaticZ = automatic.IsChecked == true;
            // Any change to the start options clears the acknowledgement, so the start height has
            // to be confirmed again.
            owner._state.NativeHeightStartAcknowledged = false;
            owner._backend.UpdateNativeHeightStartOptions(
                owner._state,
                false);
            owner.InvalidateTrial();
        }

        internal void StartPositionChanged(string v)
        {
            // Text that doesn't parse leaves the last valid Z in the state. The raw text is still
            // kept in the draft so the operator's typing is not lost.
            if (Mm3dCalibrationWizard.NativeTryNumber(v) is { } value)
            {
                owner._state.NativeHeightStartZ = value;
            }

            owner._nativeStartPositionDraft =
                new(owner._state, owner._state.NativeHeightStartZ, v);
            owner.InvalidateTrial();
        }

        internal void ChoiceChanged(
            object sender,
            SelectionChangedEventArgs args)
        {
            // Selection changes raised while the view is being rendered are ignored, so filling
            // the combo doesn't write back to the state.
            if (owner._nativeRendering) return;
            owner.Run(applyChoice ??= ApplyChoice, false);
        }

        internal void ApplyChoice()
        {
            owner._state.NativeHeightStartChoice = combo.SelectedIndex;
            // Index 0 starts at 0, 1 at ZMin and 2 at ZMax unless large is set. Any other index,
            // including 2 when large is set, keeps the current Z.
            owner._state.NativeHeightStartZ = combo.SelectedIndex switch
            {
                0 => 0d,
                1 => owner._state.ZMinMm,
                2 when !large => owner._state.ZMaxMm,
                _ => owner._state.NativeHeightStartZ
            };
            start.IsEnabled =
                combo.SelectedIndex == customIndex;
            // The start text is rounded to three decimals for display, e.g. 1.23456 shows as
            // 1.235. The state keeps the full value.
            start.Text =
                owner._state.NativeHeightStartZ.ToString(
                    "0.###",
                    CultureInfo.CurrentCulture);
            owner._backend.UpdateNativeHeightStartOptions(
                owner._state,
                true);
        }

        internal void DescentChanged(string v)
        {
            if (Mm3dCalibrationWizard.NativeTryNumber(v) is { } value)
            {
                owner._state.ZStepMm = value;
            }

            owner._nativeDescentDraft =
                new(owner._state, owner._state.ZStepMm, v);
            owner.InvalidateTrial();
        }

        internal void ResetHeightReference()
        {
            owner._state.HeightReferenceMeasured = false;
            // The probe kind follows the height mode, and the measured distance is cleared, so a
            // new measurement is required.
            owner._state.HeightReferenceProbe =
                owner._state.HeightMode ==
                    Mm3dWizardHeightMode.CustomNatural
                    ? Mm3dWizardHeightReferenceProbe.Nature
                    : Mm3dWizardHeightReferenceProbe.Minimum;
            owner._state.HeightReferenceDistanceMm = null;
            owner.UpdateView();
        }
    }

    private sealed class ScaleOptions
    {
        public CheckBox same;
        public (Grid, StackPanel, StackPanel) positive;
        public Mm3dCalibrationWizard owner;

        public ScaleOptions()
        {
        }

        internal void SameScaleChanged(object sender, RoutedEventArgs args)
        {
            owner._nativeSameScale = same.IsChecked == true;
            // With one shared scale the positive-side inputs are disabled, because only one set of
            // values is edited.
            positive.Item1.IsEnabled = !owner._nativeSameScale;
            owner.NativeDraftChanged();
        }
    }

    private sealed partial class NativeAxisPanel
    {
        public StackPanel fields;
        public ComboBox preset;
        public Mm3dCalibrationZControlSession control;
        public TextBlock presetValue;
        public Button go;
        public TextBlock position;
        public TextBlock program;
        public TextBlock signals;
        public TextBlock error;
        public Mm3dCalibrationWizard owner;
        public TextBox speed;
        public TextBox target;
        public TextBox step;
        public System.Windows.Window dialog;
        public bool closingAfterStop;
        public Func<CancellationToken, Task<Mm3dCalibrationZControlState>>
            moveToProgram;
        public Func<CancellationToken, Task<Mm3dCalibrationZControlState>>
            storePreset;
        public Func<CancellationToken, Task<Mm3dCalibrationZControlState>>
            goPreset;
        public Action closeAction;

        public NativeAxisPanel()
        {
        }

        internal TextBox AddField(
            string caption,
            string text,
            string id,
            string unit)
        {
            var grid = new Grid
            {
                Margin = new Thickness(0, 0, 0, 10)
            };
            grid.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(120) });
            grid.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(150) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(new TextBlock
            {
                Text = caption,
                VerticalAlignment = VerticalAlignment.Center
            });
            var input = Mm3dCalibrationWizard.NativeFocusTextBox(text);
            AutomationProperties.SetAutomationId(input, id);
            Grid.SetColumn(input, 1);
            grid.Children.Add(input);
            var suffix = new TextBlock
            {
                Text = unit,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(suffix, 2);
            grid.Children.Add(suffix);
            fields.Children.Add(grid);
            return input;
        }

        internal void UpdatePreset()
        {
            // With nothing selected, or an empty preset slot, go stays disabled and "未设定" is
            // shown.
            double? selected = preset.SelectedIndex < 0
                ? null
                : control.Presets[preset.SelectedIndex];
            presetValue.Text = selected is { } value
                ? value.ToString("G", CultureInfo.CurrentCulture) +
                    " mm" +
                    (control.PresetNeedsProgramZero(preset.SelectedIndex)
                        ? " · 请先归零或重新记录"
                        : "")
                : "未设定";
            go.IsEnabled = selected.HasValue;
        }

        internal void ShowState(Mm3dCalibrationZControlState state)
        {
            position.Text = "机械位置: " +
                state.MachineMm.ToString(
                    "G",
                    CultureInfo.CurrentCulture) +
                " mm";
            program.Text = "程序位置: " +
                (state.ProgramMm?.ToString(
                    "G",
                    CultureInfo.CurrentCulture) ?? "—") +
                " mm";
            signals.Text =
                $"正限位: {Mm3dCalibrationWizard.BinaryState(state.PositiveLimit)}    " +
                $"原点: {Mm3dCalibrationWizard.BinaryState(state.Home)}    " +
                $"负限位: {Mm3dCalibrationWizard.BinaryState(state.NegativeLimit)}    " +
                $"到位: {Mm3dCalibrationWizard.BinaryState(state.InPosition)}";
            if (!state.ProgramReferenceValid)
                error.Text = "程序零点已失效，请重新归零；原 P 点数值仍保留。";
            UpdatePreset();
        }

        internal double Speed() => Mm3dCalibrationWizard.NativeNumber(speed.Text);

        internal async void ReadClicked(object sender, RoutedEventArgs args)
        {
            await RunAxisAsync(control.ReadAsync);
        }

        internal async void MoveClicked(object sender, RoutedEventArgs args)
        {
            // The delegate is cached, but it reads the target and speed text when each call runs,
            // so later edits are still picked up.
            await RunAxisAsync(
                moveToProgram ??= ct => control.MoveToProgramAsync(
                    Mm3dCalibrationWizard.NativeNumber(target.Text),
                    Speed(),
                    ct),
                true);
        }

        internal async void ZeroClicked(object sender, RoutedEventArgs args)
            => await RunAxisAsync(control.SetProgramZeroAsync, true);

        internal async void HomeClicked(object sender, RoutedEventArgs args)
            => await RunAxisAsync(control.HomeAsync, true);

        internal async void StorePresetClicked(object sender, RoutedEventArgs args)
        {
            // The preset index is read when the call runs, not when the delegate is cached.
            await RunAxisAsync(
                storePreset ??= ct => control.StorePresetAsync(preset.SelectedIndex, ct));
        }

        internal async void GoPresetClicked(object sender, RoutedEventArgs args)
        {
            await RunAxisAsync(
                goPreset ??= ct => control.GoPresetAsync(
                    preset.SelectedIndex,
                    Speed(),
                    ct),
                true);
        }

        internal void PresetChanged(object sender, SelectionChangedEventArgs args) => UpdatePreset();

        internal void AxisSettingsClicked(object sender, RoutedEventArgs args)
        {
            // Axis settings can't be opened while an operation is running, after a failed focus
            // stop, or before the pending stop finishes.
            if (owner._busy || owner._focusStopFailed ||
                !owner._stopOperation.IsCompleted) return;
            try
            {
                owner.LastError = null;
                error.Text = "";
                var core = CoreContext.Current ??
                    throw new InvalidOperationException("Z轴设置不可用。");
                var current =
                    core.LoadLocalSettings<ExtensionAxisConfig>(
                        "ZAxisConfig");
                // The snapshot is taken from defaults when no Z axis config has been saved yet.
                var draft = MechanicalZAxisConfiguration.Snapshot(
                    current ?? new ExtensionAxisConfig());
                var window = new MechanicalAxisSettingsDialog(
                    TiledMarkingSettings.Load(
                        TiledMarkingSettings.DefaultPath),
                    draft)
                {
                    Owner = dialog
                };
                window.ShowZOnly();
                // If nothing was stored before, OK saves even an unchanged draft. Otherwise it
                // saves only when the edited settings differ from the snapshot.
                if (window.ShowDialog() == true &&
                    (current == null ||
                     !MechanicalZAxisConfiguration.Same(
                        draft,
                        window.EditedZSettings)))
                {
                    var host = ReliefZAxisHost.Current;
                    // The edit is written into the live host config, and that same object is
                    // persisted.
                    MechanicalZAxisConfiguration.Apply(
                        window.EditedZSettings,
                        host.Config);
                    core.SaveLocalSettings("ZAxisConfig", host.Config);
                    // The new axis config invalidates the acknowledged start height and the shown
                    // readouts, so both are reset until the next read.
                    owner._state.NativeHeightStartAcknowledged = false;
                    position.Text = "机械位置: — mm";
                    program.Text = "程序位置: — mm";
                    signals.Text =
                        "正限位: —    原点: —    负限位: —    到位: —";
                }
            }
            catch (Exception e)
            {
                owner.ShowError(e);
                error.Text = Mm3dCalibrationErrorText.Format(e);
            }
        }

        internal void CloseClicked(object sender, RoutedEventArgs args) => dialog.Close();

        internal void CloseDialog() => dialog.Close();
    }
}
