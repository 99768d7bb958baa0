using System;
using System.Collections.Generic;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Interaction;

/// <summary>
/// What the commands ask before they run and what they do to get going: the current workspace
/// controller and its selection, whether the user may draw or edit now, starting a tool, and the
/// undo step and redraw after a change.
/// </summary>
public static class CommandHelper
{
    /// <summary>
    /// The selection of the current workspace; null when no workspace is shown.
    /// </summary>
    public static SelectionManager? Selection => _Controller()?.Selection;

    /// <summary>
    /// A workspace is shown over the current document and the user may draw.
    /// </summary>
    public static bool CanStartTool()
        => _Controller() != null && UserAccessRuntime.HasPermission(UserPermission.Draw);

    /// <summary>
    /// Stops the running tool and starts this one; false when there is no workspace or the tool
    /// refused to start.
    /// </summary>
    public static bool StartTool(Tool tool)
    {
        var controller = _Controller();
        return controller != null && tool != null && controller.StartTool(tool);
    }

    /// <summary>
    /// A workspace is shown over the current document and the user may edit its objects.
    /// </summary>
    public static bool CanEditObject()
        => _Controller() != null && UserAccessRuntime.HasPermission(UserPermission.EditObject);

    /// <summary>
    /// Exactly one entity is selected and it passes the test.
    /// </summary>
    public static bool CanExecuteOnSingle(Func<InteractiveEntity, bool> predicate)
        => CanEditObject() && IsSingleSelection(Selection.SelectedEntities, predicate);

    /// <summary>
    /// Exactly one body is selected and its shape is a sketch.
    /// </summary>
    public static bool CanExecuteOnSingleSketch()
        => CanExecuteOnSingle(entity => entity is Body { Shape: { ShapeType: ShapeType.Sketch } });

    /// <summary>
    /// At least one entity is selected, every one a body of the current document with a 2D shape,
    /// and no child of a group is picked inside its group.
    /// </summary>
    public static bool CanExecuteOnMulti2DShape()
        => CanEditObject() && IsMulti2DShapeSelection(Selection.SelectedEntities, InteractiveContext.Current.Document);

    /// <summary>
    /// At least one entity is selected, every one in the current document and movable, and no tool
    /// is running.
    /// </summary>
    public static bool CanMoveTransform()
        => CanEditObject() && _Controller()!.CurrentTool == null
            && IsMovableSelection(Selection.SelectedEntities, InteractiveContext.Current.Document);

    internal static bool IsSingleSelection(IReadOnlyList<InteractiveEntity>? selected, Func<InteractiveEntity, bool>? predicate)
        => selected is { Count: 1 } && (predicate == null || predicate(selected[0]));

    internal static bool IsMulti2DShapeSelection(IReadOnlyList<InteractiveEntity>? selected, Model? document)
    {
        var state = SelectionCommandState.Create(selected, document);
        return state.SelectedCount > 0 && state.AllInCurrentDocument && state.AllBodies
            && state.AllBodyShapesAre2D && !state.HasSelectedGroupChild;
    }

    internal static bool IsMovableSelection(IReadOnlyList<InteractiveEntity>? selected, Model? document)
    {
        var state = SelectionCommandState.Create(selected, document);
        return state.SelectedCount > 0 && state.AllInCurrentDocument && state.AllTransformable;
    }

    /// <summary>
    /// A viewport of the current workspace is there to act on.
    /// </summary>
    public static bool CanExecuteOnViewport()
        => _Controller() != null && InteractiveContext.Current?.ViewportController != null;

    /// <summary>
    /// Redraws the current workspace.
    /// </summary>
    public static void Invalidate()
        => _Controller()?.Invalidate();

    /// <summary>
    /// Closes the changes made since the last step as one undo step of the current document.
    /// </summary>
    public static void Commit()
        => InteractiveContext.Current?.UndoHandler?.Commit();

    /// <summary>
    /// The workspace controller of the current context, when it shows the current document.
    /// </summary>
    private static WorkspaceController? _Controller()
    {
        var context = InteractiveContext.Current;
        var controller = context?.WorkspaceController;
        if (controller == null || controller.IsDisposed || context!.Document == null)
            return null;
        return controller;
    }
}
