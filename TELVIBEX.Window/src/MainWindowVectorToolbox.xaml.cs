/*
 * A WPF toolbar control that can be dragged by its grip to dock on an edge of the main window or
 * beside a panel, or to float in its own window. A press on the grip records where the drag
 * started and the toolbar size. Once the pointer moves more than 10 units, a preview window
 * appears; on each move it either snaps to a dock rectangle or follows the pointer, based on
 * MainWindow's hit tests. On release, the last detected target decides whether to dock, move the
 * floating window, or start floating. Floating moves the ToolbarContent panel into a
 * FloatingToolbarWindow and collapses this control. Each stop-floating path moves the panel back,
 * detaches the window handlers, closes the window and then lets MainWindow place the control.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TELVIBEX.Window
{
    /// <summary>
    /// 主界面矢量工具箱（布尔运算）浮动工具条
    /// </summary>
    public partial class MainWindowVectorToolbox : UserControl
    {
        /// <summary>
        /// Set by a grip press and cleared by FinishDrag or CancelDrag. While it is false, mouse
        /// moves and releases on the grip are ignored.
        /// </summary>
        private bool _isDragging;
        /// <summary>
        /// Press position relative to this control. Later positions are compared with it to apply
        /// the 10-unit drag threshold.
        /// </summary>
        private Point _dragStartPoint;
        /// <summary>
        /// Press position in screen DIPs. It is used only to centre the preview window when the
        /// preview first appears.
        /// </summary>
        private Point _dragStartScreenPos;
        /// <summary>
        /// Window hosting the toolbar content while floating. It is non-null only between
        /// StartFloatingAtPosition and one of the stop paths or the Closed handler.
        /// </summary>
        private FloatingToolbarWindow? _floatingWindow;
        private bool _isFloating;
        /// <summary>
        /// Created only after the drag threshold is passed. FinishDrag treats a null preview as a
        /// plain click and changes nothing but the drag state.
        /// </summary>
        private ToolbarDragPreviewWindow? _dragPreviewWindow;
        /// <summary>
        /// Preview size captured at press time. For Left, Right and PanelSide docks the control's
        /// width and height are swapped, so a left dock of 40 by 300 gives 300 by 40 here.
        /// </summary>
        private double _toolbarWidth;
        private double _toolbarHeight;
        /// <summary>
        /// Last dock side reported by UpdateDragPreview. FinishDrag acts on this value instead of
        /// hit-testing the release point again.
        /// </summary>
        private MainWindow.ToolbarDockPosition _lastDetectedDockPosition = MainWindow.ToolbarDockPosition.None;
        /// <summary>
        /// Panel target from the last preview update. It is reset to null whenever the pointer is
        /// outside panel zones, so a stale target cannot be used on release.
        /// </summary>
        private MainWindow.PanelDockTarget? _lastPanelDockTarget = null;

        public MainWindowVectorToolbox()
        {
            InitializeComponent();
            // Losing capture mid-drag, for example to another window, routes to CancelDrag so the
            // preview window is not left open.
            DragGrip.LostMouseCapture += DragGrip_LostMouseCapture;
        }

        #region 拖动句柄事件

        private void DragGrip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            _isDragging = true;
            _dragStartPoint = e.GetPosition(this);
            // The screen position is kept in DIPs so it matches the units MainWindow and the
            // preview window use.
            _dragStartScreenPos = DpiHelper.PointToScreenDip(this, _dragStartPoint);

            // While floating, this control is collapsed, so the floating window's measured size is
            // used instead.
            if (_isFloating && _floatingWindow != null)
            {
                _toolbarWidth = _floatingWindow.ActualWidth;
                _toolbarHeight = _floatingWindow.ActualHeight;
            }
            else
            {
                // Falls back to Top, the unswapped case, when there is no main window.
                var currentDockPos = MainWindow.Current?.GetToolbarCurrentDockPosition(this) ?? MainWindow.ToolbarDockPosition.Top;
                if (currentDockPos == MainWindow.ToolbarDockPosition.Left || 
                    currentDockPos == MainWindow.ToolbarDockPosition.Right || 
                    currentDockPos == MainWindow.ToolbarDockPosition.PanelSide)
                {
                    _toolbarWidth = this.ActualHeight;
                    _toolbarHeight = this.ActualWidth;
                }
                else
                {
                    _toolbarWidth = this.ActualWidth;
                    _toolbarHeight = this.ActualHeight;
                }
            }

            // Capturing keeps move and release events coming to the grip even when the pointer
            // leaves it.
            DragGrip.CaptureMouse();
            e.Handled = true;
        }

        private void DragGrip_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDragging || e.LeftButton != MouseButtonState.Pressed)
            {
                // The button was released without a release event reaching the grip, so the drag
                // is abandoned rather than finished.
                if (_isDragging && e.LeftButton != MouseButtonState.Pressed)
                {
                    CancelDrag();
                }
                return;
            }

            var currentPos = e.GetPosition(this);
            var delta = currentPos - _dragStartPoint;

            // Either axis over 10 starts the preview: a move of (6, 11) starts it, while (6, 9)
            // does not.
            if (_dragPreviewWindow == null && 
                (Math.Abs(delta.X) > 10 || Math.Abs(delta.Y) > 10))
            {
                StartDragPreview();
            }

            if (_dragPreviewWindow != null)
            {
                var screenPos = DpiHelper.PointToScreenDip(this, e.GetPosition(this));
                UpdateDragPreview(screenPos);
            }
        }

        private void DragGrip_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDragging)
            {
                return;
            }

            var screenPos = DpiHelper.PointToScreenDip(this, e.GetPosition(this));
            FinishDrag(screenPos);
            e.Handled = true;
        }

        private void StartDragPreview()
        {
            _dragPreviewWindow = new ToolbarDragPreviewWindow
            {
                Owner = MainWindow.Current
            };
            _dragPreviewWindow.SetSize(_toolbarWidth, _toolbarHeight);
            _dragPreviewWindow.SetMode(ToolbarDragPreviewWindow.PreviewMode.FreeDrag);

            // The preview is centred on the press point: width 300, height 40 and a press at (500,
            // 100) give a left edge of 350 and a top of 80.
            _dragPreviewWindow.SetPosition(_dragStartScreenPos.X - _toolbarWidth / 2,
                                          _dragStartScreenPos.Y - _toolbarHeight / 2);
            _dragPreviewWindow.Show();
        }

        private void UpdateDragPreview(Point screenPos)
        {
            if (_dragPreviewWindow == null)
            {
                return;
            }

            var mainWindow = MainWindow.Current;
            if (mainWindow == null)
            {
                // Without a main window there is nothing to dock to, so the preview just follows
                // the pointer and the dock state is cleared.
                _dragPreviewWindow.RestoreFreeDragMode(_toolbarWidth, _toolbarHeight);
                _dragPreviewWindow.SetPosition(screenPos.X - _toolbarWidth / 2, screenPos.Y - _toolbarHeight / 2);
                _lastDetectedDockPosition = MainWindow.ToolbarDockPosition.None;
                return;
            }

            // Panel zones are tested before window edges, so a point inside both docks beside the
            // panel.
            var panelDockTarget = mainWindow.GetPanelDockTarget(screenPos);
            if (panelDockTarget != null)
            {
                System.Diagnostics.Debug.WriteLine($">>>>> 检测到面板停靠目标: {panelDockTarget.PanelType}");
                _lastPanelDockTarget = panelDockTarget;
                _lastDetectedDockPosition = MainWindow.ToolbarDockPosition.PanelSide;
                var panelDockPreviewRect = mainWindow.GetPanelDockPreviewRect(screenPos, _toolbarWidth, _toolbarHeight, panelDockTarget, this);
                // If no usable rectangle comes back, the preview reverts to free drag while the
                // PanelSide state stays set. FinishDrag then sees no dock-preview mode and floats
                // the toolbar.
                if (panelDockPreviewRect.HasValue && panelDockPreviewRect.Value != System.Windows.Rect.Empty)
                {
                    _dragPreviewWindow.UpdateDockPreview(panelDockPreviewRect.Value);
                }
                else
                {
                    _dragPreviewWindow.RestoreFreeDragMode(_toolbarWidth, _toolbarHeight);
                    _dragPreviewWindow.SetPosition(screenPos.X - _toolbarWidth / 2, screenPos.Y - _toolbarHeight / 2);
                }
                return;
            }

            // Cleared here so that only the edge checks below decide the drop.
            _lastPanelDockTarget = null;

            var dockPos = mainWindow.GetDockPosition(screenPos);
            _lastDetectedDockPosition = dockPos;

            if (dockPos == MainWindow.ToolbarDockPosition.Left || dockPos == MainWindow.ToolbarDockPosition.Right)
            {
                // Side docks use a separate preview calculation from top and bottom docks. Both
                // receive this control and the pre-swapped size.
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
                return;
            }

            if (dockPos == MainWindow.ToolbarDockPosition.Top || dockPos == MainWindow.ToolbarDockPosition.Bottom)
            {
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
                return;
            }

            // None, or any other position not handled above, means free drag centred on the
            // pointer.
            _dragPreviewWindow.RestoreFreeDragMode(_toolbarWidth, _toolbarHeight);
            _dragPreviewWindow.SetPosition(screenPos.X - _toolbarWidth / 2, screenPos.Y - _toolbarHeight / 2);
        }

        private void FinishDrag(Point screenPos)
        {
            System.Diagnostics.Debug.WriteLine($"FinishDrag: 完成拖拽, 屏幕位置={screenPos}, _lastDetectedDockPosition={_lastDetectedDockPosition}, _lastPanelDockTarget={_lastPanelDockTarget?.PanelType}");

            // The flag is cleared before releasing capture, so the LostMouseCapture event raised
            // by the release does not also run CancelDrag.
            _isDragging = false;
            DragGrip.ReleaseMouseCapture();

            if (_dragPreviewWindow != null)
            {
                var mainWindow = MainWindow.Current;
                // The mode is read before the preview is closed, because it records whether the
                // last update actually snapped to a dock rectangle.
                bool isDockPreview = _dragPreviewWindow.CurrentMode == ToolbarDragPreviewWindow.PreviewMode.DockPreview;

                System.Windows.Point previewCenter = default;
                if (isDockPreview)
                {
                    previewCenter = new System.Windows.Point(
                        _dragPreviewWindow.Left + _dragPreviewWindow.Width / 2,
                        _dragPreviewWindow.Top + _dragPreviewWindow.Height / 2);
                    System.Diagnostics.Debug.WriteLine($"FinishDrag: 预览中心点={previewCenter}");
                }

                // The preview is closed before any docking so it does not overlap the relocated
                // toolbar.
                _dragPreviewWindow.Close();
                _dragPreviewWindow = null;

                var dockPos = _lastDetectedDockPosition;
                System.Diagnostics.Debug.WriteLine($"FinishDrag: dockPos={dockPos}, isDockPreview={isDockPreview}");

                // A panel dock needs both a snapped preview and a remembered panel target.
                // Otherwise the flow falls through to the edge checks.
                if (isDockPreview && _lastPanelDockTarget != null)
                {
                    System.Diagnostics.Debug.WriteLine($"FinishDrag: 面板停靠模式, target={_lastPanelDockTarget.PanelType}");
                    // A floating toolbar must first pull its content back out of the floating
                    // window, so it goes through the stop path. A docked toolbar is moved
                    // directly.
                    if (_isFloating)
                    {
                        StopFloatingForPanelDock(_lastPanelDockTarget, screenPos);
                    }
                    else
                    {
                        mainWindow?.DockToolbarToPanel(this, _lastPanelDockTarget, screenPos);
                    }
                    return;
                }

                // Left and Right are honoured only if the preview had snapped. A free-drag preview
                // over an edge ends up floating instead.
                if (isDockPreview && (dockPos == MainWindow.ToolbarDockPosition.Left || dockPos == MainWindow.ToolbarDockPosition.Right))
                {
                    System.Diagnostics.Debug.WriteLine($"FinishDrag: 执行边停靠, dockPos={dockPos}, _isFloating={_isFloating}");
                    if (_isFloating)
                    {
                        StopFloatingForSideDock(dockPos, screenPos);
                    }
                    else
                    {
                        mainWindow?.DockToolbarToSide(this, dockPos, screenPos);
                    }
                }
                else if (isDockPreview && (dockPos == MainWindow.ToolbarDockPosition.Top || dockPos == MainWindow.ToolbarDockPosition.Bottom))
                {
                    System.Diagnostics.Debug.WriteLine($"FinishDrag: 执行顶/底停靠, dockPos={dockPos}, _isFloating={_isFloating}");
                    if (_isFloating)
                    {
                        StopFloatingAtPosition(screenPos);
                    }
                    else
                    {
                        // Rows are refreshed after the move so any row left empty can be hidden.
                        mainWindow?.DockToolbarAtPosition(this, screenPos);
                        mainWindow?.UpdateToolbarRowsVisibility();
                    }
                }
                else
                {
                    // Every remaining case ends floating: no snap, a None position, or PanelSide
                    // without a target.
                    System.Diagnostics.Debug.WriteLine($"FinishDrag: 执行按位置浮动, dockPos={dockPos}, _isFloating={_isFloating}");
                    if (!_isFloating)
                    {
                        StartFloatingAtPosition(screenPos);
                    }
                    else if (_floatingWindow != null)
                    {
                        // An already floating toolbar is only moved, centred on the release point
                        // like the preview.
                        _floatingWindow.Left = screenPos.X - _toolbarWidth / 2;
                        _floatingWindow.Top = screenPos.Y - _toolbarHeight / 2;
                    }
                }
            }
        }

        #endregion

        private void DragGrip_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // Capture losses outside a drag, including the one caused by FinishDrag's own release,
            // are ignored.
            if (_isDragging)
            {
                CancelDrag();
            }
        }

        /// <summary>
        /// Closes the preview and ends the drag without changing where the toolbar is docked or
        /// whether it floats.
        /// </summary>
        private void CancelDrag()
        {
            _isDragging = false;
            DragGrip.ReleaseMouseCapture();

            if (_dragPreviewWindow != null)
            {
                _dragPreviewWindow.Close();
                _dragPreviewWindow = null;
            }
        }

        /// <summary>
        /// Returns true when the main window reports any dock position other than None for the
        /// point, and false when there is no main window.
        /// </summary>
        private bool IsInDockArea(Point screenPos)
        {
            var mainWindow = MainWindow.Current;
            if (mainWindow == null)
            {
                return false;
            }

            return mainWindow.GetDockPosition(screenPos) != MainWindow.ToolbarDockPosition.None;
        }

        private void StartFloatingAtPosition(Point screenPos)
        {
            // Guards against creating a second floating window.
            if (_isFloating)
            {
                return;
            }

            _isFloating = true;
            // The floating layout is always horizontal, whatever orientation the control had while
            // docked.
            MainWindow.SetToolbarOrientation(this, Orientation.Horizontal);

            // The control is taken out of any side panel first, and the side panels are refreshed
            // so an emptied one can hide.
            MainWindow.Current?.RemoveToolbarFromSidePanelsPublic(this);
            MainWindow.Current?.UpdateSidePanelVisibility();

            // The floating window is centred on the release point using the size captured at press
            // time.
            _floatingWindow = new FloatingToolbarWindow
            {
                Title = TELVIBEX.Resources.Localization.Strings.WTitle_VectorToolbox,
                Owner = MainWindow.Current,
                Left = screenPos.X - _toolbarWidth / 2,
                Top = screenPos.Y - _toolbarHeight / 2
            };

            _floatingWindow.SupportsPanelDock = true;

            // A WPF element can have only one parent, so the content is detached from its panel
            // before the floating window takes it.
            var contentPanel = this.ToolbarContent;
            if (contentPanel.Parent is System.Windows.Controls.Panel parent)
            {
                parent.Children.Remove(contentPanel);
            }
            _floatingWindow.SetContent(contentPanel);

            // Every stop path unsubscribes these handlers before closing the window. Only a close
            // from elsewhere reaches FloatingWindow_Closed.
            _floatingWindow.Closed += FloatingWindow_Closed;
            _floatingWindow.RequestDock += FloatingWindow_RequestDock;

            // The empty control is collapsed, and rows are refreshed, before the floating window
            // is shown.
            this.Visibility = Visibility.Collapsed;
            MainWindow.Current?.UpdateToolbarRowsVisibility();
            _floatingWindow.Show();
        }

        private void StopFloatingForSideDock(MainWindow.ToolbarDockPosition dockPos, Point? screenPos = null)
        {
            System.Diagnostics.Debug.WriteLine($"StopFloatingForSideDock: dockPos={dockPos}, screenPos={screenPos}");

            if (!_isFloating || _floatingWindow == null)
            {
                System.Diagnostics.Debug.WriteLine($"StopFloatingForSideDock: 条件不满足, _isFloating={_isFloating}, _floatingWindow={_floatingWindow != null}");
                return;
            }

            _isFloating = false;

            // Content is restored only when it is a StackPanel and the grip sits in a Panel. The
            // Contains check prevents adding it twice.
            if (_floatingWindow.GetContent() is System.Windows.Controls.StackPanel contentPanel)
            {
                if (DragGrip.Parent is System.Windows.Controls.Panel mainPanel)
                {
                    if (!mainPanel.Children.Contains(contentPanel))
                    {
                        mainPanel.Children.Add(contentPanel);
                    }
                }
            }

            // Unsubscribing before Close keeps FloatingWindow_Closed from also running and
            // collapsing the control again.
            _floatingWindow.Closed -= FloatingWindow_Closed;
            _floatingWindow.RequestDock -= FloatingWindow_RequestDock;
            _floatingWindow.Close();
            _floatingWindow = null;
            // The control is made visible before MainWindow docks it, so it can be measured and
            // placed.
            this.Visibility = Visibility.Visible;

            System.Diagnostics.Debug.WriteLine($"StopFloatingForSideDock: 调用 MainWindow.DockToolbarToSide");
            // screenPos is null when this comes from the floating window's own dock request rather
            // than a drag.
            MainWindow.Current?.DockToolbarToSide(this, dockPos, screenPos);
        }

        /// <summary>
        /// Follows the same restore sequence as the side-dock path, then hands the control to
        /// DockToolbarToPanel.
        /// </summary>
        private void StopFloatingForPanelDock(MainWindow.PanelDockTarget target, Point? screenPos = null)
        {
            if (!_isFloating || _floatingWindow == null)
            {
                return;
            }

            _isFloating = false;

            if (_floatingWindow.GetContent() is System.Windows.Controls.StackPanel contentPanel)
            {
                if (DragGrip.Parent is System.Windows.Controls.Panel mainPanel)
                {
                    if (!mainPanel.Children.Contains(contentPanel))
                    {
                        mainPanel.Children.Add(contentPanel);
                    }
                }
            }

            _floatingWindow.Closed -= FloatingWindow_Closed;
            _floatingWindow.RequestDock -= FloatingWindow_RequestDock;
            _floatingWindow.Close();
            _floatingWindow = null;
            this.Visibility = Visibility.Visible;

            MainWindow.Current?.DockToolbarToPanel(this, target, screenPos);
        }

        /// <summary>
        /// Handles dock requests raised by the floating window. Auto-docking takes priority, then
        /// the side position chooses the stop path.
        /// </summary>
        private void FloatingWindow_RequestDock(object? sender, DockRequestEventArgs e)
        {
            System.Diagnostics.Debug.WriteLine($"FloatingWindow_RequestDock: Position={e.DockPosition}, IsAutoDock={e.IsAutoDock}, SideDockPosition={e.SideDockPosition}");

            if (e.IsAutoDock)
            {
                // A collapsed control reports an ActualWidth of 0, so the size captured at the
                // last grip press is used instead.
                var width = this.ActualWidth > 0 ? this.ActualWidth : _toolbarWidth;
                // Floating has to end first so the control is back in the main window before it is
                // auto-docked.
                StopFloating();
                MainWindow.Current?.DockToolbarAuto(this, width);
                return;
            }

            if (e.SideDockPosition == MainWindow.ToolbarDockPosition.Left || e.SideDockPosition == MainWindow.ToolbarDockPosition.Right)
            {
                StopFloatingForSideDock(e.SideDockPosition, null);
            }
            else if (e.SideDockPosition == MainWindow.ToolbarDockPosition.PanelSide && e.PanelDockTarget != null)
            {
                // The request's DockPosition is passed on as the screen point for placement beside
                // the panel.
                StopFloatingForPanelDock(e.PanelDockTarget, e.DockPosition);
            }
            else if (_floatingWindow != null)
            {
                StopFloatingAtPosition(e.DockPosition);
            }
            else
            {
                // Reached only when no floating window exists; StopFloating then returns at its
                // guard.
                StopFloating();
            }
        }

        /// <summary>
        /// Restores the content like the other stop paths, then docks horizontally at the given
        /// screen point and refreshes rows.
        /// </summary>
        private void StopFloatingAtPosition(Point screenPos)
        {
            if (!_isFloating || _floatingWindow == null)
            {
                return;
            }

            _isFloating = false;

            if (_floatingWindow.GetContent() is System.Windows.Controls.StackPanel contentPanel)
            {
                if (DragGrip.Parent is System.Windows.Controls.Panel mainPanel)
                {
                    if (!mainPanel.Children.Contains(contentPanel))
                    {
                        mainPanel.Children.Add(contentPanel);
                    }
                }
            }

            _floatingWindow.Closed -= FloatingWindow_Closed;
            _floatingWindow.RequestDock -= FloatingWindow_RequestDock;
            _floatingWindow.Close();
            _floatingWindow = null;
            this.Visibility = Visibility.Visible;

            MainWindow.SetToolbarOrientation(this, Orientation.Horizontal);
            MainWindow.Current?.DockToolbarAtPosition(this, screenPos);
            MainWindow.Current?.UpdateToolbarRowsVisibility();
        }

        /// <summary>
        /// Ends floating if needed and leaves the control visible and horizontal. It does not
        /// choose a dock position.
        /// </summary>
        public void Reset()
        {
            if (_isFloating)
            {
                StopFloating();
            }
            this.Visibility = Visibility.Visible;
            MainWindow.SetToolbarOrientation(this, Orientation.Horizontal);
        }

        /// <summary>
        /// Unlike the other stop paths, this does not ask MainWindow to place the control; it only
        /// refreshes the toolbar rows.
        /// </summary>
        private void StopFloating()
        {
            if (!_isFloating || _floatingWindow == null)
            {
                return;
            }

            _isFloating = false;

            if (_floatingWindow.GetContent() is System.Windows.Controls.StackPanel contentPanel)
            {
                if (DragGrip.Parent is System.Windows.Controls.Panel mainPanel)
                {
                    if (!mainPanel.Children.Contains(contentPanel))
                    {
                        mainPanel.Children.Add(contentPanel);
                    }
                }
            }

            _floatingWindow.Closed -= FloatingWindow_Closed;
            _floatingWindow.RequestDock -= FloatingWindow_RequestDock;
            _floatingWindow.Close();
            _floatingWindow = null;
            this.Visibility = Visibility.Visible;
            MainWindow.Current?.UpdateToolbarRowsVisibility();
        }

        /// <summary>
        /// Reached only when the floating window closes by some other route than the stop paths.
        /// The content is returned, but the control stays collapsed, so the toolbar ends up hidden
        /// rather than docked.
        /// </summary>
        private void FloatingWindow_Closed(object? sender, EventArgs e)
        {
            if (_isFloating)
            {
                _isFloating = false;

                // The null-conditional covers a window reference that has already been cleared.
                if (_floatingWindow?.GetContent() is System.Windows.Controls.StackPanel contentPanel)
                {
                    if (DragGrip.Parent is System.Windows.Controls.Panel mainPanel)
                    {
                        if (!mainPanel.Children.Contains(contentPanel))
                        {
                            mainPanel.Children.Add(contentPanel);
                        }
                    }
                }

                _floatingWindow = null;
                // The control stays collapsed after the window closes, and rows are refreshed so
                // an empty row can hide.
                this.Visibility = Visibility.Collapsed;
                MainWindow.Current?.UpdateToolbarRowsVisibility();
            }
        }
    }
}
