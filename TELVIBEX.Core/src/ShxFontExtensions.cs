/*
 * Looks up SHX glyphs for a character by its GBK byte code and returns either the glyph's segments
 * or its width. Both methods build the same key: a single byte is used directly, and two bytes are
 * joined with the first byte high.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using IxMilia.Shx;
using TELVIBEX.Core.Shapes;

public static class ShxFontExtensions
{
    public static IEnumerable<IEnumerable<ShxGeoSegment>> GetGlyphGeometries(
       this ShxFont font,
       char ch)
    {
        byte[]? bytes = System.Text.Encoding.GetEncoding("GBK").GetBytes(ch.ToString());
        if (bytes.Length == 0) return Array.Empty<IEnumerable<ShxGeoSegment>>();

        // Example: bytes 0xB0, 0xA1 become the key 0xB0A1.
        ushort key = bytes.Length switch
        {
            1 => bytes[0],
            2 => (ushort)((bytes[0] << 8) | bytes[1]),
            _ => 0
        };

        if (font.Glyphs.TryGetValue(key, out ShxGlyph? glyph))
        {
            // Each glyph path is converted lazily through ToGeometries.
            return glyph.Paths.Select(p => p.ToGeometries());
        }

        return Array.Empty<IEnumerable<ShxGeoSegment>>();
    }

    public static float GetCharacterWidth(this ShxFont font, char ch)
    {
        byte[]? bytes = System.Text.Encoding.GetEncoding("GBK").GetBytes(ch.ToString());
        if (bytes.Length == 0) return 1f;

        ushort key = bytes.Length switch
        {
            1 => bytes[0],
            2 => (ushort)((bytes[0] << 8) | bytes[1]),
            _ => 0
        };

        if (font.Glyphs.TryGetValue(key, out ShxGlyph? glyph))
            return (float)Math.Max(glyph.Width, 1d);

        return 1f;
    }

    public static float Height => 1;
}
