// Replacement for the ZintNet barcode library, which no package registry serves. Only the members
// that SOLROVIA.PlanarMarking.Sdk calls are here; the encoding itself is handed on to ZXing.Net.
using ZXing;
using ZXing.Aztec;
using ZXing.Common;
using ZXing.Datamatrix;
using ZXing.Datamatrix.Encoder;
using ZXing.PDF417;
using ZXing.PDF417.Internal;
using ZXing.QrCode;
using ZXing.QrCode.Internal;

namespace ZintNet.Encoders;

/// <summary>
/// QR Code through ZXing.Net. version 0 picks the smallest version that fits; maskPattern 1 to 8
/// forces mask pattern 0 to 7, 0 lets the encoder choose. Micro QR is not supported.
/// </summary>
public sealed class QRCodeEncoder : SymbolEncoder
{
    private readonly int _version;
    private readonly QRCodeEccLevel _eccLevel;
    private readonly int _maskPattern;
    private readonly int _eci;

    public QRCodeEncoder(Symbology symbology, char[] barcodeData, int version, QRCodeEccLevel eccLevel,
        int maskPattern, int eci, EncodingFormat encodingFormat)
        : base(symbology, barcodeData)
    {
        _version = version;
        _eccLevel = eccLevel;
        _maskPattern = maskPattern;
        _eci = eci;
        BarcodeText = Data;
    }

    protected override BitMatrix Encode()
    {
        if (Symbology != Symbology.QRCode) throw NotSupported();
        var hints = new Dictionary<EncodeHintType, object>
        {
            [EncodeHintType.MARGIN] = 0,
            [EncodeHintType.CHARACTER_SET] = CharacterSet(_eci),
            // Automatic keeps the lowest level, the most data per version.
            [EncodeHintType.ERROR_CORRECTION] = ErrorCorrectionLevel.L,
        };
        if (_version > 0) hints[EncodeHintType.QR_VERSION] = _version;
        if (_maskPattern is >= 1 and <= 8) hints[EncodeHintType.QR_MASK_PATTERN] = _maskPattern - 1;
        return new QRCodeWriter().encode(DataText(_eci), BarcodeFormat.QR_CODE, 0, 0, hints);
    }
}

/// <summary>
/// Aztec through ZXing.Net. layers 0 picks the size; errorCorrectionPercent below 0 keeps the
/// ZXing.Net default.
/// </summary>
public sealed class AztecEncoder : SymbolEncoder
{
    private readonly int _layers;
    private readonly int _errorCorrectionPercent;
    private readonly int _eci;

    public AztecEncoder(Symbology symbology, char[] barcodeData, int layers, int errorCorrectionPercent,
        int eci, EncodingFormat encodingFormat)
        : base(symbology, barcodeData)
    {
        _layers = layers;
        _errorCorrectionPercent = errorCorrectionPercent;
        _eci = eci;
        BarcodeText = Data;
    }

    protected override BitMatrix Encode()
    {
        var hints = new Dictionary<EncodeHintType, object>
        {
            [EncodeHintType.CHARACTER_SET] = CharacterSet(_eci),
        };
        if (_layers != 0) hints[EncodeHintType.AZTEC_LAYERS] = _layers;
        if (_errorCorrectionPercent >= 0) hints[EncodeHintType.ERROR_CORRECTION] = _errorCorrectionPercent;
        return new AztecWriter().encode(DataText(_eci), BarcodeFormat.AZTEC, 0, 0, hints);
    }
}

/// <summary>
/// Data Matrix ECC 200 through ZXing.Net, square unless allowRectangular. GS1 data starts with FNC1
/// and separates its fields with GS. Reader initialisation is not supported.
/// </summary>
public sealed class DataMatrixEncoder : SymbolEncoder
{
    private readonly bool _allowRectangular;
    private readonly bool _readerInitialisation;
    private readonly int _eci;
    private readonly EncodingFormat _encodingFormat;

