using System.Runtime.InteropServices;
using Clipper2Lib;
using TELVIBEX.Core.Laser;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Relief;

public static partial class ReliefSlicer
{
    /// <summary>Running XYZ bounds, widened point by point through ExpandBounds.</summary>
    private struct BoundingBox3d
    {
        public double xmin, ymin, zmin, xmax, ymax, zmax;
    }

    /// <summary>One horizontal plane at height plane and the points where edges cross it.</summary>
    private struct PlaneCut
    {
        public double plane;
        public List<Pnt> crossings;
    }

    private sealed partial class hk
    {
        public IReadOnlyList<(Pnt, Pnt, Pnt)> triangles;

        public Dictionary<SliceMeshEdge, SliceMeshEdgeUse> incidence;
    }

    /// <summary>Adds the crossing of edge a-b with the tilted-stack plane, as AddPlaneCrossing.</summary>
    private static void azc(Pnt a, Pnt b, ref hx cut)
    {
        // An endpoint exactly on the plane counts as below, so opposite sides always give b.Z >
        // a.Z after the swap.
        if (a.Z > cut.plane == b.Z > cut.plane) return;
        if (a.Z > b.Z) (a, b) = (b, a);
        var t = (cut.plane - a.Z) / (b.Z - a.Z);
        cut.crossings.Add(new Pnt(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, cut.plane));
    }

    /// <summary>
    /// First pass: registers, with no use counted yet, the edges of thin triangles (longest at 0
    /// or above) and every edge no longer than the seam width. Only registered edges are tallied
    /// by the second pass.
    /// </summary>
    private static void AddSliceMeshEdge(Dictionary<SliceMeshEdge, SliceMeshEdgeUse> incidence,
        Pnt a, Pnt b, double squaredLength, int longest)
    {
        if (longest < 0 && !(squaredLength > 0 && squaredLength <= RepairSeamWidthSquared)) return;
        incidence.TryAdd(SliceMeshEdge.Create(a, b, out _), default);
    }

    /// <summary>Second pass: counts one use of a registered edge; other edges are ignored.</summary>
    private static void AddSliceMeshEdge(Dictionary<SliceMeshEdge, SliceMeshEdgeUse> incidence,
        Pnt a, Pnt b)
    {
        var key = SliceMeshEdge.Create(a, b, out int direction);
        ref var use = ref CollectionsMarshal.GetValueRefOrNullRef(incidence, key);
        if (System.Runtime.CompilerServices.Unsafe.IsNullRef(ref use)) return;
        use.Count++;
        use.Balance += direction;
    }

    /// <summary>
    /// A free (longest) edge must be used by the sliver alone. Any other edge must be used three
    /// times with a balance equal to this edge's own direction: the sliver plus two faces that
    /// share it in opposite directions, so dropping the sliver leaves the surface closed.
    /// </summary>
    private static bool SliceMeshEdgeIsClosed(Dictionary<SliceMeshEdge, SliceMeshEdgeUse> incidence,
        Pnt a, Pnt b, bool free)
    {
        var use = incidence[SliceMeshEdge.Create(a, b, out int direction)];
        return free ? use.Count == 1 : use.Count == 3 && use.Balance == direction;
    }

    /// <summary>Marks one removal of a registered edge.</summary>
    private static void RemoveSliceMeshEdge(Dictionary<SliceMeshEdge, SliceMeshEdgeUse> incidence,
        Pnt a, Pnt b)
        => CollectionsMarshal.GetValueRefOrNullRef(incidence, SliceMeshEdge.Create(a, b, out _)).Removals++;

    /// <summary>Stamps the source and process slots on the tracks from index first on.</summary>
    private static void StampTracks(ReliefLayer layer, int first, int sourceSlot, int processSlot)
    {
        for (int i = first; i < layer.Tracks.Count; i++)
        {
            var track = layer.Tracks[i];
            // Null tracks are skipped.
            if (track == null) continue;
            track.ReliefSourceSlot = sourceSlot;
            track.ReliefProcessSlot = processSlot;
        }
    }

    /// <summary>Runs the deferred cleaning and stamps only the tracks it appended.</summary>
    private static void StampAppendedCleaning(ReliefLayer merged, Action<ReliefLayer> append,
        int sourceSlot, int processSlot)
    {
        int first = merged.Tracks.Count;
        append(merged);
        StampTracks(merged, first, sourceSlot, processSlot);
    }

    /// <summary>Maps each triangle into the plane frame and scales its XY to Clipper integers.</summary>
    private static IEnumerable<(Point64 p1, Point64 p2, Point64 p3)> ProjectTriangles(
        IEnumerable<(Pnt, Pnt, Pnt)> triangles, Trsf worldToPlane)
    {
        foreach (var (a, b, c) in triangles)
            yield return (ToPoint64(a.Transformed(worldToPlane)), ToPoint64(b.Transformed(worldToPlane)),
                ToPoint64(c.Transformed(worldToPlane)));
    }
}
