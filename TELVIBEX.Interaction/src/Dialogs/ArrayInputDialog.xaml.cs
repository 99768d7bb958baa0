/*
 * A WPF modal dialog that collects a row count and a positive row spacing, screening keystrokes as
 * they are typed and re-validating both values on OK. Read RowCount and RowSpacing after
 * ShowDialog returns true; on cancel they keep their initial values of 2 and 10.0.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using TELVIBEX.Resources.Localization;
using System.Globalization;    

namespace TELVIBEX.Interaction.Dialogs
{
    /// <summary>
    /// Dialog for creating an array with specified parameters
    /// </summary>
    public partial class ArrayInputDialog : Window
    {
        /// <summary>
        /// Number of rows in the array
        /// </summary>
        public int RowCount { get; private set; } = 2;

        /// <summary>
        /// Spacing between rows in array units
        /// </summary>
        public double RowSpacing { get; private set; } = 10.0;

        /// <summary>
        /// Creates a new array input dialog
        /// </summary>
        public ArrayInputDialog()
        {
            InitializeComponent();
        }

        private void OnOk_Click(object sender, RoutedEventArgs e)
        {
            // A value that fails to parse or is below 1 shows a warning and leaves DialogResult
            // unset, so the dialog stays open.
            if (!int.TryParse(RowCountBox.Text, out int rows) || rows < 1)
            {
                MessageBox.Show(Tr.T("ArrayInput_RowsInvalid"), Tr.T("ArrayInput_Title"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Parsing uses the current culture, so "2,5" is accepted where comma is the decimal
            // separator. Zero and negative values are rejected.
            if (!double.TryParse(RowSpacingBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double spacing) || spacing <= 0)
            {
                MessageBox.Show(Tr.T("ArrayInput_SpacingInvalid"), Tr.T("ArrayInput_Title"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The properties are set only after both checks pass, so a rejected entry never
            // overwrites them.
            RowCount = rows;
            RowSpacing = spacing;
            DialogResult = true;
        }

        private void OnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void OnIntInput(object sender, TextCompositionEventArgs e)
        {
            // Each typed piece must parse as an int on its own, so "-" is blocked and negative
            // counts cannot be started.
            e.Handled = !int.TryParse(e.Text, out _);
        }

        private void OnDoubleInput(object sender, TextCompositionEventArgs e)
        {
            var textBox = (TextBox)sender;
            // Builds the text as it would read once the keystroke replaces the selection. For
            // example, "12" plus a typed "." gives "12.", which parses and is allowed in cultures
            // that use "." as the decimal separator.
            string fullText = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength)
                .Insert(textBox.SelectionStart, e.Text);
            e.Handled = !double.TryParse(fullText, NumberStyles.Float, CultureInfo.CurrentCulture, out _);
        }
    }
}
