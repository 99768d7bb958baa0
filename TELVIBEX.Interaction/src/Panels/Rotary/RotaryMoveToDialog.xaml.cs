/*
 * Collects a move target for the rotary axis. The editor starts at the current position, and
 * switching between absolute and relative mode resets it to either that position or a zero offset.
 * The caller reads DialogResult, IsAbsolute and TargetValue after ShowDialog returns. The Unit
 * setter chooses between a length and an angle editor.
 */
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Core.Rotary;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.Rotary;

public partial class RotaryMoveToDialog : Dialog
{
    public static readonly DependencyProperty InputValueProperty = DependencyProperty.Register(
        "InputValue", typeof(double), typeof(RotaryMoveToDialog), new PropertyMetadata(0.0));

    private readonly double _startPosition;

    /// <summary>
    /// The starting position is kept so absolute mode can be restored after relative mode has shown
    /// a zero offset.
    /// </summary>
    public RotaryMoveToDialog(double currentPosition) : base(owner: null)
    {
        this.InitializeComponent();
        this._startPosition = currentPosition;
        this.InputValue = this._startPosition;
    }

    public bool IsAbsolute => this.RadioAbsolute.IsChecked == true;

    public double TargetValue => this.InputValue;

    public double InputValue
    {
        get => (double) this.GetValue(InputValueProperty);
        set => this.SetValue(InputValueProperty, value);
    }

    public RotaryUnit Unit
    {
        // Only Millimeter selects length; any other unit gets an angle editor with the localized
        // degree label.
        set
        {
            if (value == RotaryUnit.Millimeter)
            {
                this.ValueEditor.Units = ValueUnits.Length;
                this.UnitLabel.Text = "mm";
            }
            else
            {
                this.ValueEditor.Units = ValueUnits.Angle;
                this.UnitLabel.Text = Tr.T("Common_Degree");
            }
        }
    }

    private void Mode_Checked(object sender, RoutedEventArgs e)
    {
        // Returns while ValueEditor is still null, as when a radio button is checked before the
        // editor exists.
        if (this.ValueEditor == null)
            return;
        // Switching mode discards the typed value: with a start of 90, relative mode shows 0 and
        // absolute mode shows 90 again.
        if (this.RadioAbsolute.IsChecked == true)
            this.InputValue = this._startPosition;
        else
            this.InputValue = 0.0;
    }

    private void Move_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = true;
        this.Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = false;
        this.Close();
    }
}
