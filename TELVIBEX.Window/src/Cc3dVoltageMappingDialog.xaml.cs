/*
 * Dialog that edits two analog voltage mappings, DA1 and DA2, as rows of power percentage against
 * volts. The constructor builds 11 or 41 rows by interpolating each supplied mapping, or a linear
 * default, at evenly spaced percentages. TryAccept parses and checks every box, then publishes
 * Da1Voltages and Da2Voltages. A channel with no edited box returns a copy of its original list.
 * OK closes the dialog only when TryAccept succeeds.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TELVIBEX.Laser.Protocol.CC3D;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window {
    public partial class Cc3dVoltageMappingDialog : System.Windows.Window {
        /// <summary>
        /// Indexed [channel, row]. _initialText mirrors it so that edits can be detected.
        /// </summary>
        private readonly TextBox[,] _boxes;
        private readonly int _pointCount;
        private readonly string[,] _initialText;
        /// <summary>
        /// Kept as passed in, possibly null, so an unedited channel can be returned unchanged.
        /// </summary>
        private readonly IReadOnlyList<double>[] _original;
        internal List<double> Da1Voltages { get; private set; }
        internal List<double> Da2Voltages { get; private set; }

        public Cc3dVoltageMappingDialog(IReadOnlyList<double> da1, IReadOnlyList<double> da2) {
            InitializeComponent();
            _original = [da1, da2];
            // A 41-entry list on either channel gives both channels 41 rows. Any other count gives
            // 11.
            _pointCount = (da1?.Count == 41 || da2?.Count == 41) ? 41 : 11;
            _boxes = new TextBox[2, _pointCount];
            _initialText = new string[2, _pointCount];
            var mappings = new[] { da1 ?? CC3DAnalogPowerOutput.LinearVoltages(), da2 ?? CC3DAnalogPowerOutput.LinearVoltages() };
            for(var row = 0; row < _pointCount; row++) {
                var grid = new UniformGrid { Columns = 3, Margin = new Thickness(0, 2, 0, 2) };
                // The row percentage is row·100/(count − 1). With 11 points that is 0, 10, …, 100;
                // with 41 points the step is 2.5.
                grid.Children.Add(new TextBlock { Text = (row * 100.0 / (_pointCount - 1)).ToString("0.#", CultureInfo.InvariantCulture) + "%", VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center });
                for(var channel = 0; channel < 2; channel++) {
                    var box = new TextBox {
                        Height = 29,
                        Margin = new Thickness(4, 0, 4, 0),
                        VerticalContentAlignment = VerticalAlignment.Center,
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                        IsReadOnly = row == 0,
                        Text = CC3DAnalogPowerOutput.InterpolateMapping(mappings[channel], row * 100.0 / (_pointCount - 1)).ToString("0.#####", CultureInfo.InvariantCulture)
                    };
                    AutomationProperties.SetAutomationId(box, $"Cc3dVoltageDa{channel + 1}Point{row}");
                    box.TextChanged += delegate { ErrorText.Text = ""; };
                    _boxes[channel, row] = box; _initialText[channel, row] = box.Text; grid.Children.Add(box);
                }
                RowsHost.Children.Add(grid);
            }
        }

        internal bool TryAccept() {
            var values = new[] { new List<double>(), new List<double>() };
            // Checks channel by channel, so the first bad DA1 box is reported before any DA2 box.
            for(var channel = 0; channel < 2; channel++) for(var row = 0; row < _pointCount; row++) {
                var box = _boxes[channel, row];
                // Invariant-culture parsing is tried first, then the current culture. A value must
                // be finite and within 0–4 V inclusive, and row 0 must be 0.
                if(!double.TryParse(box.Text, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var voltage) && !double.TryParse(box.Text, System.Globalization.NumberStyles.Float, CultureInfo.CurrentCulture, out voltage) || !double.IsFinite(voltage) || voltage < 0 || voltage > 4 || (row == 0 && voltage != 0)) {
                    ErrorText.Text = string.Format(CultureInfo.CurrentCulture, Tr.T("Cc3dVoltageMap_Invalid"), channel + 1, row * 100.0 / (_pointCount - 1)); box.Focus(); box.SelectAll(); return false;
                }
                values[channel].Add(voltage);
            }
            Da1Voltages = PreserveUnchangedChannel(0, values[0]);
            Da2Voltages = PreserveUnchangedChannel(1, values[1]);
            ErrorText.Text = ""; return true;
        }

        private List<double> PreserveUnchangedChannel(int channel, List<double> values) {
            var original = _original[channel];
            // A single box whose text differs from its initial text makes the whole channel use
            // the parsed values.
            for(var row = 0; row < _pointCount; row++) if(_boxes[channel, row].Text != _initialText[channel, row]) return values;
            // No edits: returns a copy of the original, or null if none was supplied.
            return original is null ? null : new List<double>(original);
        }
        private void Ok_Click(object sender, RoutedEventArgs e) { if(TryAccept()) DialogResult = true; }
        /// <summary>
        /// Fills a linear 0–4 V ramp without validating. For example, with 11 points row 5 becomes
        /// 2 V. The changed text marks those channels as edited.
        /// </summary>
        private void Reset_Click(object sender, RoutedEventArgs e) { for(var channel = 0; channel < 2; channel++) for(var row = 0; row < _pointCount; row++) _boxes[channel, row].Text = (row * 4.0 / (_pointCount - 1)).ToString("0.#####", CultureInfo.InvariantCulture); ErrorText.Text = ""; }
    }
}
