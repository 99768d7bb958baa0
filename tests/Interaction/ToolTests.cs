using System.Linq;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Editors.Shapes;
using TELVIBEX.Occt;
using Xunit;

namespace TELVIBEX.Tests.Interaction;

[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class InteractiveContextCollection
{
    /// <summary>Tests that make an interactive context current run one at a time.</summary>
    public const string Name = "InteractiveContext";
}

[Collection(InteractiveContextCollection.Name)]
public class ToolTests
{
    /// <summary>Moves one body and adds another, and commits nothing.</summary>
    private sealed class MoveAndAddTool(Body moved, Body added) : Tool
    {
        protected override bool OnStart()
        {
            moved.Position = new Pnt(5, 6, 0);
            WorkspaceController.Workspace.Model.Add(added, true);
            return true;
        }
    }

    /// <summary>
    /// A tool that changed the document and is cancelled leaves it as it was before the start:
    /// the added body is gone, the moved one is back, and no undo step is left behind.
    /// </summary>
    [Fact]
    public void CancelledToolLeavesTheDocumentUnchanged()
    {
        var model = new Model();
        var kept = Body.Create(DelayTimer.Create(10));
        model.Add(kept, true);
        model.UndoHandler.Commit();
        var controller = new WorkspaceController(model.Workspaces[0]);
        var tool = new MoveAndAddTool(kept, Body.Create(DelayTimer.Create(20)));

        Assert.True(controller.StartTool(tool));
        Assert.Equal(2, model.EntityCount);
        Assert.Same(tool, controller.CurrentTool);

        Assert.True(controller.CancelTool(tool));

        Assert.Equal(new[] { kept }, model.ToArray());
        Assert.True(kept.Position.IsEqual(Pnt.Origin, 1e-12));
        Assert.Null(controller.CurrentTool);
        Assert.Equal(1u, model.UndoHandler.UndoStack.Count);
        Assert.True(model.UndoHandler.Undo());
        Assert.Equal(0, model.EntityCount);
    }

    /// <summary>
    /// The delay-timer tool, started in a new document of the document controller, adds its body
    /// as one undo step and leaves it selected; undoing the step removes it.
    /// </summary>
    [Fact]
    public void ToolCommitIsOneUndoStep()
    {
        var context = new InteractiveContext();
        var model = context.DocumentController!.NewModel();
        var controller = context.WorkspaceController!;
        Assert.Same(model, context.Document);
        Assert.Same(model, controller.Workspace.Model);

        var tool = new CreateDelayTimerTool();
        Assert.True(controller.StartTool(tool));

        Assert.Equal(new InteractiveEntity[] { tool.CreatedBody }, model.ToArray());
        Assert.Equal(new InteractiveEntity[] { tool.CreatedBody }, controller.Selection.SelectedEntities);
        Assert.Equal(1u, model.UndoHandler.UndoStack.Count);
        Assert.False(model.UndoHandler.CanRedo);

        Assert.True(model.UndoHandler.Undo());
        Assert.Equal(0, model.EntityCount);
        Assert.False(model.UndoHandler.CanUndo);
    }
}
