/*
 * Checks field sizes and maps them to the legacy integer profile field. A value is valid when it
 * is finite and positive, and it has an integer slot only when it is a whole number from 1 to
 * 10,000. RequireLegacyInteger throws when there is no slot, and LegacyIntegerOrZero returns 0.
 */
using System;

namespace TELVIBEX.Core.Laser.Calibration;

/// <summary>
/// Distinguishes the x86 calibration profile's legacy integer field from optical lattice extents.
/// </summary>
public static class Mm3dFieldSize
{
    public static bool IsValid(double value) => double.IsFinite(value) && value > 0.0;

    public static bool TryGetLegacyInteger(double value, out int field)
    {
        field = 0;
        // For example, 110.0 gives 110, while 110.5 or 20000 returns false with field left at 0.
        if (!IsValid(value) || value < 1.0 || value > 10_000.0 || value != Math.Truncate(value))
            return false;
        field = (int)value;
        return true;
    }

    public static int RequireLegacyInteger(double value)
    {
        if (!TryGetLegacyInteger(value, out int field))
            throw new InvalidOperationException("This physical field has no legacy integer profile slot. Use its exact optical binding.");
        return field;
    }

    public static int LegacyIntegerOrZero(double value) =>
        TryGetLegacyInteger(value, out int field) ? field : 0;
}
