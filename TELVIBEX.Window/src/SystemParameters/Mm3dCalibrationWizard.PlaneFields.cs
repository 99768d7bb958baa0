/*
 * Rebuilds the plane-focus section of the calibration wizard from the current state, clearing the
 * panel first so repeated calls do not stack controls. A sparse plane fit shows only a tolerance
 * field inside an expander and then stops. Otherwise, a non-directional plane gets a validated
 * ring-count choice list, and a directional plane gets its own ring-count editor plus an options
 * button. Native planes then add either the directional focus fields or a uniform focus slider
 * with an advanced button. The editor fields are reassigned on every build, so they always refer
 * to the controls currently shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TELVIBEX.Window.SystemParameters;

public partial class Mm3dCalibrationWizard : System.Windows.Window
{
    private void BuildPlaneFields(bool forFocusEntry = false)
    {
        PlaneFields.Children.Clear();
        if (_entryTool != Mm3dCalibrationTool.Plane)
            AddCheck(PlaneFields, "UsePlane", "EnablePlaneFocus", Mm3dWizardStage.PlaneFocus, true);
        _planeFocusMethodEditor = CreatePlaneFocusMethodEditor();
        PlaneFields.Children.Add(_planeFocusMethodEditor);
        // Reset here so that only the directional branch leaves a live editor reference; sparse
        // and non-directional builds leave it null.
        _directionalRingCountEditor = null;
        if (_state.SparsePlaneFit)
        {
            var advanced = new System.Windows.Controls.StackPanel();
            AddText(advanced, "SparseFocusTolerance", "FocusFitToleranceS", Mm3dWizardStage.PlaneFocus, false);
            advanced.Children.Add(new Mm3dCalibrationHelpTip { Text = T("SparsePlaneHelp") });
            PlaneFields.Children.Add(new System.Windows.Controls.Expander { Header = T("SparsePlaneDetails"), Content = advanced, Margin = new System.Windows.Thickness(0,0,0,8) });
            return;
        }
        if (!DirectionalPlane)
        {
            var focusK = _backend.GetFocusDomain(_state).K;
            // For example, a focusK of 0.25 rounds to 8 rings, and the result is clamped to 1..32.
            // The choice list below is further capped at 16.
            var maxRings = Math.Clamp((int)Math.Round(focusK * 32), 1, 32);
            var choices = Enumerable.Range(1, Math.Min(16, maxRings))
                .Where(n => Mm3dCalibrationSetupPreferences.IsPlaneRingCountValid(n, focusK, _state.ExistingXyForFocus))
                .ToArray();
            // A stored count that fails validation is reset to 1 when entering focus or on stage
            // 3; otherwise it is appended, so the current value can still be displayed. Zero is
            // skipped here because it selects the legacy entry.
            if (_state.PlaneRingCount != 0 && !choices.Contains(_state.PlaneRingCount))
            {
                if (forFocusEntry || _stage == 3)
                    _state.PlaneRingCount = 1;
                else
                    choices = choices.Append(_state.PlaneRingCount).ToArray();
            }
            var values = choices.Select(n => new KeyValuePair<string, object>(n.ToString(), n)).ToList();
            // Zero gets a leading legacy entry, labelled with the general ring count clamped to
            // the same 1..min(16, maxRings) range. For example, a RingCount of 20 with maxRings of
            // 8 shows 8.
            if (_state.PlaneRingCount == 0)
                values.Insert(0, new(string.Format(System.Globalization.CultureInfo.CurrentCulture, T("LegacyPlaneRingCount"), Math.Clamp(_state.RingCount, 1, Math.Min(16, maxRings))), 0));
            AddValueChoice(PlaneFields, "PlaneRingCount", "PlaneRingCount", values.ToArray(), Mm3dWizardStage.PlaneFocus);
        }
        else
        {
            PlaneFields.Children.Add(new System.Windows.Controls.TextBlock { Text = T("FocusDirectionRingCount"), Margin = new System.Windows.Thickness(0, 0, 0, 4) });
            _directionalRingCountEditor = CreateDirectionalRingCountEditor();
            PlaneFields.Children.Add(_directionalRingCountEditor);
        }
        if (DirectionalPlane)
        {
            var options = NativeFocusButton(T("FocusDirectionOptions"), "FocusMethodOptions");
            options.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            options.Click += (_, _) => Run(OpenFocusMethodOptions);
            PlaneFields.Children.Add(options);
        }
        if (NativePlane && DirectionalPlane)
        {
            BuildDirectionalFocusFields();
        }
        else if (NativePlane)
        {
            AddText(PlaneFields, "NativeFocusZ", "Trial.PlaneUniformS");
            var slider = new System.Windows.Controls.Slider
            {
                Minimum = -65535, Maximum = 65535, TickFrequency = 1, IsSnapToTickEnabled = true,
                Margin = new System.Windows.Thickness(0, 0, 0, 12)
            };
            System.Windows.Automation.AutomationProperties.SetAutomationId(slider, "NativePlaneFocusSlider");
            slider.SetBinding(System.Windows.Controls.Primitives.RangeBase.ValueProperty, InputBinding("Trial.PlaneUniformS"));
            // The _loading guard stops values set during loading from refreshing the editors and
            // invalidating the trial.
            slider.ValueChanged += (_, _) => { if (!_loading) { RefreshBindings(PlaneFields); RefreshNativePlaneEditors(); InvalidateTrial(); UpdateNavigation(); } };
            // Registered with handledEventsToo set to true, so the handler still runs when the
            // slider has already marked the event handled. The draft is applied only on
            // left-button release, not on each value change.
            slider.AddHandler(System.Windows.Input.Mouse.MouseUpEvent, new System.Windows.Input.MouseButtonEventHandler((_, e) =>
            {
                if (e.ChangedButton == System.Windows.Input.MouseButton.Left && !_loading)
                    Run(ApplyNativePlaneFocusDraft);
            }), true);
            PlaneFields.Children.Add(slider);
            var advanced = new System.Windows.Controls.Button { Content = T("NativeAdvanced"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new System.Windows.Thickness(0,0,0,10) };
            System.Windows.Automation.AutomationProperties.SetAutomationId(advanced, "NativePlaneAdvanced");
            advanced.Click += (_, _) => Run(OpenNativeFocusAdvanced);
            PlaneFields.Children.Add(advanced);
        }
        // Added in every layout except the sparse one, which returns early.
        PlaneFields.Children.Add(new Mm3dCalibrationHelpTip { Text = T("PlaneRowsAutomatic"), Margin = new System.Windows.Thickness(0, 0, 0, 9) });
    }
}
