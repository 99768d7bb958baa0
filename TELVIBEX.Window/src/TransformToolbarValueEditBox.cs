using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Common.Evaluator;
using TELVIBEX.Presentation;

namespace TELVIBEX.Window;

/// <summary>
/// The transform toolbar's single numeric widget. Unlike ValueEditBox's own spin buttons, this widget's ± buttons only
/// advance a live draft and raise DraftStepped: the consumer decides when the draft is committed.
/// HasTargetValues lets the consumer signal that each selected member has its own value.
/// </summary>
public sealed class TransformToolbarValueEditBox : ValueEditBox
{
    public TransformToolbarValueEditBox()
    {
        // The style is keyed to the base type, so this subclass uses ValueEditBox's template.
        SetResourceReference(StyleProperty, typeof(ValueEditBox));
        // The template shows the ± buttons only when asked to.
        IncDecButtons = true;
    }

    public static readonly DependencyProperty HasTargetValuesProperty =
        DependencyProperty.Register(nameof(HasTargetValues), typeof(bool),
            typeof(TransformToolbarValueEditBox), new PropertyMetadata(false));

    /// <summary>Raised after every successful ± step; the draft itself is not committed.</summary>
    public event EventHandler? DraftStepped;

    public bool HasTargetValues
    {
        get => (bool)GetValue(HasTargetValuesProperty);
        set => SetValue(HasTargetValuesProperty, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("IncButton") is Button inc)
            inc.Command = new RelayCommand(() => StepDraft(IncDecStep));
        if (GetTemplateChild("DecButton") is Button dec)
            dec.Command = new RelayCommand(() => StepDraft(-IncDecStep));
    }

    private void StepDraft(double step)
    {
        if (!IsEnabled) return;
        // Unreadable text raises the error flag and fires no event, so the draft keeps what was
        // typed.
        if (!TryReadNumber(Text, out double typed))
        {
            EvaluationError = true;
            return;
        }
        // from a settled display, resume from the model value itself (Value), not the rounded display text
        double baseValue = Text == Value.ToString("F" + Precision, CultureInfo.InvariantCulture) ? Value : typed;
        double result = baseValue + step;
        // An out-of-range or non-finite result is not clamped to the limit: the text stays as it
        // was and only the error flag is raised.
        if (!double.IsFinite(result) || result < MinValue || result > MaxValue)
        {
            EvaluationError = true;
            return;
        }
        EvaluationError = false;
        // G17 round-trips the double, so the next step reads back exactly this value; for example,
        // 0.1 + 0.2 shows as 0.30000000000000004 rather than a rounded 0.3.
        Text = result.ToString("G17", CultureInfo.InvariantCulture);
        SelectAll();
        DraftStepped?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Reads a plain number in the invariant culture, or an '='-prefixed formula.
    /// </summary>
    internal static bool TryReadNumber(string? text, out double value)
    {
        double? parsed = text?.StartsWith("=", StringComparison.Ordinal) == true
            ? Evaluator.EvaluateExpression(text[1..], out _)
            : (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double plain) ? plain : null);
        value = parsed ?? 0;
        // Text like "NaN" or "Infinity" parses, but it is rejected here; on any failure, value is
        // 0 and must be ignored.
        return parsed.HasValue && double.IsFinite(value);
    }

    // The base lost-focus handling is skipped: the consumer commits the draft (if any) or restores its own display.
    protected override void OnLostFocus(RoutedEventArgs e)
    {
    }
}
