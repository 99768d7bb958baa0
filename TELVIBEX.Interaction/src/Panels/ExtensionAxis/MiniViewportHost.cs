/*
 * Hosts a native child window inside WPF for a small 3D viewport and drives it from raw Win32
 * mouse messages rather than WPF input events. BuildWindowCore gets a controller, either the one
 * passed in or one made lazily from the delegate, and asks it to create the render window at the
 * control's size in physical pixels. WndProc turns button presses into drags with a fixed mode per
 * button (left rotates, middle pans, right zooms), forwards moves and wheel zoom, and holds the
 * cursor at an arrow. Drag state lives in three fields that BeginDrag sets and EndDrag clears.
 * Dispose sets a flag that turns every deferred dispatcher callback into a no-op.
 */
using System;
using System.Runtime.InteropServices;

using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction.Panels.ExtensionAxis
{
    /// <summary>
    /// 延伸坐标系小窗口视图宿主。
    /// 通过 Win32 子窗口承载 OCC，并用 Windows 消息转发鼠标交互。
    /// </summary>
    internal sealed class MiniViewportHost : HwndHost
    {
        /// <summary>
        /// Set by the first constructor, or by BuildWindowCore through _createController, so it is
        /// null until the window is built when the delegate constructor is used.
        /// </summary>
        private TELVIBEX.Interaction.ViewportController _vc;
        private readonly Func<TELVIBEX.Interaction.ViewportController> _createController;
        private bool _isDragging;
        private bool _isDisposed;
        /// <summary>
        /// 0 when no drag is active; otherwise 1, 2 or 3 for left, middle or right, matched against
        /// the MK_ flags in IsDragButtonStillDown.
        /// </summary>
        private int _dragButton;
        private TELVIBEX.Interaction.ViewportController.MouseMoveMode _dragMode;

        [DllImport("user32.dll", EntryPoint = "SetCapture")]
        private static extern IntPtr SetCapture(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll", EntryPoint = "SetCursor")]
        private static extern IntPtr SetCursor(IntPtr hCursor);

        [DllImport("user32.dll", EntryPoint = "LoadCursor", CharSet = CharSet.Auto)]
        private static extern IntPtr LoadCursor(IntPtr hInstance, IntPtr lpCursorName);

        private const int WM_SETCURSOR = 0x0020;

        private const int IDC_ARROW = 32512;
        private const int HTCLIENT = 1;
        /// <summary>
        /// Button-state bits that WM_MOUSEMOVE carries in wParam.
        /// </summary>
        private const int MK_LBUTTON = 0x0001;
        private const int MK_RBUTTON = 0x0002;
        private const int MK_MBUTTON = 0x0010;

        /// <summary>
        /// 构造视图宿主。
        /// </summary>
        /// <param name="vc">已创建的 ViewportController。</param>
        public MiniViewportHost(TELVIBEX.Interaction.ViewportController vc)
        {
            _vc = vc;
            Cursor = Cursors.Arrow;
            Focusable = false;
        }

        /// <summary>
        /// 兼容旧构造，直接传入控制器创建委托（延迟创建）。
        /// </summary>
        /// <param name="createController">控制器创建委托。</param>
        public MiniViewportHost(Func<TELVIBEX.Interaction.ViewportController> createController)
        {
            _createController = createController;
            Cursor = Cursors.Arrow;
            Focusable = false;
        }

        /// <summary>
        /// 视图已就绪事件；在窗口创建完成后触发。
        /// </summary>
        public event Action ViewReady;

        /// <summary>
        /// 创建 OCC 渲染子窗口。
        /// </summary>
        /// <param name="hwndParent">WPF 为 HwndHost 分配的父窗口句柄。</param>
        /// <returns>承载视口的子窗口句柄。</returns>
        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            if (_vc == null)
            {
                // Lazy creation happens here, so the delegate runs at most once per host and only
                // when WPF first builds the window.
                _vc = _createController();
            }

            // 获取 DPI 缩放并计算实际像素尺寸
            var dpi = DpiScaleHelper.GetEffectiveDpi(this);
            // Converts the DIP layout size to device pixels, for example 200 × 150 DIP at 150%
            // scaling gives 300 × 225; Math.Max keeps the size at least 1 × 1 when layout has not
            // yet run.
            int width = Math.Max(1, (int)(this.RenderSize.Width * dpi.DpiScaleX));
            int height = Math.Max(1, (int)(this.RenderSize.Height * dpi.DpiScaleY));

            var hwnd = _vc.InitWindow(hwndParent.Handle, new Int32Rect(0, 0, width, height));

            // 延迟触发 ViewReady，等 WPF 布局完成后再触发
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                // The callback runs after layout at Loaded priority, by which time the host may
                // have been disposed or the controller may have failed to create its render
                // window, so both are checked before raising the event.
                if (!_isDisposed && _vc.HasRenderWindow)
                {
                    ViewReady?.Invoke();
                }
            }));

            return new HandleRef(this, hwnd);
        }

        /// <summary>
        /// 销毁句柄并释放视口上下文。
        /// </summary>
        /// <param name="hwnd">当前 HwndHost 拥有的视口窗口句柄。</param>
        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            // Hands the native window back to the controller that created it in BuildWindowCore.
            _vc.ReleaseWindow(hwnd.Handle);
        }

        /// <summary>
        /// 释放资源时终止拖拽，并清除事件引用。
        /// </summary>

        /// <param name="disposing">是否释放托管资源。</param>
        protected override void Dispose(bool disposing)
        {
            if (_isDisposed) { return; }
            // Setting the flag first turns any queued ViewReady or resize callback into a no-op,
            // and the early return above makes repeated Dispose calls harmless.
            _isDisposed = true;
            ViewReady = null;
            // Ends an active drag so mouse capture is released before the native window is
            // destroyed.
            try { EndDrag(); } catch { }
            base.Dispose(disposing);
        }

        /// <summary>
        /// 窗口大小变化，延迟调整底层窗口并刷新视口。
        /// </summary>
        /// <param name="sizeInfo">大小变化信息。</param>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            if (_isDisposed) { return; }

            // Deferred to the dispatcher so the child window is moved and the view resized after
            // WPF finishes the current layout pass; the disposed and render-window checks are
            // repeated inside because they may change before the callback runs.
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (_isDisposed) { return; }
                if (!_vc.HasRenderWindow) { return; }
                try
                {
                    // Moves the child window to the host's new bounds first, so Resize then reads
                    // the new size.
                    UpdateWindowPos();
                    _vc.Resize();
                    _vc.WorkspaceController?.Invalidate(false, false);
                }
                catch
                {
                }
            }));
        }

        /// <summary>
        /// Win32 消息转发。
        /// </summary>
        /// <param name="hwnd">消息目标窗口句柄。</param>
        /// <param name="msg">Win32 消息号。</param>
        /// <param name="wParam">Win32 附加参数。</param>
        /// <param name="lParam">Win32 附加参数。</param>
        /// <param name="handled">是否已处理该消息。</param>
        protected override IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (_isDisposed)
            {
                return base.WndProc(hwnd, msg, wParam, lParam, ref handled);
            }

            switch (msg)
            {
                case 0x0018: // WM_SHOWWINDOW
                    // The view may not exist yet when the window is first shown, so resizing is
                    // skipped until it does; the message still goes on to base.
                    if (_vc?.V3dView != null)
                    {
                        _vc.Resize();
                        _vc.WorkspaceController?.Invalidate(false, false);
                    }
                    break;

                case 0x0084: // WM_NCHITTEST
                    // Reports the whole window as client area, so mouse input always arrives as
                    // the client-area messages handled below.
                    handled = true;
                    return (IntPtr)HTCLIENT;

                case WM_SETCURSOR:
                    // OCC 拖拽过程中可能替换光标，这里在 WndProc 层强制回箭头光标。
                    SetArrowCursor();
                    handled = true;
                    // Returning nonzero for WM_SETCURSOR marks the cursor as set, so default
                    // handling does not replace it.
                    return (IntPtr)1;

                case 0x0201: // WM_LBUTTONDOWN
                    // Each button press starts a drag with its own fixed mode: 1/Rotating for left
                    // here, 2/Panning for middle, 3/Zooming for right.
                    BeginDrag(hwnd, lParam, 1, TELVIBEX.Interaction.ViewportController.MouseMoveMode.Rotating);
                    handled = true;
                    return IntPtr.Zero;

                case 0x0207: // WM_MBUTTONDOWN
                    BeginDrag(hwnd, lParam, 2, TELVIBEX.Interaction.ViewportController.MouseMoveMode.Panning);
                    handled = true;
                    return IntPtr.Zero;

                case 0x0204: // WM_RBUTTONDOWN
                    BeginDrag(hwnd, lParam, 3, TELVIBEX.Interaction.ViewportController.MouseMoveMode.Zooming);
                    handled = true;
                    return IntPtr.Zero;

                case 0x0202: // WM_LBUTTONUP
                case 0x0205: // WM_RBUTTONUP
                case 0x0208: // WM_MBUTTONUP
                    // Any button release ends the drag, whichever button started it.
                    EndDrag();
                    handled = true;
                    return IntPtr.Zero;

                case 0x0200: // WM_MOUSEMOVE
                    // The arrow is reset on every move as well as in WM_SETCURSOR, because the
                    // viewer may change the cursor while dragging.
                    SetArrowCursor();
                    HandleMouseMove(wParam, lParam);
                    handled = true;
                    return IntPtr.Zero;

                case 0x020A: // WM_MOUSEWHEEL
                    HandleMouseWheel(wParam, lParam);
                    handled = true;
                    return IntPtr.Zero;

                case 0x000F: // WM_PAINT
                    // Requests a redraw, then falls through to base so default paint handling
                    // still runs.
                    _vc?.WorkspaceController?.Invalidate(false, false);
                    break;
            }

            return base.WndProc(hwnd, msg, wParam, lParam, ref handled);
        }

        /// <summary>
        /// 强制把 OCC 窗口光标恢复成箭头。
        /// </summary>
        private static void SetArrowCursor()
        {
            // Loads the shared system arrow cursor; a zero handle means the load failed, and the
            // cursor is then left unchanged.
            var cursor = LoadCursor(IntPtr.Zero, new IntPtr(IDC_ARROW));
            if (cursor != IntPtr.Zero)
            {
                _ = SetCursor(cursor);
            }
        }

        /// <summary>
        /// 开始 OCC 交互拖拽，并把当前按钮与鼠标模式传给 ViewportController。
        /// </summary>
        /// <param name="hwnd">当前拖拽窗口句柄。</param>
        /// <param name="lParam">Win32 鼠标坐标。</param>
        /// <param name="button">拖拽按钮编号（1 左键，2 中键，3 右键）。</param>
        /// <param name="mode">Viewer 交互模式。</param>
        private void BeginDrag(IntPtr hwnd, IntPtr lParam, int button, TELVIBEX.Interaction.ViewportController.MouseMoveMode mode)
        {
            // No controller means there is no window, so no drag state or capture is set up.
            if (_vc == null)
            {
                return;
            }

            _isDragging = true;
            _dragButton = button;
            _dragMode = mode;
            // Capture keeps move and button-up messages coming to this window when the pointer
            // leaves it during a drag.
            _ = SetCapture(hwnd);
            var point = GetClientPoint(lParam);
            // The press point goes first as a plain move and then with the drag mode; later moves
            // in HandleMouseMove keep sending that mode until the drag ends.
            _vc.MouseMove(point, Keyboard.Modifiers, TELVIBEX.Interaction.ViewportController.MouseMoveMode.None);
            _vc.MouseMove(point, Keyboard.Modifiers, _dragMode);
        }

        /// <summary>
        /// 结束 OCC 交互拖拽。
        /// </summary>
        private void EndDrag()
        {
            // The guard makes repeated calls harmless: from a button-up, from HandleMouseMove and
            // from Dispose.
            if (!_isDragging)
            {
                return;
            }

            _isDragging = false;
            _dragButton = 0;
            _dragMode = TELVIBEX.Interaction.ViewportController.MouseMoveMode.None;
            try
            {
                // Sends a move with only the modifier keys and no drag mode, ending the
                // interaction inside the controller before capture is released.
                _vc?.MouseMove(Keyboard.Modifiers);
            }
            catch
            {
            }

            try
            {
                _ = ReleaseCapture();
            }
            catch
            {
            }
        }

        /// <summary>
        /// 转发鼠标移动；拖拽时保留按下按钮对应的 OCC 交互模式。
        /// </summary>
        /// <param name="wParam">Win32 按钮状态。</param>
        /// <param name="lParam">Win32 鼠标坐标。</param>
        private void HandleMouseMove(IntPtr wParam, IntPtr lParam)
        {
            if (_vc == null)
            {
                return;
            }

            var point = GetClientPoint(lParam);
            // The button can be released without a button-up reaching this window; then the MK_
            // flags in wParam show it is no longer down, and the drag is ended here.
            if (_isDragging && IsDragButtonStillDown(wParam))
            {
                _vc.MouseMove(point, Keyboard.Modifiers, _dragMode);
            }
            else
            {
                if (_isDragging)
                {
                    EndDrag();
                }

                _vc.MouseMove(point, Keyboard.Modifiers, TELVIBEX.Interaction.ViewportController.MouseMoveMode.None);
            }
        }

        /// <summary>
        /// 转发滚轮事件到 OCC 缩放。
        /// </summary>
        /// <param name="wParam">Win32 滚轮状态。</param>
        /// <param name="lParam">Win32 鼠标坐标。</param>
        private void HandleMouseWheel(IntPtr wParam, IntPtr lParam)
        {
            if (_vc == null)
            {
                return;
            }

            // The wheel delta is the signed high word of wParam, for example 0xFF880000 gives
            // -120; a zero delta does nothing.
            short delta = (short)((long)wParam >> 16 & 0xFFFF);
            if (delta == 0)
            {
                return;
            }

            // Wheel messages carry screen coordinates in lParam, unlike the other mouse messages,
            // so they need the screen conversion.
            var point = GetClientPointFromScreen(lParam);
            double rate = delta;
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                // Control gives a finer step: a delta of 120 zooms by 120 / 200 = 0.6, or by 12 /
                // 200 = 0.06 with Control held.
                rate /= 10;
            }

            _vc.Zoom(point, rate / 200.0);
            // A plain move at the zoom point follows the zoom, so the controller's current mouse
            // position stays at the wheel location.
            _vc.MouseMove(point, Keyboard.Modifiers, TELVIBEX.Interaction.ViewportController.MouseMoveMode.None);
        }

        /// <summary>
        /// 判断拖拽按钮是否仍处于按下状态。
        /// </summary>
        /// <param name="wParam">Win32 按钮状态。</param>
        /// <returns>当前拖拽按钮是否仍按下。</returns>
        private bool IsDragButtonStillDown(IntPtr wParam)
        {
            int flags = (int)wParam;
            // Any other _dragButton value, including 0 when no drag is active, counts as not
            // pressed.
            return _dragButton switch
            {
                1 => (flags & MK_LBUTTON) != 0,
                2 => (flags & MK_MBUTTON) != 0,
                3 => (flags & MK_RBUTTON) != 0,
                _ => false
            };
        }

        /// <summary>
        /// 从 Win32 lParam 中提取客户区坐标。
        /// </summary>
        /// <param name="lParam">Win32 鼠标坐标。</param>
        /// <returns>客户区坐标。</returns>
        private Point GetClientPoint(IntPtr lParam)
        {
            int raw = (int)lParam;
            // Each coordinate is cast to short so negative values keep their sign: a raw value of
            // 0xFFF60005 gives x = 5 and y = -10, as happens for points left or above the window
            // during capture.
            short x = (short)(raw & 0xFFFF);
            short y = (short)(raw >> 16 & 0xFFFF);
            return new Point(x, y);
        }

        /// <summary>
        /// 从屏幕坐标转换到 HwndHost 客户区坐标，并补偿 DPI。
        /// </summary>
        /// <param name="lParam">Win32 屏幕坐标。</param>
        /// <returns>OCC 内部坐标。</returns>
        private Point GetClientPointFromScreen(IntPtr lParam)
        {
            int raw = (int)lParam;
            short screenX = (short)(raw & 0xFFFF);
            short screenY = (short)(raw >> 16 & 0xFFFF);
            try
            {
                // A host that is not connected to a presentation source cannot map screen points,
                // so the raw screen coordinates are returned.
                if (PresentationSource.FromVisual(this)?.CompositionTarget == null)
                {
                    return new Point(screenX, screenY);
                }

                var point = PointFromScreen(new Point(screenX, screenY));
                var dpi = DpiScaleHelper.GetEffectiveDpi(this);
                // PointFromScreen gives DIPs; multiplying by the DPI scale turns them into the
                // device pixels that the window was sized in by BuildWindowCore.
                return new Point(point.X * dpi.DpiScaleX, point.Y * dpi.DpiScaleY);
            }
            catch
            {
                return new Point(screenX, screenY);
            }
        }
    }
}
