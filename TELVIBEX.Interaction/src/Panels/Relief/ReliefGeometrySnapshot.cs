/*
 * Takes an independent copy of a body's or shape's geometry, so it can be sliced into a relief
 * stack later without depending on the live object. A snapshot holds one form: mesh triangles with
 * the body transform, cloned binary solid data with the body transform, or a copied BRep. For a
 * body, that BRep copy is already moved into world space. ExtractTriangles turns whichever form is
 * present into world-space triangles, and CreateStack slices them. Dispose releases only the BRep
 * copy and blocks further extraction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Occt.Helper;

namespace TELVIBEX.Interaction.Panels.Relief
{
    internal sealed class ReliefGeometrySnapshot : IDisposable
    {
        /// <summary>
        /// Copied shape owned by this snapshot and released in Dispose; its triangles need no
        /// further transform.
        /// </summary>
        private readonly TopoDS_Shape? _IndependentWorldBRep;
        private readonly byte[]? _SolidData;
        /// <summary>
        /// Body-space triangles, moved by _MeshTransform on each extraction.
        /// </summary>
        private readonly (Pnt, Pnt, Pnt)[]? _MeshTriangles;
        private readonly Trsf _MeshTransform;
        private bool _Disposed;
        /// <summary>
        /// Linear deflection and angle used to mesh a captured solid that is not already a mesh
        /// projection target.
        /// </summary>
        internal const double SolidProcessingDeflection = 0.05, SolidProcessingAngle = 0.2;

        private ReliefGeometrySnapshot(TopoDS_Shape independentWorldBRep) =>
            _IndependentWorldBRep = independentWorldBRep;

        private ReliefGeometrySnapshot((Pnt, Pnt, Pnt)[] triangles, Trsf transform)
        {
            _MeshTriangles = triangles;
            _MeshTransform = transform;
        }

        private ReliefGeometrySnapshot(byte[] solidData, Trsf transform)
        {
            _SolidData = solidData;
            _MeshTransform = transform;
        }

        /// <summary>
        /// Returns null when the body has no shape, an empty mesh, empty solid data or no valid
        /// BRep. Mesh triangles and solid bytes are copied into new arrays, so later edits to the
        /// body do not reach the snapshot.
        /// </summary>
        internal static ReliefGeometrySnapshot? Capture(Body? body)
        {
            if (body?.Shape is null)
                return null;
            var transform = body.GetTransformation();
            switch (body.Shape)
            {
                case MeshShape mesh:
                    if (mesh.Triangles is not { Count: > 0 } triangles)
                        return null;
                    return new(triangles.ToArray(), transform);
                // 实心体：只捕获几何二进制。
                case Solid solid:
                    if (solid.Data is not { Length: > 0 } data)
                        return null;
                    return new((byte[])data.Clone(), transform);
            }
            var brep = body.Shape.GetBRep();
            if (brep is null || brep.IsNull() || brep.IsDisposed()) return null;
            // The copy builder and its unmoved result are disposed at the end of the scope; only
            // the moved shape is kept.
            using var independentBRep = new BRepBuilderAPI_Copy(brep, true, true);
            using var copiedWorld = independentBRep.Shape();
            if (copiedWorld is null || copiedWorld.IsNull() || copiedWorld.IsDisposed())
                return null;
            // Moving by the body transform puts the copy in world space, which is why
            // ExtractTriangles applies no transform to it.
            var movedWorld = copiedWorld.Moved(new TopLoc_Location(transform));
            return movedWorld is null || movedWorld.IsNull() ? null : new(movedWorld);
        }

        /// <summary>
        /// Keeps the shape's own placement with no extra transform. A failed copy is disposed here;
        /// a good copy is owned by the new snapshot.
        /// </summary>
        internal static ReliefGeometrySnapshot? Capture(TopoDS_Shape shape)
        {
            if (shape is null || shape.IsNull() || shape.IsDisposed()) return null;
            using var independentBRep = new BRepBuilderAPI_Copy(shape, true, true);
            var copiedWorld = independentBRep.Shape();
            if (copiedWorld is null || copiedWorld.IsNull() || copiedWorld.IsDisposed())
            {
                try { copiedWorld?.Dispose(); } catch { }
                return null;
            }
            return new(copiedWorld);
        }

        internal static ReliefGeometrySnapshot? CaptureTriangles(IReadOnlyList<(Pnt, Pnt, Pnt)>? triangles,
            Trsf transform) =>
            triangles is { Count: > 0 } ? new(triangles.ToArray(), transform) : null;

        /// <summary>
        /// Solid data is parsed and meshed again on every call, and the parsed shape is disposed
        /// once its triangles are taken.
        /// </summary>
        internal IReadOnlyList<(Pnt, Pnt, Pnt)> ExtractTriangles()
        {
            if (_Disposed) throw new ObjectDisposedException(nameof(ReliefGeometrySnapshot));
            IReadOnlyList<(Pnt, Pnt, Pnt)>? result = _MeshTriangles;
            if (_SolidData is not null)
            {
                using var captured = BRepExchange.ReadBinary(_SolidData);
                if (captured is null || captured.IsNull() || captured.IsDisposed())
                    throw new InvalidDataException("The captured solid contains no geometry.");
                // Shapes that are not already mesh projection targets are meshed with the
                // constants above, in parallel and without repair.
                if (!ProjectionHelper.IsMeshProjectionTarget(captured))
                    StepReader.PrepareDisplayMesh(captured, SolidProcessingDeflection, SolidProcessingAngle,
                        parallel: true, repair: false);
                result = ReliefSlicer.ExtractTriangles(captured);
            }
            // Mesh and solid triangles are both in body space, so each vertex gets the stored
            // transform here.
            if (result is not null)
            {
                var output = new List<(Pnt, Pnt, Pnt)>(result.Count);
                foreach (var (first, second, third) in result)
                    output.Add((first.Transformed(_MeshTransform), second.Transformed(_MeshTransform),
                        third.Transformed(_MeshTransform)));
                return output;
            }
            // BRep triangles are returned as extracted; when no form is present the result is an
            // empty list.
            return _IndependentWorldBRep is null ? [] : ReliefSlicer.ExtractTriangles(_IndependentWorldBRep);
        }

        /// <summary>
        /// Slices the captured world triangles into a whole stored slice stack with the given
        /// options; their Progress delegate reports the slicing.
        /// </summary>
        internal ReliefSliceStackData CreateStack(ReliefSliceOptions options)
            => ReliefSlicer.CaptureStack(ExtractTriangles(), options);

        /// <summary>
        /// Repeat calls return at once, and errors while disposing the BRep copy are ignored.
        /// </summary>
        public void Dispose()
        {
            if (_Disposed)
                return;
            _Disposed = true;
            try { _IndependentWorldBRep?.Dispose(); } catch { }
        }
    }
}
