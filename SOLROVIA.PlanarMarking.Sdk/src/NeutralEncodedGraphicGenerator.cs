/*
 * Turns a text value into a packed bit matrix for the format chosen in the options. TryCreate
 * applies per-format checks, then gets a grid of dark/light modules from the matching encoder.
 * Pack adds the quiet-zone border and applies inversion. It then stores each module as one bit,
 * row by row. Failures come back as false with UnsupportedFormat, including the exception types
 * listed in the filter.
 */
using ZintNet;

namespace SOLROVIA.PlanarMarking.Sdk;

internal static class NeutralEncodedGraphicGenerator
{
    internal static bool TryCreate(
        TextContent content, EncodedGraphicOptions options, out EncodedGraphicMatrix? matrix,
        out PlanarWorkspaceErrorCode error)
    {
        ArgumentNullException.ThrowIfNull(options);
        matrix = null;
        // The error is preset so that every early `return false` below reports UnsupportedFormat
        // without setting it again.
        error = PlanarWorkspaceErrorCode.UnsupportedFormat;
        try
        {
            bool[,] modules;
            switch (options.Format)
            {
                case EncodedGraphicFormat.QrCodeModel2:
                    // QR output needs a quiet zone of at least 4 modules and cannot omit its
                    // checksum; either case is rejected before encoding.
                    if (options.QuietZoneModules < 4 || options.ChecksumMode == EncodedChecksumMode.Omit)
                        return false;
                    var utf8 = System.Text.Encoding.UTF8.GetBytes(content.Value);
                    // Payloads of 17 UTF-8 bytes or fewer go to QrCodeModel2Version1Low; longer
                    // ones go to ProductBarcodeEncoder with the full options.
                    if (utf8.Length <= 17
                            ? !QrCodeModel2Version1Low.TryEncode(utf8, out modules)
                            : !ProductBarcodeEncoder.TryEncode(content.Value, options, out modules))
                        return false;
                    break;
                case EncodedGraphicFormat.Code39:
                    // Code39 needs a quiet zone of at least 10 modules, and the checksum flag is
                    // passed on as a plain bool.
                    if (options.QuietZoneModules < 10 ||
                        !Code39Encoder.TryEncode(content.Value, options.ChecksumMode == EncodedChecksumMode.Include, out modules))
                        return false;
                    break;
                default:
                    if (!ProductBarcodeEncoder.TryEncode(content.Value, options, out modules)) return false;
                    break;
            }
            matrix = Pack(modules, options.QuietZoneModules, options.Invert);
            error = PlanarWorkspaceErrorCode.None;
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or OverflowException
            or BarcodeEncodingException or FormatException or IndexOutOfRangeException)
        {
            matrix = null;
            error = PlanarWorkspaceErrorCode.UnsupportedFormat;
            return false;
        }
    }

    /// <summary>
    /// The result is sized with the border on all four sides. Example: a 21×21 grid with quietZone
    /// 4 gives 29×29 = 841 bits, stored in (841+7)/8 = 106 bytes.
    /// </summary>
    private static EncodedGraphicMatrix Pack(bool[,] source, int quietZone, bool invert)
    {
        var rows = source.GetLength(0);
        var columns = checked(source.GetLength(1) + quietZone * 2);
        var totalRows = checked(rows + quietZone * 2);
        // Each side is capped at 512 modules and the area at 262,144. Going over throws, and
        // TryCreate turns that into UnsupportedFormat.
        if (columns > 512 || totalRows > 512 || (long)columns * totalRows > 262_144)
            throw new ArgumentException("The encoded matrix exceeds its module quota.");
        var packed = new byte[checked(columns * totalRows + 7) / 8];
        for (var row = 0; row < totalRows; row++)
        for (var column = 0; column < columns; column++)
        {
            // Border cells are never read from the source, so they stay light, or become dark when
            // invert is set.
            var set = column >= quietZone && column < columns - quietZone &&
                      row >= quietZone && row < totalRows - quietZone &&
                      source[row - quietZone, column - quietZone];
            if (invert) set = !set;
            if (!set) continue;
            // Bits are laid out row-major with the lowest bit first. Example: row 1, column 3 of a
            // 29-wide matrix is bit 32, which is byte 4, bit 0.
            var bit = checked(row * columns + column);
            packed[bit >> 3] |= (byte)(1 << (bit & 7));
        }
        return new(columns, totalRows, packed);
    }
}
