// Replacement for CoelWu's Zint.Net, which no package registry serves. TELVIBEX.Core builds these
// encoders by reflection from their full names and constructor arguments and reads EncodeData();
// each one hands the symbol on to ZXing.Net and returns it as rows of 0/1 modules, no quiet zone.
using System.Collections.ObjectModel;
using System.Text;
using ZXing;
using ZXing.Aztec;
using ZXing.Common;
using ZXing.Datamatrix;
using ZXing.Datamatrix.Encoder;
using ZXing.OneD;
using ZXing.PDF417;
using ZXing.PDF417.Internal;
using ZXing.QrCode;
using ZXing.QrCode.Internal;

namespace CoelWu.Zint.Net.Encoders;

/// <summary>One row of a symbol: one byte per module, 1 dark, 0 light.</summary>
public sealed class EncodedRow
{
    private readonly byte[] _Row;

    internal EncodedRow(byte[] row) => _Row = row;

    public byte[] GetRowData() => (byte[])_Row.Clone();
}

public abstract class SymbolEncoder
{
    protected SymbolEncoder(Symbology symbology, string data)
    {
        Symbology = symbology;
        Data = data ?? throw new ArgumentNullException(nameof(data));
    }

    public Symbology Symbology { get; }

    /// <summary>The data, one byte per char.</summary>
    protected string Data { get; }

    public Collection<EncodedRow> EncodeData() => Rows(Encode());

    protected abstract BitMatrix Encode();

    internal static Collection<EncodedRow> Rows(BitMatrix matrix)
    {
        var rows = new Collection<EncodedRow>();
        for (int y = 0; y < matrix.Height; y++)
        {
            var row = new byte[matrix.Width];
            for (int x = 0; x < matrix.Width; x++)
                row[x] = matrix[x, y] ? (byte)1 : (byte)0;
            rows.Add(new EncodedRow(row));
        }
        return rows;
    }

    protected static BitMatrix Row(bool[] modules)
    {
        var matrix = new BitMatrix(modules.Length, 1);
        for (int x = 0; x < modules.Length; x++)
            if (modules[x]) matrix[x, 0] = true;
        return matrix;
    }

    /// <summary>ECI 26: the chars are UTF-8 bytes; otherwise Latin-1.</summary>
    protected static string Text(string data, int eci) =>
        eci == 26 ? Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(data)) : data;

    protected static string CharacterSet(int eci) => eci == 26 ? "UTF-8" : "ISO-8859-1";

    protected NotSupportedException NotSupported() =>
        new($"{Symbology}: ZXing.Net, which this replacement hands the encoding to, has no such encoder.");

    /// <summary>GS1 data written as [AI]value fields, joined by FNC1 for Code 128.</summary>
    protected static string Gs1ForCode128(string data)
    {
        if (!data.StartsWith('['))
            return data.StartsWith('\u00f1') ? data : "\u00f1" + data;
        var text = new StringBuilder();
        int index = 0;
        while (index < data.Length)
        {
            int close = data.IndexOf(']', index);
            if (data[index] != '[' || close < 0)
                throw new ArgumentException("GS1 data must be written as [AI]value fields.");
            int next = data.IndexOf('[', close);
            if (next < 0) next = data.Length;
            text.Append('\u00f1').Append(data, index + 1, close - index - 1).Append(data, close + 1, next - close - 1);
            index = next;
        }
        return text.ToString();
    }
}

public sealed class QRCodeEncoder : SymbolEncoder
{
    private readonly int _Version;
    private readonly QRCodeEccLevel _EccLevel;
    private readonly int _Eci;

    public QRCodeEncoder(Symbology symbology, string data, int version, QRCodeEccLevel eccLevel, int eci, EncodingMode mode)
        : base(symbology, data)
    {
        _Version = version;
        _EccLevel = eccLevel;
        _Eci = eci;
    }

    /// <summary>
    /// The mode argument is dropped, so GS1 data is encoded as plain text. Zint encodes GS1 QR
    /// codes.
    /// </summary>
    protected override BitMatrix Encode()
    {
        if (Symbology != Symbology.QRCODE) throw NotSupported();
        var hints = new Dictionary<EncodeHintType, object>
        {
            [EncodeHintType.MARGIN] = 0,
            [EncodeHintType.CHARACTER_SET] = CharacterSet(_Eci),
            [EncodeHintType.ERROR_CORRECTION] = _EccLevel switch
            {
                QRCodeEccLevel.L => ErrorCorrectionLevel.L,
                QRCodeEccLevel.Q => ErrorCorrectionLevel.Q,
                QRCodeEccLevel.H => ErrorCorrectionLevel.H,
                _ => ErrorCorrectionLevel.M,
            },
        };
        if (_Version is > 0 and <= 40) hints[EncodeHintType.QR_VERSION] = _Version;
        return new QRCodeWriter().encode(Text(Data, _Eci), BarcodeFormat.QR_CODE, 0, 0, hints);
    }
}

