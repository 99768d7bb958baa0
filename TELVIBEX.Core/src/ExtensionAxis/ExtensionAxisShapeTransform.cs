using System;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.ExtensionAxis;

/// <summary>
/// Shape copies and placements for the extension-axis controllers and their previews.
/// </summary>
public static class ExtensionAxisShapeTransform
{
    public static TopoDS_Shape CloneShape(TopoDS_Shape shape)
    {
        using var copy = new BRepBuilderAPI_Copy(shape, true, false);
        return copy.Shape();
    }

    /// <summary>
    /// A turn about Z rotates about the origin. A turn about X or Y rolls the surface under the
    /// scanner instead, so it becomes a shift of the arc length (angle × π × diameter / 360) along
    /// Y or X. The X/Y offsets and the Z entries are added after the turn. A Trsf is rigid, so the
    /// projection angle and the cone tangent of the projection layout do not enter it.
    /// </summary>
    public static Trsf BuildTrsfFromMatrix(ExtensionAxisTransformMatrix matrix)
    {
        var trsf = new Trsf();
        double x = 0.0, y = 0.0;
        double z = matrix.ExtParams is { Length: > 0 } ? matrix.ExtParams[0] : 0.0;

        if ((matrix.Flags & ExtensionAxisTransformMatrix.RotationFlag) != 0)
        {
            double arc = matrix.ScaleOrAngle * Math.PI * matrix.Diameter / 360.0;
            switch (matrix.Axis)
            {
                case RotaryAxisOrientation.X:
                    y = arc;
                    break;
                case RotaryAxisOrientation.Y:
                    x = arc;
                    break;
                default:
                    trsf.SetRotation(new Ax1(Pnt.Origin, new Dir(0.0, 0.0, 1.0)), matrix.ScaleOrAngle * Math.PI / 180.0);
                    break;
            }
        }

        if ((matrix.Flags & (ExtensionAxisTransformMatrix.RotationFlag | ExtensionAxisTransformMatrix.TranslationFlag)) != 0)
        {
            x += matrix.BaseOffset;
            y += matrix.Transform0;
        }
        else
        {
            z += matrix.Transform0;
        }

        if (x != 0.0 || y != 0.0 || z != 0.0)
            trsf = new Trsf(new Vec(x, y, z)).Multiplied(trsf);
        return trsf;
    }

    /// <summary>
    /// Returns a transformed copy, or null when the matrix is the identity or the transform fails.
    /// </summary>
    public static TopoDS_Shape? ApplyTransformToShape(TopoDS_Shape shape, ExtensionAxisTransformMatrix matrix)
    {
        var trsf = BuildTrsfFromMatrix(matrix);
        if (trsf.Form == TrsfForm.Identity) return null;
        using var transform = new BRepBuilderAPI_Transform(shape, trsf, true);
        return transform.IsDone() ? transform.Shape() : null;
    }

    /// <summary>
    /// Moves a shape placed by ApplyTransformToShape back by the inverse of the same matrix.
    /// </summary>
    public static void RestoreTransformFromShape(TopoDS_Shape shape, ExtensionAxisTransformMatrix matrix)
    {
        var trsf = BuildTrsfFromMatrix(matrix);
        if (trsf.Form == TrsfForm.Identity) return;
        using var back = new TopLoc_Location(trsf.Inverted());
        shape.Move(back);
    }

    /// <summary>
    /// The shape's own extent (no gap); all zero for an empty shape.
    /// </summary>
    public static (double XMin, double YMin, double ZMin, double XMax, double YMax, double ZMax) ComputeBoundingBox(
        TopoDS_Shape shape)
    {
        using var box = new Bnd_Box();
        BRepBndLib.AddOptimal(shape, box, false, false);
        if (box.IsVoid()) return default;
        box.SetGap(0.0);
        return box.MinMax();
    }

    /// <summary>
    /// Places a cylinder built along +Z from the origin: its axis is turned onto the rotary axis
    /// (X, Y, or left on Z for a vertical axis) and its base moved to (centerX, centerY, 0).
    /// </summary>
    public static Trsf BuildCylinderPlacement(RotaryAxisOrientation orientation, double centerX, double centerY)
    {
        var turn = new Trsf();
        if (orientation == RotaryAxisOrientation.X)
            turn.SetRotation(new Ax1(Pnt.Origin, new Dir(0.0, 1.0, 0.0)), Math.PI / 2.0);
        else if (orientation == RotaryAxisOrientation.Y)
            turn.SetRotation(new Ax1(Pnt.Origin, new Dir(1.0, 0.0, 0.0)), -Math.PI / 2.0);
        return new Trsf(new Vec(centerX, centerY, 0.0)).Multiplied(turn);
    }
}
