using System;
using TELVIBEX.Interaction;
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
}
