using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using TELVIBEX.Core;
using TELVIBEX.Core.Relief;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction;

/// <summary>
/// Shows one workspace of a document and runs the interaction in it: the viewports, the
/// selection, the current tool and the editor of the selection. The viewports hand their pointer
/// events here; they go to the tool first, then to the editor, and an unhandled click selects
/// what is under the pointer.
/// </summary>
public partial class WorkspaceController : INotifyPropertyChanged, IDisposable
{
    private readonly List<ViewportController> _ViewportControllers = new();
    private readonly List<SelectionContext> _SelectionContexts = new();
    private Viewport? _ActiveViewport;
    private ViewportController? _ActiveViewportController;
    private Tool? _CurrentTool;
    private Editor? _CurrentEditor;
    private bool _IsNormalThreeDModeActive;
    private bool _GridSnapEnabled = true;
    private bool _LockWorkingPlane;
    private bool _IsRenderingSuspended;
    private int _InteractiveSelectionDepth;
    private bool _UpdatingEditor;
    private DateTime _LastInputTime = DateTime.MinValue;

    public WorkspaceController(Workspace workspace)
    {
        Workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        Selection = new SelectionManager(this);
        Workspace.GridChanged += _Workspace_GridChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public Workspace Workspace { get; }

    public SelectionManager Selection { get; }

    /// <summary>
    /// The kernel's interactive context; null until a viewport has a render window.
    /// </summary>
    public AIS_InteractiveContext? AisContext { get; private set; }

    /// <summary>
    /// The kernel's viewer; null until a viewport has a render window.
    /// </summary>
    public TELVIBEX.Occt.V3d_Viewer? V3dViewer { get; private set; }

    public bool IsDisposed { get; private set; }

    #region Viewports

    public IReadOnlyList<ViewportController> ViewportControllers => _ViewportControllers;

    /// <summary>
    /// The document viewport shown; setting it makes its controller the active one.
    /// </summary>
    public Viewport? ActiveViewport
    {
        get => _ActiveViewport;
        set
        {
            if (ReferenceEquals(_ActiveViewport, value))
                return;
            _ActiveViewport = value;
            ActiveViewControlller = value == null ? null : GetViewportController(value);
            _Raise();
        }
    }

    /// <summary>
    /// The controller of the active viewport (the name keeps the spelling its callers use).
    /// </summary>
    public ViewportController? ActiveViewControlller
    {
        get => _ActiveViewportController;
        private set
        {
            if (ReferenceEquals(_ActiveViewportController, value))
                return;
            if (_ActiveViewportController != null)
                _ActiveViewportController.PropertyChanged -= _ActiveViewport_PropertyChanged;
            _ActiveViewportController = value;
            if (value != null)
                value.PropertyChanged += _ActiveViewport_PropertyChanged;
            _Raise();
            _Raise(nameof(VisualGridMultiplier));
        }
    }

    /// <summary>
    /// The controller of the viewport, made on first use.
    /// </summary>
    public ViewportController GetViewportController(Viewport viewport)
    {
        ArgumentNullException.ThrowIfNull(viewport);
        var controller = _ViewportControllers.FirstOrDefault(c => ReferenceEquals(c.Viewport, viewport));
        if (controller == null)
        {
            controller = new ViewportController(this, viewport);
            _ViewportControllers.Add(controller);
        }
        return controller;
    }

    /// <summary>
    /// The kernel view of a viewport controller that gets a window, made in the workspace's viewer
    /// (made with the first view, and the interactive context on it; like the viewer, the context
    /// is released by its wrapper). The controller's conversions keep working on its stored camera.
    /// </summary>
    internal V3d_View CreateView()
    {
        if (V3dViewer == null)
        {
            V3dViewer = new TELVIBEX.Occt.V3d_Viewer();
            AisContext = new AIS_InteractiveContext(V3dViewer);
            _Raise(nameof(AisContext));
        }
        return V3dViewer.CreateView();
    }

    /// <summary>
    /// The box of the visible entities of the document, or of the working area when there is
    /// none; null when neither has a size.
    /// </summary>
    internal Bnd_Box? GetVisibleBounds()
    {
        var box = new Bnd_Box();
        foreach (var entity in Workspace.Model?.OfType<Body>() ?? Enumerable.Empty<Body>())
        {
            if (!entity.IsVisible)
                continue;
            var bounds = entity.GetBRep() is { } brep ? brep.BoundingBox() : null;
            if (bounds != null && !bounds.IsVoid())
                box.Add(bounds);
        }
        if (box.IsVoid() && Workspace.LimitRectWidth > 0 && Workspace.LimitRectHeight > 0)
        {
            box.Update(Workspace.LimitRectOriginX, Workspace.LimitRectOriginY, 0,
                Workspace.LimitRectOriginX + Workspace.LimitRectWidth, Workspace.LimitRectOriginY + Workspace.LimitRectHeight, 0);
        }
        return box.IsVoid() ? null : box;
    }

    #endregion

    #region Rendering

    /// <summary>
    /// Counts the redraw requests; each Invalidate asks the views with a window to redraw.
    /// </summary>
    public int InvalidateCount { get; private set; }

    /// <summary>
    /// Raised for each redraw request that is not suppressed (the flag tells an immediate-layer
    /// request); the viewport hosts redraw on it.
    /// </summary>
    public event Action<WorkspaceController, bool>? Invalidated;

    /// <summary>
    /// The display is out of date. With immediateOnly only the immediate (hover, handle) layer is
    /// redrawn; forceRedraw redraws even while rendering is suspended.
    /// </summary>
    public void Invalidate(bool immediateOnly = false, bool forceRedraw = false)
    {
        if (IsDisposed)
            return;
        InvalidateCount++;
        if ((_IsRenderingSuspended || _RedrawPaused) && !forceRedraw)
            return;
        Invalidated?.Invoke(this, immediateOnly);
    }

    public bool IsRenderingSuspended => _IsRenderingSuspended;

    /// <summary>
    /// Stops drawing (the viewport is hidden or handed to another window) until ResumeRendering.
    /// </summary>
    public void SuspendRendering()
    {
        if (_IsRenderingSuspended)
            return;
        _IsRenderingSuspended = true;
        _Raise(nameof(IsRenderingSuspended));
    }

    public void ResumeRendering()
    {
        if (!_IsRenderingSuspended)
            return;
        _IsRenderingSuspended = false;
        _Raise(nameof(IsRenderingSuspended));
        Invalidate();
    }

    #endregion

    #region Modes

    /// <summary>
    /// True while the workspace shows the normal 3D mode (3D models edited in space).
    /// </summary>
    public bool IsNormalThreeDModeActive => _IsNormalThreeDModeActive;

    /// <summary>
    /// Switches the normal 3D mode; with updateEditor the editor of the selection is rebuilt for
    /// the new mode.
    /// </summary>
    public void SetNormalThreeDModeActive(bool active, bool updateEditor = true)
    {
        if (_IsNormalThreeDModeActive == active)
            return;
        _IsNormalThreeDModeActive = active;
        _Raise(nameof(IsNormalThreeDModeActive));
        _Raise(nameof(HasSpatialEditingMode));
        if (updateEditor)
            UpdateEditor();
        Invalidate();
    }

    /// <summary>
    /// True when points snap to the grid (and the grid is on).
    /// </summary>
    public bool GridSnapEnabled
    {
        get => _GridSnapEnabled;
        set
        {
            if (_GridSnapEnabled == value)
                return;
            _GridSnapEnabled = value;
            _Raise();
        }
    }

    /// <summary>
    /// True while the working plane may not be changed by the view.
    /// </summary>
    public bool LockWorkingPlane
    {
        get => _LockWorkingPlane;
        set
        {
            if (_LockWorkingPlane == value)
                return;
            _LockWorkingPlane = value;
            _Raise();
        }
    }

    private void _Workspace_GridChanged(Workspace workspace)
    {
        _Raise(nameof(GridSnapEnabled));
        Invalidate();
    }

    /// <summary>
    /// A deep-engraving model: a mesh body imported as the source of deep engraving.
    /// </summary>
    public static bool IsDeepEngravingModel(Body? body)
    {
        return body?.Shape is MeshShape
            && body.FindComponent<ReliefSettingsComponent>()?.IsDeepEngravingSource == true;
    }

    /// <summary>
    /// A 3D model that is only shown for reference: a mesh without a grayscale image that is not
    /// a deep-engraving source.
    /// </summary>
    public static bool IsReferenceOnlyModel(Body? body)
    {
        return body?.Shape is MeshShape { ImageWidthMm: <= 0 } && !IsDeepEngravingModel(body);
    }

    #endregion

    #region Tools and editors

    public Tool? CurrentTool
    {
        get => _CurrentTool;
        private set
        {
            if (ReferenceEquals(_CurrentTool, value))
                return;
            _CurrentTool = value;
            _Raise();
        }
    }

    public Editor? CurrentEditor
    {
        get => _CurrentEditor;
        private set
        {
            if (ReferenceEquals(_CurrentEditor, value))
                return;
            _CurrentEditor = value;
            _Raise();
        }
    }

    /// <summary>
    /// Makes the tool current and starts it; the current tool is cancelled first (and a tool
    /// that refuses to be cancelled keeps running: false). The editor's tools stop while a tool
    /// runs that does not allow them. False when the tool did not start.
    /// </summary>
    public bool StartTool(Tool tool)
    {
        ArgumentNullException.ThrowIfNull(tool);
        if (IsDisposed)
            return false;
        if (_CurrentTool != null && !CancelTool(_CurrentTool, false))
            return false;
        if (!tool.AllowEditorTools)
            _CurrentEditor?.StopTools();
        CurrentTool = tool;
        bool started = false;
        try
        {
            started = tool.Start(this);
        }
        finally
        {
            if (!started && ReferenceEquals(_CurrentTool, tool))
            {
                CurrentTool = null;
                _CurrentEditor?.StartTools();
            }
        }
        Invalidate();
        return started;
    }

    /// <summary>
    /// Cancels the tool when it is the current one. False when it refused.
    /// </summary>
    public bool CancelTool(Tool? tool, bool force = false)
    {
        if (tool == null || !ReferenceEquals(tool, _CurrentTool))
            return true;
        return tool.Cancel(force);
    }

    internal void OnToolStopped(Tool tool)
    {
        if (!ReferenceEquals(tool, _CurrentTool))
            return;
        CurrentTool = null;
        if (_CurrentEditor is { Active: true } editor)
            editor.StartTools();
        else
            UpdateEditor();
        Invalidate();
    }

    /// <summary>
    /// Makes the editor fit the selection: the editor of the one selected entity, or none. A
    /// running editor of the same entity is restarted so that it reads the entity again.
    /// </summary>
    public void UpdateEditor()
    {
        if (_UpdatingEditor || IsDisposed)
            return;
        _UpdatingEditor = true;
        try
        {
            _CurrentEditor?.Stop();
            CurrentEditor = null;
            var selected = Selection.SelectedEntities;
            Editor? editor = selected.Count == 1 ? Editor.CreateEditor(selected[0]) : CreateMultiSelectionEditor(selected);
            if (editor == null)
                return;
            editor.WorkspaceController = this;
            CurrentEditor = editor;
            editor.Start();
        }
        finally
        {
            _UpdatingEditor = false;
        }
    }

    /// <summary>
    /// The editor of a selection of several entities, or null.
    /// </summary>
    private Editor? CreateMultiSelectionEditor(IReadOnlyList<InteractiveEntity> entities)
    {
        Editor? editor = null;
        CreateMultiSelectionEditor(entities, ref editor);
        return editor;
    }

    partial void CreateMultiSelectionEditor(IReadOnlyList<InteractiveEntity> entities, ref Editor? editor);

    #endregion

    #region Selection

    internal void PushSelectionContext(SelectionContext context)
    {
        _SelectionContexts.Add(context);
    }

    internal void PopSelectionContext(SelectionContext context)
    {
        _SelectionContexts.Remove(context);
    }

    /// <summary>
    /// The newest open selection context, or null.
    /// </summary>
    public SelectionContext? CurrentSelectionContext => _SelectionContexts.Count > 0 ? _SelectionContexts[^1] : null;

    /// <summary>
    /// True while a selection change the user made (in the viewport or a panel) runs: the current
    /// tool is asked first and may refuse it.
    /// </summary>
    public bool IsInteractiveSelectionChange => _InteractiveSelectionDepth > 0;

    /// <summary>
    /// Runs a selection change the user made.
    /// </summary>
    public void RunInteractiveSelectionChange(Action change)
    {
        ArgumentNullException.ThrowIfNull(change);
        _InteractiveSelectionDepth++;
        try
        {
            change();
        }
        finally
        {
            _InteractiveSelectionDepth--;
        }
    }

    /// <summary>
    /// Asked by the selection before a change the user makes; false refuses it.
    /// </summary>
    internal bool AllowSelectionChange(IEnumerable<InteractiveEntity> toSelect, IEnumerable<InteractiveEntity> toUnselect)
    {
        if (!IsInteractiveSelectionChange)
            return true;
        return _CurrentTool?.OnEntitySelectionChanging(toSelect, toUnselect) != false;
    }

    internal void OnSelectionChanged()
    {
        // The selection order (for the "selection order" sort) is taken from each change.
        SelectionSortOverlayManager.HandleSelectionChanged(this, Selection.SelectedEntities);
        if (_CurrentTool == null || _CurrentTool.AllowEditorTools)
            UpdateEditor();
        Invalidate();
    }

    #endregion

    #region Pointer and keys

    /// <summary>
    /// True when a pointer or key event came within the quiet period.
    /// </summary>
    public bool IsViewportInputBusy(TimeSpan quietPeriod)
    {
        return DateTime.UtcNow - _LastInputTime < quietPeriod;
    }

    private MouseEventData _CreateEventData(ViewportController viewportController, Point screenPoint, ModifierKeys modifierKeys)
    {
        _LastInputTime = DateTime.UtcNow;
        viewportController.ScreenToPoint(Workspace.WorkingPlane, (int)screenPoint.X, (int)screenPoint.Y, out Pnt onPlane);
        var data = new MouseEventData();
        data.Set(in viewportController, in screenPoint, in onPlane, in modifierKeys);
        Detect(data);
        return data;
    }

    /// <summary>
    /// The body under the screen point of the view, or null.
    /// </summary>
    internal Body? GetBodyAt(ViewportController viewportController, Point screenPoint)
    {
        return _CreateEventData(viewportController, screenPoint, ModifierKeys.None).DetectedEntity as Body;
    }

    /// <summary>
    /// Fills in what the pointer detects; the visual partial finds the objects under it.
    /// </summary>
    partial void Detect(MouseEventData data);

    private bool _Dispatch(Func<WorkspaceControl, bool> handler)
    {
        _CurrentTool?.PreparePointerFrame();
        if (_CurrentTool is { IsActive: true } tool && handler(tool))
            return true;
        return _CurrentEditor is { Active: true } editor && handler(editor);
    }

    public void MouseMove(ViewportController viewportController, Point screenPoint, ModifierKeys modifierKeys)
    {
        if (IsDisposed)
            return;
        var data = _CreateEventData(viewportController, screenPoint, modifierKeys);
        _Dispatch(control => control.OnMouseMove(data));
        if (data.Return.ForceReDetection)
            Detect(data);
        RaiseObjectHover(viewportController, data.Return.RemoveHighlighting ? null : data.DetectedEntity, screenPoint);
        Invalidate(true);
    }

    public void MouseDown(ViewportController viewportController, Point screenPoint, ModifierKeys modifierKeys, int clicks = 1)
    {
        if (IsDisposed)
            return;
        var data = _CreateEventData(viewportController, screenPoint, modifierKeys);
        data.Clicks = clicks;
        IsSelecting = !_Dispatch(control => control.OnMouseDown(data));
        Invalidate(true);
    }

    /// <summary>
    /// A button release: the tool and editor get it first; otherwise it is a click that selects
    /// what is under the pointer (Shift adds, Control toggles, a click on nothing clears).
    /// </summary>
    public void MouseUp(ViewportController viewportController, Point screenPoint, ModifierKeys modifierKeys)
    {
        if (IsDisposed)
            return;
        var data = _CreateEventData(viewportController, screenPoint, modifierKeys);
        bool selecting = IsSelecting;
        IsSelecting = false;
        if (!_Dispatch(control => control.OnMouseUp(data)) && selecting)
            SelectAtPointer(data);
        Invalidate();
    }

    /// <summary>
    /// Selects the detected entity as a click does; the open selection context decides what may
    /// be picked.
    /// </summary>
    internal void SelectAtPointer(MouseEventData data)
    {
        var entity = data.DetectedEntity;
        if (entity != null && _CurrentTool?.OwnsHandleAis(data.DetectedAisObject!) == true)
            return;
        if (CurrentSelectionContext is { } context && entity != null && !context.IsSelectable(entity))
            entity = null;
        if (CurrentSelectionContext != null && entity == null)
            return;
        var mode = (data.ModifierKeys & ModifierKeys.Control) != 0 ? SelectionManager.SelectionMode.Toggle
            : (data.ModifierKeys & ModifierKeys.Shift) != 0 ? SelectionManager.SelectionMode.Add
            : SelectionManager.SelectionMode.Exclusive;
        if (entity == null && mode != SelectionManager.SelectionMode.Exclusive)
            return;
        RunInteractiveSelectionChange(() => Selection.SelectEntity(entity, mode));
    }

    /// <summary>
    /// A key press in the viewport: the tool, then the editor, may take it.
    /// </summary>
    public bool KeyDown(Key key, ModifierKeys modifierKeys)
    {
        if (IsDisposed)
            return false;
        _LastInputTime = DateTime.UtcNow;
        return _Dispatch(control => control.OnKeyPressed(key, modifierKeys));
    }

    public bool KeyUp(Key key, ModifierKeys modifierKeys)
    {
        if (IsDisposed)
            return false;
        return _Dispatch(control => control.OnKeyReleased(key, modifierKeys));
    }

    /// <summary>
    /// A right click in a viewport; true when the tool or editor took it.
    /// </summary>
    public bool ViewportRightClick(ViewportController viewportController)
    {
        return !IsDisposed && _Dispatch(control => control.OnViewportRightClick(viewportController));
    }

    #endregion

    public void Dispose()
    {
        if (IsDisposed)
            return;
        if (_CurrentTool != null)
            _CurrentTool.Cancel(true);
        _CurrentEditor?.Stop();
        CurrentEditor = null;
        Workspace.GridChanged -= _Workspace_GridChanged;
        IsDisposed = true;
        _Raise(nameof(IsDisposed));
    }

    protected void _Raise([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
