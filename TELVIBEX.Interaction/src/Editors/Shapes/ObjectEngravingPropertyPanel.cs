/*
 * Keeps the engraving page's per-stage (ordered) program drafts in step with its inputs, and
 * builds edits from them. Drafts live in _StageDrafts under zero-based keys, while _StageIndex is
 * one-based. Moving between stages saves the visible stage with SaveVisibleStage and reloads
 * inputs with LoadVisibleStage. CaptureProgramDraft and RestoreProgramDraft snapshot the whole
 * draft, for per-owner remembering and for the topology handoff. TryPrepareOrderedEdit builds
 * value and program edit parts from a snapshot, with a closure that rechecks that snapshot before
 * the edit is used.
 */
using System.Windows.Controls;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes;

public partial class ObjectEngravingPropertyPanel : IPropertyTopologyDraftPage
{
    /// <summary>
    /// Loads the visible stage into the inputs: baselines first, then outline/fill flags that match
    /// their initial copies, so they don't count as a draft, then any saved draft for this stage on
    /// top.
    /// </summary>
    private void LoadVisibleStage()
    {
        // The previous _Loading value is restored in finally rather than cleared, so a caller
        // already loading (such as RestoreTopologyDraft) stays in loading mode.
        var loading = _Loading; _Loading = true;
        try
        {
            // Effective values come from the stage program in stage mode and from the legacy
            // values otherwise.
            var effective = StageMode ? StageEffective(false) : LegacyEffective(false);
            foreach (var field in StageFields) SetStageBaseline(field, effective);
            _Outline = _InitialOutline = SharedStageFlag(
                static values => values.Outline, static config => config.IsOutlineEnabled);
            _Fill = _InitialFill = SharedStageFlag(
                static values => values.Fill, static config => config.IsFillEnabled);
            _FillFirst = _InitialFillFirst = SharedStageFlag(
                static values => values.FillFirst, static config => config.FillBeforeOutline);
            _ResetToPen = false;
            _LegacyRepeatAuthored = false;
            // Clears every explicit general-draft bit except Passes.
            _ExplicitGeneralDraft &= ObjectProcessField.Passes;
            foreach (var field in StageFields) PresentField(field, _Inputs[field]);
            // The one-based stage index maps to a zero-based key: visible stage 2 looks up key 1.
            if (StageMode && _StageDrafts.TryGetValue(_StageIndex - 1, out var draft))
                draft.Restore(this);
            // Raises a change for each stage field's name plus the three flag properties.
            foreach (var property in StageFields.Select(static field => field.ToString())
                .Concat(["Outline", "Fill", "FillFirst"])) RaisePropertyChanged(property);
            Error = null;
        }
        finally { _Loading = loading; }
    }

    /// <summary>
    /// Marks a legacy repeat as authored only for a user change to CarvingsInput outside stage
    /// mode. Changes during initialization or loading are ignored.
    /// </summary>
    private void ObserveStageRepeatIntent(object source)
    {
        if (_StagesInitialized && !_Loading && !StageMode && source == CarvingsInput)
            _LegacyRepeatAuthored = true;
    }

    /// <summary>
    /// Stores the visible stage's inputs as that stage's draft. It does nothing outside stage mode,
    /// before initialization or when there are no inputs.
    /// </summary>
    private void SaveVisibleStage()
    {
        if (!_StagesInitialized || !StageMode || _Inputs.Count == 0)
            return;
        _StageDrafts[_StageIndex - 1] = StageDraft.Read(this);
    }

    /// <summary>
    /// True when the ordered program holds an edit. Other stages below CommonStageCount are judged
    /// by their saved drafts. The visible stage is excluded there and judged from the live inputs
    /// and flags, because its saved draft may be older than what is shown.
    /// </summary>
    private bool HasOrderedDraft
    {
        get
        {
            if (!UsesOrderedEdit) return false;
            if (_StageCountEdited || _StageDrafts.Any(pair =>
                    pair.Key != _StageIndex - 1 && pair.Key < CommonStageCount && pair.Value.IsDirty))
                return true;

            // Entering the repeat/sequence page is not, by itself, an edit to
            // a pen default.
            return StageMode && (_ResetToPen || StageFields.Any(stageField => FieldHasDraft(stageField, _Inputs[stageField]))
                || _Outline != _InitialOutline || _Fill != _InitialFill || _FillFirst != _InitialFillFirst);
        }
    }

