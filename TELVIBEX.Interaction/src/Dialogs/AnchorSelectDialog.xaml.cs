/*
 * Lets the user pick one of nine anchor cells, A0 to A8, by index, with the given index
 * preselected. OK reads the checked cell back into SelectedAnchorIndex, while Cancel leaves the
 * constructor's value.
 */
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction.Dialogs;

public partial class AnchorSelectDialog : Dialog
{
    public int SelectedAnchorIndex { get; private set; }

    public AnchorSelectDialog(int currentAnchorIndex) : base(null)
    {
        this.InitializeComponent();

        // Any index outside 0 to 8 checks A4, but the property keeps the raw value: opening with
        // 12 checks A4, and OK then yields 4.
        SelectedAnchorIndex = currentAnchorIndex;
        var cell = this._GetCellByIndex(currentAnchorIndex);
        cell.IsChecked = true;
    }

    private RadioButton _GetCellByIndex(int idx)
    {
        return idx switch
        {
            0 => A0,
            1 => A1,
            2 => A2,
            3 => A3,
            4 => A4,
            5 => A5,
            6 => A6,
            7 => A7,
            8 => A8,
            _ => A4
        };
    }

    private int _GetIndexOfCheckedCell()
    {
        if (A0.IsChecked == true) return 0;
        if (A1.IsChecked == true) return 1;
        if (A2.IsChecked == true) return 2;
        if (A3.IsChecked == true) return 3;
        if (A4.IsChecked == true) return 4;
        if (A5.IsChecked == true) return 5;
        if (A6.IsChecked == true) return 6;
        if (A7.IsChecked == true) return 7;
        if (A8.IsChecked == true) return 8;
        // Reached only when no cell is checked, which keeps the earlier index.
        return SelectedAnchorIndex;
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        SelectedAnchorIndex = _GetIndexOfCheckedCell();
        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
