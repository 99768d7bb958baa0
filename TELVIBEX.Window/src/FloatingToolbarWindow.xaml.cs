/*
 * Hosts a toolbar element in a floating WPF tool window and lets the user drag it freely or drop
 * it onto dock targets of the main window. A drag starts either from the native caption,
 * intercepted in WndProc, or from a press on ContentBorder. Both paths set the shared drag fields
 * and show a ToolbarDragPreviewWindow once movement begins. They then feed cursor positions in
 * DIPs to UpdateDragPreview, which asks MainWindow.Current for panel, side and horizontal dock
 * targets. On release FinishDrag either raises RequestDock for the last target found or moves this
 * window to where the preview ended. Double-clicks raise RequestDock with no position.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace TELVIBEX.Window
{
    // The attributes below only silence analyzer rules for this class and have no effect at run
    // time.
    [SuppressMessage("Major Code Smell", "S101:Class names should comply with a naming convention", Justification = "<挂起>")]
    [SuppressMessage("Minor Code Smell", "S1481:Unused local variables should be removed", Justification = "<挂起>")]
    [SuppressMessage("Major Code Smell", "S3267:Loops should be simplified with \"LINQ\" expressions", Justification = "<挂起>")]
    [SuppressMessage("Major Code Smell", "S2696:Static fields should not be updated in constructors", Justification = "<挂起>")]
    [SuppressMessage("Major Code Smell", "S1144:Unused private types or members should be removed", Justification = "<挂起>")]
    [SuppressMessage("Major Code Smell", "S4487:Unread \"private\" fields should be removed", Justification = "<挂起>")]
    [SuppressMessage("Major Code Smell", "S3260:Private classes which are not derived in the current assembly should be marked as \"sealed\"", Justification = "<挂起>")]
    [SuppressMessage("Minor Code Smell", "S1186:Methods should not be empty", Justification = "<挂起>")]
    [SuppressMessage("Minor Code Smell", "S1226:Method parameters, caught exceptions and foreach variables' initial values should not be ignored", Justification = "<挂起>")]
    [SuppressMessage("Major Code Smell", "S3776:Cognitive Complexity of methods should not be too high", Justification = "<挂起>")]
    [SuppressMessage("Major Code Smell", "S1854:Unused assignments should be removed", Justification = "<挂起>")]
    [SuppressMessage("Minor Code Smell", "S6602:Use 'Find' method instead of 'FirstOrDefault' lambda", Justification = "<挂起>")]
    [SuppressMessage("Major Code Smell", "S1172:Unused method parameters should be removed", Justification = "<挂起>")]
    [SuppressMessage("Major Code Smell", "S2325:Methods and properties that don't access instance data should be static", Justification = "<挂起>")]
    [SuppressMessage("Major Code Smell", "S2223:Non-constant static fields should not be visible", Justification = "<挂起>")]
    [SuppressMessage("Major Code Smell", "S125:Sections of code should not be commented out", Justification = "<挂起>")]
    [SuppressMessage("Minor Code Smell", "S125:Sections of code should not be \"commented out\"", Justification = "<挂起>")]
    [SuppressMessage("Minor Code Smell", "S117:Local variable and method parameter names should comply with a naming convention", Justification = "<挂起>")]
    [SuppressMessage("Major Code Smell", "S3358:Ternary operators should not be nested", Justification = "<挂起>")]
    [SuppressMessage("Minor Code Smell", "S1449:Culture should be specified for \"string\" operations", Justification = "<挂起>")]
    [SuppressMessage("Major Code Smell", "S1751:Loops with at most one iteration should be refactored", Justification = "<挂起>")]
    [SuppressMessage("Minor Code Smell", "S2094:Classes should not be empty", Justification = "<挂起>")]
    public partial class FloatingToolbarWindow : System.Windows.Window
    {
        // Win32 non-client mouse messages; with HTCAPTION as wParam they mean the press landed on
        // the caption bar.
        private const int WM_NCLBUTTONDOWN = 0x00A1;
        private const int WM_NCLBUTTONDBLCLK = 0x00A3;
        private const int HTCAPTION = 2;
        
        // Adding WS_EX_TOOLWINDOW to the extended style keeps the window off the taskbar and out
        // of Alt+Tab.
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        
        // Read-modify-write of the extended style, so styles already set by WPF are kept.
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        
        // SendMessage, GetMessageTime and GetDoubleClickTime let WndProc measure the gap between
        // two caption presses in milliseconds.
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);
        
        [DllImport("user32.dll")]
        private static extern int GetMessageTime();
        
        [DllImport("user32.dll")]
        private static extern int GetDoubleClickTime();
        
        // Shared drag state: _isDragging is the single flag every handler checks, and the two
        // start points anchor the offset math in UpdateDragPreview.
        private bool _isClosing;
        private IntPtr _hwnd;
        // Tick count of the last caption press, or 0 after a double-click, so that a third click
        // starts a new pair.
        private int _lastNclButtonDownTime;
        private bool _isDragging;
        private Point _dragStartScreenPos;
        private Point _dragStartWindowPos;
        // Non-null only while a drag has moved past the start threshold, or from the start of a
        // title-bar drag; FinishDrag and CancelDrag close it and clear it.
        private ToolbarDragPreviewWindow? _dragPreviewWindow;
        // Last result from UpdateDragPreview, read by FinishDrag to choose which dock request to
        // raise.
        private MainWindow.ToolbarDockPosition _lastDetectedDockPosition = MainWindow.ToolbarDockPosition.None;
        // Set only while the cursor is over a panel dock target and cleared as soon as it leaves
        // one.
        private MainWindow.PanelDockTarget? _lastPanelDockTarget;
        
        // When true, Top and Bottom edge hits are shown as a free drag instead of a dock preview.
        public bool DisableTopDockPreview { get; set; } = false;
        // Enables the panel dock check, which then takes precedence over edge docking in
        // UpdateDragPreview.
        public bool SupportsPanelDock { get; set; } = false;
        
        public event EventHandler<DockRequestEventArgs>? RequestDock;

        // The LostMouseCapture handler is attached twice: body drags capture on ContentBorder, and
        // title-bar drags capture on the window itself.
        public FloatingToolbarWindow()
        {
            InitializeComponent();
            SourceInitialized += OnSourceInitialized;
            Closing += OnClosing;
            
            ContentBorder.LostMouseCapture += ContentBorder_LostMouseCapture;
            LostMouseCapture += ContentBorder_LostMouseCapture;
        }
        
        // The preview is owned by the main window, not by this one, so it must be closed here or
        // it would outlive the toolbar.
        private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            _isClosing = true;
            
            if (_dragPreviewWindow != null)
            {
                _dragPreviewWindow.Close();
                _dragPreviewWindow = null;
            }
        }

        // The window handle only exists once SourceInitialized fires, so the hook and the style
        // change cannot be set up in the constructor.
        private void OnSourceInitialized(object? sender, EventArgs e)
        {
            var helper = PresentationSource.FromVisual(this) as HwndSource;
            if (helper != null)
            {
                _hwnd = helper.Handle;
                helper.AddHook(WndProc);
                
                int exStyle = GetWindowLong(_hwnd, GWL_EXSTYLE);
                SetWindowLong(_hwnd, GWL_EXSTYLE, exStyle | WS_EX_TOOLWINDOW);
            }
        }
        
        // Setting handled to true on a caption press stops the default system move loop, so the
        // drag runs through the WPF preview logic instead.
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case WM_NCLBUTTONDOWN:
                    if (wParam.ToInt32() == HTCAPTION)
                    {
                        var msgTime = GetMessageTime();
                        var doubleClickTime = GetDoubleClickTime();
                        
                        // Example: with a double-click time of 500, presses at ticks 10000 and
                        // 10300 give a gap of 300, which is at most 500, so the toolbar asks to
                        // dock instead of starting a drag.
                        if (msgTime - _lastNclButtonDownTime <= doubleClickTime)
                        {
                            RequestDock?.Invoke(this, new DockRequestEventArgs(new Point(0, 0), true, MainWindow.ToolbarDockPosition.None, null));
                            handled = true;
                            _lastNclButtonDownTime = 0;
                            return IntPtr.Zero;
                        }
                        
                        _lastNclButtonDownTime = msgTime;
                        
                        // lParam carries the cursor in physical screen pixels, which must be
                        // converted before being mixed with WPF Left/Top values.
                        var screenPos = NormalizeScreenPoint(lParam);
                        StartDragFromTitleBar(screenPos);
                        handled = true;
                    }
                    break;
                    
                // Some double-clicks arrive as their own message rather than as two presses, so
                // this case raises the same dock request.
                case WM_NCLBUTTONDBLCLK:
                    if (wParam.ToInt32() == HTCAPTION)
                    {
                        RequestDock?.Invoke(this, new DockRequestEventArgs(new Point(0, 0), true, MainWindow.ToolbarDockPosition.None, null));
                        handled = true;
                    }
                    break;
            }
            
            return IntPtr.Zero;
        }
        
        // Each coordinate is the signed low or high 16 bits, and the short cast keeps negative
        // positions on monitors left of or above the primary one. Example: lParam 0xFFF60064 gives
        // x = 100, y = -10.
        private Point NormalizeScreenPoint(IntPtr lParam)
        {
            int x = (short)(lParam.ToInt64() & 0xFFFF);
            int y = (short)((lParam.ToInt64() >> 16) & 0xFFFF);
            
            return DpiHelper.PhysicalToLogicalScreen(this, new Point(x, y));
        }
        
        // A second click asks to dock; otherwise it records the start points and captures the
        // mouse, and the preview only appears later in MouseMove.
        private void ContentBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                RequestDock?.Invoke(this, new DockRequestEventArgs(new Point(0, 0), true, MainWindow.ToolbarDockPosition.None, null));
                e.Handled = true;
                return;
            }
            
            if (e.LeftButton != MouseButtonState.Pressed)
                return;
            
            _isDragging = true;
            _dragStartScreenPos = DpiHelper.PointToScreenDip(this, e.GetPosition(this));
            _dragStartWindowPos = new Point(Left, Top);
            ContentBorder.CaptureMouse();
            e.Handled = true;
        }
        
        // If the button was released where no MouseLeftButtonUp reached this element, the next
        // move sees it up and cancels the drag.
        private void ContentBorder_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDragging || e.LeftButton != MouseButtonState.Pressed)
            {
                if (_isDragging && e.LeftButton != MouseButtonState.Pressed)
                {
                    CancelDrag();
                }
                
                return;
            }
            
            var currentScreenPos = DpiHelper.PointToScreenDip(this, e.GetPosition(this));
            var drag = currentScreenPos - _dragStartScreenPos;
            
            if (_dragPreviewWindow == null)
            {
                // The preview appears only after more than 5 DIPs of movement on either axis.
                // Example: a move of (3, 2) is ignored as a click, while (6, 0) starts the
                // preview.
                if (Math.Abs(drag.X) > 5 || Math.Abs(drag.Y) > 5)
                {
                    StartDragPreview();
                }
            }
            
            if (_dragPreviewWindow != null)
            {
                UpdateDragPreview(currentScreenPos);
            }
        }
        
        // Without a preview, FinishDrag only releases capture, so a plain click neither moves the
        // window nor docks it.
        private void ContentBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDragging)
                return;
            
            var screenPos = DpiHelper.PointToScreenDip(this, e.GetPosition(this));
            FinishDrag(screenPos);
            
            e.Handled = true;
        }
        
        private void ContentBorder_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            RequestDock?.Invoke(this, new DockRequestEventArgs(new Point(0, 0), true, MainWindow.ToolbarDockPosition.None, null));
            e.Handled = true;
        }
        
        // Unlike a body press, a caption drag shows the preview at once, with no movement
        // threshold.
        private void StartDragFromTitleBar(Point screenPos)
        {
            _isDragging = true;
            _dragStartScreenPos = screenPos;
            _dragStartWindowPos = new Point(Left, Top);
            
            StartDragPreview();
            CaptureMouse();
            // Added once per title-bar drag and removed on button-up or when the drag is
            // cancelled. Every exit must remove them or they pile up.
            MouseMove += Window_MouseMove;
            MouseLeftButtonUp += Window_MouseLeftButtonUp;
        }
        
        // A release seen here as a move with the button up cancels the drag and detaches both
        // temporary handlers.
        private void Window_MouseMove(object? sender, MouseEventArgs e)
        {
            if (!_isDragging)
                return;
            
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                CancelDrag();
                MouseMove -= Window_MouseMove;
                MouseLeftButtonUp -= Window_MouseLeftButtonUp;
                return;
            }
            
            if (_dragPreviewWindow != null)
            {
                var currentScreenPos = DpiHelper.PointToScreenDip(this, e.GetPosition(this));
                UpdateDragPreview(currentScreenPos);
            }
        }
        
        // The handlers are detached before FinishDrag so that a later drag attaches them only
        // once.
        private void Window_MouseLeftButtonUp(object? sender, MouseButtonEventArgs e)
        {
            if (!_isDragging)
                return;
            
            MouseMove -= Window_MouseMove;
            MouseLeftButtonUp -= Window_MouseLeftButtonUp;
            
            var screenPos = DpiHelper.PointToScreenDip(this, e.GetPosition(this));
            FinishDrag(screenPos);
            
            e.Handled = true;
        }
        
        // The preview copies this window's current size and sits at its start position in
        // free-drag mode until a dock target is found.
        private void StartDragPreview()
        {
            _dragPreviewWindow = new ToolbarDragPreviewWindow
            {
                Owner = MainWindow.Current
            };
            
            _dragPreviewWindow.SetSize(ActualWidth, ActualHeight);
            _dragPreviewWindow.SetMode(ToolbarDragPreviewWindow.PreviewMode.FreeDrag);
            _dragPreviewWindow.SetPosition(_dragStartWindowPos.X, _dragStartWindowPos.Y);
            _dragPreviewWindow.Show();
        }
        
        // The free position is the window's start point plus the cursor's offset. Example: a
        // window at (200, 100), a drag begun at (250, 110) and a cursor now at (300, 150) give a
        // free target of (250, 140).
        private void UpdateDragPreview(Point currentScreenPos)
        {
            if (_dragPreviewWindow == null)
                return;
            
            var dockedSize = GetDockingContentSize();
            var mainWindow = MainWindow.Current;
            var drag = currentScreenPos - _dragStartScreenPos;
            var freeTargetX = _dragStartWindowPos.X + drag.X;
            var freeTargetY = _dragStartWindowPos.Y + drag.Y;
            
            // Panel targets are checked first. Within a panel target, an empty or missing preview
            // rectangle falls back to free drag rather than trying edge docking.
            if (SupportsPanelDock && mainWindow != null)
            {
                var panelTarget = mainWindow.GetPanelDockTarget(currentScreenPos);
                if (panelTarget != null)
                {
                    _lastPanelDockTarget = panelTarget;
                    _lastDetectedDockPosition = MainWindow.ToolbarDockPosition.PanelSide;
                    var panelPreview = mainWindow.GetPanelDockPreviewRect(currentScreenPos, dockedSize.Width, dockedSize.Height, panelTarget);
                    if (panelPreview.HasValue && panelPreview.Value != Rect.Empty)
                    {
                        _dragPreviewWindow.UpdateDockPreview(panelPreview.Value);
                        return;
                    }
                
                    _dragPreviewWindow.RestoreFreeDragMode(ActualWidth, ActualHeight);
                    _dragPreviewWindow.SetPosition(freeTargetX, freeTargetY);
                    return;
                }
            }

            // Clearing the panel target here keeps FinishDrag from docking to a panel the cursor
            // has already left.
            _lastPanelDockTarget = null;
            var dockPosition = mainWindow?.GetDockPosition(currentScreenPos) ?? MainWindow.ToolbarDockPosition.None;
            _lastDetectedDockPosition = dockPosition;

            if (dockPosition == MainWindow.ToolbarDockPosition.Left || 
                dockPosition == MainWindow.ToolbarDockPosition.Right)
            {
                var dockPreview = mainWindow?.GetSideDockPreviewRect(currentScreenPos, dockedSize.Width, dockedSize.Height, dockPosition);
                if (dockPreview.HasValue && dockPreview.Value != Rect.Empty)
                {
                    _dragPreviewWindow.UpdateDockPreview(dockPreview.Value);
                    return;
                }
                
                _dragPreviewWindow.RestoreFreeDragMode(ActualWidth, ActualHeight);
                _dragPreviewWindow.SetPosition(freeTargetX, freeTargetY);
                return;
            }
            
            if (dockPosition == MainWindow.ToolbarDockPosition.Top || 
                dockPosition == MainWindow.ToolbarDockPosition.Bottom)
            {
                // Top and Bottom use the free X with the cursor's Y, so the preview follows the
                // toolbar's left edge along the bar. With previews disabled, they fall through to
                // free drag below.
                if (!DisableTopDockPreview)
                {
                    var dockPoint = new Point(freeTargetX, currentScreenPos.Y);
                    var dockPreview = mainWindow?.GetHorizontalDockPreviewRectWithSize(dockPoint, dockedSize.Width, dockedSize.Height, dockPosition);
                    if (dockPreview.HasValue && dockPreview.Value != Rect.Empty)
                    {
                        _dragPreviewWindow.UpdateDockPreview(dockPreview.Value);
                        return;
                    }
                    
                    _dragPreviewWindow.RestoreFreeDragMode(ActualWidth, ActualHeight);
                    _dragPreviewWindow.SetPosition(freeTargetX, freeTargetY);
                    return;
                }
            }
            
            _dragPreviewWindow.RestoreFreeDragMode(ActualWidth, ActualHeight);
            _dragPreviewWindow.SetPosition(freeTargetX, freeTargetY);
        }
        
        // The size used for dock previews prefers the hosted child, then ContentBorder, then the
        // window. ActualWidth is 0 before the first layout pass, so RenderSize is tried before
        // giving up on the child.
        private Size GetDockingContentSize()
        {
            if (ContentBorder?.Child is FrameworkElement content)
            {
                var width = content.ActualWidth > 0 ? content.ActualWidth : content.RenderSize.Width;
                var height = content.ActualHeight > 0 ? content.ActualHeight : content.RenderSize.Height;
                if (width > 0 && height > 0)
                {
                    return new Size(width, height);
                }
            }

            return ContentBorder != null && ContentBorder.ActualWidth > 0 && ContentBorder.ActualHeight > 0
                ? new Size(ContentBorder.ActualWidth, ContentBorder.ActualHeight)
                : new Size(ActualWidth, ActualHeight);
        }
        
        // _isDragging is cleared before capture is released, because releasing raises
        // LostMouseCapture and that handler would otherwise call CancelDrag in the middle of
        // finishing.
        private void FinishDrag(Point screenPos)
        {
            _isDragging = false;
            ContentBorder.ReleaseMouseCapture();
            ReleaseMouseCapture();
            
            if (_dragPreviewWindow != null)
            {
                // In dock mode the event reports the preview's centre, not the cursor, except for
                // Top/Bottom, which passes the release point.
                var isDockMode = _dragPreviewWindow.CurrentMode == ToolbarDragPreviewWindow.PreviewMode.DockPreview;
                var eventScreenPos = isDockMode 
                    ? new Point(_dragPreviewWindow.Left + _dragPreviewWindow.Width / 2, 
                               _dragPreviewWindow.Top + _dragPreviewWindow.Height / 2)
                    : screenPos;
                
                // Position and dock kind are read before Close because the preview reference is
                // cleared next.
                var finalLeft = _dragPreviewWindow.Left;
                var finalTop = _dragPreviewWindow.Top;
                var dockPosition = _lastDetectedDockPosition;
                
                _dragPreviewWindow.Close();
                _dragPreviewWindow = null;
                
                if (isDockMode && dockPosition == MainWindow.ToolbarDockPosition.PanelSide && _lastPanelDockTarget != null)
                {
                    RequestDock?.Invoke(this, new DockRequestEventArgs(eventScreenPos, false, MainWindow.ToolbarDockPosition.PanelSide, _lastPanelDockTarget));
                }
                else if (isDockMode && (dockPosition == MainWindow.ToolbarDockPosition.Left || dockPosition == MainWindow.ToolbarDockPosition.Right))
                {
                    RequestDock?.Invoke(this, new DockRequestEventArgs(eventScreenPos, false, dockPosition, null));
                }
                else if (isDockMode && (dockPosition == MainWindow.ToolbarDockPosition.Top || dockPosition == MainWindow.ToolbarDockPosition.Bottom))
                {
                    if (!DisableTopDockPreview)
                    {
                        RequestDock?.Invoke(this, new DockRequestEventArgs(screenPos, false, dockPosition, null));
                    }
                    else
                    {
                        Left = finalLeft;
                        Top = finalTop;
                    }
                }
                else
                {
                    Left = finalLeft;
                    Top = finalTop;
                }
            }
        }
        
        // Capture can be lost to another window or to a system action mid-drag; any such loss ends
        // the drag with no dock request and no move.
        private void ContentBorder_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (_isDragging)
            {
                CancelDrag();
            }
        }
        
        // Safe to call on any drag path, since removing handlers that were never added, or
        // releasing capture that is not held, does nothing.
        private void CancelDrag()
        {
            _isDragging = false;
            MouseMove -= Window_MouseMove;
            MouseLeftButtonUp -= Window_MouseLeftButtonUp;
            ContentBorder.ReleaseMouseCapture();
            ReleaseMouseCapture();
            
            if (_dragPreviewWindow != null)
            {
                _dragPreviewWindow.Close();
                _dragPreviewWindow = null;
            }
        }
        
        // Reports whether MainWindow.Current sees an edge dock target at the point; it returns
        // false when there is no main window.
        private bool IsInDockArea(Point screenPos)
        {
            var mainWindow = MainWindow.Current;
            if (mainWindow == null)
                return false;
            
            return mainWindow.GetDockPosition(screenPos) != MainWindow.ToolbarDockPosition.None;
        }

        // Replaces any element already hosted in ContentBorder.
        public void SetContent(UIElement content)
        {
            ContentBorder.Child = content;
        }

        // Detaches the child before returning it, because a WPF element can have only one parent
        // and the caller may re-host it elsewhere.
        public UIElement? GetContent()
        {
            var content = ContentBorder.Child as UIElement;
            ContentBorder.Child = null;
            return content;
        }

    }
}
