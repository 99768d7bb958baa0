/*
 * Event handlers for the bar code settings dialog, grouped into small helper classes that each
 * hold a reference back to the owning dialog and forward control events to it. Most handlers end
 * by calling the owner's _RefreshPreview. The Data Matrix handlers then copy the owner's
 * PreviewImage.Source into their own image, so a second preview view stays in step. Checked and
 * unchecked events share one update method, so enabled states are recomputed from the current
 * check state rather than toggled. Each helper's fields must be assigned before its handlers are
 * attached, because the handlers read them directly.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction.Editors.Shapes.Primitives
{
    public partial class BarCodeSettingsDialog : Window
    {
        private sealed partial class DataMatrixHandlers
        {
            public BarCodeSettingsDialog Owner;
            public Image previewImage;

            /// <summary>
            /// Mirrors the raw Data Matrix module width text into TbNarrowBar on every edit,
            /// without parsing it.
            /// </summary>
            internal void OnModuleWidthTextChanged(object s, TextChangedEventArgs e)
            {
                Owner.TbNarrowBar.Text = Owner._DataMatrixModuleWidthBox.Text;
            }

            /// <summary>
            /// Both check events call the same update, so the dependent controls always match the
            /// current state.
            /// </summary>
            internal void OnDependentOptionChecked(object s, RoutedEventArgs e)
            {
                Owner._UpdateDataMatrixDependentControls();
            }

            internal void OnDependentOptionUnchecked(object s, RoutedEventArgs e)
            {
                Owner._UpdateDataMatrixDependentControls();
            }

            internal void OnPreviewSelectionChanged(object s, SelectionChangedEventArgs e)
            {
                Owner._RefreshPreview();
                // This must run after _RefreshPreview; otherwise the previous bitmap would be
                // copied.
                previewImage.Source = Owner.PreviewImage.Source;
            }

            /// <summary>
            /// Recomputes a default circle diameter from the encoded matrix before redrawing the
            /// preview.
            /// </summary>
            internal void OnDotMultiplierChanged(object s, SelectionChangedEventArgs e)
            {
                if (Owner._CircleDiameterBox != null)
                {
                    // Any failure while encoding leaves the diameter box unchanged, and the
                    // preview below is still refreshed.
                    try
                    {
                        BarCode barCode = Owner._GetEncodeBarCode();
                        // SelectedIndex 0 means one dot per cell, index 1 means two, and so on.
                        int multiplier = Owner._DataMatrixDotMultiplierCombo.SelectedIndex + 1;
                        // The matrix is indexed [row, column], so dimension 0 gives the rows and
                        // dimension 1 gives the columns.
                        bool[,] matrix = barCode.BuildPreviewMatrix(barCode.Content ?? "", false, 0d, 0d, 0d, 0d);
                        int columns = matrix.GetLength(1);
                        int rows = matrix.GetLength(0);
                        // An empty matrix leaves the diameter as it was.
                        if (columns > 0 && rows > 0)
                        {
                            double cellWidth = Math.Abs(Owner.TargetWidth / columns);
                            double cellHeight = Math.Abs(Owner.TargetHeight / rows);
                            double dotWidth = cellWidth / multiplier;
                            double dotHeight = cellHeight / multiplier;
                            // For example, TargetWidth 10 over 20 columns gives a cell of 0.5;
                            // with multiplier 2 the dot is 0.25, the radius is 0.105 and the
                            // diameter is 0.21. The smaller axis governs, so dots fit non-square
                            // cells.
                            double radius = Math.Min(dotWidth, dotHeight) * 0.42;
                            Owner._InitialCircleDiameter = radius * 2d;
                            Owner._CircleDiameterBox.Text = Owner._InitialCircleDiameter.ToString("0.###", CultureInfo.InvariantCulture);
                        }
                    }
                    catch
                    {
                    }
                }
                Owner._RefreshPreview();
                previewImage.Source = Owner.PreviewImage.Source;
            }

            internal void OnOptionSelectionChanged(object s, SelectionChangedEventArgs e)
            {
                Owner._RefreshPreview();
                previewImage.Source = Owner.PreviewImage.Source;
            }

            internal void OnDeleteCenterChecked(object s, RoutedEventArgs e)
            {
                // The center count can be edited only while delete-center is checked.
                if (Owner._DataMatrixDeleteCenterCountBox != null)
                {
                    Owner._DataMatrixDeleteCenterCountBox.IsEnabled = true;
                }
                Owner._RefreshPreview();
                previewImage.Source = Owner.PreviewImage.Source;
            }

            internal void OnDeleteCenterUnchecked(object s, RoutedEventArgs e)
            {
                if (Owner._DataMatrixDeleteCenterCountBox != null)
                {
                    Owner._DataMatrixDeleteCenterCountBox.IsEnabled = false;
                }
                Owner._RefreshPreview();
                previewImage.Source = Owner.PreviewImage.Source;
            }

            internal void OnPreviewTextChanged(object s, TextChangedEventArgs e)
            {
                Owner._RefreshPreview();
                previewImage.Source = Owner.PreviewImage.Source;
            }
        }

        /// <summary>
        /// Keeps the user-defined panel in sync with the owner's main controls, copying values
        /// across before each refresh.
        /// </summary>
        private sealed class UserDefineHandlers
        {
            public BarCodeSettingsDialog Owner;
            public TextBox udContent;

            internal void OnContentTextChanged(object s, TextChangedEventArgs e)
            {
                Owner.TbContent.Text = udContent.Text;
                Owner._RefreshPreview();
            }

            internal void OnInvertChecked(object s, RoutedEventArgs e)
            {
                Owner.CkInvert.IsChecked = true;
                Owner._RefreshPreview();
            }

            internal void OnInvertUnchecked(object s, RoutedEventArgs e)
            {
                Owner.CkInvert.IsChecked = false;
                Owner._RefreshPreview();
            }

            internal void OnOptionChecked(object s, RoutedEventArgs e)
            {
                Owner._RefreshPreview();
            }

            internal void OnOptionUnchecked(object s, RoutedEventArgs e)
            {
                Owner._RefreshPreview();
            }

            internal void OnModuleWidthTextChanged(object s, TextChangedEventArgs e)
            {
                // Like the Data Matrix version, copies the text unparsed into the shared narrow
                // bar box.
                Owner.TbNarrowBar.Text = Owner._UserDefineModuleWidthBox.Text;
            }

            internal void OnSizeTextChanged(object s, TextChangedEventArgs e)
            {
                Owner._RefreshPreview();
            }

            internal void OnValueTextChanged(object s, TextChangedEventArgs e)
            {
                Owner._RefreshPreview();
            }

            /// <summary>
            /// A fixed size disables the module width and enables the X and Y boxes; an
            /// indeterminate check counts as unchecked.
            /// </summary>
            internal void UpdateFixedSizeControls()
            {
                bool isFixed = Owner._UserDefineFixedSizeCheck.IsChecked.GetValueOrDefault();
                Owner._UserDefineModuleWidthBox.IsEnabled = !isFixed;
                Owner._UserDefineFixedXBox.IsEnabled = isFixed;
                Owner._UserDefineFixedYBox.IsEnabled = isFixed;
            }

            internal void OnFixedSizeChecked(object s, RoutedEventArgs e)
            {
                UpdateFixedSizeControls();
            }

            internal void OnFixedSizeUnchecked(object s, RoutedEventArgs e)
            {
                UpdateFixedSizeControls();
            }
        }

        private sealed class ValueStepHandlers
        {
            public ValueEditBox box;

            /// <summary>
            /// Steps the value by delta and clamps it to 1..144. An out-of-range value falls back
            /// to the typed text, then to 1. For example, Value 0 with text "abc" becomes 1,
            /// stepping up gives 2, and 144 stepping up stays 144.
            /// </summary>
            internal void Step(int delta)
            {
                int value = (int)Math.Round(box.Value);
                if (value < 1 || value > 144)
                {
                    if (!int.TryParse(box.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                    {
                        value = 1;
                    }
                }
                box.Value = Math.Max(1, Math.Min(144, value + delta));
                // Rewrites the text as an integer so the box shows the clamped value.
                box.Text = ((int)box.Value).ToString(CultureInfo.InvariantCulture);
            }

            internal void OnIncrease(object s, RoutedEventArgs e)
            {
                Step(1);
            }

            internal void OnDecrease(object s, RoutedEventArgs e)
            {
                Step(-1);
            }
        }

        private sealed class FillEditorHandlers
        {
            public FillDialog editor;
            public BarCodeSettingsDialog Owner;

            /// <summary>
            /// Runs only if the fill editor applied its settings. The field state is compared
            /// before CkFillText changes, and if it matched the baseline, the baseline is
            /// recaptured so the new check state becomes part of it rather than a difference from
            /// it.
            /// </summary>
            internal void OnEditorClosed(object sender, EventArgs e)
            {
                if (!editor.SettingsApplied)
                {
                    return;
                }
                bool unchanged = Owner._InitialFieldState == Owner.CaptureFieldState(false, false);
                Owner.CkFillText.IsChecked = Owner._FillDraft.IsFillEnabled;
                if (unchanged)
                {
                    Owner._InitialFieldState = Owner.CaptureFieldState(false, false);
                }
            }
        }

        private sealed class BoundaryFillLayout
        {
            public BarCodeSettingsDialog Owner;
            public Grid grid;

            /// <summary>
            /// Registering the name lets the control be found by name later; a name already
            /// registered in the owner's scope makes RegisterName throw.
            /// </summary>
            internal void AddToGrid(FrameworkElement control, string name, int row, int column, int span)
            {
                control.Name = name;
                Owner.RegisterName(name, control);
                Grid.SetRow(control, row);
                Grid.SetColumn(control, column);
                Grid.SetColumnSpan(control, span);
                control.VerticalAlignment = VerticalAlignment.Center;
                grid.Children.Add(control);
            }

            internal void OnDistanceModeChanged(object sender, SelectionChangedEventArgs e)
            {
                int mode = Owner._BoundaryDistanceMode.SelectedIndex;
                // Converts the spot value only when the mode really changes and the text parses as
                // finite. Mode 0 halves it and any other mode doubles it, so 0.4 becomes 0.2 when
                // switching to mode 0.
                if (mode != Owner._PreviousDistanceMode && BarCodeSettingsDialog.ReadFinite(Owner.TbSpotDiameter, out double diameter))
                {
                    Owner.TbSpotDiameter.Text = (mode == 0 ? diameter / 2d : diameter * 2d).ToString("R", CultureInfo.InvariantCulture);
                }
                // Stored even when no conversion happened, so the next change compares against the
                // mode now shown.
                Owner._PreviousDistanceMode = mode;
                Owner.UpdateBoundaryFillControls();
            }

            internal void OnBoundaryOptionChecked(object sender, RoutedEventArgs e)
            {
                Owner.UpdateBoundaryFillControls();
            }

            internal void OnBoundaryOptionUnchecked(object sender, RoutedEventArgs e)
            {
                Owner.UpdateBoundaryFillControls();
            }
        }
    }
}
