/*
 * Asks for a pen name in a text box prefilled with the initial value and, when OK is clicked or
 * Enter is pressed, returns the text through PenName.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using TELVIBEX.Core;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction.Panels.Laser
{
    public partial class PenNameDialog : Dialog
    {
        public string PenName { get; private set; }

        public PenNameDialog(string initial) : base(null)
        {
            InitializeComponent();
            // A null initial name shows an empty box.
            txtName.Text = initial ?? "";
            // Focus and selection wait until Loaded; selecting everything lets typing replace the
            // initial name.
            Loaded += (_, _) =>
            {
                txtName.Focus();
                txtName.SelectAll();
            };
        }

        private void OnOk_Click(object sender, RoutedEventArgs e)
        {
            // PenName is set only here, without trimming or validation, so it can be empty; after
            // Cancel it stays null.
            PenName = txtName.Text ?? "";
            DialogResult = true;
            Close();
        }

        private void OnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void OnTextKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter takes the same path as OK, and Handled stops further handling of the key.
                OnOk_Click(sender, e);
                e.Handled = true;
            }
        }
    }
}
