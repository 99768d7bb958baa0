using System;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Helper;

namespace TELVIBEX.Core.Rotary;

/// <summary>
/// Shared 3D helpers for rotary mode: primitives, binary BRep serialization, axis normalization.
/// </summary>
public static class RotaryShapeHelper
{
    /// <summary>Make a cylinder along the X axis.</summary>
    public static TopoDS_Shape MakeCylinderShape(double radius, double length)
    {
        // Zero or negative sizes are raised to 0.001 so the primitive still builds.
        radius = Math.Max(radius, 0.001);
        length = Math.Max(length, 0.001);
        var cyl = new BRepPrimAPI_MakeCylinder(radius, length).Solid();
        var trsf = new Trsf();
        // Open CASCADE builds the cylinder along +Z from the origin. Rotating +90° about Y maps +Z
        // onto +X, so it spans X from 0 to length.
        trsf.SetRotation(
            new Ax1(Pnt.Origin, Dir.DY),
            Math.PI / 2);
        // Only sets a Location; BakeTransform can later flatten it into the geometry.
        return cyl.Moved(new TopLoc_Location(trsf));
    }

    public static TopoDS_Shape MakeConeShape(double radius, double length)
    {
        radius = Math.Max(radius, 0.001);
        length = Math.Max(length, 0.001);
        var cone = new BRepPrimAPI_MakeCone(
            radius,
            Math.Max(radius * 0.01, 0.001),
            length).Solid();
        var trsf = new Trsf();
        trsf.SetRotation(
            new Ax1(Pnt.Origin, Dir.DY),
            Math.PI / 2);
        return cone.Moved(new TopLoc_Location(trsf));
    }

    public static TopoDS_Shape MakeSphereShape(double radius)
    {
        radius = Math.Max(radius, 0.001);
        var sphere = new BRepPrimAPI_MakeSphere(radius).Solid();
        var trsf = new Trsf();
        // Shifted by one radius so the sphere spans X from 0 to 2r, starting at X=0 like the
        // cylinder and cone.
        trsf.SetTranslation(new Vec(radius, 0.0, 0.0));
        return sphere.Moved(new TopLoc_Location(trsf));
    }

    public static byte[]? ShapeToBytes(TopoDS_Shape? shape)
    {
        if (shape == null)
            return null;
        // Binary BRep encoding without triangulation.
        return BRepExchange.WriteBinary(shape, false);
    }

    public static TopoDS_Shape? BytesToShape(byte[]? data)
    {
        // Null or empty data yields null without calling the reader.
        if (data is not { Length: > 0 })
            return null;
        return BRepExchange.ReadBinary(data);
    }

    /// <summary>
    /// Flatten a shape's accumulated placement transforms (Location) into the geometry,
    /// so later operations get the real, placed coordinates.
    /// </summary>
    public static TopoDS_Shape? BakeTransform(TopoDS_Shape? shape)
    {
        if (shape == null)
            return null;

        // Serialize the placed shape to binary BRep, then read it back.
        // Returns shape unchanged on I/O error so NormalizeToXAxis can still
        // try to place-shift it.
        var data = BRepExchange.WriteBinary(shape, false);
        // Empty output or a failed read returns the input shape with its Location intact.
        if (data is not { Length: > 0 })
            return shape;
        return BRepExchange.ReadBinary(data) ?? shape;
    }

