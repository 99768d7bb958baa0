/*
 * Binds a toolbar to the current InteractiveContext's document, layer collection and workspace
 * controller, and keeps its controls in step with them: a layer picker with a color editor, a
 * model list, a browser list of reference-only models, a model display mode selector, a model name
 * field and a mesh repair button. Loading subscribes to context and access changes, and
 * AttachDocument moves document, layer and selection subscriptions whenever those references
 * change. RefreshModels then rebuilds the model lists and hands off to RefreshSelection, which
 * syncs every control with the workspace selection. The shared _refreshing flag makes control
 * handlers ignore changes the code makes itself. Edits go through the document's undo handler and
 * mark it unsaved, and they happen only while OwnsDocument confirms the cached references still
 * match the live context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Core.Relief;
using TELVIBEX.Interaction;
using TELVIBEX.Interaction.Tools.Laser;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Window;

public partial class MainWindowDocumentToolbar : UserControl
{
	/// <summary>
	/// Defaults to true, so the layer row is visible unless a host turns it off.
	/// </summary>
	public static readonly DependencyProperty IsLayerToolbarVisibleProperty =
		DependencyProperty.Register(nameof(IsLayerToolbarVisible), typeof(bool),
			typeof(MainWindowDocumentToolbar), new PropertyMetadata(true));

	/// <summary>True when the layer / color row is shown.</summary>
	public bool IsLayerToolbarVisible
	{
		get => (bool)GetValue(IsLayerToolbarVisibleProperty);
		set => SetValue(IsLayerToolbarVisibleProperty, value);
	}

	/// <summary>
	/// Cached context references, set by AttachDocument and cleared by DetachDocument; OwnsDocument
	/// compares them against the live context before any edit.
	/// </summary>
	private InteractiveContext? _context;
	private Model? _document;
	private LayerCollection? _layers;
	private WorkspaceController? _workspace;
	/// <summary>
	/// The body whose name the name field shows; _nameEditor exists only while that name may be
	/// edited.
	/// </summary>
	private Body? _nameOwner;
	private TextBox? _nameEditor;
	/// <summary>
	/// Set while the code itself updates controls, so selection and text handlers skip their
	/// reactions.
	/// </summary>
	private bool _refreshing;
	/// <summary>
	/// True once the user has typed into the name editor, which stops RefreshSelection from
	/// overwriting the pending text.
	/// </summary>
	private bool _nameDirty;

	/// <summary>
	/// Index 0 is always a placeholder with a null Body that stands for all models, followed by the
	/// model bodies in document order.
	/// </summary>
	private readonly List<ModelChoice> _models = [];

	public MainWindowDocumentToolbar()
	{
		InitializeComponent();
		Loaded += OnLoaded;
		Unloaded += OnUnloaded;
	}

	internal bool AreModelImportActionsVisible => ModelManagerActions.Visibility == Visibility.Visible;

	/// <summary>
	/// Refreshes afterwards because RefreshSelection updates the repair button's enabled state only
	/// while these actions are visible.
	/// </summary>
	internal void SetModelImportActionsVisible(bool visible)
	{
		ModelManagerActions.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
		RefreshSelection();
	}

	internal void ConfigureModelBrowser()
	{
		ToolbarControls.Visibility = Visibility.Collapsed;
		ModelBrowserList.Visibility = Visibility.Visible;
	}

	private void ShowNudgeSettings_OnClick(object sender, RoutedEventArgs e) =>
		SystemParametersDialog.ShowIfAllowed(System.Windows.Window.GetWindow(this), advancedSelected: true);

	/// <summary>
	/// Returns a body only when it is the single selected entity, has a mesh shape, sits on an
	/// unlocked layer, is still the document's instance for its Guid, and the user may modify
	/// models.
	/// </summary>
	private Body? GetRepairTarget()
	{
		if (!OwnsDocument() || !UserAccessRuntime.HasPermission(UserPermission.ModifyModel) ||
		    _workspace is not { Selection.SelectedEntities.Count: 1 } || _workspace.Selection.SelectedEntities[0] is not Body body ||
		    body.Shape is not MeshShape || body.Layer?.IsLocked == true || !_document!.Contains(body) ||
		    _document.FindInstance(body.Guid) != body)
			return null;
		return body;
	}

	private void RepairMesh_OnClick(object sender, RoutedEventArgs e)
	{
		if (GetRepairTarget()?.Shape is not MeshShape mesh) return;
		try
		{
			using var scope = new ProcessingScope(null, Tr.T("Inspection_RepairMesh"));
			// Repairs a copy of the triangle list and writes it back only when the repair reports
			// changes, so an undo step is committed only for a real edit.
			var result = StlMeshRepair.Repair(mesh.Triangles.ToList());
			if (result.HasChanges)
			{
				mesh.SetTriangles(result.Triangles);
				_document!.UndoHandler.Commit();
				_document.MarkAsUnsaved();
				_workspace!.Invalidate(false, false);
			}
			// The summary is shown even when nothing changed, so the user sees that the mesh was
			// checked.
			Messages.Info(string.Format(Tr.T("ReliefImport_RepairSummary"),
				result.RemovedFaces, result.FilledHoles, result.AddedFaces, result.RemainingBoundaryEdges, result.NonManifoldEdges));
		}
		catch (Exception ex)
		{
			Messages.Exception(Tr.T("Inspection_RepairFailed"), ex);
		}
	}

	private void OnLoaded(object sender, RoutedEventArgs e)
	{
		// Loaded can fire again after a reparent; this guard keeps handlers from being added
		// twice. If no context exists yet, nothing is subscribed and a later load tries again.
		if (_context is not null) return;
		_context = InteractiveContext.Current;
		if (_context is null) return;
		_context.PropertyChanged += ContextChanged;
		UserAccessRuntime.Changed += AccessChanged;
		AttachDocument();
	}

	private void OnUnloaded(object sender, RoutedEventArgs e)
	{
		if (_context is not null) _context.PropertyChanged -= ContextChanged;
		UserAccessRuntime.Changed -= AccessChanged;
		DetachDocument();
		_context = null;
	}

	private void DetachDocument()
	{
		// Closes the color dropdown before its DataContext layer is dropped.
		LayerColor.IsDropDownOpen = false;
		if (_layers is not null) _layers.PropertyChanged -= LayersChanged;
		if (_document is not null) _document.CollectionChanged -= DocumentChanged;
		if (_workspace is not null) _workspace.Selection.SelectionChanged -= SelectionChanged;
		_layers = null;
		_document = null;
		_workspace = null;
		// With _document now null, the name field counts as not editable, so any editor is removed
		// and the label is cleared.
		SetModelNameOwner(null);
	}

	private void ContextChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName is nameof(InteractiveContext.Document)
		    or nameof(InteractiveContext.Layers)
		    or nameof(InteractiveContext.WorkspaceController))
			AttachDocument();
	}

	private void AttachDocument()
	{
		// Subscriptions are moved only when one of the three references differs; otherwise only
		// the bindings below are refreshed.
		if (_document != _context?.Document || _workspace != _context?.WorkspaceController ||
		    _layers != _context?.Layers)
		{
			DetachDocument();
			_document = _context?.Document;
			_layers = _context?.Layers;
			_workspace = _context?.WorkspaceController;
			if (_layers is not null) _layers.PropertyChanged += LayersChanged;
			if (_document is not null) _document.CollectionChanged += DocumentChanged;
			if (_workspace is not null) _workspace.Selection.SelectionChanged += SelectionChanged;
		}
		// Guarded so the programmatic SelectedItem change doesn't echo back as a user choice of
		// active layer.
		_refreshing = true;
		try
		{
			LayerList.ItemsSource = _layers;
			LayerList.SelectedItem = _layers?.ActiveLayer;
			LayerColor.DataContext = _layers?.ActiveLayer;
		}
		finally { _refreshing = false; }
		RefreshModels();
	}

	private void LayersChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName != nameof(LayerCollection.ActiveLayer)) return;
		LayerColor.IsDropDownOpen = false;
		_refreshing = true;
		try
		{
			LayerList.SelectedItem = _layers?.ActiveLayer;
			LayerColor.DataContext = _layers?.ActiveLayer;
		}
		finally { _refreshing = false; }
	}

	private void LayerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (_refreshing || !OwnsDocument() || LayerList.SelectedItem is not Layer layer || !_layers!.Contains(layer)) return;
		_layers!.ActiveLayer = layer;
		LayerColor.DataContext = layer;
	}

	/// <summary>
	/// Raised when the color binding writes back to the active layer; the change is committed as an
	/// undo step and the view is redrawn.
	/// </summary>
	private void LayerColor_SourceUpdated(object? sender, DataTransferEventArgs e)
	{
		if (!OwnsDocument() || LayerColor.DataContext is not Layer layer || !_layers!.Contains(layer)) return;
		_document!.UndoHandler.Commit();
		_document.MarkAsUnsaved();
		_workspace?.Invalidate(false, false);
	}

	private bool OwnsDocument() =>
		_context is not null && _context == InteractiveContext.Current &&
		_document is not null && _document == _context.Document &&
		_workspace == _context.WorkspaceController;

	/// <summary>
	/// Takes a fast path for a Replace event whose new and old items are the same instances in the
	/// same order, and where each body's model and reference-only membership still matches the
	/// lists. Only the selection is refreshed then; a body that became a model body fails the check
	/// and rebuilds the lists.
	/// </summary>
	private void DocumentChanged(object? sender, NotifyCollectionChangedEventArgs e)
	{
		if (e.Action == NotifyCollectionChangedAction.Replace &&
		    e.NewItems.Count == e.OldItems.Count &&
		    e.NewItems.Cast<object>().Zip(e.OldItems.Cast<object>(), ReferenceEquals).All(same => same) &&
		    e.NewItems.OfType<Body>().All(body =>
			    ThreeDWorkflowState.IsModelBody(body) == _models.Any(item => item.Body == body) &&
			    WorkspaceController.IsReferenceOnlyModel(body) == ModelBrowserList.Items.OfType<ModelChoice>().Any(item => item.Body == body)))
		{
			RefreshSelection();
			return;
		}
		RefreshModels();
	}

	private void SelectionChanged(SelectionManager selection) => RefreshSelection();
	/// <summary>
	/// Access changes can arrive off the UI thread, so the refresh is marshalled to the dispatcher
	/// when needed.
	/// </summary>
	private void AccessChanged(object? sender, EventArgs e)
	{
		if (Dispatcher.CheckAccess())
		{
			RefreshSelection();
			return;
		}
		Dispatcher.BeginInvoke(new Action(RefreshSelection));
	}

	private void RefreshModels()
	{
		var bodies = _document?.OfType<Body>().Where(ThreeDWorkflowState.IsModelBody).ToArray()
		             ?? Array.Empty<Body>();
		// The comparison skips the placeholder. The Count check covers the first run: with an
		// empty document, an empty _models would match the empty body sequence and the placeholder
		// would never be added.
		if (!_models.Skip(1).Select(item => item.Body).SequenceEqual(bodies) || _models.Count == 0)
		{
			_refreshing = true;
			try
			{
				_models.Clear();
				_models.Add(new ModelChoice());
				_models.AddRange(bodies.Select(body => new ModelChoice { Body = body }));
				// Clearing ItemsSource first makes the combo box re-read the list, since the same
				// List instance is assigned again.
				ModelList.ItemsSource = null;
				ModelList.ItemsSource = _models;
			}
			finally { _refreshing = false; }
		}
		var browserModels = _models.Where(item => WorkspaceController.IsReferenceOnlyModel(item.Body)).ToArray();
		// The browser compares ModelChoice references, so rebuilding _models above always produces
		// fresh items and resets the browser list.
		if (!ModelBrowserList.Items.OfType<ModelChoice>().SequenceEqual(browserModels))
		{
			_refreshing = true;
			try { ModelBrowserList.ItemsSource = browserModels; }
			finally { _refreshing = false; }
		}
		RefreshSelection();
	}

	private void RefreshSelection()
	{
		// Setting controls below raises their selection handlers; this guard keeps those handlers
		// from triggering a nested refresh.
		if (_refreshing) return;
		_refreshing = true;
		try
		{
			var selectedBodies = _workspace?.Selection.SelectedEntities.OfType<Body>().ToArray() ?? Array.Empty<Body>();
			// A model is taken only when exactly one body is selected and it is a model body. Two
			// selected bodies give null, which matches the placeholder on the next line.
			Body? selected = selectedBodies is [var body] && ThreeDWorkflowState.IsModelBody(body) ? body : null;
			ModelList.SelectedItem = _models.FirstOrDefault(item => item.Body == selected);
			ModelBrowserList.SelectedItem = WorkspaceController.IsReferenceOnlyModel(selected) ? ModelList.SelectedItem : null;
			ModelList.IsEnabled = OwnsDocument();
			ModelBrowserList.IsEnabled = ModelList.IsEnabled;
			if (ModelManagerActions.Visibility == Visibility.Visible) RepairMeshButton.IsEnabled = GetRepairTarget() is not null;
			ModelDisplayList.IsEnabled = ModelList.IsEnabled && _workspace is not null;
			ModelDisplayList.SelectedValue = _workspace?.ModelDisplay ?? default(ModelDisplayMode);
			// Entities that are not bodies are ignored, so the actions are enabled when at least
			// one body is selected and every selected body is a model.
			ModelActions.IsEnabled = selectedBodies.Length > 0 && selectedBodies.All(ThreeDWorkflowState.IsModelBody);
			SetModelNameOwner(selected);
			LayerList.IsEnabled = _layers is not null;
			LayerColor.IsEnabled = _layers?.ActiveLayer is not null;
		}
		finally { _refreshing = false; }
	}

	private void ModelDisplayList_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (!_refreshing && OwnsDocument() && _workspace is not null &&
		    ModelDisplayList.SelectedValue is ModelDisplayMode mode)
		{
			_workspace.SetModelDisplay(mode);
			RefreshSelection();
		}
	}

	private void ModelList_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
		SelectModel(ModelList.SelectedItem as ModelChoice);

	private void ModelBrowserList_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
		SelectModel(ModelBrowserList.SelectedItem as ModelChoice);

	private void SelectModel(ModelChoice? choice)
	{
		if (_refreshing || !OwnsDocument() || choice is null) return;
		// The placeholder choice targets every listed model; a real choice targets only its own
		// body.
		var childFilterTargets = choice.Body is null
			? _models.Skip(1).Select(item => item.Body!).ToArray()
			: [choice.Body];
		// A stale entry, one removed or replaced in the document, triggers a rebuild instead of a
		// selection.
		if (childFilterTargets.Any(body => !_document!.Contains(body) || _document.FindInstance(body.Guid) != body))
		{
			RefreshModels();
			return;
		}
		// Only bodies visible in the workspace are selected. If none are visible the selection
		// stays as it was, and RefreshSelection puts the combo box back to match it.
		var visibleBodies = childFilterTargets.Where(_workspace!.IsEntityVisibleInWorkspace).ToArray();
		if (visibleBodies.Length > 0)
			DocumentExplorerPanelModel.ChangeWorkspaceSelection(visibleBodies, _workspace.Selection.SelectedEntities.ToArray());
		RefreshSelection();
	}

	private void SetModelNameOwner(Body? selected)
	{
		var editable = selected is not null && OwnsDocument() && UserAccessRuntime.HasPermission(UserPermission.RenameModel);
		// When the owner changes or editing is not allowed, any pending text is discarded and the
		// editor is torn down, falling back to the read-only element.
		if (!ReferenceEquals(selected, _nameOwner) || !editable)
		{
			_nameDirty = false;
			if (_nameEditor is not null)
			{
				_nameEditor.TextChanged -= ModelName_TextChanged;
				_nameEditor.PreviewKeyDown -= ModelName_PreviewKeyDown;
				_nameEditor.LostKeyboardFocus -= ModelName_LostKeyboardFocus;
				// Unregistered so the name can be registered again when a new editor is created.
				UnregisterName("ModelName");
				ModelNameHost.Child = ModelNameReadOnly;
				_nameEditor = null;
			}
			_nameOwner = selected;
		}
		string name = selected?.Name ?? "";
		if (!editable)
		{
			if (ModelNameLabel.Text != name) ModelNameLabel.Text = name;
			return;
		}
		if (_nameEditor is null)
		{
			var template = (DataTemplate)FindResource("EditableModelName");
			_nameEditor = (TextBox)template.LoadContent();
			RegisterName("ModelName", _nameEditor);
			_nameEditor.TextChanged += ModelName_TextChanged;
			_nameEditor.PreviewKeyDown += ModelName_PreviewKeyDown;
			_nameEditor.LostKeyboardFocus += ModelName_LostKeyboardFocus;
			ModelNameHost.Child = _nameEditor;
		}
		// Pending user text is left alone; only a clean editor takes the body's current name.
		if (!_nameDirty && _nameEditor.Text != name) _nameEditor.Text = name;
	}

	private void ModelName_TextChanged(object sender, TextChangedEventArgs e)
	{
		if (!_refreshing && sender == _nameEditor && _nameOwner is not null) _nameDirty = true;
	}

	private void ModelName_PreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (sender != _nameEditor) return;
		// Escape clears the dirty flag first, so the refresh puts the stored name back into the
		// editor.
		if (e.Key == Key.Escape) { _nameDirty = false; RefreshSelection(); e.Handled = true; }
		else if (e.Key == Key.Enter) { CommitName(); e.Handled = true; }
	}

	private void ModelName_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
	{
		if (sender == _nameEditor) CommitName();
	}

	private void CommitName()
	{
		if (!_nameDirty || _nameEditor is null) return;
		var name = _nameEditor.Text.Trim();
		var body = _nameOwner;
		// Cleared before the checks so that a rejected, empty or unchanged name is reverted by the
		// refresh below.
		_nameDirty = false;
		// The rename applies only if the body is still the document's instance, is still the sole
		// selected entity, the user may rename, and the trimmed name is non-empty and differs from
		// the current one.
		if (OwnsDocument() && body is not null && _document!.Contains(body) &&
		    _document.FindInstance(body.Guid) == body && _workspace!.Selection.SelectedEntities.Count == 1 &&
		    ReferenceEquals(_workspace.Selection.SelectedEntities[0], body) &&
		    UserAccessRuntime.HasPermission(UserPermission.RenameModel) && name.Length > 0 && name != body.Name)
		{
			body.Name = name;
			_document.UndoHandler.Commit();
			_document.MarkAsUnsaved();
		}
		RefreshSelection();
	}

	/// <summary>
	/// A list entry for the model lists; a null Body marks the all-models placeholder.
	/// </summary>
	internal sealed class ModelChoice
	{
		public TELVIBEX.Core.Topology.Body? Body { get; init; }
	}
}
