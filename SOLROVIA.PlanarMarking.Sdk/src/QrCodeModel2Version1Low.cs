using ZXing;
using ZXing.QrCode.Internal;

namespace SOLROVIA.PlanarMarking.Sdk;

/// <summary>
/// QR Code model 2 fixed at version 1 (21 × 21) with error correction level L, which holds up to
/// 17 bytes. The symbol comes from the ZXing.Net QR encoder with the version forced.
/// </summary>
internal static class QrCodeModel2Version1Low
{
    /// <summary>
    /// Returns false when the bytes are empty or do not fit version 1-L. The grid is row-major,
    /// [row, column], without a quiet zone.
    /// </summary>
    internal static bool TryEncode(byte[] data, out bool[,] modules)
    {
        modules = new bool[0, 0];
        if (data is null || data.Length == 0 || data.Length > 17) return false;
        QRCode code;
        try
        {
            // Each byte goes through as one ISO-8859-1 char, so byte mode carries the bytes as given.
            code = Encoder.encode(System.Text.Encoding.Latin1.GetString(data), ErrorCorrectionLevel.L,
                new Dictionary<EncodeHintType, object>
                {
                    [EncodeHintType.QR_VERSION] = 1,
                    [EncodeHintType.CHARACTER_SET] = "ISO-8859-1",
                    [EncodeHintType.DISABLE_ECI] = true,
                });
        }
        catch (WriterException)
        {
            return false;
        }
        var matrix = code.Matrix;
        modules = new bool[matrix.Height, matrix.Width];
        for (var row = 0; row < matrix.Height; row++)
        for (var column = 0; column < matrix.Width; column++)
            modules[row, column] = matrix[column, row] == 1;
        return true;
    }
}
