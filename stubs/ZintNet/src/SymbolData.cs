// Replacement for the ZintNet barcode library, which no package registry serves. Only the members
// that SOLROVIA.PlanarMarking.Sdk calls are here; the encoding itself is handed on to ZXing.Net.
namespace ZintNet;

/// <summary>One row of an encoded symbol: one byte per module, 1 for a bar or dark module, 0 for space.</summary>
public sealed class SymbolData
{
    private readonly byte[] _row;

    public SymbolData(byte[] row) => _row = row ?? throw new ArgumentNullException(nameof(row));

    public byte[] GetRowData() => (byte[])_row.Clone();
}

/// <summary>Thrown when data cannot be encoded in the requested symbology.</summary>
public class BarcodeEncodingException : Exception
{
    public BarcodeEncodingException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
