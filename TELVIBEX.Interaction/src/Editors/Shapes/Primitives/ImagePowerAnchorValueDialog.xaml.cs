/*
 * Asks for a single number tied to a gray range, shown as "start-end", and returns it through
 * Value when OK is pressed. Input that cannot be parsed shows a hint and leaves the dialog open.
 * Parsed values are clamped to 0–100.
 */
using System;
using System.Globalization;
using System.Windows;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes.Primitives
{
    public partial class ImagePowerAnchorValueDialog : Window
    {
        public double Value { get; private set; }

        public ImagePowerAnchorValueDialog(string title, int startGray, int endGray, double initialValue)
        {
            InitializeComponent();
            Title = title;
            RangeText.Text = $"{startGray}-{endGray}";
            // The initial value is shown with one decimal in invariant form, e.g. 5 becomes "5.0".
            ValueBox.Text = initialValue.ToString("0.0", CultureInfo.InvariantCulture);
            Loaded += (_, _) =>
            {
                ValueBox.Focus();
                ValueBox.SelectAll();
            };
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (!TryParsePower(ValueBox.Text, out var parsed))
            {
                MessageBox.Show(this, Tr.T("Image_PowerRangeHint"), Tr.T("Image_Tip"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Value is set only on a successful OK, so after a cancel it keeps its default of 0.
            Value = parsed;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private static bool TryParsePower(string? text, out double value)
        {
            // Invariant parsing is tried first, then the current culture. For example, "12,5"
            // fails under invariant rules, because Float does not allow group separators, but it
            // parses as 12.5 in a culture that uses a comma as the decimal mark.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
                double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
            {
                // Out-of-range numbers are accepted but clamped, e.g. 150 becomes 100 and -3
                // becomes 0.
                value = Math.Clamp(value, 0.0, 100.0);
                return true;
            }

            value = 0.0;
            return false;
        }
    }
}
