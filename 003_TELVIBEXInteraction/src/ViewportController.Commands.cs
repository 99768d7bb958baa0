using System.Windows;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction;

/// <summary>
/// The view changes the workspace commands make: the views before the last zoom or fit, to go
/// back to; looking from the other side; looking straight at the working plane.
/// </summary>
public partial class ViewportController
{
    private const int MaxPreviousViews = 20;
    private readonly List<(Pnt Eye, Pnt Target, double Twist, double Scale)> _PreviousViews = new();

    /// <summary>
    /// The screen point where the pointer was last over the view.
    /// </summary>
    public Point LastPointerPosition => _LastPointer;

    public bool HasPreviousView => _PreviousViews.Count > 0;

    /// <summary>
    /// Keeps the camera as it is now, so that RestorePreviousView can go back to it.
    /// </summary>
    public void SaveViewForPrevious()
    {
        _PreviousViews.Add((Viewport.EyePoint, Viewport.TargetPoint, Viewport.Twist, Viewport.Scale));
        if (_PreviousViews.Count > MaxPreviousViews)
            _PreviousViews.RemoveAt(0);
    }

    /// <summary>
    /// Puts back the camera last kept; false when none was.
    /// </summary>
    public bool RestorePreviousView()
    {
        if (_PreviousViews.Count == 0)
            return false;
        var (eye, target, twist, scale) = _PreviousViews[^1];
        _PreviousViews.RemoveAt(_PreviousViews.Count - 1);
        Viewport.TargetPoint = target;
        Viewport.EyePoint = eye;
        Viewport.Twist = twist;
        Viewport.Scale = scale;
        WorkspaceController.Invalidate();
        return true;
    }

    /// <summary>
    /// Moves the eye to the other side of the target, at the same distance.
    /// </summary>
    public void FlipView()
    {
        var target = Viewport.TargetPoint;
        Viewport.EyePoint = target.Translated(new Vec(Viewport.EyePoint, target));
        WorkspaceController.Invalidate();
    }

    /// <summary>
    /// Looks along the normal of the working plane at the point of it under the target.
    /// </summary>
    public void LookAtWorkingPlane()
    {
        _LookAtWorkingPlane();
        WorkspaceController.Invalidate();
    }
}
