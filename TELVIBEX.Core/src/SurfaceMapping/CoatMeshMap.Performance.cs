/*
 * Holds the bounding-box hierarchy node, whose float bounds are rounded outward by one step where
 * the cast moved them inward, so each float box still encloses its double-precision faces. It also
 * holds a helper that keeps the earliest exit side of a moving point.
 */
using System;
using System.Numerics;

namespace TELVIBEX.Core.SurfaceMapping;

/// <summary>Bounding-box hierarchy nodes and crossing helpers.</summary>
internal sealed partial class CoatMeshMap
{
    /// <summary>
    /// A leaf has Count faces starting at Offset in the spatial order; an inner node has Count 0,
    /// its left child is the next node and Offset names its right child.
    /// </summary>
    private readonly struct BoundsNode
    {
        public readonly Vector3 Min;
        public readonly Vector3 Max;
        public readonly int Offset;
        public readonly int Count;
        public BoundsNode(Vector3 min, Vector3 max, int offset)
        {
            Min = min; Max = max; Offset = offset; Count = 0;
        }
        public BoundsNode(CoatPoint min, CoatPoint max, int offset, int count = 0)
        {
            Min = new Vector3(Lower(min.X), Lower(min.Y), Lower(min.Z));
            Max = new Vector3(Upper(max.X), Upper(max.Y), Upper(max.Z));
            Offset = offset; Count = count;
        }
        private static float Lower(double coordinate)
        {
            float value = (float)coordinate;
            return value > coordinate ? MathF.BitDecrement(value) : value;
        }
        private static float Upper(double coordinate)
        {
            float value = (float)coordinate;
            return value < coordinate ? MathF.BitIncrement(value) : value;
        }
    }

    /// <summary>
    /// A rate below -1e-12 means the distance shrinks, and -distance/rate is the parameter where it
    /// reaches zero: distance 2 and rate -4 give 0.5. Exits up to 1e-6 behind the start still
    /// count, and only a value below Best replaces the candidate.
    /// </summary>
    private static void ConsiderExit(double distance, double rate, int side, ref ExitCandidate candidate)
    {
        if (double.IsFinite(distance) && double.IsFinite(rate) && rate < -1e-12)
        {
            double value = -distance / rate;
            if (value >= -1e-6 && value < candidate.Best) { candidate.Best = value; candidate.Side = side; }
        }
    }
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct ExitCandidate { public double Best; public int Side; }
}
