// Replacement for the ZintNet barcode library, which no package registry serves. Only the members
// that SOLROVIA.PlanarMarking.Sdk calls are here; the encoding itself is handed on to ZXing.Net.
using ZXing.Common;
using ZXing.OneD;

namespace ZintNet.Encoders;

/// <summary>
/// Code 128 through ZXing.Net. Standard data must be ASCII; GS1 data gets FNC1 before every field.
/// </summary>
public sealed class Code128Encoder : SymbolEncoder
{
    /// <summary>Element widths (bar, space, bar, ...) of the Code 128 symbol values 0 to 106.</summary>
    private static readonly string[] Patterns =
    [
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112",
    ];

    private readonly EncodingFormat _encodingFormat;

    public Code128Encoder(Symbology symbology, char[] barcodeData, EncodingFormat encodingFormat)
        : base(symbology, barcodeData)
    {
        _encodingFormat = encodingFormat;
        BarcodeText = Data;
    }

    /// <summary>The element widths of one symbol value, e.g. "212222" for value 0.</summary>
    public static string GetPattern(int value) => Patterns[value];

    protected override BitMatrix Encode()
    {
        const char fnc1 = '\u00f1';
        string text;
        if (_encodingFormat == EncodingFormat.GS1)
        {
            text = string.Concat(Gs1Fields().Select(field => fnc1 + field));
        }
        else
        {
            // ZXing.Net reads chars above 127 as function codes, so only ASCII goes through.
            if (Data.Any(character => character > 127))
                throw new BarcodeEncodingException("Code 128 data must be ASCII.");
            text = Data;
        }
        return Row(new Code128Writer().encode(text));
    }
}

/// <summary>Code 93 through ZXing.Net, which adds both check characters.</summary>
public sealed class Code93Encoder : SymbolEncoder
{
    public Code93Encoder(Symbology symbology, char[] barcodeData, bool showCheckCharacters)
        : base(symbology, barcodeData)
    {
        BarcodeText = Data;
    }

    protected override BitMatrix Encode() => Row(new Code93Writer().encode(Data));
}

/// <summary>
/// Codabar through ZXing.Net. Data without start/stop characters gets 'A' at both ends; the
/// modulo 16 check character goes before the stop character when asked for.
/// </summary>
public sealed class CodabarEncoder : SymbolEncoder
{
    private const string Values = "0123456789-$:/.+ABCD";
    private readonly string _text;

    public CodabarEncoder(Symbology symbology, char[] barcodeData, bool addCheckDigit, bool showCheckDigit)
        : base(symbology, barcodeData)
    {
        var text = Data.ToUpperInvariant();
        if (text.Length < 2 || !IsGuard(text[0]) || !IsGuard(text[^1])) text = "A" + text + "A";
        if (addCheckDigit)
        {
            var sum = 0;
            foreach (var character in text)
            {
                var value = Values.IndexOf(character);
                if (value < 0) throw new BarcodeEncodingException($"'{character}' cannot be encoded in Codabar.");
                sum += value;
            }
            CheckDigitText = Values[(16 - sum % 16) % 16].ToString();
            text = text[..^1] + CheckDigitText + text[^1];
        }
        _text = text;
        BarcodeText = showCheckDigit || !addCheckDigit ? text : Data;
    }

    protected override BitMatrix Encode() => Row(new CodaBarWriter().encode(_text));

    private static bool IsGuard(char character) => character is 'A' or 'B' or 'C' or 'D';
}

/// <summary>
/// MSI Plessey (optional modulo 10 check digit) and Plessey (its CRC is always added) through
/// ZXing.Net.
/// </summary>
public sealed class PlesseyEncoder : SymbolEncoder
{
    private readonly string _text;

    public PlesseyEncoder(Symbology symbology, char[] barcodeData, bool showCheckDigit, MSICheckDigitType checkDigitType)
        : base(symbology, barcodeData)
    {
        _text = Data;
        if (symbology == Symbology.MSIPlessey && checkDigitType == MSICheckDigitType.Mod10)
        {
            if (Data.Length == 0 || Data.Any(character => character is < '0' or > '9'))
                throw new BarcodeEncodingException("MSI data must be digits.");
            // Luhn: from the right, every other digit starting with the last is doubled.
            var sum = 0;
            for (var i = 0; i < Data.Length; i++)
            {
                var digit = Data[Data.Length - 1 - i] - '0';
                if (i % 2 == 0) digit = digit * 2 > 9 ? digit * 2 - 9 : digit * 2;
                sum += digit;
            }
            CheckDigitText = ((10 - sum % 10) % 10).ToString();
            _text = Data + CheckDigitText;
        }
        BarcodeText = showCheckDigit ? _text : Data;
    }

