// Replacement for the ZintNet barcode library, which no package registry serves. Only the members
// that SOLROVIA.PlanarMarking.Sdk calls are here; the encoding itself is handed on to ZXing.Net.
using System.Collections.ObjectModel;
using System.Text;
using ZXing;
using ZXing.Common;

namespace ZintNet.Encoders;

/// <summary>
/// Base of every encoder: EncodeData runs the ZXing.Net encoder and returns the symbol as rows of
/// 0/1 modules without a quiet zone. Data arrives one byte per char (UTF-8 bytes as Latin-1 chars);
/// "~~" stands for one literal '~'. ZXing.Net failures come out as BarcodeEncodingException.
/// </summary>
public abstract class SymbolEncoder
{
    protected SymbolEncoder(Symbology symbology, char[] barcodeData)
    {
        Symbology = symbology;
        Data = Unescape(barcodeData ?? throw new ArgumentNullException(nameof(barcodeData)));
    }

    public Symbology Symbology { get; }

    /// <summary>Human-readable text of the encoded data, check characters included where shown.</summary>
    public string BarcodeText { get; protected set; } = string.Empty;

    public string CheckDigitText { get; protected set; } = string.Empty;

    public string? SupplementText { get; protected set; }

    /// <summary>The data with "~~" turned back into '~', still one byte per char.</summary>
    protected string Data { get; }

    public Collection<SymbolData> EncodeData()
    {
        BitMatrix matrix;
        try
        {
            matrix = Encode();
        }
        catch (Exception exception) when (exception is WriterException or ArgumentException)
        {
            throw new BarcodeEncodingException($"{Symbology}: {exception.Message}", exception);
        }

        var rows = new Collection<SymbolData>();
        for (var y = 0; y < matrix.Height; y++)
        {
            var row = new byte[matrix.Width];
            for (var x = 0; x < matrix.Width; x++)
            {
                row[x] = matrix[x, y] ? (byte)1 : (byte)0;
            }
            rows.Add(new SymbolData(row));
        }
        return rows;
    }

    protected abstract BitMatrix Encode();

    /// <summary>A linear symbol: one row of modules.</summary>
    protected static BitMatrix Row(bool[] modules)
    {
        var matrix = new BitMatrix(modules.Length, 1);
        for (var x = 0; x < modules.Length; x++)
        {
            if (modules[x]) matrix[x, 0] = true;
        }
        return matrix;
    }

    /// <summary>
    /// The data as text for ZXing.Net: ECI 26 means the bytes are UTF-8, anything else Latin-1.
    /// </summary>
    protected string DataText(int eci) =>
        eci == 26 ? Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(Data)) : Data;

    protected static string CharacterSet(int eci) => eci == 26 ? "UTF-8" : "ISO-8859-1";

    /// <summary>Symbologies ZXing.Net has no encoder for.</summary>
    protected BarcodeEncodingException NotSupported(string? what = null) =>
        new($"{what ?? Symbology.ToString()}: not supported by this ZintNet replacement, which encodes through ZXing.Net, and ZXing.Net has no such encoder.");

    /// <summary>
    /// Splits GS1 data written with bracketed application identifiers ("[01]123[10]AB") into
    /// identifier+value fields ("01123", "10AB"). Data without brackets is one field.
    /// </summary>
    protected IReadOnlyList<string> Gs1Fields()
    {
        if (!Data.StartsWith('['))
        {
            return new[] { Data };
        }
        var fields = new List<string>();
        var index = 0;
        while (index < Data.Length)
        {
            var close = Data.IndexOf(']', index);
            if (Data[index] != '[' || close < 0)
            {
                throw new BarcodeEncodingException("GS1 data must be written as [AI]value fields.");
            }
            var next = Data.IndexOf('[', close);
            if (next < 0) next = Data.Length;
            fields.Add(Data[(index + 1)..close] + Data[(close + 1)..next]);
            index = next;
        }
        return fields;
    }

    private static string Unescape(char[] data)
    {
        var text = new StringBuilder(data.Length);
        for (var i = 0; i < data.Length; i++)
        {
            text.Append(data[i]);
            if (data[i] == '~' && i + 1 < data.Length && data[i + 1] == '~') i++;
        }
        return text.ToString();
    }
}
