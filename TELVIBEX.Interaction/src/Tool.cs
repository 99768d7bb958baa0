using TELVIBEX.Core;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Interaction;

/// <summary>
/// A tool the user runs in the workspace (creating a shape, editing nodes, picking a face): the
/// workspace controller holds one current tool. Everything a tool changes in the document before
/// it commits is undone when it is cancelled; CommitChanges makes the changes one undo step.
/// </summary>
public abstract partial class Tool : WorkspaceControl
{
    private UndoHandler? _UndoHandler;
    private int _UndoCheckpoint;

    /// <summary>
    /// The tool's name, as the tool sets it.
    /// </summary>
    public string? Id { get; protected set; }

    /// <summary>
    /// True when the current editor keeps its tools (handles, gizmos) while this tool runs.
    /// </summary>
    public virtual bool AllowEditorTools => false;

    /// <summary>
    /// True when moving the pointer does not update the hover highlight of the selection.
    /// </summary>
    public virtual bool SuppressMouseMoveSelectionUpdate => false;

    /// <summary>
    /// True when the hover highlight is off while the tool runs.
    /// </summary>
    public virtual bool SuppressHoverHighlight => true;

    /// <summary>
    /// Starts the tool in the workspace controller; false (after cleaning up) when OnStart refuses.
    /// WorkspaceController.StartTool calls this after making the tool current.
    /// </summary>
    internal bool Start(WorkspaceController workspaceController)
    {
        BeginStart(workspaceController);
        _UndoHandler = workspaceController.Workspace?.Model?.UndoHandler;
        _UndoCheckpoint = _UndoHandler?.CreatePendingCheckpoint() ?? 0;
        return RunStart(OnStart);
    }

    /// <summary>
    /// The tool's own start; false refuses to start.
    /// </summary>
    protected virtual bool OnStart()
    {
        return true;
    }

    /// <summary>
    /// Asked by Cancel; false refuses a cancel that is not forced.
    /// </summary>
    protected virtual bool OnCancel()
    {
        return true;
    }

    /// <summary>
    /// Called after the tool has stopped and left the workspace controller.
    /// </summary>
    protected virtual void OnStop()
    {
    }

    /// <summary>
    /// Cancels the tool: the changes it made since its start (or its last commit) are undone, and
    /// it stops. Without force, OnCancel may refuse; then false is returned and the tool runs on.
    /// </summary>
    public bool Cancel(bool force = false)
    {
        if (!IsActive)
            return true;
        if (!OnCancel() && !force)
            return false;
        if (!IsActive)
            return true;
        StopAllActions();
        _UndoHandler?.RollbackPendingTo(_UndoCheckpoint);
        Stop();
        WorkspaceController?.Invalidate();
        return true;
    }

    public override void Stop()
    {
        if (!IsActive && CleanedUp)
            return;
        base.Stop();
    }

    private protected override void OnStopped()
    {
        WorkspaceController?.OnToolStopped(this);
        OnStop();
    }

    private protected override void OnChangesCommitted()
    {
        _UndoCheckpoint = 0;
    }
}
