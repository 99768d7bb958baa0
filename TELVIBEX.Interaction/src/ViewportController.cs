using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using TELVIBEX.Core;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction;

/// <summary>
/// Controls one viewport of a workspace: its camera (kept in the document's Viewport: eye,
/// target, twist and scale in pixels per millimetre), the conversions between screen pixels and
/// model space, the navigation the pointer drives (rotate, pan, zoom) and the hand-over of
/// pointer events to the workspace controller. The conversions work on the stored camera, so they
/// hold with or without a render window; V3dView is the kernel's view once a window exists.
/// </summary>
public partial class ViewportController : INotifyPropertyChanged
{
    public enum PredefinedViews
    {
        Top,
        Bottom,
        Left,
        Right,
        Front,
        Back,
        Axo,
        Isometric = Axo
    }

    public enum MouseMoveMode
    {
        None,
        Rotating,
        Panning,
        Zooming
    }

    private bool _LockedToPlane;
    private double _DpiScale = 1.0;
    private (int, int) _ScreenSize = (1, 1);
    private MouseMoveMode _MouseMoveMode;
    // Kept as plain coordinates, so that the class loads where the WPF types are missing.
    private (double X, double Y) _NavigationStart;
    private (double X, double Y) _LastPointer;

    public ViewportController(WorkspaceController workspaceController, Viewport viewport)
    {
        WorkspaceController = workspaceController ?? throw new ArgumentNullException(nameof(workspaceController));
        Viewport = viewport ?? throw new ArgumentNullException(nameof(viewport));
        Viewport.PropertyChanged += _Viewport_PropertyChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public WorkspaceController WorkspaceController { get; }

    public Viewport Viewport { get; }

    /// <summary>
    /// The kernel's view; null until InitWindow.
    /// </summary>
    public V3d_View? V3dView { get; private set; }

    public bool HasRenderWindow => V3dView != null && _WindowHandle != IntPtr.Zero;

    /// <summary>
    /// True once the workspace controller the view belongs to is disposed: the view is dead with it.
    /// </summary>
    public bool IsDisposed => WorkspaceController.IsDisposed;

    private IntPtr _WindowHandle;

    /// <summary>
    /// Device pixels per WPF unit of the window the view is shown in.
    /// </summary>
    public double DpiScale
    {
        get => _DpiScale;
        set
        {
            if (value <= 0 || !double.IsFinite(value) || _DpiScale == value)
                return;
            _DpiScale = value;
            _Raise();
        }
    }

    /// <summary>
    /// True while the view looks straight at the working plane and may not be rotated (2D mode).
    /// </summary>
    public bool LockedToPlane
    {
        get => _LockedToPlane;
        set
        {
            if (_LockedToPlane == value)
                return;
            _LockedToPlane = value;
            if (value)
                _LookAtWorkingPlane();
            _Raise();
            WorkspaceController.Invalidate();
        }
    }

    /// <summary>
    /// The size of the view in device pixels (width, height).
    /// </summary>
    public (int, int) ScreenSize
    {
        get => _ScreenSize;
        private set
        {
            if (_ScreenSize == value)
                return;
            _ScreenSize = value;
            _Raise();
        }
    }

    /// <summary>
    /// Model millimetres per device pixel.
    /// </summary>
    public double PixelSize => 1.0 / _Scale;

    /// <summary>
    /// The navigation the pointer drives now.
    /// </summary>
    public MouseMoveMode CurrentMouseMoveMode => _MouseMoveMode;

    /// <summary>
    /// True while the pointer rotates, pans or zooms the view.
    /// </summary>
    public bool IsPointerNavigationActive => _MouseMoveMode != MouseMoveMode.None;

    /// <summary>
    /// True when the view takes pointer input: it has a window and its workspace controller runs.
    /// </summary>
    public bool CanProcessInput => HasRenderWindow && !WorkspaceController.IsDisposed && !WorkspaceController.IsRenderingSuspended;

    private double _Scale => Viewport.Scale > 0 && double.IsFinite(Viewport.Scale) ? Viewport.Scale : 1.0;

    #region Window

    /// <summary>
    /// Attaches the view to a native child window of the parent, of the given size; returns the
    /// window handle.
    /// </summary>
    public IntPtr InitWindow(IntPtr parentHandle, Int32Rect rect)
    {
        int width = Math.Max(1, rect.Width), height = Math.Max(1, rect.Height);
        var handle = CreateWindowEx(0, "Static", null, WS_CHILD | WS_VISIBLE | WS_CLIPSIBLINGS | WS_CLIPCHILDREN | SS_NOTIFY,
            rect.X, rect.Y, width, height, parentHandle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        if (handle == IntPtr.Zero)
            throw new Win32Exception(Marshal.GetLastWin32Error());
        SetWindow(handle, width, height);
        return handle;
    }

    /// <summary>
    /// Gives the view the window and its size in device pixels; the kernel's view is made for it.
    /// </summary>
    internal void SetWindow(IntPtr handle, int width, int height)
    {
        _WindowHandle = handle;
        V3dView = WorkspaceController.CreateView();
        ScreenSize = (width, height);
        _Raise(nameof(HasRenderWindow));
        WorkspaceController.Invalidate();
    }

    /// <summary>
    /// Destroys the window InitWindow made; the view goes with it.
    /// </summary>
    public void ReleaseWindow(IntPtr handle)
    {
        if (handle != _WindowHandle)
            return;
        _WindowHandle = IntPtr.Zero;
        V3dView?.Dispose();
        V3dView = null;
        _Raise(nameof(HasRenderWindow));
        DestroyWindow(handle);
    }

    private const int WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000, WS_CLIPSIBLINGS = 0x04000000, WS_CLIPCHILDREN = 0x02000000;
    // Without it a static window lets the pointer through to its parent.
    private const int SS_NOTIFY = 0x0100;

    [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateWindowEx(int exStyle, string className, string? windowName, int style,
        int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32.dll", EntryPoint = "DestroyWindow")]
    private static extern bool DestroyWindow(IntPtr hWnd);

    /// <summary>
    /// The view drawn off screen at width x height device pixels (printing); null without a view
    /// or when the kernel gives no image.
    /// </summary>
    public System.Drawing.Bitmap? RenderToBitmap(uint width, uint height)
    {
        var view = V3dView;
        if (view == null || IsDisposed)
            return null;
        return TELVIBEX.Occt.Helper.PixMapHelper.RenderView(view, (int)Math.Min(width, int.MaxValue), (int)Math.Min(height, int.MaxValue));
    }

    /// <summary>
    /// The window changed its size: the view follows it.
    /// </summary>
    public void Resize()
    {
        _Raise(nameof(ScreenSize));
        WorkspaceController.Invalidate();
    }

    /// <summary>
    /// Sets the size of the view in device pixels.
    /// </summary>
    public void Resize(int width, int height)
    {
        ScreenSize = (Math.Max(1, width), Math.Max(1, height));
        Resize();
    }

    #endregion

    #region Camera

    private Dir _ViewDirection
    {
        get
        {
            var v = new Vec(Viewport.EyePoint, Viewport.TargetPoint);
            return v.SquareMagnitude() > 1e-18 ? new Dir(v) : new Dir(0, 0, -1);
        }
    }

    /// <summary>
    /// The screen's up direction in model space: the model's Y (or Z when looking along Y)
    /// turned by the twist about the view direction.
    /// </summary>
    private Dir _Up
    {
        get
        {
            var dir = _ViewDirection;
            var reference = Math.Abs(dir.Dot(Dir.DY)) > 0.999 ? Dir.DZ : Dir.DY;
            // Remove the part along the view direction.
            var r = reference.ToVec().Subtracted(dir.ToVec().Multiplied(reference.Dot(dir)));
            var up = new Dir(r);
            return Viewport.Twist != 0 ? up.Rotated(new Ax1(Pnt.Origin, dir), Viewport.Twist) : up;
        }
    }

    private Dir _Right => _Up.Crossed(_ViewDirection.Reversed());

    public Dir GetViewDirection() => _ViewDirection;

    /// <summary>
    /// The point in the plane through the target, normal to the view, under the screen pixel.
    /// </summary>
    private Pnt _ScreenToTargetPlane(double x, double y)
    {
        double dx = (x - _ScreenSize.Item1 / 2.0) / _Scale;
        double dy = (_ScreenSize.Item2 / 2.0 - y) / _Scale;
        return Viewport.TargetPoint.Translated(_Right.ToVec(dx)).Translated(_Up.ToVec(dy));
    }

    /// <summary>
    /// The line of sight through the screen pixel.
    /// </summary>
    public Ax1 ScreenToViewAxis(int x, int y)
    {
        return new Ax1(_ScreenToTargetPlane(x, y), _ViewDirection);
    }

    /// <summary>
    /// The point of the plane under the screen pixel; false when the line of sight runs along
    /// the plane.
    /// </summary>
    public bool ScreenToPoint(Pln plane, int x, int y, out Pnt point)
    {
        var axis = ScreenToViewAxis(x, y);
        var normal = plane.Axis.Direction;
        double denominator = axis.Direction.Dot(normal);
        if (Math.Abs(denominator) < 1e-12)
        {
            point = Pnt.Origin;
            return false;
        }
        double t = new Vec(axis.Location, plane.Location).Dot(normal.ToVec()) / denominator;
        point = axis.Location.Translated(axis.Direction.ToVec(t));
        return point.Finite();
    }

    /// <summary>
    /// The point in the plane of the target under the screen pixel.
    /// </summary>
    public bool ScreenToPoint(int x, int y, out Pnt point)
    {
        point = _ScreenToTargetPlane(x, y);
        return point.Finite();
    }

    /// <summary>
    /// The screen pixel of a model point; false when it cannot be shown (not finite).
    /// </summary>
    public bool PointToScreen(Pnt point, out int x, out int y)
    {
        var v = new Vec(Viewport.TargetPoint, point);
        double sx = v.Dot(_Right.ToVec()) * _Scale + _ScreenSize.Item1 / 2.0;
        double sy = _ScreenSize.Item2 / 2.0 - v.Dot(_Up.ToVec()) * _Scale;
        if (!double.IsFinite(sx) || !double.IsFinite(sy) || Math.Abs(sx) > int.MaxValue || Math.Abs(sy) > int.MaxValue)
        {
            x = y = 0;
            return false;
        }
        x = (int)Math.Round(sx);
        y = (int)Math.Round(sy);
        return true;
    }

    /// <summary>
    /// Looks along one of the predefined directions at the current target. With resetLockedTo2D
    /// a view locked to the plane is unlocked first.
    /// </summary>
    public void SetPredefinedView(PredefinedViews view, bool resetLockedTo2D = true)
    {
        if (resetLockedTo2D)
            LockedToPlane = false;
        (double x, double y, double z) eye = view switch
        {
            PredefinedViews.Top => (0, 0, 1),
            PredefinedViews.Bottom => (0, 0, -1),
            PredefinedViews.Left => (-1, 0, 0),
            PredefinedViews.Right => (1, 0, 0),
            PredefinedViews.Front => (0, -1, 0),
            PredefinedViews.Back => (0, 1, 0),
            _ => (1, -1, 1)
        };
        double distance = Math.Max(1.0, Viewport.EyePoint.Distance(Viewport.TargetPoint));
        var direction = new Dir(eye.x, eye.y, eye.z);
        Viewport.Twist = 0;
        Viewport.EyePoint = Viewport.TargetPoint.Translated(direction.ToVec(distance));
        WorkspaceController.Invalidate();
    }

    private void _LookAtWorkingPlane()
    {
        var plane = WorkspaceController.Workspace.WorkingPlane;
        double distance = Math.Max(1.0, Viewport.EyePoint.Distance(Viewport.TargetPoint));
        var target = new Pnt(plane.Value(plane.Parameters(Viewport.TargetPoint)).Coord);
        Viewport.TargetPoint = target;
        Viewport.EyePoint = target.Translated(plane.Axis.Direction.ToVec(distance));
    }

    /// <summary>
    /// Zooms by the factor (0.2 enlarges by a fifth) about the screen point.
    /// </summary>
    public void Zoom(Point screenPoint, double factor)
    {
        if (!double.IsFinite(factor) || factor <= -1)
            return;
        var before = _ScreenToTargetPlane(screenPoint.X, screenPoint.Y);
        Viewport.Scale = _Scale * (1 + factor);
        var after = _ScreenToTargetPlane(screenPoint.X, screenPoint.Y);
        _Shift(new Vec(after, before));
    }

    /// <summary>
    /// Zooms by the factor about the middle of the view.
    /// </summary>
    public void Zoom(double factor)
    {
        Zoom(new Point(_ScreenSize.Item1 / 2.0, _ScreenSize.Item2 / 2.0), factor);
    }

    /// <summary>
    /// Makes the view show the box, with a margin of a tenth.
    /// </summary>
    public void ZoomFit(Bnd_Box? box)
    {
        if (box == null || box.IsVoid())
            return;
        double xmin = 0, ymin = 0, zmin = 0, xmax = 0, ymax = 0, zmax = 0;
        box.Get(ref xmin, ref ymin, ref zmin, ref xmax, ref ymax, ref zmax);
        var center = new Pnt((xmin + xmax) / 2, (ymin + ymax) / 2, (zmin + zmax) / 2);
        var diagonal = new Vec(new Pnt(xmin, ymin, zmin), new Pnt(xmax, ymax, zmax));
        double width = Math.Abs(diagonal.Dot(_Right.ToVec())) + Math.Abs(diagonal.Dot(_Up.ToVec()));
        double size = Math.Max(diagonal.Magnitude(), width);
        _Shift(new Vec(Viewport.TargetPoint, center));
        if (size > 1e-9)
            Viewport.Scale = Math.Min(_ScreenSize.Item1, _ScreenSize.Item2) / (size * 1.1);
        WorkspaceController.Invalidate();
    }

    /// <summary>
    /// Makes the view show every visible entity of the workspace's document, or the working area
    /// when there is none.
    /// </summary>
    public void ZoomFitAll()
    {
        var box = WorkspaceController.GetVisibleBounds();
        if (box != null)
            ZoomFit(box);
    }

    /// <summary>
    /// Pans the view so that the point is in its middle.
    /// </summary>
    public void PanToCenter(Pnt point)
    {
        var offset = new Vec(Viewport.TargetPoint, point);
        var along = GetViewDirection().ToVec();
        _Shift(offset.Subtracted(along.Multiplied(offset.Dot(along))));
        WorkspaceController.Invalidate();
    }

    /// <summary>
    /// Pans the view by the distances (model units) along the screen's right and up directions.
    /// </summary>
    public void Pan(double dx, double dy)
    {
        _Shift(_Right.ToVec(dx).Added(_Up.ToVec(dy)));
        WorkspaceController.Invalidate();
    }

    /// <summary>
    /// Turns the view about its target by the angles in degrees: around the vertical axis, around
    /// the screen's right direction and around the view direction. A view locked to its plane
    /// doesn't turn.
    /// </summary>
    public void Rotate(double ax, double ay, double az)
    {
        if (_LockedToPlane)
            return;
        // A pointer rotation turns half a circle over 400 pixels.
        _Rotate(ax * 400 / 180, ay * 400 / 180);
        Viewport.Twist += az * Math.PI / 180;
        WorkspaceController.Invalidate();
    }

    private void _Shift(Vec offset)
    {
        Viewport.TargetPoint = Viewport.TargetPoint.Translated(offset);
        Viewport.EyePoint = Viewport.EyePoint.Translated(offset);
    }

    private void _Rotate(double dx, double dy)
    {
        if (_LockedToPlane)
            return;
        const double radiansPerPixel = Math.PI / 400;
        var target = Viewport.TargetPoint;
        var eye = Viewport.EyePoint;
        var right = _Right;
        eye = eye.Transformed(_Rotation(new Ax1(target, Dir.DZ), -dx * radiansPerPixel));
        eye = eye.Transformed(_Rotation(new Ax1(target, new Dir(right.Rotated(new Ax1(Pnt.Origin, Dir.DZ), -dx * radiansPerPixel).ToVec())), -dy * radiansPerPixel));
        Viewport.EyePoint = eye;
    }

    private static Trsf _Rotation(Ax1 axis, double angle)
    {
        var trsf = new Trsf();
        trsf.SetRotation(axis, angle);
        return trsf;
    }

    #endregion

    #region Pointer

    /// <summary>
    /// The pointer moved to the screen point. With a navigation mode the view rotates, pans or
    /// zooms by the move since the last call; with None the move goes to the workspace
    /// controller (tools, editors, hover highlight).
    /// </summary>
    public void MouseMove(Point screenPoint, ModifierKeys modifierKeys, MouseMoveMode mode = MouseMoveMode.None)
    {
        if (mode != _MouseMoveMode)
        {
            if (_MouseMoveMode == MouseMoveMode.None)
                WorkspaceController.RaisePointerUnavailable(this);
            _MouseMoveMode = mode;
            _NavigationStart = (screenPoint.X, screenPoint.Y);
            _LastPointer = (screenPoint.X, screenPoint.Y);
            _Raise(nameof(IsPointerNavigationActive));
        }
        double dx = screenPoint.X - _LastPointer.X;
        double dy = screenPoint.Y - _LastPointer.Y;
        _LastPointer = (screenPoint.X, screenPoint.Y);
        switch (mode)
        {
            case MouseMoveMode.Rotating:
                _Rotate(dx, dy);
                break;
            case MouseMoveMode.Panning:
                _Shift(_Right.ToVec(-dx / _Scale).Added(_Up.ToVec(dy / _Scale)));
                break;
            case MouseMoveMode.Zooming:
                Zoom(new Point(_NavigationStart.X, _NavigationStart.Y), -dy / 200.0);
                break;
            default:
                _RunPointerFrame(() => WorkspaceController.MouseMove(this, screenPoint, modifierKeys));
                return;
        }
        WorkspaceController.Invalidate();
    }

    public void MouseDown(Point screenPoint, ModifierKeys modifierKeys, int clicks = 1)
    {
        _LastPointer = (screenPoint.X, screenPoint.Y);
        _ReleasePosition = null;
        _RunPointerFrame(() => WorkspaceController.MouseDown(this, screenPoint, modifierKeys, clicks));
    }

    public void MouseUp(Point screenPoint, ModifierKeys modifierKeys)
    {
        _LastPointer = (screenPoint.X, screenPoint.Y);
        _ReleasePosition = (screenPoint.X, screenPoint.Y);
        try
        {
            _RunPointerFrame(() => WorkspaceController.MouseUp(this, screenPoint, modifierKeys));
        }
        finally
        {
            _ReleasePosition = null;
        }
    }

    #endregion

    private void _Viewport_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Viewport.Scale))
            _Raise(nameof(PixelSize));
    }

    protected void _Raise([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
