/*
 * Lets the standard toolbar be dragged by its grip, then docked at a main-window edge, docked
 * beside a panel, or floated in its own window. Pressing the left button records the start point
 * and the toolbar's size. Moving more than 10 units opens a preview window, which asks
 * MainWindow.Current each move where the cursor would dock and remembers the answer. Release reads
 * that remembered answer: it either docks the toolbar or moves its ToolbarContent panel into a
 * FloatingToolbarWindow and collapses this control. Every path back from floating reattaches the
 * panel to the grip's parent, unhooks and closes the window, then asks MainWindow to place the
 * toolbar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TELVIBEX.Window
{
    /// <summary>
    /// Standard toolbar with drag-to-dock and float functionality.
    /// </summary>
    public partial class MainWindowStandardToolbar : UserControl
    {
        /// <summary>
        /// True from button press until release or cancel; the move and release handlers do nothing
        /// while it is false.
        /// </summary>
        private bool _isDragging;
        /// <summary>
        /// Press position relative to this control, used to measure how far the cursor has moved.
        /// </summary>
        private Point _dragStartPoint;
        /// <summary>
        /// Press position in screen DIPs; the first preview frame is centred on it.
        /// </summary>
        private Point _dragStartScreenPos;
        private FloatingToolbarWindow _floatingWindow;
        private bool _isFloating;
        private ToolbarDragPreviewWindow _dragPreviewWindow;
        /// <summary>
        /// Size of the toolbar in horizontal layout, taken at drag start. The preview and the
        /// floating window use it to centre themselves on the cursor.
        /// </summary>
        private double _toolbarWidth;
        private double _toolbarHeight;
        /// <summary>
        /// Written on every preview update and read by FinishDrag, so the drop acts on the last
        /// previewed target rather than on a fresh hit test.
        /// </summary>
        private MainWindow.ToolbarDockPosition _lastDetectedDockPosition = MainWindow.ToolbarDockPosition.None;
        /// <summary>
        /// Non-null only while the last preview update found a panel target; it then overrides the
        /// edge positions on drop.
        /// </summary>
        private MainWindow.PanelDockTarget _lastPanelDockTarget;

        public MainWindowStandardToolbar()
        {
            InitializeComponent();
            // If something else takes the mouse capture mid-drag, the drag is cancelled so the
            // preview window does not stay on screen.
            DragGrip.LostMouseCapture += DragGrip_LostMouseCapture;
        }

        /// <summary>
        /// Show or hide the Import/Replace toolbar buttons.
        /// </summary>
        internal void SetModelFileActionsVisible(bool visible)
        {
            // The Replace button always takes the same visibility as the Import button.
            ImportModelButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            ReplaceModelButton.Visibility = ImportModelButton.Visibility;
        }

        #region Drag Grip Events — mouse-based drag preview (no DoDragDrop)

        private void DragGrip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;

            _isDragging = true;
            _dragStartPoint = e.GetPosition(this);
            // Converted once at press so StartDragPreview can position the first preview without
            // another conversion.
            _dragStartScreenPos = DpiHelper.PointToScreenDip(this, _dragStartPoint);

            // A floating toolbar's real size is its window's size, since this control is collapsed
            // while floating.
            if (_isFloating && _floatingWindow != null)
            {
                _toolbarWidth = _floatingWindow.ActualWidth;
                _toolbarHeight = _floatingWindow.ActualHeight;
            }
            else
            {
                // Falls back to Top when there is no main window, so the size is read unswapped.
                var currentPos = MainWindow.Current?.GetToolbarCurrentDockPosition(this) ?? MainWindow.ToolbarDockPosition.Top;
                if (currentPos == MainWindow.ToolbarDockPosition.Left ||
                    currentPos == MainWindow.ToolbarDockPosition.Right ||
                    currentPos == MainWindow.ToolbarDockPosition.PanelSide)
                {
                    // A vertically docked toolbar has its width and height swapped so the preview
                    // shows the horizontal shape. For example, a 30×400 vertical toolbar yields a
                    // 400×30 preview.
                    _toolbarWidth = ActualHeight;
                    _toolbarHeight = ActualWidth;
                }
                else
                {
                    _toolbarWidth = ActualWidth;
                    _toolbarHeight = ActualHeight;
                }
            }

            // Capture keeps move and release events coming to the grip even when the cursor leaves
            // it.
            DragGrip.CaptureMouse();
            e.Handled = true;
        }

        private void DragGrip_MouseMove(object sender, MouseEventArgs e)
        {
            // A move with the button already up means the release was never seen, so the drag is
            // cancelled instead of left half open.
            if (!_isDragging || e.LeftButton != MouseButtonState.Pressed)
            {
                if (_isDragging && e.LeftButton != MouseButtonState.Pressed)
                {
                    CancelDrag();
                }
                return;
            }

            Vector diff = e.GetPosition(this) - _dragStartPoint;

            if (_dragPreviewWindow == null)
            {
                // Small jitters don't open a preview. A move of 11 units on either axis is enough;
                // 10 on both is not.
                if (Math.Abs(diff.X) > 10 || Math.Abs(diff.Y) > 10)
                {
                    StartDragPreview();
                }
            }

            if (_dragPreviewWindow != null)
            {
                var screenPos = DpiHelper.PointToScreenDip(this, e.GetPosition(this));
                UpdateDragPreview(screenPos);
            }
        }

        private void DragGrip_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDragging) return;

            var screenPos = DpiHelper.PointToScreenDip(this, e.GetPosition(this));
            FinishDrag(screenPos);
            e.Handled = true;
        }

        /// <summary>
        /// Needs _toolbarWidth and _toolbarHeight set by the button-down handler. For a 400×30
        /// toolbar pressed at (500, 200), the preview's top-left is (300, 185).
        /// </summary>
        private void StartDragPreview()
        {
            _dragPreviewWindow = new ToolbarDragPreviewWindow
            {
                Owner = MainWindow.Current
            };
            _dragPreviewWindow.SetSize(_toolbarWidth, _toolbarHeight);
            _dragPreviewWindow.SetMode(ToolbarDragPreviewWindow.PreviewMode.FreeDrag);
            _dragPreviewWindow.SetPosition(
                _dragStartScreenPos.X - _toolbarWidth / 2,
                _dragStartScreenPos.Y - _toolbarHeight / 2);
            _dragPreviewWindow.Show();
        }

        /// <summary>
        /// Panel targets are tested before edge dock positions, so a panel side wins where both
        /// could match. Whenever MainWindow returns no preview rect or Rect.Empty, the preview
        /// falls back to a free-drag frame centred on the cursor.
        /// </summary>
        private void UpdateDragPreview(Point screenPos)
        {
            if (_dragPreviewWindow == null) return;
            var mainWindow = MainWindow.Current;
            if (mainWindow == null) return;

            var panelDockTarget = mainWindow.GetPanelDockTarget(screenPos);
            if (panelDockTarget != null)
            {
                _lastPanelDockTarget = panelDockTarget;
                _lastDetectedDockPosition = MainWindow.ToolbarDockPosition.PanelSide;
                var panelDockPreview = mainWindow.GetPanelDockPreviewRect(screenPos, _toolbarWidth, _toolbarHeight, panelDockTarget, this);
                if (panelDockPreview.HasValue && panelDockPreview.Value != Rect.Empty)
                {
                    _dragPreviewWindow.UpdateDockPreview(panelDockPreview.Value);
                    return;
                }

                _dragPreviewWindow.RestoreFreeDragMode(_toolbarWidth, _toolbarHeight);
                _dragPreviewWindow.SetPosition(screenPos.X - _toolbarWidth / 2, screenPos.Y - _toolbarHeight / 2);
                return;
            }

            // Cleared so a drop after leaving a panel cannot reuse a stale panel target.
            _lastPanelDockTarget = null;
            var dockPos = mainWindow.GetDockPosition(screenPos);
            _lastDetectedDockPosition = dockPos;

            if (dockPos == MainWindow.ToolbarDockPosition.Left || dockPos == MainWindow.ToolbarDockPosition.Right)
            {
                var preview = mainWindow.GetSideDockPreviewRect(screenPos, _toolbarWidth, _toolbarHeight, dockPos, this);
                if (preview.HasValue && preview.Value != Rect.Empty)
                {
                    _dragPreviewWindow.UpdateDockPreview(preview.Value);
                }
                else
                {
                    _dragPreviewWindow.RestoreFreeDragMode(_toolbarWidth, _toolbarHeight);
                    _dragPreviewWindow.SetPosition(screenPos.X - _toolbarWidth / 2, screenPos.Y - _toolbarHeight / 2);
                }
            }
            else if (dockPos == MainWindow.ToolbarDockPosition.Top || dockPos == MainWindow.ToolbarDockPosition.Bottom)
            {
                var preview = mainWindow.GetHorizontalDockPreviewRectWithSize(screenPos, _toolbarWidth, _toolbarHeight, dockPos, this);
                if (preview.HasValue && preview.Value != Rect.Empty)
                {
                    _dragPreviewWindow.UpdateDockPreview(preview.Value);
                }
                else
                {
                    _dragPreviewWindow.RestoreFreeDragMode(_toolbarWidth, _toolbarHeight);
                    _dragPreviewWindow.SetPosition(screenPos.X - _toolbarWidth / 2, screenPos.Y - _toolbarHeight / 2);
                }
            }
            else
            {
                // Outside every dock area, the preview just follows the cursor at toolbar size.
                _dragPreviewWindow.RestoreFreeDragMode(_toolbarWidth, _toolbarHeight);
                _dragPreviewWindow.SetPosition(screenPos.X - _toolbarWidth / 2, screenPos.Y - _toolbarHeight / 2);
            }
        }

        /// <summary>
        /// If the preview never opened because the cursor stayed within 10 units, release only
        /// clears the drag state and the capture.
        /// </summary>
        private void FinishDrag(Point screenPos)
        {
            // Cleared before the capture is released, because that release raises
            // LostMouseCapture, and the handler must not run CancelDrag again.
            _isDragging = false;
            DragGrip.ReleaseMouseCapture();

            if (_dragPreviewWindow != null)
            {
                var mainWindow = MainWindow.Current;
                // Hit-tested again at the release point, but only used to decide floating; the
                // docking branches use what the last preview update recorded.
                var dockPos = mainWindow?.GetDockPosition(screenPos) ?? MainWindow.ToolbarDockPosition.None;

                // Read before the preview window is closed and dropped.
                bool isDockPreview = _dragPreviewWindow.CurrentMode == ToolbarDragPreviewWindow.PreviewMode.DockPreview;

                var detectedDockPos = _lastDetectedDockPosition;

                _dragPreviewWindow.Close();
                _dragPreviewWindow = null;

                // Docking happens only if the preview was actually snapped, so a drop over a
                // target whose preview rect failed does not dock. A floating toolbar has to come
                // out of its window first, so each branch picks the Stop* variant when floating.
                if (isDockPreview && _lastPanelDockTarget != null)
                {
                    if (_isFloating)
                    {
                        StopFloatingForPanelDock(_lastPanelDockTarget, screenPos);
                    }
                    else if (mainWindow != null)
                    {
                        mainWindow.DockToolbarToPanel(this, _lastPanelDockTarget, screenPos);
                    }
                    return;
                }

                if (isDockPreview && (detectedDockPos == MainWindow.ToolbarDockPosition.Left || detectedDockPos == MainWindow.ToolbarDockPosition.Right))
                {
                    if (_isFloating)
                    {
                        StopFloatingForSideDock(detectedDockPos, screenPos);
                    }
                    else if (mainWindow != null)
                    {
                        mainWindow.DockToolbarToSide(this, detectedDockPos, screenPos);
                    }
                    return;
                }

                if (isDockPreview && (detectedDockPos == MainWindow.ToolbarDockPosition.Top || detectedDockPos == MainWindow.ToolbarDockPosition.Bottom))
                {
                    if (_isFloating)
                    {
                        StopFloatingAtPosition(screenPos);
                    }
                    else if (mainWindow != null)
                    {
                        mainWindow.DockToolbarAtPosition(this, screenPos);
                        // Rows are refreshed after docking so a newly filled or emptied top or
                        // bottom row is shown or hidden.
                        mainWindow.UpdateToolbarRowsVisibility();
                    }
                    return;
                }

                // Floats only when the release point is outside every dock area. An already
                // floating toolbar just has its window re-centred on the cursor.
                if (dockPos == MainWindow.ToolbarDockPosition.None)
                {
                    if (!_isFloating)
                    {
                        StartFloatingAtPosition(screenPos);
                    }
                    else if (_floatingWindow != null)
                    {
                        _floatingWindow.Left = screenPos.X - _toolbarWidth / 2;
                        _floatingWindow.Top = screenPos.Y - _toolbarHeight / 2;
                    }
                }
            }
        }

        private void DragGrip_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (_isDragging)
            {
                CancelDrag();
            }
        }

        /// <summary>
        /// Clears the flag before releasing capture for the same reason as FinishDrag. The
        /// toolbar's docking is left unchanged.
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

        #endregion

        #region Floating and Docking

        /// <summary>
        /// Check if position is in a dock area.
        /// </summary>
        private bool IsInDockArea(Point screenPos)
        {
            // With no main window, no point counts as a dock area.
            var mainWindow = MainWindow.Current;
            if (mainWindow == null) return false;
            var dockPos = mainWindow.GetDockPosition(screenPos);
            return dockPos != MainWindow.ToolbarDockPosition.None;
        }

        private void StartFloatingAtPosition(Point screenPos)
        {
            // A second call while floating would create another window, so it returns early.
            if (_isFloating) return;

            _isFloating = true;

            // The floating window always holds the toolbar in horizontal layout, and it is removed
            // from any side panel first.
            MainWindow.SetToolbarOrientation(this, Orientation.Horizontal);
            MainWindow.Current?.RemoveToolbarFromSidePanelsPublic(this);
            MainWindow.Current?.UpdateSidePanelVisibility();

            _floatingWindow = new FloatingToolbarWindow
            {
                Title = TELVIBEX.Resources.Localization.Strings.WTitle_StandardToolbar,
                Owner = MainWindow.Current,
                Left = screenPos.X - _toolbarWidth / 2,
                Top = screenPos.Y - _toolbarHeight / 2
            };

            _floatingWindow.SupportsPanelDock = true;

            // ToolbarContent is detached from its parent Panel before SetContent, because a WPF
            // element can have only one parent.
            var panel = ToolbarContent;
            if (panel.Parent is System.Windows.Controls.Panel parent)
            {
                parent.Children.Remove(panel);
            }
            _floatingWindow.SetContent(panel);

            // Closed catches the user closing the window; RequestDock lets the window ask to be
            // docked again.
            _floatingWindow.Closed += FloatingWindow_Closed;
            _floatingWindow.RequestDock += FloatingWindow_RequestDock;

            // Collapsed rather than removed, so the Stop* methods can make it visible again in
            // place.
            this.Visibility = Visibility.Collapsed;
            MainWindow.Current?.UpdateToolbarRowsVisibility();

            _floatingWindow.Show();
        }

        /// <summary>
        /// Without a screen position, MainWindow decides where on the side the toolbar lands.
        /// </summary>
        private void StopFloatingForSideDock(MainWindow.ToolbarDockPosition dockPos, Point? screenPos = null)
        {
            if (!_isFloating || _floatingWindow == null) return;

            _isFloating = false;

            // The content is returned to the grip's parent only if it is a StackPanel and not
            // already there, so a repeated call does not add it twice.
            if (_floatingWindow.GetContent() is StackPanel panel)
            {
                if (this.DragGrip.Parent is System.Windows.Controls.Panel parent)
                {
                    if (!parent.Children.Contains(panel))
                    {
                        parent.Children.Add(panel);
                    }
                }
            }

            // Unhooked before Close so FloatingWindow_Closed does not run and collapse the toolbar
            // that is being re-docked.
            _floatingWindow.Closed -= FloatingWindow_Closed;
            _floatingWindow.RequestDock -= FloatingWindow_RequestDock;
            _floatingWindow.Close();
            _floatingWindow = null;

            this.Visibility = Visibility.Visible;
            MainWindow.Current?.DockToolbarToSide(this, dockPos, screenPos);
        }

        /// <summary>
        /// Same teardown as the side-dock path, ending with a dock beside the given panel target.
        /// </summary>
        private void StopFloatingForPanelDock(MainWindow.PanelDockTarget target, Point? screenPos = null)
        {
            if (!_isFloating || _floatingWindow == null) return;

            _isFloating = false;

            if (_floatingWindow.GetContent() is StackPanel panel)
            {
                if (this.DragGrip.Parent is System.Windows.Controls.Panel parent)
                {
                    if (!parent.Children.Contains(panel))
                    {
                        parent.Children.Add(panel);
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
        /// Branches are tried in order: auto dock, left or right side, panel side with a target,
        /// drop at the event's position, then a plain stop. If the window is gone, none of the last
        /// three dock calls happen.
        /// </summary>
        private void FloatingWindow_RequestDock(object sender, DockRequestEventArgs e)
        {
            if (e.IsAutoDock)
            {
                // Read before StopFloating. If the control reports zero width, the width recorded
                // at drag start is used instead.
                double originalWidth = this.ActualWidth > 0 ? this.ActualWidth : _toolbarWidth;

                StopFloating();

                MainWindow.Current?.DockToolbarAuto(this, originalWidth);
            }
            else if (e.SideDockPosition == MainWindow.ToolbarDockPosition.Left || e.SideDockPosition == MainWindow.ToolbarDockPosition.Right)
            {
                StopFloatingForSideDock(e.SideDockPosition);
            }
            else if (e.SideDockPosition == MainWindow.ToolbarDockPosition.PanelSide && e.PanelDockTarget != null)
            {
                StopFloatingForPanelDock(e.PanelDockTarget, e.DockPosition);
            }
            else if (_floatingWindow != null)
            {
                var screenPos = e.DockPosition;
                StopFloatingAtPosition(screenPos);
            }
            else
            {
                StopFloating();
            }
        }

        /// <summary>
        /// Returns the toolbar to a top or bottom row at the drop point, forcing horizontal layout
        /// for it.
        /// </summary>
        private void StopFloatingAtPosition(Point screenPos)
        {
            if (!_isFloating || _floatingWindow == null) return;

            _isFloating = false;

            if (_floatingWindow.GetContent() is StackPanel panel)
            {
                if (this.DragGrip.Parent is System.Windows.Controls.Panel parent)
                {
                    if (!parent.Children.Contains(panel))
                    {
                        parent.Children.Add(panel);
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
        /// Reset toolbar to initial state (visible, not floating).
        /// </summary>
        public void Reset()
        {
            // Leaves the toolbar visible and horizontal, whether it was floating or not.
            if (_isFloating)
            {
                StopFloating();
            }

            this.Visibility = Visibility.Visible;

            MainWindow.SetToolbarOrientation(this, Orientation.Horizontal);
        }

        /// <summary>
        /// Unlike the other Stop* methods, it leaves placement to MainWindow and only refreshes the
        /// rows.
        /// </summary>
        private void StopFloating()
        {
            if (!_isFloating || _floatingWindow == null) return;

            _isFloating = false;

            if (_floatingWindow.GetContent() is StackPanel panel)
            {
                if (this.DragGrip.Parent is System.Windows.Controls.Panel parent)
                {
                    if (!parent.Children.Contains(panel))
                    {
                        parent.Children.Add(panel);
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
        /// Runs only when the window closes while still subscribed, meaning the user closed it
        /// rather than a Stop* method.
        /// </summary>
        private void FloatingWindow_Closed(object sender, EventArgs e)
        {
            if (_isFloating)
            {
                _isFloating = false;

                // The null-conditional covers a window reference already cleared when Closed
                // fires.
                if (_floatingWindow?.GetContent() is StackPanel panel)
                {
                    if (this.DragGrip.Parent is System.Windows.Controls.Panel parent)
                    {
                        if (!parent.Children.Contains(panel))
                        {
                            parent.Children.Add(panel);
                        }
                    }
                }

                _floatingWindow = null;
                // The panel goes back into the layout, but the toolbar stays collapsed, so closing
                // the floating window hides it until Reset or a later show.
                this.Visibility = Visibility.Collapsed;
                MainWindow.Current?.UpdateToolbarRowsVisibility();
            }
        }

        #endregion
    }
}
