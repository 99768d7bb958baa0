/*
 * A dialog for entering a point, either as absolute coordinates or as an offset from the point it
 * was opened with. Values are shown to three decimals. Unchecking relative mode restores the
 * starting point's values. On OK, the three fields are parsed into ResultPosition and DialogResult
 * is set to true.
 */
using System.Windows;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window.Auxiliary
{
    public partial class CoordInputWindow : System.Windows.Window
    {
        /// <summary>
        /// The base for relative offsets, and the values restored when relative mode is turned off.
        /// It is set only in the constructor.
        /// </summary>
        private Pnt _OriginalPosition;
        /// <summary>
        /// Assigned only by a successful OK. A cancelled or invalid dialog leaves it unassigned by
        /// this class.
        /// </summary>
        public Pnt ResultPosition { get; private set; }

        public CoordInputWindow(Pnt currentPos)
        {
            InitializeComponent();
            _OriginalPosition = currentPos;
            PrevPointText.Text = $"({currentPos.X:F3}, {currentPos.Y:F3}, {currentPos.Z:F3})";
            UpdateInputsFromPosition(_OriginalPosition);
        }

        /// <summary>
        /// Locks the dialog into relative mode by disabling the checkbox. The fields are zeroed, so
        /// pressing OK without edits returns the starting point.
        /// </summary>
        public void SetRelativeModeForced()
        {
            RelativeCheckBox.IsChecked = true;
            RelativeCheckBox.IsEnabled = false;
            InputX.Text = "0.000";
            InputY.Text = "0.000";
            InputZ.Text = "0.000";
        }

        public void HidePreviousPointInfo()
        {
            PrevPointPanel.Visibility = Visibility.Collapsed;
        }

        private void UpdateInputsFromPosition(Pnt pos)
        {
            InputX.Text = pos.X.ToString("F3");
            InputY.Text = pos.Y.ToString("F3");
            InputZ.Text = pos.Z.ToString("F3");
        }

        private void RelativeCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // Zeroed fields in relative mode mean "no offset". Absolute mode shows the starting
            // point again.
            if (RelativeCheckBox.IsChecked == true)
            {
                InputX.Text = "0.000";
                InputY.Text = "0.000";
                InputZ.Text = "0.000";
            }
            else
            {
                UpdateInputsFromPosition(_OriginalPosition);
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // All three fields must parse; parsing and the F3 display both use the current
            // culture.
            if (double.TryParse(InputX.Text, out double x) &&
                double.TryParse(InputY.Text, out double y) &&
                double.TryParse(InputZ.Text, out double z))
            {
                if (RelativeCheckBox.IsChecked == true)
                {
                    // Example: start (1, 2, 3) with inputs 0.5, 0, -1 gives (1.5, 2, 2).
                    ResultPosition = new Pnt(_OriginalPosition.X + x, _OriginalPosition.Y + y, _OriginalPosition.Z + z);
                }
                else
                {
                    ResultPosition = new Pnt(x, y, z);
                }
                DialogResult = true;
                Close();
            }
            else
            {
                // Any field that fails to parse keeps the dialog open and leaves ResultPosition
                // unchanged.
                MessageBox.Show(Strings.MB_PleaseEnterValidNumber, Strings.MB_Title_Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
