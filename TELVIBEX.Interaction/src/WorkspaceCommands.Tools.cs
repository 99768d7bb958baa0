using System;
using System.Collections.Generic;
using System.Linq;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;
using static TELVIBEX.Core.Shapes.Boolean2DTool;

namespace TELVIBEX.Interaction
{
    /// <summary>
    /// The workspace commands that hand the selection to a tool or an editor: transforming,
    /// editing the nodes, turning shapes into plain curves.
    /// </summary>
    public static partial class WorkspaceCommands
    {
        /// <summary>
        /// Edits the nodes of the selected object, as the curve node command does.
        /// </summary>
        public static ActionCommand StartEditing { get; } = new(
            () => ModelCommands.EditCurveNodes.Execute(),
            () => ModelCommands.EditCurveNodes.CanExecute())
        {
            Header = () => Strings.Cmd_M_EditCurveNodes_Header,
            Description = () => Strings.Cmd_M_EditCurveNodes_Description,
            Icon = () => "Tool-EditCurveNodes"
        };

        /// <summary>
        /// Picks a raster image file and places it in the document as an image object.
        /// </summary>
        public static ActionCommand ImportImage { get; } = new(
            () => CommandHelper.StartTool(new Editors.Toolkits.ImageImportTool()),
            CommandHelper.CanStartTool)
        {
            Icon = () => "Image-Import"
        };

        /// <summary>
        /// Trims the curves clicked where others cross them.
        /// </summary>
        public static ActionCommand StartTrim { get; } = new(
            () => CommandHelper.StartTool(new Editors.Toolkits.TrimTool()),
            CommandHelper.CanStartTool)
        {
            Header = () => Strings.Cmd_Ws_Trim_Header,
            Description = () => Strings.Cmd_Ws_Trim_Description,
            Icon = () => "Tool-Trim"
        };

        /// <summary>
        /// Replaces the shape of each selected 2D object by a curve of the same outline, which
        /// keeps its engraving and dash settings.
        /// </summary>
        public static ActionCommand ConvertToCurve { get; } = new(
            () =>
            {
                var context = InteractiveContext.Current;
                var bodies = context.WorkspaceController.Selection.SelectedEntities.OfType<Body>()
                    .Where(body => body.Shape is Shape2D and not PathCurve).ToList();
                foreach (var body in bodies)
                {
                    var shape = (Shape2D)body.Shape;
                    List<CurvePath> paths;
                    try
                    {
                        paths = IsPathEditingShape(shape)
                            ? ReadEditablePath(shape)
                            : ConvertShapeToCurvePaths(shape.GetBRep());
                    }
                    catch (Exception exception)
                    {
                        Messages.Exception(Tr.T("Curve_NoEditableCurveData"), exception, body);
                        continue;
                    }
                    if (paths == null || paths.Count == 0)
                    {
                        Messages.Warning(Tr.T("Curve_NoEditableCurveData"), null, body);
                        continue;
                    }
                    body.CollapseShapeStack(ModelCommands.CreatePathCurveForNodeEditing(shape, paths), true);
                }
                context.UndoHandler.Commit();
                context.WorkspaceController.UpdateEditor();
                context.WorkspaceController.Invalidate();
            },
            () => CommandHelper.CanExecuteOnMulti2DShape() && InteractiveContext.Current.WorkspaceController.CurrentTool == null
                && CommandHelper.Selection.SelectedEntities.OfType<Body>().Any(body => body.Shape is not PathCurve))
        {
            Header = () => Strings.Cmd_Ws_ConvertToCurve_Header,
            Description = () => Strings.Cmd_Ws_ConvertToCurve_Description,
            Icon = () => "Sketch-ConvertToCurve"
        };
    }
}
