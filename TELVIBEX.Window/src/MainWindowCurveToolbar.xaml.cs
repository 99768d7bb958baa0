/*
 * Hosts the curve node-editing toolbar, which keeps its buttons in step with the active workspace
 * tool and can be dragged to float in its own window or to dock at a top/bottom row, a left/right
 * side or beside a panel. On load it binds to the current InteractiveContext, then follows its
 * WorkspaceController; BindWorkspace subscribes to selection and tool changes, SyncNodeTool tracks
 * the active CurveNodeEditTool, and UpdateState/UpdateButtons derive the checked and enabled state
 * of every button from that tool. Button handlers push modes into the tool through GetToolForMode,
 * which may start the tool when a mode is switched on. Dragging runs from mouse-down (record size,
 * capture mouse) through mouse-move (show and steer a preview window once past a 5-unit threshold)
 * to mouse-up, where FinishDrag acts on the last dock target seen. The _isFloating and
 * _floatingWindow fields are set and cleared together, and the toolbar content moves into the
 * floating window and back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Editors.Shapes;
using TELVIBEX.Window.Auxiliary;
using TELVIBEX.Occt;
using TELVIBEX.Interaction.Dialogs;
using Fluent;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window
{
    public partial class MainWindowCurveToolbar : UserControl
    {
        /// <summary>
        /// True from a grip mouse-down until FinishDrag or CancelDrag; the move, up and
        /// lost-capture handlers do nothing while it is false.
        /// </summary>
        private bool _isDragging;
        /// <summary>
        /// Grip-relative press point, used only to measure the 5-unit movement threshold before a
        /// preview appears.
        /// </summary>
        private System.Windows.Point _dragStartPoint;
        /// <summary>
        /// Non-null exactly while floating; it holds the toolbar content that was taken out of this
        /// control.
        /// </summary>
        private FloatingToolbarWindow _floatingWindow;
        private bool _isFloating;
        /// <summary>
        /// Context and controller this control is currently subscribed to, kept so the same
        /// instances can be unsubscribed later.
        /// </summary>
        private InteractiveContext? _context;
        private WorkspaceController? _controller;
        /// <summary>
        /// Set only when the controller's current tool is a CurveNodeEditTool; rectangle and
        /// polygon node editors count as node editing but leave this null.
        /// </summary>
        private CurveNodeEditTool? _CurrentTool;
        /// <summary>
        /// Node-edit visibility session: set when node editing starts; the second flag records
        /// whether the toolbar was already showing so it can be restored when editing ends.
        /// </summary>
        private bool _nodeEditVisibilitySessionActive;
        private bool _wasVisibleBeforeNodeEdit;
        private ToolbarDragPreviewWindow? _dragPreviewWindow;
        /// <summary>
        /// Toolbar size in its horizontal layout, used to size and centre the drag preview and the
        /// floating window.
        /// </summary>
        private double _toolbarWidth;
        private double _toolbarHeight;
        /// <summary>
        /// Last dock target found by UpdateDragPreview; FinishDrag reads these after the preview
        /// window is gone.
        /// </summary>
        private MainWindow.ToolbarDockPosition _lastDetectedDockPosition = MainWindow.ToolbarDockPosition.None;
        private MainWindow.PanelDockTarget? _lastPanelDockTarget;
        /// <summary>
        /// Screen position of the press in device-independent units, used to centre the first
        /// preview frame.
        /// </summary>
        private System.Windows.Point _dragStartScreenPos;

        public MainWindowCurveToolbar()
        {
            InitializeComponent();
            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;
            // Capture can be lost by other means (another window, focus change); this handler
            // turns that into a cancelled drag.
            DragGrip.LostMouseCapture += DragGrip_LostMouseCapture;
        }

        /// <summary>
        /// Binds to whatever context exists at load time and listens for it to swap its
        /// WorkspaceController.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _context = InteractiveContext.Current;
            if (_context != null)
            {
                _context.PropertyChanged += OnContextPropertyChanged;
            }
            BindWorkspace(_context?.WorkspaceController);
        }

        /// <summary>
        /// Passes updateState false so unloading only detaches handlers and leaves visibility and
        /// button states untouched.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_context != null)
            {
                _context.PropertyChanged -= OnContextPropertyChanged;
            }
            _context = null;
            BindWorkspace(null, false);
        }

        private void OnContextPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(InteractiveContext.WorkspaceController))
            {
                // _context is non-null here because this handler is attached only to a non-null
                // context and detached before the field is cleared.
                BindWorkspace(_context!.WorkspaceController);
            }
        }

        /// <summary>
        /// Always detaches from the previous controller before attaching to the new one, so
        /// rebinding the same controller does not double-subscribe; a null controller just
        /// detaches.
        /// </summary>
        private void BindWorkspace(WorkspaceController? controller, bool updateState = true)
        {
            if (_controller != null)
            {
                _controller.Selection.SelectionChanged -= OnSelectionChanged;
                _controller.PropertyChanged -= OnWorkspaceControllerPropertyChanged;
            }

            _controller = controller;

            if (_controller != null)
            {
                _controller.Selection.SelectionChanged += OnSelectionChanged;
                _controller.PropertyChanged += OnWorkspaceControllerPropertyChanged;
            }

            SyncNodeTool(updateState);
        }

        private void OnSelectionChanged(SelectionManager selectionManager)
        {
            UpdateState();
        }

        private void OnWorkspaceControllerPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(WorkspaceController.CurrentTool))
            {
                SyncNodeTool();
            }
        }

        /// <summary>
        /// Covers all three node editors, while only the curve editor gives mode-level state to
        /// UpdateButtons.
        /// </summary>
        private static bool IsNodeEditor(Tool? tool)
        {
            return tool is CurveNodeEditTool || tool is RectangleNodeEditTool || tool is PolygonNodeEditTool;
        }

        /// <summary>
        /// Moves the SelectionChanged subscription to the new tool, dropping the old one first so a
        /// stale tool cannot keep updating buttons.
        /// </summary>
        private void SyncNodeTool(bool updateState = true)
        {
            if (_CurrentTool != null)
            {
                _CurrentTool.SelectionChanged -= OnToolSelectionChanged;
            }

            _CurrentTool = _controller?.CurrentTool as CurveNodeEditTool;

            if (_CurrentTool != null)
            {
                _CurrentTool.SelectionChanged += OnToolSelectionChanged;
            }

            if (updateState)
            {
                // Checks the controller's tool directly rather than _CurrentTool, so rectangle and
                // polygon editors also bring the toolbar up.
                bool isEditing = IsNodeEditor(_controller?.CurrentTool);
                UpdateNodeEditVisibility(isEditing);
                UpdateState();
            }
        }

        /// <summary>
        /// Shows the toolbar for the length of a node-editing session and restores the earlier
        /// state afterwards. Example: toolbar collapsed, node editing starts, so it is shown and
        /// the flag records false; when editing ends it is collapsed again. Had it been visible, it
        /// stays visible. Repeated calls with the same value return early.
        /// </summary>
        private void UpdateNodeEditVisibility(bool isEditingCurveNodes)
        {
            if (isEditingCurveNodes)
            {
                if (_nodeEditVisibilitySessionActive)
                {
                    return;
                }

                _nodeEditVisibilitySessionActive = true;
                // While floating the control itself is collapsed, so floating also counts as
                // already visible.
                _wasVisibleBeforeNodeEdit = Visibility == Visibility.Visible || _isFloating;

                if (!_wasVisibleBeforeNodeEdit)
                {
                    Visibility = Visibility.Visible;
                    // Row layout and panel toggle states depend on this control's Visibility, so
                    // both are refreshed after each change.
                    MainWindow.Current?.UpdateToolbarRowsVisibility();
                    MainWindow.Current?.RefreshWindowPanelToggleStates();
                }
                return;
            }

            if (!_nodeEditVisibilitySessionActive)
            {
                return;
            }

            _nodeEditVisibilitySessionActive = false;

            // Leaves the toolbar alone if it was floated during the session, since collapsing the
            // control then would not hide the floating window.
            if (!_wasVisibleBeforeNodeEdit && !_isFloating)
            {
                Visibility = Visibility.Collapsed;
                MainWindow.Current?.UpdateToolbarRowsVisibility();
                MainWindow.Current?.RefreshWindowPanelToggleStates();
            }
        }

        private void OnToolSelectionChanged()
        {
            UpdateButtons();
        }

        private void UpdateState()
        {
            var isNodeEditor = IsNodeEditor(_controller?.CurrentTool);
            EditNodeButton.IsChecked = isNodeEditor;
            // Stays enabled while editing even if the command cannot execute, so the user can
            // uncheck it to leave the editor.
            EditNodeButton.IsEnabled = isNodeEditor || ModelCommands.EditCurveNodes.CanExecute(null);

            // UpdateButtons reads EditNodeButton.IsChecked, so it must run after that is set here.
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            bool isAnyNodeEditMode = EditNodeButton.IsChecked ?? false;

            DeleteNodeToggleButton.IsEnabled = isAnyNodeEditMode;
            // With no curve tool (for example a rectangle editor) adding is allowed by default,
            // while extending and setting a start node are not.
            AddNodeToggleButton.IsEnabled = isAnyNodeEditMode && (_CurrentTool?.CanAddNode ?? true);
            SplitNodeToggleButton.IsEnabled = isAnyNodeEditMode;
            // A SelectedNodeId of -1 means no node is selected, so there is nothing to move.
            MoveNodeToggleButton.IsEnabled = isAnyNodeEditMode && _CurrentTool != null && _CurrentTool.SelectedNodeId != -1;
            ExtendNodeToggleButton.IsEnabled = isAnyNodeEditMode && (_CurrentTool?.CanExtendSelectedNodes ?? false);
            ConnectNodeToggleButton.IsEnabled = isAnyNodeEditMode;
            SetStartNodeButton.IsEnabled = isAnyNodeEditMode && (_CurrentTool?.CanSetStartNode ?? false);
            BoxSelectNodeToggleButton.IsEnabled = isAnyNodeEditMode;

            // Move and Extend are not synced from the tool; their click handlers uncheck them
            // right after use.
            if (_CurrentTool != null)
            {
                AddNodeToggleButton.IsChecked = _CurrentTool.IsAddNodeMode;
                DeleteNodeToggleButton.IsChecked = _CurrentTool.IsDeleteNodeMode;
                SplitNodeToggleButton.IsChecked = _CurrentTool.IsSplitNodeMode;
                ConnectNodeToggleButton.IsChecked = _CurrentTool.IsConnectNodeMode;
                BoxSelectNodeToggleButton.IsChecked = _CurrentTool.IsBoxSelectNodeMode;
            }
            else
            {
                AddNodeToggleButton.IsChecked = false;
                DeleteNodeToggleButton.IsChecked = false;
                SplitNodeToggleButton.IsChecked = false;
                MoveNodeToggleButton.IsChecked = false;
                ConnectNodeToggleButton.IsChecked = false;
                ExtendNodeToggleButton.IsChecked = false;
                BoxSelectNodeToggleButton.IsChecked = false;
            }
        }

        /// <summary>
        /// WPF has already flipped the toggle when Click runs, so IsChecked is the state the user
        /// asks for. Checking runs the edit command or reverts the toggle if the command cannot
        /// run; unchecking cancels the active node editor.
        /// </summary>
        private void EditNodeButton_Click(object sender, RoutedEventArgs e)
        {
            var context = InteractiveContext.Current;
            if (context?.WorkspaceController == null)
            {
                return;
            }

            bool isChecked = EditNodeButton.IsChecked ?? false;

            if (isChecked)
            {
                if (ModelCommands.EditCurveNodes.CanExecute(null))
                {
                    ModelCommands.EditCurveNodes.Execute(null);
                }
                else
                {
                    EditNodeButton.IsChecked = false;
                }
            }
            else
            {
                if (IsNodeEditor(context.WorkspaceController.CurrentTool))
                {
                    context.WorkspaceController.CancelTool(context.WorkspaceController.CurrentTool);
                }
            }
        }

        /// <summary>
        /// Switching a mode off only touches an existing tool, so turning a mode off never starts
        /// an editor; switching it on may start one through ModelCommands.
        /// </summary>
        private CurveNodeEditTool? GetToolForMode(bool enabling)
        {
            if (!enabling) return _CurrentTool;
            return ModelCommands.GetOrStartCurveNodeTool();
        }



        /// <summary>
        /// Each mode toggle follows the same pattern, and the closing UpdateButtons resyncs the
        /// checked state from the tool, undoing the click if no tool was available.
        /// </summary>
        private void DeleteNodeButton_Click(object sender, RoutedEventArgs e)
        {
            bool isChecked = DeleteNodeToggleButton.IsChecked ?? false;
            var tool = GetToolForMode(isChecked);
            if (tool != null) tool.IsDeleteNodeMode = isChecked;
            UpdateButtons();
        }

        private void AddNodeButton_Click(object sender, RoutedEventArgs e)
        {
            bool isChecked = AddNodeToggleButton.IsChecked ?? false;
            var tool = GetToolForMode(isChecked);
            if (tool != null) tool.IsAddNodeMode = isChecked;
            UpdateButtons();
        }

        /// <summary>
        /// Unchecking only clears split mode. Checking opens a modal distance dialog prefilled with
        /// the tool's distance, or the static last-used one, to one decimal (2.5 gives "2.5").
        /// Input must parse, be finite and be at least 0, so "-1" or "NaN" are rejected. A valid
        /// distance splits the selection at once if possible, otherwise it arms split mode for
        /// picking.
        /// </summary>
        private void SplitNodeButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(SplitNodeToggleButton.IsChecked ?? false))
            {
                if (_CurrentTool != null) _CurrentTool.IsSplitNodeMode = false;
                return;
            }

            var editor = _controller;
            // Captured before the dialog because the modal loop keeps processing events and the
            // controller or tool may change while it is open.
            var expectedTool = editor?.CurrentTool;
            var dlg = new SplitDistanceDialog((_CurrentTool?.SplitNodeDistance ?? CurveNodeEditTool.LastSplitNodeDistance).ToString("F1"));
            bool? dr = dlg.ShowDialog();
            // A cancelled or rejected dialog falls through to UpdateButtons, which sets the toggle
            // back to the tool's split mode.
            if (dr == true && _controller == editor)
            {
                // Verify the editor is still in the same tool context (not stopped/aborted by callee).
                if (editor?.CurrentTool == expectedTool && double.TryParse(dlg.InputText, out double dist) && double.IsFinite(dist) && dist >= 0)
                {
                    var tool = GetToolForMode(true);
                    if (tool != null)
                    {
                        tool.SplitNodeDistance = dist;
                        if (tool.CanSplitNode)
                        {
                            tool.SplitSelectedNode();
                        }
                        else
                        {
                            tool.IsSplitNodeMode = true;
                        }
                    }
                }
            }
            UpdateButtons();
        }

        /// <summary>
        /// With several nodes selected the dialog starts at the origin in forced relative mode and
        /// its result is applied as an offset; with one node it starts at that node's world
        /// position and the result is an absolute target. The toggle is always reset, making it a
        /// one-shot action.
        /// </summary>
        private void MoveNodeButton_Click(object sender, RoutedEventArgs e)
        {
            if (_CurrentTool != null)
            {
                if (_CurrentTool.HasMultiSelection)
                {
                    var dlg = new CoordInputWindow(Pnt.Origin)
                    {
                        Owner = Application.Current.MainWindow
                    };
                    dlg.SetRelativeModeForced();
                    dlg.HidePreviousPointInfo();
                    if (dlg.ShowDialog() == true)
                    {
                        var resultPos = dlg.ResultPosition;
                        // In relative mode the returned point is read as a displacement, so it is
                        // copied into a Vec.
                        var delta = new Vec(resultPos.X, resultPos.Y, resultPos.Z);
                        _CurrentTool.MoveSelectedNodes(delta);
                    }
                }
                else
                {
                    var worldPos = _CurrentTool.GetSelectedNodeWorldPosition();
                    if (worldPos != null)
                    {
                        var dlg = new CoordInputWindow(worldPos.Value)
                        {
                            Owner = Application.Current.MainWindow
                        };
                        if (dlg.ShowDialog() == true)
                        {
                            _CurrentTool.MoveSelectedNode(dlg.ResultPosition);
                        }
                    }
                }
            }
            MoveNodeToggleButton.IsChecked = false;
        }

        /// <summary>
        /// Like the multi-node move, the relative input is applied as an extension offset; the
        /// toggle is always cleared afterwards.
        /// </summary>
        private void ExtendNodeButton_Click(object sender, RoutedEventArgs e)
        {
            if (_CurrentTool != null && _CurrentTool.CanExtendSelectedNodes)
            {
                var dlg = new CoordInputWindow(Pnt.Origin)
                {
                    Owner = Application.Current.MainWindow
                };
                dlg.SetRelativeModeForced();
                dlg.HidePreviousPointInfo();
                if (dlg.ShowDialog() == true)
                {
                    var resultPos = dlg.ResultPosition;
                    var delta = new Vec(resultPos.X, resultPos.Y, resultPos.Z);
                    _CurrentTool.ExtendSelectedNodes(delta);
                }
            }
            ExtendNodeToggleButton.IsChecked = false;
        }

        private void SetStartNodeButton_Click(object sender, RoutedEventArgs e)
        {
            _CurrentTool?.SetSelectedNodeAsStart();
        }

        /// <summary>
        /// Checking first tries to connect the current selection directly; only if that reports
        /// false does the tool enter connect mode so nodes can be picked.
        /// </summary>
        private void ConnectNodeButton_Click(object sender, RoutedEventArgs e)
        {
            bool isChecked = ConnectNodeToggleButton.IsChecked ?? false;
            var tool = GetToolForMode(isChecked);
            if (tool != null)
            {
                if (isChecked)
                {
                    if (!tool.ConnectSelectedNodes()) tool.IsConnectNodeMode = true;
                }
                else
                {
                    tool.IsConnectNodeMode = false;
                }
            }
            UpdateButtons();
        }

        private void BoxSelectNodeButton_Click(object sender, RoutedEventArgs e)
        {
            bool isChecked = BoxSelectNodeToggleButton.IsChecked ?? false;
            var tool = GetToolForMode(isChecked);
            if (tool != null) tool.IsBoxSelectNodeMode = isChecked;
            UpdateButtons();
        }
        /// <summary>
        /// Records the size the preview should use. A toolbar docked left, right or beside a panel
        /// is laid out vertically, so its dimensions are swapped: a 30 by 400 side toolbar becomes
        /// a 400 by 30 preview. With no main window it is treated as top-docked.
        /// </summary>
        private void DragGrip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
                return;

            _isDragging = true;
            _dragStartPoint = e.GetPosition(DragGrip);
            _dragStartScreenPos = DpiHelper.PointToScreenDip(DragGrip, e.GetPosition(DragGrip));

            if (_isFloating && _floatingWindow != null)
            {
                _toolbarWidth = _floatingWindow.ActualWidth;
                _toolbarHeight = _floatingWindow.ActualHeight;
            }
            else
            {
                var currentDockPos = MainWindow.Current?.GetToolbarCurrentDockPosition(this) ?? MainWindow.ToolbarDockPosition.Top;
                if (currentDockPos == MainWindow.ToolbarDockPosition.Left || currentDockPos == MainWindow.ToolbarDockPosition.Right || currentDockPos == MainWindow.ToolbarDockPosition.PanelSide)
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

            // Capture keeps move and up events coming to the grip while the pointer is outside it.
            DragGrip.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// A release seen here without a matching up event cancels the drag. The preview appears
        /// only after moving more than 5 units on either axis, so a plain click on the grip does
        /// not undock the toolbar.
        /// </summary>
        private void DragGrip_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDragging || e.LeftButton != MouseButtonState.Pressed)
            {
                if (_isDragging && e.LeftButton != MouseButtonState.Pressed)
                {
                    CancelDrag();
                }
                return;
            }

            var currentPos = e.GetPosition(DragGrip);
            var delta = currentPos - _dragStartPoint;

            if (_dragPreviewWindow == null)
            {
                if (Math.Abs(delta.X) > 5 || Math.Abs(delta.Y) > 5)
                {
                    StartDragPreview();
                }
            }

            if (_dragPreviewWindow != null)
            {
                var screenPos = DpiHelper.PointToScreenDip(DragGrip, e.GetPosition(DragGrip));
                UpdateDragPreview(screenPos);
            }
        }

        /// <summary>
        /// Runs FinishDrag even when no preview was shown; in that case FinishDrag only releases
        /// capture.
        /// </summary>
        private void DragGrip_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDragging)
                return;

            var screenPos = DpiHelper.PointToScreenDip(DragGrip, e.GetPosition(DragGrip));
            FinishDrag(screenPos);
            e.Handled = true;
        }

        /// <summary>
        /// Opens in free-drag mode centred on the press point, owned by the main window.
        /// </summary>
        private void StartDragPreview()
        {
            _dragPreviewWindow = new ToolbarDragPreviewWindow { Owner = MainWindow.Current };
            _dragPreviewWindow.SetSize(_toolbarWidth, _toolbarHeight);
            _dragPreviewWindow.SetMode(ToolbarDragPreviewWindow.PreviewMode.FreeDrag);
            _dragPreviewWindow.SetPosition(
                _dragStartScreenPos.X - _toolbarWidth / 2,
                _dragStartScreenPos.Y - _toolbarHeight / 2);
            _dragPreviewWindow.Show();
        }

        /// <summary>
        /// Checks targets in priority order: panel side, then left/right, then top/bottom, else
        /// free drag. Each dock branch falls back to a free-drag frame centred on the cursor when
        /// the main window returns no rectangle or Rect.Empty. The detected position is stored even
        /// then, but FinishDrag docks only if the preview is showing a dock rectangle.
        /// </summary>
        private void UpdateDragPreview(Point screenPos)
        {
            if (_dragPreviewWindow == null)
                return;

            var mainWindow = MainWindow.Current;
            if (mainWindow == null)
            {
                _dragPreviewWindow.RestoreFreeDragMode(_toolbarWidth, _toolbarHeight);
                _dragPreviewWindow.SetPosition(screenPos.X - _toolbarWidth / 2, screenPos.Y - _toolbarHeight / 2);
                // With no main window nothing can be docked, so the detected position is reset to
                // None.
                _lastDetectedDockPosition = MainWindow.ToolbarDockPosition.None;
                return;
            }

            var panelDockTarget = mainWindow.GetPanelDockTarget(screenPos);

            if (panelDockTarget != null)
            {
                _lastPanelDockTarget = panelDockTarget;
                _lastDetectedDockPosition = MainWindow.ToolbarDockPosition.PanelSide;
                var panelPreviewRect = mainWindow.GetPanelDockPreviewRect(screenPos, _toolbarWidth, _toolbarHeight, panelDockTarget, this);
                if (panelPreviewRect.HasValue && panelPreviewRect.Value != Rect.Empty)
                {
                    _dragPreviewWindow.UpdateDockPreview(panelPreviewRect.Value);
                }
                else
                {
                    _dragPreviewWindow.RestoreFreeDragMode(_toolbarWidth, _toolbarHeight);
                    _dragPreviewWindow.SetPosition(screenPos.X - _toolbarWidth / 2, screenPos.Y - _toolbarHeight / 2);
                }
                return;
            }

            // Cleared so FinishDrag cannot act on a panel target from an earlier frame.
            _lastPanelDockTarget = null;

            var dockPos = mainWindow.GetDockPosition(screenPos);
            _lastDetectedDockPosition = dockPos;

            if (dockPos == MainWindow.ToolbarDockPosition.Left || dockPos == MainWindow.ToolbarDockPosition.Right)
            {
                var sidePreviewRect = mainWindow.GetSideDockPreviewRect(screenPos, _toolbarWidth, _toolbarHeight, dockPos, this);
                if (sidePreviewRect.HasValue && sidePreviewRect.Value != Rect.Empty)
                {
                    _dragPreviewWindow.UpdateDockPreview(sidePreviewRect.Value);
                }
                else
                {
                    _dragPreviewWindow.RestoreFreeDragMode(_toolbarWidth, _toolbarHeight);
                    _dragPreviewWindow.SetPosition(screenPos.X - _toolbarWidth / 2, screenPos.Y - _toolbarHeight / 2);
                }
            }
            else if (dockPos == MainWindow.ToolbarDockPosition.Top || dockPos == MainWindow.ToolbarDockPosition.Bottom)
            {
                var horizPreviewRect = mainWindow.GetHorizontalDockPreviewRectWithSize(screenPos, _toolbarWidth, _toolbarHeight, dockPos, this);
                if (horizPreviewRect.HasValue && horizPreviewRect.Value != Rect.Empty)
                {
                    _dragPreviewWindow.UpdateDockPreview(horizPreviewRect.Value);
                }
                else
                {
                    _dragPreviewWindow.RestoreFreeDragMode(_toolbarWidth, _toolbarHeight);
                    _dragPreviewWindow.SetPosition(screenPos.X - _toolbarWidth / 2, screenPos.Y - _toolbarHeight / 2);
                }
            }
            else
            {
                _dragPreviewWindow.RestoreFreeDragMode(_toolbarWidth, _toolbarHeight);
                _dragPreviewWindow.SetPosition(screenPos.X - _toolbarWidth / 2, screenPos.Y - _toolbarHeight / 2);
            }
        }

        /// <summary>
        /// Acts only when a preview was shown. The preview's mode is read before it is closed: only
        /// a visible dock rectangle counts as a dock drop. Otherwise a docked toolbar starts
        /// floating centred on the drop point, and a floating one just moves its window there.
        /// </summary>
        private void FinishDrag(Point screenPos)
        {
            _isDragging = false;
            DragGrip.ReleaseMouseCapture();

            if (_dragPreviewWindow != null)
            {
                var mainWindow = MainWindow.Current;

                // True only if the last UpdateDragPreview switched the preview to a dock
                // rectangle.
                bool hasValidPreview = _dragPreviewWindow.CurrentMode == ToolbarDragPreviewWindow.PreviewMode.DockPreview;

                _dragPreviewWindow.Close();
                _dragPreviewWindow = null;

                var dockPos = _lastDetectedDockPosition;
                var panelDockTarget = _lastPanelDockTarget;

                if (hasValidPreview && panelDockTarget != null)
                {
                    if (_isFloating)
                    {
                        StopFloatingForPanelDock(panelDockTarget, screenPos);
                    }
                    else
                    {
                        mainWindow?.DockToolbarToPanel(this, panelDockTarget, screenPos);
                    }
                }
                else if (hasValidPreview && (dockPos == MainWindow.ToolbarDockPosition.Left || dockPos == MainWindow.ToolbarDockPosition.Right))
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
                else if (hasValidPreview && (dockPos == MainWindow.ToolbarDockPosition.Top || dockPos == MainWindow.ToolbarDockPosition.Bottom))
                {
                    if (_isFloating)
                    {
                        StopFloatingAtPosition(screenPos);
                    }
                    else
                    {
                        mainWindow?.DockToolbarAtPosition(this, screenPos);
                        mainWindow?.UpdateToolbarRowsVisibility();
                    }
                }
                else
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

        /// <summary>
        /// Both FinishDrag and CancelDrag clear _isDragging before releasing capture, so a capture
        /// loss caused by that release does not re-enter CancelDrag.
        /// </summary>
        private void DragGrip_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (_isDragging)
            {
                CancelDrag();
            }
        }

        /// <summary>
        /// Leaves the toolbar where it was; only the drag flag, capture and preview window are
        /// cleared.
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

        private bool IsInDockArea(Point screenPos)
        {
            var mainWindow = MainWindow.Current;
            if (mainWindow == null)
                return false;

            var dockPosition = mainWindow.GetDockPosition(screenPos);
            return dockPosition != MainWindow.ToolbarDockPosition.None;
        }

        /// <summary>
        /// Forces horizontal layout and removes the toolbar from any side panel before moving its
        /// content into a new floating window centred on the drop point. The content is detached
        /// from its parent Panel first, because a WPF element can belong to only one parent. The
        /// control is then collapsed so the main window can hide an empty toolbar row.
        /// </summary>
        private void StartFloatingAtPosition(Point screenPos)
        {
            if (_isFloating)
                return;

            _isFloating = true;
            MainWindow.SetToolbarOrientation(this, Orientation.Horizontal);
            MainWindow.Current?.RemoveToolbarFromSidePanelsPublic(this);
            MainWindow.Current?.UpdateSidePanelVisibility();

            _floatingWindow = new FloatingToolbarWindow
            {
                Title = Strings.WTitle_CurveToolbar,
                Owner = MainWindow.Current,
                Left = screenPos.X - _toolbarWidth / 2,
                Top = screenPos.Y - _toolbarHeight / 2
            };

            _floatingWindow.SupportsPanelDock = true;

            var toolbarContent = this.ToolbarContent;
            if (toolbarContent.Parent is Panel parent)
            {
                parent.Children.Remove(toolbarContent);
            }
            _floatingWindow.SetContent(toolbarContent);
            _floatingWindow.Closed += FloatingWindow_Closed;
            _floatingWindow.RequestDock += FloatingWindow_RequestDock;
            this.Visibility = Visibility.Collapsed;

            MainWindow.Current?.UpdateToolbarRowsVisibility();
            _floatingWindow.Show();
        }

        /// <summary>
        /// Puts the content back under DragGrip's parent Panel (only if it is a StackPanel and not
        /// already there), closes the floating window and hands the toolbar to the main window for
        /// side docking.
        /// </summary>
        private void StopFloatingForSideDock(MainWindow.ToolbarDockPosition dockPos, Point? screenPos = null)
        {
            if (!_isFloating || _floatingWindow == null)
                return;

            _isFloating = false;

            var floatingContent = _floatingWindow.GetContent();
            if (floatingContent is StackPanel sp)
            {
                if (DragGrip.Parent is Panel p && !p.Children.Contains(sp))
                {
                    p.Children.Add(sp);
                }
            }

            // Handlers are removed before Close, so FloatingWindow_Closed does not run its
            // collapse path for this deliberate close.
            _floatingWindow.Closed -= FloatingWindow_Closed;
            _floatingWindow.RequestDock -= FloatingWindow_RequestDock;
            _floatingWindow.Close();
            _floatingWindow = null;
            this.Visibility = Visibility.Visible;

            MainWindow.Current?.DockToolbarToSide(this, dockPos, screenPos);
        }

        /// <summary>
        /// Same return path as side docking, ending in a dock beside the target panel at the drop
        /// point.
        /// </summary>
        private void StopFloatingForPanelDock(MainWindow.PanelDockTarget target, Point? screenPos = null)
        {
            if (!_isFloating || _floatingWindow == null)
                return;

            _isFloating = false;

            var floatingContent = _floatingWindow.GetContent();
            if (floatingContent is StackPanel sp)
            {
                if (DragGrip.Parent is Panel p && !p.Children.Contains(sp))
                {
                    p.Children.Add(sp);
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
        /// Handles dock requests raised by the floating window itself. Auto-dock captures a width
        /// first: while floating the control is collapsed and ActualWidth is usually 0, so the
        /// width recorded at drag start is used. Side, panel and positional requests go to their
        /// matching stop method; if none applies, the toolbar simply stops floating.
        /// </summary>
        private void FloatingWindow_RequestDock(object? sender, DockRequestEventArgs e)
        {
            if (e.IsAutoDock)
            {
                double toolbarWidth = ActualWidth > 0 ? ActualWidth : _toolbarWidth;
                StopFloating();
                MainWindow.Current?.DockToolbarAuto(this, toolbarWidth);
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
                StopFloatingAtPosition(e.DockPosition);
            }
            else
            {
                StopFloating();
            }
        }

        /// <summary>
        /// Returns the content, then re-applies horizontal orientation before asking the main
        /// window to place the toolbar in a top or bottom row at the drop point.
        /// </summary>
        private void StopFloatingAtPosition(Point screenPos)
        {
            if (!_isFloating || _floatingWindow == null)
                return;

            _isFloating = false;

            var floatingContent = _floatingWindow.GetContent();
            if (floatingContent is StackPanel sp)
            {
                if (DragGrip.Parent is Panel p && !p.Children.Contains(sp))
                {
                    p.Children.Add(sp);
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
        /// Brings a floating toolbar back, then makes it visible and horizontal whatever its
        /// earlier state.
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
        /// Returns the content and makes the control visible without choosing a dock position; it
        /// reappears wherever the control already sits in the layout.
        /// </summary>
        private void StopFloating()
        {
            if (!_isFloating || _floatingWindow == null)
                return;

            _isFloating = false;

            var floatingContent = _floatingWindow.GetContent();
            if (floatingContent is StackPanel sp)
            {
                if (DragGrip.Parent is Panel p && !p.Children.Contains(sp))
                {
                    p.Children.Add(sp);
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
        /// Runs when the floating window closes while still attached, which the stop methods
        /// prevent by detaching first. The content is handed back, but the toolbar is left
        /// collapsed rather than docked.
        /// </summary>
        private void FloatingWindow_Closed(object? sender, EventArgs e)
        {
            if (_isFloating)
            {
                _isFloating = false;

                var floatingContent = _floatingWindow?.GetContent();
                if (floatingContent is StackPanel sp)
                {
                    if (DragGrip.Parent is Panel p && !p.Children.Contains(sp))
                    {
                        p.Children.Add(sp);
                    }
                }

                _floatingWindow = null;
                this.Visibility = Visibility.Collapsed;

                MainWindow.Current?.UpdateToolbarRowsVisibility();
            }
        }
    }
}
