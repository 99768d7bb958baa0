using System;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Visual;
using TELVIBEX.Occt;
using Xunit;

namespace TELVIBEX.Tests.Interaction;

[Collection(InteractiveContextCollection.Name)]
public class ViewportInputTests
{
    /// <summary>
    /// The viewport of a new document refuses pointer input until it has a window; given one, it
    /// has the kernel's view, takes input, and two pixels give the working-plane points under
    /// them at the view's scale (the corners the rectangle tool's clicks place).
    /// </summary>
    [Fact]
    public void ViewportGivenAWindowTakesPointerInput()
    {
        var context = new InteractiveContext();
        context.DocumentController!.NewModel();
        var controller = context.WorkspaceController!;
        var viewport = controller.ActiveViewControlller!;
        Assert.False(viewport.CanProcessInput);

        viewport.Viewport.Scale = 4;
        viewport.SetWindow(new IntPtr(1), 400, 300);

        Assert.True(viewport.HasRenderWindow);
        Assert.True(viewport.CanProcessInput);
        Assert.False(viewport.V3dView!.IsDisposed());
        var plane = controller.Workspace.WorkingPlane;
        Assert.True(viewport.ScreenToPoint(plane, 100, 100, out var first));
        Assert.True(viewport.ScreenToPoint(plane, 300, 200, out var second));
        Assert.True(first.IsEqual(new Pnt(-25, 12.5, 0), 1e-9));
        Assert.True(second.IsEqual(new Pnt(25, -12.5, 0), 1e-9));
    }

    /// <summary>
    /// With a made view, a body added to the document is displayed in the workspace's
    /// interactive context, and the screen box the workspace's detection finds it by lies over
    /// it. (A click itself can't be made here: MouseEventData holds WPF types.)
    /// </summary>
    [Fact]
    public void BodyInAMadeViewIsDisplayedAndDetectedInItsScreenBox()
    {
        var context = new InteractiveContext();
        var model = context.DocumentController!.NewModel();
        var controller = context.WorkspaceController!;
        var viewport = controller.ActiveViewControlller!;
        viewport.Viewport.Scale = 4;
        viewport.SetWindow(new IntPtr(1), 400, 300);
        // The view's first paint flushes the visuals (ViewportView) and so makes their manager.
        controller.VisualObjects.UpdateInvalidatedEntities();

        var body = Body.Create(new Rectangle { DimensionX = 10, DimensionY = 5 });
        model.Add(body, true);

        var visual = Assert.IsType<VisualShape>(controller.VisualObjects.Get(body));
        Assert.True(controller.AisContext!.IsDisplayed(visual.AisObject));
        Assert.True(visual.TryGetRenderedWorldBounds(out var bounds));
        Assert.True(WorkspaceController.TryGetScreenBox(viewport, bounds, 0, out var left, out var top, out var right, out var bottom));
        Assert.Equal((200d, 130d, 240d, 150d), (left, top, right, bottom));
    }

    /// <summary>
    /// Bodies there before the view (a document opened, then one added before its window) are
    /// displayed in the context at the view's first paint.
    /// </summary>
    [Fact]
    public void BodiesThereBeforeTheViewAreDisplayedAtItsFirstPaint()
    {
        var context = new InteractiveContext();
        var documents = context.DocumentController!;
        var opened = documents.NewModel();
        var loaded = Body.Create(new Rectangle { DimensionX = 10, DimensionY = 5 });
        opened.Add(loaded, true);
        documents.NewModel();
        documents.ActivatePreloadedModel(opened);
        var controller = context.WorkspaceController!;
        var manager = controller.VisualObjects;
        var added = Body.Create(new Rectangle { DimensionX = 4, DimensionY = 4 });
        opened.Add(added, true);

        controller.ActiveViewControlller!.SetWindow(new IntPtr(1), 400, 300);
        manager.UpdateInvalidatedEntities();

        foreach (var body in new[] { loaded, added })
            Assert.True(controller.AisContext!.IsDisplayed(Assert.IsType<VisualShape>(manager.Get(body)).AisObject));
    }
}
