using System.Windows.Input;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction;

/// <summary>
/// The base of everything that works in a workspace on the user's behalf: tools, editors and the
/// actions they start. A control is started by its owner (the workspace controller or a parent
/// control), receives the pointer and key events while it is active, hands them on to the
/// actions it started (GetChildren), and cleans up once when it stops.
/// </summary>
public abstract partial class WorkspaceControl
{
    private readonly List<WorkspaceControl> _Actions = new();
    private SnapBase? _SnapHandler;
    private readonly List<SelectionContext> _SelectionContexts = new();

    public WorkspaceController WorkspaceController { get; internal set; } = null!;

    public InteractiveContext InteractiveContext => InteractiveContext.Current;

    /// <summary>
    /// True from a successful start until the control stops.
    /// </summary>
    public bool IsActive { get; private protected set; }

    /// <summary>
    /// True once Cleanup has run; a control cleans up only once per start.
    /// </summary>
    public bool CleanedUp { get; private set; }

    /// <summary>
    /// The control that started this one, or null for the workspace controller's tool and editor.
    /// </summary>
    public WorkspaceControl? Parent { get; private set; }

    /// <summary>
    /// The actions this control runs, newest last.
    /// </summary>
    protected IReadOnlyList<WorkspaceControl> Actions => _Actions;

    /// <summary>
    /// The newest running action, or null.
    /// </summary>
    public WorkspaceControl? CurrentAction => _Actions.Count > 0 ? _Actions[^1] : null;

    /// <summary>
    /// The controls events are handed on to: the running actions, newest first.
    /// </summary>
    protected virtual IEnumerable<WorkspaceControl> GetChildren()
    {
        for (int i = _Actions.Count - 1; i >= 0; i--)
            yield return _Actions[i];
    }

    private protected void BeginStart(WorkspaceController workspaceController)
    {
        WorkspaceController = workspaceController ?? throw new ArgumentNullException(nameof(workspaceController));
        CleanedUp = false;
    }

    /// <summary>
    /// Runs the control's own start while active; a start that throws or refuses cleans up again.
    /// </summary>
    private protected bool RunStart(Func<bool> onStart)
    {
        IsActive = true;
        bool started;
        try
        {
            started = onStart();
        }
        catch
        {
            IsActive = false;
            RunCleanup();
            throw;
        }
        if (!started)
        {
            IsActive = false;
            RunCleanup();
        }
        return started;
    }

    /// <summary>
    /// Stops the actions, closes the selection contexts and drops the snap handler. Derived
    /// controls release their own things and call this last.
    /// </summary>
    protected virtual void Cleanup()
    {
        StopAllActions();
        foreach (var context in _SelectionContexts.ToArray())
            CloseSelectionContext(context);
        RemoveSnapHandler();
        CleanupVisuals();
        CleanupHud();
        CleanupPanels();
        CleanedUp = true;
    }

    /// <summary>
    /// Runs Cleanup once for the current start.
    /// </summary>
    private protected void RunCleanup()
    {
        if (CleanedUp)
            return;
        Cleanup();
        CleanedUp = true;
    }

    /// <summary>
    /// Releases what the visual part of the control added; the visual partial fills it in.
    /// </summary>
    partial void CleanupVisuals();

    /// <summary>
    /// Takes back the pointer shape and hint line; the HUD partial fills it in.
    /// </summary>
    partial void CleanupHud();

    /// <summary>
    /// Removes the property panels the control created; the panel partial fills it in.
    /// </summary>
    partial void CleanupPanels();

    #region Actions

    /// <summary>
    /// Starts an action of this control. With exclusive, the actions already running are stopped
    /// first. False when the action did not start.
    /// </summary>
    public bool StartAction(WorkspaceControl action, bool exclusive = true)
    {
        ArgumentNullException.ThrowIfNull(action);
        if (exclusive)
            StopAllActions();
        action.Parent = this;
        _Actions.Add(action);
        bool started;
        try
        {
            started = action.StartAsAction(WorkspaceController);
        }
        catch
        {
            _Actions.Remove(action);
            action.Parent = null;
            throw;
        }
        if (!started)
        {
            _Actions.Remove(action);
            action.Parent = null;
        }
        return started;
    }

    public void StopAction(WorkspaceControl? action)
    {
        if (action == null || !_Actions.Contains(action))
            return;
        action.Stop();
    }

    public void StopAllActions()
    {
        foreach (var action in _Actions.ToArray())
            action.Stop();
        _Actions.Clear();
    }

    private protected virtual bool StartAsAction(WorkspaceController workspaceController)
    {
        throw new InvalidOperationException($"{GetType().Name} cannot run as an action.");
    }

