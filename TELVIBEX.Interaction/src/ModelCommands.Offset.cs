using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using Shape2D = TELVIBEX.Core.Shapes.Shape2D;

namespace TELVIBEX.Interaction
{
    public static partial class ModelCommands
    {
        /// <summary>
        /// Offsets the outlines of the 2D bodies in world space, repeatCount times, each pass
        /// distanceMm further out (or in), and keeps every pass in one OffsetShape body on the first
        /// source's layer and pen. A body that draws polylines is offset from them; any other from
        /// its placed BRep. One undo step, which also deletes the sources when deleteOriginal is
        /// set. False when nothing could be offset.
        /// </summary>
        private static bool _ApplyOutlineExpansion(
            InteractiveContext context,
            List<Body> bodies,
            double distanceMm,
            int repeatCount,
            bool inside,
            bool arcCorner,
            bool deleteOriginal)
        {
            var document = context?.Document;
            if (document == null || bodies == null || repeatCount < 1 ||
                !OffsetAlgorithm2D.IsOffsetDistanceValid(distanceMm * repeatCount))
                return false;
            var sources = bodies.Where(body => body?.Shape is Shape2D && document.Contains(body)).ToList();
            if (sources.Count == 0)
                return false;

            var lines = new List<(Pnt2d Start, Pnt2d End)>();
            foreach (var body in sources)
            {
                var world = body.Shape is IDisplay2DProvider provider
                    ? _TransformOffsetPolylines(provider.GetDisplayPolylines(), body.GetTransformation())
                    : null;
                var brep = world == null ? body.GetTransformedBRep() : null;
                for (int pass = 1; pass <= repeatCount; pass++)
                {
                    // Closed outlines follow the sign of the distance, so inside is negative.
                    double signed = (inside ? -distanceMm : distanceMm) * pass;
                    if (world != null)
                    {
                        var offset = OffsetAlgorithm2D.OffsetPolylines(world, signed, arcCorner, inside);
                        if (offset != null)
                            lines.AddRange(offset.Select(line => (line.From, line.To)));
                    }
                    else if (brep != null && !brep.IsNull())
                    {
                        var offset = OffsetAlgorithm2D.Offset(brep, signed, arcCorner, inside);
                        if (offset != null && !offset.IsNull())
                            lines.AddRange(_ExtractEdgesAsLines(offset));
                    }
                }
            }
            if (lines.Count == 0)
                return false;

            var first = sources[0];
            var original = (Shape2D)first.Shape;
            string originalTypeName = original.GetType().Name;
            OffsetShape offsetShape;
            try
            {
                offsetShape = OffsetShape.Create(lines, _CloneShape2D(original), distanceMm, inside, arcCorner,
                    originalTypeName, repeatCount);
            }
            catch (ArgumentException)
            {
                // Degenerate or oversized results leave the document as it was.
                return false;
            }

            // Earlier pending edits are sealed first, so the offset is an undo step of its own.
            var undoHandler = document.UndoHandler;
            if (undoHandler.CreatePendingCheckpoint() != 0)
                undoHandler.Commit();
            var selection = context.WorkspaceController?.Selection;
            Body newBody;
            using (new ProcessingScope(null, "Offset 2D shape(s)", MessageHandler.ProcessingKind.Modify))
            {
                newBody = Body.Create(offsetShape);
                newBody.PenNumber = first.PenNumber;
                if (first.Layer != null)
                    newBody.Layer = first.Layer;
                if (deleteOriginal)
                {
                    var toDelete = sources.Cast<InteractiveEntity>().ToArray();
                    selection?.ChangeEntitySelection(Array.Empty<InteractiveEntity>(), toDelete);
                    document.SafeDelete(toDelete);
                }
                document.Add(newBody, true);
                undoHandler.Commit();
            }

            selection?.SelectEntities(new InteractiveEntity[] { newBody });
            _DebugOffsetCommandResult(sources, offsetShape, newBody, lines, originalTypeName);
            context.WorkspaceController?.Invalidate();
            return true;
        }
    }
}
