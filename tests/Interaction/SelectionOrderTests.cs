using System.Collections.Generic;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using Xunit;

namespace TELVIBEX.Tests.Interaction;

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
}
