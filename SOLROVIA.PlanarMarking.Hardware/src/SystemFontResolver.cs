/*
 * Resolves a font family name to an installed font file and its glyph typeface, caching each
 * success by its trimmed, case-insensitive name. Coded compilation errors pass through unchanged,
 * while any other exception is wrapped as FONT_RESOLUTION_FAILED.
 */
using System;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Media;

namespace SOLROVIA.PlanarMarking.Hardware;

internal sealed class SystemFontResolver
{
    /// <summary>
    /// Keys ignore case, so "Arial" and "arial" share one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, ResolvedFont> _cache =
        new(StringComparer.OrdinalIgnoreCase);

    internal ResolvedFont Resolve(string familyName, string? entityId)
    {
        if (string.IsNullOrWhiteSpace(familyName))
            throw Failure("FONT_REQUIRED", "A font family is required.", entityId);

        try
        {
            // A throwing factory stores nothing, so a missing font is searched again on the next
            // call; concurrent first lookups may run the factory twice but keep one result.
            return _cache.GetOrAdd(
                familyName.Trim(),
                ResolveUncached);
        }
        catch (PlanarCompilationException)
        {
            // Rethrowing keeps the specific failure code instead of wrapping it.
            throw;
        }
        catch (Exception ex)
        {
            throw new PlanarCompilationException("FONT_RESOLUTION_FAILED",
                $"Font family '{familyName}' could not be resolved to an installed font file.",
                entityId, null, ex);
        }
    }

    private static ResolvedFont ResolveUncached(string requestedName)
    {
        var installed = InstalledOutlineFontResolver.Resolve(
            requestedName,
            out var familyExists);
        if (installed is not null)
            return new ResolvedFont(installed.FilePath, installed.GlyphTypeface);

        // familyExists tells an uninstalled family apart from one with no readable file.
        if (!familyExists)
            throw Failure("FONT_NOT_FOUND", $"Font family '{requestedName}' is not installed.");

        throw Failure(
            "FONT_FILE_NOT_FOUND",
            $"Font family '{requestedName}' has no readable TTF, OTF, or TTC file.");
    }

    private static PlanarCompilationException Failure(
        string code,
        string message,
        string? entityId = null) =>
        new(code, message, entityId, null, null);
}

internal sealed record ResolvedFont(
    string FilePath,
    GlyphTypeface GlyphTypeface);
