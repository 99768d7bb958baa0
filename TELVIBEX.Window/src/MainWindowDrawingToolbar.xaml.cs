/*
 * Lets the drawing toolbar be dragged by its grip and then docked at the main window's top,
 * bottom, left or right, docked beside a side panel, or left floating in its own window. A left
 * press on the grip captures the mouse and records the toolbar size. Movement of more than 10 DIPs
 * opens a preview window, whose mode and rectangle come from MainWindow's hit-test methods. On
 * release, the preview mode and the last detected position decide whether to dock or float. To
 * float, ToolbarContent moves into a FloatingToolbarWindow and this control collapses. Each stop
 * path moves the content back into the grip's parent panel, unhooks the window's events and closes
 * it, and some paths then ask MainWindow to dock. Closing the floating window by hand instead
 * hides the toolbar and clears the menu state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Window;
using TELVIBEX.Resources.Localization;
using ToolbarDockPosition = TELVIBEX.Window.MainWindow.ToolbarDockPosition;

namespace TELVIBEX.Window
{
    /// <summary>
    /// 绘图工具栏 UserControl
    /// 支持浮动模式和吸附模式
    /// </summary>
    public partial class MainWindowDrawingToolbar : UserControl
    {
        // 拖拽状态
        private bool _isDragging;
        /// <summary>
        /// Grip press position in this control's coordinates; every move is measured against it to
        /// apply the 10 DIP start threshold.
        /// </summary>
        private Point _dragStartPoint;
        /// <summary>
        /// Same press point in screen DIPs; used only to centre the first preview frame.
        /// </summary>
        private Point _dragStartScreenPos;
        /// <summary>
        /// Non-null only while floating; this window holds ToolbarContent during that time.
        /// </summary>
        private FloatingToolbarWindow _floatingWindow;
        /// <summary>
        /// Set by StartFloatingAtPosition and cleared by every stop path and by
        /// FloatingWindow_Closed; the stop methods check it together with _floatingWindow.
        /// </summary>
        private bool _isFloating; // 当前是否处于浮动模式
        /// <summary>
        /// Exists only from the first move past the threshold until FinishDrag or CancelDrag closes
        /// it.
        /// </summary>
        private ToolbarDragPreviewWindow _dragPreviewWindow; // 拖拽预览窗口
        /// <summary>
        /// Captured at press time in horizontal terms; it sizes the preview and centres windows on
        /// the cursor.
        /// </summary>
        private double _toolbarWidth;
        private double _toolbarHeight;
        /// <summary>
        /// Non-null only while the latest preview update found a panel target; FinishDrag gives it
        /// priority over the four directions.
        /// </summary>
        private MainWindow.PanelDockTarget _lastPanelDockTarget; // 最后检测到的侧栏停靠目标
        /// <summary>
        /// Kept after the preview closes because FinishDrag cannot detect PanelSide again at that
        /// point.
        /// </summary>
        private ToolbarDockPosition _lastDetectedDockPosition = ToolbarDockPosition.None; // 最后检测到的停靠位置（用于拖拽到侧面）

        public MainWindowDrawingToolbar()
        {
            InitializeComponent();
            // The select button's Tag follows a selection-state binding built from the current
            // interactive context, so the button can reflect that state without code here.
            BindingOperations.SetBinding(DrawingSelectTool, Button.TagProperty, VerticalToolboxPanel.CreateSelectionStateBinding(InteractiveContext.Current));

            // 监听鼠标捕获丢失（Alt+Tab、Win+D、强制刷新等场景）
            DragGrip.LostMouseCapture += DragGrip_LostMouseCapture;

            Loaded += _OnLoaded;
            Unloaded += _OnUnloaded;
        }

        private void _OnLoaded(object sender, RoutedEventArgs e)
        {

        }

        private void _OnUnloaded(object sender, RoutedEventArgs e)
        {

        }

        #region 拖拽功能

        /// <summary>
        /// 开始拖拽（从拖拽把手）
        /// </summary>
        private void DragGrip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Ignores presses where the left button is not actually down.
            if (e.LeftButton != MouseButtonState.Pressed)
                return;

            _isDragging = true;
            _dragStartPoint = e.GetPosition(this);
            // Stored in screen DIPs so it can be compared with later positions from DpiHelper on
            // any monitor scale.
            _dragStartScreenPos = DpiHelper.PointToScreenDip(this, _dragStartPoint);

            // 保存工具栏尺寸
            if (_isFloating && _floatingWindow != null)
            {
                // A floating window already wraps the content, so its own size is the footprint to
                // preview.
                _toolbarWidth = _floatingWindow.ActualWidth;
                _toolbarHeight = _floatingWindow.ActualHeight;
            }
            else
            {
                // 吸附模式：根据工具栏实际方向获取宽高
                var dockPos = MainWindow.Current?.GetToolbarCurrentDockPosition(this) ?? ToolbarDockPosition.Top;
                // The default is Top when there is no main window. When docked vertically, the
                // sizes are swapped back. For example, a 40×400 vertical toolbar gives
                // _toolbarWidth 400 and _toolbarHeight 40, so the preview keeps the horizontal
                // footprint.
                if (dockPos == ToolbarDockPosition.Left || dockPos == ToolbarDockPosition.Right ||
                    dockPos == ToolbarDockPosition.PanelSide)
                {
                    // 侧栏模式：宽=控件高度，高=控件宽度
                    _toolbarWidth = ActualHeight;
                    _toolbarHeight = ActualWidth;
                }
                else
                {
                    // 顶部/底部模式：宽=控件宽度，高=控件高度
                    _toolbarWidth = ActualWidth;
                    _toolbarHeight = ActualHeight;
                }
            }

            // Capturing the mouse keeps move and up events coming to the grip while the cursor is
            // outside it. It also makes LostMouseCapture fire when focus is taken away.
            DragGrip.CaptureMouse();
            // If this event bubbled further, the parent DockableToolbar would also start its own
            // drag.
            e.Handled = true; // 阻止事件冒泡，避免触发DockableToolbar的拖拽处理
        }

        /// <summary>
        /// 拖拽移动
        /// </summary>
        private void DragGrip_MouseMove(object sender, MouseEventArgs e)
        {
            // A drag can only continue while both the drag flag is set and the button is held.
            if (!_isDragging || e.LeftButton != MouseButtonState.Pressed)
            {
                // 如果仍有拖拽状态但鼠标已松开（不应发生，因为已捕获鼠标，但加防御性处理）
                if (_isDragging && e.LeftButton != MouseButtonState.Pressed)
                {
                    // Clears the flag, releases capture and closes any preview without changing
                    // the dock mode.
                    CancelDrag();
                }
                return;
            }

            var currentPos = e.GetPosition(this);
            // The offset from the press point in control coordinates decides whether a real drag
            // has started.
            var delta = currentPos - _dragStartPoint;

            // 如果还没有预览窗口，检查是否需要开始自由拖拽预览
            if (_dragPreviewWindow == null)
            {
                // 移动超过一定距离才开始拖拽预览
                if (Math.Abs(delta.X) > 10 || Math.Abs(delta.Y) > 10)
                {
                    // For example, a press at (50,20) and a move to (58,32) gives |dy| = 12 > 10,
                    // so the preview opens; a move to (58,28) would not. A plain click never
                    // creates a preview.
                    StartDragPreview();
                }
            }

            // 如果已有预览窗口，更新预览位置和状态
            if (_dragPreviewWindow != null)
            {
                // 获取相对于当前控件的屏幕DIP坐标
                var screenPos = DpiHelper.PointToScreenDip(this, e.GetPosition(this));
                // Because the grip has captured the mouse, GetPosition stays valid even when the
                // cursor is far outside this control.
                UpdateDragPreview(screenPos);
            }
        }

        /// <summary>
        /// 结束拖拽
        /// </summary>
        private void DragGrip_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDragging)
                return;

            var screenPos = DpiHelper.PointToScreenDip(this, e.GetPosition(this));
            // FinishDrag decides between docking and floating; a release before any preview only
            // ends the drag.
            FinishDrag(screenPos);
            e.Handled = true; // 阻止事件冒泡
        }

        /// <summary>
        /// 开始拖拽预览
        /// </summary>
        private void StartDragPreview()
        {
            // The main window owns the preview, so it stays above that window while the drag runs.
            _dragPreviewWindow = new ToolbarDragPreviewWindow
            {
                Owner = MainWindow.Current
            };

            _dragPreviewWindow.SetSize(_toolbarWidth, _toolbarHeight);
            _dragPreviewWindow.SetMode(ToolbarDragPreviewWindow.PreviewMode.FreeDrag);

            // 初始位置：让鼠标点击位置初始就在工具栏内部（DIP）
            double x = _dragStartScreenPos.X - _toolbarWidth / 2;
            double y = _dragStartScreenPos.Y - _toolbarHeight / 2;
            // Centres the frame on the press point. For example, a press at (300,100) with a
            // 400×40 toolbar puts the frame at (100,80).
            _dragPreviewWindow.SetPosition(x, y);

            _dragPreviewWindow.Show();
        }

        /// <summary>
        /// 更新拖拽预览
        /// </summary>
        /// <param name="screenPos">DPI无关的屏幕DIP坐标</param>
        private void UpdateDragPreview(Point screenPos)
        {
            // The preview may already be closed if capture was lost between events.
            if (_dragPreviewWindow == null)
                return;

            var mainWindow = MainWindow.Current;
            if (mainWindow == null)
                return;

            // 先检测侧栏停靠目标（独立PanelSide，不依赖四方向）
            var panelDockTarget = mainWindow.GetPanelDockTarget(screenPos);
            if (panelDockTarget != null)
            {
                _lastPanelDockTarget = panelDockTarget;
                // Recorded even if no preview rectangle is available, but FinishDrag only docks
                // when the preview is in dock mode.
                _lastDetectedDockPosition = ToolbarDockPosition.PanelSide;

                // 侧栏吸附预览
                var panelPreviewRect = mainWindow.GetPanelDockPreviewRect(screenPos, _toolbarWidth, _toolbarHeight, panelDockTarget, this);
                // A null result or Rect.Empty means no usable dock frame; the preview falls back
                // to free drag centred on the cursor, and a release there will not dock.
                if (panelPreviewRect.HasValue && panelPreviewRect.Value != System.Windows.Rect.Empty)
                {
                    _dragPreviewWindow.UpdateDockPreview(panelPreviewRect.Value);
                }
                else
                {
                    _dragPreviewWindow.RestoreFreeDragMode(_toolbarWidth, _toolbarHeight);
                    _dragPreviewWindow.SetPosition(screenPos.X - _toolbarWidth / 2, screenPos.Y - _toolbarHeight / 2);
                }
                // Returning here skips the edge checks, so panel docking and edge docking are
                // never previewed at the same time.
                return;
            }

            // Cleared so that a target found earlier in the drag cannot win in FinishDrag after
            // the cursor has left it.
            _lastPanelDockTarget = null;

            // 检测普通停靠位置（不含侧栏）
            var dockPos = mainWindow.GetDockPosition(screenPos);
            // Always overwritten here, including with None, so FinishDrag sees only the latest
            // result.
            _lastDetectedDockPosition = dockPos;

            if (dockPos == ToolbarDockPosition.Left || dockPos == ToolbarDockPosition.Right)
            {
                // 侧栏吸附预览
                var previewRect = mainWindow.GetSideDockPreviewRect(screenPos, _toolbarWidth, _toolbarHeight, dockPos, this);
                if (previewRect.HasValue && previewRect.Value != System.Windows.Rect.Empty)
                {
                    _dragPreviewWindow.UpdateDockPreview(previewRect.Value);
                }
                else
                {
                    _dragPreviewWindow.RestoreFreeDragMode(_toolbarWidth, _toolbarHeight);
                    _dragPreviewWindow.SetPosition(screenPos.X - _toolbarWidth / 2, screenPos.Y - _toolbarHeight / 2);
                }
            }
            else if (dockPos == ToolbarDockPosition.Top || dockPos == ToolbarDockPosition.Bottom)
            {
                // 顶部/底部吸附预览（LayoutPanel）
                var previewRect = mainWindow.GetHorizontalDockPreviewRectWithSize(screenPos, _toolbarWidth, _toolbarHeight, dockPos, this);
                if (previewRect.HasValue && previewRect.Value != System.Windows.Rect.Empty)
                {
                    _dragPreviewWindow.UpdateDockPreview(previewRect.Value);
                }
                else
                {
                    _dragPreviewWindow.RestoreFreeDragMode(_toolbarWidth, _toolbarHeight);
                    _dragPreviewWindow.SetPosition(screenPos.X - _toolbarWidth / 2, screenPos.Y - _toolbarHeight / 2);
                }
            }
            else
            {
                // 自由拖拽预览（鼠标点击位置就是工具栏控件当前位置）
                _dragPreviewWindow.RestoreFreeDragMode(_toolbarWidth, _toolbarHeight);
                // With no dock position, the frame is centred on the cursor with the same formula
                // the floating window uses on release.
                _dragPreviewWindow.SetPosition(screenPos.X - _toolbarWidth / 2, screenPos.Y - _toolbarHeight / 2);
            }
        }

        /// <summary>
        /// 完成拖拽
        /// </summary>
        private void FinishDrag(Point screenPos)
        {
            // The flag is cleared before ReleaseMouseCapture. The LostMouseCapture event it raises
            // then does not run CancelDrag and close the preview before its mode is read.
            _isDragging = false;
            DragGrip.ReleaseMouseCapture();

            // With no preview, the drag never passed the threshold, so releasing capture is all
            // that happens.
            if (_dragPreviewWindow != null)
            {
                var mainWindow = MainWindow.Current;
                // 检测停靠位置（包含PanelSide）
                var dockPos = mainWindow?.GetDockPosition(screenPos) ?? ToolbarDockPosition.None;
                // Docking follows what the user last saw: only a preview showing a dock frame
                // leads to docking.
                bool shouldDock = _dragPreviewWindow.CurrentMode == ToolbarDragPreviewWindow.PreviewMode.DockPreview;

                // 保存最近检测到的方向（用于PanelSide分支：_dragPreviewWindow关闭后GetDockPosition返回None）
                var lastDetected = _lastDetectedDockPosition;

                // 隐藏预览窗口
                _dragPreviewWindow.Close();
                // Cleared at once so later mouse events and CancelDrag do not touch the closed
                // window.
                _dragPreviewWindow = null;

                if (shouldDock)
                {
                    // 优先处理侧栏停靠（独立PanelSide方式）
                    if (_lastPanelDockTarget != null)
                    {
                        if (_isFloating)
                        {
                            // A floating toolbar must first have its content returned and its
                            // window closed, which StopFloatingForPanelDock does before docking.
                            StopFloatingForPanelDock(_lastPanelDockTarget, screenPos);
                        }
                        else
                        {
                            mainWindow?.DockToolbarToPanel(this, _lastPanelDockTarget, screenPos);
                        }
                        return;
                    }

                    // 侧栏停靠（四方向 Left/Right）
                    if (lastDetected == ToolbarDockPosition.Left || lastDetected == ToolbarDockPosition.Right)
                    {
                        // 吸附显示左侧或右侧 - 需要先停止浮动
                        if (_isFloating)
                        {
                            // Leaves floating and then docks into the left or right column.
                            StopFloatingForSideDock(lastDetected, screenPos);
                        }
                        else
                        {
                            mainWindow?.DockToolbarToSide(this, lastDetected, screenPos);
                        }
                    }
                    else if (lastDetected == ToolbarDockPosition.Top || lastDetected == ToolbarDockPosition.Bottom)
                    {
                        // 吸附显示顶部或底部
                        if (_isFloating)
                        {
                            // Also resets the orientation to horizontal before docking at the top
                            // or bottom.
                            StopFloatingAtPosition(screenPos);
                        }
                        else
                        {
                            mainWindow?.DockToolbarAtPosition(this, screenPos);
                            // Refreshes which toolbar rows are shown after the toolbar moves
                            // between them.
                            mainWindow?.UpdateToolbarRowsVisibility();
                        }
                    }
                    else if (dockPos == ToolbarDockPosition.None)
                    {
                        // 自由拖拽（GetDockPosition返回None时）
                        if (!_isFloating)
                        {
                            // A dock-mode preview can still end here when no position was
                            // recorded, and the toolbar then starts floating at the release point.
                            StartFloatingAtPosition(screenPos);
                        }
                        else
                        {
                            // 已经是浮动状态，直接显示在指定的屏幕位置
                            if (_floatingWindow != null)
                            {
                                // Already floating, so the existing window is centred on the
                                // release point; for example, (600,300) with 400×40 gives Left 400
                                // and Top 280.
                                _floatingWindow.Left = screenPos.X - _toolbarWidth / 2;
                                _floatingWindow.Top = screenPos.Y - _toolbarHeight / 2;
                            }
                        }
                    }
                }
                else
                {
                    // 继续自由拖拽或取消
                    if (dockPos == ToolbarDockPosition.None)
                    {
                        // 未接近任何停靠位置（距离过远）
                        if (!_isFloating)
                        {
                            // 开始浮动模式
                            StartFloatingAtPosition(screenPos);
                        }
                        else
                        {
                            // 已经是浮动状态，直接移动到新位置
                            if (_floatingWindow != null)
                            {
                                // Reached only without a dock frame and with no dock position. If
                                // GetDockPosition did report a position but no frame was shown,
                                // neither branch runs and the toolbar stays where it was.
                                _floatingWindow.Left = screenPos.X - _toolbarWidth / 2;
                                _floatingWindow.Top = screenPos.Y - _toolbarHeight / 2;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 停止拖拽（拖拽过程中失焦等情况调用）
        /// </summary>
        private void DragGrip_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // 如果正在拖拽，则强制取消拖拽状态（临时预览隐藏，但不撤销模式）
            if (_isDragging)
            {
                // Capture can be lost through Alt+Tab, Win+D or a window change; the drag ends
                // without docking or floating.
                CancelDrag();
            }
        }

        /// <summary>
        /// 取消拖拽
        /// </summary>
        private void CancelDrag()
        {
            // Only the drag state is reset; the floating or docked mode set before the drag is
            // kept.
            _isDragging = false;
            DragGrip.ReleaseMouseCapture();

            if (_dragPreviewWindow != null)
            {
                // 关闭预览窗口
                _dragPreviewWindow.Close();
                _dragPreviewWindow = null;
            }
        }

        #endregion

        #region 实时方向切换（Left/Right 也支持）

        /// <summary>
        /// 直接停靠到指定位置（无需等待 MouseUp）
        /// </summary>
        private void StartFloatingAtPosition(Point screenPos)
        {
            // Returns early so a second floating window is never created over the first.
            if (_isFloating) return;

            _isFloating = true;

            // 设置为垂直方向（PanelSide 模式）
            MainWindow.SetToolbarOrientation(this, System.Windows.Controls.Orientation.Vertical);

            // 通知 MainWindow 将工具栏脱离月依附面板（包括 DocumentExplorer 等）
            MainWindow.Current?.RemoveToolbarFromSidePanelsPublic(this);
            // Removes the toolbar from any side panel before floating and then updates which side
            // panels stay visible.
            MainWindow.Current?.UpdateSidePanelVisibility();

            // 创建浮动窗口
            _floatingWindow = new FloatingToolbarWindow
            {
                Title = Strings.WTitle_DrawingToolbar,
                Owner = MainWindow.Current,  // 设置 Owner 确保窗口跟随主窗口
                Left = screenPos.X - _toolbarWidth / 2,
                Top = screenPos.Y - _toolbarHeight / 2
            };
            // This lets the floating window report panel-side targets through RequestDock.
            _floatingWindow.SupportsPanelDock = true;  // 绘图工具栏支持侧栏停靠

            // 将工具栏条从当前父容器移除（重新设置父容器）
            var toolbarContainer = ToolbarContent;
            var oldContainer = toolbarContainer.Parent as Panel;
            // A WPF element can have only one logical parent, so the content is detached before it
            // goes into the floating window.
            oldContainer?.Children.Remove(toolbarContainer);

            _floatingWindow.SetContent(toolbarContainer);
            _floatingWindow.Closed += FloatingWindow_Closed;
            // Hooking Closed means a manual close hides the toolbar; RequestDock lets the window
            // ask to dock again.
            _floatingWindow.RequestDock += FloatingWindow_RequestDock;

            // 隐藏灰色面板（由 UpdateToolbarRowsVisibility 统一管理）
            Visibility = Visibility.Collapsed;
            // The control is collapsed first so the row refresh sees it as hidden while its
            // content floats.
            MainWindow.Current?.UpdateToolbarRowsVisibility();

            _floatingWindow.Show();
        }

        /// <summary>
        /// 将浮动窗口停靠到侧面 - 先关闭浮动窗口，然后吸附到目标列
        /// </summary>
        private void StopFloatingForSideDock(ToolbarDockPosition dockPos, Point? screenPos = null)
        {
            // Does nothing unless a floating window exists, so repeated or late requests are
            // harmless.
            if (!_isFloating || _floatingWindow == null)
                return;

            _isFloating = false;

            // 将工具栏条从浮动窗口移回灰色面板
            var toolbarContainer = _floatingWindow.GetContent() as StackPanel;
            if (toolbarContainer != null)
            {
                var grayPanel = DragGrip.Parent as Panel;
                // The grip's parent is the panel that held the content before floating; the
                // Contains check prevents adding it twice.
                if (grayPanel != null && !grayPanel.Children.Contains(toolbarContainer))
                {
                    // 先加回原来的灰色面板，保持UI结构完整性
                    grayPanel.Children.Add(toolbarContainer);
                }
            }

            // 解绑并关闭浮动窗口
            _floatingWindow.Closed -= FloatingWindow_Closed;
            // Both handlers are removed before Close. Otherwise FloatingWindow_Closed would run,
            // hide the toolbar and clear the menu state during a normal dock.
            _floatingWindow.RequestDock -= FloatingWindow_RequestDock;
            _floatingWindow.Close();
            _floatingWindow = null;
            // Made visible again before docking so MainWindow places a visible control.
            Visibility = Visibility.Visible;

            // 将工具栏吸附到侧面列
            MainWindow.Current?.DockToolbarToSide(this, dockPos, screenPos);
        }

        /// <summary>
        /// 将浮动窗口停靠到侧栏目标（PanelSide 独立停靠）
        /// 先将工具栏条从浮动窗口移回并关闭浮动窗口，再吸附到侧栏
        /// </summary>
        private void StopFloatingForPanelDock(MainWindow.PanelDockTarget target, Point? screenPos = null)
        {
            if (!_isFloating || _floatingWindow == null)
                return;

            // Cleared before closing the window so any handler still running sees the control as
            // docked.
            _isFloating = false;

            // 将 ToolbarContent 从 _floatingWindow 移回原始灰色面板
            var toolbarContainer = _floatingWindow.GetContent() as StackPanel;
            if (toolbarContainer != null)
            {
                var grayPanel = DragGrip.Parent as Panel;
                if (grayPanel != null && !grayPanel.Children.Contains(toolbarContainer))
                {
                    grayPanel.Children.Add(toolbarContainer);
                }
            }

            // 先解绑并关闭浮动窗口，再吸附到侧栏
            _floatingWindow.Closed -= FloatingWindow_Closed;
            _floatingWindow.RequestDock -= FloatingWindow_RequestDock;
            _floatingWindow.Close();
            _floatingWindow = null;
            Visibility = Visibility.Visible;

            // The optional screenPos is passed through; the auto-dock path calls this without one.
            MainWindow.Current?.DockToolbarToPanel(this, target, screenPos);
        }

        /// <summary>
        /// 悬浮窗口请求停靠（AutoStar 单击或拖拽命中停靠条）
        /// </summary>
        private void FloatingWindow_RequestDock(object? sender, DockRequestEventArgs e)
        {
            // An auto-dock request docks at once, without a preview frame.
            if (e.IsAutoDock)
            {
                // AutoStar: 立即切换到垂直侧栏模式并吸附到左侧
                // 方框预览式停靠由拖拽路径的 UpdateDragPreview() 负责，这里使用立即模式
                var mw = MainWindow.Current;
                if (mw != null)
                {
                    // The panel is activated before its target is looked up by the same name, so
                    // the lookup has a shown panel to find.
                    mw.Docking?.ActivateToolAnchorable("DocumentExplorer");
                }
                var panelTarget = mw?.GetPanelDockTarget("DocumentExplorer");
                // The panel target is used if it exists; otherwise, with a main window, the
                // toolbar docks to the left column.
                if (panelTarget != null)
                {
                    // Vertical orientation is set before the content returns, so it docks already
                    // in column shape.
                    MainWindow.SetToolbarOrientation(this, System.Windows.Controls.Orientation.Vertical);
                    StopFloatingForPanelDock(panelTarget);
                }
                else if (mw != null)
                {
                    MainWindow.SetToolbarOrientation(this, System.Windows.Controls.Orientation.Vertical);
                    StopFloatingForSideDock(ToolbarDockPosition.Left);
                }
                else
                {
                    // 无主窗口：维持顶部，调用统一的自动吸附方法自行判定
                    MainWindow.SetToolbarOrientation(this, System.Windows.Controls.Orientation.Horizontal);
                    StopFloating();
                    mw?.DockToolbarAuto(this, _toolbarWidth > 0 ? _toolbarWidth : ActualWidth);
                }
                return;
            }

            // 拖拽命中停靠条：按 SideDockPosition 执行
            if (e.SideDockPosition == ToolbarDockPosition.Left || e.SideDockPosition == ToolbarDockPosition.Right)
            {
                // A drag onto a left or right dock strip goes straight to the column dock.
                StopFloatingForSideDock(e.SideDockPosition);
            }
            else if (e.SideDockPosition == ToolbarDockPosition.PanelSide && e.PanelDockTarget != null)
            {
                // A panel-side request needs its target; e.DockPosition is passed as the screen
                // point.
                StopFloatingForPanelDock(e.PanelDockTarget, e.DockPosition);
            }
            else if (_floatingWindow != null)
            {
                // Any other request while floating docks at the top or bottom, depending on the
                // given point.
                StopFloatingAtPosition(e.DockPosition);
            }
            else
            {
                StopFloating();
            }
        }

        /// <summary>
        /// 在指定屏幕位置停止浮动并直接吸附（不经过 StopFloating 的分支判断）
        /// 先恢复为水平方向，再按屏幕位置吸附到顶部或底部。
        /// </summary>
        private void StopFloatingAtPosition(Point screenPos)
        {
            // Same guard as the other stop paths: it acts only when both the flag and the window
            // are set.
            if (!_isFloating || _floatingWindow == null)
                return;

            _isFloating = false;

            // 将工具栏条从浮动窗口移回灰色面板
            var toolbarContainer = _floatingWindow.GetContent() as StackPanel;
            if (toolbarContainer != null)
            {
                var grayPanel = DragGrip.Parent as Panel;
                if (grayPanel != null && !grayPanel.Children.Contains(toolbarContainer))
                {
                    grayPanel.Children.Add(toolbarContainer);
                }
            }

            _floatingWindow.Closed -= FloatingWindow_Closed;
            _floatingWindow.RequestDock -= FloatingWindow_RequestDock;
            _floatingWindow.Close();
            _floatingWindow = null;
            Visibility = Visibility.Visible;

            // 先确保方向为水平，然后执行吸附
            // 这样 DockToolbarAtPosition 的底部分支才能正确执行（需要 Orientation == Horizontal）
            MainWindow.SetToolbarOrientation(this, System.Windows.Controls.Orientation.Horizontal);

            // 直接执行吸附（传入 screenPos 用于判断是底部还是顶部）
            // DockToolbarAtPosition 内部的底部分支会处理 Row 0 的显示
            MainWindow.Current?.DockToolbarAtPosition(this, screenPos);
            // Called after docking, since Row 0 visibility depends on where the toolbar ended up.
            MainWindow.Current?.UpdateToolbarRowsVisibility();
        }

        /// <summary>
        /// 重置绘图工具栏（恢复到水平方向并取消浮动状态）
        /// 用于在工具切换时清除侧向/垂直方向的残留状态
        /// </summary>
        public void Reset()
        {
            // 停止浮动
            if (_isFloating)
            {
                // Returns any floating content to the control first so the orientation change
                // below applies to it.
                StopFloating();
            }

            // 恢复可见并设为水平方向
            Visibility = Visibility.Visible;
            // Applied even when not floating, to clear vertical state left from side docking.
            MainWindow.SetToolbarOrientation(this, System.Windows.Controls.Orientation.Horizontal);
        }

        /// <summary>
        /// 是否处于浮动模式
        /// </summary>
        public bool IsFloating => _isFloating;

        /// <summary>
        /// 隐藏绘图工具栏（先脱离浮动，再隐藏）
        /// </summary>
        public void HideToolbar()
        {
            // 先脱离浮动状态
            if (_isFloating)
            {
                // Stops floating first, because collapsing this control would not close a floating
                // window.
                StopFloating();
            }

            // 隐藏
            Visibility = Visibility.Collapsed;
            // Lets the main window hide a toolbar row that is now empty.
            MainWindow.Current?.UpdateToolbarRowsVisibility();
        }

        /// <summary>
        /// 显示绘图工具栏
        /// </summary>
        public void ShowToolbar()
        {
            // Shows the control in its current dock place; it does not restore floating.
            Visibility = Visibility.Visible;
            MainWindow.Current?.UpdateToolbarRowsVisibility();
        }

        /// <summary>
        /// 停止浮动模式（直接停止浮动）
        /// </summary>
        private void StopFloating()
        {
            // Unlike the other stop paths, no dock call follows; the content returns to wherever
            // this control already sits.
            if (!_isFloating || _floatingWindow == null)
                return;

            _isFloating = false;

            // 将工具栏条从浮动窗口移回灰色面板
            var toolbarContainer = _floatingWindow.GetContent() as StackPanel;
            if (toolbarContainer != null)
            {
                var grayPanel = DragGrip.Parent as Panel;
                if (grayPanel != null && !grayPanel.Children.Contains(toolbarContainer))
                {
                    // 先加回原来的灰色面板，保持UI结构完整性
                    grayPanel.Children.Add(toolbarContainer);
                }
            }

            _floatingWindow.Closed -= FloatingWindow_Closed;
            _floatingWindow.RequestDock -= FloatingWindow_RequestDock;

            // 关闭浮动窗口
            _floatingWindow.Close();
            _floatingWindow = null;
            Visibility = Visibility.Visible;

            // 刷新行可见性
            MainWindow.Current?.UpdateToolbarRowsVisibility();
        }

        /// <summary>
        /// 浮动窗口关闭事件（被用户手动关闭时触发）- 隐藏工具栏
        /// </summary>
        private void FloatingWindow_Closed(object sender, EventArgs e)
        {
            // 用户关闭浮动窗口 - 隐藏绘图工具栏（用户可通过视图菜单重新打开）
            if (_isFloating)
            {
                // Runs only for closes that the stop paths did not start, because they unhook this
                // handler before calling Close.
                _isFloating = false;

                // 将工具栏条从已死的浮动窗口直接移到灰色面板，清除引用以便后续停靠
                var toolbarContainer = (_floatingWindow?.GetContent() as StackPanel);
                // The content is taken back from the closed window so a later ShowToolbar or dock
                // finds it inside this control.
                if (toolbarContainer != null)
                {
                    var grayPanel = DragGrip.Parent as Panel;
                    if (grayPanel != null && !grayPanel.Children.Contains(toolbarContainer))
                    {
                        grayPanel.Children.Add(toolbarContainer);
                    }
                }

                // Cleared so the stop methods' null checks treat the toolbar as docked from now
                // on.
                _floatingWindow = null;

                // 隐藏工具栏（不调用StopFloating()避免重复操作）
                Visibility = Visibility.Collapsed;

                // 同步重置菜单状态 - 关闭与绘图工具栏关闭应同步
                MainWindow.Current?.SetDrawingToolbarVisibleFromUser(false);

                // 刷新行可见性
                MainWindow.Current?.UpdateToolbarRowsVisibility();
            }
        }

        #endregion
    }
}
