using System.Collections.Specialized;
using TELVIBEX.Core;
using TELVIBEX.Core.Topology;
using TELVIBEX.Occt;

namespace TELVIBEX.Interaction.Visual;

/// <summary>
/// Keeps one visual per entity of the workspace's document: it creates the visuals of added
/// bodies, rebuilds a visual when its entity reports a visual change, and drops the visuals of
/// removed entities. During a bulk import the changes are queued and published once at its end.
/// </summary>
public sealed partial class VisualObjectManager : IDisposable
{
    readonly WorkspaceController _WorkspaceController;
    readonly Dictionary<InteractiveEntity, VisualObject> _Visuals = new();
    // Entities whose visuals wait for an update, in the order they were queued.
    readonly List<InteractiveEntity> _Invalidated = new();
    readonly HashSet<InteractiveEntity> _InvalidatedSet = new();
    Model _Document;
    int _BulkImportDepth;

    public VisualObjectManager(WorkspaceController workspaceController)
    {
        _WorkspaceController = workspaceController;
        _Document = workspaceController?.Workspace?.Model;
        if (_Document != null)
        {
            _Document.CollectionChanged += _Document_CollectionChanged;
            // A document opened before its view has bodies already: they are shown at the first paint.
            foreach (var entity in _Document)
                QueueEntityForUpdate(entity);
        }
        Entity.EntityRemoved += _Entity_EntityRemoved;
        Layer.InteractivityChanged += _Layer_InteractivityChanged;
        // The static events would keep the manager alive; it lets go when its workspace closes.
        if (workspaceController != null)
            workspaceController.PropertyChanged += _WorkspaceController_PropertyChanged;
    }

