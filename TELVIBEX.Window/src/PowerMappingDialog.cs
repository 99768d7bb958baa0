/*
 * Shows an eleven-row table that pairs fixed power levels (0 to 100 in steps of 10) with editable
 * values, and writes the edited values back into the caller's list when OK is pressed. The
 * constructor keeps the caller's list reference, builds the XAML, then BuildRows adds one grid per
 * row to RowsHost and stores each editable TextBox in _actualBoxes by row index. Ok_OnClick reads
 * those boxes back in the same index order. Closing through Close_OnClick leaves the list
 * untouched.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace TELVIBEX.Window
{
    public partial class PowerMappingDialog : System.Windows.Window
    {
        private const int Rows = 11;
        private static readonly int[] _powerColumn = [0, 10, 20, 30, 40, 50, 60, 70, 80, 90, 100];
        private readonly TextBox[] _actualBoxes = new TextBox[Rows];
        /// <summary>
        /// The caller's own list, not a copy; Ok_OnClick rewrites it in place, so the caller reads
        /// the result from the same object it passed in.
        /// </summary>
        private readonly List<double> _values;

        public PowerMappingDialog(List<double> values)
        {
            _values = values;
            InitializeComponent();
            // Must follow InitializeComponent, because BuildRows adds rows to RowsHost, which the
            // XAML creates.
            BuildRows();
        }

        private void BuildRows()
        {
            for (var i = 0; i < Rows; i++)
            {
                var row = new Grid { Margin = new Thickness(0, 1, 0, 1) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var powerBox = new Border
                {
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0xD0, 0xD0, 0xD0)),
                    BorderThickness = new Thickness(1),
                    Background = new SolidColorBrush(Color.FromRgb(0xF5, 0xF5, 0xF5)),
                    Height = 26,
                    Margin = new Thickness(0, 2, 4, 2),
                    Child = new TextBlock
                    {
                        Text = _powerColumn[i].ToString(),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                Grid.SetColumn(powerBox, 0);
                row.Children.Add(powerBox);

                var actualBox = new TextBox
                {
                    Height = 26,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(4, 2, 0, 2),
                    Text = (i < _values.Count ? _values[i] : 0).ToString(CultureInfo.InvariantCulture)
                };
                // Gives each value box a stable id by row index, e.g. "PowerMappingActual3" for
                // the 30 row.
                AutomationProperties.SetAutomationId(actualBox, $"PowerMappingActual{i}");
                Grid.SetColumn(actualBox, 1);
                row.Children.Add(actualBox);
                _actualBoxes[i] = actualBox;

                RowsHost.Items.Add(row);
            }
        }

        private void Ok_OnClick(object sender, RoutedEventArgs e)
        {
            // The list is cleared and refilled with exactly Rows entries, so a shorter list grows
            // to 11 and any entries beyond the eleventh are dropped.
            _values.Clear();
            for (var i = 0; i < Rows; i++)
            {
                // Text that does not parse becomes 0, e.g. "abc" gives 0, while NumberStyles.Float
                // accepts exponents, so "1e2" gives 100.
                var v = double.TryParse(_actualBoxes[i].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
                _values.Add(v);
            }
            DialogResult = true;
            Close();
        }

        private void Close_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
