using System;
using System.Threading;

namespace TELVIBEX.Core.SurfaceMapping;

/// <summary>The unfolding walk that maps one artwork point onto the mesh.</summary>
internal sealed partial class CoatMeshMap
{
    /// <summary>
    /// Caps the faces one walk may enter; a walk that would go further fails instead of running
    /// on.
    /// </summary>
    private const int MaximumWalkFaces = 1_000_000;

    /// <summary>
    /// Maps an artwork point as if the mesh were unfolded into the seed face's plane. The walk
    /// starts at the seed point, heads along the point's plan offset from the anchor (the world X
    /// and Y axes turned into the seed plane as CreateSeed turns them) and runs the offset's
    /// length, turning about every crossed edge by its fold. Crossings counts the edges crossed.
    /// An open edge drops the walk onto the highest face below it, which raises Layer; with no
    /// face below, the point lies off the model and CoatMapException with IsBoundary set is
    /// thrown.
    /// </summary>
    public CoatMappedPoint Map(CoatPoint point, CancellationToken cancel = default,
        SamplingCache? sampling = null)
    {
        ThrowIfDisposed();
        if (!point.IsFinite) throw new CoatMapException("Nonfinite artwork point");
        // Only the plan position counts, as for the anchor.
        CoatPoint offset = (point with { Z = 0 }) - _anchor;
        double remaining = offset.Length;
        if (remaining == 0) return new CoatMappedPoint(_seedPoint, _seed, 0);
        var (axisX, axisY) = SeedAxes(_normal);
        CoatPoint direction = (axisX * offset.X + axisY * offset.Y) * (1 / remaining);
        CoatPoint position = _seedPoint, normal = _normal;
        int face = _seed, entered = -1, crossings = 0, layer = 0;
        for (int steps = 1; ; steps++)
        {
            if ((steps & 255) == 0) cancel.ThrowIfCancellationRequested();
            if (steps > MaximumWalkFaces)
                throw new CoatMapException("Coat walk crossed too many faces");
            Face f = GetFace(face, sampling);
            // The weights are affine along the walk, so their change over one unit step is the
            // rate at which the walk nears each side. The side just entered is not left again.
            var (u, v, w) = f.Bary(position);
            var (u1, v1, w1) = f.Bary(position + direction);
            var exit = new ExitCandidate { Best = double.PositiveInfinity, Side = -1 };
            if (entered != 0) ConsiderExit(u, u1 - u, 0, ref exit);
            if (entered != 1) ConsiderExit(v, v1 - v, 1, ref exit);
            if (entered != 2) ConsiderExit(w, w1 - w, 2, ref exit);
            if (exit.Side < 0 || exit.Best >= remaining)
                return new CoatMappedPoint(position + direction * remaining, face, crossings,
                    Layer: layer);
            double travel = Math.Max(0, exit.Best);
            position += direction * travel;
            remaining -= travel;
            int edge = face * 3 + exit.Side;
            if (sampling is null || !sampling.TryGetFold(edge, face, normal, out int next, out Fold fold))
            {
                if (!TryCross(in f, edge, normal, sampling, out next, out fold))
                {
                    // An open edge: the walk drops to the face below and goes on there, heading
                    // along its direction laid into that face.
                    if (!TryLandBelow(position, direction, out int below, out CoatPoint landed, cancel))
                        throw new CoatMapException("Artwork leaves the model surface") { IsBoundary = true };
                    Face lower = GetFace(below, sampling);
                    CoatPoint tiltless = direction - lower.Normal * direction.Dot(lower.Normal);
                    if (!(tiltless.Length > 1e-12))
                        throw new CoatMapException("Artwork leaves the model surface") { IsBoundary = true };
                    direction = tiltless.Unit;
                    // A landed face carries its upward normal, as the seed does.
                    normal = lower.Normal.Z < 0 ? lower.Normal * -1 : lower.Normal;
                    position = landed; face = below; entered = -1; layer++;
                    continue;
                }
                sampling?.RememberFold(edge, face, normal, next, fold);
            }
            // The fold turns the heading and the carried normal into the neighbour's plane; the
            // heading is laid back into that plane so rounding does not lift it off.
            normal = fold.Normal;
            direction = fold.Rotate(direction);
            direction = (direction - normal * direction.Dot(normal)).Unit;
            face = next / 3; entered = next % 3; crossings++;
        }
    }

    /// <summary>
    /// Finds the edge across which a walk carrying normal leaves through edge. Of several faces
    /// on a non-manifold edge the one that folds least is taken, the first met on the ring on a
    /// tie. Returns false on an open edge.
    /// </summary>
    private bool TryCross(in Face current, int edge, CoatPoint normal, SamplingCache? sampling,
        out int next, out Fold fold)
    {
        next = -1; fold = default;
        int face = edge / 3, side = edge % 3;
        double least = double.PositiveInfinity;
        // The ring returns to the leaving face; the guard only stops a ring that never does.
        for (int other = _nextIncident[edge], guard = 0; other / 3 != face && guard < FaceCount;
             other = _nextIncident[other], guard++)
        {
            Face neighbour = GetFace(other / 3, sampling);
            Fold candidate = ComputeFold(in current, side, in neighbour, normal);
            double angle = Math.Abs(Math.Atan2(candidate.Sine, candidate.Cosine));
            if (angle < least) { least = angle; next = other; fold = candidate; }
        }
        return next >= 0;
    }

    /// <summary>
    /// The world X and Y axes turned about Z × n by the angle between Z and n, so they span the
    /// seed plane; a nearly horizontal seed keeps them unturned. The same turn as in CreateSeed.
    /// </summary>
    private static (CoatPoint X, CoatPoint Y) SeedAxes(CoatPoint n)
    {
        CoatPoint axis = new CoatPoint(0, 0, 1).Cross(n);
        double sine = axis.Length;
        CoatPoint x = new(1, 0, 0), y = new(0, 1, 0);
        if (sine > 1e-12)
        {
            double angle = Math.Atan2(sine, n.Z);
            x = Rotate(x, axis * (1 / sine), angle);
            y = Rotate(y, axis * (1 / sine), angle);
        }
        return (x, y);
    }
}
