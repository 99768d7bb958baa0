// Replacement for CoelWu's Zint.Net, which no package registry serves: the library front end
// TELVIBEX.Core creates; it reads the symbol from the non-public field encodedData by reflection.
using System.Collections.ObjectModel;
using CoelWu.Zint.Net.Encoders;

namespace CoelWu.Zint.Net;

public sealed class ZintNetLib : IDisposable
{
    private Collection<EncodedRow> encodedData;

    public EncodingMode EncodingMode { get; set; } = EncodingMode.BINARY;

    public MaxicodeMode MaxicodeMode { get; set; } = MaxicodeMode.Mode4;

    /// <summary>Aztec error correction level 1 to 4; 0 leaves it to the encoder.</summary>
    public int AztecErrorLevel { get; set; }

    /// <summary>
    /// Encodes the data (one byte per char) into the rows of the symbol.
    /// </summary>
    public void CreateBarcode(Symbology symbology, string data)
    {
        SymbolEncoder encoder = symbology switch
        {
            Symbology.AZTEC => new AztecSymbolEncoder(data, AztecErrorLevel),
            Symbology.QRCODE or Symbology.MICROQR => new QRCodeEncoder(symbology, data, 0, QRCodeEccLevel.M, 0, EncodingMode),
            Symbology.DATAMATRIX => new DataMatrixEncoder(symbology, data, DataMatrixSize.ZERO, false, false, 0, EncodingMode),
            Symbology.PDF417 or Symbology.PDF417_TRUNCATED or Symbology.MICROPDF417 => new PDF417Encoder(symbology, data, 0, 2, 0, EncodingMode),
            Symbology.CODE128 => new Code128Encoder(symbology, data, "", CompositeMode.UNKNOWN, EncodingMode),
            _ => new PostalEncoder(symbology, data),
        };
        if (symbology is Symbology.MICROQR or Symbology.MICROPDF417 or Symbology.MAXICODE)
            throw new NotSupportedException($"{symbology}: ZXing.Net, which this replacement hands the encoding to, has no such encoder.");
        encodedData = encoder.EncodeData();
    }

    public void Dispose()
    {
        encodedData = null;
    }
}
