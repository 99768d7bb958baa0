using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Interaction.Utilities;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;
using static TELVIBEX.Core.Shapes.Boolean2DTool;

namespace TELVIBEX.Interaction
{
    /// <summary>
    /// The workspace commands that join the selected objects or make new outlines of them:
    /// grouping, combining and breaking apart, the vector operations, the jump points and the
    /// mirrors. Each is one undo step, enabled by the selection's command state.
    /// </summary>
    public static partial class WorkspaceCommands
    {
        /// <summary>
        /// One of Core's 2D operations over the operands' placed outlines: the paths of each result.
        /// </summary>
        internal delegate bool PathOperation(IList<IShapeOperand> operands, Func<int, TopoDS_Shape> getOperandBRep, out List<List<CurvePath>> results);

        /// <summary>
        /// The outlines are read placed, so the operations run at this deflection and scale, as
        /// the combined curves do.
        /// </summary>
        private const double _LinearDeflection = 0.005;
        private const double _ScaleFactor = 10000.0;

        private static List<Body> _SelectedBodies()
            => _Controller.Selection.SelectedEntities.OfType<Body>().ToList();

        private static bool _CanEditSelection(Func<SelectionCommandState, bool> rule)
            => CommandHelper.CanEditObject() && _Controller.CurrentTool == null && rule(_Controller.SelectionCommandState);

        /// <summary>
        /// Puts the selected 2D objects into one group object, each at its place.
        /// </summary>
        public static ActionCommand GroupObjects { get; } = new(
            () => InteractiveContext.Current.DocumentController.TryGroup(_SelectedBodies()),
            () => _CanEditSelection(state => state.CanGroup))
        {
            Header = () => Strings.Cmd_Ws_Group_Header,
            Title = () => Strings.Cmd_Ws_Group_Title,
            Description = () => Strings.Cmd_Ws_Group_Description,
            Icon = () => "Edit-Group"
        };

        /// <summary>
        /// Makes one curve object of the selected outlines, whose overlaps cancel out.
        /// </summary>
        public static ActionCommand CombineObjects { get; } = new(
            () => _RunPathOperation(_Single(ExecuteXor), curve => curve.IsCombinedObject = true),
            () => _CanEditSelection(state => state.CanCombine))
        {
            Header = () => Strings.Cmd_Ws_Combine_Header,
            Title = () => Strings.Cmd_Ws_Combine_Title,
            Description = () => Strings.Cmd_Ws_Combine_Description,
            Icon = () => "Edit-Combine"
        };

        /// <summary>
        /// Breaks each selected combined curve apart: one curve object for each of its paths,
        /// where the combined one stood.
        /// </summary>
        public static ActionCommand BreakApart { get; } = new(
            () =>
            {
                var context = InteractiveContext.Current;
                var made = new List<InteractiveEntity>();
                foreach (var body in _SelectedBodies().Where(body => body.Shape is PathCurve))
                {
                    var curve = (PathCurve)body.Shape;
                    var paths = curve.GetCurvePaths();
                    if (paths == null || paths.Count < 2)
                        continue;
                    var parts = paths.Select(path => _CurveBody(body, new List<CurvePath> { path })).ToList();
                    foreach (var part in parts)
                    {
                        part.Position = body.Position;
                        part.Rotation = body.Rotation;
                    }
                    context.WorkspaceController.Selection.ChangeEntitySelection([], [body]);
                    context.Document.SafeDelete([body]);
                    foreach (var part in parts)
                        context.Document.Add(part, true);
                    made.AddRange(parts);
                }
                context.UndoHandler.Commit();
                context.WorkspaceController.Selection.SelectEntities(made, SelectionManager.SelectionMode.Exclusive);
                context.WorkspaceController.Invalidate();
            },
            () => _CanEditSelection(state => state.CanUncombine))
        {
            Header = () => Strings.Cmd_Ws_BreakApart_Header,
            Description = () => Strings.Cmd_Ws_BreakApart_Description,
            Icon = () => "Edit-BreakApart"
        };

