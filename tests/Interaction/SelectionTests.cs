using System.Collections.Generic;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using Xunit;

namespace TELVIBEX.Tests.Interaction;

[Collection(InteractiveContextCollection.Name)]
public class SelectionTests
{
    private static (WorkspaceController, Body, Body, Body) Document()
    {
        var model = new Model();
        var bodies = new Body[3];
        for (int i = 0; i < bodies.Length; i++)
        {
            bodies[i] = Body.Create(DelayTimer.Create(10 + i));
            model.Add(bodies[i], true);
        }
        model.UndoHandler.Commit();
        return (new WorkspaceController(model.Workspaces[0]).WithoutEditors(), bodies[0], bodies[1], bodies[2]);
    }

    /// <summary>
    /// Exclusive (and Replace) make the given entities the selection, Add keeps the others,
    /// Toggle flips each one; every change raises SelectionChanged once and counts the revision,
    /// a call that changes nothing is only reaffirmed.
    /// </summary>
    [Fact]
    public void SelectionModesAndChangeEvents()
    {
        var (controller, a, b, c) = Document();
        var selection = controller.Selection;
        var seen = new List<InteractiveEntity[]>();
        int reaffirmed = 0;
        selection.SelectionChanged += s => seen.Add(s.SelectedEntities.ToArray());
        selection.SelectionReaffirmed += _ => reaffirmed++;

        selection.SelectEntity(a, SelectionManager.SelectionMode.Exclusive);
        selection.SelectEntities(new[] { b, c }, SelectionManager.SelectionMode.Add);
        selection.SelectEntities(new[] { a, b }, SelectionManager.SelectionMode.Toggle);
        selection.SelectEntities(new[] { c }, SelectionManager.SelectionMode.Replace);
        selection.SelectEntity(null, SelectionManager.SelectionMode.Exclusive);

        Assert.Equal(new[]
        {
            new InteractiveEntity[] { a },
            new InteractiveEntity[] { a, b, c },
            new InteractiveEntity[] { c },
            new InteractiveEntity[0]
        }, seen);
        Assert.Equal(1, reaffirmed);
        Assert.Equal(4, selection.SelectionRevision);
    }

    private sealed class NoSelectionTool : Tool
    {
        public override bool OnEntitySelectionChanging(IEnumerable<InteractiveEntity> entitiesToSelect, IEnumerable<InteractiveEntity> entitiesToUnSelect) => false;
    }

    /// <summary>
    /// A running tool that refuses selection changes stops the ones the user makes, but not the
    /// ones the program makes.
    /// </summary>
    [Fact]
    public void RunningToolRefusesInteractiveSelection()
    {
        var (controller, a, b, _) = Document();
        Assert.True(controller.StartTool(new NoSelectionTool()));

        controller.RunInteractiveSelectionChange(() => controller.Selection.SelectEntity(a));
        Assert.Empty(controller.Selection.SelectedEntities);

        controller.Selection.SelectEntity(b);
        Assert.Equal(new InteractiveEntity[] { b }, controller.Selection.SelectedEntities);
    }
}
