/*
 * Decides which faces of a solid body a projected artwork's engraving mask reaches, by comparing
 * axis-aligned boxes in body-local coordinates. Each body's face boxes and planarity are read once
 * from its binary BRep and cached against that byte array. TryGetArtworkFaces first uses coverage
 * reported by OrdinaryProjectionDisplayCoverage. For 3D engravings on a CustomBackingModel without
 * chart mapping whose mask is a compound, it boxes each stroke separately through FindStrokeFaces
 * and caches that result per artwork. Otherwise it tests one padded box around the whole mask; any
 * exception yields false.
 */
using System.Runtime.CompilerServices;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Helper;

namespace TELVIBEX.Core.Auxiliary;

/// <summary>Classifies which native workpiece faces a projected artwork can touch.</summary>
public static class WorkpieceDisplayMeshPolicy
{
    /// <summary>
    /// Min corner (X0,Y0,Z0) and max corner (X1,Y1,Z1) of a face's box in body-local coordinates;
    /// Planar is true only when the face's surface type is a plane.
    /// </summary>
    readonly record struct FaceBounds(bool Planar, double X0, double Y0, double Z0, double X1, double Y1, double Z1);

    /// <summary>
    /// Faces is left null when any face of the body cannot be read, and callers treat that as
    /// undetermined.
    /// </summary>
    sealed class Facts { public FaceBounds[] Faces; }

    /// <summary>
    /// Holds the last stroke result together with the inputs it came from, so a change in the faces
    /// array, the mask instance, the display signature or the placement forces a recompute.
    /// </summary>
    sealed class ArtworkCoverage
    {
        public FaceBounds[] Target;
        public TopoDS_Shape Geometry;
        public long Revision;
        public Trsf Placement;
        public int[] CurvedFaces;
        public bool Intersects;
    }

    /// <summary>Collects the faces whose boxes meet the padded box of each stroke; the result is cached per artwork.</summary>
    static bool FindStrokeFaces(Shape artwork, TopoDS_Shape geometry, Trsf placement, FaceBounds[] faces,
        out int[] curved)
    {
        // The table is keyed on the artwork instance and the entry lives as long as that artwork;
        // locking the entry serializes concurrent callers for the same artwork.
        ArtworkCoverage cache = ArtworkCache.GetValue(artwork, static _ => new ArtworkCoverage());
        lock (cache)
        {
            // Faces and geometry are compared by reference, so a new Facts array or a new mask
            // shape invalidates the entry even if their contents are equal.
            if (cache.Target != faces || !ReferenceEquals(cache.Geometry, geometry) ||
                cache.Revision != artwork.DisplaySignature || !placement.Equals(cache.Placement))
            {
                using TopLoc_Location location = new(placement);
                using TopoDS_Shape moved = geometry.Moved(location);
                using Bnd_HArray1OfBox bounds = new(1, faces.Length);
                for (int i = 0; i < faces.Length; ++i)
                {
                    FaceBounds face = faces[i];
                    using Bnd_Box box = new();
                    box.Update(face.X0, face.Y0, face.Z0, face.X1, face.Y1, face.Z1);
                    // The box array is 1-based, so face i is stored in slot i+1; Compare later
                    // returns these 1-based numbers.
                    bounds.SetValue(i + 1, box);
                }
                using Bnd_BoundSortBox index = new();
                index.Initialize(bounds);
                bool[] hits = new bool[faces.Length];
                void Visit(TopoDS_Shape piece)
                {
                    // Compounds are walked down to their leaf shapes so each stroke gets its own
                    // tight box, instead of one box that would also cover the gaps between
                    // strokes.
                    if (piece.ShapeType() == TopAbs_ShapeEnum.COMPOUND)
                        using (TopoDS_Iterator child = new(piece))
                            while (child.More()) { using TopoDS_Shape value = child.Value(); Visit(value); child.Next(); }
                    else
                    {
                        using Bnd_Box box = new();
                        BRepBndLib.AddOptimal(piece, box, false, false);
                        if (box.IsVoid()) return;
                        // Widens each stroke box by one unit, matching the one-unit pad of the
                        // whole-mask test in TryGetArtworkFaces.
                        box.SetGap(box.GetGap() + 1);
                        using TColStd_ListOfInteger list = index.Compare(box);
                        // Converts the 1-based face number from the index back to a 0-based face
                        // index.
                        foreach (int face in list) hits[face - 1] = true;
                    }
                }
                Visit(moved);
                List<int> curved2 = new();
                // Every hit counts for Intersects, but only curved faces are returned, as 0-based
                // indices.
                for (int i = 0; i < faces.Length; ++i) if (hits[i] && !faces[i].Planar) curved2.Add(i);
                cache.CurvedFaces = curved2.ToArray();
                cache.Intersects = Array.IndexOf(hits, true) >= 0;
                cache.Geometry = geometry;
                cache.Target = faces;
                cache.Placement = placement;
                cache.Revision = artwork.DisplaySignature;
            }
            // Returns a copy so callers cannot alter the cached array.
            curved = (int[])cache.CurvedFaces.Clone();
            return cache.Intersects;
        }
    }

