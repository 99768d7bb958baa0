/*
 * Builds the control rows of the barcode settings dialog and writes the edited settings back to
 * the target shape. Static helpers place labelled text boxes, spinners and combo boxes into grid
 * cells and return the input control, so the caller can read it later. OkBtn_Click calls
 * ApplySettings, which checks that the source document and body are still current, runs the
 * validators, commits an undo checkpoint when the fill changes and copies the fill draft. It then
 * compares control snapshots from CaptureFieldState with the stored initial snapshots to pick
 * which field groups to apply. HasChanges comes from comparing the serialized target before and
 * after.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using TELVIBEX.Core.Shapes;
using TextAlignment = System.Windows.TextAlignment;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core.Topology;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Interaction.Editors.Shapes;

namespace TELVIBEX.Interaction.Editors.Shapes.Primitives
{
    public partial class BarCodeSettingsDialog : Window
    {
        /// <summary>
        /// Each control is null-checked, so this can run before every control exists. Fixed size
        /// disables the free size boxes and enables the fixed X/Y boxes. For example, with circle
        /// checked and fixed size off, the diameter panel shows and its box is enabled, module
        /// width is disabled and the dot multiplier combo is enabled.
        /// </summary>
        void _UpdateDataMatrixDependentControls()
        {
            bool circle = _DataMatrixCircleModeCheck?.IsChecked == true;
            bool rectangle = _DataMatrixRectangleModeCheck?.IsChecked == true;
            bool point = _DataMatrixPointModeCheck?.IsChecked == true;
            bool fixedSize = _DataMatrixFixedSizeCheck?.IsChecked == true;
            if (_CircleDiameterPanel != null)
                _CircleDiameterPanel.Visibility = circle ? Visibility.Visible : Visibility.Collapsed;
            if (_CircleDiameterBox != null)
                _CircleDiameterBox.IsEnabled = circle && !fixedSize;
            if (_RectangleHeightPanel != null)
                _RectangleHeightPanel.Visibility = rectangle ? Visibility.Visible : Visibility.Collapsed;
            if (_RectangleHeightBox != null)
                _RectangleHeightBox.IsEnabled = rectangle && !fixedSize;
            if (_DataMatrixModuleWidthBox != null)
                _DataMatrixModuleWidthBox.IsEnabled = !fixedSize && !circle;
            if (_DataMatrixFixedXBox != null)
                _DataMatrixFixedXBox.IsEnabled = fixedSize;
            if (_DataMatrixFixedYBox != null)
                _DataMatrixFixedYBox.IsEnabled = fixedSize;
            if (_DataMatrixDotMultiplierCombo != null)
                _DataMatrixDotMultiplierCombo.IsEnabled = point || circle;
        }

        /// <summary>
        /// When none of the three mode checkboxes exist, the target's stored mode is returned
        /// unchanged. Otherwise the first checked box wins, in the order circle, rectangle, point.
        /// If none is checked, or the checkboxes and the target are all null, the result is Normal.
        /// </summary>
        DataMatrixDrawMode _GetSelectedDataMatrixDrawMode()
        {
            if (_DataMatrixCircleModeCheck == null && _DataMatrixRectangleModeCheck == null && _DataMatrixPointModeCheck == null && _Target != null)
                return _Target.DataMatrixDrawMode;

            if (_DataMatrixCircleModeCheck?.IsChecked == true)
                return DataMatrixDrawMode.Circle;
            if (_DataMatrixRectangleModeCheck?.IsChecked == true)
                return DataMatrixDrawMode.Rectangle;
            if (_DataMatrixPointModeCheck?.IsChecked == true)
                return DataMatrixDrawMode.Point;
            return DataMatrixDrawMode.Normal;
        }

        /// <summary>
        /// Takes three grid columns: the label at column, the box at column + 1 and the unit label
        /// at column + 2.
        /// </summary>
        static TextBox AddValue(Grid grid, string label, string value, string unit, int row, int column)
        {
            AddLabel(grid, label, row, column);
            TextBox box = new TextBox
            {
                Width = 64,
                Height = 22,
                Text = value,
                TextAlignment = TextAlignment.Right,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center
            };
            Grid.SetRow(box, row);
            Grid.SetColumn(box, column + 1);
            grid.Children.Add(box);
            AddLabel(grid, unit, row, column + 2);
            return box;
        }

        /// <summary>
        /// Packs the label, the box and the unit into one horizontal panel that spans two columns.
        /// The unit text is only added when it is not null or empty.
        /// </summary>
        static TextBox AddSmallValue(Grid grid, string label, string value, string unit, int row, int column)
        {
            StackPanel panel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            panel.Children.Add(new TextBlock { Text = label, MinWidth = 16, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            TextBox box = new TextBox
            {
                Width = 58,
                Height = 22,
                Text = value,
                TextAlignment = TextAlignment.Right,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center
            };
            panel.Children.Add(box);
            if (!string.IsNullOrEmpty(unit))
                panel.Children.Add(new TextBlock { Text = unit, Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
            Grid.SetRow(panel, row);
            Grid.SetColumn(panel, column);
            Grid.SetColumnSpan(panel, 2);
            grid.Children.Add(panel);
            return box;
        }

        /// <summary>
        /// The edit box takes whole numbers from 1 to 144.
        /// </summary>
        static TextBox AddSpinnerRow(Grid grid, string label, string value, int row, int column, string automationId)
        {
            StackPanel panel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            panel.Children.Add(new TextBlock { Text = label, Width = 18, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            ValueEditBox box = new ValueEditBox
            {
                Width = 46,
                Height = 22,
                Text = value,
                TextAlignment = TextAlignment.Right,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                MinValue = 1,
                MaxValue = 144,
                Precision = 0,
                Units = ValueUnits.None
            };
            _SetAutomationId(box, automationId);
            // The text is parsed as an invariant integer. If parsing fails, Value is not set from
            // the text.
            if (double.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out double parsed))
                box.Value = parsed;

            Grid spinGrid = new Grid
            {
                Width = 16,
                Height = 22,
                Margin = new Thickness(1, 0, 0, 0)
            };
            spinGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(11) });
            spinGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(11) });

            RepeatButton up = CreateSpinButton(true);
            RepeatButton down = CreateSpinButton(false);
            // The spin buttons get the row's automation id with "Up" or "Down" appended.
            _SetAutomationId(up, automationId + "Up");
            _SetAutomationId(down, automationId + "Down");
            Grid.SetRow(up, 0);
            Grid.SetRow(down, 1);
            spinGrid.Children.Add(up);
            spinGrid.Children.Add(down);

            // Each button snaps to the neighbouring whole number and then clamps. Up turns 3.6
            // into 4 (floor 3 + 1), and 144 stays 144. Down turns 3.2 into 3 (ceiling 4 − 1), and
            // 1 stays 1.
            up.Click += (s, e) => box.Value = Math.Min(box.MaxValue, Math.Floor(box.Value) + 1);
            down.Click += (s, e) => box.Value = Math.Max(box.MinValue, Math.Ceiling(box.Value) - 1);

            panel.Children.Add(box);
            panel.Children.Add(spinGrid);
            Grid.SetRow(panel, row);
            Grid.SetColumn(panel, column);
            Grid.SetColumnSpan(panel, 2);
            grid.Children.Add(panel);
            return box;
        }

        /// <summary>
        /// Each button is 11 high, so the two stacked buttons fill the 22-high spin grid, one per
        /// 11-high row.
        /// </summary>
        static RepeatButton CreateSpinButton(bool isUp)
        {
            RepeatButton button = new RepeatButton
            {
                Width = 16,
                Height = 11,
                Padding = new Thickness(0),
                Background = new SolidColorBrush(Color.FromRgb(240, 240, 240)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(160, 160, 160)),
                BorderThickness = new Thickness(1),
                FocusVisualStyle = null
            };
            button.Content = CreateSpinArrow(isUp);
            return button;
        }

        /// <summary>
        /// Draws a closed, filled triangle in an 8×5 box that points up or down. Freezing makes the
        /// geometry immutable before it is assigned.
        /// </summary>
        static Path CreateSpinArrow(bool isUp)
        {
            StreamGeometry geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                if (isUp)
                {
                    ctx.BeginFigure(new Point(0, 5), true, true);
                    ctx.LineTo(new Point(4, 0), true, false);
                    ctx.LineTo(new Point(8, 5), true, false);
                }
                else
                {
                    ctx.BeginFigure(new Point(0, 0), true, true);
                    ctx.LineTo(new Point(4, 5), true, false);
                    ctx.LineTo(new Point(8, 0), true, false);
                }
            }
            geometry.Freeze();
            Path path = new Path
            {
                Data = geometry,
                Fill = Brushes.Black,
                Stroke = Brushes.Black,
                StrokeThickness = 1,
                Width = 8,
                Height = 5,
                Stretch = System.Windows.Media.Stretch.Fill
            };
            return path;
        }

        /// <summary>
        /// Returns 1 only when the trimmed content is non-empty and made only of '0' and '1'. For
        /// example, " 0101 " gives 1, while "" and "012" give 0. Null is treated as empty.
        /// </summary>
        static int _GetUserDefineDataMode(string content)
        {
            content = (content ?? "").Trim();
            bool isBinary = content.Length > 0 && content.All(ch => ch == '0' || ch == '1');
            return isBinary ? 1 : 0;
        }

        /// <summary>
        /// The combo sits at column + 1, spans two columns and starts on the first item.
        /// </summary>
        static ComboBox AddComboRow(Grid grid, string label, string[] items, int row, int column, double width = 110)
        {
            AddLabel(grid, label, row, column);
            ComboBox combo = new ComboBox
            {
                Width = width,
                Height = 22,
                ItemsSource = items,
                SelectedIndex = 0,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };
            Grid.SetRow(combo, row);
            Grid.SetColumn(combo, column + 1);
            Grid.SetColumnSpan(combo, 2);
            grid.Children.Add(combo);
            return combo;
        }

        /// <summary>
        /// The mirror box copies the source text once, when it is created. Each later edit in the
        /// mirror is pushed into the source box. Edits made directly in the source box do not flow
        /// back to the mirror.
        /// </summary>
        static void AddQuietBox(StackPanel parent, string label, TextBox sourceBox, string automationId)
        {
            StackPanel panel = new StackPanel { Margin = new Thickness(0, 0, 28, 0) };
            panel.Children.Add(new TextBlock { Text = label, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
            TextBox box = new TextBox { Width = 54, Height = 22, Text = sourceBox.Text, TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 4, 0, 0) };
            _SetAutomationId(box, automationId);
            box.TextChanged += (s, e) => sourceBox.Text = box.Text;
            panel.Children.Add(box);
            parent.Children.Add(panel);
        }

        /// <summary>
        /// The dialog closes with a true result only when ApplySettings accepted the input. After a
        /// failed validation it stays open, so the user can correct the shown error.
        /// </summary>
        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            ApplySettings();
            if (!ApplyAccepted)
                return;
            DialogResult = true;
            Close();
        }

        internal void ApplySettings()
        {
            HasChanges = false;
            ApplyAccepted = false;
            // With no target, both flags stay false and nothing is applied.
            if (_Target == null)
                return;
            // Aborts when the source document is no longer the current one, when the target now
            // has a different body, or when the body no longer belongs to the document. This check
            // is skipped when no source document was recorded.
            if (_SourceDocument != null &&
                (_SourceDocument != InteractiveContext.Current?.Document ||
                 _Target.Body != _SourceBody ||
                 _SourceBody.Model != _SourceDocument ||
                 !_SourceDocument.Contains(_SourceBody)))
            {
                return;
            }
            // The validators short-circuit: the first one that fails stops the rest from running,
            // and nothing is applied.
            if (!ValidateOneDimensionalContent() ||
                !ValidateInnerFillDraft() ||
                !ValidateWideRatioDraft() ||
                !ValidateQrDialogSizing())
            {
                return;
            }
            // A checkpoint is committed only when the fill draft differs from the current fill, a
            // source document exists and CreatePendingCheckpoint returns non-zero. This happens
            // before the fill is copied.
            if (_FillDraft != null && !_Target.Engraving.HasSameFillSettings(_FillDraft))
            {
                Model undoModel = _SourceDocument;
                if (undoModel != null && undoModel.UndoHandler.CreatePendingCheckpoint() != 0)
                    undoModel.UndoHandler.Commit();
            }
            // This snapshot is taken before any change, so the comparison at the end sees every
            // edit made below.
            string originalSnapshot = SerializedTarget();
            if (_FillDraft != null)
                _Target.Engraving.CopyFillSettingsFrom(_FillDraft);
            // If the full field snapshot still equals the initial one, no field is applied. If
            // everything except the inner fill controls is unchanged, only the inner fill is
            // applied. If everything except the inner fill and ratio controls is unchanged, both
            // of those are applied. Any other edit applies all current fields.
            if (_InitialFieldState != CaptureFieldState())
            {
                if (_InitialOtherFieldState == CaptureFieldState(true))
                    ApplyInnerFillFields();
                else if (_InitialOtherRatioFieldState == CaptureFieldState(true, true))
                {
                    ApplyInnerFillFields();
                    ApplyRatioFields(true);
                }
                else
                    ApplyCurrentFields();
            }
            // HasChanges is true only when the serialized target differs, compared ordinally. A
            // field edit that leaves the target the same therefore still reports no change.
            HasChanges = !string.Equals(originalSnapshot, SerializedTarget(), StringComparison.Ordinal);
            ApplyAccepted = true;
        }

        /// <summary>
        /// Passes at once for targets that are not a BarCode, and for 2D or user-define formats.
        /// </summary>
        bool ValidateOneDimensionalContent()
        {
            if (!(_Target is BarCode barCode) ||
                _Is2DFormat(barCode.Format) ||
                _IsUserDefineFormat(barCode.Format))
            {
                return true;
            }

            string content = TbContent.Text ?? "";
            // Content passes when auto text is on and the text still equals the barcode's content,
            // or when it can be encoded in the format with the checksum option. The error text is
            // shown or hidden to match.
            bool valid = (barCode.AutoTextEnabled && content == (barCode.Content ?? "")) ||
                BarCode.CanEncodeContent(content, barCode.Format, CkChecksum.IsChecked == true);
            BarcodeSettingsContentError.Visibility = valid ? Visibility.Collapsed : Visibility.Visible;
            if (!valid)
            {
                BarcodeSettingsContentError.Text = string.Format(
                    Tr.T("Barcode_InvalidContentForFormat"),
                    new BarcodeFormatNameConverter().Convert(barCode.Format, typeof(string), null, CultureInfo.CurrentCulture));
                BarcodeSettingsContentError.BringIntoView();
            }
            return valid;
        }

        /// <summary>
        /// Walks the logical tree depth-first from the window content, parent before child. It
        /// records each text box's text, each toggle's checked state and each combo's index, in
        /// visiting order. An excluded control is skipped together with its whole subtree. The list
        /// is serialized to JSON, so two snapshots can be compared as strings. If Content is not a
        /// DependencyObject, the result is an empty list.
        /// </summary>
        string CaptureFieldState(bool excludeInnerFill = false, bool excludeRatios = false)
        {
            List<string> values = new List<string>();
            void Visit(DependencyObject element)
            {
                if (excludeInnerFill && IsInnerFillControl(element))
                    return;
                if (excludeRatios && IsRatioControl(element))
                    return;
                switch (element)
                {
                    case TextBox text:
                        values.Add("text:" + text.Text);
                        break;
                    case System.Windows.Controls.Primitives.ToggleButton toggle:
                        values.Add("toggle:" + toggle.IsChecked);
                        break;
                    case ComboBox combo:
                        values.Add("choice:" + combo.SelectedIndex);
                        break;
                }
                foreach (DependencyObject child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>())
                    Visit(child);
            }
            if (Content is DependencyObject root)
                Visit(root);
            return JsonSerializer.Serialize(values);
        }

        /// <summary>
        /// Serializes the target with a new context, giving the before and after strings that
        /// ApplySettings compares.
        /// </summary>
        string SerializedTarget()
        {
            return TELVIBEX.Common.Serialization.Serializer.Serialize(_Target, new TELVIBEX.Common.Serialization.SerializationContext());
        }
    }
}
