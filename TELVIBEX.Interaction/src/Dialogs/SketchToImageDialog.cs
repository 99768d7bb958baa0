/*
 * Collects settings for turning a sketch into an image: a DPI, a color depth in bits, and a
 * dithering mode that only matters at 1 bit. The constructor builds the rows in code and
 * preselects the format that matches the given bit depth. It then hooks the format box to
 * UpdateUIState, which shows the dithering row and makes the window taller only for 1 bit. The OK
 * handler validates the DPI and format, writes Dpi, BitDepth and DitheringMode, and closes with
 * DialogResult true. After Cancel those properties keep their initial values: 0, 0 and
 * FloydSteinberg.
 */
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Dialogs
{
    public class SketchToImageDialog : Window
    {
        private TextBox _dpiTextBox;
        private ComboBox _bitDepthComboBox;
        private StackPanel _ditheringPanel;
        private ComboBox _ditheringModeComboBox;
        public double Dpi { get; private set; }
        public int BitDepth { get; private set; }
        /// <summary>
        /// OK replaces this starting value with None for every depth other than 1.
        /// </summary>
        public TELVIBEX.Core.Shapes.DitheringMode DitheringMode { get; private set; } = TELVIBEX.Core.Shapes.DitheringMode.FloydSteinberg;

        public SketchToImageDialog(double defaultDpi, int defaultBitDepth)
        {
            Title = TELVIBEX.Resources.Localization.Strings.WTitle_SketchToImage;
            Width = 360;
            Height = 220;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Owner = Application.Current.MainWindow;

            StackPanel panel = new StackPanel { Margin = new Thickness(10) };

            // Row 1: Resolution DPI
            StackPanel row0 = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            row0.Children.Add(new TextBlock { Text = Tr.T("EnterText_ResolutionDpi"), Width = 120, VerticalAlignment = VerticalAlignment.Center });
            // The default is written with the invariant culture, so 96.5 shows as "96.5" in any
            // locale and matches the first parse attempt in the OK handler.
            _dpiTextBox = new TextBox { Width = 180, Text = defaultDpi.ToString(System.Globalization.CultureInfo.InvariantCulture) };
            row0.Children.Add(_dpiTextBox);
            panel.Children.Add(row0);

            // Row 2: 色深类型
            StackPanel row1 = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            row1.Children.Add(new TextBlock { Text = Tr.T("EnterText_ColorFormat"), Width = 120, VerticalAlignment = VerticalAlignment.Center });
            _bitDepthComboBox = new ComboBox { Width = 180, IsEditable = false };

            // Only Bits leaves the dialog, so the 256 Colors and Gray Scale entries both come back
            // as a BitDepth of 8.
            var items = new[]
            {
                new ColorFormatItem { Text = "Black && White ( 1 Bit )", Bits = 1 },
                new ColorFormatItem { Text = "16 Colors ( 4 Bits )", Bits = 4 },
                new ColorFormatItem { Text = "256 Colors ( 8 Bits )", Bits = 8 },
                new ColorFormatItem { Text = "Gray Scale ( 8 Bits )", Bits = 8 }, // Using 8 Bits for grayscale underlying structure
                new ColorFormatItem { Text = "65535 Colors ( 16 Bits )", Bits = 16 },
                new ColorFormatItem { Text = "High Color ( 24 Bits )", Bits = 24 },
                new ColorFormatItem { Text = "True Color ( 32 Bits )", Bits = 32 }
            };

            foreach (var c in items)
            {
                _bitDepthComboBox.Items.Add(c);
            }

            // 设置初始选择项
            ColorFormatItem selectedItem = null;
            // The first match wins, so a defaultBitDepth of 8 selects 256 Colors and never Gray
            // Scale.
            foreach (var c in items)
            {
                if (c.Bits == defaultBitDepth)
                {
                    selectedItem = c;
                    break;
                }
            }
            // When no entry matches, for example a default of 12, the first 8-bit entry (256
            // Colors) is selected.
            if (selectedItem == null)
            {
                foreach (var c in items)
                {
                    if (c.Bits == 8) // Default to 256 Colors
                    {
                        selectedItem = c;
                        break;
                    }
                }
            }

            _bitDepthComboBox.SelectedItem = selectedItem ?? items[0];
            row1.Children.Add(_bitDepthComboBox);
            panel.Children.Add(row1);

            // Row 3: 抖动算法 (仅当选择 1 bit 时显示)
            _ditheringPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            _ditheringPanel.Children.Add(new TextBlock { Text = Tr.T("EnterText_DitheringMode"), Width = 120, VerticalAlignment = VerticalAlignment.Center });
            _ditheringModeComboBox = new ComboBox { Width = 180, IsEditable = false };

            var ditheringItems = new[]
            {
                new DitheringModeItem { Text = Tr.T("EnterText_DitherNone"), Mode = TELVIBEX.Core.Shapes.DitheringMode.None },
                new DitheringModeItem { Text = "Floyd-Steinberg", Mode = TELVIBEX.Core.Shapes.DitheringMode.FloydSteinberg },
                new DitheringModeItem { Text = "Jarvis-Judice-Ninke", Mode = TELVIBEX.Core.Shapes.DitheringMode.JarvisJudiceNinke },
                new DitheringModeItem { Text = "Stucki", Mode = TELVIBEX.Core.Shapes.DitheringMode.Stucki },
                new DitheringModeItem { Text = "Burkes", Mode = TELVIBEX.Core.Shapes.DitheringMode.Burkes },
                new DitheringModeItem { Text = "Sierra", Mode = TELVIBEX.Core.Shapes.DitheringMode.Sierra },
                new DitheringModeItem { Text = "Atkinson", Mode = TELVIBEX.Core.Shapes.DitheringMode.Atkinson },
                new DitheringModeItem { Text = "Ordered (Bayer 8x8)", Mode = TELVIBEX.Core.Shapes.DitheringMode.OrderedBayer8x8 }
            };

            foreach (var item in ditheringItems)
            {
                _ditheringModeComboBox.Items.Add(item);
            }

            // Index 1 of ditheringItems is the Floyd-Steinberg entry.
            _ditheringModeComboBox.SelectedItem = ditheringItems[1]; // FloydSteinberg by default
            _ditheringPanel.Children.Add(_ditheringModeComboBox);
            panel.Children.Add(_ditheringPanel);

            // The handler is attached only after _ditheringPanel exists, because UpdateUIState
            // reads it.
            _bitDepthComboBox.SelectionChanged += (s, e) => UpdateUIState();
            // The format was preselected before the handler was attached, so this call applies the
            // starting row visibility and window height.
            UpdateUIState();

            // Row 4: 按键
            StackPanel buttonPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };

            Button okButton = new Button { Content = Tr.T("Common_OK"), Width = 60, Margin = new Thickness(0, 0, 10, 0) };
            Button cancelButton = new Button { Content = Tr.T("Common_Cancel"), Width = 60 };

            okButton.Click += (s, e) =>
            {
                // The invariant culture is tried first, then the current culture.
                // NumberStyles.Float does not allow group separators, so "300,5" fails the
                // invariant parse. Under a culture that uses a comma as the decimal mark, it then
                // parses as 300.5.
                if (!double.TryParse(_dpiTextBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double dpi) &&
                    !double.TryParse(_dpiTextBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out dpi))
                {
                    MessageBox.Show(this, TELVIBEX.Resources.Localization.Strings.MB_PleaseEnterValidDpi, TELVIBEX.Resources.Localization.Strings.MB_Title_InvalidInput, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // A parse can still yield NaN or infinity from text such as "NaN", and zero or
                // negative values parse fine, so all of these are rejected here.
                if (double.IsNaN(dpi) || double.IsInfinity(dpi) || dpi <= 0)
                {
                    MessageBox.Show(this, TELVIBEX.Resources.Localization.Strings.MB_InvalidDpi, TELVIBEX.Resources.Localization.Strings.MB_Title_InvalidInput, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                ColorFormatItem selectedFormat = _bitDepthComboBox.SelectedItem as ColorFormatItem;
                // This branch is reached only if the combo box has lost its selection, because the
                // constructor always sets one.
                if (selectedFormat == null)
                {
                    MessageBox.Show(this, TELVIBEX.Resources.Localization.Strings.MB_PleaseChooseColorFormat, TELVIBEX.Resources.Localization.Strings.MB_Title_InvalidInput, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var selectedDithering = _ditheringModeComboBox.SelectedItem as DitheringModeItem;

                Dpi = dpi;
                BitDepth = selectedFormat.Bits;
                // At 1 bit the chosen mode is used, with FloydSteinberg if none is selected. At
                // any other depth the mode is forced to None, so 24 bits gives None even if a mode
                // was picked earlier.
                DitheringMode = BitDepth == 1 ? (selectedDithering?.Mode ?? TELVIBEX.Core.Shapes.DitheringMode.FloydSteinberg) : TELVIBEX.Core.Shapes.DitheringMode.None;

                // The three properties are written before DialogResult, so they are already set
                // when the caller's ShowDialog returns.
                DialogResult = true;
                Close();
            };

            cancelButton.Click += (s, e) =>
            {
                DialogResult = false;
                Close();
            };

            buttonPanel.Children.Add(okButton);
            buttonPanel.Children.Add(cancelButton);
            panel.Children.Add(buttonPanel);

            Content = panel;
        }

        /// <summary>
        /// Shows the dithering row and sets the height to 260 only when the selected format has 1
        /// bit. Otherwise, including when nothing is selected, the row collapses and the height
        /// returns to 220.
        /// </summary>
        private void UpdateUIState()
        {
            var selected = _bitDepthComboBox.SelectedItem as ColorFormatItem;
            bool show1Bit = selected?.Bits == 1;
            _ditheringPanel.Visibility = show1Bit ? Visibility.Visible : Visibility.Collapsed;
            Height = show1Bit ? 260 : 220;
        }

        /// <summary>
        /// The items are added as plain objects with no display template, so the combo box shows
        /// the result of ToString, which returns Text.
        /// </summary>
        private class ColorFormatItem
        {
            public string Text { get; set; }
            public int Bits { get; set; }
            public override string ToString() => Text;
        }

        /// <summary>
        /// Follows the same ToString display rule as ColorFormatItem, and carries the DitheringMode
        /// that OK reports.
        /// </summary>
        private class DitheringModeItem
        {
            public string Text { get; set; }
            public TELVIBEX.Core.Shapes.DitheringMode Mode { get; set; }
            public override string ToString() => Text;
        }
    }
}
