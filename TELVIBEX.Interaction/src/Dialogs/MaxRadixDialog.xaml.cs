/*
 * Modal dialog that edits a maximum radix: it shows and preselects the current value, and OK
 * stores the entry clamped to 2..64, so 100 becomes 64.
 */
using System.Windows;

namespace TELVIBEX.Interaction.Dialogs
{
    public partial class MaxRadixDialog : Window
    {
        public int MaxRadix { get; private set; }

        public MaxRadixDialog(int maxRadix)
        {
            InitializeComponent();
            MaxRadix = maxRadix;
            TbMaxRadix.Text = maxRadix.ToString();
            TbMaxRadix.SelectAll();
            TbMaxRadix.Focus();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // Unparseable text keeps the dialog open with MaxRadix unchanged.
            if (!int.TryParse(TbMaxRadix.Text, out int val)) return;
            if (val < 2) val = 2;
            else if (val > 64) val = 64;
            MaxRadix = val;
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
