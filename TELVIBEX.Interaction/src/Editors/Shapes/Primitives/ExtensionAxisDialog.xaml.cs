/*
 * Edits an extension axis's unit type, minimum and maximum speed, and acceleration time. When
 * given a target, the dialog loads its values, and the unit combo's index maps directly to the
 * ExtensionAxisUnit value. The speed unit labels follow the selected unit. OK writes back only the
 * fields whose text parses and closes with DialogResult true; Cancel changes nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Shapes.Primitives;
using System.Globalization;

namespace TELVIBEX.Interaction.Editors.Shapes.Primitives
{
    public partial class ExtensionAxisDialog : Window
    {
        private readonly ExtensionAxis _Target;

        /// <summary>
        /// Used alone, this leaves _Target null, so OK only closes the dialog.
        /// </summary>
        public ExtensionAxisDialog()
        {
            InitializeComponent();
            // Subscribed before any load, so setting SelectedIndex in _LoadFromTarget also
            // refreshes the labels.
            cmbUnit.SelectionChanged += (_, __) => _UpdateUnitLabels();
        }

        public ExtensionAxisDialog(ExtensionAxis target) : this()
        {
            _Target = target;
            if (_Target != null)
                _LoadFromTarget();
        }

        private void _LoadFromTarget()
        {
            // Relies on the combo items being in the same order as the enum values.
            cmbUnit.SelectedIndex = (int)_Target.UnitType;
            // "0.###" keeps at most three decimals, so 12.34567 shows as 12.346 and is saved
            // rounded if OK is pressed.
            txtMinSpeed.Text = _Target.MinSpeed.ToString("0.###", CultureInfo.InvariantCulture);
            txtMaxSpeed.Text = _Target.MaxSpeed.ToString("0.###", CultureInfo.InvariantCulture);
            txtAccel.Text = _Target.AccelTimeMs.ToString(CultureInfo.InvariantCulture);
            // Needed when SelectedIndex did not change, because SelectionChanged does not fire
            // then.
            _UpdateUnitLabels();
        }

        private void _UpdateUnitLabels()
        {
            // Index 1 is mm/s and index 2 is deg/s; any other index, including -1 for no
            // selection, shows pulses per second.
            string unit = cmbUnit.SelectedIndex switch
            {
                1 => TELVIBEX.Resources.Localization.Tr.T("Common_MmPerSec"),
                2 => TELVIBEX.Resources.Localization.Tr.T("Common_DegPerSec"),
                _ => TELVIBEX.Resources.Localization.Tr.T("Common_PulsePerSec")
            };
            lblMinUnit.Text = unit;
            lblMaxUnit.Text = unit;
        }

        private void OnOk_Click(object sender, RoutedEventArgs e)
        {
            if (_Target != null)
            {
                // No selection is stored as unit value 0.
                _Target.UnitType = (ExtensionAxisUnit)(cmbUnit.SelectedIndex >= 0 ? cmbUnit.SelectedIndex : 0);
                // Unparsable text keeps the target's existing value instead of failing.
                if (double.TryParse(txtMinSpeed.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double minSpeed))
                    _Target.MinSpeed = minSpeed;
                if (double.TryParse(txtMaxSpeed.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double maxSpeed))
                    _Target.MaxSpeed = maxSpeed;
                if (int.TryParse(txtAccel.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int accel))
                    _Target.AccelTimeMs = accel;
            }

            DialogResult = true;
            Close();
        }

        private void OnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
