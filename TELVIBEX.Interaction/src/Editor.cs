using TELVIBEX.Core;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Interaction;

/// <summary>
/// Edits what is selected: its property panels while it runs (OnStart/OnStop) and its handles
/// while no tool that excludes them runs (OnToolsStart/OnToolsStop). An editor class is
/// registered for the entity type it edits; CreateEditor finds the one for an entity.
/// </summary>
public abstract partial class Editor : WorkspaceControl
{
    private static readonly Dictionary<Type, Func<Editor>> _Registry = new();
    private static bool _AutoRegistered;

    /// <summary>
    /// True while the editor runs.
    /// </summary>
    public bool Active { get; private set; }

    /// <summary>
    /// True while the editor's tools (handles, gizmos) run.
    /// </summary>
    public bool ToolsActive { get; private set; }

    /// <summary>
    /// The entities a multi-selection editor works on; null for the editor of one entity.
    /// </summary>
    public IReadOnlyList<InteractiveEntity>? Entities { get; internal set; }

    /// <summary>
    /// The type of entity the editor edits.
    /// </summary>
    internal virtual Type? EntityType => null;

    /// <summary>
    /// The entity the editor edits, or null.
    /// </summary>
    public virtual object? GetEntity() => null;

    internal virtual void SetEntity(Entity entity)
    {
    }

    #region Registration

    /// <summary>
    /// Registers the editor class for the entity type it edits.
    /// </summary>
    protected static void RegisterEditor<TEditor>() where TEditor : Editor, new()
    {
        var type = new TEditor().EntityType;
        if (type == null)
            throw new InvalidOperationException($"{typeof(TEditor).Name} names no entity type.");
        lock (_Registry)
            _Registry[type] = () => new TEditor();
    }

    /// <summary>
    /// An editor for the entity: the one registered for its type or the nearest base type. Null
    /// when none is registered.
    /// </summary>
    public static Editor? CreateEditor(Entity? entity)
    {
        if (entity == null)
            return null;
        RunAutoRegistrations();
        Func<Editor>? factory = null;
        lock (_Registry)
        {
            for (var type = entity.GetType(); type != null && factory == null; type = type.BaseType)
                _Registry.TryGetValue(type, out factory);
        }
        if (factory == null)
            return null;
        var editor = factory();
        editor.SetEntity(entity);
        return editor;
    }

    /// <summary>
    /// Runs, once, every static method of this assembly marked [AutoRegister] (editor
    /// registrations, settings caches). A registration that fails is left out.
    /// </summary>
    internal static void RunAutoRegistrations()
    {
        lock (_Registry)
        {
            if (_AutoRegistered)
                return;
            _AutoRegistered = true;
        }
        TELVIBEX.Common.AutoRegistration.Run(typeof(Editor).Assembly, typeof(AutoRegisterAttribute), "Registration");
    }

    #endregion

    #region Start and stop

    /// <summary>
    /// Starts the editor in its workspace controller (the current one when none was set), then
    /// its tools unless the current tool excludes them.
    /// </summary>
    public void Start()
    {
        if (Active)
            return;
        var workspaceController = WorkspaceController ?? InteractiveContext.Current?.WorkspaceController;
        if (workspaceController == null)
            return;
        BeginStart(workspaceController);
        Active = true;
        IsActive = true;
        OnStart();
        var tool = workspaceController.CurrentTool;
        if (tool == null || tool.AllowEditorTools)
            StartTools();
    }

    public override void Stop()
    {
        if (!Active)
            return;
        StopTools();
        try
        {
            OnStop();
        }
        finally
        {
            Active = false;
            IsActive = false;
            RunCleanup();
        }
    }

    internal void StartTools()
    {
        if (!Active || ToolsActive)
            return;
        ToolsActive = true;
        OnToolsStart();
    }

    internal void StopTools()
    {
        if (!ToolsActive)
            return;
        try
        {
            OnToolsStop();
        }
        finally
        {
            ToolsActive = false;
            StopAllActions();
        }
    }

    /// <summary>
    /// Creates the panels of the edited entity.
    /// </summary>
    protected virtual void OnStart()
    {
    }

    protected virtual void OnStop()
    {
    }

    /// <summary>
    /// Starts the handles and gizmos.
    /// </summary>
    protected virtual void OnToolsStart()
    {
    }

    protected virtual void OnToolsStop()
    {
    }

    #endregion
}
