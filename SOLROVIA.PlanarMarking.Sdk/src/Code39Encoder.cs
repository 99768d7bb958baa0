namespace SOLROVIA.PlanarMarking.Sdk;

/// <summary>
/// Deterministic Code 39 patterns for the app-payload render preview.
/// </summary>
internal static class Code39Encoder
{
  /// <summary>
  /// A character's index in this string is its modulo 43 check value. '*' is absent, so the content
  /// can never contain it.
  /// </summary>
  private const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";

  // Nine elements per character, starting with a bar and alternating bar/space.
  // A set bit marks a wide element (2 modules), a clear bit a narrow one (1 module).
  // One entry per alphabet character.
  private static readonly int[] Patterns =
  [
    0b000110100, 0b100100001, 0b001100001, 0b101100000, 0b000110001,
    0b100110000, 0b001110000, 0b000100101, 0b100100100, 0b001100100,
    0b100001001, 0b001001001, 0b101001000, 0b000011001, 0b100011000,
    0b001011000, 0b000001101, 0b100001100, 0b001001100, 0b000011100,
    0b100000011, 0b001000011, 0b101000010, 0b000010011, 0b100010010,
    0b001010010, 0b000000111, 0b100000110, 0b001000110, 0b000010110,
    0b110000001, 0b011000001, 0b111000000, 0b010010001, 0b110010000,
    0b011010000, 0b010000101, 0b110000100, 0b011000100, 0b010101000,
    0b010100010, 0b010001010, 0b000101010,
  ];

  // Start/stop character '*'.
  private const int StartStopPattern = 0b010010100;

  /// <summary>
  /// Builds a 16-row Code 39 module grid framed by start/stop characters.
  /// Returns false if the content is empty, holds a character outside the
  /// alphabet, or exceeds 512 modules.
  /// </summary>
  internal static bool TryEncode(string value, bool includeModulo43, out bool[,] modules)
  {
    modules = new bool[0, 0];
    if (string.IsNullOrEmpty(value)) { return false; }

    var indices = new List<int>(value.Length + 1);
    var sum = 0;
    foreach (var character in value)
    {
      var index = Alphabet.IndexOf(character, StringComparison.Ordinal);
      if (index < 0) { return false; }
      indices.Add(Patterns[index]);
      sum = checked(sum + index);
    }
    if (includeModulo43) { indices.Add(Patterns[sum % 43]); }
    // Each character is 12 modules plus a 1-module gap. The last gap is dropped. A single
    // character gives (1 + 2) × 13 − 1 = 38.
    var totalBars = checked((indices.Count + 2) * 13 - 1);
    if (totalBars > 512) { return false; }

    modules = new bool[16, totalBars];
    var cursor = 0;
    // Draw '*' start.
    DrawPattern(modules, StartStopPattern, ref cursor);
    // Inter-char spacing.
    cursor += 1;
    // Content.
    foreach (var pattern in indices)
    {
      DrawPattern(modules, pattern, ref cursor);
      cursor += 1;
    }
    // Draw '*' stop.
    DrawPattern(modules, StartStopPattern, ref cursor);
    // This holds only if every pattern has exactly three wide elements.
    return cursor == totalBars;
  }

  /// <summary>
  /// Appends the modulo 43 Code 39 check character to the content.
  /// </summary>
  internal static string WithChecksum(string value)
  {
    var sum = 0;
    foreach (var character in value)
    {
      var index = Alphabet.IndexOf(character, StringComparison.Ordinal);
      if (index < 0)
      {
        throw new ArgumentException("The Code 39 content is invalid.", nameof(value));
      }
      sum = checked(sum + index);
    }
    // "ABC" sums to 10 + 11 + 12 = 33, which appends 'X'.
    return value + Alphabet[sum % 43];
  }

  private static void DrawPattern(bool[,] modules, int pattern, ref int cursor)
  {
    for (var bit = 0; bit < 9; bit++)
    {
      // The most significant bit is the first element. Spaces only advance the cursor, because the
      // grid starts clear.
      var width = (pattern & (1 << 8 - bit)) != 0 ? 2 : 1;
      var black = (bit & 1) == 0;
      for (var i = 0; i < width; i++)
      {
        if (black)
        {
          for (var y = 0; y < modules.GetLength(0); y++) { modules[y, cursor] = true; }
        }
        cursor++;
      }
    }
  }
}
