/*
 * Classifies shapes: projected means a valid, error-free engravable 2D shape with 3D engraving on
 * a cylinder or slope model, and transform targets add Text and Polygon.
 */
using TELVIBEX.Core.Shapes;

namespace TELVIBEX.Interaction.Visual;

internal static class ThreeDProjectedArtwork
{
    internal static bool IsProjected(Shape? shape) =>
        shape is Shape2D &&
        shape.IsValid &&
        !shape.HasErrors &&
        shape is IEngravable engravable &&
        engravable.Engraving is { Enable3D: true, Model3D: CylinderModel or SlopeModel };

    internal static bool IsTransformTarget(Shape? shape) =>
        shape is Text or Polygon ||
        IsProjected(shape);
}
