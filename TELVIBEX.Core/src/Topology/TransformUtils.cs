/*
 * Moves, turns and scales bodies and other transformable entities, using either a model edit
 * transaction or a direct write of Position and Rotation. Translation first widens the request to
 * all relief stock linked to it; translation and rotation then compute each target's new position
 * and rotation and hand them to TryApplyPlacements, which also sets requiresLegacyCommit for
 * direct writes that the caller must still commit. Scaling moves mesh vertices, resizes bodies
 * with surface resize bindings through a prepared edit, or applies a general transform to a
 * solid's binary B-rep data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TELVIBEX.Core.Laser;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;

namespace TELVIBEX.Core.Topology
{
    /// <summary>
    /// Provides utility methods for transforming entities such as translating, rotating, and positioning them in 3D
    /// space.
    /// </summary>
    public static class TransformUtils
    {
        /// <summary>
        /// Translates the specified entity by the given vector, updating its position accordingly.
        /// </summary>
        /// <remarks>This method modifies the entity's position in place. The translation applies only to
        /// the entity's position; other properties are unchanged.</remarks>
        /// <param name="entity">The entity to translate. Must implement ITransformable and will have its position updated by the specified
        /// translation vector.</param>
        /// <param name="vec">The translation vector to apply to the entity's position. Specifies the displacement in each axis.</param>
        public static void Translate(ITransformable entity, Vec vec)
        {
            // Only Position changes; rotation and linked relief stock are left alone, unlike
            // TryTranslate.
            entity.Position = entity.Position.Translated(vec);
        }

        /// <summary>
        /// Builds a frame at pivot whose axes follow DX, DY and DZ, so scaleX, scaleY and scaleZ
        /// act along those directions.
        /// </summary>
        public static bool ScaleBodyBRep(Body body, Pnt pivot, double scaleX, double scaleY, double scaleZ)
        {
            return ScaleBodyBRep(body, new Ax3(pivot, Dir.DZ, Dir.DX), scaleX, scaleY, scaleZ);
        }

        public static bool ScaleBodyBRep(Body body, Ax3 scaleFrame, double scaleX, double scaleY, double scaleZ)
        {
            // Any factor within 0.0001 of zero would flatten the body, so it rejects the call
            // before anything is read; negative factors pass.
            bool IsZero(double v) => System.Math.Abs(v) < 0.0001;

            if (IsZero(scaleX) || IsZero(scaleY) || IsZero(scaleZ))
                return false;

            if (body?.Shape is MeshShape mesh)
                return _ScaleMeshTriangles(body, mesh, scaleFrame, scaleX, scaleY, scaleZ);

            // A null body, a non-solid shape or a solid with no stored bytes returns false.
            if (!(body?.Shape is Solid geo) || geo.Data is not { Length: > 0 })
                return false;

            // Bodies in a model with at least one surface resize binding use a prepared frame
            // resize instead of the raw transform; any exception is traced and returns false.
            if (body.Model is not null && SurfaceResizeBindings.Find(body).Any())
            {
                try
                {
                    var prepared = geo.PrepareFrameResize(
                        body.Model,
                        body,
                        scaleFrame,
                        scaleX,
                        scaleY,
                        scaleZ);
                    return ObjectEditTransaction.Apply(
                        body.Model,
                        prepared);
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning("ScaleBodyBRep failed: {0}", ex);
                    return false;
                }
            }

            // frame composes the scale frame with the body placement, so the scaling below acts
            // along scaleFrame's axes while gt works in the coordinates frame maps from.
            var placement = body.GetTransformation();
            var placementFrame = new Trsf();
            placementFrame.SetTransformation(scaleFrame);
            var frame = placementFrame.Multiplied(placement);
            var frameInverse = frame.Inverted();
            var s = new[] { scaleX, scaleY, scaleZ };

            double DA(int r, int col) => s[r - 1] * frame.Value(r, col);

            // M is entry (row, col) of frameInverse × diag(s) × frame, where DA is diag(s) ×
            // frame; frame's implicit last row is 0 0 0 1, so only column 4 adds frameInverse's
            // translation. With frame identity and s = (2, 1, 1), M(1,1) is 2, M(2,2) is 1 and
            // each column 4 entry is 0.
            double M(int row, int col)
            {
                var value = 0.0;
                for (int k = 1; k <= 3; k++)
                    value += frameInverse.Value(row, k) * DA(k, col);

                if (col == 4)
                    value += frameInverse.Value(row, 4);

                return value;
            }

            // Unlike gp_Trsf, gp_GTrsf can hold unequal factors; only its 3x4 part is filled.
            var gt = new gp_GTrsf();
            for (int r = 1; r <= 3; r++)
            {
                gt.SetValue(r, 1, M(r, 1));
                gt.SetValue(r, 2, M(r, 2));
                gt.SetValue(r, 3, M(r, 3));
                gt.SetValue(r, 4, M(r, 4));
            }

            try
            {
                using var sh = TELVIBEX.Occt.Helper.BRepExchange.ReadBinary(geo.Data);
                if (sh == null || sh.IsNull())
                    return false;

                using var xform = new BRepBuilderAPI_GTransform(sh, gt, true);
                if (!xform.IsDone())
                    return false;

                var newSh = xform.Shape();
                if (newSh == null || newSh.IsNull())
                    return false;

                // Gets the source shape, the builder, the matrix and the largest absolute factor,
                // e.g. 3 for factors (2, -3, 0.5).
                SolidAffineBoundaryRepair.Preserve(
                    sh,
                    xform,
                    gt,
                    System.Math.Max(System.Math.Abs(scaleX), System.Math.Max(System.Math.Abs(scaleY), System.Math.Abs(scaleZ))));

                // A result that fails BRepCheck_Analyzer returns false and UpdateShape is never
                // called.
                using var an = new BRepCheck_Analyzer(newSh);
                if (!an.IsValid())
                    return false;

                geo.UpdateShape(newSh);
                return true;
            }
            catch (Exception)
            {
                // Any failure while reading, transforming or checking becomes false without
                // tracing, unlike the binding path.
                return false;
            }
        }

        /// <summary>
        /// Scales a mesh with the same frame composition as the solid path, then gives the mesh
        /// both the new triangles and the equivalent 3x4 matrix.
        /// </summary>
        private static bool _ScaleMeshTriangles(Body body, MeshShape mesh, Ax3 scaleFrame, double sx, double sy, double sz)
        {
            // Triangles not exposed as a read-only list of point triples are treated like an empty
            // mesh.
            var tris = mesh.Triangles as IReadOnlyList<(Pnt A, Pnt B, Pnt C)>;
            if (tris == null || tris.Count == 0)
                return false;

            var placement = body.GetTransformation();
            var placementFrame = new Trsf();
            placementFrame.SetTransformation(scaleFrame);
            var frame = placementFrame.Multiplied(placement);
            var frameInverse = frame.Inverted();

            Pnt ScaleWorld(Pnt p)
            {
                var local = p.Transformed(frame);
                local = new Pnt(local.X * sx, local.Y * sy, local.Z * sz);
                return local.Transformed(frameInverse);
            }

            var newTris = new List<(Pnt, Pnt, Pnt)>(tris.Count);
            foreach (var t in tris)
                newTris.Add((ScaleWorld(t.A), ScaleWorld(t.B), ScaleWorld(t.C)));

            // ScaleWorld is affine, so the images of the origin and the unit points give its
            // matrix in row-major 3x4 form: each column is a unit point's image minus the origin's
            // image, the last column is the origin's image. With frame identity and factors (2, 3,
            // 4), o is (0, 0, 0) and px is (2, 0, 0), so row one reads 2, 0, 0, 0.
            var o = ScaleWorld(Pnt.Origin);
            var px = ScaleWorld(new Pnt(1, 0, 0));
            var py = ScaleWorld(new Pnt(0, 1, 0));
            var pz = ScaleWorld(new Pnt(0, 0, 1));
            var matrix = new[]
            {
                px.X - o.X, py.X - o.X, pz.X - o.X, o.X,
                px.Y - o.Y, py.Y - o.Y, pz.Y - o.Y, o.Y,
                px.Z - o.Z, py.Z - o.Z, pz.Z - o.Z, o.Z,
            };

            return mesh.ApplyAffineTransform(matrix, newTris);
        }

        /// <summary>
        /// Rotates the specified entity around the given axis by the specified angle.
        /// </summary>
        /// <param name="entity">The entity to be rotated. Must implement ITransformable to support transformation.</param>
        /// <param name="rotationAxis">The axis around which to rotate the entity.</param>
        /// <param name="angle">The angle by which to rotate the entity around the specified axis.</param>
        public static void Rotate(ITransformable entity, Ax1 rotationAxis, double angle)
        {
            // The result is dropped; rotation never expands to linked relief stock.
            TryRotate([entity], rotationAxis, angle);
        }

        /// <summary>
        /// Returns the distinct request grown by each relief stock translation group of more than
        /// one member that shares a member with it, directly or through another group; groups come
        /// from every ReliefSliceShape body of each model owning a requested body. For request A
        /// and groups {A, B} and {B, C}, one pass adds B, the next adds C. linked turns true once
        /// any group is touched, even if it adds nothing, and without it the request is returned as
        /// is.
        /// </summary>
        internal static ITransformable[] ExpandReliefTranslationTargets(
            IEnumerable<ITransformable> targets,
            out bool linked)
        {
            var requested = targets.Distinct().ToArray();
            var unmoved = requested.OfType<Body>()
                .Select(body => body.Model)
                .OfType<Model>()
                .Distinct()
                .SelectMany(owner => owner.OfType<Body>().Select(body => body.Shape)
                    .OfType<ReliefSliceShape>()
                    .Select(stack => stack.StockTranslationMembers(owner).ToArray()))
                .Where(group => group.Length > 1)
                .ToList();
            var seen = new HashSet<ITransformable>(requested);
            var expanded = new List<ITransformable>(requested);
            linked = false;

            bool wasGrown;
            do
            {
                wasGrown = false;
                // Walking backwards lets RemoveAt drop a consumed group without skipping the next;
                // each group is used at most once.
                for (var i = unmoved.Count - 1; i >= 0; i--)
                {
                    var group = unmoved[i];
                    if (!group.Any(seen.Contains))
                        continue;

                    unmoved.RemoveAt(i);
                    linked = true;
                    foreach (var body in group)
                    {
                        if (!seen.Add(body))
                            continue;

                        expanded.Add(body);
                        wasGrown = true;
                    }
                }
            } while (wasGrown && unmoved.Count > 0);

            return linked ? expanded.ToArray() : requested;
        }

        public static void SetTranslationPosition(ITransformable entity, Pnt position)
        {
            // A body whose position changes is first offered to the relief stock path; if it is
            // linked, that path owns the move and the method returns even when nothing moved, such
            // as on a locked layer. double.Epsilon makes the comparison practically exact.
            if (entity is Body stock && !position.IsEqual(stock.Position, double.Epsilon)
                && TryTranslateReliefStock([stock], new Vec(stock.Position, position), out _))
                return;

            entity.Position = position;
        }

        /// <summary>
        /// Returns whether the request was linked, not whether it moved; changed is true only when
        /// a linked translation was applied, and an unlinked request is not moved at all.
        /// </summary>
        public static bool TryTranslateReliefStock(
            IEnumerable<ITransformable> direct,
            Vec delta,
            out bool changed)
        {
            var expanded = ExpandReliefTranslationTargets(direct, out var linked);
            changed = linked && ApplyTranslation(expanded, delta, linked, out _);
            return linked;
        }

        private static bool ApplyTranslation(
            ITransformable[] targets,
            Vec delta,
            bool linked,
            out bool requiresLegacyCommit)
        {
            // A linked move is all or nothing: one body on a locked layer cancels it with a
            // warning.
            if (linked && targets.OfType<Body>().Any(body => body.Layer?.IsLocked == true))
            {
                requiresLegacyCommit = false;
                Messages.Warning(
                    Tr.T("ReliefStock_TranslationLocked"));
                return false;
            }

            // Rotation is kept, and linked moves force a transaction so the whole stock group
            // moves in one edit.
            return TryApplyPlacements(
                targets.Select(target => (
                        Target: target,
                        Position: target.Position.Translated(delta),
                        Rotation: target.Rotation))
                    .ToArray(),
                out requiresLegacyCommit,
                linked);
        }

        public static bool TrySetBodyPlacement(Body body, Pnt position, Quaternion rotation)
        {
            ArgumentNullException.ThrowIfNull(body);
            // An unchanged rotation makes this a translation, so linked relief stock moves
            // together and its result is returned; an unlinked body or a real rotation falls
            // through to a single-body edit.
            if (body.Rotation.IsEqual(rotation)
                && TryTranslateReliefStock(
                    [body],
                    new Vec(body.Position, position),
                    out var bodyChanged))
                return bodyChanged;

            var model = body.Model;
            if (model != null)
            {
                try
                {
                    // Cancellation returns false; other exceptions propagate. Only a body without
                    // a model is set directly below.
                    return ObjectEditTransaction.Apply(
                        model,
                        body.PreparePlacementEdit(
                            model,
                            body.Shape,
                            position,
                            rotation));
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
            }

            return ApplyLegacyPlacement(body, position, rotation);
        }

        public static bool TryTranslate(IEnumerable<ITransformable> entities, Vec delta)
        {
            return TryTranslate(entities, delta, out _);
        }

        internal static bool TryTranslate(
            IEnumerable<ITransformable> entities,
            Vec delta,
            out bool requiresLegacyCommit)
        {
            var targets = ExpandReliefTranslationTargets(entities, out var linked);
            return ApplyTranslation(targets, delta, linked, out requiresLegacyCommit);
        }

        /// <summary>
        /// Moves the 3D bodies of the document by delta, with the relief stock linked to them, in
        /// one edit. Bodies of another document are left out. changed tells that placements were
        /// set outside a transaction, so the caller still commits them.
        /// </summary>
        public static bool TryCenterLinkedThreeDBodies(
            Model document,
            IEnumerable<Body> bodies,
            Vec delta,
            out bool changed)
        {
            changed = false;
            // Bodies are matched to document by reference; an empty result returns false with
            // changed still false.
            var targets = bodies.Where(body => ReferenceEquals(body.Model, document))
                .Cast<ITransformable>()
                .ToArray();
            if (targets.Length == 0)
                return false;

            return TryTranslate(targets, delta, out changed);
        }

        public static bool TryRotate(
            IEnumerable<ITransformable> entities,
            Ax1 axis,
            double angle)
        {
            return TryRotate(entities, axis, angle, out _);
        }

        internal static bool TryRotate(
            IEnumerable<ITransformable> entities,
            Ax1 axis,
            double angle,
            out bool requiresLegacyCommit)
        {
            var rotation = new Trsf(axis, angle);
            // Each entity's placement, its rotation then its position, is premultiplied by the
            // axis rotation, so the position turns about the axis and the orientation turns with
            // it. No relief stock expansion and no forced transaction.
            return TryApplyPlacements(
                entities.Distinct().Select(entity =>
                {
                    var placement = rotation.Multiplied(new Trsf(
                        entity.Rotation,
                        entity.Position.ToVec()));
                    return (
                        Target: entity,
                        Position: placement.TranslationPart().ToPnt(),
                        Rotation: placement.GetRotation());
                }).ToArray(),
                out requiresLegacyCommit);
        }

        private static bool TryApplyPlacements(
            (ITransformable Target, Pnt Position, Quaternion Rotation)[] placements,
            out bool requiresLegacyCommit,
            bool forceTransaction = false)
        {
            requiresLegacyCommit = false;
            if (placements.Length == 0)
                return false;

            var bodies = placements.Where(placement => placement.Target is Body).ToArray();
            // With no Body targets FirstOrDefault yields a default tuple with a null Target, so
            // model is null and all targets are set directly; bodies from several models also skip
            // the transaction, even when forced.
            var model = (bodies.FirstOrDefault().Target as Body)?.Model;
            if (model != null && bodies.All(placement => ((Body)placement.Target).Model == model))
            {
                var edits = bodies.Select(placement =>
                        ((Body)placement.Target).PreparePlacementEdit(
                            model,
                            ((Body)placement.Target).Shape,
                            placement.Position,
                            placement.Rotation))
                    .ToArray();
                // A transaction is used only if some affected shape, expanded through
                // ObjectProcessSelectionValues.Shapes, is engravable with an enabled 3D engraving
                // bound to a CustomBackingModel with chart mapping, or if forceTransaction is set.
                if (edits.SelectMany(edit => edit.AffectedShapes)
                        .Where(shape => shape != null)
                        .SelectMany(ObjectProcessSelectionValues.Shapes)
                        .Any(shape => shape is IEngravable engravable
                            && engravable.Engraving is { Enable3D: true } config
                            && config.Model3D is CustomBackingModel binding
                            && binding.HasChartMapping)
                    || forceTransaction)
                {
                    bool transaction;
                    try
                    {
                        // On cancellation the method returns before any non-body target is moved.
                        transaction = ObjectEditTransaction.Apply(model, edits);
                    }
                    catch (OperationCanceledException) { return false; }

                    // Non-body targets are not part of the edit, so they are set directly and
                    // flagged for a separate commit.
                    foreach (var placement in placements.Where(placement =>
                                 placement.Target is not Body))
                    {
                        requiresLegacyCommit |= ApplyLegacyPlacement(
                            placement.Target,
                            placement.Position,
                            placement.Rotation);
                    }

                    return transaction || requiresLegacyCommit;
                }
            }

            // Every target, bodies included, is written directly and the whole change is left to
            // the caller to commit.
            var changed = false;
            foreach (var placement in placements)
                changed |= ApplyLegacyPlacement(
                    placement.Target,
                    placement.Position,
                    placement.Rotation);

            requiresLegacyCommit = changed;
            return changed;
        }

        private static bool ApplyLegacyPlacement(
            ITransformable entity,
            Pnt position,
            Quaternion rotation)
        {
            // Both values are written only when one differs, so an unchanged entity reports false.
            var changed = !entity.Position.IsEqual(position, double.Epsilon)
                || !entity.Rotation.IsEqual(rotation);
            if (changed)
            {
                entity.Position = position;
                entity.Rotation = rotation;
            }
            return changed;
        }

        public static bool TryResizeMappedPathCurve(
            Body body,
            double width,
            double height)
        {
            ArgumentNullException.ThrowIfNull(body);
            // A body without a PathCurve shape or without a model throws rather than returning
            // false.
            if (body.Shape is not PathCurve curve || body.Model == null)
                throw new ArgumentException("A document curve is required.", nameof(body));

            var prepared = curve.PrepareGeometryEdit(body.Model, width: width, height: height);
            var before = prepared.BeforeBounds;
            var after = prepared.AfterBounds;
            // The shift is the old bounds centre minus the new one in X and Y, Z stays 0: before X
            // 0..10 and after X 0..20 give (0 + 10 - 0 - 20) × 0.5 = -5, bringing the centre from
            // 10 back to 5.
            var delta = new Vec(
                (before.XMin + before.XMax - after.XMin - after.XMax) * .5,
                (before.YMin + before.YMax - after.YMin - after.YMax) * .5,
                0);
            // The offset is turned by the body's rotation, with zero translation, before being
            // added to Position.
            delta.Transform(new Trsf(body.Rotation, Vec.Zero));
            try
            {
                // Geometry and placement edits are applied in one transaction; cancellation
                // returns false.
                return ObjectEditTransaction.Apply(
                    body.Model,
                    prepared.Part,
                    body.PreparePlacementEdit(
                        body.Model,
                        curve,
                        body.Position.Translated(delta),
                        body.Rotation));
            }
            catch (OperationCanceledException) { return false; }
        }

        private sealed record CenterSurfaceLink(
            Body ArtworkBody,
            Shape Source,
            EngravingConfig Config,
            CustomBackingModel Binding,
            Body Target);
    }
}