public sealed class DataMatrixEncoder : SymbolEncoder
{
    private readonly DataMatrixSize _Size;
    private readonly bool _AllowRectangular;
    private readonly int _Eci;
    private readonly EncodingMode _Mode;

    public DataMatrixEncoder(Symbology symbology, string data, DataMatrixSize size, bool allowRectangular,
        bool readerInitialisation, int eci, EncodingMode mode)
        : base(symbology, data)
    {
        _Size = size;
        _AllowRectangular = allowRectangular;
        _Eci = eci;
        _Mode = mode;
    }

    /// <summary>
    /// The readerInitialisation argument is ignored. Zint can mark a Data Matrix symbol for reader
    /// initialisation.
    /// </summary>
    protected override BitMatrix Encode()
    {
        var hints = new Dictionary<EncodeHintType, object>
        {
            [EncodeHintType.DATA_MATRIX_SHAPE] = _AllowRectangular ? SymbolShapeHint.FORCE_NONE : SymbolShapeHint.FORCE_SQUARE,
            [EncodeHintType.CHARACTER_SET] = CharacterSet(_Eci),
            [EncodeHintType.GS1_FORMAT] = _Mode == EncodingMode.GS1,
        };
        if (_Size != DataMatrixSize.ZERO)
        {
            // A fixed size: the smallest and the largest allowed symbol are the same.
            var dimension = new Dimension((int)_Size, (int)_Size);
            hints[EncodeHintType.MIN_SIZE] = dimension;
            hints[EncodeHintType.MAX_SIZE] = dimension;
        }
        return new DataMatrixWriter().encode(Text(Data, _Eci), BarcodeFormat.DATA_MATRIX, 0, 0, hints);
    }
}

public sealed class PDF417Encoder : SymbolEncoder
{
    private readonly int _Columns;
    private readonly int _ErrorCorrectionLevel;

    public PDF417Encoder(Symbology symbology, string data, int columns, int errorCorrectionLevel, int rowHeight, EncodingMode mode)
        : base(symbology, data)
    {
        _Columns = columns;
        _ErrorCorrectionLevel = errorCorrectionLevel;
    }

    protected override BitMatrix Encode()
    {
        var hints = new Dictionary<EncodeHintType, object>
        {
            [EncodeHintType.MARGIN] = 0,
            [EncodeHintType.CHARACTER_SET] = "ISO-8859-1",
            [EncodeHintType.PDF417_COMPACT] = Symbology == Symbology.PDF417_TRUNCATED,
            [EncodeHintType.ERROR_CORRECTION] = (PDF417ErrorCorrectionLevel)Math.Clamp(_ErrorCorrectionLevel, 0, 8),
        };
        if (_Columns > 0)
            hints[EncodeHintType.PDF417_DIMENSIONS] = new Dimensions(_Columns, _Columns, 3, 90);
        return new PDF417Writer().encode(Data, BarcodeFormat.PDF_417, 0, 0, hints);
    }
}

public sealed class Code128Encoder : SymbolEncoder
{
    /// <summary>The bar and space widths of the 106 symbols and the stop symbol.</summary>
    private static readonly string[] Code128Table =
        Enumerable.Range(0, 107).Select(global::ZintNet.Encoders.Code128Encoder.GetPattern).ToArray();

    private readonly EncodingMode _Mode;

    public Code128Encoder(Symbology symbology, string data, string compositeData, CompositeMode compositeMode, EncodingMode mode)
        : base(symbology, data)
    {
        _Mode = mode;
    }

    /// <summary>
    /// The composite data and composite mode are ignored, so only the linear symbol is drawn. Zint
    /// can add a 2D composite component to it.
    /// </summary>
    protected override BitMatrix Encode()
    {
        var text = _Mode == EncodingMode.GS1 ? Gs1ForCode128(Data) : Data;
        return Row(new Code128Writer().encode(text));
    }
}

public sealed class Code39Encoder : SymbolEncoder
{
    private readonly bool _CheckDigit;

    public Code39Encoder(Symbology symbology, string data, bool checkDigit, EncodingMode mode)
        : base(symbology, data)
    {
        _CheckDigit = checkDigit;
    }

    protected override BitMatrix Encode()
    {
        const string alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";
        var text = Data;
        if (_CheckDigit)
            text += alphabet[text.Sum(c => Math.Max(0, alphabet.IndexOf(char.ToUpperInvariant(c)))) % 43];
        return Row(new Code39Writer().encode(text));
    }
}

