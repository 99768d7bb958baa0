/*
 * Each workspace command is a static ActionCommand that pairs an action with a can-execute check,
 * and both reach the current context through _Controller and _Viewport. Commands that change the
 * document go through shared helpers (_DeleteSelection, _AddEntities, the centring move), and each
 * of these ends with one UndoHandler.Commit, so one command press becomes one undo step. Copies
 * and the clipboard use a serializer round trip: _WriteEntities produces text and _ReadEntities
 * turns it back into new entity objects. View commands go through _ChangeView, which saves the
 * current view first so ZoomPrevious can return to it. Display switches flip a flag on the
 * workspace, the editor state or the controller, and their checked state is bound one way to that
 * same property path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;
using static TELVIBEX.Core.Shapes.Boolean2DTool;

namespace TELVIBEX.Interaction
{
    /// <summary>
    /// The commands of the current workspace: leaving a tool, undo and redo, deleting, duplicating
    /// and the clipboard, the view (zoom, fit, flip, previous view) and the display switches.
    /// </summary>
    public static partial class WorkspaceCommands
    {
        /// <summary>
        /// The format under which copied objects go onto the clipboard.
        /// </summary>
        private const string ClipboardFormat = "TELVIBEX.Entities";

        /// <summary>
        /// The controller of the current context, or null when there is no context, no controller,
        /// or the controller has been disposed. Many can-execute checks test it for null, so those
        /// commands go disabled after disposal. Actions that use it without a check rely on their
        /// can-execute check having passed.
        /// </summary>
        private static WorkspaceController? _Controller
            => InteractiveContext.Current?.WorkspaceController is { IsDisposed: false } controller ? controller : null;

        /// <summary>
        /// Unlike _Controller, this has no disposal test: it is null only when there is no context
        /// or no viewport controller.
        /// </summary>
        private static ViewportController? _Viewport
            => InteractiveContext.Current?.ViewportController;

        #region Tool, undo, delete

        /// <summary>
        /// Leaves what runs: the current tool is cancelled; without one the selection is cleared.
        /// </summary>
        public static ActionCommand Escape { get; } = new(
            () =>
            {
                // Read once into a local, so the null test and the calls below all act on the same
                // controller.
                var controller = _Controller;
                if (controller == null)
                    return;
                // Only one of the two happens per press, and a running tool takes precedence: the
                // selection is kept while a tool is being cancelled.
                if (controller.CurrentTool != null)
                    controller.CancelTool(controller.CurrentTool, false);
                else if (controller.Selection.SelectedEntities.Count > 0)
                    controller.Selection.SelectEntity(null);
                // Redraws even when there was neither a tool nor a selection.
                controller.Invalidate();
            },
            () => _Controller != null)
        {
            Header = () => Strings.Cmd_Ws_StopTool_Header,
            Description = () => Strings.Cmd_Ws_StopTool_Description,
            Icon = () => "Edit-StopTool",
            TrackInHistory = false
        };

        /// <summary>
        /// Undo is enabled only with a live controller and a handler that reports CanUndo. A null
        /// handler gives null, and the comparison with true turns that into false.
        /// </summary>
        public static ActionCommand DoUndo { get; } = new(
            () => _UndoRedo(handler => handler.Undo()),
            () => _Controller != null && InteractiveContext.Current.UndoHandler?.CanUndo == true)
        {
            Header = () => Strings.Cmd_Ws_Undo_Header,
            Description = () => Strings.Cmd_Ws_Undo_Description,
            Icon = () => "Edit-Undo",
            TrackInHistory = false
        };

        /// <summary>
        /// Same rule as DoUndo, using CanRedo.
        /// </summary>
        public static ActionCommand DoRedo { get; } = new(
            () => _UndoRedo(handler => handler.Redo()),
            () => _Controller != null && InteractiveContext.Current.UndoHandler?.CanRedo == true)
        {
            Header = () => Strings.Cmd_Ws_Redo_Header,
            Description = () => Strings.Cmd_Ws_Redo_Description,
            Icon = () => "Edit-Redo",
            TrackInHistory = false
        };

        /// <summary>
        /// Shares its action and its check with DeleteByPicking; the two differ only in their
        /// TrackInHistory setting.
        /// </summary>
        public static ActionCommand DeleteEntity { get; } = new(
            () => _DeleteSelection(),
            () => _CanChangeSelection())
        {
            Header = () => Strings.Cmd_Ws_Delete_Header,
            Description = () => Strings.Cmd_Ws_Delete_Description,
            Icon = () => "Edit-Delete"
        };

        /// <summary>
        /// The context menu's delete over an empty spot: deletes what is selected.
        /// </summary>
        public static ActionCommand DeleteByPicking { get; } = new(
            () => _DeleteSelection(),
            () => _CanChangeSelection())
        {
            Header = () => Strings.Cmd_Ws_Delete_Header,
            Description = () => Strings.Cmd_Ws_Delete_Description,
            Icon = () => "Edit-Delete",
            TrackInHistory = false
        };

        /// <summary>
        /// Places a copy of each selected object over it and selects the copies.
        /// </summary>
        public static ActionCommand DuplicateEntity { get; } = new(
            () =>
            {
                // The copies come from a serializer round trip of the selection in Copy scope. The
                // result is null when writing or reading failed, and _AddEntities then returns
                // without changing anything.
                var copies = _CopyEntities(_Controller.Selection.SelectedEntities, SerializationScope.Copy);
                // Adds the copies to the document, commits them as one undo step and makes them
                // the whole selection.
                _AddEntities(copies);
            },
            () => _CanChangeSelection())
        {
            Header = () => Strings.Cmd_Ws_Duplicate_Header,
            Description = () => Strings.Cmd_Ws_Duplicate_Description,
            Icon = () => "Edit-Duplicate"
        };

        /// <summary>
        /// Writes the selection as Clipboard-scope text under ClipboardFormat; a failure is shown
        /// as a message and nothing else changes.
        /// </summary>
        public static ActionCommand CopyToClipboard { get; } = new(
            () => _CopySelectionToClipboard(),
            () => _CanChangeSelection())
        {
            Header = () => Strings.Cmd_Ws_Copy_Header,
            Title = () => Strings.Cmd_Ws_Copy_Title,
            Description = () => Strings.Cmd_Ws_Copy_Description,
            Icon = () => "Edit-Copy"
        };

        public static ActionCommand CutToClipboard { get; } = new(
            () =>
            {
                // Deletion happens only after the clipboard write succeeded, so a failed copy
                // never loses the objects.
                if (_CopySelectionToClipboard())
                    _DeleteSelection();
            },
            () => _CanChangeSelection())
        {
            Header = () => Strings.Cmd_Ws_Cut_Header,
            Title = () => Strings.Cmd_Ws_Cut_Title,
            Description = () => Strings.Cmd_Ws_Cut_Description,
            Icon = () => "Edit-Cut"
        };

        /// <summary>
        /// Adds the objects on the clipboard to the document, with new ids, and selects them.
        /// </summary>
        public static ActionCommand PasteFromClipboard { get; } = new(
            () =>
            {
                string text;
                // The system clipboard can throw when it cannot be opened, so the read is guarded
                // and a failure is reported instead of propagating.
                try
                {
                    // The as-cast gives null for data of another type; _ReadEntities then returns
                    // null, and the error message below is shown.
                    text = System.Windows.Clipboard.GetData(ClipboardFormat) as string;
                }
                catch (Exception exception)
                {
                    Messages.Exception(Strings.Err_ImportClipboard_Main, exception);
                    return;
                }
                // Read with the same scope the copy commands write with.
                var entities = _ReadEntities(text, SerializationScope.Clipboard);
                // Null stands for empty text, a deserializer exception or errors reported by the
                // serializer; none of these adds anything.
                if (entities == null)
                {
                    Messages.Error(Strings.Err_ImportClipboard_Main, Strings.Err_ImportClipboard_Body);
                    return;
                }
                _AddEntities(entities);
            },
            () =>
            {
                // Checked before the clipboard is touched, so paste stays disabled during a tool
                // or where editing is not allowed, without any clipboard access.
                if (!CommandHelper.CanEditObject() || _Controller.CurrentTool != null)
                    return false;
                try
                {
                    // Tests only that the format is present, not that it parses; a payload that
                    // cannot be read is reported when the command runs.
                    return System.Windows.Clipboard.ContainsData(ClipboardFormat);
                }
                catch (Exception)
                {
                    // An exception here disables paste instead of escaping from the can-execute
                    // check.
                    return false;
                }
            })
        {
            Header = () => Strings.Cmd_Ws_Paste_Header,
            Title = () => Strings.Cmd_Ws_Paste_Title,
            Description = () => Strings.Cmd_Ws_Paste_Description,
            Icon = () => "Edit-Paste"
        };

        /// <summary>
        /// Moves the selected objects together so that the middle of their box is the middle of
        /// the working area.
        /// </summary>
        public static ActionCommand CenterObjectsInWorkArea { get; } = new(
            () =>
            {
                var controller = _Controller;
                var selection = controller.GetSelectionBounds();
                var area = controller.GetWorkAreaBounds();
                // If either box is missing, nothing moves and nothing is committed.
                if (selection == null || area == null)
                    return;
                // Example: a selection centre at (10, 20, 5) and an area centre at (50, 50, 0)
                // give the offset (40, 30, -5). The next line drops Z, giving (40, 30, 0), so
                // every body shifts 40 along X and 30 along Y and keeps its height.
                var offset = new Vec(selection.Center(), area.Center());
                offset = new Vec(offset.X, offset.Y, 0);
                // Only Body entities move, all by the same offset, so their layout relative to
                // each other is kept.
                foreach (var body in controller.Selection.SelectedEntities.OfType<Body>())
                    body.Position = body.Position.Translated(offset);
                // The moves of all the bodies become a single undo step.
                InteractiveContext.Current.UndoHandler.Commit();
                controller.Invalidate();
            },
            () => _CanChangeSelection() && _Controller.SelectionCommandState.CanCenter)
        {
            Header = () => Strings.Cmd_Ws_Center_Header,
            Description = () => Strings.Cmd_Ws_Center_Description,
            Icon = () => "Arrange-CenterInWorkArea"
        };

        #endregion

        #region View

        /// <summary>
        /// Every zoom and fit command goes through _ChangeView, so ZoomPrevious can go back to the
        /// view before it.
        /// </summary>
        public static ActionCommand ZoomFitAll { get; } = new(
            () => _ChangeView(viewport => viewport.ZoomFitAll()),
            () => CommandHelper.CanExecuteOnViewport())
        {
            Header = () => Strings.Cmd_Ws_FitAll_Header,
            Title = () => Strings.Cmd_Ws_FitAll_Title,
            Description = () => Strings.Cmd_Ws_FitAll_Description,
            Icon = () => "Zoom-All",
            TrackInHistory = false
        };

        /// <summary>
        /// Enabled only while something is selected, so the fit has a selection to measure.
        /// </summary>
        public static ActionCommand ZoomFitSelected { get; } = new(
            () => _ChangeView(viewport => viewport.ZoomFit(_Controller.GetSelectionBounds())),
            () => CommandHelper.CanExecuteOnViewport() && _Controller.Selection.SelectedEntities.Count > 0)
        {
            Header = () => Strings.Cmd_Ws_FitSelection_Header,
            Title = () => Strings.Cmd_Ws_FitSelection_Title,
            Description = () => Strings.Cmd_Ws_FitSelection_Description,
            Icon = () => "Zoom-Selection",
            TrackInHistory = false
        };

        public static ActionCommand ZoomFitWorkArea { get; } = new(
            () => _ChangeView(viewport => viewport.ZoomFit(_Controller.GetWorkAreaBounds())),
            () => CommandHelper.CanExecuteOnViewport())
        {
            Header = () => Strings.Cmd_Ws_FitWorkArea_Header,
            Title = () => Strings.Cmd_Ws_FitWorkArea_Title,
            Description = () => Strings.Cmd_Ws_FitWorkArea_Description,
            Icon = () => "Zoom-WorkArea",
            TrackInHistory = false
        };

        /// <summary>
        /// ZoomIn passes +ZoomStep and ZoomOut passes -ZoomStep. The sign picks the direction, and
        /// the at-point variants use the same step.
        /// </summary>
        public static ActionCommand ZoomIn { get; } = new(
            () => _ChangeView(viewport => viewport.Zoom(ZoomStep)),
            () => CommandHelper.CanExecuteOnViewport())
        {
            Header = () => Strings.Cmd_Ws_ZoomIn_Header,
            Icon = () => "Zoom-In",
            TrackInHistory = false
        };

        public static ActionCommand ZoomOut { get; } = new(
            () => _ChangeView(viewport => viewport.Zoom(-ZoomStep)),
            () => CommandHelper.CanExecuteOnViewport())
        {
            Header = () => Strings.Cmd_Ws_ZoomOut_Header,
            Icon = () => "Zoom-Out",
            TrackInHistory = false
        };

        /// <summary>
        /// Zooms in about the point where the pointer was last over the view.
        /// </summary>
        public static ActionCommand ZoomInAtPoint { get; } = new(
            () => _ChangeView(viewport => viewport.Zoom(viewport.LastPointerPosition, ZoomStep)),
            () => CommandHelper.CanExecuteOnViewport())
        {
            Header = () => Strings.Cmd_Ws_ZoomIn_Header,
            Icon = () => "Zoom-In",
            TrackInHistory = false
        };

        public static ActionCommand ZoomOutAtPoint { get; } = new(
            () => _ChangeView(viewport => viewport.Zoom(viewport.LastPointerPosition, -ZoomStep)),
            () => CommandHelper.CanExecuteOnViewport())
        {
            Header = () => Strings.Cmd_Ws_ZoomOut_Header,
            Icon = () => "Zoom-Out",
            TrackInHistory = false
        };

        /// <summary>
        /// Goes back to the view before the last zoom or fit command.
        /// </summary>
        public static ActionCommand ZoomPrevious { get; } = new(
            () =>
            {
                // Redraws only when a previous view was restored. This action does not go through
                // _ChangeView, so restoring does not save the current view as a new previous one.
                if (_Viewport?.RestorePreviousView() == true)
                    _Controller?.Invalidate();
            },
            () => CommandHelper.CanExecuteOnViewport() && _Viewport.HasPreviousView)
        {
            Header = () => Strings.Cmd_Ws_PreviousView_Header,
            Title = () => Strings.Cmd_Ws_PreviousView_Title,
            Description = () => Strings.Cmd_Ws_PreviousView_Description,
            Icon = () => "Zoom-Previous",
            TrackInHistory = false
        };

        /// <summary>
        /// Looks at the target from the other side.
        /// </summary>
        public static ActionCommand FlipView { get; } = new(
            () => _ChangeView(viewport => viewport.FlipView()),
            () => CommandHelper.CanExecuteOnViewport() && !_Viewport.LockedToPlane)
        {
            // The header is looked up by key through Tr.T rather than through a Strings property,
            // as the height ruler's header is too.
            Header = () => Tr.T("Cmd_Ws_FlipView_Header"),
            Icon = () => "View-Flip",
            TrackInHistory = false
        };

        /// <summary>
        /// Turns the view to look straight at the working plane.
        /// </summary>
        public static ActionCommand AlignWorkingPlane { get; } = new(
            () => _ChangeView(viewport => viewport.LookAtWorkingPlane()),
            () => CommandHelper.CanExecuteOnViewport())
        {
            Header = () => Strings.Cmd_Ws_AlignWP_Header,
            Title = () => Strings.Cmd_Ws_AlignWP_Title,
            Description = () => Strings.Cmd_Ws_AlignWP_Description,
            Icon = () => "View-AlignWorkingPlane",
            TrackInHistory = false
        };

        #endregion

        #region Display switches

        /// <summary>
        /// The IsCheckedBinding of each display switch is created once, when the static property is
        /// initialized, so its source is the context that was current at that moment.
        /// </summary>
        public static ActionCommand ToggleGrid { get; } = new(
            () =>
            {
                // Redraws after the flip so that the grid appears or disappears at once.
                var workspace = _Controller.Workspace;
                workspace.GridEnabled = !workspace.GridEnabled;
                _Controller.Invalidate();
            },
            () => _Controller != null)
        {
            Header = () => Strings.Cmd_Ws_ShowGrid_Header,
            Description = () => Strings.Cmd_Ws_ShowGrid_Description,
            Icon = () => "View-Grid",
            IsCheckedBinding = BindingHelper.Create(InteractiveContext.Current, "Workspace.GridEnabled", BindingMode.OneWay),
            TrackInHistory = false
        };

        public static ActionCommand ToggleSnappingEnabled { get; } = new(
            () =>
            {
                // Only the flag changes: there is no redraw here, and snapping affects the
                // editors' later pointer handling.
                var state = InteractiveContext.Current.EditorState;
                state.SnappingEnabled = !state.SnappingEnabled;
            },
            () => InteractiveContext.Current?.EditorState != null)
        {
            Header = () => Strings.Cmd_Ws_EnableSnap_Header,
            Description = () => Strings.Cmd_Ws_EnableSnap_Description,
            Icon = () => "Snap-Enable",
            IsCheckedBinding = BindingHelper.Create(InteractiveContext.Current, "EditorState.SnappingEnabled", BindingMode.OneWay),
            TrackInHistory = false
        };

        /// <summary>
        /// Shows the selected objects alone, or everything again.
        /// </summary>
        public static ActionCommand ToggleIsolateSelection { get; } = new(
            () =>
            {
                // When the view is isolated, passing null shows everything again; otherwise the
                // current selection becomes the isolated set. The can-execute check lets isolation
                // be turned off even with an empty selection.
                var controller = _Controller;
                controller.SetIsolatedEntities(controller.IsSelectionIsolated ? null : controller.Selection.SelectedEntities);
            },
            () => _Controller is { } controller && (controller.IsSelectionIsolated || controller.Selection.SelectedEntities.Count > 0))
        {
            Header = () => Strings.Cmd_Ws_IsolateSelection_Header,
            Description = () => Strings.Cmd_Ws_IsolateSelection_Description,
            Icon = () => "View-Isolate",
            IsCheckedBinding = BindingHelper.Create(InteractiveContext.Current, "WorkspaceController.IsSelectionIsolated", BindingMode.OneWay),
            TrackInHistory = false
        };

        /// <summary>
        /// Flips the flag on the controller; this action makes no Invalidate call of its own.
        /// </summary>
        public static ActionCommand ToggleThreeDHeightRuler { get; } = new(
            () => _Controller.ShowThreeDHeightRuler = !_Controller.ShowThreeDHeightRuler,
            () => _Controller != null)
        {
            Header = () => Tr.T("Cmd_Ws_ThreeDHeightRuler_Header"),
            Icon = () => "View-HeightRuler",
            IsCheckedBinding = BindingHelper.Create(InteractiveContext.Current, "WorkspaceController.ShowThreeDHeightRuler", BindingMode.OneWay),
            TrackInHistory = false
        };

        public static ActionCommand ToggleBoundingOutline { get; } = new(
            () => _Controller.ShowBoundingOutline = !_Controller.ShowBoundingOutline,
            () => _Controller != null)
        {
            Header = () => Strings.Cmd_Ws_BoundingOutline_Header,
            Description = () => Strings.Cmd_Ws_BoundingOutline_Description,
            Icon = () => "View-BoundingOutline",
            IsCheckedBinding = BindingHelper.Create(InteractiveContext.Current, "WorkspaceController.ShowBoundingOutline", BindingMode.OneWay),
            TrackInHistory = false
        };

        /// <summary>
        /// Draws fills that no surface mapping places as their outline, in the normal 3D mode.
        /// </summary>
        public static ActionCommand ToggleUnmappedFillOutlineDisplay { get; } = new(
            () =>
            {
                var controller = _Controller;
                var workspace = controller.Workspace;
                // When SetEnabled reports false, the revision is not advanced, no visual is
                // updated and there is no redraw.
                if (!UnmappedFillOutlineDisplay.SetEnabled(workspace, !UnmappedFillOutlineDisplay.IsEnabled(workspace)))
                    return;
                // The order is the flag, then the revision, then the visual updates, then the
                // redraw.
                UnmappedFillOutlineDisplay.AdvanceRevision(workspace);
                // Every VisualShape held by the controller is updated, not only the selected ones,
                // because the switch applies to all fills.
                foreach (var visual in controller.VisualObjects.GetAll().OfType<VisualShape>())
                    visual.Update();
                controller.Invalidate();
            },
            () => _Controller is { IsNormalThreeDModeActive: true })
        {
            // Header and description come from UnmappedFillOutlineDisplay.Text by key, not from
            // Strings.
            Header = () => UnmappedFillOutlineDisplay.Text("Header"),
            Description = () => UnmappedFillOutlineDisplay.Text("Description"),
            Icon = () => "View-UnmappedFillOutline",
            TrackInHistory = false
        };

        #endregion

        #region Shapes

        /// <summary>
        /// True for a shape whose outline can be read as editable curve paths.
        /// </summary>
        public static bool IsPathEditingShape(Shape shape) => shape is INodeEditable;

        /// <summary>
        /// The editable curve paths of the shape; empty when it has none.
        /// </summary>
        public static List<CurvePath> ReadEditablePath(Shape shape)
            => (shape as INodeEditable)?.GetCurvePaths() ?? new List<CurvePath>();

        #endregion

        /// <summary>
        /// Only its sign is varied: ZoomIn and ZoomInAtPoint pass it as it is, and the zoom-out
        /// commands pass it negated.
        /// </summary>
        private const double ZoomStep = 0.2;

        /// <summary>
        /// The selection may be worked on as a whole: objects are selected, none inside its group,
        /// they may be edited and no tool runs.
        /// </summary>
        private static bool _CanChangeSelection()
            => CommandHelper.CanEditObject() && _Controller.CurrentTool == null && _Controller.Selection.SelectedEntities.Count > 0
               && !_Controller.HasSelectedGroupChild();

        /// <summary>
        /// Shared by undo and redo. The step returns whether it did anything, and that result
        /// decides whether the view is refreshed.
        /// </summary>
        private static void _UndoRedo(Func<UndoHandler, bool> step)
        {
            var controller = _Controller;
            // A running tool is cancelled first. If it refuses to cancel, neither undo nor redo
            // happens.
            if (controller?.CurrentTool != null && !controller.CancelTool(controller.CurrentTool, false))
                return;
            // Used without a null check, because the can-execute checks of DoUndo and DoRedo
            // require a handler.
            var handler = InteractiveContext.Current.UndoHandler;
            // Changes not yet committed become a step of their own, which is the one undone.
            if (handler.CreatePendingCheckpoint() != 0)
                handler.Commit();
            // When the step reports false, the selection, editor and view are left as they were.
            if (!step(handler))
                return;
            // The selection is updated because undone or redone changes may add or remove selected
            // entities; the editor and the view follow.
            controller?.Selection.Update();
            controller?.UpdateEditor();
            controller?.Invalidate();
        }

        private static void _DeleteSelection()
        {
            var context = InteractiveContext.Current;
            // Copied into a list first, because the selection is cleared on the next line.
            var entities = context.WorkspaceController.Selection.SelectedEntities.ToList();
            context.WorkspaceController.Selection.SelectEntity(null);
            // The deletion itself goes through the document controller, and the commit after it
            // makes it one undo step.
            context.DocumentController.Delete(entities);
            context.UndoHandler.Commit();
            context.WorkspaceController.Invalidate();
        }

        private static bool _CopySelectionToClipboard()
        {
            var text = _WriteEntities(_Controller.Selection.SelectedEntities, SerializationScope.Clipboard);
            try
            {
                // Null text, from an empty selection or serializer errors, is raised as an
                // exception so it reaches the same message as a clipboard failure.
                if (text == null)
                    throw new InvalidOperationException(Strings.Err_ExportClipboard_Body);
                System.Windows.Clipboard.SetData(ClipboardFormat, text);
                // True lets CutToClipboard go on and delete.
                return true;
            }
            catch (Exception exception)
            {
                Messages.Exception(Strings.Err_ExportClipboard_Main, exception);
                return false;
            }
        }

        private static void _AddEntities(IReadOnlyList<InteractiveEntity> entities)
        {
            var context = InteractiveContext.Current;
            // Null or empty input changes nothing: there is no commit and the selection is kept.
            if (entities == null || entities.Count == 0)
                return;
            foreach (var entity in entities)
            {
                // An object whose layer is not in this document goes onto the current layer.
                if (entity.Layer == null || !context.Document.Layers.Contains(entity.Layer))
                    entity.Layer = context.Document.Layers.ActiveLayer;
                // Every entity is added with the same second argument as in _Ungroup.
                context.Document.Add(entity, true);
            }
            // All the added entities form one undo step, however many there are.
            context.UndoHandler.Commit();
            // Exclusive replaces the old selection, so only the new entities are selected
            // afterwards.
            context.WorkspaceController.Selection.SelectEntities(entities, SelectionManager.SelectionMode.Exclusive);
            context.WorkspaceController.Invalidate();
        }

        /// <summary>
        /// Copies of the entities through the serializer, with new ids; null when they could not
        /// be written or read back.
        /// </summary>
        internal static IReadOnlyList<InteractiveEntity> _CopyEntities(IEnumerable<InteractiveEntity> entities, SerializationScope scope)
            => _ReadEntities(_WriteEntities(entities, scope), scope);

        /// <summary>
        /// Turns entities into serializer text in the given scope, or null when there is nothing to
        /// write or the serializer reported errors.
        /// </summary>
        internal static string _WriteEntities(IEnumerable<InteractiveEntity> entities, SerializationScope scope)
        {
            // Null entries are dropped, and a null or empty input gives null, so callers treat
            // nothing to write the same as a failure.
            var list = entities?.Where(entity => entity != null).ToList();
            if (list == null || list.Count == 0)
                return null;
            // A fresh context per call collects the serializer's errors; text produced alongside
            // errors is thrown away.
            var context = new SerializationContext(scope);
            var text = Serializer.Serialize(list, context);
            return context.HasErrors ? null : text;
        }

        /// <summary>
        /// Turns text from _WriteEntities back into entities, or null on any failure, so callers
        /// need to handle only one failure case.
        /// </summary>
        internal static IReadOnlyList<InteractiveEntity> _ReadEntities(string text, SerializationScope scope)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            try
            {
                // The scope has to match the one used when writing, as Copy does for duplicates
                // and Clipboard does for paste.
                var context = new SerializationContext(scope);
                var list = Serializer.Deserialize<List<InteractiveEntity>>(text, context);
                // Any reported error discards the whole list, so a partly read payload is never
                // added. Null entries are dropped from a clean read.
                return context.HasErrors ? null : list?.Where(entity => entity != null).ToList();
            }
            catch (Exception)
            {
                // A parse exception gives the same null as reported errors.
                return null;
            }
        }

        /// <summary>
        /// Changes the view after keeping the one before, for ZoomPrevious.
        /// </summary>
        private static void _ChangeView(Action<ViewportController> change)
        {
            var viewport = _Viewport;
            // Without a viewport nothing is saved or changed.
            if (viewport == null)
                return;
            // Saved before the change, so ZoomPrevious returns to the view that was showing before
            // this command.
            viewport.SaveViewForPrevious();
            change(viewport);
            // The controller may be null here, in which case the view changes but no redraw is
            // asked for.
            _Controller?.Invalidate();
        }
    }
}
