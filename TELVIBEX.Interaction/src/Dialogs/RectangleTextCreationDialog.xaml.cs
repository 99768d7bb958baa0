using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction.Dialogs
{
    /// <summary>
    /// Asks for a new rectangle text: its centre, box size, margins, frame and content. Lengths are
    /// typed in the workspace's unit (inches when the dialog is opened for inches) and come back in
    /// millimetres in Result, which is null until OK accepts the values.
    /// </summary>
    public partial class RectangleTextCreationDialog : Dialog
    {
        private readonly double _Unit;

        public RectangleTextCreationData? Result { get; private set; }

        public RectangleTextCreationDialog(bool inches)
        {
            InitializeComponent();
            // _Unit is millimetres per displayed unit.
            _Unit = inches ? 25.4 : 1;
            UnitLabel.Text = inches ? "in" : "mm";
            _Show(CenterXInput, 0);
            _Show(CenterYInput, 0);
            _Show(WidthInput, 40);
            _Show(HeightInput, 20);
            _Show(TopInput, 1);
            _Show(BottomInput, 1);
            _Show(LeftInput, 1);
            _Show(RightInput, 1);
            ContentInput.Text = "Text";
        }

        private void _Show(TextBox input, double millimeters)
        {
            input.Text = (millimeters / _Unit).ToString("0.###", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Reads a length in millimetres; false (showing why) when the text is no finite number or
        /// lies below the minimum.
        /// </summary>
        private bool _Read(TextBox input, double minimum, out double millimeters)
        {
            millimeters = 0;
            if (double.TryParse(input.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value)
                && double.IsFinite(value) && value * _Unit >= minimum)
            {
                millimeters = value * _Unit;
                return true;
            }
            ValidationError.Text = "Invalid number.";
            ValidationError.Visibility = Visibility.Visible;
            input.Focus();
            input.SelectAll();
            return false;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            ValidationError.Visibility = Visibility.Collapsed;
            if (!_Read(CenterXInput, double.MinValue, out double centerX) || !_Read(CenterYInput, double.MinValue, out double centerY)
                || !_Read(WidthInput, 0.001, out double width) || !_Read(HeightInput, 0.001, out double height)
                || !_Read(TopInput, 0, out double top) || !_Read(BottomInput, 0, out double bottom)
                || !_Read(LeftInput, 0, out double left) || !_Read(RightInput, 0, out double right))
                return;
            Result = new RectangleTextCreationData(centerX, centerY, width, height, top, bottom, left, right,
                ShowFrameInput.IsChecked == true, ContentInput.Text ?? string.Empty);
            DialogResult = true;
        }
    }
}
