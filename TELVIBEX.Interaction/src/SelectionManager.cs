using TELVIBEX.Core;
using TELVIBEX.Core.Topology;

namespace TELVIBEX.Interaction;

/// <summary>
/// The selected entities of a workspace. Every change raises SelectionChanged once and counts up
/// SelectionRevision; a selection call that leaves the set as it was raises SelectionReaffirmed
/// instead.
/// </summary>
public sealed partial class SelectionManager
{
    /// <summary>
    /// How a selection call treats the entities already selected. Exclusive, Replace and Set all
    /// make the given entities the whole selection; Add keeps the others, Toggle flips each given
    /// entity.
    /// </summary>
    public enum SelectionMode
    {
        Exclusive,
        Replace = Exclusive,
        Set = Exclusive,
        Add,
        Toggle
    }

    private readonly WorkspaceController _WorkspaceController;
    private readonly List<InteractiveEntity> _SelectedEntities = new();
    private bool _ShowDocumentSelectionBounds;

    public SelectionManager(WorkspaceController workspaceController)
    {
        _WorkspaceController = workspaceController;
    }

    public event Action<SelectionManager>? SelectionChanged;

    public event Action<SelectionManager>? SelectionReaffirmed;

    public IReadOnlyList<InteractiveEntity> SelectedEntities => _SelectedEntities;

    /// <summary>
    /// Counts the changes of the selection, so that work started for one selection can tell that
    /// the selection has changed meanwhile.
    /// </summary>
    public int SelectionRevision { get; private set; }

    /// <summary>
    /// True while SelectionChanged reports a selection made by SelectDocumentObjects.
    /// </summary>
    public bool IsPublishingDocumentSelection { get; private set; }

    /// <summary>
    /// True from SelectDocumentObjects until the next other change: the frame of the document
    /// selection is shown in every mode.
    /// </summary>
    public bool ShowDocumentSelectionBounds => _ShowDocumentSelectionBounds;

    public void SelectEntity(InteractiveEntity? entity, SelectionMode mode = SelectionMode.Exclusive)
    {
        SelectEntities(entity == null ? Array.Empty<InteractiveEntity>() : new[] { entity }, mode);
    }

    public void SelectEntities(IEnumerable<InteractiveEntity>? entities, SelectionMode mode = SelectionMode.Exclusive)
    {
        var given = _Distinct(entities);
        var result = new List<InteractiveEntity>(_SelectedEntities);
        switch (mode)
        {
            case SelectionMode.Add:
                result.AddRange(given.Where(e => !result.Contains(e)));
                break;
            case SelectionMode.Toggle:
                foreach (var entity in given)
                {
                    if (!result.Remove(entity))
                        result.Add(entity);
                }
                break;
            default:
                result = given;
                break;
        }
        _Apply(result, false);
    }

    /// <summary>
    /// Selects the first list and deselects the second in one change.
    /// </summary>
    public void ChangeEntitySelection(IEnumerable<InteractiveEntity>? entitiesToSelect, IEnumerable<InteractiveEntity>? entitiesToUnSelect)
    {
        var result = new List<InteractiveEntity>(_SelectedEntities);
        var removed = _Distinct(entitiesToUnSelect);
        result.RemoveAll(removed.Contains);
        result.AddRange(_Distinct(entitiesToSelect).Where(e => !result.Contains(e)));
        _Apply(result, false);
    }

    public void DeselectEntities(IEnumerable<InteractiveEntity>? entities)
    {
        ChangeEntitySelection(null, entities);
    }

    /// <summary>
    /// Selects the visible objects of the workspace's document (of the layer, when one is given),
    /// adding them to the selection when add is true. False when there is no document.
    /// </summary>
    public bool SelectDocumentObjects(bool add, Layer? layer)
    {
        var document = _WorkspaceController.Workspace?.Model;
        if (document == null)
            return false;
        var objects = document
            .Where(e => e.IsVisible && (layer == null || ReferenceEquals(e.Layer, layer)))
            .ToList();
        var result = add ? new List<InteractiveEntity>(_SelectedEntities) : new List<InteractiveEntity>();
        result.AddRange(objects.Where(e => !result.Contains(e)));
        _Apply(result, true);
        return true;
    }

