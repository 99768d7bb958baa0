/*
 * Edits a text height that is stored in millimetres but typed in points. The constructor converts
 * the height to a points string and offers 1–72 as choices. Each edit re-parses the text, previews
 * the height in millimetres or inches, and enables Accept only for valid input. On accept, a
 * changed height goes through ApplyToDraft; a false result keeps the dialog open with an error.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    public partial class FontSizeDialog : Window
    {
        private readonly double _InitialHeight;
        private readonly string _InitialPoints;
        private readonly bool _Inches;
        private bool _Ready;

        internal Func<double, bool> ApplyToDraft { get; set; }
        internal double? AcceptedHeightMm { get; private set; }

        internal FontSizeDialog(double heightMm, bool inches)
        {
            _InitialHeight = heightMm;
            _Inches = inches;
            // One point is 25.4/72 mm, so 3.5 mm gives 9.92126, shown as "9.921".
            _InitialPoints = (heightMm * 72d / 25.4d).ToString("0.###", CultureInfo.InvariantCulture);
            InitializeComponent();
            PointsInput.ItemsSource = Enumerable.Range(1, 72);
            PointsInput.Text = _InitialPoints;
            LengthUnit.Text = Tr.T(inches ? "Common_Inch" : "Common_Millimeter");
            // Text set during construction fires PointsChanged; the flag skips refreshes until
            // here.
            _Ready = true;
            RefreshValue();
        }

        private bool ReadHeight(out double height)
        {
            height = _InitialHeight;
            // Unedited text returns the exact original height, not the rounded three-decimal
            // value.
            if (PointsInput.Text == _InitialPoints) return double.IsFinite(height) && height >= 0.001d;
            if (!double.TryParse(PointsInput.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var points) ||
                !double.IsFinite(points) || points <= 0d) return false;
            height = points * 25.4d / 72d;
            return double.IsFinite(height) && height >= 0.001d;
        }

        private void PointsChanged(object sender, TextChangedEventArgs e) { if (_Ready) RefreshValue(); }

        private void RefreshValue()
        {
            var valid = ReadHeight(out var height);
            HeightPreview.Text = valid ? (height / (_Inches ? 25.4d : 1d)).ToString("0.######", CultureInfo.InvariantCulture) : "";
            AcceptButton.IsEnabled = valid;
            ErrorText.Text = valid ? "" : Tr.T("Text_FontSizePositive");
            ErrorText.Visibility = valid ? Visibility.Collapsed : Visibility.Visible;
        }

        internal bool TryAccept()
        {
            if (!ReadHeight(out var height)) { RefreshValue(); return false; }
            // An unchanged height skips the callback, and a null callback counts as success, since
            // null never equals false.
            if (height != _InitialHeight && ApplyToDraft?.Invoke(height) == false)
            {
                ErrorText.Text = Tr.T("Text_FontSizeTargetChanged");
                ErrorText.Visibility = Visibility.Visible;
                return false;
            }
            AcceptedHeightMm = height;
            return true;
        }

        private void AcceptClicked(object sender, RoutedEventArgs e) { if (TryAccept()) DialogResult = true; }
    }
}