    /// <summary>Reads per-face bounds and planarity of a native body BRep; faces stay null when a face is unreadable.</summary>
    static Facts ReadFacts(byte[] data)
    {
        using TopoDS_Shape shape = BRepExchange.ReadBinary(data);
        List<FaceBounds> faces = [];
        foreach (TopoDS_Face face in shape.Faces(true))
            using (face)
            {
                using Geom_Surface surface = BRep_Tool.Surface(face);
                // A single face without a surface makes the whole body undetermined, not just that
                // face.
                if (surface is null) return new Facts();
                using BRepAdaptor_Surface adaptor = new(face);
                using Bnd_Box box = new();
                // Boxes the exact geometry rather than any stored triangulation.
                BRepBndLib.Add(face, box, false);
                if (box.IsVoid()) return new Facts();
                Pnt min = box.CornerMin(), max = box.CornerMax();
                faces.Add(new FaceBounds(adaptor.GetSurfaceType() == GeomAbs_SurfaceType.Plane,
                    min.X, min.Y, min.Z, max.X, max.Y, max.Z));
            }
        return new Facts { Faces = faces.ToArray() };
    }

    /// <summary>
    /// Keyed by byte array identity: equal contents in a different array are read again.
    /// </summary>
    static readonly ConditionalWeakTable<byte[], Facts> Cache = new();
    static readonly ConditionalWeakTable<Shape, ArtworkCoverage> ArtworkCache = new();

    /// <summary>True when the artwork touches the body only on planar faces.</summary>
    public static bool IsArtworkConfinedToPlanarFaces(Body target, Shape artwork) =>
        TryGetArtworkFaces(target, artwork, out int[] curved, out _) && curved.Length == 0;

    /// <summary>
    /// Reports the curved body faces touched by the artwork and the body's face count.
    /// Returns false when the faces cannot be determined or the artwork touches none.
    /// </summary>
    public static bool TryGetArtworkFaces(Body target, Shape artwork, out int[] curvedFaces, out int faceCount)
    {
        curvedFaces = Array.Empty<int>();
        faceCount = 0;
        // Only solids carrying BRep data can be classified.
        if (target?.Shape is not Solid { Data: { } data } || artwork is null) return false;
        try
        {
            // ReadFacts runs once per data array; a result with null Faces is cached as well, so
            // an unreadable body is not reread.
            FaceBounds[] faces = Cache.GetValue(data, ReadFacts).Faces;
            if (faces is null || faces.Length == 0) return false;
            faceCount = faces.Length;
            TopoDS_Shape mask = artwork.GetEngravingBRep();
            if (mask is null || mask.IsNull() || artwork.HasErrors) return false;
            // A single out-of-range face index rejects the whole reported coverage; an empty list
            // means the artwork touches nothing.
            if (OrdinaryProjectionDisplayCoverage.TryRead(target, artwork, mask, faces.Length, out int[] witnessed))
            {
                List<int> exploredCurved = [];
                foreach (int face in witnessed)
                {
                    if (face < 0 || face >= faces.Length) return false;
                    if (!faces[face].Planar) exploredCurved.Add(face);
                }
                curvedFaces = exploredCurved.ToArray();
                return witnessed.Length != 0;
            }
            if (artwork is IEngravable { Engraving: { Enable3D: true, Model3D: CustomBackingModel landmarks } } &&
                landmarks is not { HasChartMapping: true } && mask.ShapeType() == TopAbs_ShapeEnum.COMPOUND &&
                faces.Length > 1)
            {
                // Maps artwork coordinates into body-local ones: first the artwork placement, then
                // the inverse body transform, the same mapping as the two Moved calls below.
                Trsf inverse = target.GetTransformation().Inverted();
                Trsf placement = inverse.Multiplied(artwork.GetTransformation());
                try { return FindStrokeFaces(artwork, mask, placement, faces, out curvedFaces); }
                catch (Exception exception) when (exception is not OperationCanceledException and not OutOfMemoryException)
                {
                    // After a failure the code falls through to the whole-mask box test.
                    System.Diagnostics.Trace.TraceWarning("Cannot index projected strokes for {0}: {1}",
                        artwork.Guid, exception.Message);
                }
            }
            using TopLoc_Location artworkLocation = new(artwork.GetTransformation());
            using TopoDS_Shape placedMask = mask.Moved(artworkLocation);
            Trsf toLocal = target.GetTransformation().Inverted();
            using TopLoc_Location localLocation = new(toLocal);
            using TopoDS_Shape localMask = placedMask.Moved(localLocation);
            using Bnd_Box maskBox = new();
            BRepBndLib.AddOptimal(localMask, maskBox, false, false);
            if (maskBox.IsVoid()) return false;
            Pnt min = maskBox.CornerMin(), max = maskBox.CornerMax();
            bool intersects = false;
            List<int> curved = [];
            for (int i = 0; i < faces.Length; ++i)
            {
                FaceBounds face = faces[i];
                // Two boxes overlap unless they are apart on some axis by more than one unit; for
                // example, face X range [0,10] against mask X range [10.5,20] still counts,
                // because 10 is not less than 9.5.
                if (face.X1 < min.X - 1 || face.X0 > max.X + 1 ||
                    face.Y1 < min.Y - 1 || face.Y0 > max.Y + 1 ||
                    face.Z1 < min.Z - 1 || face.Z0 > max.Z + 1) continue;
                intersects = true;
                if (!face.Planar) curved.Add(i);
            }
            curvedFaces = curved.ToArray();
            // True when any face box overlaps, even if all of them are planar and curvedFaces is
            // empty.
            return intersects;
        }
        catch
        {
            // Errors, including those from native geometry calls, are reported as undetermined.
            return false;
        }
    }
}
