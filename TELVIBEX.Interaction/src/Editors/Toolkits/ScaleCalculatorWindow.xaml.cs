/*
 * Asks for a goal length and a measured real length, both prefilled with the same default, and on
 * OK stores goal divided by real for the caller to read after a true dialog result.
 */
namespace TELVIBEX.Interaction.Editors.Toolkits;

using System;
using System.Windows;

public partial class ScaleCalculatorWindow : Window
{
    /// <summary>
    /// Stays 1.0 when the dialog is cancelled.
    /// </summary>
    public double CalculatedRatio { get; private set; } = 1.0;

    public ScaleCalculatorWindow(double defaultGoal)
    {
        InitializeComponent();
        TxtGoal.Text = defaultGoal.ToString("F3");
        TxtReal.Text = defaultGoal.ToString("F3"); // Default ratio = 1
        this.Loaded += (s, e) => { TxtReal.Focus(); TxtReal.SelectAll(); };
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        if (double.TryParse(TxtGoal.Text, out double goal) && double.TryParse(TxtReal.Text, out double real))
        {
            // Real values under 0.001 in magnitude are rejected, and the dialog stays open.
            if (Math.Abs(real) < 0.001) 
            {
                MessageBox.Show(TELVIBEX.Resources.Localization.Strings.MB_ActualLengthZero);
                return;
            }
            // For example, goal 10 and real 4 give 2.5.
            CalculatedRatio = goal / real;
            this.DialogResult = true;
        }
        else
        {
            MessageBox.Show(TELVIBEX.Resources.Localization.Strings.MB_PleaseEnterValidFormat);
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = false;
    }
}
