/*
 * Edits six delay and jump settings for a selection of shapes that each carry an engraving config.
 * It works either as plain per-config overrides or, when the configs use ordered stage programs,
 * per stage. Values are read from the model into baselines and inputs, and a field counts as
 * edited when its input differs from its baseline or is flagged explicitly. Edits become a
 * PreparedPropertyPageEdit whose callbacks rebase the panel after the model accepts it. In stage
 * mode the panel follows a companion ObjectEngravingPropertyPanel for the selected stage, keeps
 * drafts per stage index and per stage identity, and parks them in a per-model weak table across
 * panel instances. Initialize sets up targets, inputs and subscriptions, Cleanup undoes them, and
 * an edit lifetime counter lets callbacks from an older session recognise they are stale.
 */
using System;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using TELVIBEX.Common;
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Presentation;
using TELVIBEX.Resources.Localization;

namespace TELVIBEX.Interaction.Editors.Shapes;

/// <summary>Edits the delay parameters of one or more engravable objects.</summary>
public partial class ObjectDelayParametersPropertyPanel : PropertyPanel, IPropertyTopologyDraftPage
{
    /// <summary>
    /// The six fields this panel edits, in the order used when loading baselines and raising
    /// notifications. They are flag bits of ObjectProcessField, so OR-ing them gives the mask that
    /// a stage reset clears.
    /// </summary>
    private static readonly ObjectProcessField[] DelayFields =
    [
        ObjectProcessField.PolyDelay,
        ObjectProcessField.StartDelay,
        ObjectProcessField.EndDelay,
        ObjectProcessField.HatchDelay,
        ObjectProcessField.JumpSpeed,
        ObjectProcessField.JumpDelay
    ];
    /// <summary>
    /// Value each field currently shows; Read falls back to 0 for a field not yet loaded.
    /// </summary>
    private readonly Dictionary<ObjectProcessField, double> _Values = new();
    /// <summary>
    /// Value loaded from the model for each field; FieldHasDraft compares the input against it to
    /// decide whether the field is edited.
    /// </summary>
    private readonly Dictionary<ObjectProcessField, double> _Baseline = new();
    /// <summary>
    /// Input box per field, filled in Initialize after InitializeComponent and emptied in Cleanup;
    /// while it is empty, SaveDelayStage does nothing.
    /// </summary>
    private readonly Dictionary<ObjectProcessField, ValueEditBox> _Inputs = new();
    /// <summary>
    /// Fields whose value differs between targets; such a field shows as mixed and counts as edited
    /// only once its text is not blank.
    /// </summary>
    private readonly HashSet<ObjectProcessField> _Mixed = new();
    /// <summary>
    /// Objects currently subscribed to SourceChanged; RefreshObservers keeps this equal to the
    /// bodies, related shapes, their configs and the pens.
    /// </summary>
    private readonly HashSet<INotifyPropertyChanged> _Observed = new();
    /// <summary>
    /// Stage drafts keyed by zero-based stage index, or by -1 when the configs are not edited per
    /// stage.
    /// </summary>
    private readonly Dictionary<int, DelayDraft> _StageDelayDrafts = new();
    /// <summary>
    /// Stage drafts keyed by the DelayStageIdentity string, so a draft can be found again after its
    /// stage moved to another index.
    /// </summary>
    private readonly Dictionary<string, DelayDraft> _ArchivedStageDelayDrafts = new();
    /// <summary>
    /// Key of the stage whose values the inputs show; -1 means no stage.
    /// </summary>
    private int _LoadedDelayStage = -1;
    /// <summary>
    /// One-based stage chosen on this page when there is no companion stage editor.
    /// </summary>
    private int _LocalDelayStage = 1;
    /// <summary>
    /// Stage id per config for the loaded stage; a saved draft is reused only when its ids match
    /// these.
    /// </summary>
    private Dictionary<EngravingConfig, Guid> _LoadedDelayStageIds = new();
    /// <summary>
    /// Companion process page that owns the selected stage; null when none edits the same targets.
    /// </summary>
    private ObjectEngravingPropertyPanel? _StageEditor;
    /// <summary>
    /// Targets set by SetAdditionalTargets; they join the main shape on the next Initialize.
    /// </summary>
    private Shape[] _AdditionalTargets = [];
    private Shape[] _Targets = [];
    /// <summary>
    /// Engraving config of each target, filled in Initialize; several targets may share one config.
    /// </summary>
    private readonly Dictionary<Shape, EngravingConfig> _TargetSources = new();
    /// <summary>
    /// Fields that count as edited regardless of their text, set when a draft is restored or a
    /// value is kept after an apply.
    /// </summary>
    private ObjectProcessField _ExplicitDelayDraft;
    private int _LoadedStageCount;
    /// <summary>
    /// True from InitializeStageDelays until CleanupStageDelays. Before that, Effective reads plain
    /// values and stage drafts are neither saved nor synchronised.
    /// </summary>
    private bool _DelayBridgeInitialized;
    /// <summary>
    /// Keeps SaveDelayStage and SynchronizeDelayStage from acting while LoadDelayStage rewrites the
    /// boxes.
    /// </summary>
    private bool _LoadingStageDelay;
    private Shape? _Shape;
    private Body? _Body;
    private Model? _Owner;
    private EngravingConfig? _Source;
    private InteractiveContext? _Context;
    /// <summary>
    /// While set, RefreshDraftState and RefreshUneditedValues do nothing, so loading inputs is not
    /// mistaken for edits.
    /// </summary>
    private bool _Loading;
    /// <summary>
    /// Set while a prepared edit is being applied; stage changes, pen reset and model refreshes are
    /// ignored during that time.
    /// </summary>
    private bool _Applying;
    /// <summary>
    /// Set by UsePen_Click: the apply removes all delay overrides before writing any edited fields.
    /// </summary>
    private bool _ResetToPen;
    /// <summary>
    /// Raised on both Initialize and Cleanup; closures of a prepared edit compare it so callbacks
    /// that arrive after the panel moved to another session are ignored.
    /// </summary>
    private int _EditLifetime;
    private string? _Error;
    /// <summary>
    /// Drafts kept per model across panel instances, dropped together with the model by the weak
    /// table. The inner key is DelayDraftKey, the sorted config ids.
    /// </summary>
    private static readonly ConditionalWeakTable<Model, Dictionary<string, SavedStageDelays>> StageDelayDrafts = new();
    /// <summary>
    /// Sources records which configs the drafts belong to; they are restored only for the same
    /// config set.
    /// </summary>
    private sealed record SavedStageDelays(
        EngravingConfig[] Sources,
        Dictionary<int, DelayDraft> Drafts,
        Dictionary<string, DelayDraft> Archived);
    /// <summary>
    /// Snapshot of one input box. Record equality over all seven values tells whether a box changed
    /// between two reads.
    /// </summary>
    internal sealed record DelayNumber(
        double Value, string Text, bool Mixed, bool Error, int Precision, double Min, double Max)
    { internal static DelayNumber Read(ValueEditBox box) =>
        new(box.Value, box.Text, box.IsMixed, box.EvaluationError, box.Precision, box.MinValue, box.MaxValue);
      /// <summary>
      /// True when the text is not the plain formatting of Value, such as an expression or a
      /// differently typed number. Example: Value 1.5 with Precision 3 formats as 1.500, so text
      /// 1.5 counts as raw.
      /// </summary>
      internal bool HasRaw => Text != Value.ToString("F" + (Precision >= 0
        ? Precision.ToString(CultureInfo.InvariantCulture) : ""), CultureInfo.InvariantCulture);
        /// <summary>
        /// Gets the number the box stands for. Raw text takes priority over Value; an = prefix is
        /// evaluated as an expression and other text is parsed with the invariant culture. The
        /// result must be finite and within Min and Max: with a range of 0 to 10, text 6.0 gives 6
        /// and succeeds, while 12 or letters fail.
        /// </summary>
        internal bool TryValue(out double value)
        {
            value = Value;
            string text = Text ?? "";
            if (HasRaw)
            {
                if (text.StartsWith("=", StringComparison.Ordinal))
                {
                    // Anything other than a double result from the evaluator rejects the text.
                    if (TELVIBEX.Common.Evaluator.Evaluator.EvaluateExpression(text[1..], out _) is not double
                        evaluated) return false;
                    value = evaluated;
                }
                else if (!double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                    return false;
            }
            // The range check also applies when the text is not raw and Value is used directly.
            return double.IsFinite(value) && value >= Min && value <= Max;
        }
      /// <summary>
      /// Puts the snapshot back into a box. Mixed is cleared first so the value is written to a
      /// plain box; then the mixed flag, text and error flag follow, leaving the saved text as the
      /// last thing set.
      /// </summary>
      internal void Restore(ValueEditBox box)
        { box.IsMixed = false; box.SetCurrentValuePreservingText(Value); box.IsMixed = Mixed;
          box.Text = Text; box.EvaluationError = Error; }
    }

    /// <summary>
    /// Draft of one stage: a snapshot of every input, the mask of edited fields, the pen-reset flag
    /// and the stage ids it was taken for.
    /// </summary>
    internal sealed record DelayDraft(Dictionary<ObjectProcessField, DelayNumber> Numbers,
        ObjectProcessField Dirty, bool Reset, Dictionary<EngravingConfig, Guid> StageIds)
    { internal bool IsDirty => Reset || Dirty != 0;
      /// <summary>
      /// Captures the page: every input is snapshotted, edited fields are OR-ed into Dirty starting
      /// from 0, and the loaded stage ids are copied.
      /// </summary>
      internal static DelayDraft Read(ObjectDelayParametersPropertyPanel page) =>
        new(page._Inputs.ToDictionary(pair => pair.Key, pair => DelayNumber.Read(pair.Value)),
            page._Inputs.Where(pair => page.FieldHasDraft(pair.Key, pair.Value))
                .Aggregate((ObjectProcessField)0, (mask, pair) => mask | pair.Key), page._ResetToPen,
            new(page._LoadedDelayStageIds));
      /// <summary>
      /// Value comparison used to detect whether drafts changed since an edit was prepared; numbers
      /// are compared per field by record equality.
      /// </summary>
      internal bool Same(DelayDraft other) => other is not null && Dirty == other.Dirty &&
        Reset == other.Reset && SameDelayStageIds(StageIds, other.StageIds)
        && Numbers.Count == other.Numbers.Count && Numbers.All(pair => other.Numbers.TryGetValue(
            pair.Key, out var value) && value == pair.Value);
      /// <summary>
      /// Restores only fields that were edited or held raw text; the others keep the freshly loaded
      /// baseline. _ExplicitDelayDraft takes the Dirty mask, so restored fields stay edited even
      /// when they equal the baseline.
      /// </summary>
      internal void Restore(ObjectDelayParametersPropertyPanel page)
      { page._ResetToPen = Reset; page._ExplicitDelayDraft = Dirty;
          foreach (var pair in Numbers) if ((Dirty & pair.Key) != 0 || pair.Value.HasRaw)
          { page._Values[pair.Key] = pair.Value.Value; pair.Value.Restore(page._Inputs[pair.Key]); } }
      /// <summary>
      /// Narrows the draft to the given fields and drops the reset, keeping only what should
      /// survive an apply.
      /// </summary>
      internal DelayDraft Keep(ObjectProcessField fields) =>
        new(Numbers.Where(pair => (fields & pair.Key) != 0).ToDictionary(pair => pair.Key,
            pair => pair.Value), Dirty & fields, false, new(StageIds));
    }
    /// <summary>
    /// Snapshot of the stage drafts taken when an edit is prepared. Apply writes them into each
    /// target's program while the edit is composed, and Deferred records stages whose invalid
    /// fields were skipped.
    /// </summary>
    internal sealed class PreparedStageDelays
    {
        internal readonly ObjectEngravingPropertyPanel? Editor;
        private readonly ObjectDelayParametersPropertyPanel _Page;
        private readonly Model _Owner;
        internal readonly Dictionary<int, DelayDraft> Drafts;
        /// <summary>
        /// Zero-based stage index mapped to the fields that held invalid values but were left out,
        /// because that stage does not have both outline or fill on and an active scope with
        /// carving passes.
        /// </summary>
        internal readonly Dictionary<int, ObjectProcessField> Deferred = new();
        internal PreparedStageDelays(ObjectDelayParametersPropertyPanel page)
        {
            Editor = page._StageEditor;
            _Page = page;
            _Owner = page._Owner!;
            // A copy, so later edits on the page do not change what this edit applies.
            Drafts = new(page._StageDelayDrafts);
        }
        internal bool ContainsTarget(Shape target) => _Page._TargetSources.ContainsKey(target);
        /// <summary>
        /// Legacy programs come back unchanged. For each draft within the active stage count, the
        /// stage is edited only if the draft's recorded id for this target's config equals the
        /// stage's current id, so a replaced stage is skipped. A reset clears the delay override
        /// bits, then each edited field is parsed, checked and written with its override bit set.
        /// </summary>
        internal ObjectEngravingProgram Apply(Shape target, ObjectEngravingProgram program)
        {
            if (program.IsLegacy) return program;
            foreach (var pair in Drafts.Where(pair => pair.Key >= 0 && pair.Key < program.ActiveStageCount))
            {
                var stage = program.Stages[pair.Key];
                if (!pair.Value.StageIds.TryGetValue(_Page._TargetSources[target], out var
                    expectedId) || expectedId != stage.StageId) continue;
                var values = stage.Parameters; if (pair.Value.Reset)
                {
                    values = values with { Overrides = values.Overrides & ~DelayFields.Aggregate(
                        (ObjectProcessField)0, (mask, field) => mask | field) }; }
                var invalid = (ObjectProcessField)0;
                foreach (var number in pair.Value.Numbers)
                {
                    // Only edited fields are written; unedited numbers stay as they are in the
                    // stage.
                    if ((pair.Value.Dirty & number.Key) == 0) continue;
                    // A value that fails to parse or is not a supported delay value is collected
                    // instead of written.
                    if (!number.Value.TryValue(out var parsed) || !EngravingConfig
                        .IsSupportedObjectDelayValue(number.Key, parsed)) { invalid |= number.Key; continue; }
                    values = SetValue(values, number.Key, parsed) with
                    { Overrides = values.Overrides | number.Key };
                }
                // Stage id and repeat count are kept, so later drafts still recognise the stage.
                var editedStage = new ObjectEngravingStage(stage.StageId, values, stage.RepeatCount);
                if (invalid != 0)
                {
                    // Invalid input stops the whole edit only when the stage would actually run:
                    // outline or fill is on and some active scope has carving passes above zero.
                    // The error is set on the page before throwing.
                    if (editedStage.Parameters is { Outline: true } or { Fill: true } &&
                        TELVIBEX.Core.Laser.ObjectProcessSelectionValues.ReadStageScopes(
                            PropertyTopologyHandoff.AcknowledgementTarget(target), _Owner,
                            LaserDeviceState.CurrentType, editedStage)
                            .Any(scope => scope.Active && scope.Values.CarvingsPasses > 0))
                    {
                        _Page.Error = Tr.T("ObjDelay_Invalid");
                        throw new InvalidOperationException(_Page.Error);
                    }
                    // Otherwise the fields are deferred; the mask is OR-ed because several targets
                    // can report for the same stage index.
                    Deferred[pair.Key] = Deferred.GetValueOrDefault(pair.Key) | invalid;
                }
                program = program.WithStage(pair.Key, editedStage);
            }
            return program;
        }
        /// <summary>
        /// Saves the page's current stage first, so the comparison includes what the inputs show
        /// now; this updates the page's drafts as a side effect.
        /// </summary>
        internal bool Same(ObjectDelayParametersPropertyPanel page)
        {
            page.SaveDelayStage();
            return Drafts.Count == page._StageDelayDrafts.Count && Drafts.All(
                pair => page._StageDelayDrafts.TryGetValue(pair.Key, out var value) && pair.Value.Same(value));
        }
    }
    /// <summary>
    /// Binds to the process page that edits the same targets, brings back the drafts the model
    /// table kept for these configs, and loads the stage that is shown.
    /// </summary>
    private void InitializeStageDelays()
    { _LocalDelayStage = 1; _StageEditor = _Owner is null ? null
        : ObjectEngravingPropertyPanel.FindDelayStageEditor(_Owner, _Targets);
        // Resyncs the shown stage whenever the companion page changes stage or structure;
        // CleanupStageDelays removes this handler.
        if (_StageEditor is not null) _StageEditor.PropertyChanged += StageEditorChanged;
        // Saved drafts come back only for the same configs: same count and every saved config
        // still among the targets' configs. Drafts saved for configs A and B are not reused for a
        // selection of A alone.
        if (_Owner is not null && StageDelayDrafts.TryGetValue(_Owner, out var table) &&
            table.TryGetValue(DelayDraftKey, out var saved) && saved.Sources.Length == _TargetSources.Count &&
            saved.Sources.All(_TargetSources.ContainsValue))
        { foreach (var pair in saved.Drafts) _StageDelayDrafts[pair.Key] = pair.Value;
            foreach (var pair in saved.Archived) _ArchivedStageDelayDrafts[pair.Key] = pair.Value; }
        // The flag is set before loading, because Effective reads stage values only once it is
        // true.
        _DelayBridgeInitialized = true; LoadDelayStage(DelayStageKey); }
    /// <summary>
    /// Persists drafts while the bridge and inputs still exist, then unhooks the companion page and
    /// forgets the local drafts.
    /// </summary>
    private void CleanupStageDelays() { RememberStageDelays(); if (_StageEditor is not null)
        _StageEditor.PropertyChanged -= StageEditorChanged;
        _StageEditor = null; _DelayBridgeInitialized = false; _StageDelayDrafts.Clear();
        _ArchivedStageDelayDrafts.Clear(); _ExplicitDelayDraft = 0; }
    /// <summary>
    /// Only stage index, stage count or stage-mode changes trigger a resync, and for any of the
    /// three only while the companion still edits the same targets.
    /// </summary>
    private void StageEditorChanged(object? sender, PropertyChangedEventArgs e)
    { if (e.PropertyName is nameof(ObjectEngravingPropertyPanel.StageIndex) or
        nameof(ObjectEngravingPropertyPanel.StageCount) or
        nameof(ObjectEngravingPropertyPanel.IsOrderedStageEditor) &&
        _StageEditor?.MatchesDelayStageTargets(_Owner!, _Targets) == true) SynchronizeDelayStage(); }
    /// <summary>
    /// Stores the current inputs as the loaded stage's draft, under both its index and its stage
    /// identity. Skipped before the bridge exists, while a stage is loading, or without inputs, so
    /// half-loaded boxes are never captured.
    /// </summary>
    private void SaveDelayStage()
    { if (!_DelayBridgeInitialized || _LoadingStageDelay || _Inputs.Count == 0) return;
      var draft = DelayDraft.Read(this); _StageDelayDrafts[_LoadedDelayStage] = draft;
        _ArchivedStageDelayDrafts[DelayStageIdentity(draft.StageIds)] = draft; }
    /// <summary>
    /// Brings the inputs to the stage now selected. Nothing happens when key, stage count and stage
    /// ids are unchanged; otherwise the shown stage is saved first.
    /// </summary>
    private void SynchronizeDelayStage()
    { if (!_DelayBridgeInitialized || _Applying || _LoadingStageDelay) return;
      var key = DelayStageKey; int count = StageIndices.Count;
        if (key == _LoadedDelayStage && count == _LoadedStageCount &&
            SameDelayStageIds(_LoadedDelayStageIds, ReadDelayStageIds(key))) return;
        // While the companion has unsaved stage structure, drafts are moved to match it. Moving
        // from key -1 to a stage copies the -1 draft to stage 0 with stage 0's ids, unless stage 0
        // already has one. Otherwise a draft on the new key is re-stamped with current ids when
        // every config's id is unchanged or went from empty to a new id while that config's stored
        // program is still legacy.
        SaveDelayStage(); if (_StageEditor?.DelayHasPendingStageStructure == true) { if
        (_LoadedDelayStage == -1 && key >= 0 && _StageDelayDrafts.TryGetValue(
        -1, out var preserved)) _StageDelayDrafts.TryAdd(0, preserved with
        { StageIds = ReadDelayStageIds(0) }); else if (_StageDelayDrafts.TryGetValue(key,
        out var structural)) { var ids = ReadDelayStageIds(key); if (structural.StageIds.Count ==
        ids.Count && structural.StageIds.All(pair => ids.TryGetValue(pair.Key, out var id) && (id
        == pair.Value || pair.Value == Guid.Empty && pair.Key.OrderedProgram.IsLegacy && id !=
        Guid.Empty))) _StageDelayDrafts[key] = structural with { StageIds = ids }; } }
      LoadDelayStage(key); }
    /// <summary>
    /// Replaces the inputs with the stage given by key: baseline values from the model, then any
    /// matching draft on top. The flags set here stop saves, refreshes and draft checks while the
    /// boxes are rewritten.
    /// </summary>
    private void LoadDelayStage(int key)
    {
        _LoadingStageDelay = true; _Loading = true;
        try
        { _LoadedDelayStage = key; _LoadedStageCount = StageIndices.Count;
            _LoadedDelayStageIds = ReadDelayStageIds(key); _ResetToPen = false; _ExplicitDelayDraft = 0;
            // A draft under the key is used only if its stage ids match; otherwise the archive is
            // searched by stage identity, which may find nothing.
            if (!_StageDelayDrafts.TryGetValue(key, out var draft) || !SameDelayStageIds(
                draft.StageIds, _LoadedDelayStageIds))
                _ArchivedStageDelayDrafts.TryGetValue(DelayStageIdentity(_LoadedDelayStageIds), out draft);
            // A draft that reset to pen loads the inherited values as baseline, so its restored
            // inputs are compared against pen values.
            var values = Effective(draft is not null && draft.Reset &&
                SameDelayStageIds(draft.StageIds, _LoadedDelayStageIds));
            foreach (var field in DelayFields) SetBaseline(field, values);
            RaiseAllValues(); ResetInputPresentation();
            // A matching draft, including one found in the archive, is filed under the current key
            // before it is restored.
            if (draft is not null && SameDelayStageIds(draft.StageIds, _LoadedDelayStageIds))
            { _StageDelayDrafts[key] = draft; draft.Restore(this); } Error = null; }
        finally
        { _Loading = false; _LoadingStageDelay = false; }
        // Stage selection properties are raised after the loading flags are cleared.
        foreach (var property in new[] { nameof(StageIndex), nameof(StageIndices), nameof(IsOrderedStageEditor),
            nameof(CanSelectStage) }) RaisePropertyChanged(property); RefreshDraftState();
    }
    /// <summary>
    /// Parks the drafts in the per-model table under DelayDraftKey. Nothing is stored when stage
    /// edit is not in use and no draft exists for a real stage index.
    /// </summary>
    private void RememberStageDelays()
    {
        if (!_DelayBridgeInitialized || _Owner is null || _Source is null) return;
        SaveDelayStage();
        if (!UsesStageDelayEdit && !_StageDelayDrafts.Keys.Any(index => index >= 0)) return;
        StageDelayDrafts.GetOrCreateValue(_Owner)[DelayDraftKey] =
            new([.. _TargetSources.Values], new(_StageDelayDrafts), new(_ArchivedStageDelayDrafts));
    }
    /// <summary>
    /// Order-independent text for a set of stage ids: entries sorted by config Guid, written as
    /// configGuid:stageId and joined by slashes, or legacy when the set is empty.
    /// </summary>
    private string DelayStageIdentity(IReadOnlyDictionary<EngravingConfig, Guid> ids) =>
        ids.Count == 0 ? "legacy" : string.Join("/", ids.OrderBy(pair => pair.Key.Guid)
            .Select(pair => pair.Key.Guid + ":" + pair.Value));
    /// <summary>
    /// Stage id at the zero-based index for each target's config, Guid.Empty when that program is
    /// legacy or has fewer stages. A negative index gives an empty map, whose identity is legacy.
    /// </summary>
    private Dictionary<EngravingConfig, Guid> ReadDelayStageIds(int index)
    { var values = new Dictionary<EngravingConfig, Guid>();
        if (index < 0) return values;
        foreach (var target in _Targets)
        {
            var source = _TargetSources[target]; var program = DelayProgramFor(target);
            values[source] = !program.IsLegacy && index < program.Stages.Count
                ? program.Stages[index].StageId : Guid.Empty;
        }
        return values; }
    private static bool SameDelayStageIds(IReadOnlyDictionary<EngravingConfig, Guid> left,
        IReadOnlyDictionary<EngravingConfig, Guid> right) =>
        left.Count == right.Count && left.All(pair => right.TryGetValue(pair.Key, out var id) && id == pair.Value);
    /// <summary>
    /// A draft is current only while its recorded stage ids still match the stage at that index.
    /// </summary>
    private bool IsCurrentDelayDraft(int index, DelayDraft draft) =>
        SameDelayStageIds(draft.StageIds, ReadDelayStageIds(index));
    /// <summary>
    /// The companion's program, which may hold unsaved stage changes, takes priority over the
    /// config's stored program.
    /// </summary>
    private ObjectEngravingProgram DelayProgramFor(Shape target) =>
        _StageEditor?.DelayProgramFor(target) ?? _TargetSources[target].OrderedProgram;
    /// <summary>
    /// Values for the selected stage across all targets, flattened over scopes. With inherited set,
    /// the local path strips the stage's delay overrides before reading.
    /// </summary>
    private ObjectProcessParameters[] EffectiveStageDelays(bool inherited = false) =>
        [.. _Targets.SelectMany<Shape, ObjectProcessParameters>(target =>
        { var program = DelayProgramFor(target);
            if (_StageEditor is not null) return _StageEditor.DelayStageValues(target, program, inherited);
            if (program.IsLegacy) return ObjectProcessSelectionValues.Read(
                PropertyTopologyHandoff.AcknowledgementTarget(target), _Owner, LaserDeviceState.CurrentType,
                inherited);
            // StageIndex is one-based.
            var stage = program.Stages[StageIndex - 1];
            if (inherited) stage = new ObjectEngravingStage(stage.StageId, stage.Parameters with { Overrides =
                stage.Parameters.Overrides & ~ObjectProcessField.Delays }, stage.RepeatCount);
            return ObjectProcessSelectionValues.ReadStageScopes(PropertyTopologyHandoff.AcknowledgementTarget(target),
                _Owner, LaserDeviceState.CurrentType, stage).Select(scope => scope.Values);
        })];
    /// <summary>
    /// Edits on stages other than the loaded one, which the inputs do not show: dirty drafts inside
    /// the stage range whose ids still match. A pending pen reset that changes something also
    /// counts in stage mode.
    /// </summary>
    private bool HasStageDelayDraft => _DelayBridgeInitialized &&
        (IsOrderedStageEditor && _StageDelayDrafts.Any(pair => pair.Key != _LoadedDelayStage &&
            pair.Key >= 0 && pair.Key < StageIndices.Count && pair.Value.IsDirty &&
            IsCurrentDelayDraft(pair.Key, pair.Value))
        || DelayResetIsDirty && IsOrderedStageEditor);
    /// <summary>
    /// A pen reset is a change only if something overrides delays: in stage mode the selected stage
    /// of a staged program or the config of a legacy one, otherwise any target config.
    /// </summary>
    private bool DelayResetIsDirty => _ResetToPen
        ? IsOrderedStageEditor
            ? _Targets.Any(target => DelayProgramFor(target) is { IsLegacy: false } program
                ? (program.Stages[StageIndex - 1].Parameters.Overrides & ObjectProcessField.Delays) != 0
                : (_TargetSources[target].ObjectProcessOverrides & ObjectProcessField.Delays) != 0)
            : _TargetSources.Values.Any(config => (config.ObjectProcessOverrides &
                ObjectProcessField.Delays) != 0) : false;
    /// <summary>
    /// Rebases the page after a stage edit was applied. Baselines are reloaded, then per field:
    /// deferred fields keep their value and stay edited; a box that differs from the snapshot taken
    /// here keeps its value and becomes an explicit edit; an unedited field with raw text gets it
    /// back; the rest show the acknowledged value. Target and stage are rechecked after steps that
    /// raise notifications, and the work stops if either changed.
    /// </summary>
    private void AcceptStageDelays(PreparedStageDelays capture, int index,
        Func<bool> sameTarget)
    {
        var saved = _Inputs.ToDictionary(pair => pair.Key, pair => DelayNumber.Read(pair.Value));
        var key = DelayStageKey;
        var deferred = capture.Deferred.GetValueOrDefault(key);
        var wasLoading = _Loading; _Loading = true;
        try
        { var values = Effective(false); foreach (var field in DelayFields)
            SetBaseline(field, values); _ResetToPen = false;
            _ExplicitDelayDraft = deferred; foreach (var field in DelayFields)
        { if (!sameTarget() || StageIndex != index) return;
            var box = _Inputs[field];
          if ((deferred & field) != 0) _Values[field] = saved[field].Value;
          else if (DelayNumber.Read(box) != saved[field]) { _Values[field] = box.Value;
                _ExplicitDelayDraft |= field; }
          else if (capture.Drafts.TryGetValue(key, out var draft) && (draft.Dirty & field) == 0 &&
              saved[field].HasRaw) { _Values[field] = saved[field].Value; saved[field].Restore(box); }
          else { PresentAcknowledgedField(field, box);
              if (!sameTarget() || StageIndex != index) return; RaisePropertyChanged(field.ToString()); }
        }
          // Loaded stage data is updated only when the page still shows the stage that was
          // applied.
          if (sameTarget() && StageIndex == index)
          { _LoadedDelayStage = key; _LoadedStageCount = StageIndices.Count;
            _LoadedDelayStageIds = ReadDelayStageIds(key); Error = null; } }
        finally { _Loading = wasLoading; }
        // The surviving drafts are parked in the model table and dirty state is refreshed.
        if (sameTarget() && StageIndex == index) { RememberStageDelays(); RefreshDraftState(); }
    }
    /// <summary>
    /// Builds the edit for stage mode. The shown stage is synchronised and saved, drafts are
    /// captured, and process permission is required only if some current draft for the loaded or an
    /// in-range stage is dirty. Targets with a legacy program get a delay edit from the inputs;
    /// targets with a staged program, shown or stored, get a program edit.
    /// </summary>
    private bool TryPrepareStageDelayEdit(out PreparedPropertyPageEdit? edit)
    {
        edit = null; SynchronizeDelayStage();
        if (!HasCurrentTarget() || !CanEditGeometry) { Error = Tr.T("ObjEng_TargetGone"); return false; }
        SaveDelayStage();
        var captured = new PreparedStageDelays(this);
        bool needsProcess = captured.Drafts.Any(pair => (pair.Key == _LoadedDelayStage || pair.Key >= 0 &&
            pair.Key < StageIndices.Count) && IsCurrentDelayDraft(pair.Key, pair.Value) && pair.Value.IsDirty);
        if (needsProcess && !CanEditProcess) { Error = Tr.T("UserAccess_PermissionDeniedTitle"); return false; }
        var owner = _Owner!;
        var source = _Source!;
        var lifetime = _EditLifetime;
        var index = StageIndex;
        var mode = IsOrderedStageEditor;
        var indices = StageIndices.ToArray();
        var editor = _StageEditor;
        // Same confirms the session, config and target still hold; StillOwnsPrepared also requires
        // the same companion, stage, stage list, rights and drafts.
        bool Same() => lifetime == _EditLifetime && ReferenceEquals(source, _Source) && HasCurrentTarget();
        bool StillOwnsPrepared() => Same() && ReferenceEquals(editor, _StageEditor) && index == StageIndex &&
            mode == IsOrderedStageEditor && indices.SequenceEqual(StageIndices) && CanEditGeometry &&
            (!needsProcess || CanEditProcess) && captured.Same(this);
        var original = new List<PreparedObjectEditPart>();
        var programs = new List<(Shape Shape, ObjectEngravingProgram Program,
            PreparedObjectEditPart Part)>();
        try
        {
            foreach (var target in _Targets)
            {
                var config = _TargetSources[target];
                var program = DelayProgramFor(target);
                if (program.IsLegacy)
                {
                    if (!TryPrepare(target, out var values)) return false;
                    original.Add(config.PrepareObjectDelayEdit(owner, target, values));
                }
                // A staged program on either side gets a program part, so a target whose shown
                // program is legacy while the stored one is staged gets both parts.
                if (!program.IsLegacy || !config.OrderedProgram.IsLegacy) { var part =
                    config.PrepareObjectEngravingProgramEdit(owner, target, config.OrderedProgram);
                    original.Add(part); programs.Add((target, program, part)); }
            }
        }
        catch (Exception ex) { Error = OperatorErrorText.Format(ex); return false; }
        // Rights or state may have changed while parts were prepared; the edit is dropped then.
        if (!StillOwnsPrepared()) return false;
        original = [.. original];
        // Program parts are tracked by reference so ComposeParts can separate them from the delay
        // parts.
        var programParts = programs.Select(item => item.Part).ToHashSet();
        // The first callback toggles _Applying for this session only and resyncs the stage once
        // applying ends; the second runs after the model accepted the edit.
        var page = new PreparedPropertyPageEdit(this, owner, original, StillOwnsPrepared, () =>
            PreparedPropertyPageEdit.Enter(() => _Applying,
                value => { if (lifetime != _EditLifetime) return; _Applying = value;
                    if (!value) { SynchronizeDelayStage(); RefreshDraftState(); } }), () =>
            { if (!Same() || index != StageIndex || !captured.Same(this)) return;
                // Outside stage mode active is 0, so no stage counts as applied.
                int active = IsOrderedStageEditor ? StageIndices.Count : 0;
            foreach (var pair in captured.Drafts.Where(pair => pair.Key >= 0 && pair.Key < active &&
                IsCurrentDelayDraft(pair.Key, pair.Value)))
            { var archived = DelayStageIdentity(pair.Value.StageIds);
                var deferred = captured.Deferred.GetValueOrDefault(pair.Key);
                foreach (var number in pair.Value.Numbers)
                    if ((pair.Value.Dirty & number.Key) == 0 && number.Value.HasRaw) deferred |= number.Key;
                if (deferred != 0) _ArchivedStageDelayDrafts[archived] = pair.Value.Keep(deferred);
                else _ArchivedStageDelayDrafts.Remove(archived); }
            // Drafts for stages beyond the active range were not applied and are kept whole;
            // deferred stages keep only their deferred fields.
            var drafts = captured.Drafts.Where(pair => pair.Key >= active && pair.Key >= 0)
                .ToDictionary(pair => pair.Key, pair => pair.Value);
            foreach (var pair in captured.Deferred) drafts[pair.Key] =
                captured.Drafts[pair.Key].Keep(pair.Value);
            // The local draft map is rebuilt from these before the inputs are rebased.
            _StageDelayDrafts.Clear(); foreach (var pair in drafts) _StageDelayDrafts.Add(pair.Key, pair.Value);
            AcceptStageDelays(captured, index, Same); })
        {
            // Tags the page with its captured drafts so it can be recognised among the pages
            // composed with it.
            CompositionTag = captured,
            ComposeParts = pages =>
            {
                // When the companion stage page is composed as well, recognised by a page tagged
                // with the editor, only the non-program parts are returned.
                if (editor is not null && pages.Any(page => page.CompositionTag == editor))
                    return [.. original.Where(part => !programParts.Contains(part))];
                // Otherwise the companion, if any, is asked to keep its delay seed, and each
                // program part is rebuilt from the drafted program with stage times composed from
                // the other pages.
                editor?.RequirePreservableDelaySeed();
                var originals = original.Where(part => !programParts.Contains(part)).ToArray();
                return [.. originals.Concat(programs.Select(item =>
                    _TargetSources[item.Shape].PrepareObjectEngravingProgramEdit(owner, item.Shape,
                        QrModulePropertyPanel.ComposeStageTimes(pages, item.Shape,
                            captured.Apply(item.Shape, item.Program)))))];
            }
        };
        edit = page; Error = null; return true;
    }

    /// <summary>
    /// Captures what a replacement page needs: stage drafts as presentation, each input as a number
    /// marked edited when it has a draft or raw text, and the reset flag. Only one target is
    /// accepted.
    /// </summary>
    PropertyTopologyDraft IPropertyTopologyDraftPage.CaptureTopologyDraft()
    {
        if (_Targets.Length != 1) throw new InvalidOperationException("Topology handoff requires one process target.");
        SaveDelayStage();
        var draft = new PropertyTopologyDraft(typeof(ObjectDelayParametersPropertyPanel), _Shape!, _Source!)
        { Presentation = new SavedStageDelays([.. _TargetSources.Values], new(_StageDelayDrafts),
            new(_ArchivedStageDelayDrafts)) };
          foreach (var (field, input) in _Inputs) { var number = TopologyNumber.Read(input);
              draft.Add(field.ToString(), number, FieldHasDraft(field, input) || number.HasRawText(input)); }
          draft.Add("ResetToPen", _ResetToPen, _ResetToPen); return draft;
    }

    /// <summary>
    /// Restores a captured draft onto a page for the same config. Stage drafts come back and the
    /// shown stage is loaded first; then field values and the reset flag are set, values are
    /// raised, and the texts are restored last.
    /// </summary>
    void IPropertyTopologyDraftPage.RestoreTopologyDraft(PropertyTopologyDraft draft)
    {
        if (!ReferenceEquals(draft.Config, _Source) || !HasCurrentTarget()) throw new InvalidOperationException(
            "The replacement process page has a different target.");
        if (draft.Presentation is SavedStageDelays saved) { _StageDelayDrafts.Clear(); foreach (var pair in saved.Drafts)
            _StageDelayDrafts.Add(pair.Key, pair.Value); _ArchivedStageDelayDrafts.Clear(); foreach (var
            pair in saved.Archived) _ArchivedStageDelayDrafts.Add(pair.Key, pair.Value);
            LoadDelayStage(DelayStageKey); }
        _Loading = true; try { foreach (var field in _Inputs.Keys)
        if (draft.Fields.TryGetValue(field.ToString(), out var value)) _Values[field] =
            ((TopologyNumber)value.Token).Value;
        if (draft.Fields.TryGetValue("ResetToPen", out var reset)) _ResetToPen = (bool)reset.Token;
        RaiseAllValues(); foreach (var (field, input) in _Inputs) if (draft.Fields.TryGetValue(field.ToString(),
            out var entry)) ((TopologyNumber)entry.Token).RestoreText(input); } finally { _Loading = false; }
        RefreshDraftState();
    }

    /// <summary>
    /// Takes effect on the next Initialize, and Cleanup clears it; null means no additional
    /// targets.
    /// </summary>
    public void SetAdditionalTargets(IReadOnlyList<Shape>? targets) => _AdditionalTargets = targets?.ToArray() ?? [];

    /// <summary>
    /// Each field property reads and writes _Values; the setter raises a change and refreshes draft
    /// state only when the value differs.
    /// </summary>
    public double StartDelay { get => Read(ObjectProcessField.StartDelay); set => Set(ObjectProcessField.StartDelay, value, nameof(StartDelay)); }
    public double EndDelay { get => Read(ObjectProcessField.EndDelay); set => Set(ObjectProcessField.EndDelay, value, nameof(EndDelay)); }
    public double HatchDelay { get => Read(ObjectProcessField.HatchDelay); set => Set(ObjectProcessField.HatchDelay, value, nameof(HatchDelay)); }
    public double JumpSpeed { get => Read(ObjectProcessField.JumpSpeed); set => Set(ObjectProcessField.JumpSpeed, value, nameof(JumpSpeed)); }
    public double JumpDelay { get => Read(ObjectProcessField.JumpDelay); set => Set(ObjectProcessField.JumpDelay, value, nameof(JumpDelay)); }
    public double PolyDelay { get => Read(ObjectProcessField.PolyDelay); set => Set(ObjectProcessField.PolyDelay, value, nameof(PolyDelay)); }
    /// <summary>
    /// True when any target's effective values hold a negative start or end delay, or a jump delay
    /// below 0 or above 65535.
    /// </summary>
    public bool HasUnsupportedSource => Effective().Any(v => v.StartDelayUs < 0 || v.EndDelayUs < 0 ||
        v.JumpDelayUs < 0 || v.JumpDelayUs > ushort.MaxValue);
    /// <summary>
    /// Setting it also notifies HasError.
    /// </summary>
    public string? Error { get => _Error; private set { _Error = value; RaisePropertyChanged(nameof(Error)); RaisePropertyChanged(nameof(HasError)); } }
    public bool HasError => !string.IsNullOrEmpty(Error);
    /// <summary>
    /// The companion decides; without one, stage mode applies when any target config has a
    /// non-legacy program.
    /// </summary>
    public bool IsOrderedStageEditor => _StageEditor?.DelayUsesStages ?? _TargetSources.Values
        .Any(config => !config.OrderedProgram.IsLegacy);
    /// <summary>
    /// One-based selectable stages. Without the companion this runs from 1 to the smallest active
    /// stage count among the configs, counting legacy as 1 and never empty: configs with 3 and 2
    /// stages give 1 and 2.
    /// </summary>
    public IReadOnlyList<int> StageIndices => _StageEditor?.StageIndices
        ?? Enumerable.Range(1, Math.Max(1, _TargetSources.Count == 0 ? 1 :
            _TargetSources.Values.Min(config => config.OrderedProgram.IsLegacy ? 1 :
                config.OrderedProgram.ActiveStageCount))).ToArray();
    /// <summary>
    /// One-based; reads and writes go to the companion when there is one.
    /// </summary>
    public int StageIndex
    {
        get => _StageEditor?.StageIndex ?? _LocalDelayStage;
        set
        {
            if (_StageEditor is not null)
            {
                _StageEditor.StageIndex = value;
                return;
            }
            // The local choice ignores writes while applying, without geometry rights, outside
            // StageIndices or equal to the current stage.
            if (_Applying || !CanEditGeometry || !StageIndices.Contains(value) || value == _LocalDelayStage)
                return;
            _LocalDelayStage = value;
            SynchronizeDelayStage();
        }
    }
    public bool CanSelectStage => !_Applying && CanEditGeometry &&
        (_StageEditor?.CanSelectStage ?? true);
    /// <summary>
    /// Whether edits go through the stage path; the companion decides, otherwise stage mode does.
    /// </summary>
    private bool UsesStageDelayEdit => _StageEditor?.DelayUsesOrderedEdit ?? IsOrderedStageEditor;
    /// <summary>
    /// Zero-based draft key, or -1 outside stage mode: StageIndex 2 gives 1.
    /// </summary>
    private int DelayStageKey => IsOrderedStageEditor ? StageIndex - 1
        : -1;
    /// <summary>
    /// Sorted config Guids joined by slashes, so the same selection in any order finds the same
    /// saved drafts.
    /// </summary>
    private string DelayDraftKey => string.Join("/", _TargetSources.Values
        .Select(config => config.Guid.ToString()).OrderBy(id => id));
    /// <summary>
    /// Requires a source, no target body on a locked layer and the EditGeometry permission; a
    /// target without a body passes.
    /// </summary>
    public bool CanEditGeometry => _Source is not null && _Targets.All(shape =>
        { var body = shape.Body; return body is null || body.Layer?.IsLocked is not true; })
        && UserAccessRuntime.HasPermission(UserPermission.EditGeometry);
    public bool CanEditProcess => CanEditGeometry && UserAccessRuntime.HasPermission(UserPermission.EditProcess);
    public bool CanApply => !_Applying && CanEditProcess && IsDirty;
    /// <summary>
    /// Edited when a pending reset changes something, another stage holds a dirty draft, or any
    /// input differs from its baseline.
    /// </summary>
    public bool IsDirty => _Source is not null && (DelayResetIsDirty ||
        HasStageDelayDraft || _Inputs.Any(pair => FieldHasDraft(pair.Key, pair.Value)));
    private double Read(ObjectProcessField field) => _Values.TryGetValue(field, out var value) ? value : 0;
    /// <summary>
    /// Equal values are ignored so no change is raised.
    /// </summary>
    private void Set(ObjectProcessField field, double value, string name)
    {
        if (_Values.TryGetValue(field, out var current) && current.Equals(value)) return;
        _Values[field] = value;
        RaisePropertyChanged(name); RefreshDraftState();
    }

    /// <summary>
    /// Starts a session for the given object. Values load before InitializeComponent, with no
    /// inputs and no stage bridge yet, so plain values are ready for bindings. Inputs are then
    /// registered and formatted, and InitializeStageDelays reloads the shown stage.
    /// </summary>
    public override void Initialize(BaseObject instance)
    {
        _EditLifetime++;
        _Shape = instance as Shape; _Body = _Shape?.Body; _Owner = _Body?.Model;
        _Source = (_Shape as IEngravable)?.Engraving; _Context = InteractiveContext.Current;
        // Targets are the shape plus additional targets that carry engraving, without duplicates;
        // if the instance is not a Shape, the null first entry is dropped by the filter.
        _Targets = new[] { _Shape! }.Concat(_AdditionalTargets)
            .Where(shape => shape is IEngravable { Engraving: not null }).Distinct().ToArray();
        foreach (var target in _Targets) _TargetSources.Add(target, ((IEngravable)target).Engraving!);
        LoadAllValues(); InitializeComponent();
        _Inputs.Add(ObjectProcessField.PolyDelay, PolyDelayInput);
        _Inputs.Add(ObjectProcessField.StartDelay, StartDelayInput);
        _Inputs.Add(ObjectProcessField.EndDelay, EndDelayInput);
        _Inputs.Add(ObjectProcessField.HatchDelay, HatchDelayInput);
        _Inputs.Add(ObjectProcessField.JumpSpeed, JumpSpeedInput);
        _Inputs.Add(ObjectProcessField.JumpDelay, JumpDelayInput);
        _Loading = true;
        try { ResetInputPresentation(); } finally { _Loading = false; }
        // TextChanged bubbles from every text box in the panel, so any typing refreshes draft
        // state.
        AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler(InputTextChanged));
        InitializeStageDelays(); RefreshObservers();
        if (_Owner?.Pens is not null) _Owner.Pens.PropertyChanged += PensChanged;
        Layer.InteractivityChanged += LayerChanged;
        UserAccessRuntime.Changed += AccessChanged; LaserDeviceState.Changed += LaserChanged; RefreshDraftState();
    }

