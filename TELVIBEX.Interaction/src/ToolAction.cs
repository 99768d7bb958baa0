namespace TELVIBEX.Interaction;

/// <summary>
/// A step a tool or editor asks the user for (a point, a value, an entity): it runs as an action
/// of its owner, takes the pointer events first, and reports IsFinished once it has its input.
/// Reset makes it ask again.
/// </summary>
public abstract partial class ToolAction : WorkspaceControl
{
    /// <summary>
    /// True once the action has its input; the owner reads it, or Reset asks again.
    /// </summary>
    public bool IsFinished { get; protected set; }

    private protected override bool StartAsAction(WorkspaceController workspaceController)
    {
        BeginStart(workspaceController);
        IsFinished = false;
        return RunStart(OnStart);
    }

    /// <summary>
    /// The action's own start; false refuses to start.
    /// </summary>
    protected virtual bool OnStart()
    {
        return true;
    }

    /// <summary>
    /// Clears the finished state so that the action asks for its input again.
    /// </summary>
    public virtual void Reset()
    {
        IsFinished = false;
    }
}
