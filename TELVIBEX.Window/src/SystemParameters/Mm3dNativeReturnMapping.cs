using TELVIBEX.Core.Laser.Calibration;

namespace TELVIBEX.Window.SystemParameters;

/// <summary>
/// Maps the configured native home (millimetres, Z as a height) to the point a native trial returns
/// to: X and Y go through the focus table row at that height (sign-specific scale widened by the Z
/// factors, then offset) and the lens affine step; Z becomes the focus S the table gives there.
/// Without a table the point stays planar and Z is the fixed focus S passed in.
/// </summary>
internal static class Mm3dNativeReturnMapping
{
    internal static (double X, double Y, double Z) Map(
        double xMm, double yMm, double zMm, Mm3dStfV3Table? table, double xzFactor, double yzFactor,
        double fixedFocusS, Mm3dLensAffineTransform? affine)
    {
        double x = xMm, y = yMm, s = fixedFocusS;
        if (table is not null)
        {
            var row = Mm3dHeightCalibrationSession.InterpolateOriginal(table, zMm);
            x = xMm * (xMm >= 0 ? row.ScaleXPositive : row.ScaleXNegative) * (1 + xzFactor * zMm) + row.OffsetX;
            y = yMm * (yMm >= 0 ? row.ScaleYPositive : row.ScaleYNegative) * (1 + yzFactor * zMm) + row.OffsetY;
            s = row.FocusS;
        }
        if (affine is not null) (x, y) = affine.MapPointMm(x, y);
        return (x, y, s);
    }
}
