/*
 * Adds two editors to the barcode settings dialog: an inner-fill section that is grafted into the
 * existing grid for one-dimensional barcodes, and size handling for QR-based two-dimensional and
 * user-defined formats. Inner fill follows a snapshot-and-compare pattern, where
 * CaptureInnerFillState serialises the controls, ValidateInnerFillDraft checks them and
 * ApplyInnerFillFields writes them back only when that string differs from _InitialInnerFillState.
 * QR sizing runs in three steps. InitializeQrDialogSizing records the starting values,
 * ValidateQrDialogSizing turns edited text into a pending QrDialogSize, and ApplyQrDialogSizing
 * writes that result, so validation must run before applying.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core.Topology;
using TELVIBEX.Resources.Localization;
using CoreText = TELVIBEX.Core.Shapes.Text;
using Image = System.Windows.Controls.Image;
using TextBox = System.Windows.Controls.TextBox;

namespace TELVIBEX.Interaction.Editors.Shapes.Primitives;

public partial class BarCodeSettingsDialog : Window
{
    /// <summary>
    /// Created only by InitializeBoundaryFillEditor, so they stay null for 2D, user-defined and
    /// non-BarCode targets; a null _BoundaryDistanceMode is the test the other inner-fill methods
    /// use to see whether the section exists.
    /// </summary>
    private ComboBox? _BoundaryDistanceMode;
    private ComboBox? _BoundaryLineStyle;
    private CheckBox? _BoundaryHorizontal;
    private TextBlock? _BoundaryDistanceLabel;
    private string _InitialInnerFillState = "";
    private string _InitialOtherFieldState = "";
    /// <summary>
    /// Index the distance-mode combo held before its latest change; the layout's mode-change
    /// handler reads it to convert the shown value.
    /// </summary>
    private int _PreviousDistanceMode;

    private readonly CodeBase _Target;
    private readonly Body _SourceBody;
    private readonly Model _SourceDocument;
    private EngravingConfig _FillDraft;

    private void InitializeBoundaryFillEditor()
    {
        // The boundary-fill section is built only for a BarCode whose format is neither 2D nor
        // user-defined.
        if (_Target is not BarCode code || _Is2DFormat(code.Format) || _IsUserDefineFormat(code.Format))
           return;
        var grid = (Grid)CkInnerFill.Parent;
        grid.ColumnDefinitions[0].Width = new GridLength(110);
        // Single throws unless exactly one TextBlock sits at row 5, column 0, so the dialog layout
        // must keep that label there.
        _BoundaryDistanceLabel = grid.Children.OfType<TextBlock>().Single(c => Grid.GetRow(c) == 5 && Grid.GetColumn(c) == 0);
        grid.Children.OfType<TextBlock>().Single(c => Grid.GetRow(c) == 6 && Grid.GetColumn(c) == 0)
           .Text = Tr.T("Barcode_FillPitchB");
        // Moves every child at row 5 or below down by one, which frees row 5 for the distance-mode
        // combo; the labels found above move with their rows.
        foreach (UIElement c in grid.Children)
        { var r = Grid.GetRow(c); if (r >= 5) Grid.SetRow(c, r + 1); }
        // Three 28-pixel rows give the grid room for the shifted content and for the new controls
        // placed at rows 8 and 9.
        for (var i = 0; i < 3; i++) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });
        // Index 1 (diameter) is chosen only when fill is enabled and boundary distance is not in
        // use; every other case starts in boundary mode (index 0).
        _BoundaryDistanceMode = new ComboBox { Width = 190, Height = 22, HorizontalAlignment = HorizontalAlignment.Left, ItemsSource = new[] { Tr.T("Barcode_FillBoundaryA"), Tr.T("Barcode_FillDiameterD") }, SelectedIndex = code.InnerFillEnabled && !code.InnerFillUsesBoundaryDistance ? 1 : 0 };
        AddControl(_BoundaryDistanceMode, "CmbInnerFillDistanceMode", 5, 0, 4);
        _BoundaryHorizontal = new CheckBox { Content = Tr.T("Barcode_FillHorizontal"), IsChecked = code.Engraving.BarCodeHorizontalEngraving };
        AddControl(_BoundaryHorizontal, "CkInnerFillHorizontal", 8, 0, 4);
        AddControl(new TextBlock { Text = Tr.T("Barcode_FillLineStyle") }, "LbInnerFillLineStyle", 9, 0, 1);
        // The index mapping is Bow to 0, ZNoConnect (one way) to 2 and anything else to 1. It must
        // match the reverse mapping in ApplyInnerFillFields.
        _BoundaryLineStyle = new ComboBox { Width = 170, Height = 22, HorizontalAlignment = HorizontalAlignment.Left, ItemsSource = new[] { Tr.T("Barcode_FillBow"), Tr.T("Barcode_FillAlternating"), Tr.T("Barcode_FillOneWay") }, SelectedIndex = code.Engraving.BarCodeLineFillMode == HatchStyle.Bow ? 0 : code.Engraving.BarCodeLineFillMode == HatchStyle.ZNoConnect ? 2 : 1 };
        AddControl(_BoundaryLineStyle, "CmbInnerFillLineStyle", 9, 1, 3);
        _PreviousDistanceMode = _BoundaryDistanceMode.SelectedIndex;
        // In diameter mode the box shows the spot diameter. In boundary mode it shows the stored
        // boundary distance, or half the spot diameter when boundary distance is not in use, so a
        // spot diameter of 0.1 appears as 0.05. "R" with the invariant culture keeps the text
        // parseable by ReadFinite.
        TbSpotDiameter.Text = (_PreviousDistanceMode == 1 ? code.LaserSpotDiameter : code.InnerFillUsesBoundaryDistance ? code.InnerFillBoundaryDistance : code.LaserSpotDiameter / 2).ToString("R", CultureInfo.InvariantCulture);
        TbFillSpacing.Text = code.InnerFillSpacing.ToString("R", CultureInfo.InvariantCulture);
        // A mode switch first converts the shown value between spot diameter and boundary distance
        // (the layout's OnDistanceModeChanged, which _PreviousDistanceMode tracks), then the
        // controls follow the mode.
        _BoundaryDistanceMode.SelectionChanged += new BoundaryFillLayout { Owner = this, grid = grid }.OnDistanceModeChanged;

        // Toggling the fill checkbox re-evaluates which fill controls are enabled.
        CkInnerFill.Checked += (_, _) => UpdateBoundaryFillControls();
        CkInnerFill.Unchecked += (_, _) => UpdateBoundaryFillControls();
        UpdateBoundaryFillControls();

        // Places a new control in the grid at the given cell and span and names it.
        void AddControl(FrameworkElement control, string name, int row, int column, int columnSpan)
        {
            control.Name = name;
            Grid.SetRow(control, row);
            Grid.SetColumn(control, column);
            Grid.SetColumnSpan(control, columnSpan);
            grid.Children.Add(control);
        }
    }
    /// <summary>
    /// Horizontal engraving and line style only apply in boundary mode, so they are enabled only
    /// when fill is on and index 0 is selected; the row-5 label switches text to match the mode.
    /// </summary>
    private void UpdateBoundaryFillControls()
    {
        if (_BoundaryDistanceMode is null) return;
        var enabled = CkInnerFill.IsChecked == true;
        var boundary = _BoundaryDistanceMode.SelectedIndex == 0;
        _BoundaryDistanceMode.IsEnabled = enabled;
        _BoundaryHorizontal.IsEnabled = _BoundaryLineStyle.IsEnabled = enabled && boundary;
        _BoundaryDistanceLabel.Text = Tr.T(boundary ? "Barcode_FillBoundaryA" : "Barcode_FillDiameterD");
    }
    /// <summary>
    /// True for any of the six controls that make up the inner-fill section.
    /// </summary>
    private bool IsInnerFillControl(DependencyObject value) => value == CkInnerFill || value == TbSpotDiameter
        || value == TbFillSpacing || value == _BoundaryDistanceMode || value == _BoundaryHorizontal || value == _BoundaryLineStyle;
    /// <summary>
    /// Joins the six control values with "|" into one string, so a single string comparison with
    /// the initial snapshot detects a change to any of them.
    /// </summary>
    private string CaptureInnerFillState() => _BoundaryDistanceMode is null ? "" : string.Join("|",
        CkInnerFill.IsChecked, _BoundaryDistanceMode.SelectedIndex, TbSpotDiameter.Text, TbFillSpacing.Text, _BoundaryHorizontal.IsChecked, _BoundaryLineStyle.SelectedIndex);
    /// <summary>
    /// Parses with the invariant culture, so "1.5" is accepted and "1,5" is not, and rejects NaN
    /// and infinities.
    /// </summary>
    private static bool ReadFinite(TextBox box, out double value) => double.TryParse(
        box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
    private bool ValidateInnerFillDraft()
    {
        // Passes without checking when the section is absent, fill is unchecked or nothing
        // changed, so untouched stored values are never rejected.
        if (_BoundaryDistanceMode is null || CkInnerFill.IsChecked != true || _InitialInnerFillState == CaptureInnerFillState()) return true;
        // Boundary mode accepts a distance of 0, while diameter mode needs more than 0; spacing
        // must always be positive. For example, "0" with spacing "0.05" is valid in boundary mode
        // and invalid in diameter mode.
        var valid = ReadFinite(TbSpotDiameter, out var distance) && distance >= 0
            && (_BoundaryDistanceMode.SelectedIndex == 0 || distance > 0)
            && ReadFinite(TbFillSpacing, out var spacing) && spacing > 0;
        if (!valid)
        {
            BarcodeSettingsContentError.Text = Tr.T("Barcode_InvalidInnerFill");
            BarcodeSettingsContentError.Visibility = Visibility.Visible;
            BarcodeSettingsContentError.BringIntoView();
        }
        return valid;
    }
    private void ApplyInnerFillFields()
    {
        // Writes nothing unless the captured state differs from the initial snapshot.
        if (_Target is not BarCode code || _BoundaryDistanceMode is null || _InitialInnerFillState == CaptureInnerFillState()) return;
        code.InnerFillEnabled = CkInnerFill.IsChecked == true;
        code.InnerFillUsesBoundaryDistance = _BoundaryDistanceMode.SelectedIndex == 0;
        // Text that does not parse leaves the stored value unchanged, and a zero distance in
        // diameter mode is ignored rather than written as the spot diameter.
        if (ReadFinite(TbSpotDiameter, out var distance) && distance >= 0)
        {
            if (code.InnerFillUsesBoundaryDistance) code.InnerFillBoundaryDistance = distance;
            else if (distance > 0) code.LaserSpotDiameter = distance;
        }
        if (ReadFinite(TbFillSpacing, out var spacing) && spacing > 0) code.InnerFillSpacing = spacing;
        // Horizontal engraving and line style are stored only in boundary mode; diameter mode
        // keeps the existing engraving settings.
        if (code.InnerFillUsesBoundaryDistance)
        {
            code.Engraving.BarCodeHorizontalEngraving = _BoundaryHorizontal.IsChecked == true;
            // Reverse of the index mapping set up in InitializeBoundaryFillEditor: 0 becomes Bow,
            // 2 becomes ZNoConnect and 1 becomes ParallelNoConnect.
            code.Engraving.BarCodeLineFillMode = _BoundaryLineStyle.SelectedIndex == 0
                ? HatchStyle.Bow : _BoundaryLineStyle.SelectedIndex == 2 ? HatchStyle.ZNoConnect : HatchStyle.ParallelNoConnect;
        }
        // Called after every write so the barcode is invalidated once with all new values in
        // place.
        code.Invalidate();
    }
    /// <summary>
    /// A QrCode target goes through GetDimensions and SetDimensions, and each setter passes the
    /// current value of the other axis; other targets use CodeWidth and CodeHeight directly.
    /// </summary>
    private double TargetWidth { get { if (_Target is QrCode qr) { qr.GetDimensions(out var width, out _); return width; } return _Target.CodeWidth; } set { if (_Target is QrCode qr) qr.SetDimensions(value, TargetHeight); else _Target.CodeWidth = value; } }
    private double TargetHeight { get { if (_Target is QrCode qr) { qr.GetDimensions(out _, out var height); return height; } return _Target.CodeHeight; } set { if (_Target is QrCode qr) qr.SetDimensions(TargetWidth, value); else _Target.CodeHeight = value; } }
    private bool IsQrSizingTarget => _Target is QrCode && (_Is2DFormat(_Target.Format) || _IsUserDefineFormat(_Target.Format));
    /// <summary>
    /// User-defined formats use their own controls and all others use the Data Matrix controls. In
    /// the accessors below, ?? binds tighter than ?:, so the TbFixedX, TbFixedY and TbNarrowBar
    /// fallbacks apply only on the Data Matrix branch.
    /// </summary>
    private CheckBox? QrFixedCheck =>
        _IsUserDefineFormat(_Target.Format) ? _UserDefineFixedSizeCheck : _DataMatrixFixedSizeCheck;
    private TextBox? QrFixedX =>
        _IsUserDefineFormat(_Target.Format) ? _UserDefineFixedXBox : _DataMatrixFixedXBox ?? TbFixedX;
    private TextBox? QrFixedY =>
        _IsUserDefineFormat(_Target.Format) ? _UserDefineFixedYBox : _DataMatrixFixedYBox ?? TbFixedY;
    private TextBox? QrPitchX =>
        _IsUserDefineFormat(_Target.Format) ? _UserDefineModuleWidthBox : _DataMatrixModuleWidthBox ?? TbNarrowBar;
    private QrSizeMode _QrInitialSizeMode;
    private object? _QrInitialFontChoice;
    private double _QrInitialPitchX, _QrInitialPitchY;
    private readonly Dictionary<TextBox, string> _QrInitialSizeTexts = [];
    private QrDialogSize? _QrDialogSize;
    private void InitializeQrDialogSizing()
    {
        if (!IsQrSizingTarget) return;
        var qr = (QrCode)_Target;
        _QrInitialSizeMode = qr.SizeMode;
        _QrInitialFontChoice = CmbTextFont.SelectedItem;
        _QrInitialPitchX = qr.CellWidth;
        _QrInitialPitchY = qr.CellHeight;
        // In fixed-frame mode the starting pitch comes from the actual module size when
        // TryGetQrModuleSize succeeds, and falls back to CellWidth and CellHeight otherwise.
        if (_QrInitialSizeMode == QrSizeMode.FixedFrame && qr.TryGetQrModuleSize(out var pitchX, out var pitchY))
        {
            _QrInitialPitchX = pitchX;
            _QrInitialPitchY = pitchY;
        }
        if (QrFixedCheck is not null) QrFixedCheck.IsChecked = _QrInitialSizeMode == QrSizeMode.FixedFrame;
        // Records the starting text of each existing size box; boxes missing from this dictionary
        // never count as changed.
        foreach (var box in new[] { QrFixedX, QrFixedY, QrPitchX, _CircleDiameterBox, _RectangleHeightBox })
            if (box is not null) _QrInitialSizeTexts[box] = box.Text;
    }
    private bool ValidateQrDialogSizing()
    {
        bool Changed(TextBox? box) => box is not null
            && _QrInitialSizeTexts.TryGetValue(box, out var before) && box.Text != before;
        // Returns the starting value for an unchanged box. Otherwise it parses the text and throws
        // ArgumentException for a non-finite or non-positive value, which the catch below turns
        // into the error message.
        double Read(TextBox? box, double before)
        {
            if (!Changed(box)) return before;
            if (!double.TryParse(box!.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                || !double.IsFinite(value) || value <= 0) throw new ArgumentException();
            return value;
        }
        // Cleared first so a result left from an earlier successful validation is never applied
        // after a failed one.
        _QrDialogSize = null;
        if (!IsQrSizingTarget) return true;
        var qr = (QrCode)_Target;
        var mode = QrFixedCheck?.IsChecked == true ? QrSizeMode.FixedFrame : QrSizeMode.FixedCell;
        try
        {
            double x, y;
            if (mode == QrSizeMode.FixedFrame)
            {
                // If the dialog opened in fixed-frame mode, the stored frame size is the default;
                // otherwise the current dimensions are read through TargetWidth and TargetHeight.
                x = Read(QrFixedX, _QrInitialSizeMode == QrSizeMode.FixedFrame ? qr.CodeWidth : TargetWidth);
                y = Read(QrFixedY, _QrInitialSizeMode == QrSizeMode.FixedFrame ? qr.CodeHeight : TargetHeight);
            }
            else
            {
                // In fixed-cell mode only the X pitch is editable directly; Y keeps its starting
                // pitch unless a circle or rectangle adjustment below changes it.
                x = Read(QrPitchX, _QrInitialPitchX); y = _QrInitialPitchY;
                if (_DataMatrixCircleModeCheck?.IsChecked == true && Changed(_CircleDiameterBox))
                {
                    // Scales both pitches by the ratio of new to starting diameter. A diameter
                    // changed from 10 to 12 gives a ratio of 1.2, turning a 0.5 pitch into 0.6. A
                    // starting diameter of 0 gives a non-finite ratio, which the check below
                    // rejects.
                    var ratio = Read(_CircleDiameterBox, _InitialCircleDiameter) / _InitialCircleDiameter;
                    x *= ratio; y *= ratio;
                }
                if (_DataMatrixRectangleModeCheck?.IsChecked == true && Changed(_RectangleHeightBox))
                {
                    // Sets the Y pitch to the requested height divided by the length of the
                    // preview matrix's first dimension, so a height of 8 over 16 gives 0.5. This
                    // runs after the circle step and replaces the Y it produced.
                    var side = Read(_RectangleHeightBox, TargetHeight);
                    var previewEncoder = _CreatePreviewEncodeBarCode(TbContent.Text);
                    var preview = previewEncoder.BuildPreviewMatrix(TbContent.Text, false, 0, 0, 0, 0);
                    if (preview.GetLength(0) <= 0) throw new ArgumentException();
                    y = side / preview.GetLength(0);
                }
            }
            if (!double.IsFinite(x) || !double.IsFinite(y) || x <= 0 || y <= 0)
                throw new ArgumentException();
            _QrDialogSize = new QrDialogSize(mode, x, y);
            BarcodeSettingsContentError.Visibility = Visibility.Collapsed;
            return true;
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
        BarcodeSettingsContentError.Text = TELVIBEX.Resources.Localization.QrModuleLoc.T("QrSize_Invalid");
        BarcodeSettingsContentError.Visibility = Visibility.Visible;
        return false;
    }
    private bool ApplyQrDialogSizing()
    {
        // Returns false, changing nothing, when the target is not a QrCode or no validated size is
        // pending.
        if (_Target is not QrCode qr || _QrDialogSize is not { } change) return false;
        qr.SizeMode = change.Mode;
        // Fixed-cell mode stores the pair as cell size, while fixed-frame mode stores it as the
        // overall code width and height.
        if (change.Mode == QrSizeMode.FixedCell) { qr.CellWidth = change.X; qr.CellHeight = change.Y; }
        else { qr.CodeWidth = change.X; qr.CodeHeight = change.Y; }
        return true;
    }

    private TextBox? _DataMatrixModuleWidthBox;
    private CheckBox? _DataMatrixInvertCheck;
    private CheckBox? _DataMatrixBlackWhiteInvertCheck;
    private CheckBox? _DataMatrixPointModeCheck;
    private CheckBox? _DataMatrixCircleModeCheck;
    private CheckBox? _DataMatrixRectangleModeCheck;
    private CheckBox? _DataMatrixFixedSizeCheck;
    private TextBox? _DataMatrixFixedXBox;
    private TextBox? _DataMatrixFixedYBox;
    private TextBox? _WideRatio;
    private bool _SynchronizingRatios, _WideRatioEdited;
    private readonly Dictionary<TextBox, string> _InitialRatioTexts = [];
    private string _InitialOtherRatioFieldState = "";
    private double _InitialNarrowUnitWidth;
    /// <summary>
    /// The nine bar, space and centre-margin boxes, in a fixed order.
    /// </summary>
    private TextBox[] RatioBoxes => [TbBar1, TbBar2, TbBar3, TbBar4, TbSpace1, TbSpace2, TbSpace3, TbSpace4, TbMarginCenter];
    /// <summary>
    /// Pairs of wide and narrow boxes for the current format. ITF yields three pairs because it
    /// matches both conditions, UPC_A and EAN_13 yield two, CODE_25 yields one, and any other
    /// format yields none.
    /// </summary>
    private IEnumerable<(TextBox Wide, TextBox Narrow)> WideRatioPairs()
    {
        if (_Target.Format is BarcodeFormat.ITF or BarcodeFormat.UPC_A or BarcodeFormat.EAN_13)
        { yield return (TbBar2, TbBar1); yield return (TbSpace2, TbSpace1); }
        if (_Target.Format is BarcodeFormat.ITF or BarcodeFormat.CODE_25) yield return (TbBar3, TbBar1);
    }

    private ComboBox? _DataMatrixDotMultiplierCombo;
    private ComboBox? _DataMatrixErrorCorrectionCombo;
    private ComboBox? _DataMatrixSizeCombo;
    private ComboBox? _DataMatrixEncodingCombo;
    private CheckBox? _DataMatrixDeleteCenterCheck;
    private TextBox? _DataMatrixDeleteCenterCountBox;
    private TextBox? _CircleDiameterBox;
    private TextBox? _RectangleHeightBox;
    private StackPanel? _CircleDiameterPanel;
    private StackPanel? _RectangleHeightPanel;
    private Image? _DataMatrixPreviewImage;
    private TextBlock? _DataMatrixPreviewText;
    private CheckBox? _DataMatrixModeCheck;
    private CheckBox? _DataMatrixShowTextCheck;
    private StackPanel? _DataMatrixTextDetailsPanel;
    private ComboBox? _DataMatrixPenCombo;
    private ComboBox? _DataMatrixFontCombo;
    private CheckBox? _DataMatrixFixedTextCheck;
    private TextBox? _DataMatrixFixedTextXBox;
    private TextBox? _DataMatrixFixedTextYBox;
    private CheckBox? _DataMatrixCustomTextCheck;
    private TextBox? _DataMatrixCustomTextBox;
    private double _InitialCircleDiameter;
    private double _InitialRectangleHeight;
    private string _InitialFieldState = "";

    private TextBox? _UserDefineRowsBox;
    private TextBox? _UserDefineColumnsBox;
    private TextBox? _UserDefineContentBox;
    private CheckBox? _UserDefineInvertCheck;
    private TextBox? _UserDefineModuleWidthBox;
    private CheckBox? _UserDefineFixedSizeCheck;
    private TextBox? _UserDefineFixedXBox;
    private TextBox? _UserDefineFixedYBox;
    private TextBlock? _UserDefinePreviewText;
    private CheckBox? _UserDefineBlackWhiteInvertCheck;
    private Image? _UserDefinePreviewImage;

    /// <summary>
    /// Pending size result from ValidateQrDialogSizing. X and Y are cell pitches in fixed-cell mode
    /// and frame width and height in fixed-frame mode.
    /// </summary>
    private sealed record QrDialogSize(QrSizeMode Mode, double X, double Y);
}
