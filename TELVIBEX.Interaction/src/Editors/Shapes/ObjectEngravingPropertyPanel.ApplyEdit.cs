/*
 * Validates the page's drafted engraving values and turns them into a prepared edit for the
 * selected shapes, then resets or snapshots that draft state. TryPrepareObjectEdit captures the
 * page state and the edit lifetime. For each target, TryPrepare checks access and validates every
 * drafted input box, then merges it into the values read from that target's source config, and
 * PrepareObjectEngravingEdit turns the result into one edit part. The returned
 * PreparedPropertyPageEdit carries a confirmation that re-checks the captured state and a callback
 * that restores it. Apply_Click applies that edit at once on the general page, UsePen_Click drops
 * the process overrides, and EditorRefreshDraft copies page state into a standalone record.
 */
using TELVIBEX.Core;
using TELVIBEX.Core.Laser;
using TELVIBEX.Core.Shapes;
using TELVIBEX.Core.Topology;
using TELVIBEX.Interaction.Panels;
using TELVIBEX.Laser;
using TELVIBEX.Laser.Protocol;
using System.Runtime.CompilerServices;
using TELVIBEX.Presentation;
using System.Text.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Path = System.IO.Path;

namespace TELVIBEX.Interaction.Editors.Shapes;

/// <summary>Property page for the effective on-object engraving 加工参数 of the selected shapes.</summary>
public partial class ObjectEngravingPropertyPanel : PropertyPanel, IPropertyTopologyDraftPage
{
    readonly Dictionary<int, StageDraft> _StageDrafts = [];
    readonly Dictionary<EngravingConfig, ObjectEngravingProgram> _StageSeeds = [];
    readonly Dictionary<EngravingConfig, ObjectEngravingProgram> _ObservedPrograms = [];
    /// <summary>
    /// Static tables keyed by Model are shared by every page instance, and each entry lives only as
    /// long as its model stays reachable.
    /// </summary>
    static readonly ConditionalWeakTable<Model, Dictionary<string, Saved25DDraft>> HeightDrafts = new();
    /// <summary>
    /// The pages are held through weak references, so listing a page here does not keep it alive.
    /// </summary>
    static readonly ConditionalWeakTable<Model, List<WeakReference<ObjectEngravingPropertyPanel>>> HeightPages = new();
    static readonly ConditionalWeakTable<Model, Dictionary<string, Action>> PendingHeightSaves = new();
    int _StageIndex = 1;
    /// <summary>
    /// Stage editing covers the same fields as GeneralFields except Passes.
    /// </summary>
    static readonly TELVIBEX.Core.Shapes.ObjectProcessField[] StageFields = [TELVIBEX.Core.Shapes.ObjectProcessField.Speed, TELVIBEX.Core.Shapes.ObjectProcessField.Power, TELVIBEX.Core.Shapes.ObjectProcessField.Frequency, TELVIBEX.Core.Shapes.ObjectProcessField.PulseWidth, TELVIBEX.Core.Shapes.ObjectProcessField.CarvingsPasses, TELVIBEX.Core.Shapes.ObjectProcessField.PointTime];
    static readonly ConditionalWeakTable<Model, Dictionary<string, SavedProgramDraft>> ProgramDrafts = new();
    /// <summary>
    /// Built once for the type: 3000 options for counts 1 through 3000, labelled with
    /// invariant-culture digits.
    /// </summary>
    static readonly StageCountOption[] PositiveStageCounts = Enumerable.Range(1, 3000).Select(count => new StageCountOption(count, count.ToString(CultureInfo.InvariantCulture))).ToArray();
    static readonly ConcurrentDictionary<string, StageCountOption[]> LocalizedStageCounts = new(StringComparer.Ordinal);
    static readonly TELVIBEX.Core.Shapes.ObjectProcessField[] GeneralFields = [TELVIBEX.Core.Shapes.ObjectProcessField.Speed, TELVIBEX.Core.Shapes.ObjectProcessField.Power, TELVIBEX.Core.Shapes.ObjectProcessField.Frequency, TELVIBEX.Core.Shapes.ObjectProcessField.PulseWidth, TELVIBEX.Core.Shapes.ObjectProcessField.Passes, TELVIBEX.Core.Shapes.ObjectProcessField.CarvingsPasses, TELVIBEX.Core.Shapes.ObjectProcessField.PointTime];
    readonly Dictionary<TELVIBEX.Core.Shapes.ObjectProcessField, double> _Values = [];
    readonly Dictionary<TELVIBEX.Core.Shapes.ObjectProcessField, double> _Baseline = [];
    readonly Dictionary<TELVIBEX.Core.Shapes.ObjectProcessField, ValueEditBox> _Inputs = [];
    readonly HashSet<TELVIBEX.Core.Shapes.ObjectProcessField> _Mixed = [];
    readonly HashSet<INotifyPropertyChanged> _Observed = [];
    Shape[] _AdditionalTargets = [];
    Shape[] _Targets = [];
    /// <summary>
    /// Maps each target shape to the config its values are read from; TryPrepare indexes this
    /// directly, so every target needs an entry.
    /// </summary>
    readonly Dictionary<Shape, EngravingConfig> _TargetSources = [];

