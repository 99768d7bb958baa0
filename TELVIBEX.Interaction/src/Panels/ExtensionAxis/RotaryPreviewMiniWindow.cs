/*
 * Builds a floating, non-activating tool window whose private scene has its grid and workspace
 * decorations turned off and its view cube and trihedron hidden. The window is owned by the main
 * window, and the owner's move, resize and state events re-anchor it near the owner's bottom-right
 * corner within the monitor's work area. FitView applies an isometric zoom-to-fit when the host
 * reports ready and after content renders, and FitViewAfterContentChanged repeats the fit after
 * layout and idle. Positioning converts physical monitor and window rectangles to
 * device-independent units through the owner's presentation source. Closing detaches the owner
 * events and disposes the host, the controller and the workspace.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    /// <summary>
    /// 假滚实体「放大预览」小窗口。
    /// 它使用独立的模型与工作空间，并嵌入 <see cref="MiniViewportHost"/> 显示。
    /// </summary>
    internal sealed class RotaryPreviewMiniWindow : Window
    {
        private Model _model;
        private Workspace _workspace;
        private WorkspaceController _controller;
        private MiniViewportHost _host;
        private Window _owner;
        /// <summary>
        /// Set after the first successful FitView so that FitViewOnce skips later fits.
        /// </summary>
        private bool _fitted;

        #region Win32 P/Invoke

        /// <summary>
        /// The Win32 extended-style index and flags are applied in OnSourceInitialized, and the
        /// nearest-monitor option lets a monitor be found even when the owner lies off every
        /// screen.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const uint MONITOR_DEFAULTTONEAREST = 2u;

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MONITORINFO
        {
            /// <summary>
            /// Must hold the struct size before GetMonitorInfo is called, as
            /// GetOwnerMonitorWorkAreaDip does.
            /// </summary>
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        #endregion

        public RotaryPreviewMiniWindow()
        {
            _model = new Model();
            // Falls back to a new workspace when the model starts with none.
            _workspace = _model.Workspaces.FirstOrDefault() ?? new Workspace(_model);

            _workspace.GridEnabled = false;
            _workspace.ShowCenterCross = false;
            _workspace.ShowCenterMark = false;
            _workspace.ShowWorkspace = false;

            _controller = new WorkspaceController(_workspace)
            {
                ActiveViewport = _workspace.Viewports.FirstOrDefault()
            };

            // Hides the viewer's privileged plane, and any failure here is ignored.
            try { _controller.V3dViewer?.DisplayPrivilegedPlane(false); } catch { }

            ViewportController vc = _controller.ActiveViewControlller;
            vc.SuppressViewCube = true;
            vc.SuppressTrihedron = true;
            _host = new MiniViewportHost(vc);
            // Fits as soon as the host reports its view ready; ContentRendered fits again later.
            _host.ViewReady += FitView;

            Content = _host;
            Title = Tr.T("RotAxis_PreviewWindowTitle");
            Width = 360;
            Height = 300;
            MinWidth = 200;
            MinHeight = 160;
            WindowStyle = WindowStyle.ToolWindow;   // tool window 样式
            ShowInTaskbar = false;
            // Together with the no-activate style added in OnSourceInitialized, this keeps focus
            // on the main window when the preview appears or is clicked.
            ShowActivated = false;
            WindowStartupLocation = WindowStartupLocation.Manual;

            _owner = Application.Current?.MainWindow;
            // The owner is set only when a main window exists and is not this window; its events
            // keep the anchoring current.
            if (_owner != null && !ReferenceEquals(_owner, this))
            {
                Owner = _owner;
                _owner.LocationChanged += _Owner_Moved;
                _owner.SizeChanged += _Owner_Moved;
                _owner.StateChanged += _Owner_Moved;
            }

            // Anchors on load and, through OnSourceInitialized, again once the window handle
            // exists.
            Loaded += (_, _2) => AnchorBottomRight();
            ContentRendered += (_, _2) => FitView();
            Closed += _OnClosed;
        }

        public WorkspaceController Controller => _controller;

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            try
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                // Adds the two extended styles to the existing ones instead of replacing them;
                // failures are ignored and the window keeps its WPF styles.
                long exStyle = GetWindowLongPtr(hwnd, GWL_EXSTYLE).ToInt64();
                exStyle |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW;
                SetWindowLongPtr(hwnd, GWL_EXSTYLE, new IntPtr(exStyle));
            }
            catch
            {
                // 非 Win32 上下文不影响功能
            }

            AnchorBottomRight();
        }

        /// <summary>
        /// 以等轴测视图让内容充满窗口可见区域。
        /// </summary>
        public void FitView()
        {
            // Every failure is swallowed and leaves _fitted false, so FitViewOnce will try again.
            try
            {
                ViewportController vc = _controller?.ActiveViewControlller;
                if (vc?.V3dView == null)
                    return;

                vc.LockedToPlane = false;

                vc.SetPredefinedView(ViewportController.PredefinedViews.Isometric, false);

                vc.ZoomFitAll();
                _controller.Invalidate(false, false);
                _fitted = true;
            }
            catch
            {
            }
        }

        public void FitViewOnce()
        {
            if (!_fitted)
                FitView();
        }

        /// <summary>
        /// 同时执行同步和 WPF layout 后的异步二次 fit。
        /// </summary>
        public void FitViewAfterContentChanged()
        {
            // Fits now, then queues two more fits at Loaded and ContextIdle priority so the view
            // is refitted after WPF lays out the changed content.
            FitView();
            try
            {
                Dispatcher.BeginInvoke(new Action(FitView),
                    System.Windows.Threading.DispatcherPriority.Loaded);
                Dispatcher.BeginInvoke(new Action(FitView),
                    System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
            catch (Exception)
            {

            }
            
        }

        #region Positioning

        private void _Owner_Moved(object sender, EventArgs e) => AnchorBottomRight();

        /// <summary>工作区右下角 16px 内边距。</summary>
        private void AnchorBottomRight()
        {
            // Nothing moves without an owner or while the owner is minimized, and an empty work
            // area aborts as well.
            if (_owner == null)
                return;

            try
            {
                if (_owner.WindowState == WindowState.Minimized)
                    return;

                Rect workArea = GetOwnerMonitorWorkAreaDip();
                if (workArea.Width <= 0 || workArea.Height <= 0)
                    return;

                // Shrinks the window first so the clamp has room; the size is then read back,
                // preferring the actual size once layout has run.
                FitWindowSizeToWorkArea(workArea, 16);

                Rect ownerBounds = GetOwnerBoundsDip();
                double currentWidth = GetCurrentWindowWidth();
                double currentHeight = GetCurrentWindowHeight();

                // Example: with the owner's right edge at 1920 and a window 360 wide, x = 1920 -
                // 360 - 16 = 1544, which is then clamped to stay 16 inside the work area.
                double x = ownerBounds.Right - currentWidth - 16;
                double y = ownerBounds.Bottom - currentHeight - 16;

                Left = ClampToRange(x, workArea.Left + 16, workArea.Right - currentWidth - 16);
                Top = ClampToRange(y, workArea.Top + 16, workArea.Bottom - currentHeight - 16);
            }
            catch
            {
                // 失败时保持当前位置，不影响功能
            }
        }

        private void FitWindowSizeToWorkArea(Rect workArea, double margin)
        {
            // The limit never drops below MinWidth or MinHeight, so on a tiny work area the window
            // can still be larger than the area.
            double maxWidth = Math.Max(MinWidth, workArea.Width - margin * 2);
            double maxHeight = Math.Max(MinHeight, workArea.Height - margin * 2);

            if (Width > maxWidth)
                Width = maxWidth;

            if (Height > maxHeight)
                Height = maxHeight;
        }

        private Rect GetOwnerBoundsDip()
        {
            IntPtr ownerHwnd = GetOwnerHwnd();
            // Prefers the native window rectangle converted from device pixels; without a handle
            // it uses the WPF Left, Top and size, taking the actual sizes once they are laid out.
            if (ownerHwnd != IntPtr.Zero && GetWindowRect(ownerHwnd, out RECT rect))
            {
                Point leftTop = PhysicalToOwnerDip(new Point(rect.Left, rect.Top));
                Point rightBottom = PhysicalToOwnerDip(new Point(rect.Right, rect.Bottom));
                return new Rect(leftTop, rightBottom);
            }

            double width = _owner.ActualWidth > 0 ? _owner.ActualWidth : _owner.Width;
            double height = _owner.ActualHeight > 0 ? _owner.ActualHeight : _owner.Height;
            return new Rect(_owner.Left, _owner.Top, width, height);
        }

        private Rect GetOwnerMonitorWorkAreaDip()
        {
            IntPtr ownerHwnd = GetOwnerHwnd();
            // Uses the monitor nearest the owner and falls back to the primary work area from
            // SystemParameters when there is no handle or no monitor info.
            IntPtr monitor = ownerHwnd != IntPtr.Zero
                ? MonitorFromWindow(ownerHwnd, MONITOR_DEFAULTTONEAREST)
                : IntPtr.Zero;

            if (monitor != IntPtr.Zero)
            {
                MONITORINFO monitorInfo = new MONITORINFO
                {
                    cbSize = Marshal.SizeOf<MONITORINFO>()
                };

                if (GetMonitorInfo(monitor, ref monitorInfo))
                    return PhysicalRectToOwnerDip(monitorInfo.rcWork);
            }

            return SystemParameters.WorkArea;
        }

        private Rect PhysicalRectToOwnerDip(RECT rect)
        {
            Point leftTop = PhysicalToOwnerDip(new Point(rect.Left, rect.Top));
            Point rightBottom = PhysicalToOwnerDip(new Point(rect.Right, rect.Bottom));
            return new Rect(leftTop, rightBottom);
        }

        private Point PhysicalToOwnerDip(Point physicalPoint)
        {
            // Converts with the owner's DPI when possible and with this window's otherwise; at
            // 150% scaling, a physical 1500 becomes 1000 DIPs.
            System.Windows.Media.Visual dpiSource = _owner ?? (System.Windows.Media.Visual)this;
            PresentationSource source = PresentationSource.FromVisual(dpiSource);
            if (source?.CompositionTarget != null)
                return source.CompositionTarget.TransformFromDevice.Transform(physicalPoint);

            // Used before a presentation source is connected; if the DPI lookup fails, the
            // physical value is returned unchanged.
            try
            {
                var dpi = TELVIBEX.Presentation.DpiScaleHelper.GetEffectiveDpi(dpiSource);
                return new Point(physicalPoint.X / dpi.DpiScaleX, physicalPoint.Y / dpi.DpiScaleY);
            }
            catch
            {
                return physicalPoint;
            }
        }

        private IntPtr GetOwnerHwnd()
        {
            if (_owner == null)
                return IntPtr.Zero;

            try
            {
                return new WindowInteropHelper(_owner).Handle;
            }
            catch
            {
                return IntPtr.Zero;
            }
        }

        private double GetCurrentWindowWidth() => ActualWidth > 0 ? ActualWidth : Width;

        private double GetCurrentWindowHeight() => ActualHeight > 0 ? ActualHeight : Height;

        /// <summary>
        /// Non-finite values and an inverted range both return min, so a window wider than the
        /// usable range is pinned to the left or top margin.
        /// </summary>
        private static double ClampToRange(double value, double min, double max)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return min;

            if (max < min)
                return min;

            if (value < min)
                return min;

            if (value > max)
                return max;

            return value;
        }

        #endregion

        #region cleaning

        /// <summary>
        /// Each dispose failure is ignored so the later disposals still run, and every field is
        /// nulled so nothing refers to the disposed objects.
        /// </summary>
        private void _OnClosed(object sender, EventArgs e)
        {
            // 分离主窗口事件，然后释放宿主、控制器和工作空间。
            if (_owner != null)
            {
                _owner.LocationChanged -= _Owner_Moved;
                _owner.SizeChanged -= _Owner_Moved;
                _owner.StateChanged -= _Owner_Moved;
                _owner = null;
            }

            try { _host?.Dispose(); } catch { }
            _host = null;

            try { _controller?.Dispose(); } catch { }
            _controller = null;

            try { _workspace?.Dispose(); } catch { }
            _workspace = null;
            _model = null;
        }
        #endregion
    }
}