    public DataMatrixEncoder(Symbology symbology, char[] barcodeData, DataMatrixSize size,
        bool allowRectangular, bool readerInitialisation, GS1MODE gs1Mode, SymbolEncodeMode encodeMode,
        int eci, EncodingFormat encodingFormat)
        : base(symbology, barcodeData)
    {
        _allowRectangular = allowRectangular;
        _readerInitialisation = readerInitialisation;
        _eci = eci;
        _encodingFormat = encodingFormat;
        BarcodeText = Data;
    }

    protected override BitMatrix Encode()
    {
        if (_readerInitialisation) throw NotSupported("Data Matrix reader initialisation");
        var gs1 = _encodingFormat == EncodingFormat.GS1;
        var hints = new Dictionary<EncodeHintType, object>
        {
            [EncodeHintType.DATA_MATRIX_SHAPE] = _allowRectangular ? SymbolShapeHint.FORCE_NONE : SymbolShapeHint.FORCE_SQUARE,
            [EncodeHintType.CHARACTER_SET] = CharacterSet(_eci),
            [EncodeHintType.GS1_FORMAT] = gs1,
        };
        var text = gs1 ? string.Join('\u001d', Gs1Fields()) : DataText(_eci);
        return new DataMatrixWriter().encode(text, BarcodeFormat.DATA_MATRIX, 0, 0, hints);
    }
}

/// <summary>
/// PDF417 and truncated (compact) PDF417 through ZXing.Net. columns 0 picks the width;
/// errorCorrectionLevel 0 to 8 sets the level, anything else keeps the ZXing.Net default; every
/// row is rowHeight (1 to 4) module rows high. MicroPDF417 is not supported.
/// </summary>
public sealed class PDF417Encoder : SymbolEncoder
{
    private readonly int _columns;
    private readonly int _errorCorrectionLevel;
    private readonly int _rowHeight;
    private readonly int _eci;

    public PDF417Encoder(Symbology symbology, char[] barcodeData, int columns, int errorCorrectionLevel,
        int rowHeight, EncodingFormat encodingFormat, int eci)
        : base(symbology, barcodeData)
    {
        _columns = columns;
        _errorCorrectionLevel = errorCorrectionLevel;
        _rowHeight = rowHeight;
        _eci = eci;
        BarcodeText = Data;
    }

    protected override BitMatrix Encode()
    {
        if (Symbology == Symbology.MicroPDF417) throw NotSupported();
        var hints = new Dictionary<EncodeHintType, object>
        {
            [EncodeHintType.MARGIN] = 0,
            [EncodeHintType.CHARACTER_SET] = CharacterSet(_eci),
            [EncodeHintType.PDF417_COMPACT] = Symbology == Symbology.PDF417Truncated,
            [EncodeHintType.PDF417_ASPECT_RATIO] = _rowHeight switch
            {
                1 => PDF417AspectRatio.A1,
                2 => PDF417AspectRatio.A2,
                4 => PDF417AspectRatio.A4,
                _ => PDF417AspectRatio.A3,
            },
        };
        if (_errorCorrectionLevel is >= 0 and <= 8) hints[EncodeHintType.ERROR_CORRECTION] = _errorCorrectionLevel;
        if (_columns > 0) hints[EncodeHintType.PDF417_DIMENSIONS] = new Dimensions(_columns, _columns, 3, 90);
        return new PDF417Writer().encode(DataText(_eci), BarcodeFormat.PDF_417, 0, 0, hints);
    }
}

/// <summary>MaxiCode: ZXing.Net has no MaxiCode encoder, so EncodeData throws.</summary>
public sealed class MaxiCodeEncoder : SymbolEncoder
{
    public MaxiCodeEncoder(Symbology symbology, char[] barcodeData, MaxicodeMode mode, int eci)
        : base(symbology, barcodeData)
    {
    }

    protected override BitMatrix Encode() => throw NotSupported();
}
