using System.Windows;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction;

/// <summary>
/// The view changes the workspace and viewport commands make: the views before the last zoom or
/// fit, to go back to; looking from the other side; looking straight at the working plane; the
/// switch between the 2D and the 3D mode as one camera transition; and the hand-over of the
/// camera between the document's viewport and the kernel's view.
/// </summary>
public partial class ViewportController
{
    private const int MaxPreviousViews = 20;
    private readonly List<(Pnt Eye, Pnt Target, double Twist, double Scale)> _PreviousViews = new();
    private bool _IsPreparingUserModeCameraTransition;

    /// <summary>
    /// True while a mode switch runs as a camera transition: its steps leave the redraw and the
    /// camera update to the end of the transition.
    /// </summary>
    public bool IsPreparingUserModeCameraTransition => _IsPreparingUserModeCameraTransition;

    /// <summary>
    /// Runs a switch between the 2D and the 3D mode as one transition, then brings the camera, the
    /// editor and the display up to date once. No in-between frames are drawn, animated or not: the
    /// camera takes its end state at once. A transition started inside another runs as part of it.
    /// </summary>
    public void RunUserModeCameraTransition(Action change, bool animate)
    {
        ArgumentNullException.ThrowIfNull(change);
        if (_IsPreparingUserModeCameraTransition)
        {
            change();
            return;
        }
        _IsPreparingUserModeCameraTransition = true;
        try
        {
            change();
        }
        finally
        {
            _IsPreparingUserModeCameraTransition = false;
        }
        if (LockedToPlane)
            FitAfterModeSwitch();
        SyncViewportFromV3d();
        WorkspaceController.UpdateEditor();
        WorkspaceController.Invalidate();
    }

    /// <summary>
    /// After the switch into the 2D mode the view shows everything.
    /// </summary>
    public void FitAfterModeSwitch() => ZoomFitAll();

    /// <summary>
    /// Given to the plane-mode change when leaving the 2D mode: the view is no longer held to the
    /// plane, so a predefined view can turn it.
    /// </summary>
    public void UnlockPlaneForPredefinedView() => LockedToPlane = false;

    /// <summary>
    /// Gives the kernel's view the camera of the document's viewport (target, eye, twist, scale).
    /// </summary>
    public void EnsureViewportParametersApplied()
    {
        var view = V3dView;
        if (view == null || view.IsDisposed())
            return;
        var target = Viewport.TargetPoint;
        var eye = Viewport.EyePoint;
        view.SetAt(target.X, target.Y, target.Z);
        view.SetEye(eye.X, eye.Y, eye.Z);
        view.SetTwist(Viewport.Twist);
        if (Viewport.Scale > 0)
            view.SetScale(Viewport.Scale);
    }

    /// <summary>
    /// Takes the camera of the kernel's view into the document's viewport, after commands that
    /// turned the view itself. A view that gives no usable camera leaves the viewport as it is.
    /// </summary>
    public void SyncViewportFromV3d()
    {
        var view = V3dView;
        if (view == null || view.IsDisposed())
            return;
        double ex = 0, ey = 0, ez = 0, ax = 0, ay = 0, az = 0;
        view.Eye(ref ex, ref ey, ref ez);
        view.At(ref ax, ref ay, ref az);
        var eye = new Pnt(ex, ey, ez);
        var target = new Pnt(ax, ay, az);
        double scale = view.Scale();
        if (!eye.Finite() || !target.Finite() || eye.Distance(target) < 1e-9 || !(scale > 0) || !double.IsFinite(scale))
            return;
        Viewport.TargetPoint = target;
        Viewport.EyePoint = eye;
        Viewport.Twist = view.Twist();
        Viewport.Scale = scale;
    }

    /// <summary>
    /// The screen point where the pointer was last over the view.
    /// </summary>
    public Point LastPointerPosition => new(_LastPointer.X, _LastPointer.Y);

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
