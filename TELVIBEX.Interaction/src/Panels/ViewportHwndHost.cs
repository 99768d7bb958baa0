/*
 * Embeds the native window of a viewport's view in WPF and passes its mouse messages on to the
 * viewport controller. BuildWindowCore asks the controller to create the window at the host's
 * device-pixel size, and DestroyWindowCore hands it back for release. Later size changes reach the
 * controller only once a render window exists. WndProc reads client coordinates from lParam and
 * forwards mouse moves, left-button presses and wheel turns. A right-button release the workspace
 * controller does not claim opens a context menu. Nothing is handled while the workspace
 * controller is missing or disposed.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using TELVIBEX.Presentation;

namespace TELVIBEX.Interaction.Panels
{
    /// <summary>
    /// Hosts the native window of a viewport's view and hands its mouse messages through the
    /// viewport controller to the workspace controller (in device pixels, as the view measures
    /// them).
    /// </summary>
    public sealed class ViewportHwndHost : HwndHost
    {
        private const int WM_MOUSEMOVE = 0x0200;
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_LBUTTONUP = 0x0202;
        private const int WM_LBUTTONDBLCLK = 0x0203;
        private const int WM_RBUTTONUP = 0x0205;
        private const int WM_MOUSEWHEEL = 0x020A;

        /// <summary>
        /// Rewrites the point in place, turning screen coordinates into coordinates of the given
        /// window's client area.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "ScreenToClient")]
        private static extern bool ScreenToClient(IntPtr hWnd, ref NativePoint point);

        [StructLayout(LayoutKind.Sequential)]
        private struct NativePoint
        {
            public int X;
            public int Y;
        }

        private readonly ViewportController _ViewportController;
        /// <summary>
        /// Created on the first unclaimed right click and reused for every later one.
        /// </summary>
        private ViewportContextMenu _ContextMenu;

        public ViewportHwndHost(ViewportController viewportController)
        {
            _ViewportController = viewportController;
            Focusable = false;
        }

        public ViewportController ViewportController => _ViewportController;

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            var (width, height) = _PixelSize();
            var hwnd = _ViewportController.InitWindow(hwndParent.Handle, new Int32Rect(0, 0, width, height));
            return new HandleRef(this, hwnd);
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            _ViewportController.ReleaseWindow(hwnd.Handle);
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // Before BuildWindowCore has run, the controller has no window to resize, so the call
            // is skipped.
            if (!_ViewportController.HasRenderWindow)
                return;
            var (width, height) = _PixelSize();
            _ViewportController.Resize(width, height);
        }

        /// <summary>
        /// The host's size in device pixels; at least 1 x 1 before layout gave one.
        /// </summary>
        private (int, int) _PixelSize()
        {
            var dpi = DpiScaleHelper.GetEffectiveDpi(this);
            // Truncates the scaled size and clamps it to at least 1: 200.6 × 100 DIPs at 150 %
            // gives (300, 150), and a zero size gives (1, 1).
            return (Math.Max(1, (int)(RenderSize.Width * dpi.DpiScaleX)), Math.Max(1, (int)(RenderSize.Height * dpi.DpiScaleY)));
        }

        protected override IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            var workspaceController = _ViewportController.WorkspaceController;
            if (workspaceController == null || workspaceController.IsDisposed)
                return base.WndProc(hwnd, msg, wParam, lParam, ref handled);
            // The low word of lParam is x and the high word is y. Casting each to short keeps
            // negative values, as for a point left of or above the window; lParam 0x00320064 gives
            // (100, 50).
            var point = new Point((short)((long)lParam & 0xFFFF), (short)(((long)lParam >> 16) & 0xFFFF));
            var modifiers = Keyboard.Modifiers;
            switch (msg)
            {
                case WM_MOUSEMOVE:
                    _ViewportController.MouseMove(point, modifiers);
                    handled = true;
                    break;
                case WM_LBUTTONDOWN:
                    _ViewportController.MouseDown(point, modifiers);
                    handled = true;
                    break;
                case WM_LBUTTONDBLCLK:
                    // A double click goes through the same MouseDown path, with 2 as the extra
                    // argument.
                    _ViewportController.MouseDown(point, modifiers, 2);
                    handled = true;
                    break;
                case WM_LBUTTONUP:
                    _ViewportController.MouseUp(point, modifiers);
                    handled = true;
                    break;
                case WM_RBUTTONUP:
                    // A right click the tool and the editor leave opens the context menu.
                    handled = workspaceController.ViewportRightClick(_ViewportController);
                    if (!handled)
                    {
                        _ContextMenu ??= new ViewportContextMenu();
                        // Uses the client point of the click, so the body under the cursor is
                        // passed to the menu.
                        _ContextMenu.PrepareForOpen(workspaceController, workspaceController.GetBodyAt(_ViewportController, point));
                        _ContextMenu.PlacementTarget = this;
                        _ContextMenu.Placement = PlacementMode.MousePoint;
                        _ContextMenu.IsOpen = true;
                        handled = true;
                    }
                    break;
                case WM_MOUSEWHEEL:
                    // The wheel message carries screen coordinates.
                    var screen = new NativePoint { X = (int)point.X, Y = (int)point.Y };
                    ScreenToClient(hwnd, ref screen);
                    // The signed high word of wParam; only its sign is used, so a turn of any size
                    // gives a factor of 1.1 when positive and 1/1.1 otherwise.
                    int delta = (short)(((long)wParam >> 16) & 0xFFFF);
                    _ViewportController.Zoom(new Point(screen.X, screen.Y), delta > 0 ? 1.1 : 1 / 1.1);
                    // The zoom does not redraw by itself here, so the workspace is invalidated to
                    // show the new view.
                    workspaceController.Invalidate();
                    handled = true;
                    break;
            }
            return base.WndProc(hwnd, msg, wParam, lParam, ref handled);
        }
    }
}
