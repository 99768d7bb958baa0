/*
 * Carries a rectangle's four corner radii and linked flag, converting them into corner defaults.
 */
namespace TELVIBEX.Core.Shapes;

internal readonly record struct RectangleCorners(
    bool Linked,
    double BottomLeft,
    double BottomRight,
    double TopRight,
    double TopLeft)
{
    internal RectangleCornerDefaults ToDefaults()
    {
        // Radius indices follow corner order: 0 bottom-left, 1 bottom-right, 2 top-right, 3
        // top-left.
        return new()
        {
            UnifiedCornerRadius = Linked,
            CornerRadius0 = BottomLeft,
            CornerRadius1 = BottomRight,
            CornerRadius2 = TopRight,
            CornerRadius3 = TopLeft
        };
    }
}
