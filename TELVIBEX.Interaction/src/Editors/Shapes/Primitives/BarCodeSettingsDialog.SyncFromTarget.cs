/*
 * Copies the settings of a barcode or QR shape into this dialog's controls, writing numbers with
 * the invariant culture and the "0.###" pattern. _SyncFromTarget fills the shared fields, then
 * branches on the target's runtime type, and writes the quiet-zone margins last so they replace
 * whatever either branch put there. Along the way it rebuilds the font and pen combos and derives
 * the narrow-bar width from _GetCurrentWidthUnits, which reads the content, checksum and invert
 * controls. _ReadNonNegative and _ReadPositive parse text-box input with fallbacks, and the two
 * font helpers map between family names and font file paths.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Interaction.Editors.Shapes.Primitives
{
    public partial class BarCodeSettingsDialog : Window
    {
        private void _SyncFromTarget()
        {
            // A user-defined format with non-empty UserDefineMatrixContent shows that text. Every
            // other case shows Content, and a null Content shows as an empty box.
            TbContent.Text = (_IsUserDefineFormat(_Target.Format) && !string.IsNullOrEmpty(_Target.UserDefineMatrixContent)) ? _Target.UserDefineMatrixContent : (_Target.Content ?? "");
            CkInvert.IsChecked = _Target.Invert;
            TbDescription.Text = _GetFormatDescription(_Target.Format);
            // "0.###" keeps at most three decimals and drops trailing zeros, so 12.34567 becomes
            // "12.346" and 10.0 becomes "10".
            TbFixedX.Text = TargetWidth.ToString("0.###", CultureInfo.InvariantCulture);
            TbFixedY.Text = TargetHeight.ToString("0.###", CultureInfo.InvariantCulture);

            if (_Target is BarCode barCode)
            {
                CkShowText.IsChecked = barCode.ShowText;
                CkChecksum.IsChecked = barCode.AddChecksum;
                CkShowChecksum.IsChecked = barCode.ShowChecksum;
                TbCodeHeight.Text = barCode.CodeHeight.ToString("0.###", CultureInfo.InvariantCulture);
                CkInnerFill.IsChecked = barCode.InnerFillEnabled;
                TbSpotDiameter.Text = barCode.LaserSpotDiameter.ToString("0.###", CultureInfo.InvariantCulture);
                TbFillSpacing.Text = barCode.InnerFillSpacing.ToString("0.###", CultureInfo.InvariantCulture);

                TbBar1.Text = barCode.BarRatio1.ToString("0.###", CultureInfo.InvariantCulture);
                TbBar2.Text = barCode.BarRatio2.ToString("0.###", CultureInfo.InvariantCulture);
                TbBar3.Text = barCode.BarRatio3.ToString("0.###", CultureInfo.InvariantCulture);
                TbBar4.Text = barCode.BarRatio4.ToString("0.###", CultureInfo.InvariantCulture);
                TbSpace1.Text = barCode.SpaceRatio1.ToString("0.###", CultureInfo.InvariantCulture);
                TbSpace2.Text = barCode.SpaceRatio2.ToString("0.###", CultureInfo.InvariantCulture);
                TbSpace3.Text = barCode.SpaceRatio3.ToString("0.###", CultureInfo.InvariantCulture);
                TbSpace4.Text = barCode.SpaceRatio4.ToString("0.###", CultureInfo.InvariantCulture);
                TbMarginCenter.Text = barCode.InterCharacterSpacingRatio.ToString("0.###", CultureInfo.InvariantCulture);

                // _GetCurrentWidthUnits reads TbContent, CkChecksum and CkInvert, so it must run
                // after those controls are filled above.
                double widthUnits = _GetCurrentWidthUnits();
                // Narrow bar width is CodeWidth divided by the total width units, so a CodeWidth
                // of 33 over 100 units gives "0.33". When the units are 0 or the width is near
                // zero, TbNarrowBar keeps its previous text.
                if (widthUnits > 0.0 && barCode.CodeWidth > 0.0001)
                {
                    TbNarrowBar.Text = (barCode.CodeWidth / widthUnits).ToString("0.###", CultureInfo.InvariantCulture);
                }

                // The fixed-size box is always cleared on load, whatever size the target has.
                CkFixedSize.IsChecked = false;

                TbTextHeight.Text = barCode.FontSize.ToString("0.###", CultureInfo.InvariantCulture);
                _PopulateFontComboFromSystem(barCode.FontPath);
                _PopulatePenCombo();
                TbTextOffsetX.Text = barCode.TextOffsetX.ToString("0.###", CultureInfo.InvariantCulture);
                TbTextOffsetY.Text = barCode.TextOffsetY.ToString("0.###", CultureInfo.InvariantCulture);
                TbTextSpacing.Text = barCode.TextCharSpacing.ToString("0.###", CultureInfo.InvariantCulture);
                CkTextFixedSize.IsChecked = barCode.TextFixedSizeEnabled;
                TbTextFixedX.Text = barCode.TextFixedWidth.ToString("0.###", CultureInfo.InvariantCulture);
                TbTextFixedY.Text = barCode.TextFixedHeight.ToString("0.###", CultureInfo.InvariantCulture);
                CkCustomDisplayText.IsChecked = barCode.CustomDisplayEnabled;
                TbCustomDisplayText.Text = barCode.CustomDisplayTemplate ?? "";
                // A target with no Engraving leaves the fill-text box unchecked.
                CkFillText.IsChecked = barCode.Engraving?.IsFillEnabled ?? false;

                // These DataMatrix controls are created fresh on every sync and are not placed in
                // any panel here. They only carry the target's DataMatrix options as control
                // state.
                if (_IsDataMatrixFormat(_Target.Format))
                {
                    _DataMatrixBlackWhiteInvertCheck = new CheckBox { IsChecked = _Target.DataMatrixBlackWhiteInvert };
                    _DataMatrixPointModeCheck = new CheckBox { IsChecked = _Target.DataMatrixDrawMode == DataMatrixDrawMode.Point };
                    _DataMatrixCircleModeCheck = new CheckBox { IsChecked = _Target.DataMatrixDrawMode == DataMatrixDrawMode.Circle };
                    _DataMatrixRectangleModeCheck = new CheckBox { IsChecked = _Target.DataMatrixDrawMode == DataMatrixDrawMode.Rectangle };
                    // The dot multiplier is clamped to 1..5 and shifted to a zero-based index. A
                    // multiplier of 0 selects index 0, and a multiplier of 7 selects index 4.
                    _DataMatrixDotMultiplierCombo = new ComboBox { SelectedIndex = System.Math.Max(0, System.Math.Min(4, _Target.DataMatrixDotMultiplier - 1)) };
                    // The error-correction level is clamped to 0..8 and used directly as the
                    // index.
                    _DataMatrixErrorCorrectionCombo = new ComboBox { SelectedIndex = System.Math.Max(0, System.Math.Min(8, _Target.DataMatrixErrorCorrectionLevel)) };
                    _DataMatrixFixedSizeCheck = new CheckBox { IsChecked = false };
                    // These copy the text just written to TbNarrowBar, TbFixedX and TbFixedY, so
                    // they must be created after those boxes are filled.
                    _DataMatrixModuleWidthBox = new TextBox { Text = TbNarrowBar.Text };
                    _DataMatrixFixedXBox = new TextBox { Text = TbFixedX.Text };
                    _DataMatrixFixedYBox = new TextBox { Text = TbFixedY.Text };
                }
            }
            else if (_Target is QrCode qr)
            {
                // A QrCode has no checksum, inner fill or bar ratios, so fixed defaults are
                // written instead. Its code height mirrors the target's height.
                CkShowText.IsChecked = qr.ShowText;
                CkChecksum.IsChecked = false;
                TbCodeHeight.Text = TargetHeight.ToString("0.###", CultureInfo.InvariantCulture);
                CkInnerFill.IsChecked = false;
                // These margin defaults are temporary: the block at the end of the method rewrites
                // every margin box from the target.
                TbMarginTop.Text = "0";
                TbMarginLeft.Text = "0";
                TbMarginCenter.Text = "10";
                TbMarginRight.Text = "0";
                TbMarginBottom.Text = "0";
                TbBar1.Text = "1";
                TbBar2.Text = "2";
                TbBar3.Text = "3";
                TbBar4.Text = "4";
                TbSpace1.Text = "1";
                TbSpace2.Text = "2";
                TbSpace3.Text = "3";
                TbSpace4.Text = "4";
                TbNarrowBar.Text = "0.33";
                CkFixedSize.IsChecked = false;

                TbTextHeight.Text = qr.FontSize.ToString("0.###", CultureInfo.InvariantCulture);
                _PopulateFontComboFromSystem(qr.FontPath);
                _PopulatePenCombo();
                TbTextOffsetX.Text = qr.TextOffsetX.ToString("0.###", CultureInfo.InvariantCulture);
                TbTextOffsetY.Text = qr.TextOffsetY.ToString("0.###", CultureInfo.InvariantCulture);
                TbTextSpacing.Text = qr.TextCharSpacing.ToString("0.###", CultureInfo.InvariantCulture);
                CkTextFixedSize.IsChecked = qr.TextFixedSizeEnabled;
                TbTextFixedX.Text = qr.TextFixedWidth.ToString("0.###", CultureInfo.InvariantCulture);
                TbTextFixedY.Text = qr.TextFixedHeight.ToString("0.###", CultureInfo.InvariantCulture);
                CkCustomDisplayText.IsChecked = qr.CustomDisplayEnabled;
                TbCustomDisplayText.Text = qr.CustomDisplayTemplate ?? "";
                CkFillText.IsChecked = qr.Engraving?.IsFillEnabled ?? false;

                // 二维码（含 FormatDataMatrix）：四行打点相关参数、模块宽、固定大小 对应 DataMatrix，保证切换格式后能正确加载
                if (_IsDataMatrixFormat(_Target.Format))
                {
                    _DataMatrixErrorCorrectionCombo = new ComboBox { SelectedIndex = System.Math.Max(0, System.Math.Min(8, _Target.DataMatrixErrorCorrectionLevel)) };
                    _DataMatrixBlackWhiteInvertCheck = new CheckBox { IsChecked = _Target.DataMatrixBlackWhiteInvert };
                    _DataMatrixPointModeCheck = new CheckBox { IsChecked = _Target.DataMatrixDrawMode == DataMatrixDrawMode.Point };
                    _DataMatrixCircleModeCheck = new CheckBox { IsChecked = _Target.DataMatrixDrawMode == DataMatrixDrawMode.Circle };
                    _DataMatrixRectangleModeCheck = new CheckBox { IsChecked = _Target.DataMatrixDrawMode == DataMatrixDrawMode.Rectangle };
                    _DataMatrixDotMultiplierCombo = new ComboBox { SelectedIndex = System.Math.Max(0, System.Math.Min(4, _Target.DataMatrixDotMultiplier - 1)) };
                    _DataMatrixFixedSizeCheck = new CheckBox { IsChecked = false };
                    _DataMatrixModuleWidthBox = new TextBox { Text = TbNarrowBar.Text };
                    _DataMatrixFixedXBox = new TextBox { Text = TbFixedX.Text };
                    _DataMatrixFixedYBox = new TextBox { Text = TbFixedY.Text };
                }
            }

            // This runs for both target types after the branches, so the target's quiet-zone
            // ratios win over any defaults set above.
            TbMarginTop.Text = _Target.QuietZoneTopRatio.ToString("0.###", CultureInfo.InvariantCulture);
            TbMarginLeft.Text = _Target.QuietZoneLeftRatio.ToString("0.###", CultureInfo.InvariantCulture);
            // Only a 1D barcode shows its inter-character spacing in the center box. 2D formats
            // and QR codes show "10".
            TbMarginCenter.Text = (_Target is BarCode bc && !_Is2DFormat(bc.Format)) ? bc.InterCharacterSpacingRatio.ToString("0.###", CultureInfo.InvariantCulture) : "10";
            TbMarginRight.Text = _Target.QuietZoneRightRatio.ToString("0.###", CultureInfo.InvariantCulture);
            TbMarginBottom.Text = _Target.QuietZoneBottomRatio.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rebuilds the pen list from the current document's pens. When there is no context, no
        /// document or no pens, it falls back to eight transparent entries numbered 0 to 7.
        /// </summary>
        private void _PopulatePenCombo()
        {
            var items = new List<PenItem>();
            var pens = TELVIBEX.Core.CoreContext.Current?.Document?.Pens?.Pens;
            if (pens != null && pens.Count > 0)
            {
                foreach (var config in pens)
                {
                    // The packed ARGB value is split by shifting. For example, 0xFF102030 gives
                    // A=255, R=16, G=32, B=48.
                    uint argb = config.ColorArgb;
                    byte a = (byte)((argb >> 24) & 0xFF);
                    byte r = (byte)((argb >> 16) & 0xFF);
                    byte g = (byte)((argb >> 8) & 0xFF);
                    byte b = (byte)(argb & 0xFF);
                    var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
                    // Freezing makes each brush immutable, so WPF can share it without tracking
                    // changes.
                    brush.Freeze();
                    items.Add(new PenItem
                    {
                        Index = config.Index,
                        DisplayBrush = brush
                    });
                }
            }
            else
            {
                for (int i = 0; i < 8; i++)
                {
                    items.Add(new PenItem
                    {
                        Index = i,
                        DisplayBrush = Brushes.Transparent
                    });
                }
            }
            CmbPenNumber.ItemsSource = items;

            // The combo selects the pen whose Index matches the target's TextPenIndex. If no pen
            // matches, it falls back to the first item, and for other target types it looks for
            // pen 0.
            int currentPen = 0;
            if (_Target is BarCode bc)
            {
                currentPen = bc.TextPenIndex;
            }
            else if (_Target is QrCode qr)
            {
                currentPen = qr.TextPenIndex;
            }
            var selected = items.FirstOrDefault(p => p.Index == currentPen);
            CmbPenNumber.SelectedItem = selected ?? items.FirstOrDefault();
        }

        /// <summary>
        /// Returns 0 when the target is null or not a BarCode, when the content is empty, or when
        /// GetWidthUnits throws. An exception from GetEncodedContent is outside the try block and
        /// propagates to the caller.
        /// </summary>
        private double _GetCurrentWidthUnits()
        {
            if (_Target == null)
            {
                return 0;
            }

            if (_Target is not BarCode barCode)
            {
                return 0;
            }

            // Prefers the dialog's text over the stored Content, so the result reflects unsaved
            // edits. An empty but non-null text box still counts as empty and returns 0.
            var content = TbContent?.Text ?? barCode.Content ?? "";
            if (string.IsNullOrEmpty(content))
            {
                return 0;
            }

            var encoded = barCode.GetEncodedContent(content, CkChecksum.IsChecked == true);
            try
            {
                // The margins come from the text boxes through _ReadNonNegative, falling back to
                // the target's stored ratios when a box does not parse.
                return barCode.GetWidthUnits(
                    encoded,
                    CkInvert.IsChecked == true,
                    _ReadNonNegative(TbMarginTop, barCode.QuietZoneTopRatio),
                    _ReadNonNegative(TbMarginLeft, barCode.QuietZoneLeftRatio),
                    _ReadNonNegative(TbMarginRight, barCode.QuietZoneRightRatio),
                    _ReadNonNegative(TbMarginBottom, barCode.QuietZoneBottomRatio));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Tries the invariant culture first, then the current one, so "1.5" always parses and
        /// "1,5" parses under comma-decimal cultures. Negative or NaN results become 0 because !(v
        /// &gt;= 0) is true for NaN. Unparseable text returns the fallback, clamped the same way.
        /// </summary>
        private static double _ReadNonNegative(TextBox textBox, double fallback)
            => double.TryParse(textBox?.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
               || double.TryParse(textBox?.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out v)
                   ? (!(v >= 0) ? 0 : v)
                   : (!(fallback >= 0) ? 0 : fallback);

        private static double _ReadPositive(TextBox textBox, double fallback)
        {
            var value = _ReadNonNegative(textBox, fallback);
            // Values at or below 0.0001 are replaced by the fallback, or by 1 when the fallback is
            // also not positive. "0" with fallback 0.5 gives 0.5, and "0" with fallback 0 gives 1.
            return !(value > 0.0001) ? (!(fallback > 0.0001) ? 1 : fallback) : value;
        }

        /// <summary>
        /// Finds the file behind a family name through its normal-style glyph typeface. Returns
        /// null for blank names, non-file font URIs, or any exception while loading.
        /// </summary>
        private static string? _ResolveFontFamilyToPath(string familyName)
        {
            if (string.IsNullOrWhiteSpace(familyName))
            {
                return null;
            }

            try
            {
                var typeface = new Typeface(new System.Windows.Media.FontFamily(familyName), System.Windows.FontStyles.Normal, System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal);
                if (typeface.TryGetGlyphTypeface(out var glyphTypeface) && glyphTypeface?.FontUri != null && glyphTypeface.FontUri.IsFile)
                {
                    return glyphTypeface.FontUri.LocalPath;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Clears and refills the font combo, then selects the family that matches the target's
        /// font file.
        /// </summary>
        private void _PopulateFontComboFromSystem(string currentFontPath)
        {
            CmbTextFont.Items.Clear();

            // Families whose display name HasChineseName accepts sort first. Within each group,
            // families are ordered by display name, case-insensitively.
            var items = Fonts.SystemFontFamilies
                .Select(f => new FontFamilyItem
                {
                    Display = TELVIBEX.Interaction.Utilities.FontPackNaming.ResolveFamilyDisplayName(f),
                    Family = f.Source
                })
                .OrderBy(i => TELVIBEX.Interaction.Utilities.FontPackNaming.HasChineseName(i.Display) ? 0 : 1)
                .ThenBy(i => i.Display, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            foreach (var it in items)
            {
                CmbTextFont.Items.Add(it);
            }

            // Selection falls back in order: first the family resolved from currentFontPath, then
            // "Microsoft YaHei", then the first family. It stays null only when there are no
            // system fonts.
            FontFamilyItem? cur = null;
            if (!string.IsNullOrEmpty(currentFontPath))
            {
                var curFamily = _ResolveFontPathToFamily(currentFontPath);
                if (!string.IsNullOrEmpty(curFamily))
                {
                    cur = items.FirstOrDefault(i => string.Equals(i.Family, curFamily, StringComparison.OrdinalIgnoreCase));
                }
            }
            cur ??= items.FirstOrDefault(i => string.Equals(i.Family, "Microsoft YaHei", StringComparison.OrdinalIgnoreCase)) ?? items.FirstOrDefault();
            CmbTextFont.SelectedItem = cur;
        }

        /// <summary>
        /// Reads the font file's Win32 family names, preferring the en-US entry and otherwise
        /// taking the first non-blank one. A missing file, a path that is not absolute, or a load
        /// failure returns null.
        /// </summary>
        private static string? _ResolveFontPathToFamily(string? fontPath)
        {
            if (string.IsNullOrWhiteSpace(fontPath) || !System.IO.File.Exists(fontPath))
            {
                return null;
            }

            try
            {
                var gtf = new GlyphTypeface(new Uri(fontPath, UriKind.Absolute));
                var cult = CultureInfo.GetCultureInfo("en-US");
                if (gtf.Win32FamilyNames.TryGetValue(cult, out var name) && !string.IsNullOrWhiteSpace(name))
                {
                    return name;
                }

                foreach (var kv in gtf.Win32FamilyNames)
                {
                    if (!string.IsNullOrWhiteSpace(kv.Value))
                    {
                        return kv.Value;
                    }
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
