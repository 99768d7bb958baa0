/*
 * Declares the editor's model commands as static ActionCommand properties. Each one pairs an
 * execute delegate with a can-execute predicate and gives deferred lambdas for header, title,
 * description and icon, so localized text is read each time it is shown. Most drawing commands
 * just pass a new tool instance to CommandHelper.StartTool. They bind IsChecked one-way to
 * EditorState.ActiveTool on InteractiveContext.Current through EqualityToBoolConverter, with the
 * tool's type name as the converter parameter. The solid primitives go through Create3DModel with
 * a model type. The editing commands read the current selection and hand it to helpers declared
 * elsewhere in this partial class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Presentation;
using TELVIBEX.Interaction.Editors.Shapes;
using TELVIBEX.Common;
using TELVIBEX.Resources.Localization;
using TELVIBEX.Interaction.Dialogs;

namespace TELVIBEX.Interaction
{
    public static partial class ModelCommands
    {
        /// <summary>
        /// Static, so a value stored here is shared by every caller in this partial class for the
        /// whole process; it starts at 0.01 mm.
        /// </summary>
        static double _LastAutoConnectToleranceMm = 0.01;
        /// <summary>
        /// Same lifetime and sharing as the field above; starts at 0.02 mm.
        /// </summary>
        static double _LastRemoveCrossingsLengthMm = 0.02;

        /// <summary>The shapes of the selected bodies, in selection order.</summary>
        static IEnumerable<Shape> getSelectedBodies()
            => CommandHelper.Selection?.SelectedEntities.OfType<Body>().Select(body => body.Shape) ?? Enumerable.Empty<Shape>();
        
        /// <summary>
        /// Enabled only when editing is allowed, no tool is active and the selection command state
        /// reports CanFill. With no workspace, the CurrentTool test alone passes because null
        /// equals null, but the `?? false` on CanFill still makes the result false.
        /// </summary>
        public static ActionCommand Fill { get; } = new ActionCommand(_Fill, () =>
        {
            var workspace = InteractiveContext.Current?.WorkspaceController;
            return CommandHelper.CanEditObject() && workspace?.CurrentTool == null && (workspace?.SelectionCommandState.CanFill ?? false);
        }) { Header = () => Strings.MB_Title_Fill, Title = () => Strings.MB_Title_Fill, Description = () => Strings.MB_Title_Fill, Icon = () => "Prop-Hatch", Shortcut = "Ctrl+H" };
        /// <summary>
        /// SetDashed2D does the work; the button is enabled by the same multi-2D-shape check that
        /// the offset, auto-connect and crossing-removal commands use.
        /// </summary>
        public static ActionCommand ConvertToDashed { get; } = new ActionCommand(SetDashed2D, () => CommandHelper.CanExecuteOnMulti2DShape()) { Header = () => Strings.Cmd_M_DashLine_Header, Title = () => Strings.Cmd_M_DashLine_Header, Description = () => Strings.Cmd_M_DashLine_Description, Icon = () => "Sketch-SegmentLine" };
        public static ActionCommand CreatePathText { get; } = new ActionCommand(() =>
        {
            // The property pattern checks two things at once: the first selected entity is a Body,
            // and its Shape is a Text, which is then bound to text. Any other first entity makes
            // the command a no-op. First() throws on an empty selection, so this needs at least
            // one selected entity.
            if (InteractiveContext.Current.WorkspaceController.Selection.SelectedEntities.First() is not Body { Shape: Text text }) return;
            CommandHelper.StartTool(new CreatePathTextTool(text));
        }, () => CommandHelper.CanExecuteOnSingle(e => e is Body { Shape: Text }))
        {
            // IsChecked follows a one-way binding to EditorState.ActiveTool, passing
            // "CreatePathTextTool" as the converter parameter. This type-name parameter pattern
            // repeats for every tool-starting command below.
            Header = () => Strings.Cmd_M_PathText_Header,
            Title = () => Strings.Cmd_M_PathText_Header,
            Description = () => Strings.Cmd_M_PathText_Description,
            Icon = () => "Sketch-SegmentText",
            IsCheckedBinding = BindingHelper.Create( InteractiveContext.Current, "EditorState.ActiveTool",BindingMode.OneWay, EqualityToBoolConverter.Instance,  "CreatePathTextTool")
        };
        /// <summary>
        /// Builds path text from an existing curve instead of from a Text body; enablement is a
        /// single selection that passes IsCurveShapeBody.
        /// </summary>
        public static ActionCommand CreatePathTextFromCurve { get; } = new ActionCommand(() =>
        {
            // Two guards in turn: the first selected entity must be a Body, and its Shape must be
            // a Shape2D. Both the shape and its owning body go to the tool.
            if (InteractiveContext.Current.WorkspaceController.Selection.SelectedEntities.First() is not Body body) return;
            if (body.Shape is not Shape2D shape) return;
            CommandHelper.StartTool(new CreatePathTextFromCurveTool(shape, body));
        }, () => CommandHelper.CanExecuteOnSingle(entity => IsCurveShapeBody(entity)))
        {
            // Shares its header, title, description and icon with CreatePathText; only the tool
            // name in the IsChecked binding differs.
            Header = () => Strings.Cmd_M_PathText_Header,
            Title = () => Strings.Cmd_M_PathText_Header,
            Description = () => Strings.Cmd_M_PathText_Description,
            Icon = () => "Sketch-SegmentText",
            IsCheckedBinding = BindingHelper.Create( InteractiveContext.Current, "EditorState.ActiveTool", BindingMode.OneWay, EqualityToBoolConverter.Instance, "CreatePathTextFromCurveTool")
        };
        /// <summary>
        /// Enabled for a single selection that passes IsDetachablePathTextBody.
        /// </summary>
        public static ActionCommand DetachPathText { get; } = new ActionCommand(() =>
        {
            // Returns early unless the first selected entity is a Body holding a Text;
            // DetachTextPath is then called without arguments.
            if (InteractiveContext.Current.WorkspaceController.Selection.SelectedEntities.First() is not Body { Shape: Text text }) return;
            DetachTextPath();
        }, () => CommandHelper.CanExecuteOnSingle(entity => IsDetachablePathTextBody(entity)))
        {
            Header = () => Strings.Cmd_M_PathSeparate_Header,
            Title = () => Strings.Cmd_M_PathSeparate_Header,
            Description = () => Strings.Cmd_M_PathSeparate_Description,
            Icon = () => "Sketch-SegmentText"
        };
        /// <summary>
        /// A new CreateEllipseTool is built on each execution, so no tool state carries over from
        /// one use to the next; CanStartTool gates it.
        /// </summary>
        public static ActionCommand CreateEllipse { get; } = new ActionCommand(() =>
        {
            CommandHelper.StartTool(new CreateEllipseTool());
        }, CommandHelper.CanStartTool)
        {
            Header = () => Strings.Cmd_M_Ellipse_Header,
            Title = () => Strings.Cmd_M_Ellipse_Title,
            Icon = () => "Sketch-SegmentEllipseCenter",
            Description = () => Strings.Cmd_M_Ellipse_Description,
            IsCheckedBinding = BindingHelper.Create( InteractiveContext.Current, "EditorState.ActiveTool",BindingMode.OneWay, EqualityToBoolConverter.Instance,  "CreateEllipseTool")
        };
        /// <summary>
        /// Same start-a-new-tool pattern as the ellipse command, with CreateCircleTool.
        /// </summary>
        public static ActionCommand CreateCircle { get; } = new ActionCommand(() =>
        {
            CommandHelper.StartTool(new CreateCircleTool());
        }, CommandHelper.CanStartTool)
        {
            Header = () => Strings.Cmd_M_Circle_Header,
            Title = () => Strings.Cmd_M_Circle_Title,
            Icon = () => "Sketch-SegmentCircle",
            Description = () => Strings.Cmd_M_Circle_Description,

            IsCheckedBinding = BindingHelper.Create( InteractiveContext.Current, "EditorState.ActiveTool",BindingMode.OneWay, EqualityToBoolConverter.Instance,  "CreateCircleTool")
        };
        /// <summary>
        /// Unlike the other drawing tools, its enablement also depends on what is selected (see the
        /// predicate below).
        /// </summary>
        public static ActionCommand CreateSpiral { get; } = new ActionCommand(() =>
        {
            CommandHelper.StartTool(new CreateSpiralTool());
        }, () =>
        {
            // With an empty selection, the ordinary CanStartTool check applies. With a null
            // Selection, `null == 0` is false, so control falls through to the single-entity check
            // instead.
            if (CommandHelper.Selection?.SelectedEntities.Count == 0)
                return CommandHelper.CanStartTool();
            // Exactly one entity must be selected. `entity as Body` passes null for a non-Body
            // entity, so CanCreateFrom also decides that case.
            return CommandHelper.CanExecuteOnSingle(
              (entity) => CreateSpiralTool.CanCreateFrom(entity as Body));
        })
        {
            Header = () => Strings.Cmd_M_Helix_Header,
            Title = () => Strings.Cmd_M_Helix_Title,
            Icon = () => "Sketch-Spiral",
            Description = () => Strings.Cmd_M_Helix_Description,

            IsCheckedBinding = BindingHelper.Create( InteractiveContext.Current, "EditorState.ActiveTool",BindingMode.OneWay, EqualityToBoolConverter.Instance,  "CreateSpiralTool")
        };
        /// <summary>
        /// Starts CreateRectangleTool; the checked state tracks that tool name.
        /// </summary>
        public static ActionCommand CreateRectangle { get; } = new ActionCommand(() =>
        {
            CommandHelper.StartTool(new CreateRectangleTool());
        }, CommandHelper.CanStartTool)
        {
            Header = () => Strings.Cmd_M_Rectangle_Header,
            Title = () => Strings.Cmd_M_Rectangle_Title,
            Icon = () => "Sketch-Rectangle",
            Description = () => Strings.Cmd_M_Rectangle_Description,
            IsCheckedBinding = BindingHelper.Create( InteractiveContext.Current, "EditorState.ActiveTool",BindingMode.OneWay, EqualityToBoolConverter.Instance,  "CreateRectangleTool")
        };
        /// <summary>
        /// Starts CreatePolyLineTool behind the usual CanStartTool gate.
        /// </summary>
        public static ActionCommand CreatePolyLine1 { get; } = new ActionCommand(() =>
        {
            CommandHelper.StartTool(new CreatePolyLineTool());
        }, CommandHelper.CanStartTool)
        {
            Header = () => Strings.Cmd_M_Polyline_Header,
            Title = () => Strings.Cmd_M_Polyline_Title,

            Description = () => Strings.Cmd_M_Polyline_Description,
            Icon = () => "Sketch-PolyLine",
            IsCheckedBinding = BindingHelper.Create( InteractiveContext.Current, "EditorState.ActiveTool",BindingMode.OneWay, EqualityToBoolConverter.Instance,  "CreatePolyLineTool")
        };
        /// <summary>
        /// Starts CreateCompositeArcCurveTool; the header and description come from the BSpline
        /// string entries.
        /// </summary>
        public static ActionCommand CreateArcCurve { get; } = new ActionCommand(() =>
        {
            CommandHelper.StartTool(new CreateCompositeArcCurveTool());
        }, CommandHelper.CanStartTool)
        {
            Header = () => Strings.Cmd_M_BSpline_Header,
            Title = () => Strings.Cmd_M_BSpline_Header,
            Description = () => Strings.Cmd_M_BSpline_Description,
            Icon = () => "Sketch-SegmentArcCurve",
            IsCheckedBinding = BindingHelper.Create( InteractiveContext.Current, "EditorState.ActiveTool",BindingMode.OneWay, EqualityToBoolConverter.Instance,  "CreateCompositeArcCurveTool")
        };
        /// <summary>
        /// Starts CreateEllipticArcTool with ArcInputOrder.StartMiddleEnd, which sets the order in
        /// which the arc's three points are entered.
        /// </summary>
        public static ActionCommand CreateEllipticArc { get; } = new ActionCommand(() =>
        {
            CommandHelper.StartTool(new CreateEllipticArcTool(Editors.Shapes.ArcInputOrder.StartMiddleEnd));
        }, CommandHelper.CanStartTool)
        {
            Header = () => Strings.Cmd_M_Arc3PtSME_Header,
            Title = () => Strings.Cmd_M_Arc3PtSME_Header,
            Description = () => Strings.Cmd_M_Arc3PtSME_Description,
            Icon = () => "Sketch-SegmentArcRim",
            IsCheckedBinding = BindingHelper.Create( InteractiveContext.Current, "EditorState.ActiveTool",BindingMode.OneWay, EqualityToBoolConverter.Instance,  "CreateEllipticArcTool")
        };
        /// <summary>
        /// Its texts come from Tr.T key lookups rather than the generated Strings properties.
        /// </summary>
        public static ActionCommand CreateEllipticArcSem { get; } = new ActionCommand(() =>
        {
            CommandHelper.StartTool(new CreateEllipticArcSemTool());
        }, CommandHelper.CanStartTool)
        {
            Header = () => Tr.T(""),
            Title = () => Tr.T(""),
            Description = () => Tr.T("Cmd_M_Arc3PtSEM_Description"),
            Icon = () => "Sketch-SegmentArcEnd",
            IsCheckedBinding = BindingHelper.Create( InteractiveContext.Current, "EditorState.ActiveTool",BindingMode.OneWay, EqualityToBoolConverter.Instance,  "CreateEllipticArcSemTool")
        };
        /// <summary>
        /// Builds the same tool with the same input order and the same binding parameter as
        /// CreateEllipticArc, so both buttons show as checked while that tool is active.
        /// </summary>
        public static ActionCommand CreateArc { get; } = new ActionCommand(() =>
        {
            CommandHelper.StartTool(new CreateEllipticArcTool(Editors.Shapes.ArcInputOrder.StartMiddleEnd));
        }, CommandHelper.CanStartTool)
        {
            Header = () => Strings.Cmd_M_Arc_Header,
            Title = () => Strings.Cmd_M_Arc_Header,
            Description = () => Strings.Cmd_M_Arc_Description,
            Icon = () => "Sketch-SegmentArcRim",
            IsCheckedBinding = BindingHelper.Create( InteractiveContext.Current, "EditorState.ActiveTool",BindingMode.OneWay, EqualityToBoolConverter.Instance,  "CreateEllipticArcTool")
        };
        /// <summary>
        /// Starts CreatePointTool behind the usual CanStartTool gate.
        /// </summary>
        public static ActionCommand CreatePoint { get; } = new ActionCommand(() =>
        {
            CommandHelper.StartTool(new CreatePointTool());
        }, CommandHelper.CanStartTool)
        {
            Header = () => Strings.Cmd_M_Point_Header,
            Title = () => Strings.Cmd_M_Point_Header,
            Description = () => Strings.Cmd_M_Point_Description,
            Icon = () => "Sketch-SegmentPoint",
            IsCheckedBinding = BindingHelper.Create( InteractiveContext.Current, "EditorState.ActiveTool",BindingMode.OneWay, EqualityToBoolConverter.Instance,  "CreatePointTool")
        };
        /// <summary>
        /// The tool is used as a one-shot creator rather than left running for mouse input.
        /// </summary>
        public static ActionCommand CreateDelayTimer { get; } = new ActionCommand(() =>
        {
            var tool = new CreateDelayTimerTool();
            // StartTool reports whether the tool was started. On false nothing else happens: no
            // Stop, no selection change, no redraw.
            if (CommandHelper.StartTool(tool))
            {
                // Stop runs before the selection change, so the tool is no longer active when its
                // body gets selected.
                tool.Stop();
                // CreatedBody is read only after Stop and may be null; the body is selected
                // exclusively only when one exists.
                if (tool.CreatedBody is not null)
                {
                    CommandHelper.Selection.SelectEntity(tool.CreatedBody, SelectionManager.SelectionMode.Exclusive);
                }
                // Invalidate runs whether or not a body was created, so the view redraws after the
                // tool stops.
                CommandHelper.Invalidate();
            }
        }, CommandHelper.CanStartTool)
        {
            Header = () => Strings.Cmd_M_Delay_Header,
            Title = () => Strings.Cmd_M_Delay_Header,
            Description = () => Strings.Cmd_M_Delay_Description,
            Icon = () => "Sketch-DelayTimer",
            IsCheckedBinding = BindingHelper.Create( InteractiveContext.Current, "EditorState.ActiveTool",BindingMode.OneWay, EqualityToBoolConverter.Instance,  "CreateDelayTimerTool")
        };
        /// <summary>
        /// Same start, stop, select and invalidate sequence as the delay timer, with
        /// CreateInputPortTool.
        /// </summary>
        public static ActionCommand CreateInputPort { get; } = new ActionCommand(() =>
        {
            var tool = new CreateInputPortTool();
            if (CommandHelper.StartTool(tool))
            {
                tool.Stop();
                if (tool.CreatedBody is not null)
                {
                    CommandHelper.Selection.SelectEntity(tool.CreatedBody, SelectionManager.SelectionMode.Exclusive);
                }
                CommandHelper.Invalidate();
            }
        }, CommandHelper.CanStartTool)
        {
            Header = () => Strings.Cmd_M_InputPort_Header,
            Title = () => Strings.Cmd_M_InputPort_Header,
            Description = () => Strings.Cmd_M_InputPort_Description,
            Icon = () => "Sketch-InputPort",
            IsCheckedBinding = BindingHelper.Create( InteractiveContext.Current, "EditorState.ActiveTool",BindingMode.OneWay, EqualityToBoolConverter.Instance,  "CreateInputPortTool")
        };
        /// <summary>
        /// Same one-shot sequence again, with CreateOutputPortTool.
        /// </summary>
        public static ActionCommand CreateOutputPort { get; } = new ActionCommand(() =>
        {
            var tool = new CreateOutputPortTool();
            if (CommandHelper.StartTool(tool))
            {
                tool.Stop();
                if (tool.CreatedBody is not null)
                {
                    CommandHelper.Selection.SelectEntity(tool.CreatedBody, SelectionManager.SelectionMode.Exclusive);
                }
                CommandHelper.Invalidate();
            }
        }, CommandHelper.CanStartTool)
        {
            Header = () => Strings.Cmd_M_OutputPort_Header,
            Title = () => Strings.Cmd_M_OutputPort_Header,
            Description = () => Strings.Cmd_M_OutputPort_Description,
            Icon = () => "Sketch-OutputPort",
            IsCheckedBinding = BindingHelper.Create( InteractiveContext.Current, "EditorState.ActiveTool",BindingMode.OneWay, EqualityToBoolConverter.Instance,  "CreateOutputPortTool")
        };
        /// <summary>
        /// An ordinary interactive tool: it is started and left running, with no immediate Stop.
        /// </summary>
        public static ActionCommand CreateExtensionAxis { get; } = new ActionCommand(() =>
        {
            CommandHelper.StartTool(new CreateExtensionAxisTool());
        }, CommandHelper.CanStartTool)
        {
            Header = () => Strings.Cmd_M_ExtensionAxis_Header,
            Title = () => Strings.Cmd_M_ExtensionAxis_Header,
            Description = () => Strings.Cmd_M_ExtensionAxis_Description,
            Icon = () => "Sketch-ExtensionAxis",
            IsCheckedBinding = BindingHelper.Create( InteractiveContext.Current, "EditorState.ActiveTool",BindingMode.OneWay, EqualityToBoolConverter.Instance,  "CreateExtensionAxisTool")
        };
        /// <summary>
        /// Create3DModel receives the model type and a title string. Strings.Cmd_M_Box_Title is
        /// read when the command runs, so it reflects the language active at that moment.
        /// CanStartThreeDModel gates every primitive below.
        /// </summary>
        public static ActionCommand CreateBox { get; } = new ActionCommand(() =>
        {
            Create3DModel(Dialogs.Create3DModelDialog.ModelType.Box, Strings.Cmd_M_Box_Title);
        }, CanStartThreeDModel)
        {
            Header = () => Strings.Cmd_M_Box_Header,
            Title = () => Strings.Cmd_M_Box_Title,
            Description = () => Strings.Cmd_M_Box_Description,
            Icon = () => "Prim-Box"
        };
        /// <summary>
        /// Same Create3DModel route, for the cylinder type.
        /// </summary>
        public static ActionCommand CreateCylinder { get; } = new ActionCommand(() =>
        {
            Create3DModel(Dialogs.Create3DModelDialog.ModelType.Cylinder, Strings.Cmd_M_Cylinder_Title);
        }, CanStartThreeDModel)
        {
            Header = () => Strings.Cmd_M_Cylinder_Header,
            Title = () => Strings.Cmd_M_Cylinder_Title,
            Description = () => Strings.Cmd_M_Cylinder_Description,
            Icon = () => "Prim-Cylinder"
        };
        /// <summary>
        /// Same route, for the sphere type.
        /// </summary>
        public static ActionCommand CreateSphere { get; } = new ActionCommand(() =>
        {
            Create3DModel(Dialogs.Create3DModelDialog.ModelType.Sphere, Strings.Cmd_M_Sphere_Title);
        }, CanStartThreeDModel)
        {
            Header = () => Strings.Cmd_M_Sphere_Header,
            Title = () => Strings.Cmd_M_Sphere_Title,
            Description = () => Strings.Cmd_M_Sphere_Description,
            Icon = () => "Prim-Sphere"
        };
        /// <summary>
        /// The Bowl model type is paired with the HalfSphere string entries.
        /// </summary>
        public static ActionCommand CreateBowl { get; } = new ActionCommand(() =>
        {
            Create3DModel(Dialogs.Create3DModelDialog.ModelType.Bowl, Strings.Cmd_M_HalfSphere_Title);
        }, CanStartThreeDModel)
        {
            Header = () => Strings.Cmd_M_HalfSphere_Header,
            Title = () => Strings.Cmd_M_HalfSphere_Title,
            Description = () => Strings.Cmd_M_HalfSphere_Description,
            Icon = () => "Prim-Bowl"
        };
        /// <summary>
        /// One string, HalfPipe_Header, supplies the dialog title, header, title and description.
        /// </summary>
        public static ActionCommand CreateHalfPipe { get; } = new ActionCommand(() =>
        {
            Create3DModel(Dialogs.Create3DModelDialog.ModelType.HalfPipe, Strings.HalfPipe_Header);
        }, CanStartThreeDModel)
        {
            Header = () => Strings.HalfPipe_Header,
            Title = () => Strings.HalfPipe_Header,
            Description = () => Strings.HalfPipe_Header,
            Icon = () => "Prim-HalfPipe"
        };
        /// <summary>
        /// Same route, for the cone type.
        /// </summary>
        public static ActionCommand CreateCone { get; } = new ActionCommand(() =>
        {
            Create3DModel(Dialogs.Create3DModelDialog.ModelType.Cone, Strings.Cmd_M_Cone_Title);
        }, CanStartThreeDModel)
        {
            Header = () => Strings.Cmd_M_Cone_Header,
            Title = () => Strings.Cmd_M_Cone_Title,
            Description = () => Strings.Cmd_M_Cone_Description,
            Icon = () => "Prim-Cone"
        };
        /// <summary>
        /// Frustum type, titled with the ConeFrustum strings.
        /// </summary>
        public static ActionCommand CreateFrustum { get; } = new ActionCommand(() =>
        {
            Create3DModel(Dialogs.Create3DModelDialog.ModelType.Frustum, Strings.Cmd_M_ConeFrustum_Title);
        }, CanStartThreeDModel)
        {
            Header = () => Strings.Cmd_M_ConeFrustum_Header,
            Title = () => Strings.Cmd_M_ConeFrustum_Title,
            Description = () => Strings.Cmd_M_ConeFrustum_Description,
            Icon = () => "Prim-Frustum"
        };
        /// <summary>
        /// PolygonalFrustum type, titled with the PolyFrustum strings.
        /// </summary>
        public static ActionCommand CreatePolygonalFrustum { get; } = new ActionCommand(() =>
        {
            Create3DModel(Dialogs.Create3DModelDialog.ModelType.PolygonalFrustum, Strings.Cmd_M_PolyFrustum_Title);
        }, CanStartThreeDModel)
        {
            Header = () => Strings.Cmd_M_PolyFrustum_Header,
            Title = () => Strings.Cmd_M_PolyFrustum_Title,
            Description = () => Strings.Cmd_M_PolyFrustum_Description,
            Icon = () => "Prim-PolygonalFrustum"
        };
        /// <summary>
        /// Has no Title lambda, unlike most commands in this class.
        /// </summary>
        public static ActionCommand CreateExtrude { get; } = new ActionCommand(() =>
        {
            // Execution repeats the 3D check. It passes the first selected entity cast to Body,
            // which gives null if that entity is not a Body.
            if (CanStartThreeDModel())
            {
                CommandHelper.StartTool(new Editors.Toolkits.CreateExtrudeTool(CommandHelper.Selection.SelectedEntities.First() as Body));
            }
        }, () =>
        {
            // Equivalent to returning the conjunction: enabled only when a 3D model can start and
            // exactly one sketch is selected.
            if (CanStartThreeDModel() && CommandHelper.CanExecuteOnSingleSketch())
            {
                return true;
            }
            return false;
        })
        {
            Header = () => Strings.Cmd_M_Extrude_Header,
            Description = () => Strings.Cmd_M_Extrude_Description,
            Icon = () => "Form-Extrude",
            HelpTopic = "240a3c08-f9a0-4e31-88e0-7b034c1d9f9d",
            IsCheckedBinding = BindingHelper.Create( InteractiveContext.Current, "EditorState.ActiveTool",BindingMode.OneWay, EqualityToBoolConverter.Instance,  "CreateExtrudeTool")
        };
        /// <summary>
        /// Starts CreateFreehandCurveTool behind the usual CanStartTool gate.
        /// </summary>
        public static ActionCommand CreateFreehandCurve { get; } = new ActionCommand(() =>
        {
            CommandHelper.StartTool(new CreateFreehandCurveTool());
        }, CommandHelper.CanStartTool)
        {
            Header = () => Strings.Cmd_M_FreeCurve_Header,
            Title = () => Strings.Cmd_M_FreeCurve_Header,
            Description = () => Strings.Cmd_M_FreeCurve_Description,
            Icon = () => "Sketch-SegmentFreehandCurve",
            IsCheckedBinding = BindingHelper.Create( InteractiveContext.Current, "EditorState.ActiveTool",BindingMode.OneWay, EqualityToBoolConverter.Instance,  "CreateFreehandCurveTool")
        };
        /// <summary>
        /// The command is named DirectCurve, but it starts CreateBezierCurveTool, so the binding
        /// parameter must use that tool's name.
        /// </summary>
        public static ActionCommand CreateDirectCurve { get; } = new ActionCommand(() =>
        {
            CommandHelper.StartTool(new CreateBezierCurveTool());
        }, CommandHelper.CanStartTool)
        {
            Header = () => Strings.Cmd_M_PenCurve_Header,
            Title = () => Strings.Cmd_M_PenCurve_Header,
            Description = () => Strings.Cmd_M_PenCurve_Description,
            Icon = () => "Sketch-DirectCurve",
            IsCheckedBinding = BindingHelper.Create(InteractiveContext.Current, "EditorState.ActiveTool", BindingMode.OneWay, EqualityToBoolConverter.Instance, "CreateBezierCurveTool")
        };
        /// <summary>
        /// Plain text creation; the arc and rectangle text variants below follow the same shape.
        /// </summary>
        public static ActionCommand CreateText { get; } = new ActionCommand(() =>
        {
            CommandHelper.StartTool(new CreateTextTool());
        }, CommandHelper.CanStartTool)
        {
            Header = () => Strings.Cmd_M_Text_Header,
            Title = () => Strings.Cmd_M_Text_Header,
            Description = () => Strings.Cmd_M_Text_Description,
            Icon = () => "Create-Text",
            IsCheckedBinding = BindingHelper.Create( InteractiveContext.Current, "EditorState.ActiveTool",BindingMode.OneWay, EqualityToBoolConverter.Instance,  "CreateTextTool")
        };
        /// <summary>
        /// Starts CreateArcTextTool; the checked state tracks that name.
        /// </summary>
        public static ActionCommand CreateArcText { get; } = new ActionCommand(() =>
        {
            CommandHelper.StartTool(new CreateArcTextTool());
        }, CommandHelper.CanStartTool)
        {
            Header = () => Strings.Cmd_M_ArcText_Header,
            Title = () => Strings.Cmd_M_ArcText_Header,
            Description = () => Strings.Cmd_M_ArcText_Description,
            Icon = () => "Create-ArcText",
            IsCheckedBinding = BindingHelper.Create( InteractiveContext.Current, "EditorState.ActiveTool",BindingMode.OneWay, EqualityToBoolConverter.Instance,  "CreateArcTextTool")
        };
        /// <summary>
        /// Starts CreateRectangleTextTool; the checked state tracks that name.
        /// </summary>
        public static ActionCommand CreateRectangleText { get; } = new ActionCommand(() =>
        {
            CommandHelper.StartTool(new CreateRectangleTextTool());
        }, CommandHelper.CanStartTool)
        {
            Header = () => Strings.Cmd_M_RectText_Header,
            Title = () => Strings.Cmd_M_RectText_Header,
            Description = () => Strings.Cmd_M_RectText_Description,
            Icon = () => "Create-RectangleText",
            IsCheckedBinding = BindingHelper.Create( InteractiveContext.Current, "EditorState.ActiveTool",BindingMode.OneWay, EqualityToBoolConverter.Instance,  "CreateRectangleTextTool")
        };

        /// <summary>
        /// Starts CreateBarCodeTool behind the usual CanStartTool gate.
        /// </summary>
        public static ActionCommand CreateBarCode { get; } = new ActionCommand(() =>
        {
            CommandHelper.StartTool(new CreateBarCodeTool());
        }, CommandHelper.CanStartTool)
        {
            Header = () => Strings.Cmd_M_Barcode_Header,
            Title = () => Strings.Cmd_M_Barcode_Header,
            Description = () => Strings.Cmd_M_Barcode_Description,
            Icon = () => "Create-BarCode",
            IsCheckedBinding = BindingHelper.Create( InteractiveContext.Current, "EditorState.ActiveTool",BindingMode.OneWay, EqualityToBoolConverter.Instance,  "CreateBarCodeTool")
        };

        /// <summary>
        /// Starts CreateQRCodeTool behind the usual CanStartTool gate.
        /// </summary>
        public static ActionCommand CreateQRCode { get; } = new ActionCommand(() =>
        {
            CommandHelper.StartTool(new CreateQRCodeTool());
        }, CommandHelper.CanStartTool)
        {
            Header = () => Strings.Cmd_M_QRCode_Header,
            Title = () => Strings.Cmd_M_QRCode_Header,
            Description = () => Strings.Cmd_M_QRCode_Description,
            Icon = () => "Create-QRCode",
            IsCheckedBinding = BindingHelper.Create( InteractiveContext.Current, "EditorState.ActiveTool",BindingMode.OneWay, EqualityToBoolConverter.Instance,  "CreateQRCodeTool")
        };
        /// <summary>
        /// Execution and enablement are method groups on ScaleModelDialog, and its texts come from
        /// that dialog's Text lookup by key rather than from Strings.
        /// </summary>
        public static ActionCommand ScaleModel { get; } = new ActionCommand(
            ScaleModelDialog.ShowForSelection,
            ScaleModelDialog.CanOpen)
        {
            Header = () => ScaleModelDialog.Text("Title"),
            Title = () => ScaleModelDialog.Text("Title"),
            Icon = () => "Arrange-ScaleModel",
            Description = () => ScaleModelDialog.Text("Description")
        };

        /// <summary>
        /// A parameterized command that acts on the Body passed in, not on the selection. Enabled
        /// for a non-null body whose Tag is null or is neither a WinForms Label nor a PictureBox.
        /// For example, a Tag holding a string passes, while a Tag holding a Label disables the
        /// command.
        /// </summary>
        internal static ActionCommand<Body> DeleteModel { get; } = new ActionCommand<Body>(
            (body) =>
            {
                // All three collaborators come from the same current context, so the delete and
                // the commit act on the same document.
                var context = InteractiveContext.Current;
                UndoHandler undoHandler = context.Document.UndoHandler;
                ModelController controller = context.DocumentController;
                // Delete takes a list, so the single body is wrapped in a one-element list.
                controller.Delete(new List<InteractiveEntity> { body });
                // Commit follows the delete so the removal is recorded as an undo step.
                undoHandler.Commit();
            },
            (body) => body != null &&
            (body.Tag == null ||
            (body.Tag is not System.Windows.Forms.Label &&
            body.Tag is not System.Windows.Forms.PictureBox)))
        {
            // TrackInHistory is off. The header, description and icon are borrowed from
            // WorkspaceCommands.DeleteEntity, queried with a null parameter.
            TrackInHistory = false,
            Header = _ => WorkspaceCommands.DeleteEntity.GetHeader(null),
            Description = _ => WorkspaceCommands.DeleteEntity.GetDescription(null),
            Icon = _ => WorkspaceCommands.DeleteEntity.GetIcon(null)
        };
        /// <summary>
        /// Opens the move dialog modelessly and does not wait for it to close.
        /// </summary>
        public static ActionCommand MoveModel { get; } = new ActionCommand(
           () =>
           {
               // A new dialog instance is created on every execution.
               var wnd = new TELVIBEX.Interaction.Dialogs.MoveModelDialog();

               // Setting the WPF Owner keeps the dialog above the main window and ties its
               // minimize and close to it.
               wnd.Owner = Application.Current.MainWindow;
               // Show, not ShowDialog, returns at once, so the main window stays usable while the
               // dialog is open.
               wnd.Show();
           },
           () =>
           {
               // Both checks must pass: the transform gate in CommandHelper and the dialog's own
               // check on the selected model.
               return CommandHelper.CanMoveTransform() && Dialogs.MoveModelDialog.CanMoveSelectedModel();
           })
        {
            // Header and title come from a Tr.T key, while the description comes from a Strings
            // property.
            Header = () => Tr.T("MoveModel3D_Header"),
            Title = () => Tr.T("MoveModel3D_Header"),
            Icon = () => "Arrange-MoveModel",
            Description = () => Strings.Cmd_M_MoveModel_Description
        };
        /// <summary>
        /// Same modeless, main-window-owned pattern as MoveModel, with RotateModelDialog.
        /// </summary>
        public static ActionCommand RotateModel { get; } = new ActionCommand(
          () =>
          {
              var wnd = new TELVIBEX.Interaction.Dialogs.RotateModelDialog();

              wnd.Owner = Application.Current.MainWindow;
              wnd.Show();
          },
          () =>
          {
              // Enablement reuses MoveModelDialog.CanMoveSelectedModel together with the transform
              // gate.
              return CommandHelper.CanMoveTransform() && Dialogs.MoveModelDialog.CanMoveSelectedModel();
          })
        {
            Header = () => Strings.Cmd_M_RotateModel_Header,
            Title = () => Strings.Cmd_M_RotateModel_Header,
            Icon = () => "Arrange-RotateModelDialog",
            Description = () => Strings.Cmd_M_RotateModel_Description
        };
        /// <summary>
        /// CreateDynamicArray runs the command. The predicate short-circuits, so controller is
        /// checked for null before CurrentTool or Selection is touched. For example, with two
        /// entities selected it returns false before GetDynamicTextArraySourceBody is ever called.
        /// </summary>
        public static ActionCommand ShowDynamicTextArrayDialog { get; } = new ActionCommand(CreateDynamicArray, () => 
        {
            var controller = InteractiveContext.Current?.WorkspaceController;
            return CommandHelper.CanEditObject()
                  && controller != null
                  && controller.CurrentTool == null
                  && controller.Selection.SelectedEntities.Count == 1
                  && !controller.HasSelectedGroupChild()
                  && GetDynamicTextArraySourceBody() != null;
        })
        {
            // The same Tr.T key supplies the header, title and description.
            Header = () => Tr.T("MW_MenuDynamicTextArray"),
            Title = () => Tr.T("MW_MenuDynamicTextArray"),
            Icon = () => "Multiply-LinearArray",
            Description = () => Tr.T("MW_MenuDynamicTextArray")
        };

        /// <summary>
        /// Enabled when a 3D model could start or any selected body holds a Text. With no
        /// selection, getSelectedBodies yields an empty sequence and Any is false.
        /// </summary>
        public static ActionCommand ShowArrayObjectDialog { get; } = new ActionCommand(
            () =>
            {
                CreateObjectArray();
            },
            () => CanStartThreeDModel() || getSelectedBodies().OfType<Text>().Any())
        {
            Header = () => Tr.T("ModelCmd_Array"),
            Title = () => Tr.T("ModelCmd_Array"),
            Icon = () => "Multiply-LinearArray",
            Description = () => Tr.T("ModelCmd_ArrayDesc")
        };
        /// <summary>
        /// Offsets the selected 2D curves with parameters chosen in an OffsetDialog.
        /// </summary>
        public static ActionCommand ConvertToOffset { get; } = new ActionCommand(() =>
        {
            var ctx = InteractiveContext.Current;
            var sel = ctx?.WorkspaceController?.Selection;
            // Returns with no selection manager or an empty selection, before any dialog is shown.
            if (sel == null || sel.SelectedEntities.Count == 0) return;

            // Only bodies whose shape is a Shape2D are kept. If three bodies are selected and one
            // holds a non-2D shape, two curves go forward.
            var curves = sel.SelectedEntities.OfType<Body>()
                .Where(b => b.Shape is Shape2D)
                .ToList();
            if (curves.Count == 0) return;

            // The document is captured before the dialog opens so a later switch can be detected.
            var requestedDocument = ctx.Document;
            // The dialog is seeded with 0.05 and three flags; its final values are read back after
            // it closes.
            var dialog = new OffsetDialog(0.05, false, true, true);
            // A false result ends the command without changing anything.
            if (!ctx.DocumentController.PresentOffsetDialog(dialog)) return;
            // If the active document changed while the dialog was open, the curves belong to the
            // previous document, so the result is dropped.
            if (ctx.Document != requestedDocument) return;

            // Distance, repeat count, inside or outside direction, arc corners and deletion of the
            // originals are all taken from the closed dialog.
            _ApplyOutlineExpansion(ctx, curves, dialog.Distance, dialog.RepeatCount,
                dialog.OffsetInside, dialog.ArcCorner, dialog.DeleteOriginal);
        }, () => CommandHelper.CanExecuteOnMulti2DShape())
        {
            Header = () => Strings.Cmd_M_Offset2D_Header,
            Title = () => Strings.Cmd_M_Offset2D_Header,
            Description = () => Strings.Cmd_M_Offset2D_Description,
            Icon = () => "Mod-Offset"
        };

        /// <summary>
        /// Execution and enablement are the EditControlPoints and CanControlPoints method groups;
        /// the checked state tracks CurveNodeEditTool.
        /// </summary>
        public static ActionCommand EditCurveNodes { get; } = new ActionCommand(EditControlPoints, CanControlPoints)
        {
            Header = () => Strings.Cmd_M_EditCurveNodes_Header,
            Title = () => Strings.Cmd_M_EditCurveNodes_Header,
            Icon = () => "Tool-EditCurveNodes",
            Description = () => Strings.Cmd_M_EditCurveNodes_Description,
            HelpTopic = "EditCurveNodes",
            IsCheckedBinding = BindingHelper.Create( InteractiveContext.Current, "EditorState.ActiveTool",BindingMode.OneWay, EqualityToBoolConverter.Instance,  "CurveNodeEditTool")
        };
        /// <summary>
        /// Private, with the same texts and predicate as AutoConnectCurves, but it runs
        /// _AutoConnectCurves rather than AutoConnect.
        /// </summary>
        static ActionCommand AutoConnectCurvesLegacy { get; } = new ActionCommand(
          _AutoConnectCurves,
          () => CommandHelper.CanExecuteOnMulti2DShape())
        {
            Header = () => Strings.Cmd_M_AutoConnect_Header,
            Title = () => Strings.Cmd_M_AutoConnect_Header,
            Description = () => Strings.Cmd_M_AutoConnect_Description
        };
        /// <summary>
        /// Runs AutoConnect; like the crossing-removal command below, it sets no icon.
        /// </summary>
        public static ActionCommand AutoConnectCurves { get; } = new ActionCommand(
           AutoConnect,
           () => CommandHelper.CanExecuteOnMulti2DShape())
        {
            Header = () => Strings.Cmd_M_AutoConnect_Header,
            Title = () => Strings.Cmd_M_AutoConnect_Header,
            Description = () => Strings.Cmd_M_AutoConnect_Description
        };
        /// <summary>
        /// Runs RemoveCrossings, enabled by the same multi-2D-shape check.
        /// </summary>
        public static ActionCommand RemoveCurveCrossings { get; } = new ActionCommand(
           RemoveCrossings,
           () => CommandHelper.CanExecuteOnMulti2DShape())
        {
            Header = () => Strings.Cmd_M_RemoveCrossings_Header,
            Title = () => Strings.Cmd_M_RemoveCrossings_Header,
            Description = () => Strings.Cmd_M_RemoveCrossings_Description
        };
        /// <summary>
        /// Enabled only when editing is allowed, LaserOperationLaunchGate.IsHeld is false, a
        /// workspace exists with no active tool and CanProjectTo3D is set. Execution then needs
        /// exactly one projection target and at least one artwork body.
        /// </summary>
        public static ActionCommand ProjectOnto3DBody { get; } = new ActionCommand(
            delegate
            {
                var ctx = InteractiveContext.Current;
                var sel = ctx?.WorkspaceController?.Selection;
                // Fewer than two selected entities cannot supply both a target and a source.
                if (sel == null || sel.SelectedEntities.Count < 2) return;
                var target = sel.SelectedEntities.OfType<Body>().Where(IsSurfaceProjectionTarget).ToList();
                // For example, selecting two solids and a curve gives two targets, so the warning
                // is shown and nothing is projected.
                if (target.Count != 1)
                {
                    Messages.Warning(Tr.T("ModelCmd_ProjectNeed1Solid"), Tr.T("ModelCmd_ProjectNeed1SolidDetail"));
                    return;
                }
                // The target is excluded by reference before the artwork filter, so it can never
                // also act as a source.
                var source = sel.SelectedEntities.OfType<Body>().Where(b => b != target[0])
                    .Where(IsSurfaceProjectionArtwork).ToList();
                if (source.Count == 0)
                {
                    Messages.Warning(Tr.T("ModelCmd_ProjectNeed1Shape"));
                    return;
                }
                // Only InvalidOperationException is caught here; any other exception type
                // propagates to the caller.
                try
                {
                    AssignSurfaceProjection(ctx.Document, target[0], source);
                }
                catch (InvalidOperationException ex)
                {
                    // On that failure the sources are reselected exclusively so the user can see
                    // which shapes were involved, and then the exception message is shown as a
                    // warning.
                    sel.SelectEntities(source, SelectionManager.SelectionMode.Exclusive);
                    Messages.Warning(ex.Message);
                }
            },
            () => CommandHelper.CanEditObject()
                && TELVIBEX.Common.LaserOperationLaunchGate.IsHeld == false
                && InteractiveContext.Current?.WorkspaceController is { CurrentTool: null } workspace
                && workspace.SelectionCommandState.CanProjectTo3D)
        {
            Header = () => Strings.Cmd_M_ProjectOn3D_Header,
            Title = () => Strings.Cmd_M_ProjectOn3D_Header,
            Description = () => Strings.Cmd_M_ProjectOn3D_Description,
            Icon = () => "Form-ImprintRaise",
            HelpTopic = "ProjectOnto3DBody"
        };
        /// <summary>
        /// Starts CreatePolygonTool; its IsChecked binding uses the same parameters as the others,
        /// just spread over several lines.
        /// </summary>
        public static ActionCommand CreatePolygon { get; } = new ActionCommand(() =>
        {
            CommandHelper.StartTool(new CreatePolygonTool());
        }, CommandHelper.CanStartTool)
        {
            Header = () => Strings.Cmd_M_RegularPolygon_Header,
            Title = () => Strings.Cmd_M_RegularPolygon_Header,
            Description = () => Strings.Cmd_M_RegularPolygon_Description,
            Icon = () => "Sketch-Polygon",
            IsCheckedBinding = BindingHelper.Create(
                InteractiveContext.Current,
                "EditorState.ActiveTool",BindingMode.OneWay,
                EqualityToBoolConverter.Instance,
                "CreatePolygonTool")
        };
    }
}