    protected override BitMatrix Encode()
    {
        if (Symbology == Symbology.MSIPlessey) return Row(new MSIWriter().encode(_text));
        // ZXing.Net draws Plessey with its quiet zones included; the rows here end at the bars.
        var modules = new PlesseyWriter().encode(_text);
        var first = Array.IndexOf(modules, true);
        var last = Array.LastIndexOf(modules, true);
        return Row(modules[first..(last + 1)]);
    }
}

/// <summary>Standard (industrial) 2 of 5: ZXing.Net has no encoder for it, so EncodeData throws.</summary>
public sealed class Code2of5Encoder : SymbolEncoder
{
    public Code2of5Encoder(Symbology symbology, char[] barcodeData, bool addCheckDigit, bool showCheckDigit)
        : base(symbology, barcodeData)
    {
    }

    protected override BitMatrix Encode() => throw NotSupported();
}

/// <summary>
/// Interleaved 2 of 5 through ZXing.Net. The USS check digit (weights 3 and 1 from the right) is
/// appended when asked for; an odd digit count then gets a leading zero.
/// </summary>
public sealed class Interleaved2of5Encoder : SymbolEncoder
{
    private readonly string _text;

    public Interleaved2of5Encoder(Symbology symbology, char[] barcodeData, bool addCheckDigit, bool showCheckDigit,
        I2of5CheckDigitType checkDigitType)
        : base(symbology, barcodeData)
    {
        if (Data.Length == 0 || Data.Any(character => character is < '0' or > '9'))
            throw new BarcodeEncodingException("Interleaved 2 of 5 data must be digits.");
        var text = Data;
        if (addCheckDigit)
        {
            var sum = 0;
            for (var i = 0; i < text.Length; i++)
            {
                sum += (text[text.Length - 1 - i] - '0') * (i % 2 == 0 ? 3 : 1);
            }
            CheckDigitText = ((10 - sum % 10) % 10).ToString();
            text += CheckDigitText;
        }
        if (text.Length % 2 != 0) text = "0" + text;
        _text = text;
        BarcodeText = showCheckDigit || !addCheckDigit ? text : text[..^1];
    }

    protected override BitMatrix Encode() => Row(new ITFWriter().encode(_text));
}

/// <summary>Postal symbols (FIM): ZXing.Net has no encoder for them, so EncodeData throws.</summary>
public sealed class PostalEncoder : SymbolEncoder
{
    public PostalEncoder(Symbology symbology, char[] barcodeData)
        : base(symbology, barcodeData)
    {
    }

    protected override BitMatrix Encode() => throw NotSupported();
}

/// <summary>
/// EAN-13, EAN-8, UPC-A and UPC-E through ZXing.Net; the check digit is computed when the number
/// comes without it. The +2/+5 add-ons are not supported.
/// </summary>
public sealed class EANUPCEncoder : SymbolEncoder
{
    public EANUPCEncoder(Symbology symbology, char[] barcodeData, char[]? supplementData)
        : base(symbology, barcodeData)
    {
        SupplementText = supplementData is null ? null : new string(supplementData);
        var fullLength = symbology switch { Symbology.EAN13 => 13, Symbology.UPCA => 12, _ => 8 };
        if (Data.Length != fullLength - 1 || Data.Any(character => character is < '0' or > '9'))
        {
            BarcodeText = Data;
        }
        else
        {
            // UPC-E's check digit is the one of the UPC-A number it stands for.
            BarcodeText = Data + OneDimensionalCodeWriter.CalculateChecksumDigitModulo10(
                symbology == Symbology.UPCE ? UPCEReader.convertUPCEtoUPCA(Data + "0")[..^1] : Data)[^1];
        }
    }

    protected override BitMatrix Encode()
    {
        if (SupplementText is not null) throw NotSupported("EAN/UPC add-on symbols");
        // A UPC-A symbol is the EAN-13 symbol of the same number with a leading zero.
        return Row(Symbology switch
        {
            Symbology.EAN13 => new EAN13Writer().encode(Data),
            Symbology.UPCA => new EAN13Writer().encode("0" + Data),
            Symbology.EAN8 => new EAN8Writer().encode(Data),
            _ => new UPCEWriter().encode(Data),
        });
    }
}
