/*
 * Turns text content into a grid of booleans, where true means a dark module, for many 1D, stacked
 * and 2D barcode formats, and also reports the human-readable text. TryEncode dispatches first:
 * the user-defined bitmap format and fixed-code-set Code 128 are built locally, and the other
 * formats go to a ZintNet encoder. ZintNet's row data is then cleaned up for EAN/UPC, rasterized
 * into a hexagon image for MaxiCode, or stretched vertically otherwise. Failures are reported by
 * returning false, and most paths reject results wider or taller than 512 modules.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using ZintNet;
using ZintNet.Encoders;

namespace SOLROVIA.PlanarMarking.Sdk;

/// <summary>
/// Encodes SOLROVIA.Planar.Sdk's additional 1D and product 2D barcode families
/// in-process with the ZintNet library.
/// </summary>
internal static class ProductBarcodeEncoder
{
  /// <summary>
  /// Equals 512 × 512, so together with the 512-per-side limits it caps the total grid size.
  /// </summary>
  private const int MaximumModuleCount = 262144;
  /// <summary>
  /// MaxiCode row data must be exactly 33 rows of 30 modules, or rasterization fails.
  /// </summary>
  private const int MaxiCodeRows = 33;
  private const int MaxiCodeColumns = 30;
  /// <summary>
  /// Hexagon layout in grid units: each column steps DeltaX and each row DeltaY, and odd rows start
  /// at OddRowOffsetX instead of DeltaX, which is 0.44 units, half a column, further right.
  /// </summary>
  private const double DeltaX = 0.88;
  private const double DeltaY = 0.76;
  private const double OddRowOffsetX = 1.32;
  private const double HexagonHalfWidth = 0.38;
  private const double HexagonHalfHeight = 0.44;
  /// <summary>
  /// A pixel belongs to a finder ring when its distance from the finder centre lies within
  /// FinderHalfWidth of one of the three radii.
  /// </summary>
  private const double FinderHalfWidth = 0.335;
  private const double FinderRadiusInner = 0.85;
  private const double FinderRadiusMiddle = 2.2;
  private const double FinderRadiusOuter = 3.54;

  /// <summary>
  /// Held around every ZintNet EncodeData call made here, so those calls never run concurrently
  /// from this class.
  /// </summary>
  private static readonly object EncoderGate = new();

  /// <summary>
  /// Convenience overload that discards the readable text.
  /// </summary>
  internal static bool TryEncode(
    string content,
    EncodedGraphicOptions options,
    out bool[,] modules) =>
    TryEncode(content, options, out modules, out _);

  internal static bool TryEncode(
    string content,
    EncodedGraphicOptions options,
    out bool[,] modules,
    out string readableText)
  {
    // By default the grid is empty and the readable text is the raw content, unless a check-digit
    // format replaces the text below.
    modules = new bool[0, 0];
    readableText = content;

    // The user-defined format skips the checksum rule and ZintNet entirely, and its content is
    // parsed as an explicit bitmap.
    if (options.Format == EncodedGraphicFormat.UserDefined)
    {
      return TryUserDefined(content, out modules);
    }

    // Formats whose check data is mandatory cannot have it omitted.
    if (options.ChecksumMode == EncodedChecksumMode.Omit && HasRequiredCheckData(options.Format))
    {
      return false;
    }

    // This enum range test relies on Code128A through Ean128C being declared consecutively. These
    // fixed code-set variants are built without ZintNet.
    if (options.Format is >= EncodedGraphicFormat.Code128A and <= EncodedGraphicFormat.Ean128C)
    {
      return TryFixedCode128(content, options.Format, out modules);
    }

    // iso8859 doubles '~', while the Micro QR input does not, and gs1 rewrites parenthesized AIs.
    // Both are computed for every format but used only by some branches.
    var iso8859 = Latin1Utf8(content, escapeTilde: true);
    var gs1 = NormalizeGs1(content).ToCharArray();
    // True when any character needs more than one UTF-8 byte, e.g. "é" is 2 bytes for 1 char.
    // PDF417 and MaxiCode then get 26 instead of 0 as their last argument.
    var hasExtendedUtf8 = Encoding.UTF8.GetByteCount(content) != content.Length;
    var includeChecksum = options.ChecksumMode == EncodedChecksumMode.Include;
    // Formats not listed fall through to null, which makes TryEncode return false.
    SymbolEncoder? encoder = options.Format switch
    {
      EncodedGraphicFormat.QrCodeModel2 => new QRCodeEncoder(
        ZintNet.Symbology.QRCode, iso8859, 0, QRCodeEccLevel.Low, 0, 26,
        EncodingFormat.Standard),
      EncodedGraphicFormat.MicroQrCode => new QRCodeEncoder(
        ZintNet.Symbology.MicroQRCode, Latin1Utf8(content, false), 0,
        QRCodeEccLevel.Automatic, 0, 0, EncodingFormat.Standard),
      EncodedGraphicFormat.Aztec => new AztecEncoder(
        ZintNet.Symbology.Aztec, iso8859, 0, -1, 26, EncodingFormat.Standard),
      EncodedGraphicFormat.DataMatrixEcc000140 or
      EncodedGraphicFormat.DataMatrixEcc200 or
      EncodedGraphicFormat.DataMatrixGs1 => new DataMatrixEncoder(
        ZintNet.Symbology.DataMatrix,
        options.Format == EncodedGraphicFormat.DataMatrixGs1 ? gs1 : iso8859,
        DataMatrixSize.Automatic,
        false,
        false,
        GS1MODE.GS1ModeFNC1,
        SymbolEncodeMode.FastMode,
        options.Format == EncodedGraphicFormat.DataMatrixGs1 ? 0 : 26,
        options.Format == EncodedGraphicFormat.DataMatrixGs1
          ? EncodingFormat.GS1
          : EncodingFormat.Standard),
      EncodedGraphicFormat.Pdf417 or EncodedGraphicFormat.Pdf417Truncated or
      EncodedGraphicFormat.MicroPdf417 => new PDF417Encoder(
        options.Format switch
        {
          EncodedGraphicFormat.Pdf417 => ZintNet.Symbology.PDF417,
          EncodedGraphicFormat.Pdf417Truncated => ZintNet.Symbology.PDF417Truncated,
          _ => ZintNet.Symbology.MicroPDF417,
        },
        iso8859, 0, -1, 3, EncodingFormat.Standard, hasExtendedUtf8 ? 26 : 0),
      EncodedGraphicFormat.MaxiCode => new MaxiCodeEncoder(
        ZintNet.Symbology.MaxiCode, iso8859, MaxicodeMode.Mode4,
        hasExtendedUtf8 ? 26 : 0),
      EncodedGraphicFormat.Code128 or EncodedGraphicFormat.Ean128 or EncodedGraphicFormat.Ucc128 =>
        new Code128Encoder(
          ZintNet.Symbology.Code128,
          options.Format is EncodedGraphicFormat.Ean128 or EncodedGraphicFormat.Ucc128
            ? gs1 : iso8859,
          options.Format is EncodedGraphicFormat.Ean128 or EncodedGraphicFormat.Ucc128
            ? EncodingFormat.GS1 : EncodingFormat.Standard),
      EncodedGraphicFormat.Code93 => new Code93Encoder(
        ZintNet.Symbology.Code93, iso8859, false),
      EncodedGraphicFormat.Codabar => new CodabarEncoder(
        ZintNet.Symbology.Codabar, iso8859, includeChecksum, true),
      EncodedGraphicFormat.Msi or EncodedGraphicFormat.Plessey => new PlesseyEncoder(
        options.Format is EncodedGraphicFormat.Msi
          ? ZintNet.Symbology.MSIPlessey : ZintNet.Symbology.Plessey,
        iso8859,
        false,
        includeChecksum
          ? MSICheckDigitType.Mod10 : MSICheckDigitType.NoCheck),
      EncodedGraphicFormat.Code25 => new Code2of5Encoder(
        ZintNet.Symbology.Standard2of5,
        iso8859,
        includeChecksum,
        true),
      EncodedGraphicFormat.Itf => new Interleaved2of5Encoder(
        ZintNet.Symbology.Interleaved2of5,
        iso8859,
        includeChecksum,
        true,
        I2of5CheckDigitType.USS),
      EncodedGraphicFormat.Fim => new PostalEncoder(
        ZintNet.Symbology.FIM, iso8859),
      EncodedGraphicFormat.Ean13 or EncodedGraphicFormat.Ean8 or
      EncodedGraphicFormat.UpcA or EncodedGraphicFormat.UpcE or
      EncodedGraphicFormat.Ean13Plus2 or EncodedGraphicFormat.Ean13Plus5 or
      EncodedGraphicFormat.Ean8Plus2 or EncodedGraphicFormat.Ean8Plus5 or
      EncodedGraphicFormat.UpcAPlus2 or EncodedGraphicFormat.UpcAPlus5 or
      EncodedGraphicFormat.UpcEPlus2 or EncodedGraphicFormat.UpcEPlus5 =>
        CreateEanUpcEncoder(options.Format, content),
      _ => null,
    };
    if (encoder is null)
    {
      return false;
    }

    Collection<SymbolData> symbols;
    // Encoder construction happens outside the lock, and only EncodeData is serialized.
    lock (EncoderGate) { symbols = encoder.EncodeData(); }
    // Check-digit formats set to Include, and all EAN/UPC formats, take their readable text from
    // the encoder. The text is set even if the symbol is rejected below.
    if ((includeChecksum &&
        options.Format is EncodedGraphicFormat.Itf or EncodedGraphicFormat.Codabar or
          EncodedGraphicFormat.Msi or EncodedGraphicFormat.Code25) ||
      IsEanUpc(options.Format))
    {
      if (options.Format == EncodedGraphicFormat.Msi)
      {
        // For MSI, only the check digit text is appended to the original content.
        readableText = content + encoder.CheckDigitText;
      }
      else if (!string.IsNullOrEmpty(encoder.BarcodeText))
      {
        // The encoder's main text is followed by any add-on text, as for EAN-13 with a 2-digit
        // add-on. When BarcodeText is empty, the raw content stays.
        readableText = encoder.BarcodeText + (encoder.SupplementText ?? string.Empty);
      }
    }
    // No rows, or more than 512 stacked rows, fails before any grid is built.
    if (symbols.Count == 0 || symbols.Count > 512)
    {
      return false;
    }

    var rows = new byte[symbols.Count][];
    var maxWidth = 0;
    for (var row = 0; row < symbols.Count; row++)
    {
      // Non-zero bytes are dark modules, as the copy loop below shows.
      var encoded = symbols[row].GetRowData();
      if (IsEanUpc(options.Format))
      {
        // ZintNet's EAN/UPC supplemental rows include inspection-only separator
        // states. Keep the scanner-critical main bars and supplemental digits.
        var nativeRow = new List<byte>(encoded.Length);
        foreach (var module in encoded)
        {
          // Only 0 and 1 are kept, and any other value is dropped. A value of 83 also removes two
          // trailing zeros: [1,0,0,83,1] becomes [1,0,0], then [1], then [1,1].
          if (module is 0 or 1) { nativeRow.Add(module); continue; }
          if (module == 83 && nativeRow.Count >= 2 &&
            nativeRow[^1] == 0 && nativeRow[^2] == 0)
          {
            nativeRow.RemoveRange(nativeRow.Count - 2, 2);
          }
        }
        rows[row] = nativeRow.ToArray();
      }
      else
      {
        rows[row] = encoded;
      }
      // Rows may differ in width. Shorter rows stay light on the right because the new grid starts
      // all false.
      maxWidth = Math.Max(maxWidth, rows[row].Length);
    }

    // MaxiCode is rasterized into its own fixed pixel grid and skips the size limits below.
    if (options.Format == EncodedGraphicFormat.MaxiCode)
    {
      return TryRasterizeMaxiCode(rows, out modules);
    }

    // Outside the Code 39 formats, a single-row symbol is stretched to 16 pixel rows, while a
    // stacked symbol keeps one pixel row per symbol row, so 20 rows give a 20-row grid.
    var rowHeight = options.Format is EncodedGraphicFormat.Code39 or
      EncodedGraphicFormat.Code39Ascii or EncodedGraphicFormat.Code39FullAscii
      ? 3 : symbols.Count == 1 ? 16 : 1;
    var pixelHeight = checked(symbols.Count * rowHeight);
    // maxWidth is zero when every row came back empty, e.g. after EAN/UPC cleanup dropped every
    // value.
    if (maxWidth == 0 || maxWidth > 512 || pixelHeight > 512 ||
      (long)maxWidth * pixelHeight > MaximumModuleCount)
    {
      return false;
    }

    modules = new bool[pixelHeight, maxWidth];
    for (var row = 0; row < symbols.Count; row++)
    {
      for (var x = 0; x < rows[row].Length; x++)
      {
        for (var repeat = 0; repeat < rowHeight; repeat++)
        {
          // Each symbol row is copied into rowHeight consecutive grid rows, so a one-row symbol 95
          // modules wide becomes a 16 × 95 grid.
          modules[row * rowHeight + repeat, x] = rows[row][x] != 0;
        }
      }
    }
    return true;
  }

  /// <summary>
  /// Returns null, which TryEncode treats as failure, when an add-on format's content is not longer
  /// than its add-on.
  /// </summary>
  private static SymbolEncoder? CreateEanUpcEncoder(EncodedGraphicFormat format, string content)
  {
    var supplementLength = format switch
    {
      EncodedGraphicFormat.Ean13Plus2 or EncodedGraphicFormat.Ean8Plus2 or
      EncodedGraphicFormat.UpcAPlus2 or EncodedGraphicFormat.UpcEPlus2 => 2,
      EncodedGraphicFormat.Ean13Plus5 or EncodedGraphicFormat.Ean8Plus5 or
      EncodedGraphicFormat.UpcAPlus5 or EncodedGraphicFormat.UpcEPlus5 => 5,
      _ => 0,
    };
    if (supplementLength != 0 && content.Length <= supplementLength)
    {
      return null;
    }

    // The add-on digits are the trailing characters. For Ean13Plus2, "12345678901234" splits into
    // "123456789012" and "34".
    var main = supplementLength != 0 ? content[..^supplementLength] : content;
    var supplement = supplementLength != 0 ? content[^supplementLength..] : string.Empty;
    // Only EAN/UPC formats reach this method, so any format not matched here is a UPC-E variant.
    var symbology = format switch
    {
      EncodedGraphicFormat.Ean13 or EncodedGraphicFormat.Ean13Plus2 or
      EncodedGraphicFormat.Ean13Plus5 => ZintNet.Symbology.EAN13,
      EncodedGraphicFormat.Ean8 or EncodedGraphicFormat.Ean8Plus2 or
      EncodedGraphicFormat.Ean8Plus5 => ZintNet.Symbology.EAN8,
      EncodedGraphicFormat.UpcA or EncodedGraphicFormat.UpcAPlus2 or
      EncodedGraphicFormat.UpcAPlus5 => ZintNet.Symbology.UPCA,
      _ => ZintNet.Symbology.UPCE,
    };
    return new EANUPCEncoder(
      symbology,
      main.ToCharArray(),
      supplementLength == 0 ? null : supplement.ToCharArray());
  }

  /// <summary>
  /// Draws each dark hexagon at its staggered position on a 224 × 216 pixel grid at 8 pixels per
  /// unit, then ORs three concentric finder rings over the result.
  /// </summary>
  private static bool TryRasterizeMaxiCode(byte[][] rows, out bool[,] modules)
  {
    modules = new bool[0, 0];
    if (rows.Length != MaxiCodeRows)
    {
      return false;
    }

    // Rasterize the hexagons and the finder rings onto a fixed pixel grid.
    const int pixelsPerUnit = 8;
    const int widthPixels = 28 * pixelsPerUnit;
    const int heightPixels = 27 * pixelsPerUnit;
    var output = new bool[heightPixels, widthPixels];
    for (var row = 0; row < rows.Length; row++)
    {
      if (rows[row].Length != MaxiCodeColumns) { return false; }
      for (var column = 0; column < rows[row].Length; column++)
      {
        if (rows[row][column] == 0) { continue; }
        // centerX and centerY are the top-left of the hexagon's bounding box, and the true centre
        // adds the half extents. Row 0, column 0 gives (0.88, 0.76), so pixels x 7..14 and y 6..14
        // are tested.
        var centerX = column * DeltaX + ((row & 1) == 1 ? OddRowOffsetX : DeltaX);
        var centerY = row * DeltaY + DeltaY;
        var left = Math.Max(0, (int)Math.Floor(centerX * pixelsPerUnit));
        // Clamping keeps the box inside the grid, so hexagons at the right or bottom edge are
        // clipped rather than indexed out of range.
        var right = Math.Min(widthPixels - 1, (int)Math.Ceiling((centerX + 2 * HexagonHalfWidth) * pixelsPerUnit));
        var top = Math.Max(0, (int)Math.Floor(centerY * pixelsPerUnit));
        var bottom = Math.Min(heightPixels - 1, (int)Math.Ceiling((centerY + 2 * HexagonHalfHeight) * pixelsPerUnit));
        for (var y = top; y <= bottom; y++)
        {
          for (var x = left; x <= right; x++)
          {
            var pixelCenterX = (x + 0.5) / pixelsPerUnit;
            var pixelCenterY = (y + 0.5) / pixelsPerUnit;
            var normalizedX = (pixelCenterX - (centerX + HexagonHalfWidth)) / HexagonHalfWidth;
            var normalizedY = (pixelCenterY - (centerY + HexagonHalfHeight)) / HexagonHalfHeight;
            // This keeps pixel centres inside a hexagon pointed at top and bottom. It has full
            // height at its middle and half height at its left and right edges, where
            // |normalizedX| = 1 allows |normalizedY| ≤ 0.5.
            if (Math.Abs(normalizedX) <= 1 && Math.Abs(normalizedY) <= 1.0 - Math.Abs(normalizedX) / 2.0)
            {
              output[y, x] = true;
            }
          }
        }
      }
    }

    // Ring pixels are set on top of the hexagon pixels, and nothing is cleared.
    const double finderCenterX = 13.64;
    const double finderCenterY = 13.43;
    for (var y = 0; y < heightPixels; y++)
    {
      for (var x = 0; x < widthPixels; x++)
      {
        var pixelCenterX = (x + 0.5) / pixelsPerUnit - finderCenterX;
        var pixelCenterY = (y + 0.5) / pixelsPerUnit - finderCenterY;
        // Distance is in grid units. With FinderHalfWidth 0.335, the inner ring covers 0.515 to
        // 1.185 units from the centre.
        var distance = Math.Sqrt(pixelCenterX * pixelCenterX + pixelCenterY * pixelCenterY);
        if (Math.Abs(distance - FinderRadiusInner) <= FinderHalfWidth ||
          Math.Abs(distance - FinderRadiusMiddle) <= FinderHalfWidth ||
          Math.Abs(distance - FinderRadiusOuter) <= FinderHalfWidth)
        {
          output[y, x] = true;
        }
      }
    }
    modules = output;
    return true;
  }

  /// <summary>
  /// Covers the four base EAN/UPC types and their 2-digit and 5-digit add-on variants.
  /// </summary>
  private static bool IsEanUpc(EncodedGraphicFormat format) =>
    format is EncodedGraphicFormat.Ean13 or EncodedGraphicFormat.Ean8 or
      EncodedGraphicFormat.UpcA or EncodedGraphicFormat.UpcE or
      EncodedGraphicFormat.Ean13Plus2 or EncodedGraphicFormat.Ean13Plus5 or
      EncodedGraphicFormat.Ean8Plus2 or EncodedGraphicFormat.Ean8Plus5 or
      EncodedGraphicFormat.UpcAPlus2 or EncodedGraphicFormat.UpcAPlus5 or
      EncodedGraphicFormat.UpcEPlus2 or EncodedGraphicFormat.UpcEPlus5;

  /// <summary>
  /// Lists the formats for which Omit is rejected. The two range tests depend on the enum's
  /// declared order, so reordering EncodedGraphicFormat changes which formats match.
  /// </summary>
  private static bool HasRequiredCheckData(EncodedGraphicFormat format) =>
    IsEanUpc(format) ||
    format is EncodedGraphicFormat.Code128 or EncodedGraphicFormat.Code93 or
      EncodedGraphicFormat.Ean128 or EncodedGraphicFormat.Ucc128 or
      EncodedGraphicFormat.DataMatrixGs1 or
      >= EncodedGraphicFormat.Codabar and <= EncodedGraphicFormat.Itf or
      >= EncodedGraphicFormat.Code128A and <= EncodedGraphicFormat.Ean128C;

  /// <summary>
  /// Each UTF-8 byte becomes one char in 0–255. With escaping, "a~é" becomes 'a', '~', '~', then
  /// two chars for the two bytes of é.
  /// </summary>
  private static char[] Latin1Utf8(string value, bool escapeTilde)
  {
    var bytes = Encoding.UTF8.GetBytes(value);
    var output = new StringBuilder(bytes.Length);
    foreach (var code in bytes)
    {
      output.Append((char)code);
      if (escapeTilde && code == '~')
      {
        output.Append('~');
      }
    }
    return output.ToString().ToCharArray();
  }

  /// <summary>
  /// For example, "(01)123" becomes "[01]123", while "(1)23" and "(AB)" stay as they are.
  /// </summary>
  private static string NormalizeGs1(string value)
  {
    // Parenthesized AIs of two to four digits (ASCII or full-width parentheses)
    // become bracketed AIs; everything else passes through unchanged.
    var output = new StringBuilder(value.Length);
    for (var i = 0; i < value.Length; i++)
    {
      var current = value[i] switch { '（' => '(', '）' => ')', var c => c };
      if (current == '(')
      {
        var end = value.IndexOfAny(new[] { ')', '）' }, i + 1);
        // end > i + 2 and end <= i + 5 admit 2 to 4 characters between the parentheses.
        var validAi = end > i + 2 && end <= i + 5;
        for (var digit = i + 1; validAi && digit < end; digit++)
        {
          validAi = value[digit] is >= '0' and <= '9';
        }
        if (validAi)
        {
          output.Append('[').Append(value, i + 1, end - i - 1).Append(']');
          // Jumps to the closing parenthesis, and the loop's i++ then moves past it.
          i = end;
          continue;
        }
      }
      // Invalid or unmatched groups still get full-width parentheses converted to ASCII.
      output.Append(current);
    }
    return output.ToString();
  }

  /// <summary>
  /// Builds Code 128 in a single forced code set with its own checksum, then repeats the one bar
  /// row 16 times.
  /// </summary>
  private static bool TryFixedCode128(string value, EncodedGraphicFormat format, out bool[,] modules)
  {
    modules = new bool[0, 0];
    var codeSetA = format is EncodedGraphicFormat.Code128A or EncodedGraphicFormat.Ean128A;
    var codeSetC = format is EncodedGraphicFormat.Code128C or EncodedGraphicFormat.Ean128C;
    var gs1 = format is >= EncodedGraphicFormat.Ean128A and <= EncodedGraphicFormat.Ean128C;
    // Set C takes only digits, set A anything up to '_' including control characters, and set B '
    // ' through DEL. Content is limited to 120 characters.
    if (value.Length == 0 || value.Length > 120 ||
      value.Any(character => codeSetC
        ? (character is < '0' or > '9')
        : codeSetA
          ? character > '_'
          : (character is < ' ' or > '\u007f')))
    {
      return false;
    }
    // Set C packs digit pairs, so odd-length input gets a leading zero: "123" becomes "0123",
    // coded as 1 and 23.
    if (codeSetC && value.Length % 2 != 0) { value = "0" + value; }
    // Start code 103, 104 or 105 selects set A, B or C. The GS1 variants follow it with 102
    // (FNC1).
    var codes = new List<int> { codeSetC ? 105 : codeSetA ? 103 : 104 };
    if (gs1)
    {
      codes.Add(102);
    }
    if (codeSetC)
    {
      for (var i = 0; i < value.Length; i += 2)
      {
        codes.Add((value[i] - '0') * 10 + value[i + 1] - '0');
      }
    }
    else
    {
      foreach (var character in value)
      {
        // Set A maps control characters 0–31 to 64–95 and subtracts 32 from the rest, e.g. 'A'
        // (65) becomes 33 and carriage return (13) becomes 77. Set B always subtracts 32.
        codes.Add(codeSetA && character < 32 ? character + 64 : character - 32);
      }
    }
    // This is a weighted mod-103 sum in which the start code weighs 1 and each later code its
    // position. For set C "12", codes [105, 12] give (105 + 12) % 103 = 14, followed by stop code
    // 106.
    var checksum = codes[0];
    for (var i = 1; i < codes.Count; i++) { checksum = (checksum + codes[i] * i) % 103; }
    codes.Add(checksum % 103);
    codes.Add(106);
    var row = new List<bool>();
    foreach (var code in codes)
    {
      // Each pattern char is a width digit. Even positions are bars and odd ones spaces, so each
      // digit d adds d modules of that colour.
      var pattern = Code128Encoder.GetPattern(code);
      for (var module = 0; module < pattern.Length; module++)
      {
        for (var width = 0; width < pattern[module] - '0'; width++)
        {
          row.Add(module % 2 == 0);
        }
      }
    }
    if (row.Count > 512)
    {
      return false;
    }
    modules = new bool[16, row.Count];
    for (var y = 0; y < 16; y++)
    {
      for (var x = 0; x < row.Count; x++) { modules[y, x] = row[x]; }
    }
    return true;
  }

  /// <summary>
  /// Parses "WIDTHxHEIGHT:payload" into a grid of 1 to 144 modules per side. The payload is either
  /// hex or decimal bytes, or a string of 0/1 digits.
  /// </summary>
  private static bool TryUserDefined(string value, out bool[,] modules)
  {
    modules = new bool[0, 0];
    var separator = value.IndexOf(':');
    var xIndex = value.IndexOf('x');
    // The first 'x' must come before the first ':' with at least one character between them, and
    // int.TryParse rejects non-numeric sizes.
    if (xIndex < 1 || separator <= xIndex + 1 ||
      !int.TryParse(value.AsSpan(0, xIndex), out var width) ||
      !int.TryParse(value.AsSpan(xIndex + 1, separator - xIndex - 1), out var height) ||
      width is < 1 or > 144 || height is < 1 or > 144)
    {
      return false;
    }

    var payload = value[(separator + 1)..];
    modules = new bool[height, width];
    // A "d:" prefix or any comma selects byte mode. A "b:" prefix is only stripped, so "b:" with
    // commas is still byte mode.
    var hexMode = payload.StartsWith("d:", StringComparison.OrdinalIgnoreCase) ||
      payload.Contains(',');
    if (payload.StartsWith("d:", StringComparison.OrdinalIgnoreCase) ||
      payload.StartsWith("b:", StringComparison.OrdinalIgnoreCase))
    {
      payload = payload[2..];
    }

    if (hexMode)
    {
      var tokens = payload.Split(',', StringSplitOptions.RemoveEmptyEntries |
        StringSplitOptions.TrimEntries);
      // Each row takes whole bytes, e.g. width 10 uses 2 bytes per row, and bits past the width
      // are ignored.
      var bytesPerRow = (width + 7) / 8;
      if (tokens.Length > height * bytesPerRow)
      {
        return false;
      }
      for (var i = 0; i < tokens.Length; i++)
      {
        var token = tokens[i];
        var hex = token.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
        // Tokens starting with 0x are hex and others decimal, and each must fit in a byte (0–255).
        if (!byte.TryParse(hex ? token.AsSpan(2) : token.AsSpan(),
          hex ? NumberStyles.HexNumber : NumberStyles.Integer,
          CultureInfo.InvariantCulture, out var data))
        {
          return false;
        }
        // Bytes fill the rows in order, with the most significant bit leftmost. "8x2:d:0xFF,0x01"
        // sets all of row 0 and only x = 7 in row 1.
        var row = i / bytesPerRow;
        var x = (i % bytesPerRow) * 8;
        for (var bit = 0; bit < 8 && x + bit < width; bit++)
        {
          modules[row, x + bit] = (data & (1 << 7 - bit)) != 0;
        }
      }
      return true;
    }

    // Bits fill the grid row by row, with whitespace ignored. Fewer bits than width × height leave
    // the rest light, while too many bits or none at all fail.
    var bits = 0;
    foreach (var c in payload)
    {
      if (char.IsWhiteSpace(c)) { continue; }
      if (c is not ('0' or '1') || bits >= width * height)
      {
        return false;
      }
      modules[bits / width, bits % width] = c == '1';
      bits++;
    }
    return bits != 0;
  }
}