    /// <summary>
    /// Like HasOrderedDraft, but it doesn't require UsesOrderedEdit and ignores the outline/fill
    /// flags. A stage counts if it is reset or has dirty fields. TryPrepareOrderedEdit uses it to
    /// decide whether process-edit permission is needed.
    /// </summary>
    private bool HasOrderedProcessDraft =>
        _StageCountEdited
        || _StageDrafts.Any(pair => pair.Key != _StageIndex - 1 && pair.Key < CommonStageCount
                                    && (pair.Value.Reset || pair.Value.DirtyFields != default))
        || (StageMode && (_ResetToPen || StageFields.Any(stageField =>
            FieldHasDraft(stageField, _Inputs[stageField]))));

    /// <summary>
    /// Saves the visible stage first so the snapshot includes live edits. The drafts are copied and
    /// the seeds go into a new dictionary, so later edits on the page don't alter the snapshot.
    /// </summary>
    private ProgramDraftState CaptureProgramDraft()
    {
        SaveVisibleStage();
        return new(_StageCount, _StageIndex, _StageCountEdited, _LegacyRepeatAuthored, _ExplicitSeedRepeat,
            _StageDrafts.ToDictionary(static pair => pair.Key, static pair => pair.Value.Copy()),
            new Dictionary<EngravingConfig, ObjectEngravingProgram>(_StageSeeds));
    }

    /// <summary>
    /// Restores a snapshot and keeps only the seeds whose config is still a target source.
    /// </summary>
    private void RestoreProgramDraft(ProgramDraftState state)
    {
        _StageCount = state.Count;
        _StageIndex = state.Index;
        _StageCountEdited = state.CountEdited;
        _ExplicitSeedRepeat = state.ExplicitSeedRepeat;
        _StageSeeds.Clear();
        foreach (var seed in state.Seeds)
            if (_TargetSources.Values.Contains(seed.Key))
                _StageSeeds.Add(seed.Key, seed.Value);
        _StageDrafts.Clear();
        foreach (var pair in state.Drafts)
            _StageDrafts.Add(pair.Key, pair.Value.Copy());
        // LoadVisibleStage resets _LegacyRepeatAuthored to false, so the saved value is assigned
        // after it.
        if (StageMode) LoadVisibleStage();
        _LegacyRepeatAuthored = state.LegacyRepeatAuthored;
        NotifyStageSelection();
    }

    /// <summary>
    /// Stores the program draft per owner under HeightDraftKey, together with the target sources
    /// and their current ordered programs.
    /// </summary>
    private void RememberProgramDraft()
    {
        // A preset restore callback, when one is set, replaces this method entirely.
        if (_RememberPresetProgramDraft is { } remember) { remember(); return; }
        if (!_StagesInitialized || !HasCaptured25DTarget()) return;
        var store = ProgramDrafts.GetOrCreateValue(_Owner!);
        var state = CaptureProgramDraft();
        // With no ordered edit and no stage drafts, any remembered entry for this key is dropped
        // instead of stored.
        if (!UsesOrderedEdit && state.Drafts.Count == 0) { store.Remove(HeightDraftKey()); return; }
        var sources = _TargetSources.Values.ToArray();
        store[HeightDraftKey()] = new(sources, sources.Select(static source => source.OrderedProgram).ToArray(), state);
    }

    /// <summary>
    /// Remembers the current draft, then captures the saved entry and the target sources. The
    /// returned action puts them back: it removes the entry if none existed, restores the source
    /// mapping and reloads the seeds from the saved entry.
    /// </summary>
    private Action CapturePresetProgramRestore()
    {
        RememberProgramDraft();
        if (_Owner is null) return () => { };
        var owner = _Owner;
        var drafts = ProgramDrafts.GetOrCreateValue(owner);
        var key = HeightDraftKey();
        drafts.TryGetValue(key, out var saved);
        var sources = _TargetSources.ToArray();
        return () =>
        {
            if (saved is null) drafts.Remove(key); else drafts[key] = saved;
            _TargetSources.Clear();
            foreach (var pair in sources) _TargetSources[pair.Key] = pair.Value;
            _StageSeeds.Clear();
            if (saved is not null) foreach (var seed in saved.Seeds) _StageSeeds[seed.Source] = seed.Seed;
        };
    }

    /// <summary>
    /// A null list becomes an empty array.
    /// </summary>
    public void SetAdditionalTargets(IReadOnlyList<Core.Shapes.Shape>? targets)
        => _AdditionalTargets = targets?.ToArray() ?? [];

    bool _MarkParametersOnly, _StandaloneInitialized;

