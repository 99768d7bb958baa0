/*
 * Declares immutable value records for a point triangle and a mapped point, plus an exception that
 * carries a boundary flag.
 */
using System;

namespace TELVIBEX.Core.SurfaceMapping;

internal readonly record struct CoatTriangle(CoatPoint A, CoatPoint B, CoatPoint C);

internal readonly record struct CoatMappedPoint(
    CoatPoint Point,
    int Face,
    int Crossings,
    int BezierIndex = -1,
    double Parameter = 0,
    int Layer = 0,
    bool BreakBefore = false);

internal sealed class CoatMapException(string message) : Exception(message)
{
    /// <summary>
    /// Set only in an object initializer, as in new CoatMapException(msg) { IsBoundary = true };
    /// otherwise false.
    /// </summary>
    public bool IsBoundary { get; init; }
}