    /// <summary>
    /// Drops the selected entities that have left the workspace's document or are hidden.
    /// </summary>
    public void Update()
    {
        var document = _WorkspaceController.Workspace?.Model;
        var result = _SelectedEntities
            .Where(e => document != null && document.Contains(e) && e.IsVisible)
            .ToList();
        if (result.Count != _SelectedEntities.Count)
            _Apply(result, _ShowDocumentSelectionBounds);
    }

    /// <summary>
    /// The selection's display is out of date: the workspace is redrawn.
    /// </summary>
    public void Invalidate()
    {
        _WorkspaceController.Invalidate();
    }

    /// <summary>
    /// Prepares the selection of bodies about to be imported into the document. Null when the
    /// workspace does not show that document.
    /// </summary>
    public ImportSelectionHistory? PrepareImportSelection(Model document, IEnumerable<InteractiveEntity>? imported)
    {
        if (document == null || !ReferenceEquals(_WorkspaceController.Workspace?.Model, document))
            return null;
        return new ImportSelectionHistory(this, document, _Distinct(imported));
    }

    private static List<InteractiveEntity> _Distinct(IEnumerable<InteractiveEntity>? entities)
    {
        var result = new List<InteractiveEntity>();
        if (entities == null)
            return result;
        foreach (var entity in entities)
        {
            if (entity != null && !result.Contains(entity))
                result.Add(entity);
        }
        return result;
    }

    private void _Apply(List<InteractiveEntity> result, bool documentSelection)
    {
        bool changed = !result.SequenceEqual(_SelectedEntities) || documentSelection != _ShowDocumentSelectionBounds;
        if (!changed)
        {
            SelectionReaffirmed?.Invoke(this);
            return;
        }
        if (!_WorkspaceController.AllowSelectionChange(result.Except(_SelectedEntities).ToList(), _SelectedEntities.Except(result).ToList()))
            return;
        _SelectedEntities.Clear();
        _SelectedEntities.AddRange(result);
        _ShowDocumentSelectionBounds = documentSelection;
        SelectionRevision++;
        bool wasPublishing = IsPublishingDocumentSelection;
        IsPublishingDocumentSelection = documentSelection;
        try
        {
            SelectionChanged?.Invoke(this);
        }
        finally
        {
            IsPublishingDocumentSelection = wasPublishing;
        }
        _WorkspaceController.OnSelectionChanged();
    }

    /// <summary>
    /// The selection of an import: prepared before the bodies enter the document, installed
    /// when the change begins (remembering whether it is applied) and published at its end, when
    /// the imported bodies that made it into the document become the selection.
    /// </summary>
    public sealed class ImportSelectionHistory
    {
        private readonly SelectionManager _Owner;
        private readonly Model _Document;
        private readonly List<InteractiveEntity> _Imported;
        private bool _Installed;
        private bool _Applied;

        internal ImportSelectionHistory(SelectionManager owner, Model document, List<InteractiveEntity> imported)
        {
            _Owner = owner;
            _Document = document;
            _Imported = imported;
        }

        public void Install(bool applied)
        {
            _Installed = true;
            _Applied = applied;
        }

        public void Publish()
        {
            if (!_Installed)
                return;
            _Installed = false;
            if (!ReferenceEquals(_Owner._WorkspaceController.Workspace?.Model, _Document))
                return;
            var present = _Imported.Where(_Document.Contains).ToList();
            if (_Applied || present.Count > 0)
                _Owner.SelectEntities(present, SelectionMode.Exclusive);
        }
    }
}
