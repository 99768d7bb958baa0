using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes
{
    public partial class PathTextSettingsDialog : Window
    {
        private readonly PathText _Target;
        private readonly Core.Topology.Model _SourceDocument;
        private string _OffsetText;
        private string _DistanceText;
        private string _AngleText;
        private bool _ShowsClosedPosition;
        internal Func<bool> CanApplyToTarget { get; set; }

        public PathTextSettingsDialog(PathText target)
        {
            InitializeComponent();
            _Target = target;
            _SourceDocument = target?.OwnerDocument as Core.Topology.Model;
            _SyncFromTarget();
        }

        private static void _AddChoice(ComboBox box, string key, int value)
        {
            var item = new ComboBoxItem { Content = Tr.T(key), Tag = value };
            box.Items.Add(item);
        }

        private static void _SelectChoice(ComboBox box, int value)
        {
            // Tags are compared as invariant text. With no match, the selection becomes null.
            box.SelectedItem = box.Items.Cast<ComboBoxItem>().FirstOrDefault(item => item.Tag?.ToString() == value.ToString(CultureInfo.InvariantCulture));
        }

        private void FlipSideButton_Click(object sender, RoutedEventArgs e)
        {
            // An indeterminate state counts as unchecked, so it becomes checked.
            CkReverseDirection.IsChecked = !(CkReverseDirection.IsChecked == true);
            CkReverseOrder.IsChecked = !(CkReverseOrder.IsChecked == true);
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            // A failed apply keeps the dialog open for correction.
            if (!ApplyToTarget())
                return;
            DialogResult = true;
            Close();
        }

        private void ApplyBtn_Click(object sender, RoutedEventArgs e)
        {
            ApplyToTarget();
        }

        private bool _ReadNumber(System.Windows.Controls.TextBox input, string initialText, double original, out double value)
        {
            value = original;
            // Unchanged text keeps the original value, so display formatting or rounding never
            // alters it.
            if (input.Text == initialText)
                return true;
            // Parses in the current culture and rejects NaN and infinity. On false, value must be
            // ignored.
            if (double.TryParse(input.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) && double.IsFinite(value))
                return true;
            ValidationError.Text = Tr.T("PathText_InvalidNumber");
            ValidationError.Visibility = Visibility.Visible;
            input.Focus();
            input.SelectAll();
            return false;
        }
    }
}
