/*
 * Runs an alignment dialog. Two groups of toggle buttons pick at most one horizontal and one
 * vertical alignment, and radio buttons pick what to align against. Each toggle click clears its
 * siblings and refreshes a status line that names the chosen alignments. Execute builds the
 * request from the current checked states and hands it to the dialog's SelectionLayoutSession, and
 * the dialog closes only when that session reports success.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Dialogs;

public partial class AlignDialog : Dialog
{
    public enum HorizontalAlignType
    {
        None,
        Left,
        Center,
        Right
    }

    public enum VerticalAlignType
    {
        None,
        Top,
        Center,
        Bottom
    }

    public enum AlignTarget
    {
        LastSelected,
        PageEdge,
        PageCenter
    }

    /// <summary>
    /// Created once with the dialog, so every Execute goes through the same session.
    /// </summary>
    private readonly SelectionLayoutSession _session;

    public AlignDialog() : base(null)
    {
        this.InitializeComponent();
        _session = new SelectionLayoutSession();
    }

    private void HorzAlign_Click(object sender, RoutedEventArgs e)
    {
        SelectOne(sender, BtnAlignLeft, BtnAlignHCenter, BtnAlignRight);
        UpdateStatus();
    }

    private void VertAlign_Click(object sender, RoutedEventArgs e)
    {
        SelectOne(sender, BtnAlignBottom, BtnAlignVCenter, BtnAlignTop);
        UpdateStatus();
    }

    /// <summary>
    /// Keeps each group exclusive without forcing a choice. When the click unchecked its own button
    /// the method returns at once, so a whole group can end up unchecked and its axis reads as
    /// None.
    /// </summary>
    private static void SelectOne(object sender, params ToggleButton[] choices)
    {
        if (sender is not ToggleButton selected || selected.IsChecked != true)
            return;
        foreach (ToggleButton choice in choices)
            if (choice != null && choice != selected)
                choice.IsChecked = false;
    }

    /// <summary>
    /// Left maps to Minimum and Right to Maximum; Vertical below maps Bottom, not Top, to Minimum.
    /// </summary>
    private LayoutAxisOperation Horizontal =>
        BtnAlignLeft.IsChecked == true ? LayoutAxisOperation.Minimum : BtnAlignHCenter.IsChecked == true ? LayoutAxisOperation.Center : BtnAlignRight.IsChecked == true ? LayoutAxisOperation.Maximum : LayoutAxisOperation.None;

    private LayoutAxisOperation Vertical =>
        BtnAlignBottom.IsChecked == true ? LayoutAxisOperation.Minimum : BtnAlignVCenter.IsChecked == true ? LayoutAxisOperation.Center : BtnAlignTop.IsChecked == true ? LayoutAxisOperation.Maximum : LayoutAxisOperation.None;

    private void UpdateStatus()
    {
        // Does nothing while the status control is null.
        if (StatusText == null)
            return;
        // Null entries for an unset axis are dropped, so Left plus Top gives the two translated
        // labels joined by " + ", and no choice gives an empty text.
        IEnumerable<string> parts = new string[]
        {
            Horizontal == LayoutAxisOperation.None ? null : Tr.T(Horizontal == LayoutAxisOperation.Minimum ? "Align_LeftAlign" : Horizontal == LayoutAxisOperation.Maximum ? "Align_RightAlign" : "Align_HCenter"),
            Vertical == LayoutAxisOperation.None ? null : Tr.T(Vertical == LayoutAxisOperation.Minimum ? "Align_BottomAlign" : Vertical == LayoutAxisOperation.Maximum ? "Align_TopAlign" : "Align_VCenter"),
        }.Where(text => text != null);
        StatusText.Text = string.Join(" + ", parts);
    }

    internal bool TryApply()
    {
        // Page center wins over page edge; with neither radio checked, the last selected object is
        // the target.
        LayoutAlignmentTarget target = RadioPageCenter.IsChecked == true
            ? LayoutAlignmentTarget.PageCenter
            : RadioPageEdge.IsChecked == true
                ? LayoutAlignmentTarget.PageEdge
                : LayoutAlignmentTarget.LastSelected;
        bool ok = _session.TryAlign(Horizontal, Vertical, target, out string status);
        // The session's message replaces the status line, or clears it when null.
        StatusText.Text = status ?? "";
        return ok;
    }

    // === 执行：执行成功后关闭弹窗 ===
    private void BtnExecute_Click(object sender, RoutedEventArgs e)
    {
        if (!TryApply())
            return;
        DialogResult = true;
        Close();
    }

    // === 关闭：按钮直接关闭 ===
    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
