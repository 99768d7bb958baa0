using TELVIBEX.Common;
using TELVIBEX.Interaction.Panels;

namespace TELVIBEX.Interaction;

/// <summary>
/// The property panels a control (mostly an editor) shows while it runs. Each panel it creates is
/// registered with the panel manager it went to; when the control stops, its panels are cleaned
/// up and removed. A topology change of the edited shape can hand registered panels over to the
/// editor that follows (ReleaseTopologyPanels, AdoptTopologyPanel), so that the user's page stays
/// where it was.
/// </summary>
public abstract partial class WorkspaceControl
{
    /// <summary>
    /// A panel a control owns: the manager it was added to, the panel and its sorting key.
    /// Rescued marks a panel the body editor took over when no shape editor could.
    /// </summary>
    public sealed class TopologyPanelRegistration
    {
        internal TopologyPanelRegistration(IPropertyPanelManager manager, PropertyPanel panel, int sortingKey)
        {
            Manager = manager;
            Panel = panel;
            SortingKey = sortingKey;
        }

        public IPropertyPanelManager Manager { get; }

        public PropertyPanel Panel { get; }

        public int SortingKey { get; }

        public bool Rescued { get; internal set; }
    }

    // Made on first use, so that a control loads where the WPF types are missing.
    private List<TopologyPanelRegistration>? _PanelList;

    private List<TopologyPanelRegistration> _Panels => _PanelList ??= new();

    /// <summary>
    /// Creates a panel for the instance, initializes it, lets configure set it up and adds it to
    /// the current panel manager under the sorting key (by default that of the shape pages,
    /// PropertyPanelSortingKey.Shapes). Null when no panel manager is shown.
    /// </summary>
    protected T? CreatePanel<T>(BaseObject instance, int sortingKey = 131072, Action<T>? configure = null)
        where T : class, new()
    {
        return _CreatePanel(instance, sortingKey, null, configure, deferred: false);
    }

    /// <summary>
    /// As CreatePanel, with the panel's place given by its kind: the primary object panel goes
    /// where the shape pages go.
    /// </summary>
    protected T? CreatePanel<T>(BaseObject instance, TELVIBEX.Presentation.PropertiesPanelType type)
        where T : class, new()
    {
        return CreatePanel<T>(instance, PropertyPanelSortingKey.Shapes);
    }

    /// <summary>
    /// As CreatePanel, but the panel initializes on first show (EnsureInitialized); initialize
    /// runs then, after the panel's own Initialize. The header, when given, replaces the panel's.
    /// </summary>
    protected T? CreateDeferredPanel<T>(BaseObject instance, int sortingKey, string? header, Action<T>? initialize = null)
        where T : class, new()
    {
        return _CreatePanel(instance, sortingKey, header, initialize, deferred: true);
    }

    // T is a PropertyPanel; the constraint names no WPF type, so that the control loads where the
    // WPF types are missing.
    private T? _CreatePanel<T>(BaseObject instance, int sortingKey, string? header, Action<T>? configure, bool deferred)
        where T : class, new()
    {
        var manager = InteractiveContext.Current?.PropertyPanelManager;
        if (manager == null)
            return null;
        PropertyPanel? handedOver = null;
        TakeHandedOverPanel(manager, instance, sortingKey, typeof(T), ref handedOver);
        if (handedOver is T taken)
        {
            configure?.Invoke(taken);
            return taken;
        }
        var created = new T();
        var panel = (PropertyPanel)(object)created;
        if (deferred)
        {
            panel.DeferInitialization(instance);
            if (configure != null)
                panel.InitializationCompleted += () => configure(created);
        }
        else
        {
            panel.InitializeInstance(instance);
            configure?.Invoke(created);
        }
        if (header != null)
            panel.Header = header;
        manager.AddPanel(panel, sortingKey);
        _Panels.Add(new TopologyPanelRegistration(manager, panel, sortingKey));
        return created;
    }

    /// <summary>
    /// A panel a running topology hand-over keeps for this control; the hand-over partial fills
    /// it in.
    /// </summary>
    partial void TakeHandedOverPanel(IPropertyPanelManager manager, BaseObject instance, int sortingKey, Type panelType, ref PropertyPanel? panel);

    /// <summary>
    /// Gives up the registrations of the panels of the source in the manager (the rescued ones
    /// too with includeRescued) without removing the panels; the caller hands them on.
    /// </summary>
    internal IReadOnlyList<TopologyPanelRegistration> ReleaseTopologyPanels(IPropertyPanelManager manager, BaseObject source, bool includeRescued)
    {
        var released = _Panels
            .Where(r => r.Manager == manager && r.Panel.Instance == source && (includeRescued || !r.Rescued))
            .ToList();
        foreach (var registration in released)
            _Panels.Remove(registration);
        return released;
    }

    /// <summary>
    /// Takes over a released panel: this control removes it when it stops.
    /// </summary>
    internal void AdoptTopologyPanel(TopologyPanelRegistration registration)
    {
        ArgumentNullException.ThrowIfNull(registration);
        if (_Panels.Contains(registration))
            return;
        bool rescued = false;
        IsRescueAdoption(ref rescued);
        registration.Rescued = rescued;
        _Panels.Add(registration);
    }

    partial void IsRescueAdoption(ref bool rescued);

    internal bool OwnsTopologyPanel(PropertyPanel panel, IPropertyPanelManager manager, BaseObject source)
    {
        return _Panels.Any(r => r.Panel == panel && r.Manager == manager && r.Panel.Instance == source && !r.Rescued);
    }

    internal bool OwnsRescuedTopologyPanel(PropertyPanel panel, IPropertyPanelManager manager, BaseObject source)
    {
        return _Panels.Any(r => r.Panel == panel && r.Manager == manager && r.Panel.Instance == source && r.Rescued);
    }

    partial void CleanupPanels()
    {
        if (_PanelList == null || _PanelList.Count == 0)
            return;
        _RemovePanels();
    }

    // Kept apart (and not inlined), so that a control without panels never loads the WPF types.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void _RemovePanels()
    {
        foreach (var registration in _Panels.ToArray())
        {
            try
            {
                registration.Panel.Cleanup();
            }
            finally
            {
                registration.Manager.RemovePanel(registration.Panel);
            }
        }
        _Panels.Clear();
    }
}
