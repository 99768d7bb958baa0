/*
 * Creates, updates, converts and removes matrix and ring array modifiers for 2D bodies, and works
 * out matrix spacing from a source shape's size. An array lives either in place, as a modifier
 * stacked on the source body, or on a separate carrier body whose modifier wraps the source
 * through a BodyShapeOperand; the Find methods locate both kinds. Public edits go through
 * TryApplyArrayEdit, which checks the context and the request, skips edits that would change
 * nothing, and then runs the core create, update or replace steps inside ExecuteEdit. ExecuteEdit
 * snapshots the affected bodies so that any exception restores them, the undo stack, the unsaved
 * flag and the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Utilities
{
    /// <summary>
    /// Provides services to create matrix arrays of Shapes on a Body.
    /// </summary>
    public static class ShapeMatrixCopier
    {
        /// <summary>
        /// Removes the array when the request is a single cell, updates an existing matrix array,
        /// or stacks a new one on the base body; returns null for removal and for any missing input
        /// or context.
        /// </summary>
        private static Body CreateOrUpdateMatrixArrayCore(Body baseBody, EngravingConfig config, InteractiveContext ctx = null)
        {
            if (baseBody == null || config == null) return null;

            // If context is not provided, fall back to current active context
            if (ctx == null)
                ctx = InteractiveContext.Current;

            if (ctx == null)
                return null;

            // Counts below one are raised to one, so a zero or negative count takes the
            // single-cell path below.
            int cols = Math.Max(1, config.MatrixColumns);
            int rows = Math.Max(1, config.MatrixRows);

            // Check if the workspace already has a MatrixArrayShape for this base body
            Body arrayBody = FindMatrixArrayForSource(baseBody);

            // A 1×1 matrix means no copies, so any existing array is removed instead of being kept
            // at one cell.
            if (cols == 1 && rows == 1)
            {
                if (arrayBody != null)
                {
                    RemoveArrayModifier(arrayBody);
                    ctx.WorkspaceController?.Invalidate(false, false);
                }
                return null;
            }

            // If array body exists, update its parameters
            if (arrayBody != null)
            {
                // Reusing the found body keeps a carrier body, or an in-place modifier, instead of
                // stacking a second array.
                return UpdateMatrixArray(arrayBody, config, ctx);
            }

            // Otherwise create a new array shape
            return CreateMatrixArray(baseBody, config, ctx);
        }

        /// <summary>
        /// Returns the source itself when its top shape is already a matrix array (the in-place
        /// case). Otherwise it returns the first body in model order whose matrix array wraps the
        /// source through a BodyShapeOperand, or null.
        /// </summary>
        public static Body FindMatrixArrayForSource(Body sourceBody)
        {
            if (sourceBody == null) return null;
            if (sourceBody.Shape is MatrixArrayShape) return sourceBody;

            var model = sourceBody.OwnerDocument as Model;
            if (model == null) return null;

            foreach (var entity in model)
            {
                if (entity is Body b && b.Shape is MatrixArrayShape maShape)
                {
                    if (maShape.Predecessor is BodyShapeOperand bso && bso.Body == sourceBody)
                        return b;
                }
            }
            return null;
        }

        /// <summary>
        /// Copies every matrix setting from the config onto the existing modifier, forces Matrix
        /// mode, then rebuilds and redraws the body.
        /// </summary>
        private static Body UpdateMatrixArray(Body arrayBody, EngravingConfig config, InteractiveContext ctx)
        {
            var maShape = arrayBody?.Shape as MatrixArrayShape;
            if (maShape == null) return null;

            // With the old row count still in place, assigning Columns first could briefly
            // describe more than 10000 cells; e.g. old rows 200 and new columns 100 give 20000, so
            // rows drop to 1 until the final value is set two lines later.
            if (((long)config.MatrixColumns * maShape.Rows) > 10000)
                maShape.Rows = 1;

            maShape.ArrayMode = MatrixArrayMode.Matrix;
            maShape.Columns = Math.Max(1, config.MatrixColumns);
            maShape.Rows = Math.Max(1, config.MatrixRows);
            maShape.ColumnSpacing = config.MatrixColumnSpacing;
            maShape.RowSpacing = config.MatrixRowSpacing;
            maShape.CopyOrder = config.MatrixCopyOrder;
            maShape.BidirectionalOrder = config.MatrixBidirectionalOrder;
            maShape.UseShapeSpacing = config.MatrixUseShapeSpacing;
            maShape.ColumnSpacingInput = config.MatrixColumnSpacingInput;
            maShape.RowSpacingInput = config.MatrixRowSpacingInput;
            maShape.ProtectSerialText = config.MatrixProtectSerialText;

            // Marks the modifier for re-evaluation so the new parameters take effect before the
            // display refresh.
            maShape.Invalidate();
            RefreshArrayBody(arrayBody, ctx);
            return arrayBody;
        }

        /// <summary>
        /// Builds a matrix modifier from the config and stacks it on the base body, which then
        /// carries the array in place; a body already showing a matrix array is returned unchanged.
        /// </summary>
        private static Body CreateMatrixArray(Body baseBody, EngravingConfig config, InteractiveContext ctx)
        {
            int cols = Math.Max(1, config.MatrixColumns);
            int rows = Math.Max(1, config.MatrixRows);

            var targetShape = baseBody.Shape;
            if (targetShape is MatrixArrayShape) return baseBody;

            var maShape = new MatrixArrayShape
            {
                Columns = cols,
                Rows = rows,
                ColumnSpacing = config.MatrixColumnSpacing,
                RowSpacing = config.MatrixRowSpacing,
                CopyOrder = config.MatrixCopyOrder,
                BidirectionalOrder = config.MatrixBidirectionalOrder,
                UseShapeSpacing = config.MatrixUseShapeSpacing,
                ColumnSpacingInput = config.MatrixColumnSpacingInput,
                RowSpacingInput = config.MatrixRowSpacingInput,
                ProtectSerialText = config.MatrixProtectSerialText
            };

            // The engraving settings of the shape being wrapped carry over to the array so its
            // copies engrave the same way.
            if (targetShape is IEngravable srcEng && srcEng.Engraving != null)
                maShape.Engraving = srcEng.Engraving;

            // A failed AddShape yields null, which TryApplyArrayEdit turns into an exception and a
            // rollback.
            if (!baseBody.AddShape(maShape, true))
                return null;

            RefreshArrayBody(baseBody, ctx, true);
            return baseBody;
        }

        /// <summary>
        /// For an in-place array, whose predecessor is a Shape, only the modifier is popped and the
        /// underlying shape returns; for a carrier, whose predecessor is an operand, the whole
        /// carrier body is removed from its model.
        /// </summary>
        private static void RemoveArrayModifier(Body arrayBody)
        {
            if (arrayBody == null) return;
            var shape = arrayBody.Shape as ModifierBase2D;

            if (shape is MatrixArrayShape || shape is RingArrayShape)
            {
                if (shape.Predecessor is Shape)
                {
                    arrayBody.RemoveShape((Shape)shape, true);
                    return;
                }
            }

            // Otherwise remove the array body from its model
            var model = arrayBody.OwnerDocument as Model;
            model?.Remove(arrayBody, true);
        }

        /// <summary>
        /// Ring counterpart of the matrix core: a total count of one or less removes the array, an
        /// existing ring array is updated, and otherwise a new ring modifier is stacked.
        /// </summary>
        private static Body CreateOrUpdateRingArrayCore(Body baseBody, EngravingConfig config, InteractiveContext ctx = null, Body preferredArray = null)
        {
            if (baseBody == null || config == null) return null;
            if (ctx == null) ctx = InteractiveContext.Current;
            if (ctx == null) return null;

            int totalCount = Math.Max(1, config.RingTotalCount);
            // A preferred array is used only when it really is a ring array of this source;
            // otherwise the model is searched.
            Body arrayBody = IsRingArrayForSource(preferredArray, baseBody) ? preferredArray : FindRingArrayForSource(baseBody);

            if (totalCount <= 1)
            {
                if (arrayBody != null)
                {
                    RemoveArrayModifier(arrayBody);
                    ctx.WorkspaceController?.Invalidate(false, false);
                }
                return null;
            }

            if (arrayBody != null)
                return UpdateRingArray(arrayBody, config, ctx);

            return CreateRingArray(baseBody, config, ctx);
        }

        /// <summary>
        /// Same lookup as the matrix version but for ring arrays: the in-place case first, then the
        /// first carrier in model order that wraps the source.
        /// </summary>
        public static Body FindRingArrayForSource(Body sourceBody)
        {
            if (sourceBody == null) return null;
            if (sourceBody.Shape is RingArrayShape) return sourceBody;

            var model = sourceBody.OwnerDocument as Model;
            if (model == null) return null;

            foreach (var entity in model)
            {
                if (entity is Body b && b.Shape is RingArrayShape raShape)
                {
                    if (raShape.Predecessor is BodyShapeOperand bso && bso.Body == sourceBody)
                        return b;
                }
            }
            return null;
        }

        /// <summary>
        /// True when the body carries a ring array that is either stacked on the source itself or
        /// wraps the source as a carrier.
        /// </summary>
        private static bool IsRingArrayForSource(Body arrayBody, Body sourceBody) =>
            arrayBody != null && sourceBody != null && arrayBody.Shape is RingArrayShape shape &&
            (arrayBody == sourceBody || (shape.Predecessor is BodyShapeOperand bso && bso.Body == sourceBody));

        /// <summary>
        /// Copies all ring settings onto the existing modifier, with the count raised to at least
        /// one, then rebuilds and redraws.
        /// </summary>
        private static Body UpdateRingArray(Body arrayBody, EngravingConfig config, InteractiveContext ctx)
        {
            var raShape = arrayBody?.Shape as RingArrayShape;
            if (raShape == null) return null;

            raShape.Radius = config.RingRadius;
            raShape.TotalCount = Math.Max(1, config.RingTotalCount);
            raShape.StartAngle = config.RingStartAngle;
            raShape.ObjectAngle = config.RingObjectAngle;
            raShape.EvenDistribution = config.RingEvenDistribution;
            raShape.RotateObjects = config.RingRotateObjects;
            raShape.CounterClockwise = config.RingCounterClockwise;
            raShape.ProtectSerialText = config.RingProtectSerialText;

            raShape.Invalidate();
            RefreshArrayBody(arrayBody, ctx);
            return arrayBody;
        }

        /// <summary>
        /// Builds a ring modifier from the config, copies any engraving from the wrapped shape and
        /// stacks it on the base body in place.
        /// </summary>
        private static Body CreateRingArray(Body baseBody, EngravingConfig config, InteractiveContext ctx)
        {
            var targetShape = baseBody.Shape;
            if (targetShape is RingArrayShape) return baseBody;

            var raShape = new RingArrayShape
            {
                Radius = config.RingRadius,
                TotalCount = Math.Max(1, config.RingTotalCount),
                StartAngle = config.RingStartAngle,
                ObjectAngle = config.RingObjectAngle,
                EvenDistribution = config.RingEvenDistribution,
                RotateObjects = config.RingRotateObjects,
                CounterClockwise = config.RingCounterClockwise,
                ProtectSerialText = config.RingProtectSerialText
            };

            if (targetShape is IEngravable srcEng && srcEng.Engraving != null)
                raShape.Engraving = srcEng.Engraving;

            if (!baseBody.AddShape(raShape, true))
                return null;

            RefreshArrayBody(baseBody, ctx, true);
            return baseBody;
        }

        /// <summary>
        /// Swaps the array modifier on a carrier for the other kind (ring for matrix or the
        /// reverse), keeping its identity, name, flags, dash settings, plane binding and unit
        /// transforms. It returns the carrier on success or null when the old modifier cannot be
        /// located in the stack. Counts are not clamped here because TryApplyArrayEdit has already
        /// passed the config through ValidRequest.
        /// </summary>
        private static Body ReplaceLegacyArrayKind(Body carrier, EngravingConfig config, bool ring, InteractiveContext context)
        {
            if (carrier?.Shape is not ModifierBase2D old || old.Predecessor == null)
                return null;

            ModifierBase2D incumbent = null;
            // Walks down from the root shape to find the modifier that directly consumes the old
            // array, stopping on reaching the old array itself; that modifier is where the
            // replacement must be spliced in.
            ModifierBase2D cursor = carrier.RootShape as ModifierBase2D;
            while (cursor != null)
            {
                if (cursor.Predecessor == old)
                {
                    incumbent = cursor;
                    break;
                }
                if (cursor == old) break;
                cursor = cursor.Predecessor as ModifierBase2D;
            }
            // When the old array is the root, the whole stack collapses onto the replacement;
            // otherwise there must be an incumbent modifier to re-point.
            bool current = carrier.RootShape == old;
            if (!current && incumbent == null) return null;

            var engraving = (old as IEngravable)?.Engraving;
            ModifierBase2D replacement = ring
                ? new RingArrayShape
                {
                    Radius = config.RingRadius,
                    TotalCount = config.RingTotalCount,
                    StartAngle = config.RingStartAngle,
                    ObjectAngle = config.RingObjectAngle,
                    EvenDistribution = config.RingEvenDistribution,
                    RotateObjects = config.RingRotateObjects,
                    CounterClockwise = config.RingCounterClockwise,
                    ProtectSerialText = config.RingProtectSerialText,
                    Engraving = engraving
                }
                : new MatrixArrayShape
                {
                    Columns = config.MatrixColumns,
                    Rows = config.MatrixRows,
                    ColumnSpacing = config.MatrixColumnSpacing,
                    RowSpacing = config.MatrixRowSpacing,
                    CopyOrder = config.MatrixCopyOrder,
                    BidirectionalOrder = config.MatrixBidirectionalOrder,
                    UseShapeSpacing = config.MatrixUseShapeSpacing,
                    ColumnSpacingInput = config.MatrixColumnSpacingInput,
                    RowSpacingInput = config.MatrixRowSpacingInput,
                    ProtectSerialText = config.MatrixProtectSerialText,
                    Engraving = engraving
                };

            replacement.Guid = old.Guid;
            // The two default names are not copied, so a renamed array keeps its custom name while
            // an unnamed one takes the replacement's own default.
            if (old.Name != "Matrix Array" && old.Name != "Ring Array")
                replacement.Name = old.Name;
            replacement.IsSkipped = old.IsSkipped;
            replacement.IsReversed = old.IsReversed;
            replacement.DashedMode = old.DashedMode;
            replacement.DashL1 = old.DashL1;
            replacement.DashL2 = old.DashL2;
            replacement.BoundTo = old.BoundTo;
            if (old.BoundToPlane is Pln plane)
                replacement.BindToPlane(plane.Position, old.BoundTo, plane);

            if (old is IUnitArrayShape oldUnit && replacement is IUnitArrayShape newUnit)
            {
                newUnit.UnitOffsetX = oldUnit.UnitOffsetX;
                newUnit.UnitOffsetY = oldUnit.UnitOffsetY;
                newUnit.UnitRotation = oldUnit.UnitRotation;
                newUnit.UnitSkewX = oldUnit.UnitSkewX;
                newUnit.UnitSkewY = oldUnit.UnitSkewY;
                newUnit.UnitMirrorX = oldUnit.UnitMirrorX;
                newUnit.UnitMirrorY = oldUnit.UnitMirrorY;
                newUnit.ResidualTransform = oldUnit.ResidualTransform;
                newUnit.UnitAdjustment = oldUnit.UnitAdjustment;
            }

            // A weak BodyShapeOperand is re-created instead of shared, so the replacement gets its
            // own operand and its dependency can be undone separately from the old modifier's.
            IShapeOperand source = old.Predecessor;
            IShapeOperand rollbackSource = source is BodyShapeOperand weak
                ? new BodyShapeOperand(weak.Body, weak.ShapeId)
                : source;
            replacement.Predecessor = rollbackSource;

            try
            {
                if (current)
                {
                    carrier.CollapseShapeStack(replacement, true);
                }
                else
                {
                    // The topology undo is saved before the old modifier is detached, so undo can
                    // restore the stack as it was.
                    carrier.SaveTopologyUndo();
                    old.Body = null;
                    replacement.Body = carrier;
                    // The incumbent's operand at the old array's position is pointed at the
                    // replacement, splicing it in without rebuilding the shapes above.
                    incumbent.ReplaceOperand(incumbent.Operands.IndexOf(old), replacement);
                    carrier.Shape = replacement;
                }
            }
            finally
            {
                // Runs even after an exception: the stack is walked again, and a dependent link is
                // dropped for whichever of the two modifiers no longer appears in it, so the
                // source does not keep a link to a shape that is off the stack.
                bool retained = false, oldRetained = false;
                for (Shape shape = carrier.RootShape; shape != null;
                     shape = (shape as ModifierBase2D)?.Predecessor as Shape)
                {
                    if (shape == old) oldRetained = true;
                    if (shape == replacement) retained = true;
                }
                if (!oldRetained) source.RemoveDependent(old);
                if (!retained) rollbackSource.RemoveDependent(replacement);
            }

            RefreshArrayBody(carrier, context, true);
            return carrier;
        }

        /// <summary>
        /// Redraws the body and selects it alone; with resetSelection the selection is first
        /// cleared, so the final select starts from an empty selection. It does nothing without a
        /// body or a workspace controller.
        /// </summary>
        private static void RefreshArrayBody(Body body, InteractiveContext ctx, bool resetSelection = false)
        {
            var wsc = ctx?.WorkspaceController;
            if (body == null || wsc == null) return;
            wsc.VisualObjects.Update(body);
            wsc.Invalidate(false, false);
            if (resetSelection) wsc.Selection?.SelectEntity(null, SelectionManager.SelectionMode.Exclusive);
            wsc.Selection?.SelectEntity(body, SelectionManager.SelectionMode.Exclusive);
        }

        #region Helpers

        /// <summary>
        /// Both checks count in-place arrays as well as carrier bodies, since the Find methods
        /// return either.
        /// </summary>
        public static bool HasMatrixArray(Body sourceBody) => FindMatrixArrayForSource(sourceBody) != null;
        public static bool HasRingArray(Body sourceBody) => FindRingArrayForSource(sourceBody) != null;

        /// <summary>
        /// Removes a matrix array directly, without the validation, snapshots or rollback that
        /// RemoveMatrixArray adds.
        /// </summary>
        private static void RemoveMatrixArrayCore(Body sourceBody)
        {
            var arrayBody = FindMatrixArrayForSource(sourceBody);
            if (arrayBody != null)
            {
                RemoveArrayModifier(arrayBody);
                InteractiveContext.Current?.WorkspaceController?.Invalidate(false, false);
            }
        }

        private static void RemoveRingArrayCore(Body sourceBody)
        {
            var arrayBody = FindRingArrayForSource(sourceBody);
            if (arrayBody != null)
            {
                RemoveArrayModifier(arrayBody);
                InteractiveContext.Current?.WorkspaceController?.Invalidate(false, false);
            }
        }

        #endregion

        #region Interactive Edit API

        /// <summary>
        /// Falls back to the current context; since ValidContext requires the context to be the
        /// current one, passing any other context makes the edit fail and return null.
        /// </summary>
        public static Body CreateOrUpdateMatrixArray(Body body, EngravingConfig config, InteractiveContext ctx = null) =>
            TryApplyArrayEdit(body, config, false, ctx != null ? ctx : InteractiveContext.Current, null, out Body result) ? result : null;

        public static Body CreateOrUpdateRingArray(Body body, EngravingConfig config, InteractiveContext ctx = null, Body preferredArray = null) =>
            TryApplyArrayEdit(body, config, true, ctx != null ? ctx : InteractiveContext.Current, preferredArray, out Body result) ? result : null;

        /// <summary>
        /// Passes only when the body belongs to its model, shows a 2D shape, and the context is the
        /// current one with the same document, a workspace on that model and a controller that is
        /// not disposed; the document out value is set even on failure.
        /// </summary>
        private static bool ValidContext(Body body, InteractiveContext ctx, out Model document)
        {
            document = body?.OwnerDocument as Model;
            return document != null && document.Contains(body) && body.Shape is Shape2D && ctx == InteractiveContext.Current &&
                ctx?.Document == document && ctx.WorkspaceController?.Workspace?.Model == document && !ctx.WorkspaceController.IsDisposed;
        }

        /// <summary>
        /// Ring requests need 1 to 10000 copies, a finite non-negative radius and finite angles.
        /// Matrix requests need at least one column and row, at most 10000 cells, finite spacings
        /// and a defined copy order; the product is taken in long so, e.g., 100000 × 100000 cannot
        /// overflow int and slip past the limit.
        /// </summary>
        private static bool ValidRequest(EngravingConfig c, bool ring) =>
            c is not null && (ring
                ? c.RingTotalCount >= 1 && c.RingTotalCount <= 10000 && double.IsFinite(c.RingRadius) && c.RingRadius >= 0 &&
                    double.IsFinite(c.RingStartAngle) && double.IsFinite(c.RingObjectAngle)
                : c.MatrixColumns >= 1 && c.MatrixRows >= 1 && (long)c.MatrixColumns * c.MatrixRows <= 10000 &&
                    double.IsFinite(c.MatrixColumnSpacing) && double.IsFinite(c.MatrixRowSpacing) &&
                    double.IsFinite(c.MatrixColumnSpacingInput) && double.IsFinite(c.MatrixRowSpacingInput) &&
                    Enum.IsDefined(typeof(MatrixCopyOrder), c.MatrixCopyOrder));

        /// <summary>
        /// Absolute tolerance, so stored doubles that differ only by rounding still count as
        /// unchanged.
        /// </summary>
        private static bool Equal(double a, double b) => Math.Abs(a - b) <= 1e-9;

        /// <summary>
        /// A matrix array matches only in Matrix mode, since every update here forces that mode.
        /// </summary>
        private static bool Matches(Shape shape, EngravingConfig c, bool ring)
        {
            if (!ring)
                return shape is MatrixArrayShape s && s.ArrayMode == MatrixArrayMode.Matrix && s.Columns == c.MatrixColumns &&
                    s.Rows == c.MatrixRows && Equal(s.ColumnSpacing, c.MatrixColumnSpacing) && Equal(s.RowSpacing, c.MatrixRowSpacing) &&
                    s.CopyOrder == c.MatrixCopyOrder && s.BidirectionalOrder == c.MatrixBidirectionalOrder && s.UseShapeSpacing == c.MatrixUseShapeSpacing &&
                    Equal(s.ColumnSpacingInput, c.MatrixColumnSpacingInput) && Equal(s.RowSpacingInput, c.MatrixRowSpacingInput) &&
                    s.ProtectSerialText == c.MatrixProtectSerialText;
            // Ring case: every ring setting, with doubles compared through Equal.
            return shape is RingArrayShape r && r.TotalCount == c.RingTotalCount && Equal(r.Radius, c.RingRadius) &&
                Equal(r.StartAngle, c.RingStartAngle) && Equal(r.ObjectAngle, c.RingObjectAngle) && r.EvenDistribution == c.RingEvenDistribution &&
                r.RotateObjects == c.RingRotateObjects && r.CounterClockwise == c.RingCounterClockwise && r.ProtectSerialText == c.RingProtectSerialText;
        }

        /// <summary>
        /// True when the array stores a non-identity residual or unit adjustment transform, i.e.
        /// per-cell transform state that plain removal and re-creation would lose.
        /// </summary>
        private static bool HasPersistedArrayAffine(Body body) =>
            body?.Shape is IUnitArrayShape u && (!u.ResidualTransform.IsIdentity || !u.UnitAdjustment.IsIdentity);

        /// <summary>
        /// A carrier is a separate body, never the source itself, whose matrix or ring modifier
        /// wraps the source through a BodyShapeOperand.
        /// </summary>
        private static bool IsLegacyCarrierForSource(Body carrier, Body source) =>
            carrier != null && carrier != source && carrier.Shape is (MatrixArrayShape or RingArrayShape) &&
            ((ModifierBase2D)carrier.Shape).Predecessor is BodyShapeOperand wrapper && wrapper.Body == source;

        /// <summary>
        /// Main entry for interactive edits: validates, picks the array bodies involved, returns
        /// early when nothing would change, and otherwise runs the edit with undo and rollback.
        /// Returns false on invalid input or a failed edit; the result can be null on success when
        /// the array was only removed.
        /// </summary>
        public static bool TryApplyArrayEdit(Body source, EngravingConfig config, bool ring, InteractiveContext context,
            Body preferredArray, out Body result)
        {
            result = null;
            if (!ValidContext(source, context, out var document) || !ValidRequest(config, ring)) return false;
            // A single cell (ring count 1, or a 1×1 matrix) means the array is to be removed or,
            // for a legacy carrier, kept at one cell.
            bool singleItem = ring ? config.RingTotalCount == 1 : config.MatrixColumns == 1 && config.MatrixRows == 1;

            // A selected array carrier is resolved to the body it wraps.
            Body resolved = source;
            // When a carrier body itself is passed with a single-cell request, the edit is applied
            // to the body it wraps; resolved keeps the carrier so it can still be chosen below.
            if (singleItem && source.Shape is MatrixArrayShape or RingArrayShape &&
                ((ModifierBase2D)source.Shape).Predecessor is BodyShapeOperand selectedWrapper &&
                selectedWrapper.Body != source)
            {
                // The wrapped body must be a 2D shape in the same document, otherwise the request
                // is rejected.
                if (selectedWrapper.Shape is not Shape2D || selectedWrapper.Body == null ||
                    selectedWrapper.Body.OwnerDocument != document || !document.Contains(selectedWrapper.Body))
                    return false;
                source = selectedWrapper.Body;
            }
            Body same = ring ? (IsRingArrayForSource(preferredArray, source) ? preferredArray : FindRingArrayForSource(source))
                : FindMatrixArrayForSource(source);
            Body opposite = ring ? FindMatrixArrayForSource(source) : FindRingArrayForSource(source);
            var selected = context.WorkspaceController.Selection.SelectedEntities;
            // The carrier in focus is, in order, the resolved carrier, a preferred body that is a
            // carrier of this source, or the only selected body.
            Body selectedCarrier = resolved != source ? resolved
                : (IsLegacyCarrierForSource(preferredArray, source) ? preferredArray
                : (selected.Count == 1 ? selected[0] as Body : null));
            // For single-cell requests on a selected carrier, only that carrier is considered, so
            // other arrays of the same source are left untouched; its kind decides whether it
            // counts as same or opposite.
            if (singleItem && IsLegacyCarrierForSource(selectedCarrier, source))
            {
                bool selectedRing = selectedCarrier.Shape is RingArrayShape;
                same = selectedRing == ring ? selectedCarrier : null;
                opposite = selectedRing == ring ? null : selectedCarrier;
            }
            // Legacy means a carrier body is involved or an array holds persisted transforms; such
            // arrays are kept and updated or converted instead of removed.
            bool legacy = IsLegacyCarrierForSource(same, source) || IsLegacyCarrierForSource(opposite, source) ||
                          HasPersistedArrayAffine(same) || HasPersistedArrayAffine(opposite);
            bool removeOnly = singleItem && !legacy;
            // The source and both arrays are snapshotted, duplicates removed, since the in-place
            // case returns the source body itself.
            var snapshotted = new[] { source, same, opposite }.Where(b => b != null).Distinct().ToArray();
            if (snapshotted.Any(b => b.OwnerDocument != document || !document.Contains(b))) return false;
            // No edit and no undo step is made when there is no opposite array and either there is
            // nothing to remove or the existing array already matches the config.
            if (opposite == null && (removeOnly ? same == null : same != null && Matches(same.Shape, config, ring)))
            {
                result = same;
                return true;
            }
            // Read before the edit because the opposite array may be removed or replaced inside
            // it, and its unit transforms are copied onto the result afterwards.
            var unit = opposite?.Shape as IUnitArrayShape;
            return ExecuteEdit(document, context, snapshotted, () =>
            {
                Body result;
                // An opposite carrier or transform-bearing array is converted in place, keeping
                // its body and unit transforms.
                if (IsLegacyCarrierForSource(opposite, source) || HasPersistedArrayAffine(opposite))
                    result = ReplaceLegacyArrayKind(opposite, config, ring, context);
                else if (singleItem && (IsLegacyCarrierForSource(same, source) || HasPersistedArrayAffine(same)))
                    result = ring ? UpdateRingArray(same, config, context) : UpdateMatrixArray(same, config, context);
                else
                {
                    // Otherwise the other kind is dropped first so a body never ends up with both
                    // kinds. Example: a ring request of count 1 on a body with a plain in-place
                    // matrix array removes the matrix, the ring core returns null, and removeOnly
                    // lets that null succeed.
                    if (opposite != null) RemoveArrayModifier(opposite);
                    result = ring ? CreateOrUpdateRingArrayCore(source, config, context, preferredArray)
                                  : CreateOrUpdateMatrixArrayCore(source, config, context);
                }
                // Throwing here makes ExecuteEdit restore the snapshots, so a failed creation
                // leaves the document as it was.
                if (!removeOnly && result == null) throw new InvalidOperationException("The array modifier could not be created.");
                if (unit != null && result?.Shape is IUnitArrayShape u)
                {
                    u.UnitOffsetX = unit.UnitOffsetX; u.UnitOffsetY = unit.UnitOffsetY; u.UnitRotation = unit.UnitRotation;
                    u.UnitSkewX = unit.UnitSkewX; u.UnitSkewY = unit.UnitSkewY; u.UnitMirrorX = unit.UnitMirrorX;
                    u.UnitMirrorY = unit.UnitMirrorY; u.ResidualTransform = unit.ResidualTransform; u.UnitAdjustment = unit.UnitAdjustment;
                }
                return result;
            }, out result);
        }

        /// <summary>
        /// One body's serialized undo state together with its position in the document, used to
        /// rebuild it after a failed edit.
        /// </summary>
        private sealed record Snapshot(Body Body, SerializedText Shape, int Index);

        /// <summary>
        /// Runs an edit as one undo step. Snapshots are taken first and any null blob aborts before
        /// anything changes; on an exception every snapshotted body is restored and the exception
        /// message is reported as an error.
        /// </summary>
        private static bool ExecuteEdit(Model document, InteractiveContext context, IEnumerable<Body> bodies,
            Func<Body> edit, out Body result)
        {
            result = null;
            var snaps = bodies.Select(b => new Snapshot(b, b.GetUndoDataBlob(), document.IndexOf(b))).ToArray();
            if (snaps.Any(s => s.Shape == null)) return false;
            var selection = context.WorkspaceController.Selection.SelectedEntities.ToArray();
            bool unsaved = document.HasUnsavedChanges;
            var undo = document.UndoHandler;
            // Already pending changes are committed first so the checkpoint after the edit holds
            // only this edit's changes.
            if (undo.CreatePendingCheckpoint() > 0) undo.Commit();
            try
            {
                result = edit();
                // The document is marked unsaved only when the edit actually produced undo data.
                if (undo.CreatePendingCheckpoint() > 0) { undo.Commit(); document.MarkAsUnsaved(); }
                return true;
            }
            catch (Exception ex)
            {
                // Ascending index order puts earlier bodies back first, so each later MoveToIndex
                // lands on its recorded position; removed bodies are re-added before their state
                // is set.
                foreach (var s in snaps.OrderBy(s => s.Index))
                {
                    if (!document.Contains(s.Body)) document.Add(s.Body, true);
                    s.Body.SetUndoDataBlob(s.Shape);
                    if (s.Index >= 0) document.MoveToIndex(s.Body, s.Index);
                }
                undo.RollbackPendingTo(0);
                // The unsaved flag is reset only if the document was clean before, so earlier
                // unsaved work stays flagged.
                if (!unsaved) document.ResetUnsavedChanges();
                context.WorkspaceController.Selection.SelectEntities(selection, SelectionManager.SelectionMode.Exclusive);
                context.WorkspaceController.Invalidate(false, false);
                result = null;
                Core.Messages.Error(ex.Message);
                return false;
            }
        }

        public static void RemoveMatrixArray(Body body) => RemoveArray(body, false);

        public static void RemoveRingArray(Body body) => RemoveArray(body, true);

        /// <summary>
        /// Removes an in-place or carrier array of the given kind through ExecuteEdit, so the
        /// removal can be undone and is rolled back on failure; it does nothing without a valid
        /// context or an array.
        /// </summary>
        private static void RemoveArray(Body body, bool ring)
        {
            var ctx = InteractiveContext.Current;
            if (!ValidContext(body, ctx, out var document)) return;
            var array = ring ? FindRingArrayForSource(body) : FindMatrixArrayForSource(body);
            if (array == null) return;
            ExecuteEdit(document, ctx, new[] { array }, () =>
            {
                RemoveArrayModifier(array);
                ctx.WorkspaceController.Invalidate(false, false);
                return null;
            }, out _);
        }

        /// <summary>
        /// Resolves matrix spacing for a Body.
        /// </summary>
        public static double ResolveMatrixSpacing(Body body, double input, bool horizontal, bool useShapeSpacing)
        {
            // Without shape spacing the input is already the step distance; with it, the input is
            // the gap added to the source's width or height.
            if (!useShapeSpacing) return input;

            var shape = body?.Shape;
            var selected = InteractiveContext.Current?.WorkspaceController?.Selection?.SelectedEntities;
            // When this body is not an array but the only selected body is a carrier that wraps
            // it, the carrier's shape is used so its unit rotation and skew count toward the size.
            if (shape is not IUnitArrayShape && selected?.Count == 1 && selected[0] is Body selectedBody &&
                selectedBody != body && selectedBody.Shape is ModifierBase2D selectedModifier &&
                selectedModifier.Predecessor is BodyShapeOperand wrappedSource &&
                wrappedSource.Body == body && selectedBody.Shape is IUnitArrayShape)
                // The selected array carrier wraps this body.
                shape = selectedBody.Shape;
            var sourceShape = shape is MatrixArrayShape ma ? ma.SourceShape :
                (shape is RingArrayShape ra ? ra.SourceShape : shape);

            // Local bounds are those of the wrapped source, not of the whole array, so the result
            // is one cell's size plus the gap.
            if (sourceShape is not Shape2D shape2D || !LightweightBoundsHelper.TryGetShapeLocalBounds(shape2D, out double sxmin, out double symin, out double sxmax, out double symax))
                throw new InvalidOperationException("The source object's dimensions are unavailable.");

            double w = sxmax - sxmin;
            double h = symax - symin;
            if (shape is IUnitArrayShape unit)
            {
                double c = Math.Cos(unit.UnitRotation), s = Math.Sin(unit.UnitRotation);
                double kx = Math.Tan(unit.UnitSkewX), ky = Math.Tan(unit.UnitSkewY);
                // Only rotation or skew can change the extent; mirroring alone flips about the
                // origin and leaves width and height unchanged, so it skips this work.
                if (Math.Abs(unit.UnitRotation) > 1e-12 || Math.Abs(kx) > 1e-12 || Math.Abs(ky) > 1e-12)
                {
                    double mx = unit.UnitMirrorX ? -1 : 1, my = unit.UnitMirrorY ? -1 : 1;
                    // The linear map is rotation times skew times mirror, applied to each point.
                    // Example: a 10 by 4 rectangle rotated 90° gives m11 = 0, m12 = -1, m21 = 1,
                    // m22 = 0, so w becomes 4 and h 10, and a horizontal gap of 2 yields 6.
                    double m11 = mx * (c - s * ky), m12 = my * (c * kx - s);
                    double m21 = mx * (s + c * ky), m22 = my * (s * kx + c);
                    double xmin = double.PositiveInfinity, xmax = double.NegativeInfinity, ymin = double.PositiveInfinity, ymax = double.NegativeInfinity;
                    void include(double x, double y) { double X = m11 * x + m12 * y, Y = m21 * x + m22 * y; xmin = Math.Min(xmin, X); xmax = Math.Max(xmax, X); ymin = Math.Min(ymin, Y); ymax = Math.Max(ymax, Y); }
                    if (sourceShape is IDisplay2DProvider dp)
                        foreach (var polyline in dp.GetDisplayPolylines() ?? Array.Empty<Pnt2d[]>())
                            foreach (var p in polyline) include(p.X, p.Y);
                    // Include the visible evaluated point geometry in the transformed footprint.
                    if (sourceShape is IDisplayPoint2DProvider dpp)
                        foreach (var p in dpp.GetDisplayPoints() ?? Array.Empty<Pnt2d>()) include(p.X, p.Y);
                    // Still infinite means no display polyline or point was found.
                    if (double.IsPositiveInfinity(xmin)) {
                        // Fall back to the corners of the local bounds.
                        include(sxmin, symin); include(sxmin, symax); include(sxmax, symin); include(sxmax, symax);
                    }
                    w = xmax - xmin;
                    h = ymax - ymin;
                }
            }

            // Unit offsets are not included because translation moves the footprint without
            // changing its width or height.
            double distance = (horizontal ? w : h) + input;
            if (!double.IsFinite(distance))
                throw new InvalidOperationException("The array spacing is not finite.");
            return distance;
        }

        #endregion
    }
}
