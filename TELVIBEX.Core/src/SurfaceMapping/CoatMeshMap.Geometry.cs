/*
 * Builds per-face frames and turns points into barycentric weights on them. A Face keeps the unit
 * normal and its edges reduced to the two coordinate axes that drop the normal's largest
 * component, so Bary solves any point by Cramer's rule on those axes. Face numbers pass through
 * the degenerate-face index table before the triangle list is read, and a SamplingCache, when
 * given, hands back frames it has already built.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace TELVIBEX.Core.SurfaceMapping;

/// <summary>Face-frame geometry and triangle lookup.</summary>
internal sealed partial class CoatMeshMap
{
    internal readonly struct Face
    {
        public readonly CoatPoint Normal;
        public readonly int I, J;
        public readonly double Det;
        private readonly CoatTriangle _triangle; private readonly double _abI, _abJ, _acI, _acJ;
        public CoatPoint this[int index] => index == 0 ? _triangle.A : index == 1 ? _triangle.B : _triangle.C;
        /// <summary>
        /// The dropped axis is where the normal is largest: Z when |Z| is at least |X| and |Y|,
        /// else Y when |Y| is at least |X|, else X, so ties favour Z, then Y. Det then equals that
        /// largest normal component up to sign.
        /// </summary>
        public Face(CoatTriangle t)
        {
            _triangle = t;
            CoatPoint ab = t.B - t.A, ac = t.C - t.A, normal = ab.Cross(ac);
            Normal = normal.Unit;
            (I, J) = Math.Abs(normal.Z) >= Math.Abs(normal.X) && Math.Abs(normal.Z) >= Math.Abs(normal.Y) ? (0, 1) :
                Math.Abs(normal.Y) >= Math.Abs(normal.X) ? (0, 2) : (1, 2);
            _abI = Component(ab, I); _abJ = Component(ab, J);
            _acI = Component(ac, I); _acJ = Component(ac, J);
            Det = _abI * _acJ - _abJ * _acI;
        }
        /// <summary>
        /// The point is projected along the dropped axis, so its height off the plane is ignored.
        /// Example: A(0,0,0), B(1,0,0), C(0,1,0) and p(0.25,0.5,7) give Det 1, v 0.25, w 0.5 and u
        /// 0.25; a zero Det makes v or w nonfinite and throws.
        /// </summary>
        public (double U, double V, double W) Bary(CoatPoint p)
        {
            CoatPoint q = p - this[0];
            double qi = Component(q, I), qj = Component(q, J);
            double v = (qi * _acJ - qj * _acI) / Det;
            double w = (_abI * qj - _abJ * qi) / Det;
            if (!double.IsFinite(v) || !double.IsFinite(w)) throw new CoatMapException("Nonfinite triangle coordinates");
            return (1 - v - w, v, w);
        }
    }

    /// <summary>Parent normal rotated about the shared hinge.</summary>
    internal readonly record struct Fold(CoatPoint Normal, CoatPoint Axis, double Cosine, double Sine)
    {
        /// <summary>
        /// Rodrigues rotation with the stored cosine and sine; Axis must be unit length.
        /// </summary>
        internal CoatPoint Rotate(CoatPoint vector)
        {
            return vector * Cosine + Axis.Cross(vector) * Sine + Axis * (Axis.Dot(vector) * (1 - Cosine));
        }
    }

    public (double U, double V, double W, double Offset) InspectFace(int index, CoatPoint p)
    {
        ThrowIfDisposed();
        Face f = GetFace(index);
        (double u, double v, double w) = f.Bary(p);
        return (u, v, w, Math.Abs((p - f[0]).Dot(f.Normal)));
    }

    private static double Component(CoatPoint p, int axis) =>
        axis == 0 ? p.X : axis == 1 ? p.Y : p.Z;
    private CoatTriangle Triangle(int face) => _triangles[_faceIndices.Length == 0 ? face : _faceIndices[face]];
    private Face GetFace(int face) => new(Triangle(face));
    private Face GetFace(int face, SamplingCache? sampling) =>
        sampling?.GetFace(face) ?? GetFace(face);
}
