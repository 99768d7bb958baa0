/*
 * Loads and saves general engraving presets for this page, and lets a delay stage editor find the
 * page and read its stage program. Each preset operation snapshots the edit lifetime, source,
 * selection, per-target programs and engraving values. It checks them again after every step that
 * can yield, such as a dialog or file access, and stops without changes if anything moved. The
 * `_PresetFileOperation` token blocks overlapping operations while one is running. The edit for a
 * delay stage is rebuilt when the pages compose their parts, so delay and stage-time changes land
 * in one program edit per shape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Interaction.Panels.Laser;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes;

public partial class ObjectEngravingPropertyPanel : PropertyPanel, IPropertyTopologyDraftPage
{
	TELVIBEX.Core.Shapes.ObjectProcessField _ExplicitGeneralDraft;
	/// <summary>
	/// Holds a fresh object while a preset operation runs, so its finally block clears only its own
	/// token and the Can* properties refuse a second operation.
	/// </summary>
	object _PresetFileOperation;
	bool _InstallingGeneralPreset;
	Action _RememberPreset25DDraft;

	bool? _Enable25D;
	bool? _InitialEnable25D;
	double _Height25D, _InitialHeight25D;
	bool _Height25DMixed, _Loading25D, _25DPassesEdited;
	string _Height25DError;

	/// <summary>The live modal, not the page. This keeps double-click and keyboard-submission paths inert.</summary>
	Window _HeightWindow;

	bool _HeightInitialized;
	bool _StagesInitialized;
	bool _StageCountEdited;
	bool _LegacyRepeatAuthored;
	int? _StageCount, _ExplicitSeedRepeat;
	Action _RememberPresetProgramDraft;
	Shape _Shape;
	Body _Body;
	Model _Owner;
	EngravingConfig _Source;
	InteractiveContext _Context;
	bool _Loading, _Applying, _ResetToPen;
	/// <summary>
	/// Code that may run after the page has moved on (menu clicks, preset steps) captures this
	/// value and compares it to tell a stale action from a live one.
	/// </summary>
	int _EditLifetime;
	bool? _Outline, _Fill, _FillFirst;
	bool? _InitialOutline, _InitialFill, _InitialFillFirst;
	string _Error;
	/// <summary>
	/// Reads the weak references stored for the owner in HeightPages and skips collected pages. It
	/// returns the last live page whose stages are initialized, that still has a target, and whose
	/// targets match the given list in count and membership. It returns null when the owner is null
	/// or has no entry.
	/// </summary>
	internal static ObjectEngravingPropertyPanel FindDelayStageEditor(Model owner, IReadOnlyList<Shape> targets)
	{
		if (owner is null || !HeightPages.TryGetValue(owner, out var pages)) return null;
		return pages.Select(reference => reference.TryGetTarget(out var page) ? page : null)
			.LastOrDefault(page => page != null && page._StagesInitialized && page.HasCurrentTarget()
				&& targets.Count == page._Targets.Length && targets.All(page._TargetSources.ContainsKey));
	}
	/// <summary>
	/// Runs the same match as FindDelayStageEditor against this page only, and also requires the
	/// same owner instance.
	/// </summary>
	internal bool MatchesDelayStageTargets(Model owner, IReadOnlyList<Shape> targets)
		=> ReferenceEquals(owner, _Owner) && _StagesInitialized && HasCurrentTarget() && targets.Count == _Targets.Length
			&& targets.All(_TargetSources.ContainsKey);
	internal bool DelayUsesOrderedEdit => UsesOrderedEdit;
	/// <summary>
	/// Counts as pending only when the stage count was edited to a positive value. An edit to zero
	/// means a return to legacy, as DelayProgramFor shows.
	/// </summary>
	internal bool DelayHasPendingStageStructure => _StageCountEdited && (_StageCount ?? 0) > 0;
	internal bool DelayUsesStages => StageMode;
	/// <summary>
	/// A stage count edited to zero, or a target left in unchanged legacy form, gives Legacy.
	/// Otherwise an edited count is applied to the target's program. For example, an edited count
	/// of 3 gives program.WithActiveStageCount(3).
	/// </summary>
	internal ObjectEngravingProgram DelayProgramFor(Shape target)
	{
		if ((_StageCountEdited && _StageCount == 0) || IsUnchangedLegacy(target)) return ObjectEngravingProgram.Legacy;
		var program = ProgramFor(target);
		return _StageCountEdited ? program.WithActiveStageCount(_StageCount!.Value) : program;
	}
	/// <summary>
	/// Legacy programs read the plain selection values. Otherwise the code subtracts one from
	/// StageIndex to index the stage. For inherited reads it clears the stage's own AllStage
	/// override bits first, so the read scopes do not see those fields as overridden.
	/// </summary>
	internal ObjectProcessParameters[] DelayStageValues(Shape target, ObjectEngravingProgram program, bool inherited)
	{
		if (program.IsLegacy) return ObjectProcessSelectionValues.Read(
			PropertyTopologyHandoff.AcknowledgementTarget(target), _Owner, TELVIBEX.Core.Laser.LaserDeviceState.CurrentType, inherited).ToArray();
		var stage = program.Stages[StageIndex - 1];
		if (inherited) stage = new ObjectEngravingStage(stage.StageId, stage.Parameters with {
			Overrides = stage.Parameters.Overrides & ~TELVIBEX.Core.Shapes.ObjectProcessField.AllStage }, stage.RepeatCount);
		return ObjectProcessSelectionValues.ReadStageScopes(PropertyTopologyHandoff.AcknowledgementTarget(target),
				_Owner, TELVIBEX.Core.Laser.LaserDeviceState.CurrentType, stage)
			.Select(scope => scope.Values).ToArray();
	}
	/// <summary>
	/// An empty list leaves the edit untouched. ComposeParts runs later with all pages. It finds
	/// the delay capture whose Editor is this page, keeps the original parts that are not program
	/// parts, and per shape prepares a new program edit. Each program gets the delays applied (or
	/// stays as it is with no capture), then the QR stage times. SingleOrDefault throws if two
	/// captures name this page.
	/// </summary>
	void AttachDelayStageComposition(PreparedPropertyPageEdit edit, IReadOnlyList<(Shape Shape, ObjectEngravingProgram Program, PreparedObjectEditPart Part)> programs)
	{
		if (programs.Count == 0) return;
		var original = edit.Parts;
		var programParts = programs.Select(item => item.Part).ToHashSet();
		edit.CompositionTag = this;
		edit.ComposeParts = pages =>
		{
			var delay = pages.Select(page => page.CompositionTag).OfType<ObjectDelayParametersPropertyPanel.PreparedStageDelays>()
				.SingleOrDefault(capture => ReferenceEquals(capture.Editor, this));
			return original.Where(part => !programParts.Contains(part))
				.Concat(programs.Select(item => _TargetSources[item.Shape].PrepareObjectEngravingProgramEdit(
					edit.Owner, item.Shape,
					QrModulePropertyPanel.ComposeStageTimes(pages, item.Shape, delay?.Apply(item.Shape, item.Program) ?? item.Program))))
				.ToArray();
		};
	}
	/// <summary>Whether this operator-owned editor may survive unrelated Modeling reconciliation.</summary>
	internal EditorRefreshDraft CaptureEditorRefreshDraft()
	{
		if (_Loading || _Applying || UsesOrderedEdit || !HasCurrentTarget()
			|| !new HashSet<Body>(_Targets.Select(shape => shape.Body))
				.SetEquals(WorkspaceController.Selection.SelectedEntities.OfType<Body>())) return null;
		return new EditorRefreshDraft(this);
	}
	/// <summary>
	/// Loading also needs CanEditProcess. Saving only needs a source, because it reads the page's
	/// inputs.
	/// </summary>
	public bool CanLoadGeneralPreset => !_Applying && !_InstallingGeneralPreset && _PresetFileOperation == null && CanEditProcess;
	public bool CanSaveGeneralPreset => !_Applying && !_InstallingGeneralPreset && _PresetFileOperation == null && _Source != null;
	void LoadGeneralPreset_Click(object sender, RoutedEventArgs e)
	{
		RunGeneralPresetFileOperation(save: false, ChooseGeneralPresetFile);
	}
	void SaveGeneralPreset_Click(object sender, RoutedEventArgs e)
	{
		RunGeneralPresetFileOperation(save: true, ChooseGeneralPresetFile);
	}
	/// <summary>Named options the shared Load control offers the operator — names only; content and every section are validated once the operator chooses one.</summary>
	void ShowNamedGeneralPresets_Click(object sender, RoutedEventArgs e)
	{
		var library = ObjectEngravingPresetLibrary.Current;
		if (!CanLoadGeneralPreset || !IsGeneralPage || !HasCurrentTarget() || library == null) return;
		try
		{
			var owner = (Button)sender;
			// Captured so that a menu item clicked after the page moved on to another edit does
			// nothing.
			var lifetime = _EditLifetime;
			var menu = new ContextMenu { PlacementTarget = owner, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, MaxHeight = 320 };
			var names = library.ListNames();
			if (names.Length == 0) menu.Items.Add(new MenuItem { Header = Tr.T("ObjEng_LibraryEmpty"), IsEnabled = false });
			foreach (var name in names)
			{
				var item = new MenuItem { Header = new TextBlock { Text = name, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 250 } };
				item.Click += (_, _) =>
				{
					// The chosen name goes in as the path and library.Load reads it. No save
					// delegate is needed on the load path.
					if (lifetime == _EditLifetime) RunGeneralPresetOperation(save: false, _ => name, null, library.Load);
				};
				menu.Items.Add(item);
			}
			menu.IsOpen = true;
			// Cleared only once the menu has opened. A failure while listing names reports a load
			// error instead.
			Error = null;
		}
		catch (Exception ex) { Error = string.Format(Tr.T("EngP_LoadFailed"), OperatorErrorText.Format(ex)); }
	}
	/// <summary>
	/// The name dialog takes the place of a file chooser. It returns null on cancel, on a blank
	/// name, or when the user declines to replace an existing name. Existing names are matched
	/// ignoring case, and the result is stored in `replace` and passed to library.Save.
	/// </summary>
	void SaveNamedGeneralPreset_Click(object sender, RoutedEventArgs e)
	{
		var library = ObjectEngravingPresetLibrary.Current;
		if (library == null) return;
		var replace = false;
		var owner = Window.GetWindow(this) ?? Application.Current?.MainWindow;
		RunGeneralPresetOperation(save: true, _ =>
		{
			var dialog = new PenNameDialog(string.Empty) { Title = Tr.T("ObjEng_LibrarySave"), Owner = owner };
			if (dialog.ShowDialog() != true) return null;
			var name = dialog.PenName.Trim();
			if (name.Length == 0) return null;
			replace = library.ListNames().Contains(name, StringComparer.OrdinalIgnoreCase);
			return replace && MessageBox.Show(owner, Tr.F("ObjEng_LibraryReplace", name), Tr.T("ObjEng_LibrarySave"),
				MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes ? null : name;
		}, (name, preset) => library.Save(name, preset, replace), null);
	}
	/// <summary>
	/// Falls back to the main window as owner, and shows an unowned dialog when there is none. It
	/// returns null on cancel.
	/// </summary>
	string ChooseGeneralPresetFile(bool save)
	{
		var owner = Window.GetWindow(this) ?? Application.Current?.MainWindow;
		FileDialog dialog = save ? new SaveFileDialog { FileName = Tr.T("ObjEng_Header") + ".solrovia-process.json", OverwritePrompt = true }
			: new OpenFileDialog { CheckFileExists = true, Multiselect = false };
		dialog.Title = Tr.T(save ? "DEngP_Save" : "DEngP_Load");
		dialog.Filter = Tr.T("ObjEng_PresetFilter") + " (*.solrovia-process.json)|*.solrovia-process.json"; dialog.DefaultExt = ".solrovia-process.json";
		dialog.AddExtension = true;
		return (owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner)) == true ? dialog.FileName : null;
	}
	internal bool RunGeneralPresetFileOperation(bool save, Func<bool, string> choosePath)
		=> RunGeneralPresetOperation(save, choosePath, (path, preset) => preset.Save(path), ObjectEngravingPreset.Load);
	/// <summary>
	/// Returns true only when the save or install finished while the edit was still current. Any
	/// stale check, empty path or caught exception returns false.
	/// </summary>
	internal bool RunGeneralPresetOperation(bool save, Func<bool, string> choosePath,
		Action<string, ObjectEngravingPreset> savePreset, Func<string, ObjectEngravingPreset> loadPreset)
	{
		if (choosePath == null) throw new ArgumentNullException(nameof(choosePath));
		if (!(save ? CanSaveGeneralPreset : CanLoadGeneralPreset) || !IsGeneralPage || !HasCurrentTarget()) return false;
		var lifetime = _EditLifetime; var source = _Source; var selected = WorkspaceController.Selection.SelectedEntities.Cast<object>().ToArray();
		var before = new GeneralDraftState(this); var programs = _TargetSources.ToDictionary(pair => pair.Key, pair => pair.Value.OrderedProgram);
		var configs = _TargetSources.ToDictionary(pair => pair.Key, pair => ObjectEngravingValues.Read(pair.Value));
		// The page still holds the edit this operation started on.
		bool LoadingCurrent() => lifetime == _EditLifetime && ReferenceEquals(source, _Source);
		// ...and the same targets, selection, programs and engraving values.
		bool TargetsCurrent() => LoadingCurrent() && HasCurrentTarget()
			&& WorkspaceController.Selection.SelectedEntities.Cast<object>().SequenceEqual(selected)
			&& _TargetSources.All(pair => programs.TryGetValue(pair.Key, out var program) && ReferenceEquals(program, pair.Value.OrderedProgram)
				&& configs.TryGetValue(pair.Key, out var values) && values.Equals(ObjectEngravingValues.Read(pair.Value)));
		ObjectEngravingPreset preset = null;
		// The preset is read from the inputs before the token is claimed. A mixed or invalid field
		// sets Error and stops here.
		if (save && !TryReadGeneralPreset(out preset)) return false;
		if (!TargetsCurrent() || !before.Matches(this)) return false;
		var operation = new object();
		_PresetFileOperation = operation;
		try
		{
			// Refreshed after the token is set, then all checks run again, because the refresh may
			// itself change the draft.
			RefreshDraftState();
			if (!TargetsCurrent() || !before.Matches(this)) return false;
			// The chooser may show a modal dialog, during which the selection or edit can change;
			// hence the checks right after.
			var path = choosePath(save);
			if (string.IsNullOrEmpty(path)) return false;
			if (!TargetsCurrent() || !before.Matches(this)) return false;
			if (save) savePreset(path, preset);
			else
			{
				var loaded = loadPreset(path);
				if (!TargetsCurrent() || !before.Matches(this)) return false; if (!InstallGeneralPreset(loaded, before, LoadingCurrent, TargetsCurrent)) return false;
			}
			if (LoadingCurrent()) Error = null;
			return true;
		}
		catch (Exception ex)
		{
			// An InvalidDataException gets the fixed invalid-preset message. Other errors are
			// wrapped in an export or load message. Error is written only if the page still holds
			// this edit.
			if (LoadingCurrent()) Error = ex is InvalidDataException ? Tr.T("ObjEng_PresetInvalid") : string.Format(Tr.T(save ? "EngP_ExportFailed" : "EngP_LoadFailed"), OperatorErrorText.Format(ex));
			return false;
		}
		finally
		{
			// Clears the token and refreshes only when it is still this operation's token.
			if (_PresetFileOperation == operation)
			{
				_PresetFileOperation = null;
				if (LoadingCurrent()) RefreshDraftState();
			}
		}
	}
	/// <summary>
	/// Every general field needs a value. A mixed field without a draft fails with the mixed
	/// message, and a bad pending value fails with the invalid message. The three flags must also
	/// be set, not mixed.
	/// </summary>
	bool TryReadGeneralPreset(out ObjectEngravingPreset preset)
	{
		preset = null;
		var values = new Dictionary<ObjectProcessField, double>();
		foreach (var field in GeneralFields)
		{
			var input = _Inputs[field];
			if (_Mixed.Contains(field) && !FieldHasDraft(field, input)) { Error = Tr.T("ObjEng_PresetMixed"); return false; }
			if (!input.TryGetPendingValue(out var value) || !ValidValue(field, value)) { Error = Tr.T("ObjEng_Invalid"); return false; }
			values.Add(field, value);
		}
		if (!Outline.HasValue || !Fill.HasValue || !FillFirst.HasValue) { Error = Tr.T("ObjEng_PresetMixed"); return false; }
		// The checked casts cut fractions toward zero (2.7 becomes 2) and throw OverflowException
		// outside the int range.
		preset = new ObjectEngravingPreset(values[ObjectProcessField.Speed], values[ObjectProcessField.Power], values[ObjectProcessField.Frequency],
			checked((int)values[ObjectProcessField.PulseWidth]), checked((int)values[ObjectProcessField.Passes]),
			checked((int)values[ObjectProcessField.CarvingsPasses]), values[ObjectProcessField.PointTime],
			Outline.Value, Fill.Value, FillFirst.Value);
		// A preset rejected by Validate sets the message and returns no preset.
		try { preset.Validate(); return true; }
		catch (InvalidDataException) { Error = Tr.T("ObjEng_PresetInvalid"); preset = null; return false; }
	}
	Action CaptureGeneralPreset25DDraft()
	{
		// Stores the current height draft first, so the captured entry includes pending edits.
		Remember25DDraft();
		var owner = _Owner;
		var key = HeightDraftKey();
		var drafts = HeightDrafts.GetOrCreateValue(owner);
		drafts.TryGetValue(key, out var saved);
		// The returned action puts back the height draft entry captured here, and forgets the
		// draft of the captured targets if there was none (as CapturePresetProgramRestore does).
		return () => { if (saved is null) drafts.Remove(key); else drafts[key] = saved; };
	}
}
