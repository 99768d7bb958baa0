/*
 * Applies editing commands to the active document through InteractiveContext.Current, whose
 * document, undo handler and workspace controller are shared by every step. Fill commands copy a
 * draft engraving config onto selected engravable shapes, commit any pending checkpoint before
 * changing state and commit again after, so each change is its own undo step. Other members find
 * the source of a matrix or ring array, validate outline expansion input, clean path curves and
 * delete any left empty, transform and sample offset geometry into line segments, and turn
 * rectangle, polygon or line outlines into a path curve for the node editor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core;
using TELVIBEX.Core.Auxiliary;
using TELVIBEX.Core.Shapes;
using static TELVIBEX.Core.Shapes.Boolean2DTool;
using TELVIBEX.Core.Topology;
using TELVIBEX.Exchange;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Interaction.Editors.Shapes;
using TELVIBEX.Interaction.Editors.Shapes.Primitives;
using TELVIBEX.Interaction.Utilities;
using TELVIBEX.Occt;
using TELVIBEX.Resources;
using TELVIBEX.Resources.Localization;
using Point = System.Windows.Point;
using Shape = TELVIBEX.Core.Shapes.Shape;
using Shape2D = TELVIBEX.Core.Shapes.Shape2D;

namespace TELVIBEX.Interaction
{
    /// <summary>
    /// 模型命令处理器，负责将应用层的命令转化为具体的业务操作。
    /// </summary>
    public static partial class ModelCommands
    {
        /// <summary>
        /// Returns true only when there are at least two targets, the draft is calculated as a
        /// whole, and one of the three fill slots is enabled with a whole-object style. The first
        /// such slot decides the result: if slot 1 qualifies, slot 2 is never examined. Grouping
        /// itself is left to the document controller.
        /// </summary>
        internal static bool TryApplyWholeTextSelectionFill(
            IReadOnlyList<Shape> targets,
            EngravingConfig draft)
        {
            if (targets.Count < 2 || !draft.CalculateAsWhole)
                return false;

            for (int slot = 0; slot < 3; slot++)
            {
                var fillConfig = draft.CreateFillSlotConfig(slot);
                if (!fillConfig.IsFillEnabled ||
                    !FillDialog.IsWholeObjectStyle(fillConfig.Style))
                {
                    continue;
                }

                var bodies = targets.Select(shape => shape.Body).ToList();
                // A shape that is not the top shape of its own body, such as a child inside a
                // group, makes the whole request refuse.
                if (targets.Any(shape => !ReferenceEquals(shape.Body?.Shape, shape)))
                    return false;

                // Comparing with true turns a missing context or controller into false.
                return InteractiveContext.Current?.DocumentController
                    .TryGroupForWholeTextFill(bodies, draft) == true;
            }

            return false;
        }

        /// <summary>
        /// Returns true only when at least one selected shape changed. Shapes whose fill already
        /// equals the draft are left out, so a no-op request creates no undo step.
        /// </summary>
        internal static bool ApplyFillSettings(
            IEnumerable<Shape>? targetShapes,
            EngravingConfig draft)
        {
            ArgumentNullException.ThrowIfNull(draft);

            // A null sequence becomes an empty array, which leads to false below. Distinct keeps a
            // shape listed twice from being updated twice.
            var selected = targetShapes
                ?.Where(shape => shape is IEngravable engravable &&
                                 engravable.Engraving != null)
                .Distinct()
                .ToArray()
                ?? Array.Empty<Shape>();
            var targets = selected
                .Where(shape => !((IEngravable)shape).Engraving.HasSameFillSettings(draft))
                .ToArray();
            if (targets.Length == 0)
                return false;

            var context = InteractiveContext.Current;
            var document = context?.Document;
            // The document check covers every selected shape, including unchanged ones. A single
            // shape from another document, or one whose body was removed, refuses the whole batch.
            if (document == null || selected.Any(shape =>
                    shape.Body == null ||
                    !ReferenceEquals(shape.Body.Model, document) ||
                    !document.Contains(shape.Body)))
            {
                return false;
            }

            var undoHandler = document.UndoHandler;
            // Pending edits are sealed first, so the fill change does not merge into an earlier
            // undo step.
            if (undoHandler.CreatePendingCheckpoint() != 0)
                undoHandler.Commit();

            // Fill belongs to the target object. If an instance shares an older
            // config, give the target a fresh config so its undo delta is local.
            EnsureFillTargetsParticipateInUndo(selected);

            foreach (var target in targets)
            {
                var config = ((IEngravable)target).Engraving;
                // Only the fill part of the config is copied. Other engraving settings on the
                // target stay as they were.
                config.CopyFillSettingsFrom(draft);

                // The shape is invalidated before its engraving visuals are rebuilt from the
                // updated config.
                target.Invalidate();
                EngravingVisualUpdater.Update(target, config);
            }

            // This commit records the fill changes as one undo step.
            undoHandler.Commit();
            document.MarkAsUnsaved();
            var controller = context?.WorkspaceController;
            controller?.Invalidate();
            return true;
        }

        /// <summary>
        /// Resolves the object that owns the single editable fill payload.
        /// </summary>
        internal static Shape? ResolveFillTarget(Body? body, out Group2D? parentGroup)
        {
            // For a body that is not a group, the result is its shape, or null when body is null.
            // For a group, the selected child's shape is returned when there is one, otherwise the
            // group itself. parentGroup is non-null only in the group case.
            parentGroup = body?.Shape as Group2D;
            if (parentGroup == null)
                return body?.Shape;

            if (parentGroup.TryGetSelectedChild(out _, out var childEntry))
            {
                if (childEntry?.Shape != null)
                    return childEntry.Shape;
            }

            return parentGroup;
        }

        /// <summary>
        /// Gives every target config a unique Guid, binds it to its body and
        /// registers it with its document so that fill changes are tracked by undo.
        /// </summary>
        internal static void EnsureFillTargetsParticipateInUndo(IEnumerable<Shape>? targetShapes)
        {
            if (targetShapes == null)
                return;

            // Maps each Guid already handled in this call to the config that holds it. Two
            // different config objects sharing a Guid can be detected this way.
            var assignedConfigs = new Dictionary<Guid, EngravingConfig>();
            foreach (var shape in targetShapes)
            {
                if (shape?.Body == null || shape is not IEngravable engravable ||
                    engravable.Engraving == null)
                {
                    continue;
                }

                var config = engravable.Engraving;
                // Example: shapes A and B carry distinct configs cA and cB that both have Guid G.
                // A records G→cA. For B the lookup finds cA, which differs from cB, so cB gets a
                // new Guid. The instance the model held under G is registered again if it is not
                // cB. A single config object shared by two shapes keeps its Guid, and its Body
                // ends up as the later shape's body.
                if (assignedConfigs.TryGetValue(config.Guid, out var existing) &&
                    !ReferenceEquals(existing, config))
                {
                    var model = shape.Body.Model;
                    var missingTracked = model?.FindInstance(config.Guid);
                    config.Guid = Guid.NewGuid();
                    if (missingTracked != null && !ReferenceEquals(missingTracked, config))
                        model?.RegisterInstance(missingTracked);
                }

                // Binding the body and registering with the owning document lets later fill edits
                // on this config be tracked by undo.
                config.Body = shape.Body;
                config.OwnerDocument?.RegisterInstance(config);
                assignedConfigs[config.Guid] = config;
            }
        }

        internal static bool ContainsUnsupportedTextFillTarget(Shape shape)
            => EngravingConfig.ContainsUnsupportedTextFillTarget(shape);

        /// <summary>
        /// Takes the first selected body and follows it through a matrix or ring array to the
        /// source body. That body is returned only when its source shape is a Text with auto text
        /// enabled; otherwise the result is null.
        /// </summary>
        private static Body? GetDynamicTextArraySourceBody()
        {
            var selectedBodies = InteractiveContext.Current?.WorkspaceController?.Selection?.SelectedEntities?.OfType<Body>();
            var sourceBody = GetArraySourceBody(selectedBodies?.FirstOrDefault());
            var sourceShape = GetArraySourceShape(sourceBody);
            if (sourceShape is not Text text || !text.AutoTextEnabled)
                return null;

            return sourceBody;
        }

        /// <summary>
        /// Chooses the dialog in this priority order: the selected body is itself a matrix array,
        /// then a ring array, then an existing matrix array built from the source, then an existing
        /// ring array. If none of these applies, an empty dialog is returned.
        /// </summary>
        [SuppressMessage("Design", "IDE0019:Use pattern matching", Justification = "The constructor overload is selected by exact body shape type.")]
        private static ArrayObjectDialog CreateArrayObjectDialog(Body? selectedBody, Body sourceBody)
        {
            if (selectedBody?.Shape is MatrixArrayShape selectedMatrix)
                return new ArrayObjectDialog(selectedMatrix);
            if (selectedBody?.Shape is RingArrayShape selectedRing)
                return new ArrayObjectDialog(selectedRing);

            var matrixBody = ShapeMatrixCopier.FindMatrixArrayForSource(sourceBody);
            if (matrixBody?.Shape is MatrixArrayShape matrixArray)
                return new ArrayObjectDialog(matrixArray);

            var ringBody = ShapeMatrixCopier.FindRingArrayForSource(sourceBody);
            if (ringBody?.Shape is RingArrayShape ringArray)
                return new ArrayObjectDialog(ringArray);

            return new ArrayObjectDialog();
        }

        [SuppressMessage("Design", "IDE0019:Use pattern matching", Justification = "Pattern variable triggers CS0136 in this method.")]
        private static Body? GetArraySourceBody(Body? body)
        {
            if (body?.Shape is MatrixArrayShape matrixArray &&
                matrixArray.Predecessor is BodyShapeOperand matrixSource)
            {
                return matrixSource.Body;
            }

            if (body?.Shape is RingArrayShape ringArray &&
                ringArray.Predecessor is BodyShapeOperand ringSource)
            {
                return ringSource.Body;
            }

            return body;
        }

        private static Shape? GetArraySourceShape(Body? body)
        {
            // An array's predecessor is used directly when it is a Shape, or through its body
            // operand otherwise. The result can be null when the predecessor is neither.
            return body?.Shape switch
            {
                MatrixArrayShape matrixArray =>
                    matrixArray.Predecessor as Shape ??
                    (matrixArray.Predecessor as BodyShapeOperand)?.Shape,
                RingArrayShape ringArray =>
                    ringArray.Predecessor as Shape ??
                    (ringArray.Predecessor as BodyShapeOperand)?.Shape,
                _ => body?.Shape,
            };
        }

        public static bool ApplyOutlineExpansion(double distanceMm, int repeatCount, bool inside, bool arcCorner, bool deleteOriginal)
        {
            // Rejects a distance below 0.001 or one that is not finite, and any repeat count below
            // 1. The total offset is also checked: 0.5 mm repeated 4 times validates 2 mm.
            if (!CommandHelper.CanExecuteOnMulti2DShape() ||
                !double.IsFinite(distanceMm) || distanceMm < 0.001 ||
                repeatCount < 1 ||
                !OffsetAlgorithm2D.IsOffsetDistanceValid(distanceMm * repeatCount))
            {
                return false;
            }

            var context = InteractiveContext.Current!;
            // Only selected bodies holding 2D shapes are passed on; others in the selection are
            // ignored.
            var bodies = context.WorkspaceController.Selection.SelectedEntities.OfType<Body>()
                .Where(b => b.Shape is Shape2D)
                .ToList();

            return _ApplyOutlineExpansion(context, bodies,
                distanceMm, repeatCount, inside, arcCorner, deleteOriginal);
        }

        /// <summary>
        /// The curve cleanup dialog's short-line pass: lines no longer than thresholdMm are removed
        /// from the selected path curves; a short line of an open path only where it stands alone
        /// inside a closed figure. One undo step.
        /// </summary>
        public static (int ShortRemoved, int DuplicatesRemoved, int OverlapsRemoved) ApplyCleanup(double? thresholdMm)
            => _ApplyCurveCleanup(thresholdMm, false);

        /// <summary>
        /// The curve cleanup dialog's overlap pass: geometry that a selected path curve draws twice
        /// is kept once. A path repeated whole counts as a duplicate, one repeated in part as an
        /// overlap. One undo step.
        /// </summary>
        public static (int ShortRemoved, int DuplicatesRemoved, int OverlapsRemoved) ApplyOverlapCleanup()
            => _ApplyCurveCleanup(null, true);

        /// <summary>
        /// Returns zero counts when there is no document or selection. The short-segment count
        /// includes curves that ended up unchanged. Curves that did not change are never written
        /// back.
        /// </summary>
        private static (int ShortRemoved, int DuplicatesRemoved, int OverlapsRemoved) _ApplyCurveCleanup(double? thresholdMm, bool overlaps)
        {
            var context = InteractiveContext.Current;
            var document = context?.Document;
            var selection = context?.WorkspaceController?.Selection;
            if (document == null || selection == null)
                return (0, 0, 0);

            // Every curve is cleaned, in its own coordinates, before the document changes, so a
            // refused input leaves all of them as they were.
            int shortRemoved = 0, duplicatesRemoved = 0, overlapsRemoved = 0;
            var cleaned = new List<(Body Body, List<CurvePath> Paths)>();
            foreach (var body in selection.SelectedEntities.OfType<Body>().Where(b => b.Shape is PathCurve))
            {
                var result = CurveCleanup.Clean(((PathCurve)body.Shape).GetCurvePaths(), thresholdMm, overlaps, true,
                    completedPath: (_, outputs, _, pathOverlaps) =>
                    {
                        // A path that produced no output but had overlaps was repeated whole, so
                        // it counts once as a duplicate. Example: a whole repeat with 3 overlaps
                        // adds 1 to duplicates, not 3. A partial repeat adds its overlap count to
                        // overlaps.
                        if (outputs.Count == 0 && pathOverlaps > 0)
                            duplicatesRemoved++;
                        else
                            overlapsRemoved += pathOverlaps;
                    });
                shortRemoved += result.ShortSegments;
                if (result.Changed)
                    cleaned.Add((body, result.Paths));
            }
            // When nothing changed, the counts are returned without touching the document or
            // creating an undo step.
            if (cleaned.Count == 0)
                return (shortRemoved, duplicatesRemoved, overlapsRemoved);

            // Earlier pending edits are sealed first, so the cleanup is an undo step of its own.
            var undoHandler = document.UndoHandler;
            if (undoHandler.CreatePendingCheckpoint() != 0)
                undoHandler.Commit();
            // The processing scope wraps every document change below, so the writes and deletions
            // run under one modify operation.
            using (new ProcessingScope(null, "Curve cleanup", MessageHandler.ProcessingKind.Modify))
            {
                // Curves that still have paths receive the cleaned geometry in place.
                foreach (var (body, paths) in cleaned.Where(c => c.Paths.Count > 0))
                    ((PathCurve)body.Shape).SetCurvePaths(paths);
                // A curve with nothing left is deselected and deleted.
                var emptied = cleaned.Where(c => c.Paths.Count == 0).Select(c => (InteractiveEntity)c.Body).ToArray();
                if (emptied.Length > 0)
                {
                    selection.ChangeEntitySelection(Array.Empty<InteractiveEntity>(), emptied);
                    document.SafeDelete(emptied);
                }
                undoHandler.Commit();
            }
            // The view is redrawn after the undo step is committed.
            context.WorkspaceController?.Invalidate();
            return (shortRemoved, duplicatesRemoved, overlapsRemoved);
        }


        /// <summary>
        /// Applies the planar part of the transformation to each point: x' = a·x + b·y + c and y' =
        /// d·x + e·y + f, where c and f come from the translation column. Example: an identity
        /// rotation with translation (10, 5) maps (1, 2) to (11, 7).
        /// </summary>
        private static IReadOnlyList<Pnt2d[]>? _TransformOffsetPolylines(
            IReadOnlyList<Pnt2d[]>? localPolylines,
            Trsf transformation)
        {
            // Null is returned for empty input, a non-finite matrix entry, more than 250,000
            // points in total, or any non-finite input or output coordinate. Polylines with fewer
            // than two points are skipped, and null is returned if none remain.
            if (localPolylines == null || localPolylines.Count == 0)
                return null;

            double a = transformation.Value(1, 1);
            double b = transformation.Value(1, 2);
            double c = transformation.Value(1, 4);
            double d = transformation.Value(2, 1);
            double e = transformation.Value(2, 2);
            double f = transformation.Value(2, 4);
            if (!double.IsFinite(a) || !double.IsFinite(b) || !double.IsFinite(c) ||
                !double.IsFinite(d) || !double.IsFinite(e) || !double.IsFinite(f))
            {
                return null;
            }

            int totalPoints = 0;
            var transformed = new List<Pnt2d[]>(localPolylines.Count);
            foreach (var polyline in localPolylines)
            {
                if (polyline == null || polyline.Length < 2)
                    continue;

                // The checked addition throws on integer overflow rather than wrapping around to a
                // small total that would pass the limit.
                totalPoints = checked(totalPoints + polyline.Length);
                if (totalPoints > 250_000)
                    return null;

                var output = new Pnt2d[polyline.Length];
                for (int i = 0; i < polyline.Length; i++)
                {
                    double x0 = polyline[i].X;
                    double y0 = polyline[i].Y;
                    if (!double.IsFinite(x0) || !double.IsFinite(y0))
                        return null;

                    double x = a * x0 + b * y0 + c;
                    double y = d * x0 + e * y0 + f;
                    if (!double.IsFinite(x) || !double.IsFinite(y))
                        return null;
                    output[i] = new Pnt2d(x, y);
                }

                transformed.Add(output);
            }

            return transformed.Count == 0 ? null : transformed;
        }

        /// <summary>
        /// Copies a shape by serializing it and reading it back within the copy scope. KeepIds
        /// makes the copy keep the source's ids. A null source or any failure during the round trip
        /// yields null.
        /// </summary>
        private static Shape2D? _CloneShape2D(Shape2D source)
        {
            if (source == null)
                return null;

            try
            {
                var writeContext = new SerializationContext(SerializationScope.Copy);
                string data = Serializer.Serialize(source, writeContext);

                var readContext = new SerializationContext(SerializationScope.Copy);
                readContext.SetInstance(ReadOptions.KeepIds);
                return Serializer.Deserialize<Shape2D>(data, readContext);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Calls to this method, along with the evaluation of their arguments, are dropped in
        /// builds without the DEBUG symbol. Its body is empty.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private static void _DebugOffsetCommandResult(
            List<Body> sourceBodies,
            OffsetShape offsetShape,
            Body? newBody,
            List<(Pnt2d Start, Pnt2d End)>? mergedLines,
            string originalShapeTypeName)
        {
        }

        /// <summary>
        /// Turns every non-degenerate edge of the shape into straight segments, keeping only X and
        /// Y. A null shape gives an empty list. Failures in the limit checks below end the whole
        /// call, while any other failure skips just that edge.
        /// </summary>
        private static List<(Pnt2d Start, Pnt2d End)> _ExtractEdgesAsLines(TopoDS_Shape brep)
        {
            var lines = new List<(Pnt2d, Pnt2d)>();
            if (brep == null || brep.IsNull())
                return lines;

            var faceExp = new TopExp_Explorer(brep, TopAbs_ShapeEnum.TopAbs_EDGE);
            while (faceExp.More())
            {
                TopoDS_Edge edge = TopoDS.Edge(faceExp.Current());
                // The explorer is advanced before the checks, so the continue statements below
                // cannot loop on the same edge forever.
                faceExp.Next();

                if (edge == null || edge.IsNull() || BRep_Tool.Degenerated(edge))
                    continue;

                try
                {
                    BRepAdaptor_Curve adaptor = new BRepAdaptor_Curve(edge);
                    double first = adaptor.FirstParameter();
                    double last = adaptor.LastParameter();
                    if (!double.IsFinite(first) || !double.IsFinite(last) || last <= first)
                        continue;

                    // 用 10 段估算长度，避免 GCPnts_QuasiUniformAbscissa 在微小 gap curve 上退化成超长线段
                    double estimatedLength = 0;
                    Pnt prev = adaptor.Value(first);
                    const int sampleCount = 10;
                    for (int k = 1; k <= sampleCount; k++)
                    {
                        double u = first + (last - first) * k / sampleCount;
                        Pnt p = adaptor.Value(u);
                        estimatedLength += prev.Distance(p);
                        prev = p;
                    }
                    // This guard keeps the division by 0.05 within int range before it is cast.
                    if (!double.IsFinite(estimatedLength) || estimatedLength / 0.05 > int.MaxValue)
                        throw new InvalidOperationException("Offset edge length is not finite or is too large.");

                    // About one segment per 0.05 of estimated length, with a minimum of 2 and a
                    // maximum of 1000. Example: a length of 3.2 gives 64 segments, and a length of
                    // 80 gives 1600, capped to 1000.
                    int pointCount = Math.Max(2, (int)Math.Ceiling(estimatedLength / 0.05));
                    pointCount = Math.Min(pointCount, 1000);

                    var prevPt = adaptor.Value(first);
                    for (int i = 1; i <= pointCount; i++)
                    {
                        double u = first + (last - first) * i / pointCount;
                        var currPt = adaptor.Value(u);

                        if (!double.IsFinite(prevPt.X) || !double.IsFinite(prevPt.Y) ||
                            !double.IsFinite(currPt.X) || !double.IsFinite(currPt.Y))
                            throw new InvalidOperationException("Offset result contains a non-finite coordinate.");

                        // Consecutive samples closer than 1e-9 produce no segment, so zero-length
                        // lines never enter the result.
                        if (prevPt.Distance(currPt) > 1e-9)
                        {
                            if (lines.Count >= 100_000)
                                throw new InvalidOperationException("Offset result exceeds the safe segment limit.");
                            lines.Add((new Pnt2d(prevPt.X, prevPt.Y), new Pnt2d(currPt.X, currPt.Y)));
                        }
                        prevPt = currPt;
                    }
                }
                catch (InvalidOperationException)
                {
                    // Rethrowing here stops the general catch below from swallowing the limit and
                    // non-finite errors, so those still abort the whole extraction.
                    throw;
                }
                catch
                {
                    // Skip failed edge reconstruction but keep other edges.
                }
            }
            return lines;
        }

        /// <summary>
        /// 获取或启动节点编辑器
        /// 如果当前是矩形/多边形节点编辑器，则为其目标图形启动通用的路径节点编辑器
        /// </summary>
        /// <returns>节点编辑器，如果无法启动则返回 null</returns>
        public static CurveNodeEditTool? GetOrStartCurveNodeTool()
        {
            // Returns null when there is no live controller or editing is not allowed. A curve
            // node tool that is already running is returned as is.
            var context = InteractiveContext.Current;
            var controller = context?.WorkspaceController;
            if ((controller?.IsDisposed ?? true) || !CommandHelper.CanEditObject())
                return null;

            var currentTool = controller.CurrentTool;
            if (currentTool is CurveNodeEditTool activeTool)
                return activeTool;

            Shape2D? source = currentTool switch
            {
                RectangleNodeEditTool rectangleTool => rectangleTool.TargetShape,
                PolygonNodeEditTool polygonTool => polygonTool.TargetShape,
                _ => null,
            };
            // A rectangle or polygon node tool hands over its target, but only when that shape's
            // body belongs to the current document.
            return source != null && source.Body?.OwnerDocument == context!.Document
                ? _StartPrimitivePathNodeTool(controller, source)
                : null;
        }

        private static CurveNodeEditTool? _StartPrimitivePathNodeTool(
            WorkspaceController workspace,
            Shape2D source)
        {
            var sourceBody = source.Body;
            // The shape must be the top shape of its body and its layer must be unlocked.
            // Otherwise no tool is started.
            if (sourceBody == null || !ReferenceEquals(sourceBody.Shape, source) ||
                sourceBody.Layer?.IsLocked == true)
            {
                return null;
            }

            List<CurvePath> curvePaths;
            try
            {
                using TopoDS_Wire? outline = source switch
                {
                    Rectangle rectangle => rectangle.CreatePlanarOutline(),
                    Polygon polygon => polygon.CreatePlanarOutline(),
                    Line1 line => line.CreatePlanarOutline(),
                    _ => null,
                };
                // The outline wire is disposed when the try block ends, after it has been
                // converted to curve paths. Only rectangles, polygons and lines produce an outline
                // here.
                curvePaths = Boolean2DTool.ConvertShapeToCurvePaths(outline);
            }
            catch (Exception ex)
            {
                Core.Messages.Exception(Tr.T("Curve_NoEditableCurveData"), ex);
                return null;
            }

            if (curvePaths.Count == 0)
            {
                Core.Messages.Warning(Tr.T("Curve_NoEditableCurveData"));
                return null;
            }

            var tool = new CurveNodeEditTool(source, curvePaths);
            // Null is returned when the workspace refuses to start the tool.
            return workspace.StartTool(tool) ? tool : null;
        }

        /// <summary>
        /// Throws when the source is null or no curve paths are given. The new curve takes the
        /// source's name, skip, reverse and dash settings.
        /// </summary>
        internal static PathCurve CreatePathCurveForNodeEditing(
            Shape2D source,
            List<CurvePath> curvePaths)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (curvePaths == null || curvePaths.Count == 0)
                throw new ArgumentException("Curve path data is required.", nameof(curvePaths));

            var pathCurve = new PathCurve();
            pathCurve.SetCurvePaths(curvePaths);
            pathCurve.Name = source.Name;
            pathCurve.IsSkipped = source.IsSkipped;
            pathCurve.IsReversed = source.IsReversed;
            pathCurve.DashedMode = source.DashedMode;
            pathCurve.DashL1 = source.DashL1;
            pathCurve.DashL2 = source.DashL2;

            if (source is IEngravable engravable && engravable.Engraving != null)
                pathCurve.Engraving = engravable.Engraving.CreateDeepCopy();

            if (source.BoundToPlane.HasValue)
                pathCurve.BindToPlane(source.GetCoordinateSystem(), source.BoundTo, source.BoundToPlane);

            if (source is CompositeArcCurve arcCurve)
            {
                pathCurve.ScaleX = arcCurve.ScaleX;
                pathCurve.ScaleY = arcCurve.ScaleY;
                pathCurve.SkewAngle = arcCurve.SkewAngle;
                pathCurve.SkewAngleY = arcCurve.SkewAngleY;
            }
            else if (source is FreehandCurve freehandCurve)
            {
                // Freehand skew angles are converted from radians to degrees, so 0.5236 becomes
                // about 30. Composite arc curve values above are copied without conversion.
                pathCurve.SkewAngle = freehandCurve.SkewAngle * 180.0 / Math.PI;
                pathCurve.SkewAngleY = freehandCurve.SkewAngleY * 180.0 / Math.PI;
            }

            return pathCurve;
        }
    }
}