    /// <summary>
    /// For the engraving panel, which hosts this page outside the property pane: only the general
    /// (marking parameters) tab is shown, the 2.5D tab is hidden.
    /// </summary>
    public void UseMarkParametersOnlyMode() => _MarkParametersOnly = true;

    /// <summary>
    /// Shows the first engravable with the others as additional targets; a null first clears the
    /// page. The page is cleaned up before each new set of targets.
    /// </summary>
    public void SetStandaloneTargets(IEngravable? first, List<IEngravable>? others)
    {
        if (_StandaloneInitialized) Cleanup();
        _StandaloneInitialized = first is Core.Shapes.Shape;
        if (first is not Core.Shapes.Shape shape) return;
        SetAdditionalTargets(others?.OfType<Core.Shapes.Shape>().ToList());
        Initialize(shape);
        if (_MarkParametersOnly) Height25DTab.Visibility = System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// Speed, Power and Frequency each read and set one ObjectProcessField.
    /// </summary>
    public double Speed
    {
        get => Read(ObjectProcessField.Speed);
        set => Set(ObjectProcessField.Speed, value, "Speed");
    }

    public double Power
    {
        get => Read(ObjectProcessField.Power);
        set => Set(ObjectProcessField.Power, value, "Power");
    }

    public double Frequency
    {
        get => Read(ObjectProcessField.Frequency);
        set => Set(ObjectProcessField.Frequency, value, "Frequency");
    }

    /// <summary>
    /// Checks the target and permissions, snapshots the draft state, and builds one value part per
    /// target plus a program part for each changed target. Composing the drafted stages into those
    /// programs is deferred to AttachDelayStageComposition.
    /// </summary>
    private bool TryPrepareOrderedEdit(out PreparedPropertyPageEdit? edit, bool include25D)
    {
        edit = null;
        if (!HasCurrentTarget()) { Error = Tr.T("ObjEng_TargetGone"); return false; }
        if (!CanEditGeometry || HasOrderedProcessDraft && !CanEditProcess)
        { Error = Tr.T("UserAccess_PermissionDeniedTitle"); return false; }

        try
        {
            // Building programs here first surfaces their exceptions as an operator error before
            // any state is captured.
            if (StageMode)
                foreach (var target in _Targets.Where(target => !IsUnchangedLegacy(target)))
                    ProgramFor(target);
        }
        catch (Exception ex) { Error = OperatorErrorText.Format(ex); return false; }

        // This also saves the visible stage, so before.Drafts includes it.
        var before = CaptureProgramDraft();
        var inputs = _Inputs.ToDictionary(pair => pair.Key, pair => StageNumber.Read(pair.Value));
        var legacySources = _TargetSources.Values
            .Where(static config => config.OrderedProgram.IsLegacy)
            .Distinct()
            .ToDictionary(
                static config => config,
                config => ObjectEngravingValues.Read(config));
        var lifetime = _EditLifetime;
        var source = _Source;
        var owner = _Owner!;
        var height = Capture25DInput();
        var parts = new List<PreparedObjectEditPart>();
        Dictionary<int, ObjectProcessField> deferredByStage = [];
        var deferredPrograms = new List<(Core.Shapes.Shape Target, ObjectEngravingProgram Program, PreparedObjectEditPart Part)>();

        try
        {
            if (include25D && !TryPrepare25DParts(parts, includeCommonPasses: false)) return false;
            foreach (var target in _Targets)
            {
                var config = _TargetSources[target];
                PreparedObjectEditPart part;
                // Outside stage mode, and for unchanged legacy targets, the page values are
                // prepared as usual. In stage mode only a drafted Passes value overrides the
                // config's stored values.
                if (!StageMode || IsUnchangedLegacy(target))
                {
                    if (!TryPrepare(target, out var values)) return false;
                    parts.Add(config.PrepareObjectEngravingEdit(owner, target, values));
                }
                else
                {
                    var values = ObjectEngravingValues.Read(config);
                    if (FieldHasDraft(ObjectProcessField.Passes, PassesInput))
                    {
                        if (!CanEditProcess || !PassesInput.TryGetPendingValue(out var passes)
                            || !ValidValue(ObjectProcessField.Passes, passes))
                        { Error = InvalidValueText(ObjectProcessField.Passes); return false; }
                        values = values with { Passes = (int)passes,
                            Overrides = values.Overrides | ObjectProcessField.Passes };
                    }
                    parts.Add(config.PrepareObjectEngravingEdit(owner, target, values));
                }
                if (!IsUnchangedLegacy(target))
                {
                    ObjectEngravingProgram program;
                    // An edited stage count of zero turns the target back into a legacy program.
                    if (_StageCountEdited && _StageCount == 0)
                        program = ObjectEngravingProgram.Legacy;
                    else
                    {
                        program = ProgramFor(target);
                        // For example, with the count edited to 3 on a five-stage program, only
                        // drafts with keys 0 to 2 are applied below.
                        if (_StageCountEdited)
                            program = program.WithActiveStageCount(_StageCount.Value);
                        // Dirty stage drafts can't be applied to a target whose seed repeat is
                        // mixed.
                        if (HasMixedSeedRepeat(target)
                            && Enumerable.Range(0, program.ActiveStageCount).Any(i => _StageDrafts.TryGetValue(i, out var stageDraft) && stageDraft.DirtyFields != default))
                        { Error = Tr.T("ObjEng_StageMixedSeed"); return false; }

                        var edits = before.Drafts
                            .Where(pair => pair.Key < program.ActiveStageCount)
                            .ToArray();
                        if (edits.Length > 0)
                        {
                            var stages = program.Stages.ToArray();
                            foreach (var stageEdit in edits)
                            {
                                // The predicate passed in reports whether this stage already has
                                // deferred fields. Fields TryApply can't apply now are OR-ed into
                                // deferredByStage for this stage.
                                if (!stageEdit.Value.TryApply(stages[stageEdit.Key], model => deferredByStage.ContainsKey(stageEdit.Key),
                                        out var stage, out var unavailable))
                                { Error = Tr.T("ObjEng_Invalid"); return false; }
                                stages[stageEdit.Key] = stage;
                                if (unavailable != default)
                                    deferredByStage[stageEdit.Key] =
                                        deferredByStage.GetValueOrDefault(stageEdit.Key) | unavailable;
                            }
                            program = ObjectEngravingProgram.Create(program.ActiveStageCount, stages);
                        }
                    }

                    // The part is prepared with the config's current program. The composed program
                    // goes into deferredPrograms along with that part.
                    part = config.PrepareObjectEngravingProgramEdit(owner, target,
                        config.OrderedProgram);
                    parts.Add(part);
                    deferredPrograms.Add((target, program, part));
                }
            }
        }
        catch (Exception ex) { Error = OperatorErrorText.Format(ex); return false; }

        // The prepared edit stays valid while the edit, its targets, access, stage drafts, inputs,
        // the legacy sources' values and the 2.5D input are as captured above.
        bool CollectAndValidate() => lifetime == _EditLifetime && ReferenceEquals(source, _Source) && HasCurrentTarget()
            && CanEditGeometry && (!HasOrderedProcessDraft || CanEditProcess) && before.Matches(this)
            && inputs.All(pair => _Inputs.TryGetValue(pair.Key, out var box) && StageNumber.Read(box) == pair.Value)
            && legacySources.All(pair => pair.Key.OrderedProgram.IsLegacy && ObjectEngravingValues.Read(pair.Key).Equals(pair.Value))
            && Same25DInput(height);
        // The same check runs now and is handed to the edit, so the edit is refused if the
        // lifetime, source, targets, access, drafts, inputs, legacy values or 2.5D input change.
        if (!CollectAndValidate()) return false;
        // The apply guard toggles _Applying only while the lifetime and source are unchanged, and
        // refreshes draft state when applying ends.
        edit = new(this, owner, parts, CollectAndValidate,
            () => PreparedPropertyPageEdit.Enter(() => _Applying, value =>
            { if (lifetime != _EditLifetime || !ReferenceEquals(source, _Source)) return; _Applying = value; if (!value) RefreshDraftState(); }),
            () => { });
        AttachDelayStageComposition(edit, deferredPrograms);
        Error = null;
        return true;
    }

    /// <summary>
    /// Resets the stage to the pen defaults. Explicit Passes and CarvingsPasses flags survive, and
    /// CarvingsPasses keeps its input, so the repeat count isn't reset with the rest.
    /// </summary>
    private void UseOrderedPen()
    {
        _ResetToPen = true;
        _ExplicitGeneralDraft &= ObjectProcessField.Passes | ObjectProcessField.CarvingsPasses;
        _Loading = true;
        try
        {
            var effective = StageEffective(true);
            foreach (var field in StageFields.Where(static field => field != ObjectProcessField.CarvingsPasses))
            { SetBaseline(field, effective); PresentField(field, _Inputs[field]); RaisePropertyChanged(field.ToString()); }
            Error = null;
        }
        finally { _Loading = false; }
        // Runs after loading ends, so the refresh sees _Loading cleared.
        RefreshDraftState();
    }

    /// <summary>
    /// Packs each input and flag with a marker of whether it is a draft. An input also counts as a
    /// draft when it holds raw text.
    /// </summary>
    PropertyTopologyDraft IPropertyTopologyDraftPage.CaptureTopologyDraft()
    {
        if (_Targets.Length != 1)
            throw new InvalidOperationException("Topology handoff requires one process target.");
        var draft = new PropertyTopologyDraft(typeof(ObjectEngravingPropertyPanel), _Shape, _Source);
        foreach (var (field, input) in _Inputs)
        {
            var number = TopologyNumber.Read(input);
            draft.Add(field.ToString(), number, FieldHasDraft(field, input) || number.HasRawText(input));
        }
        draft.Add("ResetToPen", _ResetToPen, _ResetToPen);
        draft.Add("ExplicitGeneralDraft", _ExplicitGeneralDraft, _ExplicitGeneralDraft != default);
        draft.Add("Outline", _Outline, _Outline != _InitialOutline);
        draft.Add("Fill", _Fill, _Fill != _InitialFill);
        draft.Add("FillFirst", _FillFirst, _FillFirst != _InitialFillFirst);
        draft.Add("Enable25D", _Enable25D, _Enable25D != _InitialEnable25D);
        draft.Add("Passes25DEdited", _25DPassesEdited, _25DPassesEdited);
        draft.Add("Height25D", TopologyNumber.Read(Height25DInput), HeightFieldHasDraft());
        draft.Add("OrderedProgramDraft", CaptureProgramDraft(), HasOrderedDraft);
        return draft;
    }

    /// <summary>
    /// Rejects a page bound to a different config or with no current target. It restores values,
    /// flags and the program draft, then raises notifications. Raw input text is restored last, so
    /// the inputs end with the captured text.
    /// </summary>
    void IPropertyTopologyDraftPage.RestoreTopologyDraft(PropertyTopologyDraft draft)
    {
        if (!ReferenceEquals(draft.Config, _Source) || !HasCurrentTarget())
            throw new InvalidOperationException("The replacement process page has a different target.");
        _Loading = true;
        try
        {
            foreach (var field in _Inputs.Keys)
                if (draft.Fields.TryGetValue(field.ToString(), out var value))
                    _Values[field] = ((TopologyNumber)value.Token).Value;
            if (draft.Fields.TryGetValue("ResetToPen", out var resetToPen))
                _ResetToPen = (bool)resetToPen.Token;
            if (draft.Fields.TryGetValue("ExplicitGeneralDraft", out var explicitGeneral))
                _ExplicitGeneralDraft = (ObjectProcessField)explicitGeneral.Token;
            if (draft.Fields.TryGetValue("Outline", out var outline))
                _Outline = (bool?)outline.Token;
            if (draft.Fields.TryGetValue("Fill", out var fill))
                _Fill = (bool?)fill.Token;
            if (draft.Fields.TryGetValue("FillFirst", out var fillFirst))
                _FillFirst = (bool?)fillFirst.Token;
            if (draft.Fields.TryGetValue("Enable25D", out var enable25D))
                _Enable25D = (bool?)enable25D.Token;
            if (draft.Fields.TryGetValue("Passes25DEdited", out var passesEdited))
                _25DPassesEdited = (bool)passesEdited.Token;
            if (draft.Fields.TryGetValue("Height25D", out var heightValue))
                _Height25D = ((TopologyNumber)heightValue.Token).Value;
            // This may call LoadVisibleStage, which keeps the outer loading flag.
            if (draft.Fields.TryGetValue("OrderedProgramDraft", out var programDraft))
                RestoreProgramDraft((ProgramDraftState)programDraft.Token);
            RaiseAllValues();
            foreach (var (field, input) in _Inputs)
                if (draft.Fields.TryGetValue(field.ToString(), out var text))
                    ((TopologyNumber)text.Token).RestoreText(input);
            RaisePropertyChanged("Enable25D");
            RaisePropertyChanged("Height25D");
            if (draft.Fields.TryGetValue("Height25D", out var heightText))
                ((TopologyNumber)heightText.Token).RestoreText(Height25DInput);
        }
        finally { _Loading = false; }
        // Runs after _Loading is cleared.
        Remember25DDraft();
        RefreshDraftState();
    }
}
