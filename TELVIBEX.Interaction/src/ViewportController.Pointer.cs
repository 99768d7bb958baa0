using System.Windows;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction;

/// <summary>
/// The pointer frame of a view (refreshes requested while a pointer event runs wait for its end),
/// the release position of the last button, the view cube's place on screen, and keeping a moved
/// model in view.
/// </summary>
public partial class ViewportController
{
    private const double ViewCubeSize = 100;
    private const double ViewCubeMargin = 10;
    private int _PointerFrameDepth;
    private (double X, double Y)? _ReleasePosition;
    private bool _SuppressViewCube;
    private bool _SuppressTrihedron;

    /// <summary>
    /// Raised when a pointer event of this view has been handled; refreshes deferred during it
    /// run now.
    /// </summary>
    public event Action<ViewportController>? PrimitivePointerRefreshCompleted;

    /// <summary>
    /// True while a pointer event of this view is handled.
    /// </summary>
    public bool IsPrimitivePointerRefreshDeferred => _PointerFrameDepth > 0;

    /// <summary>
    /// Where the last button was released, while its release is handled; null otherwise.
    /// </summary>
    public Point? PointerReleasePosition => _ReleasePosition is { } p ? new Point(p.X, p.Y) : null;

    public bool IsRenderingSuspended => WorkspaceController.IsRenderingSuspended;

    public bool SuppressViewCube
    {
        get => _SuppressViewCube;
        set
        {
            if (_SuppressViewCube == value)
                return;
            _SuppressViewCube = value;
            _Raise();
            WorkspaceController.Invalidate();
        }
    }

    public bool SuppressTrihedron
    {
        get => _SuppressTrihedron;
        set
        {
            if (_SuppressTrihedron == value)
                return;
            _SuppressTrihedron = value;
            _Raise();
            WorkspaceController.Invalidate();
        }
    }

    /// <summary>
    /// The screen rectangle of the view cube in the top right corner; empty when none is shown.
    /// </summary>
    public Rect ViewCubeScreenBounds
    {
        get
        {
            if (_SuppressViewCube || !HasRenderWindow)
                return Rect.Empty;
            double size = ViewCubeSize * DpiScale, margin = ViewCubeMargin * DpiScale;
            return new Rect(Math.Max(0, ScreenSize.Item1 - size - margin), margin, size, size);
        }
    }

    /// <summary>
    /// Runs a pointer event of this view as one frame.
    /// </summary>
    private void _RunPointerFrame(Action handle)
    {
        _PointerFrameDepth++;
        try
        {
            handle();
        }
        finally
        {
            _PointerFrameDepth--;
        }
        if (_PointerFrameDepth == 0)
            PrimitivePointerRefreshCompleted?.Invoke(this);
    }

    /// <summary>
    /// Pans the view so that a body that was moved out of it is centred again.
    /// </summary>
    public void KeepReliefModelInViewAfterMove(Body body)
    {
        using var brep = body?.GetTransformedBRep();
        using var box = brep?.BoundingBox();
        if (box == null || box.IsVoid())
            return;
        double xmin = 0, ymin = 0, zmin = 0, xmax = 0, ymax = 0, zmax = 0;
        box.Get(ref xmin, ref ymin, ref zmin, ref xmax, ref ymax, ref zmax);
        var center = new Pnt((xmin + xmax) / 2, (ymin + ymax) / 2, (zmin + zmax) / 2);
        if (PointToScreen(center, out int x, out int y)
            && x >= 0 && y >= 0 && x < ScreenSize.Item1 && y < ScreenSize.Item2)
            return;
        _Shift(new Vec(Viewport.TargetPoint, center).Subtracted(GetViewDirection().ToVec(new Vec(Viewport.TargetPoint, center).Dot(GetViewDirection().ToVec()))));
        WorkspaceController.Invalidate();
    }
}
