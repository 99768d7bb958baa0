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

    private sealed partial class SliceMeshEdgeTally
    {
        public IReadOnlyList<(Pnt, Pnt, Pnt)> triangles;

        public Dictionary<SliceMeshEdge, SliceMeshEdgeUse> incidence;
    }

    /// <summary>Adds the crossing of edge a-b with the tilted-stack plane, as AddPlaneCrossing.</summary>
    private static void AddTiltedPlaneCrossing(Pnt a, Pnt b, ref TiltedPlaneCut cut)
    {
        // The crossing lands in the stack's own list.
        var planeCut = new PlaneCut { plane = cut.plane, crossings = cut.crossings };
        AddPlaneCrossing(a, b, ref planeCut);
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

    /// <summary>
    /// Second pass: counts one use of a registered edge; other edges are ignored. This and the two
    /// checks below follow SliceMeshEdgeTally's CountEdgeUse/IsEdgeClosed/MarkEdgeRemoved on a
    /// plain dictionary, so the per-edge loop of PrepareSectionFaces allocates nothing.
    /// </summary>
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
        => new TrackSlotStamp { sourceSlot = sourceSlot, processSlot = processSlot }.Stamp(layer, first);

    /// <summary>Runs the deferred cleaning and stamps only the tracks it appended.</summary>
    private static void StampAppendedCleaning(ReliefLayer merged, Action<ReliefLayer> append,
        int sourceSlot, int processSlot)
        => new TrackSlotStamp { sourceSlot = sourceSlot, processSlot = processSlot, append = append }.AppendAndStamp(merged);

    /// <summary>Maps each triangle into the plane frame and scales its XY to Clipper integers.</summary>
    private static IEnumerable<(Point64 p1, Point64 p2, Point64 p3)> ProjectTriangles(
        IEnumerable<(Pnt, Pnt, Pnt)> triangles, Trsf worldToPlane)
    {
        foreach (var (a, b, c) in triangles)
            yield return (ToPoint64(a.Transformed(worldToPlane)), ToPoint64(b.Transformed(worldToPlane)),
                ToPoint64(c.Transformed(worldToPlane)));
    }
}
