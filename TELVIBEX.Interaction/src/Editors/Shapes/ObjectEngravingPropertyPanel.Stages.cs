/*
 * Manages ordered-stage editing for the selected shapes' engraving programs: the shared stage
 * count, the visible stage, and the staged programs built from legacy configs. Changing the count
 * or the visible stage follows the same steps: save the visible stage, update _StageCount or
 * _StageIndex, reload the visible stage, then raise notifications. A failed count change restores
 * a draft captured beforehand. ProgramFor builds each target's effective program, either by
 * padding it with seed stages or by synthesizing it from legacy values, and caches the result in
 * _StageSeeds. InitializeOrderedStages and CleanupOrderedStages set and clear _StagesInitialized,
 * and RefreshOrderedPrograms reloads when source programs change outside the panel.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using TELVIBEX.Core.Shapes;using TELVIBEX.Core.Topology;
using TELVIBEX.Core.Laser;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes;

public partial class ObjectEngravingPropertyPanel : PropertyPanel, IPropertyTopologyDraftPage
{
    /// <summary>
    /// The list is cached per translated legacy caption, so a language change builds a new list.
    /// Entry 0 is the legacy option with count 0, followed by PositiveStageCounts.
    /// </summary>
    public IReadOnlyList<StageCountOption> StageCounts =>
        LocalizedStageCounts.GetOrAdd(
            Tr.T("ObjEng_StageLegacy"),
            inherited => [new StageCountOption(0, inherited), .. PositiveStageCounts]);

    public int? StageCount
    {
        get => _StageCount;
        set
        {
            // The setter ignores writes while loading, before initialization, outside 0 to 3000,
            // when editing is blocked, or when the value is unchanged. A count of 0 selects the
            // legacy form.
            if (_Loading || !_StagesInitialized || value is null or < 0 or > 3000 || !CanChangeStage ||
                _StageCount == value) return;
            // The snapshot is taken before any change, so the catch block can roll back everything
            // if reading, seeding or loading throws.
            var draft = CaptureProgramDraft();
            try
            {
                // The current field edits are read before SaveVisibleStage and the count change,
                // but only when staging is on now or will be after this change.
                var staged = StageMode || value > 0 ? StageDraft.Read(this) : null;
                SaveVisibleStage();
                _StageCount = value;
                _StageCountEdited = true;
                if (staged != null)
                {
                    _StageDrafts[0] = staged;
                    // The explicit repeat is kept only if Repeat was edited and parses to a valid
                    // value. Otherwise it is null, and ProgramFor falls back to the targets' own
                    // repeat values.
                    _ExplicitSeedRepeat =
                        (staged.DirtyFields & ObjectProcessField.Repeat) != 0 &&
                        staged.Numbers[ObjectProcessField.Repeat].TryValue(out var repeat) &&
                        ValidValue(ObjectProcessField.Repeat, repeat)
                            ? (int)repeat
                            : null;
                }

                if (value > 0)
                    foreach (var target in _Targets)
                        _StageSeeds[_TargetSources[target]] =
                            ProgramFor(target).WithActiveStageCount(value.Value, 0);

                // Clamps the visible stage to the new count. For example, stage 5 with the count
                // reduced to 3 becomes 3, and a count of 0 gives 1.
                _StageIndex = Math.Min(_StageIndex, CommonStageCount);
                LoadVisibleStage();
                NotifyStageSelection();
                RefreshDraftState();
            }
            catch (Exception e)
            {
                RestoreProgramDraft(draft);
                Error = OperatorErrorText.Format(e);
            }
        }
    }

    /// <summary>
    /// A mixed (null) count maps to -1 for the selector. Negative writes are ignored, so clearing
    /// the selection leaves the count alone.
    /// </summary>
    public int StageCountSelection
    {
        get => StageCount ?? -1;
        set
        {
            if (value >= 0)
                StageCount = value;
        }
    }

    public IReadOnlyList<int> StageIndices => Enumerable.Range(1, CommonStageCount).ToArray();

    public int StageIndex
    {
        get => _StageIndex;
        set
        {
            // Uses the same guards as StageCount, plus a range check against CommonStageCount.
            if (_Loading || !_StagesInitialized || !CanSelectStage ||
                value < 1 || value > CommonStageCount || value == _StageIndex) return;
            // Saving before changing _StageIndex stores the edits under the old stage; loading
            // afterwards shows the new one.
            SaveVisibleStage();
            _StageIndex = value;
            LoadVisibleStage();
            RaisePropertyChanged(nameof(StageIndex));
            RefreshDraftState();
        }
    }

    public bool IsOrderedStageEditor => StageMode;

    private void StageNumber_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter commits only text typed into the editable combo's text box while its drop-down is
        // closed.
        if (e.Key != Key.Enter || sender is not ComboBox selector || selector.IsDropDownOpen ||
            e.OriginalSource is not TextBox) return;
        CommitStageNumber(selector);
        e.Handled = true;
    }

    private void StageNumber_FocusChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Commits typed text once keyboard focus has left both the combo and its drop-down.
        if (sender is ComboBox { IsKeyboardFocusWithin: false, IsDropDownOpen: false } selector)
            CommitStageNumber(selector);
    }

    private void CommitStageNumber(ComboBox selector)
    {
        // One routine serves both combos, telling the count selector apart from the stage-index
        // selector by reference.
        var controlsStage = ReferenceEquals(selector, StageCountInput);
        if (_Loading || !_StagesInitialized || !(controlsStage ? CanChangeStage : CanSelectStage)) return;
        var current = controlsStage ? StageCount : StageIndex;
        // The current value is rendered the way the combo shows it, with the legacy caption for
        // count 0. That way unchanged text is recognized and is not committed again.
        var currentText = current == 0 && controlsStage
            ? StageCounts[0].Caption
            : current?.ToString(CultureInfo.InvariantCulture) ?? "";
        var text = selector.Text.Trim();
        // The count combo is bound through SelectedIndex and the index combo through SelectedItem.
        var property = controlsStage ? Selector.SelectedIndexProperty : Selector.SelectedItemProperty;
        if (text == currentText)
        {
            // If the text is unchanged but nothing is selected, refreshing the binding re-selects
            // the current value.
            if (current != null && selector.SelectedIndex < 0) selector.GetBindingExpression(property)?.UpdateTarget();
            return;
        }
        var minimum = controlsStage ? 0 : 1;
        var maximum = controlsStage ? 3000 : CommonStageCount;
        // The count accepts 0 to 3000 and the index accepts 1 to CommonStageCount. For example,
        // typing "4" with 3 common stages fails and reports the range 1 to 3.
        var parsed = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) &&
                     number >= minimum && number <= maximum;
        if (parsed && controlsStage) StageCount = number;
        else if (parsed) StageIndex = number;
        else Error = Tr.F("ObjEng_StageNumberRange", minimum, maximum);
        // After a commit or a rejection, both the binding and the text are reset from the
        // property, so a rejected or guarded-off entry snaps back.
        selector.GetBindingExpression(property)?.UpdateTarget();
        current = controlsStage ? StageCount : StageIndex;
        selector.SetCurrentValue(ComboBox.TextProperty,
            current == 0 && controlsStage
                ? StageCounts[0].Caption
                : current?.ToString(CultureInfo.InvariantCulture) ?? "");
    }

    /// <summary>
    /// Changing the count also requires process editing. Both actions are blocked while applying,
    /// while installing a general preset, or while a preset file operation runs.
    /// </summary>
    public bool CanChangeStage => CanEditProcess && CanSelectStage;
    public bool CanSelectStage => CanEditGeometry && !_Applying && !_InstallingGeneralPreset &&
        _PresetFileOperation == null;

    /// <summary>
    /// Until the count is edited, staged mode is on if any source has a non-legacy program. After
    /// an edit, it is on only for a positive count.
    /// </summary>
    private bool StageMode => _StagesInitialized && (_StageCountEdited
        ? _StageCount > 0
        : _TargetSources.Values.Any(config => !config.OrderedProgram.IsLegacy));

    /// <summary>
    /// This is also true after the count was edited to 0.
    /// </summary>
    private bool UsesOrderedEdit => _StagesInitialized && (StageMode || _StageCountEdited);

    /// <summary>
    /// An edited count wins. Otherwise the result is the smallest active count across sources, with
    /// legacy counting as 1, and never below 1. For example, sources with 3 and 5 stages give 3;
    /// adding a legacy source gives 1.
    /// </summary>
    private int CommonStageCount => Math.Max(1, _StageCountEdited && _StageCount is { } count ? count :
        _TargetSources.Count == 0 ? 1 :
        _TargetSources.Values.Min(config => config.OrderedProgram.IsLegacy ? 1 : config.OrderedProgram.ActiveStageCount));

    private void NotifyStageSelection()
    {
        RaisePropertyChanged(nameof(StageCounts));
        RaisePropertyChanged(nameof(StageCount));
        RaisePropertyChanged(nameof(StageCountSelection));
        RaisePropertyChanged(nameof(StageIndices));
        RaisePropertyChanged(nameof(StageIndex));
        RaisePropertyChanged(nameof(CanChangeStage));
        RaisePropertyChanged(nameof(CanSelectStage));
        RaisePropertyChanged(nameof(IsOrderedStageEditor));
    }

    /// <summary>
    /// _StagesInitialized is set before the restore or load, because the stage setters and commits
    /// return early while it is false.
    /// </summary>
    private void InitializeOrderedStages()
    {
        _StageDrafts.Clear();
        _StageSeeds.Clear();
        _StageCountEdited = false;
        _LegacyRepeatAuthored = false;
        _ExplicitSeedRepeat = null;
        _StageIndex = 1;
        _StagesInitialized = true;
        // A saved draft is restored only if this panel is not retiring and the draft for this
        // owner and height key still matches the sources.
        if (!PropertyTopologyHandoff.IsRetiring(this) && _Owner != null &&
            ProgramDrafts.TryGetValue(_Owner, out var drafts) &&
            drafts.TryGetValue(HeightDraftKey(), out var saved) && saved.MatchesSources(this))
            RestoreProgramDraft(saved.State);
        else if (StageMode) LoadVisibleStage();
        NotifyStageSelection();
    }

    private void CleanupOrderedStages()
    {
        // The draft is remembered before the flag drops and the state is cleared, so it still sees
        // the live stage state.
        RememberProgramDraft();
        _StagesInitialized = false;
        _StageDrafts.Clear();
        _StageSeeds.Clear();
        _ObservedPrograms.Clear();
        _RememberPresetProgramDraft = null;
    }

    /// <summary>
    /// Snapshots each source's program for change detection. _StageCount becomes the shared count
    /// (legacy as 0), or null when sources differ; Take(2) is enough to tell one value from
    /// several.
    /// </summary>
    private void ReadProgramMetadata()
    {
        _ObservedPrograms.Clear();
        foreach (var config in _TargetSources.Values)
            _ObservedPrograms[config] = config.OrderedProgram;
        var counts = _TargetSources.Values
            .Select(config => config.OrderedProgram.IsLegacy ? 0 : config.OrderedProgram.ActiveStageCount)
            .Distinct().Take(2).ToArray();
        _StageCount = counts.Length == 1 ? counts[0] : null;
    }

    private bool RefreshOrderedPrograms()
    {
        // Returns false if no observed program changed, and also when an ordered draft exists, so
        // pending edits survive.
        if (!_StagesInitialized || _ObservedPrograms.Count == 0 ||
            _ObservedPrograms.All(pair => pair.Key.OrderedProgram.Equals(pair.Value))) return false;
        if (HasOrderedDraft) return false;
        _StageDrafts.Clear();
        _StageSeeds.Clear();
        ReadProgramMetadata();
        _StageIndex = Math.Min(_StageIndex, CommonStageCount);
        LoadVisibleStage();
        NotifyStageSelection();
        return true;
    }

    /// <summary>
    /// Non-legacy programs borrow the stages beyond their own length from a longer seed; for
    /// example, a 2-stage program with a 4-stage seed gains seed stages 3 and 4. Legacy configs get
    /// a synthesized program that is cached in _StageSeeds.
    /// </summary>
    private ObjectEngravingProgram ProgramFor(Shape target)
    {
        var config = _TargetSources[target];
        var program = config.OrderedProgram;
        if (!program.IsLegacy)
        {
            if (_StageSeeds.TryGetValue(config, out var seedProgram) &&
                seedProgram.Stages.Count > program.Stages.Count)
                program = ObjectEngravingProgram.Create(
                    program.ActiveStageCount,
                    program.Stages.Concat(seedProgram.Stages.Skip(program.Stages.Count)));
            return program;
        }
        var seedRepeats = SeedRepeatValues(config);
        // The repeat comes from the explicit repeat of a count edit first, then the single shared
        // root repeat, then the preserved baseline.
        var repeat = _ExplicitSeedRepeat ??
            (seedRepeats.Length == 1 ? seedRepeats[0] : PreservedSeedRepeat(config, out _));
        var parameters = ObjectEngravingValues.Read(config);
        if (!_StageSeeds.TryGetValue(config, out var existing))
            existing = ObjectEngravingProgram.CreateSingle(parameters, repeat);
        else existing = ObjectEngravingProgram.Create(existing.ActiveStageCount,
            existing.Stages.Select(stage => new ObjectEngravingStage(stage.StageId, parameters, repeat)));
        _StageSeeds[config] = existing;
        return existing;
    }

    /// <summary>
    /// True only for a legacy target after a positive count edit with no explicit repeat, when its
    /// root repeats differ and their baseline cannot be preserved.
    /// </summary>
    private bool HasMixedSeedRepeat(Shape target)
    {
        if (_StageCountEdited && _StageCount > 0 && _TargetSources[target].OrderedProgram.IsLegacy &&
            _ExplicitSeedRepeat is null && SeedRepeatValues(_TargetSources[target]).Length > 1)
            return !CanPreserveSeedRepeat(_TargetSources[target]);
        return false;
    }

    private bool CanPreserveSeedRepeat(EngravingConfig config)
    {
        PreservedSeedRepeat(config, out var preserved);
        return preserved;
    }

    /// <summary>
    /// The baseline is the shared BeforeRepeat of active, non-inherited paths, or else the resolved
    /// passes of the first matching target (1 if there is none). For example, paths at 2 and 2 give
    /// 2; paths at 2 and 3 give conflicting baselines. preserved requires at least one path, no
    /// conflict, and every active path matching its inherited repeat or the baseline.
    /// </summary>
    private int PreservedSeedRepeat(EngravingConfig config, out bool preserved)
    {
        var targets = _Targets.Where(target => ReferenceEquals(_TargetSources[target], config)).ToArray();
        var repeat = targets.Length == 0 ? 1 : ObjectProcessParameterResolver.Resolve(
            targets[0], _Owner?.Pens?.GetPen(targets[0].Body?.PenNumber ?? 0),
            LaserDeviceState.CurrentType, useObjectOverrides: true).CarvingsPasses;
        var paths = targets.SelectMany(target => ObjectProcessSelectionValues.ReadStageSeedCountScopes(
            target, _Owner, LaserDeviceState.CurrentType)).ToArray();
        var active = paths.Where(path => path.Active).ToArray();
        int? baseline = null;
        var multipleBaselines = false;
        foreach (var path in active.Where(path => path.InheritedRepeat == null))
        {
            if (baseline is { } value && value != path.BeforeRepeat) multipleBaselines = true;
            baseline = path.BeforeRepeat;
        }
        var preservation = baseline ?? repeat;
        preserved = paths.Length > 0 && !multipleBaselines && active.All(path =>
            path.BeforeRepeat == (path.InheritedRepeat ?? preservation));
        return preservation;
    }

    /// <summary>
    /// Throws when any target's seed repeat is mixed.
    /// </summary>
    internal void RequirePreservableDelaySeed()
    {
        if (_Targets.Any(HasMixedSeedRepeat))
            throw new InvalidOperationException(Tr.T("ObjEng_StageMixedSeed"));
    }

    /// <summary>
    /// At most two distinct root pass counts, which is enough to tell shared from mixed.
    /// </summary>
    private int[] SeedRepeatValues(EngravingConfig config) =>
        _Targets.Where(target => ReferenceEquals(_TargetSources[target], config))
            .SelectMany(target => ObjectProcessSelectionValues.ReadRootScopes(
                target, _Owner, LaserDeviceState.CurrentType))
            .Select(scope => scope.Values.CarvingsPasses).Distinct().Take(2).ToArray();

    private ObjectEngravingStage CurrentStage(Shape target) =>
        ProgramFor(target).Stages[_StageIndex - 1];

    private bool StageIsUsed(Shape target, ObjectEngravingStage stage)
    {
        // A stage with neither outline nor fill is unused without reading any scopes. Otherwise it
        // is used if any active scope has positive passes.
        if (!stage.Parameters.Outline && !stage.Parameters.Fill) return false;
        return ObjectProcessSelectionValues.ReadStageScopes(
            PropertyTopologyHandoff.AcknowledgementTarget(target), _Owner, LaserDeviceState.CurrentType, stage)
            .Any(scope => scope.Active && scope.Values.CarvingsPasses > 0);
    }

    private ObjectProcessParameters[] StageEffective(bool inherited) =>
        _Targets.SelectMany(target => ObjectProcessSelectionValues.Read(
            PropertyTopologyHandoff.AcknowledgementTarget(target), _Owner, LaserDeviceState.CurrentType,
            inherited, ProgramFor(target).Stages[_StageIndex - 1].Parameters)).ToArray();

    private bool IsUnchangedLegacy(Shape target) =>
        !_StageCountEdited && _TargetSources[target].OrderedProgram.IsLegacy;

    private bool? SharedStageFlag(Func<ObjectEngravingValues, bool> read,
        Func<EngravingConfig, bool> legacy)
    {
        // Returns null when the targets disagree. Unchanged legacy targets are read through their
        // config rather than a stage.
        if (!StageMode) return SharedFlag(legacy);
        var values = _Targets.Select(target => IsUnchangedLegacy(target)
            ? legacy(_TargetSources[target])
            : read(ProgramFor(target).Stages[_StageIndex - 1].Parameters)).Distinct().Take(2).ToArray();
        return values.Length == 1 ? values[0] : null;
    }

    private void SetStageBaseline(ObjectProcessField field, ObjectProcessParameters[] values)
    {
        // In staged mode the repeat baseline is each target's visible-stage repeat count, or the
        // non-inherited root passes for unchanged legacy targets. It counts as mixed when these
        // differ or a seed is mixed, and an empty result gives 0.
        if (StageMode && field == ObjectProcessField.Repeat)
        {
            var effective = _Targets.SelectMany(target => IsUnchangedLegacy(target)
                ? ObjectProcessSelectionValues.Read(
                    PropertyTopologyHandoff.AcknowledgementTarget(target), _Owner, LaserDeviceState.CurrentType,
                    inheritRoot: false).Select(value => value.CarvingsPasses)
                : [ProgramFor(target).Stages[_StageIndex - 1].RepeatCount])
                .Distinct().Take(2).ToArray();
            _Values[field] = _Baseline[field] = effective.FirstOrDefault();
            if (effective.Length > 1 || _Targets.Any(HasMixedSeedRepeat))
                _Mixed.Add(field);
            else _Mixed.Remove(field);
            return;
        }
        // Passes in staged mode use the non-stage values; other fields use the values supplied.
        SetBaseline(field, field == ObjectProcessField.Passes && StageMode
            ? LegacyEffective() : values);
    }

    private ObjectProcessParameters[] LegacyEffective(bool inherited = false) =>
        _Targets.SelectMany(target => ObjectProcessSelectionValues.Read(
                PropertyTopologyHandoff.AcknowledgementTarget(target),
                _Owner, LaserDeviceState.CurrentType, inherited)).ToArray();
}