    /// <summary>
    /// Stops the control: it cleans up and leaves its owner.
    /// </summary>
    public virtual void Stop()
    {
        if (!IsActive && CleanedUp)
            return;
        IsActive = false;
        RunCleanup();
        if (Parent != null)
        {
            Parent._Actions.Remove(this);
            Parent = null;
        }
        OnStopped();
    }

    private protected virtual void OnStopped()
    {
    }

    #endregion

    #region Snapping and selection contexts

    public T SetSnapHandler<T>(T snapHandler) where T : SnapBase
    {
        ArgumentNullException.ThrowIfNull(snapHandler);
        _SnapHandler = snapHandler;
        snapHandler.WorkspaceController = WorkspaceController;
        return snapHandler;
    }

    public void RemoveSnapHandler()
    {
        if (_SnapHandler != null)
            _SnapHandler.WorkspaceController = null!;
        _SnapHandler = null;
    }

    /// <summary>
    /// The snap handler set by this control, or null.
    /// </summary>
    public SnapBase? SnapHandler => _SnapHandler;

    /// <summary>
    /// The newest selection context this control opened, or null.
    /// </summary>
    public SelectionContext? SelectionContext => _SelectionContexts.Count > 0 ? _SelectionContexts[^1] : null;

    /// <summary>
    /// Opens a selection context in the workspace controller: while it is the newest one, it
    /// decides which objects the pointer may pick.
    /// </summary>
    public SelectionContext OpenSelectionContext(SelectionContext.Options options = SelectionContext.Options.None)
    {
        var context = new SelectionContext(WorkspaceController, options);
        _SelectionContexts.Add(context);
        WorkspaceController.PushSelectionContext(context);
        return context;
    }

    public void CloseSelectionContext(SelectionContext? context)
    {
        if (context == null || !_SelectionContexts.Remove(context))
            return;
        WorkspaceController?.PopSelectionContext(context);
    }

    #endregion

    #region Events

    public virtual bool OnMouseMove(MouseEventData data)
    {
        foreach (var child in GetChildren().ToArray())
        {
            if (child.IsActive && child.OnMouseMove(data))
                return true;
        }
        return false;
    }

    public virtual bool OnMouseDown(MouseEventData data)
    {
        foreach (var child in GetChildren().ToArray())
        {
            if (child.IsActive && child.OnMouseDown(data))
                return true;
        }
        return false;
    }

    public virtual bool OnMouseUp(MouseEventData data)
    {
        foreach (var child in GetChildren().ToArray())
        {
            if (child.IsActive && child.OnMouseUp(data))
                return true;
        }
        return false;
    }

    public virtual bool OnKeyPressed(Key key, ModifierKeys modifierKeys)
    {
        foreach (var child in GetChildren().ToArray())
        {
            if (child.IsActive && child.OnKeyPressed(key, modifierKeys))
                return true;
        }
        return false;
    }

    public virtual bool OnKeyReleased(Key key, ModifierKeys modifierKeys)
    {
        foreach (var child in GetChildren().ToArray())
        {
            if (child.IsActive && child.OnKeyReleased(key, modifierKeys))
                return true;
        }
        return false;
    }

    /// <summary>
    /// A right click in a viewport; true when the control took it (the context menu is not shown).
    /// </summary>
    public virtual bool OnViewportRightClick(ViewportController viewportController)
    {
        foreach (var child in GetChildren().ToArray())
        {
            if (child.IsActive && child.OnViewportRightClick(viewportController))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Asked before the user changes the selection; false refuses the change.
    /// </summary>
    public virtual bool OnEntitySelectionChanging(IEnumerable<InteractiveEntity> entitiesToSelect, IEnumerable<InteractiveEntity> entitiesToUnSelect)
    {
        foreach (var child in GetChildren().ToArray())
        {
            if (child.IsActive && !child.OnEntitySelectionChanging(entitiesToSelect, entitiesToUnSelect))
                return false;
        }
        return true;
    }

    /// <summary>
    /// True when the interactive object is a handle of this control or of one of its actions, so
    /// that picking it does not change the selection.
    /// </summary>
    internal virtual bool OwnsHandleAis(AIS_InteractiveObject ais)
    {
        return ais != null && GetChildren().Any(child => child.IsActive && child.OwnsHandleAis(ais));
    }

    /// <summary>
    /// Called before the pointer event of a new frame is handed out.
    /// </summary>
    internal virtual void PreparePointerFrame()
    {
        foreach (var child in GetChildren().ToArray())
            child.PreparePointerFrame();
    }

    #endregion

    /// <summary>
    /// Closes the pending changes of the document as one undo step.
    /// </summary>
    public void CommitChanges()
    {
        var document = WorkspaceController?.Workspace?.Model ?? InteractiveContext.Current?.Document;
        if (document == null)
            return;
        document.UndoHandler.Commit();
        OnChangesCommitted();
        Parent?.OnChangesCommitted();
    }

    private protected virtual void OnChangesCommitted()
    {
    }
}
