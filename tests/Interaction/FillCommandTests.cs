using System;
using System.Linq;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Visual;
using Xunit;

namespace TELVIBEX.Tests.Interaction;

[Collection(InteractiveContextCollection.Name)]
public class FillCommandTests
{
    /// <summary>
    /// Fill's apply on a rectangle selected in a made view (its visual shown in the workspace's
    /// context) fills it as one undo step; undoing the step takes the fill back.
    /// </summary>
    [Fact]
    public void FillOnASelectedRectangleIsOneUndoStep()
    {
        var context = new InteractiveContext();
        var model = context.DocumentController!.NewModel();
        var controller = context.WorkspaceController!.WithoutEditors();
        controller.ActiveViewControlller!.SetWindow(new IntPtr(1), 400, 300);
        controller.VisualObjects.UpdateInvalidatedEntities();
        var body = Body.Create(new Rectangle { DimensionX = 10, DimensionY = 5 });
        model.Add(body, true);
        model.UndoHandler.Commit();
        controller.Selection.SelectEntity(body);
        var targets = controller.Selection.SelectedEntities.OfType<Body>().Select(b => ModelCommands.ResolveFillTarget(b, out _)!).ToArray();
        var draft = ((IEngravable)targets[0]).Engraving.CreateFillEditDraft();
        draft.IsFillEnabled = true;
        uint steps = model.UndoHandler.UndoStack.Count;

        Assert.True(ModelCommands.ApplyFillSettings(targets, draft));

        Assert.True(((IEngravable)body.Shape).Engraving.IsFillEnabled);
        Assert.Equal(steps + 1, model.UndoHandler.UndoStack.Count);
        Assert.True(model.UndoHandler.Undo());
        Assert.False(((IEngravable)body.Shape).Engraving.IsFillEnabled);
    }

    /// <summary>
    /// With the outline display on, a filled rectangle shows its contour in the normal 3D mode,
    /// its own geometry in the plane mode and its contour again back in 3D; the extension axis's
    /// 3D view, out of the normal 3D mode, shows its geometry too.
    /// </summary>
    [Fact]
    public void OutlineDisplayFollowsThePlaneMode()
    {
        var context = new InteractiveContext();
        var model = context.DocumentController!.NewModel();
        var controller = context.WorkspaceController!.WithoutEditors();
        var viewport = controller.ActiveViewControlller!;
        viewport.SetWindow(new IntPtr(1), 400, 300);
        controller.VisualObjects.UpdateInvalidatedEntities();
        var body = Body.Create(new Rectangle { DimensionX = 10, DimensionY = 5 });
        var engraving = ((IEngravable)body.Shape).Engraving;
        engraving.IsFillEnabled = true;
        engraving.Style = HatchStyle.Unidirectional;
        model.Add(body, true);
        var visual = Assert.IsType<VisualShape>(controller.VisualObjects.Get(body));
        controller.ChangePlaneMode(true, viewport.UnlockPlaneForPredefinedView);
        // The toggle command can't load here (its class binds WPF): this is what it does.
        UnmappedFillOutlineDisplay.SetEnabled(controller.Workspace, true);
        visual.Update();
        Assert.True(visual.IsUnmappedFillOutlinePresentation);

        controller.ChangePlaneMode(false, () => viewport.LockedToPlane = true);
        Assert.False(visual.IsUnmappedFillOutlinePresentation);
        controller.ChangePlaneMode(true, viewport.UnlockPlaneForPredefinedView);
        Assert.True(visual.IsUnmappedFillOutlinePresentation);

        ViewportCommands.Ensure3DViewForExtensionAxis();
        Assert.False(controller.IsNormalThreeDModeActive);
        Assert.False(visual.IsUnmappedFillOutlinePresentation);
    }
}