    void _WorkspaceController_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(WorkspaceController.IsDisposed) && _WorkspaceController.IsDisposed)
            Dispose();
        // Visuals made before the context skipped their display: they are shown at the next flush.
        else if (e.PropertyName == nameof(WorkspaceController.AisContext))
            foreach (var entity in _Visuals.Keys)
                QueueEntityForUpdate(entity);
    }

    /// <summary>
    /// True while a bulk import defers the publication of visuals.
    /// </summary>
    public bool IsBulkImportActive => _BulkImportDepth > 0;

    /// <summary>
    /// The visual of the entity. With create, a body without one gets a new visual.
    /// </summary>
    public VisualObject Get(InteractiveEntity entity, bool create = false)
    {
        if (entity == null)
            return null;
        if (_Visuals.TryGetValue(entity, out var visual))
            return visual;
        if (!create || entity is not Body)
            return null;
        visual = CreateVisual(entity);
        if (visual != null)
            Register(entity, visual);
        return visual;
    }

    /// <summary>
    /// The entity whose visual owns the interactive object, or null.
    /// </summary>
    public InteractiveEntity GetEntity(AIS_InteractiveObject aisObject)
    {
        if (aisObject == null)
            return null;
        foreach (var (entity, visual) in _Visuals)
        {
            if (ReferenceEquals(visual.AisObject, aisObject)
                || (visual is VisualShape shape && shape.EnumerateTransformAisObjects().Any(o => ReferenceEquals(o, aisObject))))
                return entity;
        }
        return null;
    }

    public IEnumerable<VisualObject> GetAll() => _Visuals.Values.ToArray();

    /// <summary>
    /// The entities whose visuals are shown.
    /// </summary>
    public IEnumerable<InteractiveEntity> GetVisibleEntities()
    {
        return _Visuals
            .Where(pair => pair.Key.IsVisible && pair.Key.Layer?.IsVisible != false
                && !(pair.Value is VisualShape { IsHidden: true }))
            .Select(pair => pair.Key)
            .ToArray();
    }

    /// <summary>
    /// Rebuilds the visual of the entity now, creating it for a body that has none.
    /// </summary>
    public void Update(InteractiveEntity entity)
    {
        if (entity == null)
            return;
        var visual = Get(entity, create: true);
        visual?.Update();
        _WorkspaceController?.Invalidate();
    }

    /// <summary>
    /// Takes the entity's visual out of the viewer and forgets it.
    /// </summary>
    public void Remove(InteractiveEntity entity)
    {
        if (entity == null || !_Visuals.Remove(entity, out var visual))
            return;
        entity.VisualChanged -= _Entity_VisualChanged;
        _InvalidatedSet.Remove(entity);
        _Invalidated.Remove(entity);
        visual.Remove();
    }

    /// <summary>
    /// Marks the entity's visual for the next UpdateInvalidatedEntities.
    /// </summary>
    public void QueueEntityForUpdate(InteractiveEntity entity)
    {
        if (entity != null && _InvalidatedSet.Add(entity))
            _Invalidated.Add(entity);
    }

    /// <summary>
    /// Updates the visuals of the queued entities, in the order they were queued. Entities that
    /// left the document lose their visuals.
    /// </summary>
    public void UpdateInvalidatedEntities()
    {
        if (_Invalidated.Count == 0)
            return;
        var queued = _Invalidated.ToArray();
        _Invalidated.Clear();
        _InvalidatedSet.Clear();
        foreach (var entity in queued)
        {
            if (_Document != null && entity is Body && entity.OwnerDocument != null && !ReferenceEquals(entity.OwnerDocument, _Document))
            {
                Remove(entity);
                continue;
            }
            Get(entity, create: true)?.Update();
        }
        _WorkspaceController?.Invalidate();
    }

    /// <summary>
    /// True when this manager shows the document, so an import into it may publish here.
    /// </summary>
    public bool OwnsImportDocument(Model document)
    {
        return document != null && ReferenceEquals(document, _Document);
    }

    /// <summary>
    /// True when an import into the document is to be published now: the manager shows it and
    /// its workspace is still alive.
    /// </summary>
    public bool IsActiveImportDocument(Model document)
    {
        return OwnsImportDocument(document) && _WorkspaceController?.IsDisposed != true;
    }

    /// <summary>
    /// Defers the visuals of added or changed entities until the matching EndBulkImport.
    /// </summary>
    public void BeginBulkImport()
    {
        _BulkImportDepth++;
    }

    /// <summary>
    /// Ends a bulk import; the outermost end publishes every deferred visual.
    /// </summary>
    public void EndBulkImport()
    {
        if (_BulkImportDepth == 0)
            throw new InvalidOperationException("EndBulkImport without BeginBulkImport.");
        if (--_BulkImportDepth == 0)
            UpdateInvalidatedEntities();
    }

    VisualObject CreateVisual(InteractiveEntity entity)
    {
        return new VisualShape(_WorkspaceController, entity, VisualShape.Options.None);
    }

    void Register(InteractiveEntity entity, VisualObject visual)
    {
        _Visuals[entity] = visual;
        entity.VisualChanged += _Entity_VisualChanged;
    }

    void _Entity_VisualChanged(object sender, EventArgs e)
    {
        if (sender is not InteractiveEntity entity)
            return;
        if (IsBulkImportActive)
        {
            QueueEntityForUpdate(entity);
            return;
        }
        if (_Visuals.TryGetValue(entity, out var visual))
        {
            visual.Update();
            _WorkspaceController?.Invalidate();
        }
    }

    void _Entity_EntityRemoved(Entity entity)
    {
        if (entity is InteractiveEntity interactive)
            Remove(interactive);
    }

    /// <summary>
    /// A layer was shown or hidden: the visuals of its entities follow.
    /// </summary>
    void _Layer_InteractivityChanged(Layer layer)
    {
        bool changed = false;
        foreach (var (entity, visual) in _Visuals.ToArray())
        {
            if (!ReferenceEquals(entity.Layer, layer))
                continue;
            if (IsBulkImportActive)
                QueueEntityForUpdate(entity);
            else
                visual.Update();
            changed = true;
        }
        if (changed && !IsBulkImportActive)
            _WorkspaceController?.Invalidate();
    }

    void _Document_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Reset:
                foreach (var entity in _Visuals.Keys.ToArray())
                    Remove(entity);
                foreach (var entity in _Document)
                    Publish(entity);
                break;
            default:
                if (e.OldItems != null)
                    foreach (var entity in e.OldItems.OfType<InteractiveEntity>())
                        Remove(entity);
                if (e.NewItems != null)
                    foreach (var entity in e.NewItems.OfType<InteractiveEntity>())
                        Publish(entity);
                break;
        }
    }

    void Publish(InteractiveEntity entity)
    {
        if (IsBulkImportActive)
            QueueEntityForUpdate(entity);
        else
            Update(entity);
    }

    public void Dispose()
    {
        if (_Document != null)
            _Document.CollectionChanged -= _Document_CollectionChanged;
        Entity.EntityRemoved -= _Entity_EntityRemoved;
        Layer.InteractivityChanged -= _Layer_InteractivityChanged;
        if (_WorkspaceController != null)
            _WorkspaceController.PropertyChanged -= _WorkspaceController_PropertyChanged;
        foreach (var entity in _Visuals.Keys.ToArray())
            Remove(entity);
        _Document = null;
    }
}
