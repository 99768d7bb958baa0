/*
 * Copies the settings dialog's control values onto the edited shape `_Target` and then asks it to
 * redraw. The content text and the invert flag are written first for every format. Control then
 * splits three ways: user-defined matrix formats, other 2D formats, and 1D `BarCode` targets. The
 * first two branches end with their own `Invalidate` and return. In the 2D branches,
 * `ApplyQrDialogSizing` gets the first chance to size the shape, and only when it returns false
 * are `TargetWidth` and `TargetHeight` derived from fixed-size inputs or from module width times
 * matrix dimensions. Most numeric inputs that fail to parse or fall out of range leave the shape's
 * previous value in place.
 */
using System;
using System.Windows;
using TELVIBEX.Core.Shapes.Primitives;

namespace TELVIBEX.Interaction.Editors.Shapes.Primitives;

public partial class BarCodeSettingsDialog : Window
{
    /// <summary>
    /// Writes every relevant dialog field to `_Target` in one pass. Callers can run it repeatedly,
    /// because each write either compares first or overwrites with the current control state.
    /// </summary>
    private void ApplyCurrentFields()
    {
        // With no target there is nothing to write, and no `Invalidate` is issued.
        if (_Target == null) return;


        // A null text box value is treated as empty so the string comparisons below never compare
        // against null.
        string tbTextValue = TbContent.Text ?? "";
        if (_IsUserDefineFormat(_Target.Format))
        {
            // For user-defined formats, the stored text is `UserDefineMatrixContent` when it is
            // non-empty, otherwise `Content`. For example, empty matrix content and `Content`
            // "ABC" compare as "ABC".
            string cur = !string.IsNullOrEmpty(_Target.UserDefineMatrixContent) ? _Target.UserDefineMatrixContent : (_Target.Content ?? "");
            // Both content fields are written only on a real change, so applying without editing
            // the text keeps `AutoTextEnabled` as it was.
            if (cur != tbTextValue)
            {
                // Typed text replaces generated text, so automatic text is switched off whenever
                // the user changes the content.
                _Target.AutoTextEnabled = false;
                _Target.UserDefineMatrixContent = tbTextValue;
                _Target.Content = tbTextValue;
            }
        }
        else
        {
            if ((_Target.Content ?? "") != tbTextValue)
            {
                _Target.AutoTextEnabled = false;
                _Target.Content = tbTextValue;
            }
        }
        // Runs before the format branches, so the invert flag is applied for every format,
        // including 1D.
        _Target.Invert = CkInvert.IsChecked ?? false;

        // UserDefineMatrix
        if (_IsUserDefineFormat(_Target.Format))
        {
            // Rows and columns update only when their box exists and parses as an integer;
            // otherwise the shape's previous values stay and feed the sizing below.
            if (_UserDefineRowsBox != null && int.TryParse(_UserDefineRowsBox.Text, out int r)) _Target.UserDefineRows = r;
            if (_UserDefineColumnsBox != null && int.TryParse(_UserDefineColumnsBox.Text, out int c)) _Target.UserDefineColumns = c;
            // The data mode is derived from the typed text rather than taken from a control.
            _Target.UserDefineDataMode = _GetUserDefineDataMode(tbTextValue);
            // In this branch the encoding is always set to 8, whatever the 2D encoding combo
            // shows.
            _Target.DataMatrixEncoding = 8;
            _Target.DataMatrixBlackWhiteInvert = _UserDefineBlackWhiteInvertCheck?.IsChecked ?? false;
            // The first checked box wins, in the order Circle, Rectangle, Point. Rectangle also
            // resets the module ratio to 0.62, and with none checked the mode becomes Normal.
            if (_DataMatrixCircleModeCheck?.IsChecked == true) _Target.DataMatrixDrawMode = DataMatrixDrawMode.Circle;
            else if (_DataMatrixRectangleModeCheck?.IsChecked == true) { _Target.DataMatrixDrawMode = DataMatrixDrawMode.Rectangle; _Target.DataMatrixRectangleModuleRatio = 0.62; }
            else if (_DataMatrixPointModeCheck?.IsChecked == true) _Target.DataMatrixDrawMode = DataMatrixDrawMode.Point;
            else _Target.DataMatrixDrawMode = DataMatrixDrawMode.Normal;

            // 0.33 is the module width used when the box is missing, unparsable or not above
            // 0.0001.
            double mw = 0.33;
            if (_UserDefineModuleWidthBox != null && double.TryParse(_UserDefineModuleWidthBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double umw) && umw > 0.0001) mw = umw;
            // A true return means `ApplyQrDialogSizing` has already set the size, so both sizing
            // paths below are skipped.
            if (!ApplyQrDialogSizing())
            {
            // Each fixed axis is applied independently, so one valid box still updates its own
            // dimension.
            if (_UserDefineFixedSizeCheck?.IsChecked == true)
            {
                if (double.TryParse(_UserDefineFixedXBox?.Text ?? "", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double ufx) && ufx > 0.001) TargetWidth = ufx;
                if (double.TryParse(_UserDefineFixedYBox?.Text ?? "", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double ufy) && ufy > 0.001) TargetHeight = ufy;
            }
            else
            {
                // Uses the row and column counts just written above. For example, mw 0.33 with 20
                // columns and 10 rows gives width 6.6 and height 3.3; a zero count leaves the size
                // unchanged.
                int uCols = _Target.UserDefineColumns;
                int uRows = _Target.UserDefineRows;
                if (uCols > 0 && uRows > 0)
                {
                    TargetWidth = mw * uCols;
                    TargetHeight = mw * uRows;
                }
            }
            }
            // This branch writes fewer text settings than the other 2D branch: no offsets,
            // spacing, fixed text size, custom template or font.
            if (_Target is BarCode barCodeU)
            {
                barCodeU.ShowText = CkShowText.IsChecked ?? false;
                // A font size must exceed 0.001 to be accepted.
                if (double.TryParse(TbTextHeight.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double fhU) && fhU > 0.001) barCodeU.FontSize = fhU;
                if (CmbPenNumber.SelectedItem is PenItem penU) barCodeU.TextPenIndex = penU.Index;
                if (barCodeU.Engraving != null) barCodeU.Engraving.IsFillEnabled = CkFillText.IsChecked ?? false;
            }
            // Each quiet-zone ratio falls back to its current value, which is passed to
            // `_ReadNonNegative` as the default.
            _Target.QuietZoneTopRatio = _ReadNonNegative(TbMarginTop, _Target.QuietZoneTopRatio);
            _Target.QuietZoneLeftRatio = _ReadNonNegative(TbMarginLeft, _Target.QuietZoneLeftRatio);
            _Target.QuietZoneRightRatio = _ReadNonNegative(TbMarginRight, _Target.QuietZoneRightRatio);
            _Target.QuietZoneBottomRatio = _ReadNonNegative(TbMarginBottom, _Target.QuietZoneBottomRatio);
            // The early return skips the 2D and 1D blocks and the final `Invalidate`, so this call
            // is the only redraw for user-defined formats.
            _Target.Invalidate();
            return;
        }

        if (_Is2DFormat(_Target.Format))
        {
            // The combo's selected index is stored directly as the error correction level; a
            // missing combo yields 0.
            _Target.DataMatrixErrorCorrectionLevel = _DataMatrixErrorCorrectionCombo?.SelectedIndex ?? 0;
            _Target.DataMatrixBlackWhiteInvert = _DataMatrixBlackWhiteInvertCheck?.IsChecked ?? false;
            int selectedSize = _DataMatrixSizeCombo?.SelectedIndex ?? 0;
            // The bounds check skips the write when there is no selection (index -1) or the index
            // is past `DataMatrixSizeOptions`, keeping the previous symbol size.
            if (selectedSize >= 0 && selectedSize < DataMatrixSizeOptions.Length)
                _Target.DataMatrixSymbolSize = DataMatrixSizeOptions[selectedSize];
            _Target.DataMatrixDeleteCenter = _DataMatrixDeleteCenterCheck?.IsChecked ?? false;
            // A delete-center count below 1 or unparsable text is ignored.
            if (int.TryParse(_DataMatrixDeleteCenterCountBox?.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int dcn) && dcn >= 1)
                _Target.DataMatrixDeleteCenterCount = dcn;
            _Target.DataMatrixEncoding = _DataMatrixEncodingCombo?.SelectedIndex ?? 0;
            if (_DataMatrixCircleModeCheck?.IsChecked == true)
                _Target.DataMatrixDrawMode = DataMatrixDrawMode.Circle;
            else if (_DataMatrixRectangleModeCheck?.IsChecked == true)
            { _Target.DataMatrixDrawMode = DataMatrixDrawMode.Rectangle; _Target.DataMatrixRectangleModuleRatio = 0.62; }
            else if (_DataMatrixPointModeCheck?.IsChecked == true)
                _Target.DataMatrixDrawMode = DataMatrixDrawMode.Point;
            else
                _Target.DataMatrixDrawMode = DataMatrixDrawMode.Normal;
            // The combo index is stored one-based: index 0 gives multiplier 1, and index 2 gives
            // 3.
            _Target.DataMatrixDotMultiplier = (_DataMatrixDotMultiplierCombo?.SelectedIndex ?? 0) + 1;
            // A true return from `ApplyQrDialogSizing` skips every manual sizing path below.
            if (!ApplyQrDialogSizing())
            {
            if (_DataMatrixFixedSizeCheck?.IsChecked == true)
            {
                // When the DataMatrix-specific fixed boxes are null, the 1D fixed-size boxes
                // `TbFixedX` and `TbFixedY` are read instead.
                if (double.TryParse((_DataMatrixFixedXBox ?? TbFixedX).Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double dmfx) && dmfx > 0.001) TargetWidth = dmfx;
                if (double.TryParse((_DataMatrixFixedYBox ?? TbFixedY).Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double dmfy) && dmfy > 0.001) TargetHeight = dmfy;
            }
            else
            {
                // In circle mode the current size is scaled by new diameter over initial diameter.
                // For example, initial 0.5 and new 0.75 give 1.5, so a 10×10 shape becomes 15×15.
                // Both diameters must exceed 0.0001, which rules out division by zero.
                if (_Target.DataMatrixDrawMode == DataMatrixDrawMode.Circle
                    && _CircleDiameterBox != null
                    && double.TryParse(_CircleDiameterBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double newDiam)
                    && newDiam > 0.0001 && _InitialCircleDiameter > 0.0001)
                {
                    double cScale = newDiam / _InitialCircleDiameter;
                    TargetWidth *= cScale;
                    TargetHeight *= cScale;
                }
                else if (_Target.DataMatrixDrawMode == DataMatrixDrawMode.Rectangle)
                {
                    // In rectangle mode the height comes straight from its own box instead of from
                    // the matrix.
                    if (_RectangleHeightBox != null && double.TryParse(_RectangleHeightBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double rh) && rh > 0.001)
                        TargetHeight = rh;
                    // Rectangle width is module width times the matrix's column count. Any
                    // exception while building the matrix is swallowed, leaving `TargetWidth` as
                    // it was.
                    try
                    {
                        if (double.TryParse((_DataMatrixModuleWidthBox ?? TbNarrowBar).Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double rsw) && rsw > 0.0001)
                        {
                            // The encoder object gets the typed text so the preview matrix
                            // reflects unapplied edits rather than stored content.
                            var tmp = _GetEncodeBarCode();
                            tmp.Content = tbTextValue;
                            var rmat = tmp.BuildPreviewMatrix(tbTextValue, false, 0, 0, 0, 0);
                            // Dimension 1 of the `bool[,]` is the column count.
                            int rcols = rmat.GetLength(1);
                            if (rcols > 0) TargetWidth = rsw * rcols;
                        }
                    }
                    catch (Exception) { }
                }
                else
                {
                    // Normal and Point modes size both axes from the matrix. For example, module
                    // width 0.5 on a 24×24 matrix gives 12×12. This path has no exception handler.
                    if (double.TryParse((_DataMatrixModuleWidthBox ?? TbNarrowBar).Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double sw) && sw > 0.0001)
                    {
                        var tmp = _GetEncodeBarCode();
                        tmp.Content = tbTextValue;
                        bool[,] pmat = tmp.BuildPreviewMatrix(tbTextValue, false, 0, 0, 0, 0);
                        int mRows = pmat.GetLength(0), mCols = pmat.GetLength(1);
                        if (mRows > 0 && mCols > 0)
                        {
                            TargetWidth = sw * mCols;
                            TargetHeight = sw * mRows;
                        }
                    }
                }
            }
            }
            // Text settings apply to `BarCode` and `QrCode` targets. Any other 2D type gets no
            // text settings, only quiet zones.
            if (_Target is BarCode bar2d)
            {
                bar2d.ShowText = CkShowText.IsChecked ?? false;
                if (double.TryParse(TbTextHeight.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double fh2) && fh2 > 0.001) bar2d.FontSize = fh2;
                if (double.TryParse(TbTextOffsetX.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double ox2)) bar2d.TextOffsetX = ox2;
                if (double.TryParse(TbTextOffsetY.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double oy2)) bar2d.TextOffsetY = oy2;
                if (double.TryParse(TbTextSpacing.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double sp2) && sp2 >= 0) bar2d.TextCharSpacing = sp2;
                bar2d.TextFixedSizeEnabled = CkTextFixedSize.IsChecked ?? false;
                if (double.TryParse(TbTextFixedX.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double tfx2) && tfx2 > 0.001) bar2d.TextFixedWidth = tfx2;
                if (double.TryParse(TbTextFixedY.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double tfy2) && tfy2 > 0.001) bar2d.TextFixedHeight = tfy2;
                bar2d.CustomDisplayEnabled = CkCustomDisplayText.IsChecked ?? false;
                bar2d.CustomDisplayTemplate = TbCustomDisplayText.Text ?? "";
                if (CmbTextFont.SelectedItem is FontFamilyItem ffc2)
                {
                    // The font path is written only when the family resolves to a non-empty path
                    // that differs from the current one.
                    string pathc = _ResolveFontFamilyToPath(ffc2.Family);
                    if (!string.IsNullOrEmpty(pathc) && pathc != bar2d.FontPath) bar2d.FontPath = pathc;
                }
                // The pen index is compared before writing, so an unchanged pen is not reassigned.
                if (CmbPenNumber.SelectedItem is PenItem penc2 && bar2d.TextPenIndex != penc2.Index) bar2d.TextPenIndex = penc2.Index;
                if (bar2d.Engraving != null)
                {
                    bool fv = CkFillText.IsChecked ?? false;
                    // The fill flag is written only when it differs.
                    if (bar2d.Engraving.IsFillEnabled != fv) bar2d.Engraving.IsFillEnabled = fv;
                }
            }
            else if (_Target is QrCode qrCode)
            {
                qrCode.ShowText = CkShowText.IsChecked ?? false;
                if (double.TryParse(TbTextHeight.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double qfh2) && qfh2 > 0.001) qrCode.FontSize = qfh2;
                if (double.TryParse(TbTextOffsetX.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double qox2)) qrCode.TextOffsetX = qox2;
                if (double.TryParse(TbTextOffsetY.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double qoy2)) qrCode.TextOffsetY = qoy2;
                if (double.TryParse(TbTextSpacing.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double qsp2) && qsp2 >= 0) qrCode.TextCharSpacing = qsp2;
                qrCode.TextFixedSizeEnabled = CkTextFixedSize.IsChecked ?? false;
                if (double.TryParse(TbTextFixedX.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double qtfx2) && qtfx2 > 0.001) qrCode.TextFixedWidth = qtfx2;
                if (double.TryParse(TbTextFixedY.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double qtfy2) && qtfy2 > 0.001) qrCode.TextFixedHeight = qtfy2;
                qrCode.CustomDisplayEnabled = CkCustomDisplayText.IsChecked ?? false;
                qrCode.CustomDisplayTemplate = TbCustomDisplayText.Text ?? "";
                // The QR font is replaced only when the selection differs from
                // `_QrInitialFontChoice`. Applying without touching the font combo therefore keeps
                // the existing `FontPath`, even if the combo's family would resolve to a different
                // path.
                if (CmbTextFont.SelectedItem is FontFamilyItem qffc2 && !Equals(CmbTextFont.SelectedItem, _QrInitialFontChoice))
                {
                    string pathc = _ResolveFontFamilyToPath(qffc2.Family);
                    if (!string.IsNullOrEmpty(pathc) && pathc != qrCode.FontPath) qrCode.FontPath = pathc;
                }
                if (CmbPenNumber.SelectedItem is PenItem qpenc2 && qrCode.TextPenIndex != qpenc2.Index) qrCode.TextPenIndex = qpenc2.Index;
                if (qrCode.Engraving != null)
                {
                    bool fv = CkFillText.IsChecked ?? false;
                    if (qrCode.Engraving.IsFillEnabled != fv) qrCode.Engraving.IsFillEnabled = fv;
                }
            }
            // The quiet zones are written after sizing, using the same fallback-to-current rule as
            // the user-defined branch.
            _Target.QuietZoneTopRatio = _ReadNonNegative(TbMarginTop, _Target.QuietZoneTopRatio);
            _Target.QuietZoneLeftRatio = _ReadNonNegative(TbMarginLeft, _Target.QuietZoneLeftRatio);
            _Target.QuietZoneRightRatio = _ReadNonNegative(TbMarginRight, _Target.QuietZoneRightRatio);
            _Target.QuietZoneBottomRatio = _ReadNonNegative(TbMarginBottom, _Target.QuietZoneBottomRatio);
            _Target.Invalidate();
            return;
        }

        // 一维条码
        if (_Target is BarCode bar)
        {
            // Reached only when the format is neither user-defined nor 2D and the target is a
            // `BarCode`.
            bar.ShowText = CkShowText.IsChecked ?? false;
            bar.AddChecksum = CkChecksum.IsChecked ?? false;
            bar.ShowChecksum = CkShowChecksum.IsChecked ?? false;

            // The 1D quiet zones accept zero, while the bar and space ratios below must be
            // positive.
            bar.QuietZoneTopRatio = _ReadNonNegative(TbMarginTop, bar.QuietZoneTopRatio);
            bar.QuietZoneLeftRatio = _ReadNonNegative(TbMarginLeft, bar.QuietZoneLeftRatio);
            bar.QuietZoneRightRatio = _ReadNonNegative(TbMarginRight, bar.QuietZoneRightRatio);
            bar.QuietZoneBottomRatio = _ReadNonNegative(TbMarginBottom, bar.QuietZoneBottomRatio);
            // Each bar and space ratio falls back to its current value when the box is invalid.
            bar.BarRatio1 = _ReadPositive(TbBar1, bar.BarRatio1);
            bar.BarRatio2 = _ReadPositive(TbBar2, bar.BarRatio2);
            bar.BarRatio3 = _ReadPositive(TbBar3, bar.BarRatio3);
            bar.BarRatio4 = _ReadPositive(TbBar4, bar.BarRatio4);
            bar.SpaceRatio1 = _ReadPositive(TbSpace1, bar.SpaceRatio1);
            bar.SpaceRatio2 = _ReadPositive(TbSpace2, bar.SpaceRatio2);
            bar.SpaceRatio3 = _ReadPositive(TbSpace3, bar.SpaceRatio3);
            bar.SpaceRatio4 = _ReadPositive(TbSpace4, bar.SpaceRatio4);
            // The inter-character spacing may be zero.
            bar.InterCharacterSpacingRatio = _ReadNonNegative(TbMarginCenter, bar.InterCharacterSpacingRatio);

            // The code height sets `TargetHeight` directly when it exceeds 0.001.
            if (double.TryParse(TbCodeHeight.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double h) && h > 0.001)
            {
                TargetHeight = h;
            }
            // Inner fill settings are applied before the width recalculation below.
            ApplyInnerFillFields();

            // TargetWidth = NarrowBarWidth × 宽度单元数，保证编码器宽度从窄单元条写回.
            if (double.TryParse(TbNarrowBar.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double nb) && nb > 0.0001)
            {
                // Width follows narrow bar times width units. For example, 0.2 × 95 units gives
                // 19. Zero units leaves the width unchanged.
                double widthUnits = _GetCurrentWidthUnits();
                if (widthUnits > 0)
                {
                    double desiredWidth = nb * widthUnits;
                    // The tolerance avoids rewriting `TargetWidth` when it already matches within
                    // 0.000001.
                    if (Math.Abs(TargetWidth - desiredWidth) > 0.000001) TargetWidth = desiredWidth;
                }
            }

            // 固定尺寸模式下，TargetWidth/TargetHeight 优先使用固定尺寸输入.
            if (CkFixedSize.IsChecked ?? false)
            {
                // Fixed sizes run after the narrow-bar width, so when enabled they override both
                // the derived width and the code height.
                if (double.TryParse(TbFixedX.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double fx) && fx > 0.001)
                {
                    TargetWidth = fx;
                }
                if (double.TryParse(TbFixedY.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double fy) && fy > 0.001)
                {
                    TargetHeight = fy;
                }
            }
            // 解析文本参数.
            if (double.TryParse(TbTextHeight.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double fh) && fh > 0.001)
                bar.FontSize = fh;
            // The offsets accept any parsed value, including negatives.
            if (double.TryParse(TbTextOffsetX.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double ox))
                bar.TextOffsetX = ox;
            if (double.TryParse(TbTextOffsetY.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double oy))
                bar.TextOffsetY = oy;
            // Character spacing accepts zero but not negative values.
            if (double.TryParse(TbTextSpacing.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double sp) && sp >= 0)
                bar.TextCharSpacing = sp;
            // The fixed-text-size flag is always written. The fixed dimensions below are written
            // only when valid, so they are remembered even when the flag is off.
            bar.TextFixedSizeEnabled = CkTextFixedSize.IsChecked ?? false;
            if (double.TryParse(TbTextFixedX.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double tfx) && tfx > 0.001)
                bar.TextFixedWidth = tfx;
            if (double.TryParse(TbTextFixedY.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double tfy) && tfy > 0.001)
                bar.TextFixedHeight = tfy;
            bar.CustomDisplayEnabled = CkCustomDisplayText.IsChecked ?? false;
            bar.CustomDisplayTemplate = TbCustomDisplayText.Text ?? "";

            // As in the 2D branch, the font path changes only for a non-empty, different resolved
            // path.
            if (CmbTextFont.SelectedItem is FontFamilyItem ffc)
            {
                string pathc = _ResolveFontFamilyToPath(ffc.Family);
                if (!string.IsNullOrEmpty(pathc) && pathc != bar.FontPath) bar.FontPath = pathc;
            }
            if (CmbPenNumber.SelectedItem is PenItem penc && bar.TextPenIndex != penc.Index) bar.TextPenIndex = penc.Index;

            // A target without an `Engraving` object skips the fill setting.
            if (bar.Engraving != null)
            {
                bool fv = CkFillText.IsChecked ?? false;
                if (bar.Engraving.IsFillEnabled != fv) bar.Engraving.IsFillEnabled = fv;
            }
        }

        // Reached for every 1D format. When the target is not a `BarCode`, only the content and
        // invert flag have been written before this redraw.
        _Target.Invalidate();
    }
}
