using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using TELVIBEX.Common.Evaluator;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction.Dialogs;

/// <summary>
/// Data-only numeric entry used exclusively by array and layout dialogs,
/// without changing the editable primitive used elsewhere.
/// </summary>
public sealed class ArrayValueEditBox : ValueEditBox
{
    public ArrayValueEditBox()
    {
        // Points the Style at the base ValueEditBox style. WPF keys implicit styles by exact type,
        // so a subclass would otherwise get none.
        this.SetResourceReference(StyleProperty, typeof(ValueEditBox));
    }

    protected override void OnLostFocus(RoutedEventArgs e)
    {
        // Program code performs one coherent dialog-level evaluation before
        // preview/commit; focus loss alone must not silently replace a dialog
        // value that is temporarily invalid in one sibling dimension.
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Enter is always consumed. Focus moves on only when the text reads as valid; on
            // failure, focus stays here with the error flag set.
            if (ArrayDialogInput.TryRead(this, out _))
                this.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            return;
        }
        base.OnKeyDown(e);
    }
}

internal static class ArrayDialogInput
{
    internal static bool TryRead(ValueEditBox input, out double value, bool integer = false)
    {
        value = 0d;
        if (input == null) return false;
        string text = input.Text?.Trim();
        // A leading "=" evaluates the rest as an expression. Otherwise the text is parsed in
        // invariant culture, so "1,5" fails.
        double? numeric = text?.StartsWith("=", StringComparison.Ordinal) == true
            ? Evaluator.EvaluateExpression(text.Substring(1, text.Length - 1), out _)
            : double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double raw) ? raw : (double?)null;
        if (numeric == null || !double.IsFinite(numeric.Value))
            return Fail(input);
        // Unchanged display text reads back the full-precision Value. For example, Value 1.23456
        // with Precision 2 shows "1.23" and still returns 1.23456.
        value = text == input.Value.ToString("F" + input.Precision, CultureInfo.InvariantCulture) ? input.Value : numeric.Value;
        // With integer set, 2.5 is rejected even when it lies inside the range.
        if (value < input.MinValue || value > input.MaxValue || (integer && value != Math.Truncate(value)))
            return Fail(input);
        input.EvaluationError = false;
        return true;
    }

    internal static bool Fail(ValueEditBox input)
    {
        input.EvaluationError = true;
        input.Focus();
        return false;
    }

    internal static void Step(ValueEditBox input, double step, bool integer = false)
    {
        if (input?.IsEnabled != true || !TryRead(input, out double value, integer)) return;
        double next = value + step;
        if (!double.IsFinite(next) || next < input.MinValue || next > input.MaxValue) { Fail(input); return; }
        // G17 keeps every digit. The new text usually differs from the F-formatted Value, so the
        // next read uses the parsed text.
        input.Text = next.ToString("G17", CultureInfo.InvariantCulture);
        input.SelectAll();
    }

    /// <summary>
    /// Widens the range so the stored value passes TryRead. For example, MinValue 1 and value 0.5
    /// lower MinValue to 0.5. A non-finite value leaves the range as it is.
    /// </summary>
    internal static void LoadExisting(ValueEditBox input, double value)
    {
        // Provenance wins over the dialog's ordinary sibling parameter range.
        if (double.IsFinite(value)) { input.MinValue = Math.Min(input.MinValue, value); input.MaxValue = Math.Max(input.MaxValue, value); }
        input.Value = value;
    }
}