    /// <summary>
    /// Normalizes the original shape so its bounding box is positioned
    /// at the origin (0,0,0) and its main rotation axis is aligned to the
    /// user's chosen workspace axis (targetAxis).
    /// </summary>
    /// <param name="shape">The shape to normalize.</param>
    /// <param name="sourceAxis">The rotation axis of the shape as recognized by the user/backend.</param>
    /// <param name="targetAxis">The rotation axis to align to (usually ImportAxisType.X).</param>
    public static TopoDS_Shape? NormalizeToAxis(TopoDS_Shape? shape, ImportAxisType sourceAxis, ImportAxisType targetAxis)
    {
        if (shape is null) return null;

        try
        {
            // 0. Determine whether the shape is mesh-only (STL/triangulation).
            bool isMeshShape = IsMeshOnly(shape);

            // Only bake shapes that have real geometry (B-Rep faces with effective geometry).
            // Pure triangulated meshes do not survive BRepExchange binary round-trips:
            // the C++ helper may return a shape with 0 faces, losing the Location transform.
            if (!isMeshShape)
                shape = BakeTransform(shape);

            // 1. Rotate shape from its source rotation axis onto X, then from X onto the target axis.
            if (sourceAxis != ImportAxisType.X)
            {
                var trsfToX = new Trsf();
                switch (sourceAxis)
                {
                    case ImportAxisType.Y:
                        // -90° about Z maps +Y onto +X; +90° about Y maps +Z onto +X.
                        trsfToX.SetRotation(new Ax1(Pnt.Origin, Dir.DZ), -Math.PI / 2);
                        break;
                    case ImportAxisType.Z:
                        trsfToX.SetRotation(new Ax1(Pnt.Origin, Dir.DY), Math.PI / 2);
                        break;
                }
                shape = ApplyTransform(shape, trsfToX, isMeshShape);
            }

            if (targetAxis != ImportAxisType.X)
            {
                var trsfToTarget = new Trsf();
                switch (targetAxis)
                {
                    case ImportAxisType.Y:
                        // +90° about Z maps +X onto +Y; -90° about Y maps +X onto +Z. Any other
                        // enum value leaves an identity transform.
                        trsfToTarget.SetRotation(new Ax1(Pnt.Origin, Dir.DZ), Math.PI / 2);
                        break;
                    case ImportAxisType.Z:
                        trsfToTarget.SetRotation(new Ax1(Pnt.Origin, Dir.DY), -Math.PI / 2);
                        break;
                }
                shape = ApplyTransform(shape, trsfToTarget, isMeshShape);
            }

            // 2. Compute bounding box of the shape (now aligned with target rotation axis)
            var box = new Bnd_Box();
            TELVIBEX.Occt.BRepBndLib.Add(shape, box);
            // An empty box returns the rotated shape without translation.
            if (box.IsVoid())
                return shape;

            double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
            box.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);

            // 3. Adjust positions based on the target axis: start at 0 along the
            // rotation axis, center across the other two axes.
            double translateX = 0, translateY = 0, translateZ = 0;

            switch (targetAxis)
            {
                case ImportAxisType.X:
                    // Rotates along X. Center along Y and Z, start along X at 0.
                    translateX = -xMin;
                    // Example: X from 5 to 25 and Y from -4 to 8 give a shift of -5 in X and -2 in
                    // Y.
                    translateY = -(yMin + yMax) / 2.0;
                    translateZ = -(zMin + zMax) / 2.0;
                    break;
                case ImportAxisType.Y:
                    // Rotates along Y. Center along X and Z, start along Y at 0.
                    translateX = -(xMin + xMax) / 2.0;
                    translateY = -yMin;
                    translateZ = -(zMin + zMax) / 2.0;
                    break;
                case ImportAxisType.Z:
                    // Rotates along Z. Center along X and Y, start along Z at 0.
                    translateX = -(xMin + xMax) / 2.0;
                    translateY = -(yMin + yMax) / 2.0;
                    translateZ = -zMin;
                    break;
            }

            // Shifts under 1e-6 on every axis are skipped.
            if (Math.Abs(translateX) > 1e-6 || Math.Abs(translateY) > 1e-6 || Math.Abs(translateZ) > 1e-6)
            {
                var trsfTranslate = new Trsf();
                trsfTranslate.SetTranslation(new Vec(translateX, translateY, translateZ));
                shape = ApplyTransform(shape, trsfTranslate, isMeshShape);
            }

            return shape;
        }
        catch (Exception)
        {
            // Returns the shape as transformed up to the failing step.
            return shape;
        }
    }

    /// <summary>
    /// Normalizes the shape onto the X axis.
    /// </summary>
    public static TopoDS_Shape? NormalizeToXAxis(TopoDS_Shape? shape, ImportAxisType originalAxis)
    {
        return NormalizeToAxis(shape, originalAxis, ImportAxisType.X);
    }

    /// <summary>
    /// Determines if the shape is purely a triangulated mesh (no B-Rep geometry).
    /// This is critical for STL files, since applying transforms via BRepBuilderAPI_Transform
    /// on pure mesh shapes silently fails and returns the original unrotated shape.
    /// </summary>
    public static bool IsMeshOnly(TopoDS_Shape shape)
    {
        if (shape is null) return false;
        
        // Check if shape contains any solids
        var solidExp = new TELVIBEX.Occt.TopExp_Explorer(shape, TELVIBEX.Occt.TopAbs_ShapeEnum.SOLID);
        if (solidExp.More())
            return false; // Has solids, so it has B-Rep geometry
            
        // Check every face to see if it has a valid geometry surface
        foreach (var face in shape.Faces(true))
        {
            try
            {
                var surf = new TELVIBEX.Occt.BRepAdaptor_Surface(face);
                var type = surf.GetSurfaceType();
                // Only these analytic types count as B-Rep. A face-only shape with other surface
                // types, such as B-splines, is treated as a mesh.
                if (type == TELVIBEX.Occt.GeomAbs_SurfaceType.Plane ||
                    type == TELVIBEX.Occt.GeomAbs_SurfaceType.Cylinder ||
                    type == TELVIBEX.Occt.GeomAbs_SurfaceType.Cone ||
                    type == TELVIBEX.Occt.GeomAbs_SurfaceType.Sphere ||
                    type == TELVIBEX.Occt.GeomAbs_SurfaceType.Torus)
                {
                    return false; // Has B-Rep geometry surfaces
                }
            }
            catch
            {
                // Adaptor failed, treat as mesh-only
            }
        }
        // Also true for a shape with neither solids nor faces.
        return true;
    }

    /// <summary>
    /// Safely applies a rigid-body transformation to a shape.
    /// For pure mesh shapes (STL), adjusts the Location directly to preserve triangulation.
    /// For B-Rep shapes, uses standard BRepBuilderAPI_Transform.
    /// </summary>
    public static TopoDS_Shape? ApplyTransform(TopoDS_Shape shape, TELVIBEX.Occt.Trsf trsf, bool isMesh)
    {
        if (isMesh)
        {
            // Directly move the location to keep the 0-volume mesh triangles intact!
            return shape.Moved(new TELVIBEX.Occt.TopLoc_Location(trsf));
        }
        else
        {
            // Rebuild the B-Rep topology using transform operation
            var transformer = new TELVIBEX.Occt.BRepBuilderAPI_Transform(shape, trsf, true);
            // On failure the untransformed input comes back, so callers cannot tell a failure from
            // success.
            if (!transformer.IsDone())
                return shape;
            return transformer.Shape();
        }
    }

    /// <summary>
    /// Detects the longest axis of a shape's bounding box.
    /// </summary>
    public static ImportAxisType DetectLongestAxis(TopoDS_Shape shape)
    {
        if (shape is null)
            return ImportAxisType.X;

        var box = new Bnd_Box();
        TELVIBEX.Occt.BRepBndLib.Add(shape, box);
        if (box.IsVoid())
            return ImportAxisType.X;

        double xMin = 0, yMin = 0, zMin = 0, xMax = 0, yMax = 0, zMax = 0;
        box.Get(ref xMin, ref yMin, ref zMin, ref xMax, ref yMax, ref zMax);

        double dx = xMax - xMin;
        double dy = yMax - yMin;
        double dz = zMax - zMin;

        // Ties go to X, then Y; a cube yields X.
        if (dx >= dy && dx >= dz) return ImportAxisType.X;
        if (dy >= dx && dy >= dz) return ImportAxisType.Y;
        return ImportAxisType.Z;
    }

    /// <summary>
    /// Checks if the shape contains cylindrical surfaces, indicating a surface of revolution.
    /// </summary>
    public static bool ContainsCylindricalSurface(TopoDS_Shape shape)
    {
        if (shape is null) return false;

        foreach (var face in shape.Faces(true))
        {
            var surf = new TELVIBEX.Occt.BRepAdaptor_Surface(face);
            if (surf.GetSurfaceType() == TELVIBEX.Occt.GeomAbs_SurfaceType.Cylinder)
                return true;
        }
        return false;
    }
}
