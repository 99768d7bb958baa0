using System.Collections.Generic;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Occt;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using Xunit;

namespace TELVIBEX.Tests.Interaction;

[Collection(InteractiveContextCollection.Name)]
public class SelectionOrderTests
{
    private static Body NewBody(string name)
    {
        var body = new Body { Name = name };
        Assert.True(body.AddShape(new Rectangle()));
        return body;
    }

    /// <summary>
    /// Bodies are numbered in the order they join the selection; one still selected keeps its
    /// number, one selected again after being dropped gets a new, later one, and a body never
    /// selected sorts last.
    /// </summary>
    [Fact]
    public void BodiesAreOrderedByWhenTheyWereSelected()
    {
        SelectionOrderTracker.Reset();
        var a = NewBody("A");
        var b = NewBody("B");
        var never = NewBody("C");

        SelectionSortService.HandleSelectionChanged(new List<InteractiveEntity> { a });
        SelectionSortService.HandleSelectionChanged(new List<InteractiveEntity> { a, b });
        Assert.True(SelectionOrderTracker.GetOrder(a) < SelectionOrderTracker.GetOrder(b));

        SelectionSortService.HandleSelectionChanged(new List<InteractiveEntity> { b });
        SelectionSortService.HandleSelectionChanged(new List<InteractiveEntity> { b, a });
        Assert.True(SelectionOrderTracker.GetOrder(b) < SelectionOrderTracker.GetOrder(a));
        Assert.Equal(long.MaxValue, SelectionOrderTracker.GetOrder(never));
    }

    /// <summary>
    /// The sort modes order the artwork to mark: none keeps it as given, horizontal first goes
    /// row by row from the top (Y up) and left to right, vertical first column by column from the
    /// left and top to bottom, and selection order follows the clicks in the workspace.
    /// </summary>
    [Fact]
    public void SortModesOrderTheArtwork()
    {
        var model = new Model();
        var topLeft = NewBody("TL");
        var topRight = NewBody("TR");
        var bottomLeft = NewBody("BL");
        topLeft.Position = new Pnt(0, 10, 0);
        topRight.Position = new Pnt(10, 10, 0);
        bottomLeft.Position = new Pnt(0, 0, 0);
        foreach (var body in new[] { topLeft, topRight, bottomLeft })
            model.Add(body, true);
        model.UndoHandler.Commit();
        var artwork = new[] { bottomLeft, topRight, topLeft };
        var settings = SelectionSortService.Settings;
        try
        {
            settings.PathSortMode = PathSortMode.None;
            Assert.Equal(artwork, SelectionSortService.Order(artwork));
            settings.PathSortMode = PathSortMode.HorizontalFirst;
            Assert.Equal(new[] { topLeft, topRight, bottomLeft }, SelectionSortService.Order(artwork));
            settings.PathSortMode = PathSortMode.VerticalFirst;
            Assert.Equal(new[] { topLeft, bottomLeft, topRight }, SelectionSortService.Order(artwork));

            SelectionOrderTracker.Reset();
            var selection = new WorkspaceController(model.Workspaces[0]).WithoutEditors().Selection;
            selection.SelectEntity(topRight, SelectionManager.SelectionMode.Exclusive);
            selection.SelectEntity(bottomLeft, SelectionManager.SelectionMode.Add);
            selection.SelectEntity(topLeft, SelectionManager.SelectionMode.Add);
            settings.PathSortMode = PathSortMode.SelectionOrder;
            Assert.Equal(new[] { topRight, bottomLeft, topLeft }, SelectionSortService.Order(artwork));
        }
        finally
        {
            settings.PathSortMode = PathSortMode.None;
        }
    }
}
