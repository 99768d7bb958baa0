/*
 * Computes a new axis scale percent from a measured real size and a desired goal size as current ×
 * goal / real, clamped to 1–1000. Each text change updates the NewScaleBox preview, and OK stores
 * the result in NewScalePercent for the caller to read after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

public partial class ScaleAdvancedDialog : System.Windows.Window
{
    private readonly double _currentScalePercent;

    public double NewScalePercent { get; private set; }

    public ScaleAdvancedDialog(string axisLabel, double currentScalePercent)
    {
        InitializeComponent();

        _currentScalePercent = currentScalePercent;
        // Starts at the current value, so a cancel or invalid input leaves callers with the
        // original scale.
        NewScalePercent = currentScalePercent;

        Title = string.Format(Tr.T("ScaleAdv_AxisTitle"), axisLabel);
        HintText.Text = string.Format(Tr.T("ScaleAdv_AxisTitle"), axisLabel);
        // Formats with the invariant culture, matching how TryGetGoalReal parses input.
        CurrentScaleBox.Text = currentScalePercent.ToString("F4", CultureInfo.InvariantCulture);
        NewScaleBox.Text = CurrentScaleBox.Text;

        Loaded += (_, _) => GoalSizeBox.Focus();
    }

    private void OnInputChanged(object sender, TextChangedEventArgs e)
    {
        // Incomplete or invalid input leaves the preview showing its last value.
        if (!TryGetGoalReal(out var goal, out var real))
        {
            return;
        }

        // newScale = currentScale * goal / real
        var newScale = _currentScalePercent * goal / real;
        // Example: a current scale of 100, goal 50 and real 20 give 250. A current scale of 100,
        // goal 1 and real 1000 give 0.1, which clamps to 1.
        newScale = Clamp(newScale);
        NewScaleBox.Text = newScale.ToString("F4", CultureInfo.InvariantCulture);
    }

    private void Ok_OnClick(object sender, RoutedEventArgs e)
    {
        if (!TryGetGoalReal(out var goal, out var real))
        {
            // Invalid input at OK closes the dialog as cancelled, so NewScalePercent is not
            // updated.
            DialogResult = false;
            Close();
            return;
        }

        NewScalePercent = Clamp(_currentScalePercent * goal / real);
        DialogResult = true;
        Close();
    }

    private void Close_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Both boxes must parse as invariant-culture numbers and be strictly positive, which rules out
    /// division by zero and negative scales. Because NumberStyles.Float has no thousands separator,
    /// "2,5" fails to parse.
    /// </summary>
    private bool TryGetGoalReal(out double goal, out double real)
    {
        goal = 0d;
        real = 0d;
        if (!double.TryParse(GoalSizeBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out goal))
        {
            return false;
        }

        if (!double.TryParse(RealSizeBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out real))
        {
            return false;
        }

        return goal > 0 && real > 0;
    }

    private static double Clamp(double v)
    {
        if (v < 1)
        {
            return 1;
        }

        if (v > 1000)
        {
            return 1000;
        }

        return v;
    }
}
