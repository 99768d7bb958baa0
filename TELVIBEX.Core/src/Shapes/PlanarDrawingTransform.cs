/*
 * Turns a 2D linear map about an anchor into a new body pose plus the residual in-plane map. The
 * body origin is moved by the map relative to the anchor, and Z is kept. The body's frame axes are
 * mapped too; if they leave the old plane, a new rotation is built around the mapped plane. Local
 * holds the mapped axes expressed in the resulting frame. TurnLocalFrame and SetPose then adjust
 * the pose and write it to a body.
 */
using System;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes;

internal readonly record struct PlanarDrawingTransform(
    Affine2D Local,
    Pnt Position,
    Quaternion Rotation) {
    internal static PlanarDrawingTransform About(Body body, Pnt anchor, Affine2D linear) {
        // Only X and Y pass through the linear map; Z is carried over unchanged.
        Vec Map(Vec v) { var p = linear.TransformVector(v.X, v.Y); return new Vec(p.X, p.Y, v.Z); }
        var absolute = body.GetTransformation();
        var oldOrigin = body.Position;
        // Example: anchor (0,0), origin (2,1) and a map scaling X by 3 give moved (6,1), so the
        // new origin is (6,1,z).
        var moved = linear.TransformVector(oldOrigin.X - anchor.X, oldOrigin.Y - anchor.Y);
        var newOrigin = new Pnt(anchor.X + moved.X, anchor.Y + moved.Y, oldOrigin.Z);
        var oldLocalOrigin = oldOrigin;
        // The axes run from the origin to the images of the unit points and are normalized, so
        // they carry the body's rotation but not the scale in its transformation.
        Vec xAxis = new Vec(oldLocalOrigin, new Pnt(1, 0, 0).Transformed(absolute)).Normalized();
        Vec yAxis = new Vec(oldLocalOrigin, new Pnt(0, 1, 0).Transformed(absolute)).Normalized();
        var oldBodyRotation = body.Rotation;
        var mappedXAxis = Map(xAxis);
        var mappedYAxis = Map(yAxis);
        var oldNormal = xAxis.Crossed(yAxis);
        var mappedScale = Math.Max(mappedXAxis.Magnitude(), mappedYAxis.Magnitude());
        if (mappedScale > 0) {
            // These are the mapped axes' components along the old normal. If either exceeds a
            // tolerance relative to the mapped scale, the axes have left the old plane and the
            // frame is rebuilt.
            var oldPlanarViolation = Math.Abs(oldNormal.Dot(mappedXAxis));
            var mappedPlanarViolation = Math.Abs(oldNormal.Dot(mappedYAxis));
            if (oldPlanarViolation > mappedScale * 1e-12 || mappedPlanarViolation > mappedScale * 1e-12) {
                var mappedNormal = mappedXAxis.Crossed(mappedYAxis);
                // The mapped axes are parallel or nearly zero, so their cross product cannot give
                // a normal.
                if (mappedNormal.Magnitude() <= mappedScale * 1e-14) {
                    var candidate = mappedXAxis.Magnitude() >= mappedYAxis.Magnitude()
                        ? mappedXAxis : mappedYAxis;
                    // candidate × old normal is perpendicular to both candidate
                    // and old normal. If candidate and old normal are nearly
                    // parallel, old-x otherwise supplies the second direction.
                    mappedNormal = candidate.Crossed(oldNormal.Crossed(candidate));
                    if (mappedNormal.SquareMagnitude() <= 1e-24 * candidate.SquareMagnitude())
                        mappedNormal = candidate.Crossed(xAxis);
                }
                mappedNormal = mappedNormal.Normalized();
                // The new normal is kept on the same side as the old one so the frame does not
                // flip over.
                if (mappedNormal.Dot(oldNormal) < 0) mappedNormal = mappedNormal.Multiplied(-1);
                // Old X is projected into the new plane; if it lies almost along the new normal, a
                // direction built from old Y is used instead.
                var mappedUnitX = xAxis.Subtracted(mappedNormal.Multiplied(xAxis.Dot(mappedNormal)));
                if (mappedUnitX.SquareMagnitude() <= 1e-24) mappedUnitX = yAxis.Crossed(mappedNormal);
                xAxis = mappedUnitX.Normalized();
                yAxis = mappedNormal.Crossed(xAxis);
                var rotation = new Quaternion(new Mat(xAxis.Coord, yAxis.Coord, mappedNormal.Coord));
                oldBodyRotation = rotation;
            }
        }
        // Without a rebuild these are the mapped axes' components in the body's old unit frame.
        return new(
            Local: new() { M11 = xAxis.Dot(mappedXAxis), M12 = xAxis.Dot(mappedYAxis), M21 = yAxis.Dot(mappedXAxis), M22 = yAxis.Dot(mappedYAxis) },
            newOrigin, oldBodyRotation);
    }
    /// <summary>
    /// Spins the rotation about the local Z axis; a zero angle returns the value unchanged.
    /// </summary>
    internal PlanarDrawingTransform TurnLocalFrame(double radians)
        => radians == 0 ? this
        : this with { Rotation = Rotation.Multiplied(new Quaternion(Dir.DZ.ToVec(), radians)) };
    /// <summary>
    /// Only properties whose value differs from the body's are assigned.
    /// </summary>
    internal void SetPose(Body body) {
        if (!body.Rotation.Equals(Rotation))
            body.Rotation = Rotation;
        if (!body.Position.Equals(Position))
            body.Position = Position;
    }
}
