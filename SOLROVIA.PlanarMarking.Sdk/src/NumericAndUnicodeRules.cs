/*
 * Checks numbers and strings before they become workspace values. NumericRules rejects non-finite
 * doubles and applies coordinate and inclusive range limits. UnicodeRules returns the NFC-composed
 * string after checking each scalar's category and counting scalars against a quota. Normalize
 * adds a non-empty requirement on top of NormalizeOptional.
 */
using System.Buffers;
using System.Globalization;
using System.Text;

namespace SOLROVIA.PlanarMarking.Sdk;

internal static class NumericRules
{
    internal static void RequireFinite(double value, string name)
    {
        if (!double.IsFinite(value))
            throw new ArgumentOutOfRangeException(name, "The value must be finite.");
    }

    internal static void RequireCoordinate(double value, string name)
    {
        RequireFinite(value, name);
        // RequireFinite runs first because Math.Abs of NaN compared with the bound is false, so
        // NaN would otherwise pass.
        if (Math.Abs(value) > 1_000_000d)
            throw new ArgumentOutOfRangeException(name, "The coordinate is outside the workspace domain.");
    }

    internal static void RequireRange(double value, double minimum, double maximum, string name)
    {
        RequireFinite(value, name);
        // Both bounds are inclusive.
        if (value < minimum || value > maximum) throw new ArgumentOutOfRangeException(name);
    }
}

internal static class UnicodeRules
{
    internal static string Normalize(string value, int maximumScalars, bool allowLineBreaks, string name)
    {
        var result = NormalizeOptional(value, maximumScalars, allowLineBreaks, name);
        if (result.Length == 0) throw new ArgumentException("The value must not be empty.", name);
        return result;
    }

    internal static string NormalizeOptional(string value, int maximumScalars, bool allowLineBreaks, string name)
    {
        ArgumentNullException.ThrowIfNull(value, name);
        // Reject unbounded UTF-16 input before normalization.
        if (value.Length > checked(maximumScalars * 4))
            throw new ArgumentException("The value exceeds its input quota.", name);

        // The quota and category checks run on the composed form, which is also what is returned;
        // with a quota of 128, raw input up to 512 UTF-16 units reaches this point.
        var normalized = value.Normalize(NormalizationForm.FormC);
        var span = normalized.AsSpan();
        var count = 0; while (!span.IsEmpty)
        {
            // An unpaired or truncated surrogate ends decoding with a status other than Done, so
            // malformed UTF-16 is rejected.
            if (Rune.DecodeFromUtf16(span, out var rune, out var consumed) != OperationStatus.Done)
                throw new ArgumentException("The value contains invalid Unicode.", name);
            var category = Rune.GetUnicodeCategory(rune);
            // When line breaks are allowed, tab, line feed and carriage return skip the check;
            // otherwise they are Control and rejected, as are format, surrogate, private-use and
            // unassigned scalars.
            if (allowLineBreaks && rune.Value is 9 or 10 or 13) { }
            else if (category is >= UnicodeCategory.Control and <= UnicodeCategory.Surrogate or UnicodeCategory.Format or UnicodeCategory.PrivateUse or UnicodeCategory.OtherNotAssigned)
                throw new ArgumentException("The value contains a disallowed Unicode scalar.", name);
            count++;
            // Scalars are counted, not UTF-16 units, so a supplementary character counts once
            // although it consumes two units.
            if (count > maximumScalars) throw new ArgumentException("The value exceeds its scalar quota.", name);
            span = span[consumed..];
        }
        return normalized;
    }
}
