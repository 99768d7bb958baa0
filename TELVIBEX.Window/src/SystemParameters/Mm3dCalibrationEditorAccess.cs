using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Window.SystemParameters;

internal static class Mm3dCalibrationEditorAccess
{
    /// <summary>
    /// True when the span differs from the field by more than 1e-9, or when a metadata line reads
    /// "[SETTING] SOLROVIACoordinateSpanMm = …". The match ignores case and trims the key, but the tag
    /// must open the line.
    /// </summary>
    internal static bool HasExplicitCoordinateSpan(Mm3dLensConfig? lens)
    {
        return lens != null && (Math.Abs(lens.CoordinateSpanMm - lens.FieldMm) > 1e-9 ||
                                lens.MetadataLines.Any(line =>
                                {
                                    var close = line.IndexOf(']');
                                    var equals = line.IndexOf('=');
                                    return close >= 0 && equals > close &&
                                           line[..(close + 1)].Equals("[SETTING]", StringComparison.OrdinalIgnoreCase) &&
                                           line[(close + 1)..equals].Trim().Equals("SOLROVIACoordinateSpanMm", StringComparison.OrdinalIgnoreCase);
                                }));
    }
}
