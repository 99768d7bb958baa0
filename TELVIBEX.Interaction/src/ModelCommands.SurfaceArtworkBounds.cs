/*
 * Finds a shape's axis-aligned XY bounds in world space. It transforms the corners of its 2D
 * display bounds through the body's transformation, and otherwise falls back to the surface
 * projection bounds.
 */
using System.Linq;
using System.Windows;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction;


public static partial class ModelCommands {
    private static bool TryGetSurfaceArtworkBounds(Shape shape, out (double XMin, double YMin, double XMax, double YMax) bounds) {
        if (shape is IDisplay2DProvider displayProvider) {
            DisplayBounds2D displayBounds = displayProvider.GetDisplayBounds();
            if (displayBounds.IsValid) {
                Trsf transformation = shape.Body?.GetTransformation() ?? Trsf.Identity;
                // All four corners are transformed because a rotation can move any corner to an
                // extreme, so transforming only the min and max corners would miss some.
                Pnt[] transformedCorners = new[] {
                    new Pnt(displayBounds.XMin, displayBounds.YMin, 0.0),
                    new Pnt(displayBounds.XMin, displayBounds.YMax, 0.0),
                    new Pnt(displayBounds.XMax, displayBounds.YMin, 0.0),
                    new Pnt(displayBounds.XMax, displayBounds.YMax, 0.0)
                }.Select(point => point.Transformed(transformation)).ToArray();

                bounds = (
                    transformedCorners.Min(point => point.X),
                    transformedCorners.Min(point => point.Y),
                    transformedCorners.Max(point => point.X),
                    transformedCorners.Max(point => point.Y));

                // Bounds are already assigned, so the out value holds numbers even when false is
                // returned.
                return transformedCorners.All(point => double.IsFinite(point.X) && double.IsFinite(point.Y));
            }
        }

        // Reached when the shape has no 2D display provider or its display bounds are invalid.
        return TryGetSurfaceProjectionBounds(shape, out bounds);
    }
}
