/*
 * Describes lens presets, normalizes lens/galvo serial numbers and groups presets into named sets.
 * A preset's processing field comes from an explicit value when one was set and from the legacy
 * integer field size otherwise. The calibration and physical field sizes are always read from the
 * attached package. Comparing the processing field with the physical field tells whether a preset
 * is a logical subset of a larger physical lens.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Window;

internal sealed class LensPreset
{
    private int _legacyFieldSizeMm;

    private double? _processingFieldMm;

    internal required string Id { get; init; } = string.Empty;
    internal required string Name { get; init; } = string.Empty;
    internal required string SerialNumber { get; init; } = string.Empty;

    internal double ProcessingFieldMm
    {
        // Returns the explicit processing field if one was initialized, else the legacy integer
        // widened to double, and 0 when neither was set; initializing only FieldSizeMm = 35 yields
        // 35.0 here.
        get => _processingFieldMm ?? _legacyFieldSizeMm;
        init => _processingFieldMm = value;
    }

    internal int FieldSizeMm
    {
        // Reads back through ProcessingFieldMm rather than the legacy backing field, so an
        // explicit processing field also decides what this property returns.
        get => Mm3dFieldSize.RequireLegacyInteger(ProcessingFieldMm);
        init => _legacyFieldSizeMm = value;
    }
    internal double? WorkingDistanceMm { get; init; }
    internal required Mm3dLensPackage Package { get; init; }

    // Always comes from Package.FieldSizeMm, not from FieldSizeMm or Name.
    internal int CalibrationFieldMm => Package.FieldSizeMm;

    internal double PhysicalFieldMm => Package.PhysicalFieldSizeMm;

    // True for logical presets such as 35 mm from a 40 mm physical UI.
    internal bool IsSubset => ProcessingFieldMm < PhysicalFieldMm;
}

internal static class LensSerialNumber
{
    /// <summary>
    /// Trims the input, strips a case-insensitive "SN:" prefix and trims again, so " sn: ab-12 "
    /// becomes "AB-12". Empty input returns an empty string, or throws when allowEmpty is false.
    /// Anything longer than 64 characters, or containing characters other than ASCII letters,
    /// digits, '-', '_' or '.', throws. The accepted value is uppercased.
    /// </summary>
    internal static string Normalize(string? value, bool allowEmpty = true)
    {
        var normalized = value?.Trim() ?? string.Empty;
        if (normalized.StartsWith("SN:", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[3..].Trim();
        }

        if (normalized.Length == 0)
        {
            if (allowEmpty)
            {
                return string.Empty;
            }

            throw new InvalidDataException("The lens/galvo serial number is required.");
        }

        if (normalized.Length > 64 || normalized.Any(character =>
                !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '_' or '.')))
        {
            throw new InvalidDataException("The lens/galvo serial number must contain at most 64 ASCII letters, digits, hyphens, underscores or periods.");
        }

        return normalized.ToUpperInvariant();
    }
}

internal sealed class LensPresetSet
{
    internal required string Name { get; init; } = string.Empty;
    internal required IReadOnlyList<LensPreset> Presets { get; init; } = [];
    internal required string ManifestPath { get; init; } = string.Empty;
    internal string? Configuration { get; init; }
}
