/*
 * Builds the barcode preview shown in the settings dialog and checks whether the typed content is
 * valid. _RefreshPreview reads the dialog controls and picks a matrix-building path by format:
 * user-defined, 2D, a BarCode target, or any other target. It then turns the resulting boolean
 * module matrix into an ImageSource with the rasterizer that suits the format. It copies the
 * preview text and image into the Data Matrix and user-define preview controls when those exist.
 * The validity check box is set from BarCode.CanEncodeContent for BarCode targets and from the
 * local digit, length and check-digit rules for all other targets.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Shapes.Primitives;

namespace TELVIBEX.Interaction.Editors.Shapes.Primitives;

public partial class BarCodeSettingsDialog : Window
{
    /// <summary>
    /// Runs the whole pipeline in one pass: matrix, then image, then mirrored copies, then
    /// validity. A failure while building the matrix only produces an empty matrix, so the preview
    /// is cleared instead of an exception escaping from the handler.
    /// </summary>
    void _RefreshPreview()
    {
        // Parses with the invariant culture and clamps to 1..144, so "200" gives 144 and "0" gives
        // 1. A missing box or unparsable text returns the fallback unchanged, without clamping.
        int ReadUserDefineCount(TextBox? box, int fallback)
        {
            if (box is not null && int.TryParse(box.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                return Math.Max(1, Math.Min(144, value));

            return fallback;
        }

        // Every later step dereferences _Target, so with no target the preview is blanked and the
        // method returns before reading any other control.
        if (_Target is null)
        {
            PreviewImage.Source = null;
            PreviewText.Text = "";
            return;
        }

        // humanReadable starts as the raw content, and only the 1D BarCode branch replaces it with
        // checksum-aware text.
        string content = TbContent.Text ?? "";
        string humanReadable = content;
        bool[,] matrix;

        try
        {
            // The user-define test comes before the 2D test here and again when choosing the
            // rasterizer, so UserDefine takes that path even if its enum value also lies in the 2D
            // range.
            if (_IsUserDefineFormat(_Target.Format))
            {
                // Builds a throwaway PreviewBarCode from the current control values, so unsaved
                // edits show up in the preview. Empty or invalid row and column boxes fall back to
                // the counts stored on the target.
                PreviewBarCode previewTarget = new PreviewBarCode
                {
                    Format = BarcodeFormat.UserDefine,
                    DataMatrixEncoding = 8,
                    UserDefineRows = ReadUserDefineCount(_UserDefineRowsBox, _Target.UserDefineRows),
                    UserDefineColumns = ReadUserDefineCount(_UserDefineColumnsBox, _Target.UserDefineColumns),
                    UserDefineDataMode = _GetUserDefineDataMode(content),
                    DataMatrixBlackWhiteInvert = _UserDefineBlackWhiteInvertCheck?.IsChecked == true,
                };
                matrix = previewTarget.BuildPreviewMatrix(
                    content,
                    CkInvert.IsChecked == true,
                    _ReadNonNegative(TbMarginTop, _Target.QuietZoneTopRatio),
                    _ReadNonNegative(TbMarginLeft, _Target.QuietZoneLeftRatio),
                    _ReadNonNegative(TbMarginRight, _Target.QuietZoneRightRatio),
                    _ReadNonNegative(TbMarginBottom, _Target.QuietZoneBottomRatio));
            }
            else if (_Is2DFormat(_Target.Format))
            {
                // Quiet-zone margins come from the margin boxes and fall back to the target's
                // stored ratios when a box does not hold a usable number.
                BarCode previewTarget = _CreatePreviewEncodeBarCode(content);
                matrix = previewTarget.BuildPreviewMatrix(content, CkInvert.IsChecked == true,
                    _ReadNonNegative(TbMarginTop, _Target.QuietZoneTopRatio),
                    _ReadNonNegative(TbMarginLeft, _Target.QuietZoneLeftRatio),
                     _ReadNonNegative(TbMarginRight, _Target.QuietZoneRightRatio),
                    _ReadNonNegative(TbMarginBottom, _Target.QuietZoneBottomRatio));
            }
            else if (_Target is BarCode barCode)
            {
                // The content is first passed through the encoder with the checksum option, and it
                // is this encoded string, not the raw text, that feeds BuildPreviewMatrix.
                string encodedContent = barCode.GetEncodedContent(content, CkChecksum.IsChecked == true);
                humanReadable = barCode.GetHumanReadableContent(content, CkShowChecksum.IsChecked == true, CkChecksum.IsChecked == true);
                matrix = barCode.BuildPreviewMatrix(encodedContent, CkInvert.IsChecked == true,
                    _ReadNonNegative(TbMarginTop, _Target.QuietZoneTopRatio),
                    _ReadNonNegative(TbMarginLeft, _Target.QuietZoneLeftRatio),
                    _ReadNonNegative(TbMarginRight, _Target.QuietZoneRightRatio),
                    _ReadNonNegative(TbMarginBottom, _Target.QuietZoneBottomRatio));
            }
            else
            {
                // Targets that are not BarCode instances are previewed with all four quiet-zone
                // margins set to zero.
                PreviewBarCode previewTarget = new PreviewBarCode { Format = _Target.Format };
                matrix = previewTarget.BuildPreviewMatrix(content, CkInvert.IsChecked == true, 0d, 0d, 0d, 0d);
            }
        }
        catch
        {
            // A 0x0 matrix makes _MatrixToModuleImage and _MatrixToDataMatrixModeImage return
            // null, which clears the preview image.
            matrix = new bool[0, 0];
        }

        // Adds each format's own black/white invert option to the general invert box. The 1D
        // branch below ignores this value and passes CkInvert directly.
        bool colorReversed = CkInvert.IsChecked == true
            || (_Is2DFormat(_Target.Format) && _GetSelectedDataMatrixBlackWhiteInvert())
            || (_IsUserDefineFormat(_Target.Format) && _UserDefineBlackWhiteInvertCheck?.IsChecked == true);

        if (_IsUserDefineFormat(_Target.Format))
            PreviewImage.Source = _MatrixToModuleImage(matrix, colorReversed);
        else if (_Is2DFormat(_Target.Format))
            PreviewImage.Source = _MatrixToDataMatrixModeImage(
                matrix,
                colorReversed,
                _GetSelectedDataMatrixDrawMode(),
                _GetSelectedDataMatrixDotMultiplier(),
                _GetSelectedDataMatrixDeleteCenter(),
                _GetSelectedDataMatrixDeleteCenterCount());
        else
            PreviewImage.Source = CreateOneDimensionalPreview(
                matrix,
                CkInvert.IsChecked == true,
                _ReadPreviewQuietRows(TbMarginTop, TbCodeHeight, TbNarrowBar),
                _ReadPreviewQuietRows(TbMarginBottom, TbCodeHeight, TbNarrowBar));
        // The text is shown only when CkShowText is checked. Otherwise an empty string goes to
        // every mirrored text control.
        PreviewText.Text = CkShowText.IsChecked == true ? humanReadable : "";
        // The Data Matrix image copy is nested inside the text-control null check, so it is
        // skipped whenever that text control is missing.
        if (_Is2DFormat(_Target.Format) && _DataMatrixPreviewText is not null)
        {
            _DataMatrixPreviewText.Text = PreviewText.Text;
            if (_DataMatrixPreviewImage is not null)
                _DataMatrixPreviewImage.Source = PreviewImage.Source;
        }
        if (_IsUserDefineFormat(_Target.Format))
        {
            if (_UserDefinePreviewText is not null)
                _UserDefinePreviewText.Text = PreviewText.Text;
            if (_UserDefinePreviewImage is not null)
                _UserDefinePreviewImage.Source = PreviewImage.Source;
        }

        // BarCode targets use the encoder's own rule, including the checksum option. All other
        // targets use the local per-format rules.
        CkTextValid.IsChecked = _Target is BarCode
            ? BarCode.CanEncodeContent(content, _Target.Format, CkChecksum.IsChecked == true)
            : _ValidateContent(content, _Target.Format);
    }

    /// <summary>
    /// Null or empty content is always invalid. Formats not listed, Code128 and Code128AB accept
    /// any non-empty text.
    /// </summary>
    static bool _ValidateContent(string content, BarcodeFormat format)
    {
        static bool IsAllDigits(string s) => s.All(char.IsDigit);
        static bool IsStart(char c) => c is 'A' or 'B' or 'C' or 'D';

        content ??= string.Empty;
        if (content.Length == 0) return false;

        switch (format)
        {
            case BarcodeFormat.EAN13:
                // Twelve digits are accepted without a check digit, while thirteen digits must end
                // in the correct mod-10 digit. For example, "4006381333931" passes and
                // "4006381333932" fails.
                return IsAllDigits(content) && (content.Length == 12 || (content.Length == 13 && _HasValidMod10CheckDigit(content)));

            case BarcodeFormat.EAN8:
                return IsAllDigits(content) && (content.Length == 7 || (content.Length == 8 && _HasValidMod10CheckDigit(content)));

            case BarcodeFormat.UPCA:
                return IsAllDigits(content) && (content.Length == 11 || (content.Length == 12 && _HasValidMod10CheckDigit(content)));

            // UPC-E accepts 7 or 8 digits with a leading 0 or 1. No check digit is verified here.
            case BarcodeFormat.UPCE:
                if (!IsAllDigits(content)) return false;
                if (content.Length is 7 or 8)
                    return content[0] == '0' || content[0] == '1';
                return false;

            // Each add-on case passes the main-number length without and with check digit, plus
            // the add-on length.
            case BarcodeFormat.EAN_13_PLUS_2: return _ValidEanUpcPlus(content, 12, 13, 2);
            case BarcodeFormat.EAN_13_PLUS_5: return _ValidEanUpcPlus(content, 12, 13, 5);
            case BarcodeFormat.EAN_8_PLUS_2: return _ValidEanUpcPlus(content, 7, 8, 2);
            case BarcodeFormat.EAN_8_PLUS_5: return _ValidEanUpcPlus(content, 7, 8, 5);
            case BarcodeFormat.UPC_A_PLUS_2: return _ValidEanUpcPlus(content, 11, 12, 2);
            case BarcodeFormat.UPC_A_PLUS_5: return _ValidEanUpcPlus(content, 11, 12, 5);
            case BarcodeFormat.UPC_E_PLUS_2: return _ValidUpcEPlus(content, 2);
            case BarcodeFormat.UPC_E_PLUS_5: return _ValidUpcEPlus(content, 5);

            case BarcodeFormat.Code128:
                return true;

            case BarcodeFormat.Code128AB:
                return true;

            // Code 128 set C encodes digit pairs, so "1234" passes and "123" fails.
            case BarcodeFormat.CODE_128_C:
                return IsAllDigits(content) && content.Length % 2 == 0;

            case BarcodeFormat.Code16K:
            case BarcodeFormat.Code49:
            case BarcodeFormat.Code128D:
                return IsAllDigits(content);

            case BarcodeFormat.Code39:
                // Lowercase letters are rejected, because only digits, uppercase letters, space
                // and $%+-./ are allowed.
                return content.All(static c => "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ $%+-./".IndexOf(c) >= 0);

            case BarcodeFormat.Codabar:
                // Only the first and last characters must be A to D. The characters between them
                // are not checked.
                if (content.Length < 2) return false;
                return IsStart(content[0]) && IsStart(content[^1]);

            case BarcodeFormat.MaxiCode:
                // Accepts exactly one character from the letters A to E.
                return content.Length == 1 && "ABCDE".IndexOf(content[0]) >= 0;

            default:
                return true;
        }
    }

    /// <summary>
    /// Splits the add-on off the end of the content. For an EAN-13+2 code, 14 digits leave a
    /// 12-digit main number and pass, while 15 digits leave 13, whose check digit is then verified.
    /// The add-on digits themselves are never checksummed.
    /// </summary>
    static bool _ValidEanUpcPlus(string content, int mainNoSum, int mainWithSum, int suppLen)
    {
        // Requires at least one main digit before the add-on, and every character must be a digit.
        if (content.Length < suppLen + 1 || !content.All(char.IsDigit)) return false;

        int ml = content.Length - suppLen;
        if (ml == mainNoSum) return true;

        if (ml != mainWithSum) return false;
        return _HasValidMod10CheckDigit(content[..ml]);
    }

    /// <summary>
    /// The main part must be 7 or 8 digits starting with 0 or 1. As in the plain UPC-E case, no
    /// check digit is verified.
    /// </summary>
    static bool _ValidUpcEPlus(string content, int suppLen)
    {
        if (content.Length < suppLen + 1 || !content.All(char.IsDigit)) return false;

        int ml = content.Length - suppLen;
        if (ml != 7 && ml != 8) return false;
        return content[0] == '0' || content[0] == '1';
    }

    /// <summary>
    /// Treats the last digit as the check digit. Moving left from the digit before it, weights
    /// alternate 3, 1, 3 and so on, and the expected digit is (10 - sum mod 10) mod 10. For
    /// "4006381333931" the sum is 89, so the expected digit is 1, which matches.
    /// </summary>
    static bool _HasValidMod10CheckDigit(string digits)
    {
        // Fewer than two digits leaves no data to weigh, so the method returns false.
        if (string.IsNullOrEmpty(digits) || !digits.All(char.IsDigit) || digits.Length < 2) return false;

        int sum = 0;
        bool weightThree = true;
        for (int i = digits.Length - 2; i >= 0; --i)
        {
            int value = digits[i] - '0';
            sum += weightThree ? value * 3 : value;
            weightThree = !weightThree;
        }

        int expected = (10 - (sum % 10)) % 10;
        return expected == digits[digits.Length - 1] - '0';
    }

    /// <summary>
    /// Converts a quiet-zone ratio into pixel rows of the 80-row 1D preview. With ratio 10, narrow
    /// bar 0.1 and code height 20, t is 1 and the result is round(80 × 1 / 20) = 4 rows.
    /// </summary>
    static int _ReadPreviewQuietRows(TextBox ratioBox, TextBox heightBox, TextBox narrowBox)
    {
        double quietRatio = _ReadNonNegative(ratioBox, 0);
        double codeHeight = _ReadPositive(heightBox, 1.0);
        double t = _ReadPositive(narrowBox, 0.1) * quietRatio;
        // The negated comparison also rejects NaN, so a zero, negative or undefined width gives no
        // quiet rows. Any positive width gives at least one row.
        if (!(t > 0)) return 0;

        return Math.Max(1, (int)Math.Round(80.0 * t / codeHeight));
    }

    /// <summary>
    /// Draws one pixel column per matrix column over a fixed 80-pixel-tall data band. The extra
    /// quiet rows above and below are used only when invert is true and are otherwise forced to
    /// zero.
    /// </summary>
    static ImageSource? _MatrixToImage(bool[,] matrix, bool invert, int topQuietRows = 0, int bottomQuietRows = 0)
    {
        int rows = matrix.GetLength(0);
        int cols = matrix.GetLength(1);
        if (rows <= 0 || cols <= 0) return null;

        topQuietRows = invert ? Math.Max(0, topQuietRows) : 0;
        bottomQuietRows = invert ? Math.Max(0, bottomQuietRows) : 0;

        const uint blackPixel = 0xFF000000;
        const uint whitePixel = 0xFFFFFFFF;
        // When inverted, quiet rows and light modules are black and dark modules are white.
        uint quietColor = invert ? blackPixel : whitePixel;
        uint dataDarkColor = invert ? whitePixel : blackPixel;
        uint dataLightColor = invert ? blackPixel : whitePixel;

        int stride = cols * 4;
        int totalRows = topQuietRows + 80 + bottomQuietRows;
        byte[] pixels = new byte[totalRows * stride];

        void PutPixel(int y, int x, uint color)
        {
            // Writes the uint as little-endian bytes: blue, green, red, alpha. This matches the
            // Bgra32 format used below.
            int i = y * stride + x * 4;
            pixels[i] = (byte)(color & 0xFF);
            pixels[i + 1] = (byte)((color >> 8) & 0xFF);
            pixels[i + 2] = (byte)((color >> 16) & 0xFF);
            pixels[i + 3] = (byte)((color >> 24) & 0xFF);
        }

        for (int y = 0; y < totalRows; ++y)
        {
            bool inQuietZone = y < topQuietRows || y >= topQuietRows + 80;
            // Stretches the matrix rows across the 80-pixel band. A single-row matrix always reads
            // row 0, and a 4-row matrix gives 20 pixel rows per module row.
            int dataY = Math.Min(rows - 1, Math.Max(0, (y - topQuietRows) * rows / 80));
            for (int x = 0; x < cols; ++x)
                PutPixel(y, x, inQuietZone ? quietColor : (matrix[dataY, x] ? dataDarkColor : dataLightColor));
        }

        // Draw reversed-symbol quiet-zone border as four 1px black lines after module rendering.
        if (invert)
        {
            for (int x = 0; x < cols; ++x)
            {
                PutPixel(0, x, blackPixel);
                PutPixel(totalRows - 1, x, blackPixel);
            }
            for (int y = 0; y < totalRows; ++y)
            {
                PutPixel(y, 0, blackPixel);
                PutPixel(y, cols - 1, blackPixel);
            }
        }

        // Freezing makes the bitmap immutable, so the same instance can be assigned to several
        // Image controls.
        var bitmap = BitmapSource.Create(cols, totalRows, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// One pixel per module, with no quiet zone and no scaling. Any enlargement is left to the
    /// displaying control.
    /// </summary>
    static ImageSource? _MatrixToModuleImage(bool[,] matrix, bool invert)
    {
        int rows = matrix.GetLength(0);
        int cols = matrix.GetLength(1);
        if (rows <= 0 || cols <= 0) return null;

        const uint blackPixel = 0xFF000000;
        const uint whitePixel = 0xFFFFFFFF;
        uint darkColor = invert ? whitePixel : blackPixel;
        uint lightColor = invert ? blackPixel : whitePixel;

        int stride = cols * 4;
        byte[] pixels = new byte[rows * stride];

        for (int y = 0; y < rows; ++y)
        {
            for (int x = 0; x < cols; ++x)
            {
                uint color = matrix[y, x] ? darkColor : lightColor;
                int i = y * stride + x * 4;
                pixels[i] = (byte)(color & 0xFF);
                pixels[i + 1] = (byte)((color >> 8) & 0xFF);
                pixels[i + 2] = (byte)((color >> 16) & 0xFF);
                pixels[i + 3] = (byte)((color >> 24) & 0xFF);
            }
        }

        var bitmap = BitmapSource.Create(cols, rows, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Draws each module as a cell of a size chosen to fit about 144 pixels, centred on a canvas at
    /// least 144 pixels square. The module shape depends on the draw mode, and a square in the
    /// centre can optionally be left blank.
    /// </summary>
    static ImageSource? _MatrixToDataMatrixModeImage(
        bool[,] matrix,
        bool invert,
        DataMatrixDrawMode mode,
        int dotMultiplier,
        bool deleteCenter,
        int deleteCenterCount)
    {
        int rows = matrix.GetLength(0);
        int cols = matrix.GetLength(1);
        if (rows <= 0 || cols <= 0) return null;

        int maxDimension = Math.Max(rows, cols);
        // The cell size is 144 divided by the larger dimension, clamped to 1..12. A 20x20 matrix
        // gets 7-pixel cells, 140 pixels in total, centred with a 2-pixel offset. A 10x10 matrix
        // is capped at 12-pixel cells. A 200x200 matrix gets 1-pixel cells and a 200-pixel canvas.
        int cellSize = Math.Max(1, Math.Min(12, 144 / Math.Max(1, maxDimension)));
        int matrixWidth = Math.Max(1, cols * cellSize);
        int matrixHeight = Math.Max(1, rows * cellSize);
        int imageWidth = Math.Max(144, matrixWidth);
        int imageHeight = Math.Max(144, matrixHeight);
        int originX = Math.Max(0, (imageWidth - matrixWidth) / 2);
        int originY = Math.Max(0, (imageHeight - matrixHeight) / 2);

        dotMultiplier = Math.Max(1, Math.Min(5, dotMultiplier));
        // The blank centre size is clamped to 1 up to the smaller matrix dimension and centred by
        // integer division. For example, a count of 4 on a 20x20 matrix blanks cells 8 to 11 in
        // both directions.
        deleteCenterCount = Math.Max(1, Math.Min(Math.Min(rows, cols), deleteCenterCount));
        int deleteStartX = (cols - deleteCenterCount) / 2;
        int deleteStartY = (rows - deleteCenterCount) / 2;

        bool ShouldDraw(int cx, int cy)
        {
            // Out-of-range neighbours count as empty, so Contour draws edges along the symbol
            // border.
            if (cx < 0 || cx >= cols || cy < 0 || cy >= rows)
                return false;
            // Blanked centre cells report as empty, so Contour mode also draws an outline around
            // the hole.
            if (deleteCenter &&
                cx >= deleteStartX && cx < deleteStartX + deleteCenterCount &&
                cy >= deleteStartY && cy < deleteStartY + deleteCenterCount)
                return false;
            return matrix[cy, cx];
        }

        var drawingVisual = new DrawingVisual();
        // Aliased edges keep rectangles and lines crisp on pixel boundaries. Circle mode keeps
        // anti-aliasing so its dots stay round.
        if (mode != DataMatrixDrawMode.Circle)
            RenderOptions.SetEdgeMode(drawingVisual, EdgeMode.Aliased);

        using (DrawingContext dc = drawingVisual.RenderOpen())
        {
            var foreground = invert ? Brushes.White : Brushes.Black;
            var background = invert ? Brushes.Black : Brushes.White;
            // The whole canvas, including the margin around the centred matrix, is filled first in
            // the background colour.
            dc.DrawRectangle(background, null, new Rect(0, 0, imageWidth, imageHeight));

            if (mode == DataMatrixDrawMode.Circle)
            {
                // Each module is split into dotMultiplier × dotMultiplier sub-cells, each holding
                // one dot. With 7-pixel cells and a multiplier of 1, the radius is 7 × 0.42 =
                // 2.94, and it never drops below 1.4.
                double subCellSize = (double)cellSize / dotMultiplier;
                double dotRadius = Math.Max(1.4, subCellSize * 0.42);
                for (int y = 0; y < rows; ++y)
                    for (int x = 0; x < cols; ++x)
                        if (ShouldDraw(x, y))
                            for (int subY = 0; subY < dotMultiplier; ++subY)
                                for (int subX = 0; subX < dotMultiplier; ++subX)
                                    dc.DrawEllipse(foreground, null,
                                        new Point(originX + x * cellSize + (subX + 0.5) * subCellSize, originY + y * cellSize + (subY + 0.5) * subCellSize),
                                        dotRadius, dotRadius);
            }
            else if (mode == DataMatrixDrawMode.Rectangle)
            {
                // The inset is 19% of the cell on each side, so the square covers 62% of the cell.
                // A 12-pixel cell gives an inset of 2.28 and a side of 7.44.
                double inset = cellSize * 0.38 * 0.5;
                double side = Math.Max(1, cellSize - inset * 2);
                for (int y = 0; y < rows; ++y)
                    for (int x = 0; x < cols; ++x)
                        if (ShouldDraw(x, y))
                            dc.DrawRectangle(foreground, null,
                                new Rect(originX + x * cellSize + inset, originY + y * cellSize + inset, side, side));
            }
            else if (mode == DataMatrixDrawMode.Contour)
            {
                // The pen width is 16% of the cell, with a minimum of 1 pixel.
                var pen = new Pen(foreground, Math.Max(1, cellSize * 0.16));
                pen.Freeze();
                for (int y = 0; y < rows; ++y)
                {
                    for (int x = 0; x < cols; ++x)
                    {
                        // An edge is drawn only where the neighbour across it is empty, so
                        // adjacent modules merge into one outline.
                        if (!ShouldDraw(x, y)) continue;
                        double left = originX + x * cellSize, right = originX + (x + 1) * cellSize;
                        double top = originY + y * cellSize, bottom = originY + (y + 1) * cellSize;
                        if (!ShouldDraw(x, y - 1)) dc.DrawLine(pen, new Point(left, top), new Point(right, top));
                        if (!ShouldDraw(x + 1, y)) dc.DrawLine(pen, new Point(right, top), new Point(right, bottom));
                        if (!ShouldDraw(x, y + 1)) dc.DrawLine(pen, new Point(right, bottom), new Point(left, bottom));
                        if (!ShouldDraw(x - 1, y)) dc.DrawLine(pen, new Point(left, bottom), new Point(left, top));
                    }
                }
            }
            else
            {
                // Any other mode draws a small centred square in each sub-cell, 32% of the
                // sub-cell width and at least 1 pixel.
                double subCellSize = (double)cellSize / dotMultiplier;
                double dotSize = Math.Max(1, subCellSize * 0.32);
                for (int y = 0; y < rows; ++y)
                    for (int x = 0; x < cols; ++x)
                        if (ShouldDraw(x, y))
                            for (int subY = 0; subY < dotMultiplier; ++subY)
                                for (int subX = 0; subX < dotMultiplier; ++subX)
                                    dc.DrawRectangle(foreground, null,
                                        new Rect(
                                            originX + x * cellSize + (subX + 0.5) * subCellSize - dotSize * 0.5,
                                            originY + y * cellSize + (subY + 0.5) * subCellSize - dotSize * 0.5,
                                            dotSize, dotSize));
            }
        }

        // The target size equals the canvas, so the rendered image includes the background margin.
        var bitmap = new RenderTargetBitmap(imageWidth, imageHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(drawingVisual);
        bitmap.Freeze();
        return bitmap;
    }

    static bool _IsDataMatrixFormat(BarcodeFormat format)
        => format is BarcodeFormat.DataMatrix or BarcodeFormat.DATA_MATRIX_ECC_000_140;

    /// <summary>
    /// Relies on enum declaration order: every value from Aztec up to, but not including, Code128
    /// counts as 2D.
    /// </summary>
    static bool _Is2DFormat(BarcodeFormat format)
        => format is >= BarcodeFormat.Aztec and < BarcodeFormat.Code128;

    static bool _IsUserDefineFormat(BarcodeFormat format)
        => format == BarcodeFormat.UserDefine;

}
