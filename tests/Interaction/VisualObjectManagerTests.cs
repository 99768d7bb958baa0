using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Visual;
using Xunit;

namespace TELVIBEX.Tests.Interaction;

[Collection(InteractiveContextCollection.Name)]
public class VisualObjectManagerTests
{
    private static Body NewBody(Shape shape)
    {
        var body = new Body();
        Assert.True(body.AddShape(shape));
        return body;
    }

    /// <summary>
    /// During a bulk import the bodies added to the document get no visual; the end of the
    /// import publishes one per body, and a body taken out of the document loses its visual.
    /// </summary>
    [Fact]
    public void BulkImportPublishesVisualsAtItsEnd()
    {
        var model = new Model();
        var controller = new WorkspaceController(model.Workspaces[0]);
        var visuals = controller.VisualObjects;
        Assert.True(visuals.OwnsImportDocument(model));
        Assert.False(visuals.OwnsImportDocument(new Model()));

        visuals.BeginBulkImport();
        var first = NewBody(new Rectangle { DimensionX = 10, DimensionY = 5 });
        var second = NewBody(new Rectangle { DimensionX = 20, DimensionY = 5 });
        model.Add(first, true);
        model.Add(second, true);
        Assert.Null(visuals.Get(first));
        Assert.Empty(visuals.GetAll());

        visuals.EndBulkImport();

        Assert.Same(first, Assert.IsType<VisualShape>(visuals.Get(first)).Entity);
        Assert.Same(second, Assert.IsType<VisualShape>(visuals.Get(second)).Entity);
        Assert.Equal(2, visuals.GetAll().Count());

        model.Remove(second, true);

        Assert.Null(visuals.Get(second));
        Assert.Single(visuals.GetAll());
        Assert.Throws<InvalidOperationException>(() => visuals.EndBulkImport());
    }
}