    /// <summary>Initializes the page.</summary>
    public ObjectEngravingPropertyPanel() { }

    /// <summary>
    /// Works on a copy of the target's values, applies the reset and each draft on top, and sets
    /// Error to a localized message on the first failing check.
    /// </summary>
    bool TryPrepare(Shape target, out ObjectEngravingValues values)
    {
        values = default;
        if (!HasCurrentTarget())
        {
            Error = TELVIBEX.Resources.Localization.Tr.T("ObjEng_TargetGone");
            return false;
        }
        if (!CanEditGeometry)
        {
            // A locked layer gets the lock description; any other geometry refusal gets the
            // generic permission text.
            Error = TELVIBEX.Resources.Localization.Tr.T(_Body?.Layer?.IsLocked == true ? "Cmd_Layer_Lock_Description" : "UserAccess_PermissionDeniedTitle");
            return false;
        }
        values = ObjectEngravingValues.Read(_TargetSources[target]);
        // Resetting to the pen clears all seven process override bits and leaves every other bit
        // of Overrides untouched; it needs process permission.
        if (_ResetToPen)
        {
            if (!CanEditProcess)
            {
                Error = TELVIBEX.Resources.Localization.Tr.T("UserAccess_PermissionDeniedTitle");
                return false;
            }
            values = values with
            {
                Overrides = values.Overrides & ~(TELVIBEX.Core.Shapes.ObjectProcessField.Speed |
                    TELVIBEX.Core.Shapes.ObjectProcessField.Power | TELVIBEX.Core.Shapes.ObjectProcessField.Frequency |
                    TELVIBEX.Core.Shapes.ObjectProcessField.PulseWidth | TELVIBEX.Core.Shapes.ObjectProcessField.Passes |
                    TELVIBEX.Core.Shapes.ObjectProcessField.CarvingsPasses | TELVIBEX.Core.Shapes.ObjectProcessField.PointTime)
            };
        }
        // Drafts are applied after the reset, so a drafted field is overridden again even when the
        // pen reset cleared it.
        foreach (var pair in _Inputs)
            if (FieldHasDraft(pair.Key, pair.Value))
            {
                if (!CanEditProcess)
                {
                    Error = TELVIBEX.Resources.Localization.Tr.T("UserAccess_PermissionDeniedTitle");
                    return false;
                }
                // A draft that fails to parse, or parses outside its field's range, stops the
                // whole target with the field's invalid-value message.
                if (!pair.Value.TryGetPendingValue(out double draft) || !ValidValue(pair.Key, draft))
                {
                    Error = InvalidValueText(pair.Key);
                    return false;
                }
                values = SetValue(values, pair.Key, draft);
                // Setting the field's bit marks the new value as an explicit object override, not
                // a value inherited from the pen.
                values = values with { Overrides = values.Overrides | pair.Key };
            }
        // Outline, fill and fill order are written only when they have a value that differs from
        // the value captured when the page loaded.
        if (_Outline is { } outline && outline != _InitialOutline) values = values with { Outline = outline };
        if (_Fill is { } fill && fill != _InitialFill) values = values with { Fill = fill };
        if (_FillFirst is { } fillFirst && fillFirst != _InitialFillFirst) values = values with { FillFirst = fillFirst };
        Error = null;
        return true;
    }
    static string InvalidValueText(TELVIBEX.Core.Shapes.ObjectProcessField field) => TELVIBEX.Resources.Localization.Tr.T(field == TELVIBEX.Core.Shapes.ObjectProcessField.Passes ?
        "ObjEng_ObjectPassesInvalid" : "ObjEng_Invalid");

