using System.Windows;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction;

/// <summary>
/// What the workspace controller tells the pointer's listeners besides the tools: the object the
/// pointer hovers, a pointer that has become unusable (left the view, started navigating), and
/// the grid points a pointer snaps to.
/// </summary>
public partial class WorkspaceController
{
    /// <summary>
    /// The rays of a circular grid are this many per half turn.
    /// </summary>
    private const int CircleGridDivisions = 4;

    /// <summary>
    /// Raised on every pointer move with the entity under the pointer (or null) and the screen
    /// point.
    /// </summary>
    public event Action<ViewportController, InteractiveEntity?, Point>? ObjectHoverChanged;

    /// <summary>
    /// Raised when the pointer of a view can no longer be used for input: it left the view or the
    /// view is being navigated.
    /// </summary>
    public event Action<ViewportController>? PrimitivePointerUnavailable;

    /// <summary>
    /// Set by a visual whose placement changed after the frame was drawn; the viewport draws
    /// again and clears it.
    /// </summary>
    public bool NeedsRedraw { get; set; }

    /// <summary>
    /// The pointer left the view.
    /// </summary>
    public void MouseLeave(ViewportController viewportController)
    {
        IsSelecting = false;
        PrimitivePointerUnavailable?.Invoke(viewportController);
        ObjectHoverChanged?.Invoke(viewportController, null, new Point(double.NaN, double.NaN));
    }

    internal void RaisePointerUnavailable(ViewportController viewportController)
    {
        PrimitivePointerUnavailable?.Invoke(viewportController);
    }

    internal void RaiseObjectHover(ViewportController viewportController, InteractiveEntity? entity, Point screenPoint)
    {
        ObjectHoverChanged?.Invoke(viewportController, entity, screenPoint);
    }

    /// <summary>
    /// Stops the editor of the selection (until the next selection change starts one again).
    /// </summary>
    public void StopEditor()
    {
        _CurrentEditor?.Stop();
        CurrentEditor = null;
    }

    /// <summary>
    /// True when the body belongs to the workspace's document and is shown: visible itself and
    /// on a visible layer.
    /// </summary>
    public bool IsEntityVisibleInWorkspace(Body? body)
    {
        return body != null
            && Workspace.Model?.Contains(body) == true
            && body.IsVisible
            && body.Layer?.IsVisible != false;
    }

    /// <summary>
    /// The grid point of the working plane nearest to the plane point (u, v); with visualGrid the
    /// grid lines shown (every VisualGridMultiplier-th step) count. False when the grid is off or
    /// its steps can't snap the point.
    /// </summary>
    public bool TryComputeGridPoint(Pnt2d point, out Pnt2d gridPoint, bool visualGrid = false)
    {
        gridPoint = point;
        if (!Workspace.GridEnabled)
            return false;
        return WorkspaceGridMath.TrySnapPoint(point, Workspace.GridStepX, Workspace.GridStepY,
            visualGrid ? VisualGridMultiplier : 1, 0, Workspace.GridType, CircleGridDivisions,
            out gridPoint, out _);
    }
}
