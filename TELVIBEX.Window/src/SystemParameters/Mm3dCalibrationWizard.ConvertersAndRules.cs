/*
 * Helper types for the calibration wizard: a positional deconstructor for plane drafts, records
 * describing an XY table's settings and its bound row sources and columns, WPF value converters
 * for display, and validation rules for microsecond text entry. The microseconds converter and the
 * two rules all read text using the binding's culture, so decimal separators follow the user's
 * locale.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Data;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using TELVIBEX.Presentation;
using TELVIBEX.Resources;

namespace TELVIBEX.Window.SystemParameters;

public partial class Mm3dCalibrationWizard : System.Windows.Window
{
    private sealed partial record NativePlaneDraft
    {
        /// <summary>
        /// Enables positional deconstruction such as var (id, x, y, reference, text) = draft; the
        /// order of the out parameters fixes the order of the tuple.
        /// </summary>
        public void Deconstruct(out int Id, out double X, out double Y, out string Reference, out string Text)
        {
            Id = this.Id;
            X = this.X;
            Y = this.Y;
            Reference = this.Reference;
            Text = this.Text;
        }
    }

    /// <summary>
    /// Record value equality makes two signatures equal only when all nine fields match, so one
    /// signature can be compared directly with another.
    /// </summary>
    private sealed record NativeXyTableSignature(
        bool Native,
        Mm3dWizardMethod Method,
        Mm3dWizardXyInputKind InputKind,
        bool Sparse,
        bool BarrelOnly,
        int GridSize,
        double FieldMm,
        double CalibrationSpanMm,
        double K);

    /// <summary>
    /// Columns and Paths are arrays, so this record's generated equality compares them by
    /// reference, not by their contents.
    /// </summary>
    private sealed record NativeXyTableBinding(
        NativeXyTableSignature Signature,
        object GridRows,
        int RowCount,
        object ProportionalRows,
        object PlaneRows,
        object HeightRows,
        object ValidationRows,
        DataGridColumn[] Columns,
        string[] Paths);

    private sealed class NativeFocusDisplayConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Truncates toward zero instead of rounding: 12.9 shows "12" and -3.7 shows "-3". NaN,
        /// infinities and any non-double value show an empty string.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => value is double number && double.IsFinite(number)
                ? Math.Truncate(number).ToString("0", culture)
                : "";
        /// <summary>
        /// Returning DoNothing leaves the source untouched, so edits never flow back through this
        /// converter.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => System.Windows.Data.Binding.DoNothing;
    }

    private sealed class EnumIndexConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Turns an enum into its underlying integer; ConvertBack rebuilds a value of the target
        /// enum type from that integer.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => System.Convert.ToInt32(value, culture);
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => Enum.ToObject(targetType, value);
    }

    private sealed class MicrosecondsConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// The source holds 1000 times the displayed number: a source of 2500 shows "2.5", and
        /// typing "2.5" stores 2500.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => (System.Convert.ToDouble(value, culture) / 1000d).ToString("G", culture);
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => double.Parse(value?.ToString() ?? "", System.Globalization.NumberStyles.Float, culture) * 1000d;
    }

    private sealed class FiberPrrMicrosecondsRule : System.Windows.Controls.ValidationRule
    {
        public override System.Windows.Controls.ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            // Rounding runs after the positive check. For example, 0.4 passes the "greater than 0"
            // test but rounds to 0 and fails, while 0.5 rounds to 1 and passes. The upper bound
            // keeps the rounded value within uint range.
            if (!double.TryParse(value?.ToString(), System.Globalization.NumberStyles.Float, cultureInfo, out var microseconds)
                || !double.IsFinite(microseconds)
                || microseconds <= 0
                || Math.Round(microseconds, MidpointRounding.AwayFromZero) is < 1 or > uint.MaxValue)
                return new System.Windows.Controls.ValidationResult(false, T("ValidationError"));
            return System.Windows.Controls.ValidationResult.ValidResult;
        }
    }

    private sealed class WholeMicrosecondsRule : System.Windows.Controls.ValidationRule
    {
        /// <summary>
        /// Only whole values of 1 or more pass: "3" is accepted, while "3.5" and "0" are rejected.
        /// Unlike the rule above, this one has no upper limit.
        /// </summary>
        public override System.Windows.Controls.ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
            => double.TryParse(value?.ToString(), System.Globalization.NumberStyles.Float, cultureInfo, out var microseconds)
               && double.IsFinite(microseconds)
               && microseconds >= 1
               && microseconds == Math.Truncate(microseconds)
                ? System.Windows.Controls.ValidationResult.ValidResult
                : new System.Windows.Controls.ValidationResult(false, T("WholeMicrosecondsRequired"));
    }
}
