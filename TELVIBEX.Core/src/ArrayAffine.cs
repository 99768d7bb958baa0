using System;
using System.Collections.Generic;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;

namespace TELVIBEX.Core
{
    /// <summary>
    /// Planar affine coefficients: x' = M11 x + M12 y + Tx, y' = M21 x + M22 y + Ty
    /// </summary>
    public struct Affine2D
    {
        /// <summary>
        /// A default Affine2D is all zeros and maps every point to the origin; use Identity for a
        /// no-op.
        /// </summary>
        public double M11;
        public double M12;
        public double M21;
        public double M22;
        public double Tx;
        public double Ty;

        /// <summary>
        /// Identity transform
        /// </summary>
        public static Affine2D Identity => new Affine2D { M11 = 1.0, M22 = 1.0 };

        /// <summary>
        /// Axis-aligned scale
        /// </summary>
        public static Affine2D Scale(double sx, double sy)
        {
            return new Affine2D { M11 = sx, M22 = sy };
        }

        /// <summary>
        /// Pure translation
        /// </summary>
        public static Affine2D Translate(double tx, double ty)
        {
            return new Affine2D { M11 = 1.0, M22 = 1.0, Tx = tx, Ty = ty };
        }

        /// <summary>
        /// Linear part built from rotation, skew and mirror flags
        /// </summary>
        public static Affine2D RotSkewMirror(double rotation, double skewX, double skewY, bool mirrorX, bool mirrorY)
        {
            // The result equals rotation times shear [[1, tanX], [tanY, 1]] times the mirror
            // signs. Mirror is applied first, then skew, then rotation. For example, rotation π/2
            // with no skew gives M11 0, M12 -1, M21 1, M22 0 (counter-clockwise). A skew near ±π/2
            // makes tan very large.
            double cos = Math.Cos(rotation);
            double sin = Math.Sin(rotation);
            double tanX = Math.Tan(skewX);
            double tanY = Math.Tan(skewY);
            double signX = mirrorX ? -1 : 1;
            double signY = mirrorY ? -1 : 1;
            return new Affine2D
            {
                M11 = signX * (cos - sin * tanY),
                M12 = signY * (cos * tanX - sin),
                M21 = signX * (sin + cos * tanY),
                M22 = signY * (sin * tanX + cos)
            };
        }

        /// <summary>
        /// Compose this transform with another one applied first
        /// </summary>
        public Affine2D Multiply(Affine2D o)
        {
            // The result applies o first, then this: result(p) = this(o(p)). o's translation is
            // carried through this linear part before Tx and Ty are added.
            return new Affine2D
            {
                M11 = M11 * o.M11 + M12 * o.M21,
                M12 = M11 * o.M12 + M12 * o.M22,
                M21 = M21 * o.M11 + M22 * o.M21,
                M22 = M21 * o.M12 + M22 * o.M22,
                Tx = M11 * o.Tx + M12 * o.Ty + Tx,
                Ty = M21 * o.Tx + M22 * o.Ty + Ty
            };
        }

        /// <summary>
        /// Transform a point, including translation
        /// </summary>
        public (double X, double Y) TransformPoint(double x, double y)
        {
            return (M11 * x + M12 * y + Tx, M21 * x + M22 * y + Ty);
        }

        /// <summary>
        /// Transform a vector, ignoring translation
        /// </summary>
        public (double X, double Y) TransformVector(double x, double y)
        {
            return (M11 * x + M12 * y, M21 * x + M22 * y);
        }

        /// <summary>
        /// Determinant of the linear part
        /// </summary>
        public double Determinant => M11 * M22 - M12 * M21;

        /// <summary>
        /// Inverse transform, or identity when the transform is singular
        /// </summary>
        public Affine2D Inverted()
        {
            // A singular transform silently yields Identity here, unlike ArrayAffineMath.Inverse,
            // which throws. The tolerance is absolute, not scaled to the coefficients.
            double determinant = Determinant;
            if (Math.Abs(determinant) < 1e-20)
                return Identity;
            double inverseDeterminant = 1.0 / determinant;
            return new Affine2D
            {
                M11 = M22 * inverseDeterminant,
                M12 = -M12 * inverseDeterminant,
                M21 = -M21 * inverseDeterminant,
                M22 = M11 * inverseDeterminant,
                Tx = (M12 * Ty - M22 * Tx) * inverseDeterminant,
                Ty = (M21 * Tx - M11 * Ty) * inverseDeterminant
            };
        }

