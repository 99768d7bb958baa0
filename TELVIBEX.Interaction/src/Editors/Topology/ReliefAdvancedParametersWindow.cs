/*
 * Builds a modal dialog that places a ReliefAdvancedParametersEditor above a right-aligned
 * OK/Cancel bar, and exposes the editor's Result to the caller once the dialog closes. OK closes
 * with a true result only when the editor's own TryAccept succeeds. Cancel closes with a false
 * result.
 */
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Interaction.Editors.Topology;

sealed class ReliefAdvancedParametersWindow : Window
{
    private readonly ReliefAdvancedParametersEditor _editor;
    internal ReliefAdvancedParameters Result => _editor.Result;
    internal ReliefAdvancedParametersWindow(ReliefAdvancedParameters original, ObjectEngravingValues basis)
    {
        Title = ReliefProcessingPlanWindow.T("Advanced"); Width = 580; Height = 550;
        MinWidth = 470; MinHeight = 420; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = SystemColors.ControlBrush;
        var background = new Grid { Background = SystemColors.ControlBrush };
        var body = new Grid { Margin = new(14) }; background.Children.Add(body);
        body.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        body.RowDefinitions.Add(new() { Height = GridLength.Auto });
        // The editor sits in row 0, the star row, so it takes all the height left over by the
        // button bar in row 1.
        _editor = new(original, basis, null, false); body.Children.Add(_editor);
        var actions = new StackPanel
        { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 10, 0, 0) };
        var accept = ReliefProcessingPlanWindow.ActionButton("AdvancedAccept", TELVIBEX.Resources.Localization.Tr.T("Common_OK"),
            (_, _) => { if (TryAccept() && IsVisible) DialogResult = true; });
        accept.IsDefault = true; actions.Children.Add(accept);
        var cancel = ReliefProcessingPlanWindow.ActionButton("AdvancedCancel", TELVIBEX.Resources.Localization.Tr.T("Common_Cancel"),
            (_, _) => { if (IsVisible) DialogResult = false; });
        cancel.IsCancel = true; actions.Children.Add(cancel);
        Grid.SetRow(actions, 1); body.Children.Add(actions); Content = background;
    }

    /// <summary>
    /// Validation belongs to the editor, and a false result leaves the dialog open.
    /// </summary>
    internal bool TryAccept() => _editor.TryAccept();
}
