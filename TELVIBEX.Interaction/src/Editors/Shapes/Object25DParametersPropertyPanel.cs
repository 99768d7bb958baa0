/*
 * Lets the user edit the 2.5D enable flag and process height of the engraving settings on one or
 * more shapes of a single model, through one check box, one height box and an Apply button.
 * Initialize gathers the target configs and reads their shared values. Input changes then go to a
 * per-model draft store keyed by the targets' GUIDs, so unsaved edits come back when a page for
 * the same targets is created again. Saves happen on Apply, Enter, Escape, F2, unload, window
 * closing, cleanup or Flush25DParameters, and a save that is already running can queue one
 * follow-up save at background priority. SetAdditionalTargets must be called before Initialize,
 * and the page removes itself once the active selection no longer matches its targets.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes;

/// <summary>2.5D 立体标刻参数页；不显示任何统计信息。</summary>
public sealed class Object25DParametersPropertyPanel : Panels.PropertyPanel
{
	/// <summary>
	/// Drafts are held per model without keeping the model alive; the inner key is _Key, so every
	/// page over the same set of configs shares one entry.
	/// </summary>
	private static readonly ConditionalWeakTable<Model, Dictionary<string, Draft>> Drafts = new();
	/// <summary>
	/// Weak references keep this list from holding a page alive; dead entries are removed in
	/// Flush25DParameters and Cleanup.
	/// </summary>
	private static readonly ConditionalWeakTable<Model, List<WeakReference<Object25DParametersPropertyPanel>>> Pages = new();
	/// <summary>
	/// Holds at most one queued save per key; a newer queued save replaces the older one, which
	/// then returns without applying when it runs.
	/// </summary>
	private static readonly ConditionalWeakTable<Model, Dictionary<string, Action>> Pending = new();
	/// <summary>
	/// Each shape is mapped to the config it had at Initialize; HasTarget checks that this pairing
	/// still holds in the model.
	/// </summary>
	private readonly Dictionary<Shape, EngravingConfig> _Targets = new();
	private Shape[] _Additional = Array.Empty<Shape>();
	private Model? _Owner;
	private Window? _Window;
	private InteractiveContext? _SelectionContext;
	private WorkspaceController? _SelectionController;
	private SelectionManager? _Selection;
	private Panels.IPropertyPanelManager? _SelectionPanelManager;
	private bool _RemovingForSelection;
	/// <summary>
	/// Set while RefreshFromModel writes the controls, so their TextChanged and Checked events do
	/// not count as user input.
	/// </summary>
	private bool _Loading;
	/// <summary>
	/// Set while this page applies its own edit, so the config change events it causes are ignored
	/// and QueueNewerDraft is allowed to run.
	/// </summary>
	private bool _Saving;
	private bool _Disposed;
	/// <summary>
	/// Null when the targets disagree on Enable25D; _InitialText is empty when their heights
	/// differ.
	/// </summary>
	private bool? _InitialEnabled;
	private string? _InitialText;
	/// <summary>
	/// Config GUIDs sorted and joined with "/", so the same configs give the same key whatever the
	/// order of selection.
	/// </summary>
	private string _Key = string.Empty;
	/// <summary>
	/// Incremented by Initialize and Cleanup; a save compares it with the value it captured and
	/// skips its refresh if the page changed state during the apply.
	/// </summary>
	private int _Lifetime;

	public CheckBox Object25DEnabled { get; }

	public TextBox Object25DHeight { get; }

	public Button Object25DApply { get; }

	public TextBlock Object25DStatus { get; }

	public Object25DParametersPropertyPanel()
	{
		Header = Tr.T("DEngP_Tab25D");
		SetResourceReference(StyleProperty, "TELVIBEX.Styles.PropertyPanel");
		// A name scope of its own lets RegisterName below work without a XAML parent.
		NameScope.SetNameScope(this, new NameScope());

		Object25DEnabled = new CheckBox { Name = nameof(Object25DEnabled), Margin = new(0, 0, 0, 12) };
		Object25DHeight = new TextBox
		{
			Name = nameof(Object25DHeight),
			MinWidth = 105, MinHeight = 30, FontSize = 14,
			VerticalContentAlignment = VerticalAlignment.Center,
		};
		Object25DApply = new Button
		{
			Name = nameof(Object25DApply), MinWidth = 88, MinHeight = 30,
			HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 14, 0, 0)
		};
		Object25DStatus = new TextBlock
		{
			Name = nameof(Object25DStatus), TextWrapping = TextWrapping.Wrap,
			Margin = new(0, 8, 0, 0)
		};

		foreach (FrameworkElement element in new FrameworkElement[]
		         {
			         Object25DEnabled, Object25DHeight, Object25DApply, Object25DStatus
		         })
		{
			RegisterName(element.Name, element);
			AutomationProperties.SetAutomationId(element, element.Name);
		}

		Object25DEnabled.Content = Tr.T("DEngP_Enable");
		Object25DApply.Content = Tr.T("DEngP_Apply");

		var unitLabel = new TextBlock
		{
			Text = Tr.T("EngP_UnitMm"), VerticalAlignment = VerticalAlignment.Center,
			Margin = new(8, 0, 0, 0)
		};
		// The height box stays in the star column 0 and the unit label sits in the auto column
		// beside it.
		Grid.SetColumn(unitLabel, 1);
		Content = new StackPanel
		{
			Margin = new Thickness(12),
			MinWidth = 180,
			Children =
			{
				Object25DEnabled,
				new TextBlock { Text = Tr.T("ObjEng_25DPositionLabel"), Margin = new(0, 0, 0, 6) },
				new Grid
				{
					ColumnDefinitions =
					{
						new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
						new ColumnDefinition { Width = GridLength.Auto }
					},
					Children =
					{
						Object25DHeight,
						unitLabel
					}
				},
				new TextBlock
				{
					Text = Tr.T("ObjEng_25DSaveHint"), TextWrapping = TextWrapping.Wrap,
					FontSize = 12, Margin = new(0, 10, 0, 0)
				},
				Object25DApply,
				Object25DStatus
			}
		};

		Object25DApply.Click += (_, _) => SaveValidParameters();
		Object25DHeight.TextChanged += (_, _) => InputChanged();
		Object25DEnabled.Checked += (_, _) => InputChanged();
		Object25DEnabled.Unchecked += (_, _) => InputChanged();
		// Indeterminate is handled too because the box becomes three-state when the targets
		// disagree.
		Object25DEnabled.Indeterminate += (_, _) => InputChanged();
		Loaded += OnLoaded;
		Unloaded += OnUnloaded;
		PreviewKeyDown += OnKey;
	}

	/// <summary>
	/// Read only by Initialize, so it must be called before it; null gives an empty set.
	/// </summary>
	public void SetAdditionalTargets(IEnumerable<Shape>? targets)
		=> _Additional = targets?.ToArray() ?? [];

	/// <summary>
	/// Set comparison, so order and repeated shapes in the argument do not matter.
	/// </summary>
	public bool MatchesTargets(IEnumerable<Shape> targets)
		=> _Targets.Keys.ToHashSet().SetEquals(targets);

	/// <summary>绑定面板所属的活动选区。</summary>
	public override void OnAddedToPane(Panels.IPropertyPanelManager manager)
	{
		base.OnAddedToPane(manager);
		if (_Disposed)
			return;
		// Unhooks any earlier selection so that adding the page again does not subscribe twice.
		DetachSelection();
		_SelectionContext = InteractiveContext.Current;
		_SelectionController = WorkspaceController ?? _SelectionContext?.WorkspaceController;
		_Selection = _SelectionController?.Selection;
		_SelectionPanelManager = manager;
		if (_Selection != null)
			_Selection.SelectionChanged += SelectionChanged;
		if (_SelectionContext != null)
			_SelectionContext.PropertyChanged += SelectionContextChanged;
	}

	/// <summary>
	/// Events from any other selection manager are ignored.
	/// </summary>
	private void SelectionChanged(SelectionManager? selection)
	{
		if (ReferenceEquals(selection, _Selection))
			RemoveIfSelectionChanged();
	}

	private void SelectionContextChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName is nameof(InteractiveContext.Document)
		    or nameof(InteractiveContext.WorkspaceController))
			RemoveIfSelectionChanged();
	}

	/// <summary>
	/// True only if the same context, document and controller are still current and the selection
	/// is exactly the targets. With two targets, adding a third entity makes the count 3 against 2
	/// and returns false.
	/// </summary>
	private bool SelectionStillOwnsPage()
	{
		if (!ReferenceEquals(_SelectionContext,
			    InteractiveContext.Current)
		    || !ReferenceEquals(_SelectionContext?.Document,
			    _Owner)
		    || !ReferenceEquals(
			    _SelectionContext?.WorkspaceController,
			    _SelectionController))
			return false;
		var selected =
			_Selection?.SelectedEntities;
		return selected is not null
		       && selected.Count ==
		       _Targets.Count
		       && selected.All(entity =>
			       entity is Body body
			       && ReferenceEquals(
				       body.Model,
				       _Owner)
			       && body.Shape is not null
			       && _Targets.ContainsKey(
				       body.Shape));
	}

	private void RemoveIfSelectionChanged()
	{
		if (_Disposed || _RemovingForSelection)
			return;
		if (!Dispatcher.CheckAccess())
		{
			// Runs synchronously on the UI thread, so the check below sees the live selection.
			Dispatcher.Invoke(RemoveIfSelectionChanged);
			return;
		}

		if (SelectionStillOwnsPage())
			return;

		// Guards against re-entry when RemovePanel itself raises selection events; Dispose runs
		// even if RemovePanel throws.
		_RemovingForSelection = true;
		try
		{
			_SelectionPanelManager?.RemovePanel(this);
		}
		finally
		{
			Dispose();
			_RemovingForSelection = false;
		}
	}

	private void DetachSelection()
	{
		if (_Selection != null)
			_Selection.SelectionChanged -= SelectionChanged;
		if (_SelectionContext != null)
			_SelectionContext.PropertyChanged -= SelectionContextChanged;
		_Selection = null;
		_SelectionController = null;
		_SelectionContext = null;
		_SelectionPanelManager = null;
	}

	public override void Initialize(BaseObject? instance)
	{
		// A page is initialized once; binding a second owner would mix two models' drafts and
		// subscriptions.
		if (_Owner != null)
			throw new InvalidOperationException(
				"This parameter page already has an owner.");
		_Lifetime++;
		Shape? primary = instance as Shape;
		_Owner = primary?.Body?.Model;
		// The primary and the additional shapes are kept only if they are engravable with a
		// non-null Engraving; a null primary drops out here, and Distinct stops Add from throwing
		// on a repeated shape.
		foreach (Shape shape in new[] { primary }
			         .Concat(_Additional)
			         .Where(
				         static shape => shape is
					         IEngravable { Engraving: not null })
			         .Distinct())
			_Targets.Add(shape, ((IEngravable)shape).Engraving!);

		_Key = string.Join("/", _Targets.Values
			.Select(config => config.Guid.ToString())
			.OrderBy(static value => value));
		Draft? draft = null;
		if (_Owner is not null &&
		    Drafts.TryGetValue(_Owner,
			    out Dictionary<string, Draft>? models))
			models.TryGetValue(_Key, out draft);
		// Initial values come from the model first, so a restored draft below counts as a change
		// against them.
		RefreshFromModel(keepEnabled: false, keepHeight: false);
		if (_Owner != null)
		{
			Pages.GetOrCreateValue(_Owner)
				.Add(new WeakReference<Object25DParametersPropertyPanel>(this));
			// A stored draft is reused only if its configs are exactly the current targets'
			// configs.
			if (draft is not null
			    && draft.Sources.Length == _Targets.Count
			    && draft.Sources.All(config => _Targets.Values.Contains(config)))
			{
				if (draft.HasEnabled)
					Object25DEnabled.IsChecked = draft.Enabled;
				if (draft.HasHeight)
					Object25DHeight.Text = draft.Text;
			}
		}
		// Distinct subscribes a config only once even if two shapes share it.
		foreach (EngravingConfig config in _Targets.Values.Distinct())
			config.PropertyChanged += SourceChanged;
		UserAccessRuntime.Changed += AccessChanged;
		Layer.InteractivityChanged += LayerChanged;
		InputChanged();
	}

	/// <summary>
	/// Fails once any shape has left the model, no longer resolves by its GUID, or has had its
	/// engraving config replaced.
	/// </summary>
	private bool HasTarget()
		=> _Owner != null && _Targets.Count > 0
		                  && _Targets.All(pair => pair.Key.Body?.Model == _Owner
		                                          && _Owner.Contains(pair.Key.Body)
		                                          && _Owner.FindInstance(pair.Key.Guid) ==
		                                          pair.Key
		                                          && _Owner.FindInstance(pair.Value.Guid) ==
		                                          pair.Value
		                                          && (pair.Key as IEngravable)?.Engraving ==
		                                          pair.Value);

	/// <summary>
	/// Editing also needs every target layer unlocked and both permissions.
	/// </summary>
	private bool CanEdit()
		=> HasTarget()
		   && _Targets.Keys.All(static shape => shape.Body?.Layer?.IsLocked != true)
		   && UserAccessRuntime.HasPermission(UserPermission.WorkMaintenance)
		   && UserAccessRuntime.HasPermission(UserPermission.EditMachiningObject);

	private bool HeightChanged
		=> Object25DHeight.Text != _InitialText;

	private bool HasDraft
		=> HeightChanged || Object25DEnabled.IsChecked != _InitialEnabled;

	/// <summary>
	/// Invariant culture is tried first, then the current one: "1,5" fails the invariant parse
	/// because Float has no thousands flag, then gives 1.5 under a comma-decimal culture. NaN and
	/// infinity are rejected.
	/// </summary>
	private static bool TryHeight(string? text, out double value)
		=> (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
		    || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
		   && double.IsFinite(value);

	private void InputChanged()
	{
		if (_Loading || _Disposed)
			return;
		// The invalid-height message appears only for a changed height, so an empty box for mixed
		// heights is not flagged.
		Object25DApply.IsEnabled = CanEdit() && HasDraft;
		Object25DStatus.Text = HeightChanged && !TryHeight(Object25DHeight.Text, out _)
			? Tr.T("ObjEng_25DInvalid")
			: string.Empty;
		// Every input change updates the shared draft, or removes it when the input matches the
		// model again.
		Remember();
	}

	private void AccessChanged(object? sender, EventArgs e)
		=> OnUi(InputChanged);

	private void LayerChanged(Layer layer)
		=> OnUi(InputChanged);

	/// <summary>
	/// Runs at once on the UI thread; otherwise it is posted, and disposal is checked again when it
	/// runs.
	/// </summary>
	private void OnUi(Action action)
	{
		if (_Disposed)
			return;
		if (Dispatcher.CheckAccess())
			action();
		else
			_ = Dispatcher.BeginInvoke(() =>
			{
				if (!_Disposed)
					action();
			});
	}

	private void SourceChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		// Only Enable25D and ProcessHeight matter, and changes caused by this page's own save are
		// skipped.
		if (_Saving || _Disposed || e.PropertyName is not
			    (nameof(EngravingConfig.Enable25D)
			     or nameof(EngravingConfig.ProcessHeight)))
			return;
		// Keeps whichever field the user has edited while taking the model's new values as the
		// baseline.
		OnUi(() => RefreshFromModel(keepEnabled: Object25DEnabled.IsChecked != _InitialEnabled,
			keepHeight: HeightChanged));
	}

	private void RefreshFromModel(bool keepEnabled, bool keepHeight)
	{
		_Loading = true;
		try
		{
			// Distinct values decide whether the targets agree. Heights 2.0 and 3.5 give two
			// values, so the initial text is empty and the mixed tooltip is shown.
			bool[] enabled = _Targets.Values.Select(static config => config.Enable25D)
				.Distinct().ToArray();
			double[] heights = _Targets.Values
				.Select(static config => config.ProcessHeight).Distinct().ToArray();
			_InitialEnabled = enabled.Length == 1 ? enabled[0] : null;
			_InitialText = heights.Length == 1
				? heights[0].ToString("R", CultureInfo.InvariantCulture)
				: string.Empty;
			Object25DEnabled.IsThreeState = enabled.Length != 1;
			if (!keepEnabled)
				Object25DEnabled.IsChecked = _InitialEnabled;
			if (!keepHeight)
				Object25DHeight.Text = _InitialText;
			Object25DHeight.ToolTip = heights.Length > 1 ? Tr.T("ObjEng_25DMixed") : null;
		}
		finally
		{
			_Loading = false;
		}

		// Called after _Loading is cleared so that Apply and the status reflect the refreshed
		// values.
		InputChanged();
	}

	/// <summary>
	/// Returns nothing when nothing changed and throws when editing is not allowed or the height is
	/// invalid. Each target keeps its own value for any field left unchanged; if only the flag
	/// changed, heights 2.0 and 3.5 stay as they are.
	/// </summary>
	private Object25DParameterEdit[] Prepare()
	{
		if (!HasDraft) return [];
		if (!CanEdit())
			throw new InvalidOperationException(Tr.T("UserAccess_PermissionDeniedTitle"));
		double height = 0;
		if (HeightChanged && !TryHeight(Object25DHeight.Text, out height))
			throw new InvalidOperationException(Tr.T("ObjEng_25DInvalid"));
		return _Targets.Select(pair =>
		{
			var values = Object25DParameterValues.Read(pair.Value);
			// An indeterminate box is null and leaves each target's flag as read.
			if (Object25DEnabled.IsChecked is { } enabled
			    && enabled != _InitialEnabled)
				values = values with { Enabled = enabled };
			if (HeightChanged)
				values = values with { HeightMm = height };
			return new Object25DParameterEdit(pair.Key, pair.Value, values);
		}).ToArray();
	}

	private void SaveValidParameters()
	{
		// Skips saving during an undo or redo restore and during loading or an earlier save.
		if (_Loading || _Saving || _Disposed || !HasDraft || _Owner?.UndoHandler.IsRestoring == true)
			return;
		var owner = _Owner!;
		int lifetime = _Lifetime;
		// Input is captured so that the refresh after the apply keeps anything typed while the
		// apply ran.
		bool? enabled = Object25DEnabled.IsChecked;
		string? text = Object25DHeight.Text;
		try
		{
			var edits = Prepare();
			// Set after Prepare, so a failed Prepare never leaves the flag set.
			_Saving = true;
			EngravingConfig.ApplyOwnedObject25D(owner, edits);
			if (!_Disposed && lifetime == _Lifetime)
			{
				RefreshFromModel(Object25DEnabled.IsChecked != enabled,
					Object25DHeight.Text != text);
				Object25DStatus.Text = string.Empty;
			}
		}
		catch (Exception ex)
		{
			if (!_Disposed)
				Object25DStatus.Text = OperatorErrorText.Format(ex);
		}
		finally
		{
			_Saving = false;
			if (!_Disposed)
			{
				// Remember drops the draft once the refreshed baseline matches the input.
				Remember();
				Object25DApply.IsEnabled = CanEdit() && HasDraft;
			}
		}
	}

	private void Remember()
	{
		// Nothing is stored when the targets are no longer valid in the owner.
		if (_Owner == null || !HasTarget()) return;
		var models = Drafts.GetOrCreateValue(_Owner);
		if (!HasDraft)
		{
			models.Remove(_Key);
			return;
		}

		models[_Key] = new Draft(_Targets.Values.ToArray(),
			HasEnabled: Object25DEnabled.IsChecked != _InitialEnabled,
			Enabled: Object25DEnabled.IsChecked,
			HasHeight: HeightChanged,
			Text: Object25DHeight.Text);
	}

	/// <summary>
	/// Acts only while a save is running, which happens when Unloaded or Cleanup is raised during
	/// an apply. The current edits are then queued to run at background priority.
	/// </summary>
	private void QueueNewerDraft()
	{
		if (!_Saving || !HasTarget() || !HasDraft || _Owner!.UndoHandler.IsRestoring)
			return;
		Object25DParameterEdit[] edits;
		try
		{
			edits = Prepare();
		}
		catch
		{
			return;
		}

		Model owner = _Owner!;
		string key = _Key;
		Dispatcher dispatcher = Dispatcher;
		// Snapshot of the configs now, so the queued save can return if anything changed them
		// before it runs.
		var before = edits
			.Select(static edit => Object25DParameterValues.Read(edit.Config))
			.ToArray();
		var pending = Pending.GetOrCreateValue(owner);
		var drafts = Drafts.GetOrCreateValue(owner);
		// The draft is needed to check later that no newer draft has replaced it.
		if (!drafts.TryGetValue(key, out Draft? draft))
			return;
		Action? save = null;
		save = () =>
		{
			if (!dispatcher.CheckAccess())
			{
				dispatcher.Invoke(save!);
				return;
			}
			// Returns if a newer save replaced this one or a flush already ran it.
			if (!pending.TryGetValue(key, out Action? queued)
			    || !ReferenceEquals(save, queued))
				return;
			pending.Remove(key);
			if (!drafts.TryGetValue(key, out Draft? current)
			    || !ReferenceEquals(current, draft)
			    || owner.UndoHandler.IsRestoring
			    || !UserAccessRuntime.HasPermission(UserPermission.WorkMaintenance)
			    || !UserAccessRuntime.HasPermission(UserPermission.EditMachiningObject)
			    || edits.Where((edit, index) =>
					    Object25DParameterValues.Read(edit.Config) != before[index])
			        .Any()
			    || edits.Any(static edit => edit.Source.Body?.Layer?.IsLocked == true))
				return;
			try
			{
				EngravingConfig.ApplyOwnedObject25D(owner, edits);
				// The draft is removed only if it is still the one this save was built from.
				if (drafts.TryGetValue(key, out current) && ReferenceEquals(current, draft))
					drafts.Remove(key);
			}
			catch (Exception ex)
			{
				// Reported through Messages rather than the status line, because the page may
				// already be gone.
				Messages.Error("2.5D parameter save: "
				               + OperatorErrorText.Format(ex), null, null);
			}
		};
		pending[key] = save;
		// Background priority lets the running save finish first.
		_ = Dispatcher.BeginInvoke(save, DispatcherPriority.Background);
	}

	/// <summary>
	/// Runs queued saves, saves every live page of the model, prunes dead page references, then
	/// runs queued saves again.
	/// </summary>
	public static void Flush25DParameters(Model? model)
	{
		if (model == null)
			return;
		// The page list and the pending saves are changed on the UI thread, so a flush from another
		// thread runs there synchronously instead of reading them while they change.
		Dispatcher? ui = Application.Current?.Dispatcher;
		if (ui != null && !ui.CheckAccess())
		{
			ui.Invoke(() => Flush25DParameters(model));
			return;
		}
		void FlushPending()
		{
			if (Pending.TryGetValue(model,
				    out Dictionary<string, Action>? queued))
				foreach (Action save in queued.Values.ToArray())
					save();
		}
		FlushPending();
		if (Pages.TryGetValue(model, out var pages))
		{
			foreach (WeakReference<Object25DParametersPropertyPanel> reference in pages.ToArray())
				if (reference.TryGetTarget(out var panel) && !panel._Disposed && panel._Owner == model)
				{
					if (panel.Dispatcher.CheckAccess())
						panel.SaveValidParameters();
					else
						panel.Dispatcher.Invoke(panel.SaveValidParameters);
				}
			pages.RemoveAll(static reference =>
				!reference.TryGetTarget(out var panel) || panel._Disposed);
		}
		// A page Unloaded while a save was active can queue the last 2.5D
		// change.
		FlushPending();
	}

	public override void ApplyPendingChanges() => SaveValidParameters();

	/// <summary>
	/// Left empty with no base call, so binding source updates do nothing here; edits flow through
	/// InputChanged instead.
	/// </summary>
	protected override void OnSourceUpdated(object? sender, DataTransferEventArgs e)
	{
	}

	private void OnLoaded(object? sender, RoutedEventArgs e)
	{
		Window? window = Window.GetWindow(this);
		// Rehooks Closing only when the page has moved to a different window.
		if (ReferenceEquals(window, _Window))
			return;
		DetachWindow();
		_Window = window;
		if (_Window is not null)
			_Window.Closing += OnClosing;
	}

	private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
		=> SaveValidParameters();

	private void OnUnloaded(object? sender, RoutedEventArgs e)
	{
		// Order matters: save, record what is left, queue a save if one was running, then unhook
		// the window.
		SaveValidParameters();
		Remember();
		QueueNewerDraft();
		DetachWindow();
	}

	private void OnKey(object? sender, KeyEventArgs e)
	{
		// The key is not marked handled, so other handlers still see it.
		if (e.Key is Key.Enter or Key.Escape or Key.F2)
			SaveValidParameters();
	}

	private void DetachWindow()
	{
		if (_Window is not null)
			_Window.Closing -= OnClosing;
		_Window = null;
	}

	/// <summary>文档关闭/Add-In 卸载时释放 2.5D 参数页。</summary>
	public override void Cleanup()
	{
		// Only the first call does anything.
		if (_Disposed)
			return;
		DetachSelection();
		// Saving comes before _Disposed is set, since SaveValidParameters returns when disposed;
		// the increment below stops any running save from refreshing a disposed page.
		SaveValidParameters();
		Remember();
		QueueNewerDraft();
		_Disposed = true;
		_Lifetime++;
		foreach (EngravingConfig config in _Targets.Values.Distinct())
			config.PropertyChanged -= SourceChanged;
		UserAccessRuntime.Changed -= AccessChanged;
		Layer.InteractivityChanged -= LayerChanged;
		if (_Owner != null && Pages.TryGetValue(_Owner, out var pages))
			pages.RemoveAll(reference => !reference.TryGetTarget(out var panel)
			                             || ReferenceEquals(panel, this));
		Loaded -= OnLoaded;
		Unloaded -= OnUnloaded;
		PreviewKeyDown -= OnKey;
		DetachWindow();
	}

	/// <summary>
	/// Sources checks that a stored draft still fits the targets; HasEnabled and HasHeight record
	/// which fields hold the user's edits.
	/// </summary>
	private sealed record Draft(EngravingConfig[] Sources, bool HasEnabled, bool? Enabled,
		bool HasHeight, string? Text);
}