        /// <summary>
        /// Linear part without translation
        /// </summary>
        public Affine2D LinearPart => new Affine2D { M11 = M11, M12 = M12, M21 = M21, M22 = M22 };

        /// <summary>
        /// Length of the X basis
        /// </summary>
        public double ScaleX => Math.Sqrt(M11 * M11 + M21 * M21);

        /// <summary>
        /// Length of the Y basis
        /// </summary>
        public double ScaleY => Math.Sqrt(M12 * M12 + M22 * M22);

        /// <summary>
        /// Decompose the linear part into skew, mirror and scale for a known rotation
        /// </summary>
        public (double skewX, double skewY, bool mirrorX, bool mirrorY, double scaleX, double scaleY) DecomposeWithRotation(double rotation)
        {
            // Removing the known rotation leaves r = shear × mirror × scale. Its diagonal
            // therefore holds the signed scales, and the off-diagonal terms divided by them give
            // the skew tangents. Decomposing RotSkewMirror(r, kx, ky, mx, my) with the same r
            // returns kx, ky, mx, my and scales of 1. If a scale is 10⁻¹⁰ or less, the matching
            // skew is reported as 0.
            double cos = Math.Cos(rotation);
            double sin = Math.Sin(rotation);
            double r11 = cos * M11 + sin * M21;
            double r12 = cos * M12 + sin * M22;
            double r21 = -sin * M11 + cos * M21;
            double r22 = -sin * M12 + cos * M22;
            bool mirrorX = r11 < 0.0;
            bool mirrorY = r22 < 0.0;
            double scaleX = Math.Abs(r11);
            double scaleY = Math.Abs(r22);
            double tanY = scaleX > 1e-10 ? r21 / r11 : 0.0;
            double tanX = scaleY > 1e-10 ? r12 / r22 : 0.0;
            return (Math.Atan(tanX), Math.Atan(tanY), mirrorX, mirrorY, scaleX, scaleY);
        }
    }

    /// <summary>
    /// Final planar transform applied after rotation, skew, mirror, and the centered unit offset
    /// </summary>
    /// <remarks>
    /// Rigid pose remains in the Body quaternion and Body offset. This transform is intentionally 2D
    /// and Z-independent, so existing 2D vector operations can use it without changing height data.
    /// This version implements IEquatable and can be used as a dictionary key.
    /// </remarks>
    [SerializeType]
    public struct ArrayAffine2D : IEquatable<ArrayAffine2D>
    {
        /// <summary>
        /// X basis x component
        /// </summary>
        [SerializeMember]
        public double M11 { get; set; }

        /// <summary>
        /// X basis y component
        /// </summary>
        [SerializeMember]
        public double M12 { get; set; }

        /// <summary>
        /// Y basis x component
        /// </summary>
        [SerializeMember]
        public double M21 { get; set; }

        /// <summary>
        /// Y basis y component
        /// </summary>
        [SerializeMember]
        public double M22 { get; set; }

        /// <summary>
        /// Final x translation
        /// </summary>
        [SerializeMember]
        public double Tx { get; set; }

        /// <summary>
        /// Final y translation
        /// </summary>
        [SerializeMember]
        public double Ty { get; set; }

        /// <summary>
        /// Identity transform suitable for default configs and projects without a snapshot
        /// </summary>
        public static ArrayAffine2D Identity => From(Affine2D.Identity);

        /// <summary>
        /// Coefficient view shared by geometry and interactive preview treatment
        /// </summary>
        public Affine2D Matrix => new Affine2D
        {
            M11 = M11,
            M12 = M12,
            M21 = M21,
            M22 = M22,
            Tx = Tx,
            Ty = Ty
        };