    /// <summary>
    /// Rejects NaN and infinities first. Power must lie in 0..100, so 100 passes and 100.1 fails.
    /// Passes must be a whole number of at least 1, so 0 and 2.5 both fail. Fields with no case
    /// here are always rejected.
    /// </summary>
    static bool ValidValue(TELVIBEX.Core.Shapes.ObjectProcessField field, double value)
    {
        if (!double.IsFinite(value)) return false;
        return field switch
        {
            TELVIBEX.Core.Shapes.ObjectProcessField.Power => value is >= 0 and <= 100,
            TELVIBEX.Core.Shapes.ObjectProcessField.Speed or
                TELVIBEX.Core.Shapes.ObjectProcessField.Frequency => value > 0,
            TELVIBEX.Core.Shapes.ObjectProcessField.PointTime => value >= 0,
            TELVIBEX.Core.Shapes.ObjectProcessField.Passes => value >= 1 &&
                value <= int.MaxValue && Math.Truncate(value) == value,
            TELVIBEX.Core.Shapes.ObjectProcessField.CarvingsPasses => value >= 0 &&
                value <= int.MaxValue && Math.Truncate(value) == value,
            TELVIBEX.Core.Shapes.ObjectProcessField.PulseWidth => value >= 0 &&
                value <= int.MaxValue && Math.Truncate(value) == value,
            _ => false
        };
    }

    /// <summary>
    /// The int casts cannot drop digits, because ValidValue admitted only whole numbers within int
    /// range for those fields. A field with no case leaves the values unchanged.
    /// </summary>
    static ObjectEngravingValues SetValue(ObjectEngravingValues values,
        TELVIBEX.Core.Shapes.ObjectProcessField field, double value) => field switch
        {
            TELVIBEX.Core.Shapes.ObjectProcessField.Speed => values with { Speed = value },
            TELVIBEX.Core.Shapes.ObjectProcessField.Power => values with { Power = value },
            TELVIBEX.Core.Shapes.ObjectProcessField.Frequency => values with { Frequency = value },
            TELVIBEX.Core.Shapes.ObjectProcessField.PulseWidth => values with { PulseWidth = (int)value },
            TELVIBEX.Core.Shapes.ObjectProcessField.Passes => values with { Passes = (int)value },
            TELVIBEX.Core.Shapes.ObjectProcessField.CarvingsPasses => values with { CarvingsPasses = (int)value },
            TELVIBEX.Core.Shapes.ObjectProcessField.PointTime => values with { PointTime = value },
            _ => values
        };

    void Apply_Click(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored while a general preset is installing or a preset file operation is
        // running.
        if (_InstallingGeneralPreset || _PresetFileOperation is not null) return;
        if (!IsGeneralPage)
        {
            // Pages other than the general page only record whether the passes box holds a draft,
            // then save their 2.5D state and return.
            _25DPassesEdited = FieldHasDraft(TELVIBEX.Core.Shapes.ObjectProcessField.Passes, PassesInput);
            Save25DOnLeave();
            return;
        }
        // Applies only the object edit, leaving out 2.5D parts; the override below includes them.
        // Any exception from applying is shown as the page error.
        if (TryPrepareObjectEdit(out var edit, include25D: false))
            try { PreparedPropertyPageEdit.Apply([edit], null); }
            catch (Exception ex) { Error = TELVIBEX.Resources.Localization.OperatorErrorText.Format(ex); }
    }
    internal override bool TryPrepareObjectEdit(out PreparedPropertyPageEdit? edit)
        => TryPrepareObjectEdit(out edit, true);

