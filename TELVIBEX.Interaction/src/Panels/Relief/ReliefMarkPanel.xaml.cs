/*
 * Code-behind for a relief marking panel. It sets a read-only compact-layout flag whenever the
 * control is narrower than 640, and it pushes pending laser text edits into their bindings before
 * running the view model's apply-laser-to-pen command. It also raises too-small numbers in text
 * boxes to a lower bound when they lose focus. That bound is chosen by the box's automation id,
 * and boxes whose ids match none of the checks are left alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Interaction.Panels.Relief;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.Relief;

public partial class ReliefMarkPanel : UserControl
{
    /// <summary>
    /// The key is private, so only this class can set the flag, while others read it through
    /// IsCompactLayoutProperty.
    /// </summary>
    private static readonly DependencyPropertyKey IsCompactLayoutPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(IsCompactLayout),
            typeof(bool),
            typeof(ReliefMarkPanel),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsCompactLayoutProperty = IsCompactLayoutPropertyKey.DependencyProperty;

    private static readonly HashSet<string> NonNegativeIds = new(StringComparer.Ordinal)
    {
        "ReliefStockX","ReliefStockY","ReliefStockZ","ReliefStockDiameter",
        "ReliefDotDuration","ReliefCrystalX","ReliefCrystalY",
        "ReliefInterLayerDelay","ReliefInterLayerDelayTop","ReliefZSettle",
        "ReliefCleaning_Radius","ReliefCleaning_Hatch"
    };

    private static readonly HashSet<string> PositiveIds = new(StringComparer.Ordinal)
    {
        "ReliefDotPitch","ReliefGrayscaleDepth","ReliefGrayscaleWidth",
        "ReliefLayerHeight","ReliefSpotSize"
    };

    private static readonly HashSet<string> IntegerAtLeastOneIds = new(StringComparer.Ordinal)
    {
        "ReliefGrayscaleLayers","ReliefPassesPerLayer","ReliefMoveEveryN",
        "ReliefCleaning_Interval","ReliefCleaning_Passes"
    };

    public ReliefMarkPanel()
    {
        InitializeComponent();
        SizeChanged += OnSizeChanged;
    }

    public bool IsCompactLayout => (bool)GetValue(IsCompactLayoutProperty);

    private void OnApplyLaserToPenClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ReliefMarkPanelViewModel vm)
            return;

        var laserInputs = new[] { LaserPowerInput, LaserSpeedInput, LaserFrequencyInput, LaserPulseWidthInput };

        foreach (var input in laserInputs)
        {
            // Disabled inputs are skipped, so invalid text in them cannot block the apply.
            if (!input.IsEnabled)
                continue;

            var bindingExpression = input.GetBindingExpression(TextBox.TextProperty);
            // Pushing dirty text first makes HasError reflect what is on screen; the first error
            // publishes a message and returns without running the command.
            if (bindingExpression?.IsDirty == true)
                bindingExpression.UpdateSource();

            if (bindingExpression?.HasError == true)
            {
                MarkingOperationFeedback.Publish(Tr.T("MB_PleaseEnterValidNumber"), isError: true);
                return;
            }
        }

        vm.ApplyLaserToPenCommand.Execute(null);
    }

    private void OnNumericTextLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not TextBox tb || tb.IsReadOnly)
            return;

        var autoId = AutomationProperties.GetAutomationId(tb);

        double minimum;
        bool integerMode = false;

        if (NonNegativeIds.Contains(autoId))
        {
            minimum = 0.0;
        }
        else if (PositiveIds.Contains(autoId))
        {
            minimum = 0.0001;
        }
        else if (IntegerAtLeastOneIds.Contains(autoId))
        {
            minimum = 1.0;
            integerMode = true;
        }
        else if (autoId == "ReliefRefractionIndex")
        {
            minimum = 1.0;
        }
        else
        {
            return;
        }

        // Invariant parsing is tried first, then the current culture; text that neither parses is
        // left untouched.
        if (!double.TryParse(tb.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) &&
            !double.TryParse(tb.Text, out v))
            return;

        // For example, -3 in ReliefStockX becomes "0", 0 in ReliefDotPitch becomes "0.0001", and 0
        // in ReliefPassesPerLayer becomes "1". Integer mode only changes formatting, so 2.5 there
        // is kept.
        if (v >= minimum)
            return;

        tb.Text = integerMode 
            ? ((int)minimum).ToString(CultureInfo.InvariantCulture) 
            : minimum.ToString("0.####", CultureInfo.InvariantCulture);

        tb.CaretIndex = tb.Text.Length;
        // Sends the clamped text to the bound source.
        tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        => SetValue(IsCompactLayoutPropertyKey, e.NewSize.Width < 640);
}
