using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using OpenCvSharp;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Dialogs;
using TELVIBEX.Interaction.Editors.Toolkits;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;
using static TELVIBEX.Core.Shapes.Boolean2DTool;

namespace TELVIBEX.Interaction
{
    /// <summary>
    /// The workspace commands that make new objects out of the selected ones: groups taken apart,
    /// the contour of an image, a sketch turned into an image; and the background canvas.
    /// </summary>
    public static partial class WorkspaceCommands
    {
        /// <summary>
        /// Takes the selected groups apart: each member becomes an object of its own at the place
        /// it had in the group, with the group's process settings handed down.
        /// </summary>
        public static ActionCommand UngroupObjects { get; } = new(
            () =>
            {
                var context = InteractiveContext.Current;
                var members = _Ungroup(context.Document, context.WorkspaceController.Selection.SelectedEntities.OfType<Body>()
                    .Where(body => body.Shape is Group2D).ToList());
                context.UndoHandler.Commit();
                context.WorkspaceController.Selection.SelectEntities(members, SelectionManager.SelectionMode.Exclusive);
                context.WorkspaceController.Invalidate();
            },
            () => CommandHelper.CanEditObject() && _Controller.CurrentTool == null
                && _Controller.SelectionCommandState.CanUngroup
                && _Controller.Selection.SelectedEntities.OfType<Body>().Where(body => body.Shape is Group2D)
                    .All(body => _IsRigidGroup((Group2D)body.Shape)))
        {
            Header = () => Strings.Cmd_Ws_Ungroup_Header,
            Title = () => Strings.Cmd_Ws_Ungroup_Title,
            Description = () => Strings.Cmd_Ws_Ungroup_Description,
            Icon = () => "Edit-Ungroup"
        };

        /// <summary>
        /// Replaces each group body by its members; the members, not yet committed.
        /// </summary>
        internal static List<InteractiveEntity> _Ungroup(Model document, IReadOnlyList<Body> groups)
        {
            var members = new List<InteractiveEntity>();
            foreach (var groupBody in groups)
            {
                var group = (Group2D)groupBody.Shape;
                var handDown = EngravingConfig.PrepareUngroupProcess(group);
                var trsf = groupBody.GetTransformation();
                var bodies = group.Children.Where(entry => entry?.Shape != null).Select(entry =>
                {
                    var origin = new Pnt(entry.OffsetX, entry.OffsetY, 0).Transformed(trsf);
                    // Both mirror flags together are a half turn (see Group2D.PlaceChildContour);
                    // one flag alone is a half turn about the member's own x under its Z turn,
                    // MirrorX with a half turn more.
                    double angle = entry.Rotation + (entry.MirrorX ? Math.PI : 0.0);
                    var rotation = groupBody.Rotation * new Quaternion(Dir.DZ.ToVec(), angle);
                    if (entry.MirrorX != entry.MirrorY)
                        rotation *= new Quaternion(Dir.DX.ToVec(), Math.PI);
                    var body = new Body
                    {
                        Name = entry.Name,
                        Layer = groupBody.Layer,
                        PenNumber = entry.PenNumber,
                        Position = new Pnt(origin.X, origin.Y, entry.Z),
                        Rotation = rotation
                    };
                    body.AddShape(entry.Shape, false);
                    return body;
                }).ToList();
                document.Remove(groupBody, true);
                foreach (var body in bodies)
                    document.Add(body, true);
                handDown();
                members.AddRange(bodies);
            }
            return members;
        }

        /// <summary>
        /// Traces the selected image into curves, a new object over the image.
        /// </summary>
        public static ActionCommand ExtractImageContour { get; } = new(
            () =>
            {
                var context = InteractiveContext.Current;
                var imageBody = (Body)context.WorkspaceController.Selection.SelectedEntities.Single();
                var image = (ImageGeneratedShape)imageBody.Shape;
                IReadOnlyList<CurvePath> paths;
                try
                {
                    using (new ProcessingScope(context.WorkspaceController, Strings.Cmd_Ws_ExtractContour_Header))
                        paths = ImageVectorTracer.TraceFile(image.ImagePath, image.PhysicalWidth, image.PhysicalHeight, image.GetParams()).Paths;
                }
                catch (Exception exception)
                {
                    Messages.Exception(Strings.Err_LoadImage_Main, exception);
                    return;
                }
                if (paths == null || paths.Count == 0)
                {
                    Messages.Warning(Strings.Err_LoadImage_Main, Strings.Err_LoadImage_Body);
                    return;
                }
                var curve = new PathCurve();
                curve.SetCurvePaths(paths.ToList());
                var body = new Body
                {
                    Name = context.Document.AddNextNameSuffix(imageBody.Name),
                    Layer = imageBody.Layer,
                    PenNumber = imageBody.PenNumber,
                    Position = imageBody.Position,
                    Rotation = imageBody.Rotation
                };
                body.AddShape(curve, false);
                _AddEntities(new[] { body });
            },
            () => CommandHelper.CanExecuteOnSingle(entity => entity is Body { Shape: ImageGeneratedShape { ImagePath: not null } })
                && _Controller.CurrentTool == null)
        {
            Header = () => Strings.Cmd_Ws_ExtractContour_Header,
            Description = () => Strings.Cmd_Ws_ExtractContour_Description,
            Icon = () => "Image-ExtractContour"
        };

