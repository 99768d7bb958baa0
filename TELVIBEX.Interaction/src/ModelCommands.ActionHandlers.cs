/*
 * Implements model-editing commands (fill, dashed outlines, detaching text from its path,
 * control-point editing, object and text arrays) and the predicates and point, track and engraving
 * helpers around them. Most commands read the current selection through
 * InteractiveContext.Current's WorkspaceController and filter it by shape type. They show a dialog
 * or start an editing tool, then apply the result and commit or invalidate. The Can/Has/Is methods
 * repeat the same checks as booleans: edit permission, no active tool, selection count, layer lock
 * and shape type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Interaction.Editors.Shapes;
using TELVIBEX.Interaction.Editors.Shapes.Primitives;
using TELVIBEX.Interaction.Utilities;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction
{
    public static partial class ModelCommands
    {
        /// <summary>
        /// Only Body entities with a shape count; each is mapped by ResolveFillTarget, which can
        /// also return a text group to refresh later. If nothing usable remains, no engraving is
        /// found and the user gets the not-supported message.
        /// </summary>
        static void _Fill()
        {
            var selection = InteractiveContext.Current?.WorkspaceController?.Selection;
            if (selection == null || selection.SelectedEntities.Count == 0)
            {
                MessageBox.Show(Strings.MB_PleaseSelectObject, Strings.MB_Title_Fill, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var selectedShapes = new List<Shape>();
            var textGroups = new List<Group2D>();
            foreach (var entity in selection.SelectedEntities)
            {
                if (entity is not Body body) continue;
                if (body.Shape == null) continue;
                var shape = ResolveFillTarget(body, out var textGroup);
                if (shape != null)
                    selectedShapes.Add(shape);
                if (textGroup != null)
                    textGroups.Add(textGroup);
            }

            // This runs before the dialog opens, so the user is never asked for settings that
            // could not be applied.
            if (selectedShapes.Any(ContainsUnsupportedTextFillTarget))
            {
                MessageBox.Show(Strings.MB_FillNotSupported, Strings.MB_Title_Fill, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The first shape with a non-null Engraving wins; its draft seeds the dialog for the
            // whole selection, and the other shapes' settings are not read.
            EngravingConfig engraving = null;
            foreach (var shape in selectedShapes)
            {
                if (shape is IEngravable ie && ie.Engraving != null)
                {
                    engraving = ie.Engraving;
                    break;
                }
            }

            if (engraving == null)
            {
                MessageBox.Show(Strings.MB_FillNotSupported, Strings.MB_Title_Fill, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Distinct collapses several fill targets that share one body, but only the first body
            // is passed to the dialog.
            var selectedBodies = selectedShapes
                .Select(shape => shape.Body)
                .Where(body => body != null)
                .Distinct()
                .ToList();
            var initialSettings = engraving.CreateFillEditDraft();

            // The dialog's return value is the only thing read from it; what gets applied
            // afterwards is initialSettings, the same draft object it was given.
            var dlg = new FillDialog(initialSettings, selectedBodies.FirstOrDefault(), engraving) { Owner = Application.Current?.MainWindow };
            if (dlg.ShowDialog() != true)
                return;

            // The whole-text path takes priority; when it succeeds, the collected text groups are
            // not invalidated here.
            if (TryApplyWholeTextSelectionFill(selectedShapes, initialSettings))
                return;

            // Text groups are refreshed only when ApplyFillSettings reports that it applied
            // something.
            if (ApplyFillSettings(selectedShapes, initialSettings))
            {
                foreach (var textGroup in textGroups)
                    textGroup.Invalidate();
            }
        }

        public static void SetDashed2D()
        {
            var context = InteractiveContext.Current;
            var selection = context?.WorkspaceController?.Selection;
            if (selection == null || selection.SelectedEntities.Count == 0) return;

            // Bodies whose shape is not a Shape2D are dropped silently; with none left the command
            // does nothing.
            var shapes = selection.SelectedEntities
                .OfType<Body>()
                .Select(b => b.Shape as Shape2D)
                .Where(s => s != null)
                .ToList();
            if (shapes.Count == 0) return;

            // The dialog starts from the first shape's dash lengths, but on confirmation every
            // collected shape gets the same L1, L2 and dashed mode.
            var initial = shapes[0];
            var dlg = new DashedDialog(initial.DashL1, initial.DashL2);
            if (!dlg.ShowDialog()) return;

            using (new ProcessingScope(null, "Convert 2D shape(s) to dashed", MessageHandler.ProcessingKind.Modify))
            {
                foreach (var s in shapes)
                {
                    s.DashL1 = dlg.L1;
                    s.DashL2 = dlg.L2;
                    s.DashedMode = true;
                }

                // The commit happens inside the processing scope, so the dash changes are recorded
                // before the scope is disposed.
                context.UndoHandler?.Commit();
            }
        }

        public static void DetachTextPath()
        {
            // Needs at least one selected entity, because First() throws on an empty selection;
            // only the first entity is considered, and non-PathText or already detached shapes end
            // the command.
            var body = InteractiveContext.Current.WorkspaceController.Selection.SelectedEntities.First() as Body;
            if (body?.Shape is not PathText pt || pt.IsDetached)
                return;

            // With a path, a standalone PathCurve body is created that copies the text body's
            // position, rotation, layer and pen. Without a path, the text is only marked detached.
            if (pt.Path != null)
            {
                PathCurve path;
                try
                {
                    // If creating the path throws, the error is reported and the command returns
                    // before anything is marked detached or committed.
                    path = pt.CreateDetachedPath();
                }
                catch (Exception ex)
                {
                    Messages.Exception(Strings.Cmd_M_PathSeparate_Header, ex);
                    return;
                }

                if (path == null)
                {
                    Messages.Warning(Tr.T("Curve_NoEditableCurveData"));
                    return;
                }

                var newBody = Body.Create(path);
                newBody.Position = body.Position;
                newBody.Rotation = body.Rotation;
                newBody.Layer = body.Layer;
                newBody.PenNumber = body.PenNumber;
                InteractiveContext.Current.Document?.Add(newBody, true);
                // Marking happens only after the new body is in the document, so the earlier exits
                // leave the text unchanged.
                pt.MarkAsDetached();
                pt.Invalidate();
                InteractiveContext.Current.Document?.InstanceChanged(body);
            }
            else
            {
                pt.MarkAsDetached();
            }

            // One commit covers both branches, followed by redraw of the text body and the
            // workspace.
            CommandHelper.Commit();
            body?.Invalidate();
            InteractiveContext.Current.WorkspaceController.Invalidate(false, false);
        }

        public static bool HasArray()
        {
            SelectionManager selection = InteractiveContext.Current?.WorkspaceController?.Selection;
            // The array source is resolved from the first selected Body, but the permission and
            // selection checks below read the workspace controller directly.
            Body source = GetArraySourceBody(selection?.SelectedEntities?.OfType<Body>().FirstOrDefault());
            WorkspaceController workspaceController = InteractiveContext.Current?.WorkspaceController;
            if (CommandHelper.CanEditObject() && workspaceController != null && workspaceController.CurrentTool == null && workspaceController.Selection.SelectedEntities.Count == 1 && !workspaceController.HasSelectedGroupChild())
            {
                return source?.Shape is Shape2D;
            }

            return false;
        }

        public static void EditControlPoints()
        {
            var selectedBody = CommandHelper.Selection?.SelectedEntities?.FirstOrDefault() as Body;
            // Rectangle, Polygon and Line1 are tested before the general INodeEditable case, so
            // they get their dedicated tools even if they also implement that interface.
            if (selectedBody?.Shape is Rectangle rectangle)
            {
                InteractiveContext.Current.WorkspaceController.StartTool(new RectangleNodeEditTool(rectangle));
                return;
            }

            if (selectedBody?.Shape is Polygon polygon)
            {
                InteractiveContext.Current.WorkspaceController.StartTool(new PolygonNodeEditTool(polygon));
                return;
            }

            if (selectedBody?.Shape is Line1 primitiveLine)
            {
                _StartPrimitivePathNodeTool(InteractiveContext.Current.WorkspaceController, primitiveLine);
                return;
            }

            if (selectedBody?.Shape is INodeEditable nodeEditable)
            {
                // Shapes over the safe vertex count are refused with a warning; its text is
                // formatted with a fixed count, not the shape's own vertex count.
                if (CurveNodeEditTool.ExceedsSafeEditableVertexCount(nodeEditable))
                {
                    Messages.Warning(
                        string.Format(Tr.T("Curve_TooManyEditableVertices"), 10000),
                        null);
                    return;
                }

                InteractiveContext.Current.WorkspaceController.StartTool(new CurveNodeEditTool(nodeEditable));
            }
        }

        public static void CreateDynamicArray()
        {
            var session = InteractiveContext.Current;
            var selectedBody = GetDynamicTextArraySourceBody();
            // Only a Text source can become a dynamic array; any other shape, or a null body, gets
            // the cannot-create message.
            if (!(GetArraySourceShape(selectedBody) is Text))
            {
                MessageBox.Show(Tr.T("ModelCmd_ArrayCannotCreate"), Tr.T("ModelCmd_ArrayTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var arraySession = new ArrayEditSession(
                session.WorkspaceController.Selection.SelectedEntities.OfType<Body>().SingleOrDefault(),
                selectedBody,
                session);
            // If a matrix array already exists for this source, the dialog opens on it for
            // editing; otherwise it starts empty. In both cases Apply is delegated to the session.
            var arrayBody = ShapeMatrixCopier.FindMatrixArrayForSource(selectedBody);
            var dialog = arrayBody?.Shape is MatrixArrayShape array
                ? new MatrixArrayDialog(array)
                : new MatrixArrayDialog();
            dialog.Owner = Application.Current?.MainWindow;
            dialog.ApplyChanges = arraySession.Apply;
            dialog.ShowDialog();
        }

        public static void CreateObjectArray()
        {
            var session = InteractiveContext.Current;
            var selectedBody = session?.WorkspaceController?.Selection?.SelectedEntities?.OfType<Body>().FirstOrDefault();
            if (selectedBody == null)
            {
                MessageBox.Show(Tr.T("ModelCmd_ArraySelectFirst"), Tr.T("ModelCmd_ArrayTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The check uses the resolved source body, not the selected one, so a selected body
            // whose source has a 2D shape still qualifies.
            var sourceBody = GetArraySourceBody(selectedBody);
            if (sourceBody?.Shape is not Shape2D)
            {
                MessageBox.Show(Tr.T("ModelCmd_ArrayCannotCreate"), Tr.T("ModelCmd_ArrayTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = CreateArrayObjectDialog(selectedBody, sourceBody);
            dialog.Owner = Application.Current?.MainWindow;
            var arraySession = new ArrayEditSession(selectedBody, sourceBody, session);
            dialog.ApplyChanges = arraySession.Apply;
            dialog.ShowDialog();
        }

        public static bool CanControlPoints()
        {
            // Mirrors the dispatch in EditControlPoints: a single selection, no active tool, no
            // selected group child, and a layer that is not locked.
            if (!CommandHelper.CanEditObject() || InteractiveContext.Current?.WorkspaceController == null || InteractiveContext.Current.WorkspaceController.CurrentTool != null)
            {
                return false;
            }

            if (InteractiveContext.Current.WorkspaceController.Selection.SelectedEntities.Count != 1 || InteractiveContext.Current.WorkspaceController.HasSelectedGroupChild())
            {
                return false;
            }

            var selectedBody = CommandHelper.Selection?.SelectedEntities?.FirstOrDefault() as Body;
            var layer = selectedBody?.Layer;
            if (layer?.IsLocked == true)
            {
                return false;
            }

            if (selectedBody?.Shape is Rectangle or Polygon or Line1)
            {
                return true;
            }

            if (selectedBody?.Shape is INodeEditable nodeEditable)
            {
                // A PathCurve qualifies only with path data; any other INodeEditable needs a
                // non-null list with at least one curve path.
                if (nodeEditable is PathCurve pathCurve)
                {
                    return pathCurve.HasPathData;
                }

                var curvePaths = nodeEditable.GetCurvePaths();
                return curvePaths != null && curvePaths.Count > 0;
            }

            return false;
        }

        internal static bool IsNestedShape(Shape shape)
        {
            // Also returns true when the shape has no body, since shape is then compared with
            // null; a null shape throws.
            return !ReferenceEquals(shape, shape.Body?.RootShape);
        }

        internal static bool IsOutputTrack(LaserTrack track)
        {
            // Delay-only, input-wait and output-write tracks are excluded, as are tracks with a
            // null or empty point list.
            return track != null && !track.IsDelayOnly && !track.IsInputWait && !track.IsOutputWrite && track.Points != null && track.Points.Count > 0;
        }

        internal static bool HasInvalidTrackPoint(LaserTrack track)
        {
            // Expects non-null Points, which IsOutputTrack guarantees when called first.
            return track.Points.Any(IsInvalidPoint);
        }

        private static bool IsInvalidPoint(Pnt point)
        {
            // True if any of X, Y or Z is NaN or positive or negative infinity.
            return double.IsNaN(point.X) || double.IsInfinity(point.X) || double.IsNaN(point.Y) || double.IsInfinity(point.Y) || double.IsNaN(point.Z) || double.IsInfinity(point.Z);
        }

        internal static CustomBackingModel GetCustomBackingModel(Body source)
        {
            // The cast throws if the shape is not IEngravable; the result is null when Model3D is
            // another kind of BackingModel.
            return ((IEngravable)source.Shape).Engraving.Model3D as CustomBackingModel;
        }

        internal static bool IsNonFinitePosition(Pnt position)
        {
            // Equivalent to IsInvalidPoint: false only when all three coordinates are finite.
            return !double.IsFinite(position.X) || !double.IsFinite(position.Y) || !double.IsFinite(position.Z);
        }

        internal static (Pnt Position, bool Enable3D, BackingModel Model3D) GetBackingModelState(Body source)
        {
            var engraving = ((IEngravable)source.Shape).Engraving;
            // Packs the body position and the engraving's 3D flag and model into one tuple; the
            // cast has the same requirement as GetCustomBackingModel.
            return (source.Position, engraving.Enable3D, engraving.Model3D);
        }

        internal static double GetPointX(Pnt p)
        {
            return p.X;
        }

        internal static double GetPointY(Pnt p)
        {
            return p.Y;
        }

        internal static bool IsFinitePoint2D(Pnt p)
        {
            // Z is ignored, so a point with a NaN Z still passes.
            return double.IsFinite(p.X) && double.IsFinite(p.Y);
        }

        internal static bool IsEditableTextBody(InteractiveEntity entity)
        {
            // A body with no layer counts as unlocked, since the lock test is != true. The body
            // must also belong to the current document.
            if (entity is Body body && body.Shape is Text && body.Layer?.IsLocked != true)
            {
                return ReferenceEquals(body.OwnerDocument, InteractiveContext.Current.Document);
            }

            return false;
        }

        internal static bool IsCurveShapeBody(InteractiveEntity entity)
        {
            // A non-Body entity, or a shape that is not a Shape2D, gives null and so false; only
            // the listed curve and primitive types pass.
            var shape = (entity as Body)?.Shape as Shape2D;
            return shape is PolyLine or BezierCurve or CompositeArcCurve or EllipticArc or FreehandCurve or ArcCurve or PathCurve
                or TELVIBEX.Core.Shapes.Primitives.Circle or Ellipse or Rectangle or Polygon;
        }

        internal static bool IsDetachablePathTextBody(InteractiveEntity entity)
        {
            if (entity is Body body && body.Shape is PathText pathText && body.Layer?.IsLocked != true)
            {
                // A null path or one without path data gives false; otherwise only bodies not yet
                // detached qualify.
                if (pathText.Path?.HasPathData ?? false)
                {
                    return !pathText.IsDetached;
                }
            }

            return false;
        }

        internal static bool IsEditable3DModelBody(Body body)
        {
            var context = InteractiveContext.Current;
            if (CommandHelper.CanEditObject())
            {
                var workspaceController = context?.WorkspaceController;
                // Requires edit permission, a live workspace controller with no active tool, and a
                // shape that VisualShape classifies as a 3D model; the body must also be in the
                // current document.
                if (workspaceController != null && !workspaceController.IsDisposed && workspaceController.CurrentTool == null && VisualShape.Is3DModelShape(body?.Shape))
                {
                    var document = context.Document;
                    if (document == null)
                    {
                        return false;
                    }

                    return document.Contains<InteractiveEntity>(body);
                }
            }

            return false;
        }
    }
}
