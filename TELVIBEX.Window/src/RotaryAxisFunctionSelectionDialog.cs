/*
 * Shows a modal chooser for rotary-axis functions. Each function button records its choice and
 * closes the dialog with a true result. Cancel closes it with false. Choose opens the dialog for
 * an owner window and maps the recorded function to a RotaryWorkflowKind, returning null on cancel
 * or when nothing was chosen.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Presentation;

namespace TELVIBEX.Window;

public partial class RotaryAxisFunctionSelectionDialog
{
    public enum RotaryFunction { None, RotaryAxisMark, RotAngleMark, RotAngleMark2, RotTextMark, SupRuler, Follow }

    public RotaryFunction SelectedFunction { get; private set; } = RotaryFunction.None;

    public RotaryAxisFunctionSelectionDialog() : base(null)
    {
        InitializeComponent();
        // Fits the dialog to the owner's monitor work area with a 32-unit allowance, and never
        // lets the limits drop below 1. For example, a 500-unit-high work area caps the 588
        // default height at 468.
        Size workArea = DpiScaleHelper.GetMonitorWorkAreaAtDefaultScale(MainWindow.Current);
        MaxWidth = Math.Max(1, workArea.Width - 32);
        MaxHeight = Math.Max(1, workArea.Height - 32);
        Width = Math.Min(520, MaxWidth);
        Height = Math.Min(588, MaxHeight);
    }
    internal static RotaryWorkflowKind? Choose(System.Windows.Window owner)
    {
        var dialog=new RotaryAxisFunctionSelectionDialog{Owner=owner};
        // A false or null dialog result, from Cancel or closing the window, yields no workflow.
        if(dialog.ShowDialog()!=true)return null;
        return dialog.SelectedFunction switch
        {
            RotaryFunction.RotaryAxisMark=>RotaryWorkflowKind.Divide,
            RotaryFunction.RotAngleMark=>RotaryWorkflowKind.Angle,
            RotaryFunction.RotAngleMark2=>RotaryWorkflowKind.RepeatAngle,
            RotaryFunction.RotTextMark=>RotaryWorkflowKind.Text,
            RotaryFunction.SupRuler=>RotaryWorkflowKind.Ruler,
            RotaryFunction.Follow=>RotaryWorkflowKind.Follow,
            _=>null
        };
    }

    private void Follow_Click(object sender, RoutedEventArgs e) => Select(RotaryFunction.Follow);
    private void RotaryAxisMark_Click(object sender, RoutedEventArgs e) => Select(RotaryFunction.RotaryAxisMark);
    private void RotAngleMark_Click(object sender, RoutedEventArgs e) => Select(RotaryFunction.RotAngleMark);
    private void RotAngleMark2_Click(object sender, RoutedEventArgs e) => Select(RotaryFunction.RotAngleMark2);
    private void RotTextMark_Click(object sender, RoutedEventArgs e) => Select(RotaryFunction.RotTextMark);
    private void SupRuler_Click(object sender, RoutedEventArgs e) => Select(RotaryFunction.SupRuler);

    private void Select(RotaryFunction function)
    {
        SelectedFunction = function;
        // Setting DialogResult on a modal WPF window also closes it, so a single click ends the
        // dialog.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
