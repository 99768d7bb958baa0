using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TELVIBEX.Presentation;

/// <summary>
/// A text box for one number. Value is shown in the invariant culture with Precision decimals
/// ("F" + Precision, e.g. 1.5 at precision 3 is "1.500"). Typed text is a plain number or, after a
/// leading "=", an expression for the evaluator ("=10/4"). It is committed to Value on Enter and
/// on focus loss (unless DeferTextCommit), only when it reads as a finite number within
/// [MinValue, MaxValue]; otherwise EvaluationError is raised and Value stays. IsMixed shows an
/// empty box for a field whose targets hold different values.
/// </summary>
public class ValueEditBox : TextBox
{
    static ValueEditBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ValueEditBox),
            new FrameworkPropertyMetadata(typeof(ValueEditBox)));
    }

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(ValueEditBox),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

    public static readonly DependencyProperty PrecisionProperty =
        DependencyProperty.Register(nameof(Precision), typeof(int), typeof(ValueEditBox),
            new PropertyMetadata(3, OnPrecisionChanged));

    public static readonly DependencyProperty MinValueProperty =
        DependencyProperty.Register(nameof(MinValue), typeof(double), typeof(ValueEditBox),
            new PropertyMetadata(double.MinValue));

    public static readonly DependencyProperty MaxValueProperty =
        DependencyProperty.Register(nameof(MaxValue), typeof(double), typeof(ValueEditBox),
            new PropertyMetadata(double.MaxValue));

    public static readonly DependencyProperty IsMixedProperty =
        DependencyProperty.Register(nameof(IsMixed), typeof(bool), typeof(ValueEditBox),
            new PropertyMetadata(false, OnIsMixedChanged));

    public static readonly DependencyProperty EvaluationErrorProperty =
        DependencyProperty.Register(nameof(EvaluationError), typeof(bool), typeof(ValueEditBox),
            new PropertyMetadata(false));

    public static readonly DependencyProperty UnitsProperty =
        DependencyProperty.Register(nameof(Units), typeof(ValueUnits), typeof(ValueEditBox),
            new PropertyMetadata(ValueUnits.None));

    public static readonly DependencyProperty IncDecButtonsProperty =
        DependencyProperty.Register(nameof(IncDecButtons), typeof(bool), typeof(ValueEditBox),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IncDecStepProperty =
        DependencyProperty.Register(nameof(IncDecStep), typeof(double), typeof(ValueEditBox),
            new PropertyMetadata(1.0));

    public static readonly DependencyProperty DeferTextCommitProperty =
        DependencyProperty.Register(nameof(DeferTextCommit), typeof(bool), typeof(ValueEditBox),
            new PropertyMetadata(false));

    public static readonly DependencyProperty SourceUpdateThresholdProperty =
        DependencyProperty.Register(nameof(SourceUpdateThreshold), typeof(double), typeof(ValueEditBox),
            new PropertyMetadata(0.0));

    /// <summary>
    /// Set while the box writes its own text, so that text counts as valid rather than as input.
    /// </summary>
    private bool _writingText;

    private bool _preservingText;

    public ValueEditBox()
    {
        WriteText(FormatValue(Value));
    }

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    /// <summary>
    /// Decimals shown; a negative precision uses plain "F" (two decimals).
    /// </summary>
    public int Precision
    {
        get => (int)GetValue(PrecisionProperty);
        set => SetValue(PrecisionProperty, value);
    }

    public double MinValue
    {
        get => (double)GetValue(MinValueProperty);
        set => SetValue(MinValueProperty, value);
    }

    public double MaxValue
    {
        get => (double)GetValue(MaxValueProperty);
        set => SetValue(MaxValueProperty, value);
    }

    public bool IsMixed
    {
        get => (bool)GetValue(IsMixedProperty);
        set => SetValue(IsMixedProperty, value);
    }

    /// <summary>
    /// True while the text does not read as a valid value; the template marks the box.
    /// </summary>
    public bool EvaluationError
    {
        get => (bool)GetValue(EvaluationErrorProperty);
        set => SetValue(EvaluationErrorProperty, value);
    }

    public ValueUnits Units
    {
        get => (ValueUnits)GetValue(UnitsProperty);
        set => SetValue(UnitsProperty, value);
    }

    /// <summary>
    /// Shows the template's up/down buttons, which step Value by IncDecStep.
    /// </summary>
    public bool IncDecButtons
    {
        get => (bool)GetValue(IncDecButtonsProperty);
        set => SetValue(IncDecButtonsProperty, value);
    }

    public double IncDecStep
    {
        get => (double)GetValue(IncDecStepProperty);
        set => SetValue(IncDecStepProperty, value);
    }

    /// <summary>
    /// True leaves typed text uncommitted on Enter and focus loss; the owner reads it through
    /// TryGetPendingValue and commits it with TryCommitPendingText.
    /// </summary>
    public bool DeferTextCommit
    {
        get => (bool)GetValue(DeferTextCommitProperty);
        set => SetValue(DeferTextCommitProperty, value);
    }

    /// <summary>
    /// A committed value that differs from Value by no more than this is not written to Value (and
    /// so not to the bound source); the text is only reformatted.
    /// </summary>
    public double SourceUpdateThreshold
    {
        get => (double)GetValue(SourceUpdateThresholdProperty);
        set => SetValue(SourceUpdateThresholdProperty, value);
    }

    /// <summary>
    /// Reads the number the box holds now, committed or not. Text still showing the formatted
    /// Value gives Value itself at full precision. False when the text is not a number (an empty
    /// mixed box included); the result is not range-checked.
    /// </summary>
    public bool TryGetPendingValue(out double value)
    {
        string text = Text ?? string.Empty;
        if (!IsMixed && text == FormatValue(Value))
        {
            value = Value;
            return true;
        }
        return TryParse(text, out value);
    }

    /// <summary>
    /// Commits the typed text to Value. True when there was nothing to commit or the text was a
    /// finite number within range; false raises EvaluationError and leaves Value and text as
    /// they are.
    /// </summary>
    public bool TryCommitPendingText()
    {
        if (IsMixed && string.IsNullOrWhiteSpace(Text))
        {
            EvaluationError = false;
            return true;
        }
        if (!TryGetPendingValue(out double value) || !IsValid(value))
        {
            EvaluationError = true;
            return false;
        }
        Commit(value);
        return true;
    }

    /// <summary>
    /// Sets Value (keeping any binding) without rewriting the text the box shows.
    /// </summary>
    public void SetCurrentValuePreservingText(double value)
    {
        _preservingText = true;
        try { SetCurrentValue(ValueProperty, value); }
        finally { _preservingText = false; }
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("IncButton") is Button inc)
            inc.Command = new RelayCommand(() => Step(IncDecStep));
        if (GetTemplateChild("DecButton") is Button dec)
            dec.Command = new RelayCommand(() => Step(-IncDecStep));
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        // The box's own formatted text is valid; typed text is checked as it is typed.
        if (_writingText)
            EvaluationError = false;
        else
            EvaluationError = !(IsMixed && string.IsNullOrWhiteSpace(Text))
                && !(TryGetPendingValue(out double value) && IsValid(value));
        base.OnTextChanged(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (!DeferTextCommit && TryCommitPendingText())
                SelectAll();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape && !IsMixed && Text != FormatValue(Value))
        {
            // Escape drops the typed text and shows Value again.
            WriteText(FormatValue(Value));
            SelectAll();
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    protected override void OnLostFocus(RoutedEventArgs e)
    {
        if (!DeferTextCommit)
            TryCommitPendingText();
        base.OnLostFocus(e);
    }

    /// <summary>
    /// Steps the current (pending) value by step, kept within [MinValue, MaxValue], and commits it.
    /// </summary>
    private void Step(double step)
    {
        if (!IsEnabled || IsReadOnly)
            return;
        if (!TryGetPendingValue(out double value) || !double.IsFinite(value))
        {
            // An empty mixed box steps from the value it holds underneath.
            if (!IsMixed)
            {
                EvaluationError = true;
                return;
            }
            value = Value;
        }
        double next = Math.Clamp(value + step, MinValue, MaxValue);
        if (double.IsFinite(next))
            Commit(next);
    }

    private void Commit(double value)
    {
        EvaluationError = false;
        if (IsMixed)
            SetCurrentValue(IsMixedProperty, false);
        if (!(Math.Abs(value - Value) <= SourceUpdateThreshold))
            SetCurrentValue(ValueProperty, value);
        else
            WriteText(FormatValue(Value));
    }

    private bool IsValid(double value) => double.IsFinite(value) && value >= MinValue && value <= MaxValue;

    private string FormatValue(double value) =>
        value.ToString(Precision >= 0 ? "F" + Precision.ToString(CultureInfo.InvariantCulture) : "F",
            CultureInfo.InvariantCulture);

    private void WriteText(string text)
    {
        _writingText = true;
        try { Text = text; }
        finally { _writingText = false; }
    }

    /// <summary>
    /// A plain invariant-culture number, or "=" followed by an expression. A unit suffix that
    /// matches Units is ignored.
    /// </summary>
    private bool TryParse(string text, out double value)
    {
        value = 0;
        string input = text.Trim();
        string suffix = Units switch
        {
            ValueUnits.Length or ValueUnits.Millimeter or ValueUnits.Distance => "mm",
            ValueUnits.Angle => "°",
            _ => null,
        };
        if (suffix != null && input.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            input = input.Substring(0, input.Length - suffix.Length).TrimEnd();
        if (input.Length == 0)
            return false;
        if (input.StartsWith("=", StringComparison.Ordinal))
        {
            if (TELVIBEX.Common.Evaluator.Evaluator.EvaluateExpression(input.Substring(1), out _) is not double evaluated)
                return false;
            value = evaluated;
            return true;
        }
        return double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = (ValueEditBox)d;
        if (!box._preservingText)
            box.WriteText(box.IsMixed ? string.Empty : box.FormatValue((double)e.NewValue));
    }

    /// <summary>
    /// Reformats the text only while it still shows Value at the old precision, so typed text
    /// survives a precision change.
    /// </summary>
    private static void OnPrecisionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = (ValueEditBox)d;
        int old = (int)e.OldValue;
        string shown = box.Value.ToString(old >= 0 ? "F" + old.ToString(CultureInfo.InvariantCulture) : "F",
            CultureInfo.InvariantCulture);
        if (!box.IsMixed && box.Text == shown)
            box.WriteText(box.FormatValue(box.Value));
    }

    private static void OnIsMixedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = (ValueEditBox)d;
        box.WriteText((bool)e.NewValue ? string.Empty : box.FormatValue(box.Value));
    }
}
