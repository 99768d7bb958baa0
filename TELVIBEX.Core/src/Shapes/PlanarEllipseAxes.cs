/*
 * Finds the principal axes of an ellipse given as P(t) = cosine·cos t + sine·sin t. It picks the
 * parameter phase at which the two conjugate vectors become perpendicular. Reversed marks a
 * clockwise parametrization, detected by a negative cross product.
 */
using System;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Shapes;

internal readonly record struct PlanarEllipseAxes(
    Vec2d Major,
    Vec2d Minor,
    double Phase,
    bool Reversed) {
    internal static PlanarEllipseAxes From(Vec2d cosine, Vec2d sine) {
        var scale = Math.Max(
            Math.Max(Math.Abs(cosine.X), Math.Abs(cosine.Y)),
            Math.Max(Math.Abs(sine.X), Math.Abs(sine.Y)));
        // All-zero or non-finite input vectors throw.
        if (scale <= 0 || !double.IsFinite(scale))
            throw new ArgumentException("The transformed drawing has no finite axes.");
        var u = new Vec2d(cosine.X / scale, cosine.Y / scale);
        var v = new Vec2d(sine.X / scale, sine.Y / scale);
        // tan 2φ = 2u·v / (|u|² − |v|²) makes major·minor zero. Example: cosine (2,0) and sine
        // (0,1) give φ = 0, major (2,0) and minor (0,1).
        var phase = 0.5 * Math.Atan2(
            2 * u.Dot(v), u.SquareMagnitude() - v.SquareMagnitude());
        var c = Math.Cos(phase);
        var s = Math.Sin(phase);
        var major = new Vec2d(
            c * cosine.X + s * sine.X, c * cosine.Y + s * sine.Y);
        var minor = new Vec2d(
            -s * cosine.X + c * sine.X, -s * cosine.Y + c * sine.Y);
        return new(major, minor, phase, cosine.Crossed(sine) < 0);
    }
}
