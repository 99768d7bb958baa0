/*
 * Supplies the helpers and event handlers for the barcode settings dialog. Barcode formats map to
 * description keys for Tr.T, and the fill button opens a FillDialog over a reused draft, then
 * keeps the fill checkbox and the unsaved-change baseline in step. Edited QR size text and Data
 * Matrix margin text are parsed with the invariant culture, and the three Data Matrix mode
 * checkboxes are kept mutually exclusive. Almost every control handler re-renders the preview, and
 * two small item classes control how list entries display their text.
 */
using CoelWu.Zint.Net;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes.Primitives
{
    public partial class BarCodeSettingsDialog : Window
    {
        /// <summary>
        /// Each listed format has its own key, and any format not listed, including ones added
        /// later, gets the Barcode_DescDefault key.
        /// </summary>
        private static string _GetFormatDescription(BarcodeFormat format)
        {
            return format switch
            {
                BarcodeFormat.CODE39 => Tr.T("Barcode_DescCode39"),
                BarcodeFormat.CODE128 => Tr.T("Barcode_DescCode128"),
                BarcodeFormat.CODE128A => Tr.T("Barcode_DescCode128A"),
                BarcodeFormat.CODE128B => Tr.T("Barcode_DescCode128B"),
                BarcodeFormat.CODE128C => Tr.T("Barcode_DescCode128C"),
                BarcodeFormat.POSTNET => Tr.T("Barcode_DescPostNet"),
                BarcodeFormat.MSI => Tr.T("Barcode_DescMsi"),
                BarcodeFormat.DATA_MATRIX_ECC_200 => Tr.T("Barcode_DescDataMatrixEcc200"),
                BarcodeFormat.DATA_MATRIX_ECC_000_140 => Tr.T("Barcode_DescDataMatrixEcc000140"),
                BarcodeFormat.CODE93 => Tr.T("Barcode_DescCode93"),
                BarcodeFormat.EAN13 => Tr.T("Barcode_DescEan13"),
                BarcodeFormat.EAN8 => Tr.T("Barcode_DescEan8"),
                BarcodeFormat.UPCA => Tr.T("Barcode_DescUpcA"),
                BarcodeFormat.UPCE => Tr.T("Barcode_DescUpcE"),
                BarcodeFormat.ITF => Tr.T("Barcode_DescItf"),
                BarcodeFormat.CODABAR => Tr.T("Barcode_DescCodabar"),
                BarcodeFormat.CODE_25 => Tr.T("Barcode_DescCode25"),
                BarcodeFormat.FIM => Tr.T("Barcode_DescFim"),
                BarcodeFormat.EAN_128 => Tr.T("Barcode_DescEan128"),
                BarcodeFormat.UCC_128 => Tr.T("Barcode_DescUcc128"),
                BarcodeFormat.EAN_13_PLUS_2 => Tr.T("Barcode_DescEan13Plus2"),
                BarcodeFormat.EAN_13_PLUS_5 => Tr.T("Barcode_DescEan13Plus5"),
                BarcodeFormat.EAN_8_PLUS_2 => Tr.T("Barcode_DescEan8Plus2"),
                BarcodeFormat.EAN_8_PLUS_5 => Tr.T("Barcode_DescEan8Plus5"),
                BarcodeFormat.UPC_A_PLUS_2 => Tr.T("Barcode_DescUpcAPlus2"),
                BarcodeFormat.UPC_A_PLUS_5 => Tr.T("Barcode_DescUpcAPlus5"),
                BarcodeFormat.UPC_E_PLUS_2 => Tr.T("Barcode_DescUpcEPlus2"),
                BarcodeFormat.UPC_E_PLUS_5 => Tr.T("Barcode_DescUpcEPlus5"),
                BarcodeFormat.USERDEFINE => Tr.T("Barcode_DescUserDefine"),
                _ => Tr.T("Barcode_DescDefault"),
            };
        }

        /// <summary>
        /// Does nothing when there is no target. A target without an engraving gets an information
        /// box instead of the editor. The preview is rebuilt only when the fill dialog returns
        /// true, so cancelling leaves it as it was.
        /// </summary>
        private void BtnFillSettings_Click(object sender, RoutedEventArgs e)
        {
            if (_Target is null)
                return;

            if (_Target.Engraving is null)
            {
                MessageBox.Show(Tr.T("Barcode_FillNotSupported"), Tr.T("Common_Fill"), MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Owner is set before ShowDialog, so the editor opens modal over this window.
            var fillEditor = CreateFillEditor();
            fillEditor.Owner = this;
            if (fillEditor.ShowDialog() == true)
                _RefreshPreview();
        }

        /// <summary>
        /// Returns null when there is no target or engraving, so callers must check before use. The
        /// draft is created on the first call and reused by later editors, so fill edits carry over
        /// between openings of the editor within this dialog.
        /// </summary>
        internal FillDialog CreateFillEditor()
        {
            if (_Target?.Engraving is null)
                return null;

            _FillDraft ??= _Target.Engraving.CreateFillEditDraft();
            var fillEditor = new FillDialog(_FillDraft, _Target.Body, _Target.Engraving);
            fillEditor.Closed += (_, _) =>
            {
                // Closing without applying changes nothing.
                if (!fillEditor.SettingsApplied)
                    return;

                // The comparison must run before CkFillText changes. If the form had no pending
                // edits, the baseline is captured again after the checkbox update, so an applied
                // fill alone does not count as an unsaved change. A form that already had edits
                // keeps its old baseline.
                bool shouldRefreshBaseline = _InitialFieldState == CaptureFieldState(false, false);
                CkFillText.IsChecked = _FillDraft.IsFillEnabled;
                if (shouldRefreshBaseline)
                    _InitialFieldState = CaptureFieldState(false, false);
            };
            return fillEditor;
        }

        /// <summary>
        /// Holds 25 entries: null at index 0, then 24 square sizes in ascending order from Square10
        /// to Square144. A list position maps straight to an entry, so position 1 gives Square10.
        /// </summary>
        private static readonly DataMatrixSize?[] DataMatrixSizeOptions =
        [
            null,
            DataMatrixSize.Square10,
            DataMatrixSize.Square12,
            DataMatrixSize.Square14,
            DataMatrixSize.Square16,
            DataMatrixSize.Square18,
            DataMatrixSize.Square20,
            DataMatrixSize.Square22,
            DataMatrixSize.Square24,
            DataMatrixSize.Square26,
            DataMatrixSize.Square32,
            DataMatrixSize.Square36,
            DataMatrixSize.Square40,
            DataMatrixSize.Square44,
            DataMatrixSize.Square48,
            DataMatrixSize.Square52,
            DataMatrixSize.Square64,
            DataMatrixSize.Square72,
            DataMatrixSize.Square80,
            DataMatrixSize.Square88,
            DataMatrixSize.Square96,
            DataMatrixSize.Square104,
            DataMatrixSize.Square120,
            DataMatrixSize.Square132,
            DataMatrixSize.Square144
        ];

        /// <summary>
        /// True only when the box is not null, has a recorded initial text, and its current text
        /// differs from that text. An unregistered box counts as unchanged.
        /// </summary>
        private bool ShouldApplyQrSizeText(TextBox box)
        {
            return box is not null &&
                _QrInitialSizeTexts.TryGetValue(box, out var initialText) &&
                box.Text != initialText;
        }

        /// <summary>
        /// Returns before unchanged when the text was not edited. Otherwise the text must parse as
        /// a finite number above zero, or an ArgumentException with no message is thrown, which the
        /// caller has to handle. For example, edited text "2.5" returns 2.5, while "0", "-1", "NaN"
        /// or "2,5" throw, because NumberStyles.Float does not allow a thousands separator.
        /// </summary>
        private double ApplyQrSizeText(TextBox box, double before)
        {
            if (!ShouldApplyQrSizeText(box))
                return before;
            if (!double.TryParse(
                    box.Text,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var value) ||
                !double.IsFinite(value) ||
                value <= 0)
                throw new ArgumentException();
            return value;
        }

        /// <summary>
        /// The override has an empty body, so setting properties on a preview instance sends no
        /// change notification through RaisePropertyChanged.
        /// </summary>
        private sealed class PreviewBarCode : BarCode
        {
            protected override void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
            {
            }
        }

        #region QR Dialog Event Handlers

        /// <summary>
        /// This handler and each handler below it in this region call _RefreshPreview. The one
        /// exception is SelectDataMatrixMode, which updates dependent controls first.
        /// </summary>
        private void _Editor_TextChanged(object sender,
                                         System.Windows.Controls.TextChangedEventArgs e)
        {
            _RefreshPreview();
        }

        private void _Ctl_CkShowText_Checked(object sender,
                                          System.Windows.RoutedEventArgs e)
        {
            _RefreshPreview();
        }

        private void _Ctl_CkShowChecksum_Checked(object sender,
                                               System.Windows.RoutedEventArgs e)
        {
            _RefreshPreview();
        }

        private void _Ctl_CkFillText_Checked(object sender,
                                              System.Windows.RoutedEventArgs e)
        {
            _RefreshPreview();
        }

        private void _Ctl_CkFillText_Unchecked(object sender,
                                              System.Windows.RoutedEventArgs e)
        {
            _RefreshPreview();
        }

        private void _Ctl_CkTextFixedSize_Unchecked(object sender,
                                                    System.Windows.RoutedEventArgs e)
        {
            _RefreshPreview();
        }

        private void _Ctl_CkCustomDisplayText_Unchecked(object sender,
                                                        System.Windows.RoutedEventArgs e)
        {
            _RefreshPreview();
        }

        private void _Ctl_CkChecksum_Checked(object sender,
                                           System.Windows.RoutedEventArgs e)
        {
            _RefreshPreview();
        }

        private void _Ctl_CkInvert_Unchecked(object sender,
                                           System.Windows.RoutedEventArgs e)
        {
            _RefreshPreview();
        }

        private void _Ctl_TbNarrowBar_TextChanged(object sender,
                                                System.Windows.Controls.TextChangedEventArgs e)
        {
            _RefreshPreview();
        }

        private void _Ctl_TbSpotDiameter_TextChanged(object sender,
                                                    System.Windows.Controls.TextChangedEventArgs e)
        {
            _RefreshPreview();
        }

        private void _Ctl_TbTextHeight_TextChanged(object sender,
                                                   System.Windows.Controls.TextChangedEventArgs e)
        {
            _RefreshPreview();
        }

        private void _Ctl_TbCodeHeight_TextChanged(object sender,
                                                   System.Windows.Controls.TextChangedEventArgs e)
        {
            _RefreshPreview();
        }

        private void _Ctl_TbFillSpacing_TextChanged(object sender,
                                                    System.Windows.Controls.TextChangedEventArgs e)
        {
            _RefreshPreview();
        }

        /// <summary>
        /// Accepts invariant-culture integers only and clamps them to 1..144. For example, "0"
        /// gives 1 and "200" gives 144. A null box or text such as "12.5" or "abc" returns
        /// fallback, which is not clamped.
        /// </summary>
        internal static int ParseDataMatrixMargin(TextBox box, int fallback)
        {
            if (box is not null &&
                int.TryParse(box.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                return Math.Clamp(value, 1, 144);
            return fallback;
        }

        private void SelectDataMatrixMode(CheckBox selected)
        {
            // Only a checkbox that has just become checked counts as a selection. Unchecking one
            // leaves the others as they are, so all three can end up unchecked.
            if (selected is null || selected.IsChecked != true)
                return;
            // Clears the other two mode checkboxes so at most one stays checked.
            if (!ReferenceEquals(selected, _DataMatrixPointModeCheck))
                _DataMatrixPointModeCheck.IsChecked = false;
            if (!ReferenceEquals(selected, _DataMatrixCircleModeCheck))
                _DataMatrixCircleModeCheck.IsChecked = false;
            if (!ReferenceEquals(selected, _DataMatrixRectangleModeCheck))
                _DataMatrixRectangleModeCheck.IsChecked = false;
            // Dependent controls are updated before the refresh, so the preview reads the new
            // control state.
            _UpdateDataMatrixDependentControls();
            _RefreshPreview();
        }

        #endregion

        #region Helper Classes

        /// <summary>
        /// ToString returns the index, so a list without a template shows Index 3 as "3".
        /// </summary>
        public class PenItem
        {
            public int Index { get; set; }
            public System.Windows.Media.Brush DisplayBrush { get; set; }
            public override string ToString() => Index.ToString();
        }

        /// <summary>
        /// The list shows Display through ToString, while Family holds a separate family value.
        /// </summary>
        private sealed class FontFamilyItem
        {
            public string Display { get; set; }
            public string Family { get; set; }
            public override string ToString() => Display;
        }

        #endregion
    }
}
