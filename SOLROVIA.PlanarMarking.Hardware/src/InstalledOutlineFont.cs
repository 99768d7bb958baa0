/*
 * Looks up an installed outline font file for a requested family name in the WPF system font list
 * and returns its full path with its glyph typeface, or null. It first searches for a family whose
 * source or any localized family name matches, ignoring case, and tries only that family's faces.
 * If no family matches, it scans every family and accepts a face whose Win32 family name matches.
 * familyFound tells the caller that a matching family or face was seen even when no usable file
 * was returned.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace SOLROVIA.PlanarMarking.Hardware;

internal static class InstalledOutlineFontResolver
{
    internal static InstalledOutlineFont? Resolve(string requestedName, out bool familyFound)
    {
        familyFound = false;
        ICollection<FontFamily> families = Fonts.SystemFontFamilies;
        FontFamily? exact = families.FirstOrDefault(candidate => Same(candidate.Source, requestedName) ||
         candidate.FamilyNames.Values.Any(name => Same(name, requestedName)));
        if (exact is not null)
        {
            familyFound = true;
            // When an exact family matches but none of its faces yields a usable file, the result
            // is null and the broader scan is not tried.
            return FindFace(exact, requestedName, false, ref familyFound);
        }
        foreach (FontFamily family in families)
        {
            InstalledOutlineFont? resolved = FindFace(family, requestedName, true, ref familyFound);
            if (resolved is not null) return resolved;
        }
        return null;
    }

    private static InstalledOutlineFont? FindFace(FontFamily family, string requestedName,
    bool requireWindowsFamilyMatch, ref bool familyFound)
    {
        // Faces with normal style come first, then normal weight, then normal stretch, so a
        // Regular face is picked before Bold or Italic. For example, Bold sorts ahead of Italic,
        // because style is compared before weight.
        foreach (Typeface typeface in family.GetTypefaces()
         .OrderBy(value => value.Style == FontStyles.Normal ? 0 : 1)
         .ThenBy(value => value.Weight == FontWeights.Normal ? 0 : 1)
         .ThenBy(value => value.Stretch == FontStretches.Normal ? 0 : 1))
        {
            try
            {
                if (!typeface.TryGetGlyphTypeface(out GlyphTypeface? glyphs)) continue;
                if (requireWindowsFamilyMatch && !glyphs.Win32FamilyNames.Values.Any(
                 name => Same(name, requestedName))) continue;
                // This is set before the path and extension checks, so a face that matches by name
                // but has a missing file or an unsupported format still reports the family as
                // found.
                familyFound = true;
                string path = glyphs.FontUri.LocalPath;
                string extension = Path.GetExtension(path);
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) continue;
                if (!extension.Equals(".ttf", StringComparison.OrdinalIgnoreCase) &&
                 !extension.Equals(".otf", StringComparison.OrdinalIgnoreCase) &&
                 !extension.Equals(".ttc", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                return new InstalledOutlineFont(Path.GetFullPath(path), glyphs);
            }
            catch (Exception exception) when (exception is ArgumentException or IOException
             or NotSupportedException or FormatException)
            {
                continue;
            }
        }
        return null;
    }

    private static bool Same(string left, string right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
}
internal sealed record InstalledOutlineFont(string FilePath, GlyphTypeface GlyphTypeface);
