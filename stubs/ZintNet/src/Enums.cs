// Replacement for the ZintNet barcode library, which no package registry serves. Only the members
// that SOLROVIA.PlanarMarking.Sdk calls are here; the encoding itself is handed on to ZXing.Net.
namespace ZintNet;

/// <summary>The symbologies the SDK asks for.</summary>
public enum Symbology
{
    QRCode,
    MicroQRCode,
    Aztec,
    DataMatrix,
    PDF417,
    PDF417Truncated,
    MicroPDF417,
    MaxiCode,
    Code128,
    Code93,
    Codabar,
    MSIPlessey,
    Plessey,
    Standard2of5,
    Interleaved2of5,
    FIM,
    EAN13,
    EAN8,
    UPCA,
    UPCE,
}

/// <summary>Standard data, or GS1 data with bracketed application identifiers such as "[01]...".</summary>
public enum EncodingFormat
{
    Standard,
    GS1,
}

public enum QRCodeEccLevel
{
    Low,
    Automatic,
}

public enum DataMatrixSize
{
    Automatic,
}

public enum GS1MODE
{
    GS1ModeFNC1,
}

public enum SymbolEncodeMode
{
    FastMode,
}

public enum MaxicodeMode
{
    Mode4,
}

public enum MSICheckDigitType
{
    NoCheck,
    Mod10,
}

public enum I2of5CheckDigitType
{
    USS,
}