        /// <summary>
        /// Makes one curve object of the union of the selected outlines.
        /// </summary>
        public static ActionCommand CombineVectors { get; } = new(
            () => _RunPathOperation(_CombineAsVector),
            () => _CanEditSelection(state => state.CanCombineVectors))
        {
            Header = () => Strings.Cmd_Ws_VectorUnion_Header,
            Description = () => Strings.Cmd_Ws_VectorUnion_Description,
            Icon = () => "Vector-Union"
        };

        public static ActionCommand VectorFuse { get; } = new(
            () => _RunPathOperation(_Single(ExecuteVectorCombine)),
            () => _CanEditSelection(state => state.CanCombineVectors))
        {
            Header = () => Strings.Cmd_Ws_VectorUnion_Header,
            Description = () => Strings.Cmd_Ws_VectorUnion_Description,
            Icon = () => "Vector-Union"
        };

        public static ActionCommand VectorCommon { get; } = new(
            () => _RunPathOperation(_Single(ExecuteVectorIntersect)),
            () => _CanEditSelection(state => state.CanCombineVectors))
        {
            Header = () => Strings.Cmd_Ws_VectorIntersect_Header,
            Description = () => Strings.Cmd_Ws_VectorIntersect_Description,
            Icon = () => "Vector-Intersect"
        };

        public static ActionCommand VectorCut { get; } = new(
            () => _RunPathOperation(_Single(ExecuteVectorTrim)),
            () => _CanEditSelection(state => state.CanCombineVectors))
        {
            Header = () => Strings.Cmd_Ws_VectorTrim_Header,
            Description = () => Strings.Cmd_Ws_VectorTrim_Description,
            Icon = () => "Vector-Trim"
        };

        /// <summary>
        /// Keeps of each selected outline what the others leave of it, one object each.
        /// </summary>
        public static ActionCommand VectorKeepMain { get; } = new(
            () => _RunPathOperation((IList<IShapeOperand> operands, Func<int, TopoDS_Shape> getBRep, out List<List<CurvePath>> results)
                => ExecuteVectorKeepMain(operands, getBRep, _LinearDeflection, _ScaleFactor, out results)),
            () => _CanEditSelection(state => state.CanCombineVectors))
        {
            Header = () => Strings.Cmd_Ws_KeepMain_Header,
            Description = () => Strings.Cmd_Ws_KeepMain_Description,
            Icon = () => "Vector-KeepMain"
        };

        /// <summary>
        /// Splits each selected outline where the others cross it, leaving the asked gap: one
        /// object each.
        /// </summary>
        public static ActionCommand SetJumpPoints { get; } = new(
            () =>
            {
                var dialog = new SplitDistanceDialog();
                if (dialog.ShowDialog() != true || !double.TryParse(dialog.InputText, out double distance))
                    return;
                _RunPathOperation((IList<IShapeOperand> operands, Func<int, TopoDS_Shape> getBRep, out List<List<CurvePath>> results)
                    => ExecuteJump(operands, getBRep, _LinearDeflection, _ScaleFactor, distance, out results));
            },
            () => _CanEditSelection(state => state.CanCombineVectors))
        {
            Header = () => Strings.Cmd_Ws_JumpPoint_Header,
            Title = () => Strings.Cmd_Ws_JumpPoint_Title,
            Description = () => Strings.Cmd_Ws_JumpPoint_Description,
            Icon = () => "Vector-JumpPoint"
        };

        public static ActionCommand MirrorHorizontal { get; } = new(
            () => _MirrorSelection(true, false),
            () => _CanEditSelection(state => state.CanMirror))
        {
            Header = () => Strings.Cmd_Ws_MirrorH_Header,
            Description = () => Strings.Cmd_Ws_MirrorH_Description,
            Icon = () => "Transform-MirrorH"
        };