        /// <summary>
        /// Plain field copy. Note that default(ArrayAffine2D) is all zeros: it is not Identity and
        /// fails Validate.
        /// </summary>
        public static ArrayAffine2D From(Affine2D value)
        {
            return new ArrayAffine2D
            {
                M11 = value.M11,
                M12 = value.M12,
                M21 = value.M21,
                M22 = value.M22,
                Tx = value.Tx,
                Ty = value.Ty
            };
        }

        /// <summary>
        /// Check whether this affine equals the identity transform
        /// </summary>
        public bool IsIdentity => Equals(Identity);

        /// <summary>
        /// Compare two ArrayAffine2D values for equality
        /// </summary>
        public bool Equals(ArrayAffine2D value)
        {
            return M11.Equals(value.M11) && M12.Equals(value.M12)
                && M21.Equals(value.M21) && M22.Equals(value.M22)
                && Tx.Equals(value.Tx) && Ty.Equals(value.Ty);
        }

        /// <summary>
        /// Compare against another object for structural equality
        /// </summary>
        public override bool Equals(object value)
        {
            return value is ArrayAffine2D other && Equals(other);
        }

        /// <summary>
        /// Compute a hash code over all six matrix fields
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(M11, M12, M21, M22, Tx, Ty);
        }

        /// <summary>
        /// Throw if the coefficients are non-finite or do not define a usable inverse
        /// </summary>
        public void Validate()
        {
            // Only the exceptions matter here; the computed inverse is discarded.
            ArrayAffineMath.Inverse(Matrix);
        }
    }

    /// <summary>
    /// Geometry transform helpers for the shared final array affine contract
    /// </summary>
    public static class ArrayAffineMath
    {
        /// <summary>
        /// Only X and Y are mapped; Z is carried through unchanged.
        /// </summary>
        public static Pnt Transformed(this Pnt point, Affine2D transform)
        {
            var (x, y) = transform.TransformPoint(point.X, point.Y);
            return new Pnt(x, y, point.Z);
        }

        /// <summary>
        /// Compute the exact inverse of an affine mapping
        /// </summary>
        /// <param name="value">Finite invertible affine mapping</param>
        /// <returns>Inverse mapping</returns>
        public static Affine2D Inverse(Affine2D value)
        {
            if (!(double.IsFinite(value.M11) && double.IsFinite(value.M12)
                && double.IsFinite(value.M21) && double.IsFinite(value.M22)
                && double.IsFinite(value.Tx) && double.IsFinite(value.Ty)))
                throw new ArgumentOutOfRangeException(nameof(value), "Array affine coefficients must be finite.");

            // The coefficients are divided by the largest magnitude before the determinant is
            // taken, so extreme values do not underflow or overflow it. For example, diagonal
            // entries of 1e-200 give a raw determinant of 1e-400, which becomes 0, but the
            // normalized determinant is 1.
            var scale = Math.Max(Math.Max(Math.Abs(value.M11), Math.Abs(value.M12)),
                Math.Max(Math.Abs(value.M21), Math.Abs(value.M22)));
            var m11 = value.M11 / scale;
            var m12 = value.M12 / scale;
            var m21 = value.M21 / scale;
            var m22 = value.M22 / scale;
            var normalizedDeterminant = m11 * m22 - m12 * m21;
            // scale is tested first. A zero matrix would otherwise give NaN from 0/0.
            if (scale == 0.0 || normalizedDeterminant == 0.0 || !double.IsFinite(normalizedDeterminant))
                throw new ArgumentOutOfRangeException(nameof(value), "Array affine transform must be invertible.");

            // This equals 1 / (scale × normalizedDeterminant), which is the reciprocal of the real
            // determinant.
            var inverseScale = 1.0 / scale / normalizedDeterminant;
            var inverse = new Affine2D
            {
                M11 = m22 * inverseScale,
                M12 = -m12 * inverseScale,
                M21 = -m21 * inverseScale,
                M22 = m11 * inverseScale
            };
            // The inverse translation is -A⁻¹·t, so applying the inverse after the original
            // returns the starting point.
            inverse.Tx = -(inverse.M11 * value.Tx + inverse.M12 * value.Ty);
            inverse.Ty = -(inverse.M21 * value.Tx + inverse.M22 * value.Ty);

            // Subnormal coefficients can still give an inverse outside double range, so the result
            // is checked again.
            if (!(double.IsFinite(inverse.M11) && double.IsFinite(inverse.M12)
                && double.IsFinite(inverse.M21) && double.IsFinite(inverse.M22)
                && double.IsFinite(inverse.Tx) && double.IsFinite(inverse.Ty)))
                throw new ArgumentOutOfRangeException(nameof(value), "Array affine inverse cannot be represented by finite coordinates.");
            return inverse;
        }

        /// <summary>
        /// Convert a rigid Body transform to its Work XY image
        /// </summary>
        public static Affine2D FromRigid(Trsf transform)
        {
            // The images of the origin and the X and Y unit points give the translation and the
            // two basis columns. Z components are dropped, so a tilt away from the Z axis is
            // projected into XY.
            var origin = Pnt.Origin.Transformed(transform);
            var x = new Pnt(1.0, 0.0, 0.0).Transformed(transform);
            var y = new Pnt(0.0, 1.0, 0.0).Transformed(transform);
            return new Affine2D
            {
                M11 = x.X - origin.X,
                M12 = y.X - origin.X,
                M21 = x.Y - origin.Y,
                M22 = y.Y - origin.Y,
                Tx = origin.X,
                Ty = origin.Y
            };
        }

        /// <summary>
        /// Convert a positive-determinant rigid affine image to a Body transform
        /// </summary>
        public static Trsf ToRigid(Affine2D value)
        {
            // The angle comes from the first column. Every coefficient must then match a pure
            // rotation within 1e-9, so any scale, skew or mirror throws. The resulting Z
            // translation is always 0.
            var angle = Math.Atan2(value.M21, value.M11);
            var cos = Math.Cos(angle);
            var sin = Math.Sin(angle);
            const double rigidTolerance = 1e-9;
            if (Math.Abs(value.M11 - cos) > rigidTolerance
                || Math.Abs(value.M12 + sin) > rigidTolerance
                || Math.Abs(value.M21 - sin) > rigidTolerance
                || Math.Abs(value.M22 - cos) > rigidTolerance)
                throw new InvalidOperationException("A non-rigid array map cannot be converted to a Body pose.");
            return new Trsf(new Quaternion(Dir.DZ.ToVec(), angle), new Vec(value.Tx, value.Ty, 0.0));
        }

        /// <summary>
        /// Composition is Adjustment ∘ T(c + offset) ∘ RotSkewMirror ∘ T(-c). This rotates, skews
        /// and mirrors about (cx, cy), then offsets, and the unit adjustment is applied last. For
        /// example, a rotation of π/2 about (10, 0) with zero offset maps (11, 0) to (10, 1).
        /// </summary>
        public static Affine2D Unit(IUnitArrayShape unit, double cx, double cy)
        {
            var current = Affine2D.RotSkewMirror(unit.UnitRotation, unit.UnitSkewX,
                unit.UnitSkewY, unit.UnitMirrorX, unit.UnitMirrorY);
            var selected = unit.UnitAdjustment.Matrix;
            var result = Affine2D.Translate(cx + unit.UnitOffsetX, cy + unit.UnitOffsetY);
            result = result.Multiply(current);
            return selected.Multiply(result.Multiply(Affine2D.Translate(-cx, -cy)));
        }

        /// <summary>
        /// Apply one final adjustment to a 2D point
        /// </summary>
        public static Pnt2d Point(Affine2D transform, double x, double y)
        {
            var (nextX, nextY) = transform.TransformPoint(x, y);
            return new Pnt2d(nextX, nextY);
        }

        /// <summary>
        /// Replace every vertex in jagged polylines with a transformed array point
        /// </summary>
        public static void Apply(IReadOnlyList<Pnt2d[]> polylines, ArrayAffine2D transform)
        {
            // Points are rewritten in place. An identity transform leaves the input untouched.
            if (transform.IsIdentity || polylines == null) return;
            // In this case its flat coordinate array is transformed directly, instead of
            // enumerating the list.
            if (polylines is FlatHatchSegments flat)
            {
                Apply(flat.Flat, transform);
                return;
            }
            var matrix = transform.Matrix;
            foreach (var polyline in polylines)
            {
                if (polyline == null) continue;
                for (int i = 0; i < polyline.Length; i++)
                    polyline[i] = Point(matrix, polyline[i].X, polyline[i].Y);
            }
        }

        /// <summary>
        /// Replace every vertex in one polyline with a transformed array point
        /// </summary>
        public static void Apply(Pnt2d[] poly, ArrayAffine2D transform)
        {
            if (transform.IsIdentity || poly == null) return;
            var matrix = transform.Matrix;
            for (int i = 0; i < poly.Length; i++)
                poly[i] = Point(matrix, poly[i].X, poly[i].Y);
        }

        /// <summary>
        /// Replace every XY pair in a flat coordinate array with a transformed array point
        /// </summary>
        public static void Apply(double[] flat, ArrayAffine2D transform)
        {
            if (transform.IsIdentity || flat == null) return;
            var matrix = transform.Matrix;
            // The length must be even. An odd length throws on the last element after the earlier
            // pairs have already been rewritten.
            for (int i = 0; i < flat.Length; i += 2)
            {
                var (x, y) = matrix.TransformPoint(flat[i], flat[i + 1]);
                flat[i] = x;
                flat[i + 1] = y;
            }
        }

        /// <summary>
        /// Replace every point in laser tracks with a transformed array point
        /// </summary>
        public static void Apply(IReadOnlyList<LaserTrack> tracks, ArrayAffine2D transform)
        {
            if (transform.IsIdentity || tracks == null) return;
            var matrix = transform.Matrix;
            foreach (var track in tracks)
            {
                // Null tracks and tracks without points are skipped. Z is preserved for each
                // point.
                if (track?.Points == null) continue;
                for (int i = 0; i < track.Points.Count; i++)
                {
                    var point = track.Points[i];
                    var (x, y) = matrix.TransformPoint(point.X, point.Y);
                    track.Points[i] = new Pnt(x, y, point.Z);
                }
            }
        }

        /// <summary>
        /// Transform a shape's model geometry in its own coordinate space
        /// </summary>
        public static TopoDS_Shape Apply(TopoDS_Shape shape, ArrayAffine2D transform)
        {
            // For identity, the same shape instance is returned. Otherwise a new shape is
            // returned.
            if (shape == null || transform.IsIdentity) return shape;

            // gp_GTrsf starts as identity and uses 1-based (row, column) indices, with column 4 as
            // translation. Row 3 is left alone, so Z is unchanged.
            var value = new gp_GTrsf();
            value.SetValue(1, 1, transform.M11);
            value.SetValue(1, 2, transform.M12);
            value.SetValue(1, 4, transform.Tx);
            value.SetValue(2, 1, transform.M21);
            value.SetValue(2, 2, transform.M22);
            value.SetValue(2, 4, transform.Ty);

            return TryTransformNative(shape, value)
                ?? throw new InvalidOperationException("Array affine native geometry transformation failed.");
        }

        internal static TopoDS_Shape TryTransformNative(TopoDS_Shape shape, gp_GTrsf transform)
        {
            if (shape == null) return null;
            // Shapes with at least one face are deep-copied before the general transform. Shapes
            // without faces are passed in directly.
            using var faces = new TopExp_Explorer(shape, TopAbs_ShapeEnum.TopAbs_FACE);
            using var copied = faces.More()
                ? new BRepBuilderAPI_Copy(shape, true, false)
                : null;
            using var copiedShape = copied?.Shape();
            using var transformed = new BRepBuilderAPI_GTransform(copiedShape ?? shape, transform, true);
            // Returns null when the operation fails. The public Apply turns that into an
            // exception.
            return transformed.IsDone() ? transformed.Shape() : null;
        }
    }
}
