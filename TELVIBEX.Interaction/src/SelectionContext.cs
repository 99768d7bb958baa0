using TELVIBEX.Core;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Interaction;

/// <summary>
/// Which objects the pointer may pick while a tool or action asks for its input. The workspace
/// controller obeys the newest open context: with Options.None nothing is picked but the
/// entities included, with IncludeAll everything but the entities excluded. A filter, when set,
/// narrows the pick further (subshapes, signatures).
/// </summary>
public sealed class SelectionContext
{
    [Flags]
    public enum Options
    {
        None = 0,
        IncludeAll = 1
    }

    private readonly HashSet<InteractiveEntity> _Included = new();
    private readonly HashSet<InteractiveEntity> _Excluded = new();
    private ISelectionFilter? _Filter;

    public SelectionContext(WorkspaceController workspaceController, Options options)
    {
        WorkspaceController = workspaceController;
        Flags = options;
    }

    public WorkspaceController WorkspaceController { get; }

    public Options Flags { get; }

    /// <summary>
    /// The filter the pick must pass, or null.
    /// </summary>
    public ISelectionFilter? Filter
    {
        get => _Filter;
        set
        {
            _Filter = value;
            WorkspaceController?.Invalidate();
        }
    }

    public void Include(InteractiveEntity entity)
    {
        if (entity == null)
            return;
        _Excluded.Remove(entity);
        _Included.Add(entity);
    }

    public void Exclude(InteractiveEntity entity)
    {
        if (entity == null)
            return;
        _Included.Remove(entity);
        _Excluded.Add(entity);
    }

    /// <summary>
    /// True when the pointer may pick the entity in this context.
    /// </summary>
    public bool IsSelectable(InteractiveEntity? entity)
    {
        if (entity == null || _Excluded.Contains(entity))
            return false;
        return (Flags & Options.IncludeAll) != 0 || _Included.Contains(entity);
    }
}
