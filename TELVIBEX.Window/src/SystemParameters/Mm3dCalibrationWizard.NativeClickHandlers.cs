/*
 * Click handlers and layout helpers for the native-styled screens of the calibration wizard. Most
 * handlers pass control to other wizard methods, either directly, through Run(..., false), or by
 * calling existing click handlers with a new RoutedEventArgs. The helpers parse positive numeric
 * input, format tri-state values for display and place controls on a Canvas. Shared state includes
 * the dictionaries _nativeHeightControls and _nativeEditors, the _nativeSameScale and
 * _barrelGridOnly flags, the _nativeLensRight container and the _gridPreparationTimer.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using SkiaSharp;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;

namespace TELVIBEX.Window.SystemParameters;

public partial class Mm3dCalibrationWizard
{
    private static readonly FontFamily NativeUiFont = new FontFamily("Microsoft YaHei UI");
    private static readonly FontFamily NativeNumericFont = new FontFamily("Segoe UI");
    /// <summary>
    /// AllowNamedFloatingPointLiterals lets System.Text.Json read and write NaN and infinities as
    /// the strings "NaN", "Infinity" and "-Infinity" instead of failing on them.
    /// </summary>
    private static readonly JsonSerializerOptions ReferenceSnapshotOptions = new JsonSerializerOptions
    {
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    /// <summary>
    /// Parses with the current culture, so "1,5" means 1.5 under a comma-decimal culture. NaN,
    /// infinities, zero and negatives are all rejected, so "0" throws while "2.5" returns 2.5 under
    /// a dot-decimal culture. The error carries the localized text from T("ValidationError").
    /// </summary>
    internal static double ParsePositive(TextBox box)
    {
        if (!double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value)
            || !double.IsFinite(value)
            || value <= 0.0)
        {
            throw new InvalidOperationException(T("ValidationError"));
        }
        return value;
    }

    /// <summary>
    /// A null value shows a dash, while true and false each map to their own fixed label.
    /// </summary>
    internal static string BinaryState(bool? value)
    {
        if (!value.HasValue)
        {
            return "—";
        }
        return value.Value ? "有" : "无";
    }

    private void NativeHeightBack_OnClick(object sender, RoutedEventArgs e)
    {
        OpenNativeTrialParameters();
    }

    private void NativeHeightPrevious_OnClick(object sender, RoutedEventArgs e)
    {
        Run(() => ReturnFromNativeHeightToRange(), false);
    }

    /// <summary>
    /// When the same-scale mode is on, the four separate X/Y inputs and calculators are disabled.
    /// Names not yet in the dictionary are skipped, so this is harmless before the height controls
    /// exist.
    /// </summary>
    private void UpdateNativeSameScaleState()
    {
        foreach (var name in new[] { "NativePlusX", "NativePlusY", "NativePlusXCalculator", "NativePlusYCalculator" })
        {
            if (_nativeHeightControls.TryGetValue(name, out var control))
            {
                control.IsEnabled = !_nativeSameScale;
            }
        }
    }

    /// <summary>
    /// Reuses the plane handler, passing this as sender, so both paths share one code path.
    /// </summary>
    private void NativeFocusDone_OnClick(object sender, RoutedEventArgs e)
    {
        OpenPlane_OnClick(this, new RoutedEventArgs());
    }

    private void NativeHeightPoints_OnClick(object sender, RoutedEventArgs e)
    {
        Run(() => OpenNativeHeightFromRange(), false);
    }

    private void NativeOpenGridStandard_OnClick(object sender, RoutedEventArgs e)
    {
        Run(() => OpenBarrelGrid(), false);
    }

    private void NativeOpenGridOptions_OnClick(object sender, RoutedEventArgs e)
    {
        OpenNativeGridOptions();
    }

    private void NativeOpenGridImport_OnClick(object sender, RoutedEventArgs e)
    {
        Import_OnClick(this, new RoutedEventArgs());
    }

    private void NativeOpenGridExport_OnClick(object sender, RoutedEventArgs e)
    {
        ExportMeasurements_OnClick(this, new RoutedEventArgs());
    }

    private void NativeFocusOptions_OnClick(object sender, RoutedEventArgs e)
    {
        Run(() => OpenNativeFocusAdvanced(), false);
    }

    private void NativeFocusImportExport_OnClick(object sender, RoutedEventArgs e)
    {
        ExportMeasurements_OnClick(this, new RoutedEventArgs());
    }

    private void NativeFocusMethod_OnClick(object sender, RoutedEventArgs e)
    {
        Run(() => OpenFocusMethodOptions(), false);
    }

    private void NativeTrialParameters_OnClick(object sender, RoutedEventArgs e)
    {
        OpenNativeTrialParameters();
    }

    private async void NativeTrialContinuousPositive_OnClick(object sender, RoutedEventArgs e)
    {
        await StartDirectionalContinuousAsync(true);
    }

    private async void NativeTrialGrid_OnClick(object sender, RoutedEventArgs e)
    {
        await RunDirectionalFullFieldAsync();
    }

    /// <summary>
    /// In barrel-grid-only mode only the manual measurement values are cleared. Otherwise the full
    /// correction reset handler runs.
    /// </summary>
    private void ResetCorrectionSelection_OnClick(object sender, RoutedEventArgs e)
    {
        if (_barrelGridOnly)
        {
            Run(() => ResetManualMeasurementValues(), false);
        }
        else
        {
            ResetCorrection_OnClick(this, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// A null control is ignored. A negative width is clamped to 0 (for example -5 becomes 0),
    /// because WPF rejects negative widths. Height is not clamped, so callers must pass a
    /// non-negative value.
    /// </summary>
    internal static void PlaceNative(FrameworkElement? control, double x, double y, double width, double height)
    {
        if (control == null)
        {
            return;
        }

        Canvas.SetLeft(control, x);
        Canvas.SetTop(control, y);
        control.Width = Math.Max(0.0, width);
        control.Height = height;
    }

    /// <summary>
    /// Only moves a trial editor stored under "CalibrationInput_Trial_" + key that currently sits
    /// in _nativeLensRight. Otherwise it does nothing. Height defaults to 34.
    /// </summary>
    private void PlaceNativeTrial(string key, double x, double y, double width, double height = 34.0)
    {
        if (_nativeEditors.TryGetValue("CalibrationInput_Trial_" + key, out var control) && control.Parent == _nativeLensRight)
        {
            PlaceNative(control, x, y, width, height);
        }
    }

    /// <summary>
    /// Stopping the timer first makes each tick fire only once. Preparation is skipped while the
    /// window is hidden.
    /// </summary>
    private async void GridPreparationTimer_OnTick(object? sender, EventArgs e)
    {
        _gridPreparationTimer.Stop();
        if (!IsVisible)
        {
            return;
        }
        await PrepareGridTrialInBackgroundAsync();
    }

}
