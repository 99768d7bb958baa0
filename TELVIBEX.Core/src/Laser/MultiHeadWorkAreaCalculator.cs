/*
 * Computes the axis-aligned world bounding box that covers the field of every enabled head. Each
 * field rectangle's four corners are transformed by the head's axis swap, mirroring, rotation and
 * centre offset, and the extremes of those corners are accumulated. When the layout, the field
 * size or any enabled head's placement is unusable, it returns null rather than a partial box.
 */
namespace TELVIBEX.Core.Laser;

public static class MultiHeadWorkAreaCalculator
{
    public static MultiHeadWorkArea? Get(MultiHeadLayout layout)
    {
        if (layout == null ||
            !double.IsFinite(layout.FieldWidthMm) ||
            !double.IsFinite(layout.FieldHeightMm) ||
            layout.FieldWidthMm <= 0 || layout.FieldHeightMm <= 0)
            return null;
        // Null entries and disabled heads are skipped. If none remain there is no area, so the
        // method returns null.
        var heads = (layout.Heads ?? new()).Where(h => h?.Enabled == true)
                                           .ToArray();
        if (heads.Length == 0) return null;

        double minX = double.PositiveInfinity;
        double minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity;
        double maxY = double.NegativeInfinity;

        foreach (var head in heads)
        {
            if (!double.IsFinite(head.CenterXMm) ||
                !double.IsFinite(head.CenterYMm) ||
                !double.IsFinite(head.RotationDeg))
                return null;

            // Worked example: a 100 by 50 field rotated 90° about centre (0,0) has local corners
            // x=±50, y=±25. With cos≈0 and sin=1 these map to worldX=-y and worldY=x, so the
            // bounds are x in [-25,25] and y in [-50,50].
            double angle = head.RotationDeg * Math.PI / 180.0;
            double ca = Math.Cos(angle);
            double sa = Math.Sin(angle);

            foreach (double xLocal in new[]
            {
                -layout.FieldWidthMm / 2,
                layout.FieldWidthMm / 2
            })
            foreach (double yLocal in new[]
            {
                -layout.FieldHeightMm / 2,
                layout.FieldHeightMm / 2
            })
            {
                double x = xLocal;
                double y = yLocal;
                // SwapXY applies before mirroring.
                if (head.SwapXY) (x, y) = (y, x);
                if (head.MirrorX) x = -x;
                if (head.MirrorY) y = -y;

                double worldX = head.CenterXMm + ca * x - sa * y;
                double worldY = head.CenterYMm + sa * x + ca * y;
                minX = Math.Min(minX, worldX);
                maxX = Math.Max(maxX, worldX);
                minY = Math.Min(minY, worldY);
                maxY = Math.Max(maxY, worldY);
            }
        }
        return new MultiHeadWorkArea(minX, minY, maxX, maxY);
    }
}