        public static ActionCommand MirrorVertical { get; } = new(
            () => _MirrorSelection(false, true),
            () => _CanEditSelection(state => state.CanMirror))
        {
            Header = () => Strings.Cmd_Ws_MirrorV_Header,
            Description = () => Strings.Cmd_Ws_MirrorV_Description,
            Icon = () => "Transform-MirrorV"
        };

        internal static bool _CombineAsVector(IList<IShapeOperand> operands, Func<int, TopoDS_Shape> getBRep, out List<List<CurvePath>> results)
        {
            using var shape = CombineAsVector(operands, getBRep, _LinearDeflection, _ScaleFactor);
            results = shape == null ? [] : [ConvertShapeToCurvePaths(shape, _LinearDeflection)];
            return shape != null;
        }

        internal delegate bool SinglePathOperation(IList<IShapeOperand> operands, Func<int, TopoDS_Shape> getOperandBRep,
            double linearDeflection, double scaleFactor, out List<CurvePath> solution, Action<string> errorLogger);

        internal static PathOperation _Single(SinglePathOperation operation)
            => (IList<IShapeOperand> operands, Func<int, TopoDS_Shape> getBRep, out List<List<CurvePath>> results) =>
            {
                bool done = operation(operands, getBRep, _LinearDeflection, _ScaleFactor, out var solution, null);
                results = [solution];
                return done;
            };

        /// <summary>
        /// Runs the operation over the selected bodies and, when it gives paths, puts the results
        /// in their place as one undo step; otherwise says so and leaves the document as it was.
        /// </summary>
        private static void _RunPathOperation(PathOperation operation, Action<PathCurve> mark = null)
        {
            var context = InteractiveContext.Current;
            var sources = _SelectedBodies();
            var made = ReplaceByPaths(context.Document, sources, operation, mark);
            if (made == null)
            {
                Messages.Warning(Tr.T("Boolean_NoValidPaths"));
                return;
            }
            context.WorkspaceController.Selection.SelectEntities(made, SelectionManager.SelectionMode.Exclusive);
            context.WorkspaceController.Invalidate();
        }

        /// <summary>
        /// The outlines are taken placed in the document, so the result bodies stand at the origin
        /// unturned; each takes the name, layer, pen and engraving of its source: the one result of
        /// a joining operation those of the first source, the results by operand (keep main, jump
        /// points) those of their own operand. Null, with the document unchanged, when the
        /// operation fails or gives no path.
        /// </summary>
        internal static List<Body> ReplaceByPaths(Model document, IReadOnlyList<Body> sources, PathOperation operation, Action<PathCurve> mark = null)
        {
            var operands = sources.Select(body => (IShapeOperand)new BodyShapeOperand(body, null)).ToList();
            List<List<CurvePath>> results;
            try
            {
                if (!operation(operands, i => sources[i].GetTransformedBRep(false), out results))
                    return null;
            }
            catch (Exception exception)
            {
                Messages.Exception(Tr.T("Boolean_NoValidPaths"), exception);
                return null;
            }
            var made = results.Select((paths, index) => (paths, index)).Where(result => result.paths is { Count: > 0 })
                .Select(result => _CurveBody(sources[result.index], result.paths)).ToList();
            if (made.Count == 0)
                return null;
            foreach (var body in made)
                mark?.Invoke((PathCurve)body.Shape);
            InteractiveContext.Current?.WorkspaceController?.Selection.ChangeEntitySelection([], sources.ToArray());
            document.SafeDelete(sources);
            foreach (var body in made)
                document.Add(body, true);
            document.UndoHandler.Commit();
            return made;
        }

        private static Body _CurveBody(Body source, List<CurvePath> paths)
        {
            var curve = new PathCurve { Engraving = (source.Shape as IEngravable)?.Engraving?.CreateDeepCopy() ?? new EngravingConfig() };
            curve.SetCurvePaths(paths);
            var body = new Body { Name = source.Name, Layer = source.Layer, PenNumber = source.PenNumber };
            body.AddShape(curve, false);
            return body;
        }

