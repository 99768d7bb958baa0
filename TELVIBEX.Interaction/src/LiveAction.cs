namespace TELVIBEX.Interaction;

/// <summary>
/// An action that stays live while its owner (usually an editor) runs: handles the user drags to
/// move, scale or rotate the edited object. It does not finish by itself; the owner stops it.
/// </summary>
public abstract partial class LiveAction : WorkspaceControl
{
    private protected override bool StartAsAction(WorkspaceController workspaceController)
    {
        BeginStart(workspaceController);
        if (ShouldCancelStart())
        {
            RunCleanup();
            return false;
        }
        IsActive = true;
        try
        {
            OnStart();
        }
        catch
        {
            IsActive = false;
            RunCleanup();
            throw;
        }
        return true;
    }

    /// <summary>
    /// True when the action cannot run in the current view; it is then not started.
    /// </summary>
    protected virtual bool ShouldCancelStart()
    {
        return false;
    }

    protected virtual void OnStart()
    {
    }

    /// <summary>
    /// True while the user drags one of the action's handles.
    /// </summary>
    internal virtual bool HasActivePointerDrag => false;

    /// <summary>
    /// True while the drag moves the object in the drawing plane.
    /// </summary>
    internal virtual bool HasPlanarTranslationGesture => false;
}
