using System.Windows;
using System.Windows.Controls;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis;

/// <summary>
/// The rotary preview as a pane of the main window: an expander whose content is a small viewport
/// on a scene of its own (a private model and workspace, no grid or work area), built when the pane
/// first needs it and released on cleanup. Expanding it by hand asks the owner to refresh the
/// preview; collapsing asks it to clean up.
/// </summary>
internal sealed class RotaryPreviewPane : Expander
{
    private readonly Action _refresh;
    private readonly Action _cleanup;
    private WorkspaceController? _controller;
    private MiniViewportHost? _host;
    private Bnd_Box? _pendingFit;

    public RotaryPreviewPane(Action refresh, Action cleanup)
    {
        _refresh = refresh ?? throw new ArgumentNullException(nameof(refresh));
        _cleanup = cleanup ?? throw new ArgumentNullException(nameof(cleanup));
        Header = Tr.T("RotAxis_PreviewWindowTitle");
        // Opening from code builds the scene before the deferred check runs, so only an expansion
        // by the user asks for a refresh.
        Expanded += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
        {
            if (IsExpanded && _controller == null) RefreshSafely();
        }));
        Collapsed += (_, _) => _cleanup();
    }

    /// <summary>The scene's controller; null until <see cref="EnsureScene"/> and after <see cref="ReleaseScene"/>.</summary>
    public WorkspaceController? Controller => _controller;

    /// <summary>Builds the scene and its viewport once; later calls keep the existing one.</summary>
    public void EnsureScene()
    {
        if (_controller != null) return;
        var model = new Model();
        var workspace = model.Workspaces.FirstOrDefault() ?? new Workspace(model);
        workspace.GridEnabled = false;
        workspace.ShowCenterCross = false;
        workspace.ShowCenterMark = false;
        workspace.ShowWorkspace = false;
        _controller = new WorkspaceController(workspace)
        {
            ActiveViewport = workspace.Viewports.FirstOrDefault()
        };
        var view = _controller.ActiveViewControlller;
        view.SuppressViewCube = true;
        view.SuppressTrihedron = true;
        _host = new MiniViewportHost(view) { Height = 240 };
        // The native view exists only once WPF has built the host window; a fit asked for before
        // that is applied then.
        _host.ViewReady += () => { if (_pendingFit != null) Fit(_pendingFit); };
        Content = _host;
    }

    /// <summary>Shows the box from the isometric direction, filling the viewport.</summary>
    public void Fit(Bnd_Box? bounds)
    {
        var view = _controller?.ActiveViewControlller;
        if (view?.V3dView == null)
        {
            _pendingFit = bounds;
            return;
        }
        _pendingFit = null;
        view.LockedToPlane = false;
        view.SetPredefinedView(ViewportController.PredefinedViews.Isometric, false);
        if (bounds == null) view.ZoomFitAll();
        else view.ZoomFit(bounds);
        _controller!.Invalidate();
    }

    /// <summary>
    /// Asks the owner to refresh. A failing refresh has already cleaned the preview up, so its error
    /// ends here and the pane stays usable.
    /// </summary>
    public void RefreshSafely()
    {
        try
        {
            _refresh();
        }
        catch (Exception ex)
        {
            Messages.Exception(Tr.T("RotAxis_PreviewWindowTitle"), ex);
        }
    }

    /// <summary>Drops the viewport and its scene; the next <see cref="EnsureScene"/> builds a new one.</summary>
    public void ReleaseScene()
    {
        Content = null;
        _host?.Dispose();
        _host = null;
        _controller?.Dispose();
        _controller = null;
        _pendingFit = null;
    }
}