    /// <summary>
    /// Snapshots every input the edit depends on, builds parts for all targets, and returns the
    /// edit only if the snapshot still holds afterwards.
    /// </summary>
    bool TryPrepareObjectEdit(out PreparedPropertyPageEdit? edit, bool include25D)
    {
        edit = null;
        // A half-finished apply or preset operation would leave the inputs in flux, so no edit is
        // prepared then.
        if (_Applying || _InstallingGeneralPreset || _PresetFileOperation is not null)
            return false;
        if (UsesOrderedEdit) return TryPrepareOrderedEdit(out edit, include25D);
        // Each box's numeric value and raw text are both kept, because the restore callback and
        // the confirmation need both.
        var inputBefore = _Inputs.ToDictionary(pair => pair.Key, pair => (pair.Value.Value, pair.Value.Text));
        var outlineBefore = Outline;
        var fillBefore = Fill;
        var firstBefore = FillFirst;
        var resetBefore = _ResetToPen;
        var explicitBefore = _ExplicitGeneralDraft;
        var source = _Source;
        var owner = _Owner!;
        var targets = _Targets.ToArray();
        var lifetime = _EditLifetime;
        // Process permission is re-checked in the confirmation only when the edit changes process
        // values, either by a reset or by a drafted field.
        bool needsProcess = resetBefore || _Inputs.Any(pair => FieldHasDraft(pair.Key, pair.Value));
        var heightBefore = Capture25DInput();
        var hostParts = new List<PreparedObjectEditPart>();
        // The prepared edit stays this page's own while the edit, its targets, access and every
        // captured input are unchanged.
        bool ConfirmProcessMapping() => lifetime == _EditLifetime && ReferenceEquals(source, _Source)
            && HasCurrentTarget() && CanEditGeometry && (!needsProcess || CanEditProcess)
            && _ResetToPen == resetBefore && _ExplicitGeneralDraft == explicitBefore && Outline == outlineBefore
            && Fill == fillBefore && FillFirst == firstBefore && Same25DInput(heightBefore)
            && inputBefore.All(pair => _Inputs.TryGetValue(pair.Key, out var box)
                && box.Value.Equals(pair.Value.Value) && box.Text == pair.Value.Text);
        try
        {
            // 2.5D parts are added first, so they come before the per-target parts in the list.
            if (include25D && !TryPrepare25DParts(hostParts, false)) return false;
            // One failing target aborts the whole edit, keeping the Error that TryPrepare set; no
            // partial list is returned.
            foreach (var target in targets)
                if (!TryPrepare(target, out var values)) return false;
                else hostParts.Add(_TargetSources[target].PrepareObjectEngravingEdit(owner, target, values));
        }
        catch (Exception ex)
        {
            Error = TELVIBEX.Resources.Localization.OperatorErrorText.Format(ex);
            return false;
        }
        // The same check runs here and again later through the edit, so an edit is handed out only
        // while the page still matches its snapshot.
        if (!ConfirmProcessMapping())
            return false;
        edit = new PreparedPropertyPageEdit(this, owner, hostParts, ConfirmProcessMapping, () => ProhibitUndoRedo(),
            () => {
                // If the edit lifetime has moved on, the restore does nothing, so a stale edit
                // cannot overwrite a newer draft.
                if (lifetime != _EditLifetime) return;
            _ResetToPen = resetBefore;
            _ExplicitGeneralDraft = explicitBefore;
            RestoreInputPresentation(inputBefore);
            _Outline = outlineBefore;
            _Fill = fillBefore;
            _FillFirst = firstBefore;
            // The backing fields were set directly, so the change notifications are raised here.
            RaisePropertyChanged(nameof(Outline)); RaisePropertyChanged(nameof(Fill)); RaisePropertyChanged(nameof(FillFirst));
            });
        return true;
    }

    /// <summary>Puts each input box back to the value and text captured before the edit.</summary>
    void RestoreInputPresentation(Dictionary<TELVIBEX.Core.Shapes.ObjectProcessField, (double Value, string Text)> inputs)
    {
        // Fields no longer present in _Inputs are skipped. The value is set before the text, so
        // the captured text is what stays displayed.
        foreach (var (field, (value, text)) in inputs)
            if (_Inputs.TryGetValue(field, out var box)) { box.SetCurrentValue(ValueEditBox.ValueProperty, value); box.Text = text; }
    }

    /// <summary>
    /// Syncs one box with the value the page now reads for its field, keeping typed text where the
    /// value is mixed or already matches.
    /// </summary>
    void PresentAcknowledgedField(TELVIBEX.Core.Shapes.ObjectProcessField field, ValueEditBox input)
    {
        var displayed = Read(field);
        var samePerceivedValue = input.Value.Equals(displayed);
        if (_Mixed.Contains(field))
        {
            input.IsMixed = true;
            // For a mixed field any typed text is kept; the value is filled in only when the box
            // is empty.
            if (!string.IsNullOrEmpty(input.Text)) return;
            input.SetCurrentValue(ValueEditBox.ValueProperty, displayed);
            return;
        }
        input.IsMixed = false;
        // A raw textual difference that rounds to the same canonical value
        // has no business fact to send, and it must not acquire a durable
        // numeric peg distinct from the edit-committed record's spelling.
        if (!samePerceivedValue)
        {
            input.SetCurrentValue(ValueEditBox.ValueProperty, displayed);
            return;
        }
        // The value already matches, so only the text is normalized to fixed notation: precision 2
        // and 12.5 give "12.50". A negative precision uses plain "F", which gives two decimals
        // under the invariant culture.
        input.Text = displayed.ToString("F" + (input.Precision >= 0 ?
            input.Precision.ToString(CultureInfo.InvariantCulture) : ""), CultureInfo.InvariantCulture);
    }

