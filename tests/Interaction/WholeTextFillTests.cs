using System.Linq;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Occt;
using Xunit;

namespace TELVIBEX.Tests.Interaction;

[Collection(InteractiveContextCollection.Name)]
public class WholeTextFillTests
{
    /// <summary>
    /// Filling several objects as one replaces them by one group that holds copies of them at their
    /// places and carries the fill, as one undo step; undoing it brings the objects back.
    /// </summary>
    [Fact]
    public void WholeFillGroupsTheObjectsInOneUndoStep()
    {
        var context = new InteractiveContext();
        var model = context.DocumentController!.NewModel();
        var first = Body.Create(new Rectangle { DimensionX = 10, DimensionY = 5 });
        var second = Body.Create(new Rectangle { DimensionX = 8, DimensionY = 4 });
        second.Position = new Pnt(20, 3, 0);
        model.Add(first, true);
        model.Add(second, true);
        model.UndoHandler.Commit();
        var draft = new EngravingConfig { IsFillEnabled = true };

        Assert.True(context.DocumentController.TryGroupForWholeTextFill([first, second], draft));

        var group = Assert.IsType<Group2D>(Assert.Single(model.ToArray().OfType<Body>()).Shape);
        Assert.Equal(new[] { 0d, 20d }, group.Children.Select(child => child.OffsetX));
        Assert.Equal(new[] { 0d, 3d }, group.Children.Select(child => child.OffsetY));
        Assert.True(group.Engraving.HasSameFillSettings(draft));

        Assert.True(model.UndoHandler.Undo());
        Assert.Equal(new InteractiveEntity[] { first, second }, model.ToArray());
    }
}