        /// <summary>
        /// Mirrors the selected objects about the centre of their bounds, as one undo step.
        /// </summary>
        private static void _MirrorSelection(bool flipX, bool flipY)
        {
            var context = InteractiveContext.Current;
            MirrorBodies(_SelectedBodies(), flipX, flipY);
            context.UndoHandler.Commit();
            context.WorkspaceController.Invalidate();
        }

        internal static void MirrorBodies(IReadOnlyList<Body> bodies, bool flipX, bool flipY)
        {
            double xmin = double.MaxValue, ymin = double.MaxValue, xmax = double.MinValue, ymax = double.MinValue;
            foreach (var body in bodies)
            {
                Pnt low = body.Position, high = body.Position;
                if (LightweightBoundsHelper.TryGetWorldBox(body, out var box))
                {
                    low = box.CornerMin();
                    high = box.CornerMax();
                }
                xmin = Math.Min(xmin, low.X);
                ymin = Math.Min(ymin, low.Y);
                xmax = Math.Max(xmax, high.X);
                ymax = Math.Max(ymax, high.Y);
            }
            var center = new Pnt((xmin + xmax) / 2.0, (ymin + ymax) / 2.0, 0);
            foreach (var body in bodies)
                MirrorBody(body, flipX, flipY, center);
        }

        /// <summary>
        /// Mirrors a body about the centre. Polygons and polylines take their mirrored points;
        /// a group flips itself and moves with the centre of its world box; any other body keeps
        /// its local geometry and has its position reflected and its rotation turned half about the flipped axis.
        /// </summary>
        internal static void MirrorBody(Body body, bool flipX, bool flipY, Pnt center)
        {
            Pnt Reflect(Pnt point) => new(flipX ? 2 * center.X - point.X : point.X, flipY ? 2 * center.Y - point.Y : point.Y, point.Z);
            if (body.Shape is Polygon or PolyLine)
            {
                var trsf = body.GetTransformation();
                var inverse = trsf.Inverted();
                Pnt2d Map(Pnt2d local)
                {
                    var mirrored = Reflect(new Pnt(local.X, local.Y, 0).Transformed(trsf)).Transformed(inverse);
                    return new Pnt2d(mirrored.X, mirrored.Y);
                }
                if (body.Shape is Polygon polygon)
                {
                    polygon.Point0 = Map(polygon.Point0);
                    polygon.Point1 = Map(polygon.Point1);
                    polygon.Point2 = Map(polygon.Point2);
                    polygon.Point3 = Map(polygon.Point3);
                }
                else if (body.Shape is PolyLine polyLine && polyLine.Points is { Count: > 0 })
                    polyLine.Points = new System.Collections.ObjectModel.ObservableCollection<Pnt2d>(polyLine.Points.Select(Map));
                body.RaiseVisualChanged();
                return;
            }

            // A Group2D body flips itself in place, about its members' extent
            if (body.Shape is Group2D group2d)
            {
                Pnt boxCenter = LightweightBoundsHelper.TryGetWorldCenter(body, out var worldCenter) ? worldCenter : body.Position;
                if (flipX) { group2d.FlipX(); }
                if (flipY) { group2d.FlipY(); }

                // Then move the body by as much as the mirror moves the centre of its world box
                body.Position = body.Position.Translated(new Vec(boxCenter, Reflect(boxCenter)));
                body.RaiseVisualChanged();
                return;
            }

            // Keep the shape's local coordinates as-is and just flip the body position + rotation.
            // A horizontal flip is a half turn about Y, a vertical one about X, applied after the
            // existing rotation.
            Quaternion rot = body.Rotation;
            if (flipX)
                rot = new Quaternion(new Vec(0, 1, 0), Math.PI) * rot;
            if (flipY)
                rot = new Quaternion(new Vec(1, 0, 0), Math.PI) * rot;

            body.Position = Reflect(body.Position);
            body.Rotation = rot;
            body.RaiseVisualChanged();
        }
    }
}
