/*
 * Loads a binary STL that holds more triangles than allowed and rebuilds its flat bottom, the
 * faces lying exactly at the lowest Z, with fewer triangles so the mesh can fit the limit. Read
 * makes two passes over the triangle data. The first pass finds that Z, counts fully flat faces
 * and records where side walls touch the plane. The second pass sends flat faces in batches to
 * TryCompact and appends every other face unchanged. TryCompact keeps only a batch's outer
 * boundary and re-triangulates it, and it returns null whenever the new faces could not join the
 * side walls the same way.
 */
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Diagnostics;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Core.Relief;

/// <summary>Reads binary STL triangles and re-triangulates the flat base at the exact minimum Z with fewer faces.</summary>
internal static class StlPlanarBaseCompactor
{
    /// <summary>
    /// Flat faces are compacted per batch of this size, so each batch is re-triangulated on its own
    /// rather than the whole base at once.
    /// </summary>
    private const int BatchSize = 8192;
    /// <summary>
    /// Cap on both contact sets; passing it sets a flag that makes Read reject the file after the
    /// first pass.
    /// </summary>
    private const int MaximumContacts = 262144;

    /// <summary>
    /// Expects the stream at the first triangle, just after the 84-byte header. Returns at most
    /// limit triangles and reports progress as first pass 0..length/2 and second pass
    /// length/2..length.
    /// </summary>
    internal static List<(Pnt, Pnt, Pnt)> Read(Stream stream, int count, int limit, Action<long, long>? progress)
    {
        long start = stream.Position, length = stream.Length;
        int step = Math.Max(1, count / 100);
        double baseZ = double.PositiveInfinity;
        int bottomCount = 0;
        bool contactsExceeded = false;
        HashSet<(double, double)> contactVertices = new();
        HashSet<((double, double), (double, double))> contactEdges = new();

        // Contacts are base-plane points of triangles that touch the base without lying flat;
        // edges are stored in both directions so lookups ignore winding.
        void RememberContact(Pnt point, Pnt neighbour)
        {
            if (contactsExceeded || point.Z != baseZ)
                return;
            (double, double) from = Xy(point);
            contactVertices.Add(from);
            if (neighbour.Z == baseZ)
            {
                (double, double) to = Xy(neighbour);
                contactEdges.Add((from, to));
                contactEdges.Add((to, from));
            }
            // Once set, the early return keeps the flag set until a lower base Z resets it.
            contactsExceeded = contactVertices.Count > MaximumContacts || contactEdges.Count > MaximumContacts;
        }

        using (BinaryReader reader = new(stream, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            for (int index = 0; index < count; index++)
            {
                (Pnt first, Pnt second, Pnt third) = StlReader.ReadBinaryTriangle(reader);
                if (!Finite(first) || !Finite(second) || !Finite(third)) throw new InvalidDataException("STL contains a non-finite vertex coordinate.");
                double triangleZ = Math.Min(first.Z, Math.Min(second.Z, third.Z));
                // A lower triangle invalidates everything gathered for the previous base, so
                // counts, flag and contacts restart.
                if (triangleZ < baseZ)
                {
                    baseZ = triangleZ; bottomCount = 0; contactsExceeded = false;
                    contactVertices.Clear(); contactEdges.Clear();
                }

                if (triangleZ == baseZ)
                {
                    if (first.Z == baseZ && second.Z == baseZ && third.Z == baseZ) bottomCount++;
                    else { RememberContact(first, second); RememberContact(second, third); RememberContact(third, first); }
                }
                if ((index + 1) % step == 0 && progress != null) progress(stream.Position / 2, length);
            }
            // The non-flat faces alone must stay below limit; compaction can only shrink flat
            // faces.
            if (contactsExceeded || count - bottomCount >= limit) throw TooManyTriangles();

            // Output size is projected at 72 bytes per triangle for the full limit before any list
            // is allocated.
            long projectedBytes = 72L * limit;
            SurfaceMeshMemoryBudget.Decision memory = ModelScaleMemoryBudget.Evaluate(projectedBytes, projectedBytes, SurfaceMeshMemoryBudget.CaptureCurrent());
            if (!memory.Allowed) throw new InvalidDataException(Tr.T("Stl_Error_ImportMemory"));
            // start was captured before the first pass, so this rewinds to the first triangle.
            stream.Position = start;
            if (progress != null) progress(length / 2, length);

            List<(Pnt, Pnt, Pnt)> merged = new(limit);
            List<(Pnt, Pnt, Pnt)> patch = new(BatchSize);
            void AppendPatch()
            {
                // A null result keeps the batch's original triangles.
                List<(Pnt, Pnt, Pnt)>? compacted = TryCompact(patch, baseZ, contactVertices, contactEdges);
                List<(Pnt, Pnt, Pnt)> source = compacted ?? patch;
                if (source.Count > limit - merged.Count) throw TooManyTriangles();
                merged.AddRange(source);
                patch.Clear();
            }

            for (int index = 0; index < count; index++)
            {
                (Pnt first, Pnt second, Pnt third) = StlReader.ReadBinaryTriangle(reader);
                // Uses the same exact equality as the first pass, so both passes agree on which
                // faces belong to the base.
                if (first.Z == baseZ && second.Z == baseZ && third.Z == baseZ)
                {
                    patch.Add((first, second, third));
                    if (patch.Count == BatchSize) AppendPatch();
                }
                else
                {
                    // Each face kept unchanged takes one slot, and overflowing the limit fails
                    // immediately.
                    if (merged.Count == limit) throw TooManyTriangles();
                    merged.Add((first, second, third));
                }
                if ((index + 1) % step == 0 && index + 1 < count && progress != null) progress(length / 2 + stream.Position / 2, length);
            }
            if (patch.Count != 0) AppendPatch();
            if (progress != null) progress(length, length);
            HardwareRuntimeLog.Write("Stl.Import.PlanarBase", null,
                new Dictionary<string, object?> { ["sourceFaces"] = count, ["resultFaces"] = merged.Count, ["planarBaseFaces"] = bottomCount }, null);
            return merged;
        }
    }

    /// <summary>
    /// Returns replacement triangles for a flat patch, or null when the patch cannot be safely
    /// rebuilt, for example with fewer than three faces or mixed winding.
    /// </summary>
    private static List<(Pnt, Pnt, Pnt)>? TryCompact(List<(Pnt, Pnt, Pnt)> patch, double z,
        HashSet<(double X, double Y)> contactVertices,
        HashSet<((double X, double Y) From, (double X, double Y) To)> contactEdges)
    {
        if (patch.Count < 3) return null;
        var boundary = new HashSet<((double X, double Y) From, (double X, double Y) To)>();
        var required = new HashSet<((double X, double Y) From, (double X, double Y) To)>();
        var touched = new HashSet<(double X, double Y)>();
        // The first triangle's orientation is the reference, where +1 means counter-clockwise seen
        // from +Z.
        int windingSign = Math.Sign(Cross(Xy(patch[0].Item1), Xy(patch[0].Item2), Xy(patch[0].Item3)));
        if (windingSign == 0) return null;
        // Toggles a directed edge into boundary and records contact points and contact edges that
        // the patch touches.
        bool Add((double X, double Y) a, (double X, double Y) b)
        {
            if (contactVertices.Contains(a)) touched.Add(a);
            if (contactEdges.Contains((a, b))) required.Add((a, b));
            return Toggle(boundary, (a, b));
        }
        foreach ((Pnt first, Pnt second, Pnt third) in patch)
        {
            var a = Xy(first); var b = Xy(second); var c = Xy(third);
            // Each face must wind like the first; a false Toggle means a repeated directed edge,
            // which is non-manifold.
            if (windingSign * Cross(a, b, c) <= 0.0 || !Add(a, b) || !Add(b, c) || !Add(c, a)) return null;
        }
        // A side-wall edge that became interior would lose its partner edge after
        // re-triangulation.
        if (boundary.Count < 3 || !required.IsSubsetOf(boundary)) return null;

        var next = new Dictionary<(double X, double Y), (double X, double Y)>(boundary.Count);
        foreach (((double X, double Y) from, (double X, double Y) to) in boundary)
        {
            // A vertex with two outgoing boundary edges pinches loops together, so tracing would
            // be ambiguous.
            if (!next.TryAdd(from, to)) return null;
            touched.Remove(from);
        }
        // Any touched contact vertex left here is interior to the patch and would vanish from the
        // new faces.
        if (touched.Count != 0) return null;

        List<(Pnt, Pnt, Pnt)> result = new(Math.Min(patch.Count, boundary.Count));
        HashSet<((double X, double Y) From, (double X, double Y) To)> pending = new(boundary);
        foreach (var edge in boundary)
        {
            var start = edge.From;
            if (!next.ContainsKey(start)) continue;
            List<Pnt> contour = new();
            var cursor = start;
            // Twice the signed loop area as a fan from start; for the unit square
            // (0,0),(1,0),(1,1),(0,1) it gives 0+1+1+0 = 2.
            double loopArea = 0.0;
            do
            {
                contour.Add(new Pnt(cursor.X, cursor.Y, z));
                if (!next.Remove(cursor, out var destination)) return null;
                loopArea += Cross(start, cursor, destination);
                cursor = destination;
            } while (cursor != start);
            // Loops wound against the faces, such as holes, are rejected.
            if (contour.Count < 3 || windingSign * loopArea <= 0.0) return null;
            List<int> indices = new(contour.Count);
            for (int index = 0; index < contour.Count; index++) indices.Add(index);
            List<(int A, int B, int C)>? local = StlMeshRepair.TriangulatePlanarLoop(indices, contour);
            // Compaction must strictly lower the face count, or the original is kept.
            if (local == null || result.Count + local.Count >= patch.Count) return null;
            foreach ((int first, int second, int third) in local)
            {
                (Pnt A, Pnt B, Pnt C) triangle = (contour[first], contour[second], contour[third]);
                double sign = windingSign * Cross(Xy(triangle.A), Xy(triangle.B), Xy(triangle.C));
                if (sign == 0.0) return null;
                if (sign < 0.0) (triangle.B, triangle.C) = (triangle.C, triangle.B);
                // Each new edge cancels the matching boundary edge or pairs with a neighbour's
                // reverse edge, so an empty set proves the same outline and manifold interior.
                if (!Toggle(pending, (Xy(triangle.B), Xy(triangle.A))) ||
                    !Toggle(pending, (Xy(triangle.C), Xy(triangle.B))) ||
                    !Toggle(pending, (Xy(triangle.A), Xy(triangle.C)))) return null;
                result.Add(triangle);
            }
        }
        return pending.Count == 0 ? result : null;
    }

    /// <summary>
    /// Removes the reverse edge if present, otherwise adds the edge; false means the same directed
    /// edge was already there.
    /// </summary>
    private static bool Toggle(
        HashSet<((double X, double Y) From, (double X, double Y) To)> boundary,
        ((double X, double Y) From, (double X, double Y) To) edge)
        => boundary.Remove((edge.To, edge.From)) || boundary.Add(edge);

    private static (double X, double Y) Xy(Pnt point) => (point.X, point.Y);
    private static bool Finite(Pnt point) => double.IsFinite(point.X) && double.IsFinite(point.Y) && double.IsFinite(point.Z);
    /// <summary>
    /// Z of the 2D cross product; Cross((0,0),(1,0),(0,1)) = 1, positive for counter-clockwise.
    /// </summary>
    private static double Cross((double X, double Y) origin, (double X, double Y) a, (double X, double Y) b) =>
        (a.X - origin.X) * (b.Y - origin.Y) - (a.Y - origin.Y) * (b.X - origin.X);
    private static InvalidDataException TooManyTriangles() => new(Tr.T("Stl_Error_TooManyTriangles"));
}
