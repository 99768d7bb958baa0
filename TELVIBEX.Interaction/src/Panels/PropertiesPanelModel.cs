/*
 * Drives the properties dock. It follows the active workspace's selection, document and layers,
 * and keeps an ordered stack of property pages for the first selected entity. The stack is ordered
 * by sorting key. An automatic fill page and a body page are added or removed as the selected
 * shape's engraving style and the 3D mode change. Each mutation of the stack runs inside a counted
 * change scope. Continuous-drawing scopes postpone title and fill-page refreshes until the
 * outermost scope closes. The pane can also switch to inspecting a layer draft or a relief child
 * node, and relief children support copy, cut, paste, duplicate and delete through the clipboard.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Core.Relief;
using TELVIBEX.Interaction.Editors.Shapes;
using TELVIBEX.Interaction.Editors.Topology;
using TELVIBEX.Resources.Localization;
using Clipboard = System.Windows.Clipboard;

namespace TELVIBEX.Interaction.Panels
{
	public class PropertiesPanelModel : BaseObject, IPropertyPanelManager
	{
		/// <summary>
		/// Nesting count of open DrawingFeedbackScope tokens; while it is above zero, title and
		/// fill refreshes are only recorded in the two pending flags below.
		/// </summary>
		private int _DrawingFeedbackDepth;
		/// <summary>
		/// Set when a PanelTitle notification was swallowed during drawing feedback, so the
		/// outermost scope can raise it once.
		/// </summary>
		private bool _DrawingTitlePending;
		/// <summary>
		/// Set when a fill refresh was requested during drawing feedback; the outermost scope
		/// replays it.
		/// </summary>
		private bool _DrawingFillPending;
		/// <summary>
		/// The InteractiveContext current at construction, used for the optical field size text.
		/// </summary>
		private readonly InteractiveContext _systemContext;
		private Entity _SelectedEntity;
		private WorkspaceController _WorkspaceController;
		/// <summary>
		/// Document whose entity and layer events are watched; replaced by _WatchSystemDocument.
		/// </summary>
		private Model _SystemDocument;

		/// <summary>
		/// Returns a default scope whose Dispose does nothing unless every guard passes. The guards
		/// are: the workspace is this pane's controller; its current tool creates a rectangle,
		/// circle, ellipse or polygon; a single Body with a shape is selected; that body's shape
		/// type matches this pane's selected body; and both bodies belong to the workspace model
		/// and the context's current document.
		/// </summary>
		internal DrawingFeedbackScope BeginContinuousDrawingFeedback(WorkspaceController workspace)
		{
			// The single-body fill page is an object-edit affordance driven by an
			// explicit object selection.  A closed-path creation tool must neither
			// open nor rebuild that page before its first point exists.
			if (workspace != _WorkspaceController
				|| workspace?.CurrentTool is not (Editors.Shapes.CreateRectangleTool
					or Editors.Shapes.CreateCircleTool
					or Editors.Shapes.CreateEllipseTool
					or Editors.Shapes.CreatePolygonTool)
				|| workspace.Selection.IsPublishingDocumentSelection
				|| IsInspectingLayer
				|| workspace.Selection.SelectedEntities.Count != 1
				|| workspace.Selection.SelectedEntities[0] is not Body selectedBody
				|| selectedBody.Shape is not { } selectedShape
				|| SelectedEntity is not Body body
				|| body.Shape is not { } shape
				|| shape.GetType() != selectedShape.GetType()
				|| selectedBody.Model != workspace.Workspace?.Model
				|| selectedBody.Model != body.Model
				|| selectedBody.Model != InteractiveContext.Current?.Document)
				return default;

			// Only a scope that reached here increments the depth, matching the single decrement
			// or reset in _EndContinuousDrawingFeedback.
			_DrawingFeedbackDepth++;
			return new DrawingFeedbackScope(this);
		}

		/// <summary>
		/// Routes every PanelTitle notification so that drawing feedback can defer it.
		/// </summary>
		private void _NotifyPanelTitle()
		{
			if (_DrawingFeedbackDepth == 0)
				RaisePropertyChanged(nameof(PanelTitle));
			else
				_DrawingTitlePending = true;
		}

		/// <summary>
		/// Closes one level of drawing feedback. Only the outermost close replays work that was
		/// deferred.
		/// </summary>
		private void _EndContinuousDrawingFeedback()
		{
			// Inner scopes only unwind the counter, so a nesting of 3 needs 3 disposals before the
			// flush runs.
			if (_DrawingFeedbackDepth > 1)
			{
				_DrawingFeedbackDepth--;
				return;
			}

			try
			{
				// Depth is still nonzero during the replay, so collection events raised by the
				// refresh can set the pending flag again. The loop repeats until no further
				// request arrives or another pane becomes the manager.
				while (_DrawingFillPending
					&& InteractiveContext.Current?.PropertyPanelManager == this)
				{
					_DrawingFillPending = false;
					_RefreshFillOverride(true);
				}
			}
			finally
			{
				// The finally block resets all feedback state even if the refresh throws, so a
				// failed flush cannot leave the pane stuck in deferred mode.
				bool restoreTitle = _DrawingTitlePending;
				_DrawingTitlePending = false;
				_DrawingFillPending = false;
				_DrawingFeedbackDepth = 0;
				if (restoreTitle && InteractiveContext.Current?.PropertyPanelManager == this)
					RaisePropertyChanged(nameof(PanelTitle));
			}
		}
		
		/// <summary>
		/// Flag exposed for callers that decide whether property pages may be built lazily; this
		/// class only stores it.
		/// </summary>
		internal bool CanDeferPropertyPages { get; set; }

		public ObservableCollection<PropertyPanelItem> PropertyPanels => _PropertyPanels;

		public Entity SelectedEntity
		{
			get => _SelectedEntity;

			// Assigning the same entity still raises every notification and a fill refresh;
			// callers that want to avoid a rebuild compare first, as the selection handler does.
			set
			{
				_SelectedEntity = value;
				RaisePropertyChanged(nameof(SelectedEntity));
				RaisePropertyChanged(nameof(ShowDefaultPanel));
				RaisePropertyChanged(nameof(ShowObjectPanel));
				_NotifyPanelTitle();
				_RefreshFillOverride();
			}
		}

		/// <summary>
		/// Precedence makes this "no selection, OR a reference-only body while neither normal 3D
		/// mode nor relief editing targets it"; in that case the generic system page replaces the
		/// object pages.
		/// </summary>
		private bool ShowSystemProperties => _SelectedEntity == null || _SelectedEntity is Body selected && WorkspaceController.IsReferenceOnlyModel(selected) &&
			_WorkspaceController?.IsNormalThreeDModeActive != true && _WorkspaceController?.IsReliefEditingTarget(selected) != true;

		/// <summary>
		/// Exactly one of ShowDefaultPanel and ShowObjectPanel is true unless layer or relief
		/// inspection is active, in which case both are false.
		/// </summary>
		public bool ShowDefaultPanel => !IsInspectingLayer && !HasReliefEditingFocus && ShowSystemProperties;

		public string CurrentOpticalFieldSizeText
		{
			get
			{
				// Shows a dash when no optical field size is set; for example, 110 shows as "110 ×
				// 110 mm".
				if (_systemContext.ActiveOpticalFieldMm is not double size)
					return "—";

				return $"{size:G} × {size:G} mm";
			}
		}

		public string CurrentLayerObjectCount
		{
			get
			{
				// Counts document entities whose Layer is the active layer by reference, formatted
				// with the invariant culture; a missing document or active layer gives a dash.
				var layer = _SystemDocument?.Layers?.ActiveLayer;
				return layer == null
					? "—"
					: _SystemDocument?.Count(entity => ReferenceEquals(entity.Layer, layer)).ToString(
						System.Globalization.CultureInfo.InvariantCulture);
			}
		}

		public string PanelTitle
		{
			get
			{
				// Priority order: relief node, layer, system page, first meaningful page header,
				// shape type name, generic dock title.
				if (HasReliefEditingFocus)
					return ReliefInspectionTitle;
				if (IsInspectingLayer)
					return LayerPanelTitle;
				if (ShowSystemProperties)
					return Strings.Dock_PropPanel;
				// Skips the generic shape-stack and body headers, so a more specific page such as
				// a fill page can name the pane.
				var stackTitle = _PropertyPanels.Select(p => p.Panel?.Header).FirstOrDefault(h =>
					!string.IsNullOrEmpty(h)
					&& h != Strings.PropPanel_ShapeStack
					&& h != Strings.Body_Header);
				if(!string.IsNullOrEmpty(stackTitle))
					return stackTitle;
				if (DocumentExplorerPanelModel.ShapeTypeNameConverter.Convert(_SelectedEntity, typeof(string), null,
					    null) is string selKind && !string.IsNullOrEmpty(selKind))
					return selKind;
				return Strings.Dock_PropPanel;
			}
		}

		public WorkspaceController WorkspaceController
		{
			get => _WorkspaceController;
			// Teardown order matters: relief focus, event handlers, selection and panels belonging
			// to the old controller are released before the new controller is attached, so old
			// selection events cannot rebuild pages into the new stack.
			private set
			{
				if (_WorkspaceController == value)
					return;
				ClearReliefInspection();

				if (_WorkspaceController != null)
				{
					_WorkspaceController.Selection.SelectionChanged -= _Selection_OnSelectionChanged;
					_WorkspaceController.Selection.SelectionReaffirmed -= _Selection_OnSelectionReaffirmed;
					_WorkspaceController.PropertyChanged -= _WorkspaceController_PropertyChanged;
				}
				// Detach the controller's selection before the panels are torn down.
				SelectedEntity = null;
				// Disposes the old controller's pages and detaches any watched engraving config.
				ClearPropertyPanels();

				_WorkspaceController = value;
				// A null controller also prunes and detaches the document, disposing every layer
				// draft.
				_WatchSystemDocument(value?.Workspace?.Model);

				if (_WorkspaceController != null)
				{
					_WorkspaceController.Selection.SelectionChanged += _Selection_OnSelectionChanged;
					_WorkspaceController.Selection.SelectionReaffirmed += _Selection_OnSelectionReaffirmed;
					_WorkspaceController.PropertyChanged += _WorkspaceController_PropertyChanged;
					// Picks up a selection that existed before this handler was subscribed.
					_SynchronizeExistingSelection();
				}

				RaisePropertyChanged(nameof(WorkspaceController));
			}
		}

		private void _WatchSystemDocument(Model document)
		{
			// Drafts for layers the new document does not contain are disposed before the switch,
			// so a layer editor cannot outlive its document.
			PruneLayerDrafts(document);
			if (_SystemDocument != null)
			{
				_SystemDocument.CollectionChanged -= _SystemDocument_CollectionChanged;
				_SystemDocument.Layers.PropertyChanged -= _SystemLayers_PropertyChanged;
				_SystemDocument.Layers.CollectionChanged -= _SystemLayers_CollectionChanged;
			}

			_SystemDocument = document;

			if (_SystemDocument != null)
			{
				_SystemDocument.CollectionChanged += _SystemDocument_CollectionChanged;
				_SystemDocument.Layers.PropertyChanged += _SystemLayers_PropertyChanged;
				_SystemDocument.Layers.CollectionChanged += _SystemLayers_CollectionChanged;
			}

			// The count depends on the document, so it is re-announced even when the new document
			// is null.
			RaisePropertyChanged(nameof(CurrentLayerObjectCount));
		}

		private void _SystemDocument_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Ignores events from a document that was swapped out but is still delivering.
			if (sender != _SystemDocument)
				return;

			RaisePropertyChanged(nameof(CurrentLayerObjectCount));
		}

		private void _SystemLayers_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Only a change of the active layer affects the count; other layer-list property
			// changes are ignored.
			if (sender != _SystemDocument?.Layers || e.PropertyName != "ActiveLayer")
				return;

			RaisePropertyChanged(nameof(CurrentLayerObjectCount));
		}

		private void _SystemLayers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Pruning runs before the sender check so a deleted layer's draft is disposed and its
			// inspection cleared.
			PruneLayerDrafts(_SystemDocument);
			if (sender != _SystemDocument?.Layers)
				return;

			RaisePropertyChanged(nameof(CurrentLayerObjectCount));
		}

		private readonly Queue<BaseObject> _QueuedPanelInstances = new Queue<BaseObject>();
		private readonly ObservableCollection<PropertyPanelItem> _PropertyPanels = new ObservableCollection<PropertyPanelItem>();
		private readonly List<PropertyPanel> _HiddenPanels = new List<PropertyPanel>();
		private readonly List<PropertyPanel> _FillCollapsedPanels = new List<PropertyPanel>();
		/// <summary>
		/// One editor per layer, reused across inspections until its layer leaves the document.
		/// </summary>
		private readonly Dictionary<Layer, LayerIoEditor> _LayerDrafts = new();

		public PropertiesPanelModel()
		{
			// Ensures the topology hand-off is subscribed before the first fill refresh, since
			// that refresh consults PropertyTopologyHandoff.IsDeferring.
			PropertyTopologyHandoff.EnsureSubscribed();
			// Any add or remove on the stack can change the title and the fill page, so both are
			// re-evaluated per collection event.
			_PropertyPanels.CollectionChanged += (s, e) => _NotifyPanelTitle();
			_PropertyPanels.CollectionChanged += (s, e) => _RefreshFillOverride();

			var context = InteractiveContext.Current;
			_systemContext = context;
			context.PropertyChanged += _Context_PropertyChanged;
			// Registers this instance as the context's active panel manager; later guards compare
			// PropertyPanelManager with this so an instance that is no longer active stops driving
			// shared state.
			context.PropertyPanelManager = this;

			// Assigning through the setter subscribes to the controller and syncs any existing
			// selection.
			WorkspaceController = context.WorkspaceController;
		}

		private void _Context_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(InteractiveContext.ActiveOpticalFieldMm))
				RaisePropertyChanged(nameof(CurrentOpticalFieldSizeText));
			else if (e.PropertyName == nameof(InteractiveContext.WorkspaceController))
				WorkspaceController = (sender as InteractiveContext)?.WorkspaceController;
			else if (e.PropertyName == nameof(InteractiveContext.Document))
			{
				// A document switch drops relief focus, because the relief token belongs to the
				// old document.
				ClearReliefInspection();
				_WatchSystemDocument((sender as InteractiveContext)?.Document);
			}
		}

		/// <summary>
		/// A new selection cancels any relief or layer inspection. Only the first selected entity
		/// drives the pages.
		/// </summary>
		private void _Selection_OnSelectionChanged(SelectionManager selectionManager)
		{
			ClearReliefInspection();
			ClearLayerInspection();
			if (selectionManager.SelectedEntities.Count >= 1)
			{
				var selectedEntity = selectionManager.SelectedEntities[0];
				// Reassigning the same entity is skipped so unchanged selection does not trigger
				// another fill rebuild.
				if (selectedEntity != SelectedEntity)
				{
					SelectedEntity = selectedEntity;
				}
			}
			else
			{
				SelectedEntity = null;
				// Empty selection disposes every page, including the fill and body pages.
				ClearPropertyPanels();
			}
		}

		private void ClearPropertyPanels()
		{
			// The change scope keeps IsChangingPropertyPanels true while pages are removed and
			// disposed.
			using (BeginPanelCollectionChange())
			{
			// Detaches the engraving config so later style changes no longer refresh a page that
			// is gone.
			if (_WatchedConfig != null)
			{
				_WatchedConfig.PropertyChanged -= _OnWatchedConfigChanged;
				_WatchedConfig = null;
			}
			_FillPanel = null;
			_FillEntityPanel = null;
			_FillCollapsedPanels.Clear();

			// The list is copied and cleared before disposal, so handlers reacting to the clear
			// see an empty stack rather than disposed panels.
			var originalPanels = _PropertyPanels.ToList();
			_PropertyPanels.Clear();
			_HiddenPanels.Clear();
			// Discard any pending panel instances queued for the old selection.
			_QueuedPanelInstances.Clear();

			foreach (var item in originalPanels)
			{
				item.Panel.Dispose();
			}
			}
		}

		private void _WorkspaceController_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Leaving or entering normal 3D mode changes whether the body page is shown.
			if (e.PropertyName == nameof(WorkspaceController.IsNormalThreeDModeActive))
				_RefreshFillOverride();

			// Both modes affect ShowSystemProperties, so the panel switches and title must be
			// recomputed.
			if (e.PropertyName is nameof(WorkspaceController.IsNormalThreeDModeActive) or nameof(WorkspaceController.IsReliefEditingActive))
			{
				RaisePropertyChanged(nameof(ShowDefaultPanel));
				RaisePropertyChanged(nameof(ShowObjectPanel));
				_NotifyPanelTitle();
			}
		}

		private void _SynchronizeExistingSelection()
		{
			// Selection events can fire before this model subscribes; this catches up with what is
			// already selected.
			if (_WorkspaceController is not { } controller)
				return;

			var selected = controller.Selection?.SelectedEntities;
			if (selected == null || selected.Count == 0)
				return;

			// Selection events can be raised before a newly created window subscribes to the context.
			SelectedEntity = selected[0];
			// When only the fill or body pages exist, the regular object pages were never built,
			// so the controller is asked to rebuild the editor.
			if (InteractiveContext.Current?.PropertyPanelManager == this &&
			    !PropertyPanels.Any(item => item.Panel != _FillPanel && item.Panel != _FillEntityPanel))
				controller.UpdateEditor();
		}
		
		public bool KeyDown(KeyEventArgs keyEventArgs)
		{
			// Forwards panel key presses to the workspace shortcut scope; the return tells whether
			// a shortcut handled the key.
			return InteractiveContext.Current.ShortcutHandler.KeyPressed("Workspace", keyEventArgs.Key, Keyboard.Modifiers);
		}
		
		/// <summary>
		/// Inserts before the first item with a larger key, so equal keys keep insertion order. For
		/// example, adding 20 to keys [10, 20, 30] puts it at index 2, after the existing 20.
		/// </summary>
		public void AddPanel(PropertyPanel panel, int sortingKey)
		{
			using var _ = BeginPanelCollectionChange();
			var index = PropertyPanels.IndexOfFirst(p => p.SortingKey > sortingKey);
			if (index >= 0)
			{
				PropertyPanels.Insert(index, new PropertyPanelItem(sortingKey, panel));
			}
			else
			{
				PropertyPanels.Add(new PropertyPanelItem(sortingKey, panel));
			}
			// Notify the panel it is now part of the visible panel stack.
			panel.NotifyAddedToPane(this);
		}

		/// <summary>
		/// The new page takes the anchor's sorting key and sits directly after it. An unknown
		/// anchor appends with int.MaxValue, so later keyed inserts land before it.
		/// </summary>
		public void AddPanel(PropertyPanel panel, PropertyPanel insertAfter)
		{
			using var _ = BeginPanelCollectionChange();
			var index = PropertyPanels.IndexOfFirst(p => p.Panel == insertAfter);
			if (index >= 0)
			{
				PropertyPanels.Insert(index + 1, new PropertyPanelItem(PropertyPanels[index].SortingKey, panel));
			}
			else
			{
				PropertyPanels.Add(new PropertyPanelItem(int.MaxValue, panel));
			}
			panel.NotifyAddedToPane(this);
		}

		/// <summary>
		/// Disposes the panel only when it was in the stack. The hidden-list entry is always
		/// dropped, so a stale reference cannot be re-expanded later.
		/// </summary>
		public void RemovePanel(PropertyPanel panel)
		{
			using var _ = BeginPanelCollectionChange();
			var index = PropertyPanels.IndexOfFirst(p => p.Panel == panel);
			if (index >= 0)
			{
				PropertyPanels.RemoveAt(index);
				panel.Dispose();
			}
			_HiddenPanels.Remove(panel);
		}

		/// <summary>
		/// Collapses pages whose key lies in the inclusive range and re-expands pages outside it.
		/// Only pages this method collapsed itself are re-expanded, so a page the user had already
		/// collapsed stays collapsed.
		/// </summary>
		public void HidePanels(int firstSortingKey, int lastSortingKey)
		{
			foreach (var p in _PropertyPanels)
			{
				if (p.SortingKey >= firstSortingKey && p.SortingKey <= lastSortingKey)
				{
					if (!p.Panel.IsCollapsed && !_HiddenPanels.Contains(p.Panel))
					{
						_HiddenPanels.Add(p.Panel);
						p.Panel.IsCollapsed = true;
					}
				}
				else
				{
					if (_HiddenPanels.Contains(p.Panel))
					{
						_HiddenPanels.Remove(p.Panel);
						p.Panel.IsCollapsed = false;
					}
				}
			}
		}

		/// <summary>
		/// Fill page for the resolved fill entity: the selected body, or the focused child shape of
		/// an engraving group.
		/// </summary>
		private PropertyPanel _FillPanel;
		/// <summary>The inspection page for the selected body, owned across rebuilds.</summary>
		private PropertyPanel _FillEntityPanel;
		/// <summary>
		/// Engraving config whose Style and IsFillEnabled changes trigger a fill refresh; at most
		/// one config is watched at a time.
		/// </summary>
		private EngravingConfig _WatchedConfig;
		/// <summary>
		/// Set while this class adds or removes its own fill and body pages, so the collection
		/// events from those calls do not re-enter the refresh.
		/// </summary>
		private bool _SuppressFillRefresh;

		/// <summary>
		/// Reconciles the fill page and the body page with the current selection. Shape and config
		/// are resolved, the watched config is rebound, and stale pages are torn down. Pages are
		/// then rebuilt or removed. Other pages are collapsed or restored while the body page is
		/// shown.
		/// </summary>
		private void _RefreshFillOverride(bool finishDrawingFeedback = false)
		{
			// Skipped during self-caused panel changes and while the topology hand-off is
			// deferring this body.
			if (_SuppressFillRefresh || PropertyTopologyHandoff.IsDeferring(_SelectedEntity as Body))
				return;
			// Inside drawing feedback the request is recorded; the outermost scope replays it with
			// finishDrawingFeedback set.
			if (_DrawingFeedbackDepth != 0 && !finishDrawingFeedback)
			{
				_DrawingFillPending = true;
				return;
			}

			try
			{
				// Release snapshots of collapsed panels whose page has been removed.
				_FillCollapsedPanels.RemoveAll(p => p == null ||
					!_PropertyPanels.Any(it => it.Panel == p));

				// The fill page follows the SELECTED sub-object directly (whole body, or a focused engraving-group child).
				BaseObject fillEntity = _SelectedEntity;
				// A focused child inside an engraving group replaces the group as both the shape
				// and the fill entity.
				var fillShape = ((_SelectedEntity as Body))?.Shape;
				if (fillShape is Group2D engravingGroup && engravingGroup.TryGetSelectedChild(out _, out var focusedChild) && focusedChild.Shape != null)
				{
					fillShape = focusedChild.Shape;
					fillEntity = fillShape;
				}
				// Track the RESOLVED child's level (not the group's).
				var fillTarget = IsFillPanelTarget(fillShape);
				// Only eligible shapes supply a config; text or non-engravable shapes yield null,
				// which also detaches the watcher.
				var fillConfig = fillTarget ? ((IEngravable)fillShape).Engraving : null;
				if (!ReferenceEquals(fillConfig, _WatchedConfig))
				{
					if (_WatchedConfig != null)
						_WatchedConfig.PropertyChanged -= _OnWatchedConfigChanged;
					_WatchedConfig = fillConfig;
					if (_WatchedConfig != null)
						_WatchedConfig.PropertyChanged += _OnWatchedConfigChanged;
				}

				var isThreeDModeActive = _WorkspaceController?.IsNormalThreeDModeActive ?? false;
				var useFill = fillTarget && SupportsAutomaticFillPage(fillShape);
				var hasFillConfig = HasFillConfiguration(fillConfig);

				// The body page shows only outside normal 3D mode and only when a hatch style is
				// set.
				var showEntity = !isThreeDModeActive && hasFillConfig;
				if (!showEntity)
				{
					// Tear the page down and release the instance.
					if (_FillEntityPanel != null)
					{
						_SuppressFillRefresh = true;
						// The field is cleared in finally so a throwing removal cannot leave a
						// reference to a disposed page.
						try { RemovePanel(_FillEntityPanel); } finally { _SuppressFillRefresh = false; _FillEntityPanel = null; }
					}
					foreach (var p in _FillCollapsedPanels)
						if (p != null) p.IsCollapsed = false;
					_FillCollapsedPanels.Clear();
				}

				// A fill page built for a different entity, such as after the focused group child
				// changed, is discarded and rebuilt below.
				if (_FillPanel != null && !ReferenceEquals(_FillPanel.Instance, fillEntity))
				{
					_SuppressFillRefresh = true;
					try { RemovePanel(_FillPanel); } finally { _SuppressFillRefresh = false; _FillPanel = null; }
				}
				if (_FillEntityPanel != null && !ReferenceEquals(_FillEntityPanel.Instance, _SelectedEntity))
				{
					_SuppressFillRefresh = true;
					try { RemovePanel(_FillEntityPanel); } finally { _SuppressFillRefresh = false; _FillEntityPanel = null; }
				}

				// A page is kept if the shape can auto-fill or has a fill style. In 3D mode, group
				// and array shapes with an enabled fill also keep it.
				if (useFill || hasFillConfig ||
				    (isThreeDModeActive && fillTarget &&
				     (fillShape is Group2D or MatrixArrayShape or RingArrayShape) &&
				     fillConfig.HasEnabledFill))
				{
					if (showEntity)
					{
						// Looks for another page already using key 65536; a missing match yields a
						// default item whose Panel is null.
						var existing = _PropertyPanels.FirstOrDefault(it => it.SortingKey == 65536 && !ReferenceEquals(it.Panel, _FillEntityPanel)).Panel;
						// A foreign page at that key takes precedence, so this class removes its
						// own body page instead of adding a second one.
						if (existing != null && _FillEntityPanel != null)
						{
							_SuppressFillRefresh = true;
							try { RemovePanel(_FillEntityPanel); } finally { _SuppressFillRefresh = false; _FillEntityPanel = null; }
						}
						// Iterates a copy because pages are collapsed while the loop runs.
						foreach (var item in _PropertyPanels.ToList())
						{
							var p = item.Panel;
							// The object 3D parameter page is left as it is.
							if (p == null || ReferenceEquals(p, _FillPanel) || ReferenceEquals(p, _FillEntityPanel) || p is ObjectThreeDParametersPropertyPanel) continue;
							// Pages at key 65536, engraving, delay, array and stroke-width curve
							// pages stay open. All other pages are collapsed and recorded so they
							// can be restored later.
							bool keepVisible = item.SortingKey == 65536 || p is ObjectEngravingPropertyPanel ||
							          p is ObjectDelayParametersPropertyPanel ||
							          p is ObjectArrayPropertyPanel || p is CurvePropertyPanel c && c.SupportsStrokeWidth;
							if (keepVisible)
							{
								if (p.IsCollapsed) p.IsCollapsed = false;
								_FillCollapsedPanels.Remove(p);
							}
							else if (!p.IsCollapsed) { p.IsCollapsed = true; if (!_FillCollapsedPanels.Contains(p)) _FillCollapsedPanels.Add(p); }
						}
						// Built only when no body page exists at all and the selection really is a
						// Body.
						if (existing == null && _FillEntityPanel == null && _SelectedEntity is Body)
						{
							// Build the body page even when the selected instance is unchanged.
							_SuppressFillRefresh = true;
							try
							{
								// The creation result is null-checked before AddPanel, so a failed
								// creation leaves the stack unchanged.
								_FillEntityPanel = PropertyPanel.CreatePanel<BodyPropertyPanel>(_SelectedEntity);
								if (_FillEntityPanel != null) AddPanel(_FillEntityPanel, 65536);
							}
							finally { _SuppressFillRefresh = false; }
						}
					}

					if (_FillPanel == null && fillEntity != null)
					{
						_SuppressFillRefresh = true;
						try
						{
							// The fill page is created deferred with a header derived from its
							// entity.
							_FillPanel = PropertyPanel.CreateDeferredPanel<FillPropertyPanel>(fillEntity, FillPropertyPanel.HeaderFor(fillEntity));
							// 0x00020007 is 131079, above the body page key 65536, so the fill
							// page sorts after the body page.
							if (_FillPanel != null) AddPanel(_FillPanel, 0x00020007); // its own section after the body config
						}
						finally { _SuppressFillRefresh = false; }
					}
				}
				else
				{
					// With no fill reason left, both pages are removed and every page this class
					// collapsed is re-expanded.
					if (_FillPanel != null)
					{
						_SuppressFillRefresh = true;
						try { RemovePanel(_FillPanel); } finally { _SuppressFillRefresh = false; _FillPanel = null; }
					}
					if (_FillEntityPanel != null)
					{
						_SuppressFillRefresh = true;
						try { RemovePanel(_FillEntityPanel); } finally { _SuppressFillRefresh = false; _FillEntityPanel = null; }
					}
					// Release any collapsed engraving panels the gated section no longer uses.
					foreach (var p in _FillCollapsedPanels)
						if (p != null) p.IsCollapsed = false;
					// Cleared after restoring, so a later body page starts with a fresh record of
					// collapsed pages.
					_FillCollapsedPanels.Clear();
				}
			}
			catch (Exception)
			{
				// Never let pane bookkeeping crash the viewer (e.g. a removed collapsed panel).
			}
		}

		/// <summary>Removes the fill page when the given body is the selected one.</summary>
		internal void RemoveTopologyFillPage(Body body)
		{
			// Acts only on the currently selected body; the body page is left in place.
			if (_SelectedEntity != body)
				return;
			_SuppressFillRefresh = true;
			// Refresh suppression stops the removal's collection event from immediately rebuilding
			// the page.
			try { if (_FillPanel != null) RemovePanel(_FillPanel); _FillPanel = null; }
			finally { _SuppressFillRefresh = false; }
		}

		internal void RefreshTopologyFillPage(Body body)
		{
			// Re-evaluates only when the body is still the selection, ignoring calls for stale
			// bodies.
			if (_SelectedEntity == body)
				_RefreshFillOverride();
		}

		/// <summary>Eligibility for the standalone fill page: any engravable, non-text shape.</summary>
		internal static bool IsFillPanelTarget(Shape shape)
			=> shape is IEngravable && shape is not Text;

		/// <summary>True when at least one resolved image node can execute the automatic 2D fill. Control shapes
		/// are excluded; nested boolean/array descendants are followed.</summary>
		internal static bool SupportsAutomaticFillPage(Shape shape)
			=> SupportsAutomaticFillPage(shape, new HashSet<Shape>(), false);

		/// <summary>
		/// The visited set stops cycles and repeated shapes from recursing forever; a shape seen
		/// twice counts as unsupported the second time. Control shapes and generated images are
		/// excluded outright.
		/// </summary>
		private static bool SupportsAutomaticFillPage(Shape shape, HashSet<Shape> visited, bool nested)
		{
			if (shape == null || !visited.Add(shape) || shape is not IEngravable ||
				shape is DelayTimer or InputPort or OutputPort or TELVIBEX.Core.Shapes.ExtensionAxis or Point2D or ImageGeneratedShape)
				return false;
			// Text qualifies only as a descendant of a group or array, not when it is the shape
			// itself.
			if (shape is Text)
				return nested;
			if (shape is Group2D group)
			{
				// A group with a focused child is judged by that child alone; otherwise any
				// qualifying child is enough.
				if (group.TryGetSelectedChild(out _, out var selected))
					return SupportsAutomaticFillPage(selected?.Shape, visited, true);
				return group.Children?.Any(child => SupportsAutomaticFillPage(child?.Shape, visited, true)) == true;
			}
			if (shape is MatrixArrayShape matrix)
				return SupportsAutomaticFillPage(matrix.SourceShape, visited, true);
			// Any other engravable shape that is not a ring array returns true here; a ring array
			// defers to its source shape.
			return shape is not RingArrayShape ring || SupportsAutomaticFillPage(ring.SourceShape, visited, true);
		}

		/// <summary>Whether the resolved shape carries a fill style worth editing through the Fill page.</summary>
		internal static bool HasFillConfiguration(EngravingConfig config)
			=> config is not null && config.Style != HatchStyle.None;

		/// <summary>
		/// An empty property name means all properties changed, so it also triggers a refresh.
		/// </summary>
		private void _OnWatchedConfigChanged(object sender, PropertyChangedEventArgs e)
		{
			// Style and the Fill-enable toggle (IsFillEnabled) both feed the fill page's visibility, so re-evaluate on either.
			if (string.IsNullOrEmpty(e?.PropertyName) || e.PropertyName == nameof(EngravingConfig.IsFillEnabled) || e.PropertyName == nameof(EngravingConfig.Style))
				_RefreshFillOverride();
		}

		// Layer inspection draft.
		private LayerIoEditor _SelectedLayerEditor;
		/// <summary>
		/// Non-null while a layer, not an object, is being inspected.
		/// </summary>
		public LayerIoEditor SelectedLayerEditor => _SelectedLayerEditor;
		public bool IsInspectingLayer => _SelectedLayerEditor != null;
		public bool ShowObjectPanel => !IsInspectingLayer && !HasReliefEditingFocus && !ShowSystemProperties;
		public string LayerPanelTitle => LayerIoText.T("Layer");

		/// <summary>
		/// Succeeds only when this is the active manager, the context shows the watched document
		/// and the layer belongs to it. The returned true also covers re-inspecting the same layer.
		/// </summary>
		public bool InspectLayer(Layer layer)
		{
			var context = InteractiveContext.Current;
			if (layer == null || _SystemDocument == null || context?.PropertyPanelManager != this ||
				context.Document != _SystemDocument || !_SystemDocument.Layers.Contains(layer))
				return false;
			if (!_LayerDrafts.TryGetValue(layer, out var editor))
			{
				// The editor's active check stays true only while this pane manages the context
				// and this layer is still the inspected one.
				editor = new LayerIoEditor(_SystemDocument, layer,
					() => context.PropertyPanelManager == this && SelectedLayerEditor?.Layer == layer);
				_LayerDrafts.Add(layer, editor);
			}

			// Relief focus and layer focus exclude each other, so entering one clears the other.
			ClearReliefInspection();
			// Re-inspecting the current layer raises no notifications.
			if (ReferenceEquals(_SelectedLayerEditor, editor))
				return true;
			_SelectedLayerEditor = editor;
			RaiseLayerInspectionChanged();
			return true;
		}

		/// <summary>
		/// A reaffirmed selection (same objects chosen again) returns the pane from layer or relief
		/// inspection to object pages without rebuilding them.
		/// </summary>
		private void _Selection_OnSelectionReaffirmed(SelectionManager selection)
		{
			InspectSelectedObjects();
		}

		internal void InspectSelectedObjects()
		{
			ClearReliefInspection();
			ClearLayerInspection();
		}

		private void ClearLayerInspection()
		{
			if (_SelectedLayerEditor == null)
				return;
			_SelectedLayerEditor = null;
			RaiseLayerInspectionChanged();
		}

		private void RaiseLayerInspectionChanged()
		{
			RaisePropertyChanged(nameof(SelectedLayerEditor));
			RaisePropertyChanged(nameof(IsInspectingLayer));
			RaisePropertyChanged(nameof(ShowDefaultPanel));
			RaisePropertyChanged(nameof(ShowObjectPanel));
			_NotifyPanelTitle();
		}

		private void PruneLayerDrafts(Model owner)
		{
			// Keys are copied with ToArray before removal. A null owner disposes every draft.
			foreach (var layer in _LayerDrafts.Keys.Where(layer => owner == null || !owner.Layers.Contains(layer)).ToArray())
			{
				_LayerDrafts[layer].Dispose();
				_LayerDrafts.Remove(layer);
				// Clears inspection if the pruned layer is the one being shown, so the pane cannot
				// show a disposed editor.
				if (_SelectedLayerEditor?.Layer == layer)
					ClearLayerInspection();
			}
		}

		private int _PanelCollectionChangeDepth;

		/// <summary>True while PropertyPanels is mutating (BeginPanelCollectionChange token
		/// live). Reference-counted: nested scopes keep it true until the outermost
		/// scope disposes.</summary>
		internal bool IsChangingPropertyPanels => _PanelCollectionChangeDepth != 0;

		/// <summary>
		/// Callers must dispose the returned token exactly once; each disposal decrements the
		/// shared depth.
		/// </summary>
		private PanelCollectionChange BeginPanelCollectionChange()
		{
			_PanelCollectionChangeDepth++;
			return new PanelCollectionChange(this);
		}

		/// <summary>
		/// Struct token so nested using blocks cost no allocation; a default instance has a null
		/// owner and would throw on Dispose.
		/// </summary>
		private readonly struct PanelCollectionChange : IDisposable
		{
			private readonly PropertiesPanelModel _owner;

			public PanelCollectionChange(PropertiesPanelModel owner) => _owner = owner;

			public void Dispose() => _owner._PanelCollectionChangeDepth--;
		}

		/// <summary>
		/// A default instance, as returned when the guards in BeginContinuousDrawingFeedback fail,
		/// has a null owner, so Dispose is a no-op.
		/// </summary>
		internal readonly struct DrawingFeedbackScope : IDisposable
		{
			private readonly PropertiesPanelModel _owner;

			public DrawingFeedbackScope(PropertiesPanelModel owner) => _owner = owner;

			public void Dispose() => _owner?._EndContinuousDrawingFeedback();
		}

		/// <summary>
		/// Pairs a page with its sorting key; the stack stays sorted by this key.
		/// </summary>
		public struct PropertyPanelItem
		{
			public int SortingKey { get; }
			public PropertyPanel Panel { get; }
			/// <summary>
			/// Keys 65531 to 65535 inclusive, just below the body page key 65536, mark relief
			/// pages.
			/// </summary>
			public bool IsReliefPage => SortingKey is >= 65531 and < 65536;

			public PropertyPanelItem(int sortingKey, PropertyPanel panel)
			{
				SortingKey = sortingKey;
				Panel = panel;
			}
		}

    #region Relief advanced branch controller

    /// <summary>
    /// Private clipboard format names, so each relief node kind only accepts pastes of its own
    /// kind.
    /// </summary>
    private const string AdvancedClipboardFormat = "SOLROVIA.ReliefAdvanced.1";
    private const string PolishingClipboardFormat = "SOLROVIA.ReliefPolishing.1";
    /// <summary>
    /// Non-null while a relief child node is inspected; it records the document, owner body, child
    /// id and kind.
    /// </summary>
    private ReliefBrowserSelectionToken _ReliefSelection;
    /// <summary>
    /// The relief settings page whose draft program the inspected child is read from and committed
    /// to.
    /// </summary>
    private ReliefSettingsPropertyPanel _ReliefDraftOwner;
    /// <summary>
    /// Browser used to reselect a pasted node; cleared with the relief inspection, so it must be
    /// attached again before another paste.
    /// </summary>
    private DocumentExplorerPanelModel _ReliefBrowser;
    private FrameworkElement _ReliefInspectionContent;

    internal void AttachReliefBrowser(DocumentExplorerPanelModel browser) => _ReliefBrowser = browser;
    public bool IsReliefParameterInspectionActive => _ReliefSelection?.Kind == ReliefBrowserSelectionKind.AdvancedParameters;
    public bool HasReliefEditingFocus => _ReliefSelection != null;
    public FrameworkElement ReliefInspectionContent => _ReliefInspectionContent;
    private string ReliefInspectionTitle => Tr.T(_ReliefSelection?.Kind == ReliefBrowserSelectionKind.PolishingCurve ? "ReliefTree_PolishingTitle" : "ReliefTree_AdvancedTitle");

    /// <summary>
    /// The token is reported only while this is the active manager and the context still shows the
    /// token's document; otherwise the out value is null.
    /// </summary>
    public bool TryGetReliefSelection(out ReliefBrowserSelectionToken token)
    {
        token = _ReliefSelection;
        if (token is null || InteractiveContext.Current?.PropertyPanelManager != this || !ReferenceEquals(InteractiveContext.Current.Document, token.Document))
        {
            token = null;
            return false;
        }
        return true;
    }

    internal bool InspectReliefAdvanced(Body owner, Guid id) => InspectReliefChild(owner, id, ReliefBrowserSelectionKind.AdvancedParameters);
    internal bool InspectReliefPolishing(Body owner, Guid id) => InspectReliefChild(owner, id, ReliefBrowserSelectionKind.PolishingCurve);

    /// <summary>
    /// Needs: this is the active manager, the owner is live in the current document, process mode
    /// index 0, a child with that id in the list for its kind, and an initialized relief page that
    /// can supply a draft page for it.
    /// </summary>
    private bool InspectReliefChild(Body owner, Guid id, ReliefBrowserSelectionKind kind)
    {
        var context = InteractiveContext.Current;
        if (context?.PropertyPanelManager != this || owner?.Model != context.Document || context.Document.FindInstance(owner.Guid) != owner)
            return false;
        var component = owner.FindComponent<ReliefSettingsComponent>(false);
        if (component is null || component.ProcessModeIndex != 0)
            return false;
        if (kind == ReliefBrowserSelectionKind.AdvancedParameters
                ? component.Program.Advanced.All(item => item.Id != id)
                : component.Polishing.Items.All(item => item.Id != id))
            return false;

        // Matches a page bound to the component either as its instance or through its Component
        // property.
        var panel = PropertyPanels.Select(item => item.Panel).OfType<ReliefSettingsPropertyPanel>()
                     .FirstOrDefault(p => p.Instance == component || p.Component == component);
        if (panel is null || !panel.EnsureInitialized()) return false;
        FrameworkElement? page = kind == ReliefBrowserSelectionKind.AdvancedParameters
            ? panel.GetAdvancedDraftPage(id)
            : panel.GetPolishingDraftPage(id);
        if (page is null) return false;
        // Layer inspection is dropped only after every check passed, so a failed request leaves
        // the current focus untouched.
        ClearLayerInspection();
        _ReliefSelection = new ReliefBrowserSelectionToken(context.Document, owner, id, kind);
        _ReliefDraftOwner = panel;
        _ReliefInspectionContent = page;
        RaiseReliefInspectionChanged();
        return true;
    }

    private void ClearReliefInspection()
    {
        if (_ReliefSelection is null)
            return;
        // Also forgets the browser, so pasting needs a fresh AttachReliefBrowser call.
        _ReliefSelection = null; _ReliefDraftOwner = null; _ReliefBrowser = null; _ReliefInspectionContent = null;
        RaiseReliefInspectionChanged();
    }

    private void RaiseReliefInspectionChanged()
    {
        var context = InteractiveContext.Current;
        // Only the active manager drives the polishing display, and a token from another document
        // is sent as null.
        if (context?.PropertyPanelManager == this)
            context.WorkspaceController?.ReliefPolishingDisplay?.SetSelection(_ReliefSelection?.Document == context.Document ? _ReliefSelection : null);
        RaisePropertyChanged(nameof(IsReliefParameterInspectionActive));
        RaisePropertyChanged(nameof(HasReliefEditingFocus));
        RaisePropertyChanged(nameof(ReliefInspectionContent));
        RaisePropertyChanged(nameof(ShowDefaultPanel));
        RaisePropertyChanged(nameof(ShowObjectPanel));
        _NotifyPanelTitle();
        // Re-evaluates command CanExecute states, since relief edit commands depend on this focus.
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// The owner must still be live in the token's document, and the draft page must still hold the
    /// current relief draft.
    /// </summary>
    private bool CurrentReliefOwner(out ReliefBrowserSelectionToken token)
        => TryGetReliefSelection(out token) && ReferenceEquals(token.Owner.Model, token.Document) &&
           ReferenceEquals(token.Document.FindInstance(token.Owner.Guid), token.Owner) && (_ReliefDraftOwner?.IsCurrentReliefDraft ?? false);

    private bool CurrentAdvanced(out ReliefProcessingProgram program, out ReliefAdvancedParameters entry)
    {
        program = null; entry = null;
        if (!CurrentReliefOwner(out var token) || token.Kind != ReliefBrowserSelectionKind.AdvancedParameters) return false;
        // Reads from the page's draft rather than the stored component, so edits apply to
        // uncommitted state.
        program = _ReliefDraftOwner.Draft.Program;
        entry = program.Advanced.FirstOrDefault(a => a.Id == token.ChildId);
        return entry is not null;
    }

    private bool CurrentPolishing(out ReliefPolishingProgram program, out ReliefPolishingCurve entry)
    {
        program = null; entry = null;
        if (!CurrentReliefOwner(out var token) || token.Kind != ReliefBrowserSelectionKind.PolishingCurve) return false;
        program = _ReliefDraftOwner.Draft.Polishing;
        entry = program.Items.FirstOrDefault(a => a.Id == token.ChildId);
        return entry is not null;
    }

    /// <summary>
    /// Paste needs a live owner, an attached browser and clipboard data in the format for the
    /// node's kind. Clipboard access errors count as "cannot paste". Every other action needs the
    /// inspected entry to still exist in the draft.
    /// </summary>
    public bool CanEditReliefNode(ReliefNodeEditAction action)
    {
        if (action == ReliefNodeEditAction.Paste)
        {
            if (!CurrentReliefOwner(out var token) || _ReliefBrowser is null) return false;
            try { return Clipboard.ContainsData(token.Kind == ReliefBrowserSelectionKind.AdvancedParameters ? AdvancedClipboardFormat : PolishingClipboardFormat); }
            catch { return false; }
        }
        return CurrentAdvanced(out _, out _) || CurrentPolishing(out _, out _);
    }

    internal bool PasteReliefClipboardText(string text)
    {
        // Inserts the decoded entry into the draft and commits it. It then selects the new browser
        // node with the fresh id, so focus follows the pasted item.
        if (!CurrentReliefOwner(out var token) || _ReliefBrowser is null) return false;
        bool committed;
        Guid id;
        if (token.Kind == ReliefBrowserSelectionKind.AdvancedParameters)
        {
            var item = DecodeAdvancedClipboard(text);
            id = item.Id;
            var program = _ReliefDraftOwner.Draft.Program;
            committed = _ReliefDraftOwner.CommitProgramDraft(program, program.AddAdvanced(item));
        }
        else
        {
            var item = DecodePolishingClipboard(text);
            id = item.Id;
            var program = _ReliefDraftOwner.Draft.Polishing;
            committed = _ReliefDraftOwner.CommitPolishingDraft(program, program.Add(item));
        }
        if (!committed) return false;
        // SingleOrDefault returns null when no node matches, giving false; more than one match
        // throws.
        var node = _ReliefBrowser.GetReliefBodyChildren(token.Owner).OfType<DocumentExplorerReliefNode>().SingleOrDefault(item => item.Kind == token.Kind && item.ChildId == id);
        return node is not null && _ReliefBrowser.SelectReliefNode(node);
    }

    internal static string EncodeAdvancedClipboard(ReliefAdvancedParameters item) => JsonSerializer.Serialize(item);
    internal static ReliefAdvancedParameters DecodeAdvancedClipboard(string text)
    {
        // A JSON null payload is rejected with an ArgumentException.
        var item = JsonSerializer.Deserialize<ReliefAdvancedParameters>(text) ?? throw new ArgumentException("Missing parameter entry.");
        // The pasted copy gets a new id and CreationOrder 0, so it cannot collide with the entry
        // it was copied from.
        item = item with { Id = Guid.NewGuid(), CreationOrder = 0 };
        // Builds a one-entry program with an empty range list and returns its first Advanced
        // entry, with CreationOrder reset to 0 again.
        return ReliefProcessingProgram.Create(Array.Empty<ReliefProcessingRange>(), new[] { item }).Advanced[0] with { CreationOrder = 0 };
    }
    /// <summary>
    /// Stores a curve as a one-item polishing program in its storage string form.
    /// </summary>
    internal static string EncodePolishingClipboard(ReliefPolishingCurve item) => ReliefPolishingProgram.Create(new[] { item }).ToStorageString();
    /// <summary>
    /// Single throws unless the stored program holds exactly one curve; the result gets a new id.
    /// </summary>
    internal static ReliefPolishingCurve DecodePolishingClipboard(string text)
        => ReliefPolishingProgram.FromStorageString(text).Items.Single() with { Id = Guid.NewGuid() };

    /// <summary>
    /// Public entry that binds the reads and writes to the system clipboard; the inner overload
    /// takes delegates.
    /// </summary>
    public bool TryEditReliefNode(ReliefNodeEditAction action) => TryEditReliefNode(action,
        (format, text) => Clipboard.SetData(format, text),
        format => Clipboard.GetData(format) as string);

    /// <summary>
    /// Returns false only when there is no relief focus; otherwise the action counts as handled
    /// even if nothing changed. Failures are reported through Messages instead of being thrown.
    /// </summary>
    internal bool TryEditReliefNode(ReliefNodeEditAction action, Action<string, string> writeClipboard,
        Func<string, string> readClipboard)
    {
        if (!HasReliefEditingFocus) return false;
        bool committed = false;
        try
        {
            if (action == ReliefNodeEditAction.Paste)
            {
                if (CurrentReliefOwner(out var token))
                {
                    var text = readClipboard(token.Kind == ReliefBrowserSelectionKind.AdvancedParameters ? AdvancedClipboardFormat : PolishingClipboardFormat);
                    // A missing clipboard payload is a silent no-op for paste.
                    if (text is not null) PasteReliefClipboardText(text);
                }
                // Paste returns here, so the deleted-node placeholder below never applies to it.
                return true;
            }
            if (CurrentAdvanced(out var program, out var entry))
            {
                // Cut writes to the clipboard before removing, so the entry is copied out first.
                if (action is ReliefNodeEditAction.Copy or ReliefNodeEditAction.Cut)
                    writeClipboard(AdvancedClipboardFormat, EncodeAdvancedClipboard(entry));
                if (action == ReliefNodeEditAction.Copy) return true;
                var target = program;
                // Removal is by index: the position whose id matches the entry, found with Single.
                if (action is ReliefNodeEditAction.Delete or ReliefNodeEditAction.Cut)
                    target = program.RemoveAdvanced(Enumerable.Range(0, program.Advanced.Count).Single(i => program.Advanced[i].Id == entry.Id));
                else if (action == ReliefNodeEditAction.Duplicate)
                    target = program.AddAdvanced(entry with { Id = Guid.NewGuid(), CreationOrder = 0 });
                // Commits the old and new programs together; the result decides whether the
                // placeholder is shown.
                committed = _ReliefDraftOwner.CommitProgramDraft(program, target);
            }
            else if (CurrentPolishing(out var polishing, out var curve))
            {
                if (action is ReliefNodeEditAction.Copy or ReliefNodeEditAction.Cut)
                    writeClipboard(PolishingClipboardFormat, EncodePolishingClipboard(curve));
                if (action == ReliefNodeEditAction.Copy) return true;
                var target = polishing;
                if (action is ReliefNodeEditAction.Delete or ReliefNodeEditAction.Cut)
                    target = polishing.Remove(curve.Id);
                else if (action == ReliefNodeEditAction.Duplicate)
                    target = polishing.Add(curve with { Id = Guid.NewGuid() });
                committed = _ReliefDraftOwner.CommitPolishingDraft(polishing, target);
            }

            // The pattern binds to action only, so this reads: committed and the action is Delete
            // or Cut.
            if (committed && action is ReliefNodeEditAction.Delete or ReliefNodeEditAction.Cut)
            {
                // The inspected child no longer exists, so its draft page is swapped for a
                // "missing" message while relief focus stays on the node.
                _ReliefInspectionContent = new TextBlock { Text = Tr.T("ReliefTree_Missing"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10) };
                RaiseReliefInspectionChanged();
            }
        }
        catch (Exception ex)
        {
            Messages.Exception("Relief child clipboard/edit failed.", ex);
        }
        // Reaching here, including after a caught failure, reports the action as handled.
        return true;
    }
    #endregion
  }
}
