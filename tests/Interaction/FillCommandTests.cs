using System;
using System.Linq;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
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
}
