/*
 * Backs the document explorer panel. It mirrors the current document's entities into a filtered
 * list view and into a document → layer → entity tree, and it keeps the panel selection and the
 * workspace selection in step in both directions. Document and controller swaps arrive through the
 * context's PropertyChanged and rebind the collection and layer events. Each document collection
 * change is applied to _Entities first and then folded into the tree by _UpdateHierarchy. Panel
 * selections go through ChangeBrowserSelection, which turns group children, relief nodes and layer
 * or document nodes into workspace selection calls, while _SelectingBrowserScope stops the
 * resulting echo.
 */
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Shapes.Primitives;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Tools.Laser;
using TELVIBEX.Presentation;
using TELVIBEX.Resources;
using TELVIBEX.Resources.Localization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace TELVIBEX.Interaction.Panels
{
	public class DocumentExplorerPanelModel : BaseObject
    {
        /// <summary>
        /// Controller whose selection events are currently subscribed; Context_PropertyChanged
        /// removes the old handlers before hooking the new controller, so only one controller is
        /// hooked at a time.
        /// </summary>
        private WorkspaceController _WorkspaceController;
        /// <summary>
        /// Document whose CollectionChanged is hooked; it is replaced only through _BindDocument
        /// and is compared against the context's document before moves and drops so that stale
        /// calls are rejected.
        /// </summary>
        private Model _Document;
        private CollectionView _EntitiesView;
        private bool _DocumentIsEmpty;
        private bool _IsNameEditing;
        private Entity _EditingEntity;
        /// <summary>
        /// Relief node last selected through SelectReliefNode; it is cleared on any workspace
        /// selection change or any other browser selection, and its Owner is used to recognise a
        /// click back on the owning body.
        /// </summary>
        private DocumentExplorerReliefNode _SelectedReliefNode;
        /// <summary>
        /// Root of the tree, recreated on each bind; while it is null every hierarchy method
        /// returns early.
        /// </summary>
        private DocumentExplorerDocumentNode _DocumentNode;
        /// <summary>
        /// Set while this model itself drives the workspace selection, so
        /// _Selection_SelectionChanged ignores the event it triggers instead of overwriting the
        /// panel's own selection of a relief, layer or document node.
        /// </summary>
        private bool _SelectingBrowserScope;
        /// <summary>
        /// Backing fields for the lazily created reorder commands below.
        /// </summary>
        private ICommand _BrowserMoveForwardCommand;
        private ICommand _BrowserMoveBackwardCommand;
        private ICommand _BrowserMoveToFrontCommand;
        private ICommand _BrowserMoveToBackCommand;

        public virtual InteractiveContext Context => InteractiveContext.Current;

        /// <summary>
        /// Default collection view over _Entities, created once in _UpdateEntitiesView with the
        /// explorer filter attached; the setter notifies only when the instance differs.
        /// </summary>
        public CollectionView EntitiesView
        {
            get { return _EntitiesView; }
            private set
            {
                if (Equals(value, _EntitiesView))
                {
                    return;
                }

                _EntitiesView = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Exposes the backing SilentObservableCollection, which this model fills silently and then
        /// announces with a single reset; entries may be entities, GroupChildItem wrappers, relief
        /// nodes, layer nodes or the document node.
        /// </summary>
        public ObservableCollection<object> SelectedEntities => _SelectedEntities;

        public bool DocumentIsEmpty
        {
            get { return _DocumentIsEmpty; }
            private set
            {
                if (value == _DocumentIsEmpty)
                {
                    return;
                }

                _DocumentIsEmpty = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Raises a notification on every set, even when the value is unchanged.
        /// </summary>
        public bool IsNameEditing
        {
            get { return _IsNameEditing; }
            set
            {
                _IsNameEditing = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Entity under rename; for a layer node this is the Layer itself, so removal paths compare
        /// it by reference to cancel an edit whose target disappears.
        /// </summary>
        public Entity EditingEntity
        {
            get { return _EditingEntity; }
            private set
            {
                _EditingEntity = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Rename applies only to the first selected item, and only when it is a layer node (its
        /// Layer is edited) or an entity; group children, relief nodes and the document node leave
        /// editing off.
        /// </summary>
        public void StartEditingName()
        {
            var target = RenameTarget(SelectedEntities.FirstOrDefault());
            if (target != null)
            {
                EditingEntity = target;
                IsNameEditing = true;
            }
        }

        /// <summary>
        /// Input is trimmed, and a null, blank or unchanged name is ignored, while a real change is
        /// committed to undo and marks the document unsaved. Editing state is cleared in every
        /// case. Example: "  Part  " on an entity already named "Part" trims to the same name and
        /// changes nothing.
        /// </summary>
        public void FinishEditingName(string newName)
        {
            if (EditingEntity != null)
            {
                newName = newName?.Trim();
                if (!string.IsNullOrWhiteSpace(newName) && EditingEntity.Name != newName)
                {
                    EditingEntity.Name = newName;
                    _Document?.UndoHandler.Commit();
                    _Document?.MarkAsUnsaved();
                }
            }

            EditingEntity = null;
            IsNameEditing = false;
        }

        /// <summary>
        /// Ends the edit without touching the name; it also runs when the edited entity or layer
        /// leaves the tree and when a document is rebound.
        /// </summary>
        public void CancelEditingName()
        {
            EditingEntity = null;
            IsNameEditing = false;
        }

        /// <summary>
        /// Flat mirror of the document in document order, kept separately so the view can filter
        /// it; each layer node's item order is derived from this order.
        /// </summary>
        private readonly SilentObservableCollection<InteractiveEntity> _Entities = new SilentObservableCollection<InteractiveEntity>();
        private readonly SilentObservableCollection<object> _SelectedEntities = new SilentObservableCollection<object>();
        /// <summary>
        /// Relief child collections cached per body, created on demand by GetReliefBodyChildren;
        /// each value is disposed when its body is removed or the document is unbound.
        /// </summary>
        private readonly Dictionary<Body, DocumentExplorerBodyChildren> _ReliefBodyChildren = new Dictionary<Body, DocumentExplorerBodyChildren>();
        public ObservableCollection<DocumentExplorerDocumentNode> RootNodes { get; } = new();
        /// <summary>
        /// Maps each document layer to its tree node; presence here, with the same node instance,
        /// is the test for whether a layer node is still live.
        /// </summary>
        private readonly Dictionary<Layer, DocumentExplorerLayerNode> _LayerNodes = new();
        /// <summary>
        /// Maps each entity shown in the tree to the layer node that lists it; entities hidden by
        /// the filter are absent, so this map also answers whether an entity is in the tree.
        /// </summary>
        private readonly Dictionary<InteractiveEntity, DocumentExplorerLayerNode> _EntityNodes = new();

        /// <summary>
        /// The view is created before the document is bound, and the selection is synced last, so
        /// the first selection sync already sees a populated list and tree.
        /// </summary>
        internal DocumentExplorerPanelModel()
        {
            CoreContext.Current.PropertyChanged += Context_PropertyChanged;

            _UpdateEntitiesView();
            _BindDocument(InteractiveContext.Current.Document);

            _WorkspaceController = InteractiveContext.Current.WorkspaceController;
            if (_WorkspaceController != null)
            {
                _WorkspaceController.Selection.SelectionChanged += _Selection_SelectionChanged;
                _WorkspaceController.Selection.SelectionReaffirmed += _Selection_SelectionChanged;
                _Selection_SelectionChanged(_WorkspaceController.Selection);
            }
        }

        /// <summary>
        /// On a document change the panel selection is emptied and the new document bound. On a
        /// controller change the old controller's handlers are removed before the new one's are
        /// added and its current selection replayed; the document is rebound only if it also
        /// differs, avoiding a second rebuild.
        /// </summary>
        private void Context_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(InteractiveContext.Document))
            {
                SelectedEntities.Clear();
                _BindDocument(InteractiveContext.Current.Document);
            }
            else if (e.PropertyName == nameof(InteractiveContext.WorkspaceController))
            {
                SelectedEntities.Clear();
                if (_WorkspaceController != null)
                {
                    _WorkspaceController.Selection.SelectionChanged -= _Selection_SelectionChanged;
                    _WorkspaceController.Selection.SelectionReaffirmed -= _Selection_SelectionChanged;
                    _WorkspaceController = null;
                }

                _WorkspaceController = InteractiveContext.Current.WorkspaceController;
                if (_WorkspaceController != null)
                {
                    _WorkspaceController.Selection.SelectionChanged += _Selection_SelectionChanged;
                    _WorkspaceController.Selection.SelectionReaffirmed += _Selection_SelectionChanged;
                    _Selection_SelectionChanged(_WorkspaceController.Selection);
                }

                if (_Document != InteractiveContext.Current.Document)
                {
                    _BindDocument(InteractiveContext.Current.Document);
                }
            }
        }

        /// <summary>
        /// Mirrors the change into _Entities before updating the tree, and _UpdateHierarchy depends
        /// on that order because it checks that _Entities holds each new item at its reported
        /// index. Any action other than add, remove, replace or move is handled as a full rebuild.
        /// </summary>
        private void _Document_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (_Document == null)
            {
                return;
            }

            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    _InsertEntities(e.NewItems, e.NewStartingIndex);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    _RemoveEntities(e.OldItems);
                    break;
                case NotifyCollectionChangedAction.Replace:
                    for (var index = 0; index < e.NewItems.Count; index++)
                    {
                        var entity = (InteractiveEntity)e.NewItems[index];
                        // A layer move can keep the document item count unchanged while
                        // changing an entity's layer. Its list slot must still be refreshed.
                        var layerChanged = entity.Layer != null
                                           && _LayerNodes.ContainsKey(entity.Layer)
                                           && _EntityNodes.ContainsKey(entity) != _EntitiesView_Filter(entity);
                        // Slots whose instance is unchanged and whose tree membership agrees with
                        // the filter are left untouched.
                        if (!ReferenceEquals(e.OldItems[index], entity) || layerChanged)
                        {
                            _Entities[e.NewStartingIndex + index] = entity;
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Move:
                    {
                        // Relies on _Entities having the document's order, so the event's indices
                        // apply directly.
                        _Entities.Move(e.OldStartingIndex, e.NewStartingIndex);
                        break;
                    }
                case NotifyCollectionChangedAction.Reset:
                default:
                    _RebuildEntities();
                    break;
            }

            _UpdateHierarchy(e);
            // Counts every mirrored entity, including those the filter hides.
            DocumentIsEmpty = _Entities.Count == 0;
        }

        /// <summary>
        /// Rebuilds the panel selection from the workspace selection and skips entities the filter
        /// hides. A selected body whose shape is a Group2D with an in-range SelectedChildIndex is
        /// listed as a GroupChildItem for the deepest selected child instead. Example: an outer
        /// index of 2 whose child is a group with index 0, and whose child is not a group, gives
        /// path [2, 0] and index 0. Every call also forgets the selected relief node.
        /// </summary>
        private void _Selection_SelectionChanged(SelectionManager selectionManager)
        {
            if (_SelectingBrowserScope)
            {
                return;
            }

            _ReliefSelectionChanged();
            _SelectedEntities.ClearSilent();
            foreach (InteractiveEntity entity in selectionManager.SelectedEntities)
            {
                if (_EntitiesView_Filter(entity))
                {
                    if (entity is Body parentBody
                        && parentBody.Shape is Group2D parentGroup
                        && parentGroup.SelectedChildIndex >= 0
                        && parentGroup.SelectedChildIndex < parentGroup.Children.Count)
                    {
                        var group = parentGroup;
                        var path = new List<int>();
                        Group2D.ChildEntry target = null;
                        // Descends while the index is in range and stops at a non-group child or
                        // at a nested group whose index is negative.
                        while (group.SelectedChildIndex >= 0
                               && group.SelectedChildIndex < group.Children.Count)
                        {
                            int index = group.SelectedChildIndex;
                            path.Add(index);
                            target = group.Children[index];
                            if (target.Shape is not Group2D nestedGroup
                                || nestedGroup.SelectedChildIndex < 0)
                            {
                                break;
                            }

                            group = nestedGroup;
                        }

                        // If the walk ended on an entry with no shape, the body itself is listed
                        // instead.
                        if (target?.Shape != null)
                        {
                            _SelectedEntities.AddSilent(new GroupChildItem(target, parentBody, path[^1], path));
                            continue;
                        }
                    }

                    _SelectedEntities.AddSilent(entity);
                }
            }
            // One reset after the silent adds, so bound controls refresh once per selection
            // change.
            _SelectedEntities.NotifyReset();
        }

        /// <summary>
        /// Internal entry point that behaves exactly like ChangeBrowserSelection.
        /// </summary>
        internal void ChangeSelection(IEnumerable<object> itemsToSelect, IEnumerable<object> itemsToUnSelect, object requestedItem = null)
        {
            ChangeBrowserSelection(itemsToSelect, itemsToUnSelect, requestedItem);
        }

        /// <summary>
        /// Turns explorer items into a workspace selection change. A GroupChildItem selects its
        /// parent body, and only the last one seen drives the nested group state. With such a
        /// child, its SelectionPath is replayed into SelectedChildIndex level by level. Without
        /// one, every selected grouped body has its index reset to -1, so the group as a whole is
        /// selected. Items that are neither entities nor group children are dropped.
        /// </summary>
        public static void ChangeWorkspaceSelection(IEnumerable<object> itemsToSelect, IEnumerable<object> itemsToUnSelect)
        {
            var resolvedSelect = new List<InteractiveEntity>();
            GroupChildItem selectedChild = null;
            foreach (object selected in itemsToSelect)
            {
                if (selected is GroupChildItem child)
                {
                    resolvedSelect.Add(child.ParentBody);
                    selectedChild = child;
                    continue;
                }

                if (selected is InteractiveEntity entity)
                {
                    resolvedSelect.Add(entity);
                }
            }

            // A deferred LINQ query that maps group children to their parent body and filters out
            // non-entities; it is enumerated later by the selection change.
            var resolvedUnselect = itemsToUnSelect
                .Select(item => item is GroupChildItem child ? child.ParentBody : item)
                .OfType<InteractiveEntity>();
            if (selectedChild != null
                && selectedChild.ParentBody.Shape is Group2D selectedGroup)
            {
                var group = selectedGroup;
                var path = selectedChild.SelectionPath;
                // Example: path [2, 0] sets the top group's index to 2, steps into child 2 if it
                // is a group, and sets that group's index to 0. If the final child is itself a
                // group, its index is reset to -1 so the selection stops there. An index past the
                // child count stops the descent right after it is set.
                for (int depth = 0; depth < path.Count; depth++)
                {
                    int index = path[depth];
                    group.SelectedChildIndex = index;
                    if (depth < path.Count - 1
                        && index < group.Children.Count
                        && group.Children[index].Shape is Group2D nestedGroup)
                    {
                        group = nestedGroup;
                        continue;
                    }

                    if (index < group.Children.Count
                        && group.Children[index].Shape is Group2D selectedNestedGroup)
                    {
                        selectedNestedGroup.SelectedChildIndex = -1;
                    }

                    break;
                }
            }
            else
            {
                foreach (InteractiveEntity entity in resolvedSelect)
                {
                    if (entity is Body body
                        && body.Shape is Group2D group)
                    {
                        group.SelectedChildIndex = -1;
                    }
                }
            }

            // The change runs through the controller's interactive selection wrapper, and the
            // controller is invalidated afterwards even if nothing changed.
            var workspaceController = InteractiveContext.Current.WorkspaceController;
            workspaceController.RunInteractiveSelectionChange(
                () => workspaceController.Selection.ChangeEntitySelection(resolvedSelect, resolvedUnselect));
            workspaceController.Invalidate();
        }

        /// <summary>
        /// Forwards the key to the shortcut handler under the "Workspace" scope, using the live
        /// modifier state; the returned bool tells the caller whether a shortcut handled it.
        /// </summary>
        public bool KeyDown(KeyEventArgs keyEventArgs)
        {
            return InteractiveContext.Current.ShortcutHandler.KeyPressed("Workspace", keyEventArgs.Key, Keyboard.Modifiers);
        }

        #region Entities collection

        /// <summary>
        /// Creates the default view on the first call and attaches the explorer filter. Where the
        /// view supports live filtering, it watches IsVisibleInDocumentExplorer so a body is
        /// re-filtered when that flag changes. Every call ends with a Refresh that re-runs the
        /// filter.
        /// </summary>
        private void _UpdateEntitiesView()
        {
            if (EntitiesView == null)
            {
                EntitiesView = CollectionViewSource.GetDefaultView(_Entities) as CollectionView;
                if (EntitiesView != null)
                {
                    EntitiesView.Filter += _EntitiesView_Filter;
                    if (EntitiesView is ICollectionViewLiveShaping liveView && liveView.CanChangeLiveFiltering)
                    {
                        liveView.LiveFilteringProperties.Clear();
                        liveView.LiveFilteringProperties.Add("IsVisibleInDocumentExplorer");
                        liveView.IsLiveFiltering = true;
                    }
                }
            }
            EntitiesView?.Refresh();
        }

        /// <summary>
        /// Order matters here. The edit is cancelled and the old tree unbound while _DocumentNode
        /// still points at the old document, and then the collection handler is moved. _Entities is
        /// rebuilt before _BindHierarchy, whose reconcile groups entities from _Entities. A null
        /// document leaves an empty list and no tree.
        /// </summary>
        private void _BindDocument(Model document)
        {
            CancelEditingName();
            _UnbindHierarchy();

            if (_Document != null)
            {
                _Document.CollectionChanged -= _Document_CollectionChanged;
                _Document = null;
            }

            _Document = document;

            if (_Document != null)
            {
                _Document.CollectionChanged += _Document_CollectionChanged;
            }

            _RebuildEntities();
            _BindHierarchy();
            DocumentIsEmpty = _Entities.Count == 0;

            _UpdateEntitiesView();

        }


        /// <summary>
        /// Refills _Entities silently from the document and raises one reset, so the view filters
        /// once instead of once per item.
        /// </summary>
        private void _RebuildEntities()
        {
            _Entities.ClearSilent();

            if (_Document != null)
            {
                foreach (var entity in _Document)
                {
                    _Entities.AddSilent(entity);
                }
            }

            _Entities.NotifyReset();
        }

        /// <summary>
        /// Inserts the items consecutively from startIndex, and a negative index appends them. Once
        /// the index runs past the end, the remaining items are appended. Example: two items at
        /// index 3 in a list of 5 land at 3 and 4.
        /// </summary>
        private void _InsertEntities(IList newItems, int startIndex)
        {
            if (newItems == null)
            {
                return;
            }

            var index = startIndex >= 0 ? startIndex : _Entities.Count;
            foreach (var entity in newItems.OfType<InteractiveEntity>())
            {
                if (index <= _Entities.Count)
                {
                    _Entities.Insert(index, entity);
                    index++;
                }
                else
                {
                    _Entities.Add(entity);
                }
            }
        }

        /// <summary>
        /// Removes by instance, not by the event's index.
        /// </summary>
        private void _RemoveEntities(IList oldItems)
        {
            if (oldItems == null)
            {
                return;
            }

            foreach (var entity in oldItems.OfType<InteractiveEntity>())
            {
                _Entities.Remove(entity);
            }
        }

        #endregion

        #region Document collection

        /// <summary>
        /// Non-body items always pass, and a body passes only when it is marked visible in the
        /// explorer and is not a reference-only model. The same test decides tree membership and
        /// which selected entities the panel lists.
        /// </summary>
        private static bool _EntitiesView_Filter(object obj) => obj is not Body body || (body.IsVisibleInDocumentExplorer && !WorkspaceController.IsReferenceOnlyModel(body));

        /// <summary>
        /// Maps a bound value to the shape the converters inspect: a body's shape, a group child's
        /// entry shape, a bare shape, or null for anything else.
        /// </summary>
        private static Shape _UnwrapShape(object value)
        {
            return value switch
            {
                Body body => body.Shape,
                GroupChildItem child => child._Entry?.Shape,
                Shape shape => shape,
                _ => null
            };
        }

        /// <summary>
        /// Fill takes precedence over combined-path status; null means neither applies, and callers
        /// then fall back to the type icon. A null shape also gives null.
        /// </summary>
        internal static string GetShapeTypeOverrideIconName(Shape shape)
        {
            if (HasFillConfiguration(shape))
            {
                return "Prop-Hatch";
            }

            return shape is PathCurve { IsCombinedObject: true }
                ? "Edit-VectorCombine"
                : null;
        }

        /// <summary>
        /// True for any engravable shape whose engraving is absent or has a hatch style other than
        /// None, so a missing engraving counts as a fill.
        /// </summary>
        internal static bool HasFillConfiguration(Shape shape) =>
            shape is IEngravable engravable
            && (engravable.Engraving == null || engravable.Engraving.Style != HatchStyle.None);

        /// <summary>
        /// Bodies from another model get their plain Children. For the bound document, one
        /// DocumentExplorerBodyChildren is created per body and reused until the body is removed or
        /// the document unbound, when it is disposed.
        /// </summary>
        internal IEnumerable<object> GetReliefBodyChildren(Body body)
        {
            if (body.Model != _Document)
            {
                return body.Children;
            }

            if (!_ReliefBodyChildren.TryGetValue(body, out var children))
            {
                _ReliefBodyChildren.Add(body, children = new DocumentExplorerBodyChildren(body));
            }

            return children;
        }

        /// <summary>
        /// Disposes every cached relief child collection and forgets the selected relief node,
        /// since both belong to the document being released.
        /// </summary>
        private void _UnbindReliefChildren()
        {
            foreach (var children in _ReliefBodyChildren.Values)
            {
                children.Dispose();
            }

            _ReliefBodyChildren.Clear();
            _SelectedReliefNode = null;
        }

        private void _RemoveReliefChildren(InteractiveEntity entity)
        {
            if (entity is Body body
                && _ReliefBodyChildren.Remove(body, out var children))
            {
                children.Dispose();
            }
        }

        /// <summary>
        /// Checks that the node, its owner and the context all belong to the bound document and
        /// that a Guid lookup still finds the owner. The owner becomes the sole workspace
        /// selection, unless it already is, under _SelectingBrowserScope. The properties panel then
        /// opens the advanced or polishing view, and only on success does the panel selection
        /// become this node alone. A false return can follow a workspace selection that has already
        /// changed.
        /// </summary>
        internal bool SelectReliefNode(DocumentExplorerReliefNode node)
        {
            var context = InteractiveContext.Current;
            if (node == null || context?.Document != _Document || node.Document != _Document
                || node.Owner.Model != _Document || _Document.FindInstance(node.Owner.Guid) != node.Owner)
            {
                return false;
            }

            _SelectingBrowserScope = true;
            try
            {
                if (_WorkspaceController.Selection.SelectedEntities.Count != 1
                    || !ReferenceEquals(_WorkspaceController.Selection.SelectedEntities[0], node.Owner))
                {
                    ChangeWorkspaceSelection(new object[] { node.Owner }, _WorkspaceController.Selection.SelectedEntities.Cast<object>().ToArray());
                    _WorkspaceController.UpdateEditor();
                }
            }
            finally
            {
                _SelectingBrowserScope = false;
            }

            var properties = context.PropertyPanelManager as PropertiesPanelModel;
            bool inspected = properties != null && (node.Kind == ReliefBrowserSelectionKind.AdvancedParameters
                ? properties.InspectReliefAdvanced(node.Owner, node.ChildId)
                : properties.InspectReliefPolishing(node.Owner, node.ChildId));
            if (!inspected)
            {
                return false;
            }

            properties.AttachReliefBrowser(this);
            _SelectedReliefNode = node;
            _SelectedEntities.ClearSilent();
            _SelectedEntities.AddSilent(node);
            _SelectedEntities.NotifyReset();
            return true;
        }

        private void _ReliefSelectionChanged()
        {
            _SelectedReliefNode = null;
        }

        /// <summary>
        /// Unsubscribes from the old document through the root node's Document, then clears every
        /// tree map and the root list.
        /// </summary>
        private void _UnbindHierarchy()
        {
            _UnbindReliefChildren();
            if (_DocumentNode != null)
            {
                _DocumentNode.Document.PropertyChanged -= _BrowserDocumentPropertyChanged;
                _DocumentNode.Document.Layers.CollectionChanged -= _BrowserLayersChanged;
            }

            _DocumentNode = null;
            _LayerNodes.Clear();
            _EntityNodes.Clear();
            RootNodes.Clear();
        }

        /// <summary>
        /// Layers and entities are reconciled into the new node before it is added to RootNodes, so
        /// the tree appears already filled.
        /// </summary>
        private void _BindHierarchy()
        {
            if (_Document == null)
            {
                return;
            }

            _DocumentNode = new DocumentExplorerDocumentNode(_Document);
            _Document.PropertyChanged += _BrowserDocumentPropertyChanged;
            _Document.Layers.CollectionChanged += _BrowserLayersChanged;
            _ReconcileHierarchy();
            RootNodes.Add(_DocumentNode);
        }

        /// <summary>
        /// Only the file path and the name affect the root label.
        /// </summary>
        private void _BrowserDocumentPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(Model.FilePath) or nameof(Model.Name))
            {
                _DocumentNode?.NameChanged();
            }
        }

        /// <summary>
        /// Every layer collection change, whatever its action, triggers a full reconcile.
        /// </summary>
        private void _BrowserLayersChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            _ReconcileHierarchy();
        }

        /// <summary>
        /// Drops nodes of removed layers (cancelling an edit of that layer) and inserts or moves
        /// nodes to follow the document's layer order. Filtered entities are then regrouped by
        /// layer in _Entities order. A layer's Items are rewritten, with a single reset, only when
        /// their sequence differs.
        /// </summary>
        private void _ReconcileHierarchy()
        {
            if (_DocumentNode == null)
            {
                return;
            }

            var layers = _Document.Layers.ToArray();
            var live = layers.ToHashSet();
            foreach (var layer in _LayerNodes.Keys.Where(layer => !live.Contains(layer)).ToArray())
            {
                if (ReferenceEquals(EditingEntity, layer))
                {
                    CancelEditingName();
                }

                _DocumentNode.Children.Remove(_LayerNodes[layer]);
                _LayerNodes.Remove(layer);
            }

            // Walking the layers in order keeps nodes 0 to index-1 in place, so inserting or
            // moving to index is valid. Example: layers [L1, L2] with nodes [L2, L1] move L1 from
            // 1 to 0 on the first step.
            for (var index = 0; index < layers.Length; index++)
            {
                if (!_LayerNodes.TryGetValue(layers[index], out var node))
                {
                    node = new DocumentExplorerLayerNode(layers[index]);
                    _LayerNodes.Add(layers[index], node);
                    _DocumentNode.Children.Insert(index, node);
                }
                else
                {
                    int current = _DocumentNode.Children.IndexOf(node);
                    if (current != index)
                    {
                        _DocumentNode.Children.Move(current, index);
                    }
                }
            }

            // _EntityNodes is rebuilt from scratch, and entities whose layer is not among the
            // document layers stay out of the tree.
            var grouped = layers.ToDictionary(layer => layer, _ => new List<InteractiveEntity>());
            _EntityNodes.Clear();
            foreach (var entity in _Entities)
            {
                if (_EntitiesView_Filter(entity) && grouped.TryGetValue(entity.Layer, out var entities))
                {
                    entities.Add(entity);
                    _EntityNodes.Add(entity, _LayerNodes[entity.Layer]);
                }
            }

            foreach (var pair in grouped)
            {
                var items = _LayerNodes[pair.Key].Items;
                if (!items.SequenceEqual(pair.Value))
                {
                    items.ClearSilent();
                    foreach (var entity in pair.Value)
                    {
                        items.AddSilent(entity);
                    }
                    items.NotifyReset();
                }
            }
        }

        /// <summary>
        /// Drops everything the tree holds for an entity: its relief cache, an edit in progress on
        /// it, and its slot in its layer node, if it has one.
        /// </summary>
        private void _RemoveTreeEntity(InteractiveEntity entity)
        {
            _RemoveReliefChildren(entity);
            if (ReferenceEquals(EditingEntity, entity))
            {
                CancelEditingName();
            }

            if (_EntityNodes.Remove(entity, out var layer))
            {
                layer.Items.Remove(entity);
            }
        }

        /// <summary>
        /// Places one entity in the correct layer node and slot. The target layer is null when the
        /// filter hides the entity or its layer has no node. Nothing happens if the layer is
        /// unchanged and no reorder was asked for. A layer change first removes the old entry.
        /// </summary>
        private void _SyncTreeEntity(
            InteractiveEntity entity,
            int entityIndex,
            bool reorder = false)
        {
            _EntityNodes.TryGetValue(entity, out var oldLayer);
            var layer = _EntitiesView_Filter(entity) && _LayerNodes.TryGetValue(entity.Layer, out var found)
                ? found
                : null;
            if (ReferenceEquals(oldLayer, layer) && !reorder)
            {
                return;
            }

            if (!ReferenceEquals(oldLayer, layer))
            {
                _RemoveTreeEntity(entity);
            }

            if (layer == null)
            {
                return;
            }

            // The slot equals the number of earlier _Entities items already listed in the same
            // layer. Example: _Entities [A(L1), B(L2), C(L1)], syncing C at 2, gives slot 1. For
            // the last entity the slot is the end of the layer, minus one when the entity is
            // already in it.
            var insertAt = 0;
            if (entityIndex == _Entities.Count - 1)
            {
                insertAt = layer.Items.Count - (ReferenceEquals(oldLayer, layer) ? 1 : 0);
            }
            else
            {
                for (var index = 0; index < entityIndex; index++)
                {
                    if (_EntityNodes.TryGetValue(_Entities[index], out var earlierLayer)
                        && ReferenceEquals(earlierLayer, layer))
                    {
                        insertAt++;
                    }
                }
            }

            // Within the same layer only a move is needed, because _EntityNodes already points
            // here; a new placement also records the owning node.
            if (ReferenceEquals(oldLayer, layer))
            {
                var from = layer.Items.IndexOf(entity);
                if (from != insertAt)
                {
                    layer.Items.Move(from, insertAt);
                }
            }
            else
            {
                layer.Items.Insert(insertAt, entity);
                _EntityNodes[entity] = layer;
            }
        }

        /// <summary>
        /// Folds one document change into the tree incrementally. Reset drops relief caches for
        /// bodies that vanished and reconciles everything, and Remove drops each old item. New
        /// items are synced only if _Entities still holds them at the reported index. Move requests
        /// a reorder even when the layer is unchanged.
        /// </summary>
        private void _UpdateHierarchy(NotifyCollectionChangedEventArgs e)
        {
            if (_DocumentNode == null)
            {
                return;
            }

            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                foreach (var body in _ReliefBodyChildren.Keys.Where(body => !_Entities.Contains(body)).ToArray())
                {
                    _RemoveReliefChildren(body);
                }

                _ReconcileHierarchy();
                return;
            }

            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (var removed in e.OldItems.OfType<InteractiveEntity>())
                {
                    _RemoveTreeEntity(removed);
                }

                return;
            }

            // Replacement removes old owners. Added, replaced, and moved entities all
            // need their current list slot reconciled from the authoritative document.
            if (e.Action == NotifyCollectionChangedAction.Replace && e.OldItems != null)
            {
                foreach (var removed in e.OldItems.OfType<InteractiveEntity>())
                {
                    if (!e.NewItems.Contains(removed))
                    {
                        _RemoveTreeEntity(removed);
                    }
                }
            }

            if (e.NewItems != null)
            {
                for (var index = 0; index < e.NewItems.Count; index++)
                {
                    int position = e.NewStartingIndex + index;
                    if (e.NewItems[index] is InteractiveEntity entity
                        && position >= 0
                        && position < _Entities.Count
                        && ReferenceEquals(_Entities[position], entity))
                    {
                        _SyncTreeEntity(entity, position, e.Action == NotifyCollectionChangedAction.Move);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the chain from the root to an item: the document node; or root and layer; or
        /// root, layer and entity. A relief node appends itself to its owner's path. Stale layer
        /// nodes, entities outside the tree and unknown items return only themselves.
        /// </summary>
        internal IReadOnlyList<object> GetBrowserItemPath(object item)
        {
            if (item is DocumentExplorerReliefNode relief)
            {
                return GetBrowserItemPath(relief.Owner).Concat(new[] { relief }).ToArray();
            }

            if (item == _DocumentNode)
            {
                return new[] { item };
            }

            if (item is DocumentExplorerLayerNode layer
                && _LayerNodes.TryGetValue(layer.Layer, out var liveLayer)
                && ReferenceEquals(layer, liveLayer))
            {
                return new object[] { _DocumentNode, layer };
            }

            if (item is InteractiveEntity entity && _EntityNodes.TryGetValue(entity, out var owner))
            {
                return new object[] { _DocumentNode, owner, entity };
            }

            return new[] { item };
        }

        /// <summary>
        /// Layer nodes rename their Layer, entities rename themselves, and anything else cannot be
        /// renamed.
        /// </summary>
        private static Entity RenameTarget(object item)
        {
            return item switch
            {
                DocumentExplorerLayerNode layer => layer.Layer,
                InteractiveEntity entity => entity,
                _ => null
            };
        }

        /// <summary>
        /// Applies a selection made in the panel, and a requestedItem replaces the select list.
        /// Live confirms the captured controller and document are still current and not disposed,
        /// and it is rechecked after each step that can raise events. A relief node without its
        /// owner body goes to SelectReliefNode. A layer or document node selects all document
        /// objects, limited to that layer. Anything else goes to ChangeWorkspaceSelection.
        /// </summary>
        internal void ChangeBrowserSelection(
            IEnumerable<object> select,
            IEnumerable<object> unselect,
            object requestedItem = null)
        {
            var workspace = _WorkspaceController;
            var document = _Document;

            bool Live()
            {
                return workspace is { IsDisposed: false }
                       && ReferenceEquals(workspace, _WorkspaceController)
                       && ReferenceEquals(workspace, Context?.WorkspaceController)
                       && document != null && ReferenceEquals(document, _Document)
                       && ReferenceEquals(document, Context?.Document);
            }

            if (!Live())
            {
                return;
            }

            var selected = requestedItem == null ? select.ToArray() : new[] { requestedItem };
            // Any entity or group child from another document cancels the whole change.
            if (selected.OfType<InteractiveEntity>().Any(entity => !ReferenceEquals(entity.OwnerDocument, document))
                || selected.OfType<GroupChildItem>().Any(child => !ReferenceEquals(child.ParentBody?.OwnerDocument, document)))
            {
                return;
            }

            // The last relief node in the selection wins; if its owner body is selected as well,
            // the body is handled as a normal selection instead.
            var relief = selected.LastOrDefault(item => item is DocumentExplorerReliefNode) as DocumentExplorerReliefNode;
            if (relief != null
                && !selected.OfType<Body>().Any(body => ReferenceEquals(body, relief.Owner)))
            {
                SelectReliefNode(relief);
                return;
            }

            // The previous relief owner is kept before the node is forgotten, for the
            // click-back-to-owner case below.
            var previousReliefOwner = _SelectedReliefNode?.Owner;
            _ReliefSelectionChanged();
            (Context.PropertyPanelManager as PropertiesPanelModel)?.InspectSelectedObjects();

            // The last document or layer node in the selection decides the scope.
            var treeTarget = selected.LastOrDefault(item =>
                item is DocumentExplorerDocumentNode or DocumentExplorerLayerNode);
            if (treeTarget != null)
            {
                if (!Live())
                {
                    return;
                }

                var layer = (treeTarget as DocumentExplorerLayerNode)?.Layer;
                // A layer node missing from _LayerNodes, or a different node for the same layer,
                // is stale and ignored; the same applies to a document node other than the current
                // root.
                if (layer != null
                    && (!_LayerNodes.TryGetValue(layer, out var liveLayer)
                        || !ReferenceEquals(treeTarget, liveLayer)))
                {
                    return;
                }

                if (treeTarget is DocumentExplorerDocumentNode
                    && !ReferenceEquals(treeTarget, _DocumentNode))
                {
                    return;
                }

                // Selecting a layer also makes it the active layer before its objects are
                // selected.
                if (layer != null)
                {
                    document.Layers.ActiveLayer = layer;
                }

                if (!Live())
                {
                    return;
                }

                // The select-all call runs under the guard, so the workspace event does not
                // rebuild the panel list. The list is rebuilt here instead: the scope node, all
                // layer nodes when the scope is the document, then each filtered selected entity.
                // The properties panel then shows the layer, or the selection when the scope is
                // the document.
                bool accepted = false;
                _SelectingBrowserScope = true;
                try
                {
                    workspace.RunInteractiveSelectionChange(() =>
                        accepted = workspace.Selection.SelectDocumentObjects(false, layer));
                }
                finally
                {
                    _SelectingBrowserScope = false;
                }

                if (accepted && Live())
                {
                    _SelectedEntities.ClearSilent();
                    _SelectedEntities.AddSilent(treeTarget);
                    if (treeTarget is DocumentExplorerDocumentNode documentNode)
                    {
                        foreach (var child in documentNode.Children)
                        {
                            _SelectedEntities.AddSilent(child);
                        }
                    }

                    foreach (InteractiveEntity entity in _WorkspaceController.Selection.SelectedEntities)
                    {
                        if (_EntitiesView_Filter(entity))
                        {
                            _SelectedEntities.AddSilent(entity);
                        }
                    }
                    _SelectedEntities.NotifyReset();

                    if (Context.PropertyPanelManager is PropertiesPanelModel properties)
                    {
                        if (layer != null)
                        {
                            properties.InspectLayer(layer);
                        }
                        else
                        {
                            properties.InspectSelectedObjects();
                        }
                    }

                    _WorkspaceController.Invalidate();
                }

                return;
            }

            if (!Live())
            {
                return;
            }

            var unselected = unselect.ToArray();
            // A click back from a relief node onto its owner needs no workspace change when the
            // owner is already the sole selection and only relief nodes of that owner are being
            // deselected; the panel list is then just rebuilt from the workspace.
            if (previousReliefOwner != null
                && selected.Length == 1
                && selected[0] == (object)previousReliefOwner
                && ReferenceEquals(Context.Document, document)
                && ReferenceEquals(Context.WorkspaceController, workspace))
            {
                var selection = _WorkspaceController?.Selection;
                if (selection != null
                    && selection.SelectedEntities.Count == 1
                    && selection.SelectedEntities[0] is Body selectedBody
                    && ReferenceEquals(selectedBody, previousReliefOwner)
                    && unselected.All(item => item is DocumentExplorerReliefNode oldRelief
                                              && ReferenceEquals(oldRelief.Owner, previousReliefOwner)))
                {
                    _Selection_SelectionChanged(selection);
                    _WorkspaceController.Invalidate();
                    return;
                }
            }

            // Deselecting a layer or document node also deselects everything the workspace
            // currently has selected.
            if (unselected.Any(item => item is DocumentExplorerDocumentNode or DocumentExplorerLayerNode))
            {
                unselected = unselected.Concat(_WorkspaceController.Selection.SelectedEntities).ToArray();
            }

            // Relief nodes are removed here, and ChangeWorkspaceSelection drops the remaining
            // non-entity nodes itself.
            ChangeWorkspaceSelection(
                selected.Where(item => item is not DocumentExplorerReliefNode),
                unselected);
        }

        /// <summary>
        /// Direction codes for MoveBrowserItem: -1 is one step toward index 0, 1 is one step down,
        /// -2 is the first slot and 2 is the last. Each command's can-execute runs the same check
        /// with execute set to false.
        /// </summary>
        public ICommand BrowserMoveForwardCommand => _BrowserMoveForwardCommand
            ??= new RelayCommand<object>(item => MoveBrowserItem(item, -1, true), item => MoveBrowserItem(item, -1, false));
        public ICommand BrowserMoveBackwardCommand => _BrowserMoveBackwardCommand
            ??= new RelayCommand<object>(item => MoveBrowserItem(item, 1, true), item => MoveBrowserItem(item, 1, false));
        public ICommand BrowserMoveToFrontCommand => _BrowserMoveToFrontCommand
            ??= new RelayCommand<object>(item => MoveBrowserItem(item, -2, true), item => MoveBrowserItem(item, -2, false));
        public ICommand BrowserMoveToBackCommand => _BrowserMoveToBackCommand
            ??= new RelayCommand<object>(item => MoveBrowserItem(item, 2, true), item => MoveBrowserItem(item, 2, false));

        /// <summary>
        /// Moves a live layer node among the layers, or a tree entity within its layer. It returns
        /// whether the move is possible and, when execute is true, performs it and commits undo. A
        /// target outside the list, or equal to the current slot, fails.
        /// </summary>
        private bool MoveBrowserItem(object item, int direction, bool execute)
        {
            if (_DocumentNode == null || Context.Document != _Document)
            {
                return false;
            }

            if (item is DocumentExplorerLayerNode layer
                && _LayerNodes.TryGetValue(layer.Layer, out var liveLayer)
                && ReferenceEquals(layer, liveLayer))
            {
                var from = _DocumentNode.Children.IndexOf(layer);
                var to = direction == -2 ? 0 : direction == 2
                    ? _LayerNodes.Count - 1
                    : from + direction;
                if (to < 0 || to >= _LayerNodes.Count || to == from)
                {
                    return false;
                }

                if (execute)
                {
                    // When moving down, the index passed is one past the target slot. Example:
                    // with four layers, a layer at 1 sent to the back gives to = 3 and passes 4,
                    // while a layer at 2 moved forward gives to = 1 and passes 1.
                    _Document.Layers.Move(layer.Layer, to > from ? to + 1 : to);
                    _Document.UndoHandler.Commit();
                }
                return true;
            }

            if (item is InteractiveEntity entity && _EntityNodes.TryGetValue(entity, out var owner))
            {
                var from = owner.Items.IndexOf(entity);
                var to = direction == -2 ? 0 : direction == 2
                    ? owner.Items.Count - 1
                    : from + direction;
                if (to < 0 || to >= owner.Items.Count || to == from)
                {
                    return false;
                }

                // A layer-local move becomes the nearest document item at that visible boundary.
                if (execute)
                {
                    // Example: layer items [A, B, C] at document indices 0, 3 and 5. Moving A
                    // backward targets B, so A is moved to document index 3.
                    _Document.MoveToIndex(entity, _Document.IndexOf(owner.Items[to]));
                    _Document.UndoHandler.Commit();
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// A single dragged layer node may drop only on the root node, with gap from -1 to the
        /// layer count. Otherwise the target must be a live layer node, gap must be from -1 to its
        /// child count, and every dragged item must be an entity in the tree. Duplicates in the
        /// drag set are collapsed.
        /// </summary>
        public bool CanDropItems(IEnumerable<object> dragged, object target, int gap)
        {
            if (dragged == null || _Document == null || Context.Document != _Document)
            {
                return false;
            }

            var items = dragged.Distinct().ToArray();
            if (items.Length == 1 && items[0] is DocumentExplorerLayerNode movedLayer)
            {
                return _LayerNodes.TryGetValue(movedLayer.Layer, out var live)
                       && ReferenceEquals(movedLayer, live)
                       && ReferenceEquals(target, _DocumentNode)
                       && gap >= -1 && gap <= _LayerNodes.Count;
            }

            return target is DocumentExplorerLayerNode layer
                   && _LayerNodes.TryGetValue(layer.Layer, out var liveTarget)
                   && ReferenceEquals(layer, liveTarget)
                   && gap >= -1 && gap <= layer.Children.Count
                   && items.Length > 0
                   && items.All(item => item is InteractiveEntity entity && _EntityNodes.ContainsKey(entity));
        }

        /// <summary>
        /// A layer drop moves the layer to gap, or to the end when gap is negative, and commits
        /// only if it moved. An entity drop keeps the dragged entities in their document order and
        /// removes them from the order. They are reinserted before the first visible, undragged
        /// child at or after gap, each is assigned to the destination layer, and the document is
        /// reordered.
        /// </summary>
        public bool DropItems(IEnumerable<object> dragged, object target, int gap)
        {
            if (dragged == null)
            {
                return false;
            }
            var items = dragged.Distinct().ToArray();
            if (!CanDropItems(items, target, gap))
            {
                return false;
            }

            if (items[0] is DocumentExplorerLayerNode movedLayer)
            {
                var layerMoved = _Document.Layers.Move(
                    movedLayer.Layer,
                    gap < 0 ? _LayerNodes.Count : gap);
                if (layerMoved)
                {
                    _Document.UndoHandler.Commit();
                }
                return layerMoved;
            }

            var destination = (DocumentExplorerLayerNode)target;
            var movedSet = items.Cast<InteractiveEntity>().ToHashSet();
            var original = _Document.Where(movedSet.Contains).ToArray();
            var visible = destination.Children.ToArray();
            var visibleInsert = gap < 0 ? visible.Length : gap;
            var anchor = visible.Skip(visibleInsert).FirstOrDefault(entity => !movedSet.Contains(entity));
            var ordered = _Document.Where(entity => !movedSet.Contains(entity)).ToList();
            // Example: visible children [A, B, C], dragging A to gap 2. The anchor is C, so A goes
            // just before C in the order without A. With gap -1 or no anchor, the fallback below
            // places the group after the last visible undragged child, or at the very end.
            var insert = anchor == null ? -1 : ordered.IndexOf(anchor);
            if (insert < 0)
            {
                // An item may not be visible under an active filter. The last visible
                // preceding anchor supplies the legitimate document insertion point.
                var previous = visible.LastOrDefault(entity => !movedSet.Contains(entity));
                insert = previous == null ? ordered.Count : ordered.IndexOf(previous) + 1;
            }

            ordered.InsertRange(insert, original);

            // A layer reassignment and a reorder each count as a change; undo is committed and the
            // document marked unsaved only if either happened.
            bool moved = false;
            foreach (var entity in original)
            {
                if (!ReferenceEquals(entity.Layer, destination.Layer))
                {
                    entity.Layer = destination.Layer;
                    moved = true;
                }
            }

            moved |= _Document.Reorder(ordered);
            if (moved)
            {
                _Document.UndoHandler.Commit();
                _Document.MarkAsUnsaved();
            }

            return moved;
        }

        #region Document item commands

        /// <summary>
        /// Flips the entity's visibility and commits undo; a null parameter does nothing.
        /// </summary>
        public static ICommand ToggleVisibilityCommand = new RelayCommand<InteractiveEntity>(entity =>
        {
            if (entity != null)
            {
                entity.IsVisible = !entity.IsVisible;
                InteractiveContext.Current.UndoHandler.Commit();
            }
        });

        /// <summary>
        /// A body zooms to its lightweight world box when one is available. Otherwise a 2D body is
        /// only panned to its position, and any other body zooms to its transformed BRep's bounding
        /// box, if there is one. Any other transformable is panned to its position. The Body case
        /// is tested first, so a body never takes the transformable path.
        /// </summary>
        public static ICommand ZoomFitCommand = new RelayCommand<InteractiveEntity>(entity =>
        {
            switch (entity)
            {
                case Body body:
                {
                    if (TELVIBEX.Interaction.Utilities.LightweightBoundsHelper.TryGetWorldBox(body, out var lightweightBox))
                    {
                        InteractiveContext.Current.ViewportController.ZoomFit(lightweightBox);
                    }
                    else if (body.Shape is Shape2D)
                    {
                        InteractiveContext.Current.ViewportController.PanToCenter(body.Position);
                    }
                    else
                    {
                        var shape = body.GetTransformedBRep(false);
                        if (shape != null)
                        {
                            InteractiveContext.Current.ViewportController.ZoomFit(shape.BoundingBox());
                        }
                    }

                    break;
                }
                case ITransformable transformable:
                    InteractiveContext.Current.ViewportController.PanToCenter(transformable.Position);
                    break;
            }
        });

        #endregion

        #endregion

        /// <summary>
        /// Takes the panel model itself as its parameter; can-execute applies StartEditingName's
        /// own test to the first selected item.
        /// </summary>
        public static ICommand StartEditingNameCommand = new RelayCommand<DocumentExplorerPanelModel>(
            model => model?.StartEditingName(),
            model => RenameTarget(model?.SelectedEntities.FirstOrDefault()) != null);

        /// <summary>
        /// Shared converter instances that the panel's bindings reference.
        /// </summary>
        public static ShapeToTypeImageConverter ShapeTypeImageConverter = new ShapeToTypeImageConverter();

        public static ShapeToTypeNameConverter ShapeTypeNameConverter = new ShapeToTypeNameConverter();

        public static EditingEntityVisibilityMultiConverter EditingEntityVisibilityConverter = new EditingEntityVisibilityMultiConverter();

        public static NormalThreeDModelVisibilityMultiConverter NormalThreeDModelVisibilityConverter = new NormalThreeDModelVisibilityMultiConverter();

        /// <summary>
        /// Returns an icon for a body, a group child or a shape. Fill and combined-path overrides
        /// come first. Otherwise the exact runtime type is looked up, so subclasses do not match,
        /// and a null shape counts as a sketch. If no image results, the sketch icon is tried once.
        /// The multi-value form uses only the first value, and converting back throws.
        /// </summary>
        public class ShapeToTypeImageConverter : IValueConverter, IMultiValueConverter
        {
            // Document Explorer uses Modern vector icons only.
            private static readonly Dictionary<Type, string> _ModernIcons = new()
            {
                [typeof(Rectangle)] = "Sketch-Rectangle",
                [typeof(Circle)] = "Sketch-SegmentCircle",
                [typeof(Ellipse)] = "Sketch-SegmentEllipseCenter",
                [typeof(Line1)] = "Sketch-SegmentLine",
                [typeof(PolyLine)] = "Sketch-PolyLine",
                [typeof(Polygon)] = "Sketch-Polygon",
                [typeof(ArcCurve)] = "Sketch-SegmentArcCurve",
                [typeof(EllipticArc)] = "Sketch-SegmentArcRim",
                [typeof(CompositeArcCurve)] = "Sketch-SegmentArcCurve",
                [typeof(BezierCurve)] = "Sketch-DirectCurve",
                [typeof(FreehandCurve)] = "Sketch-SegmentFreehandCurve",
                [typeof(PathCurve)] = "Sketch-SegmentArcCurve",
                [typeof(Spiral)] = "Sketch-Spiral",
                [typeof(Text)] = "Create-Text",
                [typeof(RectangleText)] = "Create-RectangleText",
                [typeof(ArcText)] = "Create-ArcText",
                [typeof(PathText)] = "Sketch-SegmentText",
                [typeof(BarCode)] = "Create-BarCode",
                [typeof(QrCode)] = "Create-QRCode",
                [typeof(ImageGeneratedShape)] = "Tool-ImageImport",
                [typeof(VectorShape)] = "Edit-VectorCombine",
                [typeof(Group2D)] = "Edit-Group",
                [typeof(Sketch)] = "Prim-Sketch",
                [typeof(Box)] = "Prim-Box",
                [typeof(Cylinder)] = "Prim-Cylinder",
                [typeof(Sphere)] = "Prim-Sphere",
                [typeof(Solid)] = "Prim-Box",
                [typeof(MeshShape)] = "App-Import",
            };

            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // Null input and design mode give no image.
                if (value == null || PresentationHelper.IsInDesignMode)
                    return null;

                var shape = _UnwrapShape(value);
                var overrideIconName = GetShapeTypeOverrideIconName(shape);
                if (overrideIconName != null)
                {
                    return new IconResourceExtension(overrideIconName).ProvideValue(null);
                }

                var type = shape?.GetType() ?? typeof(Sketch);
                var modernSource = _ModernIcons.GetValueOrDefault(type);

                var result = TypeToImageSourceConverter.Instance.Convert(type, targetType, modernSource, culture);
                if (result == null && type != typeof(Sketch))
                {
                    result = TypeToImageSourceConverter.Instance.Convert(typeof(Sketch), targetType, _ModernIcons[typeof(Sketch)], culture);
                }
                return result;
            }

            public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return Convert(values is { Length: > 0 } ? values[0] : null, targetType, parameter, culture);
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }

            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Returns a localized type label. A Model gets the model label, then the fill and
        /// combined-path overrides apply, then an exact-type lookup. Unmapped types, null values
        /// and values without a shape give an empty string. The multi-value form uses only the
        /// first value.
        /// </summary>
        public class ShapeToTypeNameConverter : IValueConverter, IMultiValueConverter
        {
            private static readonly Dictionary<Type, string> _Map = new()
            {
                { typeof(Rectangle),  "Doc_TypeRectangle" },
                { typeof(Circle),     "Doc_TypeCircle"    },
                { typeof(Ellipse),    "Doc_TypeEllipse"   },
                { typeof(Polygon),    "Doc_TypePolygon"   },
                { typeof(PolyLine),   "Doc_TypePolyLine"  },
                { typeof(Line1),      "Doc_TypeLine"      },
                { typeof(ArcCurve),       "Doc_TypeCurve" },
                { typeof(EllipticArc),    "Doc_TypeCurve" },
                { typeof(CompositeArcCurve), "Doc_TypeCurve" },
                { typeof(BezierCurve),    "Doc_TypeCurve" },
                { typeof(FreehandCurve),  "Doc_TypeCurve" },
                { typeof(PathCurve),      "Doc_TypeCurve" },
                { typeof(Spiral),    "Doc_TypeCurve"      },
                { typeof(Text),           "Doc_TypeText" },
                { typeof(RectangleText),  "Doc_TypeRectangleText" },
                { typeof(ArcText),        "Doc_TypeArcText" },
                { typeof(PathText),        "Doc_TypePathText" },
                { typeof(BarCode),        "Doc_TypeBarCode" },
                { typeof(QrCode),         "Doc_TypeQrCode" },
                { typeof(ImageGeneratedShape), "Doc_TypeImage"},
                { typeof(VectorShape),    "Doc_TypeVector"    },
                { typeof(Group2D),        "Doc_TypeGroup" },
                { typeof(Sketch),         "Doc_TypeSketch" },
                { typeof(InputPort),      "Doc_TypeInputPort" },
                { typeof(OutputPort),     "Doc_TypeOutputPort" },
                { typeof(DelayTimer),     "Doc_TypeDelayTimer" },
                { typeof(Solid),          "Doc_TypeSolid" },
            };

            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                if (value == null)
                    return string.Empty;

                if (value is Model)
                {
                    return Tr.T("Doc_TypeModel");
                }

                var shape = _UnwrapShape(value);

                if (shape == null) return string.Empty;
                if (HasFillConfiguration(shape))
                {
                    return Tr.T("Doc_TypeFill");
                }

                if (shape is PathCurve { IsCombinedObject: true })
                {
                    return Tr.T("Doc_TypeCombined");
                }

                return _Map.TryGetValue(shape.GetType(), out var loc) ? Tr.T(loc) : string.Empty;
            }

            public object Convert(object[] values, Type targetType,
                                  object parameter, System.Globalization.CultureInfo culture)
            {
                return Convert(values is { Length: > 0 } ? values[0] : null,
                               targetType, parameter, culture);
            }

            public object ConvertBack(object value, Type targetType,
                                      object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }

            public object[] ConvertBack(object value, Type[] targetTypes,
                                        object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Expects the current item, the entity being edited and the editing flag. The editor is
        /// shown only when the flag is a true bool and the first two values are the same instance.
        /// Fewer than three values, or a flag that is not a bool, collapse it.
        /// </summary>
        public class EditingEntityVisibilityMultiConverter : IMultiValueConverter
        {
            public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                if (values == null || values.Length < 3)
                    return Visibility.Collapsed;

                object currentEntity = values[0];
                object editingEntity = values[1];
                bool editing = false;
                bool hasEditingFlag = false;

                switch (values[2])
                {
                    case bool value:
                        editing = value;
                        hasEditingFlag = true;
                        break;
                }

                bool isEditing = hasEditingFlag && editing;

                return isEditing && ReferenceEquals(currentEntity, editingEntity)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Expects a body and a bool flag, and is visible only when the flag is true and
        /// ThreeDWorkflowState.IsModelBody accepts the body. Otherwise it returns Hidden, which
        /// keeps the element's layout space, unlike Collapsed.
        /// </summary>
        public class NormalThreeDModelVisibilityMultiConverter : IMultiValueConverter
        {
            public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                if (values is not { Length: >= 2 }
                    || values[0] is not Body body
                    || values[1] is not bool isLightburn)
                {
                    return Visibility.Hidden;
                }

                return isLightburn && ThreeDWorkflowState.IsModelBody(body)
                    ? Visibility.Visible
                    : Visibility.Hidden;
            }

            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }

    }
}
