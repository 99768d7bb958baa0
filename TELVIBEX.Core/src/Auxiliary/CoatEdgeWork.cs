/*
 * Bundles one edge with its first and last values, a line flag and control points.
 */
using System.Collections.Concurrent;

using TELVIBEX.Occt;
using TELVIBEX.Core.SurfaceMapping;

namespace TELVIBEX.Core.Auxiliary;

/// <summary>
/// Record equality compares Controls by array reference, not element by element.
/// </summary>
internal readonly record struct CoatEdgeWork(
    TopoDS_Edge Edge,
    double First,
    double Last,
    bool IsLine,
    CoatPoint[] Controls);
