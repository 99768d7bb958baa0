/*
 * Lets the view toolbar be dragged by its grip and then docked into the main window (a top or
 * bottom row, the left or right side, or a panel side) or turned into a floating window. It also
 * holds a helper that picks the real failure out of a cancellation exception. A left-button press
 * on the grip records the start point and the toolbar size, then captures the mouse. Once the
 * pointer moves past a 10-unit threshold, a preview window opens, and MainWindow hit tests switch
 * it between dock preview and free drag; releasing the button or losing capture ends the drag. The
 * drag fields, the floating window reference and the last dock hit are shared across these
 * handlers, and the toolbar content moves between the grip's parent panel and the floating window.
 * MarkingCancellationFailure.Resolve walks nested exceptions, returns the underlying failure or a
 * wrapper built from keyed Data entries, and tags that failure with the original cancellation.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;

using ProductStrings = TELVIBEX.Resources.Localization.Strings;

namespace TELVIBEX.Window;

/// <summary>
/// Interaction logic for MainWindowViewToolbar.xaml
/// </summary>
public partial class MainWindowViewToolbar : UserControl
{
    #region Private Fields - Internal Calculation / Layout

    /// <summary>
    /// 拖放状态：是否正在拖动
    /// </summary>
    private bool _isDragging = false;

    /// <summary>
    /// Press position in this control's own coordinates; MouseMove subtracts it from the current
    /// position to test the drag threshold.
    /// </summary>
    private Point _dragStartPoint;

    /// <summary>
    /// 拖动开始时刻的屏幕位置
    /// </summary>
    private Point _dragStartScreenPos;

    /// <summary>
    /// 浮动窗口引用
    /// </summary>
    private FloatingToolbarWindow _floatingWindow;

    /// <summary>
    /// 当前是否处于浮动状态
    /// </summary>
    private bool _isFloating = false;

    /// <summary>
    /// 拖放预览窗口
    /// </summary>
    private ToolbarDragPreviewWindow _dragPreviewWindow;

    /// <summary>
    /// 拖放开始时的工具栏尺寸（浮动态为浮动窗口实际尺寸，内嵌态为适配后的尺寸）
    /// </summary>
    private double _toolbarWidth;

    /// <summary>
    /// Paired with _toolbarWidth; the preview is sized from both, and the preview or floating
    /// window is centered on the cursor by subtracting half of each.
    /// </summary>
    private double _toolbarHeight;

    /// <summary>
    /// 最后一次检测到的停靠位置
    /// </summary>
    private MainWindow.ToolbarDockPosition _lastDetectedDockPosition = MainWindow.ToolbarDockPosition.None;

    /// <summary>
    /// 最后一次面板停靠目标（拖拽预览命中目标时保存，供 FinishDrag 使用）
    /// </summary>
    private MainWindow.PanelDockTarget _lastPanelDockTarget = null;

    #endregion

    #region Constructor

    /// <summary>
    /// The lost-capture handler is attached after InitializeComponent because DragGrip only exists
    /// once the XAML has loaded.
    /// </summary>
    public MainWindowViewToolbar()
    {
        InitializeComponent();
        // 鼠标离开窗口也结束拖动（鼠标捕获导致 MouseUp 可能不再传递到工具栏）
        DragGrip.LostMouseCapture += DragGrip_LostMouseCapture;
    }

    #endregion

    #region Events

    private void SystemParametersButton_Click(object sender, RoutedEventArgs e)
    {
        // The owner falls back from the window hosting this control, to MainWindow.Current, to the
        // application's main window, so the dialog still gets an owner while the toolbar sits in a
        // floating window or is not yet attached.
        var owner = System.Windows.Window.GetWindow(this) ?? MainWindow.Current ?? Application.Current?.MainWindow;
        SystemParametersDialog.ShowIfAllowed(owner, closeWhenAuthorizationFails: false);
    }

    #region 拖拽检测

    private void DragGrip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only a press with the left button actually down starts a drag.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        // Drag state starts here, but nothing visible changes until the pointer passes the
        // movement threshold in MouseMove.
        _isDragging = true;
        _dragStartPoint = e.GetPosition(this);
        // 记录设备无关逻辑像素 (DIP)，与后续预览窗口的 Left/Top/Width/Height 坐标系一致
        _dragStartScreenPos = DpiHelper.PointToScreenDip(this, _dragStartPoint);

        // When floating, the floating window's outer size is recorded, so the preview matches the
        // window the user sees.
        if (_isFloating && _floatingWindow != null)
        {
            _toolbarWidth = _floatingWindow.ActualWidth;
            _toolbarHeight = _floatingWindow.ActualHeight;
        }
        else
        {
            // With no main window the dock defaults to Top. Side and panel-side docks swap the
            // sizes, so a toolbar sitting 40 wide and 300 high on a side is recorded as 300 wide
            // and 40 high.
            var currentDock = MainWindow.Current?.GetToolbarCurrentDockPosition(this) ?? MainWindow.ToolbarDockPosition.Top;
            if (currentDock == MainWindow.ToolbarDockPosition.Left ||
                currentDock == MainWindow.ToolbarDockPosition.Right ||
                currentDock == MainWindow.ToolbarDockPosition.PanelSide)
            {
                _toolbarWidth = ActualHeight;
                _toolbarHeight = ActualWidth;
            }
            else
            {
                _toolbarWidth = ActualWidth;
                _toolbarHeight = ActualHeight;
            }
        }

        // Capturing keeps move and release events coming to the grip after the pointer leaves it;
        // marking the event handled stops the press from bubbling further.
        DragGrip.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// 拖动过程中持续更新预览窗口位置，并检测 DockPreview / FreeDrag 模式切换
    /// </summary>
    private void DragGrip_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDragging || e.LeftButton != MouseButtonState.Pressed)
        {
            // A move with the button already up means the release never reached the grip, so the
            // drag is cancelled rather than finished, and nothing docks or floats.
            if (_isDragging && e.LeftButton != MouseButtonState.Pressed)
            {
                CancelDrag();
            }
            return;
        }

        var currentPos = e.GetPosition(this);
        var drag = currentPos - _dragStartPoint;

        // 阈值检测：首次实际移动超过阈值才显示预览窗口
        if (_dragPreviewWindow == null)
        {
            // Example: moving 6 right and 12 down passes on Y and opens the preview. Staying
            // within 10 on both axes leaves no preview, so the release is treated as a click and
            // FinishDrag changes nothing.
            if (Math.Abs(drag.X) > 10 || Math.Abs(drag.Y) > 10)
            {
                StartDragPreview();
            }
        }

        // 实时更新预览窗口（仅在已创建后）
        if (_dragPreviewWindow != null)
        {
            // 使用设备无关逻辑像素 (DIP)，与 UpdateDragPreview 参数一致
            var currentScreenPos = DpiHelper.PointToScreenDip(this, e.GetPosition(this));
            // This runs on every move once the preview exists, including the move that created it,
            // so the dock state is always fresh before release.
            UpdateDragPreview(currentScreenPos);
        }
    }

    private void DragGrip_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDragging)
        {
            return;
        }

        // 使用设备无关逻辑像素 (DIP)，与 PreviewWindow 的坐标系一致
        var currentScreenPos = DpiHelper.PointToScreenDip(this, e.GetPosition(this));
        // The release position drives the final dock or float placement.
        FinishDrag(currentScreenPos);
        e.Handled = true;
    }

    #endregion

    #region 拖放预览窗口

    /// <summary>
    /// 创建并显示拖放预览窗口
    /// </summary>
    private void StartDragPreview()
    {
        // The preview is owned by the main window so it stays above it; Owner is null when there
        // is no current main window.
        _dragPreviewWindow = new ToolbarDragPreviewWindow
        {
            Owner = MainWindow.Current
        };

        var toolbarSize = new Size(_toolbarWidth, _toolbarHeight);
        _dragPreviewWindow.SetSize(toolbarSize.Width, toolbarSize.Height);
        _dragPreviewWindow.SetMode(ToolbarDragPreviewWindow.PreviewMode.FreeDrag);
        // Centered on the press point, not the current point. Example: a 300 by 40 toolbar pressed
        // at (500, 200) gives left 350 and top 180.
        _dragPreviewWindow.SetPosition(_dragStartScreenPos.X - toolbarSize.Width / 2, _dragStartScreenPos.Y - toolbarSize.Height / 2);
        _dragPreviewWindow.Show();
    }

    /// <summary>
    /// 拖动过程中持续调用，检测并切换 FreeDrag / DockPreview 模式
    /// </summary>
    private void UpdateDragPreview(Point screenPos)
    {
        if (_dragPreviewWindow == null)
        {
            return;
        }

        // Without a main window no hit tests are possible, so the preview always free-drags and
        // the remembered dock position is cleared.
        var mainWindow = MainWindow.Current;
        if (mainWindow == null)
        {
            _dragPreviewWindow.RestoreFreeDragMode(_toolbarWidth, _toolbarHeight);
            _dragPreviewWindow.SetPosition(
                screenPos.X - _toolbarWidth / 2,
                screenPos.Y - _toolbarHeight / 2);
            _lastDetectedDockPosition = MainWindow.ToolbarDockPosition.None;
            return;
        }

        // 优先检测面板停靠区域
        var panelTarget = mainWindow.GetPanelDockTarget(screenPos);
        if (panelTarget != null)
        {
            // 面板优先级高于侧边栏和水平停靠
            _lastPanelDockTarget = panelTarget;
            _lastDetectedDockPosition = MainWindow.ToolbarDockPosition.PanelSide;
            var previewRect = mainWindow.GetPanelDockPreviewRect(screenPos, _toolbarWidth, _toolbarHeight, panelTarget, this);
            // A null or empty rect falls back to free drag while _lastDetectedDockPosition stays
            // PanelSide; FinishDrag decides by the preview's mode, not by this field alone.
            if (previewRect.HasValue && previewRect.Value != Rect.Empty)
            {
                _dragPreviewWindow.UpdateDockPreview(previewRect.Value);
            }
            else
            {
                _dragPreviewWindow.RestoreFreeDragMode(_toolbarWidth, _toolbarHeight);
                _dragPreviewWindow.SetPosition(
                    screenPos.X - _toolbarWidth / 2,
                    screenPos.Y - _toolbarHeight / 2);
            }
            return;
        }

        // 无面板命中 —— 清除记录
        _lastPanelDockTarget = null;

        // 其次检测侧边栏
        var winDockPos = mainWindow.GetDockPosition(screenPos);
        // Stored even when the result is None, so FinishDrag never sees a side from an earlier
        // move.
        _lastDetectedDockPosition = winDockPos;

        if (winDockPos == MainWindow.ToolbarDockPosition.Left || winDockPos == MainWindow.ToolbarDockPosition.Right)
        {
            var previewRect = mainWindow.GetSideDockPreviewRect(screenPos, _toolbarWidth, _toolbarHeight, winDockPos, this);
            if (previewRect.HasValue && previewRect.Value != Rect.Empty)
            {
                _dragPreviewWindow.UpdateDockPreview(previewRect.Value);
            }
            else
            {
                _dragPreviewWindow.RestoreFreeDragMode(_toolbarWidth, _toolbarHeight);
                _dragPreviewWindow.SetPosition(
                    screenPos.X - _toolbarWidth / 2,
                    screenPos.Y - _toolbarHeight / 2);
            }
            return;
        }

        // 再检测顶部/底部停靠
        if (winDockPos == MainWindow.ToolbarDockPosition.Top || winDockPos == MainWindow.ToolbarDockPosition.Bottom)
        {
            var previewRect = mainWindow.GetHorizontalDockPreviewRectWithSize(screenPos, _toolbarWidth, _toolbarHeight, winDockPos, this);
            if (previewRect.HasValue && previewRect.Value != Rect.Empty)
            {
                _dragPreviewWindow.UpdateDockPreview(previewRect.Value);
            }
            else
            {
                _dragPreviewWindow.RestoreFreeDragMode(_toolbarWidth, _toolbarHeight);
                _dragPreviewWindow.SetPosition(
                    screenPos.X - _toolbarWidth / 2,
                    screenPos.Y - _toolbarHeight / 2);
            }
            return;
        }

        // 未命中任何停靠区域，自由拖动
        _dragPreviewWindow.RestoreFreeDragMode(_toolbarWidth, _toolbarHeight);
        _dragPreviewWindow.SetPosition(
            screenPos.X - _toolbarWidth / 2,
            screenPos.Y - _toolbarHeight / 2);
    }

    /// <summary>
    /// 拖动结束时根据最终模式执行预期操作并关闭预览窗口
    /// </summary>
    private void FinishDrag(Point screenPos)
    {
        // The flag is cleared before the capture is released. The release raises LostMouseCapture,
        // and with the flag already false that handler does not cancel and close the preview
        // before its mode is read below.
        _isDragging = false;
        DragGrip.ReleaseMouseCapture();

        // No preview means the threshold was never crossed, so the drag ends without changing the
        // layout.
        if (_dragPreviewWindow == null)
        {
            return;
        }

        var mainWindow = MainWindow.Current;
        // The mode is read before Close, while the preview still holds it.
        var wasDockPreview = _dragPreviewWindow.CurrentMode == ToolbarDragPreviewWindow.PreviewMode.DockPreview;

        _dragPreviewWindow.Close();
        _dragPreviewWindow = null;

        var dockPos = _lastDetectedDockPosition;

        // 面板停靠优先（需要在工具栏脱离浮动之前调用）
        if (wasDockPreview && _lastPanelDockTarget != null)
        {
            if (_isFloating)
            {
                StopFloatingForPanelDock(_lastPanelDockTarget, screenPos);
            }
            else
            {
                mainWindow?.DockToolbarToPanel(this, _lastPanelDockTarget, screenPos);
            }
        }
        else if (wasDockPreview && (dockPos == MainWindow.ToolbarDockPosition.Left || dockPos == MainWindow.ToolbarDockPosition.Right))
        {
            if (_isFloating)
            {
                StopFloatingForSideDock(dockPos, screenPos);
            }
            else
            {
                mainWindow?.DockToolbarToSide(this, dockPos, screenPos);
            }
        }
        else if (wasDockPreview && (dockPos == MainWindow.ToolbarDockPosition.Top || dockPos == MainWindow.ToolbarDockPosition.Bottom))
        {
            if (_isFloating)
            {
                StopFloatingAtPosition(screenPos);
            }
            else
            {
                mainWindow?.DockToolbarAtPosition(this, screenPos);
                // The row visibility is refreshed after docking, because the move can empty one
                // row and fill another.
                mainWindow?.UpdateToolbarRowsVisibility();
            }
        }
        else if (_isFloating)
        {
            // A free drop while floating only moves the floating window, centering it on the
            // release point with the sizes captured at press.
            if (_floatingWindow != null)
            {
                _floatingWindow.Left = screenPos.X - _toolbarWidth / 2;
                _floatingWindow.Top = screenPos.Y - _toolbarHeight / 2;
            }
        }
        else
        {
            // A free drop while docked turns the toolbar into a floating window at the release
            // point.
            StartFloatingAtPosition(screenPos);
        }
    }

    /// <summary>
    /// 拖动异常中断时强制结束拖动状态（鼠标捕获丢失或 MouseUp 可能不再到达工具栏时使用）
    /// </summary>
    private void DragGrip_LostMouseCapture(object sender, MouseEventArgs e)
    {
        // This also fires when FinishDrag or CancelDrag release capture themselves; the flag check
        // makes those calls no-ops.
        if (_isDragging)
        {
            CancelDrag();
        }
    }

    /// <summary>
    /// 取消拖动，释放捕获并销毁预览窗口
    /// </summary>
    private void CancelDrag()
    {
        // Cancelling leaves the layout and floating state unchanged and only tears down the drag
        // state and the preview.
        _isDragging = false;
        DragGrip.ReleaseMouseCapture();
        if (_dragPreviewWindow != null)
        {
            _dragPreviewWindow.Close();
            _dragPreviewWindow = null;
        }
    }

    #endregion

    #region 浮动窗口

    /// <summary>
    /// 判断指定屏幕位置是否在可停靠区域内（侧边栏/水平停靠区）
    /// </summary>
    private bool IsInDockArea(Point screenPos)
    {
        // Returns true whenever MainWindow reports any dock position other than None, and false
        // when there is no main window.
        if (MainWindow.Current is not MainWindow mainWindow)
        {
            return false;
        }

        // 检查 MainWindow 的固定侧边栏停靠区
        var dockPos = mainWindow.GetDockPosition(screenPos);
        if (dockPos != MainWindow.ToolbarDockPosition.None)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// 在指定屏幕位置启动浮动模式
    /// </summary>
    private void StartFloatingAtPosition(Point screenPos)
    {
        // Guard against re-entry so a second floating window is never created over the first.
        if (_isFloating)
            return;

        _isFloating = true;

        // 恢复水平朝向
        MainWindow.SetToolbarOrientation(this, System.Windows.Controls.Orientation.Horizontal);

        // The toolbar is taken out of the side panels first, and their visibility is recomputed,
        // before it collapses.
        MainWindow.Current?.RemoveToolbarFromSidePanelsPublic(this);
        MainWindow.Current?.UpdateSidePanelVisibility();

        // 创建浮动窗口
        _floatingWindow = new FloatingToolbarWindow
        {
            Title = ProductStrings.WTitle_ViewToolbar,
            Owner = MainWindow.Current,
            Left = screenPos.X - _toolbarWidth / 2,
            Top = screenPos.Y - _toolbarHeight / 2
        };

        _floatingWindow.SupportsPanelDock = true;

        // 将工具栏内容移入浮动窗口
        var contentElem = ToolbarContent;
        // A WPF element can only have one parent, so the content is detached from its panel before
        // the floating window takes it; otherwise adding it there would throw.
        if (contentElem.Parent is Panel oldParent)
        {
            oldParent.Children.Remove(contentElem);
        }
        _floatingWindow.SetContent(contentElem);

        // 监听浮动窗口关闭事件
        _floatingWindow.Closed += FloatingWindow_Closed;
        // 监听浮动窗口停靠请求事件
        _floatingWindow.RequestDock += FloatingWindow_RequestDock;

        // 隐藏内嵌工具栏
        this.Visibility = Visibility.Collapsed;

        // 显示浮动窗口
        _floatingWindow.Show();
    }

    /// <summary>
    /// An auto dock uses this control's width when it has one, and falls back to the width captured
    /// at drag start when ActualWidth is 0. StopFloating runs first so the content is back and
    /// visible before MainWindow docks it.
    /// </summary>
    private void FloatingWindow_RequestDock(object sender, DockRequestEventArgs e)
    {
        if (e.IsAutoDock)
        {
            var dockWidth = this.ActualWidth > 0 ? this.ActualWidth : _toolbarWidth;
            StopFloating();
            MainWindow.Current?.DockToolbarAuto(this, dockWidth);
            return;
        }

        // Sides are checked first, then a panel side (only when a target is supplied), then
        // positional docking while the window is still open.
        if (e.SideDockPosition == MainWindow.ToolbarDockPosition.Left || e.SideDockPosition == MainWindow.ToolbarDockPosition.Right)
        {
            StopFloatingForSideDock(e.SideDockPosition);
        }
        else if (e.SideDockPosition == MainWindow.ToolbarDockPosition.PanelSide && e.PanelDockTarget != null)
        {
            StopFloatingForPanelDock(e.PanelDockTarget, e.DockPosition);
        }
        else if (_floatingWindow != null)
        {
            StopFloatingAtPosition(e.DockPosition);
        }
        else
        {
            StopFloating();
        }
    }

    private void StopFloatingAtPosition(Point screenPos)
    {
        // The three StopFloating variants share the same steps: clear the flag, return the
        // content, unhook the events, close the window, show the toolbar, then dock.
        if (!_isFloating || _floatingWindow == null)
            return;

        _isFloating = false;

        // The content is expected to be a StackPanel; it is appended to the grip's parent panel
        // unless it is already there, so repeated calls never add it twice.
        var contentElem = _floatingWindow.GetContent() as StackPanel;
        if (contentElem != null && this.DragGrip.Parent is Panel parentPanel)
        {
            if (!parentPanel.Children.Contains(contentElem))
            {
                parentPanel.Children.Add(contentElem);
            }
        }

        // The handlers are detached before Close, so FloatingWindow_Closed does not run and
        // collapse the toolbar that is being docked.
        _floatingWindow.Closed -= FloatingWindow_Closed;
        _floatingWindow.RequestDock -= FloatingWindow_RequestDock;
        _floatingWindow.Close();
        _floatingWindow = null;

        this.Visibility = Visibility.Visible;

        // 恢复水平朝向
        MainWindow.SetToolbarOrientation(this, System.Windows.Controls.Orientation.Horizontal);
        // The orientation is reset to horizontal before the toolbar is placed into a top or bottom
        // row at the given point.
        MainWindow.Current?.DockToolbarAtPosition(this, screenPos);
        MainWindow.Current?.UpdateToolbarRowsVisibility();
    }

    /// <summary>
    /// screenPos is null when docking is requested from the floating window without a point; it is
    /// passed to MainWindow unchanged.
    /// </summary>
    private void StopFloatingForSideDock(MainWindow.ToolbarDockPosition dockPos, Point? screenPos = null)
    {
        if (!_isFloating || _floatingWindow == null)
            return;

        _isFloating = false;

        var contentElem = _floatingWindow.GetContent() as StackPanel;
        if (contentElem != null && this.DragGrip.Parent is Panel parentPanel)
        {
            if (!parentPanel.Children.Contains(contentElem))
            {
                parentPanel.Children.Add(contentElem);
            }
        }

        _floatingWindow.Closed -= FloatingWindow_Closed;
        _floatingWindow.RequestDock -= FloatingWindow_RequestDock;
        _floatingWindow.Close();
        _floatingWindow = null;

        this.Visibility = Visibility.Visible;

        // Unlike the row docking, no orientation is set here, and the side dock is left to
        // MainWindow.
        MainWindow.Current?.DockToolbarToSide(this, dockPos, screenPos);
    }

    private void StopFloatingForPanelDock(MainWindow.PanelDockTarget target, Point? screenPos = null)
    {
        if (!_isFloating || _floatingWindow == null)
            return;

        _isFloating = false;

        var contentElem = _floatingWindow.GetContent() as StackPanel;
        if (contentElem != null && this.DragGrip.Parent is Panel parentPanel)
        {
            if (!parentPanel.Children.Contains(contentElem))
            {
                parentPanel.Children.Add(contentElem);
            }
        }

        _floatingWindow.Closed -= FloatingWindow_Closed;
        _floatingWindow.RequestDock -= FloatingWindow_RequestDock;
        _floatingWindow.Close();
        _floatingWindow = null;

        this.Visibility = Visibility.Visible;

        // The panel target comes either from the drag hit test or from the floating window's
        // request.
        MainWindow.Current?.DockToolbarToPanel(this, target, screenPos);
    }

    /// <summary>
    /// 重置工具栏到默认状态
    /// </summary>
    public void Reset()
    {
        // 如果浮动中，关闭浮动窗口
        if (_isFloating)
        {
            // The floating window is only closed when floating; visibility and orientation are
            // then reset in every case.
            StopFloating();
        }

        // 恢复内联状态
        this.Visibility = Visibility.Visible;

        // 恢复水平朝向
        MainWindow.SetToolbarOrientation(this, System.Windows.Controls.Orientation.Horizontal);
    }

    /// <summary>
    /// 停止浮动模式并恢复内嵌显示
    /// </summary>
    private void StopFloating()
    {
        // Without a floating window there is nothing to restore, so the flag is left as it is.
        if (!_isFloating || _floatingWindow == null)
            return;

        _isFloating = false;

        // 将工具栏内容移回
        var contentElem = _floatingWindow.GetContent() as StackPanel;
        if (contentElem != null && this.DragGrip.Parent is Panel parentPanel)
        {
            if (!parentPanel.Children.Contains(contentElem))
            {
                parentPanel.Children.Add(contentElem);
            }
        }

        // 取消监听浮动窗口关闭事件（避免递归）
        _floatingWindow.Closed -= FloatingWindow_Closed;
        _floatingWindow.RequestDock -= FloatingWindow_RequestDock;

        // 关闭浮动窗口
        _floatingWindow.Close();
        _floatingWindow = null;

        // 恢复工具栏显示
        this.Visibility = Visibility.Visible;
        // This undocking does no positioning: the content simply goes back to its panel and the
        // rows are refreshed.
        MainWindow.Current?.UpdateToolbarRowsVisibility();
    }

    /// <summary>
    /// 浮动窗口被关闭时的处理
    /// </summary>
    private void FloatingWindow_Closed(object sender, EventArgs e)
    {
        // This is reached only when the floating window closes on its own, because every
        // StopFloating path unhooks the handler first. The content is returned, but the toolbar
        // stays collapsed, so closing the floating window hides the toolbar.
        if (_isFloating)
        {
            _isFloating = false;

            // 将工具栏内容移回
            var contentElem = _floatingWindow?.GetContent() as StackPanel;
            if (contentElem != null && this.DragGrip.Parent is Panel parentPanel)
            {
                if (!parentPanel.Children.Contains(contentElem))
                {
                    parentPanel.Children.Add(contentElem);
                }
            }

            _floatingWindow = null;

            // 隐藏工具栏
            this.Visibility = Visibility.Collapsed;
            MainWindow.Current?.UpdateToolbarRowsVisibility();
        }
    }

    #endregion

    #endregion
}

/// <summary>
/// Turns a cancellation exception into the failure it may be hiding, using keyed entries in
/// Exception.Data.
/// </summary>
internal static class MarkingCancellationFailure
{
    /// <summary>
    /// Keys are searched in this order, and the first key that holds an exception decides the
    /// result.
    /// </summary>
    private static readonly string[] FailureKeys =
    {
        "CC3D.Output.ExecutionFailure",
        "CC3D.Output.StopFailure",
        "CC3D.Output.OriginReturnFailure",
        "CC3D.Output.OriginReturnPolicyFailure",
        "CC3D.Tiling.ExecutionFailure",
        "CC3D.Tiling.StopFailure",
        "CC3D.Tiling.FinalStopFailure",
        "CC3D.Optical.StopFailure",
        "CC3D.OpticalCapture.CleanupFailure",
        "CC3D.List.CleanupFailure",
        "CC3D.XY.StopFailure",
        "CC3D.XY.CleanupFailure",
        "CC3D.IdleRecovery.CleanupFailure",
        "CC3D.OpticalPosition.CleanupFailure",
        "CC3D.InputWait.CleanupFailure",
        "CC3D.IoWrite.CleanupFailure"
    };

    internal static Exception Find(Exception error)
    {
        // The visited set compares by reference, so cycles and exceptions reached twice are
        // visited once, even when Equals is overridden.
        return Find(error, new HashSet<Exception>(ReferenceEqualityComparer.Instance));
    }

    private static Exception Find(
        Exception error,
        HashSet<Exception> seen)
    {
        // Null input, or an exception already visited, yields null, which ends that branch of the
        // search.
        if (error == null || !seen.Add(error))
        {
            return null;
        }

        // Inner exceptions are searched in order and the first non-null result wins; the
        // aggregate's own Data is not inspected.
        if (error is AggregateException aggregate)
        {
            foreach (var inner in aggregate.InnerExceptions)
            {
                var failure = Find(inner, seen);
                if (failure != null)
                {
                    return failure;
                }
            }

            return null;
        }

        // Only the inner exception is searched. A TargetInvocationException with no inner falls
        // through and is returned as the failure itself.
        if (error is TargetInvocationException &&
            error.InnerException != null)
        {
            return Find(error.InnerException, seen);
        }

        // Any non-cancellation exception is itself the failure.
        if (error is not OperationCanceledException)
        {
            return error;
        }

        foreach (var key in FailureKeys)
        {
            if (error.Data[key] is Exception failure)
            {
                // The stored exception is searched first. A plain exception comes straight back
                // unchanged, so the wrappers below apply only when it is a cancellation with
                // nothing further in it, or one already visited.
                var nested = Find(failure, seen);
                if (nested != null)
                {
                    return nested;
                }

                // Example: a key such as "CC3D.Tiling.FinalStopFailure" ends in "StopFailure" and
                // is wrapped. Keys ending in "ExecutionFailure" fall through to the next key
                // instead.
                if (key.EndsWith("StopFailure", StringComparison.Ordinal) ||
                    key.EndsWith(
                        "CleanupFailure",
                        StringComparison.Ordinal))
                {
                    return new InvalidOperationException(
                        "CC3D stop cleanup did not complete.",
                        failure);
                }

                if (key == "CC3D.Output.OriginReturnFailure" ||
                    key == "CC3D.Output.OriginReturnPolicyFailure")
                {
                    return new InvalidOperationException(
                        "CC3D origin return did not complete.",
                        failure);
                }
            }
        }

        // A missing entry or a non-bool value becomes null, so only an explicit true counts.
        var wireUncertain =
            error.Data["CC3D.List.WireUncertain"] as bool?;

        if (wireUncertain == true)
        {
            var verified =
                error.Data["CC3D.List.TransportVerified"] as bool?;

            // A wire-uncertain list only counts as settled when TransportVerified is explicitly
            // true.
            if (verified != true)
            {
                return new IOException(
                    "CC3D communication completion is uncertain.",
                    error);
            }
        }

        // These two flags have no verification entry, so true alone yields the IO failure.
        if ((error.Data["CC3D.Home.WireUncertain"] as bool?) == true ||
            (error.Data["CC3D.IoWrite.WireUncertain"] as bool?) == true)
        {
            return new IOException(
                "CC3D communication completion is uncertain.",
                error);
        }

        // A cancellation with no evidence continues only into an inner cancellation; otherwise
        // null marks a genuine cancellation.
        return error.InnerException is OperationCanceledException cancellation
            ? Find(cancellation, seen)
            : null;
    }

    /// <summary>
    /// True when a cancellation sits at the top, behind a TargetInvocationException, or in any
    /// inner of an aggregate; a null inner gives false.
    /// </summary>
    private static bool IsCancellationEnvelope(Exception error)
    {
        if (error is OperationCanceledException)
        {
            return true;
        }

        if (error is TargetInvocationException)
        {
            return IsCancellationEnvelope(error.InnerException);
        }

        if (error is AggregateException aggregate)
        {
            foreach (var inner in aggregate.InnerExceptions)
            {
                if (IsCancellationEnvelope(inner))
                {
                    return true;
                }
            }
        }

        return false;
    }

    internal static Exception Resolve(Exception error)
    {
        // For non-cancellation input, Find returns the same instance, so the reference check below
        // skips tagging.
        var failure = Find(error);
        if (failure != null &&
            IsCancellationEnvelope(error) &&
            !ReferenceEquals(failure, error) &&
            !failure.Data.Contains(
                "CC3D.Tiling.CancellationEvidence"))
        {
            // Only the first Resolve tags the failure; later calls see the key and skip recording
            // the evidence again.
            failure.Data["CC3D.Tiling.CancellationEvidence"] =
                error;
            TiledMarkingErrorText.RecordCancellationEvidence(
                error,
                "UI.CC3D.MarkingCancellationFault");
        }

        return failure;
    }

    internal static void ThrowIfPresent(
        OperationCanceledException error)
    {
        var failure = Resolve(error);
        if (failure != null)
        {
            // The failure is rethrown with its original stack trace; when Find found nothing, the
            // method returns normally and the caller handles the cancellation.
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }
}