public sealed class Code93Encoder : SymbolEncoder
{
    public Code93Encoder(Symbology symbology, string data) : base(symbology, data)
    {
    }

    protected override BitMatrix Encode() => Row(new Code93Writer().encode(Data));
}

public sealed class CodabarEncoder : SymbolEncoder
{
    public CodabarEncoder(string data) : base(Symbology.CODE128, data)
    {
    }

    protected override BitMatrix Encode()
    {
        // Start and stop characters A when the data brings none.
        var text = Data.Length > 1 && "ABCD".Contains(char.ToUpperInvariant(Data[0])) ? Data : "A" + Data + "A";
        return Row(new CodaBarWriter().encode(text));
    }
}

public sealed class PlesseyEncoder : SymbolEncoder
{
    public PlesseyEncoder(Symbology symbology, string data, MSICheckDigitType checkDigitType) : base(symbology, data)
    {
    }

    protected override BitMatrix Encode()
    {
        if (Symbology == Symbology.PLESSEY)
            return Row(new PlesseyWriter().encode(Data));
        // MSI with its modulo 10 check digit (Luhn over the digits).
        int sum = 0;
        for (int i = Data.Length - 1, position = 0; i >= 0; i--, position++)
        {
            int digit = Data[i] - '0';
            if (position % 2 == 0)
            {
                digit *= 2;
                if (digit > 9) digit -= 9;
            }
            sum += digit;
        }
        return Row(new MSIWriter().encode(Data + (char)('0' + (10 - sum % 10) % 10)));
    }
}

public sealed class Code2of5Encoder : SymbolEncoder
{
    public Code2of5Encoder(Symbology symbology, string data, bool showCheckDigit, I2of5CheckDigitType checkDigitType)
        : base(symbology, data)
    {
    }

    protected override BitMatrix Encode()
    {
        // Only interleaved 2 of 5 is drawn here, and every other 2 of 5 variant throws. The
        // showCheckDigit and checkDigitType arguments are ignored, while Zint can add and show a
        // check digit.
        if (Symbology != Symbology.INTERLEAVED2OF5) throw NotSupported();
        // Interleaved digits come in pairs: an odd count gets a leading zero.
        return Row(new ITFWriter().encode(Data.Length % 2 == 0 ? Data : "0" + Data));
    }
}

public sealed class PostalEncoder : SymbolEncoder
{
    public PostalEncoder(Symbology symbology, string data) : base(symbology, data)
    {
    }

    /// <summary>
    /// Every symbology throws here, so postal symbols such as POSTNET are never drawn. Zint encodes
    /// them.
    /// </summary>
    protected override BitMatrix Encode() => throw NotSupported();
}

public sealed class EANUPCEncoder : SymbolEncoder
{
    private readonly string _Supplement;

    public EANUPCEncoder(Symbology symbology, string data, string supplement, string compositeData, CompositeMode compositeMode)
        : base(symbology, data)
    {
        _Supplement = supplement ?? "";
    }

    protected override BitMatrix Encode()
    {
        // A supplement throws instead of giving the 2- or 5-digit add-on that Zint draws beside
        // the main EAN or UPC symbol.
        if (_Supplement.Length > 0) throw NotSupported();
        return Row(Symbology switch
        {
            Symbology.EANX when Data.Length <= 8 => new EAN8Writer().encode(Data),
            Symbology.EANX => new EAN13Writer().encode(Data),
            Symbology.EAN8 => new EAN8Writer().encode(Data),
            // A UPC-A symbol is the EAN-13 symbol of the same number with a leading zero.
            Symbology.UPCA => new EAN13Writer().encode("0" + Data),
            _ => new UPCEWriter().encode(Data),
        });
    }
}

internal sealed class AztecSymbolEncoder : SymbolEncoder
{
    private readonly int _ErrorLevel;

    public AztecSymbolEncoder(string data, int errorLevel) : base(Symbology.AZTEC, data)
    {
        _ErrorLevel = errorLevel;
    }

    protected override BitMatrix Encode()
    {
        var hints = new Dictionary<EncodeHintType, object> { [EncodeHintType.CHARACTER_SET] = "ISO-8859-1" };
        // Levels 1 to 4 ask for about 10, 23, 36 and 50 percent error correction.
        if (_ErrorLevel is >= 1 and <= 4)
            hints[EncodeHintType.ERROR_CORRECTION] = new[] { 10, 23, 36, 50 }[_ErrorLevel - 1];
        return new AztecWriter().encode(Data, BarcodeFormat.AZTEC, 0, 0, hints);
    }
}
