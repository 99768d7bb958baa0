/*
 * A WPF dialog that edits a barcode target, one-dimensional or two-dimensional, and shows a live
 * preview before anything is written back. The constructor keeps the target, its body and that
 * body's model. When a target is given, it fills the controls from it, renders a preview and hooks
 * every content, checkbox and margin edit to a preview refresh. Preview objects are built from the
 * current control values, falling back to the target's values, so edits not yet applied never
 * touch the target. For one-dimensional barcodes, an injected wide/narrow ratio box and the
 * per-element ratio boxes keep each other in step under the `_SynchronizingRatios` guard, and
 * `ApplyRatioFields` later writes the ratios back.
 */
using CoelWu.Zint.Net;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core.Topology;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes.Primitives
{
    /// <summary>
    /// 条码设置对话框，允许用户配置一维条码或二维条码的内容、格式及外观。
    /// </summary>
    public partial class BarCodeSettingsDialog : Window
    {
        /// <summary>
        /// Returns the same element it receives, so the automation id can be set inline inside an
        /// object initializer or an `Add` call.
        /// </summary>
        private static T _SetAutomationId<T>(T element, string automationId) where T : UIElement
        {
            AutomationProperties.SetAutomationId(element, automationId);
            return element;
        }
        /// <summary>
        /// 是否发生了更改
        /// </summary>
        internal bool HasChanges { get; private set; }
        internal bool ApplyAccepted { get; private set; }

        /// <summary>
        /// 条码设置对话框的无参构造函数
        /// </summary>
        public BarCodeSettingsDialog() : this(null)
        {
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public BarCodeSettingsDialog(CodeBase target)
        {
            // Must run first, because everything below reads or hooks named controls such as
            // `TbContent` and `CkInvert`.
            InitializeComponent();

            // A null target is allowed, because the parameterless constructor passes null. The
            // null then carries through to `_SourceBody` and `_SourceDocument`.
            _Target = target;
            _SourceBody = target?.Body;
            _SourceDocument = _SourceBody?.Model;

            // Without a target, nothing is synced or previewed and no refresh handlers are
            // attached, but the sizing and editor initializers below still run.
            if (_Target != null)
            {
                // Syncing comes before the first refresh so that the preview reads controls
                // already filled from the target. The layout is then chosen by format: QR uses the
                // user-define layout, other two-dimensional formats use the DataMatrix layout, and
                // one-dimensional formats keep the default.
                _SyncFromTarget();
                _RefreshPreview();
                if (_Target.Format == BarcodeFormat.QR_CODE)
                    _UseUserDefineLayout();
                else if (_Is2DFormat(_Target.Format))
                    _UseDataMatrixLayout();
                // These handlers are lambdas, so they are never detached. Each keystroke or toggle
                // re-renders the whole preview.
                TbContent.TextChanged += (s, e) => _RefreshPreview();
                CkChecksum.Checked += (s, e) => _RefreshPreview();
                CkChecksum.Unchecked += (s, e) => _RefreshPreview();
                CkShowChecksum.Checked += (s, e) => _RefreshPreview();
                CkShowChecksum.Unchecked += (s, e) => _RefreshPreview();
                CkInvert.Checked += (s, e) => _RefreshPreview();
                CkInvert.Unchecked += (s, e) => _RefreshPreview();
                CkShowText.Checked += (s, e) => _RefreshPreview();
                CkShowText.Unchecked += (s, e) => _RefreshPreview();
                TbMarginTop.TextChanged += (s, e) => _RefreshPreview();
                TbMarginLeft.TextChanged += (s, e) => _RefreshPreview();
                TbMarginCenter.TextChanged += (s, e) => _RefreshPreview();
                TbMarginRight.TextChanged += (s, e) => _RefreshPreview();
                TbMarginBottom.TextChanged += (s, e) => _RefreshPreview();
            }
            // The initial field states are captured only after every editor has been filled, so
            // each snapshot holds the populated values and not empty boxes.
            InitializeQrDialogSizing();
            InitializeBoundaryFillEditor();
            InitializeWideRatioEditor();
            _InitialOtherRatioFieldState = CaptureFieldState(true, true);
            _InitialInnerFillState = CaptureInnerFillState();
            _InitialOtherFieldState = CaptureFieldState(true, false);
            _InitialFieldState = CaptureFieldState(false, false);
        }

        /// <summary>
        /// When the target is a `BarCode`, the same instance is returned, not a copy. Any other
        /// `CodeBase` is turned into a `PreviewBarCode` that holds only the encoding and quiet-zone
        /// settings. QR always gets encoding 8. `_Target` must be non-null here.
        /// </summary>
        private BarCode _GetEncodeBarCode()
        {
            if (_Target is BarCode barCode)
                return barCode;

            return new PreviewBarCode
            {
                Format = _Target.Format,
                Content = _Target.Content,
                DataMatrixSymbolSize = _Target.DataMatrixSymbolSize,
                DataMatrixErrorCorrectionLevel = _Target.DataMatrixErrorCorrectionLevel,
                DataMatrixEncoding = _Target.Format == BarcodeFormat.QR_CODE ? 8 : _Target.DataMatrixEncoding,
                UserDefineMatrixContent = _Target.UserDefineMatrixContent,
                UserDefineRows = _Target.UserDefineRows,
                UserDefineColumns = _Target.UserDefineColumns,
                UserDefineDataMode = _Target.UserDefineDataMode,
                QuietZoneTopRatio = _Target.QuietZoneTopRatio,
                QuietZoneLeftRatio = _Target.QuietZoneLeftRatio,
                QuietZoneRightRatio = _Target.QuietZoneRightRatio,
                QuietZoneBottomRatio = _Target.QuietZoneBottomRatio,
                Invert = _Target.Invert,
                DataMatrixBlackWhiteInvert = _Target.DataMatrixBlackWhiteInvert,
            };
        }

        /// <summary>
        /// Builds a throwaway barcode from the live control values. Null content becomes empty, and
        /// the user-define matrix content is filled only for QR. The quiet-zone ratios pass the
        /// target's values as fallbacks to `_ReadNonNegative`.
        /// </summary>
        private BarCode _CreatePreviewEncodeBarCode(string content)
        {
            var barCode = new PreviewBarCode
            {
                Format = _Target.Format,
                Content = content ?? string.Empty,
                DataMatrixSymbolSize = _GetSelectedDataMatrixSize(),
                DataMatrixErrorCorrectionLevel = _GetSelectedDataMatrixErrorCorrectionLevel(),
                DataMatrixEncoding = _GetSelectedDataMatrixEncoding(),
                UserDefineRows = _Target.UserDefineRows,
                UserDefineColumns = _Target.UserDefineColumns,
                UserDefineDataMode = _Target.UserDefineDataMode,
                UserDefineMatrixContent = _Target.Format == BarcodeFormat.QR_CODE ? content ?? string.Empty : string.Empty,
                QuietZoneTopRatio = _ReadNonNegative(TbMarginTop, _Target.QuietZoneTopRatio),
                QuietZoneLeftRatio = _ReadNonNegative(TbMarginLeft, _Target.QuietZoneLeftRatio),
                QuietZoneRightRatio = _ReadNonNegative(TbMarginRight, _Target.QuietZoneRightRatio),
                QuietZoneBottomRatio = _ReadNonNegative(TbMarginBottom, _Target.QuietZoneBottomRatio),
                Invert = CkInvert.IsChecked == true,
                DataMatrixBlackWhiteInvert = _GetSelectedDataMatrixBlackWhiteInvert(),
                DataMatrixDrawMode = _GetSelectedDataMatrixDrawMode(),
                DataMatrixDotMultiplier = _GetSelectedDataMatrixDotMultiplier(),
            };
            // The delete-center flag and count are assigned after the object initializer rather
            // than inside it.
            barCode.DataMatrixDeleteCenter = _GetSelectedDataMatrixDeleteCenter();
            barCode.DataMatrixDeleteCenterCount = _GetSelectedDataMatrixDeleteCenterCount();
            return barCode;
        }

        /// <summary>
        /// A missing combo gives index -1. Any index outside `DataMatrixSizeOptions` falls back to
        /// the target's size, which may itself be null.
        /// </summary>
        private DataMatrixSize? _GetSelectedDataMatrixSize()
        {
            int index = _DataMatrixSizeCombo?.SelectedIndex ?? -1;
            if (index >= 0 && index < DataMatrixSizeOptions.Length)
                return DataMatrixSizeOptions[index];

            return _Target?.DataMatrixSymbolSize;
        }

        private int _GetSelectedDataMatrixErrorCorrectionLevel()
        {
            // The combo index is used as the level itself. If the combo exists but has no
            // selection, -1 is clamped to 0 and the target value is not consulted. If both the
            // combo and the target are null, the result is 0.
            int value = _DataMatrixErrorCorrectionCombo?.SelectedIndex ?? _Target?.DataMatrixErrorCorrectionLevel ?? 0;
            return Math.Max(0, Math.Min(8, value));
        }

        private int _GetSelectedDataMatrixEncoding()
        {
            // QR always uses encoding 8, whatever the combo shows. Other formats clamp the index
            // to 0–7.
            if (_Target?.Format == BarcodeFormat.QR_CODE)
                return 8;

            int value = _DataMatrixEncodingCombo?.SelectedIndex ?? _Target?.DataMatrixEncoding ?? 0;
            return Math.Max(0, Math.Min(7, value));
        }

        private int _GetSelectedDataMatrixDotMultiplier()
        {
            // The combo index is zero-based and the multiplier is one-based, so index 2 gives 3.
            // The target fallback is shifted down by 1 and then back up. A combo with no selection
            // gives -1 + 1 = 0, which is clamped to 1.
            int value = (_DataMatrixDotMultiplierCombo?.SelectedIndex ?? ((_Target?.DataMatrixDotMultiplier ?? 1) - 1)) + 1;
            return Math.Max(1, Math.Min(5, value));
        }

        private bool _GetSelectedDataMatrixBlackWhiteInvert()
        {
            // An indeterminate (null) `IsChecked` counts as false. The target's value is used only
            // when the checkbox has not been created.
            if (_DataMatrixBlackWhiteInvertCheck != null)
                return _DataMatrixBlackWhiteInvertCheck.IsChecked == true;
            return _Target?.DataMatrixBlackWhiteInvert ?? false;
        }

        private bool _GetSelectedDataMatrixDeleteCenter()
        {
            if (_DataMatrixDeleteCenterCheck != null)
                return _DataMatrixDeleteCenterCheck.IsChecked == true;
            return _Target?.DataMatrixDeleteCenter ?? false;
        }

        private int _GetSelectedDataMatrixDeleteCenterCount()
        {
            // Parsed with the invariant culture and clamped to 1–99, so "150" becomes 99 and "0"
            // becomes 1. A missing box or unparsable text uses the target's count, or 5 when there
            // is no target.
            if (int.TryParse(_DataMatrixDeleteCenterCountBox?.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                return Math.Max(1, Math.Min(99, value));
            return Math.Max(1, Math.Min(99, _Target?.DataMatrixDeleteCenterCount ?? 5));
        }

        private void InitializeWideRatioEditor()
        {
            // Runs only for a `BarCode` target whose format is neither two-dimensional nor
            // user-define, so in every other case `_InitialRatioTexts` stays empty.
            if (_Target is not BarCode barCode || _Is2DFormat(barCode.Format) || _IsUserDefineFormat(barCode.Format))
                return;
            // The array order is mapped by index onto `RatioBoxes`: four bar ratios, then four
            // space ratios, then inter-character spacing.
            double[] ratios = { barCode.BarRatio1, barCode.BarRatio2, barCode.BarRatio3, barCode.BarRatio4,
                barCode.SpaceRatio1, barCode.SpaceRatio2, barCode.SpaceRatio3, barCode.SpaceRatio4,
                barCode.InterCharacterSpacingRatio };
            for (int index = 0; index < ratios.Length; index++)
            {
                TextBox box = RatioBoxes[index];
                box.Text = ratios[index].ToString("R", CultureInfo.InvariantCulture);
                // The "R" round-trip text is recorded per box, so that `ApplyRatioFields` can tell
                // whether the user changed anything.
                _InitialRatioTexts[box] = box.Text;
            }

            // The narrow unit width is `CodeWidth` divided by the current total width units. For
            // example, a width of 60 over 40 units gives 1.5, which is kept for resizing later.
            double unitWeight = _GetCurrentWidthUnits();
            if (unitWeight > 0)
            {
                _InitialNarrowUnitWidth = barCode.CodeWidth / unitWeight;
                TbNarrowBar.Text = _InitialNarrowUnitWidth.ToString("R", CultureInfo.InvariantCulture);
            }

            // The wide/narrow box is added only when the format has wide/narrow pairs. It goes
            // into the `Grid` that holds `TbBar1`, at row 3 across 5 columns; the cast assumes
            // that parent is a `Grid`.
            if (WideRatioPairs().Any())
            {
                var grid = (Grid)TbBar1.Parent;
                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 7, 0, 0),
                };
                panel.Children.Add(new TextBlock
                {
                    Text = Tr.T("Barcode_WideNarrowRatio"),
                    Width = 132,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                _WideRatio = new TextBox
                {
                    Name = "TbWideNarrowRatio",
                    Width = 80,
                    Height = 22,
                    TextAlignment = TextAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    ToolTip = Tr.T("Barcode_WideNarrowRatioTip"),
                };
                // Registers the created box in the window's name scope, so it can be found by name
                // like the XAML-declared controls.
                RegisterName(_WideRatio.Name, _WideRatio);
                panel.Children.Add(_WideRatio);
                Grid.SetRow(panel, 3);
                Grid.SetColumnSpan(panel, 5);
                grid.Children.Add(panel);
                // Fills the box from the current fields under the sync guard, so this initial text
                // does not count as a user edit.
                RefreshWideRatioFromFields();
                _WideRatio.TextChanged += (_, _) =>
                {
                    // The guard stops this handler from reacting to text written by
                    // `RefreshWideRatioFromFields` or by the loop below.
                    if (_SynchronizingRatios)
                        return;
                    // The edit is marked before validating. That way an out-of-range draft still
                    // makes `ValidateWideRatioDraft` report an error.
                    _WideRatioEdited = true;
                    // Only a finite ratio between 2 and 3 inclusive is propagated. Each wide box
                    // becomes narrow × ratio, so a narrow of 1.5 at ratio 2.5 gives 3.75. Pairs
                    // whose narrow value is unreadable or not positive are skipped.
                    if (!ReadFinite(_WideRatio, out double ratio) || ratio < 2 || ratio > 3)
                        return;
                    // The guard stays set during the writes, so the ratio-box handlers do not
                    // clear `_WideRatioEdited` or recompute the ratio.
                    _SynchronizingRatios = true;
                    try
                    {
                        foreach ((TextBox wideBox, TextBox narrowBox) in WideRatioPairs())
                        {
                            if (ReadFinite(narrowBox, out double narrow) && narrow > 0)
                                wideBox.Text = (narrow * ratio).ToString("R", CultureInfo.InvariantCulture);
                        }
                    }
                    finally
                    {
                        _SynchronizingRatios = false;
                    }
                    _RefreshPreview();
                };
            }
            foreach (TextBox box in RatioBoxes)
            {
                box.TextChanged += (_, _) =>
                {
                    if (_SynchronizingRatios)
                        return;
                    // A direct field edit supersedes the typed ratio. The flag is cleared and the
                    // ratio box is recomputed from the fields.
                    _WideRatioEdited = false;
                    RefreshWideRatioFromFields();
                    _RefreshPreview();
                };
            }
            _RefreshPreview();
        }

        private void RefreshWideRatioFromFields()
        {
            if (_WideRatio == null)
                return;
            // Each pair gives wide/narrow, or NaN when either box is unreadable or the narrow
            // value is not positive.
            double[] ratios = WideRatioPairs().Select(pair =>
                ReadFinite(pair.Item1, out double wide) && ReadFinite(pair.Item2, out double narrow)
                && narrow > 0 ? wide / narrow : double.NaN).ToArray();
            // The ratio is shown only when the first ratio is finite and every ratio is within
            // 1e-9 of it. For example, 3/1.5 and 4/2 show "2", but 3/1.5 and 5/2 leave the box
            // blank. A NaN anywhere fails the comparison.
            bool consistent = ratios.Length > 0 && double.IsFinite(ratios[0])
                && ratios.All(value => Math.Abs(value - ratios[0]) < 1e-9);
            _SynchronizingRatios = true;
            try
            {
                _WideRatio.Text = consistent
                    ? ratios[0].ToString("R", CultureInfo.InvariantCulture) : "";
            }
            finally
            {
                _SynchronizingRatios = false;
            }
        }

        private bool IsRatioControl(DependencyObject value)
        {
            // Matches by reference against the wide/narrow box and each ratio box.
            return value == _WideRatio || RatioBoxes.Any(box => value == box);
        }

        private bool ValidateWideRatioDraft()
        {
            // Passes when the user has not typed in the ratio box since it was last derived from
            // the fields, or when no ratio box exists.
            if (!_WideRatioEdited || _WideRatio == null)
                return true;
            if (ReadFinite(_WideRatio, out double ratio) && ratio >= 2 && ratio <= 3)
                return true;
            // Shows the message in the content error block and scrolls to it before reporting
            // failure.
            BarcodeSettingsContentError.Text = Tr.T("Barcode_InvalidWideNarrowRatio");
            BarcodeSettingsContentError.Visibility = Visibility.Visible;
            BarcodeSettingsContentError.BringIntoView();
            return false;
        }

        /// <summary>
        /// 从界面文本框收集格式相关比例并写回对象。resize=true 且未固定尺寸时，
        /// 按初始窄单元宽度重新计算 CodeWidth。
        /// </summary>
        private void ApplyRatioFields(bool resize)
        {
            // Does nothing unless the ratio editor was initialized for a `BarCode` target.
            if (_Target is not BarCode barCode || _InitialRatioTexts.Count == 0)
                return;
            // When every box still shows its initial text, nothing is written, so stored ratios
            // keep their exact values.
            if (!_InitialRatioTexts.Any(pair => pair.Key.Text != pair.Value))
                return;

            // Each box is read through `_ReadPositive`, with the barcode's current value passed as
            // the fallback.
            barCode.BarRatio1 = _ReadPositive(TbBar1, barCode.BarRatio1);
            barCode.BarRatio2 = _ReadPositive(TbBar2, barCode.BarRatio2);
            barCode.BarRatio3 = _ReadPositive(TbBar3, barCode.BarRatio3);
            barCode.BarRatio4 = _ReadPositive(TbBar4, barCode.BarRatio4);
            barCode.SpaceRatio1 = _ReadPositive(TbSpace1, barCode.SpaceRatio1);
            barCode.SpaceRatio2 = _ReadPositive(TbSpace2, barCode.SpaceRatio2);
            barCode.SpaceRatio3 = _ReadPositive(TbSpace3, barCode.SpaceRatio3);
            barCode.SpaceRatio4 = _ReadPositive(TbSpace4, barCode.SpaceRatio4);
            // Inter-character spacing is read from `TbMarginCenter` with the non-negative reader,
            // unlike the bar and space ratios.
            barCode.InterCharacterSpacingRatio = _ReadNonNegative(TbMarginCenter, barCode.InterCharacterSpacingRatio);

            // Keeps the narrow unit width fixed, so `CodeWidth` scales with the new unit total:
            // 1.5 × 44 units gives 66. This is skipped when fixed size is checked or no initial
            // unit width was computed.
            if (resize && CkFixedSize.IsChecked != true && _InitialNarrowUnitWidth > 0)
            {
                double currentUnits = _GetCurrentWidthUnits();
                if (currentUnits > 0)
                    barCode.CodeWidth = _InitialNarrowUnitWidth * currentUnits;
            }
        }

        private ImageSource CreateOneDimensionalPreview(bool[,] matrix,
            bool invert, int topQuietRows, int bottomQuietRows)
        {
            // A non-`BarCode` target or an empty matrix falls back to the uniform module image.
            if (_Target is not BarCode barCode || matrix.GetLength(0) == 0 || matrix.GetLength(1) == 0)
                return _MatrixToImage(matrix, invert, topQuietRows, bottomQuietRows);

            // The draft carries only the format and the typed ratios, so the preview shows
            // unapplied ratio edits without touching the target.
            var draftBarCode = new PreviewBarCode
            {
                Format = barCode.Format,
                BarRatio1 = _ReadPositive(TbBar1, barCode.BarRatio1),
                BarRatio2 = _ReadPositive(TbBar2, barCode.BarRatio2),
                BarRatio3 = _ReadPositive(TbBar3, barCode.BarRatio3),
                BarRatio4 = _ReadPositive(TbBar4, barCode.BarRatio4),
                SpaceRatio1 = _ReadPositive(TbSpace1, barCode.SpaceRatio1),
                SpaceRatio2 = _ReadPositive(TbSpace2, barCode.SpaceRatio2),
                SpaceRatio3 = _ReadPositive(TbSpace3, barCode.SpaceRatio3),
                SpaceRatio4 = _ReadPositive(TbSpace4, barCode.SpaceRatio4),
                InterCharacterSpacingRatio = _ReadNonNegative(
                    TbMarginCenter, barCode.InterCharacterSpacingRatio),
            };
            // Each matrix column gets its own width, and the image width is their sum.
            double[] columnWidths = draftBarCode.GetOneDimensionalPreviewColumnWidths(matrix);
            double width = columnWidths.Sum();
            const double DisplayedHeight = 80;
            // Quiet rows add height only when inverted, where they appear as extra black bands
            // above and below.
            int topQuietUnits = invert ? Math.Max(0, topQuietRows) : 0;
            int bottomQuietUnits = invert ? Math.Max(0, bottomQuietRows) : 0;
            // The 80-unit height is split evenly among the rows. With 4 rows, each row is 20 high.
            // When inverted with 2 top quiet rows, the bars start at y = 2.
            double rowHeight = DisplayedHeight / matrix.GetLength(0);
            var group = new DrawingGroup();
            using (DrawingContext context = group.Open())
            {
                // The background fills the full area first, and then each set module is drawn over
                // it in the opposite colour.
                context.DrawRectangle(invert ? Brushes.Black : Brushes.White, null,
                    new Rect(0, 0, width, topQuietUnits + DisplayedHeight + bottomQuietUnits));
                double left = 0;
                for (int column = 0; column < columnWidths.Length; column++)
                {
                    for (int row = 0; row < matrix.GetLength(0); row++)
                    {
                        if (!matrix[row, column])
                            continue;
                        context.DrawRectangle(invert ? Brushes.White : Brushes.Black, null,
                            new Rect(left, topQuietUnits + row * rowHeight,
                                columnWidths[column], rowHeight));
                    }
                    // The x position advances by the column's width even when the column has no
                    // set modules.
                    left += columnWidths[column];
                }
            }
            var image = new DrawingImage(group);
            // Freezing makes the drawing immutable, so WPF can share it without change tracking.
            image.Freeze();
            return image;
        }
    }
}
