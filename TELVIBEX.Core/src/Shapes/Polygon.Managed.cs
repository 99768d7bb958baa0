/*
 * Computes a polygon or star outline in managed arithmetic and returns it as one closed polyline
 * plus its bounding box. Vertices are placed in the frame spanned by point0→point1 and
 * point0→point3, alternating outer and inner points. Each edge is emitted as a straight piece
 * between fillet tangent points, followed by sampled points of the cubic fillet at its far vertex.
 * One local Add helper filters every point, so non-finite values and near duplicates are handled
 * in one place, and the bounds come from exactly the emitted points.
 */
using System;
using System.Collections.Generic;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes
{
    public sealed partial class Polygon
    {
        /// <summary>
        /// The managed (kernel-free) outline of a polygon or star: the same vertices as
        /// CreatePlanarOutline on the frame point0/point1/point3, and where a corner radius is
        /// set, the same fillets as CreateRoundedWire (tangent lengths from
        /// _CreateRoundedTangents, cubic arcs with (4/3)·tan(β/4)·r handles), sampled within
        /// <paramref name="chordTolerance"/>. With <paramref name="includeAxisExtrema"/> each
        /// fillet is also sampled where it is extreme in X or Y, so the bounds are exact. The one
        /// closed polyline repeats its first point. A fillet over the sample budget or a
        /// non-finite point gives no contour and empty bounds when
        /// <paramref name="requireFiniteResult"/> is set; otherwise that fillet is cut straight
        /// and non-finite points are left out.
        /// </summary>
        private static IReadOnlyList<Pnt2d[]> BuildManagedPolylines(
            ManagedContourParameters parameters,
            Pnt2d point0,
            Pnt2d point1,
            Pnt2d point3,
            double chordTolerance,
            int maxArcSamples,
            bool requireFiniteResult,
            out DisplayBounds2D bounds,
            bool includeAxisExtrema = true)
        {
            // Bounds start empty, so every early return leaves them empty.
            bounds = DisplayBounds2D.Empty;
            var edgeU = new Vec2d(point0, point1);
            var edgeV = new Vec2d(point0, point3);
            // With OuterRadiusRatio 1 the outer vertices lie on the ellipse inscribed in the
            // frame. Example: point0 (0,0), point1 (10,0), point3 (0,10), rotation 0: vertex 0 at
            // angle π/2 is (5,5) + (0,5) = (5,10), the top middle.
            Pnt2d center = point0.Translated(edgeU.Multiplied(0.5)).Translated(edgeV.Multiplied(0.5));
            int n = Math.Max(3, parameters.Sides);
            // Even slots hold outer vertices and odd slots the inner vertex after each, so the
            // array always has 2n corners.
            var vertices = new Pnt2d[n * 2];
            for (int i = 0; i < n; ++i)
            {
                double ri = parameters.EffectiveInnerRatio(i);
                double angleOuter = Math.PI / 2.0 + parameters.RotationAngle + i * 2.0 * Math.PI / n;
                double angleInner = angleOuter + parameters.EffectiveInnerOffset(i);
                vertices[i * 2] = center
                    .Translated(edgeU.Multiplied(0.5 * parameters.OuterRadiusRatio * Math.Cos(angleOuter)))
                    .Translated(edgeV.Multiplied(0.5 * parameters.OuterRadiusRatio * Math.Sin(angleOuter)));
                vertices[i * 2 + 1] = center
                    .Translated(edgeU.Multiplied(0.5 * ri * Math.Cos(angleInner)))
                    .Translated(edgeV.Multiplied(0.5 * ri * Math.Sin(angleInner)));
            }

            var contour = new List<Pnt2d>();
            bool failed = false;
            // A non-finite point only sets failed and is dropped; a point within 1e-12 of the
            // previous one is skipped, which removes the repeat where a straight piece meets a
            // fillet.
            void Add(Pnt2d p)
            {
                if (!double.IsFinite(p.X) || !double.IsFinite(p.Y))
                {
                    failed = true;
                    return;
                }
                if (contour.Count > 0 && contour[^1].SquareDistance(p) < 1e-24) return;
                contour.Add(p);
            }

            double maxRadius = Math.Max(Math.Max(parameters.Radius0, parameters.Radius1),
                Math.Max(parameters.Radius2, parameters.Radius3));
            if (maxRadius > 0)
            {
                int count = vertices.Length;
                var radii = new double[count];
                // Every corner gets the largest of the four radii.
                Array.Fill(radii, maxRadius);
                double[] tangents = _CreateRoundedTangents(vertices, radii,
                    _ManagedContourBaseRadius(point0, point1, point3), out double[] halfAngles);
                Pnt2d Along(Pnt2d from, Pnt2d to, double length)
                {
                    var v = new Vec2d(from, to);
                    double magnitude = v.Magnitude();
                    return magnitude > 1e-6 ? from.Translated(v.Multiplied(length / magnitude)) : from;
                }
                Span<double> extrema = stackalloc double[4];
                for (int i = 0; i < count; ++i)
                {
                    int next = (i + 1) % count;
                    Pnt2d p0 = vertices[i], p1 = vertices[next], n1 = vertices[(next + 1) % count];
                    // Each edge adds its start after the fillet at vertex i, then tanEnd where the
                    // next vertex's fillet begins; without a fillet the vertex itself is used.
                    Add(tangents[i] > 1e-6 ? Along(p0, p1, tangents[i]) : p0);
                    Pnt2d tanEnd = tangents[next] > 1e-6 ? Along(p1, p0, tangents[next]) : p1;
                    Add(tanEnd);
                    if (tangents[next] <= 1e-6) continue;
                    Pnt2d tanNext = Along(p1, n1, tangents[next]);
                    var dirIn = new Vec2d(p0, p1);
                    var dirOut = new Vec2d(p1, n1);
                    // A zero-length edge has no direction, so that corner gets no arc.
                    if (dirIn.Magnitude() <= 1e-12 || dirOut.Magnitude() <= 1e-12) continue;
                    dirIn = dirIn.Multiplied(1.0 / dirIn.Magnitude());
                    dirOut = dirOut.Multiplied(1.0 / dirOut.Magnitude());
                    // The path turning straight back has no arc.
                    if (Math.Sqrt((dirOut.X - dirIn.X) * (dirOut.X - dirIn.X) + (dirOut.Y - dirIn.Y) * (dirOut.Y - dirIn.Y)) >= 2 - 1e-6)
                        continue;
                    // offset acts as the fillet radius r, taken from the tangent length and the
                    // corner's half angle, and beta is the turn between the edge directions.
                    // Example: a 90° turn gives bulge = (4/3)·tan(π/8)·r ≈ 0.552·r.
                    double offset = tangents[next] * Math.Tan(halfAngles[next]);
                    double beta = Math.Acos(Math.Clamp(dirIn.X * dirOut.X + dirIn.Y * dirOut.Y, -1.0, 1.0));
                    double bulge = (4.0 / 3.0) * Math.Tan(beta / 4.0) * offset;
                    // The handles run along the incoming edge and back along the outgoing one, so
                    // the cubic is tangent to both edges at its ends.
                    Pnt2d c1 = tanEnd.Translated(dirIn.Multiplied(bulge));
                    Pnt2d c2 = tanNext.Translated(dirOut.Multiplied(-bulge));
                    int samples = GetManagedCubicSamples(tanEnd, c1, c2, tanNext, chordTolerance, maxArcSamples);
                    if (samples == 0)
                    {
                        // Otherwise the fillet is skipped, and the next edge's start point joins
                        // tanEnd as a straight chord.
                        if (requireFiniteResult) return Array.Empty<Pnt2d[]>();
                        continue;
                    }
                    var ts = new List<double>(samples + 4);
                    // Only interior parameters are evaluated: t = 0 is tanEnd, already added, and
                    // t = 1 is tanNext, which the next edge adds as its start. Example: 4 samples
                    // give t = 0.25, 0.5, 0.75.
                    for (int s = 1; s < samples; ++s) ts.Add((double)s / samples);
                    if (includeAxisExtrema)
                    {
                        int found = _CubicExtremaParameters(tanEnd, c1, c2, tanNext, extrema);
                        for (int e = 0; e < found; ++e)
                            if (extrema[e] > 0.0 && extrema[e] < 1.0) ts.Add(extrema[e]);
                        // Sorting keeps the added extrema in curve order among the regular
                        // samples.
                        ts.Sort();
                    }
                    foreach (double t in ts)
                    {
                        double u = 1.0 - t;
                        double b0 = u * u * u, b1 = 3 * u * u * t, b2 = 3 * u * t * t, b3 = t * t * t;
                        Add(new Pnt2d(
                            b0 * tanEnd.X + b1 * c1.X + b2 * c2.X + b3 * tanNext.X,
                            b0 * tanEnd.Y + b1 * c1.Y + b2 * c2.Y + b3 * tanNext.Y));
                    }
                }
            }
            else
            {
                foreach (var vertex in vertices) Add(vertex);
            }

            // && binds before ||: non-finite points reject the result only when
            // requireFiniteResult is set, while fewer than two points always give no contour.
            if (failed && requireFiniteResult || contour.Count < 2)
                return Array.Empty<Pnt2d[]>();
            // The first point is repeated unless the last point already coincides with it.
            if (contour[0].SquareDistance(contour[^1]) >= 1e-24) contour.Add(contour[0]);
            var box = DisplayBounds2D.Empty;
            // Bounds cover only the emitted points, so without axis extrema a fillet can reach
            // slightly beyond them.
            foreach (var p in contour)
                box = box.Union(new DisplayBounds2D(p.X, p.Y, p.X, p.Y));
            bounds = box;
            return new[] { contour.ToArray() };
        }
    }
}
