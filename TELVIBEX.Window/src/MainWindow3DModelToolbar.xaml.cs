/*
 * Lets the 3D model toolbar be dragged by its grip and then docked, floated or moved. A press
 * records the start point and the toolbar's logical size. Once the pointer moves more than 10 DIP,
 * a preview window follows the cursor and shows dock outlines computed by MainWindow. On release
 * the preview closes and the toolbar docks, starts floating, or moves its floating window.
 * UpdateDragPreview and FinishDrag share _lastPanelDockTarget and _lastDetectedDockPosition.
 * Floating moves ToolbarContent into a FloatingToolbarWindow and collapses this control, and every
 * path out of floating puts the content back before the window is closed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
    /// <summary>
    ///     3DModel 工具栏 - 可拖动到左/右/上/下边缘或面板侧面停靠，
    ///     在其他位置松开则创建浮动窗口
    /// </summary>
    public partial class MainWindow3DModelToolbar : System.Windows.Controls.UserControl
    {
        /// <summary>
        ///     手动拖动状态
        /// </summary>
        private bool _isDragging;
        /// <summary>
        /// Local coordinates of the press, compared against later mouse positions to detect the 10
        /// DIP drag threshold.
        /// </summary>
        private Point _dragStartPoint;
        /// <summary>
        /// Screen position of the press in DIP, the same unit as Window Left/Top, used to centre
        /// the first preview placement.
        /// </summary>
        private Point _dragStartScreenPos;

        /// <summary>
        ///     浮动窗口引用
        /// </summary>
        private FloatingToolbarWindow _floatingWindow;

        /// <summary>
        ///     是否处于浮动状态
        /// </summary>
        private bool _isFloating;

        /// <summary>
        ///     拖动预览窗口
        /// </summary>
        private ToolbarDragPreviewWindow _dragPreviewWindow;

        /// <summary>
        ///     启动拖动时工具栏的实际尺寸（DIP）
        ///     浮动状态下本控件 ActualWidth/Height 为 0，需单独保存
        /// </summary>
        private double _toolbarWidth;
        private double _toolbarHeight;

        /// <summary>
        ///     最近一次检测到的面板停靠目标（拖动到面板侧面时有效）
        /// </summary>
        private MainWindow.PanelDockTarget _lastPanelDockTarget;

        /// <summary>
        ///     最近一次检测到的停靠位置（含 PanelSide），用于 FinishDrag 停靠
        /// </summary>
        private MainWindow.ToolbarDockPosition _lastDetectedDockPosition = MainWindow.ToolbarDockPosition.None;

        public MainWindow3DModelToolbar()
        {
            InitializeComponent();
            
            // 监听鼠标捕获变化，确保拖动中被取消后状态能够正确重置
            DragGrip.LostMouseCapture += DragGrip_LostMouseCapture;
        }

        /// <summary>
        ///     是否处于浮动状态
        /// </summary>
        public bool IsFloating => _isFloating;

        /// <summary>
        ///     重置工具栏到初始状态
        /// </summary>
        public void Reset()
        {
            // Floating is ended first so the content is back inside this control before it is
            // shown and forced horizontal.
            if (_isFloating)
            {
                StopFloating();
            }
            Visibility = Visibility.Visible;
            MainWindow.SetToolbarOrientation(this, Orientation.Horizontal);
        }
        
        /// <summary>
        ///     隐藏工具栏
        /// </summary>
        public void HideToolbar()
        {
            // StopFloating closes the floating window, so a hidden toolbar does not leave its
            // content showing in a separate window.
            if (_isFloating)
            {
                StopFloating();
            }
            Visibility = Visibility.Collapsed;

            // 刷新统一工具栏容器的显示状态
            MainWindow.Current?.UpdateToolbarRowsVisibility();
        }
        
        /// <summary>
        ///     显示工具栏
        /// </summary>
        public void ShowToolbar()
        {
            Visibility = Visibility.Visible;

            // 刷新统一工具栏容器的显示状态
            MainWindow.Current?.UpdateToolbarRowsVisibility();
        }

        #region 拖动逻辑

        /// <summary>
        /// Pressing only arms the drag; no preview exists until the cursor moves past the
        /// threshold, so a plain click releases through FinishDrag's early return with no visible
        /// change.
        /// </summary>
        private void DragGrip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            _isDragging = true;
            _dragStartPoint = e.GetPosition(this);
            // Converted to screen DIP so it can be used directly as a window position for the
            // preview.
            _dragStartScreenPos = DpiHelper.PointToScreenDip(this, _dragStartPoint);

            // 保存工具栏尺寸并初始化预览窗口
            if (_isFloating && _floatingWindow != null)
            {
                // 浮动状态：使用 FloatingToolbarWindow 的实际尺寸
                _toolbarWidth = _floatingWindow.ActualWidth;
                _toolbarHeight = _floatingWindow.ActualHeight;
            }
            else
            {
                // 停靠状态：按当前停靠位置将 ActualWidth/Height 换算为逻辑尺寸（DIP）
                // 左/右/侧面停靠时工具栏作为侧边面板，ActualWidth/Height 在 WPF 布局中是交换的，需换算回逻辑尺寸
                var curDockPos = MainWindow.Current?.GetToolbarCurrentDockPosition(this)
                                   ?? MainWindow.ToolbarDockPosition.Top;
                // Vertical docks swap the sizes back to horizontal-layout values. For example,
                // docked Left with ActualWidth 40 and ActualHeight 300 gives _toolbarWidth 300 and
                // _toolbarHeight 40. With no MainWindow.Current the position counts as Top and the
                // sizes are used as they are.
                var isVerticalDock =
                    curDockPos == MainWindow.ToolbarDockPosition.Left ||
                    curDockPos == MainWindow.ToolbarDockPosition.Right ||
                    curDockPos == MainWindow.ToolbarDockPosition.PanelSide;

                _toolbarWidth  = isVerticalDock ? ActualHeight : ActualWidth;
                _toolbarHeight = isVerticalDock ? ActualWidth  : ActualHeight;
            }

            // Capturing the mouse keeps MouseMove and MouseLeftButtonUp arriving at the grip after
            // the pointer leaves it.
            DragGrip.CaptureMouse();
            e.Handled = true;
        }

        private void DragGrip_MouseMove(object sender, MouseEventArgs e)
        {
            // A move with the button already up while still flagged as dragging means the release
            // never reached the grip, so the drag is cancelled rather than left armed.
            if (!_isDragging || e.LeftButton != MouseButtonState.Pressed)
            {
                // 如果鼠标移出窗口时拖动已经被取消（lost capture），重置状态
                if (_isDragging && e.LeftButton != MouseButtonState.Pressed)
                {
                    CancelDrag();
                }
                return;
            }

            var currentPoint = e.GetPosition(this);
            // The delta is measured in this control's coordinates. A move of (6, 12) exceeds 10 on
            // Y and starts the preview, while (6, 8) does not.
            var delta = currentPoint - _dragStartPoint;

            // 检测拖动开始
            if (_dragPreviewWindow == null)
            {
                // 判断是否移出工具栏区域
                if (Math.Abs(delta.X) > 10 || Math.Abs(delta.Y) > 10)
                {
                    // 开始拖动：显示预览窗口
                    StartDragPreview();
                }
            }

            // 更新预览窗口位置
            if (_dragPreviewWindow != null)
            {
                // 将当前点转换为屏幕坐标
                var screenPos = DpiHelper.PointToScreenDip(this, e.GetPosition(this));
                // The screen point is taken from the event itself, so the preview tracks the
                // cursor rather than an accumulated delta.
                UpdateDragPreview(screenPos);
            }
        }

        private void DragGrip_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A release without a matching press on the grip is ignored.
            if (!_isDragging)
            {
                return;
            }

            var mouseScreenPos = DpiHelper.PointToScreenDip(this, e.GetPosition(this));
            FinishDrag(mouseScreenPos);
            e.Handled = true;
        }

        #endregion
        /// <summary>
        /// Creates the preview centred on the press point. A press at (500, 300) with a 200 x 40
        /// toolbar places it at (400, 280).
        /// </summary>
        private void StartDragPreview()
        {
            _dragPreviewWindow = new ToolbarDragPreviewWindow
            {
                Owner = MainWindow.Current
            };

            // 使用拖动开始时保存的工具栏尺寸（UserControl 在停靠状态下 ActualWidth/Height 为实际显示尺寸）
            _dragPreviewWindow.SetSize(_toolbarWidth, _toolbarHeight);
            _dragPreviewWindow.SetMode(ToolbarDragPreviewWindow.PreviewMode.FreeDrag);
            _dragPreviewWindow.SetPosition(
                _dragStartScreenPos.X - _toolbarWidth / 2,
                _dragStartScreenPos.Y - _toolbarHeight / 2);

            _dragPreviewWindow.Show();
        }

        /// <summary>
        /// Checks dock targets in a fixed order: panel side first, then Left/Right, then
        /// Top/Bottom, then free drag. Every call overwrites _lastPanelDockTarget and
        /// _lastDetectedDockPosition, so FinishDrag acts on whatever the last move showed. When
        /// MainWindow returns no rectangle or Rect.Empty, the preview goes back to free-drag mode
        /// centred on the cursor, and a release then does not dock.
        /// </summary>
        private void UpdateDragPreview(Point screenPos)
        {
            if (_dragPreviewWindow == null)
            {
                return;
            }

            var mainWindow = MainWindow.Current;
            if (mainWindow == null)
            {
                return;
            }

            // 优先检测面板侧面停靠目标（与主工具栏拖动预览保持一致）
            var panelTarget = mainWindow.GetPanelDockTarget(screenPos);
            if (panelTarget != null)
            {
                _lastPanelDockTarget = panelTarget;
                // PanelSide is recorded alongside the target so FinishDrag's panel branch sees a
                // consistent state.
                _lastDetectedDockPosition = MainWindow.ToolbarDockPosition.PanelSide;

                var panelPreviewRect = mainWindow.GetPanelDockPreviewRect(screenPos, _toolbarWidth, _toolbarHeight, panelTarget, this);
                if (panelPreviewRect.HasValue && panelPreviewRect.Value != Rect.Empty)
                {
                    _dragPreviewWindow.UpdateDockPreview(panelPreviewRect.Value);
                }
                else
                {
                    _dragPreviewWindow.RestoreFreeDragMode(_toolbarWidth, _toolbarHeight);
                    _dragPreviewWindow.SetPosition(screenPos.X - _toolbarWidth / 2, screenPos.Y - _toolbarHeight / 2);
                }
                // Returning here keeps the edge checks below from overwriting the panel target
                // chosen for this move.
                return;
            }

            // 获取停靠方向
            _lastPanelDockTarget = null;
            // The panel target was cleared just above because FinishDrag tests it before the edge
            // positions, and a stale target from an earlier move would otherwise win.
            var dockPos = mainWindow.GetDockPosition(screenPos);
            _lastDetectedDockPosition = dockPos;

            if (dockPos == MainWindow.ToolbarDockPosition.Left || dockPos == MainWindow.ToolbarDockPosition.Right)
            {
                // 侧边停靠：显示停靠预览
                var sidePreviewRect = mainWindow.GetSideDockPreviewRect(screenPos, _toolbarWidth, _toolbarHeight, dockPos, this);
                if (sidePreviewRect.HasValue && sidePreviewRect.Value != Rect.Empty)
                {
                    _dragPreviewWindow.UpdateDockPreview(sidePreviewRect.Value);
                }
                else
                {
                    _dragPreviewWindow.RestoreFreeDragMode(_toolbarWidth, _toolbarHeight);
                    _dragPreviewWindow.SetPosition(
                        screenPos.X - _toolbarWidth / 2,
                        screenPos.Y - _toolbarHeight / 2);
                }
            }
            else if (dockPos == MainWindow.ToolbarDockPosition.Top || dockPos == MainWindow.ToolbarDockPosition.Bottom)
            {
                // 上/下边缘停靠：显示停靠预览（带实际计算尺寸）
                var hPreviewRect = mainWindow.GetHorizontalDockPreviewRectWithSize(screenPos, _toolbarWidth, _toolbarHeight, dockPos, this);
                if (hPreviewRect.HasValue && hPreviewRect.Value != Rect.Empty)
                {
                    _dragPreviewWindow.UpdateDockPreview(hPreviewRect.Value);
                }
                else
                {
                    _dragPreviewWindow.RestoreFreeDragMode(_toolbarWidth, _toolbarHeight);
                    _dragPreviewWindow.SetPosition(
                        screenPos.X - _toolbarWidth / 2,
                        screenPos.Y - _toolbarHeight / 2);
                }
            }
            else
            {
                // 浮动模式或 None：显示自由拖动预览
                _dragPreviewWindow.RestoreFreeDragMode(_toolbarWidth, _toolbarHeight);
                _dragPreviewWindow.SetPosition(
                    screenPos.X - _toolbarWidth / 2,
                    screenPos.Y - _toolbarHeight / 2);
            }
        }

        /// <summary>
        /// The preview's mode at release decides whether to dock, and the last recorded target
        /// decides where. dockPos, recomputed at the release point, is used only for the free-drop
        /// branch. A release whose preview was in free mode but whose point is over an edge matches
        /// no branch and leaves the toolbar unchanged.
        /// </summary>
        private void FinishDrag(Point screenPos)
        {
            // Clearing the flag before releasing capture matters, because ReleaseMouseCapture
            // raises LostMouseCapture, and with the flag still set CancelDrag would close the
            // preview before its mode is read.
            _isDragging = false;
            DragGrip.ReleaseMouseCapture();

            // 如果预览窗口未初始化或已提前关闭，直接返回
            if (_dragPreviewWindow == null)
            {
                // Reached by a click, or by a drag that never passed the threshold.
                return;
            }

            var mainWindow = MainWindow.Current;
            // Uses None when there is no main window, which sends a release with a free-mode
            // preview to the floating branch.
            var dockPos = mainWindow?.GetDockPosition(screenPos) ?? MainWindow.ToolbarDockPosition.None;

            // 捕获预览状态后关闭预览窗口
            var wasPreview = _dragPreviewWindow.CurrentMode == ToolbarDragPreviewWindow.PreviewMode.DockPreview;
            // wasPreview is read on the line above, before Close, because the window is discarded
            // here.
            _dragPreviewWindow.Close();
            // Cleared so CancelDrag and the next drag do not touch the closed window.
            _dragPreviewWindow = null;

            // 面板侧面停靠
            if (wasPreview && _lastPanelDockTarget != null)
            {
                // A floating toolbar must first take its content back from the floating window,
                // while a docked one is handed straight to MainWindow.
                if (_isFloating)
                {
                    StopFloatingForPanelDock(_lastPanelDockTarget, screenPos);
                }
                else
                {
                    mainWindow?.DockToolbarToPanel(this, _lastPanelDockTarget, screenPos);
                }
            }
            else if (wasPreview && (_lastDetectedDockPosition == MainWindow.ToolbarDockPosition.Left || _lastDetectedDockPosition == MainWindow.ToolbarDockPosition.Right))
            {
                // 侧边停靠
                if (_isFloating)
                {
                    StopFloatingForSideDock(_lastDetectedDockPosition, screenPos);
                }
                else
                {
                    mainWindow?.DockToolbarToSide(this, _lastDetectedDockPosition, screenPos);
                }
            }
            else if (wasPreview && (_lastDetectedDockPosition == MainWindow.ToolbarDockPosition.Top || _lastDetectedDockPosition == MainWindow.ToolbarDockPosition.Bottom))
            {
                // 上/下边缘停靠（置底时使用带预览尺寸计算的方法，确保 U 型布局 Row2 正确）
                if (_isFloating)
                {
                    StopFloatingAtPosition(screenPos);
                }
                else
                {
                    mainWindow?.DockToolbarAtPosition(this, screenPos);
                    // Row visibility is refreshed after a Top/Bottom dock, matching
                    // StopFloatingAtPosition.
                    mainWindow?.UpdateToolbarRowsVisibility();
                }
            }
            else if (dockPos == MainWindow.ToolbarDockPosition.None)
            {
                // 自由拖动：浮动或移动浮动窗口
                if (!_isFloating)
                {
                    // 没松开在停靠位置，且不是浮动状态 → 自动浮动
                    StartFloatingAtPosition(screenPos);
                    // Returns at once because the floating window is already placed at the release
                    // point.
                    return;
                }

                // 已经在浮动状态，只更新位置
                if (_floatingWindow != null)
                {
                    // Centres the existing floating window on the release point using the size
                    // saved at press time.
                    _floatingWindow.Left = screenPos.X - _toolbarWidth / 2;
                    _floatingWindow.Top = screenPos.Y - _toolbarHeight / 2;
                }
            }
        }

        /// <summary>
        ///     鼠标捕获丢失时取消拖动
        /// </summary>
        private void DragGrip_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (_isDragging)
            {
                // Covers capture taken away by something else, such as another window or the
                // system, while the button is down.
                CancelDrag();
            }
        }

        /// <summary>
        ///     取消当前拖动状态
        /// </summary>
        private void CancelDrag()
        {
            // Cancelling drops the preview without docking or moving anything, so the toolbar
            // stays where it was.
            _isDragging = false;
            DragGrip.ReleaseMouseCapture();
            if (_dragPreviewWindow != null)
            {
                _dragPreviewWindow.Close();
                _dragPreviewWindow = null;
            }
        }

        #region 浮动窗口管理

        /// <summary>
        ///     在指定位置开始浮动
        /// </summary>
        private void StartFloatingAtPosition(Point screenPos)
        {
            // Guards against creating a second floating window and orphaning the first.
            if (_isFloating)
                return;

            _isFloating = true;
            // The toolbar is made horizontal before its content moves, so the floating window
            // receives the horizontal layout.
            MainWindow.SetToolbarOrientation(this, Orientation.Horizontal);

            // 从面板列表中移除
            MainWindow.Current?.RemoveToolbarFromSidePanelsPublic(this);
            // The toolbar leaves the side panel lists, and the side panels are then re-evaluated,
            // possibly hiding one that is now empty.
            MainWindow.Current?.UpdateSidePanelVisibility();

            // 创建浮动窗口
            _floatingWindow = new FloatingToolbarWindow
            {
                Title = Tr.T("MW_Toolbar3DModel"),
                Owner = MainWindow.Current,
                Left = screenPos.X - _toolbarWidth / 2,
                Top = screenPos.Y - _toolbarHeight / 2
            };

            // 将内容移到浮动窗口
            var content = ToolbarContent;
            // A WPF element can have only one logical parent, so the content is detached from its
            // Panel before SetContent. If its parent is not a Panel, the cast yields null and
            // nothing is removed.
            var currentParent = content.Parent as System.Windows.Controls.Panel;
            currentParent?.Children.Remove(content);
            _floatingWindow.SetContent(content);

            // Both subscriptions are removed again in RestoreFloatingContent.
            _floatingWindow.Closed += FloatingWindow_Closed;
            _floatingWindow.RequestDock += FloatingWindow_RequestDock;

            // The now-empty control is collapsed and the toolbar rows are refreshed before the
            // window appears.
            Visibility = Visibility.Collapsed;
            // 刷新统一工具栏容器的显示状态
            MainWindow.Current?.UpdateToolbarRowsVisibility();
            _floatingWindow.Show();
        }

        /// <summary>
        ///     侧边停靠：结束浮动并停靠到左/右边缘
        /// </summary>
        private void StopFloatingForSideDock(MainWindow.ToolbarDockPosition dockPos, Point? screenPos = null)
        {
            // Follows the same exit order as the other StopFloating variants: restore content,
            // close, drop the reference, clear the flag. RestoreFloatingContent unsubscribes
            // Closed first, so this Close does not run FloatingWindow_Closed, which would collapse
            // the control.
            if (!_isFloating || _floatingWindow == null) return;

            RestoreFloatingContent();
            _floatingWindow.Close();
            _floatingWindow = null;
            _isFloating = false;

            Visibility = Visibility.Visible;

            // screenPos is null when called from FloatingWindow_RequestDock.
            MainWindow.Current?.DockToolbarToSide(this, dockPos, screenPos);
        }
        /// <summary>
        ///     面板侧面停靠：结束浮动并停靠到指定面板侧面
        /// </summary>
        private void StopFloatingForPanelDock(MainWindow.PanelDockTarget target, Point? screenPos = null)
        {
            if (!_isFloating || _floatingWindow == null) return;

            RestoreFloatingContent();
            _floatingWindow.Close();
            _floatingWindow = null;
            _isFloating = false;

            Visibility = Visibility.Visible;

            MainWindow.Current?.DockToolbarToPanel(this, target, screenPos);
        }

        /// <summary>
        ///     上/下边缘停靠：结束浮动并按指定位置停靠
        ///     调用带预览尺寸的 DockToolbarAtPosition 路径，
        ///     并在最后统一调用 UpdateToolbarRowsVisibility() 确保 U 型布局 Row2 覆盖所有停靠状态。
        /// </summary>
        private void StopFloatingAtPosition(Point screenPos)
        {
            if (!_isFloating || _floatingWindow == null) return;

            RestoreFloatingContent();
            _floatingWindow.Close();
            _floatingWindow = null;
            _isFloating = false;

            Visibility = Visibility.Visible;
            // Made horizontal before DockToolbarAtPosition lays it out in a top or bottom row.
            MainWindow.SetToolbarOrientation(this, Orientation.Horizontal);

            // 调用带实际尺寸计算的停靠路径
            MainWindow.Current?.DockToolbarAtPosition(this, screenPos);

            // 统一刷新行可见性
            MainWindow.Current?.UpdateToolbarRowsVisibility();
        }

        /// <summary>
        ///     停止浮动
        /// </summary>
        private void StopFloating()
        {
            // Does nothing unless the toolbar is floating and the window still exists.
            if (!_isFloating || _floatingWindow == null)
                return;

            RestoreFloatingContent();
            _floatingWindow.Close();
            _floatingWindow = null;
            _isFloating = false;

            Visibility = Visibility.Visible;
            // 刷新统一工具栏容器的显示状态
            MainWindow.Current?.UpdateToolbarRowsVisibility();
        }

        /// <summary>
        ///     将浮动窗口中的内容恢复到工具栏控件并移除对浮动窗口的事件订阅
        /// </summary>
        private void RestoreFloatingContent()
        {
            // Puts the content back into the panel that holds DragGrip, not necessarily into the
            // panel it was taken from. The Contains check prevents adding it twice. If the content
            // is not a StackPanel, the events are still unsubscribed but nothing is reattached.
            if (_floatingWindow == null)
                return;

            // 取消订阅事件
            _floatingWindow.Closed -= FloatingWindow_Closed;
            _floatingWindow.RequestDock -= FloatingWindow_RequestDock;

            // 将 StackPanel 放回工具栏控件
            if (_floatingWindow.GetContent() is not System.Windows.Controls.StackPanel contentPanel)
                return;

            if (DragGrip.Parent is System.Windows.Controls.Panel currentParent
                && !currentParent.Children.Contains(contentPanel))
            {
                currentParent.Children.Add(contentPanel);
            }
        }

        /// <summary>
        ///     浮动窗口请求停靠
        /// </summary>
        private void FloatingWindow_RequestDock(object sender, DockRequestEventArgs e)
        {
            // Requests are handled in this order: auto-dock, then Left/Right, then a panel side
            // that has a target, then a positioned dock for everything else.
            if (e.IsAutoDock)
            {
                // 自动停靠
                MainWindow.SetToolbarOrientation(this, Orientation.Horizontal);

                // For auto-dock, floating ends before DockToolbarAuto so the control is visible
                // again. The width passed is the size saved at the last press, or ActualWidth if
                // no drag has ever set it (0).
                StopFloating();
                // 使用拖动开始时记录的工具栏宽度（DIP）
                MainWindow.Current?.DockToolbarAuto(this, _toolbarWidth > 0 ? _toolbarWidth : ActualWidth);
            }
            else if (e.SideDockPosition == MainWindow.ToolbarDockPosition.Left ||
                     e.SideDockPosition == MainWindow.ToolbarDockPosition.Right)
            {
                // No screen position is passed, so the side dock runs without a drop point.
                StopFloatingForSideDock(e.SideDockPosition);
            }
            else if (e.SideDockPosition == MainWindow.ToolbarDockPosition.PanelSide
                     && e.PanelDockTarget != null)
            {
                // The request's DockPosition is passed as the drop point on the panel.
                StopFloatingForPanelDock(e.PanelDockTarget, e.DockPosition);
            }
            else
            {
                // 其余情况走 DockToolbarAtPosition 路径，按请求位置停靠
                if (_floatingWindow != null)
                {
                    // Without a window, StopFloatingAtPosition would return at its guard, so
                    // StopFloating is used instead.
                    StopFloatingAtPosition(e.DockPosition);
                }
                else
                {
                    StopFloating();
                }
            }
        }

        /// <summary>
        ///     浮动窗口关闭（用户点击标题栏自带 X 关闭时触发，非程序调用）
        /// </summary>
        private void FloatingWindow_Closed(object sender, EventArgs e)
        {
            // Runs only while still subscribed, meaning the window closed without
            // RestoreFloatingContent being called first.
            if (!_isFloating)
                return;

            // The flag is cleared before the content is restored, so any other floating check made
            // during restoration sees the toolbar as no longer floating.
            _isFloating = false;
            RestoreFloatingContent();
            _floatingWindow = null;
            // Unlike the docking paths, the control is collapsed here, so closing the floating
            // window hides the toolbar until ShowToolbar or Reset.
            Visibility = Visibility.Collapsed;
            // 刷新统一工具栏容器的显示状态
            MainWindow.Current?.UpdateToolbarRowsVisibility();
        }

        #endregion
    }
}