    void UsePen_Click(object sender, RoutedEventArgs e)
    {
        if (_Applying || _InstallingGeneralPreset || _PresetFileOperation is not null)
            return;
        if (!HasCurrentTarget() || !CanEditProcess)
            return;
        // _Loading stays true while the values are reset, and the finally block clears it even
        // when stage mode returns early.
        _Loading = true;
        try
        {
            // This return leaves the method after the finally block, so RefreshDraftState below is
            // not called in stage mode.
            if (StageMode) { UseOrderedPen(); return; }
            _ResetToPen = true;
            // Zero clears every explicitly drafted general field.
            _ExplicitGeneralDraft = 0;
            var effective = Effective(true);
            // Each input's baseline is set from the pen-effective values, so after the reset no
            // field counts as drafted.
            foreach (var field in _Inputs.Keys) SetBaseline(field, effective);
            RaiseAllValues();
            ResetInputPresentation();
            Error = null;
        }
        finally
        {
            _Loading = false;
        }
        RefreshDraftState();
    }

    /// <summary>
    /// A pair is current only if all five reference checks hold: the shape belongs to the owner
    /// model, the model contains its body, the model's instance for the shape's Guid is this same
    /// shape, the shape's engraving is this config, and the config's Guid resolves to this same
    /// config. A non-engravable shape yields null and fails the fourth check.
    /// </summary>
    bool IsCurrentSource(KeyValuePair<Shape, EngravingConfig> pair) =>
        ReferenceEquals(pair.Key.Body?.Model, _Owner) &&
        _Owner!.ContainsEntity(pair.Key.Body) &&
        ReferenceEquals(_Owner.FindInstance(pair.Key.Guid), pair.Key) &&
        ReferenceEquals((pair.Key as IEngravable)?.Engraving, pair.Value) &&
        ReferenceEquals(_Owner.FindInstance(pair.Value.Guid), pair.Value);

    /// <summary>
    /// Same checks, but body and instance are taken from the acknowledgement target; the direct
    /// IEngravable cast throws for a shape that is not engravable.
    /// </summary>
    bool IsAcknowledgedSource(KeyValuePair<Shape, EngravingConfig> pair) =>
        ReferenceEquals(PropertyTopologyHandoff.AcknowledgementTarget(pair.Key).Body?.Model, _Owner) &&
        _Owner!.ContainsEntity(PropertyTopologyHandoff.AcknowledgementTarget(pair.Key).Body) &&
        ReferenceEquals(_Owner.FindInstance(pair.Key.Guid), PropertyTopologyHandoff.AcknowledgementTarget(pair.Key)) &&
        ReferenceEquals(((IEngravable)pair.Key).Engraving, pair.Value) &&
        ReferenceEquals(_Owner.FindInstance(pair.Value.Guid), pair.Value);

    /// <summary>Values for one shape or the recalibrated common source of one batch.</summary>
    internal sealed partial class EditorRefreshDraft
    {
        readonly Model? _owner;
        readonly InteractiveContext? _context;
        readonly Dictionary<Shape, EngravingConfig> _sources;
        /// <summary>
        /// Filled by Effective(false), unlike the Effective(true) call that resets to the pen.
        /// </summary>
        readonly TELVIBEX.Core.Laser.ObjectProcessParameters[] _effective;
        readonly StageDraft _general;
        readonly ObjectEngravingPropertyPanel.StageNumber _passes;
        readonly bool _passesEdited, _legacyRepeatAuthored;
        readonly TELVIBEX.Core.Shapes.ObjectProcessField _explicitPasses;
        readonly bool? _outline, _fill, _first;
        internal EditorRefreshDraft(ObjectEngravingPropertyPanel page)
        {
            _owner = page._Owner;
            _context = page._Context;
            // The dictionary is copied, so later changes to the page's targets do not alter this
            // record.
            _sources = new(page._TargetSources);
            _effective = page.Effective(false);
            _general = StageDraft.Read(page);
            _legacyRepeatAuthored = page._LegacyRepeatAuthored;
            _passes = StageNumber.Read(page.PassesInput);
            // Passes count as edited only when the 2.5D flow has not claimed the edit and the box
            // holds either a draft or raw text.
            _passesEdited = !page._25DPassesEdited &&
                (page.FieldHasDraft(TELVIBEX.Core.Shapes.ObjectProcessField.Passes, page.PassesInput) ||
                 _passes.HasRawText);
            // Only the Passes bit is kept from the explicit draft flags.
            _explicitPasses = page._ExplicitGeneralDraft & TELVIBEX.Core.Shapes.ObjectProcessField.Passes;
            // The values captured when the page loaded are stored here, not the current outline,
            // fill and fill-order choices.
            _outline = page._InitialOutline;
            _fill = page._InitialFill;
            _first = page._InitialFillFirst;
        }
    }
}