        /// <summary>
        /// Draws the selected 2D objects into an image of the resolution, bit depth and dithering
        /// the user picks, and places it over them as a new image object.
        /// </summary>
        public static ActionCommand ConvertSketchToImage { get; } = new(
            () =>
            {
                var context = InteractiveContext.Current;
                var bodies = context.WorkspaceController.Selection.SelectedEntities.OfType<Body>().ToList();
                var dialog = new SketchToImageDialog(300, 1) { Owner = Application.Current?.MainWindow };
                if (dialog.ShowDialog() != true)
                    return;
                var box = context.WorkspaceController.GetSelectionBounds();
                if (box == null)
                    return;
                double xmin = 0, ymin = 0, zmin = 0, xmax = 0, ymax = 0, zmax = 0;
                box.Get(ref xmin, ref ymin, ref zmin, ref xmax, ref ymax, ref zmax);
                var file = _RenderSketches(bodies, xmin, ymin, xmax, ymax, dialog.Dpi);
                var shape = file == null ? null : ImageImportTool.ReadBitmapShape(file);
                if (shape == null)
                {
                    Messages.Error(Strings.Err_LoadImage_Main, Strings.Err_LoadImage_Body);
                    return;
                }
                shape.PhysicalWidth = Math.Max(xmax - xmin, 0.001);
                shape.PhysicalHeight = Math.Max(ymax - ymin, 0.001);
                shape.Dpi = dialog.Dpi;
                // One bit per pixel is reached by dithering the grey levels.
                shape.UseDithering = dialog.BitDepth == 1;
                shape.DitherMode = dialog.DitheringMode;
                var body = Body.Create(shape);
                body.Position = new Pnt(xmin, ymin, 0);
                _AddEntities(new[] { body });
            },
            () => CommandHelper.CanExecuteOnMulti2DShape() && _Controller.CurrentTool == null)
        {
            Header = () => Strings.Cmd_Ws_SketchToImage_Header,
            Description = () => Strings.Cmd_Ws_SketchToImage_Description,
            Icon = () => "Image-FromSketch"
        };

        /// <summary>
        /// Sets the image shown behind the workspace, its size, offset and turn.
        /// </summary>
        public static ActionCommand SetBackgroundCanvas { get; } = new(
            () =>
            {
                var controller = _Controller;
                var dialog = new BackgroundCanvasDialog(controller.BackgroundCanvas) { Owner = Application.Current?.MainWindow };
                if (dialog.ShowDialog() != true)
                    return;
                controller.BackgroundCanvas = dialog.GetSettings();
            },
            () => _Controller != null)
        {
            Header = () => Strings.Cmd_Ws_BackgroundCanvas_Header,
            Description = () => Strings.Cmd_Ws_BackgroundCanvas_Description,
            Icon = () => "View-BackgroundCanvas"
        };

        /// <summary>
        /// A group whose members sit in it by a turn, a mirror and a shift alone: unscaled and
        /// unskewed.
        /// </summary>
        internal static bool _IsRigidGroup(Group2D group)
            => group.ScaleX == 1.0 && group.ScaleY == 1.0
               && group.Children.All(entry => entry == null || entry.SkewX == 0.0 && entry.SkewY == 0.0);

        /// <summary>
        /// Draws the outlines of the bodies, black on white, into a PNG of the area at the
        /// resolution; the file's path, or null when nothing could be drawn.
        /// </summary>
        private static string _RenderSketches(IEnumerable<Body> bodies, double xmin, double ymin, double xmax, double ymax, double dpi)
        {
            double pixelsPerMm = dpi / 25.4;
            int width = Math.Max(1, (int)Math.Ceiling((xmax - xmin) * pixelsPerMm));
            int height = Math.Max(1, (int)Math.Ceiling((ymax - ymin) * pixelsPerMm));
            using var mat = new OpenCvSharp.Mat(height, width, MatType.CV_8UC1, Scalar.White);
            bool drawn = false;
            foreach (var body in bodies)
            {
                if (body.Shape is not IDisplay2DProvider provider)
                    continue;
                var trsf = body.GetTransformation();
                foreach (var polyline in provider.GetDisplayPolylines())
                {
                    // Image rows grow downwards, the model's Y upwards.
                    var points = polyline.Select(p =>
                    {
                        var world = new Pnt(p.X, p.Y, 0).Transformed(trsf);
                        return new OpenCvSharp.Point((world.X - xmin) * pixelsPerMm, (ymax - world.Y) * pixelsPerMm);
                    }).ToArray();
                    if (points.Length < 2)
                        continue;
                    Cv2.Polylines(mat, new[] { points }, false, Scalar.Black, 1, LineTypes.AntiAlias);
                    drawn = true;
                }
            }
            if (!drawn)
                return null;
            var folder = Path.Combine(Path.GetTempPath(), "TELVIBEX", "SketchImages");
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".png");
            return Cv2.ImWrite(file, mat) ? file : null;
        }
    }
}