    /// <summary>
    /// Drafts are remembered first, while inputs and sources still exist; the lifetime bump then
    /// makes pending callbacks of prepared edits stop.
    /// </summary>
    public override void Cleanup()
    {
        CleanupStageDelays();
        _EditLifetime++;
        foreach (var target in _Observed) target.PropertyChanged -= SourceChanged;
        _Observed.Clear(); _TargetSources.Clear(); _Targets = []; _AdditionalTargets = [];
        if (_Owner?.Pens is not null) _Owner.Pens.PropertyChanged -= PensChanged;
        Layer.InteractivityChanged -= LayerChanged;
        UserAccessRuntime.Changed -= AccessChanged; LaserDeviceState.Changed -= LaserChanged;
        RemoveHandler(TextBox.TextChangedEvent, new TextChangedEventHandler(InputTextChanged));
        _Inputs.Clear(); _Shape = null; _Body = null; _Owner = null; _Source = null; _Context = null;
    }

    /// <summary>
    /// Binding updates are not handled here; draft state follows text changes and the property
    /// setters.
    /// </summary>
    protected override void OnSourceUpdated(object? sender, DataTransferEventArgs e) { }
    private void InputTextChanged(object sender, TextChangedEventArgs e) => RefreshDraftState();
    private void AccessChanged(object? sender, EventArgs e) => OnUiThread(RefreshDraftState);
    private void LaserChanged() => OnUiThread(RefreshUneditedValues);
    private void LayerChanged(Layer layer) => OnUiThread(RefreshDraftState);
    /// <summary>
    /// Runs the action now on the UI thread or queues it; it is skipped after cleanup, including
    /// cleanup that happened while it was queued.
    /// </summary>
    private void OnUiThread(Action action)
    {
        if (_Source is null) return;
        if (Dispatcher.CheckAccess()) action();
        else Dispatcher.BeginInvoke(() => { if (_Source is not null) action(); });
    }
    /// <summary>
    /// Only process changes from observed objects refresh unedited values, and not while an edit is
    /// applying.
    /// </summary>
    private void SourceChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!_Applying && _Observed.Contains(sender as INotifyPropertyChanged) &&
            ObjectProcessPanelRefresh.IsProcessChange(sender, e))
            OnUiThread(RefreshUneditedValues);
    }

    /// <summary>
    /// Collects the bodies, related shapes with their configs, and the pens, then subscribes or
    /// unsubscribes only the difference.
    /// </summary>
    private void RefreshObservers()
    {
        var current = new HashSet<INotifyPropertyChanged>();
        foreach (var target in _Targets)
        {
            if (target.Body is not null) current.Add(target.Body);
            foreach (var related in ObjectProcessSelectionValues.Shapes(target))
            { current.Add(related); if (related is IEngravable { Engraving: not null } e) current.Add(e.Engraving); }
        }
        if (_Owner?.Pens?.Pens is not null) foreach (var pen in _Owner.Pens.Pens) if (pen is not null) current.Add(pen);
        foreach (var target in _Observed.Except(current).ToArray()) { target.PropertyChanged -= SourceChanged; _Observed.Remove(target); }
        foreach (var target in current.Except(_Observed).ToArray()) { target.PropertyChanged += SourceChanged; _Observed.Add(target); }
    }

    private void PensChanged(object? sender, PropertyChangedEventArgs e)
    { OnUiThread(() => { RefreshObservers(); RefreshUneditedValues(); }); }
    /// <summary>
    /// Staged values once the bridge exists and stage edit applies; otherwise the selection values
    /// of every target. The inherited flag is passed through and is set when previewing a pen
    /// reset.
    /// </summary>
    private ObjectProcessParameters[] Effective(bool inherited = false)
    {
        return _DelayBridgeInitialized && UsesStageDelayEdit
            ? EffectiveStageDelays(inherited)
            : _Targets.SelectMany(target => ObjectProcessSelectionValues.Read(
                PropertyTopologyHandoff.AcknowledgementTarget(target), _Owner,
                LaserDeviceState.CurrentType, inherited)).ToArray();
    }

    /// <summary>
    /// Up to two distinct values decide the field: the first becomes value and baseline, or 0 when
    /// there are none, and a second marks it mixed. Example: 1.0, 1.0, 2.5 gives baseline 1.0,
    /// mixed.
    /// </summary>
    private void SetBaseline(ObjectProcessField field, ObjectProcessParameters[] values)
    {
        var distinct = values.Select(value => ValueOf(value, field)).Distinct().Take(2).ToArray();
        _Values[field] = _Baseline[field] = distinct.FirstOrDefault();
        if (distinct.Length > 1) _Mixed.Add(field); else _Mixed.Remove(field);
    }

    /// <summary>
    /// Stored delays are divided by 1000 for display, so 1500 shows as 1.5; JumpSpeed passes
    /// through unchanged.
    /// </summary>
    private static double ValueOf(ObjectProcessParameters values, ObjectProcessField field) => field switch
    {
        ObjectProcessField.PolyDelay => values.PolyDelayUs / 1000.0,
        ObjectProcessField.StartDelay => values.StartDelayUs / 1000.0,
        ObjectProcessField.EndDelay => values.EndDelayUs / 1000.0,
        ObjectProcessField.HatchDelay => values.HatchDelayUs / 1000.0,
        ObjectProcessField.JumpSpeed => values.JumpSpeed,
        ObjectProcessField.JumpDelay => values.JumpDelayUs / 1000.0,
        _ => throw new ArgumentOutOfRangeException(nameof(field))
    };

    /// <summary>
    /// Loads every field from the model without any pen reset and shows the values.
    /// </summary>
    private void LoadAllValues()
    {
        if (_Source is null) return;
        _Loading = true;
        try
        {
            _ResetToPen = false;
            var values = Effective();
            foreach (var field in DelayFields) SetBaseline(field, values);
            RaiseAllValues(); ResetInputPresentation(); Error = null;
        }
        finally { _Loading = false; }
        RefreshDraftState();
    }

    /// <summary>
    /// Follows model changes without losing edits: only fields without a draft get new baselines,
    /// and in stage mode those that held raw text keep it. Skipped while loading, while applying,
    /// or while a topology handoff defers this body.
    /// </summary>
    private void RefreshUneditedValues()
    {
        if (_Source is null || _Loading || _Applying || PropertyTopologyHandoff.IsDeferring(_Body)) return;
        if (_DelayBridgeInitialized) SynchronizeDelayStage();
        _Loading = true;
        try
        {
            var values = Effective(_ResetToPen);
            var clean = _Inputs.Where(pair => !FieldHasDraft(pair.Key, pair.Value)).Select(pair => pair.Key).ToArray();
            // Raw texts are captured before the refresh so they can be put back afterwards.
            var saved = IsOrderedStageEditor ? _Inputs.Where(pair =>
                clean.Contains(pair.Key)).Select(pair => (pair.Key, DelayNumber.Read(pair.Value)))
                .Where(pair => pair.Item2.HasRaw).ToDictionary(pair => pair.Key, pair => pair.Item2)
                : [];
            foreach (var field in clean) SetBaseline(field, values);
            RaiseAllValues();
            foreach (var field in clean) if (saved.TryGetValue(field, out var number))
            { _Values[field] = number.Value; number.Restore(_Inputs[field]); }
            else PresentField(field, _Inputs[field]);
            // Related shapes or configs may have changed, so subscriptions are recomputed.
            RefreshObservers();
        }
        finally { _Loading = false; }
        RefreshDraftState();
    }

    private void RaiseAllValues()
    {
        foreach (var field in DelayFields) RaisePropertyChanged(field.ToString());
        RaisePropertyChanged(nameof(HasUnsupportedSource));
    }

    private void ResetInputPresentation()
    {
        foreach (var pair in _Inputs) PresentField(pair.Key, pair.Value);
    }

    /// <summary>
    /// Writes the field's value into the box. A mixed field is left in mixed display; otherwise the
    /// text is set to the plain formatting of the value and the error flag is cleared.
    /// </summary>
    private void PresentField(ObjectProcessField field, ValueEditBox input)
    {
        input.IsMixed = false;
        input.SetCurrentValue(ValueEditBox.ValueProperty, Read(field));
        if (_Mixed.Contains(field)) { input.IsMixed = true; return; }
        input.Text = input.Value.ToString("F" + (input.Precision >= 0
            ? input.Precision.ToString(CultureInfo.InvariantCulture) : ""), CultureInfo.InvariantCulture);
        input.EvaluationError = false;
    }

    /// <summary>
    /// Decides whether a field is edited. With baseline 1.5 at precision 3, text 1.500 or 1.5 is
    /// unedited, while 2 or unparsable text is edited, so an apply can report it.
    /// </summary>
    private bool FieldHasDraft(ObjectProcessField field, ValueEditBox input)
    {
        if ((_ExplicitDelayDraft & field) != 0) return true;
        if (!_Baseline.TryGetValue(field, out var baseline)) return false;
        // A mixed field has no single baseline, so any non-blank text counts as an edit.
        if (_Mixed.Contains(field)) return !string.IsNullOrWhiteSpace(input.Text);
        var formatted = input.Value.ToString("F" + (input.Precision >= 0 ? input.Precision.ToString(
            CultureInfo.InvariantCulture) : ""), CultureInfo.InvariantCulture);
        if (input.Value.Equals(baseline) && string.Equals(input.Text, formatted, StringComparison.Ordinal))
            return false;
        return !input.TryGetPendingValue(out var pending) || !pending.Equals(baseline);
    }

    private void RefreshDraftState()
    {
        if (_Loading) return;
        RaisePropertyChanged(nameof(IsDirty));
        RaisePropertyChanged(nameof(CanApply));
        RaisePropertyChanged(nameof(CanEditGeometry));
        RaisePropertyChanged(nameof(CanEditProcess));
        RaisePropertyChanged(nameof(HasUnsupportedSource));
    }

    /// <summary>
    /// Confirms the panel still points at live objects: same context, document and workspace
    /// controller, the body still in the model, and the shape, each target and each config still
    /// found by Guid as the same instances.
    /// </summary>
    private bool HasCurrentTarget() => _Source is not null && ReferenceEquals(_Context, InteractiveContext.Current)
        && ReferenceEquals(_Context.Document, _Owner) && ReferenceEquals(_Context.WorkspaceController,
            WorkspaceController) && ReferenceEquals(_Body!.Model, _Owner) && _Owner.Contains(_Body)
        && ReferenceEquals(PropertyTopologyHandoff.AcknowledgementTarget(_Shape!).Body, _Body)
        && ReferenceEquals(((IEngravable?)_Shape)?.Engraving, _Source)
        && ReferenceEquals(_Owner.FindInstance(_Shape!.Guid), PropertyTopologyHandoff.AcknowledgementTarget(_Shape))
        && ReferenceEquals(_Owner.FindInstance(_Source.Guid), _Source)
        && _TargetSources.All(pair => ReferenceEquals(PropertyTopologyHandoff
            .AcknowledgementTarget(pair.Key).Body?.Model, _Owner)
            && _Owner.Contains(PropertyTopologyHandoff.AcknowledgementTarget(pair.Key).Body!)
            && ReferenceEquals(_Owner.FindInstance(pair.Key.Guid),
                PropertyTopologyHandoff.AcknowledgementTarget(pair.Key))
            && ReferenceEquals(((IEngravable)pair.Key).Engraving, pair.Value)
            && ReferenceEquals(_Owner.FindInstance(pair.Value.Guid), pair.Value));

    internal bool TryPrepare(out ObjectEngravingValues values) => TryPrepare(_Shape!, out values);

    /// <summary>
    /// Reads the target config's values and applies the page: a pen reset drops delay overrides,
    /// and each edited field is parsed, checked and written with its override bit. Fails with an
    /// error text when the target is gone, geometry is locked or not permitted, process rights are
    /// missing for a change, or a value is invalid.
    /// </summary>
    private bool TryPrepare(Shape target, out ObjectEngravingValues values)
    {
        values = default;
        if (!HasCurrentTarget()) { Error = Tr.T("ObjEng_TargetGone"); return false; }
        if (!CanEditGeometry)
        {
            // A locked layer on the main body gives the lock message; otherwise the failure is a
            // missing permission.
            Error = Tr.T(_Body?.Layer?.IsLocked == true ? "Cmd_Layer_Lock_Description"
                : "UserAccess_PermissionDeniedTitle");
            return false;
        }
        values = ObjectEngravingValues.Read(_TargetSources[target]);
        if (_ResetToPen)
        {
            if (!CanEditProcess) { Error = Tr.T("UserAccess_PermissionDeniedTitle"); return false; }
            values = values with { Overrides = values.Overrides & ~ObjectProcessField.Delays };
        }
        foreach (var pair in _Inputs)
        {
            if (!FieldHasDraft(pair.Key, pair.Value)) continue;
            if (!CanEditProcess) { Error = Tr.T("UserAccess_PermissionDeniedTitle"); return false; }
            if (!pair.Value.TryGetPendingValue(out var parsed) ||
                !EngravingConfig.IsSupportedObjectDelayValue(pair.Key, parsed))
            { Error = Tr.T("ObjDelay_Invalid"); return false; }
            values = SetValue(values, pair.Key, parsed)
                with { Overrides = values.Overrides | pair.Key };
        }
        Error = null; return true;
    }

    /// <summary>
    /// Any other field leaves the values unchanged.
    /// </summary>
    private static ObjectEngravingValues SetValue(ObjectEngravingValues values, ObjectProcessField field,
        double value) => field switch
        {
            ObjectProcessField.PolyDelay => values with { PolyDelay = value },
            ObjectProcessField.StartDelay => values with { StartDelay = value },
            ObjectProcessField.EndDelay => values with { EndDelay = value },
            ObjectProcessField.HatchDelay => values with { HatchDelay = value },
            ObjectProcessField.JumpSpeed => values with { JumpSpeed = value },
            ObjectProcessField.JumpDelay => values with { JumpDelay = value },
            _ => values
        };

    /// <summary>
    /// Prepares and applies this page's edit alone; preparation failures have already set Error,
    /// and exceptions from applying set it here.
    /// </summary>
    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (!TryPrepareObjectEdit(out var edit)) return;
        try { PreparedPropertyPageEdit.Apply([edit]); }
        catch (Exception ex) { Error = OperatorErrorText.Format(ex); }
    }

    /// <summary>
    /// Builds the edit for plain delay overrides, or hands off to the stage path. Input values,
    /// texts and the reset flag are captured, and the edit stays valid only while none of them
    /// change.
    /// </summary>
    internal override bool TryPrepareObjectEdit(out PreparedPropertyPageEdit? edit)
    {
        edit = null;
        if (_Applying) return false;
        if (UsesStageDelayEdit) return TryPrepareStageDelayEdit(out edit);
        var inputBefore = _Inputs.ToDictionary(pair => pair.Key, pair => (pair.Value.Value, pair.Value.Text));
        bool resetBefore = _ResetToPen;
        var source = _Source!;
        var owner = _Owner!;
        var targets = _Targets.ToArray();
        var lifetime = _EditLifetime;
        // Process permission is required only for a reset or an edited field.
        bool needsProcess = resetBefore || _Inputs.Any(pair => FieldHasDraft(pair.Key, pair.Value));
        bool Same() => lifetime == _EditLifetime && ReferenceEquals(source, _Source) && HasCurrentTarget();
        bool StillOwnsPrepared() => Same() && CanEditGeometry && (!needsProcess ||
            CanEditProcess) && _ResetToPen == resetBefore && inputBefore.All(pair =>
                _Inputs.TryGetValue(pair.Key, out var box) && box.Value.Equals(pair.Value.Item1) &&
                box.Text == pair.Value.Item2);
        var original = new List<PreparedObjectEditPart>();
        try
        {
            foreach (var target in targets)
            {
                if (!TryPrepare(target, out var values)) return false;
                original.Add(_TargetSources[target].PrepareObjectDelayEdit(owner, target, values));
            }
        }
        catch (Exception ex) { Error = OperatorErrorText.Format(ex); return false; }
        if (!StillOwnsPrepared()) return false;
        // The first callback toggles _Applying for this session only; the second rebases the page
        // after the model accepted the edit.
        edit = new PreparedPropertyPageEdit(this, owner, original, StillOwnsPrepared, () => PreparedPropertyPageEdit.Enter(() => _Applying,
            value => { if (lifetime != _EditLifetime) return; _Applying = value; if (!value) RefreshDraftState(); }),
            () =>
            {
                if (!Same()) return;
                var current = _Inputs.ToDictionary(pair => pair.Key, pair => (pair.Value.Value, pair.Value.Text));
                // Fields whose value and text did not change since preparing were applied and lose
                // their explicit flag; the others were typed during the apply and stay as edits.
                var clean = current.Where(pair => pair.Value == inputBefore[pair.Key])
                    .Select(pair => pair.Key).ToHashSet();
                foreach (var field in clean) _ExplicitDelayDraft &= ~field;
                _Loading = true;
                try
                {
                    var values = Effective();
                    foreach (var field in DelayFields) { SetBaseline(field, values);
                        // Changed fields keep their typed value over the new baseline.
                        if (!clean.Contains(field)) _Values[field] = current[field].Value; }
                    _ResetToPen = false;
                    foreach (var field in DelayFields)
                    {
                        if (!Same()) return;
                        var input = _Inputs[field];
                        // A clean field is shown as acknowledged only if its box still matches;
                        // otherwise the box value is taken.
                        if (clean.Contains(field) && input.Value.Equals(current[field].Value) &&
                            input.Text == current[field].Text)
                        { PresentAcknowledgedField(field, input); if (!Same()) return;
                            RaisePropertyChanged(field.ToString()); }
                        else _Values[field] = input.Value;
                    }
                    if (!Same()) return;
                    RaisePropertyChanged(nameof(HasUnsupportedSource)); Error = null;
                }
                finally { _Loading = false; }
                if (Same()) RefreshDraftState();
            });
        return true;
    }

    /// <summary>
    /// Shows the acknowledged value without discarding typed text. A mixed field keeps any text and
    /// gets a value only when empty; a plain field gets the value when it differs, or, when equal,
    /// its text reset to the plain formatting.
    /// </summary>
    private void PresentAcknowledgedField(ObjectProcessField field, ValueEditBox input)
    {
        double acknowledged = Read(field);
        bool sameValue = input.Value.Equals(acknowledged);
        if (_Mixed.Contains(field))
        {
            input.IsMixed = true;
            if (!string.IsNullOrEmpty(input.Text)) return;
            input.SetCurrentValue(ValueEditBox.ValueProperty, acknowledged);
            return;
        }
        input.IsMixed = false;
        if (!sameValue) input.SetCurrentValue(ValueEditBox.ValueProperty, acknowledged);
        else input.Text = acknowledged.ToString("F" + (input.Precision >= 0
            ? input.Precision.ToString(CultureInfo.InvariantCulture) : ""), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Switches to pen values: explicit drafts are cleared, and baselines and inputs load the
    /// inherited values, so the reset alone makes the page dirty when overrides exist. Needs
    /// process rights and is ignored while applying.
    /// </summary>
    private void UsePen_Click(object sender, RoutedEventArgs e)
    {
        if (_Applying) return;
        if (!HasCurrentTarget() || !CanEditProcess) return;
        _ExplicitDelayDraft = 0; _Loading = true;
        try { _ResetToPen = true;
            var values = Effective(true);
            foreach (var field in _Inputs.Keys) SetBaseline(field, values);
            RaiseAllValues(); ResetInputPresentation(); Error = null; }
        finally { _Loading = false; }
        RefreshDraftState();
    }
}
