// Replacement for CoelWu's Zint.Net, which no package registry serves: the enums TELVIBEX.Core names.
namespace CoelWu.Zint.Net;

public enum Symbology
{
    QRCODE, MICROQR, AZTEC, DATAMATRIX, PDF417, PDF417_TRUNCATED, MICROPDF417, MAXICODE,
    CODE128, CODE39, CODE93, MSIPLESSEY, PLESSEY, INTERLEAVED2OF5, C25STANDARD, FIM, POSTNET,
    EANX, EAN8, UPCA, UPCE,
}

public enum EncodingMode { BINARY, GS1 }

public enum MaxicodeMode { Mode4 }

public enum QRCodeEccLevel { L, M, Q, H }

/// <summary>Square Data Matrix sizes in modules; ZERO lets the encoder choose.</summary>
public enum DataMatrixSize
{
    ZERO = 0,
    Square10 = 10, Square12 = 12, Square14 = 14, Square16 = 16, Square18 = 18, Square20 = 20,
    Square22 = 22, Square24 = 24, Square26 = 26, Square32 = 32, Square36 = 36, Square40 = 40,
    Square44 = 44, Square48 = 48, Square52 = 52, Square64 = 64, Square72 = 72, Square80 = 80,
    Square88 = 88, Square96 = 96, Square104 = 104, Square120 = 120, Square132 = 132, Square144 = 144,
}

public enum CompositeMode { UNKNOWN }

public enum MSICheckDigitType { MOD_10 }

public enum I2of5CheckDigitType { MOD_10 }
