/*
 * Computes axis-aligned bounds for workspace bodies, with a hidden-shape test alongside.
 * TryGetWorldBox tries four sources in order: a planar path for groups, exact B-Rep bounds for
 * solids, rotated vertices for indexed meshes, and the four transformed corners of a 2D shape's
 * local bounds from TryGetShapeLocalBounds. Solid and mesh results are kept in
 * ConditionalWeakTables keyed by the Solid or Body. They are reused while the source data and
 * rotation are unchanged, and the body position is added on each call. Every returned Bnd_Box is
 * newly created, and the caller disposes it, as TryGetWorldCenter does.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Utilities
{
    /// <summary>
    /// Analytical 2D display bounds for the fast workspace preview. These helpers avoid full exact
    /// B-Rep construction and OCCT mesh generation for primitive body shapes.
    /// </summary>
    public static class LightweightBoundsHelper
    {
        /// <summary>
        /// Returns whether the shape is hidden in the workspace: delay timers, ports, extension axes,
        /// and groups composed only of such hidden shapes, at any nesting depth.
        /// </summary>
        public static bool IsWorkspaceHiddenShape(TELVIBEX.Core.Shapes.Shape shape)
        {
            // Timers, ports and extension axes are hidden outright; only groups are examined
            // further.
            if (shape is DelayTimer || shape is InputPort || shape is OutputPort ||
                shape is ExtensionAxis)
                return true;
            // Any other non-group shape, a group with null children, or an empty group counts as
            // visible, so an empty group is not hidden.
            if (shape is not Group2D group || group.Children == null || group.Children.Count == 0)
                return false;
            foreach (var child in group.Children)
            {
                // One null entry, null shape or visible descendant makes the whole group visible;
                // the recursion reaches nested groups at any depth.
                if (child?.Shape == null || !IsWorkspaceHiddenShape(child.Shape))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Bounds after rotation but before the body position is added; a ConditionalWeakTable
        /// entry lives only as long as its body.
        /// </summary>
        private static readonly ConditionalWeakTable<Body, MeshBounds> MeshBoundsByBody = new();
        /// <summary>
        /// Unrotated exact bounds per Solid, shared by every identity-rotation body that holds the
        /// same solid.
        /// </summary>
        private static readonly ConditionalWeakTable<Solid, SolidBounds> SolidLocalBounds = new();
        /// <summary>
        /// Exact bounds after a body's non-identity rotation, kept per body because each body can
        /// have its own rotation.
        /// </summary>
        private static readonly ConditionalWeakTable<Body, SolidBounds> SolidBoundsByBody = new();

        /// <summary>
        /// Rotated min/max corners, valid only for the stored Mesh reference and Rotation; a
        /// different mesh instance or rotation triggers a rescan.
        /// </summary>
        private sealed class MeshBounds
        {
            internal IndexedMesh Mesh;
            internal Quaternion Rotation;
            internal Pnt Min;
            internal Pnt Max;
        }

        /// <summary>
        /// Exact B-Rep corners, valid only while Valid is set and Shape, Data and Signature still
        /// match the solid, as IsCurrentSolidBounds checks; Rotation matters only in the per-body
        /// table.
        /// </summary>
        private sealed class SolidBounds
        {
            internal Solid Shape;
            internal byte[] Data;
            internal long Signature;
            internal Quaternion Rotation;
            internal Pnt Min;
            internal Pnt Max;
            internal bool Valid;
        }

        /// <summary>
        /// The first specialised path that succeeds supplies the box; each failing one leaves box
        /// null, so box is only rebuilt below when all three fail.
        /// </summary>
        public static bool TryGetWorldBox(Body body, out Bnd_Box box)
        {
            if (TryGetGroupWorldBox(body, out box) ||
                TryGetSolidWorldBox(body, out box) ||
                TryGetMeshWorldBox(body, out box))
            {
                return true;
            }

            // For other 2D shapes, the four local corners pass through the full body transform and
            // the box encloses them, so a rotated rectangle yields its enclosing axis-aligned box.
            Pnt[] corners;
            if (!TryGetWorldCorners(body, out corners))
            {
                return false;
            }

            box = new Bnd_Box();
            foreach (var corner in corners)
            {
                box.Add(corner);
            }
            return !box.IsVoid();
        }

        /// <summary>Returns the shape's 2D bounds in its local coordinates.</summary>
        public static bool TryGetShapeLocalBounds(
            Shape2D shape,
            out double minX, out double minY, out double maxX, out double maxY)
        {
            // Zeroed so a shape matched by no branch returns false with all four bounds at zero.
            minX = minY = maxX = maxY = 0;
            if (shape is ImageGeneratedShape preview)
            {
                // Sizes are made positive and at least 0.01, so a zero-size or mirrored image
                // still has area; Math.Max passes NaN through, and the finiteness check below
                // catches it.
                double width = Math.Max(Math.Abs(preview.PhysicalWidth), 0.01);
                double height = Math.Max(Math.Abs(preview.PhysicalHeight), 0.01);
                // Bitmap mode ignores skew; otherwise each skew angle becomes a shear factor.
                double skewX = preview.IsBitmapMode ? 0 : Math.Tan(preview.SkewAngle);
                double skewY = preview.IsBitmapMode ? 0 : Math.Tan(preview.SkewAngleY);
                if (!double.IsFinite(width) || !double.IsFinite(height) ||
                    !double.IsFinite(skewX) || !double.IsFinite(skewY))
                {
                    return false;
                }
                // Shear moves the far edge by the other dimension times the factor. For example,
                // width 2, height 1 and skewX 1 (tan 45°) give extraX 1, so X spans 0 to 3; with
                // skewX -1 it spans -1 to 2.
                double extraX = height * skewX;
                double extraY = width * skewY;
                minX = Math.Min(0, extraX);
                minY = Math.Min(0, extraY);
                maxX = Math.Max(width, width + extraX);
                maxY = Math.Max(height, height + extraY);
                return true;
            }

            if (shape is Point2D point)
            {
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Y))
                {
                    return false;
                }
                // A point gets a square 0.01 wide, so its box is never degenerate.
                const double halfExtent = 0.005;
                minX = point.X - halfExtent;
                minY = point.Y - halfExtent;
                maxX = point.X + halfExtent;
                maxY = point.Y + halfExtent;
                return true;
            }

            if (shape is TELVIBEX.Core.Shapes.Primitives.Spiral spiral)
            {
                // The radii get the same positivity and 0.01 floor as image sizes before the
                // envelope is taken with the spiral's drawing matrix.
                double radiusX = Math.Max(Math.Abs(spiral.RadiusX), 0.01);
                double radiusY = Math.Max(Math.Abs(spiral.RadiusY), 0.01);
                if (!double.IsFinite(radiusX) || !double.IsFinite(radiusY))
                {
                    return false;
                }
                var envelope = TELVIBEX.Core.Shapes.Primitives.Spiral.Envelope(spiral.DrawingTransform.Matrix, radiusX, radiusY);
                minX = envelope.XMin;
                minY = envelope.YMin;
                maxX = envelope.XMax;
                maxY = envelope.YMax;
                return true;
            }

            if (shape is Sketch sketch)
            {
                // Only finite vertices count; the extremes are seeded from opposite ends so the
                // first vertex sets both.
                bool found = false;
                minX = minY = double.MaxValue;
                maxX = maxY = double.MinValue;
                foreach (var vertex in sketch.Points.Values)
                {
                    if (!double.IsFinite(vertex.X) || !double.IsFinite(vertex.Y))
                    {
                        continue;
                    }
                    minX = Math.Min(minX, vertex.X);
                    minY = Math.Min(minY, vertex.Y);
                    maxX = Math.Max(maxX, vertex.X);
                    maxY = Math.Max(maxY, vertex.Y);
                    found = true;
                }
                // A sketch with no finite vertex still succeeds, getting the same 0.01 square
                // around the origin that a point would get.
                if (!found)
                {
                    minX = minY = -0.005;
                    maxX = maxY = 0.005;
                }
                return true;
            }

            // Paths and groups report their own bounds, and their methods decide success.
            if (shape is PathCurve pathCurve)
            {
                return pathCurve.TryGetBakedTransformedBounds(out minX, out minY, out maxX, out maxY);
            }

            if (shape is Group2D group)
            {
                return group.TryGetLightweightLocalBounds(out minX, out minY, out maxX, out maxY);
            }

            // Any other display provider uses its reported bounds or its polylines; shapes that
            // are not providers return false.
            return shape is IDisplay2DProvider provider &&
                   TryGetDisplayProviderLocalBounds(provider, out minX, out minY, out maxX, out maxY);
        }

        /// <summary>
        /// Takes the provider's own bounds when they are valid, and otherwise the extent of its
        /// polyline points.
        /// </summary>
        private static bool TryGetDisplayProviderLocalBounds(
            IDisplay2DProvider provider,
            out double minX, out double minY, out double maxX, out double maxY)
        {
            minX = minY = maxX = maxY = 0;
            var bounds = provider.GetDisplayBounds();
            if (bounds.IsValid)
            {
                minX = bounds.XMin;
                minY = bounds.YMin;
                maxX = bounds.XMax;
                maxY = bounds.YMax;
                return true;
            }

            return TryGetDisplayPolylineLocalBounds(provider, out minX, out minY, out maxX, out maxY);
        }

        /// <summary>
        /// Scans every point of every non-null polyline, without the finiteness filter that the
        /// sketch path applies; returns false with zero outputs when the list is null, empty or
        /// holds no points.
        /// </summary>
        private static bool TryGetDisplayPolylineLocalBounds(
            IDisplay2DProvider provider,
            out double minX, out double minY, out double maxX, out double maxY)
        {
            minX = minY = maxX = maxY = 0;
            var polylines = provider.GetDisplayPolylines();
            if (polylines == null || polylines.Count == 0)
            {
                return false;
            }

            double localMinX = double.MaxValue;
            double localMinY = double.MaxValue;
            double localMaxX = double.MinValue;
            double localMaxY = double.MinValue;
            bool found = false;
            for (int i = 0; i < polylines.Count; i++)
            {
                var points = polylines[i];
                if (points == null)
                {
                    continue;
                }

                for (int p = 0; p < points.Length; p++)
                {
                    double x = points[p].X;
                    double y = points[p].Y;
                    if (x < localMinX) localMinX = x;
                    if (x > localMaxX) localMaxX = x;
                    if (y < localMinY) localMinY = y;
                    if (y > localMaxY) localMaxY = y;
                    found = true;
                }
            }

            if (!found)
            {
                return false;
            }

            minX = localMinX;
            minY = localMinY;
            maxX = localMaxX;
            maxY = localMaxY;
            return true;
        }

        /// <summary>
        /// Needs a Shape2D body. The local box at z=0 is mapped through the body transformation,
        /// and the corners are listed in order around the rectangle, so a rotated body yields a
        /// rotated quadrilateral.
        /// </summary>
        public static bool TryGetWorldCorners(Body body, out Pnt[] corners)
        {
            corners = null;
            if (!(body?.Shape is Shape2D shape))
            {
                return false;
            }

            double minX, minY, maxX, maxY;
            if (!TryGetShapeLocalBounds(shape, out minX, out minY, out maxX, out maxY))
            {
                return false;
            }

            var trsf = body.GetTransformation();
            corners = new[]
            {
                new Pnt(minX, minY, 0.0).Transformed(trsf),
                new Pnt(maxX, minY, 0.0).Transformed(trsf),
                new Pnt(maxX, maxY, 0.0).Transformed(trsf),
                new Pnt(minX, maxY, 0.0).Transformed(trsf)
            };
            return true;
        }

        public static bool TryGetWorldCenter(Body body, out Pnt center)
        {
            // The center is the midpoint of the world box on each axis; the box is disposed here
            // because the caller receives only the point.
            center = Pnt.Origin;
            Bnd_Box box;
            if (!TryGetWorldBox(body, out box))
            {
                // The failing path normally leaves box null, and the null-conditional dispose
                // covers either case.
                box?.Dispose();
                return false;
            }

            var min = box.CornerMin();
            var max = box.CornerMax();
            box.Dispose();
            center = new Pnt((min.X + max.X) * 0.5, (min.Y + max.Y) * 0.5, (min.Z + max.Z) * 0.5);
            return true;
        }

        /// <summary>
        /// Handles groups whose local plane keeps a constant Z. The 3D body transform is reduced to
        /// a 2D affine map, and the children are bounded in 2D.
        /// </summary>
        private static bool TryGetGroupWorldBox(Body body, out Bnd_Box box)
        {
            box = null;
            if (!(body?.Shape is Group2D group))
            {
                return false;
            }

            var trsf = body.GetTransformation();
            // Row 3, columns 1 and 2 are the Z contributions of X and Y; if either exceeds the
            // tolerance, the plane is tilted, a flat box would be wrong, and the next path is
            // tried.
            if (Math.Abs(trsf.Value(3, 1)) > 1e-10 || Math.Abs(trsf.Value(3, 2)) > 1e-10)
            {
                return false;
            }

            // With local z=0, world X and Y depend only on these four linear terms and the
            // translation column, so this affine map reproduces the body transform for the plane.
            var transform = new Affine2D
            {
                M11 = trsf.Value(1, 1),
                M12 = trsf.Value(1, 2),
                M21 = trsf.Value(2, 1),
                M22 = trsf.Value(2, 2),
                Tx = trsf.Value(1, 4),
                Ty = trsf.Value(2, 4)
            };

            var bounds = DisplayBounds2D.Empty;
            // A fresh active set guards against a group that contains itself. Children that add no
            // points leave bounds at Empty, and only a valid result is used.
            if (!AddGroupBounds(group, transform, new HashSet<Group2D>(), ref bounds) || !bounds.IsValid)
            {
                return false;
            }

            // Because Z does not vary with X or Y, every transformed point takes the translation
            // Z, which gives a flat box.
            double z = trsf.Value(3, 4);
            box = new Bnd_Box(new Pnt(bounds.XMin, bounds.YMin, z), new Pnt(bounds.XMax, bounds.YMax, z));
            return true;
        }

        /// <summary>
        /// Gives exact solid bounds, rotated and then offset by the body position; the costly B-Rep
        /// bound is recomputed only when the solid data or the rotation changes.
        /// </summary>
        public static bool TryGetSolidWorldBox(Body body, out Bnd_Box box)
        {
            box = null;
            if (!(body?.Shape is Solid solid) || solid.Data == null)
            {
                return false;
            }

            SolidBounds cache;
            var rotation = body.Rotation;
            // An identity rotation (W of ±1 with a zero vector part) uses the shared unrotated
            // cache; the comparison is exact, so a near-identity rotation takes the per-body path.
            if (rotation.X == 0 && rotation.Y == 0 && rotation.Z == 0 && Math.Abs(rotation.W) == 1.0)
            {
                if (!TryGetSolidLocalBounds(solid, out cache))
                {
                    return false;
                }
            }
            else
            {
                cache = SolidBoundsByBody.GetValue(body, _ => new SolidBounds());
                // Recomputes when the solid, its data array, its display signature or the rotation
                // differ from the cached ones.
                if (!IsCurrentSolidBounds(cache, solid) || !cache.Rotation.IsEqual(rotation))
                {
                    // Invalidated before any early return, so a failed recompute is never taken
                    // for current data.
                    cache.Valid = false;
                    var brep = solid.GetBRep();
                    if (brep == null || brep.IsNull())
                    {
                        return false;
                    }
                    // The B-Rep is moved by the rotation alone, not the position, so the cached
                    // box stays valid while the body only translates; the moved copy is disposed
                    // after bounding.
                    using (var oriented = brep.Moved(new TopLoc_Location(new Trsf(rotation, new Vec(0, 0, 0)))))
                    {
                        if (!ComputeSolidBounds(cache, solid, oriented))
                        {
                            return false;
                        }
                        // The rotation is recorded only after a successful compute.
                        cache.Rotation = rotation;
                    }
                }
            }

            // Both branches yield rotated local bounds, and the position is added here; cached min
            // (-1,-1,0) with position (5,0,2) gives (4,-1,2).
            var offset = body.Position.ToVec();
            box = new Bnd_Box(cache.Min.Translated(offset), cache.Max.Translated(offset));
            return true;
        }

        /// <summary>
        /// Bounds an indexed mesh by rotating every vertex; a shape that can't supply an indexed
        /// mesh, or a mesh with no vertices, falls through to the next path.
        /// </summary>
        public static bool TryGetMeshWorldBox(Body body, out Bnd_Box box)
        {
            box = null;
            var meshShape = body?.Shape as MeshShape;
            IndexedMesh mesh;
            if (meshShape == null || !meshShape.TryGetIndexedMesh(out mesh) || mesh.Vertices.Length == 0)
            {
                return false;
            }
            var cache = MeshBoundsByBody.GetValue(body, _ => new MeshBounds());
            var rotation = body.Rotation;
            // The scan reruns only when the mesh instance or the rotation changes, so replacing
            // the mesh object is what refreshes the bounds.
            if (!ReferenceEquals(cache.Mesh, mesh) || !cache.Rotation.IsEqual(rotation))
            {
                var trsf = new Trsf(rotation, new Vec(0.0, 0.0, 0.0));
                // Only the 3x3 rotation block is read, since the translation is zero; a 90° turn
                // about Z, for example, maps vertex (1,0,0) to (0,1,0).
                double m00 = trsf.Value(1, 1), m01 = trsf.Value(1, 2), m02 = trsf.Value(1, 3);
                double m10 = trsf.Value(2, 1), m11 = trsf.Value(2, 2), m12 = trsf.Value(2, 3);
                double m20 = trsf.Value(3, 1), m21 = trsf.Value(3, 2), m22 = trsf.Value(3, 3);
                // The infinities let the first vertex set every extreme; the vertex array was
                // already checked to be nonempty.
                double minX = double.PositiveInfinity;
                double minY = double.PositiveInfinity;
                double minZ = double.PositiveInfinity;
                double maxX = double.NegativeInfinity;
                double maxY = double.NegativeInfinity;
                double maxZ = double.NegativeInfinity;
                foreach (var vertex in mesh.Vertices)
                {
                    double x = m00 * vertex.X + m01 * vertex.Y + m02 * vertex.Z;
                    double y = m10 * vertex.X + m11 * vertex.Y + m12 * vertex.Z;
                    double z = m20 * vertex.X + m21 * vertex.Y + m22 * vertex.Z;
                    minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                    minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                    minZ = Math.Min(minZ, z); maxZ = Math.Max(maxZ, z);
                }
                cache.Min = new Pnt(minX, minY, minZ);
                cache.Max = new Pnt(maxX, maxY, maxZ);
                cache.Mesh = mesh;
                cache.Rotation = rotation;
            }
            var offset = body.Position.ToVec();
            box = new Bnd_Box();
            // Adding both corners to an empty box encloses exactly the translated cached range.
            box.Add(cache.Min.Translated(offset));
            box.Add(cache.Max.Translated(offset));
            return true;
        }

        /// <summary>
        /// Data is compared by reference, so assigning a new array invalidates the entry;
        /// DisplaySignature catches changes reported through the signature.
        /// </summary>
        private static bool IsCurrentSolidBounds(SolidBounds cached, Solid solid)
        {
            return cached.Valid &&
                   ReferenceEquals(cached.Shape, solid) &&
                   ReferenceEquals(cached.Data, solid.Data) &&
                   cached.Signature == solid.DisplaySignature;
        }

        /// <summary>
        /// Validity is cleared first, so any failure leaves the entry invalid; a void or open box
        /// is rejected.
        /// </summary>
        private static bool ComputeSolidBounds(SolidBounds cached, Solid solid, TopoDS_Shape brep)
        {
            cached.Valid = false;
            if (brep == null || brep.IsNull())
            {
                return false;
            }

            using (var box = new Bnd_Box())
            {
                TELVIBEX.Occt.Helper.ExactShapeBounds.ComputeModel(brep, box);
                if (box.IsVoid() || box.IsOpen())
                {
                    return false;
                }
                // The gap is zeroed so CornerMin and CornerMax report the box without the Bnd_Box
                // enlargement margin.
                box.SetGap(0.0);
                cached.Min = box.CornerMin();
                cached.Max = box.CornerMax();
                cached.Shape = solid;
                cached.Data = solid.Data;
                cached.Signature = solid.DisplaySignature;
                cached.Valid = true;
                return true;
            }
        }

        /// <summary>
        /// Finds or creates the shared per-solid entry and recomputes it only when
        /// IsCurrentSolidBounds reports it stale.
        /// </summary>
        private static bool TryGetSolidLocalBounds(Solid solid, out SolidBounds cached)
        {
            cached = null;
            if (solid?.Data == null)
            {
                return false;
            }
            cached = SolidLocalBounds.GetValue(solid, _ => new SolidBounds());
            return IsCurrentSolidBounds(cached, solid) ||
                   ComputeSolidBounds(cached, solid, solid.GetBRep());
        }

        /// <summary>
        /// Gives the solid's local box with no body rotation or position applied; the caller owns
        /// the returned box.
        /// </summary>
        public static bool TryGetSolidLocalBox(Solid solid, out Bnd_Box box)
        {
            box = null;
            SolidBounds cached;
            if (!TryGetSolidLocalBounds(solid, out cached))
            {
                return false;
            }
            box = new Bnd_Box(cached.Min, cached.Max);
            return true;
        }

        /// <summary>
        /// Grows bounds by a shape's points under transform. Any failure, such as a cycle, a failed
        /// path or a non-finite point, aborts the whole group.
        /// </summary>
        private static bool AddGroupBounds(
            Shape2D shape,
            Affine2D transform,
            HashSet<Group2D> active,
            ref DisplayBounds2D bounds)
        {
            if (shape is Group2D group)
            {
                // active holds the groups on the current recursion path, so meeting one again
                // means a cycle. It is removed after its children, so the same group may still
                // appear in sibling branches.
                if (!active.Add(group))
                {
                    return false;
                }

                // Group scale joins the incoming transform, and each child's offset and rotation,
                // skew and mirror join that, so transforms stack level by level through nesting.
                var groupTransform = transform.Multiply(Affine2D.Scale(group.ScaleX, group.ScaleY));
                foreach (var entry in group.Children)
                {
                    if (entry?.Shape == null)
                    {
                        continue;
                    }

                    var local = Affine2D.Translate(entry.OffsetX, entry.OffsetY)
                        .Multiply(Affine2D.RotSkewMirror(entry.Rotation, entry.SkewX, entry.SkewY, entry.MirrorX, entry.MirrorY));
                    if (!AddGroupBounds(entry.Shape, groupTransform.Multiply(local), active, ref bounds))
                    {
                        return false;
                    }
                }
                active.Remove(group);
                return true;
            }

            // A path bounds its own geometry under the affine map.
            if (shape is PathCurve pathCurve)
            {
                DisplayBounds2D pathBounds = default;
                if (!pathCurve.TryGetAffineGeometryBounds(transform, out pathBounds))
                {
                    return false;
                }
                bounds = bounds.Union(pathBounds);
                return true;
            }

            // Polylines and rectangles contribute their transformed vertices.
            if (shape is PolyLine poly)
            {
                var runs = poly.GetDisplayPolylines();
                for (int i = 0; i < runs.Count; i++)
                {
                    var run = runs[i];
                    for (int p = 0; p < run.Length; p++)
                    {
                        if (!AddGroupBoundPoint(run[p].X, run[p].Y, transform, ref bounds))
                        {
                            return false;
                        }
                    }
                }
                return true;
            }

            if (shape is Rectangle rectangle)
            {
                foreach (var point in new[] { rectangle.Point0, rectangle.Point1, rectangle.Point2, rectangle.Point3 })
                {
                    if (!AddGroupBoundPoint(point.X, point.Y, transform, ref bounds))
                    {
                        return false;
                    }
                }
                return true;
            }

            // Other shapes add their local box corners. Transforming all four handles rotation and
            // skew, which gives the enclosing box of the resulting parallelogram.
            double minX, minY, maxX, maxY;
            if (!TryGetShapeLocalBounds(shape, out minX, out minY, out maxX, out maxY))
            {
                return false;
            }

            return AddGroupBoundPoint(minX, minY, transform, ref bounds) &&
                   AddGroupBoundPoint(maxX, minY, transform, ref bounds) &&
                   AddGroupBoundPoint(maxX, maxY, transform, ref bounds) &&
                   AddGroupBoundPoint(minX, maxY, transform, ref bounds);
        }

        /// <summary>
        /// Maps one point and grows bounds to include it; a non-finite result returns false, so
        /// infinity or NaN never enters the union.
        /// </summary>
        private static bool AddGroupBoundPoint(double x, double y, Affine2D transform, ref DisplayBounds2D bounds)
        {
            var point = transform.TransformPoint(x, y);
            if (!double.IsFinite(point.Item1) || !double.IsFinite(point.Item2))
            {
                return false;
            }
            bounds = bounds.Union(new DisplayBounds2D(point.Item1, point.Item2, point.Item1, point.Item2));
            return true;
        }
    }
}
